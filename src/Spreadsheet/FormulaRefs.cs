using System.Text.RegularExpressions;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Cell references in a formula, for the editor's highlighting and F4 toggle.
/// </summary>
public static partial class FormulaRefs
{
    /// <summary>
    /// Excel's sheet limits; a row or column past them makes Parse return null, so text like ZZZZ1
    /// or A9999999 never becomes a reference.
    /// </summary>
    private const Int32 MaxRow = 1048576;
    private const Int32 MaxColumn = 16384;

    /// <summary>
    /// Index and Length locate the matched text in the formula; Top/Left/Bottom/Right are the
    /// normalized rectangle, so B3:A1 gives Top 1, Left 1, Bottom 3, Right 2.
    /// </summary>
    public sealed record Ref(Int32 Index, Int32 Length, Int32 Top, Int32 Left, Int32 Bottom, Int32 Right);

    /// <remarks>
    /// Rows and columns are 1-based: 1,048,576 rows, column 16,384 - XFD - at the most.<br/>
    /// Sheet-qualified ones (<c>Sheet1!B2</c>) are left alone.
    /// </remarks>
    public static List<Ref> Find(String formula)
    {
        var result = new List<Ref>();
        // Text that does not start with = is a plain value, so it yields no references.
        if (!formula.StartsWith('='))
        {
            return result;
        }

        // Matching runs on the masked copy, which keeps the original length, so match indexes stay
        // valid in the real formula.
        var masked = MaskQuoted(formula);
        foreach (Match match in Pattern().Matches(masked))
        {
            var start = Parse(match.Groups[2].Value, match.Groups[4].Value);
            // A single cell is treated as a one-cell range whose end equals its start.
            var end = match.Groups[6].Success ? Parse(match.Groups[6].Value, match.Groups[8].Value) : start;
            // If either end is out of range, the whole match is dropped rather than reported as a
            // partial range.
            if (start is not { } first || end is not { } last)
            {
                continue;
            }

            result.Add(new Ref(match.Index, match.Length,
                Math.Min(first.Row, last.Row), Math.Min(first.Column, last.Column),
                Math.Max(first.Row, last.Row), Math.Max(first.Column, last.Column)));
        }
        return result;
    }

    private static (Int32 Row, Int32 Column)? Parse(String letters, String digits)
    {
        var column = 0;
        var column2 = letters.ToUpperInvariant();

        for (var index = 0; index < column2.Length; index++)
        {
            // Base-26 with no zero digit: A=1, Z=26, AA=27, XFD=16384.
            column = column * 26 + (column2[index] - 'A' + 1);
        }

        if (!Int32.TryParse(digits, out var row) || row is < 1 or > MaxRow || column is < 1 or > MaxColumn)
        {
            return null;
        }

        return (row, column);
    }

    /// <summary>The text with quoted references blanked out, so their letters and digits can never match.</summary>
    private static String MaskQuoted(String text)
    {
        var chars = text.ToCharArray();
        Char? quote = null;

        for (var index = 0; index < chars.Length; index++)
        {
            var character = chars[index];

            // Only an opening quote starts a quoted run; a quote of the other kind inside it is
            // ordinary text.
            if (quote is null && character is '"' or '\'')
            {
                quote = character;
                // Single quotes stay in place, so the lookbehind in Pattern still sees the ' in
                // front of a sheet name; only double quotes are blanked.
                if (character == '"')
                {
                    chars[index] = ' ';
                }

                continue;
            }

            if (character == quote)
            {
                if (character == '"')
                {
                    chars[index] = ' ';
                }

                quote = null;
            }
            else if (quote is not null)
            {
                // Characters inside single quotes are blanked too, since a sheet name may hold
                // spaces followed by text that looks like a cell.
                chars[index] = ' '; // letters and digits inside a string are not references
            }
        }

        return new String(chars);
    }

    /// <remarks>
    /// Rotates which $ is attached to the reference the caret is in: <c>A1</c> to <c>$A$1</c> to<br/>
    /// <c>A$1</c> to <c>$A1</c>. Both ends of a range take the state the first end leads to.
    /// </remarks>
    public static Boolean ToggleAbsolute(System.Windows.Controls.TextBox box)
    {
        var text = box.Text;
        var caret = box.CaretIndex;
        var masked = MaskQuoted(text);

        foreach (Match match in Pattern().Matches(masked))
        {
            // The caret counts as inside when it sits at either edge of the reference, so a caret
            // right after A1 still toggles it.
            if (caret < match.Index || caret > match.Index + match.Length)
            {
                continue;
            }

            // Encodes the current $ state: 2 for a $ column, 1 for a $ row, so $A$1 is 3, A$1 is 1
            // and $A1 is 2.
            var column = (match.Groups[1].Length > 0 ? 2 : 0) + (match.Groups[3].Length > 0 ? 1 : 0);
            // The cycle is 0 → 3 → 1 → 2 → 0, which gives A1, $A$1, A$1, $A1.
            var next = column switch { 0 => 3, 3 => 1, 1 => 2, _ => 0 };

            // Only the first end's state is read, and both ends are rebuilt from it, so a mixed
            // range such as $A1:B$2 comes out uniform.
            String Part(String letters, String digits)
                => (next >= 2 ? "$" : "") + letters + (next is 1 or 3 ? "$" : "") + digits;

            var replacement = Part(match.Groups[2].Value, match.Groups[4].Value)
                              + (match.Groups[6].Success ? ":" + Part(match.Groups[6].Value, match.Groups[8].Value) : "");

            box.Text = text.Remove(match.Index, match.Length).Insert(match.Index, replacement);
            // The caret goes to the end of the rewritten reference, so another F4 finds the same
            // match again.
            box.CaretIndex = match.Index + replacement.Length;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The lookbehind rejects matches preceded by a letter, digit, _, ., $, ! or quote, which skips
    /// parts of names and sheet-qualified cells. The lookahead rejects a following (, so function
    /// names such as LOG10( do not match.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d_.$!'""])(\$?)([A-Za-z]{1,3})(\$?)(\d{1,7})(?::(\$?)([A-Za-z]{1,3})(\$?)(\d{1,7}))?(?![\p{L}\d_(.!])")]
    private static partial Regex Pattern();
}
