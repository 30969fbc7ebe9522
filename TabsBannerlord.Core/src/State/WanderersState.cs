namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;

/// <summary>Where a wanderer is heading, and when they leave the tavern they are in.</summary>
public sealed class WandererPlan
{
    public long LeaveDay;
    public string FromId = "";
    public string DestinationId = "";
    public long ArriveMinute;

    /// <summary>On the road: departure sets the destination and arrival clears it.</summary>
    public bool Travelling => !string.IsNullOrEmpty(DestinationId);
}

public sealed class WanderersState
{
    /// <summary>Set once the day-0 tavern fill has run.</summary>
    public bool Started;
    public long NextArrivalDay;
    /// <summary>Plans by hero id.</summary>
    public SortedDictionary<string, WandererPlan> Plans = new(StringComparer.Ordinal);
}
