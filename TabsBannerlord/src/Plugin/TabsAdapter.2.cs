using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using Landfall.TABS.GameState;
using DM; // ContentDatabase
using TFBGames;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Every call into the game itself lives here — the rest of the plugin only deals in Core
/// logic. Keep all brush/game-mode access here.
/// </summary>
internal static class TabsAdapter
{
    private static Dictionary<string, UnitBlueprint>? _blueprints;

    public static BaseGameMode Mode
    {
        get
        {
            GameModeService? svc = ServiceLocator.GetService<GameModeService>();
            // Callers get null when the service is missing, despite the non-null type.
            return svc == null ? null! : svc.CurrentGameMode;
        }
    }

    /// <summary>
    /// True while the sandbox is in placement and units aren't committed yet (no battle).
    /// </summary>
    public static bool InPlacement =>
        Mode is SandboxGameMode && Mode.GameStateManager.GameState == GameState.PlacementState;

    /// <summary>True while the sandbox battle is running.</summary>
    public static bool InBattle =>
        Mode is SandboxGameMode
        && Mode.GameStateManager.GameState == GameState.BattleState;

    /// <summary>Database key for an entity (mod id + ":" + id).</summary>
    public static string Id(DatabaseEntity e)
    {
        var g = e.GUID;
        return g.m_modID + ":" + g.m_ID;
    }

    /// <summary>True once ContentDatabase exists and has loaded factions.
    /// Blueprints must be built lazily.</summary>
    public static bool DatabaseReady
    {
        get
        {
            try
            {
                // Any exception while the database is still coming up counts as not ready.
                return DM.ContentDatabase.Instance() != null
                    && DM.ContentDatabase.Instance().LandfallContentDatabase != null
                    && DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions().Any();
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Base-game blueprints by key. Custom/mod units are excluded.
    /// Built lazily once on first use so it never runs before the database is populated.</summary>
    public static Dictionary<string, UnitBlueprint> Blueprints
    {
        get
        {
            if (_blueprints != null)
            {
                return _blueprints;
            }
            var accessor = DM.ContentDatabase.Instance().LandfallContentDatabase;
            var dict = new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);
            foreach (UnitBlueprint bp in accessor.GetUnitBlueprints())
            {
                // Only the first blueprint seen for a key is kept; later duplicates are skipped.
                if (bp == null || bp.IsCustomUnit || bp.IsModUnit || bp.Entity == null) { continue; }
                string key = Id(bp.Entity);
                if (!dict.ContainsKey(key)) { dict[key] = bp; }
            }
            // The cache is never rebuilt, so reading it before the database is ready would fix it
            // empty for the whole session.
            _blueprints = dict;
            return dict;
        }
    }

    public static UnitBlueprint? Blueprint(string? tabsId)
    {
        if (tabsId == null) return null;
        return Blueprints.TryGetValue(tabsId, out UnitBlueprint bp)
            ? bp
            : OtherBlueprint(tabsId);
    }

    /// <summary>Blueprints that are not among the base-game ones (custom and mod units, and
    /// those the whole database knows). Re-read at most every five seconds on a miss.</summary>
    private static Dictionary<string, UnitBlueprint>? _otherBlueprints;
    /// <summary>
    /// The starting value lies far in the past so the first miss always reads the database.
    /// </summary>
    private static float _otherBlueprintsRead = -100f;

    private static UnitBlueprint? OtherBlueprint(string tabsId)
    {
        if (_otherBlueprints != null && _otherBlueprints.TryGetValue(tabsId, out UnitBlueprint? cached)
            && cached != null)
        {
            return cached;
        }
        // Within five seconds of the last read a miss returns null without rescanning, so repeated
        // lookups of an unknown id stay cheap.
        if (Time.realtimeSinceStartup - _otherBlueprintsRead < 5f && _otherBlueprints != null)
        {
            return null;
        }
        _otherBlueprintsRead = Time.realtimeSinceStartup;
        var others = new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);
        try
        {
            var source = new List<UnitBlueprint>();
            // Each source is read on its own, so a failure in one still leaves the other's
            // blueprints.
            try { source.AddRange(DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprints()); } catch (Exception) { }
            try { source.AddRange(DM.ContentDatabase.Instance().GetAllUnitBlueprints()); } catch (Exception) { }
            foreach (UnitBlueprint bp in source)
            {
                if (bp == null || bp.Entity == null) { continue; }
                string key = Id(bp.Entity);
                // Keys already in the base-game set are skipped, so this set only holds what
                // Blueprints lacks.
                if (!others.ContainsKey(key) && !Blueprints.ContainsKey(key))
                {
                    others[key] = bp;
                }
            }
        }
        catch (Exception) { }
        _otherBlueprints = others;
        return others.TryGetValue(tabsId, out UnitBlueprint? bp2) ? bp2 : null;
    }

    public static List<MapAsset> Maps() =>
        DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssetsOrdered()
            .Where(m => m != null).ToList();

    /// <summary>
    /// Map name and asset name joined and lower-cased, so fragments match either one regardless of
    /// case.
    /// </summary>
    public static string MapKey(MapAsset m) => ((m.MapName ?? "") + " " + m.name).ToLowerInvariant();

    /// <summary>The first map whose key contains one of the fragments, tried in order.
    /// Null when nothing suitable is installed.</summary>
    public static MapAsset? FindMap(IEnumerable<string> fragments)
    {
        List<MapAsset> maps = Maps();
        foreach (string fragment in fragments)
        {
            // Fragment order sets priority: every map is tried against the first fragment before
            // the second is used.
            MapAsset? hit = maps.FirstOrDefault(m => MapKey(m).Contains(fragment.ToLowerInvariant()));
            if (hit != null) { return hit; }
        }
        return null;
    }

    /// <summary>
    /// Nudges a point onto the ground under it so units placed at an approximate location
    /// neither sit floating nor spawn inside the terrain.
    /// Takes the highest walkable surface under the point, ignoring units and steep surfaces.
    /// False when there's no such collider under the point; the ground is then Vector3.zero.
    /// </summary>
    public static bool Ground(Vector3 point, out Vector3 ground)
    {
        // Ray from well above the point, against every layer.
        RaycastHit[] hits = Physics.RaycastAll(
            new Vector3(point.x, 300f, point.z), Vector3.down, 600f, ~0, QueryTriggerInteraction.Ignore)
            .Where(x => x.collider != null
                && x.collider.GetComponentInParent<Landfall.TABS.Unit>() == null
                && x.normal.y > 0.8f)
            .OrderByDescending(x => x.point.y)
            .ToArray();
        // The 0.05 lift keeps a placed unit just above the surface rather than touching it.
        ground = hits.Length == 0 ? Vector3.zero : hits[0].point + Vector3.up * 0.05f;
        return hits.Length != 0;
    }

    /// <summary>
    /// The same lift, but casting only from a given height above the point down to just below it.
    /// False when nothing walkable is hit; the ground is then the point itself.
    /// </summary>
    public static bool GroundBelow(Vector3 point, float above, out Vector3 ground)
    {
        // The ray runs 3 past the point, so ground up to 3 below it is still found.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * above, Vector3.down, above + 3f, ~0, QueryTriggerInteraction.Ignore)
            .Where(x => x.collider != null
                && x.collider.GetComponentInParent<Landfall.TABS.Unit>() == null
                && x.normal.y > 0.8f)
            .OrderByDescending(x => x.point.y)
            .ToArray();
        ground = hits.Length == 0 ? point : hits[0].point + Vector3.up * 0.05f;
        return hits.Length != 0;
    }

    /// <summary>
    /// Longest weapon reach of a blueprint, in world units, with the blueprint's own range
    /// multiplier applied. 0 when the prefab carries no weapon data or reading it fails.
    /// </summary>
    public static float WeaponRange(UnitBlueprint blueprint)
    {
        float range = 0f;
        try
        {
            foreach (GameObject? weapon in new[] { blueprint.RightWeapon, blueprint.LeftWeapon })
            {
                if (weapon == null) { continue; }
                foreach (Weapon w in weapon.GetComponentsInChildren<Weapon>(true))
                {
                    if (w != null) { range = Math.Max(range, w.maxRange); }
                }
            }
            float modifier = blueprint.rangeMultiplier;
            // A multiplier of zero or below leaves the range as is.
            if (modifier > 0f) { range *= modifier; }
        }
        catch (Exception) { return 0f; }
        return range;
    }

    /// <summary>World position of a unit (pivot), robust to missing rig.</summary>
    public static Vector3 Position(Landfall.TABS.Unit? unit)
    {
        if (unit == null) return Vector3.zero;
        // The main rig follows the body during a battle, so it is preferred over the root
        // transform.
        if (unit.data != null && unit.data.mainRig != null) return unit.data.mainRig.position;
        return unit.transform.position;
    }

    /// <summary>True if a (possibly already destroyed) unit is down.</summary>
    public static bool IsDown(Landfall.TABS.Unit? unit) => BattleUnitState.IsDown(unit);

    /// <summary>
    /// Empties the battlefield: removes every unit that isn't a rider through the brush and
    /// clears both teams' layouts.
    /// </summary>
    public static void ClearField()
    {
        Landfall.TABS.GameMode.BaseGameMode gm = Mode;
        if (gm is not SandboxGameMode || gm.Brush == null) { return; }
        // ToArray: the removal changes what is being enumerated.
        foreach (var unit in UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>().Where(x => !x.IsRider).ToArray())
        {
            if (unit != null) { gm.Brush.RemoveUnitInternal(unit, unit.Team); }
        }
        // The layouts are cleared after the units so no placed unit is left with a layout.
        gm.TeamLayouts.ClearTeamLayout(Team.Red, updateAdjacentPositions: false);
        gm.TeamLayouts.ClearTeamLayout(Team.Blue, updateAdjacentPositions: false);
    }

    public static Landfall.TABS.Unit? Place(UnitBlueprint bp, Team team, Vector3 position, Quaternion rotation)
    {
        // The brush does not return what it placed, so the new unit is found by comparing unit ids
        // before and after.
        var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>().Select(u => u.GetInstanceID()));
        Mode.Brush.PlaceUnitInternal(bp, team, position, rotation, true, null);
        var fresh = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>().Where(u => !before.Contains(u.GetInstanceID())).ToList();
        // The preferred pick is a non-rider of this blueprint; after that any new non-rider, then
        // any new unit.
        return fresh.FirstOrDefault(u => u.unitBlueprint == bp && !u.IsRider)
            ?? fresh.FirstOrDefault(u => !u.IsRider)
            ?? fresh.FirstOrDefault();
    }

    /// <summary>
    /// A live unit spawned during a battle through UnitBlueprint.Spawn.
    /// PlaceUnitInternal is the placement-mode path. Returns null if nothing spawned.
    /// </summary>
    public static Landfall.TABS.Unit? SpawnInBattle(UnitBlueprint bp, Team team, Vector3 position, Quaternion rotation)
    {
        GameObject[] spawned = bp.Spawn(position, rotation, team, 1f, null);
        if (spawned == null || spawned.Length == 0 || spawned[0] == null) { return null; }
        // The unit component may sit on the root or on a child of the spawned object.
        return spawned[0].GetComponent<Landfall.TABS.Unit>() ?? spawned[0].GetComponentInChildren<Landfall.TABS.Unit>();
    }

    /// <summary>Removes a unit through the brush, or destroys its object when that isn't possible.</summary>
    public static void RemoveUnit(Landfall.TABS.Unit? unit)
    {
        if (unit == null) return;
        Landfall.TABS.GameMode.BaseGameMode gm = Mode;
        try
        {
            if (gm != null && gm.Brush != null) gm.Brush.RemoveUnitInternal(unit, unit.Team);
            else UnityEngine.Object.Destroy(unit.gameObject);
        }
        catch (Exception) { UnityEngine.Object.Destroy(unit.gameObject); }
    }

    // --- Camera possess ---------------------------------------------------

    /// <summary>The scene's CameraAbilityPossess, if any.</summary>
    public static CameraAbilityPossess? Possession =>
        UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();

    /// <summary>The game version the content database reports.</summary>
    public static string GameVersion
    {
        get
        {
            try
            {
                return DM.ContentDatabase.Instance().LandfallContentDatabase.GetVersion();
            }
            catch (Exception ex) { return "unknown (" + ex.GetType().Name + ")"; }
        }
    }

}
