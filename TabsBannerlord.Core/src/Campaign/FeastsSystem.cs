using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Feasts: a lord hosts a gathering at his keep, invites the
    /// lords round about, and for the days it runs the lords who took the
    /// invitation gather there, and the keep's food is spent feeding them.
    /// The long way into a lady's esteem without war. Only a keep feasts,
    /// and only one feast at a time per keep.</summary>
    internal sealed class FeastsSystem
    {
        private readonly Campaign C;
        internal FeastsSystem(Campaign host) { this.C = host; }
        private CampaignState State { get { return C.State; } }

        private const int HostDays = 3;
        private const int HostCooldownDays = 30;
        private const int AiCooldownDays = 45;
        /// <summary>
        /// Extra days a finished feast is kept after the longer cooldown.
        /// </summary>
        private const int FeastEndedDays = 5;
        /// <summary>
        /// Minutes in a day, used to turn EndDay into a wait deadline.
        /// </summary>
        private const long MinPerDay = 1440;

        // ------------------------------------------------------------- query

        private static bool Live(FeastState f) { return f != null && !f.Over; }

        public FeastState FeastAt(string settlementId)
        {
            var all = State.Feasts;
            return all == null ? null : all.FirstOrDefault(f => Live(f) && f.SettlementId == settlementId);
        }
        public bool Held(FeastState f)
        {
            // A feast is held on days StartDay through EndDay - 1. EndDay itself is already
            // outside.
            return Live(f) && State.Clock.Day >= f.StartDay && State.Clock.Day < f.EndDay;
        }
        /// <summary>A feast is on at this keep right now.</summary>
        public bool FeastHeldAt(Settlement s)
        {
            return s != null && Held(FeastAt(s.Id));
        }
        /// <summary>The feasts the player has been asked to, still running.</summary>
        public List<FeastState> PlayerInvitations()
        {
            var all = State.Feasts;
            return all == null ? new List<FeastState>()
                : all.Where(f => Live(f) && f.PlayerInvited).ToList();
        }

        // ------------------------------------------------------------ present

        /// <summary>A living lord is, in the flesh, at this keep: in it with
        /// his party, or, without a party, staying there.</summary>
        internal bool HeroAt(Hero h, Settlement s)
        {
            if (h == null || s == null || h.State != HeroState.Active) return false;
            if (h.IsPlayer)
                return State.PlayerParty != null
                    && State.PlayerParty.State == PartyState.InSettlement
                    && State.PlayerParty.CurrentSettlementId == s.Id;
            // A lord with no working party counts as present if he is staying at the keep.
            var party = State.Parties.Get(h.PartyId);
            if (party == null || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded)
                return h.SettlementId == s.Id;
            return party.State == PartyState.InSettlement
                && party.CurrentSettlementId == s.Id
                && party.Troops.Heroes.Contains(h.Id);
        }

        /// <summary>The guests actually at the tables: anyone who took the
        /// invitation and is in the keep.</summary>
        public List<Hero> GuestsHere(FeastState f)
        {
            var s = State.Settlements.Get((f != null ? f.SettlementId : null) ?? "");
            if (s == null)
                return new List<Hero>();
            return f.Guests.Select(id => State.Heroes.Get(id))
                .Where(h => HeroAt(h, s))
                .ToList();
        }

        // ------------------------------------------------------------ pricing

        /// <summary>What a feast costs its host: a base for laying it on plus
        /// a flat sum per lord asked.</summary>
        public static long FeastCost(int invited)
        {
            // Zero invited still costs 400. Five cost 400 + 5 * 80 = 800. The 80L keeps the
            // arithmetic in long.
            return 400 + 80L * Math.Max(0, invited);
        }
        /// <summary>Food the guests and host eat at the keep, per day.</summary>
        public static double FeastFoodPerDay(int guests)
        {
            // Three a day before anyone is counted, and one more per mouth. Negative counts are
            // treated as zero.
            return 3.0 + 1.0 * Math.Max(0, guests);
        }

        // -------------------------------------------------- who is invited

        /// <summary>The lords the host asks: lords of other clans leading
        /// their own parties, alive, not raiding or besieging, not hostile to
        /// him, on tolerable terms, and near enough to the keep. Lords of the
        /// host's own realm first, then by relation, then by the road to the
        /// keep; at most eight.</summary>
        public List<Hero> Candidates(Settlement s, Clan hostClan)
        {
            var found = new List<(Hero hero, bool realm, int rel, double dist)>();
            if (s == null || hostClan == null)
                return new List<Hero>();
            double range = C.StrategicRange(40.0);
            // A lord already at another keep's feast is not asked here too.
            var alreadyInvited = new HashSet<string>(
                State.Feasts.Where(Live)
                    .SelectMany(f => f.Guests.Concat(new[] { f.HostHeroId })),
                StringComparer.Ordinal);
            foreach (var p in State.Parties)
            {
                // The player is never a candidate; PlayerWelcome decides the player's invitation.
                if (p.Kind != PartyKind.Lord || p.Id == State.PlayerPartyId) continue;
                if (p.State != PartyState.Active && p.State != PartyState.InSettlement) continue;
                if (C.IsMergedIntoArmy(p)) continue;
                if (C.MilitaryPartyFor(p) != null) continue;
                if (C.ClanArmyContains(p.Id)) continue;
                if (p.ActiveRaid != null || p.Order.Kind == OrderKind.Besiege) continue;
                var h = State.Heroes.Get(p.LeaderHeroId);
                var c = State.Clans.Get(p.ClanId);
                // A leader who belongs to another clan than his party's is skipped.
                if (h == null || h.State != HeroState.Active || h.ClanId != p.ClanId) continue;
                if (c == null || c.IsBandit || c.IsEliminated) continue;
                if (c.Id == hostClan.Id || c.Id == State.PlayerClanId) continue;
                if (alreadyInvited.Contains(h.Id)) continue;
                if (State.AreHostile(c, hostClan)) continue;
                int rel = C.ClanRelation(c.Id, hostClan.Id);
                // Relation below -20 rules a lord out. At -20 he is still asked, with a 0.2 chance
                // outside the realm.
                if (rel < -20) continue;
                double d = Vec2.Distance(p.Position, s.Position);
                if (d > range) continue;
                bool realm = !string.IsNullOrEmpty(c.KingdomId) && c.KingdomId == hostClan.KingdomId;
                found.Add((h, realm, rel, d));
            }
            // Same-realm lords come first, then higher relation, then the shorter distance.
            // Ordinal Id breaks the last ties, so the same state always picks the same eight.
            return found.OrderByDescending(x => x.realm)
                .ThenByDescending(x => x.rel)
                .ThenBy(x => x.dist)
                .ThenBy(x => x.hero.Id, StringComparer.Ordinal)
                .Take(8)
                .Select(x => x.hero).ToList();
        }

        /// <summary>The chance a lord who is asked comes: higher with better
        /// relations, and higher still in the host's own realm.</summary>
        public static double AcceptChance(int relation, bool realm)
        {
            // The chance is clamped to 0.10..0.95. Relation 10 in the realm gives 0.4 + 0.1 + 0.3
            // = 0.8. Relation 60 in the realm would be 1.3, clamped to 0.95.
            return Math.Max(0.10, Math.Min(0.95, 0.4 + relation / 100.0 + (realm ? 0.3 : 0.0)));
        }

        // ---------------------------------------------------------- host

        /// <summary>Announces the feast and works out who accepted the
        /// invitation. The PLAYER never accepts or declines automatically:
        /// whether to turn out is his call.</summary>
        private FeastState Announce(Settlement s, Hero host, Clan hostClan,
                                    List<Hero> invited)
        {
            var rng = State.Random.Get("feasts");
            var f = new FeastState
            {
                Id = State.Ids.Allocate("feast"),
                SettlementId = s.Id,
                HostHeroId = host.Id, HostClanId = hostClan.Id,
                AnnouncedDay = State.Clock.Day,
                // Two days between invitation and first table, then three days of it.
                StartDay = State.Clock.Day + 2,
                EndDay = State.Clock.Day + 2 + 3
            };
            foreach (var h in invited)
            {
                var c = State.Clans.Get(h.ClanId);
                bool realm = !string.IsNullOrEmpty(c != null ? c.KingdomId : null)
                    && c.KingdomId == hostClan.KingdomId;
                // Draws follow the candidate order on the shared "feasts" stream, so the same
                // state and stream yield the same guest list.
                if (rng.Chance(AcceptChance(C.ClanRelation(h.ClanId, hostClan.Id), realm)))
                    f.Guests.Add(h.Id);
                else
                    f.Declined.Add(h.Id);
            }
            if (State.Feasts == null)
                State.Feasts = new List<FeastState>();
            State.Feasts.Add(f);
            // The guests and the host think again right away.
            foreach (var h in f.Guests.Concat(new[] { host.Id })
                .Select(id => State.Heroes.Get(id)))
            {
                // The "" key avoids passing null to the lookup. Lowering NextThinkMinute to now
                // makes these lords reconsider at once and pick up the feast option. The player's
                // party is left alone.
                var party = State.Parties.Get((h != null ? h.PartyId : null) ?? "");
                if (party != null && party.Id != State.PlayerPartyId)
                    party.NextThinkMinute = Math.Min(party.NextThinkMinute, State.Clock.Minute);
            }
            return f;
        }

        /// <summary>Why the player's clan may not lay on a feast at his keep
        /// right now, or "" if it may.</summary>
        public string HostFeastReason()
        {
            string block = C.SettlementManagementReason();
            if (block.Length > 0)
                return block;
            var s = C.CurrentSettlement();
            if (!Campaign.HasKeep(s))
                return "Feasts are held in a keep.";
            if (C.IsSettlementBesieged(s))
                return "Not while it is under siege.";
            if (FeastAt(s.Id) != null)
                return "A feast is already planned here.";
            // This is the player clan's most recent feast, found among records kept past their end
            // by the pruning in DailyFeasts.
            var last = State.Feasts.Where(f => f.HostClanId == State.PlayerClanId)
                .OrderByDescending(f => f.AnnouncedDay).FirstOrDefault();
            if (last != null && !last.Over)
                return "Your clan's feast at "
                    + (State.Settlements.Get(last.SettlementId)?.Name ?? "another keep")
                    + " isn't over yet.";
            // Counted from the announcement, not the end. Announced on day 10 (shown as 11), the
            // next may be announced on day 40 (shown as 41).
            if (last != null && State.Clock.Day - last.AnnouncedDay < HostCooldownDays)
                return "Your last feast was on day "
                    + (last.AnnouncedDay + 1).ToString(CultureInfo.InvariantCulture)
                    + ". The next can be on day "
                    + (last.AnnouncedDay + HostCooldownDays + 1).ToString(CultureInfo.InvariantCulture) + ".";
            var host = State.PlayerHero;
            if (host == null || host.State != HeroState.Active)
                return "You need to be there to host.";
            var lords = Candidates(s, State.PlayerClan);
            if (lords.Count == 0)
                return "No lords are near enough, and on good enough terms with you, to come.";
            long cost = FeastCost(lords.Count);
            if (State.PlayerClan.Gold < cost)
                return "A feast for " + lords.Count.ToString(CultureInfo.InvariantCulture)
                    + " lords costs " + cost.ToString("N0") + " denars.";
            // The +1 is the host. For example, 5 lords need (3 + 6) * 3 = 27 food.
            double food = FeastFoodPerDay(lords.Count + 1) * HostDays;
            if (C.SettlementFood(s) < food)
                return "The stores need " + food.ToString("0") + " food for the feast (they hold "
                    + C.SettlementFood(s).ToString("0") + ").";
            return "";
        }

        public CommandResult HostFeast()
        {
            string reason = HostFeastReason();
            if (reason.Length > 0)
                return CommandResult.Fail(reason);
            var s = C.CurrentSettlement();
            var lords = Candidates(s, State.PlayerClan);
            long cost = FeastCost(lords.Count);
            State.Transact(State.PlayerClan, -cost, LedgerAccount.Other, "Feast at " + s.Name);
            var f = Announce(s, State.PlayerHero, State.PlayerClan, lords);
            f.GoldSpent = cost;
            string names = f.Guests.Count == 0 ? "nobody"
                : string.Join(", ", f.Guests.Select(id => State.Heroes.Get(id)?.Name)
                    .Where(n => n != null));
            // Shown days are 1-based: StartDay + 1 to EndDay. Announced on day 10, the feast is
            // held on days 12 to 14, shown as "day 13 to day 15".
            string msg = "You invite " + lords.Count.ToString(CultureInfo.InvariantCulture)
                + " lords to a feast at " + s.Name + " from day "
                + (f.StartDay + 1).ToString(CultureInfo.InvariantCulture) + " to day "
                + f.EndDay.ToString(CultureInfo.InvariantCulture) + ". "
                + f.Guests.Count.ToString(CultureInfo.InvariantCulture)
                + " accept: " + names + ".";
            State.AddLog(LogCategory.Info, msg, s.Id);
            State.Touch();
            return CommandResult.Success(msg + " Be here for it.");
        }

        /// <summary>In AI clan turns, a prosperous clan's leader lays on a
        /// feast now and then (rarely: feasting is expensive).</summary>
        private void AiHosting()
        {
            var rng = State.Random.Get("feasts");
            // The Id order fixes the sequence of random draws across clans.
            foreach (var clan in State.Clans.OrderBy(c => c.Id, StringComparer.Ordinal).ToList())
            {
                if (clan.IsBandit || clan.IsEliminated || clan.IsPlayerClan || clan.Id == State.PlayerClanId) continue;
                if (clan.Gold < 3000) continue;
                var leader = State.Heroes.Get(clan.LeaderHeroId);
                if (leader == null || leader.State != HeroState.Active || leader.ClanId != clan.Id) continue;
                // One feast a clan at a time, and not again too soon.
                if (State.Feasts.Any(x => x.HostClanId == clan.Id
                    && (Live(x) || State.Clock.Day - x.AnnouncedDay < AiCooldownDays)))
                    continue;
                // A town, if they own one: the big gatherings at big keeps.
                var seat = State.Settlements
                    .Where(s => s.OwnerClanId == clan.Id && Campaign.HasKeep(s)
                        && !C.IsSettlementBesieged(s) && FeastAt(s.Id) == null)
                    .OrderBy(s => s.Type == Content.SettlementType.Town ? 0 : 1)
                    .ThenBy(s => s.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (seat == null) continue;
                // FeastFoodPerDay(4) * 3 = 7 * 3 = 21 food, checked before the guest count is
                // known.
                if (C.SettlementFood(seat) < FeastFoodPerDay(4) * 3) continue;
                // At 0.25/30 a day, an eligible clan has roughly a one-in-four chance of hosting
                // over thirty days.
                if (!rng.Chance(0.25 / 30.0)) continue;           // monthly maybe
                var lords = Candidates(seat, clan);
                bool welcome = PlayerWelcome(clan, seat);
                if (lords.Count == 0 && !welcome) continue;
                // The player counts as one more invitee in the cost when welcome, because the
                // player clan is never among the candidates.
                long cost = FeastCost(lords.Count + (welcome ? 1 : 0));
                // The clan must keep at least 1500 gold after paying.
                if (clan.Gold < cost + 1500) continue;
                State.Transact(clan, -cost, LedgerAccount.Other, "Feast at " + seat.Name);
                var f = Announce(seat, leader, clan, lords);
                f.GoldSpent = cost;
                f.PlayerInvited = welcome;
                State.AddLog(LogCategory.Info, leader.Name + " of " + clan.Name
                    + " is holding a feast at " + seat.Name + " from day "
                    + (f.StartDay + 1).ToString(CultureInfo.InvariantCulture) + " to day "
                    + f.EndDay.ToString(CultureInfo.InvariantCulture) + ".", leader.Id, seat.Id);
                if (welcome)
                    C.Raise(CampaignEventKind.Info, leader.Name + " invites you to a feast at "
                        + seat.Name + " from day "
                        + (f.StartDay + 1).ToString(CultureInfo.InvariantCulture) + " to day "
                        + f.EndDay.ToString(CultureInfo.InvariantCulture)
                        + ". Be there while it's on: lords of the realm will be at the tables,"
                        + " and it's a fine place to court.", false, leader.Id, seat.Id);
            }
        }

        private bool PlayerWelcome(Clan host, Settlement seat)
        {
            var pc = State.PlayerClan;
            var ph = State.PlayerHero;
            if (pc == null || ph == null || ph.State != HeroState.Active
                || State.AreHostile(pc, host)) return false;
            if (State.PlayerParty == null) return false;
            if (Vec2.Distance(State.PlayerParty.Position, seat.Position) > C.StrategicRange(40.0))
                return false;
            // Membership of the same realm is enough; otherwise relation of at least 10 is needed.
            return (!string.IsNullOrEmpty(pc.KingdomId) && pc.KingdomId == host.KingdomId)
                || C.ClanRelation(pc.Id, host.Id) >= 10;
        }

        // ------------------------------------------------------------ daily

        public void DailyFeasts()
        {
            if (State.Feasts == null)
                State.Feasts = new List<FeastState>();
            long day = State.Clock.Day;
            foreach (var f in State.Feasts.Where(Live).ToList())
            {
                var s = State.Settlements.Get(f.SettlementId);
                var hostClan = State.Clans.Get(f.HostClanId);
                var host = State.Heroes.Get(f.HostHeroId);
                // The cancel checks run every day from the announcement on, even before StartDay.
                if (s == null || hostClan == null || s.OwnerClanId != f.HostClanId)
                    End(f, "cancelled", "the keep changed hands");
                else if (C.IsSettlementBesieged(s))
                    End(f, "cancelled", s.Name + " came under siege");
                else if (host == null || host.State != HeroState.Active)
                    End(f, "cancelled", "the host can't be there");
                else
                {
                    // Dead guests and guests whose clan has turned hostile are dropped each day
                    // before anyone is counted or fed. Declined lords are untouched.
                    f.Guests.RemoveAll(id =>
                    {
                        var g = State.Heroes.Get(id);
                        return g == null || g.State != HeroState.Active
                            || State.AreHostile(State.Clans.Get(g.ClanId), hostClan);
                    });
                    // Before StartDay nothing else happens. On EndDay the feast ends instead of
                    // running a fourth table.
                    if (day >= f.StartDay)
                    {
                        if (day >= f.EndDay)
                            End(f, "ended", "");
                        else
                            Day(f, s, hostClan, host);
                    }
                }
            }
            // Over feasts are dropped only after 45 + 5 = 50 days past their announcement. Both
            // cooldown checks read AnnouncedDay from these records, so pruning any sooner would
            // lift a cooldown early.
            State.Feasts.RemoveAll(f => f.Over
                && day - f.AnnouncedDay > Math.Max(HostCooldownDays, AiCooldownDays) + FeastEndedDays);
            AiHosting();
            State.Touch();
        }

        /// <summary>One day of feasting: food is eaten and the company sits
        /// down to it. If the stores can't feed the company the feast ends
        /// early. With the host present, each guest clan's relation with the
        /// host improves.</summary>
        private void Day(FeastState f, Settlement s, Clan hostClan, Hero host)
        {
            // The player counts only when in the keep and either invited or hosting. Uninvited
            // presence earns nothing.
            bool heldByPlayer = HeroAt(State.PlayerHero, s)
                && (f.PlayerInvited || f.HostClanId == State.PlayerClanId);
            // True only when the player is present at another clan's feast as an invitee. A
            // player-hosted feast leaves this false, so the player is not fed as an extra mouth
            // and gains no relations here.
            bool playerHost = heldByPlayer && f.HostClanId != State.PlayerClanId;
            var guests = GuestsHere(f);
            double food = FeastFoodPerDay(guests.Count + (playerHost ? 1 : 0));
            // The 1e-9 slack keeps stores exactly equal to the need from ending the feast through
            // float rounding. When the stores are short, what is there is still taken and
            // recorded, but the day isn't counted.
            if (C.SettlementFood(s) + 1e-9 < food)
            {
                f.FoodEaten += C.TakeSettlementFood(s, food);
                End(f, "food", "");
                return;
            }
            f.FoodEaten += C.TakeSettlementFood(s, food);
            f.DaysHeld++;
            // With the host away, food is still eaten and the day counted, but nobody gains
            // relations.
            if (!HeroAt(host, s))
            {
                // Host away: the feast carries on without him.
                if (heldByPlayer || hostClan.IsPlayerClan)
                    State.AddLog(LogCategory.Info, "The feast at " + s.Name
                        + " went on without its host today.", s.Id);
                return;
            }
            var realm = new HashSet<string>(StringComparer.Ordinal);
            foreach (var h in guests)
            {
                if (!f.Attended.Contains(h.Id)) f.Attended.Add(h.Id);
                // The set dedupes by clan, so each guest clan gains +2 with the host once a day,
                // however many of its lords sit at the tables. The same set feeds the player's +1s
                // below.
                if (realm.Add(h.ClanId))
                    C.AdjustClanRelation(hostClan.Id, h.ClanId, 2);
            }
            if (heldByPlayer)
            {
                if (!f.Attended.Contains(State.PlayerHeroId)) f.Attended.Add(State.PlayerHeroId);
                f.PlayerAttended = true;
                if (playerHost)
                {
                    // As a guest, the player gains +2 with the host clan and +1 with each guest
                    // clan present other than his own.
                    C.AdjustClanRelation(State.PlayerClanId, hostClan.Id, 2);
                    foreach (var id in realm)
                        if (id != State.PlayerClanId) C.AdjustClanRelation(State.PlayerClanId, id, 1);
                }
            }
        }

        private void End(FeastState f, string outcome, string why)
        {
            f.Outcome = outcome;
            var s = State.Settlements.Get(f.SettlementId);
            var host = State.Heroes.Get(f.HostHeroId);
            // The count leaves out the player and the host, so it reports lords who came.
            int n = f.Attended.Count(id => id != State.PlayerHeroId && id != f.HostHeroId);
            string where = s?.Name ?? "the keep";
            string msg;
            if (outcome == "cancelled")
                msg = "The feast at " + where + " was called off: " + why + ".";
            else if (outcome == "food")
                msg = "The feast at " + where + " ended early: the food ran out after "
                    + f.DaysHeld.ToString(CultureInfo.InvariantCulture) + " day"
                    + (f.DaysHeld == 1 ? "" : "s") + ".";
            else
                msg = "The feast at " + where + " is over: "
                    + n.ToString(CultureInfo.InvariantCulture) + " lord"
                    + (n == 1 ? "" : "s") + " came to " + (host?.Name ?? "the host") + "'s tables.";
            State.AddLog(LogCategory.Info, msg, f.SettlementId);
            // The player hears of the end only for his own feast, one he attended, or a cancelled
            // invitation.
            if (f.HostClanId == State.PlayerClanId || f.PlayerAttended
                || (f.PlayerInvited && outcome == "cancelled"))
                C.Raise(CampaignEventKind.Info, msg, false, f.SettlementId);
            // The host and guests stop waiting once the company breaks up.
            foreach (var p in State.Parties)
            {
                if (p.State != PartyState.InSettlement || p.CurrentSettlementId != f.SettlementId) continue;
                // Only parties still waiting are released, and only those led by the host or an
                // accepted guest.
                if (p.WaitUntilMinute <= State.Clock.Minute) continue;
                if (p.LeaderHeroId == f.HostHeroId || f.Guests.Contains(p.LeaderHeroId))
                    p.WaitUntilMinute = State.Clock.Minute;
            }
        }

        /// <summary>AI option: a lord hosting or invited to a running feast
        /// heads for the keep, and once there stays until it ends.</summary>
        internal void FeastAiOptions(Party p, List<Campaign.AiOption> options)
        {
            if (p == null || p.Kind != PartyKind.Lord || State.Feasts == null) return;
            // Only accepted guests and the host get the option. Declined lords never head for the
            // keep.
            var f = State.Feasts.FirstOrDefault(x => Live(x) && State.Clock.Day < x.EndDay
                && (x.HostHeroId == p.LeaderHeroId || x.Guests.Contains(p.LeaderHeroId)));
            var s = f == null ? null : State.Settlements.Get(f.SettlementId);
            if (s == null || !C.CanEnter(p, s)) return;
            bool hosting = f.HostHeroId == p.LeaderHeroId;
            options.Add(new Campaign.AiOption
            {
                Task = (hosting ? "Host a feast at " : "Feast at ") + s.Name,
                Score = 1.30,
                Detail = "day " + (f.StartDay + 1).ToString(CultureInfo.InvariantCulture) + " to "
                    + f.EndDay.ToString(CultureInfo.InvariantCulture),
                Apply = () =>
                {
                    // Already inside means wait out the feast. Otherwise the lord travels, and
                    // FeastArrival sets the wait on arrival.
                    if (p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id)
                        Stay(p, f);
                    else
                        C.AiSystem.GoToSettlementAi(p, s);
                }
            });
        }

        /// <summary>Stop at the gates until the feast is over: not before.</summary>
        private void Stay(Party p, FeastState f)
        {
            // EndDay * MinPerDay is the first minute of the end day, when Held turns false. For
            // example, EndDay 15 waits until minute 21600. Max never shortens a longer wait that
            // is already set.
            p.WaitUntilMinute = Math.Max(p.WaitUntilMinute, f.EndDay * MinPerDay);
        }

        /// <summary>The host or a guest arriving at a running feast stays at
        /// the gates until it is over.</summary>
        internal void FeastArrival(Party p, Settlement s)
        {
            if (p == null || s == null || State.Feasts == null) return;
            var f = FeastAt(s.Id);
            // Arriving on or after EndDay sets no wait.
            if (f == null || State.Clock.Day >= f.EndDay) return;
            if (f.HostHeroId == p.LeaderHeroId || f.Guests.Contains(p.LeaderHeroId))
                Stay(p, f);
        }

        /// <summary>Courtship's bonus when a feast is being held at the
        /// meeting place: +0.15.</summary>
        public double CourtshipBonus(Hero noble)
        {
            var meet = C.MeetingPlace();
            if (noble == null || !FeastHeldAt(meet)) return 0;
            return 0.15;
        }

        /// <summary>A feast is running at this keep that the player has been
        /// asked to attend.</summary>
        public bool InvitedTo(Settlement s)
        {
            var f = s == null ? null : FeastAt(s.Id);
            // True from announcement until EndDay, including the two days before it starts,
            // whereas CourtshipBonus needs the feast actually held.
            return f != null && f.PlayerInvited && State.Clock.Day < f.EndDay;
        }
    }
}
