/*
 * Shows the release notes for the running version inside an embedded WebView2 browser. Once the
 * window has a native handle, it checks for the WebView2 runtime; if the runtime is present, a
 * builder creates the control and adds it to the Grid. When the control is ready, it is stored and
 * pointed at the release-notes URL from the current channel's update manifest. Any other
 * navigation is cancelled and passed to the hyperlink command instead. A missing runtime or a
 * failed initialization shows a dialog and closes the window, while the view model's CloseWindow
 * event disposes the browser and closes it.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NLog;
using NLog.LayoutRenderers;
using System;
using System.CodeDom;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Windows;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Application = System.Windows.Application;


namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Serves as the Release Notes dialog form
    /// </summary>
    public partial class ReleaseNotesWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;

        public ReleaseNotesWindowViewModel Model;
        private WebView2 browser;

        /// <summary>
        /// Initialize.
        /// </summary>
        public ReleaseNotesWindow()
        {
            applicationContext = Application.Current as IApplicationContext;
            // DataContext and Model share one instance, created before InitializeComponent loads
            // the XAML.
            DataContext = Model = new ReleaseNotesWindowViewModel(applicationContext);
            InitializeComponent();
            // Browser setup waits for SourceInitialized, which WPF raises after the window's
            // native handle exists.
            SourceInitialized += (s, a) =>
            {
                if (applicationContext.Installation.IsWebView2RuntimeInstalled())
                {
                    WebView2Builder.Build(
                        (b) =>
                        {
                            // Configure WebView2
                            b.HorizontalAlignment = HorizontalAlignment.Stretch;
                            b.VerticalAlignment = VerticalAlignment.Stretch;
                            // NaN width and height mean automatic size, so with Stretch alignment
                            // the browser fills the Grid.
                            b.Height = double.NaN;
                            b.Width = double.NaN;

                            // Add to the display tree
                            Grid?.Children.Add(b);
                        },
                        (b) =>
                        {
                            // Post-initialization logic here
                            browser = b;

                            // Display the release notes
                            ViewReleaseNotes();
                        },
                        (error) =>
                        {
                            // The error dialog and the Close call are marshalled to the UI thread
                            // through the application context; Close runs only after the modal
                            // dialog is dismissed.
                            applicationContext.RunOnUiThread(() =>
                            {
                                new ErrorDialog(Evvefen.StripLib.Properties.Resources.InitializationFailure, Evvefen.StripLib.Properties.Resources.FailedToDisplayReleaseNotes, error.ToString())
                                {
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Owner = this
                                }.ShowDialog();
                                Close();
                            });
                        });
                }
                else
                {
                    SharedDialog.GetWebView2MissingDialog(this).ShowDialog();
                    Close();
                }
            };

            Model.CloseWindow += (s, a) =>
            {
                // browser is still null if the window closes before WebView2 finishes
                // initializing, so the null-conditional call skips disposal.
                browser?.Dispose();
                Close();
            };
        }

        /// <summary>
        /// Method fetches the hosted release notes 
        /// </summary>
        private void ViewReleaseNotes()
        {
            string url = GetReleaseNotesURL();

            // The version becomes the URI fragment; for example, a notes URL ending in notes.html
            // with version 1.2.3 gives notes.html#1.2.3.
            Uri uri = new Uri(url + '#' + Model.Version);

            if (browser == null)
            {
                logger.Debug("Browser not initialized, exiting");
                return;
            }

            // Each navigation URI is compared ordinally with the full release-notes URI string. An
            // exact match loads in place; any other URI, such as a clicked link, is opened through
            // the hyperlink command and the in-browser navigation is cancelled. A new handler is
            // attached on every call of this method.
            browser.NavigationStarting += (s, a) =>
            {
                logger.Debug("Received navigation request to " + a.Uri);
                // If the currently loading Uri is not ours...
                if (string.CompareOrdinal(a.Uri, uri.ToString()) != 0)
                {
                    logger.Debug("External browser opening " + a.Uri);
                    // Open it in a new process
                    DefaultCommands.HyperlinkCommand.Execute(a.Uri);

                    // Cancel the internal browser navigation
                    a.Cancel = true;
                }
            };

            browser.Source = uri;
        }

        string GetReleaseNotesURL()
        {
            // The manifest is looked up by the current release channel's manifest URL, and only
            // its ReleaseNotesUrl is used.
            var manifest = applicationContext.UpdateClient.GetManifestForUrl(applicationContext.CurrentReleaseChannel.ManifestURL);

            return manifest.ReleaseNotesUrl;
        }
    }

    public class ReleaseNotesWindowViewModel : ViewModelBase
    {
        public ReleaseNotesWindowViewModel(IApplicationContext app) : base(app)
        {
        }

        public string Version
        {
            // Read from the running App instance on every get, so no version is stored in the view
            // model.
            get => ((App)Application.Current).Version();
        }
    }
}
