using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using BepInEx.Logging;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace TabsBannerlord.Plugin {
    /// <summary>
    /// Values that exist only while a Bannerlord tactical fight runs.
    ///
    /// <para>Patches apply to the combat code itself, guards compare one cached live-battle
    /// reference, and battle-only state disappears with the battle.</para>
    /// </summary>
    internal static class Patches {
        /// <summary>
        /// Read on every patch call instead of cached, so a patch sees null as soon as the plugin
        /// or its battle goes away.
        /// </summary>
        private static BattleSession Battle =>
            BannerlordPlugin.Instance == null ? null : BannerlordPlugin.Instance.ActiveBattle;

        private static bool ModeEntered =>
            BannerlordPlugin.Instance != null && BannerlordPlugin.Instance.ModeEntered;

        /// <summary>
        /// Shared Harmony finalizer body: runs whether or not the native method threw, so every
        /// ticket opened in a prefix is always completed. The exception is returned unchanged, so
        /// Harmony still rethrows it after the battle has been told to crash.
        /// </summary>
        private static Exception FinishSpawn(
            BattleSession.NativeSpawnTicket ticket,
            Exception error) {
            // A null ticket means the prefix did not begin a tracked spawn, so there is nothing to
            // complete.
            if (ticket != null) {
                ticket.Battle.CompleteNativeSpawn(ticket, error);
                if (error != null) ticket.Battle.Crash(error);
            }
            return error;
        }

        /// <summary>
        /// Captures every body TABS creates from its own spawner, including build-ins and sortie
        /// opponents, before that native object can be entered by Background control.
        /// </summary>
        [HarmonyPatch(typeof(UnitSpawner), "Spawn")]
        private static class UnitSpawnerPatch {
            /// <summary>
            /// Harmony injects ___rootUnit and ___teamHolder from private fields by name; renaming
            /// them breaks the injection.
            /// </summary>
            private static bool Prefix(UnitSpawner __instance, Unit ___rootUnit,
                TeamHolder ___teamHolder, out BattleSession.NativeSpawnTicket __state) {
                __state = null;
                var battle = Battle;
                // With no battle or tracking off, the native spawn runs untouched and __state
                // stays null, so the finalizer does nothing.
                if (battle == null || !battle.TrackingNativeSpawns) return true;
                // Falls back to the parent holder when the field is unset, so the owner and
                // projectile owner still resolve. This assignment changes only the local copy, not
                // the spawner's field.
                if (___teamHolder == null) ___teamHolder = __instance.GetComponentInParent<TeamHolder>();
                // Whatever BeginNativeSpawn returns decides whether the native Spawn runs at all.
                // A spawner carrying TransferPossession is flagged so the transfer can be tied to
                // this spawn.
                return battle.BeginNativeSpawn(
                    BattleSession.NativeOwner(__instance, ___rootUnit, ___teamHolder),
                    false, __instance.GetComponent<TransferPossession>() != null, out __state,
                    battle.ResolveProjectileOwner(___teamHolder));
            }

            /// <summary>
            /// Records the result only when a ticket exists; a null result leaves the ticket empty
            /// for FinishSpawn to settle.
            /// </summary>
            private static void Postfix(Unit __result, BattleSession.NativeSpawnTicket __state) {
                if (__state != null && __result != null) __state.Result = __result;
            }

            /// <summary>
            /// Must stay paired with the Prefix: an opened ticket that is never finished would
            /// leave the spawn pending.
            /// </summary>
            private static Exception Finalizer(Exception __exception,
                BattleSession.NativeSpawnTicket __state) => FinishSpawn(__state, __exception);
        }

        /// <summary>
        /// Attributes a native possession transfer to its complete original body root.
        /// </summary>
        [HarmonyPatch(typeof(TransferPossession), "Transfer")]
        private static class TransferBodyPatch {
            /// <summary>
            /// __0 is the body being transferred; without it there is nothing to attribute.
            /// </summary>
            private static void Prefix(TransferPossession __instance, GameObject __0) {
                var battle = Battle;
                if (battle == null || !battle.TrackingNativeSpawns || __0 == null) return;
                battle.ObserveNativeBody(
                    BattleSession.NativeOwner(__instance, null, null), __0.GetComponent<Unit>(), true);
            }
        }

        /// <summary>
        /// Captures each active clone of a character that creates copies while it lives.
        /// </summary>
        [HarmonyPatch(typeof(CopySelf), "DoEffect")]
        private static class ReplacementEffectPatch {
            private static bool Prefix(CopySelf __instance, bool ___done, out BattleSession.NativeSpawnTicket __state) {
                __state = null;
                var battle = Battle;
                // A finished (___done) or disabled effect is left to native code, so it never
                // opens a ticket that no spawn would fill.
                if (battle == null || !battle.TrackingNativeSpawns || ___done || !__instance.enabled) return true;
                // The true argument marks this spawn as a replacement; the nested blueprint spawns
                // are then reported through ObserveReplacementBlueprint.
                return battle.BeginNativeSpawn(BattleSession.NativeOwner(__instance, null, null), true, false, out __state, null);
            }

            private static Exception Finalizer(Exception __exception,
                BattleSession.NativeSpawnTicket __state) => FinishSpawn(__state, __exception);
        }

        /// <summary>
        /// Marks each unit during the nested spawn that its replacement effect requests.
        /// </summary>
        [HarmonyPatch(typeof(UnitBlueprint), "Spawn", new Type[] { typeof(Vector3),
            typeof(Quaternion), typeof(Team), typeof(float), typeof(UnitPoolInfo?) })]
        private static class ReplacementBlueprintPatch {
            // Fires for every blueprint spawn with this signature, not only replacements; the
            // battle decides what to do with it.
            private static void Postfix(GameObject[] __result) {
                var battle = Battle;
                if (battle != null && battle.TrackingNativeSpawns) battle.ObserveReplacementBlueprint(__result);
            }
        }

        /// <summary>
        /// Captures the temporary clone created when a copy-weapon victim rises again.
        /// </summary>
        [HarmonyPatch(typeof(MeleeWeaponCopySelf), "DoEffect")]
        private static class TemporaryCopyEffectPatch {
            private static bool Prefix(MeleeWeaponCopySelf __instance, out BattleSession.NativeSpawnTicket __state) {
                __state = null;
                var battle = Battle;
                if (battle == null || !battle.TrackingNativeSpawns) return true;
                return battle.BeginNativeSpawn(BattleSession.NativeOwner(__instance, null, null), false, false, out __state, null);
            }

            private static Exception Finalizer(Exception __exception,
                BattleSession.NativeSpawnTicket __state) => FinishSpawn(__state, __exception);
        }

        /// <summary>
        /// Observes the native body before its General policy receives the event.
        /// </summary>
        [HarmonyPatch(typeof(MeleeWeaponCopySelf), "OnSpawnedUnit")]
        private static class TemporaryCopyBodyPatch {
            /// <summary>
            /// __0 is the source unit and __1 the spawned object. This is a Prefix so the body is
            /// observed before the native handler runs.
            /// </summary>
            private static void Prefix(Unit __0, GameObject __1) {
                var battle = Battle;
                if (battle != null && battle.TrackingNativeSpawns && __1 != null) {
                    battle.ObserveNativeBody(__0, __1.GetComponent<Unit>(), false);
                }
            }
        }

        /// <summary>
        /// Blocks TABS' native victory decision while the battle suppresses it.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "DecideWinner")]
        private static class DecideWinnerPatch {
            private static bool Prefix() {
                // Reads Battle twice; the property is re-evaluated each time.
                return Battle == null || !Battle.SuppressNativeVictory;
            }
        }

        /// <summary>
        /// The International/tournament mode calls StartGame on press (OnPressGo) — without this
        /// the placement screen would immediately start the native 1v1. We defer to the campaign.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "StartGame")]
        private static class StartGamePatch {
            private static bool Prefix() {
                // When the mode is entered, the native start is allowed only while the battle
                // itself is starting it. Otherwise the placement press would launch the native
                // fight.
                return !ModeEntered || (Battle != null && Battle.StartingNativeBattle);
            }
        }

        /// <summary>
        /// StartGame ultimately calls GameStateManager.EnterBattleState(... isInternational ...) via
        /// Coroutine.Start. We skip that while we drive. (Only reached via StartGame, but be safe.)
        /// </summary>
        [HarmonyPatch(typeof(GameStateManager), "EnterBattleState")]
        private static class EnterBattleStatePatch {
            private static bool Prefix() {
                // Same gate as StartGame, so a path that reaches EnterBattleState another way is
                // held by the same rule.
                return !ModeEntered || (Battle != null && Battle.StartingNativeBattle);
            }
        }

        /// <summary>
        /// With international on, native UpdateForEnterExitBattle calls StartGame() on the space
        /// press (EnterExitBattleState). Skip it while we drive — otherwise pressing space ends the fight.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "UpdateForEnterExitBattle")]
        private static class EnterExitPatch {
            private static bool Prefix() {
                // Blocked for the whole mode, not just during a battle, so space never toggles the
                // native battle state.
                return !ModeEntered;
            }
        }

        /// <summary>
        /// Skip native placement ticking while we drive, so it cannot spawn or start anything that
        /// conflicts with our driven skirmish.
        /// </summary>
        [HarmonyPatch(typeof(BaseGameMode), "PlacementStateUpdate")]
        private static class PlacementInputPatch {
            private static bool Prefix() {
                return !ModeEntered;
            }
        }

        /// <summary>
        /// Keep the native sandbox brush dormant during a Bannerlord battle's placement.
        /// </summary>
        [HarmonyPatch(typeof(UnitPlacementBrush), "Update")]
        private static class NoSandboxBrushPatch {
            private static bool Prefix() {
                // Blocks the brush only during placement with a live battle; sandbox use outside a
                // battle is unchanged.
                return Battle == null || !TabsAdapter.InPlacement;
            }
        }

        /// <summary>Never let the placement screen start the native battle while we drive.</summary>
        [HarmonyPatch(typeof(PlacementUI), "StartBattle")]
        private static class PlacementStartPatch {
            private static bool Prefix() {
                return !ModeEntered;
            }
        }

        /// <summary>
        /// Keep TABS from pausing while the battle blocks pausing.
        /// </summary>
        [HarmonyPatch(typeof(TimeService), "Pause")]
        private static class NoTacticalPausePatch {
            private static bool Prefix() {
                var battle = Battle;
                return battle == null || !battle.BlockPause;
            }
        }

        /// <summary>
        /// Refuse a possession request during the fight that the battle does not allow; every other
        /// possession request and player input is unchanged.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
        private static class PossessionPatch {
            private static bool Prefix(Unit __0) {
                var battle = Battle;
                // Outside fighting, or with a null target, native possession is left alone; only
                // in-fight requests are checked.
                return battle == null || !battle.Fighting || __0 == null || battle.CanPossess(__0);
            }
        }

        /// <summary>Update the marker only after the native possession request succeeds.</summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
        private static class PossessionNotePatch {
            /// <summary>
            /// The same target method is also patched by PossessionPatch's prefix. IsPossessing
            /// filters out requests that were refused or failed.
            /// </summary>
            private static void Postfix(CameraAbilityPossess __instance) {
                var battle = Battle;
                if (battle == null || __instance == null || !__instance.IsPossessing) return;
                // Errors are logged, not thrown, so a marker fault cannot break native possession.
                try { battle.NotePossession(__instance.currentUnit); }
                catch (Exception e) {
                    BannerlordPlugin.Instance?.Log.LogWarning("[battle] possession note: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Adjust the finished melee or range event before TABS applies it.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new Type[] { typeof(float), typeof(Vector3),
            typeof(Unit), typeof(DamageType) })]
        private static class BattleDamagePatch {
            // __0 is passed by ref, so ScaleDamage can change the amount TABS applies. __2 is the
            // attacker and may be null.
            private static void Prefix(ref float __0, Unit __2, Unit ___unit) {
                var battle = Battle;
                if (battle == null || ___unit == null) return;
                // Caught so a scaling fault still lets the hit land unscaled instead of throwing
                // inside TABS' damage code.
                try { battle.ScaleDamage(___unit, __2, ref __0); }
                catch (Exception e) {
                    BannerlordPlugin.Instance?.Log.LogWarning("[battle] damage scaling: " + e.Message);
                }
            }
        }

        /// <summary>Record every in-battle kill with its killer.</summary>
        [HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(Unit) })]
        private static class BattleKillPatch {
            private static void Prefix(Unit __0, Unit ___unit) {
                var battle = Battle;
                // A death with no killer is not recorded.
                if (battle == null || __0 == null || ___unit == null) return;
                try { battle.NoteKill(___unit, __0); }
                catch (Exception e) {
                    BannerlordPlugin.Instance?.Log.LogWarning("[battle] kill credit: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Suppress a native exit request that the battle does not allow for the possessed unit.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "ExitUnit")]
        private static class KeepTournamentPossessionPatch {
            private static bool Prefix(CameraAbilityPossess __instance) {
                var battle = Battle;
                // Unlike entering, this check applies whenever a battle exists, not only while
                // fighting.
                return battle == null || battle.CanLeavePossession(__instance.currentUnit);
            }
        }

        /// <summary>
        /// Keep a blocked body out of the native attack routine, and let the battle decide whether
        /// an allowed attack fires.
        /// </summary>
        [HarmonyPatch(typeof(WeaponHandler), "Attack")]
        private static class TownVisitNoAttackPatch {
            private static bool Prefix(WeaponHandler __instance, Vector3 __0) {
                var battle = Battle;
                if (battle == null) return true;
                // A blocked body returns before timing starts, so only MayFire's cost is measured.
                if (battle.BlockAttacks && !battle.MayAttack(__instance)) return false;
                long started = BattlePerf.Start();
                // MayFire sees the target point __0 and can still cancel an otherwise allowed
                // attack.
                bool run = battle.MayFire(__instance, __0);
                BattlePerf.Stop(BattlePerf.Part.FireHooks, started);
                return run;
            }
        }

        /// <summary>
        /// Put one fire template through the target orders before TABS spreads it across bodies.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
        private static class FireOrderTargetPatch {
            /// <summary>
            /// All six arguments are by ref, so FireTarget can retarget the template before TABS
            /// copies it to each body.
            /// </summary>
            private static void Prefix(UnitAPI __instance, ref float3 __0, ref Rigidbody __1,
                ref DataHandler __2, ref TargetData __3, ref bool __4, ref bool __5) {
                var battle = Battle;
                if (battle == null || !battle.Fighting) return;
                long started = BattlePerf.Start();
                battle.FireTarget(__instance, ref __0, ref __1, ref __2, ref __3, ref __4, ref __5);
                BattlePerf.Stop(BattlePerf.Part.FireHooks, started);
            }
        }

        /// <summary>
        /// Skip the per-frame condition check of a triggered ability the battle blocks.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "CheckConditionsUpdate")]
        private static class TownVisitNoAbilityPatch {
            private static bool Prefix(ConditionalEvent __instance) {
                // Returning false only skips the per-frame check; CheckConditions is handled
                // separately below.
                return Battle == null || !Battle.BlockAttacks || Battle.MayAttack(__instance);
            }
        }

        /// <summary>
        /// Report unmet conditions for a triggered ability the battle blocks.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "CheckConditions")]
        private static class TownVisitNoTriggeredAbilityPatch {
            private static bool Prefix(ConditionalEvent __instance, ref bool __result) {
                var battle = Battle;
                // Returning false with __result false makes callers see the conditions as unmet.
                if (battle == null || !battle.BlockAttacks || battle.MayAttack(__instance)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Forged shield coverings belong to the body they protect, not to the arrow. The covering
        /// receives the same exact hit amount that just struck the shield.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileHit), "Hit")]
        private static class ForgedShieldProjectilePatch {
            private static void Postfix(ProjectileHit __instance, RaycastHit sentHit, float multiplier) {
                if (__instance == null) return;
                // A negative multiplier is clamped to zero, so the covering never receives
                // negative damage. For example, damage 40 at multiplier 1.5 gives the covering 60.
                ForgedShield.Hit(sentHit.collider, __instance.damage * Mathf.Max(0f, multiplier));
            }
        }

        /// <summary>
        /// Look overrides run in priority order: town visit is exclusive, and siege replaces the
        /// keep and order overrides. Focus applies only if nothing earlier changed the direction.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
        private static class LookDirectionPatch {
            private static void Prefix(UnitAPI __instance, ref Vector3 __0) {
                var battle = Battle;
                if (battle == null || !battle.Fighting) return;
                if (battle.IsTownVisit) {
                    battle.TownLook(__instance, ref __0);
                    return;
                }
                long started = BattlePerf.Start();
                Vector3 before = __0;
                // When SiegeLook returns true it has taken the direction, and the keep and order
                // overrides are skipped.
                if (!battle.SiegeLook(__instance, ref __0)) {
                    if (battle.IsKeepBattle) battle.KeepLook(__instance, ref __0);
                    battle.Orders.OverrideLook(__instance, ref __0);
                }
                // An exact vector comparison: any earlier override, even a tiny one, stops focus
                // from applying.
                if (__0 == before) battle.FocusLook(__instance, ref __0);
                BattlePerf.Stop(BattlePerf.Part.Steering, started);
            }
        }

        /// <summary>
        /// Same precedence as the look patch: town visit first, then siege, otherwise keep followed
        /// by orders.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
        private static class MovementSpeedPatch {
            private static void Prefix(UnitAPI __instance, ref float __0) {
                var battle = Battle;
                if (battle == null || !battle.Fighting) return;
                if (battle.IsTownVisit) {
                    battle.TownSpeed(__instance, ref __0);
                    return;
                }
                long started = BattlePerf.Start();
                if (!battle.SiegeSpeed(__instance, ref __0)) {
                    if (battle.IsKeepBattle) battle.KeepSpeed(__instance, ref __0);
                    battle.Orders.OverrideSpeed(__instance, ref __0);
                }
                BattlePerf.Stop(BattlePerf.Part.Steering, started);
            }
        }

        /// <summary>
        /// Credit every projectile team holder to its active Bannerlord marker, including melee
        /// hit particles and children created under a moving body.
        /// </summary>
        [HarmonyPatch(typeof(TeamHolder), "AddTeamHolder", new Type[] { typeof(GameObject),
            typeof(Unit), typeof(TeamHolder) })]
        private static class ProjectileOwnerAssignmentPatch {
            // __result is the holder just created; __1 and __2 are the owning unit and holder, and
            // may be null.
            private static void Postfix(Unit __1, TeamHolder __2, TeamHolder __result) {
                var battle = Battle;
                if (battle != null && battle.TrackingNativeSpawns) {
                    battle.CaptureProjectileOwner(__result, __1, __2);
                }
            }
        }

        /// <summary>Credit object-based holders such as melee hit particles and their effects.</summary>
        [HarmonyPatch(typeof(TeamHolder), "AddTeamHolder", new Type[] { typeof(GameObject),
            typeof(GameObject) })]
        private static class ProjectileObjectOwnerAssignmentPatch {
            private static void Postfix(GameObject __0, GameObject __1) {
                var battle = Battle;
                if (battle == null || !battle.TrackingNativeSpawns || __0 == null) return;
                // Both the unit and the holder are looked up from the root of the source object,
                // so a child effect still finds its body.
                var unit = __1 == null ? null : __1.transform.root.GetComponentInChildren<Unit>();
                var holder = __1 == null ? null : __1.transform.root.GetComponentInChildren<TeamHolder>();
                battle.CaptureProjectileOwner(__0.GetComponent<TeamHolder>(), unit, holder);
            }
        }

        /// <summary>
        /// Native range launch assigns only its private firing owner. Capture that projectile with
        /// the weapon's owner.
        /// </summary>
        [HarmonyPatch(typeof(RangeWeapon), "SetTeamHolder", new Type[] { typeof(GameObject),
            typeof(Rigidbody) })]
        private static class RangedProjectileOwnerPatch {
            private static void Postfix(RangeWeapon __instance, GameObject __0) {
                var battle = Battle;
                if (battle != null && battle.TrackingNativeSpawns) {
                    battle.CaptureProjectileBundle(__0, BattleSession.NativeOwner(__instance, null, null));
                }
            }
        }

        /// <summary>
        /// Missiles and their hit effects often attach below the projectile's entry holder. Let one
        /// receiving child inherit an already-owned launch identity.
        /// </summary>
        [HarmonyPatch(typeof(TeamHolder), "InitializeOnSpawn")]
        private static class ChildProjectileOwnerPatch {
            private static void Postfix(TeamHolder __instance, TeamHolder ___rootTeam) {
                var battle = Battle;
                // The root holder is skipped, so a holder is never made to inherit from itself.
                if (battle != null && battle.TrackingNativeSpawns && !ReferenceEquals(__instance, ___rootTeam)) {
                    battle.CaptureProjectileOwner(__instance, null, ___rootTeam);
                }
            }
        }

        /// <summary>
        /// A damaging hit replaces the projectile holder with a spawned impact's neutral holder.
        /// Keep the incoming source for one synchronous child lookup only.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileHit), "Spawn", new Type[] { typeof(ObjectToSpawn), typeof(HitData) })]
        private static class ImpactProjectileOwnerPatch {
            // Must be a Prefix: the holder is read before the hit swaps it for the impact's
            // neutral holder.
            private static void Prefix(TeamHolder ___teamHolder) {
                var battle = Battle;
                if (battle != null && battle.TrackingNativeSpawns) {
                    battle.PreserveProjectileSource(___teamHolder);
                }
            }
        }

        /// <summary>
        /// Release projectile holders as soon as native pooling releases them so a reused object
        /// cannot inherit an old source or leak into the next battle.
        /// </summary>
        [HarmonyPatch(typeof(TeamHolder), "Release")]
        private static class PooledProjectileReleasePatch {
            private static void Postfix(TeamHolder __instance) {
                var battle = Battle;
                // Not gated on tracking, so holders captured earlier are still released after
                // tracking stops.
                if (battle != null) {
                    battle.ReleaseProjectileOwner(__instance);
                }
            }
        }

        /// <summary>Some native pools forget projectiles by resetting their owner holder.</summary>
        [HarmonyPatch(typeof(ProjectileHit), "ResetTeam")]
        private static class ProjectileOwnerResetPatch {
            private static void Postfix(TeamHolder ___teamHolder) {
                var battle = Battle;
                if (battle != null) battle.ReleaseProjectileOwner(___teamHolder);
            }
        }
    }
}
