using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>
/// Gives back memory ClosedXML never gives back by itself.
///
/// Conditional formats are consolidated whenever their count has grown since the last tidy.
/// The sheet's private _rangeIndices list is pruned once it has at least doubled since the
/// last prune: each entry is held weakly through a full collection, and only the entries that
/// are still referenced elsewhere are put back.
///
/// Both steps reach ClosedXML internals by reflection. If their shape changes, tidying switches
/// itself off and the sheet behaves as it would without it.
/// </summary>
internal static class SheetHousekeeping
{
    /// <summary>
    /// Per-sheet counters are held weakly, so a worksheet that is let go takes its State with it.
    /// </summary>
    private static readonly ConditionalWeakTable<IXLWorksheet, State> States = new();
    private static FieldInfo? _indices;
    private static MethodInfo? _consolidate;
    private static bool _unavailable;

    public static void Tidy(IXLWorksheet sheet)
    {
        // Once one reflection step has failed, every later call returns at once for all sheets.
        if (_unavailable) return;
        try
        {
            var state = States.GetOrCreateValue(sheet);
            ConsolidateFormats(sheet, state);
            PruneIndices(sheet, state);
        }
        catch (Exception ex) when (ex is TargetInvocationException
            or MissingMemberException or InvalidCastException or NullReferenceException)
        {
            // An API shape changed. Memory reverts to as before; correctness is untouched.
            _unavailable = true;
        }
    }

    private static void ConsolidateFormats(IXLWorksheet sheet, State state)
    {
        var formats = sheet.ConditionalFormats;
        var count = formats.Count();
        // The collection only grows; a count that never drops cannot hide a new duplicate.
        if (state.Formats < 0 || count <= state.Formats)
        {
            state.Formats = count;
            return;
        }
        _consolidate ??= formats.GetType().GetMethod("Consolidate",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [])
            ?? throw new MissingMethodException("XLConditionalFormats.Consolidate");
        _consolidate.Invoke(formats, null);
        // Measured again after consolidating, so the next tidy compares against the merged count.
        state.Formats = formats.Count();
    }

    private static void PruneIndices(IXLWorksheet sheet, State state)
    {
        _indices ??= sheet.GetType().GetField("_rangeIndices", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException("XLWorksheet._rangeIndices");
        if (_indices.GetValue(sheet) is not IList list) throw new InvalidCastException("_rangeIndices");
        // Prune only once the list has at least doubled since the last prune.
        if (list.Count < Math.Max(64, state.Indices * 2)) return;
        Prune(list);
        // Detach leaves the list empty, so it must be measured after the prune.
        state.Indices = list.Count;
    }

    /// <summary>
    /// Holds every entry weakly through a full collection and puts back only those still
    /// referenced elsewhere. Detaching runs in its own frame so that no local keeps an entry
    /// alive while the collector runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Prune(IList list)
    {
        var detached = Detach(list);
        // Collect, let finalizers run, then collect again, so objects freed by finalizers are also
        // gone before the weak targets are read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        // Survivors go back in their original relative order; entries nobody else references are
        // dropped.
        foreach (var weak in detached)
            if (weak.Target is { } survivor) list.Add(survivor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference[] Detach(IList list)
    {
        var detached = new WeakReference[list.Count];
        for (var index = 0; index < detached.Length; index++) detached[index] = new WeakReference(list[index]);
        // Clearing drops the list's own strong references, so only outside references can keep an
        // entry alive.
        list.Clear();
        return detached;
    }

    /// <summary>Entries at the last tidy, so a flush with nothing new is free.</summary>
    private sealed class State
    {
        public int Indices;
        public int Formats = -1;
    }
}
