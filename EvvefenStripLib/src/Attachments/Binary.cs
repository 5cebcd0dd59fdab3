using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// Represents the stored binary content of an attachment.
    /// </summary>
    public class Binary : ModelBase
    {
        #region Properties

        /// <summary>
        /// The attachment GUID is kept as a string; nothing here checks its format.
        /// </summary>
        private string _attachment_id;
        /// <summary>
        /// GUID identifier of the associated attachment
        /// </summary>
        public string attachment_id
        {
            get => _attachment_id;
            set
            {
                _attachment_id = value;
                // Setters raise change notification even when the new value equals the old one.
                OnPropertyChanged(this, nameof(attachment_id));
            }
        }

        private byte[] _data;
        /// <summary>
        /// Binary content of the attachment
        /// </summary>
        public byte[] data
        {
            get { return _data; }
            set
            {
                // The array is stored by reference, so later changes to its contents raise no
                // notification.
                _data = value;
                OnPropertyChanged(this, nameof(data));
            }
        }

        private Attachment _attachment;
        /// <summary>
        /// Navigation property to the associated attachment
        /// </summary>
        public Attachment Attachment
        {
            get { return _attachment; }
            set
            {
                _attachment = value;
                // Raised with a literal name instead of nameof, so it must be updated by hand if
                // the property is renamed.
                OnPropertyChanged(this, "Attachment");
            }
        }

        #endregion

        #region Database

        /// <summary>
        /// Database schema constants for binary storage
        /// </summary>
        public static class Columns
        {
            /// <summary>Primary key column</summary>
            public const string id = "id";
            /// <summary>
            /// Foreign key to attachments table
            /// </summary>
            public const string attachment_id = "attachment_id";
            /// <summary>
            /// Binary data column
            /// </summary>
            public const string data = "data";
            /// <summary>Creation timestamp column</summary>
            public const string created_at = "created_at";
            /// <summary>Last update timestamp column</summary>
            public const string updated_at = "updated_at";
        }

        /// <summary>
        /// Defines table name
        /// </summary>
        public static class Table
        {
            /// <summary>The name of the binary objects database table</summary>
            public const string Name = "binaries";
        }

        #endregion
    }
}
