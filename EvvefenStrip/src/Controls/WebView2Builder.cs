using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// Creates a WebView2 browser control. The browser keeps its profile under the user's local
    /// application data, because the default folder next to the executable is not writable in
    /// an installed application. Call on the UI thread.
    /// </summary>
    public static class WebView2Builder
    {
        private static readonly string UserDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvefen LLC", "Strip", "WebView2");

        /// <summary>
        /// attach places the new control in the window (it must be in the visual tree before it
        /// can initialize); ready receives it once its browser core runs; error receives any
        /// failure, such as a missing runtime.
        /// </summary>
        public static async void Build(Action<WebView2> attach, Action<WebView2> ready, Action<Exception> error)
        {
            try
            {
                var browser = new WebView2();
                attach(browser);
                var environment = await CoreWebView2Environment.CreateAsync(null, UserDataFolder);
                await browser.EnsureCoreWebView2Async(environment);
                ready(browser);
            }
            catch (Exception e)
            {
                error(e);
            }
        }
    }
}
