using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Orchestration;

/// <summary>
/// The heraldry the running CK3 assigned the player's realm, read from the live database and
/// translated onto Bannerlord's banners.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Build(BattleReader, string?, string?, IProgress{Ck3HeraldryProgress}?)"/> runs the
/// CK3 read and the translation as one phase. This type also splits the phase in two: the read
/// (<see cref="ReadArms"/>) and the translation
/// (<see cref="Build(LiveRealmArms, string?, string?, IProgress{Ck3HeraldryProgress}?)"/>), so a
/// caller can take the read on its own and translate it later.
/// </para>
/// <para>
/// Both paths agree: the same read, then the same translation
/// (<see cref="LiveRealmBanner.TryTranslate"/>), then the same save. The result is an ordinary
/// pack.
/// </para>
/// </remarks>
public static class LiveRealmBannerPackBuilder
{
    /// <summary>
    /// Reads, from a live connection, the heraldry the running CK3 assigned the player's realm.
    /// </summary>
    /// <param name="reader">The connection the read runs over.</param>
    /// <param name="progress">Reports the read as it goes; <see langword="null"/> is silent.</param>
    /// <returns>
    /// The readings, or <see langword="null"/> when the save does not expose CK3's
    /// coat-of-arms database. A realm with no usable arms at all is an empty
    /// <see cref="LiveRealmArms"/>, not a failure.
    /// </returns>
    public static LiveRealmArms? ReadArms(
        BattleReader reader, IProgress<Ck3HeraldryProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Null here, rather than an empty LiveRealmArms, tells an unreachable coat-of-arms
        // database apart from a realm whose titles simply have no usable arms.
        if (!reader.CanReadCoatsOfArms) return null;

        var titles = reader.LandedTitleKeys;
        // Listing the titles is a single step, reported as 1 of 1.
        progress?.Report(new Ck3HeraldryProgress(
            Ck3HeraldryStage.ListingRealmTitles, Done: 1, Total: 1));

        var arms = new List<(string Title, LiveCoatOfArms Coat)>();
        var done = 0;
        foreach (var title in titles)
        {
            // The post-increment reports the titles finished before this one, so three titles
            // report 0/3, 1/3, 2/3, and the report after the loop closes at 3/3.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.ReadingRealmArms, done++, titles.Count));

            var reading = reader.CoatOfArmsOf(title);
            // CoatOfArms is taken as present whenever Usable is true; unusable readings are
            // dropped and those titles keep their culture banners.
            if (reading.Usable)
                arms.Add((title, reading.CoatOfArms!));
        }
        progress?.Report(new Ck3HeraldryProgress(
            Ck3HeraldryStage.ReadingRealmArms, titles.Count, titles.Count));

        return new LiveRealmArms(titles.Count, arms);
    }

    /// <summary>
    /// Every texture the realm's arms draw on.
    /// </summary>
    /// <param name="arms">The realm's arms, as <see cref="ReadArms"/> returned them.</param>
    /// <returns>The textures the arms use.</returns>
    public static IReadOnlyCollection<Ck3HeraldryTextureUse> TexturesInUse(LiveRealmArms arms)
    {
        ArgumentNullException.ThrowIfNull(arms);
        return Ck3HeraldrySources.TexturesOf(arms.Arms.Select(title => title.Coat));
    }

    /// <summary>
    /// Reads the heraldry the running CK3 assigned the player's realm and translates it onto
    /// Bannerlord's banners.
    /// </summary>
    /// <param name="reader">The connection to CK3 over which the readings are taken.</param>
    /// <param name="bannerlordInstallRoot">
    /// The Bannerlord install the banners are drawn against, or <see langword="null"/>.
    /// </param>
    /// <param name="directory">The pack to read, or <see langword="null"/> for the default one.</param>
    /// <param name="progress">Reports the read and the translation as they go; <see langword="null"/> is silent.</param>
    /// <returns>
    /// What was read and what was translated; <see cref="LiveRealmBannerBuildResult.Succeeded"/>
    /// is <see langword="false"/> when the run could not produce a pack at all, which a caller
    /// treats as "keep the rule-based pick" rather than a failure.
    /// </returns>
    public static LiveRealmBannerBuildResult Build(
        BattleReader reader, string? bannerlordInstallRoot, string? directory,
        IProgress<Ck3HeraldryProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var issues = new List<Issue>();
        if (!reader.CanReadCoatsOfArms)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0,
                "CK3's coat-of-arms database could not be reached, so titles whose arms the game "
                + "generates keep their culture banners"));
            // All counts are zero because no title was swept, so Succeeded is false and the caller
            // keeps the rule-based pick.
            return new LiveRealmBannerBuildResult(0, 0, 0, issues);
        }

        string banners;
        // On failure the out string carries the message that becomes the warning.
        if (!BannerlordBannerCatalog.TryLoadFromInstall(bannerlordInstallRoot, out var bannerlord,
                out banners))
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0, banners));
            return new LiveRealmBannerBuildResult(0, 0, 0, issues);
        }
        // The load result is ignored: a pack that fails to load leaves heraldry null, and
        // Translate and Save both accept that.
        Ck3HeraldryPackCatalog.TryLoad(directory ?? Ck3HeraldryPackPath.DefaultDirectory,
            out var heraldry, out _);

        var titles = reader.LandedTitleKeys;
        progress?.Report(new Ck3HeraldryProgress(
            Ck3HeraldryStage.ListingRealmTitles, Done: 1, Total: 1));
        var codes = new Dictionary<string, LiveRealmBannerEntry>(StringComparer.Ordinal);
        var read = 0;
        var done = 0;
        foreach (var title in titles)
        {
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.ReadingRealmArms, done++, titles.Count));

            var reading = reader.CoatOfArmsOf(title);
            if (reading.Usable)
            {
                read += 1;
                Translate(title, reading.CoatOfArms!, bannerlord, heraldry, codes);
            }
        }
        progress?.Report(new Ck3HeraldryProgress(
            Ck3HeraldryStage.ReadingRealmArms, Done: titles.Count, titles.Count));

        return Save(directory, bannerlordInstallRoot, heraldry, codes, titles.Count, read, issues);
    }

    /// <summary>
    /// Translates already-read realm arms onto Bannerlord's banners and writes the pack —
    /// the second half of the one-phase build, for a caller that already holds the readings.
    /// </summary>
    public static LiveRealmBannerBuildResult Build(
        LiveRealmArms arms, string? bannerlordInstallRoot, string? directory,
        IProgress<Ck3HeraldryProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(arms);

        var issues = new List<Issue>();
        if (!BannerlordBannerCatalog.TryLoadFromInstall(bannerlordInstallRoot, out var bannerlord,
                out var banners))
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0, banners));
            return new LiveRealmBannerBuildResult(0, 0, 0, issues);
        }
        Ck3HeraldryPackCatalog.TryLoad(directory ?? Ck3HeraldryPackPath.DefaultDirectory,
            out var heraldry, out _);

        var codes = new Dictionary<string, LiveRealmBannerEntry>(StringComparer.Ordinal);
        var done = 0;
        foreach (var (title, coat) in arms.Arms)
        {
            // Done is incremented after the translation, giving the same 0 to Count-1 sequence as
            // the read, closed by Count of Count below.
            progress?.Report(new Ck3HeraldryProgress(
                Ck3HeraldryStage.TranslatingRealmArms, done, arms.Arms.Count));
            Translate(title, coat, bannerlord, heraldry, codes);
            done += 1;
        }
        progress?.Report(new Ck3HeraldryProgress(
            Ck3HeraldryStage.TranslatingRealmArms, Done: arms.Arms.Count, arms.Arms.Count));

        // The counts line up with the one-phase build: arms.Titles is the swept count, and
        // ReadArms kept only usable arms, so their count equals Read.
        return Save(
            directory, bannerlordInstallRoot, heraldry, codes, arms.Titles, arms.Arms.Count, issues);
    }

    /// <summary>
    /// Adds the title's banner codes, together with the coat's fingerprint, to codes when the arms
    /// can be drawn, and otherwise leaves codes untouched.
    /// </summary>
    private static void Translate(
        string key, LiveCoatOfArms coat, BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog? heraldry, Dictionary<string, LiveRealmBannerEntry> codes)
    {
        // A title TryTranslate cannot draw is left out of codes, so Translated never exceeds Read.
        // A repeated key overwrites its earlier entry.
        if (LiveRealmBanner.TryTranslate(key, coat, bannerlord, heraldry, out var codeList,
                out _, out var translation, null))
            codes[key] = new LiveRealmBannerEntry(coat.Fingerprint(), codeList, translation);
    }

    /// <summary>
    /// Writes the pack when at least one banner was translated and records the outcome as an issue.
    /// Titles and read pass through unchanged.
    /// </summary>
    private static LiveRealmBannerBuildResult Save(
        string? directory, string? bannerlordInstallRoot, Ck3HeraldryPackCatalog? heraldry,
        Dictionary<string, LiveRealmBannerEntry> codes, int titles, int read, List<Issue> issues)
    {
        // With nothing to save, Translated stays 0 so Succeeded is false, while Titles and Read
        // still report what was swept. An empty realm reports "none of the 0 title(s)".
        if (codes.Count == 0)
        {
            issues.Add(new Issue(IssueSeverity.Info, 0,
                $"none of the {read:N0} title(s) whose arms CK3 supplied could be drawn with "
                + "the installed heraldry pack; they keep their culture banners"));
            return new LiveRealmBannerBuildResult(titles, read, 0, issues);
        }

        // On failure the out value is the message. Translated is reported as 0 because Succeeded
        // means a pack was actually written.
        if (!LiveRealmBannerCache.TrySave(
                directory, heraldry?.Manifest.SourceFingerprint,
                LiveRealmBannerCache.FingerprintOfBannerlord(bannerlordInstallRoot), codes,
                out var pack))
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0, pack!));
            return new LiveRealmBannerBuildResult(titles, read, 0, issues);
        }

        issues.Add(new Issue(IssueSeverity.Info, 0,
            $"read the arms CK3 shows for {read:N0} title(s) and prepared {codes.Count:N0} "
            + "banner(s) from them"));
        return new LiveRealmBannerBuildResult(titles, read, codes.Count, issues);
    }
}
