using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

public sealed partial class PptxDocument
{
    /// <summary>One undo or redo step: the pre-change snapshot of the parts an edit wrote, plus optional delegates for
    /// state that lives outside those parts.</summary>
    private sealed record Step(string Name, List<(OpenXmlPart Part, XDocument Xml)> Snapshot, Action? Revert = null, Action? Reapply = null)
    {
        /// <summary>
        /// The size is fixed when the step is made; the snapshots are copies that no later edit
        /// changes.
        /// </summary>
        public long Bytes { get; init; } = Snapshot.Sum(s => EstimateBytes(s.Xml));
        public string? MergeKey { get; init; }
    }

    /// <summary>
    /// Every addition to a stack also adds to the byte total, which TrimHistory compares against
    /// the budget.
    /// </summary>
    private void PushHistory(LinkedList<Step> list, Step step) { list.AddLast(step); _historyBytes += step.Bytes; }

    private Step PopHistory(LinkedList<Step> list)
    {
        var step = list.Last!.Value;
        list.RemoveLast();
        _historyBytes -= step.Bytes;
        return step;
    }

    private void ClearSteps(LinkedList<Step> list)
    {
        foreach (var step in list) _historyBytes -= step.Bytes;
        list.Clear();
    }

    // -------- undo/redo: per-part snapshots

    /// <summary>True from the first edit until MarkSaved/ClearHistory.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>
    /// Setting the flag true also counts as a change, so ChangeCount rises with every undoable
    /// edit, undo and redo.
    /// </summary>
    private bool _isDirty
    {
        get => IsDirty;
        set { IsDirty = value; if (value) ChangeCount++; }
    }

    /// <summary>How many changes this document has taken — compare the value before and after to tell whether
    /// anything changed.</summary>
    public int ChangeCount { get; private set; }

    public string? UndoName => _undo.Last?.Value.Name;
    public string? RedoName => _redo.Last?.Value.Name;

    public event EventHandler? Edited;

    public void MarkSaved() => _isDirty = false;

    /// <summary>Drops every undo and redo step and marks the document clean.</summary>
    public void ClearHistory()
    {
        ClearSteps(_undo);
        ClearSteps(_redo);
        _isDirty = false;
    }

    /// <summary>Undoable edit over whole parts. <paramref name="parts"/> are exactly what action writes — every write
    /// must go through Touch, which is the invariant that makes the snapshot sufficient.</summary>
    public void Edit(string name, Action action, params OpenXmlPart[] parts) => Edit(name, action, null, null, parts);

    /// <summary>
    /// The same, with delegates for state outside the snapshotted parts: <paramref name="revert"/> runs on undo,
    /// <paramref name="reapply"/> on redo.
    /// </summary>
    public void Edit(string name, Action action, Action? revert, Action? reapply, params OpenXmlPart[] parts)
        => EditCore(name, null, action, revert, reapply, parts);

    /// <summary>
    /// Folds a run of edits into the step already on top of the stack, when it targeted the same parts with the
    /// same key. The fold keeps the FIRST pre-edit snapshot, so one Undo restores the state before the whole
    /// burst — typing a word is one idea, not eighteen.
    /// </summary>
    public void EditMerged(string name, string mergeKey, Action action, params OpenXmlPart[] parts)
        => EditCore(name, mergeKey, action, null, null, parts);

    /// <summary>
    /// The snapshot is taken before the action runs; it is the state one Undo of this step brings
    /// back.
    /// </summary>
    private void EditCore(string name, string? mergeKey, Action action, Action? revert, Action? reapply, OpenXmlPart[] parts)
    {
        // Duplicates are dropped so one part is snapshotted and touched once.
        var targets = parts.Distinct().ToArray();
        // Same part set alone is NOT enough: fill edits, geometry edits and per-shape style toggles
        // all target one shape part yet are DIFFERENT ideas — keyed by caller, an Undo after a
        // non-text edit would otherwise revert the text too.
        var merge = mergeKey is not null && _redo.Count == 0
                    && _undo.Last?.Value is { MergeKey: { } key } prev && key == mergeKey
                    && prev.Snapshot.Count == targets.Length
                    && targets.All(p => prev.Snapshot.Any(s => ReferenceEquals(s.Part, p)));
        // A merged edit adds no step; the earlier step's snapshot already holds the state before
        // the whole run.
        if (merge) action();
        if (!merge)
        {
            // Each snapshot is a deep copy; storing the cached document itself would let the
            // action's in-place changes reach the undo state.
            var snapshot = targets.Select(p => (p, new XDocument(Xml(p)))).ToList();
            action();
            PushHistory(_undo, new Step(name, snapshot, revert, reapply) { MergeKey = mergeKey });
            TrimHistory();
        }
        // Any new edit, merged or not, ends the redo line.
        ClearSteps(_redo);
        // The targets are touched even when the action did not call Touch itself, so Flush always
        // writes them.
        foreach (var target in targets) Touch(target);
        _isDirty = true;
        Edited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Several edits, one undo step. Nest-safe: only the outermost increment runs the grouping.</summary>
    public void Batch(string name, Action action)
    {
        // Counting steps before and after tells how many the action pushed, nested batches
        // included.
        var before = _undo.Count;
        _batchDepth++;
        try { action(); }
        finally
        {
            _batchDepth--;
            var count = _undo.Count - before;
            if (count > 1)
            {
                // Steps are popped newest first, then reversed so the list runs oldest to newest.
                var inner = Enumerable.Range(0, count).Select(_ => PopHistory(_undo)).Reverse().ToList();
                var snapshot = new List<(OpenXmlPart, XDocument)>();
                // For each part only the first, oldest snapshot is kept, so the grouped step
                // restores the state before the whole batch.
                foreach (var step in inner) foreach (var entry in step.Snapshot)
                        if (!snapshot.Any(e => ReferenceEquals(e.Item1, entry.Part))) snapshot.Add(entry);
                // A sub-action may carry a revert/reapply delegation — dropping them here would silently strand
                // that state in one of the two versions. Reverts run in reverse order.
                var reverts = inner.Select(s => s.Revert).Where(a => a is not null).Reverse().ToList();
                var reapplies = inner.Select(s => s.Reapply).Where(a => a is not null).ToList();
                PushHistory(_undo, new Step(name, snapshot,
                    reverts.Count > 0 ? () => reverts.ForEach(a => a!()) : null,
                    reapplies.Count > 0 ? () => reapplies.ForEach(a => a!()) : null));
            }
            // Inside a nested batch TrimHistory returns at once, so no inner step is dropped
            // before the outermost batch groups them.
            TrimHistory();
        }
    }

    private void TrimHistory()
    {
        if (_batchDepth > 0) return;
        // The step cap always holds; the byte budget only evicts while more than ten steps remain,
        // so one huge step never leaves the stack empty.
        while (_undo.Count > MaxUndoSteps || (_historyBytes > MaxHistoryBytes && _undo.Count > MinUndoSteps))
        {
            var dropped = _undo.First!.Value;
            _undo.RemoveFirst();
            _historyBytes -= dropped.Bytes;
        }
    }

    public bool Undo() => Swap(_undo, _redo);
    public bool Redo() => Swap(_redo, _undo);

    /// <summary>
    /// Shared by undo and redo: snapshot the current state of the affected parts (for the inverse step), restore
    /// the stored snapshot, move the step across.
    /// </summary>
    private bool Swap(LinkedList<Step> from, LinkedList<Step> to)
    {
        if (from.Count == 0) return false;
        var step = PopHistory(from);
        // The current state is copied before the restore, to become the step that moves this
        // change back.
        var inverse = step.Snapshot.Select(s => (s.Part, new XDocument(Xml(s.Part)))).ToList();
        // Outside state is reverted before the parts are restored, in the same order for undo and
        // redo.
        step.Revert?.Invoke();
        // Each restore gets a fresh copy, so later edits never change the document kept in the
        // step.
        foreach (var (part, xml) in step.Snapshot) Replace(part, new XDocument(xml));
        // Revert and Reapply trade places, so the delegates run the right way when the step moves
        // back.
        PushHistory(to, new Step(step.Name, inverse, step.Reapply, step.Revert));
        TrimHistory();
        _isDirty = true;
        Edited?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
