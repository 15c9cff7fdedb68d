/*
 * Shows one mail item in its own window, with a toolbar whose buttons pass every action to the
 * MailView given to the constructor. The header appears at once from the item. The body is fetched
 * after the window has loaded, and the item is marked seen only after the body is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenmetix.App.Modules.Mail;

/// <summary>Bir postayı ayrı pencerede gösterir; yanıtla, ilet, sil, okundu ve yıldız düğmeleriyle.</summary>
public sealed class MessageWindow : Window
{
    private readonly MailView _view;
    private readonly MessageReader _reader = new();

    public MessageWindow(MailView view, MailItem item, bool loadRemoteImages)
    {
        _view = view;
        Item = item;
        Title = item.DisplaySubject + " — Zenmetix";
        Width = 900;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Compose requests raised by the reader carry a recipient and are forwarded to the view's
        // ComposeTo.
        _reader.ComposeRequested += (_, to) => _view.ComposeTo(to);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        // Builds one toolbar button. The glyph is a character of the icon font, and each click
        // runs the given action.
        void Add(string glyph, string tip, Action click)
        {
            var button = new Button
            {
                Content = glyph, ToolTip = tip, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 4, 0),
            };
            button.Click += (_, _) => click();
            toolbar.Children.Add(button);
        }
        // The returned task is discarded so the click handler returns at once.
        Add("\uE97A", "Yanıtla", () => _ = _view.ComposeAsync(ComposeKind.Reply, Item, _reader.Message));
        Add("\uE8C2", "Tümünü yanıtla", () => _ = _view.ComposeAsync(ComposeKind.ReplyAll, Item, _reader.Message));
        Add("\uE72D", "İlet", () => _ = _view.ComposeAsync(ComposeKind.Forward, Item, _reader.Message));
        Add("\uE74D", "Sil", async () =>
        {
            // The window closes only when DeleteItemsAsync returns true.
            if (await _view.DeleteItemsAsync([Item], this)) Close();
        });
        Add("\uE8C3", "Okundu / okunmadı", () => _ = _view.SetReadAsync(null, [Item]));
        Add("\uE734", "Yıldızla", () => _ = _view.ToggleFlagAsync([Item]));
        DockPanel.SetDock(toolbar, Dock.Top);
        Content = new DockPanel { Children = { toolbar, _reader } };

        // The header is drawn before loading, so the window is never blank. loadRemoteImages is
        // passed only here.
        _reader.ShowHeader(item, loadRemoteImages);
        Loaded += async (_, _) =>
        {
            // A null message ends the handler, so the item is not marked seen. Load errors reach
            // the reader through ShowError.
            var message = await _view.LoadForReadingAsync(Item, _reader.ShowError);
            if (message is null) return;
            await _reader.ShowMessageAsync(message);
            await _view.MarkSeenAsync(Item);
        };
    }

    /// <summary>Gösterilen posta.</summary>
    public MailItem Item { get; }
}
