namespace GalbeTor.Core.Detailing;

/// <summary>
/// A startup gate that callers may mutate only while their host transaction
/// queue is quiescent. It observes the same context on two quiescent snapshots
/// before opening, so a fresh open drawing cannot receive automatic writes.
/// </summary>
public sealed class QuiescentStartupGate<T> where T : class
{
    private T? _candidate;
    private bool _observed;

    /// <summary>
    /// Returns true only on the second consecutive quiescent call with the same reference. A null
    /// context or a busy queue restarts the count.
    /// </summary>
    public bool Observe(T? context, bool quiescent)
    {
        if (context is null || !quiescent) { Reset(); return false; }
        if (!ReferenceEquals(_candidate, context))
        {
            _candidate = context;
            _observed = true;
            return false;
        }
        return _observed;
    }

    public void Reset() { _candidate = null; _observed = false; }

    /// <summary>
    /// Clears the gate only when this exact instance is the current candidate.
    /// </summary>
    public void Forget(T context)
    {
        if (ReferenceEquals(context, _candidate)) Reset();
    }
}
