using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NLog;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Opens a web page in the user's browser and waits for the browser to be sent back to this
    /// machine, as a payment page does when it finishes. The first request under the prefix gets
    /// a page showing the message, then onDone runs (on a background thread) and the listener
    /// closes. The listener also closes when the application exits.
    /// </summary>
    public class LocalHTTPServerListener
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext application;
        private readonly string prefix;
        private readonly string url;
        private readonly string message;
        private readonly Action onDone;

        public LocalHTTPServerListener(IApplicationContext application, string prefix, string url, string message, Action onDone)
        {
            this.application = application;
            // HttpListener prefixes must end with a slash.
            this.prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            this.url = url;
            this.message = message;
            this.onDone = onDone;
        }

        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            application.ApplicationExiting += (s, e) => listener.Close();

            Task.Run(async () =>
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    var page = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = page.Length;
                    await context.Response.OutputStream.WriteAsync(page);
                    context.Response.Close();
                    onDone?.Invoke();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    logger.Info(e, $"Stopped listening on {prefix}");
                }
                finally
                {
                    listener.Close();
                }
            });

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
