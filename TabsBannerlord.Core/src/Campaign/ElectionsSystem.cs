/*
 * Handles succession to kingdom crowns: a ruling clan leader's death queues the kingdom for an
 * election, a daily pass turns queued kingdoms into council ruler-election decisions, and the
 * player's ruling clan can abdicate into one. ClaimScore ranks clans by renown, towns and castles
 * held, and lord or player party strength. It is used both to pick claimants and to sway council
 * votes. The council decision code asks this class whether an election has gone stale, how each
 * clan votes, and what the result does. In this class a kingdom's ruler changes only through
 * TransferCrown, which also keeps the player's service record in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class ElectionsSystem
    {
        private readonly Campaign C;
        internal ElectionsSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// A null clan scores 0, and villages, other settlement kinds and non-lord parties add
        /// nothing. Example: renown 400, two towns or castles and 500 party strength give 400 + 300
        /// + 100 = 800.
        /// </summary>
        public double ClaimScore(Clan clan)
        {
            if (clan == null) { return 0; }
            int holdings = State.Settlements.Count(s => s.OwnerClanId == clan.Id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
            double army = State.ActiveParties.Where(p => p.ClanId == clan.Id && (p.Kind == PartyKind.Lord || p.Kind == PartyKind.Player)).Sum(C.PartyStrength);
            return clan.Renown + holdings * 150 + army / 5;
        }

        internal void NoteRulerDeath(Hero h)
        {
            // A null hero looks up an empty id. The method acts only when the hero led its clan
            // and the pending-elections list exists.
            Clan house = State.Clans.Get(h?.ClanId ?? "");
            if (house == null || house.LeaderHeroId != h.Id || State.Diplomacy?.PendingElections == null)
            {
                return;
            }
            // One clan may rule several kingdoms, so each non-eliminated kingdom it rules is
            // queued, and the Contains check keeps the list free of duplicates.
            foreach (Kingdom k in State.Kingdoms.Where(k => !k.IsEliminated && k.RulerClanId == house.Id))
            {
                if (!State.Diplomacy.PendingElections.Contains(k.Id))
                {
                    State.Diplomacy.PendingElections.Add(k.Id);
                }
            }
            State.Touch();
        }

        internal bool ElectionLive(string kingdomId)
        {
            // A missing politics state or decision list makes the chain null, and null == true is
            // false, so no live election is reported.
            return State.Politics?.Decisions?.Any(d => d.KingdomId == kingdomId &&
                d.Kind == KingdomDecisionKind.RulerElection && Campaign.CouncilIsLive(d)) == true;
        }

        internal void DailyElections()
        {
            var pending = State.Diplomacy?.PendingElections;
            if (pending == null || pending.Count == 0 || State.Politics == null || !State.Politics.Initialized)
            {
                return;
            }
            // Iterates a copy because entries are removed from pending inside the loop.
            foreach (string kingdomId in pending.ToList())
            {
                Clan ruler = C.ServiceRuler(kingdomId);
                // The != false test treats a kingdom missing from the list (null) like an
                // eliminated one, so both are dropped for good, as are kingdoms with no service
                // ruler.
                if (ruler == null || State.Kingdoms.Get(kingdomId)?.IsEliminated != false)
                {
                    pending.Remove(kingdomId);
                    State.Touch();
                    continue;
                }
                // Without a living diplomacy ruler the entry stays queued and is retried on a
                // later day, as it is when an election is already live or the faction is reserved.
                if (C.LivingDiplomacyRuler(kingdomId) == null)
                {
                    continue;
                }
                if (ElectionLive(kingdomId) || C.DiplomacyFactionReserved(kingdomId))
                {
                    continue;
                }
                // From here the entry is consumed whether or not a decision is made, so a council
                // with no other clan, or whose ruler no longer sits on it, ends the queued
                // election with no vote.
                pending.Remove(kingdomId);
                State.Touch();
                // The best claim other than the ruler's becomes the candidate, with ties going to
                // the ordinally smallest id. The sitting ruler is the rival, so a passed vote
                // crowns the candidate and a failed one keeps the crown.
                Clan candidate = C.CouncilMembers(kingdomId).Where(c => c.Id != ruler.Id)
                    .OrderByDescending(ClaimScore).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault();
                if (candidate != null && C.CouncilMember(kingdomId, ruler.Id))
                {
                    var decision = C.NewCouncilDecision(kingdomId, ruler.Id, KingdomDecisionKind.RulerElection);
                    decision.CandidateClanId = candidate.Id;
                    decision.RivalClanId = ruler.Id;
                    State.Politics.Decisions.Add(decision);
                    // Only one council vote runs at a time. If another decision of this kingdom is
                    // already voting, the new one is stored unopened and a log entry explains the
                    // wait.
                    if (State.Politics.Decisions.Any(d => !ReferenceEquals(d, decision) &&
                            d.KingdomId == kingdomId && d.Status == KingdomDecisionStatus.Voting))
                    {
                        State.AddLog(LogCategory.Politics, State.Kingdoms.Require(kingdomId).Name +
                            " will elect its ruler once the council's current vote is done.", kingdomId, decision.Id);
                    }
                    else
                    {
                        C.OpenCouncilDecision(decision);
                    }
                }
            }
        }

        // ---- voluntary abdication --------------------------------------

        /// <summary>Empty when the ruling clan can put the crown up for a vote.</summary>
        public string AbdicateReason()
        {
            // General council eligibility is checked first, so its message takes precedence over
            // the abdication-specific ones.
            string vote = C.PlayerCouncilReason();
            if (vote.Length > 0)
            {
                return vote;
            }
            string kingdomId = State.PlayerClan.KingdomId;
            if (C.ServiceRuler(kingdomId)?.Id != State.PlayerClanId)
            {
                return "Only the ruler can abdicate.";
            }
            if (C.CouncilMembers(kingdomId).Count(c => c.Id != State.PlayerClanId) == 0)
            {
                return "Nobody else on the council could take the crown.";
            }
            if (State.Politics.Decisions.Any(d => Campaign.CouncilIsLive(d) && d.KingdomId == kingdomId))
            {
                return "Wait for the council's current vote to end.";
            }
            // Refuses only when the clock is within 2880 minutes (two days) of long.MaxValue, so a
            // time that far ahead still fits in a long.
            return State.Clock.Minute <= long.MaxValue - 2880 ? "" : "A vote cannot be recorded at this date.";
        }

        public CommandResult Abdicate()
        {
            // Re-running the reason check means the command is refused under exactly the
            // conditions AbdicateReason reports.
            string err = AbdicateReason();
            if (err.Length > 0)
            {
                return CommandResult.Fail(err);
            }
            string kingdomId = State.PlayerClan.KingdomId;
            // The two strongest claimants other than the player, with ties broken by ordinal id.
            // AbdicateReason guarantees at least one exists.
            var pool = C.CouncilMembers(kingdomId).Where(c => c.Id != State.PlayerClanId)
                .OrderByDescending(ClaimScore).ThenBy(c => c.Id, StringComparer.Ordinal).Take(2).ToList();
            if (pool.Count == 1)
            {
                // A one-clan council chooses itself.
                TransferCrown(kingdomId, pool[0]);
                return CommandResult.Success("You abdicated. " + pool[0].Name + " now rules " + State.Kingdoms.Require(kingdomId).Name + ".");
            }
            var decision = C.NewCouncilDecision(kingdomId, State.PlayerClanId, KingdomDecisionKind.RulerElection);
            // The runner-up is the candidate and the top claimant the rival, so a failed vote
            // crowns the top claimant. The player clan is neither, so either outcome moves the
            // crown away from the player.
            decision.CandidateClanId = pool[1].Id;
            decision.RivalClanId = pool[0].Id;
            // Abdication removes the half-point lean toward the ruling side in
            // CouncilElectionPreference.
            decision.Abdication = true;
            State.Politics.Decisions.Add(decision);
            C.OpenCouncilDecision(decision);
            State.Touch();
            return CommandResult.Success("You will abdicate. The council chooses between " + pool[0].Name + " and " + pool[1].Name + " over two days; you still rule until then.");
        }

        internal string ElectionStaleReason(KingdomDecision decision)
        {
            // Stale when either claimant has left the council or both are the same clan. An empty
            // result means the vote can go on.
            if (!C.CouncilMember(decision.KingdomId, decision.CandidateClanId) ||
                !C.CouncilMember(decision.KingdomId, decision.RivalClanId))
            {
                return "A claimant no longer sits on the council.";
            }
            return decision.CandidateClanId == decision.RivalClanId ? "There is only one claimant." : "";
        }

        internal bool CouncilElectionPreference(KingdomDecision decision, Clan clan, out string reason)
        {
            // Claimants vote for themselves: true backs the candidate, false the rival.
            if (clan.Id == decision.CandidateClanId)
            {
                reason = "Votes for itself.";
                return true;
            }
            if (clan.Id == decision.RivalClanId)
            {
                reason = "Votes for itself.";
                return false;
            }
            Clan c = State.Clans.Get(decision.CandidateClanId), r = State.Clans.Get(decision.RivalClanId);
            // Example: relation +30 to the candidate and -10 to the rival gives regard 2.0, and
            // claim scores 900 against 600 give claim 1.0. An ordinary election subtracts 0.5,
            // leaving 2.5 > 0, so the clan favours the candidate. An exact zero favours the rival.
            double regard = (C.ClanRelation(clan.Id, decision.CandidateClanId) - C.ClanRelation(clan.Id, decision.RivalClanId)) / 20.0;
            double claim = (ClaimScore(c) - ClaimScore(r)) / 300.0;
            bool favours = regard + claim - (decision.Abdication ? 0.0 : 0.5) > 0;
            string who = favours ? c?.Name : r?.Name;
            // The reason names whichever factor is larger in size, once it passes 0.25. If both
            // are at most 0.25, their sum cannot beat the 0.5 lean, so an ordinary election then
            // goes to the ruling clan as loyalty.
            reason = Math.Abs(regard) >= Math.Abs(claim) && Math.Abs(regard) > 0.25 ? "Favours " + who + ", its friends."
                : Math.Abs(claim) > 0.25 ? "Thinks " + who + " has the stronger claim."
                : decision.Abdication ? "Leans to " + who + "." : "Loyal to the ruling clan.";
            return favours;
        }

        internal void ApplyElection(KingdomDecision decision, out string effect)
        {
            // A passed vote crowns the candidate, a failed one the rival.
            Clan winner = State.Clans.Get(decision.Passed ? decision.CandidateClanId : decision.RivalClanId);
            Kingdom k = State.Kingdoms.Require(decision.KingdomId);
            if (winner == null)
            {
                effect = "Nobody could take the crown.";
                return;
            }
            // The winner already rules, as after a failed ordinary election, so no relations
            // change and no transfer happens.
            if (winner.Id == k.RulerClanId)
            {
                effect = "The crown stays with " + winner.Name + ".";
                return;
            }
            // The winner warms to those who backed it and cools to those who did not.
            foreach (CouncilBallot b in decision.Ballots.Where(b => b != null))
            {
                // Each ballot whose support matches the outcome gains 5 relation with the winner,
                // and every other ballot loses 5.
                C.AdjustClanRelation(winner.Id, b.ClanId, b.Support == decision.Passed ? 5 : -5);
            }
            TransferCrown(decision.KingdomId, winner);
            effect = winner.Name + " now rules " + k.Name + ".";
        }

        // ---- the crown, and the service record behind it ----------------
        internal void TransferCrown(string kingdomId, Clan winner)
        {
            Kingdom k = State.Kingdoms.Require(kingdomId);
            string oldRuler = k.RulerClanId;
            k.RulerClanId = winner.Id;
            ClanServiceState svc = State.ClanService;
            if (svc != null && svc.Initialized)
            {
                // A player who gains the crown restarts service today as ruler of this kingdom,
                // with EndsDay -1 and pay counted from today.
                if (winner.Id == State.PlayerClanId)
                {
                    svc.Kind = ClanServiceKind.Ruler;
                    svc.KingdomId = kingdomId;
                    svc.StartedDay = State.Clock.Day;
                    svc.EndsDay = -1;
                    svc.LastPaidDay = State.Clock.Day;
                }
                else if (oldRuler == State.PlayerClanId && svc.Kind == ClanServiceKind.Ruler && svc.KingdomId == kingdomId)
                {
                    svc.Kind = ClanServiceKind.Vassal;
                    svc.StartedDay = State.Clock.Day;
                    svc.EndsDay = -1;
                    svc.LastPaidDay = State.Clock.Day;
                }
            }
            string msg = winner.Name + " takes the crown of " + k.Name
                + (string.IsNullOrEmpty(oldRuler) ? "." : " from " + (State.Clans.Get(oldRuler)?.Name ?? "its last rulers") + ".");
            State.AddLog(LogCategory.Politics, msg, kingdomId, winner.Id);
            C.Raise(CampaignEventKind.Info, msg,
                winner.Id == State.PlayerClanId || oldRuler == State.PlayerClanId, kingdomId, winner.Id);
            C.OnDiplomacyChanged();
            State.Touch();
        }
    }
}
