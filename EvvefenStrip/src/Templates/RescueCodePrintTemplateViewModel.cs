using System.Windows.Media.Imaging;
using Evvefen.Strip.Windows;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Templates
{
    /// <summary>
    /// Data for the printable rescue code page (RescueCodePrintTemplate.xaml): the two QR codes of
    /// the sync key with a title and instructions.
    /// </summary>
    public class RescueCodePrintTemplateViewModel : ViewModelBase
    {
        private BitmapSource qrCode1;
        private BitmapSource qrCode2;
        private string rescueCodeTitle;
        private string rescueCodeInstructions;

        public RescueCodePrintTemplateViewModel(IApplicationContext application) : base(application)
        {
        }

        public BitmapSource QRCode1
        {
            get => qrCode1;
            set { qrCode1 = value; OnPropertyChanged(this, nameof(QRCode1)); }
        }

        public BitmapSource QRCode2
        {
            get => qrCode2;
            set { qrCode2 = value; OnPropertyChanged(this, nameof(QRCode2)); }
        }

        public string RescueCodeTitle
        {
            get => rescueCodeTitle;
            set { rescueCodeTitle = value; OnPropertyChanged(this, nameof(RescueCodeTitle)); }
        }

        public string RescueCodeInstructions
        {
            get => rescueCodeInstructions;
            set { rescueCodeInstructions = value; OnPropertyChanged(this, nameof(RescueCodeInstructions)); }
        }
    }
}
