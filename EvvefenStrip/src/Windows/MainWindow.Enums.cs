/*
 * Declares two enums nested inside the main window's partial class, each with two members: one
 * choosing between Fields and Images, the other between Entry and Field.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Web;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using ModernWpf;
using NLog;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.Model;
using XamlAnimatedGif;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Core;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Extensions;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Because it is nested, code outside the window names it as MainWindow.EntryDetailView.
        /// </summary>
        public enum EntryDetailView
        {
            Fields,
            Images
        }
        /// <summary>
        /// No values are assigned, so Entry is 0 and Field is 1, and a cast integer maps to a
        /// member by declaration order.
        /// </summary>
        public enum ShareItemType
        {
            Entry,
            Field
        }
    }
}
