using System.Text.Json;

namespace GalbeTor.Core.Detailing;

/// <summary>
/// Bounded transaction history for one beam editor. It keeps immutable semantic
/// snapshots rather than pixels or viewport coordinates, so undo cannot disturb
/// pan/zoom state. Callers bracket text/drag transactions with Begin/End; one
/// user action thus becomes one undo step instead of one step per keystroke.
/// </summary>
public sealed class BeamEditHistory
{
    private readonly List<string> _states = []; // justified: bounded linear history of strict semantic JSON snapshots
    private readonly int _capacity;
    private int _index = -1;
    /// <summary>
    /// Each read deserializes a new plan, so a caller changing the returned object cannot change
    /// the stored snapshot.
    /// </summary>
    public BeamDetailingPlan Current => _index >= 0
        ? Deserialize(_states[_index])
        : throw new InvalidOperationException(Strings.Get(Key.BeamEditHistoryNoUndoStateError));
    public bool InTransaction { get; private set; }
    /// <summary>
    /// Undo and redo stay disabled while a transaction is open, so a half-finished drag cannot move
    /// the index.
    /// </summary>
    public bool CanUndo => !InTransaction && _index > 0;
    public bool CanRedo => !InTransaction && _index >= 0 && _index < _states.Count - 1;
    public BeamEditHistory(int capacity = 80) // justified: this is an edit-count bound, not a geometric tolerance
    {
        // At least two entries are needed so that one undo step remains after the oldest state is
        // dropped.
        if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }
    public void Reset(BeamDetailingPlan plan)
    {
        plan.Validate();
        _states.Clear();
        _states.Add(JsonSerializer.Serialize(plan));
        _index = 0;
        InTransaction = false;
    }
    public void Record(BeamDetailingPlan plan)
    {
        // Records made inside a transaction are ignored, and End records the final state as a
        // single step.
        if (InTransaction) return;
        plan.Validate();
        var json = JsonSerializer.Serialize(plan);
        // A snapshot identical to the current one is skipped, so edits that change nothing add no
        // undo step.
        if (_index >= 0 && _states[_index] == json) return;
        if (_index + 1 < _states.Count) _states.RemoveRange(_index + 1, _states.Count - _index - 1); // redo future is discarded
        _states.Add(json);
        // Once the capacity is exceeded, the oldest state is dropped and the index follows the end
        // of the list.
        if (_states.Count > _capacity) _states.RemoveAt(0);
        _index = _states.Count - 1;
    }
    public void Begin() => InTransaction = true;
    public void End(BeamDetailingPlan plan) { InTransaction = false; Record(plan); }
    public BeamDetailingPlan Undo()
    {
        if (!CanUndo) throw new InvalidOperationException(Strings.Get(Key.BeamEditHistoryNoUndoStateError));
        return Deserialize(_states[--_index]);
    }
    public BeamDetailingPlan Redo()
    {
        if (!CanRedo) throw new InvalidOperationException(Strings.Get(Key.BeamEditHistoryNoRedoStateError));
        return Deserialize(_states[++_index]);
    }
    private BeamDetailingPlan Deserialize(string json) =>
        JsonSerializer.Deserialize<BeamDetailingPlan>(json)
        ?? throw new InvalidOperationException(Strings.Get(Key.BeamEditHistoryCorruptedSnapshotError));
}
