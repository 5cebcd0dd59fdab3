using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NLog;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Receives an OAuth authorization code: opens the sign-in page in the browser and listens on a
    /// loopback redirect URL for the request that carries the code. The listener is bound only
    /// while Authenticate runs.
    /// </summary>
    public class LocalServerCodeReceiver
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loopback port of the redirect URL; the sign-in registrations use this port.
        /// </summary>
        public static int port = 57420;

        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromMinutes(5);

        private readonly SyncServiceType serviceType;

        public LocalServerCodeReceiver(SyncServiceType serviceType)
            : this(serviceType, $"http://127.0.0.1:{port}/authorize/")
        {
        }

        /// <summary>
        /// The redirect URL must end with "/", as HttpListener prefixes do.
        /// </summary>
        public LocalServerCodeReceiver(SyncServiceType serviceType, string redirectUrl)
        {
            this.serviceType = serviceType;
            RedirectUrl = redirectUrl;
        }

        public string RedirectUrl { get; }

        /// <summary>
        /// Returns the code from the redirect, or an empty string when the user denied access, the
        /// wait timed out after five minutes, or the listener failed.
        /// </summary>
        public string Authenticate(string url)
        {
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(RedirectUrl);
                listener.Start();
                OpenBrowser(url);

                var deadline = DateTime.UtcNow + ResponseTimeout;
                while (true)
                {
                    Task<HttpListenerContext> next = listener.GetContextAsync();
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero || !next.Wait(remaining))
                    {
                        logger.Info($"No {serviceType} authorization received on {RedirectUrl}");
                        return string.Empty;
                    }

                    var context = next.Result;
                    var query = context.Request.QueryString;
                    var code = query.Get("code");
                    var error = query.Get("error");
                    // Requests without either value (a browser retry, a probe) are answered and
                    // the wait goes on.
                    if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error))
                    {
                        Respond(context, HttpStatusCode.BadRequest, "No authorization code was received.");
                        continue;
                    }

                    if (!string.IsNullOrEmpty(error))
                    {
                        logger.Info($"{serviceType} authorization failed: {error}");
                        Respond(context, HttpStatusCode.OK, "Authorization was not granted. You can close this window.");
                        return string.Empty;
                    }

                    Respond(context, HttpStatusCode.OK, "Authorization complete. You can close this window and return to the application.");
                    return code;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failed to receive the {serviceType} authorization code on {RedirectUrl}");
                return string.Empty;
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// A browser that cannot be started is only logged; the redirect can still arrive from a
        /// browser opened by other means.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to open the browser for sign-in");
            }
        }

        private static void Respond(HttpListenerContext context, HttpStatusCode status, string message)
        {
            var body = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
