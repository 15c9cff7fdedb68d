/*
 * Collects the display text and the target address for a link. The address typed by the user is
 * turned into an absolute Uri by Normalize. OK runs Validate, which keeps the dialog open while
 * the address cannot be parsed and fills in an empty display text from the address. The caller
 * reads LinkText and Address once the dialog has closed with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Tüm belge programlarında ortak "Köprü ekle / düzenle" penceresi. Web adresi ya da e-posta
/// alır; sonuç, bağlantının tıklandığında açılacağı adrestir (e-posta ise "mailto:" ile).
/// </summary>
public sealed class HyperlinkDialog : Window
{
    private readonly TextBox _text;
    private readonly TextBox _address;

    /// <summary>
    /// When textEditable is false, the text box is disabled and the given text is shown only for
    /// reference.
    /// </summary>
    public HyperlinkDialog(string text, string address, bool textEditable)
    {
        _text = new TextBox { Padding = new Thickness(4) };
        _address = new TextBox { Padding = new Thickness(4) };

        DialogParts.Setup(this, "Köprü ekle", 420);
        _text.Text = text;
        _text.IsEnabled = textEditable;
        _address.Text = address;
        _address.ToolTip = "Web adresi (www.ornek.com) ya da e-posta (ad@ornek.com)";

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(DialogParts.Label("Görünecek metin"));
        content.Children.Add(_text);
        content.Children.Add(DialogParts.Label("Adres"));
        content.Children.Add(_address);
        content.Children.Add(new TextBlock
        {
            Text = "Belgede bağlantıyı açmak için Ctrl tuşuna basılıyken tıklayın.",
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0),
        });
        content.Children.Add(DialogParts.Buttons(this, Validate));
        Content = content;

        Loaded += (_, _) =>
        {
            // && binds tighter than ||, so the address box gets focus when the text is read-only,
            // or when the text is filled in but the address is empty. Example: text "Merhaba" with
            // an empty address focuses the address box. An empty text focuses the text box.
            var focus = _address.Text.Length == 0 && textEditable && _text.Text.Length > 0 || !textEditable ? _address : _text;
            focus.Focus();
            focus.SelectAll();
        };
    }

    /// <summary>Belgede görünecek metin (boşsa kullanılmaz).</summary>
    public string LinkText => _text.Text.Trim();

    /// <summary>Tıklandığında açılacak adres; geçersizse null.</summary>
    public Uri? Address => Normalize(_address.Text);

    /// <summary>Kullanıcının yazdığı adresi tarayıcının anlayacağı duruma getirir.</summary>
    public static Uri? Normalize(string text)
    {
        // Normalize is static and checks only the syntax, so it can also be used without opening
        // the window.
        text = text.Trim();
        if (text.Length == 0) return null;

        if (!text.Contains("://") && !text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            text = text.Contains('@') && !text.Contains('/') ? "mailto:" + text : "https://" + text;

        // A string that still does not parse as an absolute URI yields null, not an exception.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// Address is computed again on each read, so this check uses the box's current content.
    /// </summary>
    private bool Validate()
    {
        if (Address is null)
        {
            MessageBox.Show(this, "Geçerli bir web adresi ya da e-posta yazın.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // The text is filled with the raw trimmed input, not the normalized Uri, so "ornek.com"
        // appears as typed in the document.
        if (_text.IsEnabled && LinkText.Length == 0) _text.Text = _address.Text.Trim();
        return true;
    }
}
