using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using NLog;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Repositories;

namespace Evvefen.Strip.Windows.Attachments
{
    /// <summary>
    /// Shows an image attachment at its own size, scaled down to fit the work area. A saved
    /// attachment's bytes are read from the database; an unsaved one uses its bytes in memory.
    /// </summary>
    public partial class AttachmentViewerWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public AttachmentViewerWindow(IApplicationContext applicationContext, Attachment attachment)
        {
            InitializeComponent();
            Title = attachment.name;
            MaxWidth = SystemParameters.WorkArea.Width * 0.9;
            MaxHeight = SystemParameters.WorkArea.Height * 0.9;

            try
            {
                var binary = attachment.Exists()
                    ? new BinaryRepository(applicationContext.Connection.DatabaseConnection).FindByAttachmentId(attachment.id)
                    : attachment.Binary;
                var image = new BitmapImage();
                using (var stream = new MemoryStream(binary.data))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();
                Picture.Source = image;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Unable to display attachment {attachment.name}");
                Status.Text = $"{attachment.name} can not be displayed.";
            }
        }
    }
}
