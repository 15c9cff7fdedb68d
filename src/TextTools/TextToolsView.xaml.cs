using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.TextTools;

/// <summary>
/// Metin kutusu ve anlık sayımlar. HTML, düğmeyle ya da yapıştırırken düz metne çevrilir;
/// her değişiklikte kısa özet <see cref="SummaryChanged"/> ile modüle bildirilir.
/// </summary>
public partial class TextToolsView : UserControl
{
    private readonly TextBlock[] _values;

    public event EventHandler<string>? SummaryChanged;

    public TextToolsView()
    {
        InitializeComponent();

        string[] labels =
        [
            "Karakter", "Boşluksuz karakter", "Kelime", "Cümle", "Paragraf", "Satır",
            "Okuma süresi", "Konuşma süresi",
        ];
        _values = new TextBlock[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            StatsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = labels[i], Margin = new Thickness(0, 0, 0, 6) };
            _values[i] = new TextBlock { FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right };
            Grid.SetRow(label, i);
            Grid.SetRow(_values[i], i);
            Grid.SetColumn(_values[i], 1);
            StatsGrid.Children.Add(label);
            StatsGrid.Children.Add(_values[i]);
        }

        DataObject.AddPastingHandler(Input, Input_Pasting);
        Update();
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e) => Update();

    private void Update()
    {
        var stats = TextStats.Of(Input.Text);
        string reading = TextStats.Duration(stats.ReadingTime);
        object[] values =
        [
            stats.Characters, stats.CharactersNoSpaces, stats.Words, stats.Sentences, stats.Paragraphs,
            stats.Lines, reading, TextStats.Duration(stats.SpeakingTime),
        ];
        for (int i = 0; i < values.Length; i++)
        {
            _values[i].Text = values[i] is int n ? n.ToString("N0") : (string)values[i];
        }
        CleanButton.IsEnabled = HtmlCleaner.ContainsHtml(Input.Text);
        SummaryChanged?.Invoke(this,
            $"{stats.Characters:N0} karakter • {stats.Words:N0} kelime • {stats.Sentences:N0} cümle • okuma {reading}");
    }

    private void Input_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (CleanOnPasteBox.IsChecked != true
            || e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text
            || !HtmlCleaner.ContainsHtml(text))
        {
            return;
        }
        // Yapıştırılan HTML düz metin olarak girer.
        e.CancelCommand();
        Input.SelectedText = HtmlCleaner.Clean(text);
        Input.CaretIndex = Input.SelectionStart + Input.SelectionLength;
    }

    private void CleanButton_Click(object sender, RoutedEventArgs e)
    {
        // Tek adım: geri alınabilsin diye metin seçilip değiştirilir.
        Input.SelectAll();
        Input.SelectedText = HtmlCleaner.Clean(Input.Text);
        Input.Focus();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (Input.Text.Length > 0) Clipboard.SetText(Input.Text);
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e) => Input.Clear();
}
