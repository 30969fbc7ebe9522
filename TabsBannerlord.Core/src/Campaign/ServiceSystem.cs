/*
 * Tracks the player clan's place in a kingdom: independent, ruler, vassal or mercenary. It sets
 * that status up once, lets the player join or leave a kingdom, and pays a mercenary each day
 * until the contract expires. Each Reason method returns an empty string when the action is
 * allowed, or else the message of the first rule that fails; each command method runs its Reason
 * method first and fails with that message. State.ClanService and PlayerClan.KingdomId must agree:
 * while they differ, commands are refused and DailyService drops the clan to independent. Every
 * allowed command or daily payout calls State.Touch, and every allegiance change calls
 * C.OnPlayerAllegianceChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class ServiceSystem
    {
        /// <summary>
        /// The owning campaign; all state, logging and shared command checks are reached through
        /// it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal ServiceSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Creates and seeds the service record only once, so repeated calls change nothing and
        /// skip Touch. The derived kind is never Mercenary: an empty kingdom id gives Independent,
        /// a kingdom ruled by the player's clan gives Ruler, and any other kingdom gives Vassal.
        /// </summary>
        public void EnsureServiceFields()
        {
            bool changed = false;
            if (State.ClanService == null) { State.ClanService = new ClanServiceState(); changed = true; }
            ClanServiceState service = State.ClanService;
            if (!service.Initialized)
            {
                service.Initialized = true;
                service.KingdomId = State.PlayerClan?.KingdomId ?? "";
                service.Kind = service.KingdomId.Length == 0 ? ClanServiceKind.Independent
                    : State.Kingdoms.Get(service.KingdomId)?.RulerClanId == State.PlayerClanId ? ClanServiceKind.Ruler : ClanServiceKind.Vassal;
                service.StartedDay = State.Clock.Day;
                // An EndsDay of -1 means no end date; DailyService reads EndsDay only for
                // mercenaries.
                service.EndsDay = -1;
                service.LastPaidDay = State.Clock.Day;
                service.LastPayment = 0;
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Returns the ruling clan only when the kingdom and that clan both exist, neither is
        /// eliminated, the clan is not bandit, and the clan still belongs to the kingdom. Otherwise
        /// it returns null, which callers read as no one to serve or to hand fiefs to.
        /// </summary>
        public Clan ServiceRuler(string kingdomId)
        {
            Kingdom k = State.Kingdoms.Get(kingdomId);
            Clan c = k == null ? null : State.Clans.Get(k.RulerClanId);
            return k != null && !k.IsEliminated && c != null && !c.IsEliminated && !c.IsBandit && c.KingdomId == k.Id ? c : null;
        }

        public IEnumerable<Settlement> ServiceHoldings()
        {
            // Hideouts never count as holdings, and the ordinal sort by Id keeps the order the
            // same from run to run.
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == State.PlayerClanId).OrderBy(s => s.Id, StringComparer.Ordinal);
        }

        public string ServiceJoinReason(string kingdomId, bool asVassal)
        {
            string shared = C.CargoCommandReason(); if (shared.Length > 0) return shared;
            ClanServiceState service = State.ClanService;
            if (service == null || !service.Initialized) return "Clan service is unavailable.";
            if (State.PlayerClan.IsEliminated || State.PlayerClan.IsBandit) return "Your clan can't serve a kingdom.";
            // Encounters or reserved diplomacy on either the player's faction or the target
            // kingdom block joining.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(State.PlayerParty.EncounterId) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)) || C.DiplomacyFactionReserved(kingdomId)) return "Wait for the fighting involving your warbands to finish.";
            if (service.Kind == ClanServiceKind.Ruler) return "A ruling clan can't serve another kingdom.";
            // An independent clan must first clear its own wars and truces; vassals and
            // mercenaries are not asked this.
            if (service.Kind == ClanServiceKind.Independent && C.HasIndependentDiplomacyObligations()) return "Settle your own wars and let your truces run out first.";
            Clan ruler = ServiceRuler(kingdomId);
            if (ruler == null || ruler.Id == State.PlayerClanId) return "This kingdom has no ruling clan.";
            Hero leader = State.Heroes.Get(ruler.LeaderHeroId);
            if (leader == null || leader.State == HeroState.Dead || leader.State == HeroState.Inactive || leader.ClanId != ruler.Id) return "Their ruling clan needs a living leader first.";
            if (service.Kind == ClanServiceKind.Vassal) return "Leave your current kingdom first.";
            // A mercenary may only turn vassal of the same kingdom it serves; that one case passes
            // on to the later checks.
            if (service.Kind == ClanServiceKind.Mercenary && (!asVassal || service.KingdomId != kingdomId)) return "Finish or leave your mercenary contract first.";
            // Catches a clan whose kingdom changed outside this record; DailyService resolves it
            // on the next day.
            if (State.PlayerClan.KingdomId != service.KingdomId) return "Your allegiance just changed; wait until tomorrow.";
            if (asVassal && State.PlayerClan.Renown < 100)
                return "Earn " + 100 + " renown before swearing vassalage.";
            if (!asVassal && ServiceHoldings().Any()) return "Only landless clans can be mercenaries.";
            Settlement place = C.CompanionMeetingSettlement(false);
            // The party must stand within 0.01 of a town or castle whose owner clan belongs to the
            // target kingdom.
            if (place == null || (place.Type != SettlementType.Town && place.Type != SettlementType.Castle) || Vec2.Distance(State.PlayerParty.Position, place.Position) > 0.01 || State.Clans.Get(place.OwnerClanId)?.KingdomId != kingdomId)
                return "Go to a friendly town or castle of this kingdom.";
            if (State.AreHostile(State.PlayerClan, ruler)) return "You can't serve an enemy kingdom.";
            return "";
        }

        public CommandResult JoinKingdomService(string kingdomId, bool asVassal)
        {
            string reason = ServiceJoinReason(kingdomId, asVassal); if (reason.Length > 0) return CommandResult.Fail(reason);
            ClanServiceState service = State.ClanService;
            service.Kind = asVassal ? ClanServiceKind.Vassal : ClanServiceKind.Mercenary; service.KingdomId = kingdomId;
            // A mercenary contract lasts seven days from today: joining on day 10 sets EndsDay to
            // 17. LastPaidDay is today, so no retainer is paid on the joining day.
            service.StartedDay = State.Clock.Day; service.EndsDay = asVassal ? -1 : State.Clock.Day + 7;
            service.LastPaidDay = State.Clock.Day; service.LastPayment = 0;
            State.PlayerClan.KingdomId = kingdomId;
            string kingdom = State.Kingdoms.Require(kingdomId).Name;
            State.AddLog(LogCategory.Politics, asVassal ? State.PlayerClan.Name + " swore vassalage to " + kingdom + "." : State.PlayerClan.Name + " entered " + 7 + " days of mercenary service for " + kingdom + ".", kingdomId, State.PlayerClanId);
            // The allegiance hook runs before Touch, and the oath cutscene runs only after the
            // state is saved.
            C.OnPlayerAllegianceChanged(); C.TrainDiplomacy(40d); State.Touch();
            if (asVassal) C.CutScenesSystem.OnOath(State.Kingdoms.Require(kingdomId));
            return CommandResult.Success(asVassal ? "Oath sworn. Your clan now shares this kingdom's wars." : "Contract signed. Up to " + 50L + " denars per day, paid from the ruler's treasury.");
        }

        public string LeaveServiceReason(bool relinquishFiefs)
        {
            string shared = C.CargoCommandReason(); if (shared.Length > 0) return shared;
            ClanServiceState service = State.ClanService;
            if (service == null || !service.Initialized || service.Kind == ClanServiceKind.Independent) return "You're already independent.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(State.PlayerParty.EncounterId) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan))) return "Wait for the fighting involving your warbands to finish.";
            if (State.PlayerClan.KingdomId != service.KingdomId) return "Your allegiance just changed; wait until tomorrow.";
            Kingdom kingdom = State.Kingdoms.Get(service.KingdomId);
            if (service.Kind == ClanServiceKind.Ruler || (kingdom != null && kingdom.RulerClanId == State.PlayerClanId)) return "A ruling clan can't leave its own kingdom.";
            bool fiefs = ServiceHoldings().Any();
            // The relinquishFiefs flag is the player's confirmation; without it, a landed clan
            // cannot leave.
            if (fiefs && !relinquishFiefs) return "Confirm handing back all your fiefs, with their garrisons and prisoners, first.";
            // Fiefs need a valid ruler to receive them; a landless clan may leave even when there
            // is no ruler.
            if (fiefs && ServiceRuler(service.KingdomId) == null) return "There's nobody to hand your fiefs to.";
            return "";
        }

        public CommandResult LeaveService(bool relinquishFiefs)
        {
            string reason = LeaveServiceReason(relinquishFiefs); if (reason.Length > 0) return CommandResult.Fail(reason);
            // The holdings are copied before ownership changes, because ServiceHoldings would be
            // empty afterwards and the log needs the count. The ruler is non-null whenever the
            // list is non-empty, as LeaveServiceReason checked.
            var holdings = ServiceHoldings().ToList(); Clan ruler = ServiceRuler(State.ClanService.KingdomId);
            foreach (Settlement settlement in holdings) C.ChangeSettlementOwner(settlement, ruler.Id);
            // The kingdom id is saved first because BecomeIndependent clears it.
            string old = State.ClanService.KingdomId; BecomeIndependent();
            State.AddLog(LogCategory.Politics, State.PlayerClan.Name + " left " + (State.Kingdoms.Get(old)?.Name ?? "kingdom service") + (holdings.Count > 0 ? "; " + holdings.Count + " fiefs, their garrisons and prisoners were returned to the ruler." : ".") + " Kingdom influence was relinquished.", old, State.PlayerClanId);
            C.OnPlayerAllegianceChanged(); State.Touch();
            return CommandResult.Success(holdings.Count > 0 ? "Independent. Fiefs handed back, influence gone." : "Independent. Kingdom influence relinquished.");
        }

        /// <summary>
        /// Sets influence to zero and restarts the service record from today. It neither logs nor
        /// touches state; every caller does both.
        /// </summary>
        internal void BecomeIndependent()
        {
            State.PlayerClan.KingdomId = ""; State.PlayerClan.Influence = 0;
            ClanServiceState service = State.ClanService;
            service.Kind = ClanServiceKind.Independent; service.KingdomId = ""; service.StartedDay = State.Clock.Day; service.EndsDay = -1; service.LastPaidDay = State.Clock.Day; service.LastPayment = 0;
        }

        /// <summary>
        /// Runs once per game day. It first checks that the allegiance still holds, then pays a
        /// mercenary and ends expired contracts.
        /// </summary>
        public void DailyService()
        {
            ClanServiceState service = State.ClanService;
            if (service == null || !service.Initialized || service.Kind == ClanServiceKind.Independent || State.PlayerClan == null) return;
            string kingdomId = service.KingdomId; Clan ruler = ServiceRuler(kingdomId);
            // If the ruler is gone or the allegiance no longer matches, the clan turns independent
            // and keeps its fiefs, unlike a voluntary leave.
            if (ruler == null || State.PlayerClan.IsEliminated || State.PlayerClan.KingdomId != kingdomId)
            {
                BecomeIndependent();
                State.AddLog(LogCategory.Politics, "Your service ended: the allegiance couldn't hold. You keep what's left of your holdings.", kingdomId, State.PlayerClanId);
                C.Raise(CampaignEventKind.Warning, "Service ended. You're independent and keep what's left of your holdings.", false, State.PlayerClanId); C.OnPlayerAllegianceChanged(); State.Touch();
                return;
            }
            // The LastPaidDay guard limits pay to once per day, even if this runs twice on the
            // same day.
            if (service.Kind == ClanServiceKind.Mercenary && service.LastPaidDay < State.Clock.Day)
            {
                service.LastPaidDay = State.Clock.Day; service.LastPayment = 0;
                // With StartedDay 10 and EndsDay 17, pay falls on days 11 through 17, so seven
                // payments at most.
                if (State.Clock.Day <= service.EndsDay)
                {
                    // The payment is capped at 50, at the ruler's gold (negative gold counts as
                    // 0), and at the room left before the player's gold would overflow. For
                    // example, a ruler holding 30 sends 30, and the missing 20 is logged as lost.
                    long sent = Math.Min(50L, Math.Min(Math.Max(0L, ruler.Gold), long.MaxValue - Math.Max(0L, State.PlayerClan.Gold)));
                    if (sent > 0)
                    {
                        State.Transact(ruler, -sent, LedgerAccount.Other, "Mercenary retainer: " + State.PlayerClan.Name, false); State.Transact(State.PlayerClan, sent, LedgerAccount.Other, "Mercenary retainer: " + State.Kingdoms.Require(kingdomId).Name, false);
                        service.LastPayment = sent;
                    }
                    if (sent < 50L)
                        State.AddLog(LogCategory.Economy, "Mercenary retainer paid " + sent + " of " + 50L + " denars; what's unpaid is just lost.", kingdomId, ruler.Id);
                }
                // This check uses >= so the contract ends on the same tick that pays its final
                // day.
                if (State.Clock.Day >= service.EndsDay)
                {
                    BecomeIndependent();
                    State.AddLog(LogCategory.Politics, "Mercenary service for " + State.Kingdoms.Require(kingdomId).Name + " ended. Your clan is independent again.", kingdomId, State.PlayerClanId);
                    C.Raise(CampaignEventKind.Info, "Your mercenary contract has run out. You're independent again.", false, State.PlayerClanId); C.OnPlayerAllegianceChanged();
                }
                State.Touch();
            }
        }
    }
}
