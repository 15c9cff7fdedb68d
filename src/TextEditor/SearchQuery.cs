using System.Text.RegularExpressions;

namespace Zenmetix.App.Modules.TextEditor;

/// <summary>What the find bar looks for: the text and the case, whole-word and regex switches.</summary>
public sealed class SearchQuery(string text, bool matchCase, bool wholeWord, bool regex)
{
    /// <summary>A match gives up after this long, so a runaway pattern cannot hang the editor.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The search as a regex: the text is taken literally unless regex is on; whole word means no
    /// letter, digit or underscore right before or after. Null for empty text or a pattern that
    /// does not build.
    /// </summary>
    public Regex? ToRegex()
    {
        if (string.IsNullOrEmpty(text)) return null;
        var pattern = regex ? text : Regex.Escape(text);
        if (wholeWord) pattern = @"(?<!\w)(?:" + pattern + @")(?!\w)";
        var options = RegexOptions.CultureInvariant | RegexOptions.Multiline;
        if (!matchCase) options |= RegexOptions.IgnoreCase;
        try
        {
            return new Regex(pattern, options, Timeout);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
