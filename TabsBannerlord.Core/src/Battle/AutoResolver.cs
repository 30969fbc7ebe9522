/*
 * Settles a battle by simulation instead of a live fight. Resolve turns each combatant in the
 * manifest into a fighter with hit points, attack, defense and ranged values. It then runs rounds
 * in which every live fighter strikes a random live enemy, until one side is empty, one side
 * breaks, or the round cap is reached. It also marks every combatant's deployment state and
 * outcome on the combatant itself, as well as in the returned result. All randomness comes from
 * the campaign's "autoresolve" stream. EstimateWinChance is a separate, non-random estimate from
 * summed party strengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    public static class AutoResolver
    {
        /// <summary>Formation matchup.</summary>
        public static double Matchup(TroopRole attacker, TroopRole target)
        {
            // Each pair's multiplier applies in one direction only, and every other pair gives
            // 1.0. For example, cavalry hitting ranged deals 1.35 times damage, but ranged hitting
            // cavalry stays at 1.0.
            if (attacker == TroopRole.Cavalry && target == TroopRole.Ranged) { return 1.35; }
            if (attacker == TroopRole.Infantry && target == TroopRole.Cavalry) { return 1.15; }
            if (attacker == TroopRole.Ranged && target == TroopRole.Monster) { return 1.2; }
            if (attacker == TroopRole.Monster && target == TroopRole.Infantry) { return 1.2; }
            if (attacker == TroopRole.Siege && target == TroopRole.Infantry) { return 1.25; }
            return 1.0;
        }

        /// <summary>
        /// Mutable battle state for one combatant. Pending collects the damage a fighter takes
        /// during a round, so that both sides strike using hit points as they stood at the start of
        /// the round.
        /// </summary>
        sealed class Fighter
        {
            public Combatant C;
            public double Hp;
            public double MaxHp;
            public double Atk;
            public double Def;
            public double Ranged;
            /// <summary>
            /// Once set, the fighter drops out of the live lists and out of Strength.
            /// </summary>
            public bool Down;
            public double Pending;
        }

        public static BattleResult Resolve(Campaign.Campaign campaign, Encounter enc, BattleManifest manifest)
        {
            CampaignRules R = campaign.Rules;
            RandomStream rng = campaign.State.Random.Get("autoresolve");
            var fighters = new Dictionary<BattleSide, List<Fighter>> { [BattleSide.Attacker] = new List<Fighter>(), [BattleSide.Defender] = new List<Fighter>() };
            // Sorting by Id fixes the order in which fighters are built and later attack, so the
            // sequence of random draws is the same for the same stream state.
            foreach (var c in manifest.Combatants.OrderBy(c => c.Id))
            {
                UnitDef u = campaign.UnitDef(c.UnitId);
                EquipmentCombatStats stats = c.IsHero ? c.EquipmentStats : null;
                // Health comes from equipment stats for heroes, otherwise from the unit
                // definition, otherwise 1, and is then scaled by 10. For example, a unit with
                // Health 8 starts at 80.
                double hp = (stats?.Health ?? u?.Health ?? 1) * 10;
                if (c.IsHero)
                {
                    // Heroes get 1.5 times health, scaled by the hero's own Health (1 if the hero
                    // is not found) and by the battle health bonus. For example, 80 × 1.5 × 1 ×
                    // 1.2 = 144.
                    hp *= 1.5 * (campaign.State.Heroes.Get(c.HeroId)?.Health ?? 1) * (1 + campaign.HeroBattleHealthBonus(c.HeroId));
                }
                // Dividing by the damage-taken multiplier folds it into hit points, so the damage
                // formula never needs to consult it. For example, a multiplier of 1.25 turns 80
                // into 64.
                hp *= campaign.BattleHealthMultiplier(c) / campaign.CombatantDamageTakenMultiplier(c);
                double mountFactor = 1;
                if (c.Mount != null)
                {
                    // For example, mount HitPoints 400 adds 0.5 and a RiderHealthBonus of 0.1 adds
                    // 0.1, so hit points are multiplied by 1.6.
                    hp *= 1 + Math.Max(0, c.Mount.HitPoints) / 800 + c.Mount.RiderHealthBonus;
                    // For example, Charge 30 adds 0.2 and Speed 60 adds 0.1, giving a factor of
                    // 1.3. Speed of 40 or below adds nothing.
                    mountFactor = 1 + Math.Max(0, c.Mount.Charge) / 150 + Math.Max(0, c.Mount.Speed - 40) / 200;
                }
                // Only attack is scaled by the mount and the campaign damage multiplier. Defense
                // and ranged take the raw stat.
                fighters[c.Side].Add(new Fighter { C = c, Hp = hp, MaxHp = hp, Atk = (stats?.Attack ?? u?.Attack ?? 1) * mountFactor * campaign.CombatantDamageMultiplier(c), Def = stats?.Defense ?? u?.Defense ?? 1, Ranged = stats?.Ranged ?? u?.Ranged ?? 0 });
                // Everyone the commander brought is on the field for the whole fight.
                c.State = DeploymentState.Active;
                c.EverDeployed = true;
            }

            // Both values are fixed before the first round. Starting strength is the baseline for
            // the collapse test and for the tie-break when the round cap runs out.
            var tacticsMul = new Dictionary<BattleSide, double>
            {
                [BattleSide.Attacker] = TacticsMultiplier(campaign, enc, BattleSide.Attacker),
                [BattleSide.Defender] = TacticsMultiplier(campaign, enc, BattleSide.Defender),
            };
            var startStrength = new Dictionary<BattleSide, double>
            {
                [BattleSide.Attacker] = Strength(fighters[BattleSide.Attacker]),
                [BattleSide.Defender] = Strength(fighters[BattleSide.Defender]),
            };

            var result = new BattleResult { CampaignId = campaign.State.CampaignId, EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId, ExpectedRevision = enc.ExpectedRevision, Simulated = true };
            BattleSide? collapsed = null;
            // Declared outside the loop so the duration can use it. After a break it holds that
            // round's number, and when the cap runs out it is one past the cap.
            int round = 0;
            for (round = 1; round <= R.AutoResolveMaxRounds; round++)
            {
                var live = new Dictionary<BattleSide, List<Fighter>>
                {
                    [BattleSide.Attacker] = fighters[BattleSide.Attacker].Where(f => !f.Down).ToList(),
                    [BattleSide.Defender] = fighters[BattleSide.Defender].Where(f => !f.Down).ToList(),
                };
                // This check runs at the start of each round, so a side emptied in the previous
                // round ends the fight here.
                if (live[BattleSide.Attacker].Count == 0 || live[BattleSide.Defender].Count == 0) { break; }
                foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
                {
                    // These lists are snapshots taken at round start, and Down is only set after
                    // all strikes. So both sides attack at full numbers, and a fighter may be
                    // targeted again after it has already taken lethal pending damage.
                    List<Fighter> own = side == BattleSide.Attacker ? live[BattleSide.Attacker] : live[BattleSide.Defender];
                    List<Fighter> enemy = side == BattleSide.Attacker ? live[BattleSide.Defender] : live[BattleSide.Attacker];
                    foreach (Fighter f in own)
                    {
                        Fighter target = enemy[rng.Range(0, enemy.Count)];
                        double mul = Matchup(f.C.Role, target.C.Role) * tacticsMul[side];
                        // During the first three rounds ranged fighters get a volley bonus. For
                        // example, Ranged 2 triples the multiplier.
                        if (round <= 3 && f.Ranged > 0) { mul *= 1 + f.Ranged * 0.5; }
                        // For example, Atk 10, a roll of 1.0, a multiplier of 1.15 and target Def
                        // 4 give 10 × 1.15 / 2.4 ≈ 4.79 damage.
                        double dmg = f.Atk * rng.Range(0.6, 1.4) * mul / (1 + target.Def * 0.35);
                        target.Pending += dmg;
                    }
                }
                foreach (Fighter f in live.Values.SelectMany(x => x))
                {
                    f.Hp -= f.Pending;
                    f.Pending = 0;
                    if (f.Hp <= 0) { f.Down = true; }
                }
                // A side breaks when both sides still have strength, its own strength is below 20%
                // of its start, and it is also below 40% of the enemy's current strength. For
                // example, a start of 1000 with 150 left against an enemy at 500 breaks. The
                // attacker is checked first, so it is the one marked if both qualify.
                foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
                {
                    BattleSide other = side == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
                    double strength = Strength(fighters[side]);
                    double otherStrength = Strength(fighters[other]);
                    if (strength > 0 && otherStrength > 0 && strength < 0.2 * startStrength[side] && strength < 0.4 * otherStrength)
                    {
                        collapsed = side;
                        break;
                    }
                }
                if (collapsed != null) { break; }
            }

            if (collapsed == null)
            {
                // If the cap runs out with both sides standing, the side that kept the smaller
                // share of its starting strength is treated as retreating. Equal shares mark the
                // defender. Max guards against a zero starting strength.
                bool all = fighters.Values.All(l => l.Any(f => !f.Down));
                if (all)
                {
                    double rAtk = Strength(fighters[BattleSide.Attacker]) / Math.Max(1e-9, startStrength[BattleSide.Attacker]);
                    double rDef = Strength(fighters[BattleSide.Defender]) / Math.Max(1e-9, startStrength[BattleSide.Defender]);
                    collapsed = rAtk < rDef ? BattleSide.Attacker : BattleSide.Defender;
                }
            }
            bool atkLeft = fighters[BattleSide.Attacker].Any(f => !f.Down);
            bool defLeft = fighters[BattleSide.Defender].Any(f => !f.Down);
            if (collapsed != null)
            {
                result.EndKind = BattleEndKind.Retreat;
                result.LosingSide = collapsed.Value;
                result.Winner = collapsed.Value == BattleSide.Attacker ? WinnerSide.Defender : WinnerSide.Attacker;
            }
            else if (!atkLeft && !defLeft)
            {
                result.EndKind = BattleEndKind.MutualDestruction;
                result.Winner = WinnerSide.None;
            }
            else
            {
                result.EndKind = BattleEndKind.Victory;
                result.Winner = atkLeft ? WinnerSide.Attacker : WinnerSide.Defender;
                result.LosingSide = atkLeft ? BattleSide.Defender : BattleSide.Attacker;
            }
            // Fighters still up on the broken side count as Fled. Anyone else still standing
            // counts as Unhurt, however much damage they took. Sorting by Id keeps Outcomes in a
            // stable order.
            foreach (Fighter f in fighters.Values.SelectMany(x => x).OrderBy(f => f.C.Id))
            {
                CombatOutcome end;
                if (f.Down) { end = CombatOutcome.Downed; }
                else if (collapsed != null && f.C.Side == collapsed.Value) { end = CombatOutcome.Fled; }
                else { end = CombatOutcome.Unhurt; }
                f.C.State = DeploymentState.Exited;
                f.C.Outcome = end;
                result.Outcomes.Add(new CombatantResult { Id = f.C.Id, Outcome = end });
            }

            // Each round counts as two seconds.
            result.DurationSeconds = round * 2;
            return result;
        }

        /// <summary>
        /// Weighted attack and defense times remaining hit points, over live fighters only. For
        /// example, Atk 10, Def 5 and Hp 80 give (6 + 2) × 80 = 640.
        /// </summary>
        static double Strength(List<Fighter> fighters) => fighters.Where(f => !f.Down).Sum(f => (f.Atk * 0.6 + f.Def * 0.4) * Math.Max(0, f.Hp));

        /// <summary>
        /// The first party listed on a side stands as its leader. Tactics adds 1/500 per skill
        /// point, and a negative perk bonus is ignored. For example, skill 100 with a bonus of 0.1
        /// gives 1.2 × 1.1 = 1.32. A side with no parties gets 1.
        /// </summary>
        static double TacticsMultiplier(Campaign.Campaign campaign, Encounter enc, BattleSide side)
        {
            var parties = enc.PartiesOn(side);
            if (parties.Count == 0) { return 1; }
            Party leader = campaign.State.Parties.Get(parties[0]);
            Hero lh = campaign.State.Heroes.Get(leader?.LeaderHeroId);
            double bonus = campaign.PartyPerk(leader, PerkEffect.AutoResolve, null);
            return (1 + (lh?.Skill("tactics") ?? 0) / 500.0) * (1 + Math.Max(0, bonus));
        }

        /// <summary>Crude strength-ratio estimate.</summary>
        public static double EstimateWinChance(Campaign.Campaign campaign, Encounter enc, BattleSide side, int samples = 7)
        {
            // ours always sums the attacker parties and theirs the defender parties, and the side
            // argument picks which one is "s".
            double ours = 0, theirs = 0;
            foreach (string p in enc.AttackerParties) { ours += campaign.PartyStrength(campaign.State.Parties.Get(p)); }
            foreach (string p in enc.DefenderParties) { theirs += campaign.PartyStrength(campaign.State.Parties.Get(p)); }
            // In a hideout raid the attackers are the squad that goes in, as the battle's manifest has them.
            if (enc.Kind == EncounterKind.HideoutRaid) { ours = ManifestBuilder.Build(campaign, enc, 0).OnSide(BattleSide.Attacker).Sum(c => c.IsHero ? campaign.HeroPower(campaign.State.Heroes.Get(c.HeroId)) : campaign.UnitPower(c.UnitId)); }
            double s = side == BattleSide.Attacker ? ours : theirs;
            double o = side == BattleSide.Attacker ? theirs : ours;
            if (s + o <= 0) { return 0.5; }
            // Squaring favours the stronger side. For example, strengths 3 and 1 give 9/10 = 0.9.
            // If both sides are zero, the estimate falls back to 0.5.
            return (s * s) / (s * s + o * o);
        }
    }
}
