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
        Success
    }
}
