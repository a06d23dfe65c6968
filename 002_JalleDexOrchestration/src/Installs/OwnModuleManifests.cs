using System;
using System.Collections.Generic;
using System.IO;
using JalleDex.Core;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Keeps the <c>GameVersions</c> of the suite's own module manifests level
/// with the game being launched (<see cref="JalleDex.Core.GameVersionLabels"/>).
/// Manifests that are already level are left alone.
/// </summary>
public static class OwnModuleManifests
{
    /// <summary>
    /// The modules this suite stages.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = Array.AsReadOnly(new[]
    {
        "JalleDex",
        "ShogunsBlade",
        "KingsArms",
        "JalleDexLateCultures",
        "JalleDexEditor",
        "ShogunsBladeEditor",
        "JalleDexFlavourEOE",
        "JalleDexFlavourSwadian",
        "JalleDexFlavourBurningEmpires",
        "JalleDexWarElephants",
        "ShogunsBladeShogunate",
        "ShogunsBladeShogunateEditor",
        "JalleDexRBM"
    });

    /// <summary>
    /// Rewrites every staged suite module's manifest whose version labels
    /// differ from the given game version, and reports each module that was
    /// rewritten or could not be.
    /// </summary>
    public static IReadOnlyList<OwnModuleAligned> AlignTo(string bannerlord, Version game)
    {
        // Each suite module gets its own try, so one manifest that cannot be rewritten is reported
        // and the rest are still aligned.
        var aligned = new List<OwnModuleAligned>();

        foreach (var module in Ids)
        {
            var path = Path.Combine(bannerlord, "Modules", module, "SubModule.xml");

            try
            {
                if (!File.Exists(path))     // a module not staged here is skipped
                {
                    continue;
                }

                var manifest = File.ReadAllBytes(path);       // one read, so the
                var want = GameVersionLabels.For(manifest, game);   // two cannot tear
                if (manifest.AsSpan().SequenceEqual(want))    // level already
                {
                    continue;
                }

                // The whole file is replaced rather than written through.
                var pending = path + ".jalledex-writing";
                // A leftover pending file from an earlier failed run is simply overwritten here.
                File.WriteAllBytes(pending, want);
                // The overwriting move means anything reading the manifest sees the old file whole
                // or the new one whole.
                File.Move(pending, path, overwrite: true);
                aligned.Add(new OwnModuleAligned(
                    module,
                    BannerlordModuleFolder.DisplayName(module),
                    Problem: null));
            }
            catch (Exception ex) when (JalleDexSetup.Unreadable(ex))
            {
                // Either way the manifest is untouched: the write lands in
                // `.jalledex-writing` and only a finished copy is moved over it.
                aligned.Add(new OwnModuleAligned(
                    module,
                    BannerlordModuleFolder.DisplayName(module),
                    ex.Message));
            }
        }

        // Empty when every staged manifest was already level or none is staged.
        return aligned;
    }
}
