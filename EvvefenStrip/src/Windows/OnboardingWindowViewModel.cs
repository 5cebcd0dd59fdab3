/*
 * Holds the bindable state of an onboarding window: the title, the visibility of a QR-code
 * preparing screen and of the main screen, and the next button's text, visibility, enabled state
 * and command. Apart from the previous button, none of this is driven here. Whoever runs the pages
 * sets these properties, and the view updates through the change notification each setter raises.
 * The previous button only announces a request through two events, and the sync-key capture window
 * factory is stored for other code to call.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Evvefen.StripLib.Core;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows
{
    public class OnboardingWindowViewModel : ViewModelBase
    {
        private Visibility qrCodePreparingVisibility;
        private Visibility mainScreenVisibility;
        private string title;
        private ICommand previousButtonCommand;
        private ICommand nextButtonCommand;
        private string nextButtonText;
        private Visibility nextButtonVisible;
        private bool nextButtonEnabled;

        /// <summary>
        /// Get-only and assigned once in the constructor; this class never invokes the factory
        /// itself.
        /// </summary>
        public Func<IWindowDialogPrompt> SyncKeyCaptureWindowBuilder { get; }

        public Visibility QRCodePreparingVisibility
        {
            get
            {
                return qrCodePreparingVisibility;
            }
            set
            {
                qrCodePreparingVisibility = value;
                OnPropertyChanged(this, "QRCodePreparingVisibility");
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
                OnPropertyChanged(this, "MainScreenVisibility");
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                OnPropertyChanged(this, "Title");
            }
        }

        public event EventHandler PreviousPageRequested;
        public event EventHandler PreviousPageRequesting;

        /// <summary>
        /// Only the factory is set here, and all other state keeps its defaults. Both screen
        /// visibilities and NextButtonVisible start as Visibility.Visible, the enum's zero value,
        /// and NextButtonEnabled starts false. Title, NextButtonText and NextButtonCommand stay
        /// null until assigned.
        /// </summary>
        public OnboardingWindowViewModel(IApplicationContext application, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder)
            : base(application)
        {
            SyncKeyCaptureWindowBuilder = syncKeyCaptureWindowBuilder;
        }

        public ICommand PreviousButtonCommand
        {
            get
            {
                if (previousButtonCommand == null)
                {
                    previousButtonCommand = new RelayCommand((x) =>
                    {
                        // Requesting is raised before Requested, synchronously and with no way to
                        // cancel, so every handler of the first runs before any handler of the
                        // second.
                        PreviousPageRequesting?.Invoke(this, EventArgs.Empty);
                        PreviousPageRequested?.Invoke(this, EventArgs.Empty);
                    });
                }

                return previousButtonCommand;
            }
        }

        /// <summary>
        /// Unlike the lazily built previous command, this one is replaced from outside, and the
        /// notification lets a bound button pick up each new command.
        /// </summary>
        public ICommand NextButtonCommand
        {
            get
            {
                return nextButtonCommand;
            }
            set
            {
                nextButtonCommand = value;
                OnPropertyChanged(this, "NextButtonCommand");
            }
        }

        public string NextButtonText
        {
            get
            {
                return nextButtonText;
            }
            set
            {
                nextButtonText = value;
                OnPropertyChanged(this, "NextButtonText");
            }
        }

        public Visibility NextButtonVisible
        {
            get
            {
                return nextButtonVisible;
            }
            set
            {
                nextButtonVisible = value;
                OnPropertyChanged(this, "NextButtonVisible");
            }
        }

        public bool NextButtonEnabled
        {
            get
            {
                return nextButtonEnabled;
            }
            set
            {
                nextButtonEnabled = value;
                OnPropertyChanged(this, "NextButtonEnabled");
            }
        }

        /// <summary>
        /// A plain auto-property whose changes raise no notification, so bindings to it are not
        /// refreshed.
        /// </summary>
        public bool OnboardingCloudAccountsMigrated { get; set; }
    }
}
