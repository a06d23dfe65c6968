namespace JalleDex.Ck3;

/// <summary>
/// A singleton whose address is already known: it answers for its one class
/// without scanning anything.
/// </summary>
public sealed class Ck3KnownSingleton : ICk3SingletonLocator
{
    private readonly string _className;
    private readonly long _address;
    private readonly string _how;

    public Ck3KnownSingleton(string className, long address, string how)
    {
        _className = className;
        _address = address;
        _how = how;
    }

    /// <summary>
    /// Any other set of names gets an empty result and an empty note. When its class is asked for,
    /// it answers with exactly one address.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> Locate(IReadOnlyList<string> classNames,
        out string? note)
    {
        var found = new Dictionary<string, IReadOnlyList<long>>(StringComparer.Ordinal);
        // Case-sensitive match on the class name.
        if (!classNames.Contains(_className))
        {
            note = string.Empty;
            return found;
        }
        found[_className] = new[] { _address };
        note = $"{_className} {_how} — nothing scanned";
        return found;
    }
}
