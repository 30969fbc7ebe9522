/*
 * Weekly contract offers are generated from friendly settlements and move through acceptance,
 * completion, abandonment or failure, all kept in the shared State.Contracts list. Each player
 * command has a matching Reason method that returns an empty string when the action is allowed;
 * the command re-runs that check before changing anything. Accepting a contract moves the reward
 * out of the issuer clan's gold into the contract's Escrow. Completing pays that escrow to the
 * player, while abandoning or failing hands it back to the issuer. DailyContracts re-validates
 * active contracts and then refreshes offers, and RecordContractBattle marks bounty targets as
 * beaten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
namespace TabsBannerlord.Core.Campaign
{
	internal sealed class ContractsSystem
	{
		/// <summary>
		/// The host Campaign supplies the state plus helpers for notables, cargo, markets, skills,
		/// relations and the settlement the player is at.
		/// </summary>
		private readonly Campaign C;
		internal ContractsSystem(Campaign host) { C = host; }
		private CampaignState State => C.State;
		/// <summary>
		/// The other methods read State.Contracts without a null check, so this must run before
		/// them; the state is touched only when the list is created.
		/// </summary>
		public void EnsureContractFields()
		{
			if (State.Contracts != null) return;
			State.Contracts = new List<ContractState>();
			State.Touch();
		}
		/// <summary>
		/// Offer ids carry the week number, so repeated calls in the same week add nothing new. For
		/// example, day 13 gives week 1 and ids like "contract.&lt;town&gt;.1.supply".
		/// </summary>
		public void RefreshContractOffers()
		{
			long today = State.Clock.Day;
			long week = today / 7;
			bool changed = false;

			// Offers from earlier weeks are marked Cancelled but stay in the list;
			// MakeContractSpace removes them later.
			foreach (ContractState expired in State.Contracts.Where(x => x.Status == ContractStatus.Offered && x.OfferedDay / 7 < week)) { expired.Status = ContractStatus.Cancelled; changed = true; }

			// Ordinal id order keeps generation deterministic, which matters because the 60-entry
			// cap can stop later towns from getting offers.
			foreach (Settlement town in State.Settlements.Where(x => x.Type != SettlementType.Hideout).OrderBy(x => x.Id, StringComparer.Ordinal))
			{
				if (!ContractFriendlySettlement(town) || town.OwnerClanId == State.PlayerClanId) continue;
				string prefix = "contract." + town.Id + "." + week + ".";
				// A settlement with no notable gets no offers at all, since every contract records
				// who issued it.
				string ownerId = C.SettlementNotable(town.Id)?.Id ?? "";
				if (ownerId.Length == 0) continue;

				// Supply reward example: a base price of 20 gives 20*3*2+60 = 180. The deadline is
				// the start of the next week in minutes, so week 1 gives (7+7)*1440 = 20160.
				if (!State.Contracts.Any(x => x.Id == prefix + "supply") && MakeContractSpace(week))
				{
					string goodId = town.Type == SettlementType.Castle ? "good.tools" : "good.cloth";
					TradeGoodDef good = TradeGoods.All.First(x => x.Id == goodId);
					State.Contracts.Add(new ContractState { Id = prefix + "supply", Kind = ContractKind.SettlementSupply, IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = ownerId, TargetSettlementId = town.Id, GoodId = good.Id, Quantity = 3, Reward = good.BasePrice * 3 * 2 + 60, OfferedDay = week * 7, DeadlineMinute = (week * 7 + 7) * 1440, Description = "Bring " + 3 + " " + good.Name.ToLowerInvariant() + " to " + town.Name + "." });
					changed = true;
				}
				if (town.Type == SettlementType.Town)
				{
					// The customer is the nearest other friendly town or castle, with ties broken
					// by id.
					Settlement customer = State.Settlements.Where(x => x.Id != town.Id && (x.Type == SettlementType.Town || x.Type == SettlementType.Castle) && ContractFriendlySettlement(x)).OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
					if (customer != null && !State.Contracts.Any(x => x.Id == prefix + "delivery") && MakeContractSpace(week))
					{
						// Hashing the town id with FNV-1a, modulo the number of goods, means a
						// given town always asks for the same good every week.
						TabsBannerlord.Core.Content.TradeGoodDef good = TradeGoods.All[(int)(StableHash.Fnv1a64(town.Id) % (ulong)TradeGoods.All.Count)];
						State.Contracts.Add(new ContractState { Id = prefix + "delivery", Kind = ContractKind.Delivery, IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = ownerId, TargetSettlementId = customer.Id, GoodId = good.Id, Quantity = 4, Reward = good.BasePrice * 4 * 2 + 80, OfferedDay = week * 7, DeadlineMinute = (week * 7 + 7) * 1440, Description = "Supply " + 4 + " " + good.Name.ToLowerInvariant() + " to " + customer.Name + ". Buy it or bring your own." });
						changed = true;
					}
					// The target is the nearest bandit party within 45 units that is not guarding
					// a hideout and whose clan is hostile to the player.
					Party bandit = State.ActiveParties.Where(x => x.Kind == PartyKind.Bandit && string.IsNullOrEmpty(x.HideoutGuardOf) && State.AreHostile(State.PlayerClan, State.Clans.Get(x.ClanId))).Where(x => Vec2.Distance(town.Position, x.Position) <= 45).OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
					if (bandit != null && !State.Contracts.Any(x => x.Id == prefix + "bounty") && MakeContractSpace(week))
					{
						State.Contracts.Add(new ContractState { Id = prefix + "bounty", Kind = ContractKind.BanditBounty, IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = ownerId, TargetPartyId = bandit.Id, Reward = 250, OfferedDay = week * 7, DeadlineMinute = (week * 7 + 7) * 1440, Description = "Defeat " + bandit.Name + " and return to " + town.Name + "." });
						changed = true;
					}
				}
			}
			if (changed) State.Touch();
		}
		/// <summary>
		/// Below 60 contracts there is always room. Otherwise the oldest non-active, escrow-free
		/// contract from an earlier week is removed. If there is none, false is returned and the
		/// caller skips that offer, so current-week offers and held escrow are never evicted.
		/// </summary>
		internal bool MakeContractSpace(long week)
		{
			if (State.Contracts.Count < 60) return true;
			ContractState old = State.Contracts.Where(x => x.Status != ContractStatus.Active && x.Escrow == 0 && x.OfferedDay / 7 < week).OrderBy(x => x.OfferedDay).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
			if (old == null) return false;
			State.Contracts.Remove(old);
			return true;
		}
		/// <summary>
		/// Only offers from the settlement the player is meeting at, and whose deadline has not
		/// passed, are listed, ordered by kind and then id.
		/// </summary>
		public IEnumerable<ContractState> CurrentContractOffers()
		{
			Settlement town = C.CompanionMeetingSettlement(false);
			if (town == null) return Enumerable.Empty<ContractState>();
			return State.Contracts.Where(x => x.Status == ContractStatus.Offered && x.IssuerSettlementId == town.Id && x.DeadlineMinute > State.Clock.Minute).OrderBy(x => x.Kind).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
		}
		/// <summary>
		/// A null settlement or a missing owner clan yields false rather than throwing.
		/// </summary>
		internal bool ContractFriendlySettlement(Settlement settlement)
		{
			Clan owner = settlement == null ? null : State.Clans.Get(settlement.OwnerClanId);
			return owner != null && !owner.IsEliminated && !owner.IsBandit && !State.AreHostile(State.PlayerClan, owner);
		}
		/// <summary>
		/// An empty string means the contract is still valid; anything else is a player-facing
		/// reason. AbandonContract and DailyContracts compare against the exact expiry text, so
		/// changing that string changes their relation penalties.
		/// </summary>
		internal string ContractValidityReason(ContractState contract)
		{
			Settlement issuer = State.Settlements.Get(contract.IssuerSettlementId);
			// Short-circuiting keeps issuer.OwnerClanId from being read when issuer is null. A
			// change of owner since the offer also ends the contract.
			if (!ContractFriendlySettlement(issuer) || issuer.OwnerClanId != contract.IssuerClanId) return "The issuer can't honour this any more.";
			if (contract.IssuerClanId == State.PlayerClanId) return "Your own clan can't hire you.";
			if (!string.IsNullOrEmpty(contract.IssuerNotableId) && !State.Notables.Any(x => x.Id == contract.IssuerNotableId && x.IsAlive && x.SettlementId == issuer.Id)) return "Whoever asked for this is gone.";
			if (IsCargoContract(contract))
			{
				if (contract.Kind == ContractKind.SettlementSupply && contract.TargetSettlementId != contract.IssuerSettlementId) return "This local supply request has an invalid destination.";
				Settlement target = State.Settlements.Get(contract.TargetSettlementId);
				if (!ContractFriendlySettlement(target)) return "The destination's gone.";
				if (contract.Quantity <= 0 || !TradeGoods.All.Any(x => x.Id == contract.GoodId)) return "This delivery is invalid.";
			}
			else if (contract.Kind == ContractKind.BanditBounty)
			{
				Party bandit = State.Parties.Get(contract.TargetPartyId);
				// Once Progress is set, the bandit being destroyed no longer invalidates the
				// bounty, since the player's own victory may have done it.
				if (contract.Progress == 0 && (bandit == null || bandit.Kind != PartyKind.Bandit || bandit.State == PartyState.Destroyed || bandit.State == PartyState.Disbanded)) return "Someone else got the bounty target.";
			}
			else return "Unknown contract type.";
			// Expiry is checked last, so a contract with another problem reports that problem
			// instead.
			if (contract.DeadlineMinute <= State.Clock.Minute) return "This contract expired.";
			return "";
		}
		public static bool IsCargoContract(ContractState contract) { return contract != null && (contract.Kind == ContractKind.Delivery || contract.Kind == ContractKind.SettlementSupply); }
		public string ContractAcceptReason(string id)
		{
			string disguiseReason = C.DisguiseBlockReason(); if (disguiseReason.Length > 0) return disguiseReason;
			string cargoReason = C.CargoCommandReason(); if (cargoReason.Length > 0) return cargoReason;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id);
			if (contract == null || contract.Status != ContractStatus.Offered) return "That offer's gone.";
			Settlement town = C.CompanionMeetingSettlement(false);
			if (town == null || town.Id != contract.IssuerSettlementId) return "Accept it where it was offered.";
			cargoReason = ContractValidityReason(contract); if (cargoReason.Length > 0) return cargoReason;
			// At most three contracts may be active at once.
			if (State.Contracts.Count(x => x.Status == ContractStatus.Active) >= 3) return "Three contracts at a time. Finish one first.";
			// The validity check has already matched the issuer settlement's owner to
			// IssuerClanId, so the clan lookup here finds an existing clan.
			if (contract.Reward <= 0 || State.Clans.Get(contract.IssuerClanId).Gold < contract.Reward) return "They can't pay what they promised.";
			return "";
		}
		/// <summary>
		/// Acceptance debits the issuer and stores the reward as escrow. The deadline restarts at
		/// seven days from now: minute 10000 becomes 20080.
		/// </summary>
		public CommandResult AcceptContract(string id)
		{
			string reason = ContractAcceptReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			State.Transact(State.Clans.Get(contract.IssuerClanId), -contract.Reward, LedgerAccount.Quest, "Reward held until done");
			contract.Escrow = contract.Reward;
			contract.Status = ContractStatus.Active;
			contract.WasAccepted = true;
			contract.DeadlineMinute = State.Clock.Minute + 7 * 1440;
			State.AddLog(LogCategory.Info, "Accepted: " + contract.Description, contract.IssuerSettlementId);
			State.Touch();
			return CommandResult.Success("Accepted. You have seven days.");
		}
		public string ContractCompleteReason(string id)
		{
			string cargoReason = C.CargoCommandReason(); if (cargoReason.Length > 0) return cargoReason;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id);
			if (contract == null || contract.Status != ContractStatus.Active) return "That contract isn't active.";
			cargoReason = ContractValidityReason(contract); if (cargoReason.Length > 0) return cargoReason;
			Settlement here = C.CompanionMeetingSettlement(false);
			// Cargo is handed in at the target settlement, while bounties are claimed back at the
			// issuer.
			string required = IsCargoContract(contract) ? contract.TargetSettlementId : contract.IssuerSettlementId;
			if (here == null || here.Id != required) return "Visit " + State.Settlements.Get(required)?.Name + " to complete this contract.";
			// The escrow must still equal the promised reward, so the payout matches what was
			// taken at acceptance.
			if (contract.Escrow != contract.Reward || contract.Escrow <= 0) return "The contract has no valid reward escrow.";
			// This refuses payment if adding the escrow would overflow the player's gold.
			if (State.PlayerClan.Gold > long.MaxValue - contract.Escrow) return "Your treasury can't take the reward.";
			if (IsCargoContract(contract))
			{
				if (C.CargoCount(State.PlayerParty, contract.GoodId) < contract.Quantity) return "Bring " + contract.Quantity + " units of the requested cargo.";
				// Market stock is capped at 500. With 498 in stock and 3 units delivered, 498 >
				// 497, so the delivery is refused.
				if (C.MarketStock(here, contract.GoodId) > 500 - contract.Quantity) return "The market there has no room for it.";
			}
			else if (contract.Progress <= 0) return "Beat the named bandits first.";
			return "";
		}
		public CommandResult CompleteContract(string id)
		{
			string reason = ContractCompleteReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			if (IsCargoContract(contract))
			{
				// The completion check guarantees owned is not negative; at zero the cargo entry
				// is removed instead of being stored as 0.
				int owned = C.CargoCount(State.PlayerParty, contract.GoodId) - contract.Quantity;
				if (owned == 0) State.PlayerParty.Cargo.Remove(contract.GoodId);
				else State.PlayerParty.Cargo[contract.GoodId] = owned;
				Settlement market = State.Settlements.Require(contract.TargetSettlementId);
				market.Market.Stock[contract.GoodId] = C.MarketStock(market, contract.GoodId) + contract.Quantity;
			}
			State.Transact(State.PlayerClan, contract.Escrow, LedgerAccount.Quest, "Contract completed");
			contract.Escrow = 0; contract.Status = ContractStatus.Completed;
			C.GrantSkillExperience(State.PlayerHero, IsCargoContract(contract) ? "trade" : "leadership", 20, true);
			if (!string.IsNullOrEmpty(contract.IssuerNotableId))
			{
				C.AdjustNotableRelation(contract.IssuerNotableId, 5, "contract completed");
				// A delivery to another settlement also improves relations with that settlement's
				// notable.
				if (contract.Kind == ContractKind.Delivery && contract.TargetSettlementId != contract.IssuerSettlementId) C.AdjustNotableRelation(C.SettlementNotable(contract.TargetSettlementId)?.Id, 5, "supplies delivered");
			}
			State.PlayerClan.Renown++;
			State.AddLog(LogCategory.Economy, "Contract completed for " + contract.Reward + " denars: " + contract.Description, contract.IssuerSettlementId);
			State.Touch();
			return CommandResult.Success("Contract completed: " + contract.Reward + " denars.");
		}
		public string ContractAbandonReason(string id)
		{
			string cargoReason = C.CargoCommandReason(); if (cargoReason.Length > 0) return cargoReason;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id);
			if (contract == null || contract.Status != ContractStatus.Active) return "That contract isn't active.";
			return "";
		}
		public CommandResult AbandonContract(string id)
		{
			string reason = ContractAbandonReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			// Validity is read before cancelling. The -2 relation penalty applies only if the
			// contract was still valid or had merely expired; contracts voided by the issuer's
			// side carry no penalty.
			string validityReason = ContractValidityReason(contract);
			RefundContract(contract); contract.Status = ContractStatus.Cancelled;
			if (validityReason.Length == 0 || validityReason == "This contract expired.") C.AdjustNotableRelation(contract.IssuerNotableId, -2, "contract abandoned");
			State.AddLog(LogCategory.Info, "Abandoned: " + contract.Description, contract.IssuerSettlementId);
			State.Touch();
			return CommandResult.Success("Contract dropped; the reward went back to the issuer.");
		}
		/// <summary>
		/// The refund is skipped when the issuer clan is gone or its gold would overflow. Escrow
		/// then stays above zero, so DailyContracts tries again on later days.
		/// </summary>
		internal void RefundContract(ContractState contract)
		{
			Clan issuer = State.Clans.Get(contract.IssuerClanId);
			if (issuer != null && contract.Escrow > 0 && issuer.Gold <= long.MaxValue - contract.Escrow) { State.Transact(issuer, contract.Escrow, LedgerAccount.Quest, "Unused contract escrow returned"); contract.Escrow = 0; }
		}
		/// <summary>
		/// Each day, invalid active contracts fail with a refund, non-active contracts still
		/// holding escrow get another refund attempt, and offers are refreshed.
		/// </summary>
		public void DailyContracts()
		{
			bool changed = false;
			foreach (ContractState contract in State.Contracts.Where(x => x.Status == ContractStatus.Active))
			{
				string reason = ContractValidityReason(contract);
				if (reason.Length == 0) continue;
				RefundContract(contract);
				contract.Status = ContractStatus.Failed;
				if (reason == "This contract expired.") C.AdjustNotableRelation(contract.IssuerNotableId, -2, "contract expired");
				State.AddLog(LogCategory.Info, "Contract closed: " + reason + " " + contract.Description, contract.IssuerSettlementId);
				changed = true;
			}
			// Comparing escrow before and after shows whether the refund actually went through.
			foreach (ContractState stale in State.Contracts.Where(x => x.Status != ContractStatus.Active && x.Escrow > 0)) { long oldEscrow = stale.Escrow; RefundContract(stale); changed |= oldEscrow != stale.Escrow; }
			if (changed) State.Touch();
			RefreshContractOffers();
		}
		public void RecordContractBattle(Encounter encounter, BattleResult result, BattleReport report)
		{
			// Only a decisive win counts, and only when the player's party fought on the winning
			// side.
			if (encounter == null || result == null || report == null || !encounter.PlayerInvolved || !encounter.PartiesOn(encounter.PlayerSide).Contains(State.PlayerPartyId) || (result.Winner != WinnerSide.Attacker && result.Winner != WinnerSide.Defender) || (result.Winner == WinnerSide.Attacker) != (encounter.PlayerSide == BattleSide.Attacker)) return;
			BattleSide losingSide = result.Winner == WinnerSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
			foreach (ContractState contract in State.Contracts.Where(x => x.Status == ContractStatus.Active && x.Kind == ContractKind.BanditBounty && x.Progress == 0))
			{
				// The target must be on the losing side both in the encounter and in the report,
				// before the deadline. Setting Progress to 1 allows completion back at the issuer.
				if (contract.DeadlineMinute > State.Clock.Minute && encounter.PartiesOn(losingSide).Contains(contract.TargetPartyId) && report.Parties.FirstOrDefault(x => x.PartyId == contract.TargetPartyId && x.Side == losingSide) != null) { contract.Progress = 1; report.Lines.Add("Bounty fulfilled: return to " + State.Settlements.Get(contract.IssuerSettlementId)?.Name + "."); }
			}
		}
	}
}
