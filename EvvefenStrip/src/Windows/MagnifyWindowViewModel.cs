/*
 * Backs a magnify window that shows one value in large type. It picks a text view or a fingerprint
 * view from the request's view type, and it exposes the text, its brush and both visibilities as
 * change-notifying properties. For a TOTP secret, a timer regenerates the code from the secret on
 * every tick and switches to a highlight brush near the end of each code period. Theme-change
 * handlers recompute the brush on the UI thread. CloseCommand disposes any timer and raises Close,
 * and the actual closing is left to the subscriber.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;

using Evvefen.StripLib.Core;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Windows
{
    public class MagnifyWindowViewModel : ViewModelBase
    {
        // Fraction of the code period after which the code is highlighted as about to refresh.
        private const float RefreshFlashThreshold = 0.875f;

        private ICommand closeCommand;
        /// <summary>
        /// Only created for the TOTP view and stays null otherwise, which is why CloseCommand
        /// disposes it through a null check.
        /// </summary>
        private ITimer timer;
        private string displayText;
        private SolidColorBrush displayTextColor;
        private IApplicationContext application;

        private Visibility standardTextViewVisibility;
        private Visibility fingerprintVisibility;

        public event EventHandler Close;

        public MagnifyWindowViewModel(IApplicationContext application, MagnifyRequest request)
            : base(application)
        {
            this.application = application;

            // Create closure for theme updates.
            var setTextColorDelegate = new EventHandler((s, a) =>
            {
                // Marshals the brush lookup and assignment onto the UI thread, as the TOTP timer
                // callback also does.
                RunOnUiThread(() =>
                {
                    // Update text color.
                    SolidColorBrush textBrush = GetTextDisplayColor();
                    DisplayTextColor = textBrush;
                });
            });

            // Setup view type.
            StandardTextViewVisibility = Visibility.Collapsed;
            // Both views start collapsed, so a view type other than the three handled below leaves
            // them collapsed and DisplayText null.
            FingerprintVisibility = Visibility.Collapsed;

            if (request.ViewType == MagnifyViewType.Text)
            {
                // Register to handle theme updating.
                this.application.ThemeService.OperatingSystemThemeUpdated += setTextColorDelegate;

                StandardTextViewVisibility = Visibility.Visible;
                // Plain text shows the request's value unchanged, and only this branch subscribes
                // setTextColorDelegate.
                DisplayText = request.Value;

                SolidColorBrush brush = GetTextDisplayColor();
                DisplayTextColor = brush;
            }
            else if (request.ViewType == MagnifyViewType.TotpSecret)
            {
                StandardTextViewVisibility = Visibility.Visible;

                // One clock is shared by the theme handler and the timer callback, so both measure
                // progress through the same code period.
                Evvefen.StripLib.Model.TotpClock clock = new Evvefen.StripLib.Model.TotpClock();

                // Register to handle theme updating, keeping the refresh highlight.
                this.application.ThemeService.OperatingSystemThemeUpdated += (s, a) =>
                {
                    RunOnUiThread(() =>
                    {
                        // Repeats the timer's threshold check, so a theme change late in the
                        // period keeps the highlight instead of briefly restoring the theme brush.
                        float percentComplete = clock.GetPercentUntilStep();
                        SolidColorBrush textBrush = GetTextDisplayColor();
                        DisplayTextColor = percentComplete > RefreshFlashThreshold ?
                            new SolidColorBrush(Color.FromRgb(0xB2, 0x22, 0x22)) :
                            textBrush;
                    });
                };

                timer = new SystemTimer(
                    new TimerCallback(
                        (x) =>
                        {
                            // A new Totp is built from the secret and the shared clock on every
                            // tick, and the text is reassigned each time even when the code is the
                            // same.
                            this.DisplayText = new Evvefen.StripLib.Model.Totp(request.Value, clock).Generate();

                            // Check percent progress to see if we should flash the text red, which indicatees a code refresh.
                            float percentComplete = clock.GetPercentUntilStep();

                            // Compute text brush.
                            SolidColorBrush textBrush = GetTextDisplayColor();

                            // Because this is on a background thread.
                            RunOnUiThread(() =>
                            {
                                // Example: a percentComplete of 0.9 exceeds 0.875, so a new
                                // highlight brush is assigned, while 0.875 or below gives the
                                // theme brush. A fresh brush object is created on every
                                // highlighted tick.
                                this.DisplayTextColor = percentComplete > RefreshFlashThreshold ?
                                    new SolidColorBrush(Color.FromRgb(0xB2, 0x22, 0x22)) :
                                    textBrush;
                            });
                        }),
                        0,
                        100);
            }
            else if (request.ViewType == MagnifyViewType.Fingerprint)
            {
                // The fingerprint view shows the value as given and, unlike the text view,
                // registers no theme handler, so its brush is fixed at construction.
                FingerprintVisibility = Visibility.Visible;
                DisplayText = request.Value;

                SolidColorBrush brush = GetTextDisplayColor();
                DisplayTextColor = brush;
            }
        }

        private SolidColorBrush GetTextDisplayColor()
        {
            // Looked up on every call instead of cached, so each caller gets whatever brush the
            // resource holds at that moment.
            var textBrush = (SolidColorBrush)application.Resources["TextForegroundColor"];
            return textBrush;
        }

        public string DisplayText
        {
            get
            {
                return displayText;
            }
            set
            {
                displayText = value;
                // Notification is raised on every assignment, even when the value is unchanged,
                // and the TOTP timer assigns this on each tick.
                OnPropertyChanged(this, "DisplayText");
            }
        }

        public SolidColorBrush DisplayTextColor
        {
            get
            {
                return displayTextColor;
            }
            set
            {
                displayTextColor = value;
                OnPropertyChanged(this, "DisplayTextColor");
            }
        }

        public Visibility StandardTextViewVisibility
        {
            get { return standardTextViewVisibility; }
            set
            {
                standardTextViewVisibility = value;
                OnPropertyChanged(this, "StandardTextViewVisibility");
            }
        }

        public Visibility FingerprintVisibility
        {
            get { return fingerprintVisibility; }
            set
            {
                fingerprintVisibility = value;
                OnPropertyChanged(this, "FingerprintVisibility");
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                // Built lazily on first access and then reused for every later binding.
                if (closeCommand == null)
                {
                    closeCommand = new RelayCommand(
                        (x) =>
                        {
                            // This stops the code timer and raises Close. Whoever subscribed has to close the window.
                            timer?.Dispose();
                            // With no subscriber nothing closes, but the timer has already been
                            // disposed, so the TOTP code stops updating.
                            Close?.Invoke(this, EventArgs.Empty);
                        });
                }
                return closeCommand;
            }
        }
    }
}
