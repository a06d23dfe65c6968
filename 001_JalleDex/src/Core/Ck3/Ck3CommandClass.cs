namespace JalleDex.Core.Ck3;

/// <summary>Runtime metadata for a CK3 command wrapper class.</summary>
/// <param name="Name">Mangled secondary vtable symbol suffix.</param>
/// <param name="VtableRva">Secondary vtable RVA.</param>
/// <param name="CloneRva">Meaningful virtual method 4 RVA.</param>
public sealed record Ck3CommandClass(string Name, long VtableRva, long CloneRva);
