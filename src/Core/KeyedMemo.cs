/*
 * Caches factory-built values per int id and discards all of them whenever Get arrives with a
 * scope unequal to the last one.
 */
namespace PackageBank.Core;

/// <summary>
/// Derived-value memo keyed by a <see cref="int" /> model id, cached until the scope that
/// held the values changes.
/// </summary>
public sealed class KeyedMemo<TScope, TValue>
{
    private readonly Func<int, TValue> _make;
    private readonly Dictionary<int, TValue> _byId = new();
    private TScope _scope = default!;
    /// <summary>
    /// Separates "no scope yet" from a scope equal to default, so the first Get always records its
    /// scope.
    /// </summary>
    private bool _hasScope;

    public KeyedMemo(Func<int, TValue> make) => _make = make;

    public int Count => _byId.Count;

    /// <summary>Memoized value for the id, discarding everything if the scope changed.</summary>
    public TValue Get(TScope scope, int id)
    {
        // Switching to another scope and back rebuilds every value, because only the latest scope
        // is remembered.
        if (!_hasScope || !EqualityComparer<TScope>.Default.Equals(scope, _scope))
        {
            _byId.Clear();
            _scope = scope;
            _hasScope = true;
        }
        if (!_byId.TryGetValue(id, out var value))
        {
            // The factory runs once per id per scope, and a factory that throws leaves nothing
            // cached.
            _byId[id] = value = _make(id);
        }
        return value;
    }
}
