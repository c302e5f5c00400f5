using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    internal static class WpfHelpers
    {
        /// <summary>
        /// Returns the nearest visual ancestor of type T, or null when there is none.
        /// </summary>
        internal static T GetVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child == null ? null : VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
