using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Visual tree searches, callable as VisualTree.X(element) or element.X(). Children are
    /// searched depth first, so the first match is the one nearest the start of the tree, not
    /// necessarily the shallowest. A template's parts are only found once it has been applied.
    /// </summary>
    public static class VisualTree
    {
        public static T FindChildOfType<T>(this DependencyObject parent) where T : DependencyObject
        {
            return FindChild<T>(parent, null);
        }

        /// <summary>
        /// Matches on FrameworkElement.Name, which for template parts is their x:Name.
        /// </summary>
        public static T FindChildOfTypeByName<T>(this DependencyObject parent, string name) where T : DependencyObject
        {
            return FindChild<T>(parent, name);
        }

        public static IEnumerable<T> FindChildrenOfType<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindChildrenOfType<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Walks up from the element itself, so an element of type T is returned as is. Content
        /// elements such as a Run have no visual parent and are walked through the logical tree.
        /// </summary>
        public static T FindParentOfType<T>(this DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T))
            {
                child = child is Visual || child is Visual3D
                    ? VisualTreeHelper.GetParent(child)
                    : LogicalTreeHelper.GetParent(child);
            }

            return child as T;
        }

        private static T FindChild<T>(DependencyObject parent, string name) where T : DependencyObject
        {
            foreach (var child in FindChildrenOfType<T>(parent))
            {
                if (name == null || (child is FrameworkElement element && element.Name == name))
                {
                    return child;
                }
            }

            return null;
        }
    }
}
