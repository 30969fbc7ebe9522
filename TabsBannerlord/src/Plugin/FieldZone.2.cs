using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// One named patch of ground a side deploys on.
/// </summary>
internal sealed class FieldZone
{
    public string Id;
    public BattleSide Side;
    /// <summary>Where it stands.</summary>
    public Vector3 Center;
    /// <summary>Direction the zone faces.</summary>
    public Vector3 Forward;
    /// <summary>
    /// Kept next to Forward as its own text.
    /// </summary>
    public string Direction;
    public bool Searched;
}
