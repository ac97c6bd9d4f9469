using System.Collections.ObjectModel;

namespace NAI.Core;

/// <summary>
/// A read-only snapshot of the list it is given: later changes to that list do not show through.
/// </summary>
public sealed class ListSnapshot<T> : ReadOnlyCollection<T>
{
    public ListSnapshot(IEnumerable<T> items) : base(items.ToArray())
    {
    }
}
