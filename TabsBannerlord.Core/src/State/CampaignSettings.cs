namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;

/// <summary>
/// Multipliers default to 1, meaning no change; bonuses and ease default to 0.
/// </summary>
public sealed class CampaignSettings
{
    public string Difficulty = "Hard";
    public double PersuasionEase;
    public double PlayerMapSpeedBonus;
    public double PlayerDamageTaken = 1;
    public double TroopDamageTaken = 1;
    public double DisguiseDetection = 1;
    public double AiLordStrength = 1;
    public bool FullInformation;
    public bool HeroesCanDie;
    public bool Ironman;
    public bool AiGarrisonsImprove;
    /// <summary>
    /// Upper bound on simultaneously active units.
    /// </summary>
    public int ActiveUnitBudget = 120;
    public bool PeopleAge = true;
    public bool OldAgeDeaths = true;
    public bool Births = true;
    public bool LordsMarry = true;
    public bool Rebellions = true;
    public bool RandomEvents = true;
    public int AutosaveSlots = 3;
    public double AutosaveIntervalDays = 1;
    /// <summary>
    /// World settings, each -1, 0 or 1 (see WorldSettings); StartYear 0 means no year is set.
    /// </summary>
    public int AiAggression;
    public int EconomyPace;
    public int Bandits;
    public int WorldAge;
    public int StartYear;
    /// <summary>Battle maps switched on or off against their default.</summary>
    public List<string> MapsOn = new();
    public List<string> MapsOff = new();
    /// <summary>The player's own hero names, by culture id.</summary>
    public SortedDictionary<string, HeroNameLists> HeroNames = new(StringComparer.Ordinal);
    public TroopNaming? TroopNaming;
    public bool CutScenes = true;
    public bool FireArrows;
}
