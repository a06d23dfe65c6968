namespace JalleDex.Core.Battlefield;

/// <summary>
/// What one battle may put on the field.
/// </summary>
/// <param name="AgentCapacity">The engine's agent cap the limits are taken from.</param>
/// <param name="FromRunningEngine">Whether the cap was read from the running game.</param>
/// <param name="GameRunning">Whether the game was running when the limits were resolved.</param>
/// <param name="Experimental">Whether the expanded capacity is in use.</param>
public sealed record BattleCapacityLimits(int AgentCapacity, bool FromRunningEngine, bool GameRunning, bool Experimental)
{
    /// <summary>The most a field battle may put on the field.</summary>
    public int FieldMaximum => Maximum(6000);

    /// <summary>The most a siege battle may put on the field.</summary>
    public int SiegeMaximum => Maximum(3000);

    // The ceiling, kept 40 below the engine's cap; nothing at all when the cap is 40 or less.
    private int Maximum(int ceiling) => AgentCapacity > 40 ? System.Math.Min(ceiling, AgentCapacity - 40) : 0;

    /// <summary>
    /// The limits for a battle: the plain cap of 2040 unless the capacity is expanded; the
    /// running game's own cap when its ready record is from that process and either within
    /// 2040 or a valid cap under guard version 5; otherwise 2040 while the game runs, and the
    /// launch capacity, when valid, while it does not.
    /// </summary>
    public static BattleCapacityLimits Resolve(
        bool gameRunning, bool expanded, int launchCapacity,
        BannerlordReady ready, ProcessInstanceIdentity running)
    {
        // Without expansion the cap is always 2040, whatever was launched or is running.
        if (!expanded)
        {
            return new BattleCapacityLimits(2040, false, gameRunning, false);
        }

        // The engine's own cap counts only while the game runs, the ready record comes from this
        // very process, and the cap is positive. A record left by an earlier process is ignored.
        if (gameRunning
            && ready is not null && ready.IsFrom(running)
            && ready.EngineAgentCapacity is > 0)
        {
            // Caps up to 2040 are taken as they are. Larger ones need a valid plan and guard
            // version 5.
            if (ready.EngineAgentCapacity is <= 2040
                || (JalleDex.Core.Engine.BannerlordCapacityPlan.IsValid(ready.EngineAgentCapacity.Value)
                    && ready.EngineCapacityGuardVersion == 5))
            {
                return new BattleCapacityLimits(ready.EngineAgentCapacity.Value, true, true, true);
            }
        }

        // A running game without an accepted record falls back to 2040. A game not running uses
        // the launch capacity only when it is valid.
        return gameRunning
            ? new BattleCapacityLimits(2040, false, true, true)
            : new BattleCapacityLimits(JalleDex.Core.Engine.BannerlordCapacityPlan.IsValid(launchCapacity)
                ? launchCapacity : 2040, false, false, true);
    }

    /// <summary>
    /// The nearest the limits leave an asked count, a siege battle's being the tighter:
    /// never below 200, and nothing when the ceiling itself is below 200.
    /// </summary>
    public int ClampRequest(int requested, bool siege)
    {
        var ceiling = siege ? SiegeMaximum : FieldMaximum;
        // With a cap of 2040, a siege request of 5000 gives 2000 and a request of 50 gives 200.
        // With a cap of 200, the ceiling is 160, so the result is 0.
        return ceiling < 200 ? 0 : System.Math.Max(200, System.Math.Min(requested, ceiling));
    }
}
