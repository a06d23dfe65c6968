/*
 * Remembers, per character object, whether it was cloned from a levy or men-at-arms source, and
 * answers per-character and per-group questions from that record. BindClone writes the kind and an
 * optional base type together under one lock, which every reader and Clear also take. Entries are
 * keyed by object identity, so distinct but equal characters are tracked separately.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDex.Core.Battlefield
{
    public sealed class InfantryRegimentSources<TCharacter> where TCharacter : class
    {
        private readonly object _gate = new object();
        private readonly Dictionary<TCharacter, InfantryRegimentKind> _characters =
            new Dictionary<TCharacter, InfantryRegimentKind>(new CharacterReferenceComparer());
        /// <summary>
        /// Holds a base type only while the kind is known; otherwise BindClone stores null.
        /// </summary>
        private readonly Dictionary<TCharacter, string> _baseTypes =
            new Dictionary<TCharacter, string>(new CharacterReferenceComparer());

        /// <summary>
        /// A null formation, a null Ck3 block or any other kind maps to Unknown.
        /// </summary>
        public static Contract.TroopSourceKind SourceKind(Contract.RequestFormation formation)
        {
            if (formation?.Ck3?.Kind == Contract.TroopSourceKind.MenAtArms) return Contract.TroopSourceKind.MenAtArms;
            if (formation?.Ck3?.Kind == Contract.TroopSourceKind.Levies) return Contract.TroopSourceKind.Levies;
            return Contract.TroopSourceKind.Unknown;
        }

        public void BindClone(TCharacter character, TCharacter originalTemplate,
            string actualId, string sourceId, Contract.TroopSourceKind sourceKind,
            string baseType = null)
        {
            // Only a real clone is recorded: both objects present and distinct, and both ids
            // non-empty and ordinal-equal; otherwise state is left untouched.
            if (character == null || originalTemplate == null || ReferenceEquals(character, originalTemplate) ||
                string.IsNullOrEmpty(actualId) || string.IsNullOrEmpty(sourceId) ||
                !string.Equals(actualId, sourceId, StringComparison.Ordinal)) return;
            var kind = sourceKind == Contract.TroopSourceKind.Levies
                ? InfantryRegimentKind.Levy
                : sourceKind == Contract.TroopSourceKind.MenAtArms
                    ? InfantryRegimentKind.MenAtArms
                    : InfantryRegimentKind.Unknown;
            lock (_gate)
            {
                // Conflicting binds, such as Levy then MenAtArms, give Unknown, and once a
                // character is Unknown every later bind keeps it Unknown until Clear.
                if (_characters.TryGetValue(character, out var previous) && previous != kind) kind = InfantryRegimentKind.Unknown;
                _characters[character] = kind;
                _baseTypes[character] = kind == InfantryRegimentKind.Unknown ? null : baseType;
            }
        }

        public string BaseTypeOf(TCharacter character)
        {
            lock (_gate) return character != null && _baseTypes.TryGetValue(character, out var baseType) ? baseType : null;
        }

        public InfantryRegimentKind KindOf(TCharacter character)
        {
            lock (_gate) return character != null && _characters.TryGetValue(character, out var kind)
                ? kind : InfantryRegimentKind.Unknown;
        }

        /// <summary>
        /// Any null, unbound or Unknown member makes the result Unknown, as does an empty sequence.
        /// Otherwise [Levy, Levy] gives Levy and [Levy, MenAtArms] gives Mixed.
        /// </summary>
        public InfantryRegimentKind Classify(IEnumerable<TCharacter> characters)
        {
            if (characters == null) throw new ArgumentNullException(nameof(characters));
            lock (_gate)
            {
                var classified = InfantryRegimentKind.Unknown;
                var first = false;
                var mixed = false;
                foreach (var character in characters)
                {
                    if (character == null || !_characters.TryGetValue(character, out var kind) ||
                        kind == InfantryRegimentKind.Unknown) return InfantryRegimentKind.Unknown;
                    if (first && classified != kind) mixed = true;
                    if (!first) classified = kind;
                    first = true;
                }
                return mixed ? InfantryRegimentKind.Mixed : classified;
            }
        }

        public void Clear() { lock (_gate) { _characters.Clear(); _baseTypes.Clear(); } }

        /// <summary>
        /// Reference equality and identity hashing ignore any Equals or GetHashCode overrides on
        /// the character type.
        /// </summary>
        private sealed class CharacterReferenceComparer : IEqualityComparer<TCharacter>
        {
            public bool Equals(TCharacter x, TCharacter y) => ReferenceEquals(x, y);
            public int GetHashCode(TCharacter value) => RuntimeHelpers.GetHashCode(value);
        }
    }
}
