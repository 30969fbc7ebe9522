/*
 * Runs siege defence behaviour and the tournament arena for a battle session. Hunters pick targets
 * through HuntScore, and garrison men get their standing spots from DefenceSpot. Several geometry
 * tests on siege-local positions feed a per-actor StuckWatch. FreeStuckSoldiers advances that
 * watch on each call, and Unstick resets it after moving a body. The arena half builds two facing
 * zones and places fighters along them. It frames the camera, keeps the player's hero possessed
 * while a match runs, and ends matches through FinishTournament, which moves Phase to Results, so
 * the possession rules stop applying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using Landfall.TABS;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        // The cheapest enemy by HuntScore. A man already hunting a living
        // enemy keeps him unless the new pick scores at most half as much.
        private void AssignHunt(
            SiegeUnitInfo u, List<SiegeUnitInfo> enemies)
        {
            // The current task is read first so an existing hunt can be kept below.
            SiegeTask task = TaskOf(u.C);

            // With no enemy left the man goes back to the Native job, with target and slot zero.
            if (enemies.Count == 0)
            {
                SetJob(u, SiegeJob.Native, 0, 0);
                return;
            }

            // OrderBy then First takes the lowest score. OrderBy is stable, so on a tie the enemy
            // listed first wins.
            SiegeUnitInfo best = enemies.OrderBy(
                e => HuntScore(u, e)).First();

            // A hunt is kept only when every condition holds. His job is Hunt, the target id
            // resolves, the target is on the other side, and it is still in the enemy list. Then
            // the gap must be small enough: with the current target at 400, a best of 250 is above
            // 200, so he stays on his man, while a best of 150 would make him switch.
            if (task.Job == SiegeJob.Hunt &&
                _siegeInfoByCombatant.TryGetValue(
                        task.Target, out SiegeUnitInfo current) &&
                    current.C.Side != u.C.Side &&
                    enemies.Contains(current) &&
                    HuntScore(u, best) > HuntScore(u, current) * 0.5f)
                return;

            // The target is stored by combatant id and the slot is always zero for a hunt.
            SetJob(u, SiegeJob.Hunt, best.C.Id, 0);
        }

        // Squared ground distance, plus 25 squared for two metres or more
        // of height apart, plus 900 for a target in the other sector.
        private static float HuntScore(
            SiegeUnitInfo from, SiegeUnitInfo to)
        {
            // Worked case: dx 3 and dz 4 give 25, a 3 m height gap adds 625, and another sector
            // adds 900, for 1550 in all.
            float dx = to.P.x - from.P.x;
            float dz = to.P.z - from.P.z;

            float height = Math.Abs(to.P.y - from.P.y);
            float level = height < 2f
                ? 0f
                : 25f;

            // A man on the wall counts as sharing a sector with everyone, on either side of it.
            bool sameSector = from.Inside == to.Inside
                              || from.OnWall
                              || to.OnWall;

            return dx * dx + dz * dz + level * level
                   + (sameSector ? 0f : 900f);
        }

        private bool Pressing(SiegeUnitInfo a)
        {
            // Besides being inside, on the wall or climbing, a man counts when his local position
            // lies strictly within z -16.5 to 84 and |x| under 82. Climbing is looked up by the
            // Unity instance id, not the combatant id.
            return a.Inside || a.OnWall
                || _siegeClimbing.Contains(a.U.GetInstanceID())
                || (a.Local.z > -16.5f
                    && a.Local.z < 84f
                    && Math.Abs(a.Local.x)
                        < 82f);
        }

        // The open ways through the front wall: each breach, then the gate
        // when it is open.
        private List<Vector3> Openings()
        {
            // The list is empty when no breach exists and the gate is shut.
            List<Vector3> spots = new List<Vector3>();

            // Left breach first, then right, then the gate. Each spot sits 6 m forward in local z,
            // at x of -42, 42 or 0.
            foreach (int dir in new[] { -1, 1 })
            {
                if (_siegeLayout.HasBreach(dir))
                    spots.Add(SiegeWorld(
                        dir * 42f, 0f,
                        6f));
            }

            if (SiegeGateOpen)
                spots.Add(SiegeWorld(
                    0f, 0f, 6f));

            return spots;
        }

        // Whether a local position stands in an open breach or the open gate.
        private bool InOpening(Vector3 local)
        {
            // The z band -12.5 to 6.5 is checked once, before any opening.
            if (local.z < -12.5f
                || local.z > 6.5f)
                return false;

            foreach (int dir in new[] { -1, 1 })
            {
                if (!_siegeLayout.HasBreach(dir))
                    continue;
                float centreX = dir * 42f;
                // A breach counts within 12 m either side of its centre at ±42. The gate is
                // narrower, counting within 9 m of x 0.
                if (Math.Abs(local.x - centreX)
                        < 12f)
                    return true;
            }

            return SiegeGateOpen
                   && Math.Abs(local.x) < 9f;
        }

        // Where a garrison man stands for his task: around his ladder or
        // tower lane on the wall-walk, in ranks at the gate or a breach, and
        // otherwise at the keep, before an opening or in the yard.
        private Vector3 DefenceSpot(SiegeTask task)
        {
            switch (task.Job)
            {
                case SiegeJob.LadderGuard:
                    // The target is clamped into LadderXs, so an index out of range uses the first
                    // or last ladder instead of throwing.
                    float lx = SiegeLayout.LadderXs[
                        Math.Max(0, Math.Min(task.Target,
                            SiegeLayout.LadderXs.Length - 1))];
                    Vector3[] ladder =
                    {
                        new Vector3(lx,                 8f, 0.2f),
                        new Vector3(lx - 1.5f,          8f, 0.7f),
                        new Vector3(lx + 1.5f,          8f, 0.7f),
                        new Vector3(lx,                 8f, 1.4f)
                    };
                    // The four spots are offsets added directly to SiegeOrigin. Slot 4 wraps to
                    // the same spot as slot 0.
                    return SiegeOrigin
                           + ladder[task.Slot % ladder.Length];

                case SiegeJob.TowerGuard:
                    float tx = SiegeLayout.TowerLaneX(task.Target);
                    Vector3[] tower =
                    {
                        new Vector3(tx - LockpickReach, 8f, 0.9f),
                        new Vector3(tx - 0.8f, 8f, 0.9f),
                        new Vector3(tx + 0.8f, 8f, 0.9f),
                        new Vector3(tx + LockpickReach, 8f, 0.9f),
                        new Vector3(tx - 1.6f, 8f, 1.6f),
                        new Vector3(tx + 1.6f, 8f, 1.6f)
                    };
                    // The six tower spots wrap the same way, so slot 6 shares slot 0's spot.
                    return SiegeOrigin
                           + tower[task.Slot % tower.Length];

                case SiegeJob.GateGuard:
                    // Five abreast, further ranks behind.
                    return SiegeWorld(
                        -3.2f + (task.Slot % 5) * 1.6f, 0f,
                        5f + (task.Slot / 5) * 1.8f);

                case SiegeJob.BreachGuard:
                    // A Target of -1 or 1 puts the line on the breach centre at ±42, matching
                    // Openings.
                    float segX = task.Target * 42f;
                    // Seven abreast, 2 m apart, from segX-6 to segX+6. Slot 9 lands at segX-2, in
                    // the second rank at z 6.5.
                    return SiegeWorld(
                        segX - 6f + (task.Slot % 7) * 2, 0f,
                        4.5f + (task.Slot / 7) * 2f);

                default:
                    // Target 4 uses the keep spots, clamping the slot to the last one. If
                    // HeavySpots is empty, it falls through to the branches below.
                    if (task.Target == 4)
                    {
                        List<Vector3> keepSpots = HeavySpots();
                        if (keepSpots.Count > 0)
                            return keepSpots[Math.Min(
                                task.Slot, keepSpots.Count - 1)];
                    }

                    // The first 15 slots form three ranks of five, 3 m apart, starting 11 m in
                    // front of the opening chosen by MobileOpeningX.
                    if (task.Target >= 1
                        && task.Slot < 15)
                    {
                        return SiegeWorld(
                            MobileOpeningX(task.Target)
                                - 6f + (task.Slot % 5) * 3f,
                            0f,
                            11f + (task.Slot / 5) * 3f);
                    }

                    // Men past slot 14 at an opening continue in the yard from yard slot 0. With
                    // Target 0, the slot is used as it stands.
                    int yardSlot = task.Target
                        >= 1
                            ? task.Slot - 15 : task.Slot;

                    // Nine per row and five rows, spaced by LockpickSeconds. The row index wraps
                    // modulo 5, so yard slot 45 shares yard slot 0's spot. For example, Target 2
                    // with slot 17 gives yard slot 2, at x -10 + 2 × LockpickSeconds and z 21.
                    return SiegeWorld(
                        -10f + (yardSlot % 9) * LockpickSeconds, 0f,
                        21f + ((yardSlot / 9) % 5) * LockpickSeconds);
            }
        }

        // True when a body is sunk in the front wall's face: not at a stair
        // or ladder, and clear of an open breach and the band around the
        // keep gate.
        private bool OnWallFace(Vector3 local)
        {
            // Both halves of the wall are tested at once through |x|. Only the span from 14 to 72
            // can count.
            float x = Math.Abs(local.x);
            if (x < 14f
                || x > 72f)
                return false;
            if (local.z < -3.8f || local.z > 3.1f) return false;
            // Feet height is the hip position minus HipHeight. The allowed ceiling is 8.5 for z
            // below -2.1 and 6.9 elsewhere in the band.
            float feet = local.y - HipHeight;
            float ceil = local.z < -2.1f ? 8.5f : 6.9f;
            if (feet < 0.9f || feet > ceil) return false;

            // Stair and ladder columns are exempt only on their own side of the face: stairs for z
            // above 1.9, ladders for z below -2.0.
            foreach (float tower in SiegeLayout.StairXs)
                if (Math.Abs(local.x - tower) < LockpickSeconds
                    && local.z > 1.9f)
                    return false;
            foreach (float tower in SiegeLayout.LadderXs)
                if (Math.Abs(local.x - tower) < 1.6f
                    && local.z < -2.0f)
                    return false;

            // Open breaches are cleared within 9.5 m of ±42, a narrower band than the 12 m used by
            // InOpening.
            if (_siegeLayout != null)
                foreach (int dir in new[] { -1, +1 })
                    if (_siegeLayout.HasBreach(dir)
                        && Math.Abs(local.x - dir * 42f) < 9.5f)
                        return false;

            // The band 37 to 47 in |x|, for z below -2.0, is exempt whether or not a breach is
            // open there.
            if (Math.Abs(x - 42f) < 5f && local.z < -2.0f)
                return false;

            return true;
        }

        // True when a body's feet are below a stair's tread line; returns
        // that stair's x.
        private static bool SunkInStair(
            Vector3 local, out float stairX)
        {
            stairX = 0f;
            // The z bounds are exclusive here but inclusive in OverStair, which also reaches
            // further, from 1.9 to 21.1.
            if (local.z <= 2.8f || local.z >= 20.2f)
                return false;
            // The first stair in StairXs order that matches is returned. Sinking means the feet
            // are more than LiftThreshold below the tread height the stair gives at that z.
            foreach (float tower in SiegeLayout.StairXs)
                if (Math.Abs(local.x - tower) < 1.6999999f
                    && local.y - HipHeight
                        < SiegeLayout.StairHeight(local.z)
                            - LiftThreshold)
                {
                    stairX = tower;
                    return true;
                }
            return false;
        }

        // Wider than SunkInStair: any body over a stair's span, at any
        // height; returns that stair's x.
        private static bool OverStair(Vector3 local, out float stairX)
        {
            stairX = 0f;
            // No height test is made, so a man standing properly on the stair also counts.
            if (local.z < 1.9f || local.z > 21.1f)
                return false;
            foreach (float tower in SiegeLayout.StairXs)
                if (Math.Abs(local.x - tower) < 2.3f)
                {
                    stairX = tower;
                    return true;
                }
            return false;
        }

        // Soldiers jammed in siege geometry are moved clear: out of the
        // wall's face, out of a stair, or a step along their own path when
        // they make no progress under a movement order.
        private void FreeStuckSoldiers()
        {
            // Outside a siege, with no engines, nothing is checked.
            if (_siegeEngines == null)
                return;

            foreach (KeyValuePair<int, Unit> member in _actors)
            {
                int id = member.Key;
                Unit u = member.Value;
                // Climbers, downed men and bodies without rigs or an owner are skipped. Their
                // watch is left as it stands.
                if (_siegeClimbing.Contains(id) || TabsAdapter.IsDown(u)
                    || u.data == null || u.data.allRigs == null
                    || !_actorOwners.TryGetValue(
                        id, out Combatant owner)
                    || owner == null)
                    continue;

                // A new watch starts its progress mark at the current position and time.
                if (!_stuckWatch.TryGetValue(id, out StuckWatch w))
                    _stuckWatch[id] = w = new StuckWatch
                    {
                        ProgressAt = TabsAdapter.Position(u),
                        ProgressTime = BattleSeconds
                    };

                Vector3 pos = TabsAdapter.Position(u);
                Vector3 local = SiegeLocal(pos);

                // Flyers and the just freed only have their watch reset.
                bool flies = BodyOf(u, id).Flies;
                // LastFreed gives a 5-second grace after each Unstick. This stops a freshly moved
                // body being moved again before it settles.
                if (BattleSeconds - w.LastFreed < 5f || flies)
                {
                    w.WedgedSince = w.SunkSince = -1f;
                    w.ProgressAt = pos;
                    w.ProgressTime = BattleSeconds;
                }
                else if (OnWallFace(local))
                {
                    // WedgedSince holds the first moment of an unbroken stay in the face. Leaving
                    // the face clears it on the else branch below.
                    if (w.WedgedSince < 0f)
                        w.WedgedSince = BattleSeconds;
                    if (BattleSeconds - w.WedgedSince >= WedgedSeconds)
                    {
                        bool own = owner.Side == BattleSide.Defender;
                        // Both targets keep the man's own x. Defenders go up to the wall-walk
                        // side, and attackers to local z -7.3 at a height of WedgedSeconds.
                        Vector3 away = own
                            ? SiegeWorld(local.x, 8.5f, TalkCone)
                            : SiegeWorld(local.x,
                                WedgedSeconds, -7.2999997f);
                        Unstick(id, u, w, away,
                            own ? "off the wall's face onto the wall-walk"
                                : "off the wall's face to the ground outside");
                    }
                }
                else
                {
                    // A man out of the face restarts his wedged timer, so only a continuous stay
                    // counts.
                    w.WedgedSince = -1f;

                    if (SunkInStair(local, out float stairX))
                    {
                        if (w.SunkSince < 0f)
                            w.SunkSince = BattleSeconds;
                        // Until a stay of WedgedSeconds is reached, continue skips the progress
                        // update, so the progress timer keeps running.
                        if (BattleSeconds - w.SunkSince < WedgedSeconds)
                            continue;

                        Unstick(id, u, w, StairEnd(id, local, stairX), "out of a stair");
                    }
                    else
                    {
                        w.SunkSince = -1f;

                        // Only a man under a movement order who is not
                        // engaged counts as making no progress.
                        if ((pos - w.ProgressAt).sqrMagnitude <= 0.25f
                            && _siegeSteer.TryGetValue(id, out SiegeSteer pressed)
                            && pressed.Steer && pressed.Speed >= 0.55f
                            && !pressed.Holding
                            && !(_siegeTasks.TryGetValue(owner.Id, out SiegeTask sw) && sw.Engaging))
                        {
                            // Four seconds without progress are allowed before any action.
                            if (BattleSeconds - w.ProgressTime < 4f)
                                continue;

                            // A man close beside him means a queue, not
                            // a block.
                            if (_siegeAttackers.Concat(_siegeDefenders)
                                    .Any(o => o.U != u
                                              && (o.P - pos).sqrMagnitude
                                                  < 1.3f * 1.3f))
                            {
                                w.ProgressAt = pos;
                                w.ProgressTime = BattleSeconds;
                                continue;
                            }

                            // A stalled man anywhere over a stair's span is put at a stair end,
                            // even though he is not sunk.
                            if (OverStair(local, out float overX))
                            {
                                Unstick(id, u, w,
                                    StairEnd(id, local, overX),
                                    "stuck on a stair");
                                continue;
                            }

                            // Already standing on his lead: nothing to do.
                            Vector3 lead = pressed.PathValid
                                ? pressed.Waypoint : pressed.Goal;
                            Vector3 d = lead - pos;
                            d.y = 0f;
                            if (d.sqrMagnitude < 0.04f)
                            {
                                w.ProgressAt = pos;
                                w.ProgressTime = BattleSeconds;
                                continue;
                            }

                            // A step toward his lead, a little raised.
                            Vector3 toward = d.normalized;
                            // The step is capped at ReachHeight. A lead 5 m away moves him
                            // min(ReachHeight, 5) along the ground direction, raised 0.3 m before
                            // the ground search.
                            float ahead = Math.Min(
                                ReachHeight, d.magnitude);
                            Vector3 spot = pos + toward * ahead
                                           + Vector3.up * 0.3f;
                            // nearSurface makes Unstick search only ReachHeight downward, so the
                            // step does not drop him onto a much lower surface.
                            Unstick(id, u, w, spot, "stuck on the spot",
                                nearSurface: true);
                        }
                        else
                        {
                            w.ProgressAt = pos;
                            w.ProgressTime = BattleSeconds;
                        }
                    }
                }
            }
        }

        // Where a man freed from a stair is put: on the wall's landing when
        // his goal lies above him (or, with no goal, by how far along the
        // stair he is), otherwise at the stair's foot.
        private Vector3 StairEnd(
            int actor, Vector3 local, float stairX)
        {
            bool ownRoof;
            // A goal within 0.1 m of SiegeOrigin (squared 0.01) is treated as no goal. Otherwise
            // the goal's local height is compared with his.
            if (_siegeSteer.TryGetValue(actor, out SiegeSteer goal)
                && goal.Steer
                && (goal.Goal - SiegeOrigin).sqrMagnitude > 0.01f)
                ownRoof = SiegeLocal(goal.Goal).y > local.y;
            else
                ownRoof = local.z < 11.5f;
            // Without a goal, anyone short of z 11.5 along the stair goes to the landing. The
            // landing sits at (stairX, 8.5, ReachHeight), and the foot at (stairX, WedgedSeconds,
            // 22.3).
            return ownRoof
                ? SiegeWorld(stairX, 8.5f, ReachHeight)
                : SiegeWorld(stairX, WedgedSeconds, 22.3f);
        }

        // Moves every rig of the body onto the ground found below the spot
        // (or the spot itself) at hip height, and restarts his watch.
        private void Unstick(
            int actor, Unit u, StuckWatch w, Vector3 spot, string why,
            bool nearSurface = false)
        {
            float reach = nearSurface ? ReachHeight : LockpickSeconds;
            // When no ground is found within reach, the spot itself is used.
            if (!TabsAdapter.GroundBelow(spot, reach, out Vector3 safe))
                safe = spot;
            safe.y += HipHeight;
            // One motion vector is applied to every non-kinematic rig, so the body keeps its pose
            // while it is moved. Kinematic and null rigs are left alone.
            Vector3 motion = safe - TabsAdapter.Position(u);

            foreach (Rigidbody rb in u.data.allRigs.AllRigs)
            {
                if (rb == null || rb.isKinematic)
                    continue;
                rb.position += motion;
                SiegeEngines.SetVelocity(rb, Vector3.zero);
            }
            // Max keeps any longer no-fall time already set, and otherwise grants at least 0.5 s.
            u.data.cantFallForSeconds = Mathf.Max(
                u.data.cantFallForSeconds, 0.5f);

            // LastFreed starts the 5-second grace in FreeStuckSoldiers. ProgressAt is set to the
            // new spot, not the old position.
            w.LastFreed = BattleSeconds;
            w.WedgedSince = w.SunkSince = -1f;
            w.ProgressAt = safe;
            w.ProgressTime = BattleSeconds;
            // The steer state, if he has one, gets NextPath zeroed and Holding cleared after the
            // move.
            if (_siegeSteer.TryGetValue(actor, out SiegeSteer s))
            {
                s.NextPath = 0f;
                s.Holding = false;
            }

            _plugin.Log.LogInfo("[siege] freed a soldier " + why + ".");
        }

        // True when the unit is sunk in the wall's face.
        private bool Unreachable(SiegeUnitInfo u)
        {
            // A null unit counts as reachable.
            return u != null && OnWallFace(u.Local);
        }

        public bool IsTournament =>
            Plan.Encounter.Kind == EncounterKind.Tournament;

        public bool IsSpectatedMatch => IsTournament && _spectating;

        /// <summary>
        /// A combatant with an empty HeroId never counts as the player's hero, even if the player
        /// hero id is also empty.
        /// </summary>
        private Combatant TournamentHero =>
            Manifest.Combatants.FirstOrDefault(c =>
                c.HeroId == _campaign.State.PlayerHeroId
                && c.HeroId.Length > 0);

        public Unit TournamentHeroUnit
        {
            get
            {
                Combatant h = TournamentHero;
                return h == null ? null : UnitOf(h.Id);
            }
        }

        /// <summary>
        /// True as well when the hero or his unit cannot be found.
        /// </summary>
        public bool TournamentHeroDown
        {
            get
            {
                Unit u = TournamentHeroUnit;
                return u == null || ActorDown(u);
            }
        }

        /// <summary>
        /// Evaluated lazily, so up states are read when enumerated. Names fall back to the raw hero
        /// or unit id when the definition is missing.
        /// </summary>
        public IEnumerable<(string Name, bool Up, bool IsYou)>
            TournamentFighters(BattleSide side)
        {
            foreach (Combatant c in Manifest.OnSide(side))
            {
                Unit u = UnitOf(c.Id);
                bool up = u != null && !ActorDown(u);
                // IsYou also requires IsHero, so a troop sharing the player's hero id is not
                // marked as the player.
                string name = c.IsHero
                    ? _campaign.State.Heroes.Get(c.HeroId)?.Name ?? c.HeroId
                    : _campaign.UnitDef(c.UnitId)?.Name ?? c.UnitId;
                yield return (
                    name, up,
                    c.HeroId == _campaign.State.PlayerHeroId && c.IsHero);
            }
        }

        private List<FieldZone> BuildArenaField()
        {
            // _spectating is set before anything else, so IsSpectatedMatch is correct from here
            // on.
            _spectating = _campaign.PlayerTournament?.Run?.Spectating == true;

            // Any other map, or none, aborts the arena build with an exception.
            if (Plan.Map == null
                || Plan.Map.Id != "map.bannerlord_siege_v1")
                throw new InvalidOperationException(
                    "The arena needs the supported battle map.");

            _arenaRoot = new GameObject("Bannerlord tournament arena");
            _arenaRoot.transform.position = ArenaOrigin;
            // The arena goes on the Ground layer when the scene has one.
            int ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0)
                _arenaRoot.layer = ground;

            TournamentState tournament = _campaign.PlayerTournament;
            Settlement host = tournament == null ? null
                : _campaign.State.Settlements.Get(tournament.TownId);
            string culture = host?.CultureId ?? "";

            // Viking and tribal towns get a timber fort, and only viking towns get snow. Every
            // other culture, including an unknown host, gets a stone castle.
            ArenaBuildOptions options = new ArenaBuildOptions
            {
                Style = culture == "viking"
                        || culture == "tribal"
                    ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle,
                Snow = culture == "viking",
            };

            // The owning clan's colour, when it parses.
            Clan host_clan = host == null ? null
                : _campaign.State.Clans.Get(host.OwnerClanId);
            if (host_clan != null
                && ColorUtility.TryParseHtmlString(
                    host_clan.Color, out Color banner))
                options.BannerColor = banner;

            _arenaGeometry = new SiegeBattleGeometry();
            _arenaGeometry.BuildArena(_arenaRoot.transform, null, options);

            // The set holds the hero id of every combatant, compared ordinally, and is handed to
            // the crowd builder.
            HashSet<string> spared = new HashSet<string>(
                Manifest.Combatants
                    .Where(c => !string.IsNullOrEmpty(c.HeroId))
                    .Select(c => c.HeroId),
                StringComparer.Ordinal);
            ArenaCrowd.Create(
                _arenaRoot, _arenaGeometry, _campaign, host, spared,
                t => _plugin.Log.LogInfo(t));

            // The ground colliders move to the Map layer only while it still
            // collides with layers 0 and 14.
            int mapLayer = LayerMask.NameToLayer("Map");
            // The move happens only when the Map layer exists and neither layer 0 nor layer 14 has
            // collision with it switched off.
            if (mapLayer >= 0
                && !Physics.GetIgnoreLayerCollision(0, mapLayer)
                && !Physics.GetIgnoreLayerCollision(14, mapLayer))
                foreach (Collider column
                    in _arenaGeometry.GroundColliders)
                    if (column != null)
                        column.gameObject.layer = mapLayer;

            // Unity applies pending transform and layer changes to physics here, so the navigation
            // built next sees the new arena.
            Physics.SyncTransforms();

            _arenaNavigation = ArenaNavigation.Create(
                ArenaOrigin, 30f, 40f);

            _arenaSettings = SiegeSceneSettings.Create(
                ArenaOrigin, _arenaRoot.transform,
                Plan.PlayerSide == BattleSide.Attacker);
            MapName = (host?.Name ?? "Town") + " arena";
            ZoneReport = "Tournament arena (" + (options.Style == SiegeStyle.StoneCastle
                             ? "stone" : "timber")
                         + (options.Snow ? ", winter" : "") + "). "
                         + _arenaNavigation.Report;

            // The attacker's side is negative z. The player's zone sits ShoutRange behind the
            // centre on his side, facing the centre, and the enemy zone mirrors it.
            float dir = Plan.PlayerSide == BattleSide.Attacker ? -1f : 1f;
            return new List<FieldZone>
            {
                new FieldZone
                {
                    Id = "arena-you",
                    Side = Plan.PlayerSide,
                    Center = ArenaOrigin
                        + new Vector3(
                            0f, 0.05f
                            , dir * ShoutRange),
                    Forward = dir < 0 ? Vector3.forward : -Vector3.forward,
                    Direction = "your gate", Searched = false
                },
                new FieldZone
                {
                    Id = "arena-them",
                    Side = Plan.PlayerSide == BattleSide.Attacker
                        ? BattleSide.Defender : BattleSide.Attacker,
                    Center = ArenaOrigin
                        + new Vector3(
                            0f, 0.05f
                            , -dir * ShoutRange),
                    Forward = dir < 0 ? -Vector3.forward : Vector3.forward,
                    Direction = "their gate", Searched = false
                }
            };
        }

        // One line across the gate, three metres apart, dropped onto the
        // ground when it lies within two metres of the gate's height.
        private Vector3 ArenaSlot(FieldZone zone, Combatant c)
        {
            // Sorting by Id gives each fighter a stable index across calls. A combatant not found
            // gets index 0.
            List<Combatant> side = Manifest.OnSide(c.Side)
                .OrderBy(x => x.Id).ToList();
            int index = Math.Max(
                0, side.FindIndex(x => x.Id == c.Id));

            // The cross product of up and forward gives a horizontal axis across the gate.
            Vector3 side_axis = Vector3.Cross(
                Vector3.up, zone.Forward);
            // Fighters are centred on the zone. Four fighters get offsets of -4.5, -1.5, 1.5 and
            // 4.5 m.
            Vector3 slot = zone.Center
                + side_axis * ((index - (side.Count - 1) * 0.5f) * 3f);

            return TabsAdapter.Ground(slot, out Vector3 surface)
                   && Math.Abs(surface.y - zone.Center.y) < 2f
                ? surface
                : slot;
        }

        // The placement camera starts above and behind the player's gate,
        // looking at the arena's centre, and that pose becomes its default.
        private void FrameArenaCamera()
        {
            SandboxPlacementCamera camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null)
                return;

            // Uses the same sign as the zones, so the camera sits 38 m out on the player's own
            // side and 20 m up.
            float dir = Plan.PlayerSide == BattleSide.Attacker ? -1f : 1f;
            Vector3 origin = ArenaOrigin + new Vector3(0f, 20f, dir * 38f);
            Vector3 focus = ArenaOrigin + new Vector3(
                0f, 1f, 0f);
            Quaternion pose = Quaternion.LookRotation(focus - origin);

            camera.transform.position = origin;
            camera.transform.rotation = pose;
            CameraMovement movement
                = camera.GetComponent<CameraMovement>();
            // Velocity is cleared so leftover camera motion does not carry it off the new pose.
            if (movement != null)
                movement.Velocity = Vector3.zero;

            // The private fields are set by reflection. When a field does not exist the
            // null-conditional skips it without error.
            AccessTools.Field(
                    typeof(SandboxPlacementCamera), "placementDefaultPos")
                ?.SetValue(camera, origin);
            AccessTools.Field(
                    typeof(SandboxPlacementCamera),
                    "cameraPlacementStartPosition")
                ?.SetValue(camera, origin);
            AccessTools.Field(
                    typeof(SandboxPlacementCamera),
                    "m_freelookStartRotation")
                ?.SetValue(camera, camera.transform.rotation);
        }

        private void MaintainHeroPossession()
        {
            // && binds tighter than ||, so the check skips when the battle is neither a tournament
            // nor a town visit, or during an execution, outside Fighting, before the next check
            // time, or while talking.
            if (!IsTournament && !IsTownVisit
                || IsExecution || Phase != BattlePhase.Fighting
                || BattleSeconds < _nextPossessionCheck || _talking)
                return;

            // Checks are throttled to once every 0.25 battle seconds.
            _nextPossessionCheck = BattleSeconds + 0.25f;
            Unit unit = TournamentHeroUnit;
            if (unit == null || ActorDown(unit))
                return;

            CameraAbilityPossess possession = TabsAdapter.Possession;
            if (possession == null)
            {
                // _possessionWarned is shared with the catch below, so only the first problem of
                // either kind is logged.
                if (!_possessionWarned)
                {
                    _possessionWarned = true;
                    _plugin.Log.LogWarning(
                        "[tournament] TABS possession is unavailable "
                        + "in this scene.");
                }
                return;
            }

            if (possession.IsPossessing && possession.currentUnit == unit)
                return;

            try
            {
                // Any other possessed unit is left before the hero is entered.
                if (possession.IsPossessing)
                    possession.ExitUnit();
                possession.EnterUnit(unit);
            }
            catch (Exception ex)
            {
                if (!_possessionWarned)
                {
                    _possessionWarned = true;
                    _plugin.Log.LogWarning(
                        "[tournament] could not take control of your "
                        + "hero: " + ex.Message);
                }
            }
        }

        internal bool CanPossess(Unit unit)
        {
            // Outside tournaments and town visits the usual team rule applies.
            if (!IsTournament && !IsTownVisit)
                return unit == null || unit.Team == PlayerTeam;
            if (unit == null)
                return true;
            if (IsExecution)
                return false;
            // Only the player's own hero may be possessed.
            return _actorOwners.TryGetValue(unit.GetInstanceID(), out Combatant owner)
                && owner.IsHero
                && owner.HeroId == _campaign.State.PlayerHeroId;
        }

        internal bool CanLeavePossession(Unit current)
        {
            // Whenever the tournament rule does not apply, leaving is allowed. Otherwise only the
            // player's hero cannot be left.
            if (!IsTournament && !IsTownVisit
                || IsExecution || Phase != BattlePhase.Fighting
                || current == null || ActorDown(current) || _talking)
                return true;
            // The player's living hero may not be left during a running match.
            return !_actorOwners.TryGetValue(current.GetInstanceID(), out Combatant owner)
                   || !owner.IsHero
                   || owner.HeroId != _campaign.State.PlayerHeroId;
        }

        public void YieldTournamentMatch()
        {
            if (!IsTournament || Phase != BattlePhase.Fighting)
                return;

            if (IsSpectatedMatch)
            {
                // In a spectated match the attacker side is counted as playerUp. A tie in standing
                // fighters goes to the attackers.
                int playerUp = TournamentFighters(BattleSide.Attacker)
                    .Count(f => f.Up);
                int enemyUp = TournamentFighters(BattleSide.Defender)
                    .Count(f => f.Up);
                Log("The judges stop the match.");
                FinishTournament(new BattleEvaluation
                {
                    Finished = true,
                    Winner = playerUp >= enemyUp
                        ? WinnerSide.Attacker : WinnerSide.Defender,
                    EndKind = BattleEndKind.Surrender,
                    LosingSide = playerUp >= enemyUp
                        ? BattleSide.Defender : BattleSide.Attacker
                });
                return;
            }

            // A player who yields loses on his own side, whichever side that is.
            WinnerSide winner = Plan.PlayerSide == BattleSide.Attacker
                ? WinnerSide.Defender : WinnerSide.Attacker;
            Log("You yielded the match.");
            FinishTournament(new BattleEvaluation
            {
                Finished = true,
                Winner = winner,
                EndKind = BattleEndKind.Surrender,
                LosingSide = Plan.PlayerSide
            });
        }

        private void FinishTournament(BattleEvaluation eval)
        {
            // Setting Results first stops MaintainHeroPossession and the leave rule from applying
            // during the native wind-down.
            Phase = BattlePhase.Results;
            WinnerSide playerSide = Plan.PlayerSide == BattleSide.Attacker
                ? WinnerSide.Attacker : WinnerSide.Defender;
            TournamentWon = eval.Winner == playerSide;
            // heroDown is read before ClearActorTracking at the end removes the actor records.
            bool heroDown = TournamentHeroDown;
            CommandResult result = IsSpectatedMatch
                ? _campaign.CompleteSpectatorMatch(
                    AttemptId, eval.Winner == WinnerSide.Attacker)
                : _campaign.CompleteTournamentMatch(
                    AttemptId, TournamentWon, heroDown);
            TournamentSummary = result.Message;
            // The game is saved only when the campaign accepts the result. A rejection is logged
            // and recorded in Commit.
            if (!result.Ok)
                _plugin.Log.LogError(
                    "[tournament] result rejected: " + result.Message);
            else
                _plugin.SaveAfterBattle();

            Commit = new CommitResult
            {
                Success = result.Ok,
                Error = result.Ok ? "" : result.Message
            };

            // Native display failures are only logged. The summary is still logged and tracking
            // cleared afterwards.
            try
            {
                CameraAbilityPossess possession
                    = TabsAdapter.Possession;
                if (possession != null
                    && possession.IsPossessing)
                    possession.ExitUnit();

                // Slow motion is switched off through the time service before the winner is shown.
                if (SlowMotion)
                {
                    SlowMotion = false;
                    var service = TabsAdapter.Mode.TimeService;
                    service.SetState(1f, 0.1f, true);
                }

                TabsAdapter.Mode.OnWinnerDecided(
                    TournamentWon ? PlayerTeam : EnemyTeam,
                    TournamentSummary);
            }
            catch (Exception ex)
            {
                _plugin.Log.LogWarning(
                    "[tournament] native result display failed: "
                    + ex.Message);
            }

            Log(TournamentSummary);
            // Tracking is cleared last, after every step that looks up the fighters' units.
            ClearActorTracking();
        }
    }
}
