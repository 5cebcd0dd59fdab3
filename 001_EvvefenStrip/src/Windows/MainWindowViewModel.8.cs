using System.Security.Cryptography;
using System.Web;
using System.Windows;
using Microsoft.Win32;
using Evvefen.StripLib.Core;
using System.Windows.Interop;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        public delegate void ErrorMessageHandler(string title, string message);

        public delegate void MessageError(object sender, Error error);
        public delegate void MessageSuccess(object sender, MessageSendInfo info);

    }
}
