using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evvefen.Strip.Extensions
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Places the window in the middle of the given window without making it owned. Nothing
        /// happens without an owner.
        /// </summary>
        public static void CenterInOwner(this Window window, Window owner)
        {
            if (owner == null)
            {
                return;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = owner.Left + (owner.ActualWidth - Width(window)) / 2;
            window.Top = owner.Top + (owner.ActualHeight - Height(window)) / 2;
        }

        /// <summary>
        /// Centres the window horizontally on the given window and aligns the tops, so a window
        /// that grows downwards stays in place.
        /// </summary>
        public static void CenterTopInOwner(this Window window, Window owner)
        {
            if (owner == null)
            {
                return;
            }

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = owner.Left + (owner.ActualWidth - Width(window)) / 2;
            window.Top = owner.Top;
        }

        /// <summary>
        /// A password box gets focus with the caret before its first character, so revealed or
        /// newly typed characters would go in front of an existing password. The caret is moved to
        /// the end; PasswordBox only offers this through its non-public Select method.
        /// </summary>
        public static void ApplyPasswordBoxRevealModeFix(this PasswordBox passwordBox)
        {
            typeof(PasswordBox).GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
        }

        public static bool IsLetterOrNumber(this Key key)
        {
            return (key >= Key.A && key <= Key.Z) || (key >= Key.D0 && key <= Key.D9) || (key >= Key.NumPad0 && key <= Key.NumPad9);
        }

        /// <summary>
        /// Punctuation keys (semicolon, plus, comma, minus, period, slash, tilde, brackets, quotes,
        /// backslash), whose characters depend on the keyboard layout.
        /// </summary>
        public static bool IsOemKey(this Key key)
        {
            return key >= Key.Oem1 && key <= Key.Oem102;
        }

        private static double Width(Window window) => double.IsNaN(window.Width) ? window.ActualWidth : window.Width;

        private static double Height(Window window) => double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
    }
}
