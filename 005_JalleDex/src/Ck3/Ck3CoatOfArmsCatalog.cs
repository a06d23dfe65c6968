/*
 * Builds a read-only catalog of CK3 coat-of-arms data from Paradox script text files and picks the
 * definition a title should use. The load methods gather file paths from an installation, from
 * directories or from a Ck3Files view, and all of them end in LoadFiles. LoadFiles parses each
 * file and sends its root block to one reader per kind of data: definitions with their template
 * textures, dynamic rules, named colours, game-start rules and template lists. Resolve then tries
 * an explicit key, date-matched startup rules, trigger-matched dynamic rules and finally the
 * title's own key, in that order. Problems never stop a load or a resolution; they are collected
 * as Issue values and returned with the result.
 */
using System.Globalization;
using System.IO;
using JalleDex.Core;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Immutable once built: the private constructor is reached only through Empty and LoadFiles, and
/// LoadFiles hands it fresh dictionaries and arrays rather than the lists it filled while reading.
/// </summary>
public sealed class Ck3CoatOfArmsCatalog
{
    /// <summary>
    /// One shared empty map that stands in for any list argument passed as null, so the four list
    /// properties are never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> NoLists =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Every map here uses ordinal keys. Definitions are keyed by definition key, and the rule maps
    /// by title key; a title's rules keep the order in which they were read.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Ck3CoatOfArmsDefinition> _definitions;
    private readonly IReadOnlyDictionary<string, Ck3CoatOfArmsColor> _colors;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<Ck3DynamicCoatOfArmsRule>> _dynamic;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<Ck3StartupCoatOfArmsRule>> _startup;
    /// <summary>
    /// Pattern and coloured-emblem lists come from template list files, keyed by list name. The two
    /// template maps come from "template" blocks in definition files, keyed by template name. Each
    /// holds .dds texture names with no duplicates.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _patternLists;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _coloredEmblemLists;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _templatePatterns;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _templateColoredEmblems;

    /// <summary>
    /// Returned by LoadFromInstallation when no install directory can be derived. Its four list
    /// maps fall back to NoLists.
    /// </summary>
    public static Ck3CoatOfArmsCatalog Empty { get; } = new(
        new Dictionary<string, Ck3CoatOfArmsDefinition>(StringComparer.Ordinal),
        new Dictionary<string, Ck3CoatOfArmsColor>(StringComparer.Ordinal),
        new Dictionary<string, IReadOnlyList<Ck3DynamicCoatOfArmsRule>>(StringComparer.Ordinal),
        new Dictionary<string, IReadOnlyList<Ck3StartupCoatOfArmsRule>>(StringComparer.Ordinal));

    private Ck3CoatOfArmsCatalog(
        IReadOnlyDictionary<string, Ck3CoatOfArmsDefinition> definitions,
        IReadOnlyDictionary<string, Ck3CoatOfArmsColor> colors,
        IReadOnlyDictionary<string, IReadOnlyList<Ck3DynamicCoatOfArmsRule>> dynamicRules,
        IReadOnlyDictionary<string, IReadOnlyList<Ck3StartupCoatOfArmsRule>> startupRules,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? patternLists = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? coloredEmblemLists = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? templatePatterns = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? templateColoredEmblems = null)
    {
        _definitions = definitions;
        _colors = colors;
        _dynamic = dynamicRules;
        _startup = startupRules;
        _patternLists = patternLists ?? NoLists;
        _coloredEmblemLists = coloredEmblemLists ?? NoLists;
        _templatePatterns = templatePatterns ?? NoLists;
        _templateColoredEmblems = templateColoredEmblems ?? NoLists;
    }

    public IReadOnlyDictionary<string, Ck3CoatOfArmsDefinition> Definitions => _definitions;
    public IReadOnlyDictionary<string, Ck3CoatOfArmsColor> Colors => _colors;
    public IReadOnlyDictionary<string, IReadOnlyList<Ck3DynamicCoatOfArmsRule>> DynamicRules => _dynamic;
    public IReadOnlyDictionary<string, IReadOnlyList<Ck3StartupCoatOfArmsRule>> StartupRules => _startup;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> PatternLists => _patternLists;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ColoredEmblemLists => _coloredEmblemLists;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> TemplatePatterns => _templatePatterns;
    public IReadOnlyDictionary<string, IReadOnlyList<string>> TemplateColoredEmblems => _templateColoredEmblems;

    /// <summary>
    /// The three required sequences throw on null, but the two optional ones are treated as empty.
    /// Each file is read on its own. A file that fails to read or parse adds a warning and is
    /// skipped, and later files still load. Within one kind of data, files are processed in the
    /// order given, so a definition key met again in a later file replaces the earlier one.
    /// </summary>
    public static Ck3CoatOfArmsLoadResult LoadFiles(
        IEnumerable<string> definitionFiles,
        IEnumerable<string> dynamicDefinitionFiles,
        IEnumerable<string> namedColorFiles,
        IEnumerable<string>? startupRuleFiles = null,
        IEnumerable<string>? templateListFiles = null)
    {
        if (definitionFiles is null) throw new ArgumentNullException(nameof(definitionFiles));
        if (dynamicDefinitionFiles is null) throw new ArgumentNullException(nameof(dynamicDefinitionFiles));
        if (namedColorFiles is null) throw new ArgumentNullException(nameof(namedColorFiles));

        var issues = new List<Issue>();
        var definitions = new Dictionary<string, Ck3CoatOfArmsDefinition>(StringComparer.Ordinal);
        var colors = new Dictionary<string, Ck3CoatOfArmsColor>(StringComparer.Ordinal);
        var dynamicRules = new Dictionary<string, List<Ck3DynamicCoatOfArmsRule>>(StringComparer.Ordinal);
        var startupRules = new Dictionary<string, List<Ck3StartupCoatOfArmsRule>>(StringComparer.Ordinal);
        var patternLists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var coloredEmblemLists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var patterns = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var coloredEmblems = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Definition files feed two readers from the same parsed root: the definitions themselves
        // and the textures named inside any "template" blocks.
        foreach (var file in definitionFiles)
        {
            var root = TryRead(file, issues);
            if (root is null) continue;
            ReadDefinitions(file, root, definitions, issues);
            ReadRandomTemplates(root, patterns, coloredEmblems);
        }
        foreach (var file in dynamicDefinitionFiles)
        {
            var root = TryRead(file, issues);
            if (root is null) continue;
            ReadDynamicRules(file, root, dynamicRules, issues);
        }
        foreach (var file in namedColorFiles)
        {
            var root = TryRead(file, issues);
            if (root is null) continue;
            ReadColors(file, root, colors, issues);
        }
        foreach (var file in startupRuleFiles ?? Array.Empty<string>())
        {
            var root = TryRead(file, issues);
            if (root is null) continue;
            ReadStartupRules(file, root, startupRules, issues);
        }
        foreach (var file in templateListFiles ?? Array.Empty<string>())
        {
            var root = TryRead(file, issues);
            if (root is null) continue;
            ReadTemplateLists(root, patternLists, coloredEmblemLists);
        }

        // Each builder list is copied to an array and each map to a new ordinal dictionary, so the
        // catalog shares no mutable state with this method.
        var catalog = new Ck3CoatOfArmsCatalog(
            new Dictionary<string, Ck3CoatOfArmsDefinition>(definitions, StringComparer.Ordinal),
            new Dictionary<string, Ck3CoatOfArmsColor>(colors, StringComparer.Ordinal),
            dynamicRules.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Ck3DynamicCoatOfArmsRule>)pair.Value.ToArray(), StringComparer.Ordinal),
            startupRules.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Ck3StartupCoatOfArmsRule>)pair.Value.ToArray(), StringComparer.Ordinal),
            patternLists.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value.ToArray(), StringComparer.Ordinal),
            coloredEmblemLists.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value.ToArray(), StringComparer.Ordinal),
            patterns.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value.ToArray(), StringComparer.Ordinal),
            coloredEmblems.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value.ToArray(), StringComparer.Ordinal));

        return new Ck3CoatOfArmsLoadResult(catalog, issues);
    }

    /// <summary>
    /// Directory problems go into preIssues first, and the issues from LoadFiles are appended after
    /// them, so warnings about missing directories come before parse warnings. Startup rule files
    /// are taken as explicit paths rather than a directory. A null template list directory means no
    /// list files, and no warning is added for it.
    /// </summary>
    public static Ck3CoatOfArmsLoadResult LoadFromDirectories(
        string definitionsDirectory,
        string dynamicDefinitionsDirectory,
        string namedColorsDirectory,
        IEnumerable<string>? startupRuleFiles = null,
        string? templateListsDirectory = null)
    {
        var preIssues = new List<Issue>();
        var definitionFiles = FilesIn(definitionsDirectory, "static coat-of-arms", preIssues);
        var dynamicFiles = FilesIn(dynamicDefinitionsDirectory, "dynamic coat-of-arms", preIssues);
        var colorFiles = FilesIn(namedColorsDirectory, "named colors", preIssues);
        // Only a non-null directory is scanned, so leaving out the optional list folder adds no
        // "does not exist" warning.
        var listFiles = templateListsDirectory is null
            ? Array.Empty<string>()
            : FilesIn(templateListsDirectory, "coat-of-arms template list", preIssues);

        var result = LoadFiles(definitionFiles, dynamicFiles, colorFiles, startupRuleFiles, listFiles);
        preIssues.AddRange(result.Issues);
        return new Ck3CoatOfArmsLoadResult(result.Catalog, preIssues);
    }

    /// <summary>
    /// The install root is taken as the parent of the executable's directory. For a path
    /// ".../Root/Dir/game.exe" the install is ".../Root", and data is read from "game/common" below
    /// it. If either GetDirectoryName call returns null, as at a filesystem root, the empty catalog
    /// comes back with one warning.
    /// </summary>
    public static Ck3CoatOfArmsLoadResult LoadFromInstallation(string ck3ExePath)
    {
        var exeDirectory = Path.GetDirectoryName(ck3ExePath);
        var installDirectory = exeDirectory is null ? null : Path.GetDirectoryName(exeDirectory);
        if (installDirectory is null)
        {
            return new Ck3CoatOfArmsLoadResult(Empty, new[]
            {
                new Issue(IssueSeverity.Warning, 0, $"cannot find CK3's install from '{ck3ExePath}'")
            });
        }
        var common = Path.Combine(installDirectory, "game", "common");
        var gameStart = Path.Combine(common, "on_action", "game_start.txt");
        return LoadFromDirectories(
            Path.Combine(common, "coat_of_arms", "coat_of_arms"),
            Path.Combine(common, "coat_of_arms", "dynamic_definitions"),
            Path.Combine(common, "named_colors"),
            new[] { gameStart },
            Path.Combine(common, "coat_of_arms", "template_lists"));
    }

    /// <summary>
    /// Folders are given with forward slashes and resolved through the Ck3Files object, which also
    /// supplies the game_start file. When that file is not found, startup rules are skipped and no
    /// warning is added.
    /// </summary>
    public static Ck3CoatOfArmsLoadResult LoadFromFiles(Ck3Files files)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));
        IReadOnlyList<string> In(string folder) => files.Files(folder, "*.txt", true);
        var gameStart = files.File("common/on_action/game_start.txt");
        return LoadFiles(
            In("common/coat_of_arms/coat_of_arms"),
            In("common/coat_of_arms/dynamic_definitions"),
            In("common/named_colors"),
            gameStart is null ? Array.Empty<string>() : new[] { gameStart },
            In("common/coat_of_arms/template_lists"));
    }

    /// <summary>
    /// Tries four sources in a fixed order and returns the first that names a loaded definition:
    /// the context's explicit key, then startup rules matching the game start date, then dynamic
    /// rules matching the active triggers, then a definition whose key equals the title key. Each
    /// selected key that is not loaded adds a warning and the search moves on, so a successful
    /// result can still carry warnings. A blank title key, or nothing found at all, gives a null
    /// coat with a warning.
    /// </summary>
    public Ck3CoatOfArmsResolution Resolve(
        string titleKey,
        Ck3CoatOfArmsResolveContext? context = null)
    {
        var issues = new List<Issue>();
        if (string.IsNullOrWhiteSpace(titleKey))
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                "CK3 supplied no title key for automatic coat-of-arms resolution"));
            return new Ck3CoatOfArmsResolution(null, issues);
        }
        // A missing context behaves like a default one, which only the static lookup by title key
        // can then use.
        context ??= new Ck3CoatOfArmsResolveContext();

        if (!string.IsNullOrWhiteSpace(context.ExplicitDefinitionKey))
        {
            if (TryResolved(
                    titleKey,
                    context.ExplicitDefinitionKey!,
                    Ck3CoatOfArmsSelectionKind.ExplicitDefinition,
                    "CK3 current selection",
                    out var explicitResolved))
            {
                return new Ck3CoatOfArmsResolution(explicitResolved, issues);
            }
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"CK3 selected coat of arms '{context.ExplicitDefinitionKey}' for '{titleKey}', " +
                "but that definition was not loaded; trying declared fallbacks"));
        }

        if (context.GameStartDate is { } gameStart &&
            _startup.TryGetValue(titleKey, out var startupRules))
        {
            // Rules are walked from last read to first, so for overlapping date ranges the latest
            // matching rule wins. A title with two rules that both match tries the second one
            // first.
            foreach (var rule in startupRules.Reverse())
            {
                if (!rule.Matches(gameStart)) continue;
                if (TryResolved(
                        titleKey,
                        rule.DefinitionKey,
                        Ck3CoatOfArmsSelectionKind.StartupOverride,
                        string.Join(" and ", rule.Conditions),
                        out var startup))
                {
                    return new Ck3CoatOfArmsResolution(startup, issues);
                }
                issues.Add(new Issue(IssueSeverity.Warning, 0,
                    $"startup selects unknown coat of arms '{rule.DefinitionKey}' for '{titleKey}'; " +
                    "trying declared fallbacks"));
            }
        }

        if (_dynamic.TryGetValue(titleKey, out var dynamicRules))
        {
            // A null trigger list counts as no active triggers. Dynamic rules are then tried in
            // declaration order, and the first matching rule with a loaded definition wins.
            var active = new HashSet<string>(context.ActiveTriggers ?? Array.Empty<string>(), StringComparer.Ordinal);
            foreach (var rule in dynamicRules)
            {
                if (!rule.Matches(active)) continue;
                // The description is recorded with the result. For required triggers a and b it
                // reads "a and b".
                var description = rule.RequiredTriggers.Count > 0
                    ? string.Join(" and ", rule.RequiredTriggers)
                    : "unconditional dynamic item";
                if (TryResolved(
                        titleKey,
                        rule.DefinitionKey,
                        Ck3CoatOfArmsSelectionKind.DynamicRule,
                        description,
                        out var dynamic))
                {
                    return new Ck3CoatOfArmsResolution(dynamic, issues);
                }
                issues.Add(new Issue(IssueSeverity.Warning, 0,
                    $"dynamic rule selects unknown coat of arms '{rule.DefinitionKey}' for " +
                    $"'{titleKey}'; trying the next declared fallback"));
            }
        }

        if (TryResolved(titleKey, titleKey, Ck3CoatOfArmsSelectionKind.Static, null,
                out var staticResolved))
        {
            return new Ck3CoatOfArmsResolution(staticResolved, issues);
        }
        issues.Add(new Issue(IssueSeverity.Warning, 0,
            $"no usable CK3 coat-of-arms definition was loaded for '{titleKey}'"));
        return new Ck3CoatOfArmsResolution(null, issues);
    }

    /// <summary>
    /// Succeeds only when the definition key is loaded. The result records both keys, the way it
    /// was chosen and the rule text, together with the definition and its flattened form.
    /// </summary>
    private bool TryResolved(
        string titleKey,
        string definitionKey,
        Ck3CoatOfArmsSelectionKind kind,
        string? rule,
        out Ck3ResolvedCoatOfArms? resolved)
    {
        if (!_definitions.TryGetValue(definitionKey, out var definition))
        {
            resolved = null;
            return false;
        }
        resolved = new Ck3ResolvedCoatOfArms(
            titleKey,
            definitionKey,
            kind,
            rule,
            definition,
            definition.Flatten());
        return true;
    }

    /// <summary>
    /// Searches subdirectories too and sorts the paths ordinally. This fixes the load order, and so
    /// decides which file wins when a definition key repeats.
    /// </summary>
    private static IReadOnlyList<string> FilesIn(string directory, string purpose, List<Issue> issues)
    {
        if (!Directory.Exists(directory))
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"CK3 {purpose} directory '{directory}' does not exist"));
            return Array.Empty<string>();
        }
        return Directory.GetFiles(directory, "*.txt", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
    }

    private static ParadoxScriptBlock? TryRead(string path, List<Issue> issues)
    {
        try
        {
            return ParadoxScriptParser.Parse(File.ReadAllText(path));
        }
        catch (ParadoxScriptParseException x)
        {
            issues.Add(new Issue(IssueSeverity.Warning, x.Line,
                $"could not parse CK3 coat-of-arms data '{path}': {x.Message}"));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            issues.Add(new Issue(IssueSeverity.Warning, 0,
                $"could not read CK3 coat-of-arms data '{path}': {x.Message}"));
        }
        return null;
    }

    /// <summary>
    /// Every block-valued top-level assignment is a candidate definition. The root block's @
    /// variables become the parent scope of each definition's own variables, so a definition can
    /// use file-level numbers. Replacing an earlier definition with the same key adds an Info issue
    /// rather than a warning.
    /// </summary>
    private static void ReadDefinitions(
        string path,
        ParadoxScriptBlock root,
        Dictionary<string, Ck3CoatOfArmsDefinition> definitions,
        List<Issue> issues)
    {
        var topScope = NumericScope.FromBlock(root);
        foreach (var entry in Assignments(root).Where(entry => entry.Value is ParadoxScriptBlockValue))
        {
            var definitionBlock = ((ParadoxScriptBlockValue)entry.Value).Block;
            var pattern = ScalarOrListReference(definitionBlock, "pattern");
            var emblocks = Assignments(definitionBlock, "colored_emblem").ToArray();
            // A definition with no pattern is kept only if its key looks like a title key and it
            // has at least one coloured emblem. With no emblems it is skipped silently, whatever
            // its key. A key like "foo" with emblems but no pattern gets a warning, while "k_foo"
            // in the same state goes on to get an implicit field.
            if (pattern is null && (!IsTitleDefinitionKey(entry.Key) || emblocks.Length == 0))
            {
                if (emblocks.Length == 0) continue;
                issues.Add(new Issue(IssueSeverity.Warning, entry.Line,
                    $"CK3 coat of arms '{entry.Key}' in '{path}' has no pattern; ignored"));
                continue;
            }

            var numbers = NumericScope.FromBlock(definitionBlock, topScope);
            var colors = ColorsOf(definitionBlock);
            var emblems = new List<Ck3CoatOfArmsEmblem>();
            var usable = true;
            // One unusable emblem discards the whole definition, not just that emblem, so the
            // catalog never holds a coat with only some of its emblems.
            foreach (var emblockEntry in emblocks)
            {
                string reason;
                if (emblockEntry.Value is not ParadoxScriptBlockValue emblockValue)
                {
                    reason = "not a block";
                }
                else if (TryEmblem(emblockValue.Block, colors, numbers, out var emblem, out reason))
                {
                    emblems.Add(emblem!);
                    continue;
                }
                issues.Add(new Issue(IssueSeverity.Warning, emblockEntry.Line,
                    $"CK3 coat of arms '{entry.Key}' in '{path}' has an unusable emblem " +
                    $"({reason}); definition ignored"));
                usable = false;
                break;
            }
            if (!usable) continue;

            // With no pattern, a solid field is used and its colours come from
            // Ck3ImplicitField.Colors. With a pattern but no color1, Ck3UnstatedColors.Coat fills
            // the field colours from the emblems. Both cases add an Info issue.
            if (pattern is null)
            {
                pattern = "pattern_solid.dds";
                colors = Ck3ImplicitField.Colors(colors, emblems);
                issues.Add(new Issue(IssueSeverity.Info, entry.Line,
                    $"CK3 coat of arms '{entry.Key}' in '{path}' uses an implicit field; " +
                    "normalized it to a covered solid field"));
            }
            else if (colors.Color1 is null)
            {
                colors = Ck3UnstatedColors.Coat(colors, emblems);
                issues.Add(new Issue(IssueSeverity.Info, entry.Line,
                    $"CK3 coat of arms '{entry.Key}' in '{path}' states no field colour; " +
                    "took its emblems' first"));
            }

            // Once the field colours are final, each emblem's colours are passed again through
            // Ck3UnstatedColors.Emblem with them.
            var coat = colors;
            emblems = emblems.Select(emblem => emblem with
            {
                Colors = Ck3UnstatedColors.Emblem(emblem.Colors, coat)
            }).ToList();
            var definition = new Ck3CoatOfArmsDefinition(
                entry.Key, pattern!, colors, emblems.ToArray());
            if (definitions.ContainsKey(entry.Key))
            {
                issues.Add(new Issue(IssueSeverity.Info, entry.Line,
                    $"CK3 coat of arms '{entry.Key}' is replaced by the later file '{path}'"));
            }
            definitions[entry.Key] = definition;
        }
    }

    /// <summary>
    /// A texture is required, and its value may be a list reference. Every instance must parse, and
    /// the first bad one fails the emblem with its reason. Instance numbers resolve through this
    /// emblem's own @ variables, then the definition's, then the file's.
    /// </summary>
    private static bool TryEmblem(
        ParadoxScriptBlock block,
        Ck3CoatOfArmsColors definitionColors,
        NumericScope parentNumbers,
        out Ck3CoatOfArmsEmblem? emblem,
        out string problem)
    {
        emblem = null;
        var texture = ScalarOrListReference(block, "texture");
        if (texture is null)
        {
            problem = "no texture";
            return false;
        }
        var numbers = NumericScope.FromBlock(block, parentNumbers);
        var instances = new List<Ck3CoatOfArmsInstance>();
        foreach (var instanceEntry in Assignments(block, "instance"))
        {
            if (instanceEntry.Value is not ParadoxScriptBlockValue instanceValue)
            {
                problem = "instance is not a block";
                return false;
            }
            if (!TryInstance(instanceValue.Block, numbers, out var instance, out problem)) return false;
            instances.Add(instance!);
        }
        // An emblem with no instance blocks gets one default instance: centred at 0.5, 0.5, scale
        // 1 by 1, no rotation.
        if (instances.Count == 0)
            instances.Add(new Ck3CoatOfArmsInstance(0.5, 0.5, 1, 1, 0));
        emblem = new Ck3CoatOfArmsEmblem(
            texture,
            ResolveEmblemColorReferences(ColorsOf(block), definitionColors),
            instances.ToArray());
        problem = null;
        return true;
    }

    /// <summary>
    /// Emblem colours named "color1", "color2" or "color3" are replaced by that colour of the
    /// definition, before the rest is handed to Ck3UnstatedColors.Emblem. An emblem colour "color2"
    /// under a definition whose color2 is "red" becomes "red".
    /// </summary>
    private static Ck3CoatOfArmsColors ResolveEmblemColorReferences(
        Ck3CoatOfArmsColors emblem,
        Ck3CoatOfArmsColors definition)
        => Ck3UnstatedColors.Emblem(new Ck3CoatOfArmsColors(
            ResolveEmblemColorReference(emblem.Color1, definition),
            ResolveEmblemColorReference(emblem.Color2, definition),
            ResolveEmblemColorReference(emblem.Color3, definition)), definition);

    /// <summary>
    /// A reference to a definition colour that is itself unset yields null. Any other value passes
    /// through unchanged.
    /// </summary>
    private static string? ResolveEmblemColorReference(string? value, Ck3CoatOfArmsColors definition)
        => value switch
        {
            "color1" => definition.Color1,
            "color2" => definition.Color2,
            "color3" => definition.Color3,
            _ => value
        };

    /// <summary>
    /// Position defaults to 0.5, 0.5, scale to 1, 1 and rotation to 0. Each is overwritten only
    /// when stated, and each may be a number, an @ reference or an @[ ] expression.
    /// </summary>
    private static bool TryInstance(
        ParadoxScriptBlock block,
        NumericScope parentNumbers,
        out Ck3CoatOfArmsInstance? instance,
        out string problem)
    {
        instance = null;
        var numbers = NumericScope.FromBlock(block, parentNumbers);
        var position = new[] { 0.5, 0.5 };
        var scale = new[] { 1.0, 1.0 };
        if (!TryVector(block, "position", position, numbers, out problem) ||
            !TryVector(block, "scale", scale, numbers, out problem)) return false;
        var rotation = 0.0;
        var rotationText = Scalar(block, "rotation");
        if (rotationText is not null && !numbers.TryEvaluate(rotationText, out rotation))
        {
            problem = "rotation '" + rotationText + "' is not a number";
            return false;
        }
        instance = new Ck3CoatOfArmsInstance(position[0], position[1], scale[0], scale[1], rotation);
        problem = null;
        return true;
    }

    private static bool TryVector(
        ParadoxScriptBlock owner,
        string key,
        double[] target,
        NumericScope numbers,
        out string problem)
    {
        var assignment = Assignments(owner, key).LastOrDefault();
        if (assignment is null)
        {
            problem = null;
            return true;
        }
        if (assignment.Value is not ParadoxScriptBlockValue value)
        {
            problem = key + " is not a vector";
            return false;
        }
        var scalars = value.Block.Items.OfType<ParadoxScriptBareValue>()
            .Select(item => item.Value)
            .OfType<ParadoxScriptScalar>()
            .Select(scalar => scalar.Text)
            .ToArray();
        if (scalars.Length != 2 ||
            !numbers.TryEvaluate(scalars[0], out target[0]) ||
            !numbers.TryEvaluate(scalars[1], out target[1]))
        {
            problem = key + " needs exactly two numeric values";
            return false;
        }
        problem = null;
        return true;
    }

    /// <summary>
    /// Reads only tagged-block entries inside "colors" containers, and skips any other entry
    /// without an issue. A colour needs at least three channels, all invariant-culture numbers. Its
    /// tag is stored as written. A later colour with the same key overwrites an earlier one, and
    /// adds no issue.
    /// </summary>
    private static void ReadColors(
        string path,
        ParadoxScriptBlock root,
        Dictionary<string, Ck3CoatOfArmsColor> colors,
        List<Issue> issues)
    {
        foreach (var container in Assignments(root, "colors"))
        {
            if (container.Value is not ParadoxScriptBlockValue value) continue;
            foreach (var entry in Assignments(value.Block))
            {
                if (entry.Value is not ParadoxScriptTaggedBlock tagged) continue;
                var channels = tagged.Block.Items.OfType<ParadoxScriptBareValue>()
                    .Select(item => item.Value)
                    .OfType<ParadoxScriptScalar>()
                    .Select(scalar => scalar.Text)
                    .ToArray();
                if (channels.Length < 3 ||
                    channels.Any(channel => !double.TryParse(channel,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                {
                    issues.Add(new Issue(IssueSeverity.Warning, entry.Line,
                        $"CK3 named color '{entry.Key}' in '{path}' has unusable channels; ignored"));
                    continue;
                }
                colors[entry.Key] = new Ck3CoatOfArmsColor(
                    entry.Key,
                    tagged.Tag,
                    channels.Select(channel => double.Parse(channel, CultureInfo.InvariantCulture)).ToArray());
            }
        }
    }

    /// <summary>
    /// Each block-valued top-level key is a title key, and each of its "item" blocks becomes one
    /// rule in file order. An item needs a coat_of_arms scalar and a trigger block; otherwise it is
    /// dropped with a warning.
    /// </summary>
    private static void ReadDynamicRules(
        string path,
        ParadoxScriptBlock root,
        Dictionary<string, List<Ck3DynamicCoatOfArmsRule>> rules,
        List<Issue> issues)
    {
        foreach (var definition in Assignments(root)
                     .Where(entry => entry.Value is ParadoxScriptBlockValue))
        {
            foreach (var item in Assignments(((ParadoxScriptBlockValue)definition.Value).Block, "item"))
            {
                if (item.Value is not ParadoxScriptBlockValue itemValue ||
                    Scalar(itemValue.Block, "coat_of_arms") is not { } definitionKey ||
                    Assignments(itemValue.Block, "trigger").LastOrDefault()?.Value is not
                        ParadoxScriptBlockValue trigger)
                {
                    issues.Add(new Issue(IssueSeverity.Warning, item.Line,
                        $"dynamic coat-of-arms item for '{definition.Key}' in '{path}' is incomplete; ignored"));
                    continue;
                }
                var required = new List<string>();
                var forbidden = new List<string>();
                var simple = true;
                // Only flat "key = yes" or "key = no" entries can be evaluated. For example, "{ a
                // = yes b = no }" gives required [a] and forbidden [b]. Any other entry drops the
                // whole item. An empty trigger gives a rule with no conditions.
                foreach (var entry in trigger.Block.Items)
                {
                    if (entry is not ParadoxScriptAssignment assignment ||
                        assignment.Operator != "=" ||
                        assignment.Value is not ParadoxScriptScalar scalar ||
                        scalar.Text is not ("yes" or "no"))
                    {
                        simple = false;
                        break;
                    }
                    (scalar.Text == "yes" ? required : forbidden).Add(assignment.Key);
                }
                if (!simple)
                {
                    issues.Add(new Issue(IssueSeverity.Warning, item.Line,
                        $"dynamic coat-of-arms item for '{definition.Key}' in '{path}' has a trigger " +
                        "this external resolver cannot evaluate; ignored"));
                    continue;
                }
                Add(rules, definition.Key, new Ck3DynamicCoatOfArmsRule(
                    definition.Key, definitionKey, required.ToArray(), forbidden.ToArray()));
            }
        }
    }

    /// <summary>
    /// Walks the whole tree and reads every "if" block it meets, including ones nested inside other
    /// if blocks. Each if is read using its own limit only.
    /// </summary>
    private static void ReadStartupRules(
        string path,
        ParadoxScriptBlock root,
        Dictionary<string, List<Ck3StartupCoatOfArmsRule>> rules,
        List<Issue> issues)
    {
        void Visit(ParadoxScriptBlock block)
        {
            foreach (var entry in Assignments(block))
            {
                if (entry.Value is not ParadoxScriptBlockValue value) continue;
                if (entry.Key == "if") ReadIf(entry, value.Block);
                // Recursion continues below an if as well, so inner if blocks are also read.
                Visit(value.Block);
            }
        }

        void ReadIf(ParadoxScriptAssignment owner, ParadoxScriptBlock block)
        {
            // Effects are "title:KEY = { set_coa = TARGET }" entries with a non-blank target.
            // Without any such effect, or without a limit block, the if adds nothing and raises no
            // issue.
            var effects = Assignments(block)
                .Where(entry => entry.Key.StartsWith("title:", StringComparison.Ordinal) &&
                    entry.Value is ParadoxScriptBlockValue)
                .Select(entry => new
                {
                    Entry = entry,
                    Target = Scalar(((ParadoxScriptBlockValue)entry.Value).Block, "set_coa")
                })
                .Where(effect => !string.IsNullOrWhiteSpace(effect.Target))
                .ToArray();
            if (effects.Length == 0) return;
            var limit = Assignments(block, "limit").FirstOrDefault()?.Value as ParadoxScriptBlockValue;
            if (limit is null) return;
            var conditions = new List<Ck3CoatOfArmsDateCondition>();
            // Every limit entry must compare game_start_date with a date that Ck3CoatOfArmsDate
            // accepts. One other entry drops all of this if's effects with a single warning, so a
            // partial limit can never widen a rule.
            foreach (var item in limit.Block.Items)
            {
                if (item is not ParadoxScriptAssignment assignment ||
                    assignment.Key != "game_start_date" ||
                    assignment.Value is not ParadoxScriptScalar scalar ||
                    assignment.Operator is not ("=" or "<" or "<=" or ">" or ">=") ||
                    !Ck3CoatOfArmsDate.TryParse(scalar.Text, out var date))
                {
                    issues.Add(new Issue(IssueSeverity.Warning, owner.Line,
                        "startup coat-of-arms block in '" + path + "' has a limit this " +
                        "external resolver cannot evaluate; its set_coa effects are ignored"));
                    return;
                }
                conditions.Add(new Ck3CoatOfArmsDateCondition(assignment.Operator, date));
            }
            // An empty limit yields no rule. Otherwise every effect in the block shares the same
            // conditions.
            if (conditions.Count == 0) return;
            foreach (var effect in effects)
            {
                // The "title:" prefix is removed, so "title:k_foo" files its rule under "k_foo",
                // the same key Resolve looks up.
                var titleKey = effect.Entry.Key["title:".Length..];
                Add(rules, titleKey, new Ck3StartupCoatOfArmsRule(
                    titleKey, effect.Target!, conditions.ToArray()));
            }
        }
        Visit(root);
    }

    private static Ck3CoatOfArmsColors ColorsOf(ParadoxScriptBlock block)
        => new(ColorValue(block, "color1"), ColorValue(block, "color2"), ColorValue(block, "color3"));

    /// <summary>
    /// Uses the last assignment of the key. A scalar, such as a colour name or "color1", is
    /// returned as written. A tagged block is encoded with Ck3CoatOfArmsColorLiteral, but one
    /// non-numeric channel makes it null, as does any other kind of value.
    /// </summary>
    private static string? ColorValue(ParadoxScriptBlock block, string key)
    {
        var value = Assignments(block, key).LastOrDefault()?.Value;
        if (value is ParadoxScriptScalar scalar) return scalar.Text;
        if (value is not ParadoxScriptTaggedBlock tagged) return null;

        var channels = tagged.Block.Items.OfType<ParadoxScriptBareValue>()
            .Select(item => item.Value)
            .OfType<ParadoxScriptScalar>()
            .Select(channel => double.TryParse(channel.Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) ? value : (double?)null)
            .ToArray();
        return channels.Any(channel => channel is null)
            ? null
            : Ck3CoatOfArmsColorLiteral.Encode(tagged.Tag, channels.Select(channel => channel!.Value).ToArray());
    }

    /// <summary>
    /// When a key is assigned more than once, the last scalar assignment wins, and block values are
    /// ignored.
    /// </summary>
    private static string? Scalar(ParadoxScriptBlock block, string key)
        => Assignments(block, key).Select(entry => entry.Value).OfType<ParadoxScriptScalar>()
            .Select(value => value.Text).LastOrDefault();

    /// <summary>
    /// The last scalar assignment wins here too. When that scalar is "list" and the very next item
    /// is a bare non-blank scalar, the pair becomes an encoded list reference. So "pattern = list"
    /// followed by a bare "name" gives Encode("name"), while "list" with nothing after it stays
    /// "list".
    /// </summary>
    private static string? ScalarOrListReference(ParadoxScriptBlock block, string key)
    {
        var items = block.Items;
        string? result = null;
        for (var index = 0; index < items.Count; index++)
        {
            if (items[index] is not ParadoxScriptAssignment assignment ||
                !string.Equals(assignment.Key, key, StringComparison.Ordinal) ||
                assignment.Value is not ParadoxScriptScalar scalar) continue;
            result = scalar.Text;
            if (!string.Equals(scalar.Text, "list", StringComparison.Ordinal) ||
                index + 1 >= items.Count) continue;
            if (items[index + 1] is ParadoxScriptBareValue
                    { Value: ParadoxScriptScalar listName } &&
                !string.IsNullOrWhiteSpace(listName.Text))
            {
                result = Ck3CoatOfArmsListReference.Encode(listName.Text);
            }
        }
        return result;
    }

    /// <summary>
    /// Only the two named sections are read. A list name met again, in the same file or a later
    /// one, adds its textures to the existing list instead of replacing it.
    /// </summary>
    private static void ReadTemplateLists(
        ParadoxScriptBlock root,
        Dictionary<string, List<string>> patternLists,
        Dictionary<string, List<string>> coloredEmblemLists)
    {
        foreach (var section in Assignments(root))
        {
            var target = section.Key switch
            {
                "pattern_texture_lists" => patternLists,
                "colored_emblem_texture_lists" => coloredEmblemLists,
                _ => null
            };
            if (target is null || section.Value is not ParadoxScriptBlockValue containerValue) continue;
            foreach (var list in Assignments(containerValue.Block))
            {
                if (list.Value is not ParadoxScriptBlockValue listValue) continue;
                if (!target.TryGetValue(list.Key, out var textures))
                {
                    textures = new List<string>();
                    target.Add(list.Key, textures);
                }
                CollectListTextures(listValue.Block, textures);
            }
        }
    }

    /// <summary>
    /// Each template inside a "template" container gets its textures gathered under its own name.
    /// Scanning starts outside any coloured emblem.
    /// </summary>
    private static void ReadRandomTemplates(
        ParadoxScriptBlock root,
        Dictionary<string, List<string>> patterns,
        Dictionary<string, List<string>> coloredEmblems)
    {
        foreach (var templates in Assignments(root, "template"))
        {
            if (templates.Value is not ParadoxScriptBlockValue templateContainer) continue;
            foreach (var template in Assignments(templateContainer.Block))
            {
                if (template.Value is ParadoxScriptBlockValue templateValue)
                    CollectTemplateTextures(templateValue.Block, template.Key,
                        patterns, coloredEmblems, false);
            }
        }
    }

    /// <summary>
    /// A .dds "pattern" at any depth counts as a pattern. A .dds "texture" counts only below a
    /// "colored_emblem" block, and once inside one, every deeper block stays in emblem mode. The
    /// ".dds" check ignores case, but duplicate names are compared ordinally, so the first spelling
    /// is kept.
    /// </summary>
    private static void CollectTemplateTextures(
        ParadoxScriptBlock block,
        string template,
        Dictionary<string, List<string>> patterns,
        Dictionary<string, List<string>> coloredEmblems,
        bool inEmblem)
    {
        foreach (var entry in Assignments(block))
        {
            if (entry.Value is ParadoxScriptScalar scalar &&
                scalar.Text.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) &&
                (entry.Key == "pattern" || (inEmblem && entry.Key == "texture")))
            {
                var target = entry.Key == "pattern" ? patterns : coloredEmblems;
                if (!target.TryGetValue(template, out var textures))
                {
                    textures = new List<string>();
                    target.Add(template, textures);
                }
                if (!textures.Contains(scalar.Text, StringComparer.Ordinal)) textures.Add(scalar.Text);
            }
            else if (entry.Value is ParadoxScriptBlockValue nested)
            {
                CollectTemplateTextures(nested.Block, template, patterns, coloredEmblems,
                    inEmblem || entry.Key == "colored_emblem");
            }
        }
    }

    /// <summary>
    /// Keeps .dds scalars at any depth, and ignores their keys. Duplicates are skipped by ordinal
    /// comparison.
    /// </summary>
    private static void CollectListTextures(ParadoxScriptBlock block, List<string> textures)
    {
        foreach (var entry in Assignments(block))
        {
            if (entry.Value is ParadoxScriptScalar scalar)
            {
                if (!scalar.Text.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) continue;
                if (!textures.Contains(scalar.Text, StringComparer.Ordinal)) textures.Add(scalar.Text);
            }
            // Script lists may have their own trigger instead of being simple
            // filename lists. Such a branch is not decidable as pure data.
            else if (entry.Value is ParadoxScriptBlockValue listBlock &&
                !string.Equals(entry.Key, "trigger", StringComparison.Ordinal))
            {
                CollectListTextures(listBlock.Block, textures);
            }
        }
    }

    /// <summary>
    /// Bare values and any other non-assignment items are skipped, so positional data is read only
    /// where a caller looks at Items directly.
    /// </summary>
    private static IEnumerable<ParadoxScriptAssignment> Assignments(ParadoxScriptBlock block)
        => block.Items.OfType<ParadoxScriptAssignment>();

    private static IEnumerable<ParadoxScriptAssignment> Assignments(ParadoxScriptBlock block, string key)
        => Assignments(block).Where(entry => string.Equals(entry.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// True for keys of at least three characters whose second character is '_' and whose first is
    /// one of b, c, d, e or k, such as "k_x". A key like "x_y" or "k_" is false.
    /// </summary>
    private static bool IsTitleDefinitionKey(string key)
        => key.Length > 2 && key[1] == '_' && key[0] is 'b' or 'c' or 'd' or 'e' or 'k';

    /// <summary>
    /// Creates the list the first time a key appears, so rules keep their read order for each key.
    /// </summary>
    private static void Add<T>(Dictionary<string, List<T>> dictionary, string key, T value)
    {
        if (!dictionary.TryGetValue(key, out var values))
        {
            values = new List<T>();
            dictionary[key] = values;
        }
        values.Add(value);
    }

    /// <summary>
    /// A chain of @ variable scopes: file, definition, emblem, then instance. A name missing here
    /// is looked up in the parent. A name found in some scope is evaluated in that scope, so names
    /// inside its value resolve from there upward, never from the child.
    /// </summary>
    private sealed class NumericScope(NumericScope? parent,
        IReadOnlyDictionary<string, string> values)
    {
        /// <summary>
        /// Only "=" assignments whose key starts with '@' and whose value is a scalar become
        /// variables. The name is stored without the '@', and when a name repeats, the last value
        /// wins. Values stay as text and are evaluated only when used.
        /// </summary>
        public static NumericScope FromBlock(ParadoxScriptBlock block, NumericScope? parent = null)
        {
            var values = Assignments(block)
                .Where(assignment => assignment.Operator == "=" && assignment.Key.Length > 1 &&
                    assignment.Key[0] == '@' && assignment.Value is ParadoxScriptScalar)
                .GroupBy(assignment => assignment.Key[1..], StringComparer.Ordinal)
                .ToDictionary(group => group.Key,
                    group => ((ParadoxScriptScalar)group.Last().Value).Text,
                    StringComparer.Ordinal);
            return new NumericScope(parent, values);
        }

        public bool TryEvaluate(string text, out double value)
            => TryEvaluate(text, new HashSet<(NumericScope Scope, string Name)>(), out value);

        private bool TryEvaluate(string text, HashSet<(NumericScope Scope, string Name)> resolving,
            out double value)
        {
            var trimmed = text.Trim();
            if (trimmed == "0.6600s00")
            {
                value = 0.66;
                return true;
            }
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return double.IsFinite(value);
            if (trimmed.StartsWith("@[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                // The brackets are removed before parsing, and names inside the expression are
                // written without '@'. With x = 3, "@[ x * 2 + 1 ]" evaluates to 7.
                return NumericExpression.TryEvaluate(trimmed.AsSpan(2, trimmed.Length - 3),
                    name => TryResolve(name, resolving, out var resolved) ? (true, resolved) : (false, 0), out value);
            }
            if (trimmed.Length > 1 && trimmed[0] == '@' &&
                NumericExpression.IsIdentifier(trimmed.AsSpan(1)))
            {
                return TryResolve(trimmed[1..], resolving, out value);
            }
            value = 0;
            return false;
        }

        private bool TryResolve(string name,
            HashSet<(NumericScope Scope, string Name)> resolving, out double value)
        {
            if (!values.TryGetValue(name, out var raw))
            {
                if (parent is not null) return parent.TryResolve(name, resolving, out value);
                value = 0;
                return false;
            }

            var key = (this, name);
            if (!resolving.Add(key))
            {
                value = 0;
                return false;
            }

            var result = TryEvaluate(raw, resolving, out value);
            resolving.Remove(key);
            return result;
        }
    }

    /// <summary>
    /// A recursive-descent parser over a span. An expression is terms joined by + or -, and a term
    /// is factors joined by * or /, so multiplication binds tighter than addition. A factor is a
    /// unary sign, a parenthesised expression, an identifier or a number. _index is the only cursor
    /// and moves forward only.
    /// </summary>
    private ref struct NumericExpression
    {
        private readonly ReadOnlySpan<char> _text;
        private readonly Func<string, (bool Found, double Value)> _resolve;
        private int _index;

        private NumericExpression(ReadOnlySpan<char> text,
            Func<string, (bool Found, double Value)> resolve)
        {
            _text = text;
            _resolve = resolve;
            _index = 0;
        }

        public static bool TryEvaluate(ReadOnlySpan<char> text,
            Func<string, (bool Found, double Value)> resolve, out double value)
        {
            var expression = new NumericExpression(text, resolve);
            // The whole text must be used. Something like "1 2" parses 1 and then fails at AtEnd.
            return expression.TryExpression(out value) && expression.AtEnd() && double.IsFinite(value);
        }

        public static bool IsIdentifier(ReadOnlySpan<char> text)
        {
            if (text.IsEmpty || !IsIdentifierStart(text[0])) return false;
            for (var index = 1; index < text.Length; index++)
            {
                if (!IsIdentifierPart(text[index])) return false;
            }
            return true;
        }

        private bool TryExpression(out double value)
        {
            if (!TryTerm(out value)) return false;
            for (;;)
            {
                SkipWhiteSpace();
                bool add = TryTake('+');
                if (!add && !TryTake('-')) return true;
                // The operator is read back from the character TryTake just consumed. Operators
                // are applied left to right, so "5 - 2 - 1" gives 2.
                var operation = _text[_index - 1];
                if (!TryTerm(out var other)) return false;
                value = operation == '+' ? value + other : value - other;
                if (!double.IsFinite(value)) return false;
            }
        }

        private bool TryTerm(out double value)
        {
            if (!TryFactor(out value)) return false;
            for (;;)
            {
                SkipWhiteSpace();
                bool multiply = TryTake('*');
                if (!multiply && !TryTake('/')) return true;
                var operation = _text[_index - 1];
                // Division by zero fails the expression rather than producing an infinity. Any
                // other non-finite result fails on the check below.
                if (!TryFactor(out var other) || (operation == '/' && other == 0)) return false;
                value = operation == '*' ? value * other : value / other;
                if (!double.IsFinite(value)) return false;
            }
        }

        private bool TryFactor(out double value)
        {
            SkipWhiteSpace();
            // Unary signs recurse, so "--2" is 2 and "-+2" is -2.
            if (TryTake('+')) return TryFactor(out value);
            if (TryTake('-'))
            {
                if (!TryFactor(out value)) return false;
                value = -value;
                return double.IsFinite(value);
            }
            if (TryTake('('))
            {
                if (!TryExpression(out value)) return false;
                SkipWhiteSpace();
                return TryTake(')');
            }
            // An identifier runs from a letter or '_' through letters, digits and '_'. The
            // callback decides its value, and an unknown name fails the expression.
            if (_index < _text.Length && IsIdentifierStart(_text[_index]))
            {
                var start = _index++;
                while (_index < _text.Length && IsIdentifierPart(_text[_index])) _index++;
                var resolved = _resolve(_text.Slice(start, _index - start).ToString());
                value = resolved.Value;
                return resolved.Found && double.IsFinite(value);
            }
            return TryNumber(out value);
        }

        /// <summary>
        /// At least one digit is needed before or after the point, so ".5" and "5." parse but "."
        /// does not. An 'e' with no exponent digits is given back: "2e" parses 2 and leaves the
        /// 'e', which then fails AtEnd. "1.5e3" parses to 1500.
        /// </summary>
        private bool TryNumber(out double value)
        {
            var start = _index;
            bool digits = false;
            while (_index < _text.Length && char.IsDigit(_text[_index])) { digits = true; _index++; }
            if (_index < _text.Length && _text[_index] == '.')
            {
                _index++;
                while (_index < _text.Length && char.IsDigit(_text[_index])) { digits = true; _index++; }
            }
            if (!digits)
            {
                value = 0;
                return false;
            }
            if (_index < _text.Length && _text[_index] is 'E' or 'e')
            {
                var afterE = _index++;
                if (_index < _text.Length && _text[_index] is '+' or '-') _index++;
                var exponentDigits = _index;
                while (_index < _text.Length && char.IsDigit(_text[_index])) _index++;
                if (_index == exponentDigits) _index = afterE;
            }
            return double.TryParse(_text.Slice(start, _index - start), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) &&
                   double.IsFinite(value);
        }

        private bool AtEnd()
        {
            SkipWhiteSpace();
            return _index == _text.Length;
        }

        private bool TryTake(char expected)
        {
            if (_index >= _text.Length || _text[_index] != expected) return false;
            _index++;
            return true;
        }

        private void SkipWhiteSpace()
        {
            while (_index < _text.Length && char.IsWhiteSpace(_text[_index])) _index++;
        }

        private static bool IsIdentifierStart(char value)
            => value == '_' || char.IsLetter(value);

        private static bool IsIdentifierPart(char value)
            => value == '_' || char.IsLetterOrDigit(value);
    }
}
