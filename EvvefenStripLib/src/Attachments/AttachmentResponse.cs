/*
 * Describes the outcome of one attachment attempt: either Success carrying the attachment, or a
 * status with a message or exception and the file it concerns. Maybe fields record which parts
 * were supplied, and the string getters turn absent values into empty strings.
 */
using System;
using System.IO;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class AttachmentResponse
    {
        private readonly Attachment attachment;
        private readonly Maybe<string> message;
        private readonly Maybe<string> file;
        private Exception exception = null;

        /// <summary>
        /// Stores message and file as Just of an empty string, so HasMessage and HasFile return
        /// true even though both are empty.
        /// </summary>
        public AttachmentResponse(AttachmentResponseStatus status) : this(status, string.Empty, string.Empty)
        {
        }

        public AttachmentResponse(AttachmentResponseStatus status, string message, string file)
        {
            this.Status = status;
            this.message = Maybe<string>.Just(message);
            this.file = Maybe<string>.Just(file);
        }

        /// <summary>
        /// No message is stored here; DisplayMessage shows the exception's message instead.
        /// </summary>
        public AttachmentResponse(AttachmentResponseStatus status, Exception exception, string file)
        {
            this.Status = status;
            this.exception = exception;
            this.file = Maybe<string>.Just(file);
        }

        public AttachmentResponse(Attachment attachment)
        {
            this.attachment = attachment;
            this.Status = AttachmentResponseStatus.Success;
        }

        public AttachmentResponseStatus Status { get; }

        public bool HasAttachment()
        {
            return attachment != null;
        }

        public bool HasMessage()
        {
            return message.HasValue();
        }

        public Attachment GetAttachment()
        {
            return this.attachment;
        }

        public bool HasFile()
        {
            return this.file.HasValue();
        }

        public Exception GetException()
        {
            return this.exception;
        }

        public string DisplayMessage
        {
            // An exception's message takes precedence over any stored message.
            get => exception != null ? exception.Message : Message;
        }

        public string Message
        {
            get => message.HasValue() ? message.Value : string.Empty;
        }

        public string File
        {
            get => file.HasValue() ? file.Value : string.Empty;
        }

        public string Filename
        {
            // FileInfo strips any directory part, so "C:\\a\\b.jpg" gives "b.jpg". An empty File
            // gives an empty name without touching FileInfo.
            get => string.IsNullOrEmpty(File) ? string.Empty : new FileInfo(File).Name;
        }
    }
}
