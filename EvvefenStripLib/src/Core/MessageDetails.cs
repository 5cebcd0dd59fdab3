namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A short message with longer details for display. It is an Error, so it can be returned
    /// wherever an Error is expected, and it round-trips through JSON (RegistryPreferences).
    /// </summary>
    public class MessageDetails : Error
    {
        public MessageDetails() : base(null)
        {
        }

        public MessageDetails(string message, string details = null) : base(message)
        {
            Details = details;
        }

        /// <summary>
        /// The details are the error's message, or its ToString() when the message is empty (an
        /// HttpError without a body reports its status code that way).
        /// </summary>
        public MessageDetails(string message, Error details)
            : this(message, string.IsNullOrEmpty(details?.Message) ? details?.ToString() : details.Message)
        {
        }

        public string Details { get; set; }

        /// <summary>
        /// The short message as text.
        /// </summary>
        public string Value => Message;

        /// <summary>
        /// A bare text is a message without details.
        /// </summary>
        public static implicit operator MessageDetails(string message) => new MessageDetails(message);
    }
}
