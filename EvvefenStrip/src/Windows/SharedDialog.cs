/*
 * Builds the informational dialog shown when the WebView2 runtime is missing. Its title and text
 * come from the shared resource strings, its details area is collapsed, and its Yes button opens a
 * download link through the hyperlink command.
 */
using System.Windows;
using Evvefen.Strip.Commands;

namespace Evvefen.Strip.Windows
{
    public static class SharedDialog
    {
        /// <summary>
        /// The dialog is returned unshown and centered on the given owner, so the caller decides
        /// whether to show it modally or modelessly.
        /// </summary>
        public static MessageBoxDialog GetWebView2MissingDialog(Window owner){
             return new MessageBoxDialog(StripLib.Properties.Resources.MissingRuntimeRequirement,
                    StripLib.Properties.Resources.WebView2RuntimeMissingMessage, MessageBoxIcon.Information)
                    {
                        Details = { Visibility = Visibility.Collapsed },
                        Yes =
                        {
                            Command = new ProxyCommand(DefaultCommands.HyperlinkCommand),
                            CommandParameter = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"
                        },
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = owner
                    };
        }
    }
}
