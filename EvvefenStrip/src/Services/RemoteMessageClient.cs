using System;
using System.Net.Http;
using Newtonsoft.Json;
using NLog;
using Evvefen.StripLib.Services;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Fetches the latest announcement published for the application. The receiver decides
    /// whether it is new and whether to show it; suppress is passed through so a message can be
    /// recorded as seen without being shown.
    /// </summary>
    public class RemoteMessageClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string url;

        public RemoteMessageClient(string url)
        {
            this.url = url;
        }

        public event Action<RemoteMessage, bool> MessageAvailable;

        /// <summary>
        /// Blocks until the message has been fetched and handled; failures are logged.
        /// </summary>
        public void CheckForMessage(bool suppress)
        {
            try
            {
                var json = httpClient.GetStringAsync(url).GetAwaiter().GetResult();
                var message = JsonConvert.DeserializeObject<RemoteMessage>(json);
                if (message != null)
                {
                    MessageAvailable?.Invoke(message, suppress);
                }
            }
            catch (Exception e)
            {
                logger.Info(e, $"Failed to check for a remote message at {url}");
            }
        }
    }
}
