/*
 * A text box that records up to three keys as a shortcut and shows them as text such as "LeftCtrl
 * + LeftShift + A". PreviewKeyDown marks each keystroke handled and passes it to the key-down
 * logic, which fills Key1 to Key3 in order. Each key is stored both in a dependency property and
 * in the keyState array. Every path through the setters or the property-changed callback ends in
 * UpdateInterface, which recounts the filled slots and rebuilds Text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evvefen.Strip.Controls
{
    public class ShortcutRecorder : TextBox
    {
        public static readonly DependencyProperty Key1Property = DependencyProperty.Register("Key1", typeof(Key), typeof(ShortcutRecorder), new PropertyMetadata(Key.None, OnKeyPropertyChanged));
        public static readonly DependencyProperty Key2Property = DependencyProperty.Register("Key2", typeof(Key), typeof(ShortcutRecorder), new PropertyMetadata(Key.None, OnKeyPropertyChanged));
        public static readonly DependencyProperty Key3Property = DependencyProperty.Register("Key3", typeof(Key), typeof(ShortcutRecorder), new PropertyMetadata(Key.None, OnKeyPropertyChanged));

        private static void OnKeyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var recorder = (ShortcutRecorder)d;
            // Maps the changed property to its slot (Key1 to 0, Key2 to 1, anything else to 2).
            // This keeps keyState in step when a key is set through a binding or SetValue rather
            // than the CLR setter.
            var index = e.Property == Key1Property ? 0 : e.Property == Key2Property ? 1 : 2;
            recorder.keyState[index] = (Key)e.NewValue;
            recorder.UpdateInterface();
        }

        /// <summary>
        /// Display names for keys whose enum names are not the typed character; unmapped keys print
        /// their enum name, and None prints as empty.
        /// </summary>
        private readonly Dictionary<Key, string> keyMap = new Dictionary<Key, string>()
        {
            { Key.None, "" },
            { Key.System, "Alt" },
            { Key.Oem5, "\\" },
            { Key.Oem4, "[" },
            { Key.Oem6, "]" },
            { Key.OemMinus, "-" },
            { Key.OemPlus, "+" },
            { Key.Oem1, ";" },
            { Key.Oem7, "'" },
            { Key.OemComma, "," },
            { Key.OemPeriod, "." },
            { Key.Oem2, "/" },
            { Key.D0, "0" },  //Top of keyboard char map
            { Key.D1, "1" },
            { Key.D2, "2" },
            { Key.D3, "3" },
            { Key.D4, "4" },
            { Key.D5, "5" },
            { Key.D6, "6" },
            { Key.D7, "7" },
            { Key.D8, "8" },
            { Key.D9, "9" }
        };
        /// <summary>
        /// Mirrors Key1 to Key3 for counting, duplicate checks and formatting; slot i holds
        /// Key(i+1).
        /// </summary>
        private readonly Key[] keyState;
        private const int KeyStateSize = 3;
        /// <summary>
        /// Number of slots that are not None; UpdateInterface recomputes it, so it also reflects
        /// keys set from outside.
        /// </summary>
        private int keyStateCount = 0;

        public ShortcutRecorder()
        {
            AcceptsReturn = false;
            // Reads the properties' defaults, so all three slots start as Key.None.
            keyState = new[] { Key1, Key2, Key3 };
            KeyDown += ShortcutRecorder_OnKeyDown;
            PreviewKeyDown += ShortcutRecorder_OnPreviewKeyDown;
        }

        public Key Key1
        {
            get => (Key)GetValue(Key1Property);
            set
            {
                SetValue(Key1Property, value);
                keyState[0] = value;
                UpdateInterface();
            }
        }

        public Key Key2
        {
            get => (Key)GetValue(Key2Property);
            set
            {
                SetValue(Key2Property, value);
                keyState[1] = value;
                UpdateInterface();
            }
        }

        public Key Key3
        {
            get => (Key)GetValue(Key3Property);
            set
            {
                SetValue(Key3Property, value);
                keyState[2] = value;
                UpdateInterface();
            }
        }

        private void ShortcutRecorder_OnKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the actual key in SystemKey, so the
            // actual key is what gets recorded.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (e.Key == Key.Tab)
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                ResetHotKeyState();
            }
            else if (keyStateCount >= KeyStateSize)
            {
                // A keystroke after three keys are recorded clears the shortcut instead of being
                // added, so the next press starts a new one.
                ResetHotKeyState();
            }
            else if ((keyStateCount < KeyStateSize) && !DuplicateExists(key) && FirstKeyIsModifier(key))
            {
                switch (keyStateCount)
                {
                    case 0:
                        Key1 = key;
                        keyStateCount++;
                        break;
                    case 1:
                        Key2 = key;
                        keyStateCount++;
                        break;
                    case 2:
                        Key3 = key;
                        keyStateCount++;
                        break;
                }
            }
            // Recounts after every branch, so keyStateCount matches the slots even when nothing
            // was recorded.
            UpdateInterface();
        }

        public void UpdateInterface()
        {
            keyStateCount = keyState.Count(x => x != Key.None);
            Text = FormatKeyState();
        }

        private bool FirstKeyIsModifier(Key key)
        {
            if (keyStateCount != 0)
                return true; // Other key states follow loose modifier rules

            return key switch
            {
                Key.LeftShift => true,
                Key.RightShift => true,
                Key.LeftAlt => true,
                Key.RightAlt => true,
                Key.LeftCtrl => true,
                Key.RightCtrl => true,
                Key.LWin => true,
                Key.RWin => true,
                _ => false
            };
        }

        private string FormatKeyState()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < keyState.Length; i++)
            {
                var _key = GetPrintableKey(keyState[i]);
                // No separator is added before the first slot or before an empty one, so the slots
                // Ctrl, A, None give "LeftCtrl + A".
                sb.AppendFormat(i == 0 || string.IsNullOrEmpty(_key) ? "{0}" : " + {0}", _key);
            }
            return sb.ToString();
        }

        private bool DuplicateExists(Key key)
        {
            return keyState.Any(mappedKey => mappedKey == key);
        }

        private void ShortcutRecorder_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops the TextBox from inserting the character or acting
            // on the key itself.
            e.Handled = true;
            ShortcutRecorder_OnKeyDown(sender, e);
        }

        private string GetPrintableKey(Key key)
        {
            return keyMap.ContainsKey(key) ? keyMap[key] : key.ToString();
        }

        private void ResetHotKeyState()
        {
            // Each key is reset through its setter, which also rebuilds Text; the count is zeroed
            // last.
            Text = "";
            Key1 = Key.None;
            Key2 = Key.None;
            Key3 = Key.None;
            keyStateCount = 0;
        }
    }
}
