/*
 * Validates and applies per-warband spending settings for the player clan's lord parties, and uses
 * those settings to drive automatic recruitment. Budget edits pass through a chain of checks
 * before the record is written. Each record's daily counters (SpendingDay, RecruitmentSpentToday,
 * FoodSpentToday, RecruitsToday) are shared by the remaining-budget helpers and reset lazily when
 * the clock day changes. Recruitment runs settlement-independent checks, then per-slot checks,
 * picks the cheapest eligible slot, and buys repeatedly until nothing qualifies or three purchases
 * are made.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
namespace TabsBannerlord.Core.Campaign {
	/// <summary>
	/// Rules and state are read live through the host, so every check sees the campaign as it is at
	/// call time.
	/// </summary>
	internal sealed class MilitaryBudgetsSystem{private readonly Campaign C;
	internal MilitaryBudgetsSystem(Campaign host){C=host;}
	private CampaignRules Rules=>C.Rules;
	private CampaignState State=>C.State;
	/// <summary>
	/// Empty string means valid. Only food and wage limits accept -1 as unlimited; the recruit
	/// budget and reserve must be zero or more. For example, foodBudget -1 passes, -2 fails, and
	/// target 1001 fails.
	/// </summary>
	internal static string MilitaryBudgetValuesReason(int target,long recruitBudget,long foodBudget,long wageLimit,long reserve){if(target<0||target>1000)return"Choose a troop target from 0 to 1000.";if(recruitBudget<0||foodBudget<-1||wageLimit<-1||reserve<0)return"Warband budgets cannot be negative; -1 means unlimited food or wages.";return "";}
	/// <summary>
	/// Checks run in order (record and party, then battle, then captain), and the first failure's
	/// message is returned. A clan that cannot be found is treated as eliminated.
	/// </summary>
	internal string MilitaryBudgetPartyReason(MilitaryPartyState record,Party party){if(record==null||!record.IsActive||record.OwnerClanId!=State.PlayerClanId||party==null||party.ClanId!=record.OwnerClanId||party.Kind!=PartyKind.Lord||(party.State!=PartyState.Active&&party.State!=PartyState.InSettlement&&party.State!=PartyState.Engaged)||(State.Clans.Get(record.OwnerClanId)?.IsEliminated??true))return"Warband unavailable.";if(C.MilitaryPartyReserved(party.Id)||!string.IsNullOrEmpty(party.EncounterId))return"Battle in progress.";Hero captain=State.Heroes.Get(record.LeaderHeroId);if(!C.IsOwnedCompanion(captain)||captain.State!=HeroState.Active||party.LeaderHeroId!=captain.Id||!Campaign.IsPresentPartyHero(party,captain))return"Captain unavailable.";return "";}
	/// <summary>
	/// A missing record makes the party check fail with "Warband unavailable.", so the later reads
	/// of record cannot hit null. Success requires at least one field to differ from the stored
	/// values.
	/// </summary>
	public string MilitaryPartyBudgetReason(string id,bool autoRecruit,int target,long recruitBudget,long foodBudget,long wageLimit,long reserve){string r=C.CargoCommandReason();if(r.Length>0)return r;if(C.MilitaryPartyReserved(State.PlayerPartyId)||!string.IsNullOrEmpty(State.PlayerParty.EncounterId))return"Resolve your encounter first.";MilitaryPartyState record=State.MilitaryParties?.FirstOrDefault(value=>value.Id==id);r=MilitaryBudgetPartyReason(record,State.Parties.Get(record?.PartyId??""));if(r.Length>0)return r;r=MilitaryBudgetValuesReason(target,recruitBudget,foodBudget,wageLimit,reserve);if(r.Length>0)return r;if(record.AutoRecruit!=autoRecruit||record.RecruitmentTarget!=target||record.DailyRecruitBudget!=recruitBudget||record.DailyFoodBudget!=foodBudget||record.RecruitmentWageLimit!=wageLimit||record.TreasuryReserve!=reserve)return"";return"Budgets are unchanged.";}
	/// <summary>
	/// The full reason check has already proven the record exists, so First cannot throw here.
	/// Today's spent counters are kept, so a new budget is measured against what was already spent
	/// today.
	/// </summary>
	public CommandResult SetMilitaryPartyBudget(string id,bool autoRecruit,int target,long recruitBudget,long foodBudget,long wageLimit,long reserve){string r=MilitaryPartyBudgetReason(id,autoRecruit,target,recruitBudget,foodBudget,wageLimit,reserve);if(r.Length>0)return CommandResult.Fail(r);MilitaryPartyState record=State.MilitaryParties.First(value=>value.Id==id);record.AutoRecruit=autoRecruit;record.RecruitmentTarget=target;record.DailyRecruitBudget=recruitBudget;record.DailyFoodBudget=foodBudget;record.RecruitmentWageLimit=wageLimit;record.TreasuryReserve=reserve;State.Touch();return CommandResult.Success("Warband budgets updated.");}
	/// <summary>
	/// A negative recruit budget has no unlimited meaning and yields 0. Spending counts only when
	/// the record's day is today. With budget 500 and 320 spent today, 180 remains; if SpendingDay
	/// is yesterday, the full 500 remains.
	/// </summary>
	public long MilitaryRecruitBudgetRemaining(MilitaryPartyState record){return record==null||record.DailyRecruitBudget<0?0:Math.Max(0,record.DailyRecruitBudget-(record.SpendingDay==State.Clock.Day?Math.Max(0,record.RecruitmentSpentToday):0));}
	/// <summary>
	/// -1 maps to long.MaxValue, which callers treat as unlimited.
	/// </summary>
	public long MilitaryFoodBudgetRemaining(MilitaryPartyState record){if(record==null||record.DailyFoodBudget<-1)return 0;return record.DailyFoodBudget==-1?long.MaxValue:Math.Max(0,record.DailyFoodBudget-(record.SpendingDay==State.Clock.Day?Math.Max(0,record.FoodSpentToday):0));}
	/// <summary>
	/// Consistency rules: SpendingDay lies between -1 and today, and is not before the start day
	/// (StartedMinute 2900 / 1440 gives day 2). Counters are non-negative and recruits are at most
	/// 3. Nonzero recruit spending implies at least one recruit, and day -1 requires all counters
	/// to be zero.
	/// </summary>
	internal bool MilitarySpendingValid(MilitaryPartyState record){return record!=null&&MilitaryBudgetValuesReason(record.RecruitmentTarget,record.DailyRecruitBudget,record.DailyFoodBudget,record.RecruitmentWageLimit,record.TreasuryReserve).Length==0&&record.SpendingDay>=-1&&record.SpendingDay<=State.Clock.Day&&record.RecruitmentSpentToday>=0&&record.FoodSpentToday>=0&&record.RecruitsToday>=0&&record.RecruitsToday<=3&&(record.SpendingDay<0||record.SpendingDay>=record.StartedMinute/1440L)&&(record.RecruitmentSpentToday==0||record.RecruitsToday>0)&&(record.SpendingDay!=-1||(record.RecruitmentSpentToday==0&&record.FoodSpentToday==0&&record.RecruitsToday==0));}
	/// <summary>
	/// Only gold above the reserve is spendable. Gold 1200 with reserve 1000 gives 200; gold at or
	/// below the reserve gives 0.
	/// </summary>
	internal long MilitaryAvailableTreasury(MilitaryPartyState record,Clan clan){return clan!=null&&MilitarySpendingValid(record)&&clan.Gold>record.TreasuryReserve?clan.Gold-record.TreasuryReserve:0;}
	/// <summary>
	/// Beyond the treasury and food limits, the result is capped so that adding it to market gold
	/// or to the spent counter cannot exceed long.MaxValue. This matters when the food budget is
	/// unlimited.
	/// </summary>
	internal long MilitaryFoodPurchaseBudget(MilitaryPartyState record,Clan clan,Settlement settlement){if(settlement?.Market==null||!settlement.Market.Initialized||settlement.Market.Gold<0||!MilitarySpendingValid(record))return 0;long spent=record.SpendingDay==State.Clock.Day?record.FoodSpentToday:0;return Math.Min(Math.Min(MilitaryAvailableTreasury(record,clan),MilitaryFoodBudgetRemaining(record)),Math.Min(long.MaxValue-settlement.Market.Gold,long.MaxValue-spent));}
	/// <summary>
	/// Must run before counters are incremented, so that yesterday's totals are cleared instead of
	/// added to.
	/// </summary>
	internal void BeginMilitarySpending(MilitaryPartyState record){if(record.SpendingDay==State.Clock.Day)return;record.SpendingDay=State.Clock.Day;record.RecruitmentSpentToday=0;record.FoodSpentToday=0;record.RecruitsToday=0;}
	/// <summary>
	/// These checks do not depend on the settlement. Any directive other than Patrol reports its
	/// own name plus " order.". The troop target is capped by the party size limit.
	/// </summary>
	internal string MilitaryRecruitmentBaseReason(MilitaryPartyState record,Party party){string reason=MilitaryBudgetPartyReason(record,party);if(reason.Length>0)return reason;if(!MilitarySpendingValid(record))return"Invalid spending record.";if(!record.AutoRecruit)return"Recruitment off.";if(C.ClanArmyContains(party.Id))return"Army duty.";if(record.Directive!=MilitaryPartyDirective.Patrol)return record.Directive+" order.";if(!State.Heroes.Require(record.LeaderHeroId).CanFight)return"Captain recovering.";if(record.SpendingDay==State.Clock.Day&&record.RecruitsToday>=3)return"Daily recruit limit.";if(party.Troops?.Stacks==null||party.Troops.Stacks.Any(s=>s==null)||C.MilitaryRosterMergeReason(party.Troops,new TroopRoster(),false).Length>0)return"Invalid troop roster.";if(Campaign.MilitaryTroopCount(party.Troops)>=Math.Min(record.RecruitmentTarget,C.PartySizeLimit(party)))return"Troop target reached.";if(party.UnpaidDays>0)return"Unpaid wages.";if(party.StarvingDays>0||!Campaign.MilitaryFinite(party.Food)||party.Food<C.DailyFoodNeed(party))return"Need supplies.";return"";}
	/// <summary>
	/// The money checks apply the perk-adjusted price to both the budget and the spendable
	/// treasury. The wage limit compares the rounded total upkeep after hiring. Quartermaster skill
	/// cuts food use by skill/1000, capped at 25%. The affordability check uses a temporary clan
	/// holding gold minus price and the added upkeep: with wages 10.4 and a new wage of 2.7,
	/// ceil(13.1) - ceil(10.4) = 14 - 11 = 3, plus food times FoodPrice.
	/// </summary>
	internal string MilitaryRecruitSlotReason(MilitaryPartyState record,Party party,Settlement settlement,int index){string reason=MilitaryRecruitmentBaseReason(record,party);if(reason.Length>0)return reason;Clan owner=State.Clans.Get(settlement?.OwnerClanId??"");if(settlement==null||settlement.Type==SettlementType.Hideout||owner==null||owner.IsBandit||owner.IsEliminated||!C.CanEnter(party,settlement))return"No friendly recruitment market.";if(settlement.Recruits==null||index<0||index>=settlement.Recruits.Count||settlement.Recruits[index]?.Available!=true)return"No available recruits.";RecruitSlot slot=settlement.Recruits[index];reason=C.RecruitSlotRelationReason(settlement,slot,party.ClanId);if(reason.Length>0)return reason;UnitDef unit=C.UnitDef(slot.UnitId);if(unit==null||unit.RecruitCost<0||!Campaign.MilitaryFinite(unit.DailyWage)||unit.DailyWage<0||!Campaign.MilitaryFinite(unit.FoodUse)||unit.FoodUse<0||unit.Rarity==UnitRarity.Unique||unit.Access==null||!unit.Access.Any(a=>a==AccessKind.VillageRecruit||a==AccessKind.TownRecruit||a==AccessKind.Upgrade||a==AccessKind.Mercenary||a==AccessKind.Bandit))return"Recruit unavailable.";Clan owner2=State.Clans.Get(party.ClanId);long price=C.RecruitPrice(party,unit);if(price>MilitaryRecruitBudgetRemaining(record))return"Recruitment budget reached.";if(price>MilitaryAvailableTreasury(record,owner2))return"Treasury reserve protected.";double wage=unit.DailyWage*(C.HasRolePerk(party,PartyRole.Quartermaster,"perk.quartermaster.paymaster")?.9:1)*C.PerkReduction(party,PerkEffect.Wages);double roundedUpkeep=Math.Ceiling(C.DailyWages(party)+wage);if(!Campaign.MilitaryFinite(roundedUpkeep)||(record.RecruitmentWageLimit>=0&&roundedUpkeep>record.RecruitmentWageLimit))return"Recruitment wage limit.";double food=unit.FoodUse*Rules.FoodPerTroopPerDay*(1-Math.Min(.25,C.RoleSkill(party,PartyRole.Quartermaster)/1000d))*(C.HasRolePerk(party,PartyRole.Quartermaster,"perk.quartermaster.frugal")?.9:1)*C.PerkReduction(party,PerkEffect.FoodUse);if(!Campaign.MilitaryFinite(food)||party.Food+1e-9<C.DailyFoodNeed(party)+food)return"Need supplies.";Clan paid=new Clan{Id=owner2.Id,Gold=owner2.Gold-price};if(!C.ClanCanAffordUpkeep(paid,roundedUpkeep-Math.Ceiling(C.DailyWages(party))+food*Rules.FoodPrice))return"Cannot sustain new upkeep.";return"";}
	/// <summary>
	/// Orders candidates by the unit's base RecruitCost, not the perk-adjusted price, and breaks
	/// ties by slot index. Returns -1 when no slot qualifies.
	/// </summary>
	internal int MilitaryRecruitCandidate(MilitaryPartyState record,Party party,Settlement settlement){return settlement?.Recruits==null?-1:Enumerable.Range(0,settlement.Recruits.Count).Where(i=>MilitaryRecruitSlotReason(record,party,settlement,i).Length==0).OrderBy(i=>C.UnitDef(settlement.Recruits[i].UnitId).RecruitCost).ThenBy(i=>i).DefaultIfEmpty(-1).First();}
	/// <summary>
	/// When a warband has no eligible slot, the reason for the first available slot is reported. If
	/// no slot is available, the index is -1, which yields a market or "No available recruits."
	/// message.
	/// </summary>
	public string MilitaryRecruitmentStatus(string id){MilitaryPartyState record=State.MilitaryParties?.FirstOrDefault(value=>value.Id==id);Party party=State.Parties.Get(record?.PartyId??"");string reason=MilitaryRecruitmentBaseReason(record,party);if(reason.Length>0)return reason;Settlement settlement=State.Settlements.Get(party.CurrentSettlementId);if(party.State!=PartyState.InSettlement||settlement==null||Vec2.Distance(party.Position,settlement.Position)>.01)return"Seeking recruits.";if(MilitaryRecruitCandidate(record,party,settlement)>=0)return"Ready to recruit.";int index=settlement.Recruits?.FindIndex(r=>r!=null&&r.Available)??-1;return MilitaryRecruitSlotReason(record,party,settlement,index);}
	/// <summary>
	/// The candidate is recomputed on each pass, because gold, counters, roster and slot
	/// availability change after each purchase. Counters are reset for a new day before being
	/// incremented. Marking the slot unavailable stops it from being bought twice. The
	/// three-per-day limit also holds across calls through RecruitsToday.
	/// </summary>
	internal void RecruitMilitaryParty(Party party,Settlement settlement){MilitaryPartyState record=C.MilitaryPartyFor(party);if(party?.State!=PartyState.InSettlement||settlement==null||party.CurrentSettlementId!=settlement.Id||Vec2.Distance(party.Position,settlement.Position)>.01)return;for(int bought=0;bought<3;bought++){int candidate=MilitaryRecruitCandidate(record,party,settlement);if(candidate<0)return;RecruitSlot slot=settlement.Recruits[candidate];UnitDef unit=C.UnitDef(slot.UnitId);Clan owner=State.Clans.Require(party.ClanId);long price=C.RecruitPrice(party,unit);State.Transact(owner,-price,LedgerAccount.Recruitment,party.Name+" recruits "+unit.Name+" at "+settlement.Name,false);BeginMilitarySpending(record);record.RecruitmentSpentToday+=price;record.RecruitsToday++;party.Troops.Add(unit.Id,1,0,0);slot.Available=false;State.Touch();}}
	}
}
