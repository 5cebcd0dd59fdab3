/*
 * Hosts a password generator dialog around GeneratePasswordWindowViewModel. The constructor builds
 * the model from the handler, the OK button title and the running App, and makes it the
 * DataContext before the XAML is loaded. It then hooks each option control so that any change
 * queues a new generation. A generated password or a cancel closes the window, and a generation
 * error shows a modal message box. Model.Save runs on close only if some option changed.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Evvefen.StripLib.Model;
using LibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows {
    /// <summary>
    /// Interaction logic for GeneratePasswordWindow.xaml
    /// </summary>
    public partial class GeneratePasswordWindow : Window {
        public GeneratePasswordWindowViewModel Model;

        /// <summary>
        /// Starts false and is set by GeneratePassword; the Closing handler reads it to decide
        /// whether to call Model.Save.
        /// </summary>
        bool shouldSave;

        public GeneratePasswordWindow(GeneratePasswordWindowViewModel.GeneratePasswordHandler handler)
            : this(handler, LibResources.OK) {
        }

        public GeneratePasswordWindow(GeneratePasswordWindowViewModel.GeneratePasswordHandler handler, string okButtonTitle) {
            App app = (App) Application.Current;
            DataContext = Model = new GeneratePasswordWindowViewModel(handler, okButtonTitle, app);
            InitializeComponent();

            // The generated value is ignored here; either outcome simply closes the dialog.
            Model.GeneratedPassword += value => Close();
            Model.Cancel += (s, e) => Close();
            PasswordLengthSlider.ValueChanged += GeneratePassword;
            PasswordTypeComboBox.SelectionChanged += GeneratePassword;
            OmitCharactersCheckBox.Checked += GeneratePassword;
            OmitCharactersCheckBox.Unchecked += GeneratePassword;
            EnteredCharactersToExcludeTextBox.TextChanged += GeneratePassword;
            DicewareWordlistComboBox.SelectionChanged += GeneratePassword;

            SourceInitialized += (s, a) => Dispatcher.Invoke(InvalidateVisual, DispatcherPriority.Input);
            Loaded += (s, a) => OkButton.Focus();
            // The error dialog offers only an OK button, since the No and Details parts are
            // hidden.
            Model.ErrorGeneratingPassword += (s, e) => new MessageBoxDialog(LibResources.ErrorGeneratingPassword, e, LibResources.ErrorGeneratingPassword, MessageBoxIcon.Error) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Yes = { Content = LibResources.OK },
                No = { Visibility = Visibility.Hidden },
                Details = { Visibility = Visibility.Hidden }
            }.ShowDialog();

            Closing += (s, a) => {
                if (shouldSave)
                    Model.Save();
            };
        }

        /// <summary>
        /// Shared handler for the slider, both combo boxes, the checkbox's Checked and Unchecked
        /// events, and the exclusion text box.
        /// </summary>
        private void GeneratePassword(object sender, EventArgs args) {
            // Queued, so the control's binding has passed the new value to the model first.
            Dispatcher.BeginInvoke(new Action(() => Model.GeneratePasswordCommand.Execute(null)));
            // This is set right away, before the queued generation has run.
            shouldSave = true;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e) {
            // These five formats, in this order, become the model's format list when the window
            // loads.
            ObservableCollection<PasswordFormat> formats = new ObservableCollection<PasswordFormat>() {
                new PasswordFormat(LibResources.Random, PasswordFormatType.Random),
                new PasswordFormat(LibResources.AlphaNumeric, PasswordFormatType.AlphaNumeric),
                new PasswordFormat(LibResources.NumbersOnly, PasswordFormatType.NumbersOnly),
                new PasswordFormat(LibResources.Diceware, PasswordFormatType.Diceware),
                new PasswordFormat(LibResources.WebsiteRulesDetails, PasswordFormatType.WebsiteRules),
            };
            Model.PasswordFormats = formats;
        }
    }
}
