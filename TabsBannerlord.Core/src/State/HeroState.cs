/*
 * Core entities and id tables. Hero keeps a person's clan, fighting condition, captivity, level,
 * skills, attributes, perks and family links. Clan keeps gold, renown, influence and bandit
 * troops. Kingdom keeps its ruling clan. Skill and attribute ids are lowercase string constants
 * that key the heroes' ordinal-sorted dictionaries.
 */
namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

public sealed class Hero : IEntity
{
    /// <summary>Short description of the person.</summary>
    public string Description = "";
    /// <summary>
    /// Id is a property, unlike the other fields.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name = "";
    public string ClanId = "";
    public CharacterCreationState? Creation;
    public string CultureId = "";
    public string UnitId = "";
    public HeroOccupation Occupation = HeroOccupation.Lord;
    public double Health = 1.0;
    public HeroEquipmentState? Loadout;
    /// <summary>
    /// Health threshold below which a hero cannot fight.
    /// </summary>
    public const double FitToFight=0.5;
    /// <summary>
    /// Needs both the Active state and Health of at least 0.5; Health 0.49 gives false even for an
    /// active hero.
    /// </summary>
    public bool CanFight=>State==HeroState.Active && Health>=FitToFight;
    public long HireCost;
    public int DailyWage;
    public bool IsPlayer;
    public HeroState State = HeroState.Active;
    public string PartyId = "";
    public string SettlementId = "";
    public string CaptorPartyId = "";
    public string CaptorSettlementId = "";
    public long CaptiveSinceMinute;
    public int Level = 1;
    public long Xp;
    public int OriginAttributes;
    public int BonusFocus;
    public int OriginFocus;
    public SortedDictionary<string, int> Skills = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> SkillXp = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> SkillFocus = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> Attributes = new(StringComparer.Ordinal);
    public List<string> Perks = new();
    public SortedDictionary<string, double> SkillXpRemainders = new(StringComparer.Ordinal);
    public long RoleTrainingDay=-1;
    public SortedDictionary<string, double> RoleTrainingEarned = new(StringComparer.Ordinal);
    public long BornDay;
    public bool Dismounted;
    public HeroSex Sex;
    public string MountId="";
    public List<string> Abilities=new();
    public string FatherId="";
    public string MotherId="";
    public string SpouseId="";
    public List<string> FormerSpouseIds=new();
    public List<string> DivorcedIds=new();
    public string BirthClanId="";
    public bool IsFamily;
    /// <summary>
    /// -1 marks that no death day is set.
    /// </summary>
    public long DeathDay=-1;
    public string DeathCause="";
    /// <summary>
    /// -1 marks that no child due day is set.
    /// </summary>
    public long ChildDueDay=-1;
    public string ChildFatherId="";
    public SortedDictionary<string,string> Education=new(StringComparer.Ordinal);
    /// <summary>
    /// A skill with no entry reads as 0.
    /// </summary>
    public int Skill(string id) => Skills.TryGetValue(id,out var v)?v:0;
}
public static class SkillIds
{
    public const string OneHanded="one_handed",TwoHanded="two_handed",Polearm="polearm",
        Bow="bow",Crossbow="crossbow",Throwing="throwing",Riding="riding",Athletics="athletics";
    public const string Smithing="smithing",Scouting="scouting",Tactics="tactics",Roguery="roguery";
    public const string Charm="charm",Leadership="leadership",Trade="trade",Diplomacy="diplomacy";
    public const string Stewardship="stewardship",Medicine="medicine",Engineering="engineering";
    /// <summary>
    /// All lists the 19 skill ids above.
    /// </summary>
    public static readonly string[] All={OneHanded,TwoHanded,Polearm,Bow,Crossbow,Throwing,Riding,
        Athletics,Smithing,Scouting,Tactics,Roguery,Charm,Leadership,Trade,Diplomacy,Stewardship,
        Medicine,Engineering};
    /// <summary>
    /// A 10-id subset of All.
    /// </summary>
    public static readonly string[] Original={Leadership,Tactics,Scouting,Stewardship,Medicine,
        Trade,Engineering,Diplomacy,Smithing,Riding};
    /// <summary>
    /// The six weapon skills.
    /// </summary>
    public static readonly string[] Weapons={OneHanded,TwoHanded,Polearm,Bow,Crossbow,Throwing};
}
public static class AttributeIds
{
    public const string Vigor="vigor",Control="control",Endurance="endurance";
    public const string Cunning="cunning",Social="social",Intelligence="intelligence";
    /// <summary>
    /// The six attribute ids.
    /// </summary>
    public static readonly string[] All={Vigor,Control,Endurance,Cunning,Social,Intelligence};
}

public sealed class Clan : IEntity
{
    public string Id { get; set; } = "";
    public string Name = "";
    public string KingdomId = "";
    public string LeaderHeroId = "";
    public string CultureId = "";
    public long Gold;
    public double Renown;
    public double Influence;
    /// <summary>
    /// Grey with a "?" symbol until a colour and symbol are assigned.
    /// </summary>
    public string Color = "#888888";
    public string Symbol = "?";
    public string EmblemColor = "";
    public bool IsBandit;
    /// <summary>
    /// Troops the bandit clan fields, with their weights.
    /// </summary>
    public List<WeightedUnit> BanditTroops = new();

    public int UnpaidDays;

    public bool IsPlayerClan;
    public bool IsEliminated;
}

public sealed class Kingdom : IEntity
{
    public string Id { get; set; } = "";
    public string Name = "";
    public string CultureId = "";
    public string RulerClanId = "";
    public bool IsEliminated;
    public string Color = "#888888";
    public string Symbol = "?";
}
