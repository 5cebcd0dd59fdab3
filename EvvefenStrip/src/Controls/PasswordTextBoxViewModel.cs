/*
 * Holds the masked or revealed state of a password box, together with a z-index that flips between
 * two layers so a view can bring one of two stacked controls forward. The toggle command flips the
 * state and the z-index together, raises PasswordDisplayToggled, then refreshes the accessibility
 * label. The reset command forces the masked, top-layer state through the same notifications. Both
 * commands are created on first access and then reused.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Windows;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Controls
{
    public class PasswordTextBoxViewModel : ViewModelBase
    {
        #region State Variables

        private PasswordDisplayState currentDisplayState;
        private ICommand togglePasswordDisplayCommand;
        private ICommand resetCommand;
        private int currentControlZIndex;
        /// <summary>
        /// This field is never assigned, so it stays at 0, and the z-index alternates between 2 and
        /// 0.
        /// </summary>
        private readonly int bottomControlZIndex;
        private readonly int topControlZIndex = 2;
        #endregion

        public delegate void TogglePasswordDisplay(object sender, EventArgs args);
        public event TogglePasswordDisplay PasswordDisplayToggled;

        #region Constructor

        /// <summary>
        /// Starts on the top layer (2); the password state keeps its enum default until it is
        /// toggled or reset.
        /// </summary>
        public PasswordTextBoxViewModel() : base(( App ) Application.Current)
        {
            CurrentControlZIndex = topControlZIndex;
        }
        #endregion

        #region Properties

        public PasswordDisplayState CurrentPasswordState
        {
            get => currentDisplayState;
            set
            {
                currentDisplayState = value;
                OnPropertyChanged(this, nameof( CurrentPasswordState ));
            }
        }

        public int CurrentControlZIndex
        {
            get => currentControlZIndex;
            set
            {
                currentControlZIndex = value;
                OnPropertyChanged(this, nameof( CurrentControlZIndex ));
            }
        }

        /// <summary>
        /// Names the action the button would perform: reveal while masked, mask otherwise. It has
        /// no backing field, so both commands raise its change notification by hand after changing
        /// the state.
        /// </summary>
        public string PasswordStateAccessibilityString =>
            CurrentPasswordState == PasswordDisplayState.Masked
                ? Resources.RevealPassword
                : Resources.MaskPassword;

        #endregion

        #region Commands
        public ICommand TooglePasswordDisplayCommand
        {
            get
            {
                if (togglePasswordDisplayCommand is null)
                {
                    togglePasswordDisplayCommand = new RelayCommand(o =>
                    {
                        CurrentPasswordState = CurrentPasswordState == PasswordDisplayState.Masked
                            ? PasswordDisplayState.Revealed
                            : PasswordDisplayState.Masked;

                        // The z-index moves in step with the state: 2 becomes 0 on the first
                        // toggle and returns to 2 on the next.
                        CurrentControlZIndex = CurrentControlZIndex == topControlZIndex
                            ? bottomControlZIndex
                            : topControlZIndex;

                        PasswordDisplayToggled?.Invoke(this, null);
                        OnPropertyChanged(this, nameof( PasswordStateAccessibilityString ));
                    });
                }
                return togglePasswordDisplayCommand;
            }
        }

        public ICommand ResetCommand
        {
            get
            {
                if (resetCommand is null)
                {
                    resetCommand = new RelayCommand(x =>
                    {
                        // Reset notifies listeners even when the state was already masked on the
                        // top layer.
                        CurrentControlZIndex = topControlZIndex;
                        CurrentPasswordState = PasswordDisplayState.Masked;
                        PasswordDisplayToggled?.Invoke(this, null);
                        OnPropertyChanged(this, nameof( PasswordStateAccessibilityString ));
                    });
                }
                return resetCommand;
            }
        }

        #endregion
    }
}
