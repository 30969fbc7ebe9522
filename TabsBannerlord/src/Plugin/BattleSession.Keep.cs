using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        /// <summary>Logs scenery hidden from other scenes and anything else still drawn over the built field.</summary>
        private void LogFieldIntruders()
        {
            // The scan is diagnostic only, so any failure is logged as a warning and never stops
            // the camera from being framed.
            try
            {
                if (_fieldSettings != null && _fieldSettings.HiddenElsewhere.Count > 0)
                    _plugin.Log.LogInfo("[field] hid scenery from other loaded scenes: " + string.Join(", ", _fieldSettings.HiddenElsewhere));
                // Renderers still drawn that are not ours, not UI and not part of a unit.
                var ui = LayerMask.NameToLayer("UI");
                var found = new List<string>();
                foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    // Our own field, UI-layer objects and unit parts are expected to be drawn and
                    // are not intruders.
                    if (renderer.transform.IsChildOf(_fieldRoot.transform) || renderer.gameObject.layer == ui) continue;
                    if (renderer.GetComponentInParent<Unit>() != null) continue;
                    if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    // Only what is near the field: not far below it and within 400 m of its centre.
                    var b = renderer.bounds;
                    // Only renderers that reach at least 20 m below the field origin and whose
                    // centre lies within 400 m of it on both x and z are kept. Anything outside
                    // that box is taken as not drawn over the battlefield.
                    if (b.max.y < FieldOrigin.y - 20f || Math.Abs(b.center.x - FieldOrigin.x) > 400f || Math.Abs(b.center.z - FieldOrigin.z) > 400f) continue;
                    var path = renderer.name;
                    // The hierarchy path is built parent by parent and stops growing once it
                    // passes 160 characters, so deep hierarchies cannot flood the log line.
                    for (var p = renderer.transform.parent; p != null && path.Length < 160; p = p.parent) path = p.name + "/" + path;
                    found.Add(renderer.GetType().Name + " '" + path + "' in " + renderer.gameObject.scene.name + " at " + b.center.ToString("F0") + " size " + b.size.ToString("F0")
                        + " shader " + (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name : "none"));
                    // At most 15 intruders are listed, so a crowded scene gives one bounded log
                    // line.
                    if (found.Count >= 15) break;
                }
                if (found.Count > 0) _plugin.Log.LogInfo("[field] other objects drawn over the battlefield: " + string.Join("; ", found));
            }
            catch (Exception ex) { _plugin.Log.LogWarning("[field] intruder scan: " + ex.Message); }
        }

        /// <summary>Places the planning camera behind the player's zone of the built field, looking toward the field's
        /// centre, and makes that the camera's starting position.</summary>
        private void FrameFieldCamera()
        {
            if (!IsBuiltField || _fieldRoot == null) return;
            LogFieldIntruders();
            var cam = TabsAdapter.Mode?.PlacementCamera; if (cam == null) return;
            // Attackers' camera sits toward -z and defenders' toward +z, behind their own zone.
            var outward = Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker ? -1f : 1f;
            var watched = FieldOrigin + _fieldGeometry.FieldZoneCenter(Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker);
            var offset = new Vector3(0f, 32f, outward * 42f);
            var pos = watched + offset;
            cam.transform.position = pos;
            // The target is the field centre lifted to the watched zone's height. The 32 m rise of
            // the camera therefore alone sets how steeply it looks down.
            cam.transform.rotation = Quaternion.LookRotation(FieldOrigin + new Vector3(0f, watched.y - FieldOrigin.y, 0f) - pos);
            var movement = cam.GetComponent<CameraMovement>();
            // Leftover velocity would drift the camera away from the pose just set.
            if (movement != null) movement.Velocity = Vector3.zero;
            // These private camera fields hold the pose the camera resets to. Setting them makes a
            // reset return here. A field that cannot be found gives null and is skipped.
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "placementDefaultPos")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(cam, cam.transform.rotation);
        }

        private void ReleaseField()
        {
            // The finally block makes sure the settings, geometry and root are still released when
            // disposing the navigation throws.
            try { _fieldNavigation?.Dispose(); }
            finally
            {
                _fieldNavigation = null;
                _fieldSettings?.Dispose();
                _fieldSettings = null;
                _fieldGeometry?.Dispose();
                _fieldGeometry = null;
                // Destroy takes effect later, so the root is deactivated first to vanish from
                // physics and rendering at once.
                if (_fieldRoot != null) { _fieldRoot.SetActive(false); UnityEngine.Object.Destroy(_fieldRoot); _fieldRoot = null; }
            }
        }

        // ----- the keep of a settlement -----
        //
        // A keep battle builds the besieged settlement's town and fights inside its keep: the attackers before
        // the keep door, the defenders in the great hall.

        /// <summary>Whether the encounter is being fought in the keep of a settlement rather than at its gates.</summary>
        public bool IsKeepBattle => Plan.Encounter.Kind == EncounterKind.Siege && Plan.Encounter.IsKeepBattle;

        private List<FieldZone> BuildKeepField()
        {
            // The keep is only built for this one map id; any other map, or none, is refused.
            if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1")
                throw new InvalidOperationException("The keep needs the supported battle map.");
            var siege = _campaign.State.Sieges.FirstOrDefault(x => x.Id == Plan.Encounter.SiegeId)
                        ?? throw new InvalidOperationException("The besieged settlement is gone.");
            var town = _campaign.State.Settlements.Get(siege.SettlementId)
                       ?? throw new InvalidOperationException("The besieged settlement is gone.");
            _townCastle = town.Type == SettlementType.Castle;
            TownName = town.Name;
            _townRoot = new GameObject("Bannerlord keep battle");
            _townRoot.transform.position = TownOrigin;
            // NameToLayer gives -1 for an unknown layer, so the layer is set only when "Ground"
            // exists.
            var ground = LayerMask.NameToLayer("Ground"); if (ground >= 0) _townRoot.layer = ground;
            var culture = town.CultureId ?? "";
            var options = new TownBuildOptions { Castle = _townCastle, Style = culture == "viking" || culture == "tribal" ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle,
                Snow = culture == "viking", Seed = StableSeed(town.Id) };
            var clan = _campaign.State.Clans.Get(town.OwnerClanId);
            if (clan != null && ColorUtility.TryParseHtmlString(clan.Color, out var c)) options.BannerColor = c;
            _townGeometry = new SiegeBattleGeometry();
            _townGeometry.BuildTown(_townRoot.transform, null, options);
            if (!_townGeometry.HasKeepHall) throw new InvalidOperationException(town.Name + " has no keep to fight in.");
            _townGeometry.SetKeepDoor(1f);
            _townGeometry.SetKeepLightsEnabled(true);
            // The town's ground goes on the map layer where that layer collides with layers 0 and 14.
            var mapLayer = LayerMask.NameToLayer("Map");
            // Ground colliders move to the "Map" layer only if that layer collides with layers 0
            // and 14; otherwise they keep their own layer.
            if (mapLayer >= 0 && !Physics.GetIgnoreLayerCollision(0, mapLayer)
                && !Physics.GetIgnoreLayerCollision(14, mapLayer))
                foreach (var collider in _townGeometry.GroundColliders)
                    if (collider != null) collider.gameObject.layer = mapLayer;
            // Colliders were just placed and re-layered, so transforms are synced before the
            // navigation build and ground queries read them.
            Physics.SyncTransforms();
            // The navigation area stops 3 m inside the town radius.
            var half = TownLayout.Radius(_townCastle) - 3f;
            _townNavigation = ArenaNavigation.Create(TownOrigin, half, half);
            _townSettings = SiegeSceneSettings.Create(TownOrigin, _townRoot.transform, Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker);
            // Slots and steering from an earlier keep battle must not block or steer this one.
            _keepSpawnPoints.Clear(); ResetKeepSteering();
            MapName = "The keep of " + town.Name;
            ZoneReport = "Keep battle in " + town.Name + " (" + (options.Style == SiegeStyle.StoneCastle ? "stone" : "timber") + (options.Snow ? ", winter" : "") + "). " + _townNavigation.Report;
            var hall = _townGeometry.KeepHallRect;
            var zones = new List<FieldZone>
            {
                new() { Id = "keep-door", Side = TabsBannerlord.Core.Battle.BattleSide.Attacker, Center = TownOrigin + _townGeometry.KeepDoorFront + new Vector3(0f, 0.05f, -6f),
                    Forward = Vector3.forward, Direction = "the keep door", Searched = false },
                new() { Id = "keep-hall", Side = TabsBannerlord.Core.Battle.BattleSide.Defender, Center = TownOrigin + new Vector3(hall.CenterX, 0.05f, hall.CenterZ),
                    Forward = Vector3.back, Direction = "the great hall", Searched = false },
            };
            return zones;
        }

        /// <summary>A free spawn slot in the keep: attackers in rows before the keep door, defenders in rows inside the
        /// great hall, each clear of the slots already given out.</summary>
        private Vector3 KeepSlot(FieldZone zone, TabsBannerlord.Core.Battle.Combatant c, bool reinforcement)
        {
            var g = _townGeometry; var grid = g.TownWalk;
            var stagger = Spacing(c) * 0.5f;
            // The row and column step is at least 1.3 m. For example, a spacing of 2 gives stagger
            // 1 and step max(1.3, 2.25) = 2.25.
            var along = Mathf.Max(1.3f, stagger * 2f + 0.25f);
            var hall = g.KeepHallRect; var door = g.KeepDoorFront;
            var towardZ = c.Side == TabsBannerlord.Core.Battle.BattleSide.Defender;
            for (var row = 0; row < 40; row++)
            {
                var depth = towardZ ? (reinforcement ? hall.MaxZ - ReachHeight - row * along : hall.MinZ + 4.5f + row * along)
                    : door.z - (reinforcement ? 12f : WedgedSeconds) - row * along;
                // Defender rows outside the usable depth of the hall are skipped rather than
                // clamped.
                if (towardZ && (depth > hall.MaxZ - 1f || depth < hall.MinZ + HoldFireDefence)) continue;
                for (var k = 0; k < 41; k++)
                {
                    // Columns fan out from the door line alternately. With a step of 1.3, k = 0..4
                    // gives offsets 0, -1.3, +1.3, -2.6, +2.6.
                    var x = door.x + (k == 0 ? 0f : (k + 1) / 2 * along * (k % 2 == 1 ? -1f : 1f));
                    // Defenders stay at least 1 m inside the hall's side walls.
                    if (towardZ && (x < hall.MinX + 1f || x > hall.MaxX - 1f)) continue;
                    if (!towardZ && Math.Abs(x - door.x) > ShoutRange) continue;
                    var local = new Vector3(x, 0f, depth);
                    if (grid != null && !grid.Clear(local)) continue;
                    // Attackers are never placed inside the keep itself.
                    if (!towardZ && g.InsideKeep(local)) continue;
                    var p = TownOrigin + local + new Vector3(0f, 0.05f, 0f);
                    if (KeepSlotTaken(c, p, stagger, reinforcement)) continue;
                    // When ground is found below, the slot is moved onto it; otherwise the point 5
                    // cm above the town plane is kept.
                    if (TabsAdapter.GroundBelow(p, LockpickSeconds, out var ground)) p = ground;
                    // The slot is recorded so later calls keep clear of it.
                    _keepSpawnPoints[c.Id] = p;
                    return p;
                }
            }
            // When all 40 rows of 41 columns are taken or blocked, the zone centre is returned. It
            // is not recorded, so several units can share it.
            return zone.Center;
        }

        private bool KeepSlotTaken(TabsBannerlord.Core.Battle.Combatant c, Vector3 point, float radius, bool reinforcement)
        {
            foreach (var kv in _keepSpawnPoints)
                if (kv.Key != c.Id)
                {
                    // A reinforcement may take the slot of a unit already down.
                    if (reinforcement && _units.TryGetValue(kv.Key, out var claimed) && TabsAdapter.IsDown(claimed)) continue;
                    var other = Manifest.Get(kv.Key);
                    var d = kv.Value - point; d.y = 0f;
                    // Two slots clash when they are closer than the two half-spacings plus 0.3 m;
                    // an unknown unit counts as 1 m. For example, radii 1 and 1 give 2.3 m,
                    // compared squared as 5.29.
                    if (d.sqrMagnitude < (radius + (other == null ? 1f : Spacing(other) * 0.5f) + 0.3f) * (radius + (other == null ? 1f : Spacing(other) * 0.5f) + 0.3f)) return true;
                }
            // The first deployment checks only slots given out. Reinforcements also keep clear of
            // every living actor.
            if (!reinforcement) return false;
            foreach (var kv in _actors)
            {
                if (TabsAdapter.IsDown(kv.Value)) continue;
                var p = TabsAdapter.Position(kv.Value);
                var d = p - point; d.y = 0f;
                // Enemies must be at least 6 m away (36 is 6 squared). Allies only need the usual
                // spacing gap.
                if (_actorOwners[kv.Key].Side != c.Side ? d.sqrMagnitude < 36f
                    : d.sqrMagnitude < (radius + Spacing(_actorOwners[kv.Key]) * 0.5f + 0.3f) * (radius + Spacing(_actorOwners[kv.Key]) * 0.5f + 0.3f))
                    return true;
            }
            return false;
        }

        /// <summary>Where the player's side falls back to in the keep: well before the keep door, or the far end of the hall.</summary>
        private Vector3 KeepRetreatPoint()
        {
            var g = _townGeometry;
            var local = Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker
                ? g.KeepDoorFront + new Vector3(0f, 0f, -30f)
                : new Vector3(g.KeepHallRect.CenterX, 0f, g.KeepHallRect.MaxZ - 2f);
            var p = TownOrigin + local + new Vector3(0f, 0.05f, 0f);
            // The fallback point is snapped to the ground when ground is found below it.
            return TabsAdapter.GroundBelow(p, LockpickSeconds, out var ground) ? ground : p;
        }

        /// <summary>The keep, framed from the player's side: from before the door toward it, or from the far end of the
        /// hall toward the keep entrance.</summary>
        private void FrameKeepCamera()
        {
            var cam = TabsAdapter.Mode?.PlacementCamera; if (cam == null || _townGeometry == null) return;
            var g = _townGeometry;
            Vector3 pos, watch;
            if (Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker)
            {
                pos = TownOrigin + g.KeepDoorFront + new Vector3(0f, 7f, -15f);
                watch = TownOrigin + g.KeepDoorFront + new Vector3(0f, LockpickSeconds, 5f);
            }
            else
            {
                var hall = g.KeepHallRect;
                pos = TownOrigin + new Vector3(hall.CenterX, 4.5f, hall.MaxZ - WedgedSeconds);
                watch = TownOrigin + g.KeepEntrance + new Vector3(0f, 1.4f, 0f);
            }
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(watch - pos);
            var movement = cam.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "placementDefaultPos")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(cam, cam.transform.rotation);
        }

        private void ResetKeepSteering()
        {
            _keepApiActors.Clear(); _keepSteer.Clear();
            _keepSides[0].Clear(); _keepSides[1].Clear();
            _nextKeepScan = 0f;
        }

        /// <summary>Every half second: which unit API belongs to which actor, and where each side's living men stand.</summary>
        private void UpdateKeepBattle()
        {
            if (!IsKeepBattle || !Fighting || BattleSeconds < _nextKeepScan) return;
            _nextKeepScan = BattleSeconds + 0.5f;
            _keepSides[0].Clear(); _keepSides[1].Clear();
            foreach (var actor in _actors)
            {
                if (actor.Value == null || TabsAdapter.IsDown(actor.Value) || !_actorOwners.TryGetValue(actor.Key, out var owner)) continue;
                if (actor.Value.api != null) _keepApiActors[actor.Value.api.GetInstanceID()] = actor.Key;
                _keepSides[(int)owner.Side].Add(TabsAdapter.Position(actor.Value));
            }
        }

        /// <summary>This frame's keep steering of a unit, or null when it is not one of the battle's standing actors. A unit is
        /// redirected while the keep's walls stand between it and the nearest enemy; it then heads for the next waypoint.</summary>
        private KeepSteer KeepSteerFor(Landfall.TABS.AI.UnitAPI api)
        {
            if (api == null || !_keepApiActors.TryGetValue(api.GetInstanceID(), out var actorId) || !_actors.TryGetValue(actorId, out var unit)
                || TabsAdapter.IsDown(unit) || !_actorOwners.TryGetValue(actorId, out var c)) return null;
            // The first target pick is spread over a second so units spawned together do not all search on one frame.
            if (!_keepSteer.TryGetValue(actorId, out var s)) _keepSteer[actorId] = s = new KeepSteer { NextTarget = BattleSeconds + UnityEngine.Random.value };
            // Look and speed ask for the same unit in one frame; the second call reuses the first answer.
            if (s.Frame == Time.frameCount) return s;
            s.Frame = Time.frameCount;
            s.Redirected = false;
            // Possessed units and units under a player order keep their own way.
            if (api.IsPossessed || Orders.HasOverride(api)) return s;
            var p = TabsAdapter.Position(unit);
            if (BattleSeconds >= s.NextTarget || !s.HasTarget)
            {
                s.NextTarget = BattleSeconds + 1f;
                s.HasTarget = false;
                var best = float.MaxValue;
                foreach (var e in _keepSides[c.Side == TabsBannerlord.Core.Battle.BattleSide.Attacker ? 1 : 0])
                {
                    var d = (e - p).sqrMagnitude;
                    if (d < best) { best = d; s.Target = e; s.HasTarget = true; }
                }
            }
            if (!s.HasTarget) return s;
            // Only a detour redirects: where the waypoint is the target itself the game's own AI walks straight there.
            var waypoint = KeepWaypoint(p, s.Target);
            var way = waypoint - p; way.y = 0f;
            var off = waypoint - s.Target; off.y = 0f;
            s.Redirected = off.sqrMagnitude > 0.01f && way.sqrMagnitude > 0.01f;
            if (s.Redirected) s.Direction = way.normalized;
            return s;
        }

        /// <summary>A unit redirected in the keep looks along its steering direction.</summary>
        internal void KeepLook(Landfall.TABS.AI.UnitAPI api, ref Vector3 direction)
        {
            // Only redirected units are overridden; for others the direction is left as the game
            // set it.
            var s = KeepSteerFor(api); if (s != null && s.Redirected) direction = s.Direction;
        }

        /// <summary>A unit redirected in the keep moves at full speed.</summary>
        internal void KeepSpeed(Landfall.TABS.AI.UnitAPI api, ref float speed)
        {
            var s = KeepSteerFor(api); if (s != null && s.Redirected) speed = 1f;
        }

        /// <summary>The next point on the way from <paramref name="from"/> to <paramref name="goal"/> around the keep:
        /// the goal itself where nothing is in the way, otherwise a corner of the keep or a point in line with its door.</summary>
        internal Vector3 KeepWaypoint(Vector3 from, Vector3 goal)
        {
            // Waypoints keep the mover's own height, since only x and z are steered.
            Vector3 World(float x, float z) => new(TownOrigin.x + x, from.y, TownOrigin.z + z);
            var g = _townGeometry; if (g == null || !g.HasKeepHall) return goal;
            var a = from - TownOrigin; var b = goal - TownOrigin;
            var outer = g.KeepOuterRect; var hall = g.KeepHallRect;
            // The door opening is narrowed by 0.4 m, but never below 0.4 m. For example, a half
            // width of 1.5 gives 1.1.
            var doorX = g.KeepDoorFront.x; var doorHalf = Mathf.Max(0.4f, g.KeepDoorHalf - 0.4f);
            var fromOut = outer.Contains(a.x, a.z); var goalOut = outer.Contains(b.x, b.z);
            // When both points are on the same side of the keep wall, both inside means the goal
            // is taken directly. Both outside also goes straight unless the line crosses the
            // enlarged keep.
            if (fromOut == goalOut)
            {
                // The rectangle is enlarged before the crossing test, so paths brushing the wall
                // also count as crossing.
                if (fromOut || !CrossesKeep(a, b, outer.Expanded(LiftThreshold))) return goal;
                // The keep is in the way: of the corners reachable in a straight line, the one giving the shortest way.
                var corners = new[] { new Vector3(outer.MinX - 1.8f, 0f, outer.MinZ - 1.8f), new Vector3(outer.MaxX + 1.8f, 0f, outer.MinZ - 1.8f),
                                      new Vector3(outer.MinX - 1.8f, 0f, outer.MaxZ + 1.8f), new Vector3(outer.MaxX + 1.8f, 0f, outer.MaxZ + 1.8f) };
                // If no corner is reachable in a straight line, the goal itself is returned.
                Vector3 best = goal; var bestLength = float.MaxValue;
                foreach (var c in corners)
                    if (!CrossesKeep(a, c, outer.Expanded(LiftThreshold)))
                    {
                        // Each candidate is scored by the two-leg horizontal length, start to
                        // corner to goal.
                        var length = Flat(c - a) + Flat(b - c);
                        if (length < bestLength) { bestLength = length; best = World(c.x, c.z); }
                    }
                return best;
            }
            var throughDoor = Math.Abs(a.x - doorX) < doorHalf;
            // A unit leaving the keep first lines up with the door. Once it is outside, it heads
            // to the door front, or round a front corner when it is off the door line.
            if (!fromOut)
            {
                if (throughDoor && a.z > outer.MinZ - 3f) return World(doorX, hall.MinZ + ReachHeight);
                if (a.z < outer.MinZ - 0.5f) return World(doorX, outer.MinZ - 1.6f);
                return World(a.x < doorX ? outer.MinX - 1.8f : outer.MaxX + 1.8f, outer.MinZ - Touching);
            }
            // A unit entering the keep goes to the door front first, then to a point just inside
            // the hall in line with the door.
            if (throughDoor && a.z < hall.MinZ + 1.6f) return World(doorX, outer.MinZ - Touching);
            return World(doorX, hall.MinZ + 0.9f);
        }

        /// <summary>The horizontal length of a vector.</summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>Whether a straight line between two points in the keep crosses a ground rectangle.</summary>
        private static bool CrossesKeep(Vector3 a, Vector3 b, SiegeRect r)
        {
            const int steps = 16;
            for (var i = 1; i < steps; i++)
            {
                var p = Vector3.Lerp(a, b, i / ShoutRange);
                if (r.Contains(p.x, p.z)) return true;
            }
            return false;
        }

        // ----- battle lighting -----
        //
        // The campaign clock's hour sets the light of a field or siege battle; lamps stand at the scene's lamp spots.

        private void ApplyBattleLighting()
        {
            if (IsTournament || IsTownVisit || IsKeepBattle) return;
            // Without a campaign clock the lighting uses minute 720.
            var minute = _campaign?.State?.Clock?.Minute ?? 720L;
            var tod = DayNight.TimeOfDay(minute);
            // The label is the hour and minute, e.g. a time of day of 390 shows as "06:30".
            var label = (tod / 60).ToString("00") + ":" + (tod % 60).ToString("00") + " " + DayNight.Phase(minute).ToLowerInvariant();
            try
            {
                var spots = IsBuiltField && _fieldGeometry != null ? _fieldGeometry.FieldLampSpots().Select(p => FieldOrigin + p).ToList()
                    : IsSiegeBattle && _siegeRoot != null ? SiegeLampSpots().Select(p => SiegeOrigin + p).ToList()
                    : new List<Vector3>();
                var scene = _fieldRoot != null ? _fieldRoot.transform : (_siegeRoot != null ? _siegeRoot.transform : null);
                // The hour is passed as a fraction, e.g. 390 minutes gives 6.5. Siege battles get
                // 0.55 for the last argument, other battles 0.
                _lighting = BattleLighting.Apply(tod / 60f, (float)DayNight.Daylight(minute), spots, scene, label + (IsSiegeBattle ? " (siege)" : ""), IsSiegeBattle ? 0.55f : 0f);
                // A null result from Apply leaves the map's own lighting, and the report says so.
                LightingReport = _lighting?.Report ?? label + ": daylight (the map's own lighting)";
                _plugin.Log.LogInfo("[lighting] " + LightingReport);
            }
            catch (Exception ex) { _plugin.Log.LogWarning("[lighting] " + label + ": " + ex); ReleaseBattleLighting(); }
        }

        /// <summary>Lamp spots in the siege scene's own coordinates: either side of the gate, on the flank towers and
        /// over the wall stairs.</summary>
        internal static IEnumerable<Vector3> SiegeLampSpots()
        {
            foreach (var sx in new[] { -1f, 1f })
                yield return new Vector3(sx * 6.2f, SightRange, -4.6f);
            foreach (var sp in SiegeLayout.FlankTowers())
                yield return new Vector3(sp.x, 11.5f, sp.z - sp.y - 0.9f);
            foreach (var x in SiegeLayout.StairXs)
                yield return new Vector3(x, 10.2f, 3.7f);
        }

        private void ReleaseBattleLighting()
        {
            // A failure to restore lighting is logged, and the reference is cleared either way.
            try { _lighting?.Dispose(); }
            catch (Exception ex) { _plugin.Log.LogWarning("[lighting] restore: " + ex.Message); }
            _lighting = null;
        }

        // ----- a battle scene from a mod -----
        //
        // A map whose prefab comes from a mod is fought on that prefab, with the zones its markers name where it
        // has them. A prefab that cannot be found is reported.

        public bool IsModScene => Plan.Map != null && !string.IsNullOrEmpty(Plan.Map.Prefab)
            && !IsSiegeBattle && !IsKeepBattle && !IsTournament && !IsTownVisit && !IsBuiltField;

        private List<FieldZone> BuildModScene()
        {
            var prefab = ModRegistry.Model(new[] { Plan.Map.Prefab });
            if (prefab == null) throw new InvalidOperationException("The battle scene '" + Plan.Map.Prefab + "' of " + Plan.Map.Name + " is not in any mod that is on.");
            _modSceneRoot = new GameObject("Bannerlord mod battlefield " + Plan.Map.Id);
            _modSceneRoot.transform.position = FieldOrigin;
            var ground = LayerMask.NameToLayer("Ground"); if (ground >= 0) _modSceneRoot.layer = ground;
            var instance = UnityEngine.Object.Instantiate(prefab, _modSceneRoot.transform, false);
            instance.transform.localPosition = Vector3.zero;
            instance.SetActive(true);
            _modScene = new ModBattleScene(_modSceneRoot.transform, instance.transform);
            var collision = LayerMask.NameToLayer("Map");
            // The mod scene's collision layer is "Map" only when that layer collides with layers 0
            // and 14; otherwise it falls back to the ground layer.
            var mapOwned = collision >= 0 && !Physics.GetIgnoreLayerCollision(0, collision) && !Physics.GetIgnoreLayerCollision(14, collision) ? collision : ground;
            _modScene.Prepare(ground, mapOwned);
            Physics.SyncTransforms();
            var scene = _modScene;
            // The lambda captures a local copy, so later changes to the field do not affect the
            // navigation callback.
            _modSceneNavigation = ArenaNavigation.Create(FieldOrigin, margin => scene.NavMesh(margin), "Mod battlefield");
            _modSceneSettings = SiegeSceneSettings.Create(FieldOrigin, _modSceneRoot.transform, Plan.PlayerSide == TabsBannerlord.Core.Battle.BattleSide.Attacker);
            MapName = Plan.Map.Name;
            ZoneReport = _modScene.Report + " " + _modSceneNavigation.Report;
            var zones = new List<FieldZone>();
            foreach (var side in new[] { TabsBannerlord.Core.Battle.BattleSide.Attacker, TabsBannerlord.Core.Battle.BattleSide.Defender })
            {
                var attacker = side == TabsBannerlord.Core.Battle.BattleSide.Attacker;
                var name = attacker ? "the south" : "the north";
                var markers = _modScene.Markers(attacker ? "AttackerZone" : "DefenderZone");
                if (markers.Count == 0)
                {
                    // Without markers a side gets a main zone 30 m from the centre and a flank zone either side where the ground is level enough.
                    var forward = attacker ? Vector3.forward : Vector3.back;
                    // The main zone is set 30 m south of the centre for attackers and 30 m north
                    // for defenders, placed on the scene's ground.
                    var center = _modScene.GroundAt(FieldOrigin + new Vector3(0f, 0f, attacker ? -30f : 30f)) + new Vector3(0f, 0.05f, 0f);
                    zones.Add(new FieldZone { Id = side + "-main", Side = side, Center = center, Forward = forward, Direction = name, Searched = false });
                    var across = Vector3.Cross(Vector3.up, forward);
                    foreach (var (label, sign) in new[] { ("left", -1f), ("right", 1f) })
                    {
                        // A flank lies 18 m to the side and 6 m behind the main zone. It is
                        // dropped when no ground is found there or the ground is 4 m or more above
                        // or below the main zone.
                        if (!TabsAdapter.Ground(center + across * sign * 18f - forward * 6f, out var flank) || Math.Abs(flank.y - center.y) >= 4f) continue;
                        zones.Add(new FieldZone { Id = side + "-" + label, Side = side, Center = flank, Forward = forward, Direction = name + " (" + label + " flank)", Searched = false });
                    }
                    continue;
                }
                for (var i = 0; i < markers.Count; i++)
                {
                    var marker = markers[i];
                    var forward = Vector3.ProjectOnPlane(marker.forward, Vector3.up);
                    // A marker pointing almost straight up or down has no usable horizontal
                    // direction, so the side's default facing is used.
                    if (forward.sqrMagnitude < 0.01f) forward = attacker ? Vector3.forward : Vector3.back;
                    // The first marker of a side becomes its main zone; the others are numbered
                    // from 1.
                    zones.Add(new FieldZone { Id = side + (i == 0 ? "-main" : "-" + i), Side = side, Center = _modScene.GroundAt(marker.position) + new Vector3(0f, 0.05f, 0f),
                        Forward = forward.normalized, Direction = name + (i == 0 ? "" : " (" + marker.name + ")"), Searched = false });
                }
            }
            _plugin.Log.LogInfo("[mod scene] " + Plan.Map.Id + ": " + ZoneReport);
            return zones;
        }

        private void FrameModSceneCamera()
        {
            if (!IsModScene || _modSceneRoot == null) return;
            var cam = TabsAdapter.Mode?.PlacementCamera;
            // The first zone of the player's side is framed, which is the main zone as the zones
            // are built.
            var zone = _zones?.FirstOrDefault(z => z.Side == Plan.PlayerSide);
            if (cam == null || zone == null) return;
            // The camera sits 42 m behind the zone and 32 m up, looking at a point 30 m ahead of
            // it.
            var pos = zone.Center - zone.Forward * 42f + new Vector3(0f, 32f, 0f);
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(zone.Center + zone.Forward * 30f - pos);
            var movement = cam.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "placementDefaultPos")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(cam, pos);
            AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(cam, cam.transform.rotation);
        }

        private void ReleaseModScene()
        {
            try { _modSceneNavigation?.Dispose(); }
            finally
            {
                _modSceneNavigation = null;
                _modSceneSettings?.Dispose();
                _modSceneSettings = null;
                _modScene?.Dispose();
                _modScene = null;
                if (_modSceneRoot != null) { _modSceneRoot.SetActive(false); UnityEngine.Object.Destroy(_modSceneRoot); _modSceneRoot = null; }
            }
        }
    }
}
