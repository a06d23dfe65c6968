/*
 * Builds the realm-banner catalogue for one battle and the list of issues that explain, title by
 * title, which banner each realm flies. LoadForBattle is the main path. It loads the reviewed
 * mapping, uses SelectPrebuilt to gather the battle's titles and their prebuilt pack entries, and
 * adds a lowborn banner. When a live reader is given, it also reads CK3's shown arms for every
 * title the mapping lacks, trying cached prepared banners first and fresh translation second. The
 * resulting catalogues are chained with WithFallback in the order reviewed, live, prebuilt,
 * lowborn. LoadPrebuilt uses the pack alone, and the Generate overload that takes a coat-of-arms
 * catalogue translates each title's resolved arms directly.
 */
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Mapping;

namespace JalleDex.Orchestration;

public static class RealmBannerGenerator
{
    /// <summary>
    /// Requires a non-null battle. The liveCoatOfArms callback is called at most once per title,
    /// and never for a title the reviewed mapping already covers. Issues are collected in order:
    /// mapping issues, then pack issues, then lowborn, cache and per-title lines.
    /// </summary>
    public static RealmBannerGeneration LoadForBattle(
        Ck3Battle battle,
        int? campaignYear,
        string? reviewedMappingPath = null,
        string? directory = null,
        string? ck3ExePath = null,
        string? bannerlordInstallRoot = null,
        Func<string, LiveCoatOfArmsRead>? liveCoatOfArms = null,
        string? heraldryFingerprint = null,
        IReadOnlyList<(string TitleKey, string Culture)>? alsoTitles = null,
        IReadOnlyList<(string TitleKey, string Culture)>? warTitles = null,
        Ck3Files? ck3Files = null)
    {
        if (battle is null) throw new ArgumentNullException(nameof(battle));
        (RealmBannerCatalog reviewed, IReadOnlyList<Issue> mappingIssues) =
            RealmBannerMappingLoader.Load(reviewedMappingPath ?? RealmBannerMappingLoader.DefaultPath());

        // War titles and the CK3 file set are passed on here, so war titles join the asked set and
        // the pack's staleness check can see the loaded mods.
        PrebuiltSelection prebuilt = SelectPrebuilt(battle, campaignYear, directory, ck3ExePath,
            bannerlordInstallRoot, alsoTitles, warTitles, ck3Files);
        List<Issue> issues = mappingIssues.Concat(prebuilt.Issues).ToList();

        // Built before the branch below, so both returns end their chain with the lowborn banner.
        RealmBannerCatalog lowborn = Lowborn(battle, bannerlordInstallRoot, issues);
        // prebuilt.Titles is already grouped to one entry per key, so the dictionary built from
        // this list below cannot meet a duplicate key. For example, with titles k_a and k_b and
        // k_a reviewed, only k_b is read live.
        List<BattleTitle> asked = prebuilt.Titles.Where(title => !reviewed.Contains(title.TitleKey)).ToList();

        // On this early path the pack's per-title choice lines are reported. On the live path Tell
        // reports each title instead, so ChoiceLines is not used there.
        if (liveCoatOfArms is null || asked.Count == 0)
        {
            issues.AddRange(ChoiceLines(prebuilt.Choices));
            return new RealmBannerGeneration(
                reviewed.WithFallback(prebuilt.Catalog).WithFallback(lowborn), issues);
        }

        // Only the heraldry output is kept. It is later passed to Translated, and its manifest
        // fingerprint is used for the cache check when no fingerprint was given.
        Ck3HeraldryPackCatalog.TryLoad(directory ?? Ck3HeraldryPackPath.DefaultDirectory,
            out Ck3HeraldryPackCatalog? heraldry, out _);
        // SourcesStale comes only from SelectPrebuilt's stale branch. That branch also empties the
        // pack catalogue, so here the atlas is dropped and prepared banners are skipped too.
        if (prebuilt.SourcesStale)
        {
            heraldry = null;
            issues.Add(new Issue(IssueSeverity.Information, 0, "the CK3 heraldry atlas was made " +
                "with those realm banners, from other files than are read now, so it draws " +
                "none of the arms CK3 shows: they are drawn from Bannerlord's own banner " +
                "pieces until the realm banners are made again"));
        }

        // A caller-supplied fingerprint takes precedence over the loaded pack's manifest. When the
        // sources are stale it stays null.
        string? heraldryIdentity = prebuilt.SourcesStale ? null
            : heraldryFingerprint ?? heraldry?.Manifest.SourceFingerprint;
        Dictionary<string, LiveCoatOfArmsRead> reads = asked.ToDictionary(
            title => title.TitleKey, title => liveCoatOfArms(title.TitleKey), StringComparer.Ordinal);
        // While stale, no prepared banner is used, so every read goes to translation.
        RealmBannerCatalog prepared = prebuilt.SourcesStale
            ? RealmBannerCatalog.Empty
            : PreparedBanners(reads, directory, heraldryIdentity,
                LiveRealmBannerCache.FingerprintOfBannerlord(bannerlordInstallRoot), issues);
        // Filled by Translated for each title it could not turn into a banner, then read by Tell
        // to explain why.
        Dictionary<string, ShownArmsGap> shownArmsGap = new(StringComparer.Ordinal);
        // Only reads without a matching prepared banner are translated. The chain then looks in
        // prepared first and in the fresh translations second.
        RealmBannerCatalog fallback = prepared.WithFallback(
            Translated(reads.Where(read => !prepared.Contains(read.Key)).ToList(), heraldry, bannerlordInstallRoot, shownArmsGap));

        // Each asked key has a read, because reads was built from this same list.
        foreach (BattleTitle title in asked)
        {
            Tell(title, prebuilt, prepared, fallback, reads[title.TitleKey], shownArmsGap,
                RealmNameOf(battle, title.TitleKey), issues);
        }

        // The reviewed mapping comes first and the lowborn banner last. The live result sits ahead
        // of the prebuilt files, matching Tell's wording that a title flies the shown arms
        // whenever it has them.
        return new RealmBannerGeneration(
            reviewed.WithFallback(fallback).WithFallback(prebuilt.Catalog).WithFallback(lowborn), issues);
    }

    /// <summary>
    /// Returns an empty catalogue unless some side or realm is marked lowborn, has no realm name
    /// and has a blank arms key. Otherwise it returns one entry under the key "lowborn", marked
    /// GeneratedCustom.
    /// </summary>
    private static RealmBannerCatalog Lowborn(Ck3Battle battle, string? bannerlordInstallRoot, List<Issue> issues)
    {
        if (!battle.Sides.Any(side =>
                side.Lowborn == true && side.RealmName is null && string.IsNullOrWhiteSpace(side.ArmsKey) ||
                side.Realms.Any(realm => realm.Lowborn == true && realm.RealmName is null &&
                    string.IsNullOrWhiteSpace(realm.ArmsKey))))
        {
            return RealmBannerCatalog.Empty;
        }

        // These start empty: the catalogue load fills problem first, TryCode both.
        string code = string.Empty;
        string problem = string.Empty;
        // The OR short-circuits, so TryCode runs only after the catalogue has loaded. problem then
        // holds the text from whichever step failed.
        if (!BannerlordBannerCatalog.TryLoadFromInstall(bannerlordInstallRoot, out BannerlordBannerCatalog? bannerlord, out problem) ||
            !LowbornBanner.TryCode(bannerlord, out code, out problem))
        {
            issues.Add(new Issue(IssueSeverity.Information, 0, "CK3's lowborn banner could not be made (" +
                problem + "), so a lowborn man flies his culture's banner"));
            return RealmBannerCatalog.Empty;
        }

        return new RealmBannerCatalog(new Dictionary<string, RequestRealmBanner>(StringComparer.Ordinal)
        {
            ["lowborn"] = new RequestRealmBanner(code, RealmBannerSource.GeneratedCustom)
        });
    }

    /// <summary>
    /// Both fingerprints must be present, because the cache is looked up by the pair. A cached
    /// entry is used only when its title's read is usable and the arms fingerprint still matches.
    /// </summary>
    private static RealmBannerCatalog PreparedBanners(
        IReadOnlyDictionary<string, LiveCoatOfArmsRead> reads,
        string? directory,
        string? heraldryFingerprint,
        string? bannerlordFingerprint,
        List<Issue> issues)
    {
        // The heraldry pack is what a CK3 emblem resolves against, so a prepared banner made
        // without positive identities of that pack and of the Bannerlord install that received it
        // cannot be measured prepared (v1.2.2).
        if (string.IsNullOrWhiteSpace(heraldryFingerprint) || string.IsNullOrWhiteSpace(bannerlordFingerprint))
        {
            issues.Add(new Issue(IssueSeverity.Information, 0,
                "the installed CK3 heraldry pack or Bannerlord banner catalogue could not be " +
                "identified, so prepared realm banners were not used; their arms are translated " +
                "fresh instead"));
            return RealmBannerCatalog.Empty;
        }

        // A reason can come back together with entries. Any non-empty reason is recorded as
        // information.
        IReadOnlyDictionary<string, LiveRealmBannerEntry> ready = LiveRealmBannerCache.Load(
            directory, heraldryFingerprint, bannerlordFingerprint, out string reason);
        if (reason.Length > 0) issues.Add(new Issue(IssueSeverity.Information, 0, reason));
        // With an empty cache, every read falls through to Translated.
        if (ready.Count == 0) return RealmBannerCatalog.Empty;

        Dictionary<string, RequestRealmBanner> catalogue = new(StringComparer.Ordinal);
        foreach ((string key, LiveCoatOfArmsRead read) in reads)
        {
            // Unusable reads are skipped here without an issue. Translated records their gap
            // instead.
            if (!ready.TryGetValue(key, out LiveRealmBannerEntry? entry) || !read.Usable)
                continue;
            // The banner was made from arms that looked like this when it was prepared; CK3's arms
            // are read every registration, so a mod or a startup override can have replaced them.
            // A changed read is a changed banner.
            if (!string.Equals(read.CoatOfArms.Fingerprint(), entry.Fingerprint, StringComparison.Ordinal))
            {
                issues.Add(new Issue(IssueSeverity.Information, 0,
                    "the prepared banner for '" + key + "' was built from different arms than the " +
                    "game shows now, so it was ignored and the arms translated fresh"));
                continue;
            }

            // The entry's heraldry requirement is carried on the banner, just as a translated
            // banner carries its own.
            catalogue[key] = new RequestRealmBanner(entry.Code, RealmBannerSource.Ck3, entry.RequiredHeraldry);
        }

        return new RealmBannerCatalog(catalogue);
    }

    /// <summary>
    /// Returns text to append to a gap's detail. A blank Whose gives nothing; a Whose of "his
    /// liege" gives "; CK3 displays his liege".
    /// </summary>
    private static string WhoseArms(LiveCoatOfArmsRead read) =>
        string.IsNullOrWhiteSpace(read.Whose) ? string.Empty : "; CK3 displays " + read.Whose;

    /// <summary>
    /// Sorts each pending read into either a banner or a gap. An unusable read gives a gap with
    /// Unread true; a failed catalogue load or a failed translation gives Unread false. The
    /// Bannerlord catalogue is loaded lazily, at most once per call.
    /// </summary>
    private static RealmBannerCatalog Translated(
        IReadOnlyList<KeyValuePair<string, LiveCoatOfArmsRead>> pending,
        Ck3HeraldryPackCatalog? heraldry,
        string? bannerlordInstallRoot,
        Dictionary<string, ShownArmsGap> gaps)
    {
        Dictionary<string, RequestRealmBanner> catalogue = new(StringComparer.Ordinal);
        BannerlordBannerCatalog? bannerlord = null;
        string? bannerlordProblem = null;
        foreach ((string key, LiveCoatOfArmsRead read) in pending)
        {
            // The gap detail joins the outcome, the problem and whose arms they are, for example
            // "Outcome: problem; CK3 displays ...".
            if (!read.Usable)
            {
                gaps[key] = new ShownArmsGap(true, $"{read.Outcome}: {read.Problem}{WhoseArms(read)}");
                continue;
            }

            // The load is attempted only on the first usable read. Once it fails,
            // bannerlordProblem is set, so later keys reuse the same failure without retrying.
            if (bannerlord is null && bannerlordProblem is null &&
                !BannerlordBannerCatalog.TryLoadFromInstall(bannerlordInstallRoot, out bannerlord, out string? loadProblem))
            {
                bannerlordProblem = loadProblem;
            }

            // This covers both a load that failed just now and one that failed on an earlier key.
            if (bannerlord is null)
            {
                gaps[key] = new ShownArmsGap(false, "Bannerlord's banner catalogue could not be loaded: " + bannerlordProblem);
                continue;
            }

            if (!LiveRealmBanner.TryTranslate(key, read.CoatOfArms, bannerlord, heraldry,
                    out string? code, out string? problem, out string? requiredHeraldry))
            {
                gaps[key] = new ShownArmsGap(false, problem!);
                continue;
            }

            catalogue[key] = new RequestRealmBanner(code!, RealmBannerSource.Ck3, requiredHeraldry);
        }

        return new RealmBannerCatalog(catalogue);
    }

    /// <summary>
    /// Writes one Information line for the title. It may add a detail-reduction line and, when the
    /// battle names the realm, an Attention line in plain words for the player. Three outcomes are
    /// possible: shown arms used, the files' arms used, or the culture banner.
    /// </summary>
    private static void Tell(
        BattleTitle title,
        PrebuiltSelection files,
        RealmBannerCatalog prepared,
        RealmBannerCatalog shown,
        LiveCoatOfArmsRead read,
        IReadOnlyDictionary<string, ShownArmsGap> gaps,
        string? realm,
        List<Issue> issues)
    {
        string lead = title.Whose + " realm banner '" + title.TitleKey + "'";
        // ChoiceFor prefers a choice that found a pack entry, so a failed culture attempt does not
        // hide a later success for the same key.
        RealmBannerGenerator.FilesChoice? choice = files.ChoiceFor(title.TitleKey);
        RequestRealmBanner? banner = shown.ForTitle(title.TitleKey);
        if (banner is not null)
        {
            string who = string.IsNullOrWhiteSpace(read.Whose) ? string.Empty : $" ({read.Whose})";
            // The shown catalogue is prepared plus translated, so being in prepared alone tells
            // the two sources apart.
            string provenance = prepared.Contains(title.TitleKey)
                ? "prepared at the last refresh"
                : "translated now";
            // The comparison is made on canonical codes, so two codes that differ only in how they
            // are written still count as the same banner.
            string versusFiles = choice?.Entry is { } entry
                ? SameBanner(entry.Code, banner.Code)
                    ? $"; the same banner as CK3's files ('{entry.DefinitionKey}')"
                    : $"; CK3's files ('{entry.DefinitionKey}') draw a different banner"
                : "; CK3's files have no arms for it";
            issues.Add(new Issue(IssueSeverity.Information, 0,
                $"{lead} flies the arms CK3 shows{who}, {provenance}{versusFiles}" +
                (read.Approximation is null ? string.Empty : "; " + read.Approximation)));
            return;
        }

        // When no gap was recorded, the title is treated as unread with a fixed detail, so the
        // lines below always have text.
        ShownArmsGap gap = gaps.TryGetValue(title.TitleKey, out ShownArmsGap? recorded) ? recorded : new(true, "no reason was recorded");
        // The technical detail goes into the Information line. The shorter clause below goes into
        // the player-facing Attention line.
        string what = gap.Unread ? $"could not be read ({gap.Detail})" : $"could not be drawn ({gap.Detail})";
        string clause = gap.Unread ? "could not be read" : "cannot be drawn in Bannerlord";

        // A pack entry exists, so the prebuilt catalogue later in the chain supplies this title's
        // banner.
        if (choice?.Entry is { } filed)
        {
            issues.Add(new Issue(IssueSeverity.Information,0, $"{lead} flies the arms in CK3's files " +
                $"('{filed.DefinitionKey}', {filed.Selection}), because the arms CK3 shows {what}"));
            if (filed.Approximated)
                issues.Add(new Issue(IssueSeverity.Information,0, lead +
                    " had small heraldry detail reduced to Bannerlord's 33-layer limit"));
            if (realm is not null)
                issues.Add(new Issue(IssueSeverity.Attention,0, $"{Sentence(realm)} flies the arms in " +
                    $"CK3's files, because the arms your game shows for it {clause}."));
            return;
        }

        // No shown arms and no pack entry: the title falls back to its culture banner. The pack's
        // problem is added when one was recorded.
        issues.Add(new Issue(IssueSeverity.Information,0, lead + " flies its culture's banner, because the arms CK3 shows " + what +
            (choice?.Problem is { } why ? ", and CK3's files cannot give it one (" + why + ")" : string.Empty)));
        if (realm is not null)
            issues.Add(new Issue(IssueSeverity.Attention,0, $"{Sentence(realm)} flies its culture's banner, because the arms your game " +
                $"shows for it {clause}."));
    }

    /// <summary>
    /// Unread is true when the arms could not be read at all, and false when they were read but
    /// could not be drawn.
    /// </summary>
    private sealed record ShownArmsGap(bool Unread, string Detail);

    /// <summary>
    /// Returns false if either code fails to canonicalize, so unparsable codes never count as
    /// equal.
    /// </summary>
    private static bool SameBanner(string left, string right) =>
        BannerCode.TryCanonicalize(left, out string? a, out _) &&
        BannerCode.TryCanonicalize(right, out string? b, out _) &&
        string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>
    /// Searches sides in order, checking each side's own name before its realms' names. It returns
    /// the first non-blank name whose title key matches exactly, or null when there is none.
    /// </summary>
    private static string? RealmNameOf(Ck3Battle battle, string titleKey)
    {
        foreach (Ck3Side side in battle.Sides)
        {
            foreach (SideRealmName? name in new SideRealmName?[] { side.RealmName }
                .Concat(side.Realms.Select(realm => realm.RealmName)))
            {
                if (name is not null && string.Equals(name.TitleKey, titleKey, StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(name.Name))
                {
                    return name.Name;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Upper-cases the first character of the realm's prose form so the text can open a sentence.
    /// </summary>
    private static string Sentence(string realm)
    {
        string prose = new StoryRealm(realm, true, null, false, false, null).InProse;
        return char.ToUpperInvariant(prose[0]) + prose[1..];
    }

    public static RealmBannerGeneration Generate(
        string? ck3ExePath,
        string? bannerlordInstallRoot,
        Ck3Battle battle,
        int? campaignYear)
    {
        // Passes on only the battle and the year, so SelectPrebuilt reads the pack from its
        // default directory and skips the staleness check.
        return LoadPrebuilt(battle, campaignYear);
    }

    /// <summary>
    /// Uses the pack only: no reviewed mapping, no live read and no lowborn banner. The pack's
    /// issues come first, then one choice line per title attempt.
    /// </summary>
    public static RealmBannerGeneration LoadPrebuilt(
        Ck3Battle battle,
        int? campaignYear,
        string? directory = null,
        string? ck3ExePath = null,
        string? bannerlordInstallRoot = null,
        IReadOnlyList<(string TitleKey, string Culture)>? alsoTitles = null)
    {
        if (battle is null) throw new ArgumentNullException(nameof(battle));

        PrebuiltSelection selected = SelectPrebuilt(battle, campaignYear, directory, ck3ExePath,
            bannerlordInstallRoot, alsoTitles);
        return new RealmBannerGeneration(selected.Catalog,
            selected.Issues.Concat(ChoiceLines(selected.Choices)).ToList());
    }

    /// <summary>
    /// Realm banners from the PREBUILT CK3 pack and no others.
    /// </summary>
    private static PrebuiltSelection SelectPrebuilt(
        Ck3Battle battle,
        int? campaignYear,
        string? directory,
        string? ck3ExePath,
        string? bannerlordInstallRoot,
        IReadOnlyList<(string TitleKey, string Culture)>? alsoTitles,
        IReadOnlyList<(string TitleKey, string Culture)>? warTitles = null,
        Ck3Files? ck3Files = null)
    {
        // One banner per title.
        List<BattleTitle> asked = TitlesAsked(battle, alsoTitles, warTitles).ToList();
        // Titles is deduplicated with the first occurrence winning. asked keeps its duplicates so
        // the loop below can try further cultures of a title.
        List<BattleTitle> titles = asked.GroupBy(title => title.TitleKey, StringComparer.Ordinal)
            .Select(group => group.First()).ToList();
        string root = directory ?? Ck3HeraldryPackPath.DefaultDirectory;
        if (!Ck3RealmBannerPackCatalog.TryLoad(root, out Ck3RealmBannerPackCatalog? pack, out string? problem) || pack is null)
        {
            // Absence is how a machine that can't build the pack keeps playing; anything else
            // there is broken or untrustworthy, and must not read as merely missing (v1.4.1).
            IssueSeverity severity = File.Exists(Path.Combine(root, "realm-banners-v4.json"))
                ? IssueSeverity.Attention
                : IssueSeverity.Information;
            return new PrebuiltSelection(titles, RealmBannerCatalog.Empty, Array.Empty<FilesChoice>(),
                new[] { new Issue(severity,0, "prebuilt CK3 realm banners are unavailable: " +
                    problem + "; reviewed and culture banners remain available") });
        }

        List<Issue> issues = new();

        // Staleness is checked only when both the CK3 executable and the Bannerlord install are
        // known.
        if (!string.IsNullOrWhiteSpace(ck3ExePath) && !string.IsNullOrWhiteSpace(bannerlordInstallRoot))
        {
            IReadOnlyList<Ck3Mod> ck3Heraldry = RealmBannerFiles.WithHeraldry(ck3Files);
            string? heraldryNames = ck3Heraldry.Count == 0 ? null : RealmBannerFiles.Names(ck3Heraldry);
            Ck3RealmBannerPackSources made = Ck3RealmBannerPackBuilder.MadeFor(
                pack, ck3ExePath, bannerlordInstallRoot, out string? mismatch, ck3Files);
            // A pack made from other sources gives an empty catalogue with SourcesStale set.
            // LoadForBattle then drops the atlas and the prepared banners as well.
            if (made == Ck3RealmBannerPackSources.None)
            {
                return new PrebuiltSelection(titles, RealmBannerCatalog.Empty, Array.Empty<FilesChoice>(),
                    new[] { new Issue(IssueSeverity.Attention,0, "prebuilt CK3 realm banners are stale: " + mismatch +
                        (heraldryNames is null ? string.Empty
                            : $"; for the heraldry of {heraldryNames}, refresh realm banners while " +
                              "CK3 is running this game, its save loaded so the emblems its realms " +
                              "draw go in first") +
                        "; reviewed and culture banners remain available") },
                    true);
            }

            // A pack made for unmodded CK3 is still used while mods with heraldry are loaded; the
            // player is only warned.
            if (made == Ck3RealmBannerPackSources.Ck3 && heraldryNames is not null)
            {
                issues.Add(new Issue(IssueSeverity.Attention,0, "prebuilt CK3 realm banners " +
                    "were made for CK3 without mods, so they have none of the heraldry of " +
                    $"{heraldryNames}: refresh realm banners while CK3 is running this game, " +
                    "with Bannerlord closed; with its save loaded, the emblems its realms draw go in first"));
            }
        }

        // A title keeps its first culture's choice; further cultures of the same title use it.
        Dictionary<string, RequestRealmBanner> catalogue = new(StringComparer.Ordinal);
        List<FilesChoice> choices = new();
        // Passed by ref and shared across iterations. TryResolve sets entry on success and noEntry
        // on failure.
        Ck3RealmBannerPackEntry? entry = null;
        string? noEntry = null;
        foreach (BattleTitle title in asked)
        {
            // A key is skipped only once it has resolved. A failed culture lets the next culture
            // of the same key try, so with k_x failing for culture a and resolving for b, choices
            // holds both attempts and the catalogue holds b's banner.
            if (catalogue.ContainsKey(title.TitleKey)) continue;

            if (!pack.TryResolve(title.TitleKey, title.Culture, campaignYear, ref entry, ref noEntry))
            {
                choices.Add(new FilesChoice(title, null, noEntry));
                continue;
            }

            catalogue[title.TitleKey] = new RequestRealmBanner(entry!.Code, RealmBannerSource.Ck3,
                entry.RequiredHeraldryFingerprint);
            choices.Add(new FilesChoice(title, entry, null));
        }

        return new PrebuiltSelection(titles, new RealmBannerCatalog(catalogue), choices, issues);
    }

    /// <summary>
    /// Yields battle titles labelled with the side's role in lower case, then tournament-host
    /// titles, then war titles. Blank keys are dropped from the extra lists. Because deduplication
    /// keeps the first occurrence, a battle side's label wins over a host or war label for the same
    /// key.
    /// </summary>
    private static IEnumerable<BattleTitle> TitlesAsked(
        Ck3Battle battle,
        IReadOnlyList<(string TitleKey, string Culture)>? alsoTitles,
        IReadOnlyList<(string TitleKey, string Culture)>? warTitles = null)
    {
        IEnumerable<BattleTitle> fromPrintRecord = TitlesOf(battle)
            .Select(entry => new BattleTitle(entry.Side.Role.ToString().ToLowerInvariant(), entry.TitleKey, entry.Culture));

        IEnumerable<BattleTitle> fromCk3 = (alsoTitles ?? Array.Empty<(string, string)>())
            .Where(entry => !string.IsNullOrWhiteSpace(entry.TitleKey))
            .Select(entry => new BattleTitle("the tournament host's", entry.TitleKey, entry.Culture));

        IEnumerable<BattleTitle> fromCk3War = (warTitles ?? Array.Empty<(string, string)>())
            .Where(entry => !string.IsNullOrWhiteSpace(entry.TitleKey))
            .Select(entry => new BattleTitle("the war's", entry.TitleKey, entry.Culture));

        return fromPrintRecord.Concat(fromCk3).Concat(fromCk3War);
    }

    /// <summary>
    /// Lazy. Each choice gives one line, plus a detail-reduction line for an approximated entry.
    /// </summary>
    private static IEnumerable<Issue> ChoiceLines(IEnumerable<FilesChoice> choices)
    {
        foreach (FilesChoice choice in choices)
        {
            string lead = choice.Title.Whose + " realm banner '" + choice.Title.TitleKey + "'";
            if (choice.Entry is not { } entry)
            {
                yield return new Issue(IssueSeverity.Information,0, lead + " cannot be selected safely: " + choice.Problem +
                    "; Bannerlord will use its culture banner");
            }
            else
            {
                yield return new Issue(IssueSeverity.Information,0, lead + " selected prebuilt CK3 definition " +
                    $"'{entry.DefinitionKey}' ({entry.Selection})");
                if (entry.Approximated)
                    yield return new Issue(IssueSeverity.Information,0, lead +
                        " had small heraldry detail reduced to Bannerlord's 33-layer limit");
            }
        }
    }

    /// <summary>Generates a realm-banner catalogue whose banner codes come from the live
    /// Bannerlord catalogue, with <paramref name="heraldry"/>'s sheets bound. Titles the
    /// translator cannot draw faithfully are not given banners.</summary>
    public static RealmBannerGeneration Generate(
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        Ck3Battle battle,
        int? campaignYear,
        Ck3HeraldryPackCatalog? heraldry = null)
    {
        // All three arguments are checked before anything is resolved.
        if (ck3 is null) throw new ArgumentNullException(nameof(ck3));
        if (bannerlord is null) throw new ArgumentNullException(nameof(bannerlord));
        if (battle is null) throw new ArgumentNullException(nameof(battle));

        List<Issue> issues = new();
        Dictionary<string, RequestRealmBanner> catalogue = new(StringComparer.Ordinal);
        // These are declared once, and the translator fills them for each title.
        string? code = null;
        string? problem = null;
        bool reduced = false;
        string? requiredHeraldry = null;

        foreach ((Ck3Side side, string titleKey, string? culture) in TitlesOf(battle))
        {
            // Only a title that was added is skipped. An unresolved or untranslated key is tried
            // again if it appears later with another culture.
            if (catalogue.ContainsKey(titleKey)) continue;

            Ck3CoatOfArmsResolveContext context = ContextFor(culture, campaignYear);
            Ck3CoatOfArmsResolution resolution = ck3.Resolve(titleKey, context);
            // Resolution issues are kept even when resolution succeeds, each prefixed with the
            // side and the title.
            foreach (Issue issue in resolution.Issues) issues.Add(Prefixed(side, titleKey, issue));
            if (!resolution.Resolved) continue;

            if (!Ck3RealmBannerTranslator.TryTranslate(resolution.CoatOfArms!, ck3, bannerlord, heraldry,
                    out code, out problem, out reduced, out requiredHeraldry))
            {
                issues.Add(new Issue(IssueSeverity.Information,0, $"{side.Role.ToString().ToLowerInvariant()} realm banner '{titleKey}' was not " +
                    $"translated ({problem}); Bannerlord will use its culture banner"));
                continue;
            }

            catalogue[titleKey] = new RequestRealmBanner(code!, RealmBannerSource.Ck3, requiredHeraldry);
            if (reduced)
                issues.Add(new Issue(IssueSeverity.Information,0, side.Role.ToString().ToLowerInvariant() +
                    " realm banner '" + titleKey +
                    "' had small heraldry detail reduced to Bannerlord's 33-layer limit"));
            issues.Add(new Issue(IssueSeverity.Information,0, $"{side.Role.ToString().ToLowerInvariant()} realm banner '{titleKey}' was generated " +
                $"from CK3 definition '{resolution.CoatOfArms!.DefinitionKey}' " +
                $"({Selection(resolution.CoatOfArms)})"));
        }

        return new RealmBannerGeneration(new RealmBannerCatalog(catalogue), issues);
    }

    /// <summary>
    /// For each side, yields the realm name's title key, or else the arms key. It then does the
    /// same for each realm, followed by each levy source's realm title. Culture is taken from the
    /// most specific source available: levy source, then the realm's CultureKey, then its
    /// CultureId, then the side's culture.
    /// </summary>
    private static IEnumerable<(Ck3Side Side, string TitleKey, string? Culture)> TitlesOf(Ck3Battle battle)
    {
        foreach (Ck3Side side in battle.Sides)
        {
            if (!string.IsNullOrWhiteSpace(side.RealmName?.TitleKey))
                yield return (side, side.RealmName.TitleKey, CultureFor(side));
            else if (!string.IsNullOrWhiteSpace(side.ArmsKey))
                yield return (side, side.ArmsKey, CultureFor(side));

            foreach (Ck3Realm realm in side.Realms)
            {
                if (!string.IsNullOrWhiteSpace(realm.RealmName?.TitleKey))
                    yield return (side, realm.RealmName.TitleKey, realm.CultureKey ?? realm.CultureId ?? CultureFor(side));
                else if (!string.IsNullOrWhiteSpace(realm.ArmsKey))
                    yield return (side, realm.ArmsKey, realm.CultureKey ?? realm.CultureId ?? CultureFor(side));

                foreach (Ck3LevySource source in realm.LevySources ?? Array.Empty<Ck3LevySource>())
                {
                    if (!string.IsNullOrWhiteSpace(source.Realm?.TitleKey))
                        yield return (side, source.Realm.TitleKey, source.CultureKey ?? realm.CultureKey ?? realm.CultureId ?? CultureFor(side));
                }
            }
        }
    }

    // Title definitions are dominated by culture switches (e.g. `norse = {...}`). No date leaves
    // the choice unset, so no date trigger can pass.
    private static Ck3CoatOfArmsResolveContext ContextFor(string? culture, int? campaignYear)
    {
        // A date is set only for years 1 to 1000. For example, 867 becomes 867-01-01, while 1066
        // or a null year gives no date.
        Ck3CoatOfArmsDate? date = campaignYear is > 0 and <= 1000
            ? new Ck3CoatOfArmsDate(campaignYear.Value, 1, 1)
            : null;
        List<string> scripted = new();
        // Only these two cultures add a scripted trigger; every other culture resolves with an
        // empty list.
        if (string.Equals(culture, "norse", StringComparison.Ordinal)) scripted.Add("coa_switch_to_norse_trigger");
        else if (string.Equals(culture, "norman", StringComparison.Ordinal)) scripted.Add("coa_switch_to_norman_trigger");

        return new Ck3CoatOfArmsResolveContext(date, scripted);
    }

    /// <summary>
    /// Uses the side's RealmCultureKey if it is set. Otherwise it takes the largest realm with a
    /// non-blank culture: realms of size 5 with no culture and size 3 with "norse" give "norse".
    /// </summary>
    private static string? CultureFor(Ck3Side side)
    {
        string? key = side.RealmCultureKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            key = side.Realms.OrderByDescending(realm => realm.Size)
                .Select(realm => realm.CultureKey ?? realm.CultureId).FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));
        }

        return key;
    }

    /// <summary>
    /// Any selection kind not listed here is reported as a static title definition.
    /// </summary>
    private static string Selection(Ck3ResolvedCoatOfArms coatOfArms) => coatOfArms.SelectionKind switch
    {
        Ck3CoatOfArmsSelectionKind.StartupOverride => "CK3 startup override",
        Ck3CoatOfArmsSelectionKind.DynamicRule => "CK3 dynamic rule",
        Ck3CoatOfArmsSelectionKind.CurrentSelection => "CK3 current selection",
        _ => "static CK3 title definition"
    };

    /// <summary>
    /// Keeps the original severity and line number and only rewrites the message.
    /// </summary>
    private static Issue Prefixed(Ck3Side side, string titleKey, Issue issue)
        => new(issue.Severity,issue.LineNumber, $"{side.Role.ToString().ToLowerInvariant()} realm banner '{titleKey}': {issue.Message}");

    private sealed record BattleTitle(string Whose, string TitleKey, string? Culture);

    /// <summary>
    /// Entry is set when the pack resolved the title, and Problem when it did not.
    /// </summary>
    private sealed record FilesChoice(BattleTitle Title, Ck3RealmBannerPackEntry? Entry, string? Problem);

    /// <summary>
    /// SourcesStale is true only on SelectPrebuilt's stale branch.
    /// </summary>
    private sealed record PrebuiltSelection(
        IReadOnlyList<BattleTitle> Titles,
        RealmBannerCatalog Catalog,
        IReadOnlyList<FilesChoice> Choices,
        IReadOnlyList<Issue> Issues,
        bool SourcesStale = false)
    {
        /// <summary>
        /// Takes the last choice with an entry for the key, or else the last choice of any kind for
        /// that key, or null.
        /// </summary>
        public FilesChoice? ChoiceFor(string titleKey) =>
            Choices.LastOrDefault(choice => choice.Entry is not null && choice.Title.TitleKey == titleKey)
            ?? Choices.LastOrDefault(choice => choice.Title.TitleKey == titleKey);
    }
}
