namespace JalleDex.Ck3;


/// <summary>
/// One culture a province's history gives it, with the date expression it is recorded under, kept as written.
/// </summary>
public sealed record Ck3HistoryCulture(string Culture, int Province, string Since);
