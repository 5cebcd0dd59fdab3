using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NLog;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Stats;
using LibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Unlocks the application with the master password, or with Windows Hello when it is turned
    /// on. A password that opens both databases unlocks: the lock state becomes Unlocked, the
    /// unlocking events run (they start the application services), the login success handler
    /// runs and the window closes. Closing it while still locked is left to WindowDisplayState,
    /// which hides it instead.
    /// </summary>
    public partial class LoginWindow : Window, ILoginWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly App app;
        private EventHandler loginSuccess;
        private bool unlocking;

        public LoginWindow()
        {
            app = (App)Application.Current;
            InitializeComponent();
            MasterPassword.GotFocus += (s, a) => MasterPassword.ApplyPasswordBoxRevealModeFix();
            // Hello is offered, and asked once, when the window first shows.
            ContentRendered += (s, a) =>
            {
                if (HelloUsable())
                {
                    HelloButton.Visibility = Visibility.Visible;
                    Hello_Click(this, new RoutedEventArgs());
                }
            };
        }

        public PasswordBox MasterPasswordInput => MasterPassword;

        public void SetLoginSuccess(EventHandler onLoginSuccess)
        {
            loginSuccess = onLoginSuccess;
        }

        public void Display()
        {
            Show();
            WindowState = WindowState.Normal;
            app.ShowAndSetForegroundWindow(this, Native.GetForegroundWindow(), false);
            MasterPassword.Focus();
        }

        /// <summary>
        /// Hello unlocks with the master password stored under it (kept only while "first login and
        /// unlock" is chosen), or, with only "unlock" chosen, with the password of this session's
        /// earlier login. Either way the password reminder period (days since the last master
        /// password login) must not have run out.
        /// </summary>
        private bool HelloUsable()
        {
            var hello = app.WindowsHelloService;
            var unlockOnly = app.IsWindowsHelloUnlockEnabled && !string.IsNullOrEmpty(app.Password);
            if (!hello.IsHelloAvailable || !(hello.IsCredentialStored || unlockOnly))
            {
                return false;
            }

            var preferences = new UserPreferences(app, new RegistryRepository());
            var period = preferences.HelloPasswordReminderPeriod;
            return period == int.MaxValue || (DateTime.Now - preferences.LastPasswordAuthDate).TotalDays < period;
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(MasterPassword.Password))
            {
                Status.Text = LibResources.PleaseEnterYourMasterPassword;
                return;
            }

            Unlock(MasterPassword.Password, false);
        }

        private async void Hello_Click(object sender, RoutedEventArgs e)
        {
            if (unlocking)
            {
                return;
            }

            var hello = app.WindowsHelloService;
            string password = null;
            try
            {
                if (hello.IsCredentialStored)
                {
                    password = await hello.RetrievePassword();
                }
                else if (await hello.ConsentPrompt())
                {
                    password = app.Password;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Windows Hello login failed");
            }

            if (string.IsNullOrEmpty(password))
            {
                StatsService.RecordEvent(StatsEventPayloadAction.WindowsHelloLoginFailed);
                MasterPassword.Focus();
                return;
            }

            Unlock(password, true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The databases open off the UI thread; a wrong password leaves both closed and the
        /// previous password in place.
        /// </summary>
        private void Unlock(string password, bool withHello)
        {
            if (unlocking)
            {
                return;
            }

            unlocking = true;
            Status.Text = string.Empty;
            Progress.Visibility = Visibility.Visible;
            LoginButton.IsEnabled = HelloButton.IsEnabled = false;
            var previousPassword = app.Password;

            Task.Run(() =>
            {
                app.Password = password;
                return app.OpenApplicationDatabase() && app.OpenUserSettingsDatabase();
            }).ContinueWith(t =>
            {
                unlocking = false;
                Progress.Visibility = Visibility.Collapsed;
                LoginButton.IsEnabled = HelloButton.IsEnabled = true;

                if (t.Result)
                {
                    Unlocked(withHello);
                    return;
                }

                CloseDatabase(app.Connection);
                CloseDatabase(app.UserSettingsConnection);
                app.Password = previousPassword;
                if (withHello)
                {
                    StatsService.RecordEvent(StatsEventPayloadAction.WindowsHelloLoginFailed);
                }

                Status.Text = LibResources.InvalidPassword;
                MasterPassword.SelectAll();
                MasterPassword.Focus();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Unlocked(bool withHello)
        {
            logger.Info(withHello ? "Unlocked with Windows Hello" : "Unlocked with the master password");
            app.LockState = LockState.Unlocked;
            app.RaiseApplicationUnlocking();

            if (withHello)
            {
                StatsService.RecordEvent(StatsEventPayloadAction.WindowsHelloLoginSucceeded);
            }
            else
            {
                // Starts the Hello reminder period again.
                new UserPreferences(app, new RegistryRepository()).LastPasswordAuthDate = DateTime.Now;
            }

            MasterPassword.Clear();
            loginSuccess?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private static void CloseDatabase(StripLib.Data.ISQLCipherContext context)
        {
            try
            {
                context?.Close();
            }
            catch (Exception e)
            {
                logger.Info(e, "Closing a database after a failed login");
            }
        }
    }
}
