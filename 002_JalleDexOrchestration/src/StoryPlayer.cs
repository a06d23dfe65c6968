using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// The save's own player character, identified by Handle.
/// </summary>
public sealed record StoryPlayer(int Handle, string Name, string Dynasty = null, string House = null)
{
    /// <summary>
    /// Builds the player from the given handle and name, taking dynasty and house from the battle's
    /// commanders and knights, or else from the realm the player owns.
    /// </summary>
    /// <remarks>
    /// Engine display names are not canonical identity. <see cref="Ck3Character.Handle"/> is, so characters
    /// and realms are matched by handle only, never by name.
    /// </remarks>
    public static StoryPlayer Of(int? handle, string name, Ck3Battle battle)
    {
        // Without a handle or with a blank name there is no player, so null is returned.
        if (handle is not {} who || string.IsNullOrWhiteSpace(name)) return null;
        // Attacker before defender, commanders before knights; the first handle match wins. A null
        // battle leaves both lookups empty.
        Ck3Character character = (battle == null ? [] : new[] { battle.Attacker, battle.Defender })
            .SelectMany(side => side.Commanders.Concat(side.Knights)).FirstOrDefault(c => c.Handle == who);
        Ck3Realm realm = (battle == null ? [] : new[] { battle.Attacker, battle.Defender })
            .SelectMany(side => side.Realms).FirstOrDefault(r => r.OwnerHandle == who);

        // Blank text counts as absent so the realm fallback still applies.
        static string Named(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Dynasty and house fall back separately, so they can come from different sources.
        return new StoryPlayer(who, name.Trim(),
            Named(character?.Dynasty) ?? Named(realm?.RulerDynasty),
            Named(character?.House) ?? Named(realm?.RulerHouse));
    }
}

/// <summary>
/// One combatant on one named side of a battle.
/// </summary>
public sealed record StoryMember(string Name, SideRole Side, bool IsChampion, bool IsYou);
