/*
 * Runs the siege engines' shots, the scaling and crediting of blows, corpse sleeping, possession
 * handling and the setup of town crime missions for a battle session. Loose aims a gun and adds a
 * SiegeShot, whose body comes from ShotBody, to _siegeShots. Impact then applies Hurt to one unit
 * or to everyone within a radius and calls Debris, which adds gunless shots to the same list.
 * ScaleDamage and NoteKill scale each blow by per-band multipliers cached per combatant Id and add
 * kills and damage to HeroBattleCredit entries through CreditFor. ClearCredits, ClearCorpses,
 * ReleaseSiegeArtillery and ReleaseMission reset this shared state between fights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using Landfall.TABS;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private void Loose(SiegeGun gun, Vector3 aim)
        {
            // The spread grows with distance: at 0 units it is 0.4 of ShotSpread, and at 60 units
            // it is 0.4 + 0.5 = 0.9 of it.
            var spread = ShotSpread(gun.Kind) * (0.4f + Vector3.Distance(aim, gun.Muzzle) / 120f);
            // A random bearing and a radius drawn uniformly up to the spread move the aim point on
            // the ground plane. This lands more shots near the aim point than toward the rim.
            var direction = _gunRandom.NextDouble() * Math.PI * 2;
            var strayed = _gunRandom.NextDouble() * spread;
            aim += new Vector3((float)(Math.Cos(direction) * strayed), 0f, (float)(Math.Sin(direction) * strayed));
            var toward = aim - gun.Muzzle;
            // Only the ground distance sets the flight time, so a height difference between muzzle
            // and target does not lengthen it.
            var horizontal = new Vector2(toward.x, toward.z).magnitude;
            // Flight seconds per kind. A ballista flies 70 units per second with a floor of 0.5 s,
            // so 140 units takes 2 s. A catapult adds horizontal/120 to LockpickReach, and any
            // other kind adds horizontal/110 to TalkReach.
            var flight = gun.Kind == SiegeEngineKind.Ballista ? Mathf.Max(0.5f, horizontal / 70f)
                : gun.Kind == SiegeEngineKind.Catapult ? LockpickReach + horizontal / 120f
                : TalkReach + horizontal / 110f;
            // A defending ballista mounted less than 5 units above SiegeOrigin gets at least 2.2 s
            // of flight. With the launch formula below, a longer flight over the same distance
            // means a higher arc.
            if (gun.Kind == SiegeEngineKind.Ballista && gun.Side == BattleSide.Defender
                && gun.Muzzle.y - SiegeOrigin.y < 5f)
            {
                flight = Mathf.Max(flight, 2.2f);
            }
            // Solves toward = v·t + ½·g·t² for v, so the shot reaches the strayed aim point after
            // exactly flight seconds. For example, toward (0,0,20), gravity (0,-10,0) and t = 2
            // give v = (0,10,10).
            var launch = (toward - 0.5f * ShotGravity * flight * flight) / flight;
            var shot = new SiegeShot { Gun = gun, P = gun.Muzzle, V = launch, Body = ShotBody(gun.Kind, gun.Muzzle) };
            _siegeShots.Add(shot);
            // Each gun announces itself in the log with its first shot only.
            if (!gun.Fired)
            {
                gun.Fired = true;
                Log((gun.Side == BattleSide.Attacker ? "The besiegers' " : "The garrison's ")
                    + EngineName(gun.Kind) + " opens fire.");
            }
        }

        private GameObject ShotBody(SiegeEngineKind kind, Vector3 at)
        {
            // A ballista bolt is a thin cylinder, and every other shot is a sphere, with a
            // trebuchet stone larger than a catapult stone.
            var body = GameObject.CreatePrimitive(kind == SiegeEngineKind.Ballista
                ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
            var col = body.GetComponent<Collider>();
            // The primitive's own collider is removed so the body takes no part in physics.
            if (col != null) { UnityEngine.Object.Destroy(col); }
            body.name = "Siege shot";
            body.transform.position = at;
            body.transform.localScale = kind == SiegeEngineKind.Ballista
                ? new Vector3(0.12f, 0.9f, 0.12f)
                : Vector3.one * (kind == SiegeEngineKind.Trebuchet ? 1.1f : 0.75f);
            // With no _siegeGeometry, the mesh keeps Unity's default material.
            var mat = _siegeGeometry?.MaterialFor(kind == SiegeEngineKind.Ballista
                ? SiegeMat.Timber : SiegeMat.Iron);
            var r = body.GetComponent<Renderer>();
            if (r != null && mat != null) { r.sharedMaterial = mat; }
            // Passing true keeps the world position set above when the body is parented under the
            // siege root.
            if (_siegeRoot != null) { body.transform.SetParent(_siegeRoot.transform, true); }
            return body;
        }

        private void Impact(SiegeShot shot, Collider struck)
        {
            var kind = shot.Gun.Kind;
            var impact = shot.P;
            // A ballista hurts only the unit whose collider it struck, and it throws no debris.
            if (kind == SiegeEngineKind.Ballista)
            {
                // GetComponentInParent finds the owning Unit when the collider belongs to a limb
                // or child object.
                var target = struck != null ? struck.GetComponentInParent<Unit>() : null;
                if (target != null && !TabsAdapter.IsDown(target))
                {
                    Hurt(target, ShotDamage(kind), shot.V.normalized, shot.Gun.Side, 9f);
                }
                return;
            }
            var radius = ShotRadius(kind);
            var damage = ShotDamage(kind);
            // Iterates a copy of the actors, so changes to _actors during the loop do not disturb
            // it.
            foreach (var target in _actors.Values.ToList())
            {
                if (target == null || TabsAdapter.IsDown(target)) { continue; }
                var delta = TabsAdapter.Position(target) - impact;
                // The vertical cutoff is looser than the flat one, at radius plus WedgedSeconds.
                if (Mathf.Abs(delta.y) > radius + WedgedSeconds) { continue; }
                var flat = new Vector2(delta.x, delta.z).magnitude;
                if (flat > radius) { continue; }
                // The push points outward from the impact, with a vertical part of at least 1. For
                // radius 4 and flat 3, the vertical part is max(1, 1) = 1 before normalising.
                var lift = new Vector3(delta.x, Mathf.Max(1f, radius - flat), delta.z).normalized;
                // Damage falls linearly from full at the centre to damage·(1 − LiftThreshold) at
                // the rim. For radius 4 and flat 2, the factor is 1 − LiftThreshold·0.5.
                Hurt(target, damage * (1f - LiftThreshold * flat / radius), lift, shot.Gun.Side,
                    kind == SiegeEngineKind.Trebuchet ? 14f : 10f);
            }
            // A trebuchet throws 8 lumps of debris, and a catapult throws 5.
            Debris(impact, kind == SiegeEngineKind.Trebuchet ? 8 : 5);
        }

        /// <summary>
        /// Deals engine damage with no damaging unit first. If that throws, it retries with a
        /// standing soldier of the shooting side as the damager. After either path succeeds, it
        /// shoves every loose rigidbody of the victim.
        /// </summary>
        private void Hurt(Unit unit, float damage, Vector3 direction, BattleSide shooters, float push)
        {
            var health = unit.data != null ? unit.data.healthHandler : null;
            if (health == null) { return; }
            try
            {
                health.TakeDamage(damage, direction, null, DamageType.Fall);
            }
            catch (Exception e)
            {
                // The warning is logged once per session, while the fallback still runs on every
                // failing hit.
                if (!_shotDamagerWarned)
                {
                    _shotDamagerWarned = true;
                    _plugin.Log.LogWarning("[siege] engine shot without a damager failed (" + e.Message
                        + "); crediting a soldier.");
                }
                // Takes the first standing actor owned by the shooting side. When there is none,
                // FirstOrDefault yields a default pair whose Value is null.
                var hand = _actors.FirstOrDefault(a => !TabsAdapter.IsDown(a.Value)
                    && _actorOwners.TryGetValue(a.Key, out var o) && o.Side == shooters).Value;
                if (hand == null) { return; }
                try
                {
                    health.TakeDamage(damage, direction, hand, DamageType.Fall);
                }
                catch (Exception e2)
                {
                    _plugin.Log.LogWarning("[siege] engine shot: " + e2.Message);
                    // When both attempts fail, the unit is not pushed either.
                    return;
                }
            }

            // Non-kinematic rigs get a VelocityChange, which ignores mass, so every limb gains the
            // same speed of push.
            if (unit.data.allRigs == null || unit.data.allRigs.AllRigs == null) { return; }
            foreach (var body in unit.data.allRigs.AllRigs)
            {
                if (body != null && !body.isKinematic)
                {
                    body.AddForce(direction * push, ForceMode.VelocityChange);
                }
            }
        }

        private void Debris(Vector3 at, int count)
        {
            for (var i = 0; i < count; i++)
            {
                // Debris uses the catapult body, an iron sphere, and is then rescaled to between
                // 0.18 and 0.38.
                var lump = ShotBody(SiegeEngineKind.Catapult, at + Vector3.up * 0.2f);
                lump.transform.localScale = Vector3.one * (0.18f + (float)_gunRandom.NextDouble() * 0.2f);
                var direction = _gunRandom.NextDouble() * Math.PI * 2;
                // Lumps fly 2 to 6 units per second sideways and 4 to 8 units per second upward,
                // in a random direction.
                var speed = 2f + (float)_gunRandom.NextDouble() * 4f;
                _siegeShots.Add(new SiegeShot
                {
                    Gun = null,
                    Debris = true,
                    Body = lump,
                    P = lump.transform.position,
                    V = new Vector3((float)Math.Cos(direction) * speed, 4f + (float)_gunRandom.NextDouble() * 4f,
                        (float)Math.Sin(direction) * speed),
                });
            }
        }

        /// <summary>
        /// Destroys every shot and debris body still in flight, then forgets all shots and guns.
        /// </summary>
        private void ReleaseSiegeArtillery()
        {
            foreach (var shot in _siegeShots)
            {
                if (shot.Body != null) { UnityEngine.Object.Destroy(shot.Body); }
            }
            _siegeShots.Clear();
            _siegeGuns.Clear();
        }

        /// <summary>
        /// The number of corpses found settled on the last RestCorpses pass, including those
        /// already asleep from earlier passes.
        /// </summary>
        internal int CorpsesResting { get; private set; }
        internal int CorpsesTracked { get { return _corpses.Count; } }

        private void NoteCorpse(Unit body)
        {
            // Only units that are already down are recorded.
            if (body == null || !TabsAdapter.IsDown(body)) { return; }
            _corpses.Add(new Corpse { Unit = body, DiedAt = BattleSeconds });
        }

        private void RestCorpses()
        {
            // Runs at most once per second of battle time.
            if (BattleSeconds < _nextCorpseRest) { return; }
            _nextCorpseRest = BattleSeconds + 1f;
            int resting = 0;
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (var i = _corpses.Count - 1; i >= 0; i--)
            {
                var corpse = _corpses[i];
                var body = corpse.Unit;
                // Drops bodies that were destroyed, deactivated or are no longer down.
                if (body == null || !body.gameObject.activeInHierarchy || !TabsAdapter.IsDown(body))
                {
                    _corpses.RemoveAt(i);
                    continue;
                }
                // A corpse is left alone for its first 5 seconds after death.
                if (BattleSeconds - corpse.DiedAt < 5f) { continue; }
                var rigs = body.data != null && body.data.allRigs != null ? body.data.allRigs.AllRigs : null;
                if (rigs == null) { continue; }
                var settled = true;
                // A body counts as settled only when every loose rig moves slower than 0.5 units
                // per second, since 0.25 is the squared speed.
                foreach (var rig in rigs)
                {
                    if (rig != null && !rig.isKinematic
                        && rig.velocity.sqrMagnitude > 0.25f)
                    {
                        settled = false;
                        break;
                    }
                }
                if (!settled) { continue; }
                foreach (var rig in rigs)
                {
                    if (rig != null && !rig.isKinematic && !rig.IsSleeping())
                    {
                        rig.Sleep();
                    }
                }
                resting++;
            }
            CorpsesResting = resting;
        }

        private void ClearCorpses()
        {
            _corpses.Clear();
            CorpsesResting = 0;
        }

        // The combatant a unit fights for, or null when it has none.
        private Combatant OwnerOf(Unit unit)
        {
            Combatant c;
            return unit != null && _actorOwners.TryGetValue(unit.GetInstanceID(), out c) ? c : null;
        }

        /// <summary>
        /// Credit is earned only in a real fight, never in a tournament or a town visit.
        /// </summary>
        private bool CountsCredit { get { return !IsTournament && !IsTownVisit && Fighting; } }

        private float Dealt(Combatant c)
        {
            float m;
            // The campaign's multiplier is clamped to the range 0.1 to 5, so 7 becomes 5 and 0.02
            // becomes 0.1.
            if (!_dealtMultiplier.TryGetValue(c.Id, out m))
            {
                // Each band's share, computed once when its first blow is dealt; read back on the next.
                _dealtMultiplier[c.Id] = m = (float)Math.Max(0.1, Math.Min(5d, _campaign.CombatantDamageMultiplier(c)));
            }
            return m;
        }

        private float Taken(Combatant c)
        {
            float m;
            // Cached per combatant Id and clamped to 0.1 to 5, like Dealt.
            if (!_takenMultiplier.TryGetValue(c.Id, out m))
            {
                _takenMultiplier[c.Id] = m = (float)Math.Max(0.1, Math.Min(5d, _campaign.CombatantDamageTakenMultiplier(c)));
            }
            return m;
        }

        // The blow about to be dealt, scaled by the damage the attacker's band deals and the damage the
        // victim's band takes. A blow between enemies also counts toward the attacker's hero credit.
        internal void ScaleDamage(Unit victim, Unit damager, ref float damage)
        {
            // The && binds first, so blows are scaled while Fighting, or in the Results phase, and
            // only when damage is positive.
            if (damage <= 0f || !Fighting && Phase != BattlePhase.Results)
            {
                return;
            }
            var target = OwnerOf(victim);
            var source = OwnerOf(damager);
            if (target == null && source == null) { return; }
            // Despite its name, friendly is true only when both owners are known and stand on
            // opposite sides.
            var friendly = source != null && target != null && source.Side != target.Side;
            float scale = 1f;
            // The attacker's multiplier applies against an unowned victim or an enemy, but not to
            // a blow within one side. The victim's taken multiplier always applies. For example,
            // dealt 1.5 and taken 0.8 give a scale of 1.2.
            if (source != null && (target == null || friendly)) { scale *= Dealt(source); }
            if (target != null) { scale *= Taken(target); }
            // Scales within 0.0001 of 1 leave the damage untouched.
            if (Math.Abs(scale - 1f) > 0.0001f) { damage *= scale; }
            if (friendly && CountsCredit)
            {
                // No more is credited than the health the victim had left.
                var credit = CreditFor(damager, source);
                if (credit != null)
                {
                    // With health 20 and a scaled blow of 35, only 20 is credited. Without victim
                    // data, the full blow counts.
                    var before = victim != null && victim.data != null ? Math.Max(0f, victim.data.health) : damage;
                    credit.Damage += Math.Min(damage, before);
                }
            }
        }

        internal void NoteKill(Unit victim, Unit damager)
        {
            // Returns at once if the victim is already flagged Dead.
            if (!CountsCredit || victim == null || victim.data == null || victim.data.Dead) { return; }
            // A mount that still carries a rider is not counted as a kill.
            var holder = victim.GetComponent<RiderHolder>();
            if (holder != null && holder.riders != null && holder.riders.Any(r => r != null)) { return; }
            var target = OwnerOf(victim);
            var source = OwnerOf(damager);
            // Needs two known owners on opposite sides and a victim with a positive Id.
            if (target == null || source == null || target.Side == source.Side || target.Id <= 0) { return; }
            // _creditedVictims holds combatant Ids, so each enemy combatant yields at most one
            // kill per fight.
            if (!_creditedVictims.Add(target.Id)) { return; }
            var credit = CreditFor(damager, source);
            if (credit == null) { return; }
            credit.Kills++;
            // Each kill adds the victim's tier to KilledTiers, counting a tier below 1 as 1.
            credit.KilledTiers += Math.Max(1, target.Tier);
            // The player's hero hears a tally at every fifth kill: 5, 10, 15 and so on.
            if ((credit.HeroId == _campaign.State.PlayerHeroId) && credit.Kills % 5 == 0)
            {
                Log("You have downed " + credit.Kills + " enemies yourself.");
            }
        }

        private HeroBattleCredit CreditFor(Unit damager, Combatant source)
        {
            // A blow by the unit the player controls is credited to the player's hero; any other blow only
            // when a hero struck it, to that hero.
            string hero;
            string skill;
            bool possessed = false;
            var here = OwnerOf(ControlledUnit());
            var playerHero = _campaign.State.PlayerHeroId;
            // The blow came from the combatant the player is controlling, on the player's side.
            if (here != null && here.Id == source.Id && source.Side == Plan.PlayerSide)
            {
                hero = playerHero;
                // Possessed marks credit earned through a body other than the player's own hero.
                possessed = !source.IsHero || source.HeroId != playerHero;
                // The weapon skill comes from the hero combatant when the player is in his own
                // hero, and otherwise from the soldier's unit definition.
                skill = source.IsHero && !possessed ? _campaign.CombatantWeaponSkill(source)
                    : _campaign.UnitWeaponSkill(source.UnitId);
            }
            else if (source.IsHero)
            {
                hero = source.HeroId;
                skill = _campaign.CombatantWeaponSkill(source);
            }
            else
            {
                return null;
            }
            if (string.IsNullOrEmpty(hero)) { return null; }
            HeroBattleCredit credit;
            if (!_credits.TryGetValue(hero, out credit))
            {
                // Credit entries are made on first use, keyed by hero id, with a missing skill
                // stored as "".
                _credits[hero] = credit = new HeroBattleCredit { HeroId = hero, WeaponSkill = skill ?? "" };
            }
            if (possessed) { credit.Possessed = true; }
            // A later blow with a known skill overwrites the stored one, so the last weapon used
            // wins.
            if (!string.IsNullOrEmpty(skill)) { credit.WeaponSkill = skill; }
            return credit;
        }

        // The unit the player currently possesses, or null.
        private static Unit ControlledUnit()
        {
            var possession = TabsAdapter.Possession;
            return possession != null && possession.IsPossessing ? possession.currentUnit : null;
        }

        internal IEnumerable<HeroBattleCredit> BattleCredits()
        {
            // Returns copies of the entries that have kills or damage, ordered by hero id with
            // ordinal comparison and with damage rounded to one decimal. Callers cannot change the
            // live entries.
            return _credits.Values.Where(c => c.Kills > 0 || c.Damage > 0).OrderBy(c => c.HeroId, StringComparer.Ordinal)
                .Select(c => new HeroBattleCredit { HeroId = c.HeroId, Kills = c.Kills, KilledTiers = c.KilledTiers,
                    Damage = Math.Round(c.Damage, 1), WeaponSkill = c.WeaponSkill, Possessed = c.Possessed });
        }

        // Figures never outlive the fight they were earned in, whatever happens after it.
        private void ClearCredits()
        {
            _credits.Clear();
            _creditedVictims.Clear();
            _dealtMultiplier.Clear();
            _takenMultiplier.Clear();
            // Resetting this lets the first possession of the next fight be announced.
            _lastPossessedGroup = 0;
        }

        // The player's own hero among the combatants on the player's side.
        private Combatant PlayerHeroCombatant
        {
            get
            {
                var manifest = Manifest;
                return manifest == null ? null
                    : manifest.Combatants.FirstOrDefault(c => c.IsHero && c.HeroId == _campaign.State.PlayerHeroId
                        && c.Side == Plan.PlayerSide);
            }
        }

        // The player's hero on the field, if he is not down.
        public Unit PlayerHeroUnit
        {
            get
            {
                Combatant c = PlayerHeroCombatant;
                Unit u = c == null ? null : UnitOf(c.Id);
                // A hero who is down counts as absent.
                return u != null && !ActorDown(u) ? u : null;
            }
        }

        // Whether the player's own body is the one under his hand.
        public bool ControllingPlayerHero
        {
            get
            {
                var c = PlayerHeroCombatant;
                var here = OwnerOf(ControlledUnit());
                return c != null && here != null && here.Id == c.Id;
            }
        }

        // Puts the player back into his own hero's body.
        public void ReturnToHero()
        {
            if (!Fighting || IsTournament || IsTownVisit) { return; }
            var hero = PlayerHeroUnit;
            if (hero == null)
            {
                Log(PlayerHeroCombatant == null ? "Your hero is not on the field." : "Your hero has fallen.");
                return;
            }
            var possession = TabsAdapter.Possession;
            if (possession == null) { return; }
            // Does nothing when the player is already in the hero.
            if (possession.IsPossessing && possession.currentUnit == hero) { return; }
            try
            {
                // The current unit is left before the hero is entered.
                if (possession.IsPossessing) { possession.ExitUnit(); }
                possession.EnterUnit(hero);
            }
            catch (Exception e)
            {
                _plugin.Log.LogWarning("[battle] could not return to your hero: " + e.Message);
            }
        }

        // Every switch into a possessed hand announces itself once.
        internal void NotePossession(Unit unit)
        {
            if (!Fighting || IsTournament || IsTownVisit) { return; }
            var group = OwnerOf(unit);
            // An unowned unit maps to 0, so moving into it resets the last group without logging
            // anything.
            var id = group != null ? group.Id : 0;
            if (id == _lastPossessedGroup) { return; }
            _lastPossessedGroup = id;
            if (group == null) { return; }
            var player = PlayerHeroCombatant;
            if (player != null && group.Id == player.Id)
            {
                Log("You fight as " + (_campaign.State.PlayerHero?.Name ?? "your hero") + ".");
                return;
            }
            var who = group.IsHero ? _campaign.State.Heroes.Get(group.HeroId)?.Name : _campaign.UnitDef(group.UnitId)?.Name;
            // The return hint is added only when the player's hero is on the field, and it names
            // the configured key.
            Log("You take control of " + (who ?? "a soldier") + ". What you do still earns your hero experience"
                + (player == null ? "." : "; press " + (BannerlordPlugin.Instance?.CfgReturnToHero?.Value.ToString()) + " to return to your hero."));
        }

        // --------------------- townhall crime missions ---------------------

        // "prison:<hero id>" or "alley:<alley key>" inside a town visit; empty otherwise.
        public string Mission { get { return Plan.Encounter.Mission ?? ""; } }
        /// <summary>
        /// A crime mission needs a town visit and a non-empty Mission string.
        /// </summary>
        public bool IsCrimeMission { get { return IsTownVisit && Mission.Length > 0; } }
        public bool IsPrisonBreak { get { return IsCrimeMission && Mission.StartsWith("prison:", StringComparison.Ordinal); } }
        public bool IsAlleyFight { get { return IsCrimeMission && Mission.StartsWith("alley:", StringComparison.Ordinal); } }
        public bool AlarmRaised { get; private set; }
        public bool PrisonerFreed { get; private set; }
        public bool PrisonerDown { get; private set; }
        public bool MissionHeroDown { get; private set; }
        public bool GangBeaten { get; private set; }

        // Sets the town up at night for the mission and picks where the player's hero starts.
        private void PrepareMission(Settlement town)
        {
            // An execution is set up by PrepareExecution instead of the night mission below.
            if (!IsCrimeMission) { return; }
            if (IsExecution) { PrepareExecution(); return; }
            _night = BattleSession.NightScene.Apply(_townRoot, _plugin.Log);
            var geometry = _townGeometry;
            if (IsPrisonBreak)
            {
                // The prisoner's hero id is the text after the "prison:" prefix.
                _prisonerHeroId = Mission.Substring("prison:".Length);
                PrisonerName = _campaign.State.Heroes.Get(_prisonerHeroId)?.Name ?? "the prisoner";
                MissionTitle = "Break " + PrisonerName + " out";
                geometry.SetNightLights(true, -1);
                geometry.SetGaolCellDoor(0f);
                if (geometry.TownWalk != null && geometry.HasGaol)
                {
                    var posts = geometry.TownPosts.Where(p => p.Kind == TownPostKind.Guard
                        || p.Kind == TownPostKind.GaolGuard).Select(p => p.Position).ToList();
                    var door = geometry.GaolDoorFront;
                    // The walk node closest to 26 units from the gaol door, outside the keep and the gaol,
                    // clear of the guard posts and with a route to the door.
                    var best = float.MaxValue;
                    // Keeps the node whose distance to the door is closest to 26, within the 18 to
                    // 45 band. For example, of nodes at 24 and 30, the one at 24 wins with a gap
                    // of 2 against 4.
                    foreach (var walk in geometry.TownWalk.Nodes)
                    {
                        var distance = (walk - door).magnitude;
                        if (distance < 18f || distance > 45f || geometry.InsideKeep(walk)
                            || geometry.InsideGaol(walk)
                            || posts.Any(pp => (pp - walk).magnitude < 14f)) { continue; }
                        var gap = Mathf.Abs(distance - 26f);
                        // The route search runs only for a node that would beat the current best.
                        if (gap >= best || geometry.TownWalk.Route(walk, door).Count <= 0) { continue; }
                        best = gap;
                        _missionStart = walk;
                        _missionStartSet = true;
                    }
                }
            }
            else if (IsAlleyFight)
            {
                var alley = _campaign.Alley(Mission.Substring("alley:".Length));
                // The alley index is clamped to the existing alleys. With none, it stays 0, and
                // the start search below is skipped.
                _alleyIndex = alley == null ? 0
                    : Mathf.Clamp(alley.Index, 0, Math.Max(0, geometry.TownAlleys.Count - 1));
                MissionTitle = alley == null ? "The alley"
                    : "Take " + alley.Name + " from " + alley.GangName;
                geometry.SetNightLights(false, _alleyIndex);
                if (_alleyIndex < geometry.TownAlleys.Count && geometry.TownWalk != null)
                {
                    var at = geometry.TownAlleys[_alleyIndex].Position;
                    var best = float.MaxValue;
                    foreach (var walk in geometry.TownWalk.Nodes)
                    {
                        var distance = (walk - at).magnitude;
                        // Alley starts lie between ShoutRange and 30 units out, aiming for 22.
                        if (distance < ShoutRange || distance > 30f
                            || geometry.InsideKeep(walk) || geometry.InsideGaol(walk)) { continue; }
                        var gap = Mathf.Abs(distance - 22f);
                        if (gap >= best || geometry.TownWalk.Route(walk, at).Count <= 0) { continue; }
                        best = gap;
                        _missionStart = walk;
                        _missionStartSet = true;
                    }
                }
            }
        }

        // Restores the daylight, cleans up the execution and forgets the town's people.
        private void ReleaseMission()
        {
            // Each cleanup step has its own try, so a failure in one still lets the rest run.
            try { _night?.Restore(); }
            catch (Exception e) { _plugin.Log.LogWarning("[crime] restoring the daylight: " + e.Message); }
            _night = null;
            try { ReleaseExecution(); }
            catch (Exception e) { _plugin.Log.LogWarning("[execution] cleanup: " + e.Message); }
            _peopleByHandler.Clear();
            _heroHandlers.Clear();
        }

        // Where the player's hero starts the current mission; false when no start was chosen.
        private bool MissionHeroStart(out Vector3 local)
        {
            // local is always assigned, but it means something only when the result is true.
            local = _missionStart;
            return IsCrimeMission && _missionStartSet;
        }
    }
}
