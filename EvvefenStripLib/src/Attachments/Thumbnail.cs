using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// The preview image of an attachment, as made by an IThumbnailGenerator.
    /// </summary>
    public class Thumbnail : ModelBase
    {
        #region Properties

        private string _attachment_id;
        private byte[] _data;

        /// <summary>GUID identifier of the associated attachment</summary>
        public string attachment_id { get => _attachment_id; set { _attachment_id = value; OnPropertyChanged(this, nameof(attachment_id)); } }

        /// <summary>Encoded image bytes of the preview</summary>
        public byte[] data { get => _data; set { _data = value; OnPropertyChanged(this, nameof(data)); } }

        #endregion

        #region Database

        public static class Columns
        {
            public const string id = "id";
            public const string attachment_id = "attachment_id";
            public const string data = "data";
            public const string created_at = "created_at";
            public const string updated_at = "updated_at";
        }

        #endregion
    }
}
