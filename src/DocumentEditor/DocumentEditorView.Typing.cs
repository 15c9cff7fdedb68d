/*
 * Implements the editor's typing aids and insert and format menus: case changing, smart quotes,
 * automatic list starts, auto-correct, symbol and date insertion, horizontal lines, and paragraph
 * borders and shading. Editor_PreviewTextInput is the entry point for typing: it sends quotes to
 * SmartQuote, a space that completes a list marker to TryStartList, and other punctuation to
 * AutoCorrectBeforeCaret. The menu handlers build a ContextMenu or Popup on each click and call
 * small actions. Every edit is wrapped in Editor.BeginChange/EndChange so it undoes as one step,
 * and casing and date formatting use the Turkish culture value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zenmetix.App.Documents;
using Microsoft.Web.WebView2.Wpf;

namespace Zenmetix.App.Modules.DocumentEditor
{
    public partial class DocumentEditorView : UserControl
    {
        // ---- Case changer ----

        private static string SentenceCase(string text)
        {
            // Lowers everything first, then raises only the first letter after the start or after
            // a line break or sentence mark. For example, "hELLO. wORLD" becomes "Hello. World".
            // Digits and spaces leave the flag set, so "3 apples" becomes "3 Apples".
            var chars = text.ToLower(Turkish).ToCharArray();
            var start = true;
            for (var i = 0; i < chars.Length; i++)
            {
                if (char.IsLetter(chars[i]))
                {
                    if (start)
                        chars[i] = char.ToUpper(chars[i], Turkish);

                    // Any letter clears the flag, so only the first letter of each sentence is
                    // raised.
                    start = false;
                }
                else if (chars[i] is '\n' or '\r' or '.' or '!' or '?')
                {
                    start = true;
                }
            }

            return new string(chars);
        }

        private void ChangeCase_Click(object sender, RoutedEventArgs e)
        {
            var target = (FrameworkElement)sender;
            // A new menu is built on each click and placed under the clicked button.
            var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            menu.Items.Add(MenuAction("Cümle düzeni.", () => ChangeCase(CaseMode.Sentence)));
            menu.Items.Add(MenuAction("küçük harf", () => ChangeCase(CaseMode.Lower)));
            menu.Items.Add(MenuAction("BÜYÜK HARF", () => ChangeCase(CaseMode.Upper)));
            menu.Items.Add(MenuAction("Her Sözcüğün İlk Harfi Büyük", () => ChangeCase(CaseMode.Title)));
            menu.Items.Add(MenuAction("bÜYÜK/kÜÇÜK hARF dEĞİŞTİR", () => ChangeCase(CaseMode.Toggle)));
            menu.Items.Add(new Separator());
            // Passes null rather than a specific mode. The gesture string is handed to MenuAction
            // with the label.
            menu.Items.Add(MenuAction("Sırayla değiştir", () => ChangeCase(null), gesture: "Shift+F3"));
            menu.IsOpen = true;
        }

        private static string TitleCase(string text)
        {
            var chars = text.ToLower(Turkish).ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                // A letter is raised only when it follows a non-alphanumeric character other than
                // a straight apostrophe, so "don't stop" becomes "Don't Stop" rather than "Don'T
                // Stop".
                if (char.IsLetter(chars[i]) && (i == 0 || !char.IsLetterOrDigit(chars[i - 1]) && chars[i - 1] != '\''))
                    chars[i] = char.ToUpper(chars[i], Turkish);
            }

            return new string(chars);
        }

        /// Replaces a selection's text run by run so that each run keeps its own
        /// formatting, falling back to a plain replace when the lengths differ.
        private void ReplaceKeepingFormat(TextRange range, string replacement)
        {
            // The selection's symbol offsets are recorded before editing, because TextPointers can
            // shift while runs are rewritten. The selection is restored from these offsets at the
            // end.
            var start = range.Start;
            var documentStart = Editor.Document.ContentStart;
            var selectionStart = documentStart.GetOffsetToPosition(range.Start);
            var selectionEnd = documentStart.GetOffsetToPosition(range.End);

            // Slice per run so a run-spanning TextRange (whose plain text is not what a
            // single run holds) never drives the replacement text.
            var pieces = new List<(int Offset, int Length)>();
            for (var position = start; position != null && position.CompareTo(range.End) < 0;)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    // Takes the rest of this run, capped at the selection end, so a run that
                    // extends past the selection contributes only its selected part.
                    var take = Math.Min(position.GetTextInRun(LogicalDirection.Forward).Length, position.GetOffsetToPosition(range.End));
                    if (take <= 0)
                        break;

                    pieces.Add((documentStart.GetOffsetToPosition(position), take));
                    position = position.GetPositionAtOffset(take);
                }
                else
                {
                    // Element edges such as a run boundary or paragraph start have no text to
                    // take, so the walk steps past them.
                    position = position.GetNextContextPosition(LogicalDirection.Forward);
                }
            }

            // Line breaks belong to paragraph boundaries, not to runs, so they are stripped before
            // the lengths are compared. For example, "ab" in one paragraph and "cd" in the next
            // yields pieces of 2 and 2, which match "AB\r\nCD" stripped to "ABCD".
            var newText = replacement.Replace("\r", "").Replace("\n", "");
            Editor.BeginChange();

            // When the new text does not line up with the runs, replace it plainly;
            // otherwise rewrite only the runs whose text actually changes.
            if (pieces.Sum(p => p.Length) != newText.Length)
            {
                // A length mismatch means the piece boundaries cannot be mapped onto the new text.
                // The whole range is replaced instead, and per-run formatting is lost.
                range.Text = replacement;
            }
            else
            {
                var taken = 0;
                foreach (var (offset, length) in pieces)
                {
                    var pointer = documentStart.GetPositionAtOffset(offset);
                    // Piece i takes the next slice of the new text. For example, runs "Hel" and
                    // "lo" with "HELLO" give "HEL" and "LO".
                    var fit = newText.Substring(taken, length);
                    if (new TextRange(pointer, pointer.GetPositionAtOffset(length)).Text != fit)
                    {
                        // The new text is inserted before the old text in the same run, so it
                        // takes that run's formatting. The old text, which now starts length
                        // symbols later, is then deleted. Because the length is unchanged, the
                        // offsets stored for later pieces stay valid.
                        pointer.InsertTextInRun(fit);
                        var old = documentStart.GetPositionAtOffset(offset + length);
                        new TextRange(old, old.GetPositionAtOffset(length)).Text = "";
                    }

                    taken += length;
                }
            }

            Editor.EndChange();
            Editor.Selection.Select(documentStart.GetPositionAtOffset(selectionStart), documentStart.GetPositionAtOffset(selectionEnd));
            MarkDirty();
        }

        private void Editor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only single-character input into the active editor is handled. Longer compositions
            // pass through untouched.
            if (sender != ActiveEditor || e.Text.Length != 1)
                return;

            var typed = e.Text[0];

            if (typed is '"' or '\'')
            {
                e.Handled = SmartQuote(typed);
                return;
            }

            // These characters end a word, so the word before the caret is checked before the
            // character itself is inserted.
            if (typed is ' ' or '.' or ',' or '!' or '?' or ';' or ':' or '\t')
            {
                if (typed == ' ' && TryStartList())
                {
                    e.Handled = true;
                    return;
                }

                // The event is left unhandled here, so the typed character is still inserted after
                // any correction.
                AutoCorrectBeforeCaret(typed);
            }
        }

        /// Replaces a straight quote with a curly one based on what precedes it,
        /// typing over any selection.
        private bool SmartQuote(char typed)
        {
            // Only the current run is examined. At a formatting boundary, the backward text is
            // empty, and an opening quote is chosen.
            var before = Editor.CaretPosition.GetTextInRun(LogicalDirection.Backward);
            var open = before.Length == 0 || char.IsWhiteSpace(before[^1]) || before[^1] is '(' or '[' or '{' or '‘' or '“';
            // Picks a double or single curly quote, in its opening or closing form according to
            // the preceding character.
            var replacement = typed == '"' ? open ? "“" : "”" : open ? "‘" : "’";
            var selection = Editor.Selection;
            Editor.BeginChange();
            selection.Text = replacement;
            // Collapses to the end of the inserted quote so the caret sits after it.
            Editor.CaretPosition = selection.End;
            Editor.Selection.Select(selection.End, selection.End);
            Editor.EndChange();

            // Always reports success, so the caller marks the event handled and the straight quote
            // is never inserted.
            return true;
        }

        private bool ExitEmptyListItem()
        {
            var paragraph = Editor.CaretPosition.Paragraph;
            // Acts only on a list item holding a single paragraph whose inlines are all empty runs
            // or spans, meaning the item has no visible text.
            if (paragraph?.Parent is not ListItem item || item.Blocks.Count > 1 ||
                !DocumentDefaults.Inlines(paragraph).All(i => i is Run { Text.Length: 0 } or Span))
                return false;

            // Symmetric with TryStartList: Enter on the last, empty item steps the
            // list out, the way Word ends it.
            Editor.BeginChange();
            // Running the same toggle that created the list turns it off for this paragraph. The
            // marker style decides which toggle applies.
            if (IsBullet(item.List.MarkerStyle))
            {
                EditingCommands.ToggleBullets.Execute(null, Editor);
            }
            else
            {
                EditingCommands.ToggleNumbering.Execute(null, Editor);
            }
            Editor.EndChange();
            UpdateToolbar();
            return true;
        }

        private bool TryStartList()
        {
            var caret = Editor.CaretPosition;
            var paragraph = caret.Paragraph;
            // Lists are not started inside an existing list item or a table cell.
            if (paragraph is not { Parent: not (ListItem or TableCell) })
                return false;

            var typed = new TextRange(paragraph.ContentStart, caret).Text;
            var trailing = new TextRange(caret, paragraph.ContentEnd).Text;
            // The caret must be at the paragraph's end, and the text before it must match
            // ListStart.
            if (trailing.Length > 0 || !ListStart.IsMatch(typed))
                return false;

            // Bullets: "-" gives a box marker and "*" a circle marker; any other bullet character
            // gives a disc. Numbered forms are chosen from the first character.
            var bullet = typed[0] is '-' or '*' or '•';
            var style = bullet
                ? typed == "-" ? System.Windows.TextMarkerStyle.Box :
                  typed == "*" ? System.Windows.TextMarkerStyle.Circle : System.Windows.TextMarkerStyle.Disc
                : char.IsDigit(typed[0]) ? System.Windows.TextMarkerStyle.Decimal
                : System.Text.RegularExpressions.Regex.IsMatch(typed, @"^[ivx]+[.)]$") && typed.Length > 2 ? System.Windows.TextMarkerStyle.LowerRoman
                : System.Text.RegularExpressions.Regex.IsMatch(typed, @"^[IVX]+[.)]$") && typed.Length > 2 ? System.Windows.TextMarkerStyle.UpperRoman
                : char.IsLower(typed[0]) ? System.Windows.TextMarkerStyle.LowerLatin
                : System.Windows.TextMarkerStyle.UpperLatin;
            // Drops the trailing punctuation and parses the digits, so "3." starts at 3. Non-digit
            // markers, or a parse failure such as overflow, start at 1.
            var start = char.IsDigit(typed[0]) && int.TryParse(typed[..^1], out var n) ? n : 1;

            Editor.BeginChange();
            // Removes the typed marker text before toggling, so it does not stay as text in the
            // new list item.
            new TextRange(paragraph.ContentStart, caret).Text = "";
            if (bullet)
            {
                ToggleBullets_Click(this, new RoutedEventArgs());
            }
            else
            {
                ToggleNumbering_Click(this, new RoutedEventArgs());
            }

            // The toggles create the list but not this marker style or start. Both are applied to
            // the list now holding the caret, and a typed "0." still starts at 1.
            if (Editor.CaretPosition.Paragraph?.Parent is ListItem { List: { } list })
            {
                list.MarkerStyle = style;
                list.StartIndex = Math.Max(1, start);
            }
            Editor.EndChange();
            UpdateToolbar();

            return true;
        }

        /// Turns what was just typed before the caret into en dashes, hyperlinks and
        /// sentence capitals — Word's auto-correct reduced to the cases that never fight a plain replace.
        private void AutoCorrectBeforeCaret(char typed)
        {
            var caret = Editor.CaretPosition;
            var paragraph = caret.Paragraph;
            // Runs only with a collapsed selection inside a paragraph.
            if (paragraph == null || !Editor.Selection.IsEmpty)
                return;

            var before = new TextRange(paragraph.ContentStart, caret).Text;
            if (before.Length == 0)
                return;

            // "--" + space becomes an en dash, the way Word's auto-correct does.
            if (typed == ' ' && (before == "--" || before.EndsWith(" --")))
            {
                // Reached when the text before the caret is exactly "--" or ends with " --".
                // Re-reading the two characters before the caret makes sure they are still "--"
                // before they are replaced.
                Editor.BeginChange();
                var dash = new TextRange(caret.GetPositionAtOffset(-2), caret);
                if (dash.Text == "--")
                {
                    dash.Text = "–";
                }
                Editor.CaretPosition = dash.End;
                Editor.EndChange();
                return;
            }

            var start = before.Length;
            // Walks back to the previous whitespace to find the word just finished.
            while (start > 0 && !char.IsWhiteSpace(before[start - 1]))
                start--;

            var word = before[start..];
            if (word.Length == 0)
                return;

            var wordStart = caret.GetPositionAtOffset(-word.Length);
            // Symbol offsets also count element edges. If the word crosses an inline boundary, the
            // range text differs from the word, and no correction is made.
            if (wordStart == null || new TextRange(wordStart, caret).Text != word)
                return;

            // A space after an address-like word that is not already linked wraps it in a
            // Hyperlink. This happens only if HyperlinkDialog.Normalize returns a target.
            if (typed == ' ' && LooksLikeAddress(word) && HyperlinkAt(caret) == null)
            {
                var target = HyperlinkDialog.Normalize(word);
                if (target != null)
                {
                    Editor.BeginChange();
                    var link = new Hyperlink(wordStart, caret) { NavigateUri = target };
                    StyleLink(link);
                    Editor.CaretPosition = link.ElementEnd;
                    Editor.EndChange();
                    return;
                }
            }

            // Capitalise a word that starts a sentence. Leave words holding other
            // characters, numbered items and anything in a link or a table cell alone.
            var prefix = before[..start].TrimEnd();
            // For example, "end. the" followed by a space raises "the" to "The". The digit-dot
            // test leaves "1. item" alone, so numbered text keeps its case.
            if ((prefix.Length == 0 || prefix[^1] is '.' or '!' or '?' or '…') && char.IsLower(word[0]) &&
                word.All(c => char.IsLetter(c) || c is '\'' or '-' or '’') &&
                !(prefix.Length >= 2 && prefix[^1] == '.' && char.IsDigit(prefix[^2])) &&
                HyperlinkAt(caret) == null && paragraph.Parent is not TableCell)
            {
                Editor.BeginChange();
                var first = new TextRange(wordStart, wordStart.GetPositionAtOffset(1));
                // Only the first letter is replaced, so the rest of the word keeps its formatting.
                first.Text = word[0].ToString().ToUpper(Turkish);
                Editor.CaretPosition = caret;
                Editor.EndChange();
            }
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuAction("Tablo…", () => InsertTable_Click(this, new RoutedEventArgs())));
            menu.Items.Add(MenuAction("Resim…", () => InsertImage_Click(this, new RoutedEventArgs())));
            menu.Items.Add(MenuAction("Sayfa sonu", InsertPageBreak, gesture: "Ctrl+Enter"));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction("Köprü (bağlantı)…", InsertHyperlink, gesture: "Ctrl+K"));
            menu.Items.Add(MenuAction("Simge…", () => ShowSymbols((FrameworkElement)sender)));

            var date = new MenuItem { Header = "Tarih ve saat" };
            var now = DateTime.Now;
            // Each format is rendered once when the menu opens. The captured text is inserted as
            // is, so the inserted value matches the label even if time has passed.
            foreach (var value in new[] { "dd.MM.yyyy", "d MMMM yyyy", "d MMMM yyyy dddd", "dd.MM.yyyy HH:mm", "HH:mm" })
            {
                var text = now.ToString(value, Turkish);
                date.Items.Add(MenuAction(text, () => InsertText(text)));
            }
            menu.Items.Add(date);
            menu.Items.Add(MenuAction("Yatay çizgi", InsertHorizontalLine));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction("İçindekiler (ekle / güncelle)", InsertTableOfContents));
            menu.Items.Add(MenuAction("Üst bilgi ve alt bilgi…", ShowHeaderFooter));
            ShowMenu(menu, (FrameworkElement)sender);
        }

        private void InsertText(string text)
        {
            // Replace an existing selection — the way Word retypes over selected
            // symbol instead of stacking the new one behind it — and end with the
            // caret after the new text, as a single undoable change.
            Editor.BeginChange();
            var selection = Editor.Selection;
            // Typing over the selection and collapsing after it puts the caret past the new text.
            // An empty selection simply inserts at the caret.
            selection.Text = text;
            Editor.CaretPosition = selection.End;
            Editor.Selection.Select(selection.End, selection.End);
            Editor.EndChange();
            // Focus returns to the editor after a menu or popup click.
            Editor.Focus();
        }

        /// Word's Symbol dialog, trimmed to the basic character pickers people
        /// actually use for legal and academic writing.
        private void ShowSymbols(FrameworkElement target)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 16 };
            // StaysOpen = false closes the popup when the user clicks outside it.
            var popup = new System.Windows.Controls.Primitives.Popup { StaysOpen = false, PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, AllowsTransparency = true };
            foreach (var symbol in Symbols)
            {
                var button = new Button
                {
                    Content = symbol,
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(1),
                    FontSize = 15,
                    Focusable = false,
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = System.Windows.Media.Brushes.Gainsboro,
                    ToolTip = symbol,
                };
                button.Click += (_, _) =>
                {
                    popup.IsOpen = false;
                    InsertText(symbol);
                };
                grid.Children.Add(button);
            }

            popup.Child = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.Silver,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Simge ekle", Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 6) },
                        grid,
                    },
                },
            };
            popup.IsOpen = true;
        }

        private void InsertHorizontalLine()
        {
            // The line is an empty paragraph with only a bottom border. Its small font keeps the
            // empty line short.
            var line = new Paragraph { BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA0, 0xA0, 0xA0)), BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, DocumentDefaults.PtToPx(8)), FontSize = DocumentDefaults.PtToPx(4) };
            Editor.BeginChange();
            InsertBlockAfterCaret(line);
            // The caret moves into the block after the line, if there is one, so typing continues
            // below it.
            if (line.NextBlock is Paragraph next)
                Editor.CaretPosition = next.ContentStart;
            Editor.EndChange();
            Editor.Focus();
        }

        // ---- Paragraph borders and shading ----

        private void ParagraphBorder_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuAction("Kutu (dört kenar)", () => SetParagraphBorder(new Thickness(1))));
            menu.Items.Add(MenuAction("Alt kenarlık", () => SetParagraphBorder(new Thickness(0, 0, 0, 1))));
            menu.Items.Add(MenuAction("Üst kenarlık", () => SetParagraphBorder(new Thickness(0, 1, 0, 0))));
            // A left thickness of 3 marks the quote style. SetParagraphBorder checks for it to
            // choose its colour and padding.
            menu.Items.Add(MenuAction("Sol çizgi (alıntı)", () => SetParagraphBorder(new Thickness(3, 0, 0, 0))));
            menu.Items.Add(MenuAction("Kenarlık yok", () => SetParagraphBorder(new Thickness(0))));
            menu.Items.Add(new Separator());

            var shade = new MenuItem { Header = "Gölgelendirme (paragraf zemini)" };
            foreach (var (title, color) in new[] { ("Açık gri", "#F2F2F2"), ("Sarı", "#FFF2CC"), ("Yeşil", "#E2EFDA"), ("Mavi", "#DDEBF7"), ("Turuncu", "#FCE4D6"), ("Mor", "#EDE7F6") })
            {
                var value = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color);
                shade.Items.Add(new MenuItem
                {
                    Header = title,
                    Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush(value), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1) },
                }.Also(m => m.Click += (_, _) => SetParagraphShading(value)));
            }
            shade.Items.Add(new Separator());
            shade.Items.Add(MenuAction("Gölgelendirme yok", () => SetParagraphShading(null)));
            menu.Items.Add(shade);
            ShowMenu(menu, (FrameworkElement)sender);
        }

        private void SetParagraphBorder(Thickness thickness)
        {
            ChangeParagraphs(p =>
            {
                // An all-zero thickness clears the border and padding values instead of setting
                // zeros, so the paragraphs fall back to their defaults.
                if (thickness.Left + thickness.Top + thickness.Right + thickness.Bottom == 0)
                {
                    p.ClearValue(Block.BorderBrushProperty);
                    p.ClearValue(Block.BorderThicknessProperty);
                    p.ClearValue(Block.PaddingProperty);
                }
                else
                {
                    p.BorderBrush = thickness.Left >= 3 ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x54, 0x96)) : System.Windows.Media.Brushes.Black;
                    p.BorderThickness = thickness;
                    // Padding keeps text off the border, with wider left padding for the quote
                    // line.
                    p.Padding = new Thickness(thickness.Left >= 3 ? 8 : 4, 2, 4, 2);
                }
            });
            // The same setting is passed to Remember as a closure that reapplies it.
            Remember(() => SetParagraphBorder(thickness));
        }

        private void SetParagraphShading(System.Windows.Media.Color? color)
        {
            ChangeParagraphs(p =>
            {
                if (color.HasValue)
                    p.Background = new SolidColorBrush(color.Value);
                else
                    p.ClearValue(TextElement.BackgroundProperty);
            });
            // The same colour, or null, is captured so the same shading can be applied again.
            Remember(() => SetParagraphShading(color));
        }
    }
}
