/*
 * Walks the WPF element tree. UserStatus.GetDialogHost climbs
 * with GetParentObject and looks at a window's direct children with GetChildObjects. It lives in
 * namespace Brimeto.AuthAPI because UserStatus names it without a View qualifier.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Brimeto.AuthAPI
{
    public static class TreeHelper
    {
        /// <summary>
        /// The visual parent when there is one, else the logical parent; content elements (which
        /// have no visual parent) give their content or logical parent. Null at the root.
        /// </summary>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null) return null;

            if (child is ContentElement contentElement)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;
                return (contentElement as FrameworkContentElement)?.Parent;
            }

            if (child is Visual || child is Visual3D)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(child);
                if (parent != null) return parent;
            }

            return (child as FrameworkElement)?.Parent;
        }

        /// <summary>
        /// The direct children of parent: its logical children for framework and content elements,
        /// or its visual children when forceUsingTheVisualTreeHelper is true or the element is
        /// neither.
        /// </summary>
        public static IEnumerable<DependencyObject> GetChildObjects(DependencyObject parent, bool forceUsingTheVisualTreeHelper)
        {
            if (parent == null) yield break;

            if (!forceUsingTheVisualTreeHelper && (parent is FrameworkElement || parent is ContentElement))
            {
                foreach (object child in LogicalTreeHelper.GetChildren(parent))
                {
                    if (child is DependencyObject d) yield return d;
                }
            }
            else if (parent is Visual || parent is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    yield return VisualTreeHelper.GetChild(parent, i);
                }
            }
        }
    }
}
