/*
 * Keeps a current notable for each non-hideout settlement and uses it to gate recruitment. The
 * current notable is the living one with the highest Generation, with ties broken by ordinal Id.
 * EnsureNotableFields and ReplaceUnavailableNotables create notables through CreateNotable and
 * point the recruit slots' ProviderId at them. Only the player clan holds a relation with
 * notables, clamped to -100..100. RecruitmentReason checks player, location and settlement rules,
 * then the slot's relation tier through RecruitSlotRelationReason, then unit content, party size
 * and gold. An empty result means recruiting is allowed.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Common;
using System.Collections.Generic;
using System.Globalization;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class NotablesSystem
    {
        private readonly Campaign C;
        internal NotablesSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        // Migration/creation: make sure every settlement except hideouts has a
        // standing notable and every recruit slot has a provider.
        public void EnsureNotableFields()
        {
            // Records whether anything was created or filled, so State.Touch runs once at the end
            // and only when something changed.
            bool changed = false;
            if (State.Notables == null) { State.Notables = new List<NotableState>(); changed = true; }
            foreach (var settlement in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                // Unlike SettlementNotable, this lookup ignores IsAlive. A settlement whose
                // notables are all dead still finds one here and gets no new notable;
                // ReplaceUnavailableNotables covers that case.
                var notable = State.Notables.Where(x => x.SettlementId == settlement.Id).OrderByDescending(x => x.Generation)
                    .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                if (notable == null)
                {
                    notable = CreateNotable(settlement, null); State.Notables.Add(notable); changed = true;
                }
                if (settlement.Recruits == null) { settlement.Recruits = new List<RecruitSlot>(); changed = true; }
                for (int i = 0; i < settlement.Recruits.Count; i++)
                {
                    var slot = settlement.Recruits[i];
                    // Null slot entries are replaced with a fresh RecruitSlot before the provider
                    // is filled in.
                    if (slot == null) { slot = new RecruitSlot(); settlement.Recruits[i] = slot; changed = true; }
                    if (string.IsNullOrEmpty(slot.ProviderId))
                    {
                        slot.ProviderId = notable.Id;
                        // The relation tier depends on slot index: slots 0 and 1 need 0, slots 2
                        // and 3 need 10, and slot 4 onward needs 20. It is set only alongside an
                        // empty ProviderId, so existing requirements are kept.
                        slot.RequiredRelation = i < 2 ? 0 : i < 4 ? 10 : 20;
                        changed = true;
                    }
                }
            }
            if (changed) State.Touch();
        }
        /// <summary>
        /// Generation is 0 without a predecessor, otherwise one above it. For example, a successor
        /// to generation 2 at settlement "x" gets Id "notable.x.3". The notable is returned without
        /// being stored; callers add it to State.Notables.
        /// </summary>
        internal NotableState CreateNotable(Settlement settlement, NotableState predecessor)
        {
            int generation = predecessor == null ? 0 : predecessor.Generation + 1;
            var definition = Notables.Get(settlement.Id);
            var notable = new NotableState
            {
                Id = "notable." + settlement.Id + "." + generation.ToString(CultureInfo.InvariantCulture),
                SettlementId = settlement.Id,
                Name = Notables.NameFor(settlement.Id, settlement.Name, generation),
                Occupation = definition?.Occupation ?? (settlement.Type == SettlementType.Castle ? "Castellan"
                    : settlement.Type == SettlementType.Town ? "Guild steward" : "Village elder"),
                CultureId = predecessor?.CultureId ?? settlement.CultureId, OwnerClanId = settlement.OwnerClanId,
                Generation = generation, PredecessorId = predecessor?.Id ?? "", LastRecruitRefillDay = predecessor?.LastRecruitRefillDay ?? State.Clock.Day
            };
            return notable;
        }
        public NotableState SettlementNotable(string settlementId)
        {
            // Yields null when the notable list is null or no living notable belongs to the
            // settlement.
            return State.Notables?.Where(x => x.IsAlive && x.SettlementId == settlementId).OrderByDescending(x => x.Generation)
                .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
        }
        // Only the player's clan has a personal standing with notables; a
        // missing notable or any other clan reads as neutral.
        public int NotableRelationFor(string clanId, NotableState notable)
        {
            return notable == null || clanId != State.PlayerClanId ? 0 : notable.PlayerRelation;
        }
        public void AdjustNotableRelation(string notableId, int delta, string reason)
        {
            var notable = State.Notables?.FirstOrDefault(x => x.Id == notableId && x.IsAlive);
            if (notable == null || delta == 0) return;
            // A charming player wins more ground with the people, the same way
            // they win more allies with the lords.
            if (delta > 0) delta += C.RelationPerkBonus();
            // The sum is taken in long before clamping, so a huge delta cannot overflow. For
            // example, relation 95 with delta 10 clamps to 100 and change becomes 5.
            int value = (int)Math.Max(-100, Math.Min(100, (long)notable.PlayerRelation + delta));
            // When the clamp absorbs the whole delta, nothing is logged, no charm is trained and
            // the state is not touched.
            int change = value - notable.PlayerRelation; if (change == 0) return;
            notable.PlayerRelation = value;
            // Charm is trained by the change actually applied, after the perk bonus and the clamp.
            if (change > 0) C.TrainCharm(change);
            State.AddLog(LogCategory.Info, notable.Name + ": relation " + (change > 0 ? "+" : "") + change + " (" + reason + ").",
                notable.SettlementId);
            State.Touch();
        }

        // A settlement without a living notable gets a successor.
        public void ReplaceUnavailableNotables()
        {
            bool changed = false;
            foreach (var settlement in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                var current = SettlementNotable(settlement.Id);
                if (current == null)
                {
                    // The predecessor is picked with the same ordering as SettlementNotable but
                    // may be dead, so the inherited values come from the last holder.
                    var predecessor = State.Notables.Where(x => x.SettlementId == settlement.Id).OrderByDescending(x => x.Generation)
                        .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                    // The successor inherits culture and recruit refill pacing
                    // from the last holder.
                    current = CreateNotable(settlement, predecessor); State.Notables.Add(current);
                    // Every slot is repointed to the new notable, so RecruitSlotRelationReason
                    // finds a living provider again. The relation requirements stay as they were.
                    foreach (var slot in settlement.Recruits) slot.ProviderId = current.Id;
                    State.AddLog(LogCategory.Info, current.Name + " now handles recruitment at " + settlement.Name + ".", settlement.Id);
                    changed = true;
                }
                // The notable follows the settlement's owner.
                if (current.OwnerClanId != settlement.OwnerClanId)
                {
                    current.OwnerClanId = settlement.OwnerClanId;
                    changed = true;
                }
            }
            // Dead notables are pruned unless an active or offered contract
            // still names them as issuer.
            var referenced = new HashSet<string>((State.Contracts ?? new List<ContractState>()).Where(x =>
                x.Status == ContractStatus.Active || x.Status == ContractStatus.Offered).Select(x => x.IssuerNotableId), StringComparer.Ordinal);
            // The referenced set is built before pruning, so dead issuers of active or offered
            // contracts stay resolvable.
            if (State.Notables.RemoveAll(x => !x.IsAlive && !referenced.Contains(x.Id)) > 0) changed = true;
            if (changed) State.Touch();
        }
        public bool TryBeginRecruitPoolRecovery(Settlement settlement)
        {
            if (settlement == null || settlement.Type == SettlementType.Hideout) return false;
            var provider = SettlementNotable(settlement.Id);
            // Only one refill per settlement per game day is allowed.
            if (provider == null || provider.LastRecruitRefillDay >= State.Clock.Day) return false;
            // The day is stamped even when village rules then refuse recruitment, so a blocked day
            // still uses up that day's refill. The method returns true only when a refill may
            // proceed.
            provider.LastRecruitRefillDay = State.Clock.Day; State.Touch();
            return C.VillageRecruitmentReason(settlement).Length == 0;
        }
        // The settlement's owner recruits freely; anyone else needs the
        // provider's relation for the slot's tier.
        public string RecruitSlotRelationReason(Settlement settlement, RecruitSlot slot, string clanId)
        {
            if (settlement == null || slot == null) return "No recruitment provider is available.";
            string villageReason = C.VillageRecruitmentReason(settlement);
            // Village restrictions apply even to the owning clan, because they are checked before
            // the owner shortcut.
            if (villageReason.Length > 0) return villageReason;
            var provider = State.Notables?.FirstOrDefault(x => x.Id == slot.ProviderId && x.SettlementId == settlement.Id && x.IsAlive);
            if (provider == null) return "The local recruitment provider is unavailable.";
            if (settlement.OwnerClanId == clanId) return "";
            // Non-player clans read as 0 through NotableRelationFor, so they pass only slots
            // requiring 0 or less.
            return NotableRelationFor(clanId, provider) >= slot.RequiredRelation ? ""
                : provider.Name + " requires " + slot.RequiredRelation + " relation (" + NotableRelationFor(clanId, provider) + " now).";
        }
        public string RecruitmentReason(int slotIndex)
        {
            string disguiseReason = C.DisguiseBlockReason();
            if (disguiseReason.Length > 0) return disguiseReason;
            var freeReason = C.RequireFree();
            if (!freeReason.Ok) return freeReason.Message;
            var party = State.PlayerParty;
            var hero = State.PlayerHero;
            if (party.ClanId != State.PlayerClanId || !string.IsNullOrEmpty(party.EncounterId)) return "Can't recruit right now.";
            // The player hero must be active and actually present with the party, not just
            // recorded as its leader.
            if (hero == null || hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, hero)) return "You have to be with the party to recruit.";
            var settlement = C.CurrentSettlement();
            // Recruiting needs the party to be InSettlement and within 0.01 of the settlement's
            // position, matching the dungeon test used for prisoners.
            if (settlement == null || party.State != PartyState.InSettlement || Vec2.Distance(party.Position, settlement.Position) > 0.01)
                return "Recruits are found in settlements.";
            var owner = State.Clans.Get(settlement.OwnerClanId);
            if (settlement.Type == SettlementType.Hideout || owner == null || owner.IsBandit || owner.IsEliminated
                || !C.CanEnter(party, settlement)) return "You cannot recruit in a hostile settlement.";
            // Bounds and availability are checked before the slot is indexed below. Available !=
            // true also rejects a null slot.
            if (slotIndex < 0 || slotIndex >= settlement.Recruits.Count || settlement.Recruits[slotIndex]?.Available != true)
                return "Nobody in that slot.";
            var slot = settlement.Recruits[slotIndex];
            string relationReason = RecruitSlotRelationReason(settlement, slot, party.ClanId);
            if (relationReason.Length > 0) return relationReason;
            var unit = C.UnitDef(slot.UnitId);
            // A missing unit definition or a negative RecruitCost is reported as content error
            // rather than as a price.
            if (unit == null || unit.RecruitCost < 0) return "This recruit has invalid content.";
            // The party counts as full once total troops reach the limit. For example, with a
            // limit of 50, a party of 50 cannot recruit.
            if (party.Troops.TotalTroops >= C.PartySizeLimit(party)) return "Your party is full (" + C.PartySizeLimit(party) + ").";
            // The price comes from C.RecruitPrice for this party and unit. A missing player clan
            // fails the same way as lacking the gold.
            long price = C.RecruitPrice(party, unit);
            if (State.PlayerClan == null || State.PlayerClan.Gold < price)
                return "You need " + price + " denars to recruit a " + unit.Name + ".";
            return "";
        }
    }
}
