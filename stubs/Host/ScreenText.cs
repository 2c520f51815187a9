// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the screen. Nothing is
// drawn headless, so the host prints what the window shows as text - the page, the app's own views,
// and the visible texts, buttons, entries and switches - one line each, indented by depth.
namespace MiveZo.Host
{
    using System.Collections;
    using System.Linq;
    using System.Text;
    using Microsoft.Maui.Controls;

    /// <summary>
    /// Prints a window as indented text: the window title, then its page, then each modal page
    /// under a "(modal)" marker. It walks logical children recursively and skips hidden elements
    /// together with everything under them. Each element that gets a line pushes its children one
    /// level deeper, while containers with no line leave their children at the same depth. For
    /// example, a Grid holding a Button prints the button at the Grid's depth.
    /// </summary>
    internal static class ScreenText
    {
        public static string Describe(Window window)
        {
            var text = new StringBuilder();
            text.AppendLine($"Window '{window.Title}'");
            if (window.Page is { } page)
            {
                Describe(page, 1, text);
            }

            foreach (var modal in window.Navigation.ModalStack)
            {
                text.AppendLine("  (modal)");
                Describe(modal, 2, text);
            }

            return text.ToString().TrimEnd();
        }

        private static void Describe(Element element, int depth, StringBuilder text)
        {
            if (element is VisualElement { IsVisible: false })
            {
                return;
            }

            var line = Line(element);
            if (line is not null)
            {
                text.Append(' ', depth * 2).AppendLine(line);
                depth++;
            }

            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Describe(child, depth, text);
            }
        }

        private static string? Line(Element element)
        {
            switch (element)
            {
                case Page page:
                    return $"[{page.GetType().Name}]" + (string.IsNullOrEmpty(page.Title) ? "" : $" '{page.Title}'");
                case Label label:
                    var labelText = label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text;
                    return string.IsNullOrWhiteSpace(labelText) ? null : labelText.Trim();
                case Button button:
                    return $"[button: {button.Text}]" + (button.IsEnabled ? "" : " (disabled)");
                case Entry entry:
                    return $"[entry{Name(entry)}: '{(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "****" : entry.Text)}'" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : $" placeholder '{entry.Placeholder}'") + "]";
                case Editor editor:
                    return $"[editor{Name(editor)}: '{editor.Text}']";
                case SearchBar search:
                    return $"[search: '{search.Text}' placeholder '{search.Placeholder}']";
                case Switch toggle:
                    return $"[switch{Name(toggle)}: {(toggle.IsToggled ? "on" : "off")}]";
                case CheckBox check:
                    return $"[checkbox{Name(check)}: {(check.IsChecked ? "checked" : "unchecked")}]";
                case Picker picker:
                    return $"[picker{Name(picker)}: '{picker.SelectedItem}'" + (string.IsNullOrEmpty(picker.Title) ? "" : $" title '{picker.Title}'") + "]";
                case ItemsView items:
                    return $"[{items.GetType().Name}{Name(items)}: {Count(items.ItemsSource)} items]";
                case WebView web:
                    return $"[web view: {(web.Source as UrlWebViewSource)?.Url}]";
                case Image image:
                    return image.Source is null ? null : $"[image{Name(image)}]";
                case View view when IsAppView(view):
                    return $"<{view.GetType().Name}>";
                default:
                    return null;
            }
        }

        private static bool IsAppView(Element element) => element.GetType().Namespace?.StartsWith("Microsoft.Maui", System.StringComparison.Ordinal) != true;

        private static string Name(Element element) => string.IsNullOrEmpty(element.AutomationId) ? "" : $" {element.AutomationId}";

        private static string Count(IEnumerable? items) => items is null ? "0" : items is ICollection collection ? collection.Count.ToString() : items.Cast<object>().Count().ToString();
    }
}
