// Stands in for WPFMediaKit.DirectShow.Controls.VideoCaptureElement and MultimediaUtil (WPFMediaKit package).
// A webcam is a device this stand-in does not reach: it lists no video inputs, so no capture ever opens
// and the element stays empty (the app then shows its no-webcam state).
using System;
using System.Windows;

namespace WPFMediaKit.DirectShow.Controls
{
    public static class MultimediaUtil
    {
        /// <summary>
        /// Names of the video capture devices; none are reachable through this stand-in.
        /// </summary>
        public static string[] VideoInputNames => Array.Empty<string>();
    }

    public class VideoCaptureElement : FrameworkElement
    {
        public static readonly DependencyProperty VideoCaptureSourceProperty = DependencyProperty.Register(
            nameof(VideoCaptureSource), typeof(string), typeof(VideoCaptureElement));

        public static readonly RoutedEvent MediaOpenedEvent = EventManager.RegisterRoutedEvent(
            nameof(MediaOpened), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(VideoCaptureElement));

        /// <summary>
        /// Name of the capture device to show, one of MultimediaUtil.VideoInputNames; null stops the capture.
        /// </summary>
        public string VideoCaptureSource
        {
            get => (string) GetValue(VideoCaptureSourceProperty);
            set => SetValue(VideoCaptureSourceProperty, value);
        }

        /// <summary>
        /// Raised when a capture device starts delivering frames; with no devices listed it is never raised.
        /// </summary>
        public event RoutedEventHandler MediaOpened
        {
            add => AddHandler(MediaOpenedEvent, value);
            remove => RemoveHandler(MediaOpenedEvent, value);
        }
    }
}
