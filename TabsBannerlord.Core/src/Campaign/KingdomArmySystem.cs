/*
 * Manages kingdom-called warbands in the player's clan army: it prices and checks a call, enlists
 * a party, releases it, charges daily influence upkeep and rallies cohesion. QuoteKingdomArmyCall
 * runs a fixed chain of checks, and the first one that fails sets the reason. CallKingdomArmyParty
 * recomputes that quote and, when given the quote the player saw, refuses if any term differs.
 * Each member keeps the clan, hero and kingdom it was called under, and KingdomArmyMemberAvailable
 * compares them with current state. RemoveKingdomArmyMember restores a member through the host
 * before dropping it. The army ends when a release or unpaid upkeep leaves no members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class KingdomArmySystem
    {
        private readonly Campaign C;

        internal KingdomArmySystem(Campaign host)
        {
            C = host;
        }

        private bool IsBattleFrozen
        {
            get { return C.IsBattleFrozen; }
        }

        private TabsBannerlord.Core.World.NavGrid Nav
        {
            get { return C.Nav; }
        }

        private CampaignState State
        {
            get { return C.State; }
        }

        internal bool KingdomArmyWar(string kingdomId)
        {
            // True when any war stance pairs this kingdom with a faction the host recognizes, on
            // either side of the stance.
            return !string.IsNullOrEmpty(kingdomId) && State.Stances.Any(s =>
                s.Stance == Stance.War &&
                ((s.A == kingdomId && C.KnownDiplomacyFaction(s.B)) ||
                 (s.B == kingdomId && C.KnownDiplomacyFaction(s.A))));
        }

        internal bool KingdomArmyAuthority(string kingdomId)
        {
            // The player may command kingdom warbands only while the player clan belongs to that
            // kingdom and sits on its council.
            return !string.IsNullOrEmpty(kingdomId) && State.PlayerClan != null &&
                State.PlayerClan.KingdomId == kingdomId && C.CouncilMember(kingdomId, State.PlayerClanId);
        }

        internal bool KingdomArmyMemberAvailable(Party party, ClanArmyMember member)
        {
            // The member must be a kingdom call that still matches this party, its owner clan and
            // its leader hero. It must not belong to the player clan. The player must still have
            // authority, and the kingdom must still be at war.
            if (member == null || !member.KingdomCall || party == null || party.Id != member.PartyId ||
                !Campaign.ClanArmyLiveParty(party, member.OwnerClanId) || party.Kind != PartyKind.Lord ||
                party.LeaderHeroId != member.LeaderHeroId || member.OwnerClanId == State.PlayerClanId ||
                !KingdomArmyAuthority(member.KingdomId) || !KingdomArmyWar(member.KingdomId))
                return false;
            Clan clan = State.Clans.Get(member.OwnerClanId);
            Hero heroMember = State.Heroes.Get(member.LeaderHeroId);
            // The clan and hero are checked again against current state: the clan is active,
            // non-bandit and still in the member's kingdom, and the hero is active, still in that
            // clan and present with the party.
            return clan != null && !clan.IsEliminated && !clan.IsBandit && !clan.IsPlayerClan &&
                clan.KingdomId == member.KingdomId && heroMember != null &&
                heroMember.State == HeroState.Active && heroMember.ClanId == member.OwnerClanId &&
                Campaign.IsPresentPartyHero(party, heroMember);
        }

        public bool IsKingdomArmyParty(Party party)
        {
            ClanArmyState state = State.ClanArmy;
            // A party counts only while the active army is owned by the player clan and led by the
            // player's own party.
            if (party == null || state?.Active != true || state.OwnerClanId != State.PlayerClanId ||
                state.LeaderPartyId != State.PlayerPartyId)
                return false;
            ClanArmyMember member = state.Members?.FirstOrDefault(m => m.PartyId == party.Id && m.KingdomCall);
            return KingdomArmyMemberAvailable(party, member);
        }

        public int KingdomArmyGuestInfluence(Party party)
        {
            // The daily upkeep is one influence per 25 combatants, rounded up, with a floor of 2.
            // Example: 60 combatants gives ceil(2.4) = 3, and 30 gives ceil(1.2) = 2. A null party
            // costs 2.
            return party != null ? Math.Max(2, (int)Math.Ceiling(C.PartyCombatants(party) / 25.0)) : 2;
        }

        public long KingdomArmyDaysServed(string partyId)
        {
            return KingdomArmyDaysRemaining(partyId);
        }

        public long KingdomArmyDaysRemaining(string partyId)
        {
            ClanArmyMember member = State.ClanArmy?.Members?.FirstOrDefault(m => m.PartyId == partyId && m.KingdomCall);
            // Counts days since CalledDay, never below 0. A party that is not a kingdom-called
            // member gives 0.
            return member != null ? Math.Max(0, State.Clock.Day - member.CalledDay) : 0;
        }

        internal string KingdomArmyDepartureReason(Party party, ClanArmyMember member)
        {
            // The checks follow a fixed order, and the first failed condition names the cause.
            // When none of them failed, the last line blames the party or its captain.
            if (!KingdomArmyAuthority(member.KingdomId))
                return "your kingdom command authority ended.";
            if (State.Clans.Get(member.OwnerClanId)?.KingdomId != member.KingdomId)
                return "its clan's allegiance changed.";
            if (!KingdomArmyWar(member.KingdomId))
                return "the kingdom is at peace.";
            return "its captain or warband is gone.";
        }

        public KingdomArmyCallQuote QuoteKingdomArmyCall(string partyId)
        {
            Party party = State.Parties.Get(partyId);
            // The terms are recorded before validation, so a failed quote still reports the party,
            // the kingdom and the prices. The flat cost is 20 influence, and the daily rate comes
            // from the party's combatant count.
            KingdomArmyCallQuote quote = new KingdomArmyCallQuote
            {
                PartyId = partyId ?? "",
                OwnerClanId = party?.ClanId ?? "",
                LeaderHeroId = party?.LeaderHeroId ?? "",
                KingdomId = State.PlayerClan?.KingdomId ?? "",
                LeaderPartyId = State.PlayerPartyId,
                InfluenceCost = 20,
                DailyInfluence = KingdomArmyGuestInfluence(party),
                ServiceDays = 0
            };
            // The host's cargo-command reason is checked first. If that gate fails, the quote
            // returns with it and none of the army checks run.
            quote.Reason = C.CargoCommandReason();
            if (!quote.Ok)
                return quote;
            ClanArmyState state = State.ClanArmy;
            Clan clan = State.Clans.Get(party?.ClanId);
            Hero leader = State.Heroes.Get(party?.LeaderHeroId);
            // Each check below runs only when every earlier one passed, so the reason shown is the
            // first obstacle in this order.
            if (!C.ClanArmyPlayerAvailable() || !State.PlayerHero.CanFight)
                quote.Reason = "Your commander has to be fit and free to lead.";
            else if (!KingdomArmyAuthority(quote.KingdomId))
                quote.Reason = "Only sworn vassals and rulers can call kingdom warbands.";
            else if (!KingdomArmyWar(quote.KingdomId))
                quote.Reason = "Kingdom warbands only come when your kingdom is at war.";
            else if (state == null || state.Members == null)
                quote.Reason = "Armies are unavailable.";
            else if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || C.ClanArmyPartyReserved(State.PlayerPartyId) || C.ClanArmyBattleReserved())
                quote.Reason = "Wait for every army party's fighting to finish.";
            else if (!state.Active && (!Campaign.MilitaryFinite(state.Cohesion) || state.Cohesion < 20 ||
                state.Members.Count != 0))
                quote.Reason = "Get cohesion back to 20 and finish the last army's orders first.";
            else if (state.Active && (state.OwnerClanId != State.PlayerClanId ||
                state.LeaderPartyId != State.PlayerPartyId))
                quote.Reason = "Your commander isn't leading this army.";
            else if (party == null || party.Kind != PartyKind.Lord || clan == null || clan.Id == State.PlayerClanId ||
                clan.IsPlayerClan || clan.IsBandit || clan.IsEliminated || clan.KingdomId != quote.KingdomId ||
                C.MilitaryPartyFor(party) != null)
                quote.Reason = "Pick another clan's lord party from your kingdom.";
            else if ((party.State != PartyState.Active && party.State != PartyState.InSettlement) ||
                party.AiFrozen || leader == null || !leader.CanFight || leader.ClanId != clan.Id ||
                !Campaign.IsPresentPartyHero(party, leader))
                quote.Reason = "Its captain has to be fit, free and there.";
            else if (C.ClanArmyPartyReserved(party.Id))
                quote.Reason = "It has to finish its fight first.";
            else if (C.ClanArmyContains(party.Id))
                quote.Reason = "This warband is already in your army.";
            else if (state.Members.Count(m => m.KingdomCall) >= 3 ||
                state.Members.Count >= 5)
                quote.Reason = "All three allied places are taken.";
            else if (party.ActiveRaid != null || party.Order.Kind == OrderKind.Raid ||
                party.Order.Kind == OrderKind.Besiege ||
                State.Sieges.Any(s => s.BesiegerPartyId == party.Id && s.Stage != SiegeStage.Ended))
                quote.Reason = "It has a raid or siege to finish first.";
            else if (C.ClanRelation(State.PlayerClanId, clan.Id) < 0)
                quote.Reason = "Settle your feud with this clan first.";
            else if (!Nav.IsPassable(State.PlayerParty.Position) || !Nav.IsPassable(party.Position) ||
                !Nav.SameComponent(State.PlayerParty.Position, party.Position))
                quote.Reason = "It can't reach your commander.";
            else if (!Campaign.MilitaryFinite(State.PlayerClan.Influence) || State.PlayerClan.Influence < 20)
                quote.Reason = "Calling a warband costs " + 20 + " influence.";
            else if (State.Clock.Day > 9223372036854775800L)
                quote.Reason = "Service cannot be recorded at this date.";
            return quote;
        }

        internal bool KingdomArmyOfferMatches(KingdomArmyCallQuote a, KingdomArmyCallQuote b)
        {
            // Compares every term the player was shown, so a change in party, clan, leader,
            // kingdom, army leader or prices rejects the call.
            return a != null && b != null && a.PartyId == b.PartyId && a.OwnerClanId == b.OwnerClanId &&
                a.LeaderHeroId == b.LeaderHeroId && a.KingdomId == b.KingdomId && a.LeaderPartyId == b.LeaderPartyId &&
                a.InfluenceCost == b.InfluenceCost && a.DailyInfluence == b.DailyInfluence && a.ServiceDays == b.ServiceDays;
        }

        public CommandResult CallKingdomArmyParty(string partyId, KingdomArmyCallQuote expectedQuote = null)
        {
            // The quote is rebuilt at call time because state may have changed since the player
            // saw it.
            KingdomArmyCallQuote quote = QuoteKingdomArmyCall(partyId);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            if (expectedQuote != null && !KingdomArmyOfferMatches(expectedQuote, quote)) return CommandResult.Fail("The warband or terms changed. Check the call again.");
            ClanArmyState state = State.ClanArmy;
            Party party = State.Parties.Require(partyId);
            // Influence is spent before the army is created or joined. All checks have already
            // passed at this point.
            State.PlayerClan.Influence -= quote.InfluenceCost;
            // Starts a fresh army with a new id when none is active. If the player already leads
            // an active army, its id and start time are kept.
            if (!state.Active)
            {
                state.Active = true;
                state.Id = State.Ids.Allocate("army");
                state.OwnerClanId = State.PlayerClanId;
                state.LeaderPartyId = State.PlayerPartyId;
                state.StartedMinute = State.Clock.Minute;
            }
            // Stores the clan, hero and kingdom of the call so that later availability checks can
            // detect changes. LastSupportDay is today, so upkeep is first charged on a later day.
            state.Members.Add(new ClanArmyMember
            {
                PartyId = party.Id,
                KingdomCall = true,
                OwnerClanId = quote.OwnerClanId,
                LeaderHeroId = quote.LeaderHeroId,
                KingdomId = quote.KingdomId,
                CalledDay = State.Clock.Day,
                EndsDay = State.Clock.Day + 7,
                LastSupportDay = State.Clock.Day
            });
            // Keeps members in ordinal PartyId order, so that iteration is the same in every run.
            state.Members.Sort((a, b) => string.CompareOrdinal(a.PartyId, b.PartyId));
            C.WakeClanArmyParty(party);
            string text = party.Name + " answered your call. " + quote.InfluenceCost + " influence spent; " + quote.DailyInfluence +
                " influence every dawn after, for as long as it serves. It's on its way to your commander.";
            State.AddLog(LogCategory.Politics, text, state.Id, party.Id, party.ClanId);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string KingdomArmyReleaseReason(string partyId)
        {
            // Release follows the same gate as disbanding the army, and adds a check that the
            // party is a kingdom-called member.
            string reason = C.ClanArmyActionReason("", "disband");
            if (reason.Length > 0) return reason;
            return State.ClanArmy.Members.Any(m => m.PartyId == partyId && m.KingdomCall)
                ? ""
                : "This warband isn't answering your call.";
        }

        internal void RemoveKingdomArmyMember(ClanArmyMember member)
        {
            // The member is restored through the host before it leaves the list.
            C.RestoreClanArmyMember(member);
            State.ClanArmy.Members.Remove(member);
        }

        public CommandResult ReleaseKingdomArmyParty(string partyId)
        {
            string reason = KingdomArmyReleaseReason(partyId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            ClanArmyState state = State.ClanArmy;
            ClanArmyMember member = state.Members.First(m => m.PartyId == partyId && m.KingdomCall);
            RemoveKingdomArmyMember(member);
            string text = (State.Parties.Get(partyId)?.Name ?? "The allied warband") + " went back to its own orders. It keeps its men and goods; the influence spent is gone.";
            State.AddLog(LogCategory.Politics, text, state.Id, partyId);
            // Releasing the last member of any kind ends the army.
            if (state.Members.Count == 0) C.EndClanArmy("The last supporting warband was released.", false);
            State.Touch();
            return CommandResult.Success(text);
        }

        public void DailyKingdomArmySupport()
        {
            ClanArmyState state = State.ClanArmy;
            // Upkeep is skipped while battles are reserved or frozen, or while an encounter is
            // pending. It is charged on a later call once these have cleared.
            if (state?.Active != true || C.ClanArmyBattleReserved() || IsBattleFrozen ||
                !string.IsNullOrEmpty(State.Player.PendingEncounterId))
                return;
            // Reconciliation may remove members or end the army, so both are checked again
            // afterwards.
            C.ReconcileClanArmy();
            if (!state.Active || state.Members == null) return;
            // Only members not yet charged today are billed. A second call on the same day finds
            // none and returns.
            var members = state.Members.Where(m => m.KingdomCall && m.LastSupportDay < State.Clock.Day).ToList();
            if (members.Count == 0) return;
            int cost = members.Sum(m => KingdomArmyGuestInfluence(State.Parties.Get(m.PartyId)));
            // If the clan cannot pay the full bill, nothing is deducted and every kingdom-called
            // member leaves, including those already paid today. Other members stay, and the army
            // ends only if none remain.
            if (!Campaign.MilitaryFinite(State.PlayerClan.Influence) || State.PlayerClan.Influence < cost)
            {
                foreach (ClanArmyMember member in state.Members.Where(m => m.KingdomCall).ToList())
                    RemoveKingdomArmyMember(member);
                string text = "Your allied warbands left: the army couldn't pay " + cost +
                    " influence in daily support. Nothing was taken.";
                State.AddLog(LogCategory.Politics, text, state.Id);
                C.Raise(CampaignEventKind.Warning, text, true, state.Id);
                if (state.Members.Count == 0) C.EndClanArmy("Couldn't pay for kingdom support.", false);
            }
            else
            {
                // A full payment stamps every billed member with today, so none is billed twice on
                // the same day.
                State.PlayerClan.Influence -= cost;
                foreach (ClanArmyMember member in members) member.LastSupportDay = State.Clock.Day;
            }
            State.Touch();
        }

        public string RallyArmyReason()
        {
            string reason = C.ClanArmyActionReason("", "disband");
            if (reason.Length > 0) return reason;
            if (!State.PlayerHero.CanFight) return "Let your commander recover before rallying the army.";
            // Rallying needs finite cohesion below 100, and at most one rally per day. Any missing
            // or non-finite influence under 10 blocks it.
            if (!Campaign.MilitaryFinite(State.ClanArmy.Cohesion) || State.ClanArmy.Cohesion >= 100) return "The army's cohesion is already full.";
            if (State.ClanArmy.LastRallyDay >= State.Clock.Day) return "Your commander has already rallied an army today.";
            return Campaign.MilitaryFinite(State.PlayerClan.Influence) && State.PlayerClan.Influence >= 10 ? "" : "Rallying the army costs " + 10 + " influence.";
        }

        public CommandResult RallyArmy()
        {
            string reason = RallyArmyReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            State.PlayerClan.Influence -= 10;
            // Adds 20 cohesion, capped at 100. Example: cohesion 90 becomes 100, and the full 10
            // influence is still spent.
            State.ClanArmy.Cohesion = Math.Min(100, State.ClanArmy.Cohesion + 20);
            State.ClanArmy.LastRallyDay = State.Clock.Day;
            string text = "Your commander rallied the army for " + 10 + " influence. Cohesion is " + State.ClanArmy.Cohesion.ToString("0") + ".";
            State.AddLog(LogCategory.Politics, text, State.ClanArmy.Id);
            State.Touch();
            return CommandResult.Success(text);
        }
    }
}
