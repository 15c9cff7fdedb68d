/*
 * Gathers the editor view's shared static data: brushes built through CreateFrozen, lookup tables
 * for symbols, table styles, font sizes, palette colours and image extensions, a regex for list
 * markers, and the view's dependency properties. HasDocument and IsPreviewing both call
 * UpdateCanEdit from their change callbacks, so the editability state is recomputed whenever
 * either value flips; CanEdit and ActiveEditor are registered without callbacks. The nested
 * records carry heading-list and format-painter data, and CaseMode names five text-case choices.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Zenmetix.App.Documents;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsCursors = System.Windows.Input.Cursors;
using WindowsApplication = System.Windows.Application;
using WindowsColor = System.Windows.Media.Color;
using WindowsBrush = System.Windows.Media.Brush;
using WindowsBrushes = System.Windows.Media.Brushes;
using WindowsKeyboard = System.Windows.Input.Keyboard;
using WindowsKey = System.Windows.Input.Key;
using WindowsTextAlignment = System.Windows.TextAlignment;
using WindowsFontWeights = System.Windows.FontWeights;
using WindowsFontStyles = System.Windows.FontStyles;
using WindowsPoint = System.Windows.Point;
using WindowsRect = System.Windows.Rect;
using WindowsSize = System.Windows.Size;
using WindowsMouseButtonState = System.Windows.Input.MouseButtonState;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsOrientation = System.Windows.Controls.Orientation;
using WindowsColorConverter = System.Windows.Media.ColorConverter;
using WindowsVisibility = System.Windows.Visibility;
using System.Windows.Shapes;

using WindowsImage = System.Windows.Controls.Image;
using WindowsPath = System.Windows.Shapes.Path;
using WindowsBorder = System.Windows.Controls.Border;
using WindowsLine = System.Windows.Shapes.Line;
using WindowsMenu = System.Windows.Controls.Menu;
using WindowsMenuItem = System.Windows.Controls.MenuItem;
using WindowsToolTip = System.Windows.Controls.ToolTip;
using WindowsTextAlignmentEnum = System.Windows.TextAlignment;

namespace Zenmetix.App.Modules.DocumentEditor;

public partial class DocumentEditorView
{
    static readonly WindowsBrush StartAccent = CreateFrozen(
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x67, 0xC0)));

    static readonly WindowsBrush StartMuted = CreateFrozen(
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6A, 0x6A, 0x6A)));

    /// <summary>
    /// The tr-TR culture, fetched once and cached by GetCultureInfo; culture-aware calls given it
    /// apply Turkish rules, such as mapping i to dotted İ when upper-casing.
    /// </summary>
    static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    static readonly WindowsBrush LinkBrush = CreateFrozen(
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x05, 0x63, 0xC1)));

    /// <summary>
    /// The eight character-level properties: only inline formatting is listed, none of the
    /// paragraph-level ones such as alignment or margins.
    /// </summary>
    static readonly DependencyProperty[] CharacterProperties =
    { TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
        TextElement.FontStyleProperty, TextElement.ForegroundProperty, TextElement.BackgroundProperty,
        Inline.TextDecorationsProperty, Inline.BaselineAlignmentProperty };

    /// <summary>
    /// Matches a whole token that is one to three digits, a single letter, or one to four of the
    /// letters i, v, x in either case, followed by '.' or ')', or else a lone '-', '*' or '•'.
    /// Examples: "12." and "iv)" match; "1234." fails because four digits exceed the limit, "ab."
    /// fails, and "a" fails without its closing punctuation.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ListStart =
        new(@"^(\d{1,3}|[a-zA-Z]|[ivxIVX]{1,4})[.)]$|^[-*•]$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Characters offered for insertion, each a single string entry, kept in the order listed here.
    /// </summary>
    static readonly string[] Symbols =
    { "₺", "€", "$", "£", "¥", "©", "®", "™", "°", "±", "×", "÷", "≈", "≠", "≤", "≥", "∞", "√", "∑", "π", "µ", "Ω",
        "‰", "§", "¶", "•", "…", "–", "—", "«", "»", "“", "”", "‘", "’", "✓", "✔", "✗", "★", "☆",
        "→", "←", "↑", "↓", "⇒", "↔", "½", "¼", "¾", "²", "³", "¹", "☎", "✉", "☺", "♥", "■", "□", "▲", "►", "◆",
        "○", "●", "†" };

    /// <summary>
    /// Seven styles; the nullable Header slot is null in the first, second and last entries, and
    /// Gridlines is false only in the last.
    /// </summary>
    static readonly (string Name, WindowsColor Fill, WindowsColor Text, WindowsColor? Header, WindowsColor HeaderText, bool Gridlines)[] TableStyles =
    {
        ("Izgara (siyah çizgiler)", WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0x00, 0x00, 0x00), null, WindowsColor.FromRgb(0x00, 0x00, 0x00), true),
        ("Mavi başlıklı", WindowsColor.FromRgb(0x2F, 0x54, 0x96), WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), null, WindowsColor.FromRgb(0x8E, 0xAA, 0xDB), true),
        ("Mavi şeritli", WindowsColor.FromRgb(0x44, 0x72, 0xC4), WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0xD9, 0xE2, 0xF3), WindowsColor.FromRgb(0x8E, 0xAA, 0xDB), true),
        ("Yeşil şeritli", WindowsColor.FromRgb(0x54, 0x82, 0x35), WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0xE2, 0xEF, 0xDA), WindowsColor.FromRgb(0xA9, 0xD0, 0x8E), true),
        ("Turuncu başlıklı", WindowsColor.FromRgb(0xC5, 0x5A, 0x11), WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0xFB, 0xE4, 0xD5), WindowsColor.FromRgb(0xF4, 0xB0, 0x83), true),
        ("Gri şeritli", WindowsColor.FromRgb(0x59, 0x59, 0x59), WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0xED, 0xED, 0xED), WindowsColor.FromRgb(0xBF, 0xBF, 0xBF), true),
        ("Sade (yalnız yatay çizgiler)", WindowsColor.FromRgb(0xFF, 0xFF, 0xFF), WindowsColor.FromRgb(0x00, 0x00, 0x00), null, WindowsColor.FromRgb(0x7F, 0x7F, 0x7F), false),
    };

    /// <summary>
    /// Seventeen ascending point sizes from 8 to 72, including the fractional 10.5.
    /// </summary>
    static readonly double[] FontSizes = { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 48, 72 };

    /// <summary>
    /// Sixteen colours as #RRGGBB strings, a form that ColorConverter can parse.
    /// </summary>
    static readonly string[] Palette =
    {
        "#000000", "#404040", "#7F7F7F", "#BFBFBF", "#FFFFFF", "#C00000", "#FF0000", "#FFC000", "#FFFF00",
        "#92D050", "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0", "#E36C09",
    };

    /// <summary>
    /// Lower-case extensions, each with its leading dot.
    /// </summary>
    static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>
    /// Defaults to false; the callback ignores the change arguments and lets UpdateCanEdit
    /// recompute from the current state.
    /// </summary>
    public static readonly DependencyProperty HasDocumentProperty = DependencyProperty.Register(
        "HasDocument", typeof(bool), typeof(DocumentEditorView),
        new PropertyMetadata(false, (d, _) => ((DocumentEditorView)d).UpdateCanEdit()));

    public static readonly DependencyProperty ActiveEditorProperty = DependencyProperty.Register(
        "ActiveEditor", typeof(System.Windows.Controls.RichTextBox), typeof(DocumentEditorView));

    static readonly WindowsBrush FooterBrush = CreateFrozen(
        new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A)));

    public static readonly DependencyProperty IsPreviewingProperty = DependencyProperty.Register(
        "IsPreviewing", typeof(bool), typeof(DocumentEditorView),
        new PropertyMetadata(false, (d, _) => ((DocumentEditorView)d).UpdateCanEdit()));

    /// <summary>
    /// Registered with no metadata, so it defaults to false and has no change callback.
    /// </summary>
    public static readonly DependencyProperty CanEditProperty = DependencyProperty.Register(
        "CanEdit", typeof(bool), typeof(DocumentEditorView));

    /// <summary>
    /// Returns null when no tab is active, otherwise whether the tab's editor took keyboard focus.
    /// </summary>
    bool? FocusActiveEditor() => ActiveTab?.Editor.Focus();

    /// <summary>
    /// One entry per heading: Indent shifts left by 14 units per level (Level 2 gives 28), and only
    /// Level 0 renders SemiBold.
    /// </summary>
    sealed record HeadingEntry(Paragraph Paragraph, string Text, int Level)
    {
        public Thickness Indent => new(Level * 14, 0, 0, 0);

        public FontWeight Weight => Level == 0 ? WindowsFontWeights.SemiBold : WindowsFontWeights.Normal;
    }

    /// <summary>
    /// Character property values keyed by their DependencyProperty, paired with a Paragraph
    /// reference.
    /// </summary>
    sealed record PaintedFormat(Dictionary<DependencyProperty, object> Character, Paragraph Paragraph);

    enum CaseMode
    {
        Sentence,
        Lower,
        Upper,
        Title,
        Toggle,
    }
}
