/*
 * Decides which top-level window to show: new-install setup, login, main, or the secret agent
 * window. The choice depends on whether the database file exists, the application lock state and
 * the activeDisplay field. DisplayCurrentWindow and DisplaySecretAgentWindow are the entry points;
 * they route to DisplayLoginWindow, DisplayMainWindow or DisplayNewInstallWindow, which record the
 * chosen ActiveDisplay before building or reusing a window. The displayWindowInProcess flag blocks
 * a second display request while one is under way. Closing the main window, or closing the login
 * window while still locked, is cancelled and the window is hidden instead, with the active
 * display reset to None.
 */
using System;
using System.Windows.Input;
using Evvefen.StripLib.Core;
using Evvefen.Strip.Windows.Setup;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Stats;
using NLog;
using System.Web;
using System.Windows.Interop;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Sync.CodebookCloud;
using System.Net;
using Evvefen.StripLib.Properties;
using System.Net.Cache;
using Newtonsoft.Json;
using Evvefen.Strip.Core;
using System.Windows;
using System.Windows.Threading;
using Evvefen.Strip.Extensions;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows
{
    public class WindowDisplayState
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;
        private ILoginWindow loginWindow;
        private MainWindow mainWindow;
        private SetupWindow setupWindow;
        private ISecretAgentWindow omniWindow;
        /// <summary>
        /// Set after the first build, so later calls restore the existing main window instead of
        /// building another one.
        /// </summary>
        private bool mainWindowHasBeenShown;
        /// <summary>
        /// Re-entry guard: set true before a login or main window is shown, and reset to false when
        /// that display finishes, when a locked login window is hidden, or when an error is caught.
        /// </summary>
        private bool displayWindowInProcess;
        /// <summary>
        /// Which window this object treats as in front; the locked branches of DisplayCurrentWindow
        /// and DisplaySecretAgentWindow decide on it.
        /// </summary>
        private ActiveDisplay activeDisplay;
        /// <summary>
        /// Factory for the secret agent window, called again whenever the current instance is null
        /// or reports IsClosed.
        /// </summary>
        private Func<ISecretAgentWindow> secretAgentBuilder;
        /// <summary>
        /// Raised by a display settings change and consumed on the next main window display, which
        /// recenters the window on the active screen and then clears it.
        /// </summary>
        private bool mainWindowShouldRecenterActiveScreen;
        
        // used as part of the DisplayCrashReport flow to skip showing alert from codebook cloud on login
        private bool _skipRemoteMessageDisplay = false;  

        /// <summary>
        /// Default wiring: a fresh LoginWindow, and a factory that creates an OmniWindow from the
        /// same context.
        /// </summary>
        public WindowDisplayState(IApplicationContext applicationContext)
            : this(applicationContext, new LoginWindow(), () => new OmniWindow(applicationContext))
        {
        }

        /// <summary>
        /// Lets callers inject the login window and the secret agent factory. A null context throws
        /// ArgumentException, but only after the fields have been assigned.
        /// </summary>
        public WindowDisplayState(IApplicationContext applicationContext, ILoginWindow loginWindow, Func<ISecretAgentWindow> secretAgentBuilder)
        {
            this.applicationContext = applicationContext;
            this.loginWindow = loginWindow;
            this.secretAgentBuilder = secretAgentBuilder;

            if (this.applicationContext == null)
            {
                throw new ArgumentException("Application is null");
            }

            // Only records that recentering is needed; nothing moves until
            // DisplayMainWindowInterface next runs.
            applicationContext.OperatingSystemEvents.DisplaySettingsChanged += (s,a) =>
            {
                mainWindowShouldRecenterActiveScreen = true;
            };
        }

        public bool DisplayWindowInProcess
        {
            get => displayWindowInProcess;
            set => displayWindowInProcess = value;
        }

        public ILoginWindow LoginWindow
        {
            get => loginWindow;
            set => loginWindow = value;
        }

        public ISecretAgentWindow SecretAgentWindow
        {
            get => omniWindow;
            set => omniWindow = value;
        }

        public ActiveDisplay ActiveDisplay
        {
            get => activeDisplay;
            set => activeDisplay = value;
        }

        /// <summary>
        /// Checks run in this order: a missing database file shows setup; a display already in
        /// progress only restores a minimized login window; unlocked shows main; locked with
        /// activeDisplay None, Main or SecretAgent shows login; locked with Login active just
        /// restores that window. For example, a locked app whose activeDisplay is Main returns
        /// DisplayLoginWindow. Any exception clears the guard, shows an error dialog and returns
        /// Unhandled.
        /// </summary>
        public DisplayCurrentWindowResult DisplayCurrentWindow()
        {
            try
            {
                logger.Info("Entered DisplayCurrentWindow");
                // Tested before the in-process guard, so setup is shown even while another display
                // is under way.
                if(!applicationContext.FileSystem.FileExists(applicationContext.DatabaseFilename)){
                    DisplayNewInstallWindow();
                    return DisplayCurrentWindowResult.DisplayNewInstallWindow;
                }                
              
                if (displayWindowInProcess)
                {
                    logger.Info("Display window already in process");

                    // if the window is already displayed, check if window is minimized and restore.
                    if (loginWindow != null && loginWindow.WindowState != WindowState.Normal)
                    {
                        logger.Info("Restoring login window state so window is visible");
                        loginWindow.WindowState = WindowState.Normal;
                    }

                    return DisplayCurrentWindowResult.Unhandled;
                }

                if (applicationContext == null)
                {
                    logger.Info("Application context is null, exiting");
                    throw new ApplicationException("Application context is null, unable to display");
                }
                if (applicationContext.LockState == LockState.Unlocked)
                {
                    logger.Info("Application unlocked, displaying main window");
                    displayWindowInProcess = true;
                    DisplayMainWindow();
                    return DisplayCurrentWindowResult.DisplayMainWindow;
                }
                else if (activeDisplay == ActiveDisplay.None ||
                         activeDisplay == ActiveDisplay.Main ||
                         activeDisplay == ActiveDisplay.SecretAgent)
                {
                    logger.Info("Application locked, displaying login window");
                    displayWindowInProcess = true;
                    DisplayLoginWindow();
                    return DisplayCurrentWindowResult.DisplayLoginWindow;
                }
                else if (activeDisplay == ActiveDisplay.Login)
                {
                    logger.Info("Application locked, already displaying login window");

                    // if the window is already displayed, check if window is minimized and restore.
                    if (loginWindow.WindowState != WindowState.Normal)
                    {
                        loginWindow.WindowState = WindowState.Normal;
                    }

                }

                // silently drop the call
                return DisplayCurrentWindowResult.Unhandled;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error occurred in DisplayCurrentWindow");
                displayWindowInProcess = false;
                DisplayErrorWith(ex);
                return DisplayCurrentWindowResult.Unhandled;
            }
        }


        /// <summary>
        /// Modal dialog with the full exception text as its details; virtual, so a subclass can
        /// replace how display failures are reported.
        /// </summary>
        public virtual void DisplayErrorWith(Exception ex)
        {
            var alert = new ErrorDialog("Codebook Error", "Failed to display current window.", ex.ToString())
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            
            alert.ShowDialog();
        }

        /// <summary>
        /// Marks Login active before building the window, so later locked calls see login as
        /// already showing. A non-null handler replaces the default post-login path of showing the
        /// main window.
        /// </summary>
        public virtual void DisplayLoginWindow(EventHandler onLoginSuccessExternalHandler = null)
        {
            activeDisplay = ActiveDisplay.Login;
            DisplayLoginWindowInterface(onLoginSuccessExternalHandler);
        }

        /// <summary>
        /// Builds a new LoginWindow on every call, replacing whatever instance the field held
        /// before.
        /// </summary>
        protected virtual void DisplayLoginWindowInterface(EventHandler onLoginSuccessExternalHandler = null)
        {
            loginWindow = new LoginWindow();
            // If the app is unlocked by the time of closing, the close proceeds and the field is
            // cleared. Otherwise the close is cancelled, the window is hidden, and the state
            // resets to None with the guard cleared, so the next request can show login again.
            loginWindow.Closing += (s, e) =>
            {
                var unlocked = applicationContext.LockState == LockState.Unlocked;

                var win = s as Window;
                if (win != null && !unlocked)
                {
                    win.Visibility = Visibility.Hidden;
                }

                if (unlocked)
                {
                    loginWindow = null;
                }
                else
                {
                    e.Cancel = true;

                    activeDisplay = ActiveDisplay.None;
                    displayWindowInProcess = false;
                }
            };

            // Runs on the UI thread. When an external handler is given, only that handler runs;
            // the hide, the stats event and the main window display below are skipped.
            loginWindow.SetLoginSuccess((s, e) =>
            {
                applicationContext.RunOnUiThread(() =>
                {
                    if (onLoginSuccessExternalHandler != null)
                    {
                        onLoginSuccessExternalHandler.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    loginWindow.Visibility = Visibility.Hidden;

                    StatsService.RecordEvent(StatsEventPayloadAction.PasswordAccepted);
                    DisplayMainWindow(true);
                });
            });

            loginWindow.MasterPasswordInput.Focus();
            loginWindow.Display();
      
            // The guard is cleared once Display returns.
            displayWindowInProcess = false;
        }

        /// <summary>
        /// Marks Main active, then shows it; the flag tells the interface method that this call
        /// follows a successful login.
        /// </summary>
        public virtual void DisplayMainWindow(bool justUnlockedFromLoginWindow = false)
        {
            activeDisplay = ActiveDisplay.Main;
            DisplayMainWindowInterface(justUnlockedFromLoginWindow);
        }

        protected virtual void DisplayMainWindowInterface(bool justUnlockedFromLoginWindow = false)
        {
            // The first call builds the window through the context's builder. Its Loaded handler
            // raises the main-window-displayed event, while later calls raise that event directly
            // in the else branch.
            if (!mainWindowHasBeenShown)
            {
                mainWindow = (MainWindow)applicationContext.MainWindowBuilder.Build();
                mainWindow.Loaded += (s, e) =>
                {
                    logger.Debug("Invoking RaiseMainWindowDisplayed");
                    applicationContext?.RaiseMainWindowDisplayed(this, EventArgs.Empty);
                };
                // Closing only hides the window and resets the active display to None, so the same
                // instance is reused for the lifetime of this object.
                mainWindow.Closing += (s, e) =>
                {
                    mainWindow.Visibility = Visibility.Hidden;
                    e.Cancel = true;
                    activeDisplay = ActiveDisplay.None;
                };
                mainWindow.Show();
                mainWindowHasBeenShown = true;
            }
            else
            {
                var minimized = false;
                if(mainWindow != null) {
                    var hwnd = new WindowInteropHelper(mainWindow).Handle;
                    if(hwnd != IntPtr.Zero) {
                        minimized = ((uint)Native.GetWindowLong(hwnd, Native.GWL_STYLE) & (uint)Native.WS_MINIMIZE) == 0
                            || mainWindow.Visibility == Visibility.Hidden;
                    }
                }

                AutoLock.Instance.DisplayWindows();

                // When the call follows a login or the style check above is true, the window is
                // restored through SystemCommands. Otherwise Minimized becomes Normal, and Normal
                // or Maximized is kept.
                if (justUnlockedFromLoginWindow || minimized)
                {
                    SystemCommands.RestoreWindow(mainWindow);
                }
                else if (mainWindow != null)
                {
                    mainWindow.WindowState = mainWindow.WindowState == WindowState.Minimized
                        ? WindowState.Normal
                        : mainWindow.WindowState;
                }
                
                logger.Debug("Invoking RaiseMainWindowDisplayed");
                applicationContext?.RaiseMainWindowDisplayed(this, EventArgs.Empty);
            }

            // Recenters once per display settings change, then clears the flag.
            if (mainWindowShouldRecenterActiveScreen)
            {
                applicationContext.CenterWindowOnActiveScreen(mainWindow);
                mainWindowShouldRecenterActiveScreen = false;
            }

            ((App)App.Current).ShowAndSetForegroundWindow(mainWindow, Native.GetForegroundWindow(), false);
            Keyboard.Focus(mainWindow);

            // Showing the main window counts as an unlock. The auto-lock is marked unlocked,
            // restarted, and Unlocking is raised; WindowMediator listens to that event to hide the
            // lock balloon.
            AutoLock.Instance.Locked = false;
            AutoLock.Instance.Restart();
            AutoLock.Instance.RaiseUnlocking(this, EventArgs.Empty);
            displayWindowInProcess = false;

            // Passes and then clears the skip flag set by DisplayNewInstallWindow, so a skip
            // affects only the first main window display after setup.
            mainWindow?.CheckForRemoteMessage(_skipRemoteMessageDisplay);
            _skipRemoteMessageDisplay = false;
        }

        /// <summary>
        /// First ensures a live secret agent window exists. If locked and login is already active,
        /// it restores the login window and returns Unhandled. If locked otherwise, it shows login
        /// with a handler that, after unlock, marks SecretAgent active, dismisses the lock
        /// notification, restarts auto-lock and displays the secret agent window in place of the
        /// main window. When unlocked, the secret agent window is shown directly.
        /// </summary>
        public DisplaySecretAgentWindowResult DisplaySecretAgentWindow()
        {
            logger.Info("Entered DisplaySecretAgentWindow");

            if (omniWindow == null || omniWindow.IsClosed)
            {
                omniWindow = secretAgentBuilder();
            }

            if (applicationContext.LockState == LockState.Locked)
            {
                // if an instance of login window is already displayed, exit and do not attempt to redisplay
                if (activeDisplay == ActiveDisplay.Login)
                {
                    if (loginWindow.WindowState != WindowState.Normal)
                    {
                        logger.Info("Restoring login window state to normal so window is visible");
                        loginWindow.WindowState = WindowState.Normal;
                    }

                    logger.Info("Login window already display, exiting");
                    return DisplaySecretAgentWindowResult.Unhandled;
                }

                DisplayLoginWindow((s, a) =>
                {
                    activeDisplay = ActiveDisplay.SecretAgent;
                    ((App) App.Current).DismissLockNotification();
                    AutoLock.Instance.Shutdown();
                    AutoLock.Instance.Start();

                    applicationContext.RunOnUiThread(omniWindow.Display);
                });

                return DisplaySecretAgentWindowResult.DisplayLoginWindow;
            }

            activeDisplay = ActiveDisplay.SecretAgent;
            omniWindow.Display();

            return DisplaySecretAgentWindowResult.DisplaySecretAgent;
        }

        /// <summary>
        /// Opens setup once; a second call while it is open restores and activates it. With an
        /// invitation code, the card is fetched synchronously and decides the flow: success picks
        /// the invitation flow with the recipient's email, HTTP 409 Conflict jumps to the sync key
        /// scan page, and any other HTTP error is shown after rendering. Any other response keeps
        /// the plain new install flow.
        /// </summary>
        public void DisplayNewInstallWindow()
        {
            if(setupWindow == null) {
                var flow = DisplayFlow.NewInstall;
                var customPageOverride = (Page?)null;
                var invitationCard = (InvitationCard)null;  
                var email = string.Empty;
                var invitationError = (Error)null;

                if(!string.IsNullOrEmpty(applicationContext.InvitationCode)){
                    // This window supplies the view model's client for the lookup; the window
                    // actually shown is created below with the chosen flow.
                    setupWindow = new SetupWindow(applicationContext, DisplayFlow.NewInstall);
                    var setupViewModel = (SetupWindowViewModel)setupWindow.DataContext;

                    var response = setupViewModel.client.GetInvitationCard(applicationContext.InvitationCode);
                    if(response == null){
                        logger.Error("Failed to retrieve response for invitation card");
                    } else if(response.Status == ResponseStatus.Success) {
                        logger.Debug("Recevied invitation card and recipient email");
                        invitationCard = response.Value;
                        email = invitationCard.RecipientEmail;
                        flow = DisplayFlow.NewInstallWithInvitationCode;
                    } else if(response.Status == ResponseStatus.Failure){
                        logger.Debug("Recevied invitation card error");
                        var httpError = response.Error as HttpError;
                        if(httpError != null) {
                            logger.Debug($"HTTP status code from error:{(int)httpError.StatusCode}");
                            if(httpError.StatusCode == HttpStatusCode.Conflict){
                                customPageOverride = Page.ScanSyncKey;    
                            } else {
                                invitationError = response.Error;
                            }
                        }
                    }
                }
            
                setupWindow = new SetupWindow(applicationContext, flow);
                // Only a Conflict response sets an override page.
                if(customPageOverride != null){
                    setupWindow.CustomDefaultPage = customPageOverride;
                }

                var windowsViewModel = (SetupWindowViewModel)setupWindow.DataContext;
                if(flow == DisplayFlow.NewInstallWithInvitationCode && invitationCard != null){
                    windowsViewModel.SetInvitationResponseData(invitationCard, InvitationOfferResponse.Accept);
                    windowsViewModel.EmailAddress = email;
                }

                if(invitationError != null){
                    // Deferred to ContentRendered, so the error is displayed once the setup window
                    // has rendered.
                    setupWindow.ContentRendered += (s,e) => {
                        var invitationOffer = new InvitationOffer(applicationContext, setupWindow);
                        invitationOffer.DisplayError(invitationError);
                    };
                }
                setupWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Clearing the field on close lets the next call build a fresh setup window
                // instead of reactivating a closed one.
                setupWindow.Closing += (s, e) => { setupWindow = null; };
                setupWindow.Show();
            } else {
                setupWindow.WindowState = WindowState.Normal;
                setupWindow.Activate();
            }

            // prevent codebook cloud from notifying user about remote message that should be displayed after login
            _skipRemoteMessageDisplay = true;
        }
    }
}
