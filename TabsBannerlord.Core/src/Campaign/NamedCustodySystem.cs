/*
 * Checks and changes who holds a captive named hero: a party or the dungeon of a settlement.
 * NamedCustodyIntegrityReason is the shared consistency test that the captor lookup, the action
 * gate and both commands rely on before trusting a hero's captor fields. The reason methods return
 * an empty string when an action is allowed and a player-facing message otherwise. The commands
 * call the matching reason method first and change state only when it is empty. A transfer moves
 * the hero id between the player party's prisoner roster and the dungeon's, and keeps the hero's
 * captor fields in step.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class NamedCustodySystem
    {
        private readonly Campaign C;
        internal NamedCustodySystem(Campaign host) { C = host; }
        /// <summary>
        /// Reads C.State on every access, so it always reflects the host campaign's current state
        /// object.
        /// </summary>
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Returns an empty string only when the captivity record agrees everywhere. The hero must
        /// be Captive, with a capture minute between 0 and now and no free party or settlement.
        /// There must be exactly one live custodian, and the id must appear once across all
        /// prisoner rosters and in no troop or garrison roster.
        /// </summary>
        public string NamedCustodyIntegrityReason(string heroId)
        {
            var hero = State.Heroes.Get(heroId);
            if (hero == null || hero.State != HeroState.Captive) return "That hero isn't a prisoner.";
            if (hero.CaptiveSinceMinute < 0 || hero.CaptiveSinceMinute > State.Clock.Minute) return "The prisoner's capture time is invalid.";
            if (!string.IsNullOrEmpty(hero.PartyId) || !string.IsNullOrEmpty(hero.SettlementId)) return "The prisoner's location conflicts with their custody record.";
            bool partyCustody = !string.IsNullOrEmpty(hero.CaptorPartyId);
            // The two sides are equal only when both captor ids are set or neither is, so past
            // this line exactly one custodian id is present.
            if (partyCustody == !string.IsNullOrEmpty(hero.CaptorSettlementId)) return "The prisoner must have exactly one custodian.";
            TroopRoster roster;
            if (partyCustody)
            {
                var party = State.Parties.Get(hero.CaptorPartyId);
                // A party custodian counts only while its clan still exists and its state is
                // Active, InSettlement or Engaged.
                if (party == null || !State.Clans.Contains(party.ClanId) || (party.State != PartyState.Active && party.State !=
                    PartyState.InSettlement && party.State != PartyState.Engaged))
                    return "The prisoner's captor party is no longer available.";
                roster = party.Prisoners;
            }
            else
            {
                var dungeon = State.Settlements.Get(hero.CaptorSettlementId);
                // Hideouts cannot hold named prisoners, and the owning clan of the settlement must
                // still exist.
                if (dungeon == null || dungeon.Type == Content.SettlementType.Hideout || !State.Clans.Contains(dungeon.OwnerClanId))
                    return "The prisoner's holding settlement is not available.";
                roster = dungeon.Prisoners;
            }
            // Using Count(...) != 1 rejects both a missing entry and a duplicate in the
            // custodian's own roster.
            if (roster?.Heroes == null || roster.Heroes.Count(id => id == hero.Id) != 1)
                return "The prisoner is missing from their custodian's roster or recorded more than once.";
            // The global sum must be exactly 1, so a stray copy in some other prisoner roster
            // fails even when the custodian's roster is correct. Null rosters count as zero.
            if (State.Parties.Sum(p => p.Prisoners?.Heroes?.Count(id => id == hero.Id) ?? 0) + State.Settlements.Sum(s =>
                s.Prisoners?.Heroes?.Count(id => id == hero.Id) ?? 0) != 1 || State.Parties.Any(p => p.Troops?.Heroes?.Contains(hero.Id) ?? false) ||
                State.Settlements.Any(s => s.Garrison?.Heroes?.Contains(hero.Id) ?? false))
                return "The prisoner has conflicting roster records.";
            return "";
        }
        /// <summary>
        /// Returns null for a null hero or a failed integrity check. Otherwise it returns the
        /// captor party's clan or the dungeon owner's clan. The hero is re-read by id, so the
        /// captor fields come from state rather than from the passed instance.
        /// </summary>
        public Clan HeroCaptorClan(Hero hero)
        {
            if (hero == null || NamedCustodyIntegrityReason(hero.Id).Length > 0) return null;
            hero = State.Heroes.Get(hero.Id);
            return State.Clans.Get(!string.IsNullOrEmpty(hero.CaptorPartyId) ? State.Parties.Get(hero.CaptorPartyId)?.ClanId
                : State.Settlements.Get(hero.CaptorSettlementId)?.OwnerClanId);
        }
        /// <summary>
        /// A party is reserved while it is Engaged, while it carries an encounter id, or while any
        /// encounter not yet Committed or Cancelled names it as initiator or participant.
        /// </summary>
        internal bool NamedCustodyPartyReserved(string partyId)
        {
            var party = State.Parties.Get(partyId);
            return party != null && (party.State == PartyState.Engaged || !string.IsNullOrEmpty(party.EncounterId) || State.Encounters.Any(e =>
                e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled && (e.InitiatorPartyId == partyId || e.AllParties.Contains(partyId))));
        }
        public bool NamedCustodyReserved(Hero hero)
        {
            hero = hero == null ? null : State.Heroes.Get(hero.Id);
            // Only party custody can be reserved, so a hero held in a settlement always yields
            // false.
            return hero != null && !string.IsNullOrEmpty(hero.CaptorPartyId) && NamedCustodyPartyReserved(hero.CaptorPartyId);
        }

        internal Settlement NamedPrisonerDungeon()
        {
            var s = C.CurrentSettlement();
            // The current settlement counts as the dungeon only if the player clan owns it, it is
            // a town or castle, the player party may enter it, and the party stands within 0.01 of
            // its position.
            return s == null || s.OwnerClanId != State.PlayerClanId || (s.Type != Content.SettlementType.Town && s.Type !=
                Content.SettlementType.Castle) || !C.CanEnter(State.PlayerParty, s) || Vec2.Distance(State.PlayerParty.Position,
                s.Position) > 0.01 ? null : s;
        }
        /// <summary>
        /// With inDungeon false, the hero must be held by the player's party. With inDungeon true,
        /// the hero must be held in the dungeon from NamedPrisonerDungeon. The checks run in a
        /// fixed order, so the first failing message is the one returned.
        /// </summary>
        public string NamedPrisonerActionReason(string heroId, bool inDungeon)
        {
            string reason = C.PrisonerCommandReason();
            if (reason.Length > 0) return reason;
            if (NamedCustodyPartyReserved(State.PlayerPartyId)) return "Deal with the encounter first.";
            reason = NamedCustodyIntegrityReason(heroId);
            if (reason.Length > 0) return reason;
            var hero = State.Heroes.Get(heroId);
            if (hero.IsPlayer || hero.Id == State.PlayerHeroId) return "You cannot manage your own captivity here.";
            if (NamedCustodyReserved(hero)) return "Wait for the captor's fight to finish.";
            if (!inDungeon) return hero.CaptorPartyId == State.PlayerPartyId ? "" : "You're not holding that hero.";
            var dungeon = NamedPrisonerDungeon();
            return dungeon == null || hero.CaptorSettlementId != dungeon.Id ? "Go to the dungeon where they're held, in a town or castle of yours." : "";
        }
        public string PrisonerHeroTransferReason(string heroId, bool toDungeon)
        {
            // The hero must start on the opposite side. Moving into the dungeon requires party
            // custody, moving out requires the dungeon. A dungeon is needed either way, and the
            // receiving roster must not already hold the id.
            string reason = NamedPrisonerActionReason(heroId, !toDungeon);
            if (reason.Length > 0) return reason;
            var dungeon = NamedPrisonerDungeon();
            if (dungeon == null) return "Go to a town or castle of yours to move named prisoners.";
            return (toDungeon ? dungeon.Prisoners : State.PlayerParty.Prisoners).Heroes.Contains(heroId) ? "The receiving roster already records this prisoner." : "";
        }
        public CommandResult TransferPrisonerHero(string heroId, bool toDungeon)
        {
            string reason = PrisonerHeroTransferReason(heroId, toDungeon);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // Once the reason check has passed, dungeon is non-null and the hero is in the source
            // roster.
            var hero = State.Heroes.Get(heroId); var dungeon = NamedPrisonerDungeon();
            var source = toDungeon ? State.PlayerParty.Prisoners : dungeon.Prisoners;
            var target = toDungeon ? dungeon.Prisoners : State.PlayerParty.Prisoners;
            // The roster move and the captor-field update must happen together. Without either,
            // NamedCustodyIntegrityReason would reject the hero on the next action.
            source.Heroes.Remove(hero.Id); target.Heroes.Add(hero.Id);
            hero.CaptorPartyId = toDungeon ? "" : State.PlayerPartyId; hero.CaptorSettlementId = toDungeon ? dungeon.Id : "";
            string message = hero.Name + " transferred to " + (toDungeon ? dungeon.Name + "'s dungeon" : "your party") + ".";
            State.AddLog(LogCategory.Captivity, message, hero.Id, dungeon.Id); State.Touch(); return CommandResult.Success(message);
        }
        public CommandResult ReleasePrisonerHero(string heroId, bool inDungeon)
        {
            string reason = NamedPrisonerActionReason(heroId, inDungeon);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Get(heroId);
            OutcomeCommitter.ReleaseHero(C, hero, inDungeon ? "released from your dungeon" : "released by your warband");
            string relationText = "";
            if (!string.IsNullOrEmpty(hero.ClanId) && hero.ClanId != State.PlayerClanId)
            {
                var prisonerClan = State.Clans.Get(hero.ClanId);
                // The comparison with false also skips a clan that cannot be found, so neither
                // bandits nor missing clans give a relation gain.
                if (prisonerClan?.IsBandit == false)
                {
                    var p = Campaign.PersonalityOf(hero);
                    // The gain is 4, plus 2 for positive Honor, plus 2 for positive Mercy. For
                    // example, Honor 1 and Mercy 0 gives 6, and both positive gives 8.
                    int gain = 4 + (p.Honor > 0 ? 2 : 0) + (p.Mercy > 0 ? 2 : 0);
                    C.AdjustClanRelation(State.PlayerClanId, hero.ClanId, gain);
                    C.RememberHero(hero, "released", "");
                    relationText = " Relation with " + State.Clans.Get(hero.ClanId).Name + " +" + gain + ".";
                    C.CompanionsReactToRelease(hero);
                }
            }
            State.Touch(); return CommandResult.Success("Released " + hero.Name + "." + relationText);
        }
    }
}
