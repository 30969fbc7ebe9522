/*
 * Runs the walk-round part of a battle session: it chooses where town visitors appear, aims the
 * placement camera at the arrival point, and drives each frame of the visit, ending it once the
 * hero falls or walks far enough from the town centre. UpdateTownVisit is the per-frame entry
 * point and feeds the hero's local position to UpdateKeep, which throttles door, light and
 * keep-state checks and eases the keep door open or shut. ReleaseTown tears the visit down in a
 * fixed order. The nested classes are plain state records shared across the session, plus a
 * snapshot that darkens scene lighting for night and restores it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// A real battle, fought inside TABS: real units, real morale, real AI. We only
    /// spawn the two hosts, draw the scaffolding battles share so they do not fight
    /// in mid-air, give the player's wishes to his own force, keep the armies
    /// apart, and tell the campaign who drew blood.
    /// </summary>
    internal sealed partial class BattleSession
    {
        private static readonly Vector3 ShotGravity = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// Every origin here is the same point, 60 units up. Town geometry, arrival, mission and
        /// keep positions are local offsets that get added to TownOrigin before use.
        /// </summary>
        private static readonly Vector3 FieldOrigin = new Vector3(0, 60, 0);
        private static readonly Vector3 SiegeOrigin = new Vector3(0, 60, 0);
        /// <summary>
        /// Static, so one 64-entry hit buffer is shared by every session instance rather than
        /// allocated per call.
        /// </summary>
        private static readonly RaycastHit[] LiftHits = new RaycastHit[64];
        private static readonly Vector3 ArenaOrigin = new Vector3(0f, 60f, 0f);
        private static readonly Vector3 TownOrigin = new Vector3(0f, 60f, 0f);

        /// <summary>
        /// Precedence runs top to bottom: an explicit town spawn wins, then the player's hero goes
        /// to a mission start, then to the keep. Any other enemy goes to its zone centre, and any
        /// other player combatant goes to the ground under its zone centre. The hero cases drop the
        /// point onto ground within 2.5 units and keep the raw point if no ground is found.
        /// </summary>
        private Vector3 TownSlot(FieldZone zone, Combatant c)
        {
            if (TownSpawn(c, out Vector3 spawn, out Quaternion _))
            {
                return spawn;
            }
            if (c.IsHero && zone.Side == Plan.PlayerSide && MissionHeroStart(out Vector3 missionStart))
            {
                Vector3 point = TownOrigin + missionStart;
                return TabsAdapter.GroundBelow(point, 2.5f, out Vector3 ground) ? ground : point;
            }
            if (c.IsHero && zone.Side == Plan.PlayerSide && TownStartAt != TownStart.Gate && _townGeometry != null && _townGeometry.HasKeepHall)
            {
                // The keep entrance is used only when the start is Keep and access is granted; a
                // Keep start without access, or any other non-gate start, places the hero at the
                // door front outside.
                Vector3 door = TownOrigin + (TownStartAt == TownStart.Keep && KeepOpenToYou() ? _townGeometry.KeepEntrance : _townGeometry.KeepDoorFront);
                return TabsAdapter.GroundBelow(door, 2.5f, out Vector3 ground) ? ground : door;
            }
            if (zone.Side != Plan.PlayerSide)
            {
                return zone.Center;
            }
            // The floor is accepted only within 2 units of the centre's height, so a hit far
            // below, such as under a wall, is ignored. Example: centre y 60 and floor y 59.2 gives
            // 0.8, so the floor is used; floor y 55 gives 5, so the centre is kept. The negated
            // comparison also rejects a NaN difference.
            if (!TabsAdapter.Ground(zone.Center, out Vector3 floor) || !(Math.Abs(floor.y - zone.Center.y) < 2f))
            {
                return zone.Center;
            }
            return floor;
        }

        /// <summary>
        /// Starts with a view 6 up and 9 behind the arrival point, looking 12 ahead. It then
        /// overrides that for an execution scaffold, a mission start, or a keep start, in that
        /// order of priority.
        /// </summary>
        private void FrameTownCamera()
        {
            SandboxPlacementCamera camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null)
            {
                return;
            }
            Vector3 arrival = TownOrigin + TownLayout.Arrival(_townCastle);
            Vector3 eye = arrival + new Vector3(0f, 6f, -9f);
            Vector3 look = arrival + new Vector3(0f, 2f, 12f);
            if (IsExecution && _townGeometry != null && _townGeometry.HasScaffold)
            {
                Vector3 scaffold = TownOrigin + _townGeometry.ScaffoldPoint(0f, 0f, 0f);
                // Stands 16 units out along the scaffold's facing and 6.5 up, looking back at a
                // point 1.8 above the scaffold.
                eye = scaffold + _townGeometry.ScaffoldFacing * 16f + Vector3.up * 6.5f;
                look = scaffold + Vector3.up * 1.8f;
            }
            else if (MissionHeroStart(out Vector3 heroStart))
            {
                eye = TownOrigin + heroStart + new Vector3(0f, 5f, -7f);
                look = TownOrigin + heroStart + new Vector3(0f, 1f, 6f);
            }
            else if (TownStartAt != TownStart.Gate && _townGeometry != null && _townGeometry.HasKeepHall)
            {
                bool inside = TownStartAt == TownStart.Keep && KeepOpenToYou();
                Vector3 door = TownOrigin + (inside ? _townGeometry.KeepEntrance : _townGeometry.KeepDoorFront);
                // Inside the keep the eye sits close, 1.2 back and 2.6 up, so it stays under the
                // hall roof; outside it pulls back 7 and up 4.
                eye = door + (inside ? new Vector3(0f, 2.6f, -1.2f) : new Vector3(0f, 4f, -7f));
                look = door + new Vector3(0f, inside ? 1.6f : 3f, 10f);
            }
            camera.transform.position = eye;
            camera.transform.rotation = Quaternion.LookRotation(look - eye);
            CameraMovement movement = camera.GetComponent<CameraMovement>();
            if (movement != null)
            {
                // Clears leftover camera momentum so the new framing does not drift on the first
                // frame.
                movement.Velocity = Vector3.zero;
            }
            // Writes the camera's private start and default fields by reflection so its own resets
            // return to this framing. The ?. skips any field the type lacks.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, eye);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, eye);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }

        /// <summary>
        /// During an execution only people and the execution advance; hero possession, talk
        /// targeting, missions, keep updates and leaving all wait.
        /// </summary>
        private void UpdateTownVisit()
        {
            if (IsExecution)
            {
                UpdateTownPeople();
                UpdateExecution();
                return;
            }
            MaintainHeroPossession();
            UpdateTownPeople();
            UpdateTownTalkTarget();
            UpdateMission();
            Unit hero = TournamentHeroUnit;
            // A downed hero in a crime mission returns here, so the generic "can no longer walk
            // round" ending below is not raised for that case.
            if (IsCrimeMission && MissionHeroDown)
            {
                return;
            }
            if (hero == null || ActorDown(hero))
            {
                // The 2-second grace covers the start of the visit before the hero exists.
                // LeaveTownRequested latches, so the log line appears once.
                if (!LeaveTownRequested && BattleSeconds > 2f)
                {
                    LeaveTownRequested = true;
                    Log("You can no longer walk round " + TownName + ".");
                }
                return;
            }
            Vector3 local = TabsAdapter.Position(hero) - TownOrigin;
            // UpdateKeep gets the full local position, height included, before y is zeroed; the
            // leave test below uses only horizontal distance.
            UpdateKeep(local);
            local.y = 0f;
            if (!LeaveTownRequested && local.magnitude > TownLayout.LeaveDistance(_townCastle))
            {
                LeaveTownRequested = true;
                if (IsCrimeMission)
                {
                    // Mission success is decided from the hero's world position at the moment of
                    // crossing the leave distance.
                    _missionLeftTown = MissionSucceededOnLeaving(TabsAdapter.Position(hero));
                }
                Log("You leave " + TownName + ".");
            }
        }

        private bool KeepOpenToYou()
        {
            // With no party or no current settlement the id becomes empty, and the visit is
            // treated as having access only if a settlement is found for it.
            Settlement settlement = _campaign.State.Settlements.Get(_campaign.State.PlayerParty?.CurrentSettlementId ?? "");
            return settlement != null && _campaign.HasKeepAccess(settlement);
        }

        /// <summary>
        /// Returns early for a town without a keep hall. The state checks run at most every 0.5
        /// seconds of battle time, while the door easing and light animation run every frame.
        /// </summary>
        private void UpdateKeep(Vector3 local)
        {
            SiegeBattleGeometry geometry = _townGeometry;
            if (geometry == null || !geometry.HasKeepHall)
            {
                return;
            }
            if (BattleSeconds >= _nextKeepCheck)
            {
                _nextKeepCheck = BattleSeconds + 0.5f;
                _keepOpen = KeepOpenToYou();
                SiegeRect hall = geometry.KeepHallRect;
                // This is the per-axis distance outside the hall rectangle, which is zero on an
                // axis where local lies between the bounds. Example: hall X 10..30 with x 40 gives
                // max(-30, 0, 10) = 10.
                Vector2 outside = new Vector2(
                    Mathf.Max(hall.MinX - local.x, 0f, local.x - hall.MaxX),
                    Mathf.Max(hall.MinZ - local.z, 0f, local.z - hall.MaxZ));
                // Keep lights switch on only while the hero is within 28 units of the hall's
                // outline.
                geometry.SetKeepLightsEnabled(outside.magnitude < 28f);
                InKeep = geometry.InsideKeep(local);
                Vector3 toDoor = geometry.KeepDoorFront - local;
                toDoor.y = 0f;
                // This is true near a closed door: keep not open and within 4.5 horizontal units
                // of the door front.
                AtShutKeepDoor = !_keepOpen && toDoor.magnitude < 4.5f;
            }
            float doorTarget = _keepOpen ? 1f : 0f;
            if (!Mathf.Approximately(geometry.KeepDoorOpen, doorTarget))
            {
                // Moves at 0.6 per second toward 0 (shut) or 1 (open), so a full swing takes about
                // 1.7 seconds and reverses smoothly if access changes mid-swing.
                geometry.SetKeepDoor(Mathf.MoveTowards(geometry.KeepDoorOpen, doorTarget, Time.deltaTime * 0.6f));
            }
            geometry.AnimateKeepLights(Time.time);
        }

        /// <summary>
        /// Mission, people and keep state go first, then the owned resources. The finally clears
        /// and disposes settings, geometry and root even if disposing navigation throws.
        /// </summary>
        private void ReleaseTown()
        {
            _keepSpawnPoints.Clear();
            ResetKeepSteering();
            ReleaseMission();
            ReleaseTownPeople();
            try
            {
                _townNavigation?.Dispose();
            }
            finally
            {
                _townNavigation = null;
                _townSettings?.Dispose();
                _townSettings = null;
                _townGeometry?.Dispose();
                _townGeometry = null;
                if (_townRoot != null)
                {
                    // Deactivating first hides the town at once, since Destroy only takes effect
                    // at the end of the frame.
                    _townRoot.SetActive(false);
                    UnityEngine.Object.Destroy(_townRoot);
                    _townRoot = null;
                }
            }
        }

        /// <summary>
        /// Membership is by combatant Id, so two combatant objects sharing an Id count as the same
        /// selection.
        /// </summary>
        private bool IsSelectedForDeployment(Combatant t) { return DeploymentSelection.Contains(t.Id); }

        internal sealed class NativeSpawnTicket
        {
            public BattleSession? Battle;
            public Unit Source = null!;
            public Unit? Result;
            public Combatant Owner = null!;
            public int Token;
            public bool Replacement;
            public bool ProvisionalHandoff;
            public bool HandoffObserved;
            public bool Completed;
        }

        private sealed class SiegeGun
        {
            public SiegeEngineKind Kind;
            public BattleSide Side;
            public Vector3 Muzzle;
            public float Next;
            public bool Fired;
        }

        private sealed class SiegeShot
        {
            public SiegeGun Gun = null!;
            public GameObject Body = null!;
            public Vector3 P;
            public Vector3 V;
            public float Age;
            public bool Debris;
        }

        private sealed class Corpse
        {
            public Unit Unit = null!;
            public float DiedAt;
        }

        private sealed class NightScene
        {
            private AmbientMode _mode;
            private Color _ambient;
            private Color _sky;
            private Color _equator;
            private Color _ground;
            private Color _fog;
            private float _ambientIntensity;
            private float _reflection;
            private bool _fogOn;
            private readonly List<(Light Light, float Intensity, Color Color)> _suns = new List<(Light Light, float Intensity, Color Color)>();

            /// <summary>
            /// Each directional light outside the town hierarchy is recorded with its intensity and
            /// colour, then dimmed to a quarter and tinted blue. Ambient, reflection and fog
            /// settings are captured before being darkened. An exception is logged and the partly
            /// built scene is still returned.
            /// </summary>
            public static NightScene Apply(GameObject town, ManualLogSource log)
            {
                NightScene scene = new NightScene();
                try
                {
                    foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
                    {
                        if (light == null || light.type != LightType.Directional)
                        {
                            continue;
                        }
                        // Lights under the town object are left alone so the town's own lighting
                        // keeps its strength at night.
                        if (town != null && light.transform.IsChildOf(town.transform))
                        {
                            continue;
                        }
                        scene._suns.Add((light, light.intensity, light.color));
                        light.intensity *= 0.25f;
                        light.color = new Color(0.55f, 0.64f, 0.92f);
                    }
                    scene._mode = RenderSettings.ambientMode;
                    scene._ambient = RenderSettings.ambientLight;
                    scene._sky = RenderSettings.ambientSkyColor;
                    scene._equator = RenderSettings.ambientEquatorColor;
                    scene._ground = RenderSettings.ambientGroundColor;
                    scene._ambientIntensity = RenderSettings.ambientIntensity;
                    scene._reflection = RenderSettings.reflectionIntensity;
                    scene._fogOn = RenderSettings.fog;
                    scene._fog = RenderSettings.fogColor;
                    Color night = new Color(0.16f, 0.19f, 0.28f);
                    RenderSettings.ambientMode = AmbientMode.Trilight;
                    // Trilight ambient takes sky, equator and ground from one night colour scaled
                    // 1.3, 1 and 0.6, so the sky side stays brightest.
                    RenderSettings.ambientSkyColor = night * 1.3f;
                    RenderSettings.ambientEquatorColor = night;
                    RenderSettings.ambientGroundColor = night * 0.6f;
                    RenderSettings.ambientLight = night;
                    RenderSettings.ambientIntensity = 0.7f;
                    RenderSettings.reflectionIntensity = 0.3f;
                    // Fog colour is darkened only when fog is already on; fog is never switched on
                    // here.
                    if (scene._fogOn)
                    {
                        RenderSettings.fogColor = new Color(0.08f, 0.1f, 0.16f);
                    }
                }
                catch (Exception e)
                {
                    log?.LogWarning("[crime] night could not fall: " + e.Message);
                }
                return scene;
            }

            /// <summary>
            /// Lights destroyed since Apply fail Unity's null check and are skipped; every other
            /// light and render setting gets its captured value back.
            /// </summary>
            public void Restore()
            {
                foreach ((Light Light, float Intensity, Color Color) sun in _suns)
                {
                    if (sun.Light != null)
                    {
                        sun.Light.intensity = sun.Intensity;
                        sun.Light.color = sun.Color;
                    }
                }
                RenderSettings.ambientMode = _mode;
                RenderSettings.ambientLight = _ambient;
                RenderSettings.ambientSkyColor = _sky;
                RenderSettings.ambientEquatorColor = _equator;
                RenderSettings.ambientGroundColor = _ground;
                RenderSettings.ambientIntensity = _ambientIntensity;
                RenderSettings.reflectionIntensity = _reflection;
                RenderSettings.fog = _fogOn;
                RenderSettings.fogColor = _fog;
            }
        }

        private sealed class DeploymentFormationSettings
        {
            public int[] Selected = null!;
            public DeploymentFormation Formation;
            public int Columns;
            public double Spacing;
        }

        private sealed class PendingDeploymentFormation
        {
            public string Key = null!;
            public List<DeploymentPlacement> Shape = null!;
            public DeploymentFormationSettings Settings = null!;
            public double Heading;
        }

        private sealed class QueuedDeploymentOrder
        {
            public GroupOrder Order;
            public Vector3? Point;
            public int Revision;
        }

        private sealed class KeepSteer
        {
            public int Frame;
            public float NextTarget;
            public Vector3 Target;
            public bool HasTarget;
            public bool Redirected;
            public Vector3 Direction;
        }

        private sealed class MountedHero
        {
            public Combatant Owner = null!;
            public Unit Rider = null!;
            public Unit? Horse;
            public bool HorseDown;
            public bool Ended;
        }

        private sealed class EnemyBody
        {
            public Unit Unit = null!;
            public Vector3 P;
            public string Group = null!;
        }

        private sealed class ProjectileOwner
        {
            public TeamHolder Holder = null!;
            public Combatant Owner = null!;
        }

        /// <summary>
        /// Compares by identity only and hashes with the runtime identity hash, so overridden
        /// Equals, GetHashCode or Unity's == operator never affect lookups, and a destroyed Unity
        /// object still matches its own entry.
        /// </summary>
        private sealed class NativeReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public bool Equals(T? x, T? y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        private sealed class SiegeOrderRoute
        {
            public Vector3 Goal;
            public Vector3 Waypoint;
            public float NextCheck;
            public bool Open;
            public bool Valid;
        }

        private sealed class SiegeTask
        {
            public SiegeJob Job;
            public int Target;
            public int Slot;
            public bool Engaging;
            public bool Returning;
        }

        private sealed class SiegeUnitInfo
        {
            public Combatant C = null!;
            public Unit U = null!;
            public Vector3 P;
            public Vector3 Local;
            public bool Inside;
            public bool OnWall;
            public bool Large;
            public bool Cavalry;
            public bool Ranged;
            public bool Flies;
            public bool Ai;
        }

        private sealed class SiegeSteer
        {
            public int Frame;
            public bool Handled;
            public bool Steer;
            public Vector3 Direction;
            public Vector3 Goal;
            public Vector3 Waypoint;
            public float Speed;
            public float NextPath;
            public bool PathValid;
            public bool Holding;
        }

        private sealed class SiegeBody
        {
            public float Lift;
            public float Next;
            public int LiftStreak;
            public bool Flies;
            public float ShotRange;
            public bool Mounted;
            public float MountedNext = -1f;
        }

        private sealed class StuckWatch
        {
            public Vector3 ProgressAt;
            public float ProgressTime;
            public float WedgedSince = -1f;
            public float SunkSince = -1f;
            public float LastFreed = -100f;
        }

        private sealed class TownPerson
        {
            public int CombatantId;
            public Unit Unit = null!;
            public int ApiId;
            public bool HasPost;
            public Vector3 Post;
            public Vector3 PostFacing;
            public Vector3 Spawn;
            public Vector3 SpawnFacing;
            public bool Walking;
            public int RouteIndex;
            public float IdleUntil;
            public float BestDistance;
            public float ProgressAt;
            public float Speed;
            public bool Hostile;
            public bool Native;
            public bool Prisoner;
            public bool Follower;
            public bool OutOfCell;
            public float Suspicion;
            public float NextGlance;
            public float LookUntil;
            public string Role = "";
            public string HeroId = "";
            public List<Vector3> Route = new List<Vector3>();
            public int Spot = -1;
            public Vector3 Look = Vector3.forward;

            /// <summary>
            /// Child and Hidden are read from Role; the empty default role makes both false.
            /// </summary>
            public bool Child
            {
                get { return Role == "visit.child"; }
            }

            public bool Hidden
            {
                get { return Role == "visit.hidden"; }
            }
        }
    }
}
