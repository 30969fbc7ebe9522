/*
 * Builds the hero perk catalogue and turns perk modifiers into display text. Build lists each
 * skill's perks as name-and-modifier entries, and Tree turns each list into HeroPerkDef records
 * with an id, a required skill level and a tier group. The static All list holds the result and is
 * filled once during type initialization. Small factories (M and the scope shortcuts) create every
 * PerkMod, always with a non-null Target. The wording half serves two forms: Describe joins one
 * full sentence per mod through Sentence, Effect and ScopePhrase, while Short and ScopeShort give
 * compact labels. SmithingAdditions and RidingAdditions make further perks through Single, with
 * their own id and group prefixes, and Build does not produce them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// Everything here is static. The only stored data are the constants and the All list, so each
    /// text helper depends only on its arguments and on the Skills.Name lookups it makes.
    /// </summary>
    public static class PerkTrees
    {
        /// <summary>
        /// Skill points between consecutive tiers. Tree multiplies the tier number by it, so tier 1
        /// needs 25, tier 4 needs 100 and tier 11 needs 275.
        /// </summary>
        public const int Step = 25;
        public const int Tiers  = 11;

        /// <summary>
        /// Troop role tags stored in PerkMod.Target for TroopDamage and TroopHealth mods.
        /// RolePhrase and Short compare Target against these exact strings, so a tag spelled any
        /// other way falls through to the generic troop wording.
        /// </summary>
        private const string Inf = "Infantry";
        private const string Rng = "Ranged";
        private const string Cav = "Cavalry";

        /// <summary>
        /// Builds the tier group key by appending the required level to the skill id with invariant
        /// digits, e.g. ("bow", 75) gives "bow75". Tree gives both perks of one tier the same key,
        /// so the key identifies the pair. Invariant formatting keeps the key identical under every
        /// culture.
        /// </summary>
        public static string Group(string skill, int required)
        {
            return skill + required.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The single constructor for every PerkMod in this file. A null target becomes "", because
        /// Effect and Short call Target.Length and compare Target with the role tags without
        /// checking for null.
        /// </summary>
        private static PerkMod M(PerkEffect e, PerkScope s, double v, string target = "")
        {
            return new PerkMod { Effect = e, Scope = s, Value = v, Target = target ?? "" };
        }

        /// <summary>
        /// Personal scope: the mod applies to the hero alone. ScopePhrase adds no phrase for it,
        /// and ScopeShort labels it Personal through its default case.
        /// </summary>
        private static PerkMod Me(PerkEffect e, double v, string target = "")
        {
            return M(e, PerkScope.Personal, v, target);
        }

        /// <summary>
        /// Leader scope. The optional target is a role tag for troop effects, a weapon id for
        /// HeroDamage or a skill id for Learning, depending on the effect.
        /// </summary>
        private static PerkMod Lead(PerkEffect e, double v, string target = "")
        {
            return M(e, PerkScope.Leader, v, target);
        }

        /// <summary>
        /// Scout, Qm, Gov and Clan take no target, so their mods always carry an empty Target and
        /// get the untargeted wording.
        /// </summary>
        private static PerkMod Scout(PerkEffect e, double v)
        {
            return M(e, PerkScope.Scout, v, "");
        }

        /// <summary>
        /// Surgeon scope; an optional target is passed to M unchanged.
        /// </summary>
        private static PerkMod Surg(PerkEffect e, double v, string target = "")
        {
            return M(e, PerkScope.Surgeon, v, target);
        }

        private static PerkMod Qm(PerkEffect e, double v)
        {
            return M(e, PerkScope.Quartermaster, v, "");
        }

        /// <summary>
        /// Engineer scope; like Surg, it passes an optional target straight through to M.
        /// </summary>
        private static PerkMod Eng(PerkEffect e, double v, string target = "")
        {
            return M(e, PerkScope.Engineer, v, target);
        }

        /// <summary>
        /// Governor scope. ScopePhrase words it as the town or castle the hero governs.
        /// </summary>
        private static PerkMod Gov(PerkEffect e, double v)
        {
            return M(e, PerkScope.Governor, v, "");
        }

        /// <summary>
        /// Clan-leader scope. For settlement effects, Sentence widens its wording to every fief.
        /// </summary>
        private static PerkMod Clan(PerkEffect e, double v)
        {
            return M(e, PerkScope.ClanLeader, v, "");
        }

        // Two perks per tier, starting at firstTier; each tier is Step skill points higher.
        private static IEnumerable<HeroPerkDef> Tree(string skill, int firstTier, params P[] perks)
        {
            // Entries are taken in list order, and the index alone decides the level. Reordering
            // entries in a Build list therefore moves perks between tiers.
            for (int i = 0; i < perks.Length; i++)
            {
                // Integer division pairs the entries. With firstTier 1, indexes 0 and 1 need 25,
                // indexes 2 and 3 need 50, and index 21 needs (1 + 10) * 25 = 275. With firstTier
                // 2, index 0 needs 50 and index 19 needs (2 + 9) * 25 = 275. An odd count leaves
                // the last tier with one perk.
                int required = (firstTier + i / 2) * Step;
                var p = perks[i];
                // The Id joins the skill id and the slugged name, e.g.
                // "perk.one_handed.blade_drill". Two names in one skill that slug alike would
                // produce equal Ids. Mods is copied into a new list, so later changes to the P
                // array do not reach the definition.
                var d = new HeroPerkDef
                {
                    Id = "perk." + skill + "." + Slug(p.Name),
                    Name = p.Name,
                    Skill = skill,
                    RequiredSkill = required,
                    Group = Group(skill, required),
                    Description = null,
                    Mods = p.Mods.ToList(),
                };
                // Rendered from d.Mods after the object exists, so the text always matches the
                // stored list. A perk with no mods gets "" from Describe.
                d.Description = Describe(d.Mods);
                // Tree is an iterator, so nothing is built until the sequence is enumerated, and
                // each enumeration creates fresh HeroPerkDef objects. All enumerates Build exactly
                // once, so the catalogue holds a single set.
                yield return d;
            }
        }

        /// <summary>
        /// Turns a display name into an id fragment. It lower-cases with invariant rules, replaces
        /// every character that is not a letter or digit with '_', then trims underscores from both
        /// ends. Runs are not merged, so "Thieves' Cant" becomes "thieves__cant" and "All-Seeing"
        /// becomes "all_seeing".
        /// </summary>
        internal static string Slug(string name)
        {
            // char.IsLetterOrDigit accepts any Unicode letter, so accented letters stay in the
            // slug rather than becoming underscores.
            return new string(name.ToLowerInvariant()
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
                .ToArray()).Trim('_');
        }

        /// <summary>
        /// Lists every tree in the order the catalogue keeps them: one-handed, two-handed, polearm,
        /// bow, crossbow, throwing, athletics, scouting, tactics, roguery, charm, leadership,
        /// trade, diplomacy, stewardship, medicine and engineering. Each entry is a P with a name
        /// and its mods, and Tree assigns levels from the entry's position.
        /// </summary>
        private static IEnumerable<HeroPerkDef> Build()
        {
            // Weapon skill ids, used both as tree skills and as HeroDamage and Learning targets.
            // WeaponPhrase knows exactly these six strings. HeroDamage with any other target, or
            // with none as in the athletics perk "Unstoppable", gets no weapon phrase.
            const string One = "one_handed", Two = "two_handed", Pol = "polearm",
                         Bow = "bow", Xbow = "crossbow", Throw = "throwing";
            // Short alias for the hero damage effect used across the weapon trees.
            const PerkEffect Dmg = PerkEffect.HeroDamage;

            // Enumerable.Empty seeds the chain so every tree is appended with the same Concat
            // call. Scouting, stewardship and medicine start at tier 2 with 20 entries each, so
            // they run from 50 to 275. One-handed starts at tier 1 with 22 entries and runs from
            // 25 to 275.
            return Enumerable.Empty<HeroPerkDef>()
                // ------------------------------------------------------------ one-handed
                .Concat(Tree(One, 1,
                    new P("Blade Drill", Me(Dmg, 0.05, One)),
                    new P("Shieldmate", Lead(PerkEffect.TroopHealth, 0.04, Inf)),
                    new P("Single Combat", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Rank and File", Lead(PerkEffect.TroopDamage, 0.03, Inf)),
                    new P("Fast Hands", Me(Dmg, 0.05, One)),
                    new P("Sword Practice", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Hard Guard", Me(PerkEffect.HeroHealth, 0.05)),
                    new P("Infantry Captain", Lead(PerkEffect.TroopHealth, 0.04, Inf)),
                    new P("Riposte", Me(PerkEffect.HeroDamageTaken, 0.05)),
                    new P("Arms Instructor", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Cutting Edge", Me(Dmg, 0.06, One)),
                    new P("Steady Ranks", Lead(PerkEffect.Morale, 3)),
                    new P("Battle Hardened", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Vanguard", Lead(PerkEffect.TroopDamage, 0.04, Inf)),
                    new P("Learned Hand", Me(PerkEffect.Learning, 0.15, One)),
                    new P("Shield Bearers", Lead(PerkEffect.TroopHealth, 0.05, Inf)),
                    new P("Bladestorm", Me(Dmg, 0.07, One)),
                    new P("Footmen's Pride", Lead(PerkEffect.PartySize, 5)),
                    new P("Unbroken", Me(PerkEffect.HeroDamageTaken, 0.06)),
                    new P("Sergeant's Eye", Lead(PerkEffect.UpgradeCost, 0.10)),
                    new P("Swordmaster", Me(Dmg, 0.10, One)),
                    new P("Champion's Banner", Lead(PerkEffect.TroopDamage, 0.05, Inf))))

                // ------------------------------------------------------------ two-handed
                .Concat(Tree(Two, 1,
                    new P("Heavy Swing", Me(Dmg, 0.05, Two)),
                    new P("Breakers", Lead(PerkEffect.TroopDamage, 0.03, Inf)),
                    new P("Broad Shoulders", Me(PerkEffect.HeroHealth, 0.04)),
                    new P("Shock Troops", Lead(PerkEffect.TroopHealth, 0.03, Inf)),
                    new P("Cleaver", Me(Dmg, 0.05, Two)),
                    new P("War Cry", Lead(PerkEffect.Morale, 3)),
                    new P("Iron Grip", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Frenzied Ranks", Lead(PerkEffect.TroopDamage, 0.04, Inf)),
                    new P("Momentum", Me(Dmg, 0.05, Two)),
                    new P("Heavy Drill", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Thick Skin", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Spoils of War", Lead(PerkEffect.BattleRenown, 0.10)),
                    new P("Crushing Blow", Me(Dmg, 0.06, Two)),
                    new P("Fearsome", Lead(PerkEffect.AutoResolve, 0.04)),
                    new P("Studied Swings", Me(PerkEffect.Learning, 0.15, Two)),
                    new P("Great Weapons", Lead(PerkEffect.TroopDamage, 0.04, Inf)),
                    new P("Relentless", Me(PerkEffect.HeroDamageTaken, 0.06)),
                    new P("Lean Column", Lead(PerkEffect.FoodUse, 0.05)),
                    new P("Juggernaut", Me(PerkEffect.HeroHealth, 0.08)),
                    new P("Warband", Lead(PerkEffect.PartySize, 5)),
                    new P("Titan's Reach", Me(Dmg, 0.10, Two)),
                    new P("Dread Host", Lead(PerkEffect.TroopDamage, 0.05, Inf))))

                // ------------------------------------------------------------ polearm
                .Concat(Tree(Pol, 1,
                    new P("Long Reach", Me(Dmg, 0.05, Pol)),
                    new P("Pike Square", Lead(PerkEffect.TroopHealth, 0.03, Inf)),
                    new P("Planted Feet", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Spear Hedge", Lead(PerkEffect.TroopDamage, 0.03, Inf)),
                    new P("Thrust", Me(Dmg, 0.05, Pol)),
                    new P("Lance Drill", Lead(PerkEffect.TroopDamage, 0.03, Cav)),
                    new P("Steady Footing", Me(PerkEffect.HeroHealth, 0.05)),
                    new P("Halberdiers", Lead(PerkEffect.TroopHealth, 0.04, Inf)),
                    new P("Run Through", Me(Dmg, 0.05, Pol)),
                    new P("Horse Breakers", Lead(PerkEffect.AutoResolve, 0.03)),
                    new P("Polearm Study", Me(PerkEffect.Learning, 0.15, Pol)),
                    new P("Couched Lances", Lead(PerkEffect.TroopDamage, 0.04, Cav)),
                    new P("Wide Guard", Me(PerkEffect.HeroDamageTaken, 0.05)),
                    new P("Spear Drill", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Impaler", Me(Dmg, 0.06, Pol)),
                    new P("Spear Wall", Lead(PerkEffect.TroopHealth, 0.05, Inf)),
                    new P("Hardened Shaft", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Lancers' Pride", Lead(PerkEffect.TroopHealth, 0.04, Cav)),
                    new P("Sweeping Blade", Me(Dmg, 0.07, Pol)),
                    new P("Long Column", Lead(PerkEffect.PartySpeed, 0.02)),
                    new P("Master of the Spear", Me(Dmg, 0.10, Pol)),
                    new P("Forest of Points", Lead(PerkEffect.TroopDamage, 0.05, Inf))))

                // ------------------------------------------------------------ bow
                .Concat(Tree(Bow, 1,
                    new P("Draw Weight", Me(Dmg, 0.05, Bow)),
                    new P("Volley", Lead(PerkEffect.TroopDamage, 0.03, Rng)),
                    new P("Steady Aim", Me(Dmg, 0.04, Bow)),
                    new P("Bowyers", Lead(PerkEffect.TroopHealth, 0.03, Rng)),
                    new P("Hunting Party", Lead(PerkEffect.FoodUse, 0.05)),
                    new P("Archery Butts", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Deadeye", Me(Dmg, 0.05, Bow)),
                    new P("Skirmishers", Lead(PerkEffect.TroopDamage, 0.03, Rng)),
                    new P("Light Step", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Longbowmen", Lead(PerkEffect.TroopHealth, 0.04, Rng)),
                    new P("Quiver Study", Me(PerkEffect.Learning, 0.15, Bow)),
                    new P("Massed Arrows", Lead(PerkEffect.AutoResolve, 0.03)),
                    new P("Piercer", Me(Dmg, 0.06, Bow)),
                    new P("Archer Drill", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Eagle Eyes", Lead(PerkEffect.Sight, 0.05)),
                    new P("Rain of Arrows", Lead(PerkEffect.TroopDamage, 0.04, Rng)),
                    new P("Nimble Archer", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Bow Company", Lead(PerkEffect.TroopHealth, 0.05, Rng)),
                    new P("Heartseeker", Me(Dmg, 0.07, Bow)),
                    new P("Woodland Archers", Lead(PerkEffect.TerrainSpeed, 0.04)),
                    new P("Master Archer", Me(Dmg, 0.10, Bow)),
                    new P("Arrowstorm", Lead(PerkEffect.TroopDamage, 0.05, Rng))))

                // ------------------------------------------------------------ crossbow
                .Concat(Tree(Xbow, 1,
                    new P("Heavy Bolts", Me(Dmg, 0.05, Xbow)),
                    new P("Crossbow Line", Lead(PerkEffect.TroopDamage, 0.03, Rng)),
                    new P("Shield Cover", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Mantlet Men", Lead(PerkEffect.TroopHealth, 0.03, Rng)),
                    new P("Quick Winch", Me(Dmg, 0.04, Xbow)),
                    new P("Siege Crossbows", Eng(PerkEffect.SiegeBuild, 0.05)),
                    new P("Armour Piercer", Me(Dmg, 0.05, Xbow)),
                    new P("Arbalesters", Lead(PerkEffect.TroopDamage, 0.03, Rng)),
                    new P("Steady Rest", Me(PerkEffect.HeroHealth, 0.05)),
                    new P("Wall Guards", Gov(PerkEffect.Security, 0.5)),
                    new P("Bolt Study", Me(PerkEffect.Learning, 0.15, Xbow)),
                    new P("Garrison Crossbows", Gov(PerkEffect.GarrisonXp, 1.0)),
                    new P("Punch Through", Me(Dmg, 0.06, Xbow)),
                    new P("Crossbow Drill", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Covered", Me(PerkEffect.HeroDamageTaken, 0.05)),
                    new P("Shielded Shooters", Lead(PerkEffect.TroopHealth, 0.05, Rng)),
                    new P("Deadly Bolt", Me(Dmg, 0.07, Xbow)),
                    new P("Hired Marksmen", Lead(PerkEffect.Wages, 0.04)),
                    new P("Iron Nerve", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Rampart", Lead(PerkEffect.AutoResolve, 0.04)),
                    new P("Master Crossbowman", Me(Dmg, 0.10, Xbow)),
                    new P("Killing Field", Lead(PerkEffect.TroopDamage, 0.05, Rng))))

                // ------------------------------------------------------------ throwing
                .Concat(Tree(Throw, 1,
                    new P("Strong Throw", Me(Dmg, 0.05, Throw)),
                    new P("Javelin Men", Lead(PerkEffect.TroopDamage, 0.03, Inf)),
                    new P("Spare Javelins", Me(Dmg, 0.04, Throw)),
                    new P("Skirmish Line", Lead(PerkEffect.TroopDamage, 0.03, Rng)),
                    new P("Light Load", Lead(PerkEffect.Cargo, 0.05)),
                    new P("Throwers' Drill", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Quick Release", Me(Dmg, 0.05, Throw)),
                    new P("Peltasts", Lead(PerkEffect.TroopHealth, 0.03, Rng)),
                    new P("Agile", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Horse Darters", Lead(PerkEffect.TroopDamage, 0.03, Cav)),
                    new P("Throwing Study", Me(PerkEffect.Learning, 0.15, Throw)),
                    new P("Harriers", Lead(PerkEffect.PartySpeed, 0.02)),
                    new P("Splitter", Me(Dmg, 0.06, Throw)),
                    new P("Ambushers", Lead(PerkEffect.AutoResolve, 0.03)),
                    new P("Hardy", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Raiding Darts", Lead(PerkEffect.RaidSpeed, 0.10)),
                    new P("Long Throw", Me(Dmg, 0.07, Throw)),
                    new P("Skirmish Drill", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Unshaken", Me(PerkEffect.HeroDamageTaken, 0.06)),
                    new P("Hail of Spears", Lead(PerkEffect.TroopDamage, 0.04, Inf)),
                    new P("Master Thrower", Me(Dmg, 0.10, Throw)),
                    new P("Deadly Rain", Lead(PerkEffect.TroopDamage, 0.05, Rng))))

                // ------------------------------------------------------------ athletics
                .Concat(Tree("athletics", 1,
                    new P("Dawn Laps", Me(PerkEffect.HeroHealth, 0.03)),
                    new P("Marching Feet", Lead(PerkEffect.FootSpeed, 0.03)),
                    new P("Light Footed", Me(PerkEffect.HeroDamageTaken, 0.03)),
                    new P("Road Discipline", Lead(PerkEffect.PartySpeed, 0.02)),
                    new P("Strong Back", Lead(PerkEffect.Cargo, 0.10)),
                    new P("Fit Recruits", Lead(PerkEffect.TroopHealth, 0.02)),
                    new P("Endurance Training", Me(PerkEffect.HeroHealth, 0.04)),
                    new P("Forced March", Lead(PerkEffect.FootSpeed, 0.04)),
                    new P("Runner's Lungs", Me(PerkEffect.Learning, 0.20, "athletics")),
                    new P("Hill Walkers", Lead(PerkEffect.TerrainSpeed, 0.04)),
                    new P("Second Wind", Me(PerkEffect.HeroDamageTaken, 0.04)),
                    new P("Healthy Camp", Lead(PerkEffect.Healing, 0.05)),
                    new P("Iron Legs", Me(PerkEffect.HeroHealth, 0.05)),
                    new P("Long Strides", Lead(PerkEffect.FootSpeed, 0.04)),
                    new P("Escape Artist", Me(PerkEffect.EscapeChance, 0.05)),
                    new P("Porters", Lead(PerkEffect.Cargo, 0.10)),
                    new P("Tireless", Me(PerkEffect.HeroDamageTaken, 0.05)),
                    new P("Hardened Column", Lead(PerkEffect.TroopHealth, 0.03)),
                    new P("Peak Form", Me(PerkEffect.HeroHealth, 0.06)),
                    new P("Quick March", Lead(PerkEffect.PartySpeed, 0.03)),
                    new P("Unstoppable", Me(Dmg, 0.05)),
                    new P("Iron Host", Lead(PerkEffect.TroopHealth, 0.04))))

                // ------------------------------------------------------------ scouting
                .Concat(Tree("scouting", 2,
                    new P("Spoor Readers", Scout(PerkEffect.Sight, 0.10)),
                    new P("Forest Paths", Scout(PerkEffect.TerrainSpeed, 0.05)),
                    new P("Wild Larder", Scout(PerkEffect.FoodUse, 0.05)),
                    new P("Lookouts", Scout(PerkEffect.Sight, 0.08)),
                    new P("Shortcuts", Scout(PerkEffect.PartySpeed, 0.03)),
                    new P("Game Hunters", Scout(PerkEffect.Morale, 2)),
                    new P("Wayfinder", Scout(PerkEffect.TerrainSpeed, 0.06)),
                    new P("Stealthy Approach", Me(PerkEffect.SneakChance, 0.05)),
                    new P("Scout's Learning", Me(PerkEffect.Learning, 0.20, "scouting")),
                    new P("Outriders", Scout(PerkEffect.Sight, 0.10)),
                    new P("Fast Riders", Scout(PerkEffect.PartySpeed, 0.03)),
                    new P("Pathclearers", Scout(PerkEffect.TerrainSpeed, 0.06)),
                    new P("Ambush Sense", Scout(PerkEffect.AutoResolve, 0.03)),
                    new P("Spring Finders", Scout(PerkEffect.Morale, 3)),
                    new P("Swift Camp", Scout(PerkEffect.PartySpeed, 0.03)),
                    new P("Far Sight", Scout(PerkEffect.Sight, 0.12)),
                    new P("Shadow Walk", Me(PerkEffect.SneakChance, 0.08)),
                    new P("Raiders' Trail", Lead(PerkEffect.RaidSpeed, 0.15)),
                    new P("Master Scout", Scout(PerkEffect.PartySpeed, 0.05)),
                    new P("All-Seeing", Scout(PerkEffect.Sight, 0.20))))

                // ------------------------------------------------------------ tactics
                .Concat(Tree("tactics", 1,
                    new P("Battle Plans", Lead(PerkEffect.AutoResolve, 0.03)),
                    new P("Lying in Wait", Lead(PerkEffect.TroopDamage, 0.02)),
                    new P("Squad Drills", Lead(PerkEffect.TroopHealth, 0.02)),
                    new P("Battle Study", Me(PerkEffect.Learning, 0.20, "tactics")),
                    new P("Pincer", Lead(PerkEffect.TroopDamage, 0.03, Cav)),
                    new P("Stand Fast", Lead(PerkEffect.TroopHealth, 0.03, Inf)),
                    new P("Planner", Lead(PerkEffect.AutoResolve, 0.04)),
                    new P("Rout Them", Lead(PerkEffect.BattleRenown, 0.10)),
                    new P("Covering Fire", Lead(PerkEffect.TroopHealth, 0.03, Rng)),
                    new P("Supply Lines", Lead(PerkEffect.FoodUse, 0.05)),
                    new P("Shield Screen", Lead(PerkEffect.TroopHealth, 0.03)),
                    new P("Hammer Stroke", Lead(PerkEffect.TroopDamage, 0.03)),
                    new P("Field Triage", Lead(PerkEffect.WoundSurvival, 0.03)),
                    new P("Siege Planner", Eng(PerkEffect.SiegeBuild, 0.08)),
                    new P("Veteran Officers", Lead(PerkEffect.TroopBattleXp, 0.10)),
                    new P("Feint", Lead(PerkEffect.AutoResolve, 0.05)),
                    new P("Prisoner Handling", Lead(PerkEffect.PrisonerLimit, 10)),
                    new P("Captains' Council", Lead(PerkEffect.PartySize, 5)),
                    new P("Combined Arms", Lead(PerkEffect.TroopDamage, 0.04)),
                    new P("Fortified Camp", Lead(PerkEffect.TroopHealth, 0.04)),
                    new P("Warmaster", Lead(PerkEffect.AutoResolve, 0.08)),
                    new P("Art of War", Lead(PerkEffect.TroopDamage, 0.05))))

                // ------------------------------------------------------------ roguery
                .Concat(Tree("roguery", 1,
                    new P("Light Fingers", Lead(PerkEffect.RaidLoot, 0.20)),
                    new P("Back Alleys", Me(PerkEffect.SneakChance, 0.05)),
                    new P("Captive Dealer", Lead(PerkEffect.Ransom, 0.10)),
                    new P("Fast Raiders", Lead(PerkEffect.RaidSpeed, 0.10)),
                    new P("Smugglers", Me(PerkEffect.TradePrices, 0.02)),
                    new P("Forgotten Faces", Me(PerkEffect.CrimeDecay, 0.30)),
                    new P("Heavy Chains", Lead(PerkEffect.PrisonerLimit, 10)),
                    new P("Cutthroats", Lead(PerkEffect.TroopDamage, 0.03)),
                    new P("Thieves' Cant", Me(PerkEffect.Learning, 0.20, "roguery")),
                    new P("Bribed Guards", Me(PerkEffect.SneakChance, 0.05)),
                    new P("Plunder", Lead(PerkEffect.RaidLoot, 0.30)),
                    new P("Slippery", Me(PerkEffect.EscapeChance, 0.05)),
                    new P("Rule by Fear", Lead(PerkEffect.AutoResolve, 0.03)),
                    new P("Clean Record", Me(PerkEffect.CrimeDecay, 0.50)),
                    new P("Fence", Lead(PerkEffect.Ransom, 0.15)),
                    new P("Lean Crew", Lead(PerkEffect.Wages, 0.05)),
                    new P("Swift Plunder", Lead(PerkEffect.RaidSpeed, 0.20)),
                    new P("Brigands' Gear", Lead(PerkEffect.TroopHealth, 0.03)),
                    new P("Escape Route", Me(PerkEffect.EscapeChance, 0.10)),
                    new P("Black Market", Me(PerkEffect.TradePrices, 0.03)),
                    new P("King of Thieves", Lead(PerkEffect.RaidLoot, 0.50)),
                    new P("Ghost", Me(PerkEffect.SneakChance, 0.10))))

                // ------------------------------------------------------------ charm
                .Concat(Tree("charm", 1,
                    new P("Easy Smile", Me(PerkEffect.Persuasion, 0.03)),
                    new P("Good Company", Lead(PerkEffect.Morale, 2)),
                    new P("Warm Greeting", Me(PerkEffect.RelationBonus, 1)),
                    new P("Charming", Me(PerkEffect.Learning, 0.20, "charm")),
                    new P("Smooth Talker", Me(PerkEffect.Persuasion, 0.04)),
                    new P("Friendly Recruiter", Lead(PerkEffect.RecruitCost, 0.05)),
                    new P("Admired", Clan(PerkEffect.Influence, 0.05)),
                    new P("Generous Host", Lead(PerkEffect.Morale, 3)),
                    new P("Good Word", Me(PerkEffect.RelationBonus, 1)),
                    new P("Inspiring Talk", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Honeyed Words", Me(PerkEffect.Persuasion, 0.05)),
                    new P("Popular", Gov(PerkEffect.Loyalty, 0.5)),
                    new P("Beloved", Gov(PerkEffect.Prosperity, 0.5)),
                    new P("Flatterer", Clan(PerkEffect.Influence, 0.05)),
                    new P("Trusted Voice", Me(PerkEffect.Persuasion, 0.05)),
                    new P("Local Hero", Lead(PerkEffect.RecruitCost, 0.08)),
                    new P("Gracious", Me(PerkEffect.RelationBonus, 1)),
                    new P("Fair Lord", Gov(PerkEffect.Loyalty, 0.5)),
                    new P("Captivating", Me(PerkEffect.Persuasion, 0.06)),
                    new P("Open Hand", Clan(PerkEffect.Influence, 0.10)),
                    new P("Irresistible", Me(PerkEffect.Persuasion, 0.08)),
                    new P("Living Legend", Lead(PerkEffect.BattleRenown, 0.20))))

                // ------------------------------------------------------------ leadership
                .Concat(Tree("leadership", 1,
                    new P("Rallying Voice", Lead(PerkEffect.Morale, 3)),
                    new P("Drill Yard", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Recruiter", Lead(PerkEffect.RecruitCost, 0.05)),
                    new P("Disciplined Ranks", Lead(PerkEffect.TroopHealth, 0.02)),
                    new P("Command Presence", Lead(PerkEffect.PartySize, 5)),
                    new P("Field Lessons", Lead(PerkEffect.TroopBattleXp, 0.05)),
                    new P("Leader's Learning", Me(PerkEffect.Learning, 0.20, "leadership")),
                    new P("Proud Banner", Lead(PerkEffect.TroopDamage, 0.02)),
                    new P("Trusted Captain", Lead(PerkEffect.Wages, 0.05)),
                    new P("Veteran Drill", Lead(PerkEffect.TroopDailyXp, 1.0)),
                    new P("Prisoner Keepers", Lead(PerkEffect.PrisonerLimit, 10)),
                    new P("Brotherhood", Lead(PerkEffect.Morale, 5)),
                    new P("Promotion", Lead(PerkEffect.UpgradeCost, 0.10)),
                    new P("Large Retinue", Lead(PerkEffect.PartySize, 8)),
                    new P("Stirring Words", Lead(PerkEffect.TroopDamage, 0.03)),
                    new P("Loyal Men", Lead(PerkEffect.Wages, 0.05)),
                    new P("Garrison Commander", Gov(PerkEffect.GarrisonWages, 0.10)),
                    new P("Training Yard", Gov(PerkEffect.GarrisonXp, 2.0)),
                    new P("Famed Leader", Lead(PerkEffect.BattleRenown, 0.15)),
                    new P("Army of Many", Lead(PerkEffect.PartySize, 10)),
                    new P("Lord of Hosts", Lead(PerkEffect.TroopDailyXp, 2.0)),
                    new P("Warlord's Guard", Lead(PerkEffect.TroopHealth, 0.05))))

                // ------------------------------------------------------------ trade
                .Concat(Tree("trade", 1,
                    new P("Hard Bargain", Me(PerkEffect.TradePrices, 0.03)),
                    new P("Market Sense", Me(PerkEffect.Learning, 0.20, "trade")),
                    new P("Bulk Buyer", Me(PerkEffect.TradePrices, 0.02)),
                    new P("Mule Train", Lead(PerkEffect.Cargo, 0.10)),
                    new P("Caravan Patron", Clan(PerkEffect.CaravanTrade, 15)),
                    new P("Penny Pincher", Qm(PerkEffect.Wages, 0.03)),
                    new P("Valuer", Lead(PerkEffect.Ransom, 0.10)),
                    new P("Supply Chain", Qm(PerkEffect.FoodUse, 0.05)),
                    new P("Tax Farmer", Clan(PerkEffect.Tax, 0.05)),
                    new P("Shrewd Hiring", Lead(PerkEffect.RecruitCost, 0.05)),
                    new P("Merchant Lord", Me(PerkEffect.TradePrices, 0.03)),
                    new P("Long Haul", Clan(PerkEffect.CaravanTrade, 20)),
                    new P("Market Charter", Gov(PerkEffect.Prosperity, 0.5)),
                    new P("Bridge Fees", Gov(PerkEffect.Tax, 0.08)),
                    new P("Guild Ties", Clan(PerkEffect.Influence, 0.05)),
                    new P("Silver Purse", Lead(PerkEffect.UpgradeCost, 0.10)),
                    new P("Rich Markets", Clan(PerkEffect.Tax, 0.05)),
                    new P("Well Stocked", Lead(PerkEffect.Cargo, 0.15)),
                    new P("Golden Touch", Me(PerkEffect.TradePrices, 0.04)),
                    new P("Trade Empire", Clan(PerkEffect.CaravanTrade, 30)),
                    new P("Merchant Prince", Me(PerkEffect.TradePrices, 0.05)),
                    new P("Banker", Clan(PerkEffect.Tax, 0.10))))

                // ------------------------------------------------------------ diplomacy
                .Concat(Tree("diplomacy", 1,
                    new P("Envoy", Clan(PerkEffect.Influence, 0.05)),
                    new P("Polite", Me(PerkEffect.RelationBonus, 1)),
                    new P("Negotiator", Me(PerkEffect.Persuasion, 0.03)),
                    new P("Ransom Talks", Lead(PerkEffect.Ransom, 0.10)),
                    new P("Court Manners", Me(PerkEffect.Learning, 0.20, "diplomacy")),
                    new P("Peacemaker", Gov(PerkEffect.Loyalty, 0.5)),
                    new P("Statesman", Clan(PerkEffect.Influence, 0.05)),
                    new P("Mediator", Me(PerkEffect.RelationBonus, 1)),
                    new P("Treaty Writer", Me(PerkEffect.Persuasion, 0.04)),
                    new P("Hostage Exchange", Me(PerkEffect.EscapeChance, 0.05)),
                    new P("Safe Conduct", Me(PerkEffect.CrimeDecay, 0.30)),
                    new P("Honoured Guest", Clan(PerkEffect.Influence, 0.05)),
                    new P("Ambassador", Me(PerkEffect.Persuasion, 0.05)),
                    new P("Good Neighbour", Gov(PerkEffect.Security, 0.5)),
                    new P("Fair Terms", Lead(PerkEffect.Ransom, 0.15)),
                    new P("Court Favourite", Clan(PerkEffect.Influence, 0.08)),
                    new P("Councillor", Gov(PerkEffect.Loyalty, 0.75)),
                    new P("Kinship", Me(PerkEffect.RelationBonus, 1)),
                    new P("Kingmaker", Clan(PerkEffect.Influence, 0.10)),
                    new P("Masterful Envoy", Me(PerkEffect.Persuasion, 0.06)),
                    new P("Voice of the Realm", Clan(PerkEffect.Influence, 0.15)),
                    new P("Grand Diplomat", Me(PerkEffect.RelationBonus, 2))))

                // ------------------------------------------------------------ stewardship
                .Concat(Tree("stewardship", 2,
                    new P("Careful Accounts", Qm(PerkEffect.Wages, 0.05)),
                    new P("Ration Keeper", Qm(PerkEffect.FoodUse, 0.05)),
                    new P("Large Wagons", Qm(PerkEffect.Cargo, 0.10)),
                    new P("Bigger Camp", Qm(PerkEffect.PartySize, 5)),
                    new P("Steward's Study", Me(PerkEffect.Learning, 0.20, "stewardship")),
                    new P("Contented Troops", Qm(PerkEffect.Morale, 3)),
                    new P("Bailiff", Gov(PerkEffect.Tax, 0.05)),
                    new P("Granary Keeper", Gov(PerkEffect.Prosperity, 0.5)),
                    new P("Builder", Gov(PerkEffect.BuildSpeed, 0.20)),
                    new P("Clerk", Qm(PerkEffect.UpgradeCost, 0.10)),
                    new P("Garrison Pay", Gov(PerkEffect.GarrisonWages, 0.10)),
                    new P("Militia Muster", Gov(PerkEffect.Militia, 0.5)),
                    new P("Wagon Master", Qm(PerkEffect.PartySize, 8)),
                    new P("Supply Officer", Qm(PerkEffect.FoodUse, 0.08)),
                    new P("Treasurer", Clan(PerkEffect.Tax, 0.05)),
                    new P("Reeve", Gov(PerkEffect.Security, 0.5)),
                    new P("Chancellor", Clan(PerkEffect.GarrisonWages, 0.10)),
                    new P("Wealth of Lands", Clan(PerkEffect.Prosperity, 0.30)),
                    new P("Grand Steward", Qm(PerkEffect.PartySize, 15)),
                    new P("Coin Keeper", Qm(PerkEffect.Wages, 0.10))))

                // ------------------------------------------------------------ medicine
                .Concat(Tree("medicine", 2,
                    new P("Bandages", Surg(PerkEffect.Healing, 0.10)),
                    new P("Clean Wounds", Surg(PerkEffect.WoundSurvival, 0.03)),
                    new P("Herbalist", Surg(PerkEffect.Healing, 0.10)),
                    new P("Physician's Study", Me(PerkEffect.Learning, 0.20, "medicine")),
                    new P("Bonesetter", Surg(PerkEffect.WoundSurvival, 0.04)),
                    new P("Camp Hygiene", Surg(PerkEffect.Morale, 2)),
                    new P("Field Hospital", Surg(PerkEffect.Healing, 0.15)),
                    new P("Healthy Body", Me(PerkEffect.HeroHealth, 0.03)),
                    new P("Battlefield Triage", Surg(PerkEffect.WoundSurvival, 0.04)),
                    new P("Town Physician", Gov(PerkEffect.Prosperity, 0.5)),
                    new P("Surgeon's Hands", Surg(PerkEffect.Healing, 0.15)),
                    new P("Healthy Militia", Gov(PerkEffect.Militia, 0.5)),
                    new P("Quick Recovery", Surg(PerkEffect.Healing, 0.20)),
                    new P("Doctor's Orders", Surg(PerkEffect.TroopHealth, 0.02)),
                    new P("Pain Relief", Surg(PerkEffect.WoundSurvival, 0.05)),
                    new P("Sickbay", Gov(PerkEffect.Loyalty, 0.5)),
                    new P("Chief Surgeon", Surg(PerkEffect.Healing, 0.25)),
                    new P("Resilience", Me(PerkEffect.HeroDamageTaken, 0.05)),
                    new P("Miracle Worker", Surg(PerkEffect.WoundSurvival, 0.06)),
                    new P("Healer's Grace", Surg(PerkEffect.Healing, 0.30))))

                // ------------------------------------------------------------ engineering
                .Concat(Tree("engineering", 1,
                    new P("Scaffolding Crews", Eng(PerkEffect.SiegeBuild, 0.10)),
                    new P("Builder's Eye", Gov(PerkEffect.BuildSpeed, 0.10)),
                    new P("Sappers", Eng(PerkEffect.SiegeBuild, 0.10)),
                    new P("Engineer's Study", Me(PerkEffect.Learning, 0.20, "engineering")),
                    new P("Stonecutters", Gov(PerkEffect.BuildSpeed, 0.15)),
                    new P("Wall Repairers", Gov(PerkEffect.DefenderSiegeBuild, 0.10)),
                    new P("Siege Train", Eng(PerkEffect.SiegeBuild, 0.15)),
                    new P("Watch Posts", Gov(PerkEffect.Security, 0.5)),
                    new P("Wagon Wrights", Eng(PerkEffect.Cargo, 0.10)),
                    new P("Counter-Engines", Gov(PerkEffect.DefenderSiegeBuild, 0.15)),
                    new P("Fast Assembly", Eng(PerkEffect.SiegeBuild, 0.20)),
                    new P("Masons' Guild", Gov(PerkEffect.Prosperity, 0.5)),
                    new P("Sturdy Camp", Eng(PerkEffect.TroopHealth, 0.02)),
                    new P("Arsenal", Gov(PerkEffect.GarrisonXp, 1.0)),
                    new P("Siegewright", Eng(PerkEffect.SiegeBuild, 0.25)),
                    new P("Fortifier", Gov(PerkEffect.DefenderSiegeBuild, 0.20)),
                    new P("Road Builders", Eng(PerkEffect.PartySpeed, 0.02)),
                    new P("Town Planner", Gov(PerkEffect.BuildSpeed, 0.25)),
                    new P("Chief Architect", Clan(PerkEffect.BuildSpeed, 0.20)),
                    new P("Breaching Crews", Eng(PerkEffect.AutoResolve, 0.03)),
                    new P("Grand Engineer", Eng(PerkEffect.SiegeBuild, 0.40)),
                    new P("Impregnable", Gov(PerkEffect.DefenderSiegeBuild, 0.30))));
        }

        // ----------------------------------------------------------------- single additions

        internal static IEnumerable<HeroPerkDef> SmithingAdditions()
        {
            // Extra smithing perks at explicit levels rather than tier positions. A new array is
            // returned on each call, so each call creates new HeroPerkDef objects. Perks with
            // equal levels share a group; both 150 perks get "smith150".
            return new[]
            {
                Single("smithing", 150, "Iron Lungs", Me(PerkEffect.SmithStamina, 0.20)),
                Single("smithing", 150, "Quick Rest", Me(PerkEffect.SmithRecovery, 0.50)),
                Single("smithing", 200, "Smith's Study", Me(PerkEffect.Learning, 0.20, "smithing")),
                Single("smithing", 225, "Tireless Smith", Me(PerkEffect.SmithStamina, 0.30)),
                Single("smithing", 225, "Hammer Arm", Me(PerkEffect.HeroDamage, 0.03)),
                Single("smithing", 275, "Forge Master", Me(PerkEffect.SmithRecovery, 1.0)),
            };
        }

        /// <summary>
        /// Extra riding perks. Both sit at 225 and so share the group "ride225".
        /// </summary>
        internal static IEnumerable<HeroPerkDef> RidingAdditions()
        {
            return new[]
            {
                Single("riding", 225, "Cavalry Officer", Lead(PerkEffect.TroopDamage, 0.04, Cav)),
                Single("riding", 225, "Saddle Hardened", Lead(PerkEffect.TroopHealth, 0.04, Cav)),
            };
        }

        /// <summary>
        /// Builds one standalone perk at an explicit level. Unlike Tree, it does not use the skill
        /// id as the prefix: "smithing" maps to "smith", and any other skill is handled as riding.
        /// </summary>
        private static HeroPerkDef Single(string skill, int required, string name, params PerkMod[] mods)
        {
            // Only the exact string "smithing" selects the smith prefixes. Every other skill
            // string, not only "riding", gets the riding ones.
            bool smithing = skill == "smithing";
            // Example: ("smithing", 225) gives "smith225" and ("riding", 225) gives "ride225".
            // Group would instead give "smithing225" and "riding225", so these perks never share a
            // key with Tree-built perks of the same level.
            string group = (smithing ? "smith" : "ride") + required.ToString(CultureInfo.InvariantCulture);
            // Example Ids: "Iron Lungs" under smithing becomes "perk.smith.iron_lungs", and
            // "Cavalry Officer" under riding becomes "perk.riding.cavalry_officer".
            var d = new HeroPerkDef
            {
                Id = "perk." + (smithing ? "smith" : "riding") + "." + Slug(name),
                Name = name,
                Skill = skill,
                RequiredSkill = required,
                Group = group,
                Mods = mods.ToList(),
            };
            // Same order as in Tree: the description is rendered from the stored mod list once the
            // object exists.
            d.Description = Describe(d.Mods);
            return d;
        }

        // ----------------------------------------------------------------- wording

        public static string Describe(IEnumerable<PerkMod> mods)
        {
            // Produces one sentence per mod, in list order, joined by single spaces. Each sentence
            // already ends in a full stop, so a two-mod perk reads as two sentences. An empty list
            // gives "".
            return string.Join(" ", mods.Select(m => Sentence(m)).ToArray());
        }

        /// <summary>
        /// Formats a fraction as a percentage with at most one decimal: 0.05 gives "5%" and 0.075
        /// gives "7.5%". The format also hides float noise; 0.07 * 100 is 7.000000000000001 in
        /// binary but prints "7". No sign is added. Callers prefix "+" or "-", so values are stored
        /// as positive amounts and the wording carries the direction.
        /// </summary>
        private static string Pct(double v)
        {
            return (v * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Formats a flat amount with up to two decimals and no trailing zeros: 1.0 gives "1", 0.5
        /// gives "0.5" and 0.75 gives "0.75". Chance effects pass v * 100, so a stored 0.03 reads
        /// as 3 points, an absolute change in percentage points rather than a relative percent.
        /// </summary>
        private static string Pts(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a weapon skill id to a phrase that carries its own leading space, so Effect can
        /// append it directly. Any other id, including "", yields "".
        /// </summary>
        private static string WeaponPhrase(string skill)
        {
            switch (skill)
            {
                case "one_handed": return " with one-handed weapons";
                case "two_handed": return " with two-handed weapons";
                case "polearm": return " with polearms";
                case "bow": return " with bows";
                case "crossbow": return " with crossbows";
                case "throwing": return " with thrown weapons";
                default: return "";
            }
        }

        /// <summary>
        /// Maps the role tags to plural nouns. An empty or unknown Target reads "troops", so
        /// Lead(TroopHealth, 0.02) with no target renders "+2% hit points for troops in battle".
        /// </summary>
        private static string RolePhrase(string role)
        {
            if (role == Inf) return "infantry";
            if (role == Rng) return "ranged troops";
            if (role == Cav) return "cavalry";
            return "troops";
        }

        /// <summary>
        /// The phrase saying where a mod applies. Personal and any unlisted scope return "", which
        /// lets Sentence leave out the separating space.
        /// </summary>
        public static string ScopePhrase(PerkScope scope)
        {
            switch (scope)
            {
                case PerkScope.Leader: return "while leading a party";
                case PerkScope.Scout: return "as the party's scout";
                case PerkScope.Surgeon: return "as the party's surgeon";
                case PerkScope.Quartermaster: return "as the party's quartermaster";
                case PerkScope.Engineer: return "as the party's engineer";
                case PerkScope.Governor: return "in the town or castle this hero governs";
                case PerkScope.ClanLeader: return "as clan leader";
                default: return "";
            }
        }

        /// <summary>
        /// Full wording for one mod's effect, without the scope. The Value is read as a fraction
        /// for effects shown through Pct, as a flat amount for those shown through Pts, and as a
        /// fraction times 100 for the chance effects.
        /// </summary>
        public static string Effect(PerkMod m)
        {
            double v = m.Value;
            switch (m.Effect)
            {
                // Example: Me(Dmg, 0.05, "one_handed") gives "+5% damage in battle with one-handed
                // weapons".
                case PerkEffect.HeroDamage: return "+" + Pct(v) + " damage in battle" + WeaponPhrase(m.Target);
                case PerkEffect.HeroHealth: return "+" + Pct(v) + " hit points in battle";
                case PerkEffect.HeroDamageTaken: return "-" + Pct(v) + " damage taken in battle";
                // Target holds a skill id here and is passed to Skills.Name. An empty target falls
                // back to the word "skill". Calling Target.Length relies on M never storing null.
                case PerkEffect.Learning:
                    return "+" + Pct(v) + " " + (m.Target.Length == 0 ? "skill" : Skills.Name(m.Target)) + " experience";
                case PerkEffect.TradePrices: return Pct(v) + " better prices when buying and selling goods";
                // Persuasion, SneakChance, EscapeChance and WoundSurvival are shown as points, so
                // 0.05 gives "+5 points".
                case PerkEffect.Persuasion: return "+" + Pts(v * 100.0) + " points to the chance of every persuasion argument";
                case PerkEffect.RelationBonus: return "+" + Pts(v) + " to every relation gain with notables and lords";
                case PerkEffect.CrimeDecay: return "Your crime ratings fade " + Pct(v) + " faster";
                case PerkEffect.SneakChance: return "+" + Pts(v * 100.0) + " points to the chance of sneaking into a hostile town";
                case PerkEffect.EscapeChance: return "+" + Pts(v * 100.0) + " points to the daily chance of escaping captivity";
                case PerkEffect.SmithStamina: return "+" + Pct(v) + " smithing stamina";
                case PerkEffect.SmithRecovery: return "Smithing stamina returns " + Pct(v) + " faster";
                case PerkEffect.PartySpeed: return "+" + Pct(v) + " party speed on the map";
                // Worded as a ceiling that depends on the share of troops on foot, so 0.04 reads
                // "Up to +4% party speed".
                case PerkEffect.FootSpeed: return "Up to +" + Pct(v) + " party speed, in proportion to the troops on foot";
                case PerkEffect.TerrainSpeed: return "+" + Pct(v) + " party speed on forest, hills and other slow ground";
                case PerkEffect.Sight: return "+" + Pct(v) + " sight range";
                case PerkEffect.FoodUse: return "-" + Pct(v) + " food eaten";
                case PerkEffect.Wages: return "-" + Pct(v) + " party wages";
                case PerkEffect.PartySize: return "+" + Pts(v) + " party size";
                case PerkEffect.PrisonerLimit: return "+" + Pts(v) + " prisoner limit";
                case PerkEffect.Cargo: return "+" + Pct(v) + " carrying capacity";
                case PerkEffect.Morale: return "+" + Pts(v) + " morale";
                // TroopDailyXp and GarrisonXp are flat experience amounts per day, so they use
                // Pts: 1.0 gives "1" and 2.0 gives "2".
                case PerkEffect.TroopDailyXp: return "Every troop in the party gains " + Pts(v) + " experience a day";
                case PerkEffect.TroopBattleXp: return "+" + Pct(v) + " troop experience from battles";
                case PerkEffect.Healing: return "+" + Pct(v) + " healing of troops and heroes";
                case PerkEffect.WoundSurvival: return "+" + Pts(v * 100.0) + " points to the chance that downed troops survive";
                case PerkEffect.RecruitCost: return "-" + Pct(v) + " recruitment cost";
                case PerkEffect.UpgradeCost: return "-" + Pct(v) + " troop upgrade cost";
                case PerkEffect.Ransom: return "+" + Pct(v) + " ransom for prisoners sold";
                case PerkEffect.BattleRenown: return "+" + Pct(v) + " renown from battles";
                case PerkEffect.AutoResolve: return "+" + Pct(v) + " strength when a battle is resolved without you fighting it";
                // TroopDamage and TroopHealth read their Target through RolePhrase, so
                // Lead(TroopDamage, 0.03, "Infantry") gives "+3% damage for infantry in battle".
                case PerkEffect.TroopDamage: return "+" + Pct(v) + " damage for " + RolePhrase(m.Target) + " in battle";
                case PerkEffect.TroopHealth: return "+" + Pct(v) + " hit points for " + RolePhrase(m.Target) + " in battle";
                case PerkEffect.RaidSpeed: return "Raids take " + Pct(v) + " less time";
                case PerkEffect.RaidLoot: return "+" + Pct(v) + " gold from raids";
                case PerkEffect.SiegeBuild: return "+" + Pct(v) + " siege engine building speed";
                case PerkEffect.Tax: return "+" + Pct(v) + " tax";
                case PerkEffect.GarrisonWages: return "-" + Pct(v) + " garrison wages";
                // Daily settlement amounts are flat. Gov(Loyalty, 0.5) gives "+0.5 loyalty a day",
                // and a value of 0.75 gives "+0.75 loyalty a day".
                case PerkEffect.Prosperity: return "+" + Pts(v) + " prosperity a day";
                case PerkEffect.Loyalty: return "+" + Pts(v) + " loyalty a day";
                case PerkEffect.Security: return "+" + Pts(v) + " security a day";
                case PerkEffect.Militia: return "+" + Pts(v) + " militia a day";
                case PerkEffect.BuildSpeed: return "Projects build " + Pct(v) + " faster";
                case PerkEffect.GarrisonXp: return "The garrison's drill gives " + Pts(v) + " more experience a day";
                case PerkEffect.DefenderSiegeBuild: return "+" + Pct(v) + " siege engine building speed when besieged";
                case PerkEffect.Influence: return "+" + Pct(v) + " influence gained";
                // CaravanTrade is a flat skill bonus, so 15 reads "15 more Trade".
                case PerkEffect.CaravanTrade: return "Your caravans trade as if their captain had " + Pts(v) + " more Trade";
                // An effect without a case shows its enum member name, so a newly added PerkEffect
                // member yields raw text, not an exception, until a case is written.
                default: return m.Effect.ToString();
            }
        }

        /// <summary>
        /// Compact label for one mod, without any scope text; pair it with ScopeShort when the
        /// scope matters. A null mod gives "", whereas Effect reads m.Value directly and would
        /// throw.
        /// </summary>
        public static string Short(PerkMod m)
        {
            if (m == null)
                return "";

            double v = m.Value;
            // Singular role prefix with a trailing space, used only by the two troop cases.
            // "Infantry" gives "infantry " and an empty or other target gives "troop ", so labels
            // read "+3% infantry damage" or "+2% troop hit points".
            string role = m.Target == Inf ? "infantry "
                : m.Target == Rng ? "ranged "
                : m.Target == Cav ? "cavalry "
                : "troop ";

            switch (m.Effect)
            {
                case PerkEffect.HeroDamage:
                    // With a target, the name returned by Skills.Name is lower-cased into the
                    // label. Without one, the label is just "+5% damage", as for the athletics
                    // perk.
                    return "+" + Pct(v) + (m.Target.Length == 0 ? " damage" : " " + Skills.Name(m.Target).ToLowerInvariant() + " damage");
                case PerkEffect.HeroHealth: return "+" + Pct(v) + " hit points";
                case PerkEffect.HeroDamageTaken: return "-" + Pct(v) + " damage taken";
                case PerkEffect.Learning:
                    // Falls back to "learning" when no skill is named; otherwise it appends " XP"
                    // to the skill name.
                    return "+" + Pct(v) + " " + (m.Target.Length == 0 ? "learning" : Skills.Name(m.Target) + " XP");
                case PerkEffect.TradePrices: return Pct(v) + " better prices";
                // Chance effects keep Effect's v * 100 scaling but drop the word "points", so 0.03
                // reads "+3 persuasion".
                case PerkEffect.Persuasion: return "+" + Pts(v * 100.0) + " persuasion";
                case PerkEffect.RelationBonus: return "+" + Pts(v) + " relation gains";
                case PerkEffect.CrimeDecay: return "Crime fades " + Pct(v) + " faster";
                case PerkEffect.SneakChance: return "+" + Pts(v * 100.0) + " sneaking";
                case PerkEffect.EscapeChance: return "+" + Pts(v * 100.0) + " escape";
                case PerkEffect.SmithStamina: return "+" + Pct(v) + " stamina";
                case PerkEffect.SmithRecovery: return "+" + Pct(v) + " stamina recovery";
                case PerkEffect.PartySpeed: return "+" + Pct(v) + " speed";
                case PerkEffect.FootSpeed: return "+" + Pct(v) + " speed on foot";
                case PerkEffect.TerrainSpeed: return "+" + Pct(v) + " rough-ground speed";
                case PerkEffect.Sight: return "+" + Pct(v) + " sight";
                case PerkEffect.FoodUse: return "-" + Pct(v) + " food";
                case PerkEffect.Wages: return "-" + Pct(v) + " wages";
                case PerkEffect.PartySize: return "+" + Pts(v) + " party size";
                case PerkEffect.PrisonerLimit: return "+" + Pts(v) + " prisoners";
                case PerkEffect.Cargo: return "+" + Pct(v) + " capacity";
                case PerkEffect.Morale: return "+" + Pts(v) + " morale";
                case PerkEffect.TroopDailyXp: return "+" + Pts(v) + " troop XP a day";
                case PerkEffect.TroopBattleXp: return "+" + Pct(v) + " troop battle XP";
                case PerkEffect.Healing: return "+" + Pct(v) + " healing";
                case PerkEffect.WoundSurvival: return "+" + Pts(v * 100.0) + " pts survival";
                case PerkEffect.RecruitCost: return "-" + Pct(v) + " recruit cost";
                case PerkEffect.UpgradeCost: return "-" + Pct(v) + " upgrade cost";
                case PerkEffect.Ransom: return "+" + Pct(v) + " ransom";
                case PerkEffect.BattleRenown: return "+" + Pct(v) + " battle renown";
                case PerkEffect.AutoResolve: return "+" + Pct(v) + " simulated strength";
                case PerkEffect.TroopDamage: return "+" + Pct(v) + " " + role + "damage";
                case PerkEffect.TroopHealth: return "+" + Pct(v) + " " + role + "hit points";
                // RaidSpeed puts the amount first without a sign, as TradePrices and BuildSpeed
                // do, because the words themselves say "faster" or "better".
                case PerkEffect.RaidSpeed: return Pct(v) + " faster raids";
                case PerkEffect.RaidLoot: return "+" + Pct(v) + " raid gold";
                case PerkEffect.SiegeBuild: return "+" + Pct(v) + " siege building";
                case PerkEffect.Tax: return "+" + Pct(v) + " tax";
                case PerkEffect.GarrisonWages: return "-" + Pct(v) + " garrison wages";
                case PerkEffect.Prosperity: return "+" + Pts(v) + " prosperity/day";
                case PerkEffect.Loyalty: return "+" + Pts(v) + " loyalty/day";
                case PerkEffect.Security: return "+" + Pts(v) + " security/day";
                case PerkEffect.Militia: return "+" + Pts(v) + " militia/day";
                case PerkEffect.BuildSpeed: return Pct(v) + " faster projects";
                case PerkEffect.GarrisonXp: return "+" + Pts(v) + " garrison drill";
                case PerkEffect.DefenderSiegeBuild: return "+" + Pct(v) + " defence building";
                case PerkEffect.Influence: return "+" + Pct(v) + " influence";
                case PerkEffect.CaravanTrade: return "+" + Pts(v) + " caravan Trade";
                // Same fallback as Effect: an effect without a case shows its enum name.
                default: return m.Effect.ToString();
            }
        }

        /// <summary>
        /// Short scope label. Personal and any unlisted scope fall to the default "Personal",
        /// whereas ScopePhrase returns "" for them.
        /// </summary>
        public static string ScopeShort(PerkScope scope)
        {
            switch (scope)
            {
                case PerkScope.Leader: return "Leader";
                case PerkScope.Scout: return "Scout";
                case PerkScope.Surgeon: return "Surgeon";
                case PerkScope.Quartermaster: return "Quartermaster";
                case PerkScope.Engineer: return "Engineer";
                case PerkScope.Governor: return "Governor";
                case PerkScope.ClanLeader: return "Clan leader";
                default: return "Personal";
            }
        }

        /// <summary>
        /// Joins the effect text and the scope phrase into one sentence ending in a full stop.
        /// </summary>
        private static string Sentence(PerkMod m)
        {
            string effect = Effect(m);
            string scope = ScopePhrase(m.Scope);
            // For settlement effects, the clan-leader phrase is widened to every fief. Clan(Tax,
            // 0.05) reads "+5% tax in every fief, as clan leader." and Clan(BuildSpeed, 0.20)
            // reads "Projects build 20% faster in every fief, as clan leader.". Clan(Influence,
            // 0.05) is not a settlement effect and keeps "+5% influence gained as clan leader.".
            if (m.Scope == PerkScope.ClanLeader && IsSettlementEffect(m.Effect))
                scope = "in every fief, as clan leader";
            // The space is added only when a scope phrase exists. A Personal mod such as
            // Me(HeroHealth, 0.05) therefore reads "+5% hit points in battle." with no gap before
            // the full stop.
            return effect + (scope.Length > 0 ? " " + scope : "") + ".";
        }

        /// <summary>
        /// True for exactly the nine effects listed, which Effect words as settlement values: tax,
        /// garrison wages and drill, daily prosperity, loyalty, security and militia, project speed
        /// and siege building when besieged. Sentence uses it to pick the fief wording, so a new
        /// settlement effect needs adding here for that wording to apply.
        /// </summary>
        public static bool IsSettlementEffect(PerkEffect e)
        {
            return e == PerkEffect.Tax
                || e == PerkEffect.GarrisonWages
                || e == PerkEffect.Prosperity
                || e == PerkEffect.Loyalty
                || e == PerkEffect.Security
                || e == PerkEffect.Militia
                || e == PerkEffect.BuildSpeed
                || e == PerkEffect.GarrisonXp
                || e == PerkEffect.DefenderSiegeBuild;
        }

        /// <summary>
        /// Filled during type initialization by fully enumerating Build once. readonly fixes only
        /// the reference, so the List's contents can still be changed through it. Build does not
        /// include the smithing and riding additions.
        /// </summary>
        public static readonly List<HeroPerkDef> All = Build().ToList();

        /// <summary>
        /// One tree entry before its level is known: the display name and the mods the perk grants.
        /// </summary>
        private sealed class P
        {
            public string Name;
            public PerkMod[] Mods;

            /// <summary>
            /// params lets an entry list any number of mods. With none, Mods is an empty array and
            /// the built perk gets an empty description.
            /// </summary>
            public P(string name, params PerkMod[] mods)
            {
                Name = name;
                Mods = mods;
            }
        }
    }
}
