/*
 * Registers two application-wide class handlers. One replaces an element's focus visual with the
 * shared FocusRingStyle resource as the element gains keyboard focus. The other waits until each
 * window has loaded and the dispatcher is idle, then walks the window's visual tree. It gives
 * every button that has no automation name one taken from its tooltip or first text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanverix;

internal static class Accessibility
{
    /// <summary>
    /// Only windows that load after this call get labelled, so it belongs in startup before any
    /// window is shown.
    /// </summary>
    public static void Install()
    {
        EventManager.RegisterClassHandler(typeof(UIElement),
            Keyboard.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) =>
            {
                // Elements whose focus visual is null are left without a ring.
                if (e.NewFocus is FrameworkElement fe && fe.FocusVisualStyle != null)
                {
                    var ring = Application.Current?.TryFindResource("FocusRingStyle") as Style;
                    // The reference check skips reassigning a style that is already in place.
                    if (ring != null && !ReferenceEquals(fe.FocusVisualStyle, ring))
                        fe.FocusVisualStyle = ring;
                }
            }), handledEventsToo: true);

        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            {
                if (s is not Window w) return;
                // Deferring to ApplicationIdle gives templates time to apply, so button content
                // exists in the visual tree before the walk.
                w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    (System.Action)(() => Label(w)));
            }));
    }

    private static void Label(DependencyObject root)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // A name already set, in markup or by an earlier pass, is never overwritten.
            if (child is ButtonBase b && string.IsNullOrEmpty(AutomationProperties.GetName(b)))
            {
                // The tooltip wins over visible text.
                string? name = TooltipText(b.ToolTip) ?? FirstText(b);
                if (!string.IsNullOrWhiteSpace(name))
                    AutomationProperties.SetName(b, name.Trim());
            }
            // Recursion also enters buttons, so nested buttons are labelled too.
            Label(child);
        }
    }

    private static string? TooltipText(object? tip)
    {
        if (tip is not string s || s.Length == 0) return null;
        // The tooltip is cut at its first double space, so "Save  Ctrl+S" yields "Save". A double
        // space at index 0 keeps the whole tip.
        int i = s.IndexOf("  ", System.StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    private static string? FirstText(DependencyObject root)
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Depth-first search returns the first TextBlock whose text is not blank.
            if (child is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)) return tb.Text;
            string? deeper = FirstText(child);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
