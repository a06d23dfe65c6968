/*
 * Holds the outcome of an infantry approach attempt: the refusal reason, any blocking friend, the
 * available windows as minimum and maximum pairs, and the chosen centres and spots. Only this
 * assembly can set it. Reset restores no refusal, an empty window array and null for every
 * optional value.
 */
namespace JalleDex.Core.Battlefield;

using System;

public readonly record struct InfantryApproachWindow(
    float Minimum,
    float Maximum);

public sealed class InfantryApproachDiagnostic
{
    public InfantryApproachRefusal Refusal { get; internal set; }

    public int? BlockingFriendId { get; internal set; }

    public InfantryApproachWindow[] AvailableWindows { get; internal set; } =
        Array.Empty<InfantryApproachWindow>();

    public float? ContactWidth { get; internal set; }

    public float? DesiredCentre { get; internal set; }

    public float? SelectedCentre { get; internal set; }

    public Spot? Contact { get; internal set; }

    public Spot? Staging { get; internal set; }

    public Spot? Destination { get; internal set; }

    internal void Reset()
    {
        Refusal = InfantryApproachRefusal.None;
        BlockingFriendId = null;
        AvailableWindows = Array.Empty<InfantryApproachWindow>();
        ContactWidth = null;
        DesiredCentre = null;
        SelectedCentre = null;
        Contact = null;
        Staging = null;
        Destination = null;
    }
}
