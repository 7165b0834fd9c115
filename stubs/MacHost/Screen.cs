// Stand-in for the screen and the hands: prints the current page (title, visible texts, the buttons,
// entries, tappable views and list rows numbered, the menu bar) whenever it changes, and carries out
// typed commands: tap N, type N text, menu N, back, open URL, quit.
using System.Text;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using UIKit;

namespace MacHost;

public class Screen(Host host, TextReader input, TextWriter output)
{
    private readonly object gate = new();
    private List<Item> items = new();
    private List<Item> menu = new();
    private string shown = string.Empty;

    private record Item(string Text, Action<string> Act, bool TakesText = false);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollView, object> ShownScrollViews = new();

    /// <summary>What a click on a view does to its tap gesture: the command and the Tapped handlers.</summary>
    private static readonly System.Reflection.MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    public void Run()
    {
        using var poll = new System.Threading.Timer(_ => Refresh(), null, 250, 250);
        Refresh();
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "quit") break;
            if (line.Length == 0) continue;
            try
            {
                host.Invoke(() => Execute(line));
            }
            catch (Exception ex)
            {
                lock (gate) output.WriteLine("! " + ex.Message);
            }
            Thread.Sleep(100);
            Refresh();
        }
    }

    private void Execute(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        switch (parts[0])
        {
            case "tap": Pick(items, parts).Act(string.Empty); break;
            case "type":
                var entry = Pick(items, parts);
                if (!entry.TakesText) throw new InvalidOperationException($"item {parts[1]} takes no text");
                entry.Act(parts.Length > 2 ? parts[2] : string.Empty);
                break;
            case "menu": Pick(menu, parts).Act(string.Empty); break;
            case "back": host.AppDelegate.Window.Page?.SendBackButtonPressed(); break;
            case "open": host.AppDelegate.OpenUrl(UIKit.UIApplication.SharedApplication, new NSUrl(line[5..].Trim()), new NSDictionary()); break;
            default: throw new InvalidOperationException("commands: tap N, type N text, menu N, back, open URL, quit");
        }
    }

    private static Item Pick(List<Item> list, string[] parts)
    {
        if (parts.Length < 2 || !int.TryParse(parts[1], out var number) || number < 1 || number > list.Count)
            throw new InvalidOperationException("no item " + (parts.Length > 1 ? parts[1] : string.Empty));
        return list[number - 1];
    }

    private void Refresh()
    {
        try
        {
            var (text, newItems, newMenu) = host.Invoke(Render);
            lock (gate)
            {
                items = newItems;
                menu = newMenu;
                if (text == shown) return;
                shown = text;
                output.WriteLine(text);
                output.Flush();
            }
        }
        catch (InvalidOperationException)
        {
            // The loop has stopped.
        }
    }

    private (string, List<Item>, List<Item>) Render()
    {
        var text = new StringBuilder();
        var found = new List<Item>();
        var menuItems = new List<Item>();
        var root = host.AppDelegate.Window?.Page;
        var page = root is Shell shell ? shell.CurrentPage : root;
        if (page == null) return (string.Empty, found, menuItems);

        text.AppendLine($"==== {page.Title ?? page.GetType().Name} ====");
        Walk(page, text, found);

        var delegateMenus = host.AppDelegate.MenuBuilder.Menus;
        if (delegateMenus.Contains(UIKit.UIMenuIdentifier.Application.GetConstant().Value))
        {
            menuItems.Add(new Item("App > About", _ => CallExport("orderFrontStandardAboutPanel:")));
        }
        foreach (var bar in page.MenuBarItems)
        {
            foreach (var entry in bar.OfType<MenuFlyoutItem>())
            {
                menuItems.Add(new Item($"{bar.Text} > {entry.Text}", _ => ((IMenuItemController)entry).Activate()));
            }
        }
        if (menuItems.Count > 0)
        {
            text.AppendLine("menu: " + string.Join("   ", menuItems.Select((m, i) => $"[m{i + 1}] {m.Text}")));
        }
        return (text.ToString(), found, menuItems);
    }

    /// <summary>Sends a menu's selector to the app delegate, as the system's menu bar does.</summary>
    private void CallExport(string selector)
    {
        var method = host.AppDelegate.GetType().GetMethods().First(m => m.GetCustomAttributes(typeof(ExportAttribute), true).OfType<ExportAttribute>().Any(a => a.Selector == selector));
        // The selector receives a sender that wraps a null handle, whereas the system's menu bar
        // passes the command that was chosen.
        method.Invoke(host.AppDelegate, [new NSObject(IntPtr.Zero)]);
    }

    private static void Walk(Element element, StringBuilder text, List<Item> items)
    {
        if (element is VisualElement visual && !visual.IsVisible) return;
        string disabled = element is VisualElement { IsEnabled: false } ? " (disabled)" : string.Empty;
        var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        switch (element)
        {
            case Label label:
                var labelText = label.Text ?? string.Concat(label.FormattedText?.Spans.Select(s => s.Text) ?? []);
                if (tap != null)
                    Add(items, text, $"(link) {labelText}", _ => SendTapped.Invoke(tap, [label, null]));
                else if (!string.IsNullOrWhiteSpace(labelText))
                    text.AppendLine("    " + labelText);
                return;
            case Button button:
                // A disabled button is still listed, and tapping it still sends Clicked, whereas
                // on the platform a disabled button takes no click.
                Add(items, text, $"(button) {button.Text}{disabled}", _ => ((IButtonController)button).SendClicked());
                return;
            case ImageButton imageButton:
                Add(items, text, $"(button) {imageButton.AutomationId ?? (imageButton.Source as FileImageSource)?.File}{disabled}", _ => ((IButtonController)imageButton).SendClicked());
                return;
            case Entry entry:
                Add(items, text, $"(entry) {entry.Text}{disabled}", value => entry.Text = value, takesText: true);
                return;
            case ListView list:
                // Each row as the list shows it; a click on one selects it.
                var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < rows.Count; i++)
                {
                    var (row, cell, rowText) = (i, rows[i], new StringBuilder());
                    Walk(((ViewCell)cell).View, rowText, new());
                    Add(items, text, $"(row) {rowText.ToString().Trim()}", _ => list.NotifyRowTapped(row, cell));
                }
                return;
        }
        if (tap != null)
        {
            Add(items, text, $"(tap){disabled}", _ => SendTapped.Invoke(tap, [element, null]));
        }
        if (element is ScrollView scrollView && !ShownScrollViews.TryGetValue(scrollView, out _))
        {
            // The whole content is printed at once, as if the reader had scrolled to its end (one
            // step at least, so that the move is reported).
            ShownScrollViews.Add(scrollView, new object());
            ((IScrollViewController)scrollView).SetScrolledPosition(0, Math.Max(scrollView.ContentSize.Height - scrollView.Height, 1));
        }
        var isChecked = element.GetType().GetProperty("IsChecked");
        if (isChecked?.PropertyType == typeof(bool))
        {
            Add(items, text, $"(check) [{((bool)isChecked.GetValue(element)! ? "x" : " ")}]", _ => isChecked.SetValue(element, !(bool)isChecked.GetValue(element)!));
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            Walk(child, text, items);
        }
    }

    private static void Add(List<Item> items, StringBuilder text, string description, Action<string> act, bool takesText = false)
    {
        items.Add(new Item(description, act, takesText));
        text.AppendLine($"[{items.Count}] {description}");
    }
}
