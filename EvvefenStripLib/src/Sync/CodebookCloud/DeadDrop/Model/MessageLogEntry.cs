/*
 * View model for one message-log row that builds localized display strings from resource
 * templates. Dates are parsed from the CreatedAt text and shown in local time through an
 * injectable converter.
 */
using System;
using System.Globalization;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class MessageLogEntry
    {
        private readonly ILocalDateTimeConverter localDateTimeConverter;

        public MessageLogEntry(ILocalDateTimeConverter localDateTimeConverter)
        {
            this.localDateTimeConverter = localDateTimeConverter;
        }

        /// <summary>
        /// Falls back to DefaultLocalDateTimeConverter when no converter is supplied.
        /// </summary>
        public MessageLogEntry() : this(new DefaultLocalDateTimeConverter())
        {
        }

        public string MessageLogId { get; set; }
        public string EntryName { get; set; }
        public string Image { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Recipient { get; set; }
        public MessageType MessageType { get; set; }
        public bool IsSeen { get; set; }
        public string CreatedAt { get; set; }

        public string RecipientDisplayMessage
        {
            get
            {
                // Only Received uses the "from" wording; every other message type is treated as
                // sent and gets the "to" wording.
                if (this.MessageType == MessageType.Received)
                {
                    return string.Format(Resources.FromTemplate, Recipient);
                }

                return string.Format(Resources.ToTemplate, Recipient);
            }
        }

        public string ToolTip
        {
            get
            {
                if (this.MessageType == MessageType.Received)
                {
                    return string.Format(Resources.ReceivedFromOnTemplate, Recipient, this.CreatedAtLongDisplay);
                }

                return string.Format(Resources.SentToOnTemplate, Recipient, this.CreatedAtLongDisplay);
            }
        }

        public string SharedEntryDisplayMessage
        {
            get {

                // When both names are null this yields " ", which counts as whitespace and selects
                // ByUnknown.
                var name = this.FirstName + " " + this.LastName;

                var fromDisplayMsg = String.IsNullOrWhiteSpace(name)
                    ? Resources.ByUnknown
                    : (Resources.ByLowercase + " " + name).Trim();

                return string.Format(Resources.SharedEntryDisplayMessageTemplate, fromDisplayMsg, this.CreatedAtLongDisplay);
            }
        }

        public string CreatedAtLongDisplay
        {
            get
            {
                // CreatedAt is parsed with a fresh DateTimeFormatInfo and adjusted to UTC before
                // the converter makes it local; null or unparseable text gives UnknownDate.
                if (DateTime.TryParse(CreatedAt, new DateTimeFormatInfo(), DateTimeStyles.AdjustToUniversal, out DateTime createdAt))
                {
                    var localTime = this.localDateTimeConverter.ToLocalDateTime(createdAt);

                    return String.Format(Resources.DateAtTimeTemplate, localTime.ToLongDateString(), localTime.ToLongTimeString());
                }

                return Resources.UnknownDate;
            }
        }

        public string CreatedAtShortDisplay
        {
            get
            {
                if (DateTime.TryParse(CreatedAt, new DateTimeFormatInfo(), DateTimeStyles.AdjustToUniversal, out DateTime createdAt))
                {
                    var localTime = this.localDateTimeConverter.ToLocalDateTime(createdAt);
                    // Same parsing as the long form, but only the short date is shown, in the
                    // current culture's format.
                    return localTime.ToShortDateString();
                }

                return Resources.UnknownDate;
            }
        }
    }
}
