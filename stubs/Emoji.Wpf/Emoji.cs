// Stand-in for the Emoji.Wpf library (the package is not served here): only the members the chat
// module uses, built on WPF's own controls. Emoji are shown by the system font instead of the
// library's colour renderer.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace Emoji.Wpf;

/// <summary>Emoji içeren metin satırı; burada WPF'in kendi TextBlock'u.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}

/// <summary>Düz metin olarak okunup yazılabilen zengin metin kutusu.</summary>
public class RichTextBox : System.Windows.Controls.RichTextBox
{
    /// <summary>Belgenin düz metni; "" yazmak kutuyu boşaltır.</summary>
    public string Text
    {
        get => new TextRange(Document.ContentStart, Document.ContentEnd).Text;
        set
        {
            Document.Blocks.Clear();
            Document.Blocks.Add(new Paragraph(new Run(value ?? "")));
            CaretPosition = Document.ContentEnd;
        }
    }
}

public class EmojiPickedEventArgs : EventArgs
{
    public EmojiPickedEventArgs(string emoji) => Emoji = emoji;

    public string Emoji { get; }
}

public delegate void EmojiPickedEventHandler(object sender, EmojiPickedEventArgs e);

/// <summary>Emoji seçici: düğmeye basınca açılan listeden seçilen emoji Picked ile bildirilir.</summary>
public class Picker : StackPanel
{
    private static readonly string[] Common =
    [
        "😀", "😂", "😊", "😍", "😘", "😉", "😎", "🤔", "😅", "😢", "😭", "😡",
        "👍", "👎", "👏", "🙏", "💪", "👋", "🙌", "🤝", "❤️", "💔", "🔥", "🎉",
        "✅", "❌", "⭐", "☕", "🍰", "🎂", "📎", "📷", "⏰", "📅", "💡", "🚀",
    ];

    public Picker()
    {
        var popup = new Popup { StaysOpen = false, Placement = PlacementMode.Top, AllowsTransparency = true };
        var grid = new UniformGrid { Columns = 6, Background = System.Windows.Media.Brushes.White };
        foreach (var emoji in Common)
        {
            var item = new Button { Content = emoji, FontSize = 18, Width = 36, Height = 36, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            item.Click += (_, _) =>
            {
                popup.IsOpen = false;
                Selection = emoji;
                Picked?.Invoke(this, new EmojiPickedEventArgs(emoji));
            };
            grid.Children.Add(item);
        }
        popup.Child = new Border { BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(4), Background = System.Windows.Media.Brushes.White, Child = grid };
        var open = new ToggleButton { Content = "😀", FontSize = 16, Width = 34, Height = 34, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = "Emoji" };
        open.Click += (_, _) => { popup.PlacementTarget = open; popup.IsOpen = true; open.IsChecked = false; };
        Children.Add(open);
        Children.Add(popup);
    }

    /// <summary>En son seçilen emoji.</summary>
    public string Selection { get; set; } = "";

    public event EmojiPickedEventHandler? Picked;
}
