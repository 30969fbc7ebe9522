// Stand-in for the game's battle mode: the game mode with its state, time, budget and team layouts,
// the placement brush, and the unit parts a battle uses (data, health, weapons, team holders).
// A battle steps every living unit toward its nearest foe (the possessed one by the player's
// W/A/S/D and left click), lets it strike when in reach, and reports a winner once one team has
// no units left.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Budget;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using State = Landfall.TABS.GameState.GameState;

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.PlacementState;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState() { GameState = GameState.BattleState; }
    }
}

namespace Landfall.TABS.Services
{
    /// <summary>The battle clock's speed: the set time scale, or nothing while paused.</summary>
    public class TimeService
    {
        private bool _paused;
        private float _scale = 1f;
        public float TimeScale => _paused ? 0f : _scale;
        public bool IsPaused() => _paused;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause() { _paused = true; }
        public void UnPause() { _paused = false; }
        /// <summary>Sets the time scale at once (the stand-in does not fade it in).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(float timeScale, float fadeTime, bool pause) { _scale = timeScale; }
    }
}

namespace Landfall.TABS.Budget
{
    /// <summary>What each team has spent on the units it placed.</summary>
    public class BattleBudget
    {
        private readonly Dictionary<Team, int> _spent = new Dictionary<Team, int>();
        public int GetBudget(Team team) => _spent.TryGetValue(team, out int spent) ? spent : 0;
        public void SetBudget(Team team, int spent) { _spent[team] = spent; }
    }
}

namespace Landfall.TABS.GameMode
{
    public class CurtainController
    {
        public bool AreCurtainsClosed { get; internal set; }
        public void OpenCurtains() { AreCurtainsClosed = false; }
    }

    /// <summary>The units each team has placed.</summary>
    public class TeamLayouts
    {
        internal readonly Dictionary<Team, List<Unit>> Placed = new Dictionary<Team, List<Unit>>();
        internal List<Unit> Of(Team team) => Placed.TryGetValue(team, out var list) ? list : Placed[team] = new List<Unit>();
        public bool TeamLayoutHasUnits(Team team) => Of(team).Any(u => u != null);
        public void ClearTeamLayout(Team team, bool destroyUnits)
        {
            if (destroyUnits) foreach (var unit in Of(team)) if (unit != null) UnityEngine.Object.Destroy(unit.transform.root.gameObject);
            Of(team).Clear();
        }
    }

    public class BaseGameMode : MonoBehaviour
    {
        /// <summary>Walking speed of a unit with a speed multiplier of 1, in metres a second.</summary>
        private const float WalkSpeed = 3f;
        [SerializeField] private PlacementSequencer m_enterPlacementStateSequencer = new PlacementSequencer();
        public GameStateManager GameStateManager { get; } = new GameStateManager();
        public TimeService TimeService { get; } = new TimeService();
        public TeamLayouts TeamLayouts { get; } = new TeamLayouts();
        public BattleBudget BattleBudget { get; } = new BattleBudget();
        public CurtainController CurtainController { get; } = new CurtainController();
        public UnitPlacementBrush Brush { get; private set; }
        public SandboxPlacementCamera PlacementCamera { get; private set; }
        protected PlacementUI PlacementUI { get; private set; }
        /// <summary>Seconds of battle fought, at the time service's scale.</summary>
        internal static float BattleClock;
        /// <summary>A left click since the last battle step: the possessed unit swings.</summary>
        private bool _swing;
        /// <summary>The team the battle was decided for, once it is.</summary>
        public Team? Winner { get; private set; }
        public string WinnerText { get; private set; } = "";

        protected virtual void Awake()
        {
            var brush = new GameObject("UnitPlacementBrush");
            brush.transform.SetParent(transform, false);
            Brush = brush.AddComponent<UnitPlacementBrush>();
            Brush.Mode = this;
            var ui = new GameObject("PlacementUI");
            ui.transform.SetParent(transform, false);
            PlacementUI = ui.AddComponent<PlacementUI>();
            PlacementCamera = FindObjectOfType<SandboxPlacementCamera>();
        }

        protected virtual void Update()
        {
            if (GameStateManager.GameState == State.PlacementState) PlacementStateUpdate();
            UpdateForEnterExitBattle();
            _swing |= GameStateManager.GameState == State.BattleState && Input.GetMouseButtonDown(0);
        }

        protected virtual void FixedUpdate()
        {
            if (GameStateManager.GameState != State.BattleState || Winner != null) return;
            float dt = Time.fixedDeltaTime * TimeService.TimeScale;
            BattleClock += dt;
            StepUnits(dt);
            DecideWinner();
        }

        /// <summary>The sandbox's placement tick: the brush does the placing, so there is nothing more here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlacementStateUpdate() { }

        /// <summary>Space starts the battle from placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateForEnterExitBattle()
        {
            if (GameStateManager.GameState == State.PlacementState && Input.GetKeyDown(KeyCode.Space)) StartGame();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            if (GameStateManager.GameState == State.BattleState) return;
            SandboxPlacementCamera.InFreeLook = false;
            GameStateManager.EnterBattleState();
        }

        /// <summary>Decides the battle for the one team that still has living units.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner()
        {
            if (Winner != null) return;
            var standing = FindObjectsOfType<Unit>().Where(u => !u.dead).Select(u => u.Team).Distinct().ToList();
            if (standing.Count == 1) OnWinnerDecided(standing[0], standing[0] + " wins");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWinnerDecided(Team winner, string text)
        {
            Winner = winner; WinnerText = text ?? "";
            Console.WriteLine("[game] battle decided: " + winner + (WinnerText.Length > 0 ? " (" + WinnerText + ")" : ""));
        }

        protected void EnterFreelook() { SandboxPlacementCamera.InFreeLook = true; }
        protected void ExitFreeLook() { SandboxPlacementCamera.InFreeLook = false; }

        /// <summary>
        /// One step: each living unit that is not possessed is given its nearest foe, a heading
        /// and a speed through its UnitAPI; the possessed one takes them from the player's controls.
        /// Each then moves by what the API holds, and strikes when told to.
        /// </summary>
        private void StepUnits(float dt)
        {
            var units = FindObjectsOfType<Unit>().Where(u => !u.dead && u.api != null && u.data != null && u.data.mainRig != null).ToList();
            foreach (var unit in units)
            {
                UnitAPI api = unit.api;
                if (unit.dead) continue;
                Vector3 at = unit.data.mainRig.position;
                Unit foe = null; float best = float.MaxValue;
                foreach (var other in units)
                {
                    if (other.dead || other.Team == unit.Team) continue;
                    float d = (other.data.mainRig.position - at).sqrMagnitude;
                    if (d < best) { best = d; foe = other; }
                }
                Vector3 foeAt = foe != null ? foe.data.mainRig.position : at, toward = foeAt - at;
                toward.y = 0f;
                float distance = toward.magnitude;
                bool inReach = foe != null && distance <= api.GetAttackRange();
                if (api.IsPossessed) Control(api, foe, foeAt, inReach);
                else if (foe == null) { api.SetMovementSpeed(0f); continue; }
                else
                {
                    var target = new TargetData { DistanceToTarget = distance, TargetInAttackRange = inReach ? 1 : 0, TargetInPreferredRange = distance <= api.GetPrefferedRange() ? 1 : 0 };
                    api.SetAttackTarget(foeAt, foe.data.mainRig, foe.data, target, true, inReach);
                    api.SetLookDirection(distance > 0.01f ? toward / distance : unit.transform.forward);
                    api.SetMovementSpeed(inReach ? 0f : 1f);
                }
                Vector3 heading = api.Heading; heading.y = 0f;
                if (heading.sqrMagnitude > 0.0001f)
                {
                    heading.Normalize();
                    unit.transform.rotation = Quaternion.LookRotation(heading);
                    float speed = WalkSpeed * (unit.unitBlueprint != null ? unit.unitBlueprint.movementSpeedMuiltiplier : 1f);
                    unit.transform.position += heading * api.Speed * speed * dt;
                }
                if (api.StartAttack) unit.GetComponent<WeaponHandler>()?.Attack(api.TargetPosition);
            }
            _swing = false;
        }

        /// <summary>
        /// The possession controls in place of the AI: W/A/S/D, while held, walk the unit on the ground
        /// relative to the main camera's heading, and a left click swings at the nearest foe in reach.
        /// </summary>
        private void Control(UnitAPI api, Unit foe, Vector3 foeAt, bool inReach)
        {
            Vector3 forward = Camera.main != null ? Camera.main.transform.forward : api.transform.forward;
            forward.y = 0f; forward.Normalize();
            Vector3 walk = forward * (Held(KeyCode.W) - Held(KeyCode.S)) + Vector3.Cross(Vector3.up, forward) * (Held(KeyCode.D) - Held(KeyCode.A));
            api.Speed = walk.sqrMagnitude > 0.0001f ? 1f : 0f;
            if (api.Speed > 0f) api.Heading = walk;
            api.TargetPosition = foeAt; api.TargetData = foe != null ? foe.data : null;
            api.StartAttack = _swing && inReach;
        }

        private static float Held(KeyCode key) => Input.GetKey(key) ? 1f : 0f;
    }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>Runs the brush's placement steps; its camera ray is the main camera's mouse ray.</summary>
    [Serializable]
    public class PlacementSequencer
    {
        public bool IsRunning { get; internal set; }
        public Ray GetCameraRay() => Camera.main != null ? Camera.main.ScreenPointToRay(Input.mousePosition) : new Ray(Vector3.zero, Vector3.down);
    }

    /// <summary>What the brush does with the object under the cursor.</summary>
    public class BrushBehaviourBase
    {
        private readonly UnitPlacementBrush _brush;
        public BrushBehaviourBase(UnitPlacementBrush brush) { _brush = brush; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HoveringStaticSceneObjects(GameObject go, Vector3 worldPosition, Vector3 surfaceNormal)
        {
            var cursor = _brush.Cursor;
            cursor.transform.position = worldPosition;
            var rotation = Quaternion.identity;
            cursor.SetCursorState(SceneSettings.GetTeamTerritory(worldPosition, ref rotation).CanPlace ? PlacementCursorState.Allowed : PlacementCursorState.Denied);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BrushPositionDelta(Vector3 newPos) { _brush.Cursor.transform.position = newPos; }

        /// <summary>Places the chosen unit on the team whose ground the point is on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrimaryActionOnObject(GameObject go, Vector3 worldPosition)
        {
            var rotation = Quaternion.identity;
            var territory = SceneSettings.GetTeamTerritory(worldPosition, ref rotation);
            if (territory.CanPlace && _brush.UnitToSpawn != null)
                _brush.PlaceUnitInternal(_brush.UnitToSpawn, territory.Team, worldPosition, rotation, true, null, false, false, false, 0);
        }
    }

    public class UnitPlacementBrush : MonoBehaviour
    {
        [SerializeField] private bool m_shouldUpdate = true;
        [SerializeField] private PlacementSequencer m_sequencer = new PlacementSequencer();
        private BrushBehaviourBase _behaviour;
        internal GameMode.BaseGameMode Mode;
        public PlacementCursor Cursor { get; private set; }
        public bool IsRunningPlacementRoutine => m_sequencer.IsRunning;
        /// <summary>The unit the player has picked to place: the first of the game's units until another is picked.</summary>
        public UnitBlueprint UnitToSpawn { get; set; }

        private void Awake()
        {
            _behaviour = new BrushBehaviourBase(this);
            Cursor = new GameObject("PlacementCursor").AddComponent<PlacementCursor>();
            Cursor.transform.SetParent(transform, false);
            UnitToSpawn = DM.ContentDatabase.Instance().GetAllUnitBlueprints().FirstOrDefault();
        }

        public void ShouldUpdate(bool shouldUpdate) { m_shouldUpdate = shouldUpdate; }

        /// <summary>Follows the mouse over the field and places on a left click while placing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!m_shouldUpdate || Mode == null || Mode.GameStateManager.GameState != State.PlacementState) return;
            Ray ray = m_sequencer.GetCameraRay();
            if (!Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 5000f, ~0, QueryTriggerInteraction.Ignore)) return;
            _behaviour.HoveringStaticSceneObjects(hit.collider.gameObject, hit.point, hit.normal);
            if (Input.GetMouseButtonDown(0)) _behaviour.PrimaryActionOnObject(hit.collider.gameObject, hit.point);
        }

        /// <summary>Spawns a unit into the team's layout and charges its cost to the team's budget.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceUnitInternal(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation, bool payForUnit,
            Transform parent, bool mirrored, bool fromSavedLayout, bool silent, int variant)
        {
            if (blueprint == null) return;
            foreach (var root in blueprint.Spawn(position, rotation, team))
            {
                if (parent != null) root.transform.SetParent(parent, true);
                var unit = root.GetComponent<Unit>();
                if (unit != null) Mode.TeamLayouts.Of(team).Add(unit);
            }
            if (payForUnit) Mode.BattleBudget.SetBudget(team, Mode.BattleBudget.GetBudget(team) + blueprint.GetUnitCost());
        }

        /// <summary>Takes a placed unit (with whatever it rides) off the field and refunds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit, Team team)
        {
            if (unit == null) return;
            if (Mode.TeamLayouts.Of(team).Remove(unit) && unit.unitBlueprint != null)
                Mode.BattleBudget.SetBudget(team, Math.Max(0, Mode.BattleBudget.GetBudget(team) - unit.unitBlueprint.GetUnitCost()));
            Destroy(unit.transform.root.gameObject);
        }
    }
}

public class SandboxGameMode : Landfall.TABS.GameMode.BaseGameMode { }

/// <summary>Keeps which game mode the next map is loaded with, and the one running.</summary>
public class GameModeService
{
    private Type _next = typeof(SandboxGameMode);
    public Landfall.TABS.GameMode.BaseGameMode CurrentGameMode { get; internal set; }
    public void SetGameMode<T>() where T : Landfall.TABS.GameMode.BaseGameMode { _next = typeof(T); }
    internal Type NextGameMode => _next;
}

/// <summary>The game's services, one of each kind, created on first use.</summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class, new()
    {
        if (!Services.TryGetValue(typeof(T), out object service)) Services[typeof(T)] = service = new T();
        return (T)service;
    }
}

public static class CampaignPlayerDataHolder
{
    public static bool PlayedSandbox { get; private set; }
    public static void StartedPlayingSandbox() { PlayedSandbox = true; }
}

public static class UIScreenInputBlocker
{
    public static bool BlockInput;
    public static bool BlockCameraMovement;
}

public enum DamageType { Default, Fall }

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs => GetComponentsInChildren<Rigidbody>();
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public bool Dead;
    public float health, maxHealth;
    public float cantFallForSeconds;
    public Rigidbody mainRig, targetMainRig;
    public Transform torso, characterForwardObject;
    public RigidbodyHolder allRigs;
    public HealthHandler healthHandler;
}

public class HealthHandler : MonoBehaviour
{
    private Unit unit;
    private void Awake() { unit = GetComponent<Unit>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (unit == null || unit.dead) return;
        unit.data.health -= damage;
        if (unit.data.health <= 0f) Die(damager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Unit damager = null)
    {
        if (unit == null || unit.dead) return;
        unit.dead = true; unit.data.Dead = true;
        unit.data.health = Mathf.Min(unit.data.health, 0f);
    }
}

/// <summary>Swings or fires the unit's weapon at its AI target when the weapon is ready.</summary>
public class WeaponHandler : MonoBehaviour
{
    internal Weapon weapon;
    private float _ready;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 aimPoint)
    {
        float now = Landfall.TABS.GameMode.BaseGameMode.BattleClock;
        if (weapon == null || now < _ready) return;
        var target = GetComponent<UnitAPI>()?.TargetData;
        if (target == null || target.Dead || target.healthHandler == null) return;
        _ready = now + weapon.internalCooldown;
        var range = weapon.GetComponent<RangeWeapon>();
        float damage = range != null ? range.ProjectileDamage : weapon.GetComponent<CollisionWeapon>()?.damage ?? 0f;
        target.healthHandler.TakeDamage(damage, (aimPoint - transform.position).normalized, GetComponent<Unit>());
    }
}

public class Weapon : MonoBehaviour
{
    public float internalCooldown = 1f;
    public float maxRange = 1.5f;
}

public class MeleeWeapon : Weapon
{
    [SerializeField] private Transform forcePoint;
}

public class CollisionWeapon : MonoBehaviour
{
    public float damage = 20f;
    [SerializeField] private Transform multiplierPoint;
}

public class ObjectToSpawn { }
public class HitData { }

public class RangeWeapon : MonoBehaviour
{
    [SerializeField] private GameObject objectToSpawn;
    public float spawnDelay, spread, delayPerSpawn;
    public int numberOfObjects = 1;
    /// <summary>What one volley does: the projectile's damage for each object fired.</summary>
    internal float ProjectileDamage => (objectToSpawn != null ? objectToSpawn.GetComponent<ProjectileHit>()?.damage ?? 0f : 0f) * Math.Max(1, numberOfObjects);
    internal void SetProjectile(GameObject projectile) { objectToSpawn = projectile; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTeamHolder(GameObject projectile, Rigidbody rig) { TeamHolder.AddTeamHolder(projectile, GetComponentInParent<Unit>(), GetComponentInParent<TeamHolder>()); }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 20f;
    private TeamHolder teamHolder;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(ObjectToSpawn objectToSpawn, HitData hitData) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTeam() { teamHolder = GetComponent<TeamHolder>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(RaycastHit sentHit, float multiplier) { }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float selfImpulse;
}

public class RaycastTrail : MonoBehaviour
{
    public LayerMask mask;
}

/// <summary>Which team an object (a unit, a projectile, an effect) fights for, and who spawned it.</summary>
public class TeamHolder : MonoBehaviour
{
    public Team team;
    public GameObject spawner;
    private TeamHolder rootTeam;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TeamHolder AddTeamHolder(GameObject go, Unit unit, TeamHolder parentHolder)
    {
        var holder = go.GetComponent<TeamHolder>() ?? go.AddComponent<TeamHolder>();
        holder.team = unit != null ? unit.Team : parentHolder != null ? parentHolder.team : holder.team;
        holder.spawner = unit != null ? unit.gameObject : parentHolder != null ? parentHolder.spawner : null;
        holder.rootTeam = parentHolder != null && parentHolder.rootTeam != null ? parentHolder.rootTeam : parentHolder;
        return holder;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TeamHolder AddTeamHolder(GameObject go, GameObject source)
        => AddTeamHolder(go, source != null ? source.GetComponentInParent<Unit>() : null, source != null ? source.GetComponentInParent<TeamHolder>() : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeOnSpawn() { if (rootTeam == null && transform.parent != null) rootTeam = transform.parent.GetComponentInParent<TeamHolder>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release() { spawner = null; rootTeam = null; }
}

public class RiderHolder : MonoBehaviour
{
    public List<GameObject> riders = new List<GameObject>();
}

public class Mount : MonoBehaviour
{
    [SerializeField] private DataHandler otherData;
}

public class MountPos : MonoBehaviour { }

/// <summary>Marks a prop that protects (a shield); the plugin looks for it on shield donors.</summary>
public class Armor : MonoBehaviour { }

public class Holdable : MonoBehaviour
{
    [SerializeField] private DataHandler holderData;
    private void Dissarm() { holderData = null; transform.SetParent(null, true); }
}

public class SkeletonDeathAction : MonoBehaviour { }

public class Wings : MonoBehaviour
{
    public bool useWings;
    public LayerMask mask;
}

public class TeamColor : MonoBehaviour
{
    public Team Team { get; private set; }
    public void SetTeamColor(Team team) { Team = team; }
}

public enum PlacementCursorState { Allowed, Denied }

public class PlacementCursor : MonoBehaviour
{
    public PlacementCursorState State { get; private set; }
    public void SetCursorState(PlacementCursorState state) { State = state; }
}

/// <summary>The camera ability that lets the player take over a unit.</summary>
public class CameraAbilityPossess : MonoBehaviour
{
    public Unit currentUnit;
    public bool IsPossessing => currentUnit != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterUnit(Unit unit)
    {
        if (unit == null || unit.dead) return;
        ExitUnit();
        currentUnit = unit; unit.api.IsPossessed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitUnit()
    {
        if (currentUnit != null && currentUnit.api != null) currentUnit.api.IsPossessed = false;
        currentUnit = null;
    }
}

public class TransferPossession : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Transfer(GameObject target)
    {
        var possession = FindObjectOfType<CameraAbilityPossess>();
        var unit = target != null ? target.GetComponentInChildren<Unit>() : null;
        if (possession != null && unit != null) possession.EnterUnit(unit);
    }
}

public class CopySelf : MonoBehaviour
{
    private bool done;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect() { done = true; }
}

public class MeleeWeaponCopySelf : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect(Transform hitTransform, Collision collision) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawnedUnit(Unit unit, GameObject spawned, Vector3 position, bool isTemporary) { }
}

/// <summary>An ability trigger: it fires when its conditions hold.</summary>
public class ConditionalEvent : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckConditions() => isActiveAndEnabled;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckConditionsUpdate() { }
}

public class SpecialAbility : CharacterItem { }
