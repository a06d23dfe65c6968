namespace JalleDex.Core.Battlefield;

using System.Collections.Generic;

/// <summary>Where the feed ladder stands and how far it reaches.
/// </summary>
/// <param name="X">The ladder's X.</param>
/// <param name="Y">The ladder's start Y.</param>
/// <param name="BackX">The ladder's back X.</param>
/// <param name="BackY">The ladder's back end Y.</param>
public sealed record FeedLadder(float X, float Y, float BackX, float BackY);

/// <summary>One candidate fighter in the feed pass and whether they may take a hold.
/// </summary>
/// <param name="Id">The fighter's stable key.</param>
/// <param name="X">Its X.</param>
/// <param name="Y">Its Y.</param>
/// <param name="Free">True when it is free and able to take up a vacancy.</param>
/// <param name="Held">True when it is already being carried or mounted.</param>
/// <param name="Holdable">True when it may currently be carried or mounted at all.</param>
public sealed record FeedMan(int Id, float X, float Y, bool Free, bool Held, bool Holdable = true);

/// <summary>The aides the feed sends and releases.
/// </summary>
/// <param name="Hold">The holds to take, keyed by aide -> the fighter id it meets.</param>
/// <param name="Release">The aides to release.</param>
/// <param name="Capacity">A side-wide cap on aides fed to the front.</param>
public sealed record FeedCall(
    IReadOnlyDictionary<int, int> Hold,
    IReadOnlyList<int> Release,
    int Capacity);
