/*
 * Catalogues the engine builds this code knows, one immutable instance per build, found by the
 * SHA-256 digest of the engine file through For. Each instance holds the image size, relative
 * virtual addresses, expected prologue bytes, embedded table resource names and three nested value
 * groups. The planners read these values to build byte edits: the renderer capacity plan reads
 * RendererResource and RendererInstructionCount, and the session guard plan reads
 * SessionRecorders, SessionNativeSetterRva and SessionGameTypeRva. Instances exist only through
 * the private constructor, called by the two static build properties, and All lists them newest
 * first.
 */
namespace JalleDex.Core.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class BannerlordEngine
    {
        /// <summary>
        /// Label shared by the first three animation site entries of each build; the last three use
        /// AnimationHigh.
        /// </summary>
        private const string AnimationLow = "animation.low.coefficient_binding";
        private const string AnimationHigh = "animation.high.coefficient_binding";

        /// <summary>
        /// Arguments follow the private constructor's parameter order, so inserting or reordering a
        /// parameter silently shifts every value after it. The two six-entry arrays fill
        /// AnimationSites and SessionRecorders, and the last three objects fill Managed,
        /// InputBridge and Dismemberment.
        /// </summary>
        public static BannerlordEngine V148 { get; } = new(
            "1.4.8", "2A5E0E0B15513EBB7052D747A621B82C50EE834553EBA283B33BBBC33766E12A",
            15507456, 1657, 7312304, "JalleDex.BannerlordCapacity.tsv",
            "JalleDex.BannerlordRendererCapacity.tsv", 57, 7389638, 6647250, 6647267, 558780, 563448,
            new[] {
                new Entry(2011554, "f30f5915a2029400", AnimationLow),
                new Entry(2011562, "f30f581576099400", AnimationLow),
                new Entry(2011573, "f30f5905b7079400", AnimationLow),
                new Entry(2011762, "f30f591546009400", AnimationHigh),
                new Entry(2011770, "f30f58152a089400", AnimationHigh),
                new Entry(2011781, "f30f59054b079400", AnimationHigh)
            }, 14311892, 7408640, 7408656,
            new[] {
                new Entry(7368240, "488b0d09f46900", "restart"),
                new Entry(7379072, "40554883ec50", "process_until_time"),
                new Entry(7379552, "4881ec38020000", "start"),
                new Entry(7379712, "4881ec68020000", "snapshot"),
                new Entry(7379952, "4c8bdc5657", "backup_to_file"),
                new Entry(7380128, "40534883ec50", "restore_from_file")
            }, 14249240, true,
            new("19387F31557FF840D14F378F6BBDF1D58FCFF406AB9FF2294DFBB3E49A50B87E",
                "BFD5DB82D92F75EF15A5EB9A9F0C9391412566933193122DB1684019ED704D68",
                "A002A6F094B01912306814F3979C8A249ABCFC05A874DCC3352B26F23DFEF080",
                "715C717C271D8B35FED8FC10EFB43B73231EF69D9EE73DEB5DBB0A7723D6F54A",
                "B392461201996AEC3DC5B7B3B0A4F57918F712681D3D6C32BC398DF633662174",
                "80A0E318C19476E302C314A9D4CDCFA905B17FBDCF3A2946DB043FD5CAC42275"),
            new("CF56BA1BE2C8D03D4BC22A38D6A89F465844D5DCED825598584853B956B8098D",
                6241360, 6242999, 6241602, 6242022, 6242960, 6045861, 6045972,
                "37A604CB7054EE154DD6D66849775AB0BB3CBE38743BF12A7D6152321D9CE694",
                "919F595F0151EC7C9C9E98B66A6F6A6670F7BCE1B5B3D181AE6E9B5428FFE6A4",
                "DD741C6F0C30816012E5154F579887E34A210491CA4035EDE4F15E1CA514961F",
                "54A7FBAFD187A67873A3F0797F2B020067A1D6C070AD00C9BF4817410A6F3CC7",
                "620FFECEA47C4EF98CF4C922E07EF239165647BEF170C17EE50B886B28DC3867",
                7373760, 6043600, 14297456, 14297640),
                new("2EDCA90AC46A4D059DF5A2F8B937F6AA4FCD0DE0DE97080C5A7997EC92A93A88",
                "<GetAllMeshes>d__57",
                "120F0995954A2BDB9C34201B020AC3D25331793AAEA6AF0296A6CB3F54B4ADBE",
                159)
            );

        /// <summary>
        /// Same layout as V148 with different addresses and bytes; NeedsShaderCacheRepair is false
        /// here and true for V148.
        /// </summary>
        public static BannerlordEngine V157 { get; } = new(
            "1.5.7", "27DF81F6A94555BED79D9BD9A61BF523B64066E5FDB0DD9AC69D9EDED20BBC26",
            15544320, 1671, 7237728, "JalleDex.Bannerlord157Capacity.tsv",
            "JalleDex.Bannerlord157RendererCapacity.tsv", 57, 7315062, 6577314, 6577331, 434620, 439288,
            new[] {
                new Entry(1894402, "f30f59153e149600", AnimationLow),
                new Entry(1894410, "f30f58150a1b9600", AnimationLow),
                new Entry(1894421, "f30f590557199600", AnimationLow),
                new Entry(1894610, "f30f5915de119600", AnimationHigh),
                new Entry(1894618, "f30f5815c2199600", AnimationHigh),
                new Entry(1894629, "f30f5905eb189600", AnimationHigh)
            }, 14349956, 7333456, 7333472,
            new[] {
                new Entry(7293664, "488b0d09ac6b00", "restart"),
                new Entry(7304496, "40554883ec50", "process_until_time"),
                new Entry(7304976, "4881ec38020000", "start"),
                new Entry(7305136, "4881ec68020000", "snapshot"),
                new Entry(7305376, "4c8bdc5657", "backup_to_file"),
                new Entry(7305552, "40534883ec50", "restore_from_file")
            }, 14287200, false,
            new("EAEC5C773AC9E936670790B16333BC765F949629B6D10ECD5CF5EA2346BB2406",
                "FA7667FC9FE108F576B3E6BFEEE35402468E2A40D7BCED7D1658F3F8BD150574",
                "637C87F2233AE029EA47BC4697438B99F8B21EF16746DFA8A9664C90C9F2A409",
                "194166550F62BC1C8737534DBB0D10096B4465259F41D4DC36C92CE35EE9F0B7",
                "A1C7B3AF4B487CBB3096E90C3E775E25B53F5FA71B1F23C402F740AA5A44F061",
                "CB0FD51974F8FFE34F059F490A274B34890009040D64378B28A76929A25A1655"),
            new("E412573E85ACB48F2E1DB89F4BD5601327EB87B326C6AB4CB4DA4954D36FA42C",
                6163184, 6164823, 6163426, 6163846, 6164784, 5967125, 5967236,
                "4030A0F1FC44C4790B56294730A4BCBC05E81C89E77F324F0F514D6C32479A3A",
                "3A01E454538CA3E1031FD964F50804C79168345749B2082CC3624EE2798CADBB",
                "427E98085723868AB3E504F7583EC57401BAF8767A96C3A4FD22F050BB429372",
                "B829C8601A9D2841E3037ED0AE1133EC1060F86048A323AB7A940D43A22FD1CE",
                "09CFAD6BFC4268199F099346DCE7128729D6D680333BDFED7F2EF133068A303B",
                7299184, 5964864, 14335416, 14336216),
                new("19D361A305FFF3C24B39B9C702506CE6535B50EA0407F927D2A9BAE2924D6153",
                "<GetAllMeshes>d__57",
                "42A9B09357B4E52BB852710E8D8A16EF2FB39D20B4CDF8DD8BD23767143FFF62",
                159)
            );
        /// <summary>Every reviewed build, newest first.</summary>
        public static IReadOnlyList<BannerlordEngine> All { get; } = Array.AsReadOnly(new[] {
            V157, V148
        });
        /// <summary>The build whose file digest matches, or null when
        /// this build is not reviewed against it.</summary>
        public static BannerlordEngine For(string sha256)
            => string.IsNullOrWhiteSpace(sha256)
                ? null
                : All.FirstOrDefault(e =>
                    string.Equals(e.Sha256, sha256, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Used in planner error messages, giving text such as "Bannerlord 1.5.7".
        /// </summary>
        public override string ToString() => "Bannerlord " + this.Name;

        /// <summary>
        /// One code site of a build: its relative address, the bytes expected there, parsed from
        /// hex once at construction, and a label.
        /// </summary>
        public sealed class Entry
        {
            public int Rva { get; }
            public byte[] Prologue { get; }
            public string Name { get; }

            public Entry(int rva, string prologue, string name)
            {
                // Non-positive RVAs and blank or odd-length hex throw ArgumentException; the name
                // is not checked and may be null. Non-hex characters pass this test and fail later
                // in Convert.ToByte with a FormatException.
                if (rva <= 0 || string.IsNullOrWhiteSpace(prologue) || prologue.Length % 2 != 0)
                {
                    throw new ArgumentException("A reviewed function entry needs an RVA and its prologue.");
                }

                this.Rva = rva;
                // The byte array is handed out as is, so callers that change bytes must copy it
                // first, as the session guard plan does with Clone.
                this.Prologue = Hex(prologue);
                this.Name = name;
            }

            /// <summary>
            /// Each pair of characters becomes one base-16 byte in order, so "0a1b" gives 0x0A,
            /// 0x1B; letter case does not matter.
            /// </summary>
            private static byte[] Hex(string value)
            {
                var bytes = new byte[value.Length / 2];
                for (var i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
                }

                return bytes;
            }
        }

        /// <summary>
        /// Per-build values grouped for the input bridge, stored exactly as passed with no
        /// validation.
        /// </summary>
        public sealed class ReliefValues
        {
            public string AgentOnAIInputSetIl { get; }
            public int InputFunctionRva { get; }
            public int InputFunctionEndRva { get; }
            public int SiteRva { get; }
            public int JoinRva { get; }
            public int JoinSkipRva { get; }
            public int CallerARva { get; }
            public int CallerBRva { get; }

            public string MissionCurrentGetterIl { get; }
            public string MissionCurrentSetterIl { get; }
            public string MissionCurrentTimeIl { get; }
            public string MissionInitializeIl { get; }
            public string MissionTickAdapterIl { get; }
            public int MissionTickStubRva { get; }
            public int MissionTickRva { get; }
            public int CallbackTableRva { get; }
            public int LibraryCallbacksRva { get; }

            public ReliefValues(string agentOnAIInputSetIl, int inputFunctionRva,
                int inputFunctionEndRva, int siteRva, int joinRva, int joinSkipRva,
                int callerARva, int callerBRva, string missionCurrentGetterIl,
                string missionCurrentSetterIl, string missionCurrentTimeIl,
                string missionInitializeIl, string missionTickAdapterIl, int missionTickStubRva,
                int missionTickRva, int callbackTableRva, int libraryCallbacksRva)
            {
                this.AgentOnAIInputSetIl = agentOnAIInputSetIl;
                this.InputFunctionRva = inputFunctionRva;
                this.InputFunctionEndRva = inputFunctionEndRva;
                this.SiteRva = siteRva;
                this.JoinRva = joinRva;
                this.JoinSkipRva = joinSkipRva;
                this.CallerARva = callerARva;
                this.CallerBRva = callerBRva;
                this.MissionCurrentGetterIl = missionCurrentGetterIl;
                this.MissionCurrentSetterIl = missionCurrentSetterIl;
                this.MissionCurrentTimeIl = missionCurrentTimeIl;
                this.MissionInitializeIl = missionInitializeIl;
                this.MissionTickAdapterIl = missionTickAdapterIl;
                this.MissionTickStubRva = missionTickStubRva;
                this.MissionTickRva = missionTickRva;
                this.CallbackTableRva = callbackTableRva;
                this.LibraryCallbacksRva = libraryCallbacksRva;
            }

            /// <summary>
            /// Returns JoinRva; JoinSkipRva is a separate value and is not what this property
            /// gives.
            /// </summary>
            public int SkipRva => this.JoinRva;
            /// <summary>
            /// End minus start in bytes; for V148 that is 6242999 - 6241360 = 1639.
            /// </summary>
            public int InputFunctionSize => this.InputFunctionEndRva - this.InputFunctionRva;
            public byte[] MissionTickStub
            {
                get
                {
                    // Builds an x86 relative jump, opcode 0xE9, whose 32-bit displacement counts
                    // from the end of the five-byte stub. For V148: 6043600 - (7373760 + 5) =
                    // -1330165, a backward jump. BitConverter writes the bytes in host order,
                    // which is little-endian on x86 and x64, and checked throws OverflowException
                    // if the difference leaves the int range. Each read allocates a new array.
                    var stub = new byte[5];
                    stub[0] = 0xE9;
                    Array.Copy(BitConverter.GetBytes(checked(this.MissionTickRva
                        - (this.MissionTickStubRva + 5))), 0, stub, 1, 4);
                    return stub;
                }
            }
        }

        /// <summary>
        /// Per-build strings for six managed assemblies, stored as passed with no validation.
        /// </summary>
        public sealed class ManagedAssemblies
        {
            public string MountAndBlade { get; }
            public string Engine { get; }
            public string DotNet { get; }
            public string EngineAutoGenerated { get; }
            public string MountAndBladeAutoGenerated { get; }
            public string DotNetAutoGenerated { get; }

            public ManagedAssemblies(string mountAndBlade, string engine, string dotNet,
                string engineAutoGenerated, string mountAndBladeAutoGenerated,
                string dotNetAutoGenerated)
            {
                this.MountAndBlade = mountAndBlade;
                this.Engine = engine;
                this.DotNet = dotNet;
                this.EngineAutoGenerated = engineAutoGenerated;
                this.MountAndBladeAutoGenerated = mountAndBladeAutoGenerated;
                this.DotNetAutoGenerated = dotNetAutoGenerated;
            }
        }

        /// <summary>
        /// Per-build strings and a length for the mesh iterator, stored as passed; both shown
        /// builds use the same type name and a length of 159.
        /// </summary>
        public sealed class DismembermentValues
        {
            public string SkeletonGetAllMeshesIl { get; }
            public string MeshIteratorTypeName { get; }
            public string MeshIteratorMoveNextIl { get; }
            public int MeshIteratorMoveNextIlLength { get; }

            public DismembermentValues(string skeletonGetAllMeshesIl, string meshIteratorTypeName,
                string meshIteratorMoveNextIl, int meshIteratorMoveNextIlLength)
            {
                this.SkeletonGetAllMeshesIl = skeletonGetAllMeshesIl;
                this.MeshIteratorTypeName = meshIteratorTypeName;
                this.MeshIteratorMoveNextIl = meshIteratorMoveNextIl;
                this.MeshIteratorMoveNextIlLength = meshIteratorMoveNextIlLength;
            }
        }

        /// <summary>
        /// True for both shown builds, since each passes a ReliefValues object.
        /// </summary>
        public bool HasInputBridge => this.InputBridge != null;

        /// <summary>
        /// Stores the values without range or null checks, apart from the two arrays.
        /// </summary>
        private BannerlordEngine(string name, string sha256, int imageSize,
            int capacityInstructionCount, int capacityGetterRva, string capacityResource,
            string rendererResource, int rendererInstructionCount, int corpseSetterCeilingRva,
            int corpseRendererCapacityRva, int corpseRendererSlotPoolRva, int guardRemapSiteRva,
            int guardMatrixSiteRva, Entry[] animationSites, int sessionGameTypeRva,
            int sessionNativeGetterRva, int sessionNativeSetterRva, Entry[] sessionRecorders,
            int renderRootPointerRva, bool needsShaderCacheRepair, ManagedAssemblies managed,
            ReliefValues inputBridge, DismembermentValues dismemberment)
        {
            this.Name = name;
            this.Sha256 = sha256;
            this.ImageSize = imageSize;
            this.CapacityInstructionCount = capacityInstructionCount;
            this.CapacityGetterRva = capacityGetterRva;
            this.CapacityResource = capacityResource;
            this.RendererResource = rendererResource;
            this.RendererInstructionCount = rendererInstructionCount;
            this.CorpseSetterCeilingRva = corpseSetterCeilingRva;
            this.CorpseRendererCapacityRva = corpseRendererCapacityRva;
            this.CorpseRendererSlotPoolRva = corpseRendererSlotPoolRva;
            this.GuardRemapSiteRva = guardRemapSiteRva;
            this.GuardMatrixSiteRva = guardMatrixSiteRva;
            // Array.AsReadOnly throws on a null array and wraps it so callers cannot replace
            // entries through the list.
            this.AnimationSites = Array.AsReadOnly(animationSites);
            this.SessionGameTypeRva = sessionGameTypeRva;
            this.SessionNativeGetterRva = sessionNativeGetterRva;
            this.SessionNativeSetterRva = sessionNativeSetterRva;
            this.SessionRecorders = Array.AsReadOnly(sessionRecorders);
            this.RenderRootPointerRva = renderRootPointerRva;
            this.NeedsShaderCacheRepair = needsShaderCacheRepair;
            this.Managed = managed;
            this.InputBridge = inputBridge;
            this.Dismemberment = dismemberment;
        }

        public string Name { get; }
        public string Sha256 { get; }
        public int ImageSize { get; }
        public int CapacityInstructionCount { get; }
        public int CapacityGetterRva { get; }
        public string CapacityResource { get; }
        public string RendererResource { get; }
        /// <summary>
        /// The renderer capacity plan demands exactly this many table rows; it is 57 in both shown
        /// builds.
        /// </summary>
        public int RendererInstructionCount { get; }
        public int CorpseSetterCeilingRva { get; }
        public int CorpseRendererCapacityRva { get; }
        public int CorpseRendererSlotPoolRva { get; }
        public int GuardRemapSiteRva { get; }
        public int GuardMatrixSiteRva { get; }
        public IReadOnlyList<Entry> AnimationSites { get; }
        /// <summary>
        /// Target of the RIP-relative store that the session guard plan rebuilds in the game-type
        /// setter.
        /// </summary>
        public int SessionGameTypeRva { get; }
        public int SessionNativeGetterRva { get; }
        public int SessionNativeSetterRva { get; }
        /// <summary>
        /// Each entry becomes one session guard edit, and the setter adds one more.
        /// </summary>
        public IReadOnlyList<Entry> SessionRecorders { get; }
        public int RenderRootPointerRva { get; }
        public bool NeedsShaderCacheRepair { get; }
        public ManagedAssemblies Managed { get; }
        public ReliefValues InputBridge { get; }
        public DismembermentValues Dismemberment { get; }
    }
}
