/*
 * Viewmodel for the onboarding pages, extending the sync-key capture viewmodel with onboarding
 * state: whether a sync key was created locally, whether the rescue word list is valid, migrated
 * accounts and migration status, title, subtitle and error text, and account information. Each
 * setter stores its value and raises a property-changed notification so bound views refresh, even
 * when the value is unchanged. The constructor casts Application.Current to IApplicationContext,
 * so the viewmodel can only be built inside an application that implements that interface. When
 * the base class raises RequestQRCodePassword, password input is switched on or off according to
 * the webcam scanning state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Evvefen.Strip.Controls;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Windows.Pages
{
    public class OnboardingPageViewModel : SyncKeyCaptureWindowViewModel, ITitleHolder
    {
        private bool createdSyncKeyLocally;
        private bool rescueWordListValid;
        private IList<AccountInformation> migratedAccounts;
        private string migrationStatus;
        private bool passwordInputEnabled;
        private string title, subtitle, errorMessage;
        private IList<AccountInformation> accountInformation;

        public OnboardingPageViewModel()
            : base((IApplicationContext) Application.Current)
        {
            // Starting with an empty list lets MigratedAccountsExist read Count right away;
            // assigning null later would make that getter throw.
            MigratedAccounts = new List<AccountInformation>();
            
            PasswordInputEnabled = false;
            
            // Each time a QR code password is requested, PasswordInputEnabled is recomputed from
            // WebcamSource.ShouldStopScanning over the base class's QrCodeUrls.
            RequestQRCodePassword += (s, a) =>
                                     {
                                         PasswordInputEnabled = WebcamSource.ShouldStopScanning(QrCodeUrls);
                                     };
        }

        public bool CreatedSyncKeyLocally
        {
            get { return createdSyncKeyLocally; }
            set 
            { 
                createdSyncKeyLocally = value;
                OnPropertyChanged(this, nameof(CreatedSyncKeyLocally));
            }
        }

        public bool RescueWordListValid
        {
            get { return rescueWordListValid; }
            set
            {
                rescueWordListValid = value;
                OnPropertyChanged(this, nameof(RescueWordListValid));
            }
        }

        /// <summary>
        /// Computed from the list rather than stored, and only re-announced when MigratedAccounts
        /// is replaced, so adding items to the existing list does not refresh bindings.
        /// </summary>
        public bool MigratedAccountsExist => migratedAccounts.Count > 0;

        public IList<AccountInformation> MigratedAccounts
        {
            get { return migratedAccounts; }
            set
            {
                migratedAccounts = value; 
                OnPropertyChanged(this, nameof(MigratedAccounts));
                // The derived flag is announced here too, because replacing the list can change
                // it.
                OnPropertyChanged(this, nameof(MigratedAccountsExist));
            }
        }

        public string MigrationStatus
        {
            get { return migrationStatus; }
            set
            {
                migrationStatus = value;
                OnPropertyChanged(this, nameof(MigrationStatus));
            }
        }

        public bool PasswordInputEnabled
        {
            get { return passwordInputEnabled; }
            set
            {
                passwordInputEnabled = value;
                OnPropertyChanged(this, nameof(PasswordInputEnabled));
            }
        }

        public event EventHandler<string> TitleChanged;
        
        public string Title
        {
            get{ return title; }
            set
            {
                title = value;
                OnPropertyChanged(this, nameof(Title));
                // TitleChanged fires with the new text on every assignment, for listeners on the
                // event rather than on property-change notifications.
                TitleChanged?.Invoke(this, value);
            }
        }

        public string Subtitle
        {
            get{ return subtitle; }
            set
            {
                subtitle = value;
                OnPropertyChanged(this, nameof(Subtitle));
            }
        }

        public string ErrorMessage
        {
            get{ return errorMessage; }
            set
            {
                errorMessage = value;
                OnPropertyChanged(this, nameof(ErrorMessage));
            }
        }

        public IList<AccountInformation> AccountInformation
        {
            get
            {
                return accountInformation;
            }
            set
            {
                accountInformation = value;
                OnPropertyChanged(this, nameof(AccountInformation));
            }
        }
    }
}
