using System;

namespace Evvefen.StripLib.Attachments
{
    public enum AttachmentType
    {
        Image
    }

    /// <summary>
    /// Cancel is 0, so a default-initialised status reads as Cancel, not Success.
    /// </summary>
    public enum AttachmentResponseStatus
    {
        Cancel,
        Exclude,
        Failure,
        Exception,
        Success,
        /// <summary>Same value as Exclude: the user left a file out for its size.</summary>
        TooLarge = Exclude,
        /// <summary>Same value as Failure, which a failed compression returns with its message.</summary>
        CompressionFailed = Failure
    }
}
