/*
 * Builds the editor's start page, the template drop-down, the notice bar for document parts that
 * cannot be shown as in Word, the word-count status text and dialog, and the paragraph formatting
 * helpers. Start cards, the template menu and recent rows all end by raising TemplateRequested or
 * FileDropped, or by running the module's OpenCommand. Count feeds both the live selection text in
 * the status bar and the full statistics dialog. Formatting commands go through ChangeParagraphs,
 * which applies one delegate to every selected paragraph and then refreshes focus, toolbar, dirty
 * state and pagination. Remember and RepeatLast share _lastAction and _repeating, so the last
 * formatting command can be replayed on a new selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor
{
    public partial class DocumentEditorView : UserControl
    {
        /// <summary>
        /// Upper bound on the TextPointer offset between selection start and end for live word
        /// counting; the offset counts element edges as well as characters, so it is only roughly a
        /// character count.
        /// </summary>
        private const int MaxLiveSelectionCount = 50_000;
        /// <summary>
        /// Most recent repeatable formatting command, stored by Remember and replayed by
        /// RepeatLast.
        /// </summary>
        private Action? _lastAction;
        /// <summary>
        /// True only while RepeatLast runs, so the replayed action's own Remember call leaves
        /// _lastAction alone.
        /// </summary>
        private bool _repeating;

        /// <summary>Gövdeye gerçek bir içindekiler tablosu eklendiğinde bloğun üzerine yazılan etiket.</summary>
        private const string TocTag = "Zenmetix.Icindekiler";

        private PaintedFormat? _painterFormat;
        private bool _painterActive;
        private bool _painterSticky;
        private bool _painterDoubleClicked;
        private DispatcherTimer? _dragScrollTimer;

        private const double EditorInnerPadding = 5;

        private readonly DispatcherTimer _countTimer;
        private bool _updatingToolbar;
        private bool _loading;
        private bool _toolbarScheduled;
        private const double PageGap = 24;
        private const int SpellCheckLimit = 150_000;
        private TextPointer? _dragAnchor;
        private TextPointer? _selectionAnchor;
        private Package? _previewPackage;
        private Uri? _previewUri;

        public event EventHandler<DocumentTemplate?>? TemplateRequested;

        public void RefreshStart()
        {
            // Returns without work when StartPanel is null; otherwise the panel is cleared first,
            // so repeated calls rebuild it instead of appending duplicates.
            if (StartPanel is null) return;
            StartPanel.Children.Clear();
            StartPanel.Children.Add(new TextBlock
            {
                Text = "Yeni belge",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 12),
            });
            // A WrapPanel, so the 150-pixel cards flow onto new rows as the available width runs
            // out; the blank card raises TemplateRequested with null and each template card passes
            // its own template.
            var grid = new WrapPanel();
            grid.Children.Add(StartCard("Boş belge", "Boş bir A4 sayfa", "\uE710", () => TemplateRequested?.Invoke(this, null), "Yeni belge (Ctrl+N)"));
            // Each foreach iteration has its own template variable, so every card's lambda raises
            // the template it was built for.
            foreach (var template in DocumentTemplates.All)
                grid.Children.Add(StartCard(template.Name, template.Description, template.Glyph,
                    () => TemplateRequested?.Invoke(this, template), template.Description));
            StartPanel.Children.Add(grid);

            var open = new TextBlock
            {
                Text = "Bir belge açın (Ctrl+O)",
                Foreground = StartAccent,
                FontSize = 13,
                Cursor = Cursors.Hand,
                Margin = new Thickness(6, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            open.MouseEnter += (_, _) => open.TextDecorations = TextDecorations.Underline;
            open.MouseLeave += (_, _) => open.TextDecorations = null;
            // Runs OpenCommand only when DataContext is a DocumentEditorModule; with any other
            // DataContext the click does nothing.
            open.MouseLeftButtonUp += (_, _) => (DataContext as DocumentEditorModule)?.OpenCommand.Execute(null);
            StartPanel.Children.Add(open);

            var drop = new TextBlock
            {
                Text = ".docx, .rtf ve .txt dosyalarını buraya sürükleyip bırakabilirsiniz",
                FontSize = 12,
                Foreground = StartMuted,
                Margin = new Thickness(6, 4, 0, 0),
            };
            StartPanel.Children.Add(drop);

            var recent = RecentDocuments.List();
            // The "Son belgeler" heading and rows are added only when the list has at least one
            // path.
            if (recent.Count > 0)
            {
                StartPanel.Children.Add(new TextBlock
                {
                    Text = "Son belgeler",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(6, 22, 0, 6),
                });
                foreach (var path in recent)
                    StartPanel.Children.Add(RecentRow(path));
            }
        }

        /// <summary>
        /// The click action fires on left-button release over the card; hover swaps the border to
        /// the accent brush and leaving restores the gray border.
        /// </summary>
        private static FrameworkElement StartCard(string title, string description, string glyph, Action click, string tip)
        {
            var card = new Border
            {
                Width = 150,
                Height = 150,
                Margin = new Thickness(6),
                Background = Brushes.White,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.15 },
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 34,
                Foreground = StartAccent,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 2),
            });
            stack.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = 11,
                Foreground = StartMuted,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0, 8, 0),
            });
            card.Child = stack;
            card.MouseEnter += (_, _) => card.BorderBrush = StartAccent;
            card.MouseLeave += (_, _) => card.BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0));
            card.MouseLeftButtonUp += (_, _) => click();
            return card;
        }

        private FrameworkElement RecentRow(string path)
        {
            // The first line of the row shows the file name and the second its folder; both trim
            // with an ellipsis so long paths stay on one line, and the full path sits in the
            // tooltip.
            var name = new TextBlock { Text = Path.GetFileName(path), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            var folder = new TextBlock { Text = Path.GetDirectoryName(path), FontSize = 11, Foreground = StartMuted, TextTrimming = TextTrimming.CharacterEllipsis };
            var row = new Border
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(3),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = path,
                Child = new StackPanel { Children = { name, folder } },
            };
            row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromRgb(0xD8, 0xE6, 0xF5));
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, _) =>
            {
                // A path that still exists is handed on through FileDropped; a missing file is
                // dropped from the recent list and the start page is rebuilt, which discards this
                // row.
                if (File.Exists(path))
                    FileDropped?.Invoke(this, path);
                else
                {
                    RecentDocuments.Remove(path);
                    RefreshStart();
                }
            };
            var menu = new ContextMenu();
            var open = new MenuItem { Header = "Bulunduğu klasörü aç" };
            open.Click += (_, _) =>
            {
                // Explorer's /select switch opens the containing folder with the file highlighted;
                // any failure to launch is swallowed, so the menu click never throws.
                try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); }
                catch (Exception) { }
            };
            var remove = new MenuItem { Header = "Listeden kaldır" };
            remove.Click += (_, _) =>
            {
                RecentDocuments.Remove(path);
                RefreshStart();
            };
            menu.Items.Add(open);
            menu.Items.Add(remove);
            row.ContextMenu = menu;
            return row;
        }

        private void Templates_Click(object sender, RoutedEventArgs e)
        {
            // A new menu is built on every click: blank document first, a separator, then one item
            // per template; it opens directly below the clicked control, which must be a UIElement
            // for the cast.
            var menu = new ContextMenu();
            var blank = new MenuItem { Header = "Boş belge", InputGestureText = "Ctrl+N" };
            blank.Click += (_, _) => TemplateRequested?.Invoke(this, null);
            menu.Items.Add(blank);
            menu.Items.Add(new Separator());
            foreach (var template in DocumentTemplates.All)
            {
                var item = new MenuItem
                {
                    Header = template.Name,
                    ToolTip = template.Description,
                    Icon = new TextBlock { Text = template.Glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14 },
                };
                item.Click += (_, _) => TemplateRequested?.Invoke(this, template);
                menu.Items.Add(item);
            }
            menu.PlacementTarget = (UIElement)sender;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void UpdateNotice()
        {
            var tab = ActiveTab;
            // The bar stays hidden when there is no tab, the tab has no notice, or a preview is
            // showing.
            if (tab is null || string.IsNullOrEmpty(tab.Notice) || IsPreviewing)
            {
                NoticeBar.Visibility = Visibility.Collapsed;
                return;
            }
            // Notice holds newline-separated messages; empty entries are removed and the rest
            // joined with "; ", so "A\n\nB" shows as "A; B".
            var lines = tab.Notice.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            NoticeText.Text = "Bu belgenin bazı bölümleri Word'deki gibi gösterilemiyor: "
                + string.Join("; ", lines)
                + ". Asıl dosyayı korumak isterseniz \"Farklı kaydet\" ile yeni bir adla kaydedin.";
            NoticeBar.Visibility = Visibility.Visible;
        }

        private void CloseNotice_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveTab is not null)
                ActiveTab.Notice = "";
            UpdateNotice();
            FocusEditor();
        }

        // ------------------------------------------------------------------
        // Sayım
        // ------------------------------------------------------------------

        private static (int Words, int Chars, int CharsNoSpace) Count(string text)
        {
            // Worked example for "ab  c\n": chars is 4 letters-plus-spaces... precisely a, b, two
            // spaces and c give 5 because the newline is a control character; charsNoSpace is 3
            // and words is 2.
            int words = 0, chars = 0, charsNoSpace = 0;
            bool inWord = false;
            foreach (var ch in text)
            {
                if (!char.IsControl(ch)) chars++;
                if (!char.IsWhiteSpace(ch) && !char.IsControl(ch))
                {
                    charsNoSpace++;
                }
                // True for separators (whitespace or control characters); a word is counted at
                // each switch from a separator to a non-separator character.
                var wordChar = char.IsWhiteSpace(ch) || char.IsControl(ch);
                if (!wordChar && !inWord) words++;
                inWord = !wordChar;
            }
            return (words, chars, charsNoSpace);
        }

        private string SelectionCountText()
        {
            // Empty when there is no tab or the selection is empty; the trailing spaces in the
            // returned texts pad them apart from the next status-bar item.
            if (ActiveTab is not { } tab || tab.Editor.Selection.IsEmpty) return "";
            // Past the limit the text invites a click instead of counting, and
            // CountText_MouseLeftButtonUp then runs the full count in ShowWordCount.
            if (tab.Editor.Selection.Start.GetOffsetToPosition(tab.Editor.Selection.End) > MaxLiveSelectionCount)
                return "Seçili: uzun metin (sayım için tıklayın)    ";
            var (words, _, _) = Count(tab.Editor.Selection.Text);
            return words <= 0 ? "" : $"Seçili: {words} kelime    ";
        }

        private void CountText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ShowWordCount();

        private void ShowWordCount()
        {
            if (ActiveTab is not { } tab) return;
            var editor = tab.Editor;
            bool selection = !editor.Selection.IsEmpty;
            // The counted range is the selection when one exists, otherwise the whole document.
            TextPointer start = selection ? editor.Selection.Start : editor.Document.ContentStart;
            TextPointer end = selection ? editor.Selection.End : editor.Document.ContentEnd;
            var text = new TextRange(start, end).Text;
            var (words, chars, charsNoSpace) = Count(text);
            // A paragraph counts when it overlaps the range and has text left after trimming, so
            // blank paragraphs are skipped.
            int paragraphs = AllParagraphs(editor.Document.Blocks)
                .Count(p => p.ContentStart.CompareTo(end) < 0 && p.ContentEnd.CompareTo(start) > 0
                    && new TextRange(p.ContentStart, p.ContentEnd).Text.Trim().Length > 0);
            int lines = 0;
            // Lines are counted from the current layout by stepping one visual line start at a
            // time; the loop stops at the end of the range, when a step moves zero lines or
            // returns null, or after 500,000 steps.
            var cursor = start.GetLineStartPosition(0);
            for (int guard = 0; cursor is not null && cursor.CompareTo(end) < 0 && guard < 500_000; guard++)
            {
                lines++;
                cursor = cursor.GetLineStartPosition(1, out int moved);
                if (moved == 0 || cursor is null) break;
            }

            // With tr-TR and the "N0" format, 12345 is shown as "12.345".
            var culture = CultureInfo.GetCultureInfo("tr-TR");
            var items = new (string Label, int Value)[]
            {
                ("Sayfa", selection ? 0 : tab.PageCount),
                ("Sözcük", words),
                ("Karakter (boşluksuz)", charsNoSpace),
                ("Karakter (boşluklu)", chars),
                ("Paragraf", paragraphs),
                ("Satır", lines),
            };
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int row = 0;
            // Each kept item adds one grid row, with the label in column 0 and the right-aligned
            // value in the auto-width column 1.
            foreach (var item in items.Where(x => !selection || x.Label != "Sayfa"))
            {
                grid.RowDefinitions.Add(new RowDefinition());
                var label = new TextBlock { Text = item.Label, Margin = new Thickness(0, 3, 24, 3) };
                var value = new TextBlock { Text = item.Value.ToString("N0", culture), FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 3, 0, 3), HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetRow(label, row);
                Grid.SetRow(value, row);
                Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
                row++;
            }

            var window = DialogParts.Setup(new Window(), "Sözcük sayımı", 300);
            window.Owner = Window.GetWindow(this);
            // IsDefault and IsCancel are both set, so either Enter or Escape closes the dialog.
            var close = new Button { Content = "Kapat", Width = 90, IsDefault = true, IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            close.Click += (_, _) => window.Close();
            window.Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = selection ? "Seçili metin" : "Bütün belge", Foreground = Brushes.DimGray, FontSize = 12 },
                    grid,
                    close,
                },
            };
            // ShowDialog blocks until the window closes, after which focus goes back to the
            // editor.
            window.ShowDialog();
            editor.Focus();
        }

        // ------------------------------------------------------------------
        // Biçimlendirme yardımcıları — hepsi toplu paragraf değişikliği (BeginChange/EndChange:
        // tek geri alma birimi, tek sayfalama geçişi)
        // ------------------------------------------------------------------

        private void Remember(Action action)
        {
            // While a repeat is in progress the stored action is kept as is.
            if (!_repeating) _lastAction = action;
        }

        private void RepeatLast()
        {
            var action = _lastAction;
            if (action is null) return;
            // The finally block resets the flag even when the action throws, so later commands can
            // be remembered again.
            _repeating = true;
            try { action(); }
            finally { _repeating = false; }
        }

        private void ChangeParagraphs(Action<Paragraph> change)
        {
            // Works on Editor; after EndChange, focus, toolbar, dirty flag and pagination are
            // refreshed even when no paragraph was selected.
            Editor.BeginChange();
            foreach (var paragraph in SelectedParagraphs())
                change(paragraph);
            Editor.EndChange();
            Editor.Focus();
            UpdateToolbar();
            MarkDirty();
            SchedulePagination();
        }

        private void MarkDirty()
        {
            // Does nothing without an active tab; otherwise it flags the tab and raises
            // DocumentChanged with that tab.
            if (ActiveTab is not { } tab) return;
            tab.IsDirty = true;
            DocumentChanged?.Invoke(this, tab);
        }

        private void ApplyLineSpacing(double multiple)
        {
            // The multiple is captured by the remembered lambda, so RepeatLast applies the same
            // spacing to whatever is selected at that time.
            ChangeParagraphs(paragraph => DocumentDefaults.SetLineSpacing(paragraph, multiple));
            Remember(() => ApplyLineSpacing(multiple));
        }

        /// <summary>
        /// A top margin above 0.5 pixels counts as present and is set to 0; otherwise it becomes 12
        /// pt converted by PtToPx, and the other three sides are copied unchanged.
        /// </summary>
        private void ToggleSpaceBefore() => ChangeParagraphs(paragraph => paragraph.Margin = new Thickness(paragraph.Margin.Left,
            paragraph.Margin.Top > 0.5 ? 0 : DocumentDefaults.PtToPx(12), paragraph.Margin.Right, paragraph.Margin.Bottom));

        /// <summary>
        /// The same toggle for the bottom margin, using 8 pt as the added space.
        /// </summary>
        private void ToggleSpaceAfter() => ChangeParagraphs(paragraph => paragraph.Margin = new Thickness(paragraph.Margin.Left,
            paragraph.Margin.Top, paragraph.Margin.Right, paragraph.Margin.Bottom > 0.5 ? 0 : DocumentDefaults.PtToPx(8)));
    }
}
