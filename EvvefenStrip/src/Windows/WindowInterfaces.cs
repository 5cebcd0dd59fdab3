using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// The parts of a window that WindowDisplayState drives without knowing its class. A Window
    /// provides all of them.
    /// </summary>
    public interface IWindow
    {
        WindowState WindowState { get; set; }
        Visibility Visibility { get; set; }
        event CancelEventHandler Closing;
    }

    public interface ILoginWindow : IWindow
    {
        PasswordBox MasterPasswordInput { get; }

        /// <summary>
        /// The handler runs once the entered master password has unlocked the application.
        /// </summary>
        void SetLoginSuccess(EventHandler onLoginSuccess);

        void Display();
    }

    public interface ISecretAgentWindow
    {
        /// <summary>
        /// True once the window has closed; a closed window cannot be shown again and is rebuilt.
        /// </summary>
        bool IsClosed { get; }

        void Display();
    }

    /// <summary>
    /// A window hosting a sequence of pages in a frame.
    /// </summary>
    public interface INavigationService
    {
        NavigationService GetNavigationService();

        /// <summary>
        /// Resets the window's own controls before the next page is shown.
        /// </summary>
        void SetControlDefaults();
    }

    /// <summary>
    /// A window that shows one page at a time, chosen by a page identifier, and remembers the
    /// pages visited. NavigationLeaving is raised with the page being left.
    /// </summary>
    public interface IPageHostWindow<TPage>
    {
        Window Window { get; }

        event EventHandler<Page> NavigationLeaving;

        void NavigateToPage(TPage page);
        void GoToPreviousPage();
        bool CanGoToPreviousPage();
        void Close();
    }
}
