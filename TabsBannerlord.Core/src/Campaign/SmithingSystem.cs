/*
 * Runs the smithy side of the campaign: refining, smelting, forging, renaming forged weapons and
 * filling towns' crafting orders. All of it keeps its data in State.Smithing, and
 * EnsureSmithingFields must run before the rest relies on those collections. Each player command
 * has a matching Reason method that returns an empty string when the action is allowed, or a
 * message saying why not. The command calls it first, then changes materials, stamina, research
 * and gold, and calls State.Touch. HourlySmithing restores stamina for heroes in a settlement, and
 * DailySmithingOrders refreshes each town's six order slots from the "smithing.orders" random
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Refining, smelting, forging and crafting orders at a town's smithy.
    /// Parts are learned through research earned by smelting and forging.
    /// Orders are posted by the town's notable and visiting lords, each
    /// asking for one specific weapon design.
    /// </summary>
    internal sealed class SmithingSystem
    {
        /// <summary>
        /// Host campaign, used for helpers outside smithing such as perks, cargo and equipment
        /// counts, skill experience and relations.
        /// </summary>
        private readonly Campaign C;
        internal SmithingSystem(Campaign host) { C = host; }
        /// <summary>
        /// Reads C.State on each access instead of holding its own reference.
        /// </summary>
        private CampaignState State => C.State;

        // --- fields and migration ----------------------------------------

        /// <summary>State written before smithing is present. Only what's
        /// still missing is filled in, so an old save keeps its parts,
        /// stamina, weapons and orders.</summary>
        public void EnsureSmithingFields()
        {
            // Set whenever a field is created or filled in, so State.Touch is called only when
            // this method actually altered the state.
            bool changed = false;
            if (State.Smithing == null)
            {
                State.Smithing = new SmithingState();
                changed = true;
            }
            SmithingState s = State.Smithing;
            // Every collection uses ordinal comparison and sorted containers, so iteration order
            // does not depend on culture and is the same on every load.
            if (s.Stamina == null) { s.Stamina = new SortedDictionary<string, double>(StringComparer.Ordinal); changed = true; }
            if (s.UnlockedParts == null) { s.UnlockedParts = new SortedSet<string>(StringComparer.Ordinal); changed = true; }
            if (s.Research == null) { s.Research = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }
            if (s.Weapons == null) { s.Weapons = new SortedDictionary<string, CraftedWeaponState>(StringComparer.Ordinal); changed = true; }
            if (s.Orders == null) { s.Orders = new List<CraftingOrderState>(); changed = true; }

            // The flag makes the default parts a one-time grant, done the first time smithing
            // state exists.
            if (!s.PartsInitialized)
            {
                foreach (SmithingPartDef part in Smithing.Parts.Where(p => p.GivenByDefault))
                    s.UnlockedParts.Add(part.Id);
                s.PartsInitialized = true;
                changed = true;
            }

            // A class with no known part yet gets its default parts, so a
            // class added after the save was made can still be used.
            foreach (WeaponClassDef def in Smithing.Classes)
            {
                // A class counts as known once any of its parts is unlocked; only classes with
                // none get their GivenByDefault parts.
                if (Smithing.Parts.Any(p => p.Class == def.Class && s.UnlockedParts.Contains(p.Id)))
                    continue;
                foreach (SmithingPartDef part in Smithing.Parts.Where(p => p.Class == def.Class && p.GivenByDefault))
                    s.UnlockedParts.Add(part.Id);
                changed = true;
            }

            // Orders are seeded once: each smithy town tries slots 0 to 5, and a slot stays empty
            // when CreateOrder finds no buyer and returns null.
            if (!s.OrdersInitialized)
            {
                RandomStream rng = State.Random.Get("smithing.orders");
                foreach (Settlement town in SmithyTowns())
                for (int slot = 0; slot < 6; slot++)
                {
                    CraftingOrderState order = CreateOrder(town, slot, rng);
                    if (order != null) s.Orders.Add(order);
                }
                s.OrdersInitialized = true;
                // Recording today stops DailySmithingOrders from rolling replacements again on the
                // day the orders were seeded.
                s.LastOrderDay = State.Clock.Day;
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>Towns that post crafting orders, in id order.</summary>
        internal IEnumerable<Settlement> SmithyTowns()
        {
            // Sorting by id gives a fixed town order, so draws from the shared random stream land
            // on the same towns in the same sequence.
            return State.Settlements.Where(x => x.Type == SettlementType.Town).OrderBy(x => x.Id, StringComparer.Ordinal);
        }

        // --- heroes and stamina ------------------------------------------

        /// <summary>You and any companion present in your party.</summary>
        public IEnumerable<Hero> PartySmiths()
        {
            Party party = State.PlayerParty;
            // With no player party there are no smiths, and the sequence is empty.
            if (party == null) yield break;
            foreach (string heroId in party.Troops.Heroes)
            {
                Hero hero = State.Heroes.Get(heroId);
                // Heroes that are missing, inactive or not physically present with the party are
                // skipped.
                if (hero == null || hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, hero)) continue;
                // Only the player hero or a companion the player owns can smith.
                if (hero.Id == State.PlayerHeroId || C.IsOwnedCompanion(hero)) yield return hero;
            }
        }

        /// <summary>
        /// True only when the hero lists the perk, the perk definition exists, the hero's skill
        /// reaches its RequiredSkill, and the hero holds exactly one perk from that perk's group.
        /// </summary>
        public bool HasHeroPerk(Hero hero, string perkId)
        {
            if (hero?.Perks == null || !hero.Perks.Contains(perkId)) return false;
            HeroPerkDef perk = HeroPerks.All.FirstOrDefault(p => p.Id == perkId);
            // The group count means that holding two perks from the same group makes HasHeroPerk
            // false for both of them.
            return perk != null && hero.Skill(perk.Skill) >= perk.RequiredSkill
                && HeroPerks.All.Count(p => p.Group == perk.Group && hero.Perks.Contains(p.Id)) == 1;
        }

        /// <summary>Maximum from skill, raised by the smith's stamina perk
        /// (0.1 = +10%).</summary>
        public double SmithingMaxStamina(Hero hero)
        {
            // The base maximum comes from smithing skill, then is multiplied by 1 plus the perk
            // bonus, with a negative bonus treated as 0, and rounded. Example: base 120 with a 0.1
            // bonus gives 132. A null hero uses skill 0.
            return Math.Round(Smithing.MaximumStamina(hero?.Skill("smithing") ?? 0) * (1 + Math.Max(0.0, C.PersonalPerk(hero, PerkEffect.SmithStamina, null))));
        }

        public double SmithingStamina(Hero hero)
        {
            // A null hero has no stamina.
            if (hero == null) return 0;
            double max = SmithingMaxStamina(hero);
            // No stored entry means the hero is at full stamina. A stored value is clamped to
            // 0..max, so a lower maximum also caps what was saved.
            return State.Smithing?.Stamina != null && State.Smithing.Stamina.TryGetValue(hero.Id, out double value)
                ? Math.Max(0, Math.Min(max, value)) : max;
        }

        internal void SpendStamina(Hero hero, double amount)
        {
            // Stamina never goes below 0 and is stored rounded to three decimals. This needs
            // State.Smithing and its Stamina dictionary to exist.
            double amount1 = Math.Max(0, SmithingStamina(hero) - amount);
            State.Smithing.Stamina[hero.Id] = Math.Round(amount1, 3);
        }

        internal bool InSettlement(Hero hero)
        {
            // Heroes that are dead or otherwise not Active are never in a settlement.
            if (hero == null || hero.State != HeroState.Active) return false;
            if (!string.IsNullOrEmpty(hero.PartyId))
            {
                Party party = State.Parties.Get(hero.PartyId);
                // A hero in a party counts only when that party is in the InSettlement state and
                // names the settlement it is in.
                return party != null && party.State == PartyState.InSettlement && !String.IsNullOrEmpty(party.CurrentSettlementId);
            }
            // A hero with no party counts when their own SettlementId is set.
            return !String.IsNullOrEmpty(hero.SettlementId);
        }

        internal void HourlySmithing()
        {
            // Only heroes with a stored entry are below full, so an empty dictionary means nobody
            // needs recovery.
            if (State.Smithing?.Stamina == null || State.Smithing.Stamina.Count == 0) return;
            // Keys are copied to a list because the loop removes and overwrites entries while it
            // walks them.
            foreach (string heroId in State.Smithing.Stamina.Keys.ToList())
            {
                Hero hero = State.Heroes.Get(heroId);
                // Entries for unknown or dead heroes are dropped from the save.
                if (hero == null || hero.State == HeroState.Dead) { State.Smithing.Stamina.Remove(heroId); continue; }
                // Stamina only recovers while in a settlement; heroes elsewhere keep their current
                // value.
                if (!InSettlement(hero)) continue;

                double max = SmithingMaxStamina(hero);
                // The hourly gain is the skill-based rate times 1 plus the recovery perk bonus,
                // with a negative bonus treated as 0, capped at the maximum. Example: 40 stored,
                // rate 5, bonus 0.2 gives 46.
                double amount = Math.Min(max, SmithingStamina(hero)
                    + Smithing.StaminaPerHour(hero.Skill("smithing"))
                    * (1 + Math.Max(0.0, C.PersonalPerk(hero, PerkEffect.SmithRecovery, null))));
                // Back at full it isn't worth keeping in the save.
                if (amount >= max - 1e-9) State.Smithing.Stamina.Remove(heroId);
                else State.Smithing.Stamina[heroId] = Math.Round(amount, 3);
            }
        }

        public string SmithyReason()
        {
            // Checks run in a fixed order (disguise, then the general equipment-command block,
            // then location), and the first non-empty reason wins.
            string reason = C.DisguiseBlockReason();
            if (reason.Length > 0) return reason;
            reason = C.EquipmentCommandReason();
            if (reason.Length > 0) return reason;
            Settlement town = C.CurrentSettlement();
            Party party = State.PlayerParty;
            // The party must be at a town it may enter and stand within 0.01 of the town's
            // position.
            if (town == null || town.Type != SettlementType.Town || !C.CanEnter(party, town) || Vec2.Distance(party.Position, town.Position) > 0.01)
                return "Find a friendly town's smithy.";
            return "";
        }

        public string SmithReason(string heroId)
        {
            string reason = SmithyReason();
            if (reason.Length > 0) return reason;
            // A null id is turned into "" before the lookup.
            Hero hero = State.Heroes.Get(heroId ?? "");
            // Uses the same presence and ownership rules as PartySmiths, so only you or an owned,
            // present companion may work.
            if (hero == null || !PartySmiths().Contains(hero)) return "Pick yourself or a companion with you.";
            return "";
        }

        // --- materials ---------------------------------------------------

        public int MaterialCount(Party party, SmithingMaterial m)
        {
            // Cargo materials live in party.Cargo; all others are counted as items in
            // party.Equipment.
            if (!Smithing.IsCargoMaterial(m)) return C.EquipmentCount(party, Smithing.MaterialItemId(m));
            return C.CargoCount(party, Smithing.MaterialItemId(m));
        }

        /// <summary>Weight of one unit going in or coming out.</summary>
        internal static double MaterialUnitWeight(SmithingMaterial m)
        {
            // Non-cargo materials weigh a fixed 0.5 per unit. Cargo materials take the weight of
            // the trade good with the same item id, and First throws if no such good exists.
            if (!Smithing.IsCargoMaterial(m)) return 0.5;
            return TradeGoods.All.First(g => g.Id == Smithing.MaterialItemId(m)).Weight;
        }

        internal void AddMaterial(Party party, SmithingMaterial m, int delta)
        {
            string id = Smithing.MaterialItemId(m);
            // Picks the same stack that MaterialCount reads from, so counts and updates stay
            // consistent.
            SortedDictionary<string, int> stack = Smithing.IsCargoMaterial(m) ? party.Cargo : party.Equipment;
            int count = (Smithing.IsCargoMaterial(m) ? C.CargoCount(party, id) : C.EquipmentCount(party, id)) + delta;
            // A total of zero or less removes the key instead of storing a zero or negative count.
            // Example: 3 charcoal with delta -3 removes the entry.
            if (count <= 0) stack.Remove(id);
            else stack[id] = count;
        }

        internal string MaterialsReason(Party party, SortedDictionary<SmithingMaterial, int> cost)
        {
            // The cost is walked in material key order, and the message names the first shortfall
            // only. Zero or negative amounts are never checked.
            foreach (KeyValuePair<SmithingMaterial, int> input in cost)
            {
                if (input.Value > 0 && MaterialCount(party, input.Key) < input.Value)
                    return "You need " + input.Value + " " + Smithing.MaterialName(input.Key).ToLowerInvariant()
                        + " (you have " + MaterialCount(party, input.Key) + ").";
            }
            return "";
        }

        internal string GainReason(Party party, SortedDictionary<SmithingMaterial, int> gain, double extraWeight)
        {
            // extraWeight may be negative, crediting the weight of whatever the action consumes,
            // so only the net gain must fit. Example: inputs weighing 2 and outputs weighing 1.5
            // give -0.5, which always passes the weight check.
            double weight = extraWeight;
            foreach (KeyValuePair<SmithingMaterial, int> output in gain)
            {
                weight += output.Value * MaterialUnitWeight(output.Key);
                // Equipment-held materials are capped at 999 per stack. Cargo materials are
                // limited only by weight.
                if (!Smithing.IsCargoMaterial(output.Key) && output.Value > 0 && MaterialCount(party, output.Key) + output.Value > 999)
                    return "You can't carry any more " + Smithing.MaterialName(output.Key).ToLowerInvariant() + ".";
            }
            // The capacity check is skipped when the net weight is not positive, and a 1e-9
            // tolerance absorbs rounding.
            if (weight > 0 && C.CargoWeight(party) + weight > C.CargoCapacity(party) + 1e-9) return "No room for it.";
            return "";
        }

        // --- refining ----------------------------------------------------

        public IEnumerable<RefiningRecipe> KnownRecipes(Hero smith)
        {
            // Lists recipes needing no perk or whose perk the smith holds, each already adjusted
            // by EffectiveRecipe for the smith's other perks.
            return Smithing.Recipes
                .Where(r => r.RequiredPerk.Length == 0 || HasHeroPerk(smith, r.RequiredPerk))
                .Select(r => Smithing.EffectiveRecipe(r, perk => HasHeroPerk(smith, perk)));
        }

        public string RefineReason(string heroId, string recipeId)
        {
            string reason = SmithReason(heroId);
            if (reason.Length > 0) return reason;
            Hero hero = State.Heroes.Require(heroId);
            RefiningRecipe def = Smithing.Recipes.FirstOrDefault(r => r.Id == recipeId);
            if (def == null) return "Unknown recipe.";
            // Checked against the unadjusted definition, since the required perk belongs to the
            // recipe itself.
            if (def.RequiredPerk.Length > 0 && !HasHeroPerk(hero, def.RequiredPerk))
                return "Requires the " + HeroPerks.All.First(p => p.Id == def.RequiredPerk).Name + " perk.";
            // The perk-adjusted inputs and outputs are what the material and weight checks below
            // use.
            RefiningRecipe recipe = Smithing.EffectiveRecipe(def, perk => HasHeroPerk(hero, perk));

            // The practical refiner perk changes the stamina cost. The 1e-9 slack keeps a stored
            // value rounded to three decimals from failing an exact match.
            double stamina = Smithing.RefineStamina(HasHeroPerk(hero, "perk.smith.practical_refiner"));
            if (SmithingStamina(hero) + 1e-9 < stamina)
                return hero.Name + " is too tired (" + Math.Floor(SmithingStamina(hero)) + " / " + stamina + " stamina). Rest in a settlement.";

            Party party = State.PlayerParty;
            reason = MaterialsReason(party, recipe.Inputs);
            if (reason.Length > 0) return reason;
            // The inputs' weight goes in as a negative extra, so GainReason judges the net change.
            double extra = recipe.Inputs.Sum(i => i.Value * MaterialUnitWeight(i.Key));
            return GainReason(party, recipe.Outputs, -extra);
        }

        public CommandResult Refine(string heroId, string recipeId)
        {
            string reason = RefineReason(heroId, recipeId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            // The reason method returns only text, so the effective recipe is rebuilt here with
            // the same perk check.
            RefiningRecipe recipe = Smithing.EffectiveRecipe(Smithing.Recipes.First(r => r.Id == recipeId),
                perk => HasHeroPerk(hero, perk));
            Party party = State.PlayerParty;
            // Inputs are taken before outputs are added; both go through AddMaterial, so emptied
            // stacks are removed.
            foreach (KeyValuePair<SmithingMaterial, int> input in recipe.Inputs) AddMaterial(party, input.Key, -input.Value);
            foreach (KeyValuePair<SmithingMaterial, int> output in recipe.Outputs) AddMaterial(party, output.Key, output.Value);
            SpendStamina(hero, Smithing.RefineStamina(HasHeroPerk(hero, "perk.smith.practical_refiner")));
            C.GrantSkillExperience(hero, "smithing", Smithing.RefiningXp(recipe), true);
            // Outputs are listed in descending material order and joined with "and", for example
            // "2 iron and 1 charcoal".
            string message = hero.Name + " made " + String.Join(" and ",
                recipe.Outputs.OrderByDescending(o => o.Key).Select(o => o.Value + " " + Smithing.MaterialName(o.Key).ToLowerInvariant())) + ".";
            State.Touch();
            return CommandResult.Success(message);
        }

        // --- smelting ----------------------------------------------------

        internal bool SmeltingYield(string itemId, out WeaponClass taught,
            out SortedDictionary<SmithingMaterial, int> yield, out long value)
        {
            // The out values are set before any return, so a false result still leaves defined
            // values; taught means nothing then.
            taught = WeaponClass.OneHandedSword;
            yield = null;
            value = 0;
            OwnedItemInfo item = TabsBannerlord.Core.State.OwnedItems.Resolve(State, itemId);
            // A forged weapon yields materials from its own parts, teaches its own class, and
            // gives its stored value for experience and research.
            if (item != null && item.Kind == OwnedItemKind.CraftedWeapon)
            {
                taught = item.Crafted.Class;
                yield = Smithing.SmeltingYield(item.Crafted.Parts);
                value = item.Crafted.Value;
                return true;
            }
            // Outfitter kits and shields are smeltable only when Smithing.KitSmelting recognises
            // the item id and fills in class and yield. Their value is the item price.
            if (item != null && (item.Kind == OwnedItemKind.WeaponKit || item.Kind == OwnedItemKind.Shield)
                && Smithing.KitSmelting(itemId, out taught, out yield))
            {
                value = item.Price;
                return true;
            }
            return false;
        }

        public SortedDictionary<SmithingMaterial, int> SmeltingPreview(string itemId)
        {
            SortedDictionary<SmithingMaterial, int> yield;
            WeaponClass taught; long value;
            // An item that can't be smelted previews as an empty yield rather than null.
            return SmeltingYield(itemId, out taught, out yield, out value) ? yield : new SortedDictionary<SmithingMaterial, int>();
        }

        public bool CanSmelt(string itemId)
        {
            WeaponClass taught; SortedDictionary<SmithingMaterial, int> yield; long value;
            return SmeltingYield(itemId, out taught, out yield, out value);
        }

        public string SmeltReason(string heroId, string itemId)
        {
            string reason = SmithReason(heroId);
            if (reason.Length > 0) return reason;
            Hero hero = State.Heroes.Require(heroId);
            Party party = State.PlayerParty;
            SortedDictionary<SmithingMaterial, int> yield; WeaponClass taught; long value;
            // Smeltability is checked before ownership, so an unknown item gets the explanation
            // about which items can be smelted.
            if (!SmeltingYield(itemId, out taught, out yield, out value))
                return "Only forged items and the outfitter's swords, clubs, axes, javelins, bows and shields can be smelted.";
            // Only copies counted in the party's equipment (the bag) can be smelted, not items
            // worn by anyone.
            if (C.EquipmentCount(party, itemId) < 1) return "You can only smelt weapons in the bag.";
            double stamina = Smithing.SmeltStamina(HasHeroPerk(hero, "perk.smith.practical_smelter"));
            if (SmithingStamina(hero) + 1e-9 < stamina)
                return hero.Name + " is too tired (" + Math.Floor(SmithingStamina(hero)) + " / " + stamina + " stamina). Rest in a settlement.";
            // The generic shortage message is replaced with a fixed line about charcoal.
            reason = MaterialsReason(party, new SortedDictionary<SmithingMaterial, int> { [SmithingMaterial.Charcoal] = 1 });
            if (reason.Length > 0) return "Smelting needs one charcoal.";
            OwnedItemInfo item = TabsBannerlord.Core.State.OwnedItems.Resolve(State, itemId);
            // Net weight credits the smelted item's weight and 0.5 for the spent charcoal before
            // the yield is added.
            return GainReason(party, yield, -item.Weight - 0.5);
        }

        public CommandResult Smelt(string heroId, string itemId)
        {
            string reason = SmeltReason(heroId, itemId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            Party party = State.PlayerParty;
            OwnedItemInfo item = TabsBannerlord.Core.State.OwnedItems.Resolve(State, itemId);
            WeaponClass taught; SortedDictionary<SmithingMaterial, int> yield; long value;
            // Already validated by SmeltReason, so the bool result is not checked again.
            SmeltingYield(itemId, out taught, out yield, out value);
            // One copy leaves the bag. A forged weapon's record is also deleted, so its id no
            // longer resolves.
            Campaign.SetEquipmentCount(party.Equipment, itemId, C.EquipmentCount(party, itemId) - 1);
            if (item.Kind == OwnedItemKind.CraftedWeapon) State.Smithing.Weapons.Remove(itemId);
            AddMaterial(party, SmithingMaterial.Charcoal, -1);
            foreach (KeyValuePair<SmithingMaterial, int> output in yield) AddMaterial(party, output.Key, output.Value);
            SpendStamina(hero, Smithing.SmeltStamina(HasHeroPerk(hero, "perk.smith.practical_smelter")));
            C.GrantSkillExperience(hero, "smithing", Smithing.SmeltingXp(value), true);
            // Smelting earns research toward the class the item teaches, scaled by its value; the
            // curious smelter perk changes the amount.
            List<string> learned = AddResearch(taught, Smithing.SmeltingResearch(value, HasHeroPerk(hero, "perk.smith.curious_smelter")));
            // Reports "nothing usable" for an empty yield, and adds any parts the research
            // unlocked.
            string message = hero.Name + " smelted " + item.Name + " into "
                + (yield.Count == 0 ? "nothing usable" : String.Join(", ", yield.OrderByDescending(m => m.Key)
                    .Select(m => m.Value + " " + Smithing.MaterialName(m.Key).ToLowerInvariant()))) + "."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + String.Join(", ", learned) + "." : "");
            State.AddLog(LogCategory.Economy, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        // --- knowledge ----------------------------------------------------

        public bool PartUnlocked(string partId)
        {
            // False when smithing state or its unlocked set is missing.
            return State.Smithing?.UnlockedParts?.Contains(partId) ?? false;
        }

        /// <summary>Research points a class has saved toward its next
        /// part; 0 when none are stored.</summary>
        public int ResearchPoints(WeaponClass c)
        {
            // Research is stored under Smithing.ClassKey, not the enum value.
            return State.Smithing?.Research != null && State.Smithing.Research.TryGetValue(Smithing.ClassKey(c), out int points) ? points : 0;
        }

        public int ResearchNeeded(WeaponClass c)
        {
            List<SmithingPartDef> parts = Smithing.Parts.Where(p => p.Class == c).ToList();
            int unlocked = parts.Count(p => PartUnlocked(p.Id));
            // Returns the cost of the next part for the class, or 0 once every part of it is
            // known.
            return unlocked < parts.Count ? Smithing.ResearchForNextPart(parts.Count, unlocked) : 0;
        }

        /// <summary>Adds research to a class, unlocking, as the total
        /// crosses each milestone, one random part of the lowest tier still
        /// locked. Returns the names taught this time.</summary>
        internal List<string> AddResearch(WeaponClass c, int points)
        {
            List<string> taught = new List<string>();
            // Zero or negative points change nothing and teach nothing.
            if (points <= 0) return taught;
            SmithingState s = State.Smithing;
            string key = Smithing.ClassKey(c);
            // Summed as a long so saved points plus a large award can't overflow int.
            long total = (long)ResearchPoints(c) + points;
            // Uses the "smithing" stream, separate from the one orders use.
            RandomStream rng = State.Random.Get("smithing");
            List<SmithingPartDef> parts = Smithing.Parts.Where(p => p.Class == c).ToList();
            // Several parts can unlock in one call. Each pass pays for one part at the price for
            // the current number unlocked. Example: 70 stored plus 50 against a 100 cost unlocks
            // one part and leaves 20, unless the next part also costs 20 or less.
            while (true)
            {
                List<SmithingPartDef> locked = parts.Where(p => !s.UnlockedParts.Contains(p.Id)).ToList();
                // Once the class is fully learned, leftover points are discarded.
                if (locked.Count == 0) { total = 0; break; }
                int needed = Smithing.ResearchForNextPart(parts.Count, parts.Count - locked.Count);
                if (total < needed) break;
                total -= needed;
                // Only parts of the lowest tier still locked are eligible, so tiers unlock in
                // order.
                int tier = locked.Min(p => p.Tier);
                // Sorted by id so the random index picks the same part for the same stream state.
                List<SmithingPartDef> roll = locked.Where(p => p.Tier == tier).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                SmithingPartDef pick = roll[rng.Range(0, roll.Count)];
                s.UnlockedParts.Add(pick.Id);
                taught.Add(pick.Name);
            }
            // An empty pool deletes the key, and a stored total is capped at int.MaxValue.
            if (total <= 0) s.Research.Remove(key);
            else s.Research[key] = (int)Math.Min(int.MaxValue, total);
            return taught;
        }

        internal static List<string> NormaliseParts(IList<string> parts)
        {
            // Always returns exactly four entries: nulls become "", missing slots are padded with
            // "", and extra entries are dropped. Example: ["a", null] becomes ["a", "", "", ""].
            return Enumerable.Range(0, 4).Select(i => parts != null && i < parts.Count ? parts[i] ?? "" : "").ToList();
        }

        /// <summary>The whole design, gated: a part you don't know yet makes
        /// the preview say why, since the forge can't build around
        /// specifications it hasn't been taught.</summary>
        public WeaponDesignPreview PreviewWeapon(string heroId, WeaponClass c, IList<string> partIds, bool forOrder = false)
        {
            // The structural check runs first; an invalid design returns with only a reason and no
            // stats.
            WeaponDesignPreview preview = new WeaponDesignPreview { Reason = Smithing.DesignReason(c, NormaliseParts(partIds)) };
            if (!preview.Ok) return preview;
            List<string> parts = NormaliseParts(partIds);
            // The hero may be missing. Stats are still filled, because HasHeroPerk returns false
            // for null and the skill falls back to 0.
            Hero hero = State.Heroes.Get(heroId ?? "");

            // Numbers are filled before the remaining gates, so a blocked preview still shows the
            // weapon's stats, cost and stamina.
            preview.Stats = Smithing.Stats(c, parts);
            preview.Difficulty = Smithing.Difficulty(parts);
            preview.TierScore = Smithing.TierScore(c, preview.Stats, parts);
            preview.Tier = Smithing.WeaponTier(preview.TierScore);
            preview.Value = Smithing.Value(c, preview.TierScore, WeaponQuality.Common);
            preview.Cost = Smithing.CraftingCost(parts);
            preview.Stamina = Smithing.ForgingStamina(preview.Tier, HasHeroPerk(hero, "perk.smith.practical_smith"));
            preview.Forging = Smithing.Setup(hero?.Skill("smithing") ?? 0, preview.Difficulty,
                Smithing.AveragePartTier(parts), perk => HasHeroPerk(hero, perk));
            preview.DefaultName = Smithing.DefaultName(c, parts);

            // An unknown part is reported before the smithy and smith checks.
            SmithingPartDef unknown = Smithing.DesignParts(parts).FirstOrDefault(p => !PartUnlocked(p.Id));
            if (unknown != null) { preview.Reason = "You have not learned " + unknown.Name + " yet."; return preview; }
            preview.Reason = SmithReason(heroId);
            if (!preview.Ok) return preview;
            // SmithReason has passed, so the hero exists here and the stamina message can use its
            // name.
            if (SmithingStamina(hero) + 1e-9 < preview.Stamina)
            {
                preview.Reason = hero.Name + " is too tired (" + Math.Floor(SmithingStamina(hero))
                    + " / " + preview.Stamina + " stamina). Rest in a settlement.";
                return preview;
            }
            Party party = State.PlayerParty;
            preview.Reason = MaterialsReason(party, preview.Cost);
            if (!preview.Ok) return preview;
            // An order weapon is handed to the buyer, not carried, so its weight is not checked.
            if (!forOrder)
            {
                // The materials used up are credited against the weapon's weight, and only a
                // positive net gain has to fit.
                double salvage = preview.Cost.Sum(m => m.Value * MaterialUnitWeight(m.Key));
                if (preview.Stats.Weight - salvage > 0 && C.CargoWeight(party) + preview.Stats.Weight - salvage > C.CargoCapacity(party) + 1e-9)
                    preview.Reason = "No room for it.";
            }
            return preview;
        }

        internal static string CleanName(string name, string fallback)
        {
            // Removes control characters and trims. An empty result takes the fallback; otherwise
            // the name is cut to 40 characters and trimmed again. Example: "  Blade\n " becomes
            // "Blade".
            string value = new string((name ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            return value.Length == 0 ? fallback : (value.Length <= 40 ? value : value.Substring(0, 40).Trim());
        }

        /// <summary>Spends the materials and stamina, stamps the weapon with
        /// its maker, craft time and the working quality achieved, and adds
        /// the research it earns. The caller decides where the weapon goes.</summary>
        internal CraftedWeaponState MakeWeapon(Hero hero, WeaponClass c, List<string> parts, string name,
            WeaponDesignPreview preview, bool freeBuild, ForgingWork work, out List<string> learned)
        {
            Party party = State.PlayerParty;
            // No checks are made here; the preview must already be Ok and the work already
            // validated by the caller.
            foreach (KeyValuePair<SmithingMaterial, int> input in preview.Cost) AddMaterial(party, input.Key, -input.Value);
            SpendStamina(hero, preview.Stamina);
            // Quality comes from scoring the work against the forging setup. With no work the cap
            // is AutoQuality, otherwise Ceiling.
            WeaponQuality quality = Smithing.QualityFor(Smithing.WorkScore(work, preview.Forging), work == null ? preview.Forging.AutoQuality : preview.Forging.Ceiling);
            // Ids come from a counter that only increases, so each forged weapon gets a new
            // "crafted.N".
            CraftedWeaponState weapon = new CraftedWeaponState
            {
                Id = "crafted." + (State.Smithing.NextWeaponNumber++).ToString(CultureInfo.InvariantCulture),
                Name = CleanName(name, preview.DefaultName),
                Class = c,
                Parts = parts,
                Quality = quality,
                Stats = Smithing.Finished(preview.Stats, quality, HasHeroPerk(hero, "perk.smith.edge"), HasHeroPerk(hero, "perk.smith.tip")),
                Value = Smithing.Value(c, preview.TierScore, quality),
                Tier = preview.Tier,
                TierScore = Math.Round(preview.TierScore, 4),
                Difficulty = preview.Difficulty,
                CrafterHeroId = hero.Id,
                CraftedMinute = State.Clock.Minute
            };
            // freeBuild is true when forging a free design and false for orders, and
            // ForgingResearch gets it with the weapon's value and the curious smith perk.
            learned = AddResearch(c, Smithing.ForgingResearch(weapon.Value, HasHeroPerk(hero, "perk.smith.curious_smith"), freeBuild));
            return weapon;
        }

        /// <summary>Why a free design can't be forged now, or empty.</summary>
        public string ForgeReason(string heroId, WeaponClass c, IList<string> partIds)
        {
            // This matches the preview's gates. Forge also checks the forging work, so an empty
            // result here doesn't promise Forge will succeed.
            return PreviewWeapon(heroId, c, partIds).Reason;
        }

        public CommandResult Forge(string heroId, WeaponClass c, IList<string> partIds, string name, ForgingWork work = null)
        {
            WeaponDesignPreview preview = PreviewWeapon(heroId, c, partIds);
            if (!preview.Ok) return CommandResult.Fail(preview.Reason);
            // A supplied work sequence must fit the preview's forging setup before anything is
            // spent.
            string workReason = Smithing.WorkReason(work, preview.Forging);
            if (workReason.Length > 0) return CommandResult.Fail(workReason);
            Hero hero = State.Heroes.Require(heroId);
            CraftedWeaponState weapon = MakeWeapon(hero, c, NormaliseParts(partIds), name, preview, true, work, out List<string> learned);
            // The weapon is registered so its id resolves, then placed in the bag as a single
            // copy.
            State.Smithing.Weapons[weapon.Id] = weapon;
            State.PlayerParty.Equipment[weapon.Id] = 1;
            C.GrantSkillExperience(hero, "smithing", Smithing.ForgingXp(weapon.Value), true);
            string message = hero.Name + " forged " + TabsBannerlord.Core.State.OwnedItems.CraftedName(weapon)
                + " (worth " + weapon.Value.ToString("N0") + ")."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + String.Join(", ", learned) + "." : "");
            State.AddLog(LogCategory.Economy, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>Renaming is an equipment change, so it follows the same
        /// rules as other equipment commands.</summary>
        public string RenameReason(string itemId, string name)
        {
            OwnedItemInfo item = TabsBannerlord.Core.State.OwnedItems.Resolve(State, itemId);
            // Only forged weapons have a stored name that can change.
            if (item == null || item.Kind != OwnedItemKind.CraftedWeapon) return "Only forged weapons can be renamed.";
            if (CleanName(name, "").Length == 0) return "Enter a name.";
            // The cleaned name is compared, so a name differing only in spaces or control
            // characters counts as unchanged.
            if (CleanName(name, "") == item.Crafted.Name) return "The weapon already has this name.";
            // Checked last, after the name itself is accepted.
            return C.EquipmentCommandReason();
        }

        public CommandResult RenameCraftedWeapon(string itemId, string name)
        {
            string reason = RenameReason(itemId, name);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            CraftedWeaponState weapon = State.Smithing.Weapons[itemId];
            // RenameReason ensures the cleaned name is non-empty, so the fallback is not used.
            weapon.Name = CleanName(name, weapon.Name);
            State.Touch();
            return CommandResult.Success("Renamed to " + TabsBannerlord.Core.State.OwnedItems.CraftedName(weapon) + ".");
        }

        // --- crafting orders ---------------------------------------------

        public IEnumerable<CraftingOrderState> OrdersAt(string settlementId)
        {
            // Missing smithing state gives an empty list; orders come back in slot order.
            return (State.Smithing?.Orders ?? new List<CraftingOrderState>()).Where(o => o.SettlementId == settlementId).OrderBy(o => o.Slot);
        }

        public CraftingOrderState Order(string orderId)
        {
            return State.Smithing?.Orders?.FirstOrDefault(o => o.Id == orderId);
        }

        internal int BestSmithSkill()
        {
            // The best skill among present smiths; with none, the player hero's skill, or 0.
            return PartySmiths().Select(h => h.Skill("smithing")).DefaultIfEmpty(State.PlayerHero?.Skill("smithing") ?? 0).Max();
        }

        internal CraftingOrderState CreateOrder(Settlement town, int slot, RandomStream rng)
        {
            // The town's notable first, then lords staying in town who are
            // neither bandits nor of the player's clan.
            List<(string kind, string id, string name)> pool = new List<(string, string, string)>();
            NotableState notable = C.SettlementNotable(town.Id);
            // The notable goes into the pool first, then lords in party id order, so the random
            // pick is reproducible.
            if (notable != null) pool.Add(("notable", notable.Id, notable.Name));
            foreach (Party party in State.Parties.Where(p => p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id && p.Kind == PartyKind.Lord).OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                Hero leader = State.Heroes.Get(party.LeaderHeroId);
                Clan clan = State.Clans.Get(leader?.ClanId ?? "");
                // Lords must be active and belong to a clan that is neither bandit nor the
                // player's.
                if (leader != null && leader.State == HeroState.Active && clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId)
                    pool.Add(("lord", leader.Id, leader.Name));
            }
            // With no buyer in town, the slot gets no order.
            if (pool.Count == 0) return null;
            var buyer = pool[rng.Range(0, pool.Count)];

            // Low slots draw from fixed skill bands; the rest follow the
            // party's best smith. Prosperous towns ask a little more.
            int skill = slot < Smithing.OrderBandLow.Length ? Smithing.OrderBandLow[slot] + rng.Range(0, 40) : Math.Max(10, BestSmithSkill());
            // Adds one point per 500 prosperity, rounded, with the total capped at 300. Example:
            // prosperity 4200 gives 8.4, rounded to 8.
            skill = Math.Min(300, skill + (int)Math.Round(Math.Max(0, town.Prosperity) / 500));

            // Part tier follows the skill; the grip keeps it, the other
            // slots may vary by one.
            int tier = Math.Max(1, Math.Min(5, (int)Math.Round(skill / 50.0)));
            // The class is drawn as an enum index from 0 to Classes.Count minus 1.
            WeaponClass weaponClass = (WeaponClass)rng.Range(0, Smithing.Classes.Count);
            WeaponClassDef def = Smithing.ClassDef(weaponClass);
            List<string> design = new List<string> { "", "", "", "" };
            foreach (PartSlot slotKind in def.Slots)
            {
                // The handle uses the base tier; every other slot shifts it by -1, 0 or +1 and is
                // clamped back to 1 to 5.
                int partTier = slotKind == PartSlot.Handle ? tier : Math.Max(1, Math.Min(5, tier + rng.Range(-1, 2)));
                List<SmithingPartDef> options = Smithing.PartsFor(weaponClass, slotKind).Where(p => p.Tier == partTier).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
                // Each part is stored at its slot's enum position; slots the class doesn't use
                // stay "".
                design[(int)slotKind] = options[rng.Range(0, options.Count)].Id;
            }

            CraftingOrderState order = new CraftingOrderState
            {
                Id = "order." + (State.Smithing.NextOrderNumber++).ToString(CultureInfo.InvariantCulture),
                SettlementId = town.Id,
                Slot = slot,
                IssuerKind = buyer.kind,
                IssuerId = buyer.id,
                IssuerName = buyer.name,
                Class = weaponClass,
                DesignParts = design,
                PostedDay = State.Clock.Day
            };
            // OrderValue is read once the initializer has set Class and DesignParts. The reward is
            // that value times a random factor from 0.9 to 1.1, and never below 1.
            order.BaseReward = Math.Max(1, (long)Math.Round(order.OrderValue * (0.9 + 0.2 * rng.NextDouble())));
            return order;
        }

        internal bool IssuerAvailable(CraftingOrderState order)
        {
            // A notable must still be alive in the notables list. A lord only has to exist and not
            // be dead.
            if (order.IssuerKind == "notable")
                return State.Notables?.Any(n => n.Id == order.IssuerId && n.IsAlive) ?? false;
            Hero hero = State.Heroes.Get(order.IssuerId);
            return hero != null && hero.State != HeroState.Dead;
        }

        internal void DailySmithingOrders()
        {
            SmithingState s = State.Smithing;
            // Runs at most once per game day, and not before the orders were first seeded.
            if (s?.Orders == null || !s.OrdersInitialized || s.LastOrderDay == State.Clock.Day) return;
            s.LastOrderDay = State.Clock.Day;
            RandomStream rng = State.Random.Get("smithing.orders");
            foreach (Settlement town in SmithyTowns())
            for (int slot = 0; slot < 6; slot++)
            {
                CraftingOrderState current = s.Orders.FirstOrDefault(o => o.SettlementId == town.Id && o.Slot == slot);
                // A slot is re-rolled when its issuer is gone, or on a 5% chance. The
                // short-circuit draws from the stream only when the issuer is still available.
                if (current != null && (!IssuerAvailable(current) || rng.NextDouble() < 0.05))
                {
                    s.Orders.Remove(current);
                    current = null;
                    // The old order is removed even if no replacement can be made, leaving the
                    // slot empty.
                    CraftingOrderState replacement = CreateOrder(town, slot, rng);
                    if (replacement != null) s.Orders.Add(replacement);
                }
                else if (current == null && rng.NextDouble() < 0.25)
                {
                    CraftingOrderState order = CreateOrder(town, slot, rng);
                    if (order != null) s.Orders.Add(order);
                }
            }
        }

        /// <summary>Compares the delivered weapon with the order. Meeting the
        /// required stat total and attack kinds earns the full reward plus a
        /// bonus for the excess; otherwise half, scaled by the weapon's
        /// value.</summary>
        public static OrderEvaluation EvaluateOrder(CraftingOrderState order, WeaponStats delivered, long deliveredValue)
        {
            WeaponClassDef def = Smithing.ClassDef(order.Class);
            WeaponStats required = order.Required;
            // Both designs are turned into per-stat arrays for the class; only positions the order
            // requires count.
            double[] required0 = Smithing.OrderStatValues(def, required);
            double[] delivered0 = Smithing.OrderStatValues(def, delivered);
            OrderEvaluation evaluation = new OrderEvaluation();
            for (int i = 0; i < required0.Length; i++)
            {
                if (required0[i] <= 0) continue;
                evaluation.RequiredSum += required0[i];
                evaluation.DeliveredSum += delivered0[i];
            }
            // Any attack kind the order names must match exactly; kinds set to None are not
            // checked.
            bool kinds = (required.SwingKind == DamageKind.None || required.SwingKind == delivered.SwingKind)
                && (required.ThrustKind == DamageKind.None || required.ThrustKind == delivered.ThrustKind)
                && (required.MissileKind == DamageKind.None || required.MissileKind == delivered.MissileKind);
            // Success needs matching kinds and a delivered total at least the required total, with
            // a 1e-9 tolerance.
            evaluation.Success = kinds && evaluation.DeliveredSum + 1e-9 >= evaluation.RequiredSum;
            // On success the reward grows by 10% of the relative excess. Example: base 1000,
            // required 200, delivered 240 gives 1020. On failure it is half the base scaled by
            // value. Example: value 300 of 600 gives 250. Math.Max(1, ...) guards against dividing
            // by zero.
            double reward = evaluation.Success
                ? order.BaseReward * (1 + 0.1 * (evaluation.DeliveredSum - evaluation.RequiredSum) / Math.Max(1, evaluation.RequiredSum))
                : order.BaseReward * 0.5 * Math.Min(1, (double)deliveredValue / Math.Max(1, order.OrderValue));
            evaluation.Reward = Math.Max(0, (long)Math.Round(reward));
            return evaluation;
        }

        public string OrderReason(string heroId, string orderId, IList<string> partIds)
        {
            CraftingOrderState order = Order(orderId);
            Settlement town = C.CurrentSettlement();
            // The order must exist and belong to the town the party is in.
            if (order == null || town == null || order.SettlementId != town.Id) return "That order isn't here.";
            Hero hero = State.Heroes.Get(heroId ?? "");
            if (!order.Valid) return "That order's gone.";
            // A hero needs smithing skill of at least difficulty minus 50. Example: difficulty 180
            // needs 130. A missing hero skips this and fails later in the preview.
            if (hero != null && hero.Skill("smithing") + 50 < order.Difficulty)
                return "Requires " + (order.Difficulty - 50) + " smithing to accept (difficulty " + order.Difficulty + ").";
            // The preview runs in order mode, so the finished weapon's carry weight isn't checked.
            WeaponDesignPreview preview = PreviewWeapon(heroId, order.Class, partIds, true);
            if (!preview.Ok) return preview.Reason;
            // Refuses when current gold plus twice the base reward would go past long.MaxValue.
            if (State.PlayerClan.Gold > long.MaxValue - order.BaseReward * 2) return "Your treasury's full.";
            return "";
        }

        public CommandResult CompleteOrder(string heroId, string orderId, IList<string> partIds, string name, ForgingWork work = null)
        {
            string reason = OrderReason(heroId, orderId, partIds);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            CraftingOrderState order = Order(orderId);
            // Rebuilt because OrderReason returns only text, with the same parts and order mode.
            WeaponDesignPreview preview = PreviewWeapon(heroId, order.Class, partIds, true);
            string workReason = Smithing.WorkReason(work, preview.Forging);
            if (workReason.Length > 0) return CommandResult.Fail(workReason);
            // The weapon is never added to Weapons or the party's equipment here; it is used for
            // evaluation, the reward and the message.
            CraftedWeaponState weapon = MakeWeapon(hero, order.Class, NormaliseParts(partIds), name, preview, false, work, out List<string> learned);
            OrderEvaluation evaluation = EvaluateOrder(order, weapon.Stats, weapon.Value);
            // The order is removed whether or not the weapon met it.
            State.Smithing.Orders.Remove(order);
            // Gold is booked only for a positive reward, under the smithing ledger account.
            if (evaluation.Reward > 0)
                State.Transact(State.PlayerClan, evaluation.Reward, LedgerAccount.Smithing, "Crafting order for " + order.IssuerName, false);
            // Experience depends on the weapon's value compared with the order's value and on
            // success.
            C.GrantSkillExperience(hero, "smithing", Smithing.OrderXp(weapon.Value, order.OrderValue, evaluation.Success), true);
            // On a good job, perks improve relations with the customer.
            if (evaluation.Success && order.IssuerKind == "notable" && HasHeroPerk(hero, "perk.smith.experienced"))
                C.AdjustNotableRelation(order.IssuerId, 2, "crafting order");
            // On success, a lord buyer's clan gains relation with the player clan, but only if the
            // lord still exists and has a clan.
            if (evaluation.Success && order.IssuerKind == "lord" && HasHeroPerk(hero, "perk.smith.steel3"))
            {
                Hero lord = State.Heroes.Get(order.IssuerId);
                if (lord != null && !String.IsNullOrEmpty(lord.ClanId)) C.AdjustClanRelation(lord.ClanId, State.PlayerClanId, 4);
            }
            // The message wording follows success, and it adds any parts the research unlocked.
            string message = order.IssuerName + (evaluation.Success ? " was pleased with " : " accepted, disappointed, ")
                + TabsBannerlord.Core.State.OwnedItems.CraftedName(weapon) + " and paid " + evaluation.Reward.ToString("N0") + " denars."
                + (learned.Count > 0 ? " New part" + (learned.Count == 1 ? "" : "s") + ": " + String.Join(", ", learned) + "." : "");
            // Logged with the order's settlement as well as the smith.
            State.AddLog(LogCategory.Economy, message, hero.Id, order.SettlementId);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
