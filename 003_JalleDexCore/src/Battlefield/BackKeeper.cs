/*
 * Mutable value record describing a keeper; unset optional fields mean one rider, nothing beside,
 * no place.
 */
using System.Numerics;

namespace JalleDex.Core.Battlefield;

public record struct BackKeeper(
    Spot Middle, Spot Facing, float Width, float Depth,
    int MenInMelee, bool Rides = true, int Men = 1,
    int Beside = 0, float Power = 0, float BesidePower = 0,
    bool? BesideRides = default,
    Spot? Place = default);
