/*
 * Builds the fortified siege battlefield for a battle session and runs its machinery during the
 * fight. BuildSiegeField reads the campaign's siege works and settlement to choose breaches,
 * towers, ram, artillery, style and banner colour. It then creates geometry, navigation, engines
 * and assault state, wires engine events into navigation and the log, and returns six deployment
 * zones. SiegeSlot and TryWallArcherSlot place troops and record each claimed point in
 * _siegeSpawnPoints so that later placements avoid it. UpdateSiege advances the gate assault and
 * engines every frame and runs climbing, unsticking and the parapet-layer check on their own
 * timers, while FixedUpdate drives tower motion on the physics step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin;

internal sealed partial class BattleSession
{
    /// <summary>
    /// Status line for the engines, or empty before the field is built. Example: "Ram 45% ▲ · W
    /// tower docked · Ladders 2/4", where ▲ marks an engine with positive speed.
    /// </summary>
    public string SiegeEngineSummary
    {
        get
        {
            if (_siegeEngines == null) return "";
            var parts = new List<string>();
            // Ram text is dropped once the gate is open; a ram progress of 0.45 prints as "Ram
            // 45%".
            if (_siegeEngines.HasRam && !SiegeGateOpen)
                parts.Add(_siegeEngines.RamDocked ? "Ram at gate" : $"Ram {_siegeEngines.RamProgress * 100f:0}%" + (_siegeEngines.RamSpeed > 0f ? " ▲" : ""));
            foreach (var t in _siegeEngines.Towers)
                if (t.Present) parts.Add((t.Side < 0 ? "W" : "E") + $" tower {(t.BridgeDown ? "docked" : $"{t.Progress * 100f:0}%" + (t.Speed > 0f ? " ▲" : ""))}");
            // Counts only ladders in the Raised state, shown against the total ladder count.
            int raised = System.Linq.Enumerable.Count(_siegeEngines.Ladders, l => l.State == LadderState.Raised);
            parts.Add($"Ladders {raised}/{_siegeEngines.Ladders.Length}");
            return string.Join(" · ", parts);
        }
    }

    private List<FieldZone> BuildSiegeField()
    {
        // Checked before any scene object is created, so an unsupported map leaves nothing behind;
        // only content versions 1 and 2 pass.
        if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1" || Plan.Map.ContentVersion < 1 || Plan.Map.ContentVersion > 2)
            throw new InvalidOperationException("This siege requires the supported fortified battlefield version.");
        _siegeRoot = new GameObject("Bannerlord siege battlefield v2");
        _siegeRoot.transform.position = SiegeOrigin;
        int ground = LayerMask.NameToLayer("Ground");
        if (ground >= 0) _siegeRoot.layer = ground;
        // With no matching siege record, works is null: both walls count as breached, no towers
        // are built and ram health defaults to 1.0, so a ram is present.
        var rosterState = _campaign.State.Sieges.FirstOrDefault(s => s.Id == Plan.Encounter.SiegeId);
        var works = rosterState?.Works;
        var town = rosterState == null ? null : _campaign.State.Settlements.Get(rosterState.SettlementId);
        // Slots 4 and 5 hold the left and right towers, slot 6 the ram and slots 0–3 the
        // artillery; only operational engines count.
        var build = new SiegeBuildOptions
        {
            LeftBreach = works == null || works.LeftWallHealth <= 0,
            RightBreach = works == null || works.RightWallHealth <= 0,
            LeftTower = works?.Attackers.Any(e => e.Slot == 4 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational) == true,
            RightTower = works?.Attackers.Any(e => e.Slot == 5 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational) == true
        };
        var ram = works?.Attackers.FirstOrDefault(e => e.Slot == 6 && e.Kind == SiegeEngineKind.BatteringRam && e.IsOperational);
        // No works gives 1.0, works without an operational ram gives 0, otherwise the health
        // fraction, for example 300 of 400 gives 0.75. The ram is built only when this is above 0.
        double ramHealth = works == null ? 1.0 : ram == null ? 0.0 : ram.Health / ram.MaxHealth;
        build.HasRam = ramHealth > 0;
        if (works != null)
            for (int slot = 0; slot < 4; slot++)
            {
                // An empty slot stores the default engine kind cast to int.
                var gun = works.Attackers.FirstOrDefault(e => e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
                build.Artillery[slot] = (int)(gun?.Kind ?? default(SiegeEngineKind));
            }
        string culture = town?.CultureId ?? "";
        // Viking and tribal towns get a timber fort and every other culture a stone castle; snow
        // is added only for viking. A missing town gives an empty culture and therefore a stone
        // castle.
        build.Style = culture is "viking" or "tribal" ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle;
        build.Snow = culture == "viking";
        var liege = town == null ? null : _campaign.State.Clans.Get(town.OwnerClanId);
        // The banner colour is set only when the owning clan exists and its colour string parses.
        if (liege != null && UnityEngine.ColorUtility.TryParseHtmlString(liege.Color, out var liegeColor)) build.BannerColor = liegeColor;
        _siegeGeometry = new SiegeBattleGeometry();
        _siegeGeometry.Build(_siegeRoot.transform, shader: null, build);
        // Ground colliders move onto the Map layer, and the transforms are then synced so that
        // later physics queries see the freshly built colliders.
        UseTerrainLayerForGround();
        Physics.SyncTransforms();
        // Tower flags come from the built geometry rather than the build options, so navigation
        // matches what actually exists.
        _siegeLayout = new SiegeNavLayout { LeftBreach = build.LeftBreach, RightBreach = build.RightBreach, LeftTower = _siegeGeometry.HasTower(-1), RightTower = _siegeGeometry.HasTower(1), Style = build.Style };
        _siegeNavigation = SiegeNavigation.Create(SiegeOrigin, _siegeLayout);
        _siegeEngines = new SiegeEngines(_siegeGeometry);
        // Ladder and tower events feed navigation, so raised ladders and docked bridges become
        // usable routes as they happen.
        _siegeEngines.LadderChanged += (index, raised) =>
        {
            _siegeNavigation?.SetLadderRaised(index, raised);
            Log(raised ? "A scaling ladder is up against the walls." : "Defenders have thrown down a ladder.");
        };
        _siegeEngines.TowerDocked += side =>
        {
            _siegeNavigation?.SetTowerDocked(side, true);
            Log("A siege tower has reached the walls and dropped its bridge.");
        };
        _siegeEngines.RamArrived += () => Log("The ram has reached the gate.");
        _siegeSettings = SiegeSceneSettings.Create(SiegeOrigin, _siegeRoot.transform, Plan.PlayerSide == BattleSide.Attacker);
        // The assault starts from the same ram health fraction that decided whether a ram was
        // built.
        _siegeAssault = new SiegeAssault(ramHealth);
        MountSiegeGuns(works);
        MapName = Plan.Map.Name;
        // Towers print as two digits, left then right, so "01" means only the right tower exists.
        // Triangles print in thousands by integer division, so 48,500 shows as "48k".
        ZoneReport = $"Fortress assault v2 ({(build.Style == SiegeStyle.StoneCastle ? "stone castle" : "log fort")}{(build.Snow ? ", winter" : "")}) · wall-walks, stairs, {SiegeLayout.LadderXs.Length} ladders, {(_siegeLayout.LeftTower ? 1 : 0)}{(_siegeLayout.RightTower ? 1 : 0)} towers, {(build.HasRam ? "ram" : "no ram")}, {_siegeGeometry.TriangleCount / 1000}k triangles. {_siegeNavigation.Report}";

        // There are three lanes per side at x offsets 0, -42 and 42. Attackers sit at z -76 facing
        // forward and defenders at z 62 facing back.
        var zones = new List<FieldZone>();
        foreach (var side in new[] { BattleSide.Attacker, BattleSide.Defender })
            foreach (int lane in new[] { 0, -1, 1 })
                zones.Add(new FieldZone
                {
                    Id = side + "-siege-" + lane,
                    Side = side,
                    Searched = false,
                    Center = SiegeOrigin + new Vector3(lane * 42, 0.05f, side == BattleSide.Attacker ? -76 : 62),
                    Forward = side == BattleSide.Attacker ? Vector3.forward : Vector3.back,
                    Direction = side == BattleSide.Attacker ? "the siege camp" : "the inner courtyard"
                });
        // AI state is reset only after geometry, navigation and engines exist.
        ResetSiegeAi();
        return zones;
    }

    /// <summary>
    /// Scans rows of 63 columns and returns the first point that passes every check, claiming it in
    /// _siegeSpawnPoints. It throws when no row yields a point.
    /// </summary>
    private Vector3 SiegeSlot(FieldZone zone, Combatant troop, bool reinforcement)
    {
        float radius = Spacing(troop) * 0.5f;
        // A defending bowman whose weapon has real range takes a post on the wall walk.
        if (!reinforcement && troop.Side == BattleSide.Defender && troop.Role == TroopRole.Ranged
            && troop.Workload < 3 && !ShortRange(BlueprintShotRange(troop))
            && TryWallArcherSlot(troop, out var wallPost)) return wallPost;
        // Attackers deploy on the negative-z side of the origin and defenders on the positive
        // side.
        float castle = troop.Side == BattleSide.Attacker ? -1 : 1;
        float start = troop.Side == BattleSide.Attacker
            ? 60.5f
            : 22f;
        float reinforceBase = troop.Side == BattleSide.Attacker
            ? 76
            : 60;
        // The first deployment walks outward from start toward limit in 2 m rows, so attackers use
        // 60.5 to 92 and defenders 22 to 64. Reinforcements walk inward from their base, so
        // attackers try 76, 74 … 66.
        float outer = reinforcement ? reinforceBase : start;
        float limit = troop.Side == BattleSide.Attacker
            ? 92
            : 64;
        for (int row = 0; row < 32; row++)
        {
            float gz = reinforcement ? outer - row * 2 : outer + row * 2;
            if (gz < start || gz > limit) continue;
            // Reinforcements only use the first few rows.
            if (reinforcement && row > 5) continue;
            for (int i = 0; i < 63; i++)
            {
                float gx = i == 0 ? 0 : ((i + 1) / 2 * 2) * ((i % 2 == 1) ? -1 : 1);
                if (reinforcement)
                {
                    // Reinforcements stay within ShoutRange of the centre column, shifted to their
                    // zone's x.
                    if (Math.Abs(gx) > ShoutRange) continue;
                    gx += zone.Center.x;
                }
                Vector3 p = SiegeOrigin + new Vector3(gx, 0.05f, castle * gz);
                if (!_siegeNavigation.IsFlatDeploymentGround(p, radius)) continue;
                // Rejects points whose footprint reaches past 65 m from the centre line or off
                // walkable ground.
                if (Math.Abs(gx) + radius > 65f ||
                    !_siegeNavigation.IsWalkable(p, radius)) continue;
                // Never drop a reinforcement next to an enemy or inside another soldier.
                if (reinforcement && _actors.Any(a => !TabsAdapter.IsDown(a.Value)
                    && _actorOwners[a.Key].Side != troop.Side
                    && (TabsAdapter.Position(a.Value) - p).sqrMagnitude
                        < 100f)) continue;
                // Points that overlap any living soldier are rejected: half of each soldier's
                // spacing plus a 0.3 m margin must separate them. Enemies are kept at least 10 m
                // away by the check above (100 is 10 squared).
                if (reinforcement && _actors.Any(a => !TabsAdapter.IsDown(a.Value)
                    && (TabsAdapter.Position(a.Value) - p).sqrMagnitude
                        < Math.Pow(radius + Spacing(_actorOwners[a.Key]) * 0.5f + 0.3f, 2))) continue;
                // For the first deployment a unit's recorded spawn point stands in for its current
                // position, because troops may not have moved into place yet. Heights are
                // flattened so that only horizontal distance counts.
                if (_units.Any(kv =>
                {
                    if (TabsAdapter.IsDown(kv.Value)) return false;
                    var b = Manifest.Get(kv.Key);
                    Vector3 bp = reinforcement || !_siegeSpawnPoints.TryGetValue(kv.Key, out var spawn) ? TabsAdapter.Position(kv.Value) : spawn;
                    bp.y = p.y;
                    return (bp - p).sqrMagnitude < Math.Pow(radius + Spacing(b) * 0.5f + 0.3f, 2);
                })) continue;
                _siegeSpawnPoints[troop.Id] = p;
                return p;
            }
        }
        throw new InvalidOperationException("No clear siege deployment slot remains for " + troop.UnitId + ".");
    }

    /// <summary>
    /// Threat lanes are every ladder x, the gate at x 0 and each built tower's lane. Crenel posts
    /// are sorted by their distance to the nearest threat. Waiting positions are appended after all
    /// crenel posts, so they are taken only once every crenel post is claimed.
    /// </summary>
    private List<Vector3> WallArcherPosts()
    {
        // Posts closest to a threatened lane come first.
        var threats = new List<float>(SiegeLayout.LadderXs) { 0f };
        foreach (int side in new[] { -1, 1 })
            if (_siegeLayout.HasTower(side)) threats.Add(SiegeLayout.TowerLaneX(side));
        var positions = SiegeLayout.CrenelCentres(_siegeLayout.LeftBreach, _siegeLayout.RightBreach, _siegeLayout.HasTower(-1), _siegeLayout.HasTower(1))
            .OrderBy(x => threats.Min(t => Math.Abs(t - x))).ToList();
        return positions.Select(x => SiegeWorld(x, 8.05f, -1.3f))
            .Concat(SiegeLayout.ArcherWaitingXs(positions).Select(x => SiegeWorld(x, 8.05f, 1.6f)))
            .ToList();
    }


    // Weapon range is cached per unit type.
    private float BlueprintShotRange(Combatant troop)
    {
        // A missing unit definition or blueprint caches 0, so the lookup is not repeated.
        if (_blueprintShotRanges.TryGetValue(troop.UnitId, out float range)) return range;
        var definition = _campaign.Content.Units.Get(troop.UnitId);
        var blueprint = definition == null ? null : TabsAdapter.Blueprint(definition.TabsUnitId);
        return _blueprintShotRanges[troop.UnitId] = blueprint == null ? 0f : TabsAdapter.WeaponRange(blueprint);
    }

    private bool TryWallArcherSlot(Combatant troop, out Vector3 slot)
    {
        slot = Vector3.zero;
        // Take the first post no other soldier has claimed.
        foreach (var post in WallArcherPosts())
        {
            // A post counts as claimed when another troop's recorded point lies within 1 m. The
            // troop's own earlier claim is ignored, so it can take the same post again.
            if (_siegeSpawnPoints.Any(p => p.Key != troop.Id && (p.Value - post).sqrMagnitude < 1f)) continue;
            _siegeSpawnPoints[troop.Id] = post;
            slot = post;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Places the camera 52 up and 96 out on the player's side, aimed at a point 6 up just inside
    /// the player's side of the origin.
    /// </summary>
    private void FrameSiegeCamera()
    {
        if (!IsSiegeBattle) return;
        var camera = TabsAdapter.Mode?.PlacementCamera;
        if (camera == null) throw new InvalidOperationException("The siege camera is unavailable.");
        float castle = Plan.PlayerSide == BattleSide.Attacker ? -1 : 1;
        var from = SiegeOrigin + new Vector3(0f, 52f, castle * 96f);
        camera.transform.position = from;
        camera.transform.rotation = Quaternion.LookRotation(SiegeOrigin + new Vector3(0f, 6f, castle * 4f) - from);
        var movement = camera.GetComponent<CameraMovement>();
        if (movement != null) movement.Velocity = Vector3.zero;
        // These private SandboxPlacementCamera fields are set by reflection so the camera's
        // default and start views match this framing; a field that is not found is skipped.
        AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, from);
        AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, from);
        AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
    }

    private Vector3 SiegeLocal(Vector3 world) => world - SiegeOrigin;

    private void UpdateSiege(float dt)
    {
        if (_siegeAssault == null || _siegeEngines == null) return;
        long step = BattlePerf.Start();
        ScanSiegeUnits();
        BattlePerf.Stop(BattlePerf.Part.SiegeScan, step);
        step = BattlePerf.Start();
        UpdateSiegeAssignments();
        BattlePerf.Stop(BattlePerf.Part.SiegePlan, step);
        step = BattlePerf.Start();
        ReportEnginePresence();
        // With a ram, crew counts only once the ram is docked at the gate; without one, the
        // soldiers standing at the gate count instead.
        int gateCrew = _siegeEngines.HasRam
            ? (_siegeEngines.RamDocked ? _siegeEngines.RamCrew : 0)
            : GateCrewAtGate();
        // Tick returns true on the frame the gate breaks. Navigation and geometry are opened
        // together and physics is synced before anyone moves through.
        if (_siegeAssault.Tick(dt, gateCrew, DefendersContestingGate(), Fighting))
        {
            _siegeNavigation.SetGateOpen(true);
            _siegeGeometry.SetGateOpen(true);
            Physics.SyncTransforms();
            Log("The gate has been broken. The passage is open.");
        }
        // Engines tick after the assault, so they see this frame's gate state.
        _siegeEngines.Tick(dt, SiegeGateOpen, _siegeAssault.RamWorking);
        // Climb starts are scanned every 0.15 s and unsticking runs every 0.5 s, rather than every
        // frame.
        if (BattleSeconds >= _nextClimbScan)
        {
            _nextClimbScan = BattleSeconds + 0.15f;
            StartClimbs();
        }
        if (BattleSeconds >= _nextUnstick)
        {
            _nextUnstick = BattleSeconds + 0.5f;
            FreeSoldiersTrappedByTowers();
            FreeStuckSoldiers();
        }
        if (BattleSeconds >= _nextArrowSillCheck)
        {
            // Rechecked every 5 s while BattleSeconds is below MinimumSiegeShotRange, then every
            // 30 s.
            _nextArrowSillCheck = BattleSeconds + (BattleSeconds < MinimumSiegeShotRange ? 5f : 30f);
            UpdateArrowSillLayer();
        }
        UpdateSiegeArtillery(dt);
        BattlePerf.Stop(BattlePerf.Part.SiegeWork, step);
    }

    internal int SiegeTriangles => _siegeGeometry == null ? 0 : _siegeGeometry.TriangleCount;

    /// <summary>
    /// The siege ground must sit on TABS' own map layer before any soldier is
    /// spawned onto it.
    /// </summary>
    private void UseTerrainLayerForGround()
    {
        // The ground keeps its own layer if the Map layer is missing, or if layer 0 or layer 14
        // ignores collisions with it.
        int terrain = LayerMask.NameToLayer("Map");
        if (terrain < 0)
        {
            _plugin.Log.LogWarning("[siege] no Map layer: fliers will not find the siege ground.");
            return;
        }
        if (Physics.GetIgnoreLayerCollision(0, terrain)
            || Physics.GetIgnoreLayerCollision(14, terrain))
        {
            _plugin.Log.LogWarning("[siege] soldiers do not collide with the Map"
                + " layer; the siege ground keeps its own layer.");
            return;
        }
        foreach (var collider in _siegeGeometry.GroundColliders)
            if (collider != null) collider.gameObject.layer = terrain;
    }

    /// <summary>
    /// Find a layer that projectiles ignore but soldiers' bodies collide with,
    /// and move the parapet sill tops onto it.
    /// </summary>
    private void UpdateArrowSillLayer()
    {
        // The arrow mask is the union of every RaycastTrail's mask found in loaded resources.
        if (_siegeGeometry == null || _siegeGeometry.ArrowSills.Count == 0) return;
        // TABS enumerates its projectile layers in each RaycastTrail; the union
        // is the arrow mask.
        int arrowMask = 0;
        foreach (var trail in Resources.FindObjectsOfTypeAll<RaycastTrail>())
            if (trail != null) arrowMask |= trail.mask.value;
        // If a layer was already chosen and arrows still skip it, only the stored mask is
        // refreshed. For example, with layer 20 chosen and bit 20 clear in the mask, nothing
        // moves.
        if (_arrowSillLayer >= 0 && (arrowMask & (1 << _arrowSillLayer)) == 0)
        {
            _arrowSillProjectileMask = arrowMask;
            return;
        }
        var live = new HashSet<int>();
        // The layers the combatants' own bodies use.
        foreach (var unit in _actors.Values.Take(40))
        {
            if (unit == null || unit.data == null || unit.data.allRigs == null || unit.data.allRigs.AllRigs == null) continue;
            foreach (var rig in unit.data.allRigs.AllRigs)
            {
                if (rig == null) continue;
                live.Add(rig.gameObject.layer);
                foreach (var c in rig.GetComponents<Collider>()) live.Add(c.gameObject.layer);
            }
        }
        // With no bodies sampled, nothing changes and the next check tries again.
        if (live.Count == 0) return;
        // Checks layers 8 to 31 in order and takes the first one that is absent from the arrow
        // mask, not used by any body, and not set to ignore collisions with any body layer.
        for (int layer = 8; layer < 32; layer++)
        {
            if ((arrowMask & (1 << layer)) != 0) continue;
            if (live.Contains(layer)) continue;
            if (live.Any(b => Physics.GetIgnoreLayerCollision(b, layer))) continue;
            foreach (var sill in _siegeGeometry.ArrowSills) if (sill != null) sill.gameObject.layer = layer;
            _arrowSillLayer = layer;
            _arrowSillProjectileMask = arrowMask;
            _plugin.Log.LogInfo($"[siege] parapet sill tops moved to layer {layer} ({LayerMask.LayerToName(layer)}): bodies {string.Join(",", live.Select(b => b.ToString()))}, projectile mask 0x{arrowMask:X8}.");
            return;
        }
        // The warning is logged once, but the search repeats at each check.
        if (!_arrowSillWarned) _plugin.Log.LogWarning("[siege] no layer is both body-solid and projectile-free; parapet sills stay solid to arrows.");
        _arrowSillWarned = true;
    }

    /// <summary>
    /// Pushes soldiers caught under a siege tower out to its side.
    /// </summary>
    private void FreeSoldiersTrappedByTowers()
    {
        // A tower is skipped while the point back units behind its root lies more than 4 units on
        // the attackers' side of the origin.
        foreach (var tower in _siegeEngines.Towers)
        {
            if (!tower.Present || tower.Rig == null || tower.Rig.Root == null) continue;
            var root = tower.Rig.Root.transform;
            float halfWidth = HoldFireDefence;
            float back = HoldFireDefence;
            if (SiegeLocal(root.TransformPoint(new Vector3(0f, 0f, back))).z < -4f) continue;
            foreach (var kv in _actors)
            {
                var unit = kv.Value;
                if (_siegeClimbing.Contains(kv.Key) || TabsAdapter.IsDown(unit) || unit.data == null || unit.data.allRigs == null) continue;
                var world = TabsAdapter.Position(unit);
                var back2 = SiegeLocal(world);
                // Only soldiers below 6.5 height and at siege-local z of -1.9 or less are
                // considered, and climbers are left alone.
                if (back2.y > 6.5f || back2.z > -1.9f) continue;
                var c = root.InverseTransformPoint(world);
                // Uses a box in the tower's local space: within halfWidth + 0.25 sideways and
                // between back - TalkCone and back + ReachHeight along z.
                if (Math.Abs(c.x) > halfWidth + 0.25f || c.z < back - TalkCone || c.z > back + ReachHeight) continue;
                float side = c.x < 0f ? -1f : 1f;
                // The soldier is pushed to whichever side is nearer, 1.3 beyond the half width,
                // and no further along z than back - 0.2. A small upward offset of 0.15 is added.
                var target = root.TransformPoint(new Vector3(side * (halfWidth + 1.3f), c.y, Math.Min(c.z, back - 0.2f)));
                var delta = target - world;
                delta.y = 0.15f;
                foreach (var rig in unit.data.allRigs.AllRigs)
                {
                    // Kinematic rigs are not moved; every moved rig has its velocity zeroed so the
                    // shove does not carry on.
                    if (rig == null || rig.isKinematic) continue;
                    rig.position += delta;
                    SiegeEngines.SetVelocity(rig, Vector3.zero);
                }
                _plugin.Log.LogInfo("[siege] freed a soldier wedged between a siege tower and the wall.");
            }
        }
    }

    /// <summary>Tower motion is a kinematic rig, so it is driven on the physics step.</summary>
    public void FixedUpdate()
    {
        // Runs only while fighting, after the engines exist.
        if (Phase != BattlePhase.Fighting || _siegeEngines == null) return;
        _siegeEngines.FixedTick(Time.fixedDeltaTime, SiegeGateOpen);
        // Keep climbers from falling while they are on a route.
        foreach (int id in _siegeClimbing)
        {
            if (!_actors.TryGetValue(id, out var unit) || TabsAdapter.IsDown(unit) || unit.data == null) continue;
            // The fall guard is raised to at least 0.4 s on every physics step, and Max keeps any
            // longer value already set.
            unit.data.cantFallForSeconds = Mathf.Max(unit.data.cantFallForSeconds, 0.4f);
        }
    }

#region siege NPC runtime
    private void StartClimbs()
    {
        // Drops ids whose climb has ended, so those soldiers can start a new one.
        _siegeClimbing.RemoveWhere(id => !_siegeEngines.IsClimbing(id));
        // Ladder indices run 0–3 and then 10–11, because reaching 4 jumps to 10.
        for (int ladder = 0; ladder < 12; ladder++)
        {
            if (ladder == 4) ladder = 10;
            if (!_siegeEngines.RouteOpen(ladder)) continue;
            var foot = _siegeEngines.RouteFootWorld(ladder);
            foreach (var kv in _actors)
            {
                var unit = kv.Value;
                if (_siegeClimbing.Contains(kv.Key) || TabsAdapter.IsDown(unit) || unit.data == null || unit.data.allRigs == null) continue;
                var owner = _actorOwners[kv.Key];
                if (!CanClimb(owner, unit)) continue;
                // Attackers may take any open route. Defenders take only routes below 10, and only
                // when WantsToClimb allows it.
                if (owner.Side == BattleSide.Attacker || (ladder < 10 && WantsToClimb(kv.Key)))
                {
                    // Soldiers under an order override are skipped unless possessed.
                    if (unit.api != null && Orders.HasOverride(unit.api) && !unit.api.IsPossessed) continue;
                    var p = TabsAdapter.Position(unit);
                    // The soldier must be within about 1.6 m horizontally (2.6 squared) and 2 m
                    // vertically of the route's foot.
                    if ((p.x - foot.x) * (p.x - foot.x) + (p.z - foot.z) * (p.z - foot.z) > 2.6f) continue;
                    if (Math.Abs(p.y - foot.y) > 2f) continue;
                    if (_siegeEngines.TryStartClimb(kv.Key, unit.data.mainRig, unit.data.allRigs.AllRigs, ladder)) _siegeClimbing.Add(kv.Key);
                    // Stops adding to a route once it holds three climbers.
                    if (_siegeEngines.ClimbersOn(ladder) >= 3) break;
                }
            }
        }
    }
#endregion
}
