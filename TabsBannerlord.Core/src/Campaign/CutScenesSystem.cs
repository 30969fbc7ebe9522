using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // CutScenes: campaign milestones (taking a hold, winning a tournament, swearing fealty,
    // founding a realm) rendered as staged scenes in the town square, with you, a guard of
    // honour and a crowd. Queue/Pending/Dismiss is the whole host surface.
    internal sealed class CutScenesSystem
    {
        private readonly Campaign C;
        internal CutScenesSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        // The stale threshold: 72 hours, in campaign minutes.
        internal const long StaleMinutes = 4320;
        // The guard your hero keeps to the ceremony.
        internal const int HonourGuard = 4;
        // The crowd around the platform, taken from the street, not the party.
        internal const int CeremonyCrowd = 16;

        private readonly List<CutSceneRequest> _queue = new List<CutSceneRequest>();

        /// <summary>
        /// The head of the queue, dropping stale (unshown past 72h) and vanished (that place no
        /// longer exists) requests.
        /// </summary>
        public CutSceneRequest Pending
        {
            get
            {
                // Reading Pending prunes the queue as a side effect. A request is dropped once
                // more than StaleMinutes have passed since it was queued (queued at minute 1000,
                // it survives through 5320 and is gone at 5321), or once its settlement no longer
                // resolves.
                _queue.RemoveAll(r => r == null || State.Clock.Minute - r.QueuedMinute > StaleMinutes
                                      || State.Settlements.Get(r.SettlementId) == null);
                return _queue.FirstOrDefault();
            }
        }

        /// <summary>Dismiss one request (the not-now refusal and the shown request's clear).
        /// Null clears the whole queue.</summary>
        public void Dismiss(CutSceneRequest request)
        {
            // Null means dismiss everything, not nothing.
            if (request == null) { _queue.Clear(); return; }
            _queue.Remove(request);
        }

        /// <summary>
        /// Queue a request (one per kind and place, the first one stands). No-op under the
        /// setting, without a hero, or without a place to stage it.
        /// </summary>
        internal void Queue(CutSceneKind kind, Settlement place, Hero other, string title, string opening, string closing)
        {
            if (!State.Settings.CutScenes || place == null || State.PlayerHero == null) return;
            // Requests are keyed by kind and settlement. A later duplicate is ignored even if its
            // texts differ, while different kinds at the same place can queue side by side.
            if (_queue.Any(r => r.Kind == kind && r.SettlementId == place.Id)) return;
            _queue.Add(new CutSceneRequest
            {
                Kind = kind, SettlementId = place.Id, OtherHeroId = other?.Id ?? "",
                Title = title ?? "", Opening = opening ?? "", Closing = closing ?? "",
                QueuedMinute = State.Clock.Minute,
            });
        }

        // ------------------------------------------------------------------- callback triggers

        /// <summary>A hold taken by the player's party: the town square, in the house colours.</summary>
        internal void OnCapture(Settlement settlement, Party besieger)
        {
            // Only captures by the player's own party stage a scene.
            if (settlement == null || besieger == null || besieger.Id != State.PlayerPartyId) return;
            var clan = State.PlayerClan;
            Queue(CutSceneKind.ClanTakingHold, settlement, null,
                (settlement.Type == SettlementType.Castle ? "The fall of " : "The taking of ") + settlement.Name,
                "The gates are yours. " + settlement.Name + " has fallen to " + (clan?.Name ?? "your clan") + ".",
                "Your banner flies over " + settlement.Name + ".");
        }

        /// <summary>Winning a tournament: crowned there and then, the town's lord presenting the prize.</summary>
        internal void OnTournamentWon(Settlement town, string prize)
        {
            if (town == null) return;
            var me = State.PlayerHero;
            var leader = State.Clans.Get(town.OwnerClanId) is Clan owner ? State.Heroes.Get(owner.LeaderHeroId) : null;
            // The presenter is dropped if dead or if it is the player, so the player never hands
            // the prize to themselves. The text then falls back to the plain prize line.
            if (leader != null && (leader.State != HeroState.Active || leader.IsPlayer || leader.Id == me?.Id)) leader = null;
            Queue(CutSceneKind.ChampionCrowned, town, leader,
                "Champion of " + town.Name,
                "The crowd roars for " + (me?.Name ?? "you") + ", champion of the tournament of " + town.Name + ".",
                (leader != null ? leader.Name + " presents the prize: " : "The prize: ") + prize + ".");
        }

        /// <summary>Swearing fealty: the seat of the realm's ruling clan, with its ruler or none.</summary>
        internal void OnOath(Kingdom kingdom)
        {
            if (kingdom == null) return;
            var ruler = State.Clans.Get(kingdom.RulerClanId) is Clan c ? State.Heroes.Get(c.LeaderHeroId) : null;
            if (ruler != null && (ruler.State != HeroState.Active || ruler.IsPlayer)) ruler = null;
            // Both lookups can return null, for example with no seat and no player party. Queue
            // then does nothing.
            var place = Seat(State.Clans.Get(kingdom.RulerClanId)) ?? Nearest();
            Queue(CutSceneKind.FealtySworn, place, ruler,
                "The oath of " + (State.PlayerClan?.Name ?? "your clan"),
                (State.PlayerHero?.Name ?? "You") + " swears fealty to " +
                    (ruler != null ? ruler.Name + ", ruler of " : "") + kingdom.Name + ".",
                (State.PlayerClan?.Name ?? "Your clan") + " is now a vassal of " + kingdom.Name + ".");
        }

        /// <summary>Proclaiming a realm of our own: the ruler takes the square.</summary>
        internal void OnKingdomFounded(Kingdom kingdom)
        {
            if (kingdom == null) return;
            var place = Seat(State.PlayerClan) ?? Nearest();
            Queue(CutSceneKind.KingdomFounded, place, null,
                "The founding of " + kingdom.Name,
                "Before the people of " + (place?.Name ?? "the realm") + ", " + (State.PlayerHero?.Name ?? "you") + " is proclaimed ruler.",
                "Long live " + kingdom.Name + "!");
        }

        // The clan's seat: its best unbesieged hold to stage a ceremony in, towns before
        // castles, the most prosperous first.
        private Settlement Seat(Clan clan)
        {
            if (clan == null) return null;
            // Towns come before castles and the most prosperous comes first. The ordinal id
            // comparison breaks ties so the same seat is chosen on every run.
            return State.Settlements.Where(s => s.OwnerClanId == clan.Id &&
                (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && !C.IsSettlementBesieged(s))
                .OrderBy(s => s.Type == SettlementType.Town ? 0 : 1)
                .ThenByDescending(s => s.Prosperity).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        // The town or castle you are in, else the nearest one on the map.
        private Settlement Nearest()
        {
            var here = C.CurrentSettlement();
            // A village or other kind of place you are standing in does not count. The search
            // falls through to the map.
            if (here != null && (here.Type == SettlementType.Town || here.Type == SettlementType.Castle)) return here;
            var party = State.PlayerParty;
            if (party == null) return null;
            return State.Settlements.Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .OrderBy(s => Vec2.Distance(s.Position, party.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Why this ceremony cannot run now, "" when it can: a surviving town or castle, your
        /// hero alive and able to walk the streets, no encounter afoot.
        /// </summary>
        public string CeremonyReason(CutSceneRequest request)
        {
            if (request == null) return "There is nothing to show.";
            var at = State.Settlements.Get(request.SettlementId);
            if (at == null || (at.Type != SettlementType.Town && at.Type != SettlementType.Castle)) return "The place is gone.";
            var hero = State.PlayerHero;
            if (hero == null || hero.State != HeroState.Active) return "You are not there to see it.";
            if (!Campaign.WalksTheStreets(C.UnitDef(hero.UnitId))) return "Your hero cannot walk the streets.";
            // A pending encounter on the player or an active one on the party both block the
            // ceremony.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(State.PlayerParty?.EncounterId)) return "Not during an encounter.";
            return "";
        }

        /// <summary>
        /// Compose the ceremony: the other hero, a guard of honour and a crowd around the town
        /// square, on the request's Mission. Throws InvalidOperationException (CeremonyReason)
        /// when the ceremony cannot run.
        /// </summary>
        public BattlePlan PrepareCeremonyScene(CutSceneRequest request)
        {
            var why = CeremonyReason(request);
            // The same checks callers can query through CeremonyReason. Past this point, the
            // settlement and a live hero are guaranteed.
            if (why.Length > 0) throw new InvalidOperationException(why);
            var at = State.Settlements.Require(request.SettlementId);
            var hero = State.PlayerHero;
            var party = State.PlayerParty;

            // Playing the ceremony as a visit: your hero's local look for the streets.
            var mine = C.TownVisitLocal(at, C.UnitDef(hero.UnitId));
            var roles = new List<(string Role, UnitDef Unit, Hero Named)>();
            var other = State.Heroes.Get(request.OtherHeroId ?? "");
            if (other != null && Campaign.WalksTheStreets(C.UnitDef(other.UnitId)))
                roles.Add((TownVisitRoles.Named("visit.lord", other.Id), C.UnitDef(other.UnitId), other));

            // The guard out of your own healthy soldiers, highest tier first, topped up with the
            // crime guard of the place.
            var soldiers = party?.Troops.Stacks ?? new List<TroopStack>();
            // Each stack yields one guard no matter how many healthy soldiers it holds, so the
            // guard is up to four distinct unit types. Stacks whose unit cannot walk the streets
            // are skipped before Take.
            var guard = soldiers.Where(st => st.Healthy > 0)
                .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 0).ThenBy(st => st.UnitId, StringComparer.Ordinal)
                .Select(st => C.UnitDef(st.UnitId))
                .Where(u => u != null && Campaign.WalksTheStreets(u)).Take(HonourGuard).ToList();
            while (guard.Count < HonourGuard) guard.Add(C.UnderworldSystem.CrimeGuardUnit(at));
            foreach (var u in guard) roles.Add(("visit.guard", u, null));

            // The crowd, drawn from the streets' own pool, salted with the crime guard.
            var rng = new Random(Campaign.StableSeed("ceremony:" + at.Id));
            var crowdPool = Campaign.TownCivilians.Select(c => C.UnitDef(c.Item1)).Where(Campaign.WalksTheStreets).ToList();
            // Without this fallback an empty pool would make the indexing below throw, so the
            // hero's own street look stands in for the crowd.
            if (crowdPool.Count == 0) crowdPool.Add(mine);
            for (var i = 0; i < CeremonyCrowd; i++)
                roles.Add(("visit.crowd", i % 6 == 5 ? C.UnderworldSystem.CrimeGuardUnit(at) : crowdPool[rng.Next(crowdPool.Count)], null));

            return C.UnderworldSystem.CrimePlan(at, request.Mission, roles, new List<(string, UnitDef)>(), true);
        }
    }
}
