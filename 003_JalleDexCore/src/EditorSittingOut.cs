using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Editor;

namespace JalleDex.Core;

/// <summary>
/// Decides what the client-only editor finds when troops are in a module it cannot read.
///
/// The editor is client-only, so troops in modules it does not know are not in the game at all.
/// With ReWriteRelationEditor not installed those modules are listed as unloaded rather than
/// taken; beside it that editor can take the troops itself before the editor is loaded,
/// so this module only finds what is genuinely missing.
///
/// Some of that is a whole troop pack, which is a much bigger thing than the few rows a single
/// culture-pack troop is missing, and is said about differently.
/// </summary>
public sealed record EditorSittingOut(
    IReadOnlyList<SittingOutTroop> Troops,
    IReadOnlyList<string> Modules,
    // The modules among them that are not merely where the troops are read from, which is
    // the one place the Kingdom Editor uses those pieces.
    IReadOnlyList<string> Gone)
{
    /// <summary>
    /// Whether any of what does not read is the thing a troop pack is a troop pack for, in
    /// which case the whole pack is not there rather than a few troops from it.
    /// </summary>
    public bool FullPiecesGone => Gone.Any(ItemOwners.IsFullPackPiece);

    /// <summary>
    /// The modules the troops are in by their real names, and what of those is gone.
    ///
    /// What a troop's file is called has to be changed back to the name that is shown, or
    /// what is said about is a file rather than the piece it is.
    ///
    /// Which of the names that are gone, because listing them all is what this message is
    /// trying not to do, and naming three of them already is more than it needs.
    /// </summary>
    public string What => string.Join(", ",
        Modules.Select(BannerlordModuleFolder.DisplayName)
            .Concat(Gone.Take(3))
            .Concat(Gone.Count > 3 ? new[] { "…" } : Array.Empty<string>()));

    /// <summary>
    /// Whether there are few enough that naming them is better than describing them.
    /// </summary>
    internal bool Few => Troops.Count <= 3;

    /// <summary>
    /// The troops by name, comma separated.
    /// </summary>
    internal string Names => string.Join(", ", Troops.Select(troop => troop.Name));
}
