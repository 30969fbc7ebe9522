using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Garrisons: each town's and castle's standing orders (drill, promotion, prisoner recruitment,
    /// target size), and the parties a garrison sends out. A <see cref="PartyKind.Garrison"/> party has a
    /// <see cref="GarrisonPartyState"/> record: guards that patrol, guard, escort or follow; volunteers
    /// marching in from the villages; and soldiers transferred between holdings.
    /// </summary>
    internal sealed class GarrisonsSystem
    {
        private const int MaxGuardParties = 2;
        private const int MinGuardSize = 5;

        private readonly Campaign C;
        internal GarrisonsSystem(Campaign host) { C = host; }

        private CampaignState State => C.State;
        private CampaignRules Rules => C.Rules;

        // -------- persisted fields ----------------------------------------------------------

        /// <summary>
        /// Fills in the garrison fields an older save lacks and reconciles the records against the parties.
        /// </summary>
        public void EnsureGarrisonFields()
        {
            bool changed = false;
            if (State.GarrisonParties == null) { State.GarrisonParties = new List<GarrisonPartyState>(); changed = true; }
            foreach (var s in State.Settlements)
            {
                if (s.Management == null) continue;
                if (s.Management.GarrisonOrders == null) { s.Management.GarrisonOrders = new GarrisonOrdersState(); changed = true; }
                var o = s.Management.GarrisonOrders;
                if (o.UpgradePaths == null) { o.UpgradePaths = new SortedDictionary<string, string>(StringComparer.Ordinal); changed = true; }
                if (o.Target < 0) { o.Target = 0; changed = true; }
                if (o.TierCap < 0) { o.TierCap = 0; changed = true; }
            }
            changed |= Reconcile();
            if (changed) State.Touch();
        }

        // -------- lookups and filters -------------------------------------------------------

        /// <summary>The administration record for a garrison party; <c>null</c> for anything else.</summary>
        public GarrisonPartyState RecordFor(Party p)
        {
            // A record is found only for garrison parties, even if a stale record carries another
            // party's id.
            return p != null && p.Kind == PartyKind.Garrison
                ? (State.GarrisonParties?.FirstOrDefault(r => r.PartyId == p.Id))
                : null;
        }

        /// <summary>The record with that id; <c>null</c> if there is none.</summary>
        public GarrisonPartyState Record(string id)
        {
            return State.GarrisonParties?.FirstOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// How an idle guard party near a besieged settlement answers the siege: "defend", the id of the
        /// party it escorts or follows, or "" for none.
        /// </summary>
        internal string SiegeCall(Party p, Settlement s)
        {
            GarrisonPartyState r = RecordFor(p);
            // Guards that have been called home don't answer a siege.
            if (r == null || r.Role != GarrisonPartyRole.Guards || r.Order == GarrisonPartyOrder.Return || s == null) return "";
            if (p.State != PartyState.Active || !string.IsNullOrEmpty(p.EncounterId)) return "";
            // A party that is reserved, still in its disengage window or has no combatants stays
            // out.
            if (C.MilitaryPartyReserved(p.Id) || p.DisengagedUntilMinute > State.Clock.Minute || C.PartyCombatants(p) == 0) return "";
            if (Vec2.Distance(p.Position, s.Position) > Rules.PatrolRadius) return "";
            switch (r.Order)
            {
                case GarrisonPartyOrder.Guard:    return r.TargetId == s.Id ? "defend" : "";
                case GarrisonPartyOrder.Patrol:   return r.HomeSettlementId == s.Id ? "defend" : "";
                case GarrisonPartyOrder.Escort:   return r.TargetId ?? "";
                // A following guard party answers with the player's party id.
                case GarrisonPartyOrder.Follow:   return State.PlayerPartyId;
                default:                          return "";
            }
        }

        /// <summary>Brings a garrison party to the siege and clears its order.</summary>
        internal void BringToSiege(Party p, Settlement s)
        {
            p.Position = s.Position;
            C.ClearOrder(p);
        }

        /// <summary>Whether this is one of your garrison parties still in being.</summary>
        public bool IsPlayerGarrisonParty(Party p)
        {
            return p != null && p.Kind == PartyKind.Garrison && p.ClanId == State.PlayerClanId
                   && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;
        }

        /// <summary>A clan's garrison parties with their records, stale ids stepped over.</summary>
        public IEnumerable<(GarrisonPartyState Record, Party Party)> PartiesOf(string clanId)
        {
            return (State.GarrisonParties ?? new List<GarrisonPartyState>())
                .Where(r => r.OwnerClanId == clanId)
                .Select(r => (r, State.Parties.Get(r.PartyId)))
                .Where(x => x.Item2 != null && x.Item2.State != PartyState.Destroyed && x.Item2.State != PartyState.Disbanded);
        }

        /// <summary>The parties based in <paramref name="s"/>.</summary>
        public IEnumerable<(GarrisonPartyState Record, Party Party)> PartiesFrom(Settlement s)
        {
            // The parties are taken from the settlement's current owner, so records still held by
            // a former owner don't show.
            return PartiesOf(s.OwnerClanId).Where(x => x.Record.HomeSettlementId == s.Id);
        }

        // -------- reconciliation ------------------------------------------------------------

        /// <summary>
        /// Keeps the records true: a record whose party is gone is dropped with it, a lost home moves the
        /// party to the clan's nearest holding (guards are called back to it), and a march has a destination
        /// the clan still owns. Reports whether anything changed.
        /// </summary>
        internal bool Reconcile()
        {
            bool changed = false;
            foreach (GarrisonPartyState r in State.GarrisonParties.ToList())
            {
                Party p = State.Parties.Get(r.PartyId);
                if (p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded || p.Kind != PartyKind.Garrison)
                {
                    State.GarrisonParties.Remove(r);
                    // A party still in an encounter keeps its entry in the party table, so the
                    // battle can still settle. Only its record is dropped.
                    if (p != null && (p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) && string.IsNullOrEmpty(p.EncounterId))
                        State.Parties.Remove(p.Id);
                    changed = true;
                    continue;
                }
                // Parties in battle are left as they are until the fight is over.
                if (!string.IsNullOrEmpty(p.EncounterId)) continue;
                Settlement home = State.Settlements.Get(r.HomeSettlementId);
                if (home == null || home.OwnerClanId != r.OwnerClanId)
                {
                    Settlement s = NearestHolding(r.OwnerClanId, p.Position);
                    // A clan with no town or castle left has nowhere to rebase, so the party is
                    // dissolved and its soldiers are lost.
                    if (s == null) { Dissolve(r, p, "had nowhere left to go and went home"); changed = true; continue; }
                    r.HomeSettlementId = s.Id;
                    p.HomeSettlementId = s.Id;
                    if (r.Role == GarrisonPartyRole.Guards) r.Order = GarrisonPartyOrder.Return;
                    changed = true;
                }
                if (r.Role != GarrisonPartyRole.Guards)
                {
                    Settlement dest = State.Settlements.Get(r.DestinationId);
                    // Marches fall back to the home settlement when their destination is lost. The
                    // home was just made valid above.
                    if (dest == null || dest.OwnerClanId != r.OwnerClanId) { r.DestinationId = r.HomeSettlementId; changed = true; }
                }
            }
            return changed;
        }

        private Settlement NearestHolding(string clanId, Vec2 from)
        {
            return State.Settlements
                .Where(s => s.OwnerClanId == clanId && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
                .OrderBy(s => Vec2.Distance(from, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        private void Dissolve(GarrisonPartyState r, Party p, string why)
        {
            State.GarrisonParties.Remove(r);
            p.Troops.Stacks.Clear();
            p.Prisoners.Stacks.Clear();
            p.State = PartyState.Disbanded;
            // The party is taken off the sighting list and the party table too, so nothing keeps
            // pointing at it.
            State.PlayerSightings.Remove(p.Id);
            State.Parties.Remove(p.Id);
            State.AddLog(LogCategory.Recruitment, p.Name + " " + why + ".", p.HomeSettlementId);
        }

        // -------- fief governance and the daily garrison pass -------------------------------

        /// <summary>Whether this holding's garrison is run by the daily pass: a town or castle of the player's, or of an AI clan when the setting allows it.</summary>
        public bool Improves(Settlement s)
        {
            if (s == null || s.Management == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return false;
            var clan = State.Clans.Get(s.OwnerClanId);
            if (clan == null || clan.IsBandit || clan.IsEliminated) return false;
            return s.OwnerClanId == State.PlayerClanId || C.Settings.AiGarrisonsImprove;
        }

        /// <summary>The holding's standing orders; the AI's always drill, promote and recruit prisoners.</summary>
        public GarrisonOrdersState OrdersOf(Settlement s)
        {
            var o = s.Management.GarrisonOrders ?? (s.Management.GarrisonOrders = new GarrisonOrdersState());
            // An AI clan's standing orders are forced on every time they are read, but only while
            // the management record's owner matches the settlement's owner.
            if (s.OwnerClanId != State.PlayerClanId && s.Management.OwnerClanId == s.OwnerClanId)
            {
                o.Training = true; o.AutoUpgrade = true; o.RecruitPrisoners = true;
            }
            return o;
        }

        /// <summary>The daily pass over one holding's garrison: drill, promotions and prisoners.</summary>
        internal void DailyGarrison(Settlement s)
        {
            // A holding whose management record still belongs to a former owner is skipped until
            // the two are synced.
            if (!Improves(s) || s.Management.OwnerClanId != s.OwnerClanId) return;
            GarrisonOrdersState o = OrdersOf(s);
            Drill(s, o);
            Promote(s, o);
            WinOverPrisoners(s, o);
        }

        /// <summary>The experience a healthy soldier of the garrison gains in a day's drill.</summary>
        public int DrillXp(Settlement s)
        {
            // The base of 5 xp gets 1 more for a watchtower and the perk bonus rounded, with a
            // negative perk counted as zero.
            return 5 + (C.ProjectLevel(s, "project.watchtower") > 0 ? 1 : 0)
                     + (int)Math.Round(Math.Max(0, C.SettlementPerk(s, PerkEffect.GarrisonXp)));
        }

        /// <summary>
        /// The day's drill: each stack of a unit that can be promoted gains experience for its healthy
        /// soldiers, up to what promoting the whole stack needs.
        /// </summary>
        internal int Drill(Settlement s, GarrisonOrdersState o)
        {
            if (!o.Training) return 0;
            int gained = 0;
            foreach (TroopStack st in s.Garrison.Stacks)
            {
                UnitDef d = C.UnitDef(st.UnitId);
                if (d == null || st.Healthy <= 0 || d.Upgrades.Count == 0) continue;
                // Experience is capped at what it takes to promote the whole stack along its
                // dearest way, so drill stops piling up on a stack that can't spend it. Wounded
                // soldiers are counted in the cap but earn nothing. The product is taken as long
                // so a large stack times a large cost can't overflow.
                long need = (long)st.Total * d.Upgrades.Max(u => Math.Max(1, u.Xp));
                if (st.Xp >= need) continue;
                // The gain is the healthy soldiers times the day's rate, cut to what is still
                // missing. With 10 healthy at 6 xp and 40 missing, the stack gains 40, not 60.
                int add = (int)Math.Min(need - st.Xp, (long)st.Healthy * DrillXp(s));
                st.Xp += add;
                gained += add;
            }
            return gained;
        }

        /// <summary>The upgrades open to a unit in this settlement, up to the tier cap, in order.</summary>
        public List<UpgradeDef> PromotionsFor(Settlement s, string unitId)
        {
            UnitDef d = C.UnitDef(unitId); var o = OrdersOf(s);
            if (d == null) return new List<UpgradeDef>();
            return d.Upgrades
                .Where(u => C.UnitDef(u.To) != null
                            && (o.TierCap <= 0 || C.UnitDef(u.To).Tier <= o.TierCap)
                            && (string.IsNullOrEmpty(u.RequiresSettlement) || u.RequiresSettlement == s.Type.ToString()))
                .ToList();
        }

        /// <summary>The single promotion the garrison makes of that stack: the recorded choice if it's still a way, else the one it has least of.</summary>
        public UpgradeDef PromotionFor(Settlement s, string unitId)
        {
            List<UpgradeDef> opts = PromotionsFor(s, unitId);
            if (opts.Count == 0) return null;
            if (OrdersOf(s).UpgradePaths.TryGetValue(unitId, out string chosen))
            {
                UpgradeDef c = opts.FirstOrDefault(u => u.To == chosen);
                if (c != null) return c;
            }
            // With no recorded choice, the promotion goes to the target unit the garrison holds
            // fewest of, so the ways stay balanced. Ties go by id.
            return opts.OrderBy(u => s.Garrison.Find(u.To)?.Total ?? 0).ThenBy(u => u.To, StringComparer.Ordinal).First();
        }

        /// <summary>
        /// The day's promotions, lowest tier first, paid from the owning clan's treasury and kept within
        /// the garrison's wage limit.
        /// </summary>
        internal int Promote(Settlement s, GarrisonOrdersState o)
        {
            if (!o.AutoUpgrade) return 0;
            Clan clan = State.Clans.Get(s.OwnerClanId);
            if (clan == null) return 0;
            SettlementManagementState m = s.Management;
            int promoted = 0; long paid = 0;
            // Stacks are handled lowest tier first, from a snapshot. Soldiers promoted here land
            // in a higher tier's stack, which the snapshot has already placed after them, and the
            // rosters can change while the loop runs.
            foreach (TroopStack st in s.Garrison.Stacks.OrderBy(x => C.UnitDef(x.UnitId)?.Tier ?? 0).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
            {
                UpgradeDef up = PromotionFor(s, st.UnitId);
                if (up == null || st.Healthy <= 0) continue;
                // Promotion is bounded three ways: by healthy soldiers, by the experience pooled
                // in the stack, then by gold and by wage room. With 12 healthy, 250 xp and a 40 xp
                // upgrade, 6 can go.
                int count = Math.Min(st.Healthy, st.Xp / Math.Max(1, up.Xp));
                // A negative treasury counts as zero, so a clan in debt promotes only along
                // upgrades that cost nothing.
                if (up.Gold > 0) count = (int)Math.Min(count, Math.Max(0L, clan.Gold) / up.Gold);
                if (m.GarrisonWageLimit > 0)
                {
                    // Only the extra wage of the promoted unit has to fit under the limit. A
                    // promotion that costs the same or less per head is never held back by wages.
                    double per = C.GarrisonWagePerHead(s, up.To) - C.GarrisonWagePerHead(s, st.UnitId);
                    // GarrisonDailyWages is read again for each stack, so the promotions already
                    // made earlier in this pass count against the limit.
                    if (per > 0) count = (int)Math.Min(count, Math.Max(0, Math.Floor((m.GarrisonWageLimit - C.GarrisonDailyWages(s)) / per)));
                }
                if (count <= 0) continue;
                long amount = (long)up.Gold * count;
                if (amount > 0) State.Transact(clan, -amount, LedgerAccount.Upgrade, "Garrison of " + s.Name + ": " + count + " " + C.UnitDef(st.UnitId).Name + " promoted", false);
                // The unit id and the leftover experience are taken before RemoveHealthy, because
                // that call may empty and drop the stack st refers to.
                string fromId = st.UnitId; int leftover = st.Xp - up.Xp * count;
                s.Garrison.RemoveHealthy(fromId, count);
                // The spent experience comes off the stack that stays behind. The promoted
                // soldiers start again at zero.
                TroopStack remain = s.Garrison.Find(fromId); if (remain != null) remain.Xp = Math.Max(0, leftover);
                s.Garrison.Add(up.To, count, 0, 0);
                promoted += count; paid += amount;
            }
            if (promoted > 0)
            {
                State.AddLog(LogCategory.Recruitment, promoted + " soldiers of the garrison of " + s.Name + " were promoted"
                    + (paid > 0 ? " (" + paid + " denars)." : "."), s.Id);
                State.Touch();
            }
            return promoted;
        }

        /// <summary>
        /// Prisoners in the dungeon come round to serving day by day, whether or not the order is on; with
        /// it on, the ready ones join the garrison as far as there is room, highest tier first.
        /// </summary>
        internal int WinOverPrisoners(Settlement s, GarrisonOrdersState o)
        {
            foreach (TroopStack ps in s.Prisoners.Stacks)
            {
                if (C.UnitDef(ps.UnitId) == null || ps.Healthy <= 0) continue;
                // Progress grows each day by half the healthy soldiers over the unit's recruitment
                // days. With 10 healthy and 5 days that is 1 a day, and progress never goes past
                // the stack's total.
                double perDay = ps.Healthy / (C.PrisonerRecruitmentDays(ps.UnitId) * 2.0);
                ps.PrisonerRecruitment = Math.Min(ps.Total, PrisonersSystem.PrisonerProgress(ps) + perDay);
            }
            if (!o.RecruitPrisoners) return 0;
            int recruited = 0;
            // Prisoners are handled highest tier first, so a full garrison takes the best of them
            // before Room runs out.
            foreach (TroopStack ps in s.Prisoners.Stacks.OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 0).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
            {
                int ready = C.PrisonerReadyCount(ps);
                if (ready <= 0) continue;
                int move = Math.Min(ready, Room(s, ps.UnitId));
                if (move <= 0) continue;
                // The progress left over is worked out before the removal and then clamped to what
                // is left, so the soldiers who join take their share of the progress with them.
                double left = PrisonersSystem.PrisonerProgress(ps) - move;
                string unitId = ps.UnitId;
                s.Prisoners.RemoveHealthy(unitId, move);
                TroopStack remain = s.Prisoners.Find(unitId);
                if (remain != null) remain.PrisonerRecruitment = Math.Max(0, Math.Min(remain.Total, left));
                s.Garrison.Add(unitId, move, 0, 0);
                recruited += move;
            }
            if (recruited > 0)
            {
                string why = recruited + " prisoner" + (recruited == 1 ? "" : "s") + " in the dungeon of " + s.Name + " joined its garrison.";
                State.AddLog(LogCategory.Recruitment, why, s.Id);
                if (s.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Info, why, false, s.Id);
                State.Touch();
            }
            return recruited;
        }

        /// <summary>The soldiers already on their way to the garrison, for the recruiting caps below.</summary>
        public int Incoming(Settlement s)
        {
            return PartiesOf(s.OwnerClanId)
                .Where(x => x.Record.Role != GarrisonPartyRole.Guards && x.Record.DestinationId == s.Id)
                .Sum(x => x.Party.Troops.TotalTroops);
        }

        /// <summary>The wage per day of the soldiers marching to a garrison.</summary>
        public double IncomingWages(Settlement s)
        {
            return PartiesOf(s.OwnerClanId)
                .Where(x => x.Record.Role != GarrisonPartyRole.Guards && x.Record.DestinationId == s.Id)
                .Sum(x => x.Party.Troops.Stacks.Sum(st => st.Total * C.GarrisonWagePerHead(s, st.UnitId)));
        }

        /// <summary>How many soldiers of this unit the settlement may take on: what fits its wage limit, and what its target size still leaves room for.</summary>
        public int Room(Settlement s, string unitId)
        {
            SettlementManagementState m = s.Management; var o = OrdersOf(s);
            long left = int.MaxValue;
            // The target counts the soldiers already marching in as well, so recruits on the road
            // aren't ordered a second time. This can go negative, and the final clamp turns that
            // into 0.
            if (o.Target > 0) left = Math.Min(left, o.Target - s.Garrison.TotalTroops - Incoming(s));
            // The wage limit binds only while the management record's owner is the settlement's
            // owner, as it is in the other daily checks.
            if (m.GarrisonWageLimit > 0 && s.OwnerClanId == m.OwnerClanId)
            {
                double per = C.GarrisonWagePerHead(s, unitId);
                // The 1e-9 stops floating-point rounding from losing a head that fits exactly.
                // With a 100 limit, 70 paid and 3 a head, exactly 10 fit.
                if (per > 0) left = Math.Min(left, (long)Math.Floor((m.GarrisonWageLimit - C.GarrisonDailyWages(s) - IncomingWages(s)) / per + 1e-9));
            }
            // With neither a target nor a wage limit set, the room is int.MaxValue.
            return (int)Math.Max(0, Math.Min(int.MaxValue, left));
        }

        /// <summary>
        /// Takes on up to four volunteers a day at the settlement itself, then marches a batch of at least
        /// five in from the first village of the owner's that can supply one. Paid up front from the
        /// clan's treasury like any other recruit.
        /// </summary>
        internal int AutoRecruit(Settlement s)
        {
            SettlementManagementState m = s.Management; var o = OrdersOf(s);
            // Recruiting needs a target or a wage limit. Without either Room would be unbounded.
            if (!m.GarrisonAutoRecruit || (m.GarrisonWageLimit <= 0 && o.Target <= 0) || m.OwnerClanId != s.OwnerClanId || C.IsSettlementBesieged(s)) return 0;
            Clan clan = State.Clans.Get(s.OwnerClanId); if (clan == null || clan.IsBandit) return 0;

            int added = 0; long spent = 0;
            foreach (RecruitSlot rs in s.Recruits.Where(x => x.Available && C.UnitDef(x.UnitId) != null).ToList())
            {
                // At most four volunteers are taken at the settlement itself each day.
                if (added >= 4) break;
                UnitDef u = C.UnitDef(rs.UnitId);
                if (Room(s, u.Id) <= 0) continue;
                // When the gold runs short the loop stops outright rather than looking for a
                // cheaper volunteer.
                if (clan.Gold < u.RecruitCost) break;
                State.Transact(clan, -u.RecruitCost, LedgerAccount.Recruitment, "Garrison recruit at " + s.Name, false);
                s.Garrison.Add(u.Id, 1, 0, 0);
                rs.Available = false;
                spent += u.RecruitCost; added++;
            }
            if (added > 0) State.AddLog(LogCategory.Recruitment, "The garrison of " + s.Name + " took on " + added + " volunteer" + (added == 1 ? "" : "s") + " (" + spent + " denars).", s.Id);

            // March a batch in from the first of the owner's villages that has enough of them.
            foreach (Settlement v in C.BoundVillages(s).Where(v => v.OwnerClanId == s.OwnerClanId && !C.IsVillageBeingRaided(v)).OrderBy(v => v.Id, StringComparer.Ordinal))
            {
                var batch = new TroopRoster(); long batchCost = 0; var used = new List<RecruitSlot>();
                foreach (RecruitSlot rs in v.Recruits.Where(x => x.Available && C.UnitDef(x.UnitId) != null))
                {
                    UnitDef u = C.UnitDef(rs.UnitId);
                    // The room still free is reduced by the batch already gathered, because those
                    // soldiers are not yet on the road and Incoming doesn't see them. Slots that
                    // can't be afforded are skipped, so a cheaper one can still fit.
                    if (Room(s, u.Id) - batch.TotalTroops <= 0 || clan.Gold - batchCost < u.RecruitCost) continue;
                    batch.Add(u.Id, 1, 0, 0); batchCost += u.RecruitCost; used.Add(rs);
                }
                // A village with fewer than five volunteers it can send is passed over, and none
                // of its slots are used up.
                if (batch.TotalTroops < 5) continue;

                State.Transact(clan, -batchCost, LedgerAccount.Recruitment, "Garrison recruits at " + v.Name + " for " + s.Name, false);
                foreach (RecruitSlot rs in used) rs.Available = false;
                Party party = Spawn(s, v, GarrisonPartyRole.Recruits, batch, "Recruits for " + s.Name);
                // Spawn sets DestinationId to nothing for non-guards, so it must be set here.
                // Otherwise Reconcile would send the party back to its home.
                Record(party).DestinationId = s.Id;
                State.AddLog(LogCategory.Recruitment,
                    batch.TotalTroops + " volunteers from " + v.Name + " set out to join the garrison of " + s.Name + " (" + batchCost + " denars).", s.Id, v.Id, party.Id);
                added += batch.TotalTroops;
                break; // one village a day
            }
            return added;
        }

        private GarrisonPartyState Record(Party p)
        {
            // This throws when there is no record. It is only called on parties that Spawn has
            // just registered.
            return State.GarrisonParties.First(r => r.PartyId == p.Id);
        }

        /// <summary>
        /// The single way a garrison party comes into being: a party of the home's owner, starting in
        /// <paramref name="from"/> with the troops the caller has already taken out.
        /// </summary>
        private Party Spawn(Settlement home, Settlement from, GarrisonPartyRole role, TroopRoster troops, string name)
        {
            var p = new Party
            {
                Id = State.Ids.Allocate("party"), Name = name, Kind = PartyKind.Garrison,
                ClanId = home.OwnerClanId, HomeSettlementId = home.Id,
                Position = from.Position, State = PartyState.InSettlement, CurrentSettlementId = from.Id,
                Morale = 60, CreatedAtMinute = State.Clock.Minute, NextThinkMinute = State.Clock.Minute
            };
            foreach (TroopStack st in troops.Stacks) p.Troops.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            State.Parties.Add(p);
            State.GarrisonParties.Add(new GarrisonPartyState
            {
                Id = State.Ids.Allocate("garrisonparty"), PartyId = p.Id, OwnerClanId = home.OwnerClanId,
                HomeSettlementId = home.Id, Role = role, Order = role == GarrisonPartyRole.Guards ? GarrisonPartyOrder.Patrol : GarrisonPartyOrder.Return,
                StartedMinute = State.Clock.Minute
            });
            State.Touch();
            return p;
        }

        /// <summary>
        /// Takes <paramref name="count"/> healthy soldiers out of a roster, each unit in proportion to its
        /// healthy share. Wounded soldiers stay behind.
        /// </summary>
        private TroopRoster Detach(TroopRoster garrison, int count)
        {
            var left = new TroopRoster();
            int healthy = garrison.TotalHealthy;
            if (count <= 0 || healthy <= 0) return left;
            count = Math.Min(count, healthy);
            var want = garrison.Stacks.Where(st => st.Healthy > 0)
                                      .Select(st => new { st.UnitId, n = (int)Math.Floor((double)st.Healthy * count / healthy) })
                                      .ToList();
            var take = want.ToDictionary(x => x.UnitId, x => x.n, StringComparer.Ordinal);
            // The rounding's remainder goes, one soldier at a time, to whoever would still have most left.
            int left0 = count - want.Sum(x => x.n);
            // The last soldier of that example goes to the 7-stack, which would keep 4 against the
            // other's 2. Ties go by unit id, so the result is always the same.
            foreach (TroopStack st in garrison.Stacks.Where(st => st.Healthy > 0).OrderByDescending(st => st.Healthy - take[st.UnitId]).ThenBy(st => st.UnitId, StringComparer.Ordinal))
            {
                if (left0 <= 0) break;
                if (take[st.UnitId] >= st.Healthy) continue;
                take[st.UnitId]++; left0--;
            }
            // The moves run over a snapshot sorted by id, because MoveHealthy can remove stacks
            // from the garrison.
            foreach (TroopStack st in garrison.Stacks.Where(kv => kv.Healthy > 0).OrderBy(kv => kv.UnitId, StringComparer.Ordinal).ToList())
            {
                if (take.TryGetValue(st.UnitId, out int n) && n > 0) MoveHealthy(garrison, left, st.UnitId, n);
            }
            return left;
        }

        /// <summary>Moves <paramref name="n"/> healthy soldiers between two rosters, experience with them.</summary>
        private static void MoveHealthy(TroopRoster from, TroopRoster to, string unitId, int n)
        {
            TroopStack st = from.Find(unitId);
            if (st == null) return;
            n = Math.Min(n, st.Healthy);
            if (n <= 0) return;
            // The experience moves in proportion to the whole stack, wounded included. With 100
            // xp, 10 soldiers and 3 moved, 30 xp go.
            int xp = st.Total > 0 ? (int)((long)st.Xp * n / st.Total) : 0;
            from.RemoveHealthy(unitId, n);
            to.Add(unitId, n, 0, xp);
        }

        // -------- orders, from the fief screen, the dialogue tree and the map ---------------

        /// <summary>The standard checks a fief-level order has to pass, at home.</summary>
        internal string FiefReason()
        {
            CommandResult busy = C.RequireFree(); if (!busy.Ok) return busy.Message;
            Settlement here = C.CurrentSettlement();
            if (here == null) return "You're not in a settlement."; if (here.OwnerClanId != State.PlayerClanId) return "This isn't yours.";
            if (here.Type != SettlementType.Town && here.Type != SettlementType.Castle) return "Only towns and castles keep a garrison.";
            if (!string.IsNullOrEmpty(State.PlayerParty?.EncounterId)) return "Deal with the encounter first.";
            return "";
        }

        /// <summary>Turns the garrison's running drill, promotion or prisoner-keeping on or off.</summary>
        public CommandResult SetFlag(string which, bool on)
        {
            string why = FiefReason(); if (why.Length > 0) return CommandResult.Fail(why);
            Settlement s = C.CurrentSettlement(); C.SyncSettlementManagementOwner(s); var o = OrdersOf(s);
            string msg;
            switch (which)
            {
                case "training": o.Training = on; msg = on ? "The garrison drills every day: each healthy soldier gains " + DrillXp(s) + " experience." : "The garrison no longer drills."; break;
                case "upgrade":  o.AutoUpgrade = on; msg = on ? "Soldiers with enough experience are promoted at dawn, paid from your treasury." : "The garrison's soldiers are no longer promoted on their own."; break;
                case "prisoners":o.RecruitPrisoners = on; msg = on ? "Prisoners in the dungeon who come round to serving join the garrison." : "Prisoners stay in the dungeon."; break;
                default: return CommandResult.Fail("Unknown order.");
            }
            State.Touch();
            return CommandResult.Success(msg);
        }

        /// <summary>How far the garrison's promotions go: the highest tier, or none.</summary>
        public CommandResult SetTierCap(int tier)
        {
            string why = FiefReason(); if (why.Length > 0) return CommandResult.Fail(why);
            // A tier of 0 clears the cap. The check allows 1 to 6.
            if (tier < 0 || tier > 6) return CommandResult.Fail("Choose a tier from 1 to 6, or none.");
            Settlement s = C.CurrentSettlement(); C.SyncSettlementManagementOwner(s);
            OrdersOf(s).TierCap = tier;
            State.Touch();
            return CommandResult.Success(tier == 0 ? "Soldiers are promoted as far as they can go." : "Soldiers are promoted no higher than tier " + tier + ".");
        }

        /// <summary>The garrison's target size; 0 leaves it to its wage limit.</summary>
        public CommandResult SetTarget(int size)
        {
            string why = FiefReason(); if (why.Length > 0) return CommandResult.Fail(why);
            if (size < 0) return CommandResult.Fail("A size can't be negative.");
            Settlement s = C.CurrentSettlement(); C.SyncSettlementManagementOwner(s);
            OrdersOf(s).Target = size;
            // With no target and no wage limit, auto-recruit is switched off, because AutoRecruit
            // would refuse anyway.
            if (size == 0 && s.Management.GarrisonWageLimit <= 0) s.Management.GarrisonAutoRecruit = false;
            State.Touch();
            return CommandResult.Success(size == 0 ? "No target size: the garrison recruits up to its wage limit only." : "The garrison recruits up to " + size + " soldiers.");
        }

        /// <summary>One unit's promotion when it can go two ways; "" hands the choice back to the garrison.</summary>
        public CommandResult SetUpgradePath(string unitId, string toUnitId)
        {
            string why = FiefReason(); if (why.Length > 0) return CommandResult.Fail(why);
            UnitDef d = C.UnitDef(unitId ?? ""); if (d == null) return CommandResult.Fail("Unknown troop.");
            Settlement s = C.CurrentSettlement(); C.SyncSettlementManagementOwner(s);
            GarrisonOrdersState o = OrdersOf(s);
            if (string.IsNullOrEmpty(toUnitId)) { o.UpgradePaths.Remove(d.Id); State.Touch(); return CommandResult.Success(d.Name + " are promoted to whichever the garrison has fewer of."); }
            // The chosen way must be one of the unit's upgrades. It is still checked against the
            // tier cap and the settlement type later, in PromotionFor.
            if (d.Upgrades.All(u => u.To != toUnitId) || C.UnitDef(toUnitId) == null) return CommandResult.Fail(d.Name + " can't become that.");
            o.UpgradePaths[d.Id] = toUnitId;
            State.Touch();
            return CommandResult.Success(d.Name + " are promoted to " + C.UnitDef(toUnitId).Name + ".");
        }

        /// <summary>Why forming a guard party is refused, for the screen to show; "" if it isn't.</summary>
        public string FormGuardsReason(int size)
        {
            string why = FiefReason(); if (why.Length > 0) return why;
            Settlement s = C.CurrentSettlement();
            if (C.IsSettlementBesieged(s)) return "Not while it's under siege.";
            // The cap counts only guard parties based here that are still in being.
            if (PartiesFrom(s).Count(x => x.Record.Role == GarrisonPartyRole.Guards) >= MaxGuardParties) return "Its " + MaxGuardParties + " guard parties are already out.";
            if (size < MinGuardSize) return "Guards go out at least " + MinGuardSize + " strong.";
            if (s.Garrison.TotalHealthy < size) return "The garrison has only " + s.Garrison.TotalHealthy + " healthy soldiers.";
            return "";
        }

        /// <summary>Forms a guard party of healthy soldiers from the garrison.</summary>
        public CommandResult FormGuards(int size)
        {
            string why = FormGuardsReason(size); if (why.Length > 0) return CommandResult.Fail(why);
            Settlement s = C.CurrentSettlement(); C.SyncSettlementManagementOwner(s);
            int made = PartiesFrom(s).Count(x => x.Record.Role == GarrisonPartyRole.Guards);
            TroopRoster taken = Detach(s.Garrison, size);
            Party p = Spawn(s, s, GarrisonPartyRole.Guards, taken, (made == 0 ? "Guards of " : "Second guards of ") + s.Name);
            State.AddLog(LogCategory.Recruitment, p.Name + " went out " + taken.TotalTroops + " strong to patrol the land round it.", s.Id, p.Id);
            return CommandResult.Success(p.Name + " are out, " + taken.TotalTroops + " strong, patrolling round " + s.Name + ".");
        }

        /// <summary>The owner's other towns and castles that can be reached overland from here, nearest first.</summary>
        public IEnumerable<Settlement> TransferDestinations(Settlement from)
        {
            return State.Settlements
                .Where(x => x.Id != from.Id && x.OwnerClanId == from.OwnerClanId
                            && (x.Type == SettlementType.Town || x.Type == SettlementType.Castle) && C.Nav.SameComponent(from.Position, x.Position))
                .OrderBy(x => Vec2.Distance(from.Position, x.Position)).ThenBy(x => x.Id, StringComparer.Ordinal);
        }

        /// <summary>Why sending troops is refused, for the screen to show; "" if it isn't.</summary>
        public string SendTroopsReason(string destinationId, string unitId, int count)
        {
            string why = FiefReason(); if (why.Length > 0) return why;
            Settlement from = C.CurrentSettlement();
            if (C.IsSettlementBesieged(from)) return "Not while it's under siege.";
            Settlement dest = State.Settlements.Get(destinationId ?? "");
            if (dest == null || TransferDestinations(from).All(x => x.Id != dest.Id)) return "Choose another town or castle of yours.";
            if (count <= 0) return "Choose how many.";
            // Only healthy soldiers can be sent. MoveHealthy would quietly send fewer if there
            // weren't enough.
            if ((from.Garrison.Find(unitId ?? "")?.Healthy ?? 0) < count) return "Not enough healthy soldiers of that kind.";
            return "";
        }

        /// <summary>Sends healthy troops of one unit overland to another garrison of the owner's.</summary>
        public CommandResult SendTroops(string destinationId, string unitId, int count)
        {
            string why = SendTroopsReason(destinationId, unitId, count); if (why.Length > 0) return CommandResult.Fail(why);
            Settlement from = C.CurrentSettlement(); Settlement dest = State.Settlements.Get(destinationId);
            var sent = new TroopRoster(); MoveHealthy(from.Garrison, sent, unitId, count);

            // A transfer party still waiting here for the same garrison takes the new ones in.
            var existing = PartiesFrom(from).FirstOrDefault(x => x.Record.Role == GarrisonPartyRole.Transfer
                && x.Record.DestinationId == dest.Id && x.Party.State == PartyState.InSettlement && x.Party.CurrentSettlementId == from.Id);
            Party p;
            if (existing.Party != null) { p = existing.Party; foreach (TroopStack st in sent.Stacks) p.Troops.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp); }
            else { p = Spawn(from, from, GarrisonPartyRole.Transfer, sent, "Soldiers bound for " + dest.Name); Record(p).DestinationId = dest.Id; }
            State.AddLog(LogCategory.Recruitment, count + " " + C.UnitDef(unitId).Name + " left " + from.Name + " for the garrison of " + dest.Name + ".", from.Id, dest.Id, p.Id);
            State.Touch();
            return CommandResult.Success(count + " " + C.UnitDef(unitId).Name + " are marching to " + dest.Name + ".");
        }

        /// <summary>Why an order can't be given, for the screen to show; "" if it can.</summary>
        public string OrderReason(string recordId, GarrisonPartyOrder order, string targetId)
        {
            GarrisonPartyState r = Record(recordId); Party p = State.Parties.Get(r?.PartyId ?? ""); Clan you = State.Clans.Get(State.PlayerClanId);
            // Orders go only to the player's clan's guard parties.
            if (r == null || p == null || r.OwnerClanId != State.PlayerClanId || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) return "Those soldiers are gone.";
            if (r.Role != GarrisonPartyRole.Guards) return "They're on the march to a garrison.";
            if (!string.IsNullOrEmpty(p.EncounterId)) return "They're fighting.";
            switch (order)
            {
                case GarrisonPartyOrder.Guard:
                    Settlement s = State.Settlements.Get(targetId ?? "");
                    if (s == null || s.Type == SettlementType.Hideout) return "Choose a village, castle or town to guard.";
                    if (State.FactionOf(State.Clans.Get(s.OwnerClanId)) != State.FactionOf(you)) return "Only your own realm's places.";
                    if (!C.Nav.SameComponent(p.Position, s.Position)) return "They can't get there.";
                    break;
                case GarrisonPartyOrder.Escort:
                    Party other = State.Parties.Get(targetId ?? "");
                    if (other == null || other.ClanId != State.PlayerClanId || other.Id == State.PlayerPartyId || other.Id == p.Id || other.State == PartyState.Destroyed || other.State == PartyState.Disbanded) return "Choose a party of your clan to escort.";
                    if (other.Kind == PartyKind.Garrison && RecordFor(other)?.Role == GarrisonPartyRole.Guards) return "Guards don't escort guards.";
                    break;
                case GarrisonPartyOrder.Follow:
                    if (State.Player.Activity == PlayerActivity.Captive || State.PlayerParty == null) return "You can't lead them now.";
                    break;
            }
            return "";
        }

        /// <summary>Gives a guard party its orders — guard a place, escort someone, follow the player or come back.</summary>
        public CommandResult SetOrder(string recordId, GarrisonPartyOrder order, string targetId = "")
        {
            string why = OrderReason(recordId, order, targetId); if (why.Length > 0) return CommandResult.Fail(why);
            GarrisonPartyState r = Record(recordId); Party p = State.Parties.Get(r.PartyId);
            r.Order = order;
            r.TargetId = order == GarrisonPartyOrder.Guard || order == GarrisonPartyOrder.Escort ? targetId : "";
            // Resetting the think time makes the party think again at once on its next tick.
            p.NextThinkMinute = 0;
            C.ClearOrder(p);
            State.Touch();
            return CommandResult.Success(p.Name + ": " + Describe(r) + ".");
        }

        /// <summary>What a garrison party is doing, for the screens.</summary>
        public string Describe(GarrisonPartyState r)
        {
            if (r == null) return "";
            if (r.Role == GarrisonPartyRole.Recruits) return "volunteers marching to " + (State.Settlements.Get(r.DestinationId)?.Name ?? "the garrison");
            if (r.Role == GarrisonPartyRole.Transfer) return "marching to the garrison of " + (State.Settlements.Get(r.DestinationId)?.Name ?? "another holding");
            string home = State.Settlements.Get(r.HomeSettlementId)?.Name ?? "their garrison";
            switch (r.Order)
            {
                case GarrisonPartyOrder.Guard:  return "guarding " + (State.Settlements.Get(r.TargetId)?.Name ?? "a place");
                case GarrisonPartyOrder.Escort: return "escorting " + (State.Parties.Get(r.TargetId)?.Name ?? "a party");
                case GarrisonPartyOrder.Follow: return "following you";
                case GarrisonPartyOrder.Return: return "returning to " + home;
                default:                        return "patrolling round " + home;
            }
        }

        // -------- the AI's options for a garrison party -------------------------------------

        internal void Options(Party p, double strength, List<(Party Other, double Strength, double Distance)> hostiles, List<Campaign.AiOption> options)
        {
            GarrisonPartyState r = RecordFor(p);
            if (r == null) return;
            Settlement home = State.Settlements.Get(r.HomeSettlementId);
            if (home == null) return;

            if (r.Role != GarrisonPartyRole.Guards || r.Order == GarrisonPartyOrder.Return)
            {
                // Volunteers or transfers marching in, or guards called home: straight to the gate, fighting on the way.
                Settlement dest = r.Role != GarrisonPartyRole.Guards ? State.Settlements.Get(r.DestinationId) ?? home : home;
                // A party already inside its destination merges and does nothing else that tick.
                if (p.State == PartyState.InSettlement && p.CurrentSettlementId == dest.Id)
                {
                    options.Add(new Campaign.AiOption { Task = "Join the garrison", Score = 10, Detail = dest.Name, Apply = () => Merge(r, p, dest) });
                    return;
                }
                C.AddFleeOrFight(p, strength, hostiles, options, false);
                options.Add(new Campaign.AiOption { Task = "March to " + dest.Name, Score = 1.0, Detail = Describe(r), Apply = () => GoTo(p, dest) });
                return;
            }

            // Anchor and radius follow the order: the guarded place, the escorted party or the player, or
            // home for a plain patrol. An order whose target is gone sends the party home.
            Vec2 anchor = home.Position; double radius = Rules.PatrolRadius;
            Settlement guarded = null; Party target = null;
            switch (r.Order)
            {
                case GarrisonPartyOrder.Guard:
                    guarded = State.Settlements.Get(r.TargetId);
                    if (guarded == null || State.FactionOf(State.Clans.Get(guarded.OwnerClanId)) != State.FactionOf(State.Clans.Get(r.OwnerClanId)))
                    { r.Order = GarrisonPartyOrder.Return; r.TargetId = ""; return; }
                    // Guarding holds a tighter ring than patrolling, 0.6 times the patrol radius.
                    anchor = guarded.Position; radius = Rules.PatrolRadius * 0.6;
                    break;
                case GarrisonPartyOrder.Escort:
                    target = State.Parties.Get(r.TargetId);
                    if (target == null || target.ClanId != r.OwnerClanId || target.State == PartyState.Destroyed || target.State == PartyState.Disbanded)
                    { r.Order = GarrisonPartyOrder.Return; r.TargetId = ""; State.AddLog(LogCategory.Travel, p.Name + " have no one left to escort and are going home.", p.Id); return; }
                    anchor = target.Position; radius = Rules.JoinBattleRadius * 2;
                    break;
                case GarrisonPartyOrder.Follow:
                    target = State.PlayerParty;
                    if (target == null || State.Player.Activity == PlayerActivity.Captive || target.State == PartyState.Destroyed)
                    { r.Order = GarrisonPartyOrder.Return; return; }
                    anchor = target.Position; radius = Rules.JoinBattleRadius * 2;
                    break;
            }

            // Hostiles near the anchor are offered as fights close to the task. Those farther off
            // are offered separately under a different last argument.
            var near = hostiles.Where(h => Vec2.Distance(h.Other.Position, anchor) <= radius).ToList();
            C.AddFleeOrFight(p, strength, near, options, true);
            C.AddFleeOrFight(p, strength, hostiles.Where(h => !near.Contains(h)).ToList(), options, false);

            if (guarded != null)
            {
                foreach (var h in near.Where(h => h.Other.ActiveRaid?.SettlementId == guarded.Id || C.SiegeForSettlement(guarded.Id)?.BesiegerPartyId == h.Other.Id))
                {
                    Party t = h.Other;
                    // Driving off a raider or besieger of the guarded place is accepted at 0.8 of
                    // the usual engage ratio.
                    if (strength / Math.Max(0.01, h.Strength) >= Rules.EngageStrengthRatio * 0.8)
                        options.Add(new Campaign.AiOption { Task = "Drive off " + t.Name, Score = 4.0, Detail = "attacking " + guarded.Name,
                            Apply = () => C.SetMoveOrder(p, OrderKind.Engage, t.Position, t.Id, "guard") });
                }
            }

            // Escort and follow keep to the target, waiting at or outside a place it has entered; guard and
            // patrol circle their anchor.
            if (target != null)
            {
                Party follow = target;
                if (follow.State == PartyState.InSettlement)
                {
                    Settlement place = State.Settlements.Get(follow.CurrentSettlementId);
                    if (place != null && C.CanEnter(p, place))
                        options.Add(new Campaign.AiOption { Task = "Wait at " + place.Name, Score = 0.8, Detail = Describe(r), Apply = () => GoTo(p, place) });
                    else options.Add(new Campaign.AiOption { Task = "Wait outside", Score = 0.8, Detail = Describe(r), Apply = () => C.ClearOrder(p) });
                }
                else options.Add(new Campaign.AiOption { Task = r.Order == GarrisonPartyOrder.Follow ? "Follow you" : "Escort " + follow.Name, Score = 0.8, Detail = Describe(r),
                    Apply = () => { if (p.Order.Kind != OrderKind.Follow || p.Order.TargetId != follow.Id) C.SetMoveOrder(p, OrderKind.Follow, follow.Position, follow.Id, "escort"); } });
                return;
            }
            options.Add(new Campaign.AiOption { Task = guarded != null ? "Guard " + guarded.Name : "Patrol", Score = 0.7, Detail = Describe(r),
                Apply = () => { if (p.Order.Kind != OrderKind.Patrol || !p.Order.HasPath || Vec2.Distance(p.Order.PathGoal, anchor) > radius * 1.5) C.PatrolNear(p, anchor); } });
        }

        private void GoTo(Party p, Settlement s)
        {
            if (p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id) { C.ClearOrder(p); return; }
            if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != s.Id) C.SetMoveOrder(p, OrderKind.GoToSettlement, s.Position, s.Id, "garrison");
        }

        /// <summary>Puts a party's soldiers and prisoners into its holding's own rosters, and removes the party and its record.</summary>
        internal void Merge(GarrisonPartyState r, Party p, Settlement s)
        {
            foreach (TroopStack st in p.Troops.Stacks) s.Garrison.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            foreach (TroopStack st in p.Prisoners.Stacks) s.Prisoners.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            // The count is taken before the stacks are cleared. Wounded soldiers are included.
            int n = p.Troops.TotalTroops;
            State.GarrisonParties.Remove(r);
            p.Troops.Stacks.Clear(); p.Prisoners.Stacks.Clear();
            p.State = PartyState.Disbanded;
            State.PlayerSightings.Remove(p.Id);
            State.Parties.Remove(p.Id);
            string why = n + " soldiers joined the garrison of " + s.Name + (r.Role == GarrisonPartyRole.Recruits ? " from its villages." : ".");
            State.AddLog(LogCategory.Recruitment, why, s.Id);
            if (r.OwnerClanId == State.PlayerClanId && r.Role != GarrisonPartyRole.Recruits) C.Raise(CampaignEventKind.Info, why, false, s.Id);
            State.Touch();
        }

        // -------- the wage bill of the parties in the field ---------------------------------

        /// <summary>A garrison party's wage bill per day: what its home garrison pays for each head, half as much again.</summary>
        public double FieldWages(Party p)
        {
            Settlement home = State.Settlements.Get(p.HomeSettlementId);
            // A party in the field costs 1.5 times its home garrison's wage per head. With 10
            // heads at 2 that is 30 a day.
            return home != null ? p.Troops.Stacks.Sum(st => st.Total * C.GarrisonWagePerHead(home, st.UnitId)) * 1.5 : 0;
        }

        /// <summary>Every one of a clan's garrison parties' wages per day.</summary>
        public double FieldWagesOf(string clanId)
        {
            return PartiesOf(clanId).Sum(x => FieldWages(x.Party));
        }

        /// <summary>The day's wages for every garrison party not in battle; guards that aren't paid in full are called home.</summary>
        internal void DailyParties()
        {
            if (Reconcile()) State.Touch();
            // The player's clan is paid for first, then every other clan. The list is a snapshot,
            // because the loop changes orders.
            foreach (var u in PartiesOf(State.PlayerClanId).Concat(State.Clans.Where(c => c.Id != State.PlayerClanId).SelectMany(c => PartiesOf(c.Id))).ToList())
            {
                GarrisonPartyState r = u.Record; Party p = u.Party;
                // Parties in battle are not paid that day.
                if (p.State == PartyState.Engaged) continue;
                Clan paymaster = State.Clans.Get(r.OwnerClanId);
                long owed = (long)Math.Ceiling(FieldWages(p));
                // The transaction returns the signed amount actually taken. If less than owed was
                // paid, guards that are still out are called home. Recruits and transfers keep
                // marching either way.
                if (paymaster != null && owed > 0 && -State.Transact(paymaster, -owed, LedgerAccount.GarrisonWages, "Wages for " + p.Name, true) < owed
                    && r.Role == GarrisonPartyRole.Guards && r.Order != GarrisonPartyOrder.Return)
                {
                    r.Order = GarrisonPartyOrder.Return; p.NextThinkMinute = 0;
                    string why = p.Name + " weren't paid in full and are going back to " + (State.Settlements.Get(r.HomeSettlementId)?.Name ?? "their garrison") + ".";
                    State.AddLog(LogCategory.Warning, why, p.Id);
                    if (r.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Warning, why, false, p.Id);
                }
            }
        }
    }
}
