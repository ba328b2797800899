using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalnoRel.App;

/// <summary>
/// Makes the mouse wheel scroll a page wherever the pointer is on it: a combo box, a text box
/// or a list inside the page would otherwise take the wheel and the page would stop. A list
/// that can still scroll the same way keeps the wheel until it reaches its end.
/// </summary>
public static class WheelScrollsPage
{
    public static void Attach(ScrollViewer page)
    {
        page.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled) return;
            for (var element = e.OriginalSource as DependencyObject; element is not null && element != page;
                 element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                if (element is ScrollViewer inner && inner.ScrollableHeight > 0 &&
                    (e.Delta > 0 ? inner.VerticalOffset > 0 : inner.VerticalOffset < inner.ScrollableHeight))
                    return;
            }
            page.ScrollToVerticalOffset(page.VerticalOffset - e.Delta);
            e.Handled = true;
        };
    }
}
