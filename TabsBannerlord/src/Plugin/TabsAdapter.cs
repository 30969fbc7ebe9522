using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Reads and acts on TABS itself: its content database, its maps, the ground and the units on the field.
    /// </summary>
    internal static class TabsAdapter
    {
        /// <summary>
        /// Starts far in the past so the first miss always reads the sources.
        /// </summary>
        private static float _otherBlueprintsRead = -100f;
        /// <summary>
        /// Each missing ID is warned about once a session, however often it is asked for.
        /// </summary>
        private static readonly HashSet<string> _missLogged = new HashSet<string>(StringComparer.Ordinal);
        private static CameraAbilityPossess _possession;
        /// <summary>
        /// Starts at -1 so that frame 0 does not count as already searched.
        /// </summary>
        private static int _possessionSought = -1;

        /// <summary>The battle underway, if one is.</summary>
        public static BaseGameMode Mode
        {
            get
            {
                GameModeService service = ServiceLocator.GetService<GameModeService>();
                return service == null ? null : service.CurrentGameMode;
            }
        }

        /// <summary>True while the troop-placing (sandbox) battle is being arranged.</summary>
        public static bool InPlacement
        {
            get { return Mode is SandboxGameMode && Mode.GameStateManager.GameState == Landfall.TABS.GameState.GameState.PlacementState; }
        }

        public static bool InBattle
        {
            get { return Mode is SandboxGameMode && Mode.GameStateManager.GameState == Landfall.TABS.GameState.GameState.BattleState; }
        }

        /// <summary>
        /// The "modId:unitId" form that ById takes apart again at the last colon.
        /// </summary>
        public static string Id(DatabaseEntity e) { return e.GUID.m_modID + ":" + e.GUID.m_ID; }

        /// <summary>True once the game's content database has the vanilla data loaded.</summary>
        public static bool DatabaseReady
        {
            get
            {
                // Any exception while the game is still starting up counts as not ready.
                try { return ContentDatabase.Instance() != null
                        && ContentDatabase.Instance().LandfallContentDatabase != null
                        && ContentDatabase.Instance().LandfallContentDatabase.GetFactions().Any(); }
                catch (Exception) { return false; }
            }
        }

        // The game's own units by their TABS ID, "modId:unitId", read from the database once.
        private static Dictionary<string, UnitBlueprint> _blueprints;
        public static Dictionary<string, UnitBlueprint> Blueprints
        {
            get
            {
                // Built on first use and kept for the session, so it holds whatever the database
                // had then; check DatabaseReady first.
                if (_blueprints != null) return _blueprints;
                LandfallContentDatabase db = ContentDatabase.Instance().LandfallContentDatabase;
                var dict = new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);
                foreach (UnitBlueprint bp in db.GetUnitBlueprints())
                {
                    // Custom and mod units are left to the lookup of other units below.
                    if (bp == null || bp.IsCustomUnit || bp.IsModUnit || bp.Entity == null) continue;
                    string id = Id(bp.Entity);
                    // On duplicate IDs the first blueprint met wins.
                    if (!dict.ContainsKey(id)) dict[id] = bp;
                }
                _blueprints = dict;
                return dict;
            }
        }

        // Units of mods and of the unit creator, by ID: read again when an unknown ID is asked
        // for, at most once every few seconds.
        private static Dictionary<string, UnitBlueprint> _otherBlueprints;

        /// <summary>
        /// The unit a TABS ID names: the game's own (<see cref="Blueprints"/>), or else one
        /// brought in by a mod or made in the unit creator (<see cref="OtherBlueprint"/>).
        /// </summary>
        public static UnitBlueprint Blueprint(string tabsId)
        {
            if (tabsId == null) return null;
            UnitBlueprint hit;
            if (Blueprints.TryGetValue(tabsId, out hit)) return hit;
            return OtherBlueprint(tabsId);
        }

        /// <summary>
        /// How long an ID that turned nothing up is believed before the sources are read
        /// again.
        /// </summary>
        private const float OtherBlueprintRetryAfter = 5f;

        private static UnitBlueprint OtherBlueprint(string tabsId)
        {
            // A cached unit that has since been destroyed is a miss.
            UnitBlueprint cached;
            // Unity's == reports a destroyed blueprint as null, so it falls through to a fresh
            // lookup.
            if (_otherBlueprints != null && _otherBlueprints.TryGetValue(tabsId, out cached)
                    && cached != null) return cached;

            // The direct lookup by ID first.
            UnitBlueprint direct = ById(tabsId);
            // A direct hit is cached without touching the read time, so it never delays a later
            // full read.
            if (direct != null)
            {
                if (_otherBlueprints == null) _otherBlueprints = new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);
                _otherBlueprints[tabsId] = direct;
                return direct;
            }

            // A recent read of the sources is trusted for a while.
            if (Time.realtimeSinceStartup - _otherBlueprintsRead < OtherBlueprintRetryAfter
                    && _otherBlueprints != null) return null;
            // Stamped before reading, so a read that fails still holds off the next one for
            // OtherBlueprintRetryAfter seconds.
            _otherBlueprintsRead = Time.realtimeSinceStartup;

            var dict = new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);
            var problems = new List<string>();
            int factionsSeen = 0;
            ContentDatabase db = null;
            try { db = ContentDatabase.Instance(); }
            catch (Exception e) { problems.Add("TABS's database: " + e.Message); }
            if (db != null)
            {
                // Order matters: EachUnitInto never overwrites, so on a duplicate ID the earlier
                // source wins, then the unit creator, then all units, then factions.
                EachUnitInto(dict, () => db.LandfallContentDatabase.GetUnitBlueprints(), "TABS's units", problems);
                EachUnitInto(dict, () => db.GetUserUnitBlueprints(), "unit-creator units", problems);
                EachUnitInto(dict, () => db.GetAllUnitBlueprints(), "all units", problems);

                foreach (Faction faction in Safe(() => db.GetAllFactions(), "factions", problems))
                {
                    if (faction == null) continue;
                    factionsSeen++;
                    EachUnitInto(dict, () => faction.Units, "units of a faction", problems);
                }
            }
            // Replaces the whole table, dropping earlier direct hits; ById finds those again when
            // they are next asked for.
            _otherBlueprints = dict;
            if (dict.TryGetValue(tabsId, out cached)) return cached;

            // No source turns the ID up: the user is told, once per ID.
            if (_missLogged.Add(tabsId)) BannerlordPlugin.Instance?.Log.LogWarning(
                "[units] No TABS unit has the ID " + tabsId + " (looked through " + dict.Count
                    + " units from mods and the unit creator, and " + factionsSeen + " factions)"
                    + (problems.Count == 0 ? "." : "; problems: " + string.Join("; ", problems.ToArray())));
            return null;
        }

        /// <summary>
        /// A copy of a blueprint to deploy from.
        /// </summary>
        /// <remarks>
        /// Unity's clone turns collections that are null on the original into empty ones (these
        /// are nulled again to match) and drops the fields it does not serialize (these are
        /// copied over, ID arrays and lists as copies of their own).
        /// </remarks>
        public static UnitBlueprint CloneBlueprint(UnitBlueprint original)
        {
            // Every field except those patched below comes from Unity's own copy.
            UnitBlueprint clone = UnityEngine.Object.Instantiate(original);
            foreach (FieldInfo f in NullableBlueprintCollections())
            {
                try
                {
                    // Only fields that were null on the original are nulled, so a collection that
                    // was really empty stays empty.
                    if (f.GetValue(original) == null && f.GetValue(clone) != null) f.SetValue(clone, null);
                }
                catch (Exception) { }
            }
            foreach (FieldInfo f in UnserializedBlueprintFields())
            {
                try
                {
                    object value = f.GetValue(original);
                    var array = value as DatabaseID[];
                    // The clone gets its own array or list, so adding or removing IDs on one does
                    // not change the other.
                    if (array != null) value = array.Clone();
                    else if (value is List<DatabaseID> list) value = new List<DatabaseID>(list);
                    f.SetValue(clone, value);
                }
                catch (Exception) { }
            }
            return clone;
        }

        private static List<FieldInfo> _blueprintCollections;

        /// <summary>
        /// The blueprint's array and list fields, across its type hierarchy up to
        /// <see cref="ScriptableObject"/>.
        /// </summary>
        private static List<FieldInfo> NullableBlueprintCollections()
        {
            if (_blueprintCollections != null) return _blueprintCollections;
            var found = new List<FieldInfo>();
            // Each level is read with DeclaredOnly, so no field is listed twice; ScriptableObject
            // and its bases are left out.
            for (Type t = typeof(UnitBlueprint);
                    t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    // && binds tighter than ||: any array, or a List<> of anything.
                    if (ft.IsArray || ft.IsGenericType
                            && ft.GetGenericTypeDefinition() == typeof(List<>))
                        found.Add(f);
                }
            }
            return _blueprintCollections = found;
        }

        private static List<FieldInfo> _unserializedBlueprintFields;

        /// <summary>
        /// Every blueprint field Unity's clone loses (<see cref="CloneBlueprint"/>): primitives,
        /// enums and database IDs that are marked `[NonSerialized]`, or are neither public nor
        /// marked `SerializeField`. The set found is logged once.
        /// </summary>
        private static List<FieldInfo> UnserializedBlueprintFields()
        {
            if (_unserializedBlueprintFields != null) return _unserializedBlueprintFields;
            var found = new List<FieldInfo>();
            for (Type t = typeof(UnitBlueprint);
                    t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    bool primitive = ft == typeof(DatabaseID) || ft == typeof(DatabaseID[])
                        || ft == typeof(List<DatabaseID>) || ft.IsPrimitive || ft.IsEnum;
                    // Only these simple types are copied by hand; a field is taken when it is
                    // marked NonSerialized, or is private without SerializeField.
                    if (primitive && (f.IsNotSerialized
                            || !(f.IsPublic || f.IsDefined(
                                typeof(UnityEngine.SerializeField), true))))
                        found.Add(f);
                }
            }
            // Runs once, since the result is cached.
            BannerlordPlugin.Instance?.Log.LogInfo("[units] blueprint copies carry " + found.Count + " fields Unity doesn't copy: "
                + string.Join(", ", found.Select(f => f.Name).ToArray()) + ".");
            return _unserializedBlueprintFields = found;
        }

        /// <summary>
        /// A unit by its TABS ID: the `modID:blueprintId` string is taken apart to look the unit
        /// up by its DatabaseID.
        /// </summary>
        private static UnitBlueprint ById(string tabsId)
        {
            // The last colon splits, e.g. "12:345" gives mod 12 and blueprint 345; a leading colon
            // or a part that is not an int gives null.
            int colon = tabsId.LastIndexOf(':');
            int mod, bp;
            if (colon <= 0 || !int.TryParse(tabsId.Substring(0, colon), out mod)
                    || !int.TryParse(tabsId.Substring(colon + 1), out bp)) return null;
            try { return ContentDatabase.Instance()?.GetUnitBlueprint(new DatabaseID(mod, bp)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A sequence the game holds, enumerated with every failure landing in a note instead
        /// of being thrown.
        /// </summary>
        private static List<T> Safe<T>(Func<IEnumerable<T>> source, string label, List<string> problems)
        {
            var result = new List<T>();
            System.Collections.Generic.IEnumerator<T> e = null;
            try { e = source()?.GetEnumerator(); }
            catch (Exception ex) { if (problems.Count < 20) problems.Add(label + ": " + ex.Message); return result; }
            if (e == null) return result;
            int failures = 0;
            // Caps a sequence that never ends at 200000 items.
            for (int i = 0; i < 200000; i++)
            {
                try { if (!e.MoveNext()) break; result.Add(e.Current); }
                catch (Exception ex)
                {
                    if (problems.Count < 20) problems.Add(label + ": " + ex.Message);
                    if (++failures > 20) break; // stop hammering a source that keeps throwing
                }
            }
            // A failing Dispose is ignored; the items already read are still returned.
            try { e.Dispose(); } catch (Exception) { }
            return result;
        }

        /// <summary>The units of one channel into the shared table — never overwriting, safely.</summary>
        private static void EachUnitInto(Dictionary<string, UnitBlueprint> dict,
            Func<IEnumerable<UnitBlueprint>> units, string label, List<string> problems)
        {
            foreach (UnitBlueprint bp in Safe(units, label, problems))
            {
                try
                {
                    if (bp == null || bp.Entity == null) continue;
                    string id = Id(bp.Entity);
                    // IDs of the game's own units are never stored here, so Blueprints always
                    // answers for them.
                    if (!dict.ContainsKey(id) && !Blueprints.ContainsKey(id)) dict[id] = bp;
                }
                catch (Exception e) { if (problems.Count < 20) problems.Add("a unit: " + e.Message); }
            }
        }

        // ------------------------------------------------------------- the field

        /// <summary>The battle's maps, in TABS's own order.</summary>
        public static List<MapAsset> Maps()
        {
            // Null entries are dropped, so callers can read every map returned.
            return ContentDatabase.Instance().LandfallContentDatabase.GetMapAssetsOrdered()
                .Where(m => m != null).ToList();
        }

        /// <summary>A map's name and its asset's name, lower case, to match fragments against.</summary>
        public static string MapKey(MapAsset m)
        {
            return (m.MapName + " " + m.name).ToLowerInvariant();
        }

        /// <summary>The first map whose key holds a fragment, trying the fragments in order.</summary>
        public static MapAsset FindMap(IEnumerable<string> fragments)
        {
            List<MapAsset> maps = Maps();

            // Fragment order outranks map order: with fragments "desert" then "sand", a desert map
            // wins over an earlier sandy one. Matching ignores case.
            foreach (string fragment in fragments)
                foreach (MapAsset m in maps)
                    if (MapKey(m).Contains(fragment.ToLowerInvariant())) return m;
            return null;
        }

        /// <summary>
        /// The highest ground under a point: the topmost upward-facing surface no unit carries,
        /// a little above it.
        /// </summary>
        public static bool Ground(Vector3 point, out Vector3 ground)
        {
            // The cast covers heights from 300 down to -300. Surfaces belonging to units are
            // skipped; normal.y > 0.8 keeps slopes under about 37 degrees.
            var hits = Physics.RaycastAll(new Vector3(point.x, 300f, point.z), Vector3.down, 600f, ~0,
                QueryTriggerInteraction.Ignore)
                .Where(x => x.collider != null && x.collider.GetComponentInParent<Landfall.TABS.Unit>() == null
                    && x.normal.y > 0.8f)
                .OrderByDescending(x => x.point.y)
                .ToArray();
            // Lifted 5 cm so whatever is set there starts clear of the surface. On a miss ground
            // is Vector3.zero, so check the result.
            ground = hits.Length == 0 ? Vector3.zero : hits[0].point + Vector3.up * 0.05f;
            return hits.Length > 0;
        }

        /// <summary>
        /// The ground at a point, casting down from <c>above</c> metres over it; the point itself
        /// when nothing is found.
        /// </summary>
        public static bool GroundBelow(Vector3 point, float above, out Vector3 ground)
        {
            // Reaches 3 m below the point as well, to catch ground just beneath it.
            var hits = Physics.RaycastAll(point + Vector3.up * above, Vector3.down, above + 3f, ~0,
                    QueryTriggerInteraction.Ignore)
                .Where(x => x.collider != null && x.collider.GetComponentInParent<Landfall.TABS.Unit>() == null
                    && x.normal.y > 0.8f)
                .OrderByDescending(x => x.point.y)
                .ToArray();
            // On a miss ground is the point itself, unlike Ground.
            ground = hits.Length == 0 ? point : hits[0].point + Vector3.up * 0.05f;
            return hits.Length > 0;
        }

        // ------------------------------------------------------------- the units

        /// <summary>The longest reach of a blueprint's weapons, scaled by its range multiplier; 0 when unknown.</summary>
        public static float WeaponRange(UnitBlueprint blueprint)
        {
            float range = 0f;
            try
            {
                // Both hands count, and inactive weapon children too; the largest maxRange wins.
                foreach (GameObject weapon in new[] { blueprint.RightWeapon, blueprint.LeftWeapon })
                {
                    if (weapon == null) continue;
                    foreach (Weapon w in weapon.GetComponentsInChildren<Weapon>(true))
                        if (w != null) range = Math.Max(range, w.maxRange);
                }
                float multiplier = blueprint.rangeMultiplier;
                // A multiplier of zero or less leaves the range unscaled; 10 m with 1.5 gives 15
                // m.
                if (multiplier > 0f) range *= multiplier;
            }
            catch (Exception) { range = 0f; }
            return range;
        }

        /// <summary>Where a unit is: its main rig, or else its transform.</summary>
        public static Vector3 Position(Landfall.TABS.Unit unit)
        {
            if (unit != null && unit.data != null && unit.data.mainRig != null) return unit.data.mainRig.position;
            return unit != null ? unit.transform.position : Vector3.zero;
        }

        public static bool IsDown(Landfall.TABS.Unit unit) { return BattleUnitState.IsDown(unit); }

        /// <summary>Removes every unit from the sandbox field and clears both teams' layouts.</summary>
        public static void ClearField()
        {
            BaseGameMode mode = Mode;
            // Only the sandbox mode with a brush is cleared; otherwise nothing is touched.
            if (!(mode is SandboxGameMode) || mode.Brush == null) return;
            foreach (Landfall.TABS.Unit unit in UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>()
                    .Where(x => !x.IsRider).ToArray())
                if (unit != null) mode.Brush.RemoveUnitInternal(unit, unit.Team);
            mode.TeamLayouts.ClearTeamLayout(Landfall.TABS.Team.Red, false);
            mode.TeamLayouts.ClearTeamLayout(Landfall.TABS.Team.Blue, false);
        }

        /// <summary>
        /// Places a unit during placement and returns it: the new unit of that blueprint that
        /// isn't a rider, else any new unit that isn't one, else any new unit.
        /// </summary>
        public static Landfall.TABS.Unit Place(UnitBlueprint bp, Landfall.TABS.Team team, Vector3 position, Quaternion rotation)
        {
            // Instance IDs taken before and after tell apart the units this placement made, since
            // one placement can make several, riders among them.
            var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>()
                .Select(u => u.GetInstanceID()));
            // Mode is not null-checked: call this only while InPlacement holds.
            Mode.Brush.PlaceUnitInternal(bp, team, position, rotation, true, null, false, false, false, 0);
            List<Landfall.TABS.Unit> placed = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>()
                .Where(u => !before.Contains(u.GetInstanceID())).ToList();
            // Null when the placement made no unit.
            return placed.FirstOrDefault(u => u.unitBlueprint == bp && !u.IsRider)
                ?? placed.FirstOrDefault(u => !u.IsRider)
                ?? placed.FirstOrDefault();
        }

        /// <summary>Spawns a unit while the battle runs.</summary>
        public static Landfall.TABS.Unit SpawnInBattle(UnitBlueprint bp, Landfall.TABS.Team team, Vector3 position, Quaternion rotation)
        {
            GameObject[] spawned = bp.Spawn(position, rotation, team, 1f, null);
            // Null when the spawn returned nothing or a destroyed object.
            if (spawned == null || spawned.Length == 0 || spawned[0] == null) return null;
            return spawned[0].GetComponent<Landfall.TABS.Unit>() ?? spawned[0].GetComponentInChildren<Landfall.TABS.Unit>();
        }

        /// <summary>Takes a unit off the field, through the game's brush where there is one.</summary>
        public static void RemoveUnit(Landfall.TABS.Unit unit)
        {
            if (unit == null) return;
            BaseGameMode mode = Mode;
            try
            {
                // Without a brush, or when the brush throws, the unit's GameObject is destroyed
                // directly.
                if (mode != null && mode.Brush != null) mode.Brush.RemoveUnitInternal(unit, unit.Team);
                else UnityEngine.Object.Destroy(unit.gameObject);
            }
            catch (Exception) { UnityEngine.Object.Destroy(unit.gameObject); }
        }

        /// <summary>The camera's possession ability, searched for at most once a frame.</summary>
        public static CameraAbilityPossess Possession
        {
            get
            {
                // A missing or inactive ability is searched for again, but at most once per frame,
                // since FindObjectOfType scans the whole scene.
                if ((_possession == null || !_possession.isActiveAndEnabled)
                        && _possessionSought != Time.frameCount)
                {
                    _possessionSought = Time.frameCount;
                    _possession = UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
                }
                return _possession;
            }
        }

        public static string GameVersion
        {
            get
            {
                // Never throws: a failure gives "unknown" with the exception's type name.
                try { return ContentDatabase.Instance().LandfallContentDatabase.GetVersion(); }
                catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
            }
        }
    }
}
