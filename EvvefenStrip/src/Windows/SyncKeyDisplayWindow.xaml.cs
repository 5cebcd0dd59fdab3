using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using System.Windows;

using Evvefen.StripLib.Core;
using Evvefen.StripLib.Security;

namespace Evvefen.Strip.Windows;

public partial class
    SyncKeyDisplayWindow : Window
{
    /// <summary>
    /// Shows the sync key's two QR codes through a SyncKeyDisplayPage, which encodes the key
    /// when it loads.
    /// </summary>
    public SyncKeyDisplayWindow(IApplicationContext applicationContext)
    {
        InitializeComponent();
        Content = new Pages.SyncKeyDisplayPage(this, false);
    }
}
