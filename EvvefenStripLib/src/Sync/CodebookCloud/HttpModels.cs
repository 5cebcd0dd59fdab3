using System;
using System.Net;
using RestSharp;


namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Holds the values the sync reads from the server about its high-water mark, the delays to
    /// apply and the contact and message state.
    /// </summary>
    public class HighWaterMarkStatus
    {
        public long HighWaterMark { get; set; }

        public TimeSpan HighWaterMarkDelay { get; set; }

        public TimeSpan SyncDelay { get; set; }

        public DateTime RestoredAtUtcTimestamp { get; set; }

        public bool MessagesExist { get; set; }

        public bool ContactsUpdated { get; set; }

        public override String ToString()
        {
            return String.Format("HWM:{0} Messages:{1} HWMDelay:{2} SyncDelay:{3} RestoredAtUtcTimestamp:{4} MessagesExist:{5} ContactsUpdated:{6}", 
                HighWaterMark, MessagesExist, HighWaterMarkDelay, SyncDelay, RestoredAtUtcTimestamp, MessagesExist, ContactsUpdated);
        }

        /// <summary>
        /// Default values, one for each entry in Headers, with the delays set to ten seconds for
        /// the high-water mark and zero for sync.
        /// </summary>
        public static class Defaults
        {
            public const long ServerHWMDefault = 0;
            public static TimeSpan HWMDelayDefault = TimeSpan.FromSeconds(10);
            public static TimeSpan SyncDelayDefault = TimeSpan.FromSeconds(0);
            public const long RestoredAtDefault = 0;
            public const bool MessagesExistDefault = false;
            public const bool ContactsUpdated = false;
        };

        /// <summary>
        /// String keys, one for each default above and matched by name.
        /// </summary>
        public static class Headers
        {
            public const String ServerHWM = "serverHWM";
            public const String RestoredAt = "restoredAt";
            public const String HWMDelay = "hwmDelay";
            public const String SyncDelay = "syncDelay";
            public const String MessagesExist = "messagesExist";
            public const String ContactsUpdated = "contactsUpdated";
        }
    }

    public class HttpError : Evvefen.StripLib.Core.Error
    {
        
        private string message;

        /// <summary>
        /// Uses ErrorMessage unless it is null or empty, and otherwise uses the response body; for
        /// example, an empty ErrorMessage with body "quota" gives the message "quota". Response
        /// must not be null here, since it is read before the base constructor runs.
        /// </summary>
        public HttpError(RestResponse response) :
            this(response, String.IsNullOrEmpty(response.ErrorMessage) ? response.Content : response.ErrorMessage)
        {
        }

        public HttpError(RestResponse response, String errorMessage) : base(errorMessage)
        {
            Response = response;
            message = errorMessage;
        }

        /// <summary>
        /// Reads through Response, so this needs a non-null response.
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get { return Response.StatusCode; }
        }

        public RestResponse Response { get; }

        /// <summary>
        /// Reports only the status code, not the stored message, and falls back to generic text
        /// when no response was given through the two-argument constructor.
        /// </summary>
        public override string ToString()
        {
            return (Response != null) ? 
                String.Format("Server error with status code {0}.", Response.StatusCode) :
                 "An HTTP error has occurred";
        }
    }
}
