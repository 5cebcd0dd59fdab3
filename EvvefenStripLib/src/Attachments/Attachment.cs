using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// A file attached to an entry: one row of the attachments table, with its stored bytes
    /// (Binary) and an optional preview image (Thumbnail).
    /// </summary>
    public class Attachment : ModelBase
    {
        #region Properties

        private string _entry_id;
        private string _name;
        private string _mime_type;
        private long _idx;
        private long _size;
        private AttachmentType _attachment_type;
        private Binary _binary;
        private Maybe<Thumbnail> _thumbnail = Maybe<Thumbnail>.Nothing();

        /// <summary>
        /// A new attachment starts with an empty Binary, so its data can be filled in place; the
        /// repository skips a Binary that holds no data.
        /// </summary>
        public Attachment()
        {
            _binary = new Binary { Attachment = this };
        }

        /// <summary>GUID identifier of the owning entry</summary>
        public string entry_id { get => _entry_id; set { _entry_id = value; OnPropertyChanged(this, nameof(entry_id)); } }

        /// <summary>File name shown to the user, extension included</summary>
        public string name { get => _name; set { _name = value; OnPropertyChanged(this, nameof(name)); } }

        public string mime_type { get => _mime_type; set { _mime_type = value; OnPropertyChanged(this, nameof(mime_type)); } }

        /// <summary>Position among the entry's attachments, 0 first</summary>
        public long idx { get => _idx; set { _idx = value; OnPropertyChanged(this, nameof(idx)); } }

        /// <summary>Stored byte count, which after compression is not the file's length on disk</summary>
        public long size { get => _size; set { _size = value; OnPropertyChanged(this, nameof(size)); } }

        /// <summary>Stored in the "type" column as its number</summary>
        public AttachmentType attachment_type { get => _attachment_type; set { _attachment_type = value; OnPropertyChanged(this, nameof(attachment_type)); } }

        public Binary Binary { get => _binary; set { _binary = value; OnPropertyChanged(this, nameof(Binary)); } }

        /// <summary>Nothing when no preview exists; never null unless set to null</summary>
        public Maybe<Thumbnail> Thumbnail { get => _thumbnail; set { _thumbnail = value; OnPropertyChanged(this, nameof(Thumbnail)); } }

        /// <summary>
        /// TrackingId of an entry not saved yet; the unit of work copies that entry's id into
        /// entry_id once the entry is inserted.
        /// </summary>
        public string EntryTrackingId { get; set; }

        #endregion
    }
}
