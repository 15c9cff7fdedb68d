/*
 * Edits a document's header text, footer text and page-number flag. The constructor reads the
 * current values from the document through DocumentDefaults. ApplyTo writes the edited values back
 * through the matching setters. The window itself never changes the document, so unless ApplyTo is
 * called, closing it with Cancel leaves the document as it was.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Zenmetix.App.Documents;
using Brushes = System.Windows.Media.Brushes;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Belge üst bilgisi / alt bilgisi: her sayfanın üst ve altında, ekranda, yazdırmada, PDF'te ve Word
/// dosyasında görünür. Alt bilgide isteğe bağlı sayfa numarası (Sayfa 3 / 10) da gösterilebilir.
/// </summary>
public sealed class HeaderFooterDialog : Window
{
    /// <summary>
    /// Multi-line box for the header. It accepts Enter, so new lines are stored in the text.
    /// </summary>
    private readonly TextBox _header;
    private readonly TextBox _footer;
    /// <summary>
    /// Page-number switch. Only a checked state counts as on when the values are applied.
    /// </summary>
    private readonly CheckBox _numbers;

    public HeaderFooterDialog(FlowDocument document)
    {
        _header = new TextBox { Padding = new Thickness(4), AcceptsReturn = true, Height = 50, TextWrapping = TextWrapping.Wrap };
        _footer = new TextBox { Padding = new Thickness(4), AcceptsReturn = true, Height = 50, TextWrapping = TextWrapping.Wrap };
        _numbers = new CheckBox { Content = "Altta sayfa numarası göster (Sayfa 3 / 10)", Margin = new Thickness(0, 12, 0, 0) };

        // Setup comes before the fields are filled, but the order has no effect on the values read
        // from the document.
        DialogParts.Setup(this, "Üst bilgi ve alt bilgi", 440);
        _header.Text = DocumentDefaults.GetHeaderText(document);
        _footer.Text = DocumentDefaults.GetFooterText(document);
        _numbers.IsChecked = DocumentDefaults.GetPageNumbers(document);

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(DialogParts.Label("Üst bilgi (her sayfanın üstünde)"));
        content.Children.Add(_header);
        content.Children.Add(DialogParts.Label("Alt bilgi (her sayfanın altında)"));
        content.Children.Add(_footer);
        content.Children.Add(_numbers);
        content.Children.Add(new TextBlock
        {
            Text = "Ekranda, yazdırırken, PDF'te ve Word dosyasında görünür.",
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // There is no validate function, so OK always closes the dialog; empty header and footer
        // text is accepted.
        content.Children.Add(DialogParts.Buttons(this));
        Content = content;
    }

    /// <summary>Seçilen metinleri ve sayfa numarası ayarını belgeye yazar.</summary>
    public void ApplyTo(FlowDocument document)
    {
        // A TextBox using AcceptsReturn puts "\r\n" between lines, so it is turned into "\n"
        // before the text is stored. Trim then drops blank lines at the start and end, for example
        // "\r\nTitle\r\n" becomes "Title".
        DocumentDefaults.SetHeaderText(document, _header.Text.Replace("\r\n", "\n").Trim());
        DocumentDefaults.SetFooterText(document, _footer.Text.Replace("\r\n", "\n").Trim());
        // "== true" turns both false and an indeterminate null into false.
        DocumentDefaults.SetPageNumbers(document, _numbers.IsChecked == true);
    }
}
