using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// A container for a page with a custom viewmodel for page-specific data
    /// and a host viewmodel that stores generic onboarding data. 
    /// </summary>
    /// <typeparam name="TPageViewModel">The data type of the page itself.</typeparam>
    /// <typeparam name="THostViewModel">The data type of the window hosting the page.</typeparam>
    /// <remarks>
    /// The host window's data should be instantiated on its creation, all it 
    /// needs is a chain of actions defined, and the First page ready to go.
    /// </remarks>
    public abstract class OnboardingPageFunction<TPageViewModel, THostViewModel>
        : PageFunction<TPageViewModel>
    {
        #region Properties

        /// <summary>
        /// Created on first access and reused after that, so bindings always see the same command
        /// instance.
        /// </summary>
        private ICommand _hyperlinkCommand;

        /// <summary>
        /// Our associated window.
        /// </summary>
        public Window Host { get; }

        /// <summary>
        /// The type-specific viewmodel associated with this instance.
        /// </summary>
        public TPageViewModel Model { get; }

        /// <summary>
        /// The viewmodel associated with our host window.
        /// </summary>
        public THostViewModel HostModel { get; }

        #endregion

        /// <summary>
        /// Construct a page from a host window and a page viewmodel.
        /// </summary>
        /// <param name="host">The host window this page will attach to.</param>
        /// <param name="model">The page-specific viewmodel.</param>
        protected OnboardingPageFunction(Window host, TPageViewModel model)
        {
            // Only the page binds to its own view model; the host view model is reached through
            // HostModel.
            Host = host;
            DataContext = Model = model;
            // The host's DataContext must already be set and be a THostViewModel when the page is
            // built, or this cast throws.
            HostModel = (THostViewModel) host.DataContext;
        }

        /// <summary>
        /// Navigate to the element passed in, generally either a page function,
        /// an action, or a navigable link.
        /// </summary>
        /// <param name="element"></param>
        public void NavigateTo(object element)
        {
            // If the host does not implement INavigationService, the call silently does nothing.
            var service = Host as INavigationService;
            // Control defaults are applied before navigating, so they are already in place when
            // the next element is shown.
            service?.SetControlDefaults();
            service?.GetNavigationService()?.Navigate(element);
        }

        /// <summary>
        /// Command for hyperlinks to open in a browser.
        /// </summary>
        public virtual ICommand HyperlinkCommand
            => _hyperlinkCommand ?? (_hyperlinkCommand = new RelayCommand(o =>
            {
                try
                {
                    // With .NET Framework's default shell execute, a URL string opens in the
                    // default browser. Only Win32Exception is swallowed; any other exception still
                    // propagates to the caller.
                    Process.Start(new ProcessStartInfo(o.ToString()) { UseShellExecute = true });
                }
                catch (Win32Exception)
                {
                    // Don't have this page display an error of its own.
                }
            }));

        /// <summary>
        /// Application context for the currently running application.
        /// </summary>
        public IApplicationContext ApplicationContext
            => (IApplicationContext) Application.Current;

        /// <summary>
        /// Walks up the WPF UI tree until it finds a component of a specific 
        /// type.
        /// </summary>
        /// <typeparam name="T">The type to find in the visual tree.</typeparam>
        /// <param name="child">The UI element to start walking up from.</param>
        /// <returns>The first instance of a UI element of the specific type.</returns>
        public static T FindParent<T>(DependencyObject child)
            where T: DependencyObject
        {
            // The search starts at the parent, so the child itself is never returned even if it is
            // a T.
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null)
                return null; // no parent, we're done.

            // if the parent is the type we're looking for, return it
            // otherwise recurse
            return (parent as T) ?? FindParent<T>(parent);
        }

        /// <summary>
        /// Returns an enumeration of all descendants of a given type of a
        /// UI component.
        /// </summary>
        /// <typeparam name="T">The type of the object we're looking for.</typeparam>
        /// <param name="depObj">The parent all matching descendants must have.</param>
        /// <returns>An enumeration of all descendants of the specified object.</returns>
        public static IEnumerable<T> FindVisualChildren<T>(
            DependencyObject depObj) where T : DependencyObject
        {
            // A null root yields an empty sequence. Results are produced lazily in depth-first
            // order, with each match yielded before its own descendants.
            if (depObj == null) yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T)
                    yield return (T) child;

                // recurse into children of children
                foreach (var childOfChild in FindVisualChildren<T>(child))
                    yield return childOfChild;
            }
        }

        /// <summary>
        /// Walks down the WPF UI tree until it finds a child object of the
        /// specified type, with the specified name.
        /// </summary>
        /// <typeparam name="T">The child type to look for.</typeparam>
        /// <param name="parent">The current parent UI object we're evalauting.</param>
        /// <param name="childName">
        /// The name of the UI child object we're looking for, if we care.
        /// </param>
        /// <returns>
        /// The first UI object found of the specified type and name, or null.
        /// </returns>
        public static T FindChild<T>(
            DependencyObject parent, string childName)
           where T : DependencyObject
        {
            // We can only address elements that actually exist.
            if (parent == null)
                return null;

            // T is constrained to a reference type, so this starts as null and is returned as null
            // when nothing matches.
            var foundChild = default(T);
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var childType = child as T;
                // Only children that are not a T are searched deeper.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break out
                    if (foundChild != null)
                        break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    // A T whose name differs is skipped, and its descendants are not searched
                    // either.
                    if (!(child is FrameworkElement) ||
                        ((FrameworkElement) child).Name != childName)
                        continue;
                    // If the child's name is set for search
                    foundChild = (T)child;
                    break;
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    // With a null or empty name, the first T found depth-first is returned.
                    break;
                }
            }
            return foundChild;
        }
    }
}
