using System;
using System.Windows;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.Attachments
{
    /// <summary>
    /// Asks what to do with images over the attachment size limit: compress them, leave them out,
    /// or cancel the import. Closing the window without a choice raises nothing.
    /// </summary>
    public partial class CompressionOptionDialogWindow : Window
    {
        public event EventHandler<Maybe<CompressionOption>> CompressionSelected;

        public CompressionOptionDialogWindow(IApplicationContext applicationContext, bool multipleFiles)
        {
            InitializeComponent();
            var limit = AttachmentFactory.MaxFileSize / (1024 * 1024);
            Message.Text = multipleFiles
                ? $"Some images are larger than {limit:0} MB. They can be compressed to fit, or left out."
                : $"The image is larger than {limit:0} MB. It can be compressed to fit, or left out.";
        }

        private void Compress_Click(object sender, RoutedEventArgs e) => Select(CompressionOption.Compress);

        private void Exclude_Click(object sender, RoutedEventArgs e) => Select(CompressionOption.Exclude);

        private void Cancel_Click(object sender, RoutedEventArgs e) => Select(CompressionOption.Cancel);

        private void Select(CompressionOption option)
        {
            CompressionSelected?.Invoke(this, Maybe<CompressionOption>.Just(option));
            Close();
        }
    }
}
