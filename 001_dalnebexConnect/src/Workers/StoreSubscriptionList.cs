namespace dalnebex.Connect.Workers;

using System.Collections;

/// <summary>
/// The collection of store subscriptions a worker gathers - its own plus any its
/// helpers open. You <c>Add</c> each unsubscribe delegate and the collection tears
/// them all down when it is fenced, so a subscription's lifetime is tied to the
/// worker rather than to the helper that opened it.
/// </summary>
/// <remarks>
/// <see cref="Fence"/> invokes each pending delegate exactly once; delegates added
/// after fencing are invoked immediately on <see cref="Add"/>.
/// </remarks>
public sealed class StoreSubscriptionList : ICollection<Action>
{
    private readonly object _gate = new();
    private readonly List<Action> _items = new();
    /// <summary>
    /// One-way: Fence sets it and nothing clears it, not even Clear.
    /// </summary>
    private bool _fenced;

    public int Count { get { lock (_gate) return _items.Count; } }
    public bool IsReadOnly => false;

    /// <summary>
    /// Registers an unsubscribe delegate for deterministic teardown. If the collection
    /// has already been fenced, the delegate is invoked immediately instead of being
    /// stored.
    /// </summary>
    /// <remarks>
    /// The lock covers only the list mutation: the delegate is invoked after the lock
    /// is released. An exception thrown by the delegate is swallowed.
    /// </remarks>
    public void Add(Action unsubscribe)
    {
        lock (_gate)
        {
            if (!_fenced)
            {
                // Duplicates are kept, so a delegate added twice runs twice.
                _items.Add(unsubscribe);
                return;
            }
        }

        // Reached only once fenced. The delegate runs right away, outside the lock, and is never
        // stored.
        Invoke(unsubscribe);
    }

    /// <summary>
    /// Runs every pending delegate rather than discarding them, but does not fence, so later Adds
    /// are stored again.
    /// </summary>
    public void Clear() => Drain(false);

    /// <summary>
    /// Drains with one-way fencing set first, in the same critical section as the
    /// snapshot, so callbacks registered afterwards cannot slip through. Each pending
    /// delegate runs exactly once, and post-fence callbacks run synchronously and once
    /// at registration.
    /// </summary>
    public void Fence() => Drain(true);

    /// <summary>
    /// Drains every pending delegate exactly once. With <paramref name="fence"/> set,
    /// fencing turns on in the same critical section as the drain's snapshot.
    /// </summary>
    private void Drain(bool fence)
    {
        lock (_gate)
        {
            _fenced |= fence;
            var snapshot = _items.ToArray();
            // Emptied before any delegate runs, so each stored delegate runs once even if a
            // delegate re-enters a drain on the same thread.
            _items.Clear();
            foreach (var unsubscribe in snapshot)
                Invoke(unsubscribe);
        }
    }

    /// <summary>
    /// Runs one unsubscribe delegate, swallowing any exception so the remaining
    /// delegates still run.
    /// </summary>
    private static void Invoke(Action unsubscribe)
    {
        try
        {
            unsubscribe();
        }
        catch
        {
            // A store subscription that throws on dispose is a store defect, not a
            // worker one; its siblings and the worker's teardown must not pay for it.
        }
    }

    /// <summary>
    /// Snapshot for enumeration, taken under the same gate as Add, so enumerating
    /// never races with concurrent changes to the list.
    /// </summary>
    private Action[] Snapshot()
    {
        lock (_gate)
            return _items.ToArray();
    }

    /// <summary>
    /// Enumerates a copy, so an Add or drain during enumeration neither shows up nor throws.
    /// </summary>
    public IEnumerator<Action> GetEnumerator() => ((IEnumerable<Action>)Snapshot()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Contains(Action item) { lock (_gate) return _items.Contains(item); }
    public void CopyTo(Action[] array, int arrayIndex) => Snapshot().CopyTo(array, arrayIndex);
    /// <summary>
    /// Removes only the first matching delegate, and does not run it.
    /// </summary>
    public bool Remove(Action item) { lock (_gate) return _items.Remove(item); }
}
