/*
 * View model for a password-generation dialog. On construction it loads the last-used generator
 * settings from user preferences and exposes them as bindable properties that raise change
 * notifications. Its commands run the password service. Generate builds either a Diceware
 * passphrase from a wordlist file or a character password of the chosen format, and on a service
 * error it clears the password and raises ErrorGeneratingPassword. Accept passes the current
 * password to the handler given to the constructor through the GeneratedPassword event, and Cancel
 * raises Cancel. Save writes the settings back to preferences; nothing here calls it, so the owner
 * decides when.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Settings;

namespace Evvefen.Strip.Windows
{
    public class GeneratePasswordWindowViewModel : ViewModelBase
    {
        private readonly PasswordService _passwordService;
        private readonly UserPreferences _userPreferences;
        private double windowHeight;
        private double windowWidth;
        private string _password;
        private string okButtonTitle;
        private ObservableCollection<PasswordFormat> _passwordFormats;
        /// <summary>
        /// Starts at 8, but the constructor always overwrites it with the stored preference.
        /// </summary>
        private int _passwordLength = 8;
        private PasswordFormatType _selectedPasswordFormatType;
        private string _dicewareWordlistFile;
        private bool _omitIndistinguishableCharacters;
        private string _enteredCharactersToExclude;

        public delegate void GeneratePasswordHandler(string value);

        public event GeneratePasswordHandler GeneratedPassword;
        public event EventHandler<string> ErrorGeneratingPassword;
        public event EventHandler Cancel;

        public GeneratePasswordWindowViewModel(GeneratePasswordHandler passwordGeneratedHandler, string buttonTitle, App application) : base(application)
        {
            _passwordService = new PasswordService();
            OkButtonTitle = buttonTitle;

            #region Register Event Handlers

            // Wrapping the handler in a lambda lets a null handler be passed without a check at
            // raise time, and other subscribers to GeneratedPassword still receive the value.
            GeneratedPassword += (value) => passwordGeneratedHandler?.Invoke(value);

            #endregion

            _userPreferences = new UserPreferences(application, new Win32.RegistryRepository());
            // The format must be restored before the length: selecting Diceware forces the length
            // to 5, and the next line then restores the saved value. For example, a stored
            // Diceware length of 7 becomes 5 here and then 7 again.
            SelectedPasswordFormatType = _userPreferences.GetPasswordFormatType();
            PasswordLength = _userPreferences.GetPasswordLength();
            OmitIndistinguishableCharacters = _userPreferences.GetOmitIndistinguishableCharacters();
            EnteredCharactersToExclude = _userPreferences.GetEnteredCharactersToExclude();
            DicewareWordlistFile = _userPreferences.GetDicewareWordlistFile();

            this.AdjustWindowSize();
        }

        public double WindowHeight
        {
            get => windowHeight;
            set
            {
                windowHeight = value;
                OnPropertyChanged(this, "WindowHeight");
            }
        }

        public double WindowWidth
        {
            get => windowWidth;
            set
            {
                windowWidth = value;
                OnPropertyChanged(this, "WindowWidth");
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(this, "Password");
            }
        }

        public string OkButtonTitle
        {
            get => okButtonTitle;
            set
            {
                okButtonTitle = value;
                OnPropertyChanged(this, "OkButtonTitle");
            }
        }

        public ObservableCollection<PasswordFormat> PasswordFormats
        {
            get => _passwordFormats;
            set
            {
                _passwordFormats = value;
                OnPropertyChanged(this, "PasswordFormats");
            } 
        }

        public PasswordFormatType SelectedPasswordFormatType
        {
            get => _selectedPasswordFormatType;
            set
            {
                _selectedPasswordFormatType = value;
                if (IsDiceware)
                {
                    // Switching to Diceware resets the count to 5 words, which lies within 4 to
                    // 10. Switching away keeps the current value, so 5 carries over as a
                    // 5-character length.
                    PasswordLength = 5;
                }
                OnPropertyChanged(this, "SelectedPasswordFormatType");
                // MaxPasswordLength, MinPasswordLength and IsDiceware have no backing field and
                // are computed from the format, so their changes are announced here. The two
                // character options are announced as well, although their values do not change.
                OnPropertyChanged(this, "MaxPasswordLength");
                OnPropertyChanged(this, "MinPasswordLength");
                OnPropertyChanged(this, "IsDiceware");
                OnPropertyChanged(this, nameof(OmitIndistinguishableCharacters));
                OnPropertyChanged(this, nameof(EnteredCharactersToExclude));
                this.AdjustWindowSize();
            }
        }
        /// <summary>
        /// Read-only and derived from the selected format on every read.
        /// </summary>
        public bool IsDiceware
        {
            get => _selectedPasswordFormatType == PasswordFormatType.Diceware;
        }

        public string DicewareWordlistFile
        {
            get => _dicewareWordlistFile;
            set
            {
                _dicewareWordlistFile = value;
                OnPropertyChanged(this, "DicewareWordlistFile");
            }
        }
        /// <summary>
        /// The setter does not clamp. The 4 to 32 (or 4 to 10) range is only offered through
        /// MinPasswordLength and MaxPasswordLength. In Diceware mode the value is a word count.
        /// </summary>
        public int PasswordLength
        {
            get => _passwordLength;
            set
            {
                _passwordLength = value;
                OnPropertyChanged(this, "PasswordLength");
            }
        }

        public int MaxPasswordLength
        {
            // Returns 10 words for Diceware and 32 characters for every other format.
            get => (SelectedPasswordFormatType == PasswordFormatType.Diceware ? 10 : 32);
        }

        public int MinPasswordLength
        {
            get => 4;
        }

        public bool OmitIndistinguishableCharacters
        {
            get => _omitIndistinguishableCharacters;
            set
            {
                _omitIndistinguishableCharacters = value;
                OnPropertyChanged(this, "OmitIndistinguishableCharacters");
            }
        }
        public string EnteredCharactersToExclude
        {
            get => _enteredCharactersToExclude;
            set
            {
                _enteredCharactersToExclude = value;
                OnPropertyChanged(this, "EnteredCharactersToExclude");
            }
        }

        #region Command Binding Properties

        public ICommand GeneratePasswordCommand
        {
            get
            {
                // The command is created on first access and then cached, so every binding gets
                // the same instance.
                if (_generatePasswordCommand == null)
                {
                    _generatePasswordCommand = new RelayCommand(x =>
                    {
                        if (IsDiceware)
                        {
                            // The Diceware path uses only the wordlist file and the length,
                            // ignoring the character-exclusion options. Its result is assigned
                            // without the error check used below.
                            this.Password = _passwordService.GenerateDiceware(DicewareWordlistFile, PasswordLength);
                        }
                        else
                        {
                            var passwordChoice = _passwordService.Generate(SelectedPasswordFormatType, PasswordLength, OmitIndistinguishableCharacters, EnteredCharactersToExclude);
                            if (passwordChoice.ErrorExists())
                            {
                                // The password is cleared before the error is raised, so an
                                // earlier password cannot be accepted after a failed attempt.
                                this.Password = "";
                                ErrorGeneratingPassword?.Invoke(this, passwordChoice.Error.Message);
                            }
                            else
                            {
                                this.Password = passwordChoice.Value;
                            }
                        }
                    });
                }
                return _generatePasswordCommand;
            }
        }
        private ICommand _generatePasswordCommand;

        public ICommand AcceptPasswordCommand
        {
            get
            {
                if (_acceptPasswordCommand == null)
                {
                    _acceptPasswordCommand = new RelayCommand(x =>
                    {
                        // Sends whatever Password currently holds. That is null if Generate never
                        // ran, and empty after a failed generation.
                        GeneratedPassword?.Invoke(Password);
                    });
                }
                return _acceptPasswordCommand;
            }
        }
        private ICommand _acceptPasswordCommand;

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(x =>
                    {
                        Cancel?.Invoke(this, EventArgs.Empty);
                    });
                }
                return _cancelCommand;
            }
        }
        private ICommand _cancelCommand;

        #endregion

        public void Save()
        {
            // All five settings are written inside the callback handed to Save, so they are stored
            // together.
            _userPreferences.Save(t =>
            {
                _userPreferences.SetPasswordFormatType(SelectedPasswordFormatType);
                _userPreferences.SetPasswordLength(PasswordLength);
                _userPreferences.SetOmitIndistinguishableCharacters(OmitIndistinguishableCharacters);
                _userPreferences.SetEnteredCharactersToExclude(EnteredCharactersToExclude);
                _userPreferences.SetDicewareWordlistFile(DicewareWordlistFile);
            });
        }

        /// <summary>
        /// Diceware needs less height (275 against 325). The width stays 575 for every format.
        /// </summary>
        private void AdjustWindowSize() 
        {
            if (SelectedPasswordFormatType == PasswordFormatType.Diceware)
            {
                WindowHeight = 275;
                WindowWidth = 575;
            }
            else
            {
                WindowHeight = 325;
                WindowWidth = 575;
            }
        }
    }
}
