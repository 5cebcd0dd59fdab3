/*
 * Owns the system tray icon and connects it to the window view model's display and exit commands.
 * The constructor builds the icon, disposes it on a Windows session lock and rebuilds it on
 * unlock, applies theme updates to it, and ties AutoLock events to showing or hiding the lock
 * balloon. During construction it may also open the login or new install window, depending on the
 * startup configuration and whether the database file exists. It then resets AutoLock.
 */
using System;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Interop;
using System.Windows.Media;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Startup;
using System.Windows.Controls;
using System.Windows.Threading;
using NLog;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.Strip.Windows
{
    public class WindowMediator : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ApplicationConfiguration configuration;
        /// <summary>
        /// View model over the running App; it supplies the commands that the tray icon and its
        /// menu invoke.
        /// </summary>
        private readonly WindowMediatorViewModel Model;
        /// <summary>
        /// Null between a Windows lock, when it is disposed, and the next unlock, when it is
        /// rebuilt.
        /// </summary>
        private TaskbarIcon notifyIcon;
        private readonly IApplicationContext applicationContext;

        public WindowMediator(IApplicationContext applicationContext, ApplicationConfiguration configuration)
        {
            this.configuration = configuration;
            this.applicationContext = applicationContext;

            Model = new WindowMediatorViewModel((App)App.Current);

            InitializeTaskbarIcon();

            // The Taskbar Icon needs to be specifically released prior to a windows lock to avoid 
            // toggling the windows taskbar tray.
            this.applicationContext.OperatingSystemEvents.WindowsLock += (s, a) =>
            {
                if(notifyIcon == null) { return; }
                notifyIcon.Dispose();
                notifyIcon = null;
            };

            // When unlocking from a windows lock, this event is triggered.
            this.applicationContext.OperatingSystemEvents.WindowsUnlock += (s, a) =>
            {
                InitializeTaskbarIcon();
            };

            // The startup display runs after the icon exists and the Windows lock handlers are
            // attached, but before the theme and AutoLock handlers are registered.
            Window_Initialized(this, EventArgs.Empty);

            applicationContext.ApplicationThemeUpdated += (s, a) =>
            {
                logger.Debug("Application theme updated, attempting to update notify icon styles");
                notifyIcon?.UpdateDefaultStyle();
                logger.Debug("Finished update notify icon styles");
            };

            // Lock/Unlock timers
            AutoLock.Instance.Unlocking += (s, a) =>
            {
                DismissNotification();
            };

            // The balloon appears only when the view model's ShouldNotifyWhenLocking is on and the
            // icon currently exists.
            AutoLock.Instance.Locking += (sender, args) =>
            {
                if (Model != null && Model.ShouldNotifyWhenLocking)
                    notifyIcon?.ShowBalloonTip(StripLib.Properties.Resources.Codebook, StripLib.Properties.Resources.CodebookLocked, BalloonIcon.Info);
            };

            // Restart auto-Lock in case user disabled it in the options screen
            AutoLock.Instance.Reset();
        }

        /// <summary>
        /// Returns at once while an icon exists, so repeated unlock events don't create duplicates.
        /// Both a left click and a double click run DisplayCurrentWindowCommand.
        /// </summary>
        private void InitializeTaskbarIcon()
        {
            logger.Debug("Entered InitializeTaskbarIcon");
            if(notifyIcon != null) { return; }
            
            logger.Debug("Notify icon not initialized, initializing now");
            // Brushes and styles are looked up in application resources; WPF's FindResource throws
            // if a key is missing.
            notifyIcon = new TaskbarIcon
            {
                Visibility = Visibility.Visible,
                IconSource = applicationContext.GetApplicationIcon(),
                MenuActivation = PopupActivationMode.DoubleClick,
                LeftClickCommand = Model.DisplayCurrentWindowCommand,
                DoubleClickCommand = Model.DisplayCurrentWindowCommand,
                ContextMenu = new ContextMenu
                {
                    Background = (SolidColorBrush)Application.Current.FindResource("WindowFrameColor"),
                    Items =
                    {
                        new MenuItem
                        {
                            Header = StripLib.Properties.Resources.DisplaySecretAgent,
                            Style = (Style)Application.Current.FindResource(
                                "CodebookDefaultMenuItemStyle"),
                            Command = Model.DisplaySecretAgentCommand
                        },
                        new MenuItem
                        {
                            Header = StripLib.Properties.Resources.DisplayCodebook,
                            Style = (Style)Application.Current.FindResource(
                                "CodebookBoldMenuItemStyle"),
                            Command = Model.DisplayCurrentWindowCommand
                        },
                        new Separator(),
                        new MenuItem
                        {
                            Header = StripLib.Properties.Resources.ExitCodebook,
                            Style = (Style)Application.Current.FindResource(
                                "CodebookDefaultMenuItemStyle"),
                            Command = Model.ExitApplicationCommand
                        },
                    }
                }
            };
            
            if (notifyIcon == null)
            {
                logger.Error("Failed to create notify icon");
                return;
            }

            notifyIcon.DataContext = Model;
            notifyIcon.Visibility = Visibility.Visible;
            logger.Debug("Notify icon assigned data context");
            
            // Adding logging to test TrayContextMenu bug
            if (notifyIcon.ContextMenu != null)
            {
                notifyIcon.ContextMenu.Opened += (s, a) => { logger.Debug("Notify icon context menu opened"); };
                notifyIcon.ContextMenu.Closed += (s, a) => { logger.Debug("Notify icon context menu closed"); };
            }
            else
            {
                logger.Debug("Notify icon context menu is null, unable to register event handlers");
            }
        }

        /// <summary>
        /// Does nothing while the icon is absent, such as during a Windows session lock.
        /// </summary>
        public void ShowNotificationError(string message)
        {
            notifyIcon?.ShowBalloonTip(StripLib.Properties.Resources.Codebook, 
                message, BalloonIcon.Error);
        }

        /// <summary>
        /// Clear lock notification
        /// </summary>
        public void DismissNotification()
        {
            // Hides the balloon only when lock notifications are enabled, the same condition under
            // which the Locking handler shows it.
            if (Model.ShouldNotifyWhenLocking)
                notifyIcon.HideBalloonTip();
        }

        public void SetNotificationIconToolTip(string tooltip)
        {
            if(notifyIcon == null) { return; }
            notifyIcon.ToolTipText = tooltip;
        }

        /// <summary>
        /// Called once from the constructor. Unless NoLoginOnStartup is set, an existing database
        /// opens login and a missing one opens new install setup.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            if (!configuration.NoLoginOnStartup)
            {
                if (applicationContext.FileSystem.FileExists(applicationContext.DatabaseFilename))
                {
                    Model.DisplayLoginWindow();
                }
                else
                {
                    Model.DisplayNewInstallWindow();
                }
            }
        }

        public void DisplaySecretAgentWindow()
        {
            logger.Debug("Entered DisplaySecretAgentWindow");
            // Guarded by CanExecute, whereas DisplayCurrentWindow executes its command
            // unconditionally.
            if (Model.DisplaySecretAgentCommand.CanExecute(null))
            {
                Model.DisplaySecretAgentCommand.Execute(null);
            }
        }

        public void DisplayCurrentWindow()
        {
            logger.Debug("Entered DisplayCurrentWindow");
            Model.DisplayCurrentWindowCommand.Execute(null);
        }

        public void Dispose()
        {
            // Releases only the tray icon; the event subscriptions made in the constructor stay
            // attached.
            notifyIcon?.Dispose();
        }
    }
}
