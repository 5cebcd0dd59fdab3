/*
 * View model for a window that shows the sync key. It switches between a preparing indicator and
 * the main screen, and it builds the encoded sync key on demand. When run, EncodeSyncKeyCommand
 * gathers the password, the sync key value and any stored cloud authorization id into a request.
 * It encodes that request on a background task. The encoder's begin and end events and the final
 * SyncKeyRendered event are all marshalled back to the UI thread through the application context.
 */
namespace Evvefen.Strip.Windows
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using Evvefen.Strip.Commands;
    using Evvefen.StripLib.Core;
    using Evvefen.StripLib.Model;
    using Evvefen.StripLib.Properties;
    using Evvefen.StripLib.Settings;
    using Evvefen.StripLib.Sync;
    using Evvefen.StripLib.Sync.CodebookCloud;

    public class SyncKeyDisplayWindowViewModel : ViewModelBase, ITitleHolder
    {
        private IApplicationContext applicationContext;
        private Visibility qrCodePreparingVisibility;
        private Visibility mainScreenVisibility;
        private string displayTitle;
        private string title;
        private ICommand encodeSyncKeyCommand;

        public SyncKeyDisplayWindowViewModel(IApplicationContext applicationContext) : base(applicationContext)
        {
            this.applicationContext = applicationContext;
            // Setting this to Visible also collapses the main screen through the setter, so the
            // window opens showing only the preparing indicator.
            this.QRCodePreparingVisibility = Visibility.Visible;
            this.DisplayTitle = Resources.SyncKeyDisplay;
        }

        /// <summary>
        /// Raised on the UI thread only when encoding finishes without an exception; a failed
        /// encode raises nothing.
        /// </summary>
        public event EventHandler<SyncKeyEncodingResponse> SyncKeyRendered;

        public Visibility QRCodePreparingVisibility
        {
            get 
            {
                return qrCodePreparingVisibility; 
            }

            set 
            {
                qrCodePreparingVisibility = value;
                this.OnPropertyChanged(this, "QRCodePreparingVisibility");

                // Keeps the two visibilities mutually exclusive. Visible hides the main screen,
                // while Collapsed or Hidden shows it.
                this.MainScreenVisibility = (value == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility MainScreenVisibility
        {
            get
            {
                return mainScreenVisibility;
            }

            set
            {
                mainScreenVisibility = value;
                this.OnPropertyChanged(this, "MainScreenVisibility");
            }
        }

        public string DisplayTitle
        {
            get
            {
                return displayTitle;
            }

            set
            {
                displayTitle = value;
                this.OnPropertyChanged(this, "DisplayTitle");
            }
        }

        public event EventHandler<string> TitleChanged;

        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                this.title = value;
                this.OnPropertyChanged(this, "Title");
                // Raised after the property-change notification and carries the new title value.
                this.TitleChanged?.Invoke(this, value);
            }
        }

        public ICommand EncodeSyncKeyCommand
        {
            get
            {
                // Created once on first access; every later get returns the same command instance.
                if (this.encodeSyncKeyCommand == null)
                {
                    this.encodeSyncKeyCommand = new RelayCommand((x) =>
                    {
                        SyncKeyEncodingRequest request = null;
                        // Preferences are read each time the command runs, so the latest stored
                        // credentials are used.
                        UserPreferences prefs = new UserPreferences(this.applicationContext, this.applicationContext.Registry);                       
                        
                        OAuthCredentials credentials = prefs.GetCodebookCloudCredentials();

                        if (credentials != null)
                        {
                            // A null or empty id is passed as an empty string. With no credentials
                            // at all, the two-argument request is built instead.
                            var authorizationId = string.IsNullOrEmpty(credentials.AuthorizationId) ? string.Empty : credentials.AuthorizationId;
                            request = new SyncKeyEncodingRequest(this.applicationContext.Password, this.applicationContext.SyncKeyValue, authorizationId);
                        }
                        else
                        {
                            request = new SyncKeyEncodingRequest(this.applicationContext.Password, this.applicationContext.SyncKeyValue);
                        }

                        SyncKeyURLEncoder encoder = new SyncKeyURLEncoder();

                        // These handlers may fire on the worker thread that runs Encode, so
                        // UI-bound properties are changed only via RunOnUiThread.
                        encoder.EncodingBeginning += (s, a) =>
                        {
                            this.applicationContext.RunOnUiThread(() =>
                            {
                                this.QRCodePreparingVisibility = Visibility.Visible;
                            });
                        };

                        encoder.EncodingEnded += (s, a) =>
                        {
                            this.applicationContext.RunOnUiThread(() =>
                            {
                                this.QRCodePreparingVisibility = Visibility.Collapsed;
                            });
                        };

                        // Encoding runs off the UI thread so the window stays responsive while the
                        // preparing indicator is shown.
                        Task.Factory
                            .StartNew<SyncKeyEncodingResponse>(
                                () =>
                            {
                                return encoder.Encode(request);
                            })
                            .ContinueWith((Task<SyncKeyEncodingResponse> a) =>
                            {
                                // On failure the indicator is collapsed here as well, because the
                                // end event is not relied on to have fired, and the handler
                                // returns without raising SyncKeyRendered.
                                if (a.Exception != null)
                                {
                                    this.applicationContext.RunOnUiThread(() =>
                                    {
                                        this.QRCodePreparingVisibility = Visibility.Collapsed;
                                    });
                                    return;
                                }

                                this.applicationContext.RunOnUiThread(() =>
                                {
                                    // Reaching this point means the task had no exception, so
                                    // reading Result returns the response instead of throwing.
                                    this.SyncKeyRendered?.Invoke(this, a.Result);
                                });
                            });
                    });
                }

                return this.encodeSyncKeyCommand;
            }
        }
    }
}
