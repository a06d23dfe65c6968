namespace JalleDex.Ck3;

/// <summary>A CK3 layout file that could not be read.</summary>
public sealed class Ck3LayoutFileException(string message, Exception? inner = null) : Exception(message, inner);
