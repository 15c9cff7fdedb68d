namespace Zenmetix.App.Modules.Database;

/// <summary>
/// Splits a script into runnable statements, respecting string literals, quoted identifiers and
/// comments. Offsets are positions in the original text.
/// </summary>
public static class SqlSplitter
{
    /// <summary>Every statement in order, as (start, end at the ';', trimmed text).</summary>
    public static List<(int start, int end, string text)> Statements(string sql)
    {
        var result = new List<(int, int, string)>();
        var from = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

            if (ch == '-' && next == '-')               // line comment
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                continue;
            }
            if (ch == '/' && next == '*')               // block comment
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                continue;
            }
            if (ch is '\'' or '"' or '[' or '`')        // literal or quoted identifier
            {
                var quote = ch == '[' ? ']' : ch;
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == quote)
                    {
                        // A doubled quote inside a literal is an escape, but bracket identifiers
                        // never escape this way, so the first ']' always closes them.
                        if (i + 1 < sql.Length && sql[i + 1] == quote && quote != ']')
                        {
                            i += 2;                     // doubled quote => escaped
                            continue;
                        }
                        break;
                    }
                    i++;
                }
                // An unterminated literal runs to the end, so any semicolons inside it never
                // split.
                continue;
            }
            if (ch == ';')
            {
                Add(from, i);
                from = i + 1;
            }
        }
        // Text after the last semicolon becomes the final statement; blank or whitespace-only
        // pieces are dropped by Add.
        Add(from, sql.Length);
        return result;

        void Add(int start, int end)
        {
            var text = sql[start..Math.Min(end, sql.Length)].Trim();
            if (text.Length > 0)
                result.Add((start, end, text));
        }
    }

    /// <summary>
    /// Statements as plain text, split on semicolons outside literals and comments.
    /// </summary>
    public static List<string> BySemicolon(string sql) => Statements(sql).Select(s => s.text).ToList();

    /// <summary>The GO form (SQL Server): a line reading GO separates batches.</summary>
    public static List<string> ByGo(string sql)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var line in sql.Split('\n'))
        {
            // Only a line whose entire content is GO (any case, surrounding whitespace allowed)
            // separates batches; GO elsewhere in a line stays part of the batch.
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(line).Append('\n');
            }
        }
        if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim());
        return result;
    }
}
