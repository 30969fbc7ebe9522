/*
 * Binds the TABS units that appear during a battle to campaign combatants, retires them as they go
 * down or flee, decides when a result is stable, and runs siege artillery. A native spawn is
 * bracketed: BeginNativeSpawn issues a ticket (or blocks the spawn), ObserveNativeBody and
 * ObserveReplacementBlueprint record the unit produced, and CompleteNativeSpawn either binds that
 * unit's body bundle or removes it. The actor registry, _actors, _actorOwners, _handoffSources,
 * _nativeSpawns and the scheduler's temporary reservations are shared state that every one of
 * these paths keeps in step. Negative group ids mark temporary copies whose reservation token is
 * the negated id. MountSiegeGuns builds the gun list once, and UpdateSiegeArtillery then fires
 * guns via ShotTarget and moves shots each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// One battle on TABS. The campaign records what happened before
/// and after; only the fighting between happens here.
/// </summary>
internal sealed partial class BattleSession {
    /// <summary>
    /// Pre-incremented before use, so tokens start at 1 and stay positive; a copy's Combatant Id is
    /// the negated token, which is how a negative group later maps back to its reservation.
    /// </summary>
    int _nextTemporaryToken;
    /// <summary>
    /// Paired with _finishCandidateSince in StableFinish; if the evaluated winner changes, the
    /// stability wait restarts.
    /// </summary>
    WinnerSide _finishCandidateWinner;
    bool _shotDamagerWarned;
    float _nextCorpseRest;
    int _lastPossessedGroup;
    const float SightRange = 7.5f;
    const float SightRangeIndoors = 6f;
    const float SightCone = 0.55f;
    const float Touching = 2.2f;
    const float NoticeSeconds = 0.7f;
    const float ShoutRange = 16f;
    const float LockpickSeconds = 2.5f;
    const float LockpickReach = 2.4f;
    Vector3 _missionStart;
    bool _missionStartSet;
    NightScene _night;
    bool _missionLeftTown;
    readonly BannerlordPlugin _plugin;
    readonly TabsBannerlord.Core.Campaign.Campaign _campaign;
    readonly HeroEquipmentBlueprints _equipment;
    public readonly TabsBannerlord.Core.Campaign.BattlePlan Plan;
    public readonly ReinforcementScheduler Scheduler;
    public readonly OrderSystem Orders;
    public readonly string AttemptId;
    public bool StartingNativeBattle;
    public BattleEvaluation Evaluation;
    float _schedulerDt;
    public bool EntryChoicePending;
    public bool StalemateChoicePending;
    public bool FullRetreat;
    public float BattleSeconds;
    public CommitResult Commit;
    public bool SlowMotion;
    int _sceneHandle;
    float _lastZoneCheck;
    float _lastCasualtyTime;
    float _retreatStarted;
    DeploymentArea _deploymentArea;
    DeploymentNativeControl _deploymentControls;
    bool _deploymentStartRequested;
    float _nextDeploymentPreview;
    PendingDeploymentFormation _pendingFormation;
    int _deploymentOrderRevision;
    const float ReadingSeconds = 4.5f;
    const float BlowGrace = 5f;
    const float AfterSeconds = 4.5f;
    bool _blowAllowed;
    bool _forced;
    Camera _cutCamera;
    Camera _hiddenMain;
    int _hiddenMask;
    GameObject _fieldRoot;
    SiegeBattleGeometry _fieldGeometry;
    ArenaNavigation _fieldNavigation;
    SiegeSceneSettings _fieldSettings;
    float _nextKeepScan;
    BattleLighting _lighting;
    GameObject _modSceneRoot;
    ModBattleScene _modScene;
    ArenaNavigation _modSceneNavigation;
    SiegeSceneSettings _modSceneSettings;
    int _enemyCount;
    Vector3 _enemyCentre;
    const float HoldFireDefence = 3.5f;
    GroupOrder? _cursorOrder;
    int _cursorOrderFrame;
    BattleOrderMarkers _orderMarkers;
    bool _orderMarkersUnavailable;
    float _orderFeedbackUntil;
    int _projectileCaptures;
    GameObject _siegeRoot;
    SiegeBattleGeometry _siegeGeometry;
    SiegeNavigation _siegeNavigation;
    const float SiegeEngineLineZ = -59f;
    SiegeSceneSettings _siegeSettings;
    SiegeAssault _siegeAssault;
    SiegeEngines _siegeEngines;
    SiegeNavLayout _siegeLayout;
    float _nextClimbScan;
    float _nextArrowSillCheck;
    int _arrowSillProjectileMask;
    bool _arrowSillWarned;
    float _nextUnstick;
    float _nextSiegePlan;
    int _pathBudgetFrame;
    int _pathBudget;
    bool _siegeOverrun;
    bool _siegeSally;
    float _nextSiegeDiagnostics;
    List<Vector3> _heavySpots;
    const float LiftThreshold = 0.6f;
    /// <summary>
    /// ShotTarget skips any target closer than this horizontal distance to the muzzle.
    /// </summary>
    internal const float MinimumSiegeShotRange = 15f;
    bool _attackerArchersAssault;
    const int HeavyReserve = 4;
    const float HipHeight = 1.1f;
    const float ReachHeight = 1.2f;
    SiegeUnitInfo _engageEnemy;
    const float WedgedSeconds = 1.5f;
    const float NoProgressSeconds = 4f;
    const float FreeCooldown = 5f;
    GameObject _arenaRoot;
    SiegeBattleGeometry _arenaGeometry;
    ArenaNavigation _arenaNavigation;
    SiegeSceneSettings _arenaSettings;
    float _nextPossessionCheck;
    bool _possessionWarned;
    bool _spectating;
    public bool TournamentWon;
    const float StrollPace = 0.55f;
    const float ChildPace = 0.85f;
    const float ReturnPace = 0.7f;
    System.Random _townRandom;
    int _routesThisFrame;
    const float TalkReach = 3.2f;
    const float TalkCone = 0.45f;
    TownPerson _talkPartner;
    bool _talking;
    float _nextTalkScan;
    TownPerson _talkTarget;
    GameObject _townRoot;
    SiegeBattleGeometry _townGeometry;
    ArenaNavigation _townNavigation;
    SiegeSceneSettings _townSettings;
    bool _townCastle;
    public bool LeaveTownRequested;
    internal TownStart TownStartAt;
    float _nextKeepCheck;
    bool _keepOpen;

    /// <summary>
    /// Outside this window BeginNativeSpawn lets spawns run untracked, and CompleteNativeSpawn
    /// discards any unregistered result.
    /// </summary>
    internal bool TrackingNativeSpawns => Fighting || StartingNativeBattle;

    /// <summary>
    /// Resolution order: an explicit root wins, then a Unit on the transform root, then the Unit
    /// above the spawner of the nearest TeamHolder parent; null if none apply.
    /// </summary>
    internal static Unit NativeOwner(Component component, Unit root = null, TeamHolder holder = null) {
        if (root != null) return root;
        if (component == null) return null;
        root = component.transform.root.GetComponent<Unit>();
        if (root != null) return root;
        if (holder == null) holder = component.GetComponentInParent<TeamHolder>();
        return holder != null && holder.spawner != null
            ? holder.spawner.GetComponentInParent<Unit>()
            : null;
    }

    /// <summary>
    /// The actor plus any units it spawned or carries as riders.
    /// They share actor ownership.
    /// </summary>
    static List<Unit> BodyBundle(Unit root) {
        // Breadth-first walk keyed by instance ID, so a unit reached twice through spawned objects
        // and riders is kept once and cycles end; a null root yields an empty list.
        var found = new Dictionary<int, Unit>();
        var pending = new Queue<Unit>();
        if (root != null) pending.Enqueue(root);
        while (pending.Count > 0) {
            var unit = pending.Dequeue();
            if (unit == null || found.ContainsKey(unit.GetInstanceID())) continue;
            found.Add(unit.GetInstanceID(), unit);
            if (unit.spawnedObjects != null) {
                foreach (var go in unit.spawnedObjects) {
                    if (go == null) continue;
                    // The true argument includes inactive children, so hidden spawned units join
                    // the bundle too.
                    foreach (var child in go.GetComponentsInChildren<Unit>(true)) pending.Enqueue(child);
                }
            }
            var holder = unit.GetComponent<RiderHolder>();
            if (holder != null && holder.riders != null) {
                foreach (var go in holder.riders) {
                    if (go == null) continue;
                    foreach (var child in go.GetComponentsInChildren<Unit>(true)) pending.Enqueue(child);
                }
            }
        }
        return found.Values.ToList();
    }

    /// <summary>
    /// All bodies go into the registry as one group under owner.Id before each is tracked, so the
    /// group exists when Orders starts tracking its bodies.
    /// </summary>
    void BindBodies(Combatant owner, Unit root) {
        var bodies = BodyBundle(root);
        _actorRegistry.RegisterGroup(owner.Id, bodies.Select(u => u.GetInstanceID()));
        foreach (var body in bodies) {
            TrackBody(owner, body);
        }
        TrackMountedHero(owner, root, bodies);
    }

    void TrackBody(Combatant owner, Unit body) {
        int actorId = body.GetInstanceID();
        _actors[actorId] = body;
        _actorOwners[actorId] = owner;
        Orders.Track(body, owner);
    }

    /// <summary>
    /// Returns false to block the spawn and true to let it run; the ticket stays null when nothing
    /// is tracked or no owner is found. An owner recorded for the source overrides inheritedOwner.
    /// </summary>
    internal bool BeginNativeSpawn(Unit source, bool replacement, bool provisionalHandoff, out NativeSpawnTicket ticket, Combatant inheritedOwner = null) {
        ticket = null;
        if (!TrackingNativeSpawns) return true;
        var owner = inheritedOwner;
        if (source != null && _actorOwners.TryGetValue(source.GetInstanceID(), out var sourceOwner)) {
            owner = sourceOwner;
        }
        if (owner == null) return true;
        // Replacement and handoff need a source already in a group, and only one pending handoff
        // per source is allowed.
        if (replacement || provisionalHandoff) {
            if (source == null
                || !_actorRegistry.TryGetGroup(source.GetInstanceID(), out _)
                || _handoffSources.Contains(source.GetInstanceID())) {
                return false;
            }
        }
        ticket = new NativeSpawnTicket {
            Battle = this,
            Source = source,
            Owner = owner,
            Replacement = replacement,
            ProvisionalHandoff = provisionalHandoff,
        };
        if (!replacement && !provisionalHandoff) {
            ticket.Token = ++_nextTemporaryToken;
            // Plain copies must win a temporary reservation; Slots and Workload are raised to at
            // least 1, so an owner with Slots 0 reserves 1. A refused reservation blocks the
            // spawn.
            if (!Scheduler.TryReserveTemporary(ticket.Token, owner.Side, Math.Max(1, owner.Slots), Math.Max(1.0, owner.Workload))) {
                ticket = null;
                return false;
            }
        }
        if (provisionalHandoff) {
            // Marks the source so a second handoff from it is refused until this ticket completes.
            _handoffSources.Add(source.GetInstanceID());
        }
        _nativeSpawns.Add(ticket);
        return true;
    }

    internal void ObserveNativeBody(Unit source, Unit result, bool handoff = false) {
        if (source == null || result == null) return;
        // Takes the newest incomplete ticket for this source, so the innermost of nested spawns
        // from one source is matched.
        var ticket = _nativeSpawns.LastOrDefault(t => t.Source == source && !t.Completed);
        if (ticket == null) return;
        ticket.Result = result;
        if (handoff) ticket.HandoffObserved = true;
    }

    internal void ObserveReplacementBlueprint(GameObject[] objects) {
        // Looks only at the newest ticket, whatever its source, and acts only if it is a
        // replacement; the first non-rider unit among the objects becomes the result.
        var ticket = _nativeSpawns.LastOrDefault();
        if (ticket == null || !ticket.Replacement || objects == null) return;
        var result = objects
            .Where(o => o != null)
            .Select(o => o.GetComponent<Unit>())
            .FirstOrDefault(u => u != null && !u.IsRider);
        if (result != null) ticket.Result = result;
    }

    internal void CompleteNativeSpawn(NativeSpawnTicket ticket, Exception error) {
        // Completed is set first, so a second call, or a ticket already closed by
        // ClearActorTracking, returns here.
        if (ticket == null || ticket.Completed) return;
        ticket.Completed = true;
        _nativeSpawns.Remove(ticket);
        bool bound = false;
        try {
            // Any failure (error, tracking stopped, no result, or a handoff that never happened)
            // clears the handoff mark and removes whatever bodies are not yet registered.
            if (error != null || !TrackingNativeSpawns || ticket.Result == null
                || (ticket.ProvisionalHandoff && !ticket.HandoffObserved)) {
                if (ticket.ProvisionalHandoff && ticket.Source != null) {
                    _handoffSources.Remove(ticket.Source.GetInstanceID());
                }
                RemoveUnboundBundle(ticket.Result);
                return;
            }
            var bodies = BodyBundle(ticket.Result);
            // Replacement swaps the source's actor ID for the new bodies inside the same group;
            // handoff adds the new bodies beside the source. Either way the source must still be
            // registered.
            if (ticket.Replacement || ticket.ProvisionalHandoff) {
                if (ticket.Source == null || !_actorRegistry.TryGetGroup(ticket.Source.GetInstanceID(), out var group)) {
                    RemoveUnboundBundle(ticket.Result);
                    return;
                }
                if (ticket.Replacement) {
                    int sourceId = ticket.Source.GetInstanceID();
                    _actorRegistry.ReplaceActor(sourceId, bodies.Select(u => u.GetInstanceID()));
                    _actors.Remove(sourceId);
                    // The replaced source leaves _actors and Orders but keeps its _actorOwners
                    // entry.
                    Orders.UntrackActor(sourceId);
                } else {
                    _actorRegistry.AddActors(group, bodies.Select(u => u.GetInstanceID()));
                }
                foreach (var body in bodies) {
                    TrackBody(ticket.Owner, body);
                }
                // Only campaign groups (positive) have a representative in _units; it now points
                // at the new result.
                if (group > 0) {
                    _units[group] = ticket.Result;
                }
            } else {
                foreach (var body in bodies) {
                    // A body already registered under a temporary (negative) group is retired
                    // first; one under a campaign group throws, which the catch below turns into
                    // removal and Crash.
                    if (_actorRegistry.TryGetGroup(body.GetInstanceID(), out var previous)) {
                        if (previous > 0) {
                            throw new InvalidOperationException("A native copy reused a live campaign body.");
                        }
                        RetireActor(body.GetInstanceID());
                    }
                    _handoffSources.Remove(body.GetInstanceID());
                }
                var parent = ticket.Owner;
                // Id is the negated token, so when this group empties RetireActor or RemoveGroup
                // releases the same token.
                var copy = new Combatant {
                    Id = -ticket.Token,
                    Side = parent.Side,
                    PartyId = parent.PartyId,
                    UnitId = parent.UnitId,
                    Group = parent.Group,
                    Slots = parent.Slots,
                    Workload = parent.Workload,
                };
                BindBodies(copy, ticket.Result);
                // Marks the reservation as owned by the new group so the finally block keeps it.
                bound = true;
            }
            // A completed spawn also refreshes _lastCasualtyTime, just as a group leaving does.
            _lastCasualtyTime = BattleSeconds;
        } catch (Exception exception) {
            RemoveUnboundBundle(ticket.Result);
            Crash(exception);
        } finally {
            // Every exit that did not bind a plain copy, including early returns and exceptions,
            // releases its temporary reservation here.
            if (ticket.Token > 0 && !bound) {
                Scheduler.ReleaseTemporary(ticket.Token);
            }
        }
    }

    /// <summary>
    /// Bodies already in a group survive; only unregistered ones are removed from TABS.
    /// </summary>
    void RemoveUnboundBundle(Unit root) {
        foreach (var body in BodyBundle(root)) {
            if (!_actorRegistry.TryGetGroup(body.GetInstanceID(), out _)) {
                TabsAdapter.RemoveUnit(body);
            }
        }
    }

    static bool ActorDown(Unit body) {
        // A body counts as down when TABS reports it down or when it is inactive in the hierarchy.
        return TabsAdapter.IsDown(body) || !body.gameObject.activeInHierarchy;
    }

    void RetireActor(int actor) {
        // Unregistered actors are ignored, so retiring twice is harmless.
        if (!_actorRegistry.RemoveActor(actor, out var group, out var groupGone)) return;
        if (_actors.TryGetValue(actor, out var body)) {
            NoteCorpse(body);
        }
        _actors.Remove(actor);
        Orders.UntrackActor(actor);
        // When the last actor leaves, a temporary group releases its token while a campaign group
        // is reported to the scheduler as Downed and loses its representative.
        if (groupGone) {
            if (group < 0) {
                Scheduler.ReleaseTemporary(-group);
            } else {
                Scheduler.OnExited(group, CombatOutcome.Downed);
                _units.Remove(group);
            }
            _lastCasualtyTime = BattleSeconds;
            return;
        }
        // If the group lives on but its representative is down, the first live actor becomes the
        // representative, or null if none is alive.
        if (group > 0 && ActorDown(UnitOf(group))) {
            _units[group] = _actorRegistry.GetActors(group)
                .Select(id => _actors[id])
                .FirstOrDefault(u => !ActorDown(u));
        }
    }

    void UpdateActors() {
        UpdateMountedHeroes();
        // Down actors are collected first because RetireActor removes entries from _actors, which
        // cannot change while it is being enumerated.
        _downActors.Clear();
        foreach (var pair in _actors) {
            if (ActorDown(pair.Value)) {
                _downActors.Add(pair.Key);
            }
        }
        foreach (var actorId in _downActors) {
            RetireActor(actorId);
        }
        if (Orders.AnyRetreat) {
            // Groups that Orders reports as having retreated out leave with the Fled outcome.
            foreach (var group in Orders.RetreatedOut()) {
                RemoveGroup(group, CombatOutcome.Fled);
            }
        }
    }

    /// <summary>
    /// Marks any mounted hero as ended, then removes every body from TABS; a temporary group only
    /// releases its token and is never reported to the scheduler.
    /// </summary>
    void RemoveGroup(int group, CombatOutcome outcome) {
        if (_mountedHeroes.TryGetValue(group, out var mountedHero)) {
            mountedHero.Ended = true;
        }
        foreach (var actorId in _actorRegistry.GetActors(group)) {
            var body = _actors[actorId];
            _actorRegistry.RemoveActor(actorId, out _, out _);
            _actors.Remove(actorId);
            Orders.UntrackActor(actorId);
            TabsAdapter.RemoveUnit(body);
        }
        if (group < 0) {
            Scheduler.ReleaseTemporary(-group);
            return;
        }
        Scheduler.OnExited(group, outcome);
        _units.Remove(group);
    }

    /// <summary>
    /// Ends a battle generation. A spawn still in flight finds its
    /// ticket already completed.
    /// </summary>
    void ClearActorTracking() {
        // Flagging in-flight tickets makes their later CompleteNativeSpawn return at once, and
        // ClearTemporary drops all reservations together.
        foreach (var spawn in _nativeSpawns) { spawn.Completed = true; }
        _nativeSpawns.Clear();
        Scheduler.ClearTemporary(null);
        _actorRegistry.Clear();
        _actors.Clear();
        _actorOwners.Clear();
        _handoffSources.Clear();
        _mountedHeroes.Clear();
        ClearProjectileOwners();
        ClearCredits();
        ClearOrderControl();
        ClearCorpses();
        Orders.Clear();
    }

    /// <summary>
    /// True only after the same winner has held for 2 battle seconds with no native spawn pending.
    /// Example: finished with winner A at 10 s, winner B at 11.5 s restarts the clock, so the
    /// earliest true is 13.5 s; any unfinished evaluation resets to -1.
    /// </summary>
    bool StableFinish(BattleEvaluation evaluation) {
        if (!evaluation.Finished) {
            _finishCandidateSince = -1f;
            return false;
        }
        if (_finishCandidateSince < 0f || _finishCandidateWinner != evaluation.Winner) {
            _finishCandidateSince = BattleSeconds;
            _finishCandidateWinner = evaluation.Winner;
        }
        return _nativeSpawns.Count == 0 && BattleSeconds - _finishCandidateSince >= 2f;
    }

    /// <summary>
    /// Base reload in seconds per engine kind; kinds other than Catapult and Ballista use 16.
    /// </summary>
    static float Reload(SiegeEngineKind kind) {
        return kind switch {
            SiegeEngineKind.Catapult => 11f,
            SiegeEngineKind.Ballista => 7f,
            _ => 16f,
        };
    }

    static float ShotDamage(SiegeEngineKind kind) {
        return kind switch {
            SiegeEngineKind.Catapult => 450f,
            SiegeEngineKind.Ballista => 600f,
            _ => 900f,
        };
    }

    /// <summary>
    /// A Ballista radius of 0 gives it no cluster score in ShotTarget and the minimum clearance of
    /// 3.
    /// </summary>
    static float ShotRadius(SiegeEngineKind kind) {
        return kind switch {
            SiegeEngineKind.Catapult => 3f,
            SiegeEngineKind.Ballista => 0f,
            _ => 4.5f,
        };
    }

    static float ShotSpread(SiegeEngineKind kind) {
        return kind switch {
            SiegeEngineKind.Catapult => 2.2f,
            SiegeEngineKind.Ballista => 0.5f,
            _ => 3f,
        };
    }

    static float MuzzleHeight(SiegeEngineKind kind) {
        return kind switch {
            SiegeEngineKind.Catapult => 3.2f,
            SiegeEngineKind.Ballista => 1.9f,
            _ => 15f,
        };
    }

    static string EngineName(SiegeEngineKind kind) {
        return SiegeWorksRules.Name(kind).ToLowerInvariant();
    }

    /// <summary>
    /// One gun per artillery slot that holds an operational artillery engine; attacker muzzles come
    /// from the fixed layout and defender muzzles from the geometry, each raised by MuzzleHeight.
    /// </summary>
    void MountSiegeGuns(SiegeWorksState works) {
        _siegeGuns.Clear();
        if (works == null || _siegeGeometry == null) return;
        for (int slot = 0; slot < SiegeLayout.ArtilleryPositions.Length; slot++) {
            var engine = works.Attackers.FirstOrDefault(e => e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
            if (engine != null) {
                _siegeGuns.Add(new SiegeGun {
                    Kind = engine.Kind,
                    Side = BattleSide.Attacker,
                    Muzzle = SiegeOrigin + SiegeLayout.ArtilleryPositions[slot] + Vector3.up * MuzzleHeight(engine.Kind),
                });
            }
        }
        // Slots without a defender gun keep the array's default value when the kinds are handed to
        // the geometry.
        var defenderKinds = new int[SiegeLayout.DrumXs.Length];
        for (int slot = 0; slot < defenderKinds.Length; slot++) {
            var engine = works.Defenders.FirstOrDefault(e => e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
            if (engine != null) {
                defenderKinds[slot] = (int)engine.Kind;
                _siegeGuns.Add(new SiegeGun {
                    Kind = engine.Kind,
                    Side = BattleSide.Defender,
                    Muzzle = SiegeOrigin + _siegeGeometry.DefenderArtilleryPosition(slot) + Vector3.up * MuzzleHeight(engine.Kind),
                });
            }
        }
        _siegeGeometry.AddDefenderArtillery(defenderKinds);
        for (int i = 0; i < _siegeGuns.Count; i++) {
            // Staggers first shots: gun i waits 5 + 1.7·i seconds plus up to 3, so the third gun
            // (i = 2) first fires between 8.4 and 11.4 s.
            _siegeGuns[i].Next = 5f + i * 1.7f + (float)_gunRandom.NextDouble() * 3f;
        }
    }

    void UpdateSiegeArtillery(float dt) {
        // Guns fire only while Fighting, but shots already in flight keep moving and can still
        // land.
        if (_siegeGuns.Count == 0 && _siegeShots.Count == 0) return;
        if (Fighting) {
            foreach (var gun in _siegeGuns) {
                if (BattleSeconds < gun.Next) continue;
                // Reload is jittered by 0.9 to 1.1, so a catapult's 11 s becomes 9.9 to 12.1 s; if
                // no target is found the next try comes 2 s later instead.
                gun.Next = BattleSeconds + Reload(gun.Kind) * (0.9f + (float)_gunRandom.NextDouble() * 0.2f);
                if (ShotTarget(gun, out var aim)) {
                    Loose(gun, aim);
                } else {
                    gun.Next = BattleSeconds + 2f;
                }
            }
        }
        // Runs backward so RemoveAt does not shift entries still to be visited.
        for (int i = _siegeShots.Count - 1; i >= 0; i--) {
            var shot = _siegeShots[i];
            shot.Age += dt;
            var from = shot.P;
            shot.V += ShotGravity * dt;
            shot.P += shot.V * dt;
            // Debris expires after 1.4 s and other shots after 12 s.
            bool spent = shot.Age > (shot.Debris ? 1.4f : 12f);
            // Ray-casts the step just moved across all layers, ignoring triggers; debris never
            // collides, and hits within 6 m of the muzzle (36 is 6 squared) are ignored.
            if (!spent && !shot.Debris
                && Physics.Linecast(from, shot.P, out var hit, -1, QueryTriggerInteraction.Ignore)
                && (hit.point - shot.Gun.Muzzle).sqrMagnitude > 36f) {
                shot.P = hit.point;
                Impact(shot, hit.collider);
                spent = true;
            }
            if (shot.Body != null) {
                shot.Body.transform.position = shot.P;
                if (!shot.Debris && shot.Gun.Kind == SiegeEngineKind.Ballista && shot.V.sqrMagnitude > 0.1f) {
                    // A ballista shot's body faces along its velocity, with an extra 90 degree
                    // turn about x.
                    shot.Body.transform.rotation = Quaternion.LookRotation(shot.V) * Quaternion.Euler(90f, 0f, 0f);
                }
            }
            if (spent) {
                if (shot.Body != null) {
                    UnityEngine.Object.Destroy(shot.Body);
                }
                _siegeShots.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Scores every live enemy in range and aims at the best one; returns false when none qualify.
    /// Defender guns skip targets whose local z is above -5.5.
    /// </summary>
    bool ShotTarget(SiegeGun gun, out Vector3 aim) {
        aim = Vector3.zero;
        var targets = gun.Side == BattleSide.Attacker ? _siegeDefenders : _siegeAttackers;
        var friends = gun.Side == BattleSide.Attacker ? _siegeAttackers : _siegeDefenders;
        // Clearance is the blast radius plus 3, never below 3: catapult 6, ballista 3, others 7.5.
        // Any friendly unit that close to a target rules the target out.
        float clearance = Mathf.Max(3f, ShotRadius(gun.Kind) + 3f);
        float best = float.MinValue;
        foreach (var target in targets) {
            if (target.U == null || TabsAdapter.IsDown(target.U)) continue;
            if (gun.Side == BattleSide.Defender && target.Local.z > -5.5f) continue;
            var offset = target.P - gun.Muzzle;
            offset.y = 0f;
            float range = offset.magnitude;
            if (range < MinimumSiegeShotRange || range > 170f) continue;
            bool friendNear = false;
            foreach (var friend in friends) {
                var gap = friend.P - target.P;
                gap.y = 0f;
                if (gap.sqrMagnitude < clearance * clearance) {
                    friendNear = true;
                    break;
                }
            }
            if (friendNear) continue;
            int cluster = 0;
            if (ShotRadius(gun.Kind) > 0f) {
                // The count includes the target itself, since its own gap is zero.
                foreach (var other in targets) {
                    var gap = other.P - target.P;
                    gap.y = 0f;
                    if (gap.sqrMagnitude < ShotRadius(gun.Kind) * ShotRadius(gun.Kind)) {
                        cluster++;
                    }
                }
            }
            // Example: a catapult target with two others within 3 m has cluster 3, giving 12; at
            // 100 m that loses 2, leaving 10, plus a random 0 to 3. Attacker guns add 10 for
            // targets on a wall.
            float score = cluster * 4 + (gun.Side == BattleSide.Attacker && target.OnWall ? 10 : 0)
                - range * 0.02f + (float)_gunRandom.NextDouble() * 3f;
            if (score > best) {
                best = score;
                aim = target.P;
            }
        }
        return best > float.MinValue;
    }
}
