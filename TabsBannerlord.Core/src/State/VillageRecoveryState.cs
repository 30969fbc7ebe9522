namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;

/// <summary>
/// A village's recovery from raids. Damage runs 0 to 100; days and minutes are -1 until the
/// thing has happened.
/// </summary>
public sealed class VillageRecoveryState
{
    public bool Initialized;
    public int Damage;
    public long LastRecoveryDay = -1;
    public long LastAidDay = -1;
    public long LastPlayerRaidDay = -1;
    public long LastRaidMinute = -1;
    /// <summary>Fractional production carried between days, by good id.</summary>
    public SortedDictionary<string, double> ProductionRemainders = new(StringComparer.Ordinal);
}
