/*
 * Declares the scopes perks apply in, the effects a perk can have, and the kinds of access to a
 * unit.
 */
namespace TabsBannerlord.Core.Content;

using TabsBannerlord.Core.Serialization;

public enum PerkScope
{
    Personal = 0,
    Leader = 1,
    Scout = 2,
    Surgeon = 3,
    Quartermaster = 4,
    Engineer = 5,
    Governor = 6,
    ClanLeader = 7
}
/// <summary>
/// Effects take implicit values in declared order, so inserting a member shifts every later number.
/// </summary>
public enum PerkEffect
{
    HeroDamage, HeroHealth, HeroDamageTaken, Learning, TradePrices, Persuasion,
    RelationBonus, CrimeDecay, SneakChance, EscapeChance, SmithStamina,
    SmithRecovery, PartySpeed, FootSpeed, TerrainSpeed, Sight, FoodUse, Wages,
    PartySize, PrisonerLimit, Cargo, Morale, TroopDailyXp, TroopBattleXp,
    Healing, WoundSurvival, RecruitCost, UpgradeCost, Ransom, BattleRenown,
    AutoResolve, TroopDamage, TroopHealth, RaidSpeed, RaidLoot, SiegeBuild,
    Tax, GarrisonWages, Prosperity, Loyalty, Security, Militia, BuildSpeed,
    GarrisonXp, DefenderSiegeBuild, Influence, CaravanTrade
}
/// <summary>
/// NotYetAssigned is the last member, not the default; the zero value is VillageRecruit.
/// </summary>
public enum AccessKind { VillageRecruit, TownRecruit, Upgrade, Mercenary, Bandit, Discovery, Quest, LordOnly, NotYetAssigned }
