namespace JalleDex.Core.Combat;

/// <summary>
/// Decides how often the soldiers of a battle shout insults and clear their
/// throats. Pure policy, so it's fully testable.
/// </summary>
public static class BattleChatter
{
    /// <summary>
    /// The insult chance per man standing, per roll, while every man on the
    /// side is still standing: one man in ten thousand.
    /// </summary>
    public const float InsultChancePerManAtDeployment = 0.0001f;

    /// <summary>
    /// The same, once at least one of a side's men has fallen: a little more
    /// often.
    /// </summary>
    public const float InsultChancePerManOnceMenFall = 0.00014f;

    /// <summary>
    /// The cough chance per man standing, per roll.
    /// </summary>
    public const float CoughChancePerMan = 0.00006f;

    /// <summary>
    /// What fraction of his full health a man must still have left for a shout
    /// to show.
    /// </summary>
    public const float HealthShareToShout = 0.15f;

    /// <summary>
    /// The chances as (insult, cough) per roll for a side of this many men, with
    /// nobody having fallen yet.
    /// </summary>
    public static (float insult, float cough) AtDeployment(int men)
    {
        // Both chances grow linearly with the number of men. For example, 500 men give 0.05 to
        // insult and 0.03 to cough per roll.
        return (men * InsultChancePerManAtDeployment, men * CoughChancePerMan);
    }

    /// <summary>
    /// The same, once a man has fallen: (insult, cough) again. A side reduced to
    /// its last man keeps the insult chance it had and no longer coughs.
    /// </summary>
    public static (float insult, float cough) AfterAManLeaves(int men, float insultBefore)
    {
        // Zero or negative counts take this branch as well as a single man.
        if (men <= 1)
        {
            return (insultBefore, 0f);
        }

        // With 500 men the insult chance rises from 0.05 to 0.07, while the cough chance stays at
        // 0.03.
        return (men * InsultChancePerManOnceMenFall, men * CoughChancePerMan);
    }

    /// <summary>
    /// Whether a man shouts: insults are on, he is
    /// <paramref name="facingAnEnemy"/>, and he has more than
    /// <see cref="HealthShareToShout"/> of his full health left.
    /// </summary>
    public static bool Shouts(bool insultsOn, bool facingAnEnemy, float health, float fullHealth)
    {
        // The health check is strictly greater. At a full health of 100, a man on 15 stays silent
        // and one on 16 can shout.
        return insultsOn
            && facingAnEnemy
            && health > fullHealth * HealthShareToShout;
    }

    /// <summary>
    /// Whether a man clears his throat, with the dice already rolled: walking or
    /// mounted.
    /// </summary>
    public static bool Coughs(bool walking, bool mounted)
    {
        // The dice are rolled beforehand, so only his movement decides; a man standing still never
        // coughs.
        return walking || mounted;
    }
}
