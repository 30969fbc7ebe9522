// Stand-in for the game's Landfall.TABS namespaces: units and their blueprints, database ids and
// entities, props, maps, the placement camera, the unit editor and the unit AI's entry points.
// Plain holders; the battle itself runs in GameMode.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using Unity.Mathematics;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public static DatabaseID DefaultUnassignedID => new DatabaseID(-1, 0);
        public bool Equals(DatabaseID other) => m_modID == other.m_modID && m_ID == other.m_ID;
        public override bool Equals(object obj) => obj is DatabaseID other && Equals(other);
        public override int GetHashCode() => m_modID * 397 ^ m_ID;
        public static bool operator ==(DatabaseID a, DatabaseID b) => a.Equals(b);
        public static bool operator !=(DatabaseID a, DatabaseID b) => !a.Equals(b);
        public override string ToString() => m_modID + ":" + m_ID;
    }

    [Serializable]
    public class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name { get; set; }
        public Sprite Icon;
        /// <summary>Hands the icon over when there is one; an entity without an icon never answers.</summary>
        public void GetSpriteIconAsync(Action<Sprite> onLoaded) { if (Icon != null) onLoaded?.Invoke(Icon); }
    }

    [Serializable]
    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Vector3 m_scale = Vector3.one;
        public int[] m_colors = new int[0];
        public bool[] m_isTeamColor = new bool[0];
        public UnitRig.EquipType m_equip;
    }

    public class MapAsset : ScriptableObject
    {
        public string MapName;
    }

    public class VoiceBundle : ScriptableObject
    {
        public string VocalRef;
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
    }

    /// <summary>The saved form of a blueprint (what the unit editor writes to a .unit file).</summary>
    [Serializable]
    public class SerializedUnitBlueprint
    {
        public string name;
        public DatabaseID guid;
        public DatabaseID voiceBundle;
        public float voicePitch;
        public float health;
        public float sizeMultiplier;
    }

    public class UnitBlueprint : ScriptableObject
    {
        [SerializeField] private DatabaseEntity m_entity = new DatabaseEntity();
        [SerializeField] private DatabaseID m_rightWeaponDatabaseId;
        [SerializeField] private DatabaseID m_leftWeaponDatabaseId;
        [SerializeField] private string vocalRef;
        [SerializeField] private string vocalPathData;
        public UnitBlueprint[] Riders;
        public DatabaseEntity Entity => m_entity;
        public string Name { get => m_entity.Name; set => m_entity.Name = value; }
        public string VocalRef => vocalRef;
        public float VoicePitch = 1f;
        public VoiceBundle voiceBundle;
        public bool IsCustomUnit, IsModUnit;
        public int UnitCost = 100;
        public float health = 100f, sizeMultiplier = 1f, massMultiplier = 1f, movementSpeedMuiltiplier = 1f, turnSpeed = 1f;
        public float rangeMultiplier = 1f, weaponSeparation;
        public bool forceNoRandomSize, holdinigWithTwoHands, scaleWeapons;
        public GameObject UnitBase, Head, Hip, Torso, ArmLeft, ArmRight, ElbowLeft, ElbowRight, WristLeft, WristRight;
        public GameObject LegLeft, LegRight, KneeLeft, KneeRight, FootLeft, FootRight;
        public GameObject RightWeapon, LeftWeapon, rightProjectile, leftProjectile;
        public PropItemData RightWeaponData, LeftWeaponData;
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public UnitBlueprint Mount;
        public UnitBlueprint[] UnitRiders;

        public int GetUnitCost(bool includeRiders = true)
        {
            int cost = UnitCost;
            if (includeRiders && UnitRiders != null) foreach (var rider in UnitRiders) if (rider != null) cost += rider.GetUnitCost(false);
            return cost;
        }

        public object SerializedUnit(DatabaseID voice) => new SerializedUnitBlueprint
        {
            name = Name, guid = m_entity.GUID, voiceBundle = voice, voicePitch = VoicePitch, health = health, sizeMultiplier = sizeMultiplier,
        };

        /// <summary>Builds the unit's body on the field (its mount first, when it rides one) and returns the spawned roots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float sizeMultiplier = 1f, TFBGames.UnitPoolInfo? poolInfo = null)
        {
            var spawned = new List<GameObject>();
            Unit mount = Mount == null ? null : Mount.Spawn(position, rotation, team, sizeMultiplier)[0].GetComponent<Unit>();
            if (mount != null) spawned.Add(mount.gameObject);
            var unit = Unit.Build(this, position + (mount != null ? Vector3.up : Vector3.zero), rotation, team, sizeMultiplier * this.sizeMultiplier);
            if (mount != null) { unit.transform.SetParent(mount.transform, true); unit.IsRider = true; mount.GetComponent<RiderHolder>().riders.Add(unit.gameObject); }
            spawned.Insert(0, unit.gameObject);
            return spawned.ToArray();
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitAPI api;
        public DataHandler data;
        public bool dead;
        public float m_AttackDistance = 1.5f;
        public List<GameObject> spawnedObjects = new List<GameObject>();
        public UnitBlueprint unitBlueprint;
        public Team Team { get; set; }
        public bool IsRider { get; internal set; }
        public Stitcher.TransformCatalog.RigType RigType { get; set; } = Stitcher.TransformCatalog.RigType.Human;

        /// <summary>
        /// A body: the root with the unit's parts, a torso carrying the main rigidbody, and the
        /// blueprint's weapons in hand.
        /// </summary>
        internal static Unit Build(UnitBlueprint blueprint, Vector3 position, Quaternion rotation, Team team, float size)
        {
            var root = new GameObject(blueprint.Name ?? blueprint.name);
            root.transform.position = position; root.transform.rotation = rotation; root.transform.localScale = Vector3.one * size;
            var unit = root.AddComponent<Unit>();
            unit.unitBlueprint = blueprint; unit.Team = team;
            var torso = new GameObject("Torso");
            torso.transform.SetParent(root.transform, false);
            torso.transform.localPosition = Vector3.up;
            var data = root.AddComponent<DataHandler>();
            data.unit = unit; data.torso = torso.transform; data.characterForwardObject = root.transform;
            data.mainRig = torso.AddComponent<Rigidbody>();
            data.allRigs = root.AddComponent<RigidbodyHolder>();
            data.healthHandler = root.AddComponent<HealthHandler>();
            data.health = data.maxHealth = blueprint.health;
            unit.data = data;
            root.AddComponent<TeamHolder>().team = team;
            root.AddComponent<RiderHolder>();
            var weapons = root.AddComponent<WeaponHandler>();
            foreach (var prefab in new[] { blueprint.RightWeapon, blueprint.LeftWeapon })
            {
                if (prefab == null) continue;
                var held = UnityEngine.Object.Instantiate(prefab, torso.transform);
                held.SetActive(true);
                var weapon = held.GetComponent<Weapon>();
                if (weapon != null && weapons.weapon == null) { weapons.weapon = weapon; unit.m_AttackDistance = weapon.maxRange * blueprint.rangeMultiplier; }
            }
            unit.api = root.AddComponent<UnitAPI>();
            unit.api.IsRangedUnit = weapons.weapon != null && weapons.weapon.GetComponent<RangeWeapon>() != null;
            return unit;
        }
    }

    public class UnitRig : MonoBehaviour
    {
        public enum EquipType { Default, Left, Right, Both }
        public enum GearType { Head, Neck, Shoulders, Torso, Arms, Wrists, Hands, Waist, Legs, Feet, Skins }

        /// <summary>Puts a copy of a prop on this rig with its placement data.</summary>
        public GameObject SpawnProp(CharacterItem item, PropItemData data, Stitcher.TransformCatalog.RigType rigType, Team team, object colorOverride, bool isPreview)
        {
            if (item == null) return null;
            var prop = UnityEngine.Object.Instantiate(item.gameObject, transform);
            prop.SetActive(true);
            prop.transform.localPosition = data?.m_positionOffset ?? Vector3.zero;
            prop.transform.localScale = data?.m_scale ?? Vector3.one;
            return prop;
        }
    }

    public class CharacterItem : MonoBehaviour
    {
        [Serializable] public class MaterialSlot { public Material m_material; }
        public DatabaseEntity Entity { get; set; } = new DatabaseEntity();
        public string DisplayName { get; set; }
        public UnitRig.GearType GearT { get; set; }
        public PropItemData PropData { get; set; } = new PropItemData();
        public MaterialSlot[] DefaultColors { get; set; } = new MaterialSlot[0];
    }

    public class UnitSpawner : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        private Unit rootUnit;
        private TeamHolder teamHolder;

        /// <summary>Spawns the spawner's blueprint where it stands, on its owner's team.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit Spawn()
        {
            if (unitBlueprint == null) return null;
            Team team = rootUnit != null ? rootUnit.Team : teamHolder != null ? teamHolder.team : Team.Red;
            return unitBlueprint.Spawn(transform.position, transform.rotation, team)[0].GetComponent<Unit>();
        }
    }

    public class PlacementUI : MonoBehaviour
    {
        /// <summary>The placement screen's start button: starts the game mode's battle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBattle() { GetComponentInParent<BaseGameMode>()?.StartGame(); }
    }

    public class CursorManager : MonoBehaviour { }

    public class SandboxPlacementCamera : MonoBehaviour
    {
        public static bool InFreeLook;
        [SerializeField] private bool m_AllowMovement = true;
        [SerializeField] private CameraMovement m_cameraMovement;
        [SerializeField] private float m_PlacementCameraForce = 50f;
        [SerializeField] private Vector3 placementDefaultPos;
        [SerializeField] private Vector3 cameraPlacementStartPosition;
        [SerializeField] private Quaternion m_freelookStartRotation = Quaternion.identity;
        public bool IsReturning { get; private set; }
        public bool IsResettingRotation { get; private set; }

        private void Awake() { m_cameraMovement = GetComponent<CameraMovement>() ?? gameObject.AddComponent<CameraMovement>(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AllowMovement(bool allow) { m_AllowMovement = allow; }
        public bool IsInFreeLook() => InFreeLook;
        public void ToggleFreeLook() { InFreeLook = !InFreeLook; }
    }
}

namespace Landfall.TABS.AI.Components
{
    public struct TargetData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;
    }
}

namespace Landfall.TABS.AI
{
    using Landfall.TABS.AI.Components;

    /// <summary>
    /// A unit's AI entry points. The game mode's battle step feeds each one its target, heading and
    /// speed through these setters, then moves the body and attacks with what they hold.
    /// </summary>
    public class UnitAPI : MonoBehaviour
    {
        public bool IsPossessed { get; internal set; }
        public bool IsRangedUnit { get; internal set; }
        internal Vector3 TargetPosition, Heading;
        internal DataHandler TargetData;
        internal bool StartAttack;
        internal float Speed;

        public float GetAttackRange() => GetComponent<Unit>().m_AttackDistance;
        public float GetPrefferedRange() => IsRangedUnit ? GetAttackRange() * 0.8f : GetAttackRange();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(float3 targetPos, Rigidbody targetRig, DataHandler targetData, TargetData target, bool canSee, bool startAttack)
        {
            TargetPosition = new Vector3(targetPos.x, targetPos.y, targetPos.z); TargetData = targetData;
            StartAttack = canSee && startAttack;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction, bool instant = false) { Heading = direction; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool instant = false) { Speed = speed; }
    }
}

namespace Landfall.TABS.AI.Systems
{
    /// <summary>The path system of the unit AI: which A* scene and seeker units path on.</summary>
    public class CalculateNavPathSystem
    {
        private AstarPath m_pathObject;
        private Pathfinding.Seeker m_seeker;
        private bool m_hasNavmesh;
        private bool m_hasLargeUnitNavmesh;
    }
}

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorManager : MonoBehaviour
    {
        private static bool isTestingUnit;
        private UnitBlueprint loadedUnit;
        public GamepadUI.StateManager.Core.UIStateManager.InterfaceStateManager UIManager;
        public void LoadUnit(UnitBlueprint blueprint) { loadedUnit = blueprint; }
    }
}
