/*
 * Two enums: a change to apply to battle sounds, and the state those sounds are in.
 */
namespace JalleDex.Core.Combat
{
    public enum BattleSoundsChange { None, Write, Remove }
    public enum BattleSoundsState { On, NotLoaded, StandingDown }
}
