/*
 * Exposes window-opening actions to WPF views as commands and methods, and hands every display to
 * a WindowDisplayState built from the application context. The current-window command runs through
 * a debounce dispatcher. The secret-agent command is enabled only while the database file exists.
 * The locking-notification flag comes from registry-backed user preferences.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Windows;

namespace Evvefen.Strip.Windows
{
    public class WindowMediatorViewModel : ViewModelBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private ICommand displayCurrentWindowCommand;
        private ICommand displaySecretAgentCommand;

        private readonly UserPreferences userPreferences;
        private readonly WindowDisplayState windowDisplayState;

        /// <summary>
        /// dispatcher for throttling quick invocations of the display current window command
        /// </summary>
        private readonly DebounceDispatcher userThrottle = new DebounceDispatcher();
        /// <summary>
        /// Milliseconds is only the millisecond component of the span, so this gives 200; a span of
        /// 1200 ms would also give 200.
        /// </summary>
        private readonly int throttleDelay = TimeSpan.FromMilliseconds(200).Milliseconds;

        public WindowMediatorViewModel(IApplicationContext applicationContext)
            : base(applicationContext)
        {
            // ShouldNotifyWhenLocking asks these preferences on every read and keeps no copy here.
            userPreferences = new UserPreferences(applicationContext, new RegistryRepository());
            windowDisplayState = new WindowDisplayState(applicationContext);
        }

        public bool ShouldNotifyWhenLocking
        {
            get { return userPreferences.GetShouldNotifyWhenLocking(); }
        }

        public ICommand DisplayCurrentWindowCommand
        {
            get
            {
                // The command is created on first access and cached, so bindings always get the
                // same instance.
                return displayCurrentWindowCommand ?? (displayCurrentWindowCommand = new RelayCommand(x =>
                {
                    logger.Info("Executing DisplayCurrentWindowCommand");
                    // The display goes through the dispatcher with the 200 ms delay instead of
                    // running at once.
                    userThrottle.Throttle(throttleDelay, p =>
                    {
                        logger.Info("Executing DisplayCurrentWindow");
                        windowDisplayState.DisplayCurrentWindow();
                    });
                }));
            }
        }

        public ICommand DisplaySecretAgentCommand
        {
            get
            {
                // The can-execute predicate keeps this command disabled until the database file
                // exists.
                return displaySecretAgentCommand ?? (displaySecretAgentCommand = new RelayCommand(x =>
                {
                    logger.Info("Executing DisplaySecretAgentCommand");
                    ((App)System.Windows.Application.Current).ResetKeyTracking();
                    // Key tracking on the App is reset just before this window is shown.
                    windowDisplayState.DisplaySecretAgentWindow();
                }, x => ApplicationContext.FileSystem.FileExists(ApplicationContext.DatabaseFilename)));
            }
        }

        public void DisplayLoginWindow()
        {
            // No success callback is passed.
            windowDisplayState.DisplayLoginWindow(null);
        }

        public void DisplayLoginWindow(EventHandler onLoginSuccess)
        {
            windowDisplayState.DisplayLoginWindow(onLoginSuccess);
        }

        public void DisplayNewInstallWindow()
        {
            windowDisplayState.DisplayNewInstallWindow();
        }
    }
}
