/*
 * Extension methods that list the items of an ItemsControl shown inside a container whose left and
 * right edges are trimmed by a margin; GetVisibleItems tests each item's generated container in
 * order with IsUserVisible.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SinusManager.Help
{
    public static class HelpFunctions
    {
        public static bool IsUserVisible(this FrameworkElement element, FrameworkElement container, Thickness margin)
        {
            if (!element.IsVisible)
                return false;

            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            // Only the side margins shrink the area; it keeps the container's full height.
            Rect visibleArea = new Rect(margin.Left, 0, container.ActualWidth - margin.Left - margin.Right, container.ActualHeight);

            // A corner inside the area is enough, so an item cut off at one edge still counts.
            return visibleArea.Contains(bounds.TopLeft) || visibleArea.Contains(bounds.BottomRight);
        }

        public static List<object> GetVisibleItems(this ItemsControl itemsControl, FrameworkElement container, Thickness margin)
        {
            List<object> items = new List<object>();

            foreach (var item in itemsControl.Items)
            {
                // An item without a generated container (virtualized away) counts as hidden.
                if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement element && element.IsUserVisible(container, margin))
                {
                    items.Add(item);
                }
                else if (items.Any())
                {
                    // The first hidden item after a visible run ends the search, so only one
                    // contiguous run is returned.
                    break;
                }
            }

            return items;
        }
    }
}
