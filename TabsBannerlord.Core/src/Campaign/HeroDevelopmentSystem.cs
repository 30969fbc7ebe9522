/*
 * Tracks how heroes develop: focus points, attributes, skill learning rates and limits, and paid
 * retraining, all read from and written to hero records in the host campaign's state. Each
 * investment command first asks its matching reason method, which returns "" when the change is
 * allowed; only then does it change the hero, add a log entry and call State.Touch. HeroSkillFocus
 * and HeroFocusAvailable count a hero's focus only when HeroFocusRecordsReason finds the records
 * valid. Heroes from older saves go through EnsureHeroAttributes or InitialiseHero, which seed
 * missing skills before fitting attributes from skill values. Retraining is quoted against the
 * state revision, and the quote is checked again when the retraining is carried out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class HeroDevelopmentSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        /// <summary>
        /// Every state read and every lookup of hero level, unit, item and settlement goes through
        /// this host, so only the static members work without it.
        /// </summary>
        internal HeroDevelopmentSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        /// <summary>
        /// Reads the host's state on each access, so it follows the host even if the host's state
        /// object is replaced.
        /// </summary>
        private CampaignState State { get { return C.State; } }

        /// <summary>The base focus pool of a hero at a level: one focus point
        /// a level on top of two at level one.</summary>
        public static int HeroFocusPointsForLevel(int level)
        {
            // Levels are clamped to 1..50. Level 0 gives the same 2 points as level 1, level 10
            // gives 11, and anything above 50 stops at 51.
            var clamped = Math.Max(1, Math.Min(50, level));
            return 2 + (clamped - 1);
        }

        /// <summary>The focus pool available to a hero.</summary>
        public int HeroFocusBudget(Hero hero)
        {
            // For example, a level 5 hero with 3 bonus focus has 6 + 3 = 9 points.
            return hero == null ? 0 : HeroFocusPointsForLevel(C.HeroLevel(hero)) + ExtraFocus(hero);
        }

        /// <summary>Focus beyond a hero's level pool: bonus focus and origin
        /// focus, each capped.</summary>
        public static int ExtraFocus(Hero hero)
        {
            if (hero == null)
            {
                return 0;
            }
            // Negative bonus counts as 0 and anything above 100 counts as 100. Origin focus is
            // clamped the same way, to the character-creation maximum.
            var bonus = Math.Max(0, Math.Min(100, hero.BonusFocus));
            var origin = Math.Max(0, Math.Min(CharacterCreation.MaximumOriginFocus, hero.OriginFocus));
            return bonus + origin;
        }

        public int HeroFocusAvailable(Hero hero)
        {
            // Records that are malformed or overspent report no focus, so callers never see a
            // misleading count.
            if (hero == null || HeroFocusRecordsReason(hero).Length > 0)
            {
                return 0;
            }
            var spent = hero.SkillFocus == null ? 0 : hero.SkillFocus.Values.Sum();
            // This cannot go negative: the records check above has already rejected any hero whose
            // focus total exceeds the budget.
            return HeroFocusBudget(hero) - spent;
        }

        /// <summary>The focus a hero has placed in one skill.</summary>
        public int HeroSkillFocus(Hero hero, string skill)
        {
            // Unknown skills and heroes with invalid records read as zero focus, so the learning
            // rate and limit fall back to their unfocused values.
            if (hero == null || !SkillIds.All.Contains(skill) || HeroFocusRecordsReason(hero).Length > 0)
            {
                return 0;
            }
            if (hero.SkillFocus == null)
            {
                return 0;
            }
            int value;
            return hero.SkillFocus.TryGetValue(skill, out value) ? value : 0;
        }

        /// <summary>The learning multiplier a hero's focuses and attributes
        /// give one skill: focus speeds practice up and its cap rises.</summary>
        public double HeroLearningRate(Hero hero, string skill)
        {
            if (hero == null)
            {
                return 1;
            }
            // Each focus point adds 20% and each attribute point above 2 adds 10%. For example,
            // focus 2 with attribute 4 gives 1.4 × 1.2 = 1.68.
            var raw = (1 + 0.2 * HeroSkillFocus(hero, skill)) *
                      (1 + 0.1 *
                          (HeroAttribute(hero, Skills.AttributeOf(skill)) - 2));
            var softCap = HeroLearningLimit(hero, skill);
            // At or past the limit, the rate shrinks by 1/40 for each level beyond it, down to a
            // floor of 10%. With a limit of 100, skill 120 halves the rate, and skill 136 or more
            // keeps only a tenth.
            if (hero.Skill(skill) >= softCap)
            {
                raw *= Math.Max(0.1,
                    1 - (hero.Skill(skill) - softCap) / 40d);
            }
            return raw;
        }

        /// <summary>The skill level a hero practises to before learning slows.</summary>
        public int HeroLearningLimit(Hero hero, string skill)
        {
            // The limit is 40, plus 20 per attribute point above 2, plus 30 per focus point.
            // Attribute 4 with focus 2 gives 40 + 40 + 60 = 140, and attribute 10 with focus 5
            // gives 350.
            return hero == null
                ? 0
                : 40 +
                  20 *
                      (HeroAttribute(hero, Skills.AttributeOf(skill)) - 2) +
                  30 * HeroSkillFocus(hero, skill);
        }

        /// <summary>One of a hero's attributes, filled up to its minimum.</summary>
        public static int HeroAttribute(Hero hero, string attribute)
        {
            // A missing attribute reads as the floor of 2, and a stored value is clamped to 2..10,
            // so out-of-range records never leak into the formulas.
            if (hero == null || hero.Attributes == null || string.IsNullOrEmpty(attribute))
            {
                return 2;
            }
            int value;
            return hero.Attributes.TryGetValue(attribute, out value)
                ? Math.Max(2,
                    Math.Min(10, value))
                : 2;
        }

        /// <summary>The attribute points a hero has earned: two in each
        /// attribute to start with, origin points, and one every four levels.</summary>
        public int HeroAttributeBudget(Hero hero)
        {
            if (hero == null)
            {
                return 0;
            }
            // Integer division grants one point per four full levels: level 7 earns 1 and level 8
            // earns 2. Negative origin points add nothing.
            return AttributeIds.All.Length * 2 +
                Math.Max(0, hero.OriginAttributes) +
                C.HeroLevel(hero) / 4;
        }

        /// <summary>Attribute points the hero has still to invest.</summary>
        public int HeroAttributePointsAvailable(Hero hero)
        {
            // The spent amount is the sum of clamped attribute values, so the baseline 2 in each
            // attribute counts against the baseline part of the budget. The result is floored at
            // 0.
            return hero == null
                ? 0
                : Math.Max(0, HeroAttributeBudget(hero) - AttributeIds.All.Sum(a => HeroAttribute(hero, a)));
        }

        /// <summary>Why a hero cannot invest in one attribute, "" if they can.</summary>
        public string HeroAttributeChoiceReason(string heroId, string attribute)
        {
            // The shared development checks run first. They return a refusal when no such hero
            // exists, so the Require call below only runs for a hero that was found.
            var meta = HeroDevelopmentReason(heroId);
            if (meta.Length > 0)
            {
                return meta;
            }
            if (!AttributeIds.All.Contains(attribute))
            {
                return "Unknown attribute.";
            }
            var hero = State.Heroes.Require(heroId);
            if (HeroAttribute(hero, attribute) >= 10)
            {
                return 10 + " is the most.";
            }
            if (HeroAttributePointsAvailable(hero) <= 0)
            {
                return "An attribute point comes every " + 4 + " levels.";
            }
            return "";
        }

        /// <summary>Invests one attribute point in a hero.</summary>
        public CommandResult InvestHeroAttribute(string heroId, string attribute)
        {
            var reason = HeroAttributeChoiceReason(heroId, attribute);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }
            var hero = State.Heroes.Require(heroId);
            if (hero.Attributes == null)
            {
                hero.Attributes = new SortedDictionary<string, int>(StringComparer.Ordinal);
            }
            // The new value is built from the clamped reading, so a stored 0 reads as 2 and
            // becomes 3.
            hero.Attributes[attribute] = HeroAttribute(hero, attribute) + 1;
            var message = string.Format("{0}'s {1} rose to {2}.",
                hero.Name, Skills.Attribute(attribute).Name, hero.Attributes[attribute]);
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>Fills in attributes and new skills missing from heroes in
        /// older saves, fitted from each hero's level and skills.</summary>
        public void EnsureHeroAttributes()
        {
            // Set only when some hero is actually altered, so Touch is skipped on saves that need
            // nothing.
            var changed = false;
            foreach (var hero in State.Heroes)
            {
                if (hero.Attributes == null)
                {
                    hero.Attributes = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    changed = true;
                }
                // A hero with no skills dictionary gets only an empty attributes dictionary here;
                // skill seeding and fitting are skipped.
                if (hero.Skills != null)
                {
                    // A non-empty skill set without "athletics" marks a hero saved before the
                    // newer skills existed. An empty skill set is left unseeded.
                    if (hero.Skills.Count > 0 && !hero.Skills.ContainsKey("athletics"))
                    {
                        // Seeding runs before fitting, so FitAttributes also sees the newly seeded
                        // skill values.
                        SeedNewSkills(hero);
                        changed = true;
                    }
                    if (hero.Attributes.Count == 0)
                    {
                        FitAttributes(hero);
                        changed = true;
                    }
                    // Negative origin points are reset to 0. That branch only runs for heroes
                    // whose skills dictionary is present.
                    if (hero.OriginAttributes < 0)
                    {
                        hero.OriginAttributes = 0;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                State.Touch();
            }
        }

        /// <summary>Fills in new skills and attributes for a deserialised hero,
        /// without resetting a save that already has them.</summary>
        internal void InitialiseHero(Hero hero)
        {
            if (hero == null)
            {
                return;
            }
            // Both dictionaries are created here, before SeedNewSkills and FitAttributes, which
            // write to them without null checks.
            if (hero.Skills == null)
            {
                hero.Skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
            }
            if (hero.Attributes == null)
            {
                hero.Attributes = new SortedDictionary<string, int>(StringComparer.Ordinal);
            }
            if (hero.Skills.Count > 0 && !hero.Skills.ContainsKey("athletics"))
            {
                SeedNewSkills(hero);
            }
            // A hero is also refitted when they have skills, no origin points and every attribute
            // at the floor of 2. That record is treated as never fitted. Missing attribute keys
            // read as 2, so they count toward that case.
            if (hero.Attributes.Count == 0 || (hero.Skills.Count > 0 &&
                    hero.OriginAttributes == 0 && AttributeIds.All.All(a => HeroAttribute(hero, a) == 2)))
            {
                FitAttributes(hero);
            }
        }

        internal void SeedNewSkills(Hero hero)
        {
            // A missing unit or a tier below 1 counts as tier 1.
            var unit = C.UnitDef(hero.UnitId ?? "");
            var tier = Math.Max(1, unit == null ? 1 : unit.Tier);
            var level = C.HeroLevel(hero);
            // For example, tier 3 at level 10 seeds the main weapon at 15 + 45 + 20 = 80, capped
            // at 200.
            var main = Math.Min(200,
                15 +
                15 * tier + 2 * level);
            var mainWeapon = MainWeaponSkill(hero);
            foreach (var skill in SkillIds.All)
            {
                // The original skills keep their saved values; any other skill
                // the hero does not have yet is seeded: their main weapon high,
                // other weapons and athletics low, charm behind their strongest
                // talk skill, roguery with the nature of their band.
                if (hero.Skills.ContainsKey(skill) || SkillIds.Original.Contains(skill))
                {
                    continue;
                }
                int seed;
                if (skill == mainWeapon)
                {
                    seed = main;
                }
                else if (SkillIds.Weapons.Contains(skill))
                {
                    // Tier 3 at level 10 gives 5 + 9 + 10 = 24, capped at 80.
                    seed = Math.Min(80,
                        5 +
                        3 * tier + level);
                }
                else if (skill == "athletics")
                {
                    // Tier 3 at level 10 gives 10 + 24 + 10 = 44, capped at 150.
                    seed = Math.Min(150,
                        10 +
                        8 * tier + level);
                }
                else if (skill == "charm")
                {
                    // Charm is 60% of the higher of diplomacy and leadership, rounded, with a
                    // minimum of 5. Diplomacy 50 gives 30.
                    seed = Math.Max(5,
                        (int)Math.Round(0.6 *
                            Math.Max(hero.Skill("diplomacy"), hero.Skill("leadership"))));
                }
                else if (skill == "roguery")
                {
                    // A clan that is not found counts as not bandit. A bandit hero of tier 3 gets
                    // 40 + 30 = 70.
                    var clan = State.Clans.Get(hero.ClanId);
                    seed = clan != null && clan.IsBandit
                        ? 40 + 10 * tier
                        : 5;
                }
                else
                {
                    seed = 5;
                }
                hero.Skills[skill] = seed;
            }
        }

        /// <summary>The skill a hero's equipped weapon practises with.</summary>
        public string MainWeaponSkill(Hero hero)
        {
            // The equipped weapon is tried first as a crafted item, then as a catalogue entry with
            // a class, and last through a guess from the unit. Null heroes, loadouts and weapon
            // ids are looked up as "".
            var equipped = C.ItemInfo(hero == null || hero.Loadout == null ? "" : hero.Loadout.WeaponId ?? "");
            if (equipped != null && equipped.Crafted != null)
            {
                return Skills.WeaponSkill(equipped.Crafted.Class);
            }
            var catalogued = EquipmentCatalog.Find(hero == null || hero.Loadout == null ? "" : hero.Loadout.WeaponId ?? "");
            if (catalogued != null && catalogued.Class.HasValue)
            {
                return Skills.WeaponSkill(catalogued.Class.Value);
            }
            return UnitWeaponSkill(C.UnitDef(hero == null ? "" : hero.UnitId ?? ""));
        }

        /// <summary>The skill a unit type trains in, read from its role and
        /// its names.</summary>
        public static string UnitWeaponSkill(UnitDef unit)
        {
            if (unit == null)
            {
                return "one_handed";
            }
            if (unit.Role == TroopRole.Ranged)
            {
                // Ranged units train crossbow when their TabsUnitId contains "cross" in any letter
                // case, and bow otherwise. Cavalry always trains polearm, whatever its names.
                return (unit.TabsUnitId ?? "").IndexOf("cross", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "crossbow"
                    : "bow";
            }
            if (unit.Role == TroopRole.Cavalry)
            {
                return "polearm";
            }
            // Both ids are searched together. The polearm words are tested before the two-handed
            // ones, so a unit named "great_spear" trains polearm.
            var text = unit.TabsUnitId + " " + unit.Id;
            if (text.IndexOf("pike", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("spear", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("halberd", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "polearm";
            }
            if (text.IndexOf("great", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("berserker", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("samurai", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("executioner", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "two_handed";
            }
            if (text.IndexOf("javelin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("throw", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "throwing";
            }
            return "one_handed";
        }

        /// <summary>Seeds a hero's attributes and spare points from their level
        /// and skills, for saves that predate the attribute system.</summary>
        internal void FitAttributes(Hero hero)
        {
            // Attributes must already exist here: both callers create the dictionary before
            // calling.
            hero.Attributes.Clear();
            foreach (var attribute in AttributeIds.All)
            {
                var fit = 2;
                foreach (var skill in Skills.Of(attribute))
                {
                    int focus;
                    var focusLevel = hero.SkillFocus != null && hero.SkillFocus.TryGetValue(skill.Id, out focus) ? focus : 0;
                    // This reverses the learning-limit formula. Each 20 skill levels past 40 + 30
                    // × focus, rounded up, calls for one attribute point above 2. Skill 125 with
                    // focus 1 is 55 past, which gives (55 + 19) / 20 = 3 points, so the attribute
                    // is 5.
                    var past = hero.Skill(skill.Id) - 40 -
                        30 * focusLevel;
                    if (past > 0)
                    {
                        fit = Math.Max(fit, 2 +
                            (past + 19) / 20);
                    }
                }
                // The attribute's most demanding skill decides its value, capped at 10.
                hero.Attributes[attribute] = Math.Min(10, fit);
            }
            var spent = AttributeIds.All.Sum(a => hero.Attributes[a]) - AttributeIds.All.Length * 2;
            // Points above the baseline that the level cannot explain are recorded as origin
            // points, so the budget matches exactly what was spent. A level 9 hero with 5 points
            // above baseline gets 5 − 2 = 3 origin points and 0 available.
            hero.OriginAttributes = Math.Max(0, spent - C.HeroLevel(hero) / 4);
        }

        /// <summary>
        /// The hero must not be null. A missing focus dictionary counts as valid.
        /// </summary>
        internal string HeroFocusRecordsReason(Hero hero)
        {
            if (hero.SkillFocus == null)
            {
                return "";
            }
            long spent = 0;
            foreach (var entry in hero.SkillFocus)
            {
                // Every key must be a known skill and every value must lie in 0..5. One bad entry
                // fails the whole record.
                if (!SkillIds.All.Contains(entry.Key) || entry.Value < 0 || entry.Value > 5)
                {
                    return "This hero's focus records are invalid.";
                }
                spent += entry.Value;
            }
            // The total must also stay within the hero's focus budget. HeroFocusBudget does not
            // call back into this check.
            return spent <= HeroFocusBudget(hero) ? "" : "This hero has spent more focus than their level allows.";
        }

        /// <summary>Why a hero cannot take training, "" if they can.</summary>
        internal string HeroDevelopmentReason(string heroId)
        {
            // The checks run in order: the host's companion-command refusal, any pending or active
            // encounter, who the hero is, whether they are with the party, and last the focus
            // records.
            var refusal = C.CompanionCommandReason();
            if (refusal.Length > 0)
            {
                return refusal;
            }
            var player = State.PlayerParty;
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) ||
                !string.IsNullOrEmpty(player.EncounterId) ||
                C.MilitaryPartyReserved(player.Id))
            {
                return "Deal with the encounter first.";
            }
            var hero = State.Heroes.Get(heroId ?? "");
            // The hero must belong to the player's clan and be either the player hero or a
            // companion the player owns.
            if (hero == null || hero.ClanId != State.PlayerClanId ||
                (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)))
            {
                return "Pick yourself or a companion.";
            }
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(player, hero))
            {
                return "They have to be in your party to train.";
            }
            // Invalid focus records block any change to the hero.
            return HeroFocusRecordsReason(hero);
        }

        /// <summary>Why a hero cannot take one skill point, "" if they can.</summary>
        public string HeroFocusChoiceReason(string heroId, string skill)
        {
            var meta = HeroDevelopmentReason(heroId);
            if (meta.Length > 0)
            {
                return meta;
            }
            if (!SkillIds.All.Contains(skill))
            {
                return "Unknown skill.";
            }
            var hero = State.Heroes.Require(heroId);
            // Diplomacy focus is refused for every hero except the player hero.
            if (skill == "diplomacy" && hero.Id != State.PlayerHeroId)
            {
                return "Only you learn Diplomacy: from council business, war and peace, service and ransoms.";
            }
            if (hero.Skill(skill) >= 300)
            {
                return "Already mastered.";
            }
            // This cap matches the 0..5 range that HeroFocusRecordsReason enforces. Going past it
            // would make the records invalid and block every later change to the hero.
            if (HeroSkillFocus(hero, skill) >= 5)
            {
                return "Five focus points is the most.";
            }
            return HeroFocusAvailable(hero) <= 0
                ? "Level up to earn another focus point."
                : "";
        }

        /// <summary>Invests one focus point of a hero's training in one skill:
        /// practice is faster and stops later there.</summary>
        public CommandResult InvestHeroFocus(string heroId, string skill)
        {
            var reason = HeroFocusChoiceReason(heroId, skill);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }
            var hero = State.Heroes.Require(heroId);
            // The current focus is read before the dictionary is created; HeroSkillFocus reads a
            // missing dictionary as 0.
            var total = HeroSkillFocus(hero, skill) + 1;
            if (hero.SkillFocus == null)
            {
                hero.SkillFocus = new SortedDictionary<string, int>(StringComparer.Ordinal);
            }
            hero.SkillFocus[skill] = total;
            var message = hero.Name + " invested a focus point in " + Skills.Name(skill) + ".";
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        public HeroRetrainingQuote QuoteHeroRetraining(string heroId)
        {
            // The cost is fixed at 500. The current revision is stored with the quote so
            // RetrainHero can tell whether anything changed in between.
            var quote = new HeroRetrainingQuote
            {
                HeroId = heroId ?? "",
                Cost = 500L,
                ExpectedRevision = State.Revision,
                Reason = HeroDevelopmentReason(heroId)
            };
            if (!quote.Allowed)
            {
                return quote;
            }
            var town = C.CurrentSettlement();
            // The party must be in an enterable town and within 0.01 of that town's position.
            if (town == null || town.Type != SettlementType.Town || !C.CanEnter(State.PlayerParty, town) ||
                !(Vec2.Distance(State.PlayerParty.Position, town.Position) <= 0.01))
            {
                quote.Reason = "Retrain in a friendly town.";
                return quote;
            }
            var hero = State.Heroes.Require(heroId);
            var focused = hero.SkillFocus != null && hero.SkillFocus.Any(entry => entry.Value > 0);
            // The price check runs only when there is something to reset: at least one positive
            // focus entry or any perk.
            if (!focused && (hero.Perks == null || !hero.Perks.Any()))
            {
                quote.Reason = "Nothing to reset.";
            }
            else if (State.PlayerClan.Gold < quote.Cost)
            {
                quote.Reason = string.Format("You need {0} denars to retrain.", quote.Cost);
            }
            return quote;
        }

        public CommandResult RetrainHero(string heroId, long expectedRevision)
        {
            // The revision check comes first. After it passes, the full quote is rebuilt, so every
            // condition is checked again at the moment of retraining.
            if (expectedRevision != State.Revision)
            {
                return CommandResult.Fail("Something changed. Check the retraining offer again.");
            }
            var quote = QuoteHeroRetraining(heroId);
            if (!quote.Allowed)
            {
                return CommandResult.Fail(quote.Reason);
            }
            var hero = State.Heroes.Require(heroId);
            var town = C.CurrentSettlement();
            var message = string.Format("{0} retrained at {1} for {2} denars.", hero.Name, town.Name, quote.Cost);
            // The clan is charged before anything is cleared. Only focus and perks are reset;
            // attributes and skill values stay as they are.
            State.Transact(State.PlayerClan, -quote.Cost, LedgerAccount.HeroTraining, message, false);
            if (hero.SkillFocus != null)
            {
                hero.SkillFocus.Clear();
            }
            if (hero.Perks != null)
            {
                hero.Perks.Clear();
            }
            State.AddLog(LogCategory.Info, message, hero.Id, town.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
