using System.Data;

namespace Zenmetix.App.Modules.Database;

/// <summary>One result set: its table, how many rows the statement affected, and whether it was cut short.</summary>
public sealed record QueryResult(DataTable? Table, int RecordsAffected, bool Truncated = false);

/// <summary>
/// What executing a script produced: every result set in the order it arrived, plus the messages
/// it produced.
/// </summary>
public sealed class ExecutionOutcome
{
    public List<QueryResult> Results { get; } = new();
    public List<string> Messages { get; } = new();
    public string? Error { get; set; }
    public long Milliseconds { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>
    /// Result sets with a table count their rows; the rest count affected rows, where a negative
    /// value (no count reported) is treated as 0.
    /// </summary>
    public int TotalRows => Results.Sum(r => r.Table?.Rows.Count ?? Math.Max(0, r.RecordsAffected));
}
