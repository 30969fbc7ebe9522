/*
 * Detects when moving parties meet on the campaign map, opens battles between them, and tears down
 * battles that are called off. A tick's movement segments feed DetectEncounters, which tests
 * engage orders by closest approach along both paths and starts encounters earliest contact first.
 * StartEncounter gathers nearby allies onto each side and marks every participant engaged. It then
 * either hands the encounter to the player or resolves it at once by auto-resolve and commit.
 * CancelEncounter undoes the engaged state, related orders and linked siege, sortie, hideout and
 * village battles, then prunes finished encounters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class EncountersSystem
    {
        private readonly Campaign C;
        internal EncountersSystem(Campaign host) { C = host; }
        private NavGrid Nav { get { return C.Nav; } }
        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Works in b's frame: w is the starting offset and d the relative motion, and |w + d t| is
        /// smallest at t = -w·d / d·d, clamped to [0,1]. Near-zero relative motion gives t = 0.
        /// Example: a moves (0,0) to (10,0) past a still b at (5,3); w = (-5,-3), d = (10,0), t =
        /// 0.5 and distance 3.
        /// </summary>
        public static double ClosestApproach(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1, out double t)
        {
            Vec2 w = a0 - b0, d = (a1 - a0) - (b1 - b0);
            double dd = Vec2.Dot(d, d);
            t = dd < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, -Vec2.Dot(w, d) / dd));
            return (w + d * t).Length;
        }
        internal Vec2 ContactPoint(MoveSegment seg, double t)
        {
            // If the interpolated point is blocked, the fallback is the To end when t ≥ 0.5 and To
            // is passable, else From if passable, else To even when blocked.
            Vec2 p = Vec2.Lerp(seg.From, seg.To, t);
            if (Nav.IsPassable(p))
            {
                return p;
            }
            // Nudge towards the passable end.
            return t >= 0.5 && Nav.IsPassable(seg.To) ? seg.To : (Nav.IsPassable(seg.From) ? seg.From : seg.To);
        }

        public bool IsInterceptable(Party p)
        {
            // Only active parties with no encounter qualify, and a captive player's party is never
            // interceptable.
            return p != null && p.State == PartyState.Active && string.IsNullOrEmpty(p.EncounterId)
                && !(p.Id == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Captive);
        }

        // ---- encounters -------------------------------------------------
        internal void DetectEncounters(List<MoveSegment> moves)
        {
            var segByParty = new Dictionary<string, MoveSegment>(StringComparer.Ordinal);
            foreach (MoveSegment m in moves)
            {
                // A later segment for the same party overwrites an earlier one, and parties with
                // no segment get a zero-length one at their position below.
                segByParty[m.PartyId] = m;
            }
            var candidates = new List<Campaign.ContactCandidate>();
            long now = State.Clock.Minute;
            foreach (Party pr in State.Parties)
            {
                if (pr.Order.Kind != OrderKind.Engage || !IsInterceptable(pr))
                {
                    continue;
                }
                // The engage target is resolved through C.ArmyHead, and all later checks run on
                // that party. Only the target's disengage timer is tested, not the pursuer's.
                Party tgt = C.ArmyHead(State.Parties.Get(pr.Order.TargetId));
                if (tgt == null || !IsInterceptable(tgt) || !State.AreHostile(pr, tgt) || tgt.DisengagedUntilMinute > now)
                {
                    continue;
                }
                MoveSegment a = segByParty.TryGetValue(pr.Id, out MoveSegment sa) ? sa : new MoveSegment { PartyId = pr.Id, From = pr.Position, To = pr.Position };
                MoveSegment b = segByParty.TryGetValue(tgt.Id, out MoveSegment sb) ? sb : new MoveSegment { PartyId = tgt.Id, From = tgt.Position, To = tgt.Position };
                double t;
                // t is the fraction of the step at which the pair is closest, and both parties are
                // later placed at their path positions for that fraction.
                double d = ClosestApproach(a.From, a.To, b.From, b.To, out t);
                if (d > Rules.ContactRadius)
                {
                    continue;
                }
                candidates.Add(new Campaign.ContactCandidate { T = t, Initiator = pr.Id, Target = tgt.Id,
                    InitiatorPos = ContactPoint(a, t), TargetPos = ContactPoint(b, t) });
            }
            // Sorting by contact time, then ordinal ids, makes the order repeatable and lets a
            // party's earliest contact win over later ones.
            candidates.Sort((x, y) =>
            {
                int c = x.T.CompareTo(y.T);
                if (c != 0)
                {
                    return c;
                }
                c = string.CompareOrdinal(x.Initiator, y.Initiator);
                return c != 0 ? c : string.CompareOrdinal(x.Target, y.Target);
            });
            foreach (Campaign.ContactCandidate c in candidates)
            {
                Party ini = State.Parties.Get(c.Initiator);
                Party tgt = State.Parties.Get(c.Target);
                // StartEncounter can also pull in nearby third parties, and those drop out here as
                // well.
                if (!IsInterceptable(ini) || !IsInterceptable(tgt))
                {
                    continue; // resolved earlier this tick
                }
                ini.Position = c.InitiatorPos;
                tgt.Position = c.TargetPos;
                StartEncounter(ini, tgt);
            }
        }

        public Encounter StartEncounter(Party initiator, Party target)
        {
            // The encounter sits midway between the two parties, and its biome comes from the
            // target's position.
            var enc = new Encounter { Id = State.Ids.Allocate("enc"), CreatedAtMinute = State.Clock.Minute,
                Position = Vec2.Lerp(initiator.Position, target.Position, 0.5), InitiatorPartyId = initiator.Id,
                Biome = Nav.TerrainAt(target.Position).Biome };
            // A bandit on either side makes it a bandit ambush. The player is charged 8.0 crime
            // only for attacking villagers or caravans with no bandit involved.
            bool banditHunt = (State.Clans.Get(initiator.ClanId)?.IsBandit ?? false)
                || (State.Clans.Get(target.ClanId)?.IsBandit ?? false);
            enc.Kind = banditHunt ? EncounterKind.BanditAmbush : EncounterKind.FieldBattle;
            if (initiator.Id == State.PlayerPartyId && !banditHunt)
            {
                if (target.Kind == PartyKind.Villager || target.Kind == PartyKind.Caravan)
                {
                    C.AddCrime(State.FactionOfParty(target), 8.0, "attacking " + target.Name, target.Id);
                }
            }
            enc.AttackerParties.Add(initiator.Id);
            enc.DefenderParties.Add(target.Id);
            // Pull in nearby entities per the allies' defensive stance.
            foreach (Party p in State.Parties.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                if (p.Id == initiator.Id || p.Id == target.Id)
                {
                    continue;
                }
                // The player's party only joins a fight its own army or march is part of.
                if (p.Id == State.PlayerPartyId && !C.ClanArmyContains(initiator.Id) && !C.ClanArmyContains(target.Id)
                    && !C.PlayerMarchesWith(initiator) && !C.PlayerMarchesWith(target))
                {
                    continue;
                }
                // Joiners must be free, off any disengage timer, within JoinBattleRadius of the
                // midpoint and have at least one combatant.
                if (!IsInterceptable(p) || p.DisengagedUntilMinute > State.Clock.Minute
                    || Vec2.Distance(p.Position, enc.Position) > Rules.JoinBattleRadius || C.PartyCombatants(p) == 0)
                {
                    continue;
                }
                // A party joins only if it is allied to one side and hostile to the other. Parties
                // allied or hostile to both stay out.
                if (State.AreAllied(p, initiator) && State.AreHostile(p, target))
                {
                    enc.AttackerParties.Add(p.Id);
                }
                else if (State.AreAllied(p, target) && State.AreHostile(p, initiator))
                {
                    enc.DefenderParties.Add(p.Id);
                }
            }
            State.Encounters.Add(enc);
            // Every participant's raid and siege are cancelled before it is marked engaged to this
            // encounter.
            foreach (string pid in enc.AllParties)
            {
                Party p = State.Parties.Get(pid);
                C.CancelRaid(p, "intercepted by another warband", false);
                C.EndPartySiege(p, "intercepted by another warband");
                p.State = PartyState.Engaged;
                p.EncounterId = enc.Id;
            }
            // With the player involved the encounter waits for them; otherwise it is resolved and
            // committed within this call.
            enc.PlayerInvolved = enc.AllParties.Contains(State.PlayerPartyId);
            if (enc.PlayerInvolved)
            {
                enc.PlayerSide = enc.SideOf(State.PlayerPartyId);
                State.Player.PendingEncounterId = enc.Id;
                State.Player.Activity = PlayerActivity.InEncounter;
                C.NoteHeroesMet();
                // other is the party on the opposite side from the player, even when the player
                // joined rather than started the fight.
                Party other = enc.PlayerSide == BattleSide.Attacker ? target : initiator;
                string msg = enc.PlayerSide == BattleSide.Attacker
                    ? "You have caught up with " + other.Name + "."
                    : initiator.Name + " has intercepted you!";
                C.Raise(CampaignEventKind.EncounterStarted, msg, true, enc.Id, other.Id);
            }
            else
            {
                ResolveAiEncounter(enc);
            }
            return enc;
        }

        /// <summary>Resolves a fight the player takes no part in by auto-resolving it and
        /// committing the outcome.</summary>
        internal void ResolveAiEncounter(Encounter enc)
        {
            // Each attempt gets a new id of the encounter id, "#" and the incremented counter, so
            // a first attempt ends in "#1". ExpectedRevision stores the state revision current
            // when the manifest was built. A failed commit throws with the committer's error.
            var m = ManifestBuilder.Build(C, enc, 0);
            enc.AttemptCounter++;
            enc.CurrentAttemptId = enc.Id + "#" + enc.AttemptCounter.ToString();
            m.AttemptId = enc.CurrentAttemptId;
            enc.Manifest = m;
            enc.ExpectedRevision = State.Revision;
            enc.Phase = EncounterPhase.InBattle;
            var r = AutoResolver.Resolve(C, enc, m);
            var cr = OutcomeCommitter.Commit(C, r);
            if (!cr.Success)
            {
                throw new InvalidOperationException("AI battle commit failed: " + cr.Error);
            }
        }

        public void CancelEncounter(Encounter enc, string reason, string disengageParty = null)
        {
            // Only parties still pointing at this encounter are released, and an engaged party
            // returns to active.
            enc.Phase = EncounterPhase.Cancelled;
            enc.ResultSummary = reason;
            foreach (string pid in enc.AllParties)
            {
                Party p = State.Parties.Get(pid);
                if (p == null)
                {
                    continue;
                }
                if (p.EncounterId == enc.Id)
                {
                    p.EncounterId = "";
                    if (p.State == PartyState.Engaged)
                    {
                        p.State = PartyState.Active;
                    }
                }
                // Engage orders aimed at anyone in this encounter are cleared, since
                // DetectEncounters would otherwise pursue the same contact again.
                if (p.Order.Kind == OrderKind.Engage && enc.AllParties.Contains(p.Order.TargetId))
                {
                    C.ClearOrder(p);
                }
            }
            if (disengageParty != null)
            {
                Party lk = State.Parties.Get(disengageParty);
                if (lk != null)
                {
                    // DisengageHours is converted to minutes, so 2 hours sets now + 120. Until
                    // then, detection and joining skip this party.
                    lk.DisengagedUntilMinute = State.Clock.Minute + (long)(Rules.DisengageHours * 60);
                }
            }
            if (State.Player.PendingEncounterId == enc.Id)
            {
                State.Player.PendingEncounterId = "";
                // Activity is reset only from the encounter or battle states, so any other
                // activity set meanwhile is kept.
                if (State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle)
                {
                    State.Player.Activity = PlayerActivity.Idle;
                }
                C.UpdatePlayerTimeStates();
            }
            if (!string.IsNullOrEmpty(enc.SiegeId))
            {
                C.CancelSiegeBattle(enc);
            }

            if (!string.IsNullOrEmpty(enc.SortieSiegeId)) C.CancelSiegeSortie(enc);
            C.CancelHideoutEncounter(enc);
            C.VillageBattlesSystem.CancelVillageBattle(enc);
            // The player's pending id was cleared above if it pointed here, so this cancelled
            // encounter is always removed by the prune.
            PruneEncounters();
            State.Touch();
        }

        internal void PruneEncounters()
        {
            // Iterates a copy because encounters are removed inside the loop. The player's pending
            // encounter is kept even when finished.
            foreach (Encounter e in State.Encounters.ToList())
            {
                if ((e.Phase == EncounterPhase.Committed || e.Phase == EncounterPhase.Cancelled)
                    && State.Player.PendingEncounterId != e.Id)
                {
                    State.Encounters.Remove(e.Id);
                }
            }
        }

        public Encounter PendingPlayerEncounter { get { return State.Encounters.Get(State.Player.PendingEncounterId); } }
    }
}
