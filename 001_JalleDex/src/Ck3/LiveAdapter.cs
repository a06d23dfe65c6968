/*
 * Immutable records describe a regiment as read from a running game and a rite as a tag-and-name
 * pair, with the regiment's computed members deriving its totals from an optional list of sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Ck3 {
    public sealed record LiveRegiment(int Handle, long Address, RegimentKind Kind, int Men, int MaxMen, string? TypeKey = null, string? BaseTypeKey = null, int KnightHandle = -1, string? KnightName = null, int? KnightProwess = null, bool? KnightFemale = null, string? KnightNickname = null, string KnightOf = "", long Vtable = 0, string KnightHonorific = "", bool? KnightLanded = null, IReadOnlyList<LiveMaster>? Sources = null, string? KnightHouse = null, string? KnightDynasty = null, string? KnightNicknameKey = null, string? KnightCultureKey = null, int? KnightWoundRank = null, IReadOnlyList<string>? KnightMaimings = null, bool FromSideOnly = false, int? KnightAge = null, IReadOnlyList<string>? KnightTraits = null, int? KnightMartial = null, bool Stationed = false, JalleDex.Core.Contract.RequestCharacterSheet? KnightSheet = null, LiveRite? KnightRite = null) {
        public bool IsLevy => Kind == RegimentKind.Levy;
        /// <summary>
        /// A null Sources becomes an empty array, so MasterMen sums to 0 instead of throwing.
        /// </summary>
        public IReadOnlyList<LiveMaster> Masters => Sources ?? Array.Empty<LiveMaster>();
        /// <summary>
        /// Sources of 300 and 200 men give 500.
        /// </summary>
        public int MasterMen => Masters.Sum(m => m.Men);
        /// <summary>
        /// An empty Sources list counts as unresolved, the same as null.
        /// </summary>
        public bool MastersResolved => Masters.Count > 0;
    }
    public sealed record LiveRite(string Tag, string Name);
}
