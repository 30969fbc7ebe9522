namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

/// <summary>One party on one leg of a movement order.</summary>
public struct MoveSegment
{
    /// <summary>
    /// This identifies the party that moves from From to To on this leg.
    /// </summary>
    public string PartyId;
    public Vec2 From;
    public Vec2 To;
}
