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
using Strip;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.Model;
using Telerik.Windows.Controls.FixedDocumentViewer;
using XamlAnimatedGif;
using Evvefen.Strip.Platform;
using Evvefen.Strip.Types;
using Evvefen.Strip.Utilities;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Core;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Resources;
using Evvefen.Strip.Windows.Dialogs;
using Evvefen.Strip.Windows.ViewModels;
using Evvefen.Strip.Resources.Strings;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Selects which part of an entry's details the window shows. Members take the implicit
        /// values 0 and 1, so reordering them changes their numeric values.
        /// </summary>
        public enum EntryDetailView
        {
            Fields,
            Images
        }
        /// <summary>
        /// Tells sharing a whole entry apart from sharing a single field of it.
        /// </summary>
        public enum ShareItemType
        {
            Entry,
            Field
        }
    }
}
