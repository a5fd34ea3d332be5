using System.Windows;
using System.Windows.Media;

namespace MSIGeneratorWPF.Utils
{
    public static class FindFrameworkElementHelper
    {
        /// <summary>
        /// Depth-first search for the first T whose Name equals childName, or the first T at all
        /// when childName is empty. Returns null when nothing matches.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject
        {
            // Confirm parent and childName are valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var childType = child as T;
                // Children of another type are searched through, not matched.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Checks all direct children before descending, then searches each child's subtree in
        /// order. Children that are not FrameworkElements are skipped along with everything below
        /// them.
        /// </summary>
        public static T FindFirstChild<T>(FrameworkElement element) where T : FrameworkElement
        {
            int childCount = VisualTreeHelper.GetChildrenCount(element);

            // Keeps the children so the second pass need not query the tree again.
            var elementsArray = new FrameworkElement[childCount];

            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;
                elementsArray[i] = child;
                if (child is T)
                {
                    return (T)child;
                }
            }

            for (int i = 0; i < childCount; i++)
            {
                if (elementsArray[i] != null)
                {
                    var element1 = elementsArray[i];
                    var findFirstChild = FindFirstChild<T>(element1);
                    if (findFirstChild != null)
                    {
                        return findFirstChild;
                    }
                }
            }

            return null;
        }
    }
}
