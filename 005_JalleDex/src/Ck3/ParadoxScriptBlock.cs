namespace JalleDex.Ck3;

internal sealed record ParadoxScriptBlock(IReadOnlyList<ParadoxScriptItem> Items);

/// <summary>
/// Each item carries the source line it starts on; assignments pass theirs as SourceLine.
/// </summary>
internal abstract record ParadoxScriptItem(int Line);

/// <summary>key = value, with the line the key begins on.</summary>
internal sealed record ParadoxScriptAssignment(string Key, string Operator, ParadoxScriptValue Value, int SourceLine) : ParadoxScriptItem(SourceLine);
