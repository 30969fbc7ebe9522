/*
 * A settlement and its recruit slots. A settlement holds its owner, position, prosperity, security
 * and loyalty, food, militia, garrison and prisoner rosters, and hideout spawning data.
 */
namespace TabsBannerlord.Core.State;

using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

public sealed class RecruitSlot
{
    public bool Available;
    public string UnitId = "";
    public string ProviderId = "";
    /// <summary>
    /// The relation needed before this slot can be recruited.
    /// </summary>
    public int RequiredRelation;
}

public sealed class Settlement : IEntity
{
    public string Id { get; set; } = "";
    public string Name = "";
    public SettlementType Type;
    public string CultureId = "";
    /// <summary>
    /// A second culture drifting in under its owner, and its share of recruits (0 to 0.25).
    /// </summary>
    public string MixedCultureId = "";
    public double MixedCultureShare;
    public string OwnerClanId = "";
    public string BoundTo = "";
    public string Product = "";
    public Vec2 Position;
    /// <summary>
    /// New settlements start at prosperity 500 and security and loyalty 60.
    /// </summary>
    public double Prosperity = 500;
    public double Security = 60;
    public double Loyalty = 60;
    public int WallLevel;
    public MarketState Market=new();
    public double FoodStock;
    public bool FoodInMarket;
    public double FoodPart;
    public SettlementManagementState Management=new();
    public int Militia;
    public int WoundedMilitia;
    public VillageRecoveryState VillageRecovery=new();
    public int StarvingDays;
    public TroopRoster Garrison = new();
    public TroopRoster Prisoners = new();
    public List<RecruitSlot> Recruits = new();
    public bool HideoutActive = true;
    public string BanditClanId = "";
    /// <summary>
    /// -1 marks that no spawn day has been recorded yet.
    /// </summary>
    public long LastSpawnDay = -1;

    public double Unrest;

    /// <summary>
    /// -1 marks that no stats day has been recorded yet.
    /// </summary>
    public long StatsDay=-1;
}
