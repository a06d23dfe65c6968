/*
 * Holds two fixed tables that describe how a set of game methods is patched to widen a formation
 * ceiling, one table for each game build, and picks a table by the metadata token of its
 * Team.Initialize method. Edit describes one rewrite site, and Entry groups a method's identity,
 * its expected hash, its edits and the names of the hooks attached to it. Each table has 34
 * entries in the same order: 29 game methods, then 5 view-model methods. The two tables differ in
 * tokens and hashes, and in a few edit indices and ceilings. The lookup only works while
 * Team.Initialize stays first in both arrays.
 */
using System;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Keep-list contract for the formation ceiling widening.
    ///
    /// Each entry names one patched method by metadata token, declaring type
    /// and method name, together with the expected method hash. Its edits carry
    /// the site index and the literal ceiling before and after widening. The
    /// optional prefix, postfix and finalizer name the hooks attached to the
    /// method. View-model entries are flagged with <c>ViewModel</c>.
    /// </summary>
    public static class BannerlordFormationExpansionContract
    {
        /// <summary>
        /// One rewrite site inside a patched method. Kind says what the site is. In the shown
        /// tables only "bound" edits carry nonzero Before and After values. The other kinds
        /// ("construction", "ordinalArgument", "captainOrdinal") leave both at 0, so code that
        /// reads Before or After has to check Kind first.
        /// </summary>
        public sealed class Edit
        {
            /// <summary>
            /// Site index inside the method. Within an entry the edits are not sorted by Index:
            /// Team.Initialize lists 12, 48, 16, 31, 24, and MissionOrderTroopControllerVM..ctor
            /// lists 50 before 26, so a consumer must not assume ascending order. The index can
            /// shift between builds for the same method, for example 47 versus 117 in
            /// ComputeDeploymentZoneFromFormations.
            /// </summary>
            public readonly int Index;
            /// <summary>
            /// Literal ceiling expected at the site before widening. Across the "bound" edits in
            /// both tables it is 7, 8, 10 or 11. The 7 appears only in the SpawnTroops edit of
            /// Entries157, where Entries148 has 8.
            /// </summary>
            public readonly int Before;
            /// <summary>
            /// Widened literal that replaces Before. The step is not a fixed offset: 8→16 and 10→18
            /// add 8, 11→19 adds 8, 10→19 adds 9, and 8→19 and 7→18 add 11. Each pair has to be
            /// read as given, not derived from Before.
            /// </summary>
            public readonly int After;
            /// <summary>
            /// Free-form tag that selects how the site is treated. The shown tables use exactly
            /// four distinct values, and "bound" is by far the most common.
            /// </summary>
            public readonly string Kind;

            /// <summary>
            /// The parameter order (index, kind, before, after) differs from the field declaration
            /// order, so positional calls must put the kind second. Before and after default to 0,
            /// yet the shown tables still pass 0, 0 explicitly for non-bound kinds. Nothing is
            /// validated: a "bound" edit built with the defaults would claim a ceiling of 0 to 0.
            /// </summary>
            public Edit(int index, string kind, int before = 0, int after = 0)
            {
                Index = index;
                Kind = kind;
                Before = before;
                After = after;
            }
        }

        /// <summary>
        /// One patched method in one game build, identified by token, declaring type and name
        /// together. An entry may carry edits, hooks, or both. Team.Initialize and
        /// OrderOfBattleVM.Initialize have both, while GetFormation, for example, has only a prefix
        /// and an empty edit list.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>
            /// True for the last five entries of each table, all of them types under
            /// TaleWorlds.MountAndBlade.ViewModelCollection. It is false for the 29 game-method
            /// entries before them.
            /// </summary>
            public readonly bool ViewModel;
            /// <summary>
            /// Metadata token of the method in the given build. The same method has a different
            /// token in each table: Team.Initialize is 100676660 in Entries148 and 100676840 in
            /// Entries157. Only the first entry's token is read in this class, as the key for
            /// ForTeamInitializeToken.
            /// </summary>
            public readonly int Token;
            /// <summary>
            /// Full name of the declaring type. Nested types use '+' as in reflection full names,
            /// for example "TaleWorlds.MountAndBlade.TeamQuerySystem+&lt;&gt;c__DisplayClass106_0".
            /// </summary>
            public readonly string Type;
            /// <summary>
            /// Method name spelled as metadata spells it: ".ctor" for constructors,
            /// "get_FootTroopCount" for a property getter, and names such as "&lt;.ctor&gt;b__25"
            /// kept verbatim. Several entries share a name across types (".ctor", "Initialize"), so
            /// Name alone does not identify a method.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Expected hash as a 64-character uppercase hex string. It can match across builds
            /// while the token does not: GetFormationClassPriority carries the same hash in both
            /// tables, but with tokens 100671227 and 100671326.
            /// </summary>
            public readonly string Hash;
            /// <summary>
            /// Edits for this method. Hook-only entries use an empty array rather than null, so in
            /// the shown tables the field is never null. The constructor does not enforce this,
            /// though.
            /// </summary>
            public readonly Edit[] Edits;
            /// <summary>
            /// Name of the hook that runs before the method, or null when there is none. Eight game
            /// entries and one view-model entry (OnTroopFormationSelected) set a prefix.
            /// </summary>
            public readonly string Prefix;
            /// <summary>
            /// Name of the hook that runs after the method, or null. Only
            /// ReadSpawnEntitiesFromScene ("ExpandSceneEntries") and three view-model entries set a
            /// postfix. None of those four also sets a prefix.
            /// </summary>
            public readonly string Postfix;
            /// <summary>
            /// Only Team.Initialize sets a finalizer, "RestoreTeamScope", and it is the only entry
            /// with two hooks, paired with the prefix "RememberExpandedTeam". Every other entry
            /// leaves this null.
            /// </summary>
            public readonly string Finalizer;

            /// <summary>
            /// Stores every argument as given, with no checks. The edits array is kept by
            /// reference, not copied. The tables pass hooks as named arguments (prefix:, postfix:,
            /// finalizer:) so that an entry with only a postfix or a finalizer skips the ones
            /// before it.
            /// </summary>
            public Entry(
                bool viewModel,
                int token,
                string type,
                string name,
                string hash,
                Edit[] edits,
                string prefix = null,
                string postfix = null,
                string finalizer = null)
            {
                ViewModel = viewModel;
                Token = token;
                Type = type;
                Name = name;
                Hash = hash;
                Edits = edits;
                Prefix = prefix;
                Postfix = postfix;
                Finalizer = finalizer;
            }
        }

        /// <summary>
        /// Picks the entry set whose Team.Initialize entry carries the given
        /// token; null when neither set matches.
        /// </summary>
        public static Entry[] ForTeamInitializeToken(int token)
        {
            // Both tables put Team.Initialize at index 0, and only that element is compared.
            // Moving another entry to the front of either array would make this lookup compare the
            // wrong method's token. Accessing the field here also guarantees the static array
            // initializers have run. Entries148 is tried first, but its key 100676660 differs from
            // Entries157's 100676840, so the check order does not change the result for these
            // tables.
            if (token == Entries148[0].Token)
            {
                // Returns the array held by the field itself, not a copy. Every caller that passes
                // 100676660 gets the same instance.
                return Entries148;
            }
            // Entries157 lists the same 34 methods in the same order as Entries148. Apart from
            // tokens and hashes, its edits differ only in ComputeDeploymentZoneFromFormations
            // (index 117 instead of 47), SpawnTroops (index 222 with ceiling 7→18 instead of 472
            // with 8→19) and the TeamQuerySystem lambda (index 69 instead of 68).
            if (token == Entries157[0].Token)
            {
                // Worked case: 100676840 fails the first comparison against 100676660 and matches
                // here, so this table comes back.
                return Entries157;
            }
            // Any other value falls through to null, including 0 and the token of a different
            // method from either table, such as GetFormation's 100676683. Callers must treat null
            // as "no known build" before indexing the result.
            return null;
        }

        // ------------------------------------------------------------------
        // Entries148 — one entry per patched method, game methods first,
        // then the view-model methods.
        // ------------------------------------------------------------------
        public static readonly Entry[] Entries148 = new Entry[]
        {
            new Entry(
                false,
                100676660,
                "TaleWorlds.MountAndBlade.Team",
                "Initialize",
                "E115B2EB303D9E18A75D2A414EB291C761CF167F7AC6F3EE065A5A6708E63A49",
                new Edit[]
                {
                    new Edit(12, "bound", 10, 18),
                    new Edit(48, "bound", 10, 18),
                    new Edit(16, "bound", 8, 16),
                    new Edit(31, "bound", 8, 16),
                    new Edit(24, "construction", 0, 0),
                },
                prefix: "RememberExpandedTeam",
                finalizer: "RestoreTeamScope"),
            new Entry(
                false,
                100676683,
                "TaleWorlds.MountAndBlade.Team",
                "GetFormation",
                "625FED311A89C03090F482998707BD3876E1F968736D801AA38E185B6D46C846",
                new Edit[0],
                prefix: "FindFormation"),
            new Entry(
                false,
                100671574,
                "TaleWorlds.MountAndBlade.Formation",
                "GetHashCode",
                "00F07CB11F68649108143F70ACCAB12001208F3413B32D3B33E57D9C2B89426B",
                new Edit[0],
                prefix: "StableFormationHash"),
            new Entry(
                false,
                100671092,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                ".ctor",
                "0A41639FAC5FECC32F95540ABF4B086600E18F30318E80149E14BD0CA4E0DF72",
                new Edit[]
                {
                    new Edit(21, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671085,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_FootTroopCount",
                "CA2F3C750B7F00E1E25F5321080B276A2CA514C2F0FB145CC65FDAB6DF177820",
                new Edit[]
                {
                    new Edit(17, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671086,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_MountedTroopCount",
                "3283D2DD61FA49A3071EA8D931B62E6DD59F9535E7E21866EF2A4BB822ABCEB3",
                new Edit[]
                {
                    new Edit(17, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671087,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_TroopCount",
                "22C25C18772E26D23D9CAB8CE1113F86789D2E3A5FDB2BDD3375156895BEB30A",
                new Edit[]
                {
                    new Edit(22, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671096,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "ClearAddedTroops",
                "21D6103893A1F8D2C91C64D06B9627E1E5861F3D88A73B8BC74BBD6AB9A6E9E5",
                new Edit[]
                {
                    new Edit(18, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671097,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "AddTroops",
                "FD3460D716E209B7D43594CCA1605E2856DFDFC34574EFF306F934980042C4B8",
                new Edit[]
                {
                    new Edit(8, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671101,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "IsPlanSuitableForFormations",
                "38A4C99A9FAE223EA4AEDF1CE8CF3138EF19DC00B6D905C6171C91430C7F4CFC",
                new Edit[]
                {
                    new Edit(3, "bound", 11, 19),
                    new Edit(35, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671154,
                "TaleWorlds.MountAndBlade.DefaultMissionDeploymentPlan",
                "RemakeDeploymentPlan",
                "98407DAD704F07581A5E939098A74A9CE27A4639E723A7ED3AF3BA0A6972B4A0",
                new Edit[]
                {
                    new Edit(20, "bound", 11, 19),
                    new Edit(118, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671178,
                "TaleWorlds.MountAndBlade.DefaultMissionDeploymentPlan",
                "ReadSpawnEntitiesFromScene",
                "048ACC53A2A1E5EB88EDC41F7DC9CCD2E41A5A22D9137BA2D78E47BAFFD3D0AC",
                new Edit[0],
                postfix: "ExpandSceneEntries"),
            new Entry(
                false,
                100671212,
                "TaleWorlds.MountAndBlade.DefaultTeamDeploymentPlan",
                "ComputeDeploymentZoneFromFormations",
                "513C830A76233E9E89369F0CCBA45E063E71E8A7F0E0E8D4F10AB42D8EDD5E31",
                new Edit[]
                {
                    new Edit(47, "bound", 10, 19),
                }),
            new Entry(
                false,
                100671224,
                "TaleWorlds.MountAndBlade.FormationDeploymentOrder",
                ".ctor",
                "64D1D04D208F62B815149CCC072AE0A9D936DD1443A4925BC7CA8999C7B38958",
                new Edit[]
                {
                    new Edit(12, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671227,
                "TaleWorlds.MountAndBlade.FormationDeploymentOrder",
                "GetFormationClassPriority",
                "72FE623F69B70DBEB6700BEA8C19790C192E020C76EDA6F4A3CEBCCF647289B9",
                new Edit[0],
                prefix: "ExtraDeploymentPriority"),
            new Entry(
                false,
                100672547,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                ".ctor",
                "9929C9BB0F1690A3D32C4E161F6A13C7EF5DCA74C81CD63E8951FDFEC254616E",
                new Edit[]
                {
                    new Edit(27, "bound", 8, 19),
                }),
            new Entry(
                false,
                100672554,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "SpawnTroops",
                "059D55131EFA804205EB3C8E15C0633F498FAA2145FBE65FF4FF02AEF95C355C",
                new Edit[]
                {
                    new Edit(472, "bound", 8, 19),
                }),
            new Entry(
                false,
                100672562,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "ResetReinforcementSpawnedUnitCountsPerFormation",
                "1F3C742534341F992A72EA97A25E1F7651C5460F0378A6E227C892A3FDD7B532",
                new Edit[]
                {
                    new Edit(20, "bound", 8, 19),
                }),
            new Entry(
                false,
                100672549,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "GetTeamFormationsSpawnData",
                "9CC3FEEDB347FBDA0C3C9DD9DD91232F07F401997DC01D3648023A9D30DFD0A7",
                new Edit[0],
                prefix: "PlannedSpawnData"),
            new Entry(
                false,
                100667808,
                "TaleWorlds.MountAndBlade.OrderController",
                "SplitFormation",
                "67E432949418151760C7514051F3650662E2BE15F5B102EC70A12A1E122E8EAE",
                new Edit[0],
                prefix: "SplitRegular"),
            new Entry(
                false,
                100667801,
                "TaleWorlds.MountAndBlade.OrderController",
                "GetLineOrderByClass",
                "E8AFA763D9DED2F1561E3871C1ED10AAE69D529438F0265495A620C05EA48442",
                new Edit[0],
                prefix: "ExtraHorizontalPriority"),
            new Entry(
                false,
                100672493,
                "TaleWorlds.MountAndBlade.GeneralsAndCaptainsAssignmentLogic",
                "AssignBestCaptainsForTeam",
                "8935F3FF82D350D952D8146DA9B1F6978FB2ECB37B4013C4F8E4C956BADBFF85",
                new Edit[]
                {
                    new Edit(21, "bound", 8, 19),
                }),
            new Entry(
                false,
                100666897,
                "TaleWorlds.MountAndBlade.BehaviorEliminateEnemyInsideCastle",
                "DetermineMostImportantInvadingEnemyFormation",
                "B1DC781156504969014C02D1DD117DF17E8A15BC0D88E0029297955A2A03770E",
                new Edit[]
                {
                    new Edit(59, "bound", 8, 16),
                }),
            new Entry(
                false,
                100667059,
                "TaleWorlds.MountAndBlade.BehaviorSergeantMPRanged",
                "CalculateCurrentOrder",
                "DAD2ADF07602CE1BF718FA531DAC09F6D0233F5617088C5C5A61C6A209D5ADAB",
                new Edit[]
                {
                    new Edit(72, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668101,
                "TaleWorlds.MountAndBlade.TacticCharge",
                "GetTacticWeight",
                "2AB742A25BE74308086C516E839E84471D4BB22B9613FBDF7391F17A71CBE857",
                new Edit[]
                {
                    new Edit(99, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668162,
                "TaleWorlds.MountAndBlade.TacticDefendCastle",
                "CheckAndChangeState",
                "52AE810B3357E103212810F1E71BF863135184A49893079DFF420EFFD3C9A289",
                new Edit[]
                {
                    new Edit(120, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668242,
                "TaleWorlds.MountAndBlade.TacticPerimeterDefense",
                "DetermineEnemyClusters",
                "9173037866C782D09B5B35A8FA618E7B31680D974EE2E11EC53807EA530ED140",
                new Edit[]
                {
                    new Edit(163, "bound", 8, 16),
                }),
            new Entry(
                false,
                100678352,
                "TaleWorlds.MountAndBlade.TeamQuerySystem+<>c__DisplayClass106_0",
                "<.ctor>b__25",
                "5E33228F1D9B3F34109D78AF6065E8C8ADFEA3B2DFF531DBB015A2BC20D36A40",
                new Edit[]
                {
                    new Edit(68, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668246,
                "TaleWorlds.MountAndBlade.TacticPerimeterDefense",
                "ArrangeDefenseFronts",
                "5D987EA8C81070B701B5EBCA70C94FD8C8583E38A0F58B33A5C7EDA0E1D5183A",
                new Edit[]
                {
                    new Edit(30, "bound", 8, 16),
                    new Edit(72, "bound", 8, 16),
                }),
            new Entry(
                true,
                100663836,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.MissionOrderTroopControllerVM",
                ".ctor",
                "3767A5513F766709314E631D2F3DA754D4C3FB8EE31EE56F041A479645E7FD02",
                new Edit[]
                {
                    new Edit(50, "bound", 8, 16),
                    new Edit(26, "ordinalArgument", 0, 0),
                }),
            new Entry(
                true,
                100664416,
                "TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle.OrderOfBattleVM",
                "Initialize",
                "65830AD1C15E5A0BB65211C7C19513E18E7DDA53F8D8E97D84C1086D73E39863",
                new Edit[]
                {
                    new Edit(238, "captainOrdinal", 0, 0),
                },
                postfix: "ArrangeDeploymentGroups"),
            new Entry(
                true,
                100664108,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.OrderTroopItemVM",
                ".ctor",
                "6975DCF07CEF0D617A2E9B6AF4D8B5AA4785A5C2C25259869D1A4A723761678A",
                new Edit[0],
                postfix: "NameOrderGroup"),
            new Entry(
                true,
                100664250,
                "TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle.OrderOfBattleFormationItemVM",
                "RefreshFormation",
                "371660A7693A32C0BC801D736390FA65C2ABFAAB3653271FCB49B5C845EF87A7",
                new Edit[0],
                postfix: "NameDeploymentGroup"),
            new Entry(
                true,
                100663955,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.MissionOrderVM",
                "OnTroopFormationSelected",
                "73E42267D6B8BCD79B75B9F2D9D4642183284F0C6D03A3A0140A2D806C1BAA7A",
                new Edit[0],
                prefix: "AlternateGroupKey"),
        };

        // ------------------------------------------------------------------
        // Entries157 — the same methods for the other game build, game
        // methods first, then the view-model methods.
        // ------------------------------------------------------------------
        public static readonly Entry[] Entries157 = new Entry[]
        {
            new Entry(
                false,
                100676840,
                "TaleWorlds.MountAndBlade.Team",
                "Initialize",
                "91606C5C8456E272F863150981FC54D9EC2EA35CF77ADBFB2FF5BF2EB680F756",
                new Edit[]
                {
                    new Edit(12, "bound", 10, 18),
                    new Edit(48, "bound", 10, 18),
                    new Edit(16, "bound", 8, 16),
                    new Edit(31, "bound", 8, 16),
                    new Edit(24, "construction", 0, 0),
                },
                prefix: "RememberExpandedTeam",
                finalizer: "RestoreTeamScope"),
            new Entry(
                false,
                100676863,
                "TaleWorlds.MountAndBlade.Team",
                "GetFormation",
                "96022528A04C30B88D66AE599140FE57182380F9809C44C3545D98A265FFBD8F",
                new Edit[0],
                prefix: "FindFormation"),
            new Entry(
                false,
                100671680,
                "TaleWorlds.MountAndBlade.Formation",
                "GetHashCode",
                "CA1D2D6988B14C509C1DBFE9E9612DA5EA3954111FF0654BD33F08FC730ACE9F",
                new Edit[0],
                prefix: "StableFormationHash"),
            new Entry(
                false,
                100671186,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                ".ctor",
                "668F2FE50509C6BF7BC3C649152D55C35058A6B0211F4D5E9B555785C02328DD",
                new Edit[]
                {
                    new Edit(21, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671179,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_FootTroopCount",
                "32C7E2EC546E39F70E7EE7F6FF9158DF6089060DB7A934DA74413503395E6894",
                new Edit[]
                {
                    new Edit(17, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671180,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_MountedTroopCount",
                "BDEA9E1C2698B32B426C7E79868DBE3400DA867F96620EF11861FE36E438698A",
                new Edit[]
                {
                    new Edit(17, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671181,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "get_TroopCount",
                "CA8B2DC852803B6A243F9C82299E5CFFCA6A96A1E137F71A6D48AFF420CD4B78",
                new Edit[]
                {
                    new Edit(22, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671190,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "ClearAddedTroops",
                "12DCA98AACC9D3874FD39F5C41AB485EE52BC14AA8B7EAF0A29A535480AE378D",
                new Edit[]
                {
                    new Edit(18, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671191,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "AddTroops",
                "A50258DD89A0D6D37D74CCC65D851793962BD01D145EBAF1984E47484A526DBE",
                new Edit[]
                {
                    new Edit(8, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671196,
                "TaleWorlds.MountAndBlade.DefaultDeploymentPlan",
                "IsPlanSuitableForFormations",
                "3860F1E90BD6FC46BEAB4AAB8CDAA419A2325FC38002C77550A857529F7A1F01",
                new Edit[]
                {
                    new Edit(3, "bound", 11, 19),
                    new Edit(35, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671250,
                "TaleWorlds.MountAndBlade.DefaultMissionDeploymentPlan",
                "RemakeDeploymentPlan",
                "12D7837F7BA3149ADC20132BA6CA2D0785B7F2E861A1744153D7612379B363D6",
                new Edit[]
                {
                    new Edit(20, "bound", 11, 19),
                    new Edit(118, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671275,
                "TaleWorlds.MountAndBlade.DefaultMissionDeploymentPlan",
                "ReadSpawnEntitiesFromScene",
                "03EE6F64D8AD8979C4102F91D63E7128C47E86CEB803143C87774A4515E572DD",
                new Edit[0],
                postfix: "ExpandSceneEntries"),
            new Entry(
                false,
                100671312,
                "TaleWorlds.MountAndBlade.DefaultTeamDeploymentPlan",
                "ComputeDeploymentZoneFromFormations",
                "296BED960AFA3DD7CBD23B03FCF051F1058D4B0DD84CF01E359DCAB9CADE0D8D",
                new Edit[]
                {
                    new Edit(117, "bound", 10, 19),
                }),
            new Entry(
                false,
                100671323,
                "TaleWorlds.MountAndBlade.FormationDeploymentOrder",
                ".ctor",
                "B49A3AD3AC3AB695940CC9DC35ED91D132563781DFB1C92D05A2DF583194FFB5",
                new Edit[]
                {
                    new Edit(12, "bound", 11, 19),
                }),
            new Entry(
                false,
                100671326,
                "TaleWorlds.MountAndBlade.FormationDeploymentOrder",
                "GetFormationClassPriority",
                "72FE623F69B70DBEB6700BEA8C19790C192E020C76EDA6F4A3CEBCCF647289B9",
                new Edit[0],
                prefix: "ExtraDeploymentPriority"),
            new Entry(
                false,
                100672657,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                ".ctor",
                "621E0AC091A536E780DA9DF1742625AA0479113E7EDDA297B3109227EE7700E5",
                new Edit[]
                {
                    new Edit(27, "bound", 8, 19),
                }),
            new Entry(
                false,
                100672664,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "SpawnTroops",
                "48AD429607656426DF9862C21A2DE9887438B8BA56D3584B024266BDE685492D",
                new Edit[]
                {
                    new Edit(222, "bound", 7, 18),
                }),
            new Entry(
                false,
                100672672,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "ResetReinforcementSpawnedUnitCountsPerFormation",
                "F0C4AE01EDDE05C96137A2F6D53EE0E03C3B4A98597BB62C7B562B6F80C29EED",
                new Edit[]
                {
                    new Edit(20, "bound", 8, 19),
                }),
            new Entry(
                false,
                100672659,
                "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
                "GetTeamFormationsSpawnData",
                "CCBC52222EA3C005EA48A6A40E54FC904C3D46764A455161E4B8726861C5221F",
                new Edit[0],
                prefix: "PlannedSpawnData"),
            new Entry(
                false,
                100667839,
                "TaleWorlds.MountAndBlade.OrderController",
                "SplitFormation",
                "926A16F17F9E51809E3AFC4CCA95215897AE227BF90D6823552C35897BB32F51",
                new Edit[0],
                prefix: "SplitRegular"),
            new Entry(
                false,
                100667832,
                "TaleWorlds.MountAndBlade.OrderController",
                "GetLineOrderByClass",
                "F25F4EBFB157377B1AB02D67F38B39509F2D5BADBA41067E096B71F3016815E1",
                new Edit[0],
                prefix: "ExtraHorizontalPriority"),
            new Entry(
                false,
                100672603,
                "TaleWorlds.MountAndBlade.GeneralsAndCaptainsAssignmentLogic",
                "AssignBestCaptainsForTeam",
                "57A6000905CF0BB93AD7DC56638B801B6BC2A36AA66409C93C150652481DC242",
                new Edit[]
                {
                    new Edit(21, "bound", 8, 19),
                }),
            new Entry(
                false,
                100666928,
                "TaleWorlds.MountAndBlade.BehaviorEliminateEnemyInsideCastle",
                "DetermineMostImportantInvadingEnemyFormation",
                "F63BC4E6DAB46A8EF053E4C3BE4A89597357C99D31CDB60711D11B211F45C544",
                new Edit[]
                {
                    new Edit(59, "bound", 8, 16),
                }),
            new Entry(
                false,
                100667090,
                "TaleWorlds.MountAndBlade.BehaviorSergeantMPRanged",
                "CalculateCurrentOrder",
                "C7AF9FA60428C19D9FD9B7B062E554554DE6BECD1C30CD180A0C67027A291E94",
                new Edit[]
                {
                    new Edit(72, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668132,
                "TaleWorlds.MountAndBlade.TacticCharge",
                "GetTacticWeight",
                "695982E416F630088CBE55C369992C6F87F125C0D15A1D05A1616C99FB53DCAA",
                new Edit[]
                {
                    new Edit(99, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668193,
                "TaleWorlds.MountAndBlade.TacticDefendCastle",
                "CheckAndChangeState",
                "A4579D4A6D57AC38BC1DF688684FEF0BBEE5C04D3668806F237CD571C7B852C7",
                new Edit[]
                {
                    new Edit(120, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668273,
                "TaleWorlds.MountAndBlade.TacticPerimeterDefense",
                "DetermineEnemyClusters",
                "476E837239A93392DBF7C82BA23E36A227498049165162C3DF3625B82884309C",
                new Edit[]
                {
                    new Edit(163, "bound", 8, 16),
                }),
            new Entry(
                false,
                100678552,
                "TaleWorlds.MountAndBlade.TeamQuerySystem+<>c__DisplayClass106_0",
                "<.ctor>b__25",
                "9F31922FF9F41F177D4359918ED5324E8676EC038A05FA2F69C0F3F7C1E61679",
                new Edit[]
                {
                    new Edit(69, "bound", 8, 16),
                }),
            new Entry(
                false,
                100668277,
                "TaleWorlds.MountAndBlade.TacticPerimeterDefense",
                "ArrangeDefenseFronts",
                "EEC0DA5D20427296A0258070ACA701080E72272FC2A215415FD396235CA13D59",
                new Edit[]
                {
                    new Edit(30, "bound", 8, 16),
                    new Edit(72, "bound", 8, 16),
                }),
            new Entry(
                true,
                100663803,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.MissionOrderTroopControllerVM",
                ".ctor",
                "5DEB93EE8BE443A2F4BAA90D4C677F096DA051998FBCC3DED821CBEEAC89015B",
                new Edit[]
                {
                    new Edit(50, "bound", 8, 16),
                    new Edit(26, "ordinalArgument", 0, 0),
                }),
            new Entry(
                true,
                100664361,
                "TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle.OrderOfBattleVM",
                "Initialize",
                "9810CEC3AD1CF8634403738EAE73E7FCCEA856B903F9E4516BD666F677372342",
                new Edit[]
                {
                    new Edit(238, "captainOrdinal", 0, 0),
                },
                postfix: "ArrangeDeploymentGroups"),
            new Entry(
                true,
                100664053,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.OrderTroopItemVM",
                ".ctor",
                "B6EC33369FCF9FC1A4B0D8B6E9D7492BA5E395F55D853083C7B143AA2E203086",
                new Edit[0],
                postfix: "NameOrderGroup"),
            new Entry(
                true,
                100664195,
                "TaleWorlds.MountAndBlade.ViewModelCollection.OrderOfBattle.OrderOfBattleFormationItemVM",
                "RefreshFormation",
                "EB5142C8A5D7B0C0D61F712CEF948101DA01640AC9691473F8E3EC010F05F331",
                new Edit[0],
                postfix: "NameDeploymentGroup"),
            new Entry(
                true,
                100663919,
                "TaleWorlds.MountAndBlade.ViewModelCollection.Order.MissionOrderVM",
                "OnTroopFormationSelected",
                "C89FDEC22F2F2747E3ABD9E54445460724E9550D3BAFDC08FFAD7A01F26C7580",
                new Edit[0],
                prefix: "AlternateGroupKey"),
        };
    }
}
