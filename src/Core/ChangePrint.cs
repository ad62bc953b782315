/*
 * Folds longs and bools into a 64-bit FNV-1a hash one byte at a time. A caller can add the same
 * fields every frame and compare Value with the previous frame's, and the result is the same in
 * every process.
 */
namespace PackageBank.Core;

/// <summary>
/// An incremental print of a value's state, in FNV-1a — a per-frame answer to "did anything
/// change" without allocating. FNV, not <c>HashCode</c> — that one is randomized per process.
/// </summary>
public struct ChangePrint
{
    /// <summary>
    /// The standard 64-bit FNV-1a offset basis and prime.
    /// </summary>
    private const ulong Offset = 14695981039346656037;
    private const ulong Prime = 1099511628211;

    private ulong _hash;
    private bool _isStarted;

    public void Add(long number)
    {
        // A default struct holds zero, so seeding lazily lets a default-constructed print start at
        // the offset basis without a constructor.
        if (!_isStarted)
        {
            _hash = Offset;
            _isStarted = true;
        }
        var bits = (ulong)number;
        // Eight bytes, lowest first: each byte is XORed in, then the hash is multiplied by the
        // prime.
        for (var index = 0; index < sizeof(long); index++)
        {
            _hash = (_hash ^ (bits & 0xFF)) * Prime;
            bits >>= 8;
        }
    }

    /// <summary>
    /// True adds 1L and false adds 0L, so a bool changes the print just as a whole long would.
    /// </summary>
    public void Add(bool flag) => Add(flag ? 1L : 0);

    /// <summary>The print so far (the bare offset before anything was added).</summary>
    public readonly long Value => _isStarted ? unchecked((long)_hash) : unchecked((long)Offset);
}
