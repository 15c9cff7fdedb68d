using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Doldurma tutamacı: seçili bloğu verilen yönde count satır/sütun sürdürür. Sayı ve tarih dizileri
/// adımlarıyla devam eder, tek tarih günlük artar, tek sayı kopyalanır (increment: birer artar),
/// sonu sayı olan metin artar; gerisi (formüller kaydırılarak) desen olarak yinelenir.
/// </summary>
public static partial class SeriesFill
{
    public static void Fill(IXLWorksheet ws, int r1, int c1, int r2, int c2, FillDirection direction, int count, bool increment)
    {
        if (count <= 0) return;
        var vertical = direction is FillDirection.Down or FillDirection.Up;
        var backwards = direction is FillDirection.Up or FillDirection.Left;
        var lines = vertical ? Enumerable.Range(c1, c2 - c1 + 1) : Enumerable.Range(r1, r2 - r1 + 1);
        foreach (var line in lines)
        {
            // The source cells in the order the fill runs; targets continue past the last one.
            var seq = vertical
                ? Enumerable.Range(r1, r2 - r1 + 1).Select(r => ws.Cell(r, line)).ToList()
                : Enumerable.Range(c1, c2 - c1 + 1).Select(c => ws.Cell(line, c)).ToList();
            if (backwards) seq.Reverse();
            var edge = backwards ? (vertical ? r1 : c1) : (vertical ? r2 : c2);
            var targets = Enumerable.Range(1, count)
                .Select(k => edge + (backwards ? -k : k))
                .Where(p => p >= 1)
                .Select(p => vertical ? ws.Cell(p, line) : ws.Cell(line, p)).ToList();
            FillLine(seq, targets, increment);
        }
    }

    private static void FillLine(List<IXLCell> seq, List<IXLCell> targets, bool increment)
    {
        var numbers = seq.Select(Numeric).ToList();
        if (numbers.All(n => n is not null))
        {
            var isDate = seq.All(c => c.Value.IsDateTime);
            double step;
            if (seq.Count >= 2) step = (numbers[^1]!.Value - numbers[0]!.Value) / (seq.Count - 1);
            else if (isDate) step = increment ? 0 : 1;
            else step = increment ? 1 : 0;
            // A single value is counted towards the fill: going up or left the step runs backwards.
            if (seq.Count == 1 && IsBackwards(seq[0], targets)) step = -step;
            for (var k = 0; k < targets.Count; k++)
            {
                var value = numbers[^1]!.Value + step * (k + 1);
                var target = targets[k];
                target.Style = seq[k % seq.Count].Style;
                if (isDate) target.Value = DateTime.FromOADate(value);
                else target.Value = value;
            }
            return;
        }

        if (seq.Count == 1 && !seq[0].HasFormula && seq[0].Value.IsText && TrailingNumber().Match(seq[0].Value.GetText()) is { Success: true } m)
        {
            var stem = m.Groups[1].Value;
            var start = long.Parse(m.Groups[2].Value);
            var width = m.Groups[2].Value.Length;
            var sign = IsBackwards(seq[0], targets) ? -1 : 1;
            for (var k = 0; k < targets.Count; k++)
            {
                var n = Math.Max(0, start + sign * (k + 1));
                targets[k].Style = seq[0].Style;
                targets[k].Value = stem + n.ToString().PadLeft(width, '0');
            }
            return;
        }

        // Pattern: copied cell by cell, so formulas shift their relative references.
        for (var k = 0; k < targets.Count; k++)
            seq[k % seq.Count].CopyTo(targets[k]);
    }

    private static bool IsBackwards(IXLCell source, List<IXLCell> targets)
        => targets.Count > 0 && (targets[0].Address.RowNumber < source.Address.RowNumber
                                 || targets[0].Address.ColumnNumber < source.Address.ColumnNumber);

    private static double? Numeric(IXLCell cell)
    {
        if (cell.HasFormula) return null;
        var value = cell.Value;
        if (value.IsNumber) return value.GetNumber();
        if (value.IsDateTime) return value.GetDateTime().ToOADate();
        return null;
    }

    [GeneratedRegex(@"^(.*?)(\d+)$")]
    private static partial Regex TrailingNumber();
}
