/*
 * Developer commands that rewrite a campaign's diplomacy, council votes and armies directly, each
 * returning a CommandResult with a success or failure message. Commands aimed at one kingdom first
 * call DevDiplomacyReason, which combines the host's developer gate with checks on the target, and
 * return its text as the failure when it is not empty. They then edit the shared CampaignState
 * through the host Campaign (stances, truces, agreements, calls to war, decisions, troops). The
 * other commands run a host step (elections, council, AI pacts, army forming) and report what
 * changed. Most commands end with State.Touch; the alliance and call-to-war commands also call
 * OnDiplomacyChanged.
 */
namespace TabsBannerlord.Core.Campaign
{
    using System;
    using System.Linq;
    using TabsBannerlord.Core.State;

    /// <summary>
    /// Developer commands for diplomacy and armies: entering and ending agreements with
    /// other realms, tribute peace, calls to war, weakening a realm, killing its ruler,
    /// closing council votes, running the AI diplomacy tick, and gathering or joining armies.
    /// It owns no state; the Campaign holds it.
    /// </summary>
    internal sealed class DeveloperDiplomacySystem
    {
        private readonly Campaign C;
        internal DeveloperDiplomacySystem(Campaign host) { C = host; }
        /// <summary>
        /// Reads C.State on every access instead of keeping a copy, so the system always works on
        /// whatever state the host currently holds.
        /// </summary>
        private CampaignState State { get { return C.State; } }
        /// <summary>Common checks for the debug diplomacy makers.</summary>
        internal string DevDiplomacyReason(string kingdomId, out Kingdom kingdom)
        {
            // The out value is assigned before any check, so it is set on every path. A null id is
            // looked up as an empty string.
            kingdom = State.Kingdoms.Get(kingdomId ?? "");
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return reason;
            if (kingdom == null || kingdom.IsEliminated) return "Choose a living kingdom.";
            if (State.FactionOf(State.PlayerClan) == kingdom.Id) return "That is your own realm.";
            // Both sides are checked, so a battle involving either the target or the player's
            // realm blocks every kingdom command.
            if (C.DiplomacyFactionReserved(kingdom.Id) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)))
                return "Wait for the battles to finish.";
            return "";
        }
        /// <summary>Make peace, clearing any truce in between.</summary>
        internal void DevMakePeace(string a, string b)
        {
            State.SetStance(a, b, Stance.Peace);
            // Truces are matched in either order of the pair. Alliance and trade commands call
            // this before adding an agreement, so the new agreement never sits on a war stance.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == a && t.B == b) || (t.A == b && t.B == a));
        }
        public CommandResult DeveloperAlliance(string kingdomId, bool on)
        {
            Kingdom kingdom; string why = DevDiplomacyReason(kingdomId, out kingdom); if (why.Length > 0) return CommandResult.Fail(why);
            string me = State.FactionOf(State.PlayerClan);
            // Every alliance for the pair is removed first, so switching on never leaves two, and
            // switching off removes all of them.
            State.Diplomacy.Agreements.RemoveAll(x => x.Kind == AgreementKind.Alliance && Campaign.Pair(x, me, kingdom.Id));
            if (on) { DevMakePeace(me, kingdom.Id); C.AddAgreement(AgreementKind.Alliance, me, kingdom.Id, 84, "", "", 0); }
            C.OnDiplomacyChanged(); State.Touch();
            return CommandResult.Success("Developer: " + (on ? "allied with " : "no longer allied with ") + kingdom.Name + ".");
        }
        public CommandResult DeveloperTradeAgreement(string kingdomId, bool on)
        {
            Kingdom kingdom; string why = DevDiplomacyReason(kingdomId, out kingdom); if (why.Length > 0) return CommandResult.Fail(why);
            string me = State.FactionOf(State.PlayerClan);
            // Same remove-then-add pattern as the alliance. Unlike the alliance, only State.Touch
            // follows.
            State.Diplomacy.Agreements.RemoveAll(x => x.Kind == AgreementKind.TradeAgreement && Campaign.Pair(x, me, kingdom.Id));
            if (on) { DevMakePeace(me, kingdom.Id); C.AddAgreement(AgreementKind.TradeAgreement, me, kingdom.Id, 84, "", "", 0); }
            State.Touch();
            return CommandResult.Success("Developer: " + (on ? "trade agreement with " : "no trade agreement with ") + kingdom.Name + ".");
        }
        public CommandResult DeveloperTributePeace(string kingdomId, bool theyPay)
        {
            Kingdom kingdom; string why = DevDiplomacyReason(kingdomId, out kingdom); if (why.Length > 0) return CommandResult.Fail(why);
            string me = State.FactionOf(State.PlayerClan);
            // The stance is forced to war and the pair's truces are cleared, so the negotiated
            // peace always starts from open war. The third argument chooses the payer: the target
            // pays when theyPay is true, otherwise the player does.
            if (!State.AtWar(me, kingdom.Id)) State.SetStance(me, kingdom.Id, Stance.War);
            State.Diplomacy.Truces.RemoveAll(t => (t.A == me && t.B == kingdom.Id) || (t.A == kingdom.Id && t.B == me));
            string terms = C.MakeNegotiatedPeace(me, kingdom.Id, theyPay ? kingdom.Id : me, 50);
            return CommandResult.Success("Developer: " + terms);
        }
        public CommandResult DeveloperAllyCallsYou(string kingdomId)
        {
            Kingdom kingdom; string why = DevDiplomacyReason(kingdomId, out kingdom); if (why.Length > 0) return CommandResult.Fail(why);
            string me = State.FactionOf(State.PlayerClan);
            // A call to war comes from an ally. If the realm is not yet allied, peace and an
            // alliance are set up first.
            if (!C.Allied(me, kingdom.Id))
            {
                DevMakePeace(me, kingdom.Id);
                C.AddAgreement(AgreementKind.Alliance, me, kingdom.Id, 84, "", "", 0);
            }
            // A realm they are already at war with; failing that, one neither side is allied with.
            Kingdom third = State.Kingdoms.Where(x => !x.IsEliminated && x.Id != kingdom.Id && x.Id != me && State.AtWar(kingdom.Id, x.Id) && !State.AtWar(me, x.Id) && !C.Allied(me, x.Id)).OrderBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
            // Ordinal ordering by id makes the pick repeatable: between candidates "b" and "a",
            // "a" is chosen. This fallback also skips realms allied with the caller.
            if (third == null) third = State.Kingdoms.Where(x => !x.IsEliminated && x.Id != kingdom.Id && x.Id != me && !State.AtWar(me, x.Id) && !C.Allied(me, x.Id) && !C.Allied(kingdom.Id, x.Id)).OrderBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
            if (third == null) return CommandResult.Fail("No third realm for them to be at war with.");
            // Only a fallback pick can lack a war with the caller, so war is declared just in that
            // case.
            if (!State.AtWar(kingdom.Id, third.Id)) State.SetStance(kingdom.Id, third.Id, Stance.War);
            // Clears any truce between the player and the enemy, so accepting the call can lead to
            // war.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == me && t.B == third.Id) || (t.A == third.Id && t.B == me));
            // Older pending calls naming the player as ally are dropped, so this call is the only
            // one waiting. The 1000 passed below is the offer quoted in the message.
            State.Diplomacy.Calls.RemoveAll(c => c.Status == CallToWarStatus.Pending && c.AllyFactionId == me);
            C.NewCall(kingdom.Id, me, third.Id, 1000);
            C.OnDiplomacyChanged(); State.Touch();
            return CommandResult.Success("Developer: " + kingdom.Name + " calls you to war against " + third.Name + " (offering 1,000). Answer in Realm → Diplomacy.");
        }
        public CommandResult DeveloperWeakenKingdom(string kingdomId)
        {
            Kingdom kingdom; string why = DevDiplomacyReason(kingdomId, out kingdom); if (why.Length > 0) return CommandResult.Fail(why);
            int lost = 0;
            // Only lord parties that are not in an encounter are affected. Each healthy stack
            // loses half, rounded down by integer division: 7 healthy loses 3, and 1 loses none.
            // Stacks is copied with ToList before removals begin.
            foreach (Party party in State.Parties.Where(p => p.Kind == PartyKind.Lord && State.FactionOfParty(p) == kingdom.Id && string.IsNullOrEmpty(p.EncounterId)))
                foreach (var stack in party.Troops.Stacks.ToList()) lost += party.Troops.RemoveHealthy(stack.UnitId, stack.Healthy / 2);
            // The owner clan's faction decides membership. Settlements with a siege are skipped,
            // and their garrisons are halved the same way as the parties.
            foreach (Settlement s in State.Settlements.Where(s => State.FactionOf(State.Clans.Get(s.OwnerClanId)) == kingdom.Id && C.SiegeForSettlement(s.Id) == null))
                foreach (var stack in s.Garrison.Stacks.ToList()) lost += s.Garrison.RemoveHealthy(stack.UnitId, stack.Healthy / 2);
            State.Touch();
            // The format prints 0.5 as "+0.50", -1.25 as "-1.25" and zero as "0".
            return CommandResult.Success("Developer: " + kingdom.Name + " lost " + lost + " soldiers. The war now stands at " + C.WarAdvantage(State.FactionOf(State.PlayerClan), kingdom.Id).ToString("+0.00;-0.00;0") + " for you.");
        }
        public CommandResult DeveloperRulerDies(string kingdomId)
        {
            // This command skips DevDiplomacyReason. It only needs a living ruler who is not the
            // player, so the player's own realm can be chosen.
            string why = C.DeveloperCampaignReason(); if (why.Length > 0) return CommandResult.Fail(why);
            Kingdom kingdom = State.Kingdoms.Get(kingdomId ?? "");
            Clan ruler = kingdom == null ? null : C.ServiceRuler(kingdom.Id);
            // A missing kingdom, ruling clan or leader id all lead to the same "no living ruler"
            // failure.
            Hero hero = State.Heroes.Get((ruler != null ? ruler.LeaderHeroId : null) ?? "");
            if (hero == null || hero.State == HeroState.Dead) return CommandResult.Fail("That kingdom has no living ruler.");
            if (hero.IsPlayer) return CommandResult.Fail("That is you. Abdicate from Realm → Council instead.");
            C.HeroDies(hero, "suddenly");
            // Live decisions other than ruler elections are cancelled and stamped with the current
            // minute. DailyElections then runs, and the election lookup afterwards chooses the
            // message.
            State.Politics.Decisions.Where(d => d.KingdomId == kingdom.Id && Campaign.CouncilIsLive(d) && d.Kind != KingdomDecisionKind.RulerElection)
                .ToList().ForEach(d => { d.Status = KingdomDecisionStatus.Cancelled; d.ResolvedMinute = State.Clock.Minute; d.Passed = false; d.Result = "Cancelled for the ruler's election."; });
            C.DailyElections();
            KingdomDecision election = State.Politics.Decisions.FirstOrDefault(d => d.KingdomId == kingdom.Id && d.Kind == KingdomDecisionKind.RulerElection && Campaign.CouncilIsLive(d));
            State.Touch();
            return CommandResult.Success("Developer: " + hero.Name + " is dead. " + (election != null ? "The council of " + kingdom.Name + " votes for two days." : "No election (the council is too small, or the clan has no grown heir yet)."));
        }
        public CommandResult DeveloperCloseCouncilVotes()
        {
            string why = C.DeveloperCampaignReason(); if (why.Length > 0) return CommandResult.Fail(why);
            // The snapshot keeps the same decisions available after DailyCouncil, so the count
            // below covers only votes that were open here.
            var voting = State.Politics.Decisions.Where(d => d.Status == KingdomDecisionStatus.Voting).ToList();
            foreach (KingdomDecision d in voting)
            {
                d.ClosesMinute = State.Clock.Minute;
                // Rebuilds a window of up to 2880 minutes that ends now, so the vote reads as
                // having run its course. Example: at minute 1000 the window becomes 0 to 1000,
                // because the opening is clamped at zero.
                d.OpenedMinute = Math.Max(0L, d.ClosesMinute - 2880L);
                // CreatedMinute is pulled back when needed, so it never falls after the new
                // opening minute.
                d.CreatedMinute = Math.Min(d.CreatedMinute, d.OpenedMinute);
            }
            // Runs the council step after every voting decision has been moved, so all of them are
            // handled in the same pass. Only the votes it resolved are counted.
            C.DailyCouncil(); State.Touch();
            int n = voting.Count(d => d.Status == KingdomDecisionStatus.Resolved);
            return CommandResult.Success("Developer: " + n + " council vote" + (n == 1 ? "" : "s") + " decided.");
        }
        public CommandResult DeveloperRunAiDiplomacy()
        {
            string why = C.DeveloperCampaignReason(); if (why.Length > 0) return CommandResult.Fail(why);
            // Reports the change in list sizes around AiPacts, not which items were added.
            int before = State.Diplomacy.Agreements.Count, callsBefore = State.Diplomacy.Calls.Count;
            C.AiPacts();
            return CommandResult.Success("Developer: the AI realms met. " + (State.Diplomacy.Agreements.Count - before) + " new agreement(s), " + (State.Diplomacy.Calls.Count - callsBefore) + " call(s) to war.");
        }
        public CommandResult DeveloperGatherArmies()
        {
            string why = C.DeveloperCampaignReason(); if (why.Length > 0) return CommandResult.Fail(why);
            int n = C.FormAiArmies(true);
            // Zero or a negative count is treated as failure.
            return n <= 0 ? CommandResult.Fail("No realm at war has free lords for an army (or each already has one).") : CommandResult.Success("Developer: " + n + " arm" + (n == 1 ? "y" : "ies") + " gathered (see Realm → Army → Realm armies).");
        }
        public CommandResult DeveloperGoToArmy()
        {
            // Uses the DeveloperFreeReason gate rather than the campaign gate used by the other
            // commands.
            string why = C.DeveloperFreeReason(); if (why.Length > 0) return CommandResult.Fail(why);
            // Prefers an army of the player's kingdom and falls back to the first army of any
            // realm.
            AiArmy army = C.AiArmies.FirstOrDefault(a => a.KingdomId == State.PlayerClan.KingdomId) ?? C.AiArmies.FirstOrDefault();
            Party leader = army == null ? null : State.Parties.Get(army.LeaderPartyId);
            if (leader == null) return CommandResult.Fail("No army is gathered. Gather one first.");
            Party me = State.PlayerParty;
            // Leaving the settlement resets the party state, activity and menu, so the party
            // stands on the map before it is moved.
            if (me.State == PartyState.InSettlement) { me.State = PartyState.Active; me.CurrentSettlementId = ""; State.Player.Activity = PlayerActivity.Idle; State.Player.MenuSettlementId = ""; }
            C.ClearOrder(me);
            // The party is only placed at the leader's position. The join check below is reported
            // in the message, and an empty reason means the player can march with the army.
            me.Position = leader.Position;
            State.Touch();
            string reason = C.JoinAiArmyReason(army.Id);
            return CommandResult.Success("Developer: you are beside " + (State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal") + "'s army." + (reason.Length == 0 ? " March with it from Realm → Army." : " (" + reason + ")"));
        }
    }
}
