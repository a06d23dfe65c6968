namespace JalleDex.Core.Battlefield;

// keeps a look alive for a short grace window after the player
// stops asking, per team and card slot
public sealed class FeedGroups
{
    public const float GraceSeconds = 3f;

    private readonly System.Collections.Generic.Dictionary<(int Team, int CardSlot), float>
        _lastAsked = new();

    // true while asked or within the grace window after the last ask;
    // mustStop ends it at once
    public bool Look(float now, int team, int slot, bool asks, bool mustStop)
    {
        var key = (team, slot);
        // mustStop wins over asks and forgets the last ask.
        if (mustStop)
            _lastAsked.Remove(key);
        else if (asks)
        {
            // Asked at 10, this is still true at 12.9 and false from 13 on, when the entry is
            // dropped.
            _lastAsked[key] = now;
            return true;
        }
        else if (_lastAsked.TryGetValue(key, out float since) && now - since < GraceSeconds)
            return true;
        else
            _lastAsked.Remove(key);
        return false;
    }
}
