namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>A Python dict, in insertion order.</summary>
public sealed class PyDict : List<KeyValuePair<string, object?>>
{
    /// <summary>
    /// Add does not check for duplicates; Set replaces the first entry with that key.
    /// </summary>
    public void Add(string key, object? value) => Add(new KeyValuePair<string, object?>(key, value));

    public void Set(string key, object? value)
    {
        int at = FindIndex(p => p.Key == key);
        if (at >= 0) this[at] = new KeyValuePair<string, object?>(key, value);
        else Add(key, value);
    }

    /// <summary>The value under <paramref name="key"/>, <c>null</c> when the key is absent.</summary>
    public object? this[string key]
    {
        get
        {
            // The first match wins. An absent key and a stored null both read as null.
            foreach (KeyValuePair<string, object?> pair in this)
                if (pair.Key == key) return pair.Value;
            return null;
        }
        set => Set(key, value);
    }
}
