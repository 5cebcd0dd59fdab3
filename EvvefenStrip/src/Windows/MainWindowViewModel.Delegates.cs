/*
 * Declares three delegate types nested in the main window's view model. One carries an error title
 * and message. The other two are sender-style signatures that report a message send's Error or its
 * successful MessageSendInfo.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Microsoft.Win32;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using System.Windows.Interop;
using Evvefen.Strip.Core;
using Evvefen.Strip.Data;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Windows.CodebookCloud;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        public delegate void ErrorMessageHandler(string title, string message);

        public delegate void MessageError(object sender, Error error);
        public delegate void MessageSuccess(object sender, MessageSendInfo info);

    }
}
