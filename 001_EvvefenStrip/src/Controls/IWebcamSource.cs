using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// A webcam that is watched for attached devices and scanned for sync key QR codes.
    /// </summary>
    public interface IWebcamSource
    {
        event EventHandler<string> WebCamAttached;
        event EventHandler<IList<string>> WebCamNamesIdentified;
        event EventHandler<string> QRCodeIdentified;
        event EventHandler QRCode1Identified;
        event EventHandler QRCode2Identified;
        event EventHandler WebCamUnavailable;
        event EventHandler<HashSet<string>> QRCodesCaptured;

        string SelectedWebCamName { get; set; }
        string[] WebCamNames { get; set; }
        ICommand CaptureQRCodeCommand { get; }

        void Start();
        void Stop();
    }
}
