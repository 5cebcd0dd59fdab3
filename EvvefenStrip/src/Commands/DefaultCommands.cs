using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using NLog;

namespace Evvefen.Strip.Commands
{
    /// <summary>
    /// Commands shared by windows that have no view model of their own.
    /// </summary>
    public static class DefaultCommands
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Opens the parameter (a URL, Uri or mailto link) with the user's default handler.
        /// </summary>
        public static ICommand HyperlinkCommand { get; } = new RelayCommand(o => Open(o?.ToString()), o => o != null);

        /// <summary>
        /// Puts the parameter's text on the clipboard as-is: unlike SecureClipboard it stays in
        /// the clipboard history, so it is only for non-secret text such as error messages.
        /// </summary>
        public static ICommand UnsecureCopyToClipboardCommand { get; } = new RelayCommand(o => Clipboard.SetText(o?.ToString() ?? string.Empty));

        /// <summary>
        /// Starts an email to support; a parameter becomes the message body.
        /// </summary>
        public static ICommand EmailSupportCommand { get; } = new RelayCommand(o =>
        {
            var mailto = "mailto:" + StripLib.Properties.Resources.SupportEmailAddress;
            if (o != null)
            {
                mailto += "?body=" + Uri.EscapeDataString(o.ToString());
            }

            Open(mailto);
        });

        private static void Open(string target)
        {
            try
            {
                // UseShellExecute lets the shell pick the browser or mail client for the link.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Win32Exception e)
            {
                logger.Info(e, $"No application is available to open {target}");
            }
        }
    }
}
