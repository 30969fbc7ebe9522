/*
 * Holds the fixed character-creation data and the rules that turn a player's picks into starting
 * skills, attributes, focus, clothing and a hero unit. The origin story is five ordered life
 * stages of six choices each, keyed by stage id in a dictionary of choice ids. The
 * string-returning checks give an empty string when the input is valid and a player-facing message
 * otherwise. The derivation methods run the same life-stage check first and throw
 * ArgumentException on any message, so their later lookups can assume every stage has a valid
 * choice. Skill totals start from a fixed baseline and add each chosen bonus, while attributes and
 * focus follow each stage's primary skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content {
    public static class CharacterCreation {
        public const int FocusPerStage = 1;
        public const int MaximumCreationClothingTier = 3;
        /// <summary>
        /// Equals the Age of the "Adult" entry in Ages, so StartingAge(DefaultAge) finds a
        /// definition instead of returning null.
        /// </summary>
        public const int DefaultAge = 30;
        public const int AttributePerStage = 1;

        /// <summary>
        /// Copies the params array into the list the stage keeps, so each stage's choices stay in
        /// the order written here.
        /// </summary>
        static LifeStageDef Stage(string id, string name, string prompt, params CharacterChoiceDef[] choices) =>
            new LifeStageDef { Id = id, Name = name, Prompt = prompt, Choices = choices.ToList() };

        // The origin story, in order. Each choice fixes a primary skill (its best
        // bonus); that primary draws its attribute and a focus point.
        public static readonly List<LifeStageDef> LifeStages = new List<LifeStageDef> {
            Stage("stage.family", "Family", "Your family were…",
                Choice("family.retainers", "A lord's retainers", "Your parents served in a lord's household guard, and you grew up among drills and stables.", "leadership", 10, "riding", 5),
                Choice("family.merchants", "Market traders", "Your family kept a stall and a storehouse, and every coin was counted twice.", "trade", 10, "stewardship", 5),
                Choice("family.freeholders", "Freeholders", "Your family farmed their own fields, and you were behind the plough and up the hayricks from dawn to dusk.", "athletics", 10, "stewardship", 5),
                Choice("family.smiths", "Smiths", "You grew up beside the forge, fetching coal and selling blades on market day.", "smithing", 10, "trade", 5),
                Choice("family.foresters", "Foresters", "Your family hunted and kept the woods, and you could put an arrow through a hare at fifty paces.", "bow", 10, "scouting", 5),
                Choice("family.healers", "Travelling healers", "Your family went village to village with herbs, bandages and gossip.", "medicine", 10, "charm", 5)),
            Stage("stage.childhood", "Childhood", "As a child you were…",
                Choice("childhood.leader", "A leader among friends", "The other children followed your games and your plans.", "leadership", 10, "tactics", 5),
                Choice("childhood.builder", "A little builder", "You built dams, forts and towers out of anything you could find.", "engineering", 10, "smithing", 5),
                Choice("childhood.animals", "Good with animals", "Horses, dogs and goats trusted you more than they trusted anyone.", "riding", 10, "medicine", 5),
                Choice("childhood.wanderer", "Always wandering", "You explored every field, hill and ditch for miles around.", "scouting", 10, "athletics", 5),
                Choice("childhood.talker", "A charming talker", "You could talk your way out of any chore and into any kitchen.", "charm", 10, "trade", 5),
                Choice("childhood.wargames", "Fond of war games", "You marshalled armies of sticks and studied how every battle was won.", "tactics", 10, "leadership", 5)),
            Stage("stage.adolescence", "Adolescence", "As a youth you…",
                Choice("adolescence.forge", "Worked at a forge", "You pumped the bellows, swung the big hammer and learned how good steel is made.", "smithing", 10, "two_handed", 5),
                Choice("adolescence.market", "Ran errands in the market", "You carried goods and messages, and learned which of them never passed the toll-gate.", "roguery", 10, "trade", 5),
                Choice("adolescence.healer", "Helped the local healer", "You boiled bandages, set splints and learned the herbs.", "medicine", 10, "stewardship", 5),
                Choice("adolescence.mason", "Laboured on the walls", "You hauled stone for the town walls all summer and watched the engineers at work.", "athletics", 10, "engineering", 5),
                Choice("adolescence.herds", "Rode with the herds", "You drove horses and cattle across the hills from dawn to dusk.", "riding", 10, "scouting", 5),
                Choice("adolescence.militia", "Drilled with the militia", "You stood in the spear line with the local militia every market day.", "polearm", 10, "tactics", 5)),
            Stage("stage.youth", "Youth", "As a young adult you…",
                Choice("youth.patrol", "Rode with a road patrol", "Sword in hand, you kept the roads with a handful of guards and brought them all home.", "one_handed", 10, "leadership", 5),
                Choice("youth.outrider", "Rode as an outrider", "You scouted ahead of an army, reading the land for its commanders.", "scouting", 10, "riding", 5),
                Choice("youth.quartermaster", "Kept a quartermaster's books", "You fed and supplied a garrison through a long, hungry winter.", "stewardship", 10, "trade", 5),
                Choice("youth.envoy", "Served an envoy", "You attended a lord's envoy at feasts, councils and hard negotiations.", "diplomacy", 10, "charm", 5),
                Choice("youth.surgeon", "Served as a camp surgeon", "You stitched wounds after skirmishes and kept the sick alive.", "medicine", 10, "stewardship", 5),
                Choice("youth.sapper", "Worked with the siege crews", "You wound the crossbows and raised the mantlets before stubborn walls.", "crossbow", 10, "engineering", 5)),
            Stage("stage.adulthood", "Adulthood", "Your greatest deed was that you…",
                Choice("adulthood.bridge", "Held a bridge against raiders", "With a great axe you held the bridge until help arrived, and songs were sung about it.", "two_handed", 10, "tactics", 5),
                Choice("adulthood.peace", "Ended a feud", "You brokered peace between two feuding villages without a drop of blood.", "diplomacy", 10, "charm", 5),
                Choice("adulthood.venture", "Made a fortune trading", "A risky trading venture paid off handsomely, at least for a while.", "trade", 10, "roguery", 5),
                Choice("adulthood.blade", "Forged a famous blade", "A lord still carries the sword you forged and boasts about its maker.", "smithing", 10, "one_handed", 5),
                Choice("adulthood.fever", "Saw a town through a fever", "You nursed a whole town back to health after its healers had fled.", "medicine", 10, "leadership", 5),
                Choice("adulthood.pass", "Crossed the high passes", "You guided a caravan over the mountains in winter, and kept the wolves and robbers off with your javelins.", "throwing", 10, "scouting", 5)) };

        // Four ages, twenty to fifty. A younger hero starts with more money.
        public static readonly List<StartingAgeDef> Ages = new List<StartingAgeDef> {
            new StartingAgeDef { Age = 20, Name = "Young", FreeFocus = 1, Gold = 400, Description = "Little experience yet, but some savings from home." },
            new StartingAgeDef { Age = 30, Name = "Adult", FreeFocus = 2, Gold = 200, Description = "Seasoned enough to know what you are good at, with a little put by." },
            new StartingAgeDef { Age = 40, Name = "Middle-aged", FreeFocus = 3, Description = "A long road behind you and much learned on it." },
            new StartingAgeDef { Age = 50, Name = "Elder", FreeFocus = 4, Description = "A lifetime of lessons learned, and no savings put by." },
        };

        /// <summary>
        /// Background, training and trait lists are used by StartingSkills, which looks each one up
        /// by exact id match and adds all their bonuses together.
        /// </summary>
        public static readonly List<CharacterChoiceDef> Backgrounds = new List<CharacterChoiceDef> {
            Choice("background.retainer", "Retainers", "Raised in a household that drilled its guards and counted every sack of grain.", "leadership", 10, "stewardship", 5),
            Choice("background.woodlander", "Woodlanders", "Raised along forest trails, finding safe paths and tending minor injuries.", "scouting", 10, "medicine", 5),
            Choice("background.healer", "Healers", "Raised among travelling healers who knew the roads as well as their remedies.", "medicine", 10, "scouting", 5),
            Choice("background.merchant", "Merchants", "Raised around storehouses and caravans, organising provisions and their guards.", "stewardship", 10, "leadership", 5),
            Choice("background.craftsperson", "Craftspeople", "Raised in workshops, organising materials and tending the injuries of a working day.", "stewardship", 10, "medicine", 5),
            Choice("background.outrider", "Outriders", "Raised among patrols, reading the land and keeping a scattered company together.", "scouting", 10, "leadership", 5),
        };

        public static readonly List<CharacterChoiceDef> Trainings = new List<CharacterChoiceDef> {
            Choice("training.command", "Command", "You learned to lead a company, and to tell a fight you could win from one you couldn't.", "leadership", 10, "tactics", 5),
            Choice("training.scouting", "Scouting", "You found the roads, and got a company down them.", "scouting", 10, "leadership", 5),
            Choice("training.medicine", "Medicine", "Field medicine, and keeping the supplies for it.", "medicine", 10, "stewardship", 5),
            Choice("training.stewardship", "Stewardship", "You learned to feed a warband and patch up its wounded.", "stewardship", 10, "medicine", 5),
        };

        /// <summary>
        /// Every trait gives two equal 5-point bonuses, so when a trait is passed to PrimarySkill,
        /// the choice comes down to whichever skill sits earlier in SkillIds.All.
        /// </summary>
        public static readonly List<CharacterChoiceDef> Traits = new List<CharacterChoiceDef> {
            Choice("trait.brave", "Brave", "Out front on patrol, you stopped being afraid of it.", "leadership", 5, "scouting", 5),
            Choice("trait.compassionate", "Compassionate", "Looking after people became a habit.", "medicine", 5, "stewardship", 5),
            Choice("trait.resourceful", "Resourceful", "You learned to find a path and make supplies stretch.", "scouting", 5, "stewardship", 5),
            Choice("trait.steadfast", "Steadfast", "When things went wrong, people came to you.", "leadership", 5, "medicine", 5),
        };

        /// <summary>
        /// Every entry is a lowercase seven-character hex colour, so each one passes IsBannerColor.
        /// </summary>
        public static readonly string[] BannerColors = { "#d9a441", "#3f6fb5", "#b5413f", "#56865c", "#498d91", "#8564a6", "#c6c0a5", "#ad633f" };
        public static readonly string[] BannerSymbols = { "★", "◆", "▲", "●", "✚", "☾", "■", "✦", "crown", "shield", "sword", "axe", "spear", "arrow", "tower", "mountain", "pine", "leaf", "flame", "sun", "anchor", "hourglass", "lightning", "trident" };

        /// <summary>
        /// Matches ages exactly, so 25 or any age outside 20, 30, 40 and 50 gives null. Callers
        /// then count zero free focus or ask for a starting age.
        /// </summary>
        public static StartingAgeDef StartingAge(int age) => Ages.FirstOrDefault(candidate => candidate.Age == age);

        /// <summary>
        /// Counts one focus per life stage plus the age's free focus. For example, age 30 gives 5 +
        /// 2 = 7, and an unknown age gives 5.
        /// </summary>
        public static int OriginFocus(int age) => LifeStages.Count + (StartingAge(age)?.FreeFocus ?? 0);

        // The biggest origin focus any age can legally spend: every stage, plus the
        // largest free focus of any age.
        public static int MaximumOriginFocus => LifeStages.Count + Ages.Max(age => age.FreeFocus);

        /// <summary>
        /// Picks the skill with the largest bonus and breaks ties by position in SkillIds.All. For
        /// "family.retainers" (leadership 10, riding 5) this gives leadership. A key missing from
        /// SkillIds.All gets index -1 and wins any tie. A null choice short-circuits the whole
        /// chain, and an empty bonus set reaches FirstOrDefault with nothing, so both give "".
        /// </summary>
        public static string PrimarySkill(CharacterChoiceDef choice) {
            return choice?.SkillBonuses
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => Array.IndexOf(SkillIds.All, pair.Key))
                .Select(pair => pair.Key)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// A choice is found only inside its own stage. Asking for "youth.envoy" under
        /// "stage.family" returns null, as does an unknown stage id.
        /// </summary>
        public static CharacterChoiceDef LifeStageChoice(string stageId, string choiceId) {
            var stage = LifeStages.FirstOrDefault(candidate => candidate.Id == stageId);
            return stage == null ? null : stage.Choices.FirstOrDefault(choice => choice.Id == choiceId);
        }

        /// <summary>
        /// Sums the focus Campaign grants at hero level 1 and the age's free focus, with 0 for an
        /// unknown age. This pool limits what FocusReason lets the player place on top of the
        /// per-stage focus.
        /// </summary>
        public static int FreeFocusPool(int age) => Campaign.Campaign.HeroFocusPointsForLevel(1) + (StartingAge(age)?.FreeFocus ?? 0);

        /// <summary>
        /// Walks the stages in their fixed order and reports the first one that is missing or holds
        /// a choice from another stage. A dictionary holding only "stage.family" therefore gets
        /// "Choose your childhood."
        /// </summary>
        public static string LifeStagesReason(IDictionary<string, string> choices) {
            if (choices == null) return "Choose your life story.";
            foreach (var stage in LifeStages) {
                string choice;
                if (!choices.TryGetValue(stage.Id, out choice) || LifeStageChoice(stage.Id, choice) == null)
                    return "Choose your " + stage.Name.ToLowerInvariant() + ".";
            }
            // Runs only once every stage is valid, so a complete story with an extra key such as
            // one not matching any stage id is still rejected.
            if (choices.Keys.Any(key => LifeStages.All(stage => stage.Id != key)))
                return "Your life story has an unknown step.";
            return "";
        }

        /// <summary>
        /// Adds both bonuses of every stage's choice to the baseline. For example, picking
        /// "family.retainers" alone would lift leadership from 5 to 15 and riding from 15 to 20.
        /// Every bonus skill must be a key from SkillIds.All, since += on a missing
        /// SortedDictionary key throws KeyNotFoundException.
        /// </summary>
        public static SortedDictionary<string, int> LifeStageSkills(IDictionary<string, string> choices) {
            var reason = LifeStagesReason(choices);
            // Throwing here guarantees that the LifeStageChoice call in the loop never returns
            // null.
            if (reason.Length > 0) throw new ArgumentException(reason, nameof(choices));
            var result = BaseSkills();
            foreach (var stage in LifeStages) {
                foreach (var bonus in LifeStageChoice(stage.Id, choices[stage.Id]).SkillBonuses)
                    result[bonus.Key] += bonus.Value;
            }
            return result;
        }

        // Each stage hands its primary skill's attribute one point (a skill names its
        // governing attribute — Skills.AttributeOf).
        public static SortedDictionary<string, int> LifeStageAttributes(IDictionary<string, string> choices) {
            var reason = LifeStagesReason(choices);
            if (reason.Length > 0) throw new ArgumentException(reason, nameof(choices));
            var result = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Every attribute starts at 1 + AttributePerStage = 2, before the stages add their
            // points.
            foreach (var id in AttributeIds.All) result[id] = 1 + AttributePerStage;
            foreach (var stage in LifeStages) {
                var attribute = Skills.AttributeOf(PrimarySkill(LifeStageChoice(stage.Id, choices[stage.Id])));
                // An empty attribute name from Skills.AttributeOf adds nothing. With five stages
                // an attribute can reach at most 2 + 5 = 7, so the cap of 10 is not reached by
                // this data.
                if (attribute.Length > 0) result[attribute] = Math.Min(10, result[attribute] + 1);
            }
            return result;
        }

        /// <summary>
        /// Gives one focus point per stage to that stage's primary skill, so the values always
        /// total the stage count. Only skills that were primary somewhere appear. If medicine is
        /// primary in both adolescence and youth, it gets 2.
        /// </summary>
        public static SortedDictionary<string, int> LifeStageFocus(IDictionary<string, string> choices) {
            var reason = LifeStagesReason(choices);
            if (reason.Length > 0) throw new ArgumentException(reason, nameof(choices));
            var result = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var stage in LifeStages) {
                var skill = PrimarySkill(LifeStageChoice(stage.Id, choices[stage.Id]));
                // A skill that is not yet present counts as 0 before the stage's point is added.
                int value; result[skill] = (result.TryGetValue(skill, out value) ? value : 0) + 1;
            }
            return result;
        }

        /// <summary>
        /// Checks in order: the life story, then the age, then each placed entry, then the total. A
        /// null placement means nothing has been placed yet, which is valid. The first bad entry
        /// returns at once, so with several problems the message depends on the dictionary's
        /// enumeration order.
        /// </summary>
        public static string FocusReason(IDictionary<string, string> choices, int age, IDictionary<string, int> placed) {
            var reason = LifeStagesReason(choices);
            if (reason.Length > 0) return reason;
            if (StartingAge(age) == null) return "Choose your starting age.";
            if (placed == null) return "";
            // Summed as long so that many large placed values cannot wrap past int before being
            // compared with the pool.
            long total = 0;
            var stageFocus = LifeStageFocus(choices);
            foreach (var item in placed) {
                if (!SkillIds.All.Contains(item.Key)) return "Focus was placed in an unknown skill.";
                if (item.Value < 0) return "Focus cannot be negative.";
                int existing;
                var focus = (stageFocus.TryGetValue(item.Key, out existing) ? existing : 0) + item.Value;
                // The cap applies to stage focus plus placed focus. With medicine at 2 from the
                // stages, placing 3 gives 5 and passes, while placing 4 gives 6 and is rejected.
                if (focus > 5) return "A skill can hold at most " + 5 + " focus points.";
                total += item.Value;
            }
            var pool = FreeFocusPool(age);
            // Only placed points count against the pool; stage focus is free. At age 30 the pool
            // is the level-1 grant plus 2.
            return total <= pool ? "" : "You can place at most " + pool + " focus points at this age.";
        }

        /// <summary>
        /// unitPieces maps unit ids to piece ids. The method keeps pieces only from units of the
        /// given culture that exist in content, skips null lists and anything Wardrobe.IsPieceId
        /// rejects, and de-duplicates through the ordinal sorted set. Any null or empty argument
        /// yields an empty set.
        /// </summary>
        public static SortedSet<string> CultureClothing(ContentDatabase content, IDictionary<string, List<string>> unitPieces, string cultureId) {
            var result = new SortedSet<string>(StringComparer.Ordinal);
            if (content == null || unitPieces == null || string.IsNullOrEmpty(cultureId)) return result;
            foreach (var entry in unitPieces) {
                var unit = content.Units.Get(entry.Key);
                if (unit == null || unit.Culture != cultureId || entry.Value == null) continue;
                foreach (var piece in entry.Value)
                    if (Wardrobe.IsPieceId(piece)) result.Add(piece);
            }
            return result;
        }

        // The explicit, persistent baseline; every campaign choice deliberately adds.
        static SortedDictionary<string, int> BaseSkills() {
            var result = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Riding starts at 15 and every other skill at 5. Both derivation paths add their
            // bonuses on top of this.
            foreach (var id in SkillIds.All) result[id] = id == "riding" ? 15 : 5;
            return result;
        }

        /// <summary>
        /// The parameter name reported is kind + "Id", for example "backgroundId", which matches
        /// StartingSkills' parameter names.
        /// </summary>
        static CharacterChoiceDef RequireChoice(List<CharacterChoiceDef> choices, string id, string kind) {
            var choice = choices.FirstOrDefault(candidate => candidate.Id == id);
            // A missing choice is a checked, typed rejection — never a
            // NullReferenceException or a silent fallthrough.
            if (choice == null) throw new ArgumentException("Choose a valid " + kind + ".", kind + "Id");
            return choice;
        }
        /// <summary>
        /// Fills the SkillBonuses the new object already holds through a nested index initializer
        /// rather than assigning a new collection.
        /// </summary>
        static CharacterChoiceDef Choice(string id, string name, string description, string firstSkill, int firstBonus, string secondSkill, int secondBonus) =>
            new CharacterChoiceDef { Id = id, Name = name, Description = description, SkillBonuses = { [firstSkill] = firstBonus, [secondSkill] = secondBonus } };

        /// <summary>
        /// Accepts only '#' followed by six lowercase hex digits. "#d9a441" passes, while "#D9A441"
        /// (uppercase) and "#d9a44" (too short) fail.
        /// </summary>
        public static bool IsBannerColor(string color) {
            if (color == null || color.Length != 7 || color[0] != '#') return false;
            for (int index = 1; index < 7; index++) {
                var digit = color[index];
                if ((digit < '0' || digit > '9') && (digit < 'a' || digit > 'f')) return false;
            }
            return true;
        }
        /// <summary>
        /// Also accepts null or empty, so an emblem may have no colour; any other value must be a
        /// banner colour.
        /// </summary>
        public static bool IsEmblemColor(string color) => string.IsNullOrEmpty(color) || IsBannerColor(color);
        /// <summary>
        /// All three ids are resolved before any sum is made, so one invalid id throws without
        /// partial results. For example, "background.retainer", "training.command" and
        /// "trait.brave" give leadership 5 + 10 + 10 + 5 = 30, and stewardship, tactics and
        /// scouting 10 each.
        /// </summary>
        public static SortedDictionary<string, int> StartingSkills(string backgroundId, string trainingId, string traitId) {
            var background = RequireChoice(Backgrounds, backgroundId, "background");
            var training = RequireChoice(Trainings, trainingId, "training");
            var trait = RequireChoice(Traits, traitId, "trait");
            var result = BaseSkills();
            foreach (var choice in new[] { background, training, trait })
                foreach (var bonus in choice.SkillBonuses) result[bonus.Key] += bonus.Value;
            return result;
        }

        /// <summary>
        /// Returns an empty list for a null or unknown culture or a null start. Commander starts
        /// allow tiers 1 to 4 and other kinds tiers 1 to 2. Only unmounted infantry, ranged or
        /// support units with a TabsUnitId qualify, ordered by role enum value, then tier, then
        /// ordinal id.
        /// </summary>
        public static List<UnitDef> Archetypes(ContentDatabase content, string cultureId, PlayerStartDef start) {
            if (content == null || start == null || string.IsNullOrEmpty(cultureId) || !content.Cultures.Contains(cultureId)) return new List<UnitDef>();
            var maximumTier = start.Kind == StartKind.Commander ? 4 : 2;
            return content.Units
                .Where(unit => unit.Culture == cultureId && unit.Tier >= 1
                               && unit.Tier <= maximumTier && !unit.Mounted
                               && !string.IsNullOrEmpty(unit.TabsUnitId)
                               && (unit.Role == TroopRole.Infantry || unit.Role == TroopRole.Ranged || unit.Role == TroopRole.Support))
                .OrderBy(unit => unit.Role).ThenBy(unit => unit.Tier).ThenBy(unit => unit.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Uses the start's authored HeroUnit only when it passes the Archetypes filter. Otherwise
        /// it prefers infantry, then the highest tier, then the lowest ordinal id. A commander
        /// start with infantry at tiers 2 and 4 gets the tier-4 unit, and no candidates gives "".
        /// </summary>
        public static string DefaultArchetype(ContentDatabase content, string cultureId, PlayerStartDef start) {
            var candidates = Archetypes(content, cultureId, start);
            // The null-conditional covers a null start, although Archetypes already returns no
            // candidates in that case.
            var authored = candidates.FirstOrDefault(unit => unit.Id == start?.HeroUnit);
            if (authored != null) return authored.Id;
            return candidates.OrderBy(unit => unit.Role == TroopRole.Infantry ? 0 : 1)
                .ThenByDescending(unit => unit.Tier).ThenBy(unit => unit.Id, StringComparer.Ordinal).FirstOrDefault()?.Id ?? "";
        }
    }
}
