using JalleDex.Core;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// The edition's firearms (source docs Features/Ghost-bullets.md): the gun items Shokuho names
/// as guns - usages musket and musketcrouched - and their whole walk - usage sets, movement sets,
/// actions down to the clips they name, module sounds, particles - lifted from Shokuho.
/// </summary>
public static class ShogunateEditionGuns
{
    /// <summary>The guns the edition fields (source docs Features/Ghost-bullets.md): the slow
    /// matchlock long and the crouched defence piece.</summary>
    public static readonly IReadOnlyList<string> GunUsages = new[] { "musket", "musketcrouched" };

    /// <summary>
    /// The six catalogue files all sit under ModuleData in Shokuho and are read through the same
    /// xml source.
    /// </summary>
    private const string UsageSetsFile = "ModuleData/item_usage_sets.xml";
    private const string FullMovementSetsFile = "ModuleData/full_movement_sets.xml";
    private const string MovementSetsFile = "ModuleData/movement_sets.xml";
    private const string ActionTypesFile = "ModuleData/action_types.xml";
    private const string ActionSetsFile = "ModuleData/action_sets.xml";
    private const string SoundsFile = "ModuleData/module_sounds_mods.xml";

    /// <summary>The shot sounds every edition gun cues, in three distance bands.</summary>
    public static readonly IReadOnlyList<string> ShotSounds =
        new[] { "teppo_fire_patch_close", "teppo_fire_patch_mid", "teppo_fire_patch_far" };

    /// <summary>The trail a bullet draws, which the game's own list does not bring.</summary>
    public const string ShotSmoke = "smoke_musket";
    private const string ShotSoundCategory = "mission_siege_loud";

    /// <summary>
    /// Whether a carried item is one of the edition's guns: its Weapon names a musket usage.
    /// </summary>
    public static bool IsGun(EtElement item) =>
        item.FindAll("./ItemComponent/Weapon").Any(w => GunUsages.Contains(w.Get("item_usage") ?? string.Empty));

    /// <summary>
    /// Lifts the edition's guns and follows every name they send into Shokuho: the catalogues are
    /// read once, the gun items step through in catalogue order, and the action and sound queues
    /// are worked to the fixed point - the action_set entries a carried type names, the clips
    /// those entries play, the cues the sounds name, and any movement sets a carried usage cues -
    /// until nothing new is reached. Only what the game does not already define comes in; a
    /// carried action no set maps, or a definition Shokuho does not hold exactly once, refuses
    /// the build.
    /// </summary>
    internal static ShogunateEditionGunData Follow(
        IReadOnlyList<EtElement> items, ShokuhoXml xml, NativeEngineData native, ShokuhoClips clips)
    {
        // Each catalogue is parsed once up front, and every lookup below reads these instances.
        // Usage sets and movement sets key by "id"; actions and sounds key by "name".
        var usageSets = new Catalogue(xml, UsageSetsFile, "item_usage_set", "id");
        var fullMovementSets = new Catalogue(xml, FullMovementSetsFile, "full_movement_set", "id");
        var movementSets = new Catalogue(xml, MovementSetsFile, "movement_set", "id");
        var actionTypes = new Catalogue(xml, ActionTypesFile, "action", "name");
        var soundDefinitions = new Catalogue(xml, SoundsFile, "module_sound", "name");
        // Action sets are not keyed by name. They are scanned whole for entries whose type matches
        // an action.
        var actionSets = EtElement.Parse(xml.Bytes(ActionSetsFile)).Children
            .Where(e => e.Tag == "action_set").ToList();

        // Every carried set compares ordinally. A name is added before it is looked up, so each
        // name is walked at most once, and a base_set cycle ends.
        var carriedUsages = new HashSet<string>(StringComparer.Ordinal);
        var carriedFull = new HashSet<string>(StringComparer.Ordinal);
        var carriedMovement = new HashSet<string>(StringComparer.Ordinal);
        var carriedActions = new HashSet<string>(StringComparer.Ordinal);
        var carriedSounds = new HashSet<string>(StringComparer.Ordinal);
        var clipsUsed = new List<string>();
        var particles = new List<string>();

        // Each queued name carries what named it, so a refusal can say where the reference came
        // from.
        var actionQueue = new Queue<(string Name, string NamedBy)>();
        void NeedUsage(string usage, string namedBy)
        {
            // An empty name, a name the game already defines, or a name already carried stops
            // here.
            if (usage.Length == 0 || native.UsageSets.Contains(usage) || !carriedUsages.Add(usage))
                return;
            // A base_set or item usage that is not one of GunUsages refuses the build, unless the
            // game defines it.
            if (!GunUsages.Contains(usage))
                throw Refuse(
                    $"{namedBy} uses Shokuho's '{usage}', which the edition does not field: only its {string.Join(" and ", GunUsages)} guns.");
            var set = One(usageSets, usage, "Usage set", namedBy);
            string baseSet = set.Get("base_set");
            if (baseSet is { Length: > 0 })
                NeedUsage(baseSet, "usage set " + usage);
            foreach (var mode in set.Iter())
                foreach (var (name, value) in mode.Attributes)
                    if ((name == "action" || name.EndsWith("_action", StringComparison.Ordinal)) && value.Length > 0)
                        actionQueue.Enqueue((value, "usage set " + usage));
            foreach (var use in set.FindAll("./movement_sets/movement_set"))
                NeedFullMovementSet(use.Get("id") ?? string.Empty, "usage set " + usage);
        }
        void NeedFullMovementSet(string id, string namedBy)
        {
            if (id.Length == 0 || native.FullMovementSets.Contains(id) || !carriedFull.Add(id))
                return;
            foreach (var inner in One(fullMovementSets, id, "Full movement set", namedBy).FindAll("./movement_set"))
                NeedMovementSet(inner.Get("id") ?? string.Empty, "full movement set " + id);
        }
        void NeedMovementSet(string id, string namedBy)
        {
            if (id.Length == 0 || native.MovementSets.Contains(id) || !carriedMovement.Add(id))
                return;
            // Every non-empty attribute except id is taken as an action name.
            foreach (var (name, value) in One(movementSets, id, "Movement set", namedBy).Attributes)
                if (name != "id" && value.Length > 0)
                    actionQueue.Enqueue((value, "movement set " + id));
        }

        var soundQueue = new Queue<(string Name, string NamedBy)>();
        foreach (var item in items)
        {
            foreach (var weapon in item.FindAll("./ItemComponent/Weapon"))
            {
                NeedUsage(weapon.Get("item_usage") ?? string.Empty, item.Get("id"));
                string cue = weapon.Get("passby_sound_code");
                // Cues starting with "event:" are not queued as module sounds.
                if (cue is { Length: > 0 } && !cue.StartsWith("event:", StringComparison.Ordinal))
                    soundQueue.Enqueue((cue, item.Get("id")));
                string trail = weapon.Get("trail_particle_name");
                // A trail is listed only if the clips know it, and only once.
                if (trail is { Length: > 0 } && clips.Has(trail) && !particles.Contains(trail))
                    particles.Add(trail);
            }
        }
        // The shot sounds and the smoke are added only when at least one item is a gun. The smoke
        // is added even when the clips do not know it.
        var gunIds = items.Where(IsGun).Select(e => e.Get("id")).ToList();
        if (gunIds.Count > 0)
        {
            foreach (var cue in ShotSounds)
                soundQueue.Enqueue((cue, "the shot"));
            if (!particles.Contains(ShotSmoke))
                particles.Add(ShotSmoke);
        }
        // Actions can queue sounds, so the loop runs until both queues are empty. Each carried set
        // admits a name only once, so the loop ends.
        do
        {
            while (actionQueue.Count > 0)
            {
                var (action, namedBy) = actionQueue.Dequeue();
                if (native.Actions.Contains(action) || !carriedActions.Add(action))
                    continue;
                // This only checks that the action is defined exactly once; the element itself is
                // taken later by Kept.
                One(actionTypes, action, "Action", namedBy);
                var links = actionSets
                    .SelectMany(set => set.Children.Where(e => e.Tag == "action" && e.Get("type") == action))
                    .ToList();
                if (links.Count == 0)
                    throw Refuse(
                        $"Action {action} (named by {namedBy}) has no animation in Shokuho's action sets.");
                // A missing animation reads as empty, and any empty animation refuses the build.
                foreach (string animation in links.Select(e => e.Get("animation") ?? string.Empty).Distinct(StringComparer.Ordinal))
                {
                    if (animation.Length == 0)
                        throw Refuse($"Action {action} maps to no clip in Shokuho's action sets.");
                    // clipsUsed keeps first-seen order, and each animation's names are expanded
                    // once.
                    if (!clipsUsed.Contains(animation))
                    {
                        clipsUsed.Add(animation);
                        foreach (string clip in clips.Names(animation))
                        {
                            // A name is tried as an action first. If it is not an action, it is
                            // tried as a sound. A name that is neither is ignored.
                            if (actionTypes.Has(clip) || native.Actions.Contains(clip))
                                actionQueue.Enqueue((clip, "clip " + animation));
                            else if (soundDefinitions.Has(clip) || native.Sounds.Contains(clip))
                                soundQueue.Enqueue((clip, "clip " + animation));
                        }
                    }
                }
            }
            while (soundQueue.Count > 0)
            {
                var (sound, namedBy) = soundQueue.Dequeue();
                if (native.Sounds.Contains(sound) || !carriedSounds.Add(sound))
                    continue;
                One(soundDefinitions, sound, "Module sound", namedBy);
            }
        } while (actionQueue.Count > 0 || soundQueue.Count > 0);

        // Each action_set is copied with its attributes, keeping only entries for carried actions.
        // A set left with none is dropped.
        var carriedActionSets = new List<EtElement>();
        foreach (var set in actionSets)
        {
            var kept = set.Children
                .Where(e => e.Tag == "action" && carriedActions.Contains(e.Get("type") ?? string.Empty))
                .ToList();
            if (kept.Count == 0)
                continue;
            var copy = new EtElement("action_set", set.Attributes);
            foreach (var action in kept)
                copy.Append(action.DeepCopy());
            carriedActionSets.Add(copy);
        }
        // Kept returns deep copies, so the Set calls below do not touch the catalogue.
        var keptSounds = soundDefinitions.Kept(carriedSounds);
        var soundBundles = new List<string>();
        foreach (var sound in keptSounds)
        {
            if (ShotSounds.Contains(sound.Get("name") ?? string.Empty))
                sound.Set("sound_category", ShotSoundCategory);
            foreach (var file in sound.Iter().Where(n => n.Get("path") is { Length: > 0 }))
            {
                string path = file.Get("path");
                // A sound path must be a bare file name: no separator, no "..", and not rooted.
                if (path.Contains('/') || path.Contains('\\') || path.Contains("..", StringComparison.Ordinal)
                    || Path.IsPathRooted(path))
                    throw Refuse(
                        $"Module sound {sound.Get("name")} names {path}, which is not a file in Shokuho's ModuleSounds.");
                if (!soundBundles.Contains(path))
                    soundBundles.Add(path);
            }
        }

        // True as soon as any usage, sound or action is carried.
        bool animations = carriedUsages.Count > 0 || carriedSounds.Count > 0 || carriedActions.Count > 0;
        var summary = new PyDict
        {
            ["guns"] = gunIds.Cast<object>().ToList(),
            ["usage_sets"] = usageSets.Kept(carriedUsages).Select(e => (object)e.Get("id")).ToList(),
            ["actions"] = (long)carriedActions.Count,
            ["clips"] = clipsUsed.Cast<object>().ToList(),
            ["sounds"] = keptSounds.Select(e => (object)e.Get("name")).ToList(),
            ["particles"] = particles.Cast<object>().ToList()
        };
        return new ShogunateEditionGunData(
            animations,
            usageSets.Kept(carriedUsages),
            fullMovementSets.Kept(carriedFull),
            movementSets.Kept(carriedMovement),
            actionTypes.Kept(carriedActions),
            carriedActionSets,
            keptSounds,
            clipsUsed,
            particles,
            soundBundles,
            summary);
    }

    /// <summary>One definition, by name and exact: a name Shokuho defines never, or more than
    /// once, refuses the build.</summary>
    private static EtElement One(Catalogue definitions, string id, string kind, string namedBy)
    {
        // An unknown name counts as zero definitions, so the refusal reports "0 times".
        var found = definitions.ById.TryGetValue(id, out var group) ? group : new List<EtElement>();
        if (found.Count != 1)
            throw Refuse($"{kind} {id}, named by {namedBy}, is defined {found.Count} times by Shokuho and not by the game.");
        return found[0];
    }

    /// <summary>Every named element of one of Shokuho's catalogue files, by the attribute the
    /// names travel by.</summary>
    private sealed class Catalogue
    {
        /// <summary>Every element with a name, in document order; a doubled name stays both, for
        /// the one-definition reading to refuse.</summary>
        public Catalogue(ShokuhoXml xml, string file, string tag, string key)
        {
            Key = key;
            // Elements lacking the key attribute, or with it empty, are left out of both All and
            // ById.
            All = EtElement.Parse(xml.Bytes(file)).Iter(tag).Where(e => !string.IsNullOrEmpty(e.Get(key))).ToList();
            foreach (var element in All)
            {
                // A doubled name keeps every element under it, in document order.
                if (!ById.TryGetValue(element.Get(key), out var group))
                    ById[element.Get(key)] = group = new List<EtElement>();
                group.Add(element);
            }
        }

        /// <summary>The one attribute the names travel by.</summary>
        public string Key { get; }
        /// <summary>Every element with a name, in document order.</summary>
        public List<EtElement> All { get; }
        /// <summary>Every element with a name, grouped by it.</summary>
        public Dictionary<string, List<EtElement>> ById { get; } =
            new(StringComparer.Ordinal);

        public bool Has(string id) => ById.ContainsKey(id);

        /// <summary>
        /// Kept returns deep copies in document order, for every element whose key is in the set.
        /// </summary>
        public List<EtElement> Kept(HashSet<string> kept) =>
            All.Where(e => kept.Contains(e.Get(Key))).Select(e => e.DeepCopy()).ToList();
    }

    /// <summary>The orchestration's own refusal, shared with the builder.</summary>
    private static ShogunsBladeBuildException Refuse(string message) =>
        ShogunateEditionBuilder.Refuse(message);
}
