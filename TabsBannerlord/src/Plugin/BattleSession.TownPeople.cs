/*
 * Stages the townsfolk of a town or castle visit and drives them each frame. BuildTownField builds
 * the settlement's geometry, sets the keep door and prepares the mission. It then calls
 * AssignTownPeople, which gives each non-hero combatant a post, a hidden pen spot or a patch of
 * open ground. UpdateTownPeople binds each person to their spawned unit and then faces the talk
 * partner, runs mission behaviour, keeps a post or strolls over the walk grid; TownLook and
 * TownSpeed feed the resulting Look and Speed to the AI, keyed by UnitAPI instance id. New routes
 * are capped at three per frame through _routesThisFrame, and stroll spots are shared through
 * _claimedSpots. A throttled scan picks whom the possessed hero may talk to, and BeginTownTalk and
 * TownConversationEnded bracket each conversation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Pathfinding;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using TabsBannerlord.SiegePresentation;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// The navigation is disposed inside try, so the finally still clears it and tears down the
        /// settings, geometry and root object even when that Dispose throws.
        /// </summary>
        private void ReleaseArena()
        {
            try { _arenaNavigation?.Dispose(); }
            finally
            {
                _arenaNavigation = null;
                _arenaSettings?.Dispose();
                _arenaSettings = null;
                _arenaGeometry?.Dispose();
                _arenaGeometry = null;
                if (_arenaRoot != null)
                {
                    // Destroy only takes effect at the end of the frame in Unity, so the root is
                    // deactivated first to drop it from the scene at once.
                    _arenaRoot.SetActive(false);
                    Object.Destroy(_arenaRoot);
                    _arenaRoot = null;
                }
            }
        }

        // ----- the people of the town: posts, strolls and routes -----

        private static TownPostKind? PostKindFor(string role)
        {
            // Roles with no case here return null and their holders stroll instead of keeping a
            // post. "visit.guard" and "visit.watch" both draw from the Guard posts, and
            // "visit.lord" takes the Throne post.
            switch (role)
            {
                case "visit.guard": return TownPostKind.Guard;
                case "visit.merchant": return TownPostKind.Merchant;
                case "visit.worker": return TownPostKind.Worker;
                case "visit.priest": return TownPostKind.Priest;
                case "visit.bard": return TownPostKind.Bard;
                case "visit.drill": return TownPostKind.Drill;
                case "visit.noble": return TownPostKind.Noble;
                case "visit.companion": return TownPostKind.Companion;
                case "visit.lord": return TownPostKind.Throne;
                case "visit.prisoner": return TownPostKind.Prisoner;
                case "visit.gaolguard": return TownPostKind.GaolGuard;
                case "visit.watch": return TownPostKind.Guard;
                case "visit.keepguard": return TownPostKind.KeepGuard;
                case "visit.steward": return TownPostKind.Steward;
                default: return null;
            }
        }

        /// <summary>
        /// Clears all per-visit people state and reseeds _townRandom. The same seed and manifest
        /// therefore yield the same placements, facings and idle times.
        /// </summary>
        private void AssignTownPeople(int seed)
        {
            _townPeople.Clear();
            _townPeopleByApi.Clear();
            _claimedSpots.Clear();
            _townRandom = new System.Random(seed);

            TownWalkGrid walk = _townGeometry.TownWalk;
            // Each post kind gets its own queue, so every post is handed out at most once, in the
            // order the geometry lists them.
            Dictionary<TownPostKind, Queue<TownPost>> posts = _townGeometry.TownPosts
                .GroupBy(p => p.Kind)
                .ToDictionary(g => g.Key, g => new Queue<TownPost>(g));
            // Holds town-local positions already given out, so OpenGround can keep later strollers
            // from spawning on top of them.
            List<Vector3> taken = new List<Vector3>();
            Vector3 arrival = TownLayout.Arrival(_townCastle);

            // Heroes are left out, and ordering by Id ties each random draw to the same combatant
            // on every run with the same seed.
            foreach (Combatant combatant in Manifest.Combatants.Where(x => !x.IsHero).OrderBy(x => x.Id))
            {
                TownPerson person = new TownPerson { CombatantId = combatant.Id };
                person.Role = TownVisitRoles.Split(combatant.Group, out person.HeroId);

                // Hidden people wait in the pen facing back. UpdateTownPeople and the talk scan
                // then pass over them.
                if (person.Hidden)
                {
                    person.Spawn = TownOrigin + TownLayout.Pen;
                    person.SpawnFacing = Vector3.back;
                    _townPeople[combatant.Id] = person;
                    continue;
                }

                // On a crime mission PlaceMissionPerson gets first say; when it returns true it
                // has placed the person, and only Look is copied here.
                if (IsCrimeMission && PlaceMissionPerson(person, walk, posts, taken))
                {
                    person.Look = person.SpawnFacing;
                    _townPeople[combatant.Id] = person;
                    continue;
                }

                TownPostKind? kind = PostKindFor(person.Role);
                // A post is taken only when the role maps to a kind and that kind's queue is not
                // yet empty; otherwise the person falls through to open ground.
                if (kind.HasValue && posts.TryGetValue(kind.Value, out Queue<TownPost> queue) && queue.Count > 0)
                {
                    TownPost post = queue.Dequeue();
                    person.HasPost = true;
                    // Post positions are town-local: TownOrigin is added for the world position,
                    // while taken keeps the local one to match OpenGround's space.
                    person.Post = TownOrigin + post.Position;
                    person.PostFacing = post.Facing;
                    person.Spawn = person.Post;
                    person.SpawnFacing = post.Facing;
                    taken.Add(post.Position);
                }
                else
                {
                    // A post-holder with no post left becomes one more of the townsfolk.
                    if (kind.HasValue && person.HeroId.Length == 0) person.Role = "visit.folk";
                    // Strollers get open ground, which is added to taken straight away so the next
                    // pick keeps its distance from it.
                    Vector3 ground = OpenGround(walk, person.Child, arrival, taken);
                    taken.Add(ground);
                    person.Spawn = TownOrigin + ground;
                    // An angle in [0, 2π) becomes a unit ground-plane direction (sin, 0, cos); for
                    // example, π/2 gives (1, 0, 0).
                    float angle = (float)_townRandom.NextDouble() * Mathf.PI * 2f;
                    person.SpawnFacing = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    // The first stroll is held back a random 1 to 9 battle seconds, so strollers
                    // start at different times.
                    person.IdleUntil = 1f + (float)_townRandom.NextDouble() * 8f;
                }
                person.Look = person.SpawnFacing;
                _townPeople[combatant.Id] = person;
            }
        }

        /// <summary>
        /// Tries up to 60 random walk nodes. A node is rejected when the person is a child and it
        /// lies more than 15 units from the town's local origin, when it is inside the keep, when
        /// it is within 10 units of the arrival point (100 = 10²) or when it is within 2.2 units of
        /// a taken position (4.84 = 2.2²). A null or empty grid, or 60 rejections, yields the point
        /// 10 units forward of arrival.
        /// </summary>
        private Vector3 OpenGround(TownWalkGrid walk, bool child, Vector3 arrival, List<Vector3> taken)
        {
            Vector3 fallback = arrival + Vector3.forward * 10f;
            for (int attempt = 0; attempt < 60 && walk != null && walk.Nodes.Count > 0; attempt++)
            {
                Vector3 p = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
                if (child && new Vector2(p.x, p.z).magnitude > 15f) continue;
                if (_townGeometry.InsideKeep(p)) continue;
                if ((p - arrival).sqrMagnitude < 100f) continue;
                if (taken.Any(t => (t - p).sqrMagnitude < 4.84f)) continue;
                return p;
            }
            return fallback;
        }

        /// <summary>
        /// Returns false, with zero position and identity rotation, for combatants that were never
        /// assigned.
        /// </summary>
        private bool TownSpawn(Combatant c, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!_townPeople.TryGetValue(c.Id, out TownPerson person)) return false;
            position = person.Spawn;
            // Ground found below the spawn is used only when it lies within 2 units vertically.
            // Hidden people always keep their exact pen position.
            if (!person.Hidden && TabsAdapter.GroundBelow(position, 2.5f, out Vector3 ground) &&
                Math.Abs(ground.y - position.y) < 2f)
            {
                position = ground;
            }
            rotation = Quaternion.LookRotation(person.SpawnFacing);
            return true;
        }

        /// <summary>
        /// Runs every frame. _routesThisFrame is reset here and spent by KeepPost and Stroll, which
        /// together start at most three new routes per call.
        /// </summary>
        private void UpdateTownPeople()
        {
            TownWalkGrid walk = _townGeometry?.TownWalk;
            _routesThisFrame = 0;
            foreach (TownPerson person in _townPeople.Values)
            {
                if (person.Unit == null)
                {
                    // The unit lookup is retried every frame until the combatant has spawned.
                    person.Unit = UnitOf(person.CombatantId);
                    if (person.Unit == null) continue;
                }
                // ApiId is recorded once, as soon as the unit has an api. That entry is what
                // TownLook and TownSpeed find the person by.
                if (person.ApiId == 0 && person.Unit.api != null)
                {
                    person.ApiId = person.Unit.api.GetInstanceID();
                    _townPeopleByApi[person.ApiId] = person;
                }
                // Hidden or downed people are held still, and their Look is left as it was.
                if (person.Hidden || ActorDown(person.Unit))
                {
                    person.Speed = 0f;
                    continue;
                }
                Vector3 position = TabsAdapter.Position(person.Unit);
                // The talk partner only turns toward the hero. For anyone else,
                // UpdateMissionPerson returning true means it has handled them this frame.
                if (person == _talkPartner) FaceTalker(person, position);
                else if (!UpdateMissionPerson(person, position, walk))
                {
                    if (person.HasPost) KeepPost(person, position, walk);
                    else Stroll(person, position, walk);
                }
            }
        }

        /// <summary>
        /// A route back is started only when the person is not walking and is more than 1.6 units
        /// from the post on the ground plane. When the frame's budget of three routes is spent, the
        /// method returns without touching Speed or Look and tries again on a later frame. If
        /// SetRoute finds no route, Walking stays false and the person stands where they are,
        /// facing the post direction.
        /// </summary>
        private void KeepPost(TownPerson person, Vector3 position, TownWalkGrid walk)
        {
            Vector3 offset = person.Post - position;
            offset.y = 0f;
            if (!person.Walking && offset.magnitude > 1.6f)
            {
                if (_routesThisFrame >= 3) return;
                _routesThisFrame++;
                SetRoute(person, position, person.Post, walk);
            }
            if (person.Walking)
            {
                // Walks at pace 0.7 until FollowRoute reports the end or gives up, then settles
                // facing PostFacing.
                if (FollowRoute(person, position, 0.7f)) return;
                person.Walking = false;
            }
            person.Speed = 0f;
            person.Look = person.PostFacing;
        }

        private void Stroll(TownPerson person, Vector3 position, TownWalkGrid walk)
        {
            if (person.Walking)
            {
                // Children walk at ChildPace and adults at 0.55. Once the route ends, or is
                // abandoned as stuck, Arrive sets the new facing and idle time.
                if (FollowRoute(person, position, person.Child ? ChildPace : 0.55f)) return;
                Arrive(person);
                return;
            }
            person.Speed = 0f;
            // No new stroll starts while idling, without a usable grid, or once three routes have
            // been planned this frame.
            if (BattleSeconds < person.IdleUntil || walk == null || walk.Nodes.Count == 0 || _routesThisFrame >= 3) return;
            _routesThisFrame++;
            // The current spot is released first, so it becomes free again for FreeSpot.
            ReleaseSpot(person);

            Vector3 local = position - TownOrigin;
            Vector3 target;
            List<TownSpot> spots = _townGeometry.TownSpots;
            // Children try a spot 35% of the time and adults 50%. A miss, or no free spot, falls
            // back to a wander node.
            int spot = _townRandom.NextDouble() < (person.Child ? 0.35 : 0.5) ? FreeSpot(person, local) : -1;
            if (spot >= 0)
            {
                target = spots[spot].Position;
                person.Spot = spot;
                _claimedSpots.Add(spot);
            }
            else
            {
                target = WanderTarget(person, local, walk);
            }
            // With no route found, the claimed spot is given back and the person retries two
            // seconds later.
            if (!SetRoute(person, position, TownOrigin + target, walk))
            {
                ReleaseSpot(person);
                person.IdleUntil = BattleSeconds + 2f;
            }
        }

        /// <summary>
        /// Collects unclaimed spots within 55 units of the person (3025 = 55²); children may only
        /// take square spots. Picks one uniformly at random, or returns -1 when none qualify.
        /// </summary>
        private int FreeSpot(TownPerson person, Vector3 local)
        {
            List<TownSpot> spots = _townGeometry.TownSpots;
            List<int> free = new List<int>();
            for (int i = 0; i < spots.Count; i++)
            {
                if (_claimedSpots.Contains(i)) continue;
                if (person.Child && !spots[i].Square) continue;
                if ((spots[i].Position - local).sqrMagnitude > 3025f) continue;
                free.Add(i);
            }
            return free.Count == 0 ? -1 : free[_townRandom.Next(free.Count)];
        }

        /// <summary>
        /// Stroll has already checked that the grid has nodes. The first 20 tries look for a
        /// fitting node outside the keep: for a child, within 16 units of the town centre and at
        /// least 3 units away from itself; for an adult, between 10 and 70 units away. Then 20
        /// tries take any node outside the keep, and last the person's own position is returned.
        /// </summary>
        private Vector3 WanderTarget(TownPerson person, Vector3 local, TownWalkGrid walk)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Vector3 node = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
                float dist = (node - local).magnitude;
                bool unfit = person.Child
                    ? new Vector2(node.x, node.z).magnitude > 16f || dist < 3f
                    : dist < 10f || dist > 70f;
                if (!unfit && !_townGeometry.InsideKeep(node)) return node;
            }
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Vector3 node = walk.Nodes[_townRandom.Next(walk.Nodes.Count)];
                if (!_townGeometry.InsideKeep(node)) return node;
            }
            return local;
        }

        /// <summary>
        /// The walk grid works in town-local space, so both ends are shifted by TownOrigin going in
        /// and every point is shifted back coming out. An empty route returns false and leaves the
        /// person's current route and Walking untouched.
        /// </summary>
        private bool SetRoute(TownPerson person, Vector3 position, Vector3 destination, TownWalkGrid walk)
        {
            List<Vector3> route = walk == null
                ? new List<Vector3>()
                : walk.Route(position - TownOrigin, destination - TownOrigin);
            if (route.Count == 0) return false;
            person.Route.Clear();
            foreach (Vector3 point in route) person.Route.Add(TownOrigin + point);
            person.RouteIndex = 0;
            person.Walking = true;
            // Progress tracking restarts, so the six-second stuck timer counts from now.
            person.BestDistance = float.MaxValue;
            person.ProgressAt = BattleSeconds;
            return true;
        }

        /// <summary>
        /// Returns true while the person should keep moving, and sets Look and Speed for this
        /// frame. A waypoint counts as reached within 1.4 units on the ground plane, or within 0.7
        /// for the last one. Progress only counts when the distance falls more than 0.4 below the
        /// best so far. For example, with a best of 5.0 the person must get under 4.6, or after 6
        /// seconds the route is dropped.
        /// </summary>
        private bool FollowRoute(TownPerson person, Vector3 position, float pace)
        {
            while (person.RouteIndex < person.Route.Count)
            {
                Vector3 to = person.Route[person.RouteIndex] - position;
                to.y = 0f;
                bool last = person.RouteIndex == person.Route.Count - 1;
                float dist = to.magnitude;
                if (dist < (last ? 0.7f : 1.4f))
                {
                    person.RouteIndex++;
                    person.BestDistance = float.MaxValue;
                    person.ProgressAt = BattleSeconds;
                    continue;
                }
                if (dist < person.BestDistance - 0.4f)
                {
                    person.BestDistance = dist;
                    person.ProgressAt = BattleSeconds;
                }
                else if (BattleSeconds - person.ProgressAt > 6f)
                {
                    // Stuck: give up on this route and rest a moment.
                    person.Walking = false;
                    person.Speed = 0f;
                    // Gives up the route, idles 1 to 3 seconds and releases any claimed spot.
                    // Stroll's Arrive then runs and replaces this idle time with its own.
                    person.IdleUntil = BattleSeconds + 1f + (float)_townRandom.NextDouble() * 2f;
                    ReleaseSpot(person);
                    return false;
                }
                // dist is at least 0.7 here, so dividing by it gives a unit direction.
                person.Look = to / dist;
                person.Speed = pace;
                return true;
            }
            person.Walking = false;
            person.Speed = 0f;
            return false;
        }

        /// <summary>
        /// At a spot, the person takes the spot's facing and idles 8 to 26 seconds as an adult or 3
        /// to 7 as a child. Elsewhere they face a random way and idle 2 to 9 seconds, or 1 to 3 as
        /// a child.
        /// </summary>
        private void Arrive(TownPerson person)
        {
            person.Speed = 0f;
            if (person.Spot >= 0)
            {
                person.Look = _townGeometry.TownSpots[person.Spot].Facing;
                person.IdleUntil = BattleSeconds + (person.Child ? 3 : 8) + (float)_townRandom.NextDouble() * (person.Child ? 4 : 18);
                return;
            }
            float angle = (float)_townRandom.NextDouble() * Mathf.PI * 2f;
            person.Look = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            person.IdleUntil = BattleSeconds + (person.Child ? 1 : 2) + (float)_townRandom.NextDouble() * (person.Child ? 2 : 7);
        }

        private void ReleaseSpot(TownPerson person)
        {
            // Can be called repeatedly: Spot is -1 after the first call, so nothing more is
            // removed.
            if (person.Spot >= 0) _claimedSpots.Remove(person.Spot);
            person.Spot = -1;
        }

        public bool TownIsCastle => _townCastle;

        /// <summary>
        /// Precedence runs from the execution hero's look, to the talking hero (when not possessed)
        /// turning toward the partner, to a tracked townsperson's Look. Possessed units, unknown
        /// ids and Native people keep the direction they were given, and a near-zero Look is
        /// ignored.
        /// </summary>
        internal void TownLook(Landfall.TABS.AI.UnitAPI api, ref Vector3 direction)
        {
            if (ExecutionHeroLook(api, ref direction)) return;
            if (api != null && !api.IsPossessed && TalkingHeroLook(api, ref direction)) return;
            if (api == null || api.IsPossessed || !_townPeopleByApi.TryGetValue(api.GetInstanceID(), out TownPerson person) || person.Native) return;
            if (person.Look.sqrMagnitude > 0.0001f) direction = person.Look;
        }

        /// <summary>
        /// Same precedence as TownLook: the talking hero is frozen, and tracked non-native
        /// townsfolk get the speed their own logic chose.
        /// </summary>
        internal void TownSpeed(Landfall.TABS.AI.UnitAPI api, ref float speed)
        {
            if (ExecutionHeroSpeed(api, ref speed)) return;
            if (api != null && !api.IsPossessed && IsTalkingHero(api)) { speed = 0f; return; }
            if (api == null || api.IsPossessed || !_townPeopleByApi.TryGetValue(api.GetInstanceID(), out TownPerson person) || person.Native) return;
            speed = person.Speed;
        }
        
        /// <summary>
        /// Clears talk state and every person index, but leaves the town geometry and navigation
        /// alone.
        /// </summary>
        private void ReleaseTownPeople()
        {
            _talkPartner = null;
            _talking = false;
            _townPeople.Clear();
            _townPeopleByApi.Clear();
            _claimedSpots.Clear();
        }

        // ----- talking to the people you share the town with -----

        public bool TownTalking => _talking;

        private void UpdateTownTalkTarget()
        {
            // The scan is skipped while talking and otherwise runs at most every 0.15 battle
            // seconds. The target and prompts are cleared first, so any early return leaves
            // nothing on offer.
            if (_talking || BattleSeconds < _nextTalkScan) return;
            _nextTalkScan = BattleSeconds + 0.150f;
            _talkTarget = null;
            TownTalkTargetName = "";
            TownTalkPrompt = "";

            Unit him = TournamentHeroUnit;
            CameraAbilityPossess possess = TabsAdapter.Possession;
            // Talking requires the tournament hero to be alive and to be the unit the camera is
            // currently possessing.
            if (him == null || ActorDown(him) || possess == null || !possess.IsPossessing || possess.currentUnit != him) return;

            Vector3 eyes = TabsAdapter.Position(him);
            // A prisoner inside a cell is a lock, not a conversation.
            if (IsCrimeMission)
            {
                // On a crime mission only the lock-pick prompt is ever offered; no townsperson
                // becomes a talk target.
                if (LockpickTarget(eyes))
                {
                    TownTalkTargetName = PrisonerName;
                    TownTalkPrompt = "Pick the lock of " + PrisonerName + "'s cell";
                }
                return;
            }
            Camera camera = Camera.main;
            // The camera's forward is used when there is a main camera, otherwise the hero's own.
            // It is flattened so looking up or down does not change who counts as in front.
            Vector3 forward = camera != null ? camera.transform.forward : him.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return;
            forward.Normalize();

            float best = float.MaxValue;
            foreach (TownPerson person in _townPeople.Values)
            {
                if (person.Hidden || person.Unit == null || ActorDown(person.Unit)) continue;
                Vector3 to = TabsAdapter.Position(person.Unit) - eyes;
                to.y = 0f;
                float dist = to.magnitude;
                // Only people within TalkReach count, and anyone closer than 0.05 units is skipped
                // before dividing by the distance.
                if (dist > TalkReach || dist < 0.05f) continue;
                float facing = Vector3.Dot(forward, to / dist);
                if (facing < TalkCone) continue;
                // The score is distance times (2 − cosine). A person 2 units dead ahead (cosine 1)
                // scores 2.0, and one 1.5 units away at cosine 0.5 scores 2.25, so the one ahead
                // is chosen.
                float weighted = dist * (2f - facing);
                if (weighted < best)
                {
                    best = weighted;
                    _talkTarget = person;
                }
            }
            if (_talkTarget != null)
            {
                TownTalkTargetName = TalkName(_talkTarget);
                TownTalkPrompt = "Talk to " + TownTalkTargetName;
            }
        }

        private string TalkName(TownPerson person)
        {
            // Heroes are named from campaign state, with "Someone" when the hero is gone. Others
            // get a role name for the party's current settlement, looked up with an empty id when
            // there is no party.
            if (person.HeroId.Length > 0)
            {
                Hero hero = _campaign.State.Heroes.Get(person.HeroId);
                return hero?.Name ?? "Someone";
            }
            Settlement town = _campaign.State.Settlements.Get(
                _campaign.State.PlayerParty?.CurrentSettlementId ?? "");
            return Campaign.TownRoleName(person.Role, town);
        }

        /// <summary>Opens a conversation with the person in front of the player's hero (or, on a
        /// crime mission, starts picking the lock). Returns false when nothing can be started.</summary>
        public bool BeginTownTalk(CampaignUi ui)
        {
            // On a crime mission this starts lock-picking, only during the fighting phase with the
            // hero at a lock-pick target; the talk target plays no part.
            if (IsCrimeMission)
            {
                Unit him = TournamentHeroUnit;
                if (Phase != BattlePhase.Fighting || him == null || !LockpickTarget(TabsAdapter.Position(him))) return false;
                StartLockpick();
                return true;
            }
            if (!IsTownVisit || Phase != BattlePhase.Fighting || _talking || _talkTarget == null) return false;

            TownPerson person = _talkTarget;
            bool opened;
            if (person.HeroId.Length > 0)
            {
                // A hero conversation can refuse to open, while a townsperson conversation is
                // always taken as opened.
                opened = ui.OpenConversation(person.HeroId);
            }
            else
            {
                ui.OpenTownConversation(person.Role, person.CombatantId);
                opened = true;
            }
            if (!opened) return false;

            // From the next frame, UpdateTownPeople routes the partner to FaceTalker, which holds
            // them still facing the hero.
            _talkPartner = person;
            _talking = true;
            person.Walking = false;
            person.Speed = 0f;
            try
            {
                // Possession is exited so the hero stops being controlled during the dialogue. A
                // failure is only logged, and the talk still counts as begun.
                CameraAbilityPossess possess = TabsAdapter.Possession;
                if (possess != null && possess.IsPossessing) possess.ExitUnit();
            }
            catch (Exception e)
            {
                _plugin.Log.LogWarning("[town] letting go of your hero to talk: " + e.Message);
            }
            return true;
        }

        /// <summary>After the dialogue closes the partner lingers a moment, then goes back to
        /// what they were doing.</summary>
        public void TownConversationEnded()
        {
            // Extra calls after the conversation has ended do nothing.
            if (!_talking) return;
            _talking = false;
            // The partner waits 1.5 seconds before going back to a post or stroll.
            if (_talkPartner != null) _talkPartner.IdleUntil = BattleSeconds + 1.5f;
            _talkPartner = null;
            _talkTarget = null;
            TownTalkTargetName = "";
            _nextPossessionCheck = 0f;
            // The next talk scan waits 0.6 seconds, so the same person is not offered again at
            // once.
            _nextTalkScan = BattleSeconds + 0.6f;
        }

        private void FaceTalker(TownPerson person, Vector3 position)
        {
            person.Speed = 0f;
            Unit him = TournamentHeroUnit;
            // The partner is held still even when no hero unit exists; their facing is only
            // updated when the hero is found.
            if (him == null) return;
            Vector3 to = TabsAdapter.Position(him) - position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) person.Look = to.normalized;
        }

        private bool IsTalkingHero(Landfall.TABS.AI.UnitAPI api)
        {
            if (!_talking) return false;
            Unit him = TournamentHeroUnit;
            // Units are matched by UnitAPI instance id, the same key _townPeopleByApi uses.
            return him != null && him.api != null && him.api.GetInstanceID() == api.GetInstanceID();
        }

        private bool TalkingHeroLook(Landfall.TABS.AI.UnitAPI api, ref Vector3 direction)
        {
            // Returns true even when the two stand too close to give a direction, so TownLook
            // stops here and does not fall through to townsperson logic.
            if (!IsTalkingHero(api) || _talkPartner?.Unit == null) return false;
            Vector3 to = TabsAdapter.Position(_talkPartner.Unit) - TabsAdapter.Position(TournamentHeroUnit);
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) direction = to.normalized;
            return true;
        }

        public bool IsTownVisit => Plan.Encounter.Kind == EncounterKind.TownVisit;
        /// <summary>
        /// Attacks are blocked on a town visit during the placing, deploying and fighting phases.
        /// </summary>
        public bool BlockAttacks => IsTownVisit &&
            (Phase == BattlePhase.Fighting || Phase == BattlePhase.Placing || Phase == BattlePhase.Deploying);

        public bool InKeep { get; private set; }
        public bool AtShutKeepDoor { get; private set; }

        private List<FieldZone> BuildTownField()
        {
            // Only the one supported map can host a town; any other map throws before anything is
            // built.
            if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1")
                throw new InvalidOperationException("The town needs the supported battle map.");

            string[] parts = Mission.Split(':');
            // For an execution, the settlement id is read from the fourth field of the mission
            // string, when there is one; a ceremony ("ceremony:<kind>:<settlement>") is staged in
            // its own settlement, which the party need not be inside.
            string settlementId = IsExecution && parts.Length > 3
                ? parts[3]
                : parts[0] == "ceremony" && parts.Length > 2 ? parts[2]
                : _campaign.State.PlayerParty?.CurrentSettlementId ?? "";
            // An unknown or empty settlement id throws, and nothing has been created at that
            // point.
            Settlement town = _campaign.State.Settlements.Get(settlementId);
            if (town == null)
                throw new InvalidOperationException("You are no longer in a town or castle.");

            _townCastle = town.Type == SettlementType.Castle;
            TownName = town.Name;
            // Everything built for the visit hangs under this root, placed at TownOrigin.
            _townRoot = new GameObject("Bannerlord town visit");
            _townRoot.transform.position = TownOrigin;
            int groundLayer = LayerMask.NameToLayer("Ground");
            if (groundLayer >= 0) _townRoot.layer = groundLayer;

            string culture = town.CultureId ?? "";
            TownBuildOptions options = new TownBuildOptions
            {
                Castle = _townCastle,
                Style = culture == "viking" || culture == "tribal" ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle,
                Snow = culture == "viking",
                Seed = StableSeed(town.Id),
            };
            Clan owner = _campaign.State.Clans.Get(town.OwnerClanId);
            // The owner clan's colour is used for the banner only when the clan exists and its
            // colour parses as an HTML colour string.
            if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out Color banner))
                options.BannerColor = banner;

            _townGeometry = new SiegeBattleGeometry();
            _townGeometry.BuildTown(_townRoot.transform, null, options);
            // The geometry and keep door are set up before PrepareMission and AssignTownPeople,
            // which read the walk grid, posts and keep. People are seeded from the same settlement
            // seed as the layout.
            _townGeometry.SetKeepDoor(KeepOpenToYou() ? 1f : 0f);
            PrepareMission(town);
            AssignTownPeople(options.Seed);

            int mapLayer = LayerMask.NameToLayer("Map");
            // Ground colliders move to the Map layer only when that layer exists and collides with
            // both layer 0 and layer 14.
            if (mapLayer >= 0 && !Physics.GetIgnoreLayerCollision(0, mapLayer) && !Physics.GetIgnoreLayerCollision(14, mapLayer))
            {
                foreach (Collider collider in _townGeometry.GroundColliders)
                {
                    if (collider != null) collider.gameObject.layer = mapLayer;
                }
            }
            // Pushes the new transforms and layers into physics, so queries made after this point
            // see the town's colliders.
            Physics.SyncTransforms();

            // The navigation area's half extent is the layout radius less 3 units.
            float half = TownLayout.Radius(_townCastle) - 3f;
            _townNavigation = ArenaNavigation.Create(TownOrigin, half, half);
            _townSettings = SiegeSceneSettings.Create(TownOrigin, _townRoot.transform, true);
            MapName = town.Name;
            ZoneReport = (_townCastle ? "Castle" : "Town") + " visit (" +
                (options.Style == SiegeStyle.StoneCastle ? "stone" : "timber") +
                (options.Snow ? ", winter" : "") + "). " + _townNavigation.Report;

            // The attacker zone sits at the gate arrival point and the defender zone in the pen,
            // where hidden people are also spawned.
            return new List<FieldZone>
            {
                new FieldZone
                {
                    Id = "town-gate",
                    Side = BattleSide.Attacker,
                    Center = TownOrigin + TownLayout.Arrival(_townCastle) + new Vector3(0f, 0.05f, 0f),
                    Forward = Vector3.forward,
                    Direction = "the gate",
                    Searched = false,
                },
                new FieldZone
                {
                    Id = "town-watch",
                    Side = BattleSide.Defender,
                    Center = TownOrigin + TownLayout.Pen + new Vector3(0f, 0.05f, 0f),
                    Forward = Vector3.back,
                    Direction = "out of sight",
                    Searched = false,
                },
            };
        }

        /// <summary>
        /// A 17/31 polynomial hash over the id's characters that wraps on overflow, masked to
        /// 0–32767 so the seed is never negative. For example, "a" gives 17 × 31 + 97 = 624, and
        /// null or empty gives 17.
        /// </summary>
        private static int StableSeed(string id)
        {
            int hash = 17;
            string text = id ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                hash = hash * 31 + text[i];
            }
            return hash & 32767;
        }
    }
}
