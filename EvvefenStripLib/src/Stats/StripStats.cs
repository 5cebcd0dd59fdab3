/*
 * Collects usage events in a static in-memory queue and posts them in batches as JSON, with basic
 * authentication. When Enabled is set, RecordEvent builds an event and dispatches once the queue
 * passes a randomly drawn threshold. Dispatch drains the queue under a shared lock and hands the
 * batch to a background worker. A failed post puts the batch back, unless the backlog would exceed
 * the in-memory cap, in which case the queue is emptied. The event and payload classes turn enum
 * and date values into strings in serialization callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Security;
using Evvefen.StripLib.Services;

namespace Evvefen.StripLib.Stats
{
    /// <summary>
    /// Only DataMember members are written, under snake_case names. OccurredAt and EventType travel
    /// through private string shadows.
    /// </summary>
    [DataContract]
    internal class StatsEvent
    {
        [DataMember(Name = "uid", EmitDefaultValue = false)]
        public string Uid { get; set; }

        [DataMember(Name = "database_id", EmitDefaultValue = false)]
        public string DatabaseId { get; set; }

        [DataMember(Name = "product", EmitDefaultValue = false)]
        public string Product { get; set; }

        public DateTime OccurredAt { get; set; }

        [DataMember(Name = "occurred_at", EmitDefaultValue = false)]
        private string OccurredAtSerialized { get; set; }


        public StatsEventType EventType { get; set; }
        
        [DataMember(Name = "event_type", EmitDefaultValue = false)]
        private string EventTypeSerialized { get; set; }
        
        [DataMember(Name = "publisher", EmitDefaultValue = false)]
        public string Publisher { get; set; }
        
        [DataMember(Name = "payload", EmitDefaultValue = false)]
        public StatsEventPayload Payload {get; set; }


        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // In this pattern, T and Z are literal text, so the time is not converted; RecordEvent
            // supplies DateTime.UtcNow.
            OccurredAtSerialized = OccurredAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // The enum name is upper-cased, so StatsEventType.Action is written as "ACTION".
            EventTypeSerialized = Enum.GetName(typeof(StatsEventType), EventType);
            if (!string.IsNullOrEmpty(EventTypeSerialized))
                EventTypeSerialized = EventTypeSerialized.ToUpper(CultureInfo.InvariantCulture);
        }

        [OnDeserialized]
        private void OnDeserializing(StreamingContext context)
        {
            // A missing time becomes the default DateTime. A missing event type makes Enum.Parse
            // throw.
            OccurredAt = !string.IsNullOrEmpty(OccurredAtSerialized)
                ? DateTime.ParseExact(OccurredAtSerialized, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                : new DateTime();
            EventType = (StatsEventType) Enum.Parse(typeof(StatsEventType), EventTypeSerialized);
        }
    }

    /// <summary>
    /// Through ISerializable, GetObjectData decides the written members, so the payload is a flat
    /// object holding only non-empty values plus one key per extra.
    /// </summary>
    [Serializable]
    internal class StatsEventPayload : ISerializable
    {
        public string Version {get; set; }

        public string Build { get; set; }

        public string OsVersion { get; set; }

        public string Hardware { get; set; }

        public string Schema { get; set; }
        
        public StatsEventPayloadAction Action { get; set; }
        
        private string ActionSerialized { get; set; }

        public string Message { get; set; }

        public List<PayloadExtra> PayloadExtras { get; set; } // Actually uses "extra" hence the weird conversion below
        
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // Fills ActionSerialized, which GetObjectData writes under "action"; unlike the event
            // type, the name keeps its declared case.
            ActionSerialized = Enum.GetName(typeof(StatsEventPayloadAction), Action);
        }

        [OnDeserialized]
        private void OnDeserializing(StreamingContext context)
        {
            Action = (StatsEventPayloadAction) Enum.Parse(typeof(StatsEventPayloadAction), ActionSerialized);
        }


        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            void WriteIfPresent(string key, string value)
            {
                // Null or empty strings are left out entirely instead of being written as empty
                // values.
                if (!string.IsNullOrEmpty(value))
                    info.AddValue(key, value);
            }
    
            WriteIfPresent("version", Version);
            WriteIfPresent("build", Build);
            WriteIfPresent("os_version", OsVersion);
            WriteIfPresent("hardware", Hardware);
            WriteIfPresent("schema", Schema);
            WriteIfPresent("action", ActionSerialized);
            WriteIfPresent("message", Message);
            
            //The 'extra' is an array, add it as a key with the array as its value.
            //The different apps call it what they want and it just gets dumped into the JSON.
            if (PayloadExtras != null)
            {
                foreach (var extra in PayloadExtras)
                {
                    // Each extra becomes a top-level payload key. A key that repeats a fixed name
                    // or another extra makes AddValue throw.
                    info.AddValue(extra.Key, extra.Value);
                }
            }
        }
    }

    public class PayloadExtra
    {
        public string Key { get; set; }
        public Object Value { get; set; }
    }

    public class StatsService
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object Lock = new object();
        
        /// <summary>
        /// The Submit worker enqueues and dequeues outside Lock, so concurrent access to the queue
        /// rests on ConcurrentQueue alone.
        /// </summary>
        private static readonly ConcurrentQueue<StatsEvent> Queue = new ConcurrentQueue<StatsEvent>();

        private const int MaxThreshold = 50;
        /// <summary>
        /// 50 × 20 = 1000 events is the most kept back after failed posts.
        /// </summary>
        private const int MaxInMemoryThreshold = MaxThreshold * 20;
        private static int _threshold = RandomHelper.RandomInt(MaxThreshold);
        
        //Product-ID
        private const string ProductId = "SFW";
        public const string Publisher = "zet";
        public static bool Enabled = false;
        public static string AppVersion = null;
        public static string Uid = null;
        /// <summary>
        /// Reports the bitness of the operating system, not of the process.
        /// </summary>
        public static string Hardware = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";
        public static string Schema = null;
        public static IOperatingSystemService OsService = new OperatingSystemService();
        
        private const string BaseAddress = "https://stats.example/";

        public static void RecordEvent(StatsEventPayloadAction action)
        {
            RecordEvent(action, null, null);
        }

        public static void RecordEvent(StatsEventPayloadAction action, string message)
        {
            RecordEvent(action, message, null);
        }

        public static void RecordEvent(StatsEventPayloadAction action, List<PayloadExtra> payloadExtras)
        {
            RecordEvent(action, null, payloadExtras);
        }

        public static void RecordEvent(StatsEventPayloadAction action, string message, List<PayloadExtra> payloadExtras)
        {
            // While disabled, events are dropped, not queued.
            if (!Enabled)
                return;
            lock (Lock)
            {
                logger.Info("Enqueueing new stats event {0} {1}", Enum.GetName(typeof(StatsEventPayloadAction), action), message);
                var evt = new StatsEvent
                {
                    Uid = Uid,
                    EventType = StatsEventType.Action,
                    OccurredAt = DateTime.UtcNow,
                    Product = ProductId,
                    Publisher = Publisher,
                    Payload = new StatsEventPayload
                    {
                        OsVersion = OsService.GetOSInfo(),
                        Version = AppVersion,
                        Hardware = Hardware,
                        Schema = Schema,
                        Action = action,
                        Message = message,
                        PayloadExtras = payloadExtras
                    }
                };
                Queue.Enqueue(evt);
                
                // With a threshold of 12, the 13th queued event triggers Dispatch. Dispatch takes
                // Lock again, which C# lock allows on the same thread.
                if (Queue.Count > _threshold)
                {
                    Dispatch();
                }
            }
        }

        public static void Dispatch()
        {
            if (!Enabled)
                return;
            lock (Lock)
            {
                logger.Info("Dispatching {0} events to {1}", Queue.Count, BaseAddress);

                var evts = new List<StatsEvent>(Queue.Count);
                // TryDequeue can fail only under contention, and the loop retries until the count
                // reaches zero.
                while (Queue.Count > 0)
                {
                    if (Queue.TryDequeue(out var evt))
                    {
                        evts.Add(evt);
                    }
                }
                //randomly set the next threshold so the target can't easily
                //discern which event triggered dispatch
                _threshold = RandomHelper.RandomInt(MaxThreshold);
                logger.Info("Next threshold {0} events", _threshold);
                // Returns at once, because the post runs on the worker, outside the lock.
                Submit(evts);
            }
        }

        private static void Submit(List<StatsEvent> evts)
        {
            var bw = new BackgroundWorker {WorkerSupportsCancellation = false};

            bw.DoWork += (s, e) =>
            {
                var obj = e.Argument;

                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri(BaseAddress);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(
                            Encoding.ASCII.GetBytes(
                                "<STATS_USER>:<STATS_PASSWORD>"
                            )));

                    var serDataMs = new MemoryStream();

                    var ser = new DataContractJsonSerializer(typeof(List<StatsEvent>));
                    // obj is the batch passed to RunWorkerAsync, written as one JSON array of
                    // events.
                    ser.WriteObject(serDataMs, obj);
                    
                    var data = Encoding.UTF8.GetString(serDataMs.ToArray());
                    serDataMs.Close();
                    
                    var stringContent = new StringContent(data, Encoding.UTF8, "application/json");
                    try
                    {
                        // Result blocks the worker thread until the response arrives. A
                        // non-success status is thrown, so network and HTTP failures take the same
                        // path below.
                        var response = httpClient.PostAsync("data", stringContent).Result;
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new ApplicationException("Response error " + response.StatusCode.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Failed to send anoymous stats");
                        
                        //Keep this from getting insane in case of offline mode
                        if (Queue.Count + evts.Count > MaxInMemoryThreshold)
                        {
                            //burn the queue down
                            while (Queue.Count > 0)
                            {
                                // The failed batch is dropped too, as this branch does not
                                // re-enqueue it; e.g. 900 queued plus 150 failed is 1050, which is
                                // above 1000, so everything is cleared.
                                Queue.TryDequeue(out var evtTmp);
                            }
                            logger.Debug("Queued events exceeds max, clearing");
                        }
                        else
                        {
                            //re-enqueue failures (or empty) so they'll go out on the next batch
                            foreach (var evt in evts)
                            {
                                // Failed events go to the back of the queue, behind events
                                // recorded in the meantime, and wait until a later RecordEvent
                                // crosses the threshold or Dispatch is called.
                                Queue.Enqueue(evt);
                            }
                            logger.Debug(string.Format("Restored {0} unpublished events into stats queue", evts.Count));
                        }
                    }
                }
            };

            bw.RunWorkerCompleted += (s, e) =>
            {
                // Post failures are caught inside DoWork, so only exceptions outside that try,
                // such as serialization errors, reach e.Error.
                if (e.Error != null)
                {
                    logger.Warn(e.Error, "an error occured dispatching stats");
                }
            };

            // Run the BackgorundWorker
            bw.RunWorkerAsync(evts);
        }
    }
}
