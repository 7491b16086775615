using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace OVRTypingExtensionShared
{
    public static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// The element itself, then each of its visual ancestors up to the root
        /// </summary>
        public static IEnumerable<DependencyObject> GetSelfAndVisualAncestors(DependencyObject element)
        {
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                yield return current;
            }
        }
    }
}
