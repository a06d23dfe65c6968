/*
 * Decides which switched-on add-ons a battle fields and builds the translated notices about the
 * rest. Known narrows any list of ids to the entries of BannerlordModuleFolder.AddOns, in that
 * list's order and spelling, and ToLaunch, ForStaging and BattleLook all start from it. ForStaging
 * first sets aside add-ons that fail the isReady check. If the running game's signal lists its
 * modules, it fields only add-ons confirmed loaded with all their culture-pack sources and no
 * Burning Empires clash; otherwise it fields only add-ons that bring their own troops. NotLoaded,
 * NotReady and SitOut write the sentences through HostWords, using WherePart and NamePart for
 * place and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Editor;
using JalleDex.Core.Localization;

namespace JalleDex.Core
{
    /// <summary>
    /// Everything JalleDex knows about the modules a battle uses: which of them the game needs to be started with, how to tell whether it has one, and
    /// what to say about it.
    /// </summary>
    public static class AddOnModules
    {
        /// <summary>
        /// Module ids are compared case-insensitively everywhere in this class, so these spellings
        /// need not match how callers or the signal write them.
        /// </summary>
        private const string KingsArms = "KingsArms";
        private const string LateCultures = "JalleDexLateCultures";
        private const string ShogunatePackFlavour = "ShogunsBladeShogunate";
        /// <summary>
        /// A display name put into notices, not an id; it is never compared against modules.
        /// </summary>
        private const string ShogunateEditionName = "ShōgunsBlade: Shogunate Edition";
        private const string ElephantsModule = "JalleDexWarElephants";
        private const string ShogunateModule = "ShogunsBlade";

        /// <summary>
        /// True only when the game running right now is confirmed to have loaded the module, from JalleDex's signal for this copy of the game. Without a
        /// signal, or with one whose signal says nothing about the module, this is false.
        /// </summary>
        public static bool IsConfirmedLoaded(string moduleId, BannerlordReady signal, ProcessInstanceIdentity running)
        {
            // Checks run left to right and stop early, so a blank id or a missing signal returns
            // false before IsFrom is called; a signal from another game process is rejected even
            // when it lists the module.
            return !string.IsNullOrWhiteSpace(moduleId)
                && signal != null
                && signal.IsFrom(running)
                && signal.Modules.Any(id => string.Equals(id, moduleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether a battle may field the Shogunate Edition: only when <paramref name="switchedOn"/> says it was switched on and the running game confirms
        /// it loaded it.
        /// </summary>
        public static bool FieldsShogunateEdition(bool switchedOn, BannerlordReady signal, ProcessInstanceIdentity running)
        {
            // The literal is the same id as ShogunatePackFlavour. switchedOn is tested first, so
            // when it is false the signal is not consulted.
            return switchedOn && IsConfirmedLoaded("ShogunsBladeShogunate", signal, running);
        }

        /// <summary>Which start an add-on is switched on under, as plain text.</summary>
        public static string WhereSwitched(string id)
        {
            // Only the English text of WherePart is returned; the translations are dropped.
            return WherePart(id).English;
        }

        /// <summary>Which start an add-on is switched on under, with its translations.</summary>
        public static TextArgument WherePart(string id)
        {
            // The checks run in order: royal weapons, then late cultures or any culture flavour,
            // then the Shogunate pack. Any id that matches none of these is reported as switched
            // on in Options.
            if (string.Equals(id, KingsArms, StringComparison.OrdinalIgnoreCase))
            {
                return HostWords.Part("under KINGSARMS on Battle Settings");
            }

            // Every id BannerlordModuleFolder counts as a culture flavour shares the late culture
            // packs' place, because this test comes before the Shogunate one.
            if (Is(id, LateCultures) || BannerlordModuleFolder.IsCultureFlavour(id))
            {
                return HostWords.Part("under LATE CULTURE PACKS on Battle Settings");
            }

            if (string.Equals(id, ShogunatePackFlavour, StringComparison.OrdinalIgnoreCase))
            {
                return HostWords.Part("under SENGOKU CULTURE PACKS on Battle Settings");
            }

            return HostWords.Part("in Options");
        }

        /// <summary>The name JalleDex uses for an add-on, with its translations.</summary>
        public static object NamePart(string id)
        {
            // The return type is object because the two named add-ons give a TextArgument while
            // every other id gives whatever DisplayName returns; callers only interpolate it into
            // notices.
            if (string.Equals(id, KingsArms, StringComparison.OrdinalIgnoreCase))
            {
                return HostWords.Part("Royal weapons");
            }

            if (string.Equals(id, LateCultures, StringComparison.OrdinalIgnoreCase))
            {
                return HostWords.Part("Late culture packs");
            }

            return BannerlordModuleFolder.DisplayName(id);
        }

        /// <summary>
        /// Of the switched-on add-ons, which Bannerlord can be started with because they are installed, and which are switched on but not installed.
        /// </summary>
        public static (IReadOnlyList<string> Fill, IReadOnlyList<string> Stop) ToLaunch(IEnumerable<string> switchedOn, Func<string, bool> isInstalled)
        {
            // Only the callback is required; a null switchedOn list is treated as empty by Known.
            if (isInstalled == null)
            {
                throw new ArgumentNullException(nameof(isInstalled));
            }

            // Duplicate spellings of one add-on collapse to a single entry, and ids that AddOns
            // does not list are dropped before either result list is built.
            List<string> known = Known(switchedOn);
            // isInstalled is called twice for each id, once per list, so an id lands in exactly
            // one list only if the callback gives the same answer both times.
            return (known.Where(isInstalled).ToList(), known.Where(id => !isInstalled(id)).ToList());
        }

        /// <summary>
        /// Builds a battle's AddOnDecision: the fielded add-on ids and every notice to show. A null
        /// isReady treats all add-ons as ready, a null whyNotReady or a null answer from it uses
        /// NotReadyBecause.Usual, and a null sittingOut means no editor module has troops sitting
        /// out.
        /// </summary>
        public static AddOnDecision ForStaging(
            IEnumerable<string> switchedOn,
            BannerlordReady signal,
            ProcessInstanceIdentity running,
            Func<string, bool> isReady = null,
            bool startedForThisFight = false,
            Func<string, NotReadyBecause> whyNotReady = null,
            Func<string, EditorSittingOut> sittingOut = null)
        {
            List<string> wanted = Known(switchedOn);
            var notBuilt = new List<string>();

            // Without an isReady callback, notBuilt stays empty and no rebuild notices are made.
            if (isReady != null)
            {
                foreach (string id in wanted)
                {
                    if (!isReady(id))
                    {
                        notBuilt.Add(id);
                    }
                }

                // An add-on whose output is not there cannot be here either, so its notice is the whole of what is said.
                wanted = wanted.Except(notBuilt, StringComparer.OrdinalIgnoreCase).ToList();
            }

            // The same rebuild notice whichever way the game turns out to be running.
            List<FormattableString> rebuild = notBuilt
                .Select(id =>
                {
                    // Whatever way the game is running, each not-ready add-on gets exactly one
                    // rebuild sentence from NotReady.
                    NotReadyBecause why = whyNotReady?.Invoke(id) ?? NotReadyBecause.Usual(id);
                    return NotReady(id, why);
                })
                .ToList();

            // Every return below goes through this helper, so rebuild notices always come after
            // the branch's own lines.
            IReadOnlyList<FormattableString> Concat(IEnumerable<FormattableString> lines)
            {
                return lines.Concat(rebuild).ToList();
            }

            // When nothing is switched on, or every switched-on add-on failed isReady, nothing is
            // fielded and only the rebuild notices are returned.
            if (wanted.Count == 0)
            {
                return new AddOnDecision(Array.Empty<string>(), rebuild);
            }

            // An empty module list is treated like having no signal at all, so it falls through to
            // the unconfirmed path instead of reporting every add-on as not loaded.
            if (signal != null && signal.IsFrom(running) && signal.Modules.Count > 0)
            {
                var loaded = new HashSet<string>(signal.Modules, StringComparer.OrdinalIgnoreCase);
                // An add-on is fielded only if it is loaded itself, every culture-pack source it
                // is made from is loaded too, and no loaded Burning Empires module blocks it. For
                // example, a culture flavour that is loaded but missing one of its sources is not
                // fielded.
                List<string> fielded = wanted.Where(id =>
                    loaded.Contains(id)
                    && BannerlordModuleFolder.CulturePackSources(id).All(loaded.Contains)
                    && !BurningEmpiresStopsIt(id, loaded)).ToList();
                // This List.Contains is case-sensitive, but both lists hold the same strings taken
                // from wanted, so spellings always agree.
                List<string> stillNotLoaded = wanted.Where(id => !fielded.Contains(id)).ToList();
                var unused = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.OrdinalIgnoreCase);
                var unusedSaid = new List<FormattableString>();
                // Only fielded editor modules are asked about troops sitting out; an editor that
                // was not loaded is covered by NotLoaded instead.
                foreach (var module in fielded.Where(BannerlordModuleFolder.IsEditor))
                {
                    EditorSittingOut sitting = sittingOut == null ? null : sittingOut(module);
                    if (sitting != null && sitting.Troops.Count > 0)
                    {
                        // The troop ids are kept per module, case-insensitively keyed, so callers
                        // can leave exactly those troops out.
                        unused[module] = sitting.Troops.Select(troop => troop.TroopId).ToList();
                        unusedSaid.AddRange(SitOut(module, sitting));
                    }
                }
                // NotLoaded gives one or two lines per add-on; sit-out lines follow all not-loaded
                // lines, and Concat puts rebuild lines last.
                FormattableString[] said = stillNotLoaded
                    .Select(id => NotLoaded(id, loaded, startedForThisFight))
                    .SelectMany(s => s)
                    .Concat(unusedSaid)
                    .ToArray();
                return new AddOnDecision(fielded, Concat(said)) { NotLoaded = stillNotLoaded, SittingOut = unused };
            }

            // A game that cannot say what it loaded is not trusted with a switched-on editor module's custom troops, so the shipped troops fight instead,
            // and the notice says so.
            bool customWaits = wanted.Any(BannerlordModuleFolder.IsEditor) && running != null;
            // Without a confirmed module list, only add-ons that carry their own troops are
            // fielded: royal weapons, culture packs built from sources, culture flavours and the
            // Shogunate pack are left out, and so are editor modules when customWaits is set. When
            // running is null, customWaits is false and editor modules stay in.
            List<string> shippedTroops = wanted
                .Where(id => !Is(id, KingsArms)
                    && BannerlordModuleFolder.CulturePackSources(id).Count == 0
                    && !BannerlordModuleFolder.IsCultureFlavour(id)
                    && !Is(id, ShogunatePackFlavour)
                    && (!customWaits || !BannerlordModuleFolder.IsEditor(id)))
                .ToList();
            // Each add-on fielded on trust gets one line warning that a game started without it
            // refuses the battle.
            List<FormattableString> unconfirmed = shippedTroops
                .Select(id => HostWords.Line($"Which modules the running Bannerlord loaded is not known, so {BannerlordModuleFolder.DisplayName(id)} is fielded because it is on in Options. A Bannerlord started without it will refuse the battle."))
                .ToList();
            // Each category left out above gets one line of its own; wanted.Contains uses the
            // case-insensitive comparer, so spelling does not matter.
            if (wanted.Contains(KingsArms, StringComparer.OrdinalIgnoreCase))
            {
                unconfirmed.Add(HostWords.Line($"Royal weapons are not confirmed loaded, so kings and emperors keep their ordinary weapons."));
            }
            if (wanted.Contains(LateCultures, StringComparer.OrdinalIgnoreCase))
            {
                unconfirmed.Add(HostWords.Line($"Late culture packs are not confirmed loaded, so earlier equipment remains in use."));
            }
            if (wanted.Any(BannerlordModuleFolder.IsCultureFlavour))
            {
                unconfirmed.Add(HostWords.Line($"Culture Pack Flavour is not confirmed loaded, so every troop wears its own kits and nobody rides elephants."));
            }
            if (wanted.Contains(ShogunatePackFlavour, StringComparer.OrdinalIgnoreCase))
            {
                unconfirmed.Add(HostWords.Line($"{ShogunateEditionName} is not confirmed loaded, so its tabs are not fielded."));
            }
            if (customWaits)
            {
                unconfirmed.Add(HostWords.Line($"Custom troops are not confirmed loaded, so the shipped troops fight this battle."));
            }

            // On this path the decision sets neither NotLoaded nor SittingOut.
            return new AddOnDecision(shippedTroops, Concat(unconfirmed));
        }

        private static IEnumerable<FormattableString> SitOut(string id, EditorSittingOut sitting)
        {
            // Few chooses whether the sentence names the troops or only counts them; either way
            // the kits' missing content comes from What.
            yield return sitting.Few
                ? HostWords.Line($"Sitting out this battle in the {BannerlordModuleFolder.DisplayName(id)}: {sitting.Names}. Their kits use {sitting.What}, which this Bannerlord does not have, so the troops they replaced fight in their place.")
                : HostWords.Line($"Sitting out this battle in the {BannerlordModuleFolder.DisplayName(id)}: {sitting.Troops.Count} custom troops. Their kits use {sitting.What}, which this Bannerlord does not have, so the troops they replaced fight in their place.");
            // A second line is added only when the full culture-pack pieces are gone.
            if (sitting.FullPiecesGone)
            {
                yield return HostWords.Line($"Prepare the full culture packs again on the Prologue to bring their pieces back.");
            }
        }

        /// <summary>
        /// Which editor modules' custom troops a battle is fielded without, and what to say about them, when the copy of Bannerlord about to run is one
        /// JalleDex started.
        /// </summary>
        public static IReadOnlyList<FormattableString> SittingOutAtStart(string editor, EditorSittingOut sitting)
        {
            // A null or empty sitting-out record means nothing is said, and an empty array is
            // returned instead of null.
            if (sitting == null || sitting.Troops.Count == 0)
            {
                return Array.Empty<FormattableString>();
            }

            var said = new List<FormattableString>
            {
                sitting.Few
                    ? HostWords.Line($"Sitting out this start's battles in the {BannerlordModuleFolder.DisplayName(editor)}: {sitting.Names}. Their kits use {sitting.What}, which this start does not load, so the troops they replaced fight in their place.")
                    : HostWords.Line($"Sitting out this start's battles in the {BannerlordModuleFolder.DisplayName(editor)}: {sitting.Troops.Count} custom troops. Their kits use {sitting.What}, which this start does not load, so the troops they replaced fight in their place."),
            };
            if (sitting.FullPiecesGone)
            {
                said.Add(HostWords.Line($"Prepare the full culture packs again on the Prologue to bring their pieces back."));
            }
            return said;
        }

        private static IEnumerable<FormattableString> NotLoaded(string id, HashSet<string> loaded, bool startedForThisFight)
        {
            // Chooses "them" or "it" for the closing restart line. It stays true only for royal
            // weapons and for late cultures with zero or two or more missing sources.
            bool them = true;
            if (Is(id, KingsArms))
            {
                yield return HostWords.Line($"Royal weapons are on under KINGSARMS on Battle Settings but the running Bannerlord did not load them, so kings and emperors keep their ordinary weapons.");
            }
            else if (Is(id, LateCultures))
            {
                // Missing sources are looked for only when the late culture packs themselves
                // loaded; if they did not, missing is empty and the general sentence is used. With
                // three or more missing, only the first two are named.
                List<string> missing = loaded.Contains(id)
                    ? BannerlordModuleFolder.LateCultureSources.Where(source => !loaded.Contains(source)).ToList()
                    : new List<string>();
                if (missing.Count == 0)
                {
                    yield return HostWords.Line($"Late culture packs are on under LATE CULTURE PACKS on Battle Settings but the running Bannerlord did not load them, so the later armour and horse covers are not used.");
                }
                else if (missing.Count == 1)
                {
                    // One missing source, for example, makes the restart line read "load it".
                    them = false;
                    yield return HostWords.Line($"Late culture packs are on under LATE CULTURE PACKS on Battle Settings but the running Bannerlord did not load {missing[0]}, which they are made from, so the later armour and horse covers are not used.");
                }
                else
                {
                    yield return HostWords.Line($"Late culture packs are on under LATE CULTURE PACKS on Battle Settings but the running Bannerlord did not load {missing[0]} and {missing[1]}, which they are made from, so the later armour and horse covers are not used.");
                }
            }
            else
            {
                // The Burning Empires clash gets only its own sentence; yield break skips the
                // restart line as well.
                if (BurningEmpiresStopsIt(id, loaded))
                {
                    yield return BurningEmpiresConflict(id);
                    yield break;
                }

                if (Is(id, ElephantsModule))
                {
                    them = false;
                    yield return HostWords.Line($"{NamePart(id)} is on {WherePart(id)} but the running Bannerlord did not load it, so elephant regiments ride horses.");
                }
                else if (BannerlordModuleFolder.IsCultureFlavour(id))
                {
                    them = false;
                    // When the flavour itself was not loaded, missing is empty and the generic
                    // sentence is used; otherwise its unloaded sources are named, separated by
                    // commas.
                    string missing = loaded.Contains(id)
                        ? string.Join(", ", BannerlordModuleFolder.CulturePackSources(id).Where(source => !loaded.Contains(source)))
                        : string.Empty;
                    yield return missing.Length == 0
                        ? HostWords.Line($"{NamePart(id)} is on {WherePart(id)} but the running Bannerlord did not load it, so its kits are not worn.")
                        : HostWords.Line($"{NamePart(id)} is on {WherePart(id)} but the running Bannerlord did not load {missing}, which it is made from, so its kits are not worn.");
                }
                else if (Is(id, ShogunatePackFlavour))
                {
                    them = false;
                    yield return HostWords.Line($"{ShogunateEditionName} is on under SENGOKU CULTURE PACKS on Battle Settings but the running Bannerlord did not load it, so its tabs are not fielded.");
                }
                else
                {
                    them = false;
                    yield return HostWords.Line($"{BannerlordModuleFolder.DisplayName(id)} is on in Options but the running Bannerlord did not load it, so its troops are not fielded.");
                }
            }
            // When JalleDex started this game for the fight, telling the player to restart from
            // JalleDex adds nothing.
            if (!startedForThisFight)
            {
                // The pronoun follows them, which the branches above set.
                yield return them
                    ? HostWords.Line($"Close Bannerlord and start it from JalleDex to load them.")
                    : HostWords.Line($"Close Bannerlord and start it from JalleDex to load it.");
            }
        }

        private static FormattableString NotReady(string id, NotReadyBecause because)
        {
            // This test comes before because.Why, so a culture flavour always gets the preparing
            // sentence whatever reason was given.
            if (BannerlordModuleFolder.IsCultureFlavour(id))
            {
                return HostWords.Line($"{NamePart(id)} needs preparing before use. Open JalleDex's setup prologue to prepare it.");
            }

            switch (because.Why)
            {
                case AddOnNotReady.NeedsPreparing:
                    return HostWords.Line($"Late culture packs need preparing before use. Open JalleDex's setup prologue to prepare them.");

                case AddOnNotReady.NotBuilt:
                    return HostWords.Line($"Royal weapons are not built, so kings and emperors keep their ordinary weapons. Open JalleDex's setup prologue to build them.");

                case AddOnNotReady.NotPrepared:
                    return HostWords.Line($"{ShogunateEditionName} is not ready, so its tabs are not fielded. Prepare the Sengoku culture packs and their shaders on ShōgunsBlade's Prologue.");

                case AddOnNotReady.KitsNeedAModule:
                    // A null Needs list gives an empty, comma-joined list of modules in the
                    // sentence instead of an exception.
                    IEnumerable<string> needs = because.Needs ?? Array.Empty<string>();
                    return HostWords.Line($"{BannerlordModuleFolder.DisplayName(id)} is on, but its custom troops use {string.Join(", ", needs.Select(BannerlordModuleFolder.DisplayName))}, which this Bannerlord did not load, so the shipped troops fight this battle.");

                default:
                    // Every other reason, including the usual one, asks for a rebuild from the
                    // add-on's book.
                    return HostWords.Line($"{BannerlordModuleFolder.DisplayName(id)} needs rebuilding before it can be used. Open its book to rebuild it.");
            }
        }

        /// <summary>Of the modules the running Bannerlord loaded, whether one of them stops this editor module's copy from being used.</summary>
        private static bool BurningEmpiresStopsIt(string id, IEnumerable<string> loaded)
        {
            // Only Burning Empires flavour ids can be blocked, and only when at least one loaded
            // module is a Burning Empires source.
            return BannerlordModuleFolder.IsBurningEmpiresFlavour(id) && loaded.Any(BannerlordModuleFolder.IsBurningEmpiresSource);
        }

        /// <summary>
        /// What to say about an add-on's copy that cannot be used because Burning Empires is part of the same Bannerlord, whether Bannerlord is running now
        /// or not.
        /// </summary>
        public static FormattableString BurningEmpiresConflict(string id)
        {
            // Public so other callers can show the same sentence; NotLoaded also uses it for the
            // not-loaded case.
            return HostWords.Line($"{NamePart(id)} is made from Burning Empires and cannot be loaded beside it. Untick Burning Empires and its elephants in Bannerlord's launcher to use it.");
        }

        private static bool Is(string id, string moduleId)
        {
            return string.Equals(id, moduleId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Shōgun add-on among those <paramref name="fielded"/> when one of its cultures is among <paramref name="cultureKeys"/>, or <c>null</c> when
        /// there is none.
        /// </summary>
        public static string BattleLook(IEnumerable<string> fielded, Func<string, IEnumerable<string>> culturesOf, IEnumerable<string> cultureKeys)
        {
            if (culturesOf == null)
            {
                throw new ArgumentNullException(nameof(culturesOf));
            }

            // A null key list counts as empty, and blank keys are skipped. The others are trimmed
            // and matched case-insensitively, so " JP " and "jp" match each other.
            var present = new HashSet<string>(
                (cultureKeys ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Known keeps only ids that AddOns lists, so a non-null result needs AddOns to list an
            // id equal to ShogunateModule; culturesOf is called only for that id, and the first
            // match is returned in AddOns' spelling.
            return Known(fielded)
                .Where(id => string.Equals(id, ShogunateModule, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(addOn => culturesOf(addOn).Any(present.Contains));
        }

        private static List<string> Known(IEnumerable<string> ids)
        {
            // A null list counts as empty. The set drops case-only duplicates, and the result
            // keeps AddOns' order and spelling, not the caller's.
            var wanted = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return BannerlordModuleFolder.AddOns.Where(wanted.Contains).ToList();
        }
    }
}
