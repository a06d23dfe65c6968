/*
 * Pairs a duellist's hero with its side, both request contract types.
 */
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    public sealed record Duellist(RequestHero Hero, RequestSide Side);
}
