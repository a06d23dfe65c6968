/*
 * Turns the module's combat settings between an immutable in-memory form and a file-friendly
 * document, finds and moves aside the player's settings file, and keeps a record of morphed mesh
 * references. On load, ModuleCombatSettingsDocument.ToSettings takes a defaults object and lets
 * each group document fill every null field from the matching defaults group. On save,
 * FromSettings fills every field, so a written file always names every value. MorphedMeshLedger
 * shares two address sets between its methods: the kept set feeds Holds, Count and LetGo, and the
 * seen set is cleared whenever FirstLook is called with a different mission.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalleDex.Core.Combat
{
    /// <summary>
    /// The whole of the module's combat settings: one sub-object per group.
    /// </summary>
    public sealed class ModuleCombatSettings
    {
        /// <summary>
        /// Cut-through, friendly fire and battle sounds must be given. Head cuts may be left out
        /// and stay null. Spears and horse charges fall back to their shared Defaults instances.
        /// </summary>
        public ModuleCombatSettings(
            CutThroughPolicyOptions cutThrough,
            FriendlyFirePolicyOptions friendlyFire,
            RealisticBattleSoundsOptions battleSounds,
            HeadCutSettings headCuts = null,
            SpearRulesOptions spears = null,
            HorseChargeOptions horseCharges = null)
        {
            // A null required group throws here, so every built settings object has all three of
            // these groups.
            CutThrough = cutThrough ?? throw new ArgumentNullException(nameof(cutThrough));
            FriendlyFire = friendlyFire ?? throw new ArgumentNullException(nameof(friendlyFire));
            BattleSounds = battleSounds ?? throw new ArgumentNullException(nameof(battleSounds));
            // No default is put in for head cuts. Readers of HeadCuts must allow for null, and
            // FromSettings writes a null HeadCuts group for it.
            HeadCuts = headCuts;
            // A missing spear or horse charge group takes its defaults.
            Spears = spears ?? SpearRulesOptions.Defaults;
            // The default spear and horse charge objects are shared static instances, so two
            // settings objects built without them point to the same object.
            HorseCharges = horseCharges ?? HorseChargeOptions.Defaults;
        }

        public CutThroughPolicyOptions CutThrough { get; }
        public FriendlyFirePolicyOptions FriendlyFire { get; }
        public RealisticBattleSoundsOptions BattleSounds { get; }
        // May be null.
        public HeadCutSettings HeadCuts { get; }
        public SpearRulesOptions Spears { get; }

        public HorseChargeOptions HorseCharges { get; }

        /// <summary>The conservative values, with no head cut settings and the default spear and horse charge groups.</summary>
        public static ModuleCombatSettings ConservativeDefaults { get; } = new ModuleCombatSettings(
            CutThroughPolicyOptions.ConservativeDefaults,
            FriendlyFirePolicyOptions.ConservativeDefaults,
            RealisticBattleSoundsOptions.Defaults);

        /// <summary>
        /// The values the module ships with.
        /// </summary>
        public static ModuleCombatSettings Shipped { get; } = new ModuleCombatSettings(
            new CutThroughPolicyOptions(
                enabled: true,
                allowPlayerAttacks: true,
                allowAiAttacks: true,
                allowOneHandedSwords: true,
                allowTwoHandedSwords: true,
                allowOneHandedAxes: true,
                allowTwoHandedAxes: true,
                allowPolearms: false,
                allowLeftSwings: true,
                allowRightSwings: true,
                allowOverheadSwings: false,
                minimumInflictedDamage: 80f,
                maximumArmorAbsorptionRatio: 0.69f,
                momentumRetention: 0.49f),
            new FriendlyFirePolicyOptions(enabled: true, aiEnabled: true),
            RealisticBattleSoundsOptions.Defaults,
            HeadCutSettings.FromPage(headsComeOff: true, aiTakesHeads: true, cutChance: 0.8f, criticalBlowsOnly: true, slowMotionChance: 0f, dismemberedMessage: true),
            SpearRulesOptions.Defaults,
            new HorseChargeOptions(deadly: true, atFullGallop: HorseChargeDeadliness.BadlyHurts, strength: 0.8f, speed: 1.1f));
    }

    /// <summary>
    /// On-disk shape of the module combat settings: one object per group.
    /// Every setting is nullable: an absent one keeps its default value.
    /// </summary>
    public sealed class ModuleCombatSettingsDocument
    {
        /// <summary>
        /// The document's own version.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// A document made with this constructor starts at CurrentSchemaVersion, so one that never
        /// sets SchemaVersion reports the current version.
        /// </summary>
        public ModuleCombatSettingsDocument()
        {
            SchemaVersion = CurrentSchemaVersion;
        }

        public int SchemaVersion { get; set; }
        public CutThroughSettingsDocument? CutThrough { get; set; }
        public FriendlyFireSettingsDocument? FriendlyFire { get; set; }
        public BattleSoundsSettingsDocument? BattleSounds { get; set; }
        // Null keeps the default head cut settings.
        public HeadCutsSettingsDocument? HeadCuts { get; set; }
        public SpearsSettingsDocument? Spears { get; set; }

        public HorseChargesSettingsDocument? HorseCharges { get; set; }

        /// <summary>
        /// defaults must not be null, since each group reads from it. A missing group becomes an
        /// empty document whose nulls all take the defaults, so an empty file gives back the
        /// defaults' values. Values that are set still pass through each options constructor. For
        /// example, a horse charge Strength of 5 is clamped there to 3.
        /// </summary>
        public ModuleCombatSettings ToSettings(ModuleCombatSettings defaults)
        {
            // The empty group documents made here hold only nulls, so each of their ToOptions
            // calls copies the matching defaults group field by field.
            CutThroughSettingsDocument cutThrough = CutThrough ?? new CutThroughSettingsDocument();
            FriendlyFireSettingsDocument friendlyFire = FriendlyFire ?? new FriendlyFireSettingsDocument();
            BattleSoundsSettingsDocument battleSounds = BattleSounds ?? new BattleSoundsSettingsDocument();
            SpearsSettingsDocument spears = Spears ?? new SpearsSettingsDocument();
            HorseChargesSettingsDocument horseCharges = HorseCharges ?? new HorseChargesSettingsDocument();
            // A null HeadCuts keeps defaults.HeadCuts, even when that is null. A present one fills
            // its gaps from defaults.HeadCuts, or from HeadCutSettings.ModDefaults when the
            // defaults have none.
            return new ModuleCombatSettings(
                cutThrough.ToPolicyOptions(defaults.CutThrough),
                friendlyFire.ToPolicyOptions(defaults.FriendlyFire),
                battleSounds.ToOptions(defaults.BattleSounds),
                HeadCuts == null ? defaults.HeadCuts : HeadCuts.ToSettings(defaults.HeadCuts ?? HeadCutSettings.ModDefaults),
                spears.ToOptions(defaults.Spears),
                horseCharges.ToOptions(defaults.HorseCharges));
        }

        /// <summary>
        /// Every group is written with all of its fields set. Only a null HeadCuts stays null, and
        /// on the next load that keeps the head cuts of whatever defaults are passed in.
        /// </summary>
        public static ModuleCombatSettingsDocument FromSettings(ModuleCombatSettings settings)
        {
            return new ModuleCombatSettingsDocument
            {
                CutThrough = CutThroughSettingsDocument.FromOptions(settings.CutThrough),
                FriendlyFire = FriendlyFireSettingsDocument.FromOptions(settings.FriendlyFire),
                BattleSounds = BattleSoundsSettingsDocument.FromOptions(settings.BattleSounds),
                HeadCuts = settings.HeadCuts == null ? null : HeadCutsSettingsDocument.FromSettings(settings.HeadCuts),
                Spears = SpearsSettingsDocument.FromOptions(settings.Spears),
                HorseCharges = HorseChargesSettingsDocument.FromOptions(settings.HorseCharges)
            };
        }
    }

    public sealed class HorseChargesSettingsDocument
    {
        /// <summary>
        /// A null value keeps the defaults' Deadly flag.
        /// </summary>
        public bool? Deadly { get; set; }
        // The level by the word the settings file names it: badlyHurts, killsAnyoneHitSquarely or killsUnlessHeavyArmour (the default level when absent or not one of them).
        public string AtFullGallop { get; set; }
        /// <summary>
        /// A null value keeps the default. Any value read is clamped by the HorseChargeOptions
        /// constructor, so 0.2 becomes 0.5 and 9 becomes 3; NaN or infinity becomes 1.
        /// </summary>
        public float? Strength { get; set; }
        /// <summary>
        /// A null value keeps the default. Out-of-range values are clamped to 1 to 1.5, so 2
        /// becomes 1.5, and NaN or infinity becomes 1.25.
        /// </summary>
        public float? Speed { get; set; }

        public HorseChargeOptions ToOptions(HorseChargeOptions defaults)
        {
            // TryParse trims the word and ignores case, so " BadlyHurts " matches. A null, empty
            // or unknown word keeps the level from defaults, not a fixed one.
            HorseChargeDeadliness atFullGallop = HorseChargeOptions.TryParse(AtFullGallop, out HorseChargeDeadliness named) ? named : defaults.AtFullGallop;
            return new HorseChargeOptions(Deadly ?? defaults.Deadly, atFullGallop, Strength ?? defaults.Strength, Speed ?? defaults.Speed);
        }

        /// <summary>
        /// The level is written as its key, which TryParse reads back as the same level, so saving
        /// and then loading gives the same options.
        /// </summary>
        public static HorseChargesSettingsDocument FromOptions(HorseChargeOptions options)
        {
            return new HorseChargesSettingsDocument
            {
                Deadly = options.Deadly,
                AtFullGallop = HorseChargeOptions.Key(options.AtFullGallop),
                Strength = options.Strength,
                Speed = options.Speed
            };
        }
    }

    public sealed class SpearsSettingsDocument
    {
        public bool? RealisticThrusts { get; set; }
        public bool? RealisticBrace { get; set; }
        public bool? LongSpearsBrace { get; set; }
        public bool? RearRanksThrustPast { get; set; }

        /// <summary>
        /// Each null flag takes the same flag from defaults, and each set flag is passed on
        /// unchanged.
        /// </summary>
        public SpearRulesOptions ToOptions(SpearRulesOptions defaults)
        {
            return new SpearRulesOptions(
                RealisticThrusts ?? defaults.RealisticThrusts,
                RealisticBrace ?? defaults.RealisticBrace,
                LongSpearsBrace ?? defaults.LongSpearsBrace,
                RearRanksThrustPast ?? defaults.RearRanksThrustPast);
        }

        public static SpearsSettingsDocument FromOptions(SpearRulesOptions options)
        {
            return new SpearsSettingsDocument
            {
                RealisticThrusts = options.RealisticThrusts,
                RealisticBrace = options.RealisticBrace,
                LongSpearsBrace = options.LongSpearsBrace,
                RearRanksThrustPast = options.RearRanksThrustPast
            };
        }
    }

    public sealed class HeadCutsSettingsDocument
    {
        public bool? HeadsComeOff { get; set; }
        public bool? AiTakesHeads { get; set; }
        public float? CutChance { get; set; }
        public bool? CriticalBlowsOnly { get; set; }
        public float? SlowMotionChance { get; set; }
        public bool? DismemberedMessage { get; set; }

        /// <summary>
        /// The file names differ from the settings names: CriticalBlowsOnly maps to Realism,
        /// HeadsComeOff to HeadEnabled, AiTakesHeads to AiCanCut and DismemberedMessage to
        /// SuccessMessage. FromSettings uses the same pairs.
        /// </summary>
        public HeadCutSettings ToSettings(HeadCutSettings defaults)
        {
            return HeadCutSettings.FromPage(
                HeadsComeOff ?? defaults.HeadEnabled,
                AiTakesHeads ?? defaults.AiCanCut,
                CutChance ?? defaults.CutChance,
                CriticalBlowsOnly ?? defaults.Realism,
                SlowMotionChance ?? defaults.SlowMotionChance,
                DismemberedMessage ?? defaults.SuccessMessage);
        }

        /// <summary>
        /// This is the reverse of ToSettings and uses the same name pairs, so a written group loads
        /// back to the same values.
        /// </summary>
        public static HeadCutsSettingsDocument FromSettings(HeadCutSettings settings)
        {
            return new HeadCutsSettingsDocument
            {
                HeadsComeOff = settings.HeadEnabled,
                AiTakesHeads = settings.AiCanCut,
                CutChance = settings.CutChance,
                CriticalBlowsOnly = settings.Realism,
                SlowMotionChance = settings.SlowMotionChance,
                DismemberedMessage = settings.SuccessMessage
            };
        }
    }

    public sealed class BattleSoundsSettingsDocument
    {
        public bool? MissileHitsHeardOnlyNearby { get; set; }
        public bool? Insults { get; set; }

        /// <summary>
        /// Each null flag takes the defaults' flag.
        /// </summary>
        public RealisticBattleSoundsOptions ToOptions(RealisticBattleSoundsOptions defaults)
        {
            return new RealisticBattleSoundsOptions(
                MissileHitsHeardOnlyNearby ?? defaults.MissileHitsHeardOnlyNearby,
                Insults ?? defaults.Insults);
        }

        public static BattleSoundsSettingsDocument FromOptions(RealisticBattleSoundsOptions options)
        {
            return new BattleSoundsSettingsDocument
            {
                MissileHitsHeardOnlyNearby = options.MissileHitsHeardOnlyNearby,
                Insults = options.Insults
            };
        }
    }

    public sealed class FriendlyFireSettingsDocument
    {
        public bool? Enabled { get; set; }
        public bool? AiEnabled { get; set; }

        /// <summary>
        /// Each null flag takes the defaults' flag.
        /// </summary>
        public FriendlyFirePolicyOptions ToPolicyOptions(FriendlyFirePolicyOptions defaults)
        {
            return new FriendlyFirePolicyOptions(
                Enabled ?? defaults.Enabled,
                AiEnabled ?? defaults.AiEnabled);
        }

        public static FriendlyFireSettingsDocument FromOptions(FriendlyFirePolicyOptions options)
        {
            return new FriendlyFireSettingsDocument
            {
                Enabled = options.Enabled,
                AiEnabled = options.AiEnabled
            };
        }
    }

    public sealed class CutThroughSettingsDocument
    {
        public bool? Enabled { get; set; }
        public bool? AllowPlayerAttacks { get; set; }
        public bool? AllowAiAttacks { get; set; }
        public bool? AllowOneHandedSwords { get; set; }
        public bool? AllowTwoHandedSwords { get; set; }
        public bool? AllowOneHandedAxes { get; set; }
        public bool? AllowTwoHandedAxes { get; set; }
        public bool? AllowPolearms { get; set; }
        public bool? AllowLeftSwings { get; set; }
        public bool? AllowRightSwings { get; set; }
        public bool? AllowOverheadSwings { get; set; }
        public float? MinimumInflictedDamage { get; set; }
        public float? MaximumArmorAbsorptionRatio { get; set; }
        public float? MomentumRetention { get; set; }

        /// <summary>
        /// Each null field takes the same field from defaults. The arguments are passed by
        /// position, so their order must match the CutThroughPolicyOptions constructor.
        /// </summary>
        public CutThroughPolicyOptions ToPolicyOptions(CutThroughPolicyOptions defaults)
        {
            return new CutThroughPolicyOptions(
                Enabled ?? defaults.Enabled,
                AllowPlayerAttacks ?? defaults.AllowPlayerAttacks,
                AllowAiAttacks ?? defaults.AllowAiAttacks,
                AllowOneHandedSwords ?? defaults.AllowOneHandedSwords,
                AllowTwoHandedSwords ?? defaults.AllowTwoHandedSwords,
                AllowOneHandedAxes ?? defaults.AllowOneHandedAxes,
                AllowTwoHandedAxes ?? defaults.AllowTwoHandedAxes,
                AllowPolearms ?? defaults.AllowPolearms,
                AllowLeftSwings ?? defaults.AllowLeftSwings,
                AllowRightSwings ?? defaults.AllowRightSwings,
                AllowOverheadSwings ?? defaults.AllowOverheadSwings,
                MinimumInflictedDamage ?? defaults.MinimumInflictedDamage,
                MaximumArmorAbsorptionRatio ?? defaults.MaximumArmorAbsorptionRatio,
                MomentumRetention ?? defaults.MomentumRetention);
        }

        /// <summary>
        /// Every field is written, and each one reads back through ToPolicyOptions into the same
        /// options.
        /// </summary>
        public static CutThroughSettingsDocument FromOptions(CutThroughPolicyOptions options)
        {
            return new CutThroughSettingsDocument
            {
                Enabled = options.Enabled,
                AllowPlayerAttacks = options.AllowPlayerAttacks,
                AllowAiAttacks = options.AllowAiAttacks,
                AllowOneHandedSwords = options.AllowOneHandedSwords,
                AllowTwoHandedSwords = options.AllowTwoHandedSwords,
                AllowOneHandedAxes = options.AllowOneHandedAxes,
                AllowTwoHandedAxes = options.AllowTwoHandedAxes,
                AllowPolearms = options.AllowPolearms,
                AllowLeftSwings = options.AllowLeftSwings,
                AllowRightSwings = options.AllowRightSwings,
                AllowOverheadSwings = options.AllowOverheadSwings,
                MinimumInflictedDamage = options.MinimumInflictedDamage,
                MaximumArmorAbsorptionRatio = options.MaximumArmorAbsorptionRatio,
                MomentumRetention = options.MomentumRetention
            };
        }
    }

    /// <summary>
    /// Where the module combat settings file lives, and how it is set aside on a reset.
    /// </summary>
    public static class ModuleCombatSettingsFile
    {
        /// <summary>The file's path in the player's own configuration folder.</summary>
        public static string UserPath(string documents) =>
            Path.Combine(documents, "Mount and Blade II Bannerlord", "Configs", "JalleDex", "settings.json");

        /// <summary>
        /// Moves the player's settings file, if there is one, to a dated backup beside it and returns the backup's path; null when there is no file.
        /// </summary>
        public static string Restore(string documents, DateTime now)
        {
            // The path is built from the documents folder passed in, so the caller decides which
            // folder is searched.
            string path = UserPath(documents);
            try
            {
                // The attributes are read only to learn whether the file exists. A missing file or
                // a missing folder leads to null, and any other error from reading them is passed
                // on to the caller.
                FileAttributes attributes = File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }

            // A backup name already taken gets a number added.
            string folder = Path.GetDirectoryName(path);
            // The invariant culture keeps the stamp's digits and separators the same on every
            // system locale.
            string datetime = now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string backup = Path.Combine(folder, $"settings.before-reset-{datetime}.json");
            // If the plain name is taken, the suffixes -2, -3 and so on are tried in turn until a
            // free name is found.
            for (int i = 2; File.Exists(backup); i++)
                backup = Path.Combine(folder, $"settings.before-reset-{datetime}-{i.ToString(CultureInfo.InvariantCulture)}.json");
            // After the move no file is left at the settings path, and the returned backup path
            // names where it went.
            File.Move(path, backup);
            return backup;
        }
    }

    /// <summary>
    /// Decisions about keeping a reference to a morphed mesh.
    /// </summary>
    public static class MorphedMeshKeeping
    {
        /// <summary>
        /// The answer is the flag passed in.
        /// </summary>
        public static bool NeedsKeeping(bool hasABaseOfItsOwn) => hasABaseOfItsOwn;

        // Whether taking a reference raises the count by one and giving it back brings it to where it was.
        public static bool CountMovesByOne(int before, int withOneMore, int afterGivingItBack)
        {
            // For example, counts of 3, 4 and 3 give true, while counts of 3, 5 and 3, or 3, 4 and
            // 4, give false.
            return withOneMore == before + 1 && afterGivingItBack == before;
        }

        // Whether the reference is the last one: the count is the engine's and it is down to one.
        public static bool OursIsTheLast(bool countIsTheEngines, int count) => countIsTheEngines && count == 1;
    }

    /// <summary>
    /// Which mesh addresses we are keeping a reference to, and which were already looked at in the current mission.
    /// </summary>
    public sealed class MorphedMeshLedger
    {
        /// <summary>
        /// This counts the kept addresses only, not the seen ones.
        /// </summary>
        public int Count => _kept.Count;

        // Whether this is the first look at an address in this mission; a new mission starts the record again. Without a mission every look is a first one.
        // The mission is held by a weak reference, so the ledger does not keep it alive.
        public bool FirstLook(ulong address, object mission)
        {
            // A null mission returns before the seen record is touched, so calls without a mission
            // neither read nor reset it.
            if (mission == null)
                return true;
            // Comparing two object values tests reference identity. A mission that has been
            // collected leaves Target null, so the next call with a mission starts a fresh record.
            if (_seenIn.Target != mission)
            {
                _seen.Clear();
                _seenIn.Target = mission;
            }
            // HashSet.Add returns false when the address is already there, so only the first look
            // in each mission gives true.
            return _seen.Add(address);
        }

        // Keep records any address other than zero.
        public bool Keep(ulong address) => address != 0 && _kept.Add(address);
        /// <summary>
        /// Keep returns false both for address zero and for an address already kept.
        /// </summary>
        public bool Holds(ulong address) => _kept.Contains(address);

        // Lets go of every kept address whose count has come down to one, when the count is the engine's, and returns those let go.
        public IReadOnlyList<ulong> LetGo(Func<ulong, int> countOf, bool countIsTheEngines)
        {
            // A null countOf throws even when nothing is kept.
            if (countOf == null) throw new ArgumentNullException(nameof(countOf));
            List<ulong> done = new List<ulong>();
            // When the count is not the engine's, nothing is let go and an empty list is returned.
            if (!countIsTheEngines || _kept.Count == 0)
                return done;
            foreach (ulong address in _kept)
            {
                // True is passed here because the check above has already ruled out counts that
                // are not the engine's.
                if (MorphedMeshKeeping.OursIsTheLast(true, countOf(address)))
                    done.Add(address);
            }
            // Addresses are removed in a second loop because changing a HashSet while it is being
            // enumerated throws InvalidOperationException.
            foreach (ulong address in done)
                _kept.Remove(address);
            return done;
        }

        /// <summary>
        /// These are the addresses a reference is held for. They are added by Keep and removed only
        /// by LetGo.
        /// </summary>
        private readonly HashSet<ulong> _kept = new HashSet<ulong>();
        /// <summary>
        /// These are the addresses looked at in the mission held by _seenIn.
        /// </summary>
        private readonly HashSet<ulong> _seen = new HashSet<ulong>();
        /// <summary>
        /// This is a weak reference, so holding the current mission does not stop it from being
        /// collected.
        /// </summary>
        private readonly WeakReference _seenIn = new WeakReference(null);
    }
}
