/*
 * A melee team: its key, an optional captain and an optional member list.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

public sealed record Ck3MeleeTeam(string Key, Ck3EventCharacter? Captain, IReadOnlyList<Ck3EventCharacter>? Members);
