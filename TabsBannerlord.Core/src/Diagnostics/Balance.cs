/*
 * Three static validators scan a CampaignState and return human-readable error messages instead of
 * throwing, and an empty list means nothing was found. EquipmentValidation walks the wardrobe
 * catalogue, hero loadouts, party stock, settlement equipment markets and encounter combatants.
 * When a ContentDatabase is supplied it adds archetype, combat-role and stat-recalculation checks.
 * It also tallies forged weapon ids across living heroes and party stock, so a forged item held
 * twice is reported. HeroDevelopmentValidation bounds focus points by level, and FamilyValidation
 * checks that marriage, parentage, pregnancy, children, courtship and succession agree with each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Stateless checks that append to a caller-owned list; the public CheckLoadout and
    /// CheckInventory overloads without a CampaignState only check ids against the catalogue and
    /// their format.
    /// </summary>
    public static class EquipmentValidation
    {
        /// <summary>
        /// A null state yields an empty list. Messages come in a fixed order: wardrobe, heroes,
        /// duplicate forged weapons, markets, then encounters. One bad record can add several
        /// messages.
        /// </summary>
        public static List<string> Check(CampaignState state, ContentDatabase content = null)
        {
            var errors = new List<string>();
            if (state == null) return errors;
            CheckWardrobe(state, errors);
            // Total copies of each forged id seen so far. The ordinal comparer means ids that
            // differ only by case are tallied separately.
            var craftedOwners =
                new Dictionary<string, int>(StringComparer.Ordinal);
            // Catalogue items are ignored, so they may appear in any number of places. Example: a
            // forged id equipped by one living hero and stocked with quantity 1 in a party sums to
            // 2 and is reported below.
            void Count(string id, int count)
            {
                if (!Smithing.IsCraftedId(id)) return;
                craftedOwners[id] =
                    (craftedOwners.TryGetValue(id, out var held) ? held : 0) + count;
            }
            if (state.Heroes != null) foreach (var hero in state.Heroes)
            {
                if (hero == null || hero.Loadout == null) continue;
                CheckLoadout(state, hero.Loadout, "hero " + hero.Id, errors);
                // A dead hero's loadout is still validated above, but its items are not tallied,
                // so they never clash with a copy held elsewhere.
                if (hero.State != HeroState.Dead)
                    foreach (var slotItem in hero.Loadout.SlotItems())
                        Count(slotItem, 1);
                if (content != null)
                {
                    // A shield needs wardrobe support for the unit, which is a different test from
                    // the catalogue archetype check below.
                    if (!string.IsNullOrEmpty(hero.Loadout.ShieldId) &&
                        !Campaign.Campaign.SupportsWardrobe(
                            content.Units.Get(hero.UnitId)))
                        errors.Add("hero " + hero.Id +
                            " carries a forged shield on an unsupported archetype");
                    // Only weapon and outfit count as gear here; shields and ammo are handled by
                    // the checks before and after.
                    bool wearsGear = !string.IsNullOrEmpty(hero.Loadout.WeaponId) ||
                        !string.IsNullOrEmpty(hero.Loadout.OutfitId);
                    if (wearsGear &&
                        !EquipmentCatalog.SupportsArchetype(content.Units
                            .Get(hero.UnitId)))
                        errors.Add("hero " + hero.Id +
                            " has equipment on an unsupported archetype");
                    if (content != null && WearsClothing(hero.Loadout) &&
                        !Campaign.Campaign.SupportsWardrobe(content.Units
                            .Get(hero.UnitId)))
                        errors.Add("hero " + hero.Id +
                            " has clothing on an unsupported archetype");
                    // The role is null when there is no weapon, the id is unknown, or the item is
                    // not in the Weapon slot, and then no role comparison is made. If the unit
                    // lookup yields null, any known weapon role differs from it and is reported.
                    var role = content != null
                        ? WeaponRole(state, content, hero.Loadout.WeaponId)
                        : null;
                    if (role != null &&
                        role != content.Units.Get(hero.UnitId)?.Role)
                        errors.Add("hero " + hero.Id +
                            " has a weapon incompatible with its combat role");
                }
            }
            // Party equipment maps item id to quantity; each quantity is added to the forged tally
            // so party stock and hero loadouts compete for the same forged id.
            if (state.Parties != null) foreach (var party in state.Parties)
            {
                if (party == null) continue;
                CheckInventory(state, party.Equipment, "party " + party.Id, errors);
                foreach (var slotItem in party.Equipment
                    ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
                    Count(slotItem.Key, slotItem.Value);
            }
            // Each over-held forged id is reported once, however many copies exist.
            foreach (var copies in craftedOwners) if (copies.Value > 1)
                errors.Add("forged weapon " + copies.Key +
                    " is held in more than one place");
            if (state.Settlements != null) foreach (var settlement in state.Settlements)
            {
                var market = settlement?.Market;
                // Settlements without a market have nothing to check.
                if (market == null) continue;
                CheckInventory(state, market.EquipmentStock,
                    "equipment market " + settlement.Id, errors);
                // IsShoppable treats ids it cannot resolve as shoppable, so unknown ids are
                // reported only by CheckInventory and not a second time here.
                if (market.EquipmentStock != null &&
                    market.EquipmentStock.Keys.Any(id => !IsShoppable(state, id)))
                    errors.Add("equipment market " + settlement.Id +
                        " stocks an item outfitters do not sell");
                // The three flag checks require that an initialised market has a stock map, that
                // stock exists only after initialisation, and that clothing is set up only
                // together with equipment. A null stock makes the Count comparison false.
                if (market.EquipmentInitialized && market.EquipmentStock == null)
                    errors.Add("equipment market " + settlement.Id +
                        " has bad setup flags");
                if (!market.EquipmentInitialized &&
                    market.EquipmentStock?.Count > 0)
                    errors.Add("equipment market " + settlement.Id +
                        " has stock but was never set up");
                if (market.ClothingInitialized && !market.EquipmentInitialized)
                    errors.Add("equipment market " + settlement.Id +
                        " has clothing without an outfitter");
            }
            if (state.Encounters != null) foreach (var encounter in state.Encounters)
            {
                var lines = encounter?.Manifest?.Combatants;
                if (lines == null) continue;
                foreach (var comb in lines)
                {
                    // A combatant with neither a loadout nor ratings carries no hero equipment and
                    // is skipped; having only one of the two is reported as incomplete.
                    if (comb == null || (comb.Loadout == null &&
                        comb.EquipmentStats == null)) continue;
                    string prefix = "encounter " + encounter.Id + " combatant " +
                        comb.Id.ToString();
                    if (!comb.IsHero) errors.Add(prefix +
                        " assigns hero equipment to an ordinary troop");
                    if (comb.Loadout == null || comb.EquipmentStats == null)
                        errors.Add(prefix + " has an incomplete equipment record");
                    // CheckLoadout returns at once for a null loadout, so an incomplete record is
                    // not reported twice.
                    CheckLoadout(state, comb.Loadout, prefix, errors);
                    var stats = comb.EquipmentStats;
                    // Attack, Defense and Health must be finite and above zero, Ranged finite and
                    // zero or more, and Role a defined TroopRole value.
                    if (stats != null && (!Positive(stats.Attack) ||
                        !Positive(stats.Defense) || !Positive(stats.Health) ||
                        !Finite(stats.Ranged) || stats.Ranged < 0.0 ||
                        !Enum.IsDefined(typeof(TroopRole), stats.Role)))
                        errors.Add(prefix + " has invalid equipment battle ratings");
                    // Everything below needs content definitions, a loadout and ratings.
                    if (content == null || comb.Loadout == null || stats == null)
                        continue;
                    var unitDef = content.Units.Get(comb.UnitId);
                    var weaponDef = EquipmentCatalog.Find(comb.Loadout.WeaponId);
                    var forgedWeapon = Crafted(state, comb.Loadout.WeaponId);
                    if ((!string.IsNullOrEmpty(comb.Loadout.WeaponId) ||
                        !string.IsNullOrEmpty(comb.Loadout.OutfitId)) &&
                        !EquipmentCatalog.SupportsArchetype(unitDef))
                        errors.Add(prefix +
                            " has equipment on an unsupported archetype");
                    if (WearsClothing(comb.Loadout) &&
                        !Campaign.Campaign.SupportsWardrobe(unitDef))
                        errors.Add(prefix +
                            " has clothing on an unsupported archetype");
                    var weaponRole = WeaponRole(state, content,
                        comb.Loadout.WeaponId);
                    // The ratings role, the combatant role and the unit role must all agree, and
                    // so must the weapon role when one is known. This is skipped when the unit is
                    // not defined.
                    if (unitDef != null && (stats.Role != unitDef.Role ||
                        comb.Role != stats.Role || (weaponRole != null &&
                        weaponRole != unitDef.Role)))
                        errors.Add(prefix +
                            " has incompatible equipment combat roles");
                    // Expected stats are recomputed from the supplied definitions, so the
                    // comparison runs only when the state's content hash matches that content's
                    // manifest hash.
                    if (unitDef == null || (state.Content?.Hash !=
                        content.Manifest.Hash)) continue;
                    var expected = Campaign.Campaign.LoadoutCombatStats(state,
                        id => content.Units.Get(id), unitDef, comb.Loadout);
                    // The comparison runs for forged weapons, when the catalogue has no weapon
                    // definition (including an empty weapon slot), or when the weapon's source
                    // unit exists. A catalogue weapon whose source unit is missing skips it.
                    // Values must match within 1e-9.
                    if ((forgedWeapon != null || weaponDef == null ||
                        content.Units.Get(weaponDef.SourceUnitId) != null) &&
                        (!Same(stats.Attack, expected.Attack) ||
                        !Same(stats.Defense, expected.Defense) ||
                        !Same(stats.Health, expected.Health) ||
                        !Same(stats.Ranged, expected.Ranged)))
                        errors.Add(prefix +
                            " has equipment ratings that don't match its loadout");
                }
            }
            return errors;
        }

        /// <summary>
        /// A loadout counts as clothed if any layer entry exists or Size is more than 1e-9 from
        /// 1.0. A null loadout or size counts as 1.0. Example: Size 1.05 counts as clothing, so
        /// resizing needs wardrobe support just like worn pieces.
        /// </summary>
        private static bool WearsClothing(HeroEquipmentState loadout)
        {
            return (loadout?.Clothing?.Count ?? 0) > 0 ||
                Math.Abs((loadout?.Size ?? 1.0) - 1.0) > 1e-9;
        }

        /// <summary>
        /// Returns the forged record only for ids in crafted format that are present in the
        /// smithing registry. It returns null for other ids and when the state or smithing data is
        /// missing.
        /// </summary>
        private static CraftedWeaponState Crafted(
            CampaignState state, string id)
        {
            return Smithing.IsCraftedId(id) &&
                state?.Smithing?.Weapons != null &&
                state.Smithing.Weapons.TryGetValue(id, out var weapon) ?
                weapon : null;
        }

        /// <summary>
        /// A forged weapon with a defined class takes its role from the class definition. Anything
        /// else is looked up in the catalogue, where only Weapon-slot items give a role, taken from
        /// their source unit in the supplied content. A forged id with an undefined class falls
        /// through to that lookup.
        /// </summary>
        private static TroopRole? WeaponRole(CampaignState state,
            ContentDatabase content, string id)
        {
            var forged = Crafted(state, id);
            if (forged != null &&
                Enum.IsDefined(typeof(WeaponClass), forged.Class))
                return Smithing.ClassDef(forged.Class).Role;
            var weapon = EquipmentCatalog.Find(id);
            return weapon == null || weapon.Slot != EquipmentSlot.Weapon ?
                null : content.Units.Get(weapon.SourceUnitId)?.Role;
        }

        /// <summary>
        /// Ids that OwnedItems cannot resolve count as shoppable.
        /// </summary>
        private static bool IsShoppable(CampaignState state, string id)
        {
            return OwnedItems.Resolve(state, id)?.Shoppable ?? true;
        }

        /// <summary>
        /// A value is finite when it is neither NaN nor an infinity.
        /// </summary>
        private static bool Finite(double value)
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        /// <summary>
        /// Positive requires a finite value strictly greater than zero.
        /// </summary>
        private static bool Positive(double value)
        {
            return Finite(value) && value > 0.0;
        }

        /// <summary>
        /// Equal within an absolute 1e-9; NaN or infinite values never compare equal, even to
        /// themselves.
        /// </summary>
        private static bool Same(double left, double right)
        {
            return Finite(left) && Finite(right) &&
                Math.Abs(left - right) <= 1e-9;
        }

        /// <summary>
        /// Each piece must be keyed by its own id, have a well-formed id, a defined slot, tier 1 to
        /// 5, a non-blank name and 0 to 12 colour channels. Each troop's worn list must then name
        /// only known pieces.
        /// </summary>
        private static void CheckWardrobe(CampaignState state,
            List<string> errors)
        {
            if (state.Wardrobe == null) return;
            foreach (var entry in state.Wardrobe.Pieces ??
                new SortedDictionary<string, ClothingPieceDef>(
                    StringComparer.Ordinal))
            {
                var piece = entry.Value;
                if (piece == null || piece.Id != entry.Key ||
                    !Wardrobe.IsPieceId(piece.Id) ||
                    !Enum.IsDefined(typeof(ClothingSlot), piece.Slot) ||
                    piece.Tier < 1 || piece.Tier > 5 ||
                    string.IsNullOrWhiteSpace(piece.Name) ||
                    piece.ColorChannels < 0 || piece.ColorChannels > 12)
                    errors.Add("wardrobe piece " + entry.Key + " is malformed");
            }
            foreach (var worn in state.Wardrobe.UnitPieces ??
                new SortedDictionary<string, List<string>>(StringComparer.Ordinal))
            {
                // A null list is reported. A null id is looked up as the empty string, which
                // avoids the null key that dictionary lookups reject.
                if (worn.Value == null || worn.Value.Any(
                    id => state.Wardrobe.Pieces == null ||
                        !state.Wardrobe.Pieces.ContainsKey(id ?? "")))
                    errors.Add("wardrobe troop " + worn.Key + " wears an unknown piece");
            }
        }

        /// <summary>
        /// Without a state, forged ids cannot be looked up, so only the slot, format, size, ability
        /// and colour rules apply.
        /// </summary>
        public static void CheckLoadout(HeroEquipmentState loadout,
            string label, List<string> errors)
        {
            CheckLoadout(null, loadout, label, errors);
        }

        /// <summary>
        /// Checks each slot, then forged weapon combinations when a state is given, then size,
        /// abilities and each clothing layer.
        /// </summary>
        public static void CheckLoadout(CampaignState state,
            HeroEquipmentState loadout, string label,
            List<string> errors)
        {
            if (loadout == null) return;
            CheckSlot(state, loadout.WeaponId, EquipmentSlot.Weapon, label, errors);
            CheckSlot(state, loadout.OutfitId, EquipmentSlot.Outfit, label, errors);
            CheckSlot(state, loadout.ShieldId, EquipmentSlot.Shield, label, errors);
            CheckSlot(state, loadout.AmmoId, EquipmentSlot.Ammo, label, errors);
            if (state != null)
            {
                var weapon = Crafted(state, loadout.WeaponId);
                var weaponClass = weapon == null
                    ? null : Smithing.ClassDef(weapon.Class);
                // A forged weapon class that needs both hands forbids any shield, forged or not.
                if (!string.IsNullOrEmpty(loadout.ShieldId) &&
                    weaponClass != null && weaponClass.BothHands)
                    errors.Add(label + " carries a shield with a weapon that needs both hands");
                var ammunition = Crafted(state, loadout.AmmoId);
                // Because && binds tighter than ||, these are two alternatives: forged arrows need
                // a bow-family weapon and forged bolts a crossbow. A catalogue weapon leaves
                // weaponClass null, so forged arrows or bolts with it are reported.
                if (ammunition != null &&
                    (ammunition.Class == WeaponClass.Arrows &&
                    weaponClass?.Family != WeaponFamily.Bow ||
                    ammunition.Class == WeaponClass.Bolts &&
                    weaponClass?.Family != WeaponFamily.Crossbow))
                    errors.Add(label + " carries ammunition its weapon cannot shoot");
            }
            if (!Wardrobe.ValidSize(loadout.Size))
                errors.Add(label + " has an invalid size");
            var abilities = loadout.Abilities ?? new List<string>();
            // At most five abilities, no duplicates under ordinal comparison, and each must be a
            // recognised ability id.
            if (abilities.Count > 5 ||
                abilities.Distinct(StringComparer.Ordinal).Count() !=
                abilities.Count || abilities.Any(id =>
                    !Tournaments.IsAbilityId(id)))
                errors.Add(label + " has invalid special abilities");
            foreach (var worn in loadout.Clothing ??
                new SortedDictionary<string, WornClothingState>(
                    StringComparer.Ordinal))
            {
                // Each key must parse into a slot and a layer position. A bad key or a null entry
                // is reported once and the remaining checks for that layer are skipped.
                if (!Wardrobe.TryParseLayerKey(worn.Key, out var slot,
                    out var position) || worn.Value == null)
                {
                    errors.Add(label + " has an invalid clothing slot " + worn.Key);
                    continue;
                }
                bool wears = !string.IsNullOrEmpty(worn.Value.PieceId);
                // Exactly one of a piece id and the Bare flag must be set.
                if (wears == worn.Value.Bare)
                {
                    errors.Add(label + " has a clothing slot that is neither worn nor bare");
                    continue;
                }
                // Only the first layer (position 1 or less) may be bare; extra layers must hold a
                // piece.
                if (position > 1 && worn.Value.Bare)
                {
                    errors.Add(label + " has a bare extra clothing layer");
                    continue;
                }
                // Colours must be -1 to 255, at most 12, absent on bare layers, and must not end
                // with -1. Example: [3, -1, 7] passes, [3, -1] fails.
                var colors = worn.Value.Colors ?? new List<int>();
                if (colors.Any(c => c < -1 || c > 255) || colors.Count > 12 ||
                    (!wears && colors.Count > 0) ||
                    (colors.Count > 0 && colors[colors.Count - 1] == -1))
                    errors.Add(label + " has invalid clothing colours");
                if (!wears) continue;
                ClothingPieceDef piece = null;
                // With a state, the piece must exist in the wardrobe catalogue. Without one, piece
                // stays null and only the id format is checked below.
                if (state != null && (state.Wardrobe?.Pieces == null ||
                    !state.Wardrobe.Pieces.TryGetValue(
                        worn.Value.PieceId, out piece) || piece == null))
                {
                    errors.Add(label +
                        " wears an unknown clothing piece " +
                        worn.Value.PieceId);
                    continue;
                }
                // The else-if chain reports only the first failing check: wrong slot, then more
                // colours than the piece has channels, then a malformed id when there is no state.
                if (piece != null && piece.Slot != slot)
                    errors.Add(label + " wears clothing in the wrong slot: " +
                        worn.Value.PieceId);
                else if (piece != null && colors.Count > piece.ColorChannels)
                    errors.Add(label + " has invalid clothing colours");
                else if (state == null &&
                    !Wardrobe.IsPieceId(worn.Value.PieceId))
                    errors.Add(label + " wears an unknown clothing piece " +
                        worn.Value.PieceId);
            }
        }

        /// <summary>
        /// An empty id means the slot is empty and is accepted.
        /// </summary>
        private static void CheckSlot(CampaignState state, string id,
            EquipmentSlot slot, string label, List<string> errors)
        {
            if (string.IsNullOrEmpty(id)) return;
            // With a state, a forged id must exist, and its class slot must match. A shield slot
            // also accepts off-hand classes. Without a state, forged ids are allowed only in the
            // weapon, shield and ammo slots.
            if (Smithing.IsCraftedId(id))
            {
                var forged = state == null ? null : Crafted(state, id);
                if (state != null && forged == null)
                {
                    errors.Add(label + " has an unknown equipment item " + id);
                    return;
                }
                if (forged != null &&
                    Enum.IsDefined(typeof(WeaponClass), forged.Class) &&
                    Smithing.ClassDef(forged.Class).Slot != slot &&
                    (slot != EquipmentSlot.Shield ||
                        !Smithing.ClassDef(forged.Class).OffHand))
                    errors.Add(label + " has equipment in the wrong slot: " + id);
                else if (forged == null && slot != EquipmentSlot.Weapon &&
                    slot != EquipmentSlot.Shield && slot != EquipmentSlot.Ammo)
                    errors.Add(label + " has equipment in the wrong slot: " + id);
                return;
            }
            // Non-forged ids can never fill the ammo slot.
            if (slot == EquipmentSlot.Ammo)
            {
                errors.Add(label + " has equipment in the wrong slot: " + id);
                return;
            }
            var def = EquipmentCatalog.Find(id);
            if (def == null)
            {
                errors.Add(label + " has an unknown equipment item " + id);
                return;
            }
            // Catalogue items must match the slot, except that a shield slot also takes off-hand
            // kit.
            if (def.Slot != slot && (slot != EquipmentSlot.Shield ||
                !EquipmentCatalog.OffHandKit(def)))
                errors.Add(label + " has equipment in the wrong slot: " + id);
        }

        /// <summary>
        /// Stateless overload; forged ids cannot be resolved without a state.
        /// </summary>
        public static void CheckInventory(SortedDictionary<string, int> inventory,
            string label, List<string> errors)
        {
            CheckInventory(null, inventory, label, errors);
        }

        public static void CheckInventory(CampaignState state,
            SortedDictionary<string, int> inventory,
            string label, List<string> errors)
        {
            if (inventory == null) return;
            foreach (var entry in inventory)
            {
                // Without a state, an id is resolved only if the catalogue knows it, so forged ids
                // are reported as unknown. With a state, OwnedItems.Resolve decides. Counts must
                // be between 0 and the item's Limit; zero is allowed.
                var owned = state == null
                    ? (EquipmentCatalog.Find(entry.Key) == null
                        ? null : OwnedItems.Resolve(null, entry.Key))
                    : OwnedItems.Resolve(state, entry.Key);
                if (owned == null)
                    errors.Add(label + " has an unknown equipment item " + entry.Key);
                else if (entry.Value < 0 || entry.Value > owned.Limit)
                    errors.Add(label + " has an invalid equipment count for " + entry.Key);
            }
        }
    }

    /// <summary>
    /// Checks focus point budgets for every hero in the state.
    /// </summary>
    public static class HeroDevelopmentValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            if (state?.Heroes == null) return errors;
            foreach (var hero in state.Heroes)
            {
                if (hero == null) continue;
                string label = "hero development " + hero.Id;
                // Bonus focus must be 0 to 100, and creation focus 0 to the character-creation
                // maximum.
                if (hero.BonusFocus < 0 || hero.BonusFocus > 100)
                    errors.Add(label + " has an invalid number of bonus focus points");
                if (hero.OriginFocus < 0 || hero.OriginFocus >
                    CharacterCreation.MaximumOriginFocus)
                    errors.Add(label + " has an invalid number of creation focus points");
                // Heroes without a skill focus map have no spending to check.
                if (hero.SkillFocus == null) continue;
                // The sum is a long so a large map cannot overflow. Negative ranks are reported
                // and count as zero toward the total.
                long spent = 0;
                foreach (var invested in hero.SkillFocus)
                {
                    if (!SkillIds.All.Contains(invested.Key))
                        errors.Add(label + " has an unknown focus skill " + invested.Key);
                    if (invested.Value < 0 || invested.Value > 5)
                        errors.Add(label + " has an invalid focus rank for " + invested.Key);
                    spent += Math.Max(0, invested.Value);
                }
                // The level is the higher of the XP-derived level and the stored level clamped to
                // 1..50. Example: stored 0 with an XP level of 3 gives 3; stored 70 with an XP
                // level of 10 gives 50.
                int level = Math.Max(
                    Campaign.Campaign.HeroLevelForXp(hero.Xp),
                    Math.Max(1, Math.Min(50, hero.Level)));
                if (spent > Campaign.Campaign.HeroFocusPointsForLevel(level) +
                    Campaign.Campaign.ExtraFocus(hero))
                    errors.Add(label + " has spent more focus than its level allows");
            }
            return errors;
        }
    }

    /// <summary>
    /// Checks that family links between heroes and the succession flags agree with each other.
    /// </summary>
    public static class FamilyValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            var families = state?.Families;
            // Nothing is checked unless both family data and the hero list exist.
            if (families == null || state.Heroes == null) return errors;
            long today = state.Clock.Day;
            foreach (var hero in state.Heroes)
            {
                var text = "family of " + hero.Id;
                bool alive = hero.State != HeroState.Dead;
                // Marriage is checked only from the living partner's side. The spouse must be
                // alive, name this hero back, and be of the other sex; only the first failure is
                // reported.
                if (alive && !string.IsNullOrEmpty(hero.SpouseId))
                {
                    var spouse = state.Heroes.Get(hero.SpouseId);
                    if (spouse == null || spouse.State == HeroState.Dead)
                        errors.Add(text + " is married to someone who is not alive");
                    else if (spouse.SpouseId != hero.Id)
                        errors.Add(text + " is married to " + spouse.Id +
                            ", who is not married to them");
                    else if (spouse.Sex == hero.Sex)
                        errors.Add(text + " is married to someone of the same sex");
                }
                // Each parent id must name another known hero; a hero listed as its own parent is
                // reported as unknown.
                foreach (var parentId in new[] {hero.FatherId, hero.MotherId})
                    if (!string.IsNullOrEmpty(parentId) &&
                        (!state.Heroes.Contains(parentId) || parentId == hero.Id))
                        errors.Add(text + " has an unknown parent " + parentId);
                // An unknown father yields a null sex, so only the unknown-parent message above
                // covers it.
                if (!string.IsNullOrEmpty(hero.FatherId) &&
                    state.Heroes.Get(hero.FatherId)?.Sex == HeroSex.Female)
                    errors.Add(text + " has a woman as father");
                if (!string.IsNullOrEmpty(hero.MotherId) &&
                    state.Heroes.Get(hero.MotherId)?.Sex == HeroSex.Male)
                    errors.Add(text + " has a man as mother");
                // A negative due day means no pregnancy. The due day may be at most 36 days ahead.
                // Example: on day 100, a due day of 136 passes and 137 is reported.
                if (hero.ChildDueDay >= 0)
                {
                    if (!alive || hero.Sex != HeroSex.Female)
                        errors.Add(text + " is expecting while dead or not a woman");
                    if (!state.Heroes.Contains(hero.ChildFatherId))
                        errors.Add(text + " is expecting with an unknown father");
                    if (hero.ChildDueDay > today + 36L)
                        errors.Add(text + " is due too far ahead");
                }
                // Inactive heroes are treated as children. They must be family members, belong to
                // no party, and name only a known settlement if any.
                if (hero.State == HeroState.Inactive)
                {
                    if (!hero.IsFamily) errors.Add(text +
                        " is inactive but not a family member's child");
                    if (!string.IsNullOrEmpty(hero.PartyId))
                        errors.Add(text + " is a child in a party");
                    if (!string.IsNullOrEmpty(hero.SettlementId) &&
                        !state.Settlements.Contains(hero.SettlementId))
                        errors.Add(text + " is a child at an unknown place");
                }
                // Each upbringing stage and choice pair must resolve to a defined life-stage
                // choice.
                if (hero.Education != null) foreach (var chosen in hero.Education)
                {
                    if (Content.CharacterCreation
                        .LifeStageChoice(chosen.Key, chosen.Value) == null)
                        errors.Add(text + " has an unknown upbringing " +
                            chosen.Key + "=" + chosen.Value);
                }
            }
            // The courted hero must exist and the suitor must be the player hero. Progress must be
            // 0 to 3 and failures 0 to 2.
            foreach (var suit in families.Courtships ?? new List<CourtshipState>())
            {
                if (!state.Heroes.Contains(suit.HeroId) ||
                    suit.SuitorId != state.PlayerHeroId)
                    errors.Add("courtship of " + suit.HeroId +
                        " has no living suitor or person");
                if (suit.Progress < 0 || suit.Progress > 3 ||
                    suit.Failures < 0 || suit.Failures >= 3)
                    errors.Add("courtship of " + suit.HeroId +
                        " has impossible progress");
            }
            var player = state.PlayerHero;
            // Either succession flag must be set exactly when the player hero exists and is dead;
            // a missing player hero counts as not dead. Example: a dead player with neither flag
            // set is reported.
            if ((player != null && player.State == HeroState.Dead) !=
                (families.AwaitingHeir || families.LineEnded))
                errors.Add("succession doesn't match the player character being " +
                    "alive or dead");
            if (families.AwaitingHeir && families.LineEnded)
                errors.Add("succession is both waiting and finished");
            return errors;
        }
    }
}
