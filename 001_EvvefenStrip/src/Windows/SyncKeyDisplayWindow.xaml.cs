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
    /// Loads the window's XAML layout, which declares no content.
    /// </summary>
    public SyncKeyDisplayWindow(IApplicationContext applicationContext)
    {
        InitializeComponent();
    }
}
