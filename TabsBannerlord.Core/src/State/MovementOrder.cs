/*
 * A party's movement order: a kind, a target id or point, and a path walked by index, plus a
 * record of the target's last seen position. AiAlternative pairs a task and detail with a score.
 */
namespace TabsBannerlord.Core.State;

using System.Collections.Generic;
using TabsBannerlord.Core.Common;

public sealed class MovementOrder
{
    public OrderKind Kind;
    public string TargetId = "";
    public Vec2 Point;
    public List<Vec2> Path = new();
    public int PathIndex;
    public Vec2 PathGoal;
    public string Reason="";
    public string ThreatId="";
    public long IssuedAtMinute;
    public Vec2 LastKnownTargetPosition;
    public bool TargetLost;

    /// <summary>
    /// False when Path is null or PathIndex has reached the end of the list.
    /// </summary>
    public bool HasPath => Path != null && PathIndex < Path.Count;
}

public sealed class AiAlternative
{
    public string Task="";
    public string Detail="";
    public double Score;
}
