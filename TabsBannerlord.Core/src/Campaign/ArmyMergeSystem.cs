using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Presentation-level coalescing of near parties of the same army under their leader.
    /// </summary>
    internal sealed class ArmyMergeSystem
    {
        private readonly Campaign C;
        internal ArmyMergeSystem(Campaign host) { C = host; }
        private NavGrid Nav { get { return C.Nav; } }
        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>Merge radius: the contact radius, or, for a mobile leader, 1.15 times
        /// the distance it travels in one step, whichever is larger.</summary>
        public double ArmyMergeRadius(Party leader)
        {
            // A 60 km/h leader with 10-minute steps gives 60 * 10 / 60 * 1.15 = 11.5; parties not
            // mobile use the contact radius.
            return Math.Max(Rules.ContactRadius,
                leader == null || leader.State != PartyState.Active ? 0
                : C.ComputeUnaccompaniedSpeed(leader).Speed * Rules.StepMinutes / 60.0 * 1.15);
        }

        // Member party id -> id of the party it is merged under.
        internal SortedDictionary<string, string> Attached { get { return State.KingdomArmies?.AttachedTo; } }

        /// <summary>The leader party of the army this party belongs to, if any.</summary>
        internal Party ArmyLeaderOf(Party p)
        {
            if (p == null) return null;
            var army = State.ClanArmy;
            // The clan army takes precedence; its own leader falls through to the checks below.
            if (army != null && army.Active && p.Id != army.LeaderPartyId && C.ClanArmyContains(p.Id)) return State.Parties.Get(army.LeaderPartyId);
            if (p.Id == State.PlayerPartyId)
            {
                var playerArmy = C.PlayerAiArmy;
                return playerArmy == null ? null : State.Parties.Get(playerArmy.LeaderPartyId);
            }
            var ai = C.AiArmies.FirstOrDefault(a => a.MemberPartyIds.Contains(p.Id));
            return ai == null ? null : State.Parties.Get(ai.LeaderPartyId);
        }

        public bool IsMergedIntoArmy(Party p) { return p != null && Attached != null && Attached.ContainsKey(p.Id); }

        /// <summary>The party presented/shared as this one's head (itself when not attached).</summary>
        public Party ArmyHead(Party p)
        {
            string head;
            // An attachment whose head no longer exists falls back to the party itself.
            if (p == null || Attached == null || !Attached.TryGetValue(p.Id, out head)) return p;
            return State.Parties.Get(head) ?? p;
        }

        /// <summary>The live followers merged under this leader.</summary>
        public IEnumerable<Party> MergedMembers(Party leader)
        {
            if (Attached == null || leader == null) return Enumerable.Empty<Party>();
            return Attached.Where(x => x.Value == leader.Id).Select(x => State.Parties.Get(x.Key))
                .Where(m => m != null && m.State != PartyState.Destroyed && m.State != PartyState.Disbanded);
        }

        /// <summary>A party that has others attached to it.</summary>
        public bool IsArmyHead(Party p) { return p != null && Attached != null && Attached.ContainsValue(p.Id); }

        // Map/strategic view of an army: its own numbers plus those of its merged followers.

        public double MapStrength(Party p)
        {
            return p == null ? 0 : C.PartyStrength(p) + MergedMembers(p).Sum(m => C.PartyStrength(m));
        }

        public int MapCombatants(Party p)
        {
            return p == null ? 0 : C.PartyCombatants(p) + MergedMembers(p).Sum(m => C.PartyCombatants(m));
        }

        /// <summary>Attached members are not separate map objects.</summary>
        public bool HiddenOnMap(Party p)
        {
            if (p == null) return false;
            var pl = State.PlayerParty;
            var plAttached = IsMergedIntoArmy(pl);
            // Checked before the head test, so the player is never hidden even when heading an
            // army.
            if (p.Id == State.PlayerPartyId) return false;   // never hide the player dot itself
            // When the player has merged into an army, the player's marker stands for it,
            // so the army's head is hidden.
            if (plAttached)
            {
                var leaderHead = ArmyHead(pl);
                if (leaderHead != null && leaderHead.Id == p.Id) return true;
            }
            return IsMergedIntoArmy(p);
        }

        /// <summary>The numbers a party's map marker shows: its own force plus anything it
        /// absorbed. The player is drawn as his army when he has merged.</summary>
        public int MapPartyCount(Party p)
        {
            if (p == null) return 0;
            // A merged player shows the whole army's count, drawn from the head.
            if (p.Id == State.PlayerPartyId && IsMergedIntoArmy(p)) return MapCombatants(ArmyHead(p));
            return MapCombatants(p);
        }

        /// <summary>The player's marker stands for a merged force (so followers stay visible).</summary>
        public bool ShownAsArmy(Party p) { return p != null && (IsArmyHead(p) || (p.Id == State.PlayerPartyId && IsMergedIntoArmy(p))); }

        // Drops stale merges, attaches near followers, keeps followers with their head and
        // shares food within an army that runs short; touches the state when anything changed.
        internal void UpdateArmyMerges()
        {
            var attached = Attached;
            if (attached == null) return;
            var changed = false;
            // Iterates a copy because entries are removed during the loop.
            foreach (var pair in attached.ToList())
            {
                var member = State.Parties.Get(pair.Key);
                var leader = State.Parties.Get(pair.Value);
                // A merge is dropped when either side is gone, the member left that leader's army,
                // took its own order, or the player was taken captive.
                if (member == null || leader == null || member.State == PartyState.Destroyed || member.State == PartyState.Disbanded || leader.State == PartyState.Destroyed || leader.State == PartyState.Disbanded
                    || ArmyLeaderOf(member)?.Id != leader.Id || !ArmyBoundOrder(member, leader)
                    || (member.Id == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Captive))
                {
                    attached.Remove(pair.Key); changed = true;
                    // Only live pairs are pushed apart; a vanished party has nothing to move.
                    if (member != null && leader != null) Separate(member, leader);
                }
            }
            foreach (var m in State.Parties)
            {
                // Parties in an encounter or already attached are not merged.
                if (attached.ContainsKey(m.Id) || m.State != PartyState.Active || !string.IsNullOrEmpty(m.EncounterId)) continue;
                var leader = ArmyLeaderOf(m);
                // A leader that is itself attached is skipped, so attachments never chain.
                if (leader == null || leader.Id == m.Id || attached.ContainsKey(leader.Id) || !string.IsNullOrEmpty(leader.EncounterId) || leader.State == PartyState.Destroyed || leader.State == PartyState.Disbanded) continue;
                if (Vec2.Distance(m.Position, leader.Position) > ArmyMergeRadius(leader)) continue;
                if (!ArmyBoundOrder(m, leader)) continue;
                attached[m.Id] = leader.Id; changed = true;
            }
            foreach (var pair in attached.ToList())
            {
                var member = State.Parties.Get(pair.Key);
                var leader = State.Parties.Get(pair.Value);
                if (member == null || leader == null || !string.IsNullOrEmpty(member.EncounterId) || !string.IsNullOrEmpty(leader.EncounterId)) continue;
                if (leader.State == PartyState.InSettlement)
                {
                    var settlement = State.Settlements.Get(leader.CurrentSettlementId);
                    if (member.State == PartyState.Active && settlement != null && member.CurrentSettlementId != settlement.Id)
                    {
                        // The player's order is kept; AI followers lose theirs so they do not walk
                        // away from the head.
                        if (member.Id != State.PlayerPartyId) C.ClearOrder(member);
                        member.Position = settlement.Position; C.TryEnterSettlement(member, settlement); changed = true;
                    }
                }
                else if (leader.State == PartyState.Active)
                {
                    if (member.State == PartyState.InSettlement) { C.LeaveSettlementInternal(member); member.Position = leader.Position; changed = true; }
                    else if (member.State == PartyState.Active && (member.Position.X != leader.Position.X || member.Position.Y != leader.Position.Y)) { member.Position = leader.Position; changed = true; }
                }
            }
            // Each distinct head once, even with many followers.
            foreach (var follower in attached.Values.Distinct().ToList())
            {
                var head = State.Parties.Get(follower);
                if (head == null || !string.IsNullOrEmpty(head.EncounterId)) continue;
                var force = new List<Party> { head };
                force.AddRange(MergedMembers(head).Where(m => string.IsNullOrEmpty(m.EncounterId)));
                // Food is shared only with at least one follower and when any party has under two
                // days of food.
                if (force.Count <= 1 || !force.Any(m => C.FoodSupply(m) < C.DailyFoodNeed(m) * 2.0)) continue;
                C.ShareArmyFood(force, 3.0, 2.0);
            }
            if (changed) State.Touch();
        }

        internal bool ArmyBoundOrder(Party member, Party leader)
        {
            if (member.Id == State.PlayerPartyId) return true;  // the player's own orders never break the merge
            var order = member.Order;
            return order.Kind == OrderKind.None || (order.Kind == OrderKind.Follow && order.TargetId == leader.Id)
                || (order.Kind == OrderKind.GoToSettlement && leader.State == PartyState.InSettlement && order.TargetId == leader.CurrentSettlementId);
        }

        internal void Separate(Party member, Party leader)
        {
            if (member.State != PartyState.Active || leader == null) return;
            // A stable hash of the id gives each member a fixed direction, so repeated separations
            // place it the same way.
            double angle = StableHash.Fnv1a64("separate|" + member.Id) % 360 * Math.PI / 180.0;
            var p = leader.Position + new Vec2(Math.Cos(angle) * Rules.ContactRadius * 1.5, Math.Sin(angle) * Rules.ContactRadius * 1.5);
            // The spot, 1.5 contact radii from the leader, is used only if passable and reachable
            // from the leader; otherwise the member stays on the leader.
            if (Nav.IsPassable(p) && Nav.SameComponent(leader.Position, p)) member.Position = p;
            // Zero makes the member re-think at once instead of waiting out its old schedule.
            member.NextThinkMinute = 0;
        }
    }
}
