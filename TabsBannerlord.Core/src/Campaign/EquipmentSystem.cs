/*
 * Handles the campaign's gear: counts of items in each party's bag, each town outfitter's stock,
 * and the items in a hero's loadout slots. Each player command has a matching check method that
 * returns a reason string, or "" when the command may run. The command method runs that check
 * first, then changes the counts and slots, writes a log line and calls State.Touch. All data is
 * read through the host Campaign's State, and every count is written through SetEquipmentCount,
 * which drops rows that reach zero. EnsureEquipmentFields gives older or fresh state the fields
 * and outfitter stock that the other methods rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Has no state of its own beyond the host it was built with, so several instances over one
    /// Campaign would see the same data.
    /// </summary>
    internal sealed class EquipmentSystem
    {
        private readonly Campaign C;
        internal EquipmentSystem(Campaign host) { C = host; }
        /// <summary>
        /// Read from the host on every access, so the methods always act on whatever State the
        /// Campaign currently holds.
        /// </summary>
        private CampaignState State => C.State;

        /// <summary>
        /// Brings state up to date and can be called again safely: each step only fills in what is
        /// missing. State.Touch runs only if something changed.
        /// </summary>
        public void EnsureEquipmentFields()
        {
            var changed = false;
            foreach (var party in State.Parties)
            {
                if (party.Equipment != null) continue;
                party.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
                changed = true;
            }
            foreach (var settlement in State.Settlements)
            {
                var market = settlement.Market;
                // Markets that are missing, or already marked as set up, are left alone.
                if (market == null || market.EquipmentInitialized) continue;
                // A market that already holds stock keeps it untouched and is not marked
                // initialized here.
                if (market.EquipmentStock is { Count: > 0 })
                {
                    continue;
                }
                if (market.EquipmentStock == null)
                {
                    market.EquipmentStock = new SortedDictionary<string, int>(StringComparer.Ordinal);
                }
                // Only towns get the starting stock. Other settlements are marked initialized with
                // an empty stock dictionary.
                if (settlement.Type == SettlementType.Town)
                {
                    // Every catalog item starts at 2 in each newly set-up town.
                    foreach (var item in EquipmentCatalog.All) market.EquipmentStock[item.Id] = 2;
                }
                market.EquipmentInitialized = true;
                changed = true;
            }
            State.EquipmentIntroduced ??= new SortedSet<string>(StringComparer.Ordinal);
            // Runs only while the set is empty, so the baseline is recorded once. It holds the
            // first-stock items, plus every item that is not two-handed if pieces had already been
            // stocked before this run.
            if (State.EquipmentIntroduced.Count == 0)
            {
                foreach (var item in EquipmentCatalog.All.Where(i =>
                             EquipmentCatalog.FirstStock.Contains(i.Id) || (State.EquipmentPiecesStocked && i.Hand != EquipmentHand.Both)))
                {
                    State.EquipmentIntroduced.Add(item.Id);
                }
            }
            // Any catalog item not yet recorded is treated as newly added. Each initialized town
            // that lacks it gets 2, and towns that already have a count keep it. ToList takes a
            // snapshot because the loop adds to the set it filters on.
            foreach (var item in EquipmentCatalog.All.Where(i => !State.EquipmentIntroduced.Contains(i.Id)).ToList())
            {
                foreach (var town in State.Settlements.Where(s =>
                             s.Type == SettlementType.Town && (s.Market?.EquipmentInitialized ?? false) &&
                             s.Market!.EquipmentStock != null))
                {
                    if (!town.Market!.EquipmentStock!.ContainsKey(item.Id)) town.Market.EquipmentStock[item.Id] = 2;
                }
                State.EquipmentIntroduced.Add(item.Id);
                changed = true;
            }
            // Setting this flag after the first run means later runs never take the wider baseline
            // branch with the flag unset.
            if (!State.EquipmentPiecesStocked)
            {
                State.EquipmentPiecesStocked = true;
                changed = true;
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Returns 0 for a null party, inventory or id, or a missing row. A stored negative count
        /// is reported as 0.
        /// </summary>
        public int EquipmentCount(Party party, string? itemId)
        {
            return party?.Equipment != null && itemId != null && party.Equipment.TryGetValue(itemId, out var count) ? Math.Max(0, count) : 0;
        }

        /// <summary>
        /// Follows the same rules as EquipmentCount, but reads the settlement market's outfitter
        /// stock.
        /// </summary>
        public int EquipmentStock(Settlement settlement, string? itemId)
        {
            return settlement?.Market?.EquipmentStock != null && itemId != null
                ? settlement.Market.EquipmentStock.TryGetValue(itemId, out var count) ? Math.Max(0, count) : 0
                : 0;
        }

        public double EquipmentWeight(Party party) => OwnedItems.Weight(State, party?.Equipment);

        public OwnedItemInfo? ItemInfo(string? id) => OwnedItems.Resolve(State, id);

        /// <summary>Whether the party's gear can be handled at all right now. Returns the reason, or "".</summary>
        internal string EquipmentCommandReason()
        {
            // Cargo problems are checked first, so their message wins over every gear-specific
            // reason.
            var cargoReason = C.CargoCommandReason();
            if (cargoReason.Length > 0) return cargoReason;
            var party = State.PlayerParty;
            // Gear is locked while any encounter is pending or active, or while the party is
            // reserved for military use.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id)) return "Deal with the encounter first.";
            if (party.Equipment == null) return "Your equipment inventory is unavailable.";
            var errors = new List<string>();
            // Validates the bag's contents and reports only the first problem found.
            Diagnostics.EquipmentValidation.CheckInventory(State, party.Equipment, "Your inventory", errors);
            return errors.FirstOrDefault() ?? "";
        }

        /// <summary>Whether one hero's gear can be handled right now. Returns the reason, or "".</summary>
        public string EquipmentHeroReason(string? heroId)
        {
            // Checks from the broadest gate to the narrowest. The first failing step's message is
            // the one the player sees.
            var gate = EquipmentCommandReason();
            if (gate.Length > 0) return gate;
            var hero = State.Heroes.Get(heroId ?? "");
            // Only the player hero or a companion from the player clan qualifies.
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero))) return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party for that.";
            if (!EquipmentCatalog.SupportsArchetype(C.UnitDef(hero.UnitId))) return "This archetype can't use modular gear yet.";
            var loadoutErrors = new List<string>();
            Diagnostics.EquipmentValidation.CheckLoadout(State, hero.Loadout, "This hero", loadoutErrors);
            if (loadoutErrors.Count > 0) return loadoutErrors[0];
            var outfit = EquipmentCatalog.Find(hero.Loadout?.OutfitId);
            if (outfit != null && C.UnitDef(outfit.SourceUnitId) == null) return "This hero's outfit source content is unavailable.";
            // A weapon whose role is known must match the hero's unit role. An empty slot or an
            // unresolvable item gives a null role and passes.
            if (WeaponRole(hero.Loadout?.WeaponId) is { } gearRole && gearRole != C.UnitDef(hero.UnitId)!.Role)
            {
                return "That weapon doesn't suit how this hero fights.";
            }
            return "";
        }

        /// <summary>The combat role a weapon was made for, whether it is a vanilla find or a forged piece.</summary>
        public TroopRole? WeaponRole(string? itemId)
        {
            // A forged weapon takes its role from its weapon class. A kit takes the role of its
            // source unit, which is null if that unit is not loaded. Other kinds give null.
            var info = ItemInfo(itemId);
            if (info is { Kind: OwnedItemKind.CraftedWeapon }) return Smithing.ClassDef(info.Crafted!.Class).Role;
            return info is { Kind: OwnedItemKind.WeaponKit } ? C.UnitDef(info.Kit!.SourceUnitId)?.Role : null;
        }

        /// <summary>
        /// Materials, clothing and any other kinds map to null, so they can never be placed in a
        /// slot. A forged class picks its own slot, which is how forged ammunition reaches the Ammo
        /// slot.
        /// </summary>
        internal static EquipmentSlot? SlotOf(OwnedItemInfo? info) => info?.Kind switch
        {
            OwnedItemKind.CraftedWeapon => Smithing.ClassDef(info.Crafted!.Class).Slot,
            OwnedItemKind.WeaponKit => EquipmentSlot.Weapon,
            OwnedItemKind.Shield => EquipmentSlot.Shield,
            OwnedItemKind.Outfit => EquipmentSlot.Outfit,
            _ => null
        };

        public EquipmentSlot? EquipmentSlotOf(string? itemId) => SlotOf(ItemInfo(itemId));

        /// <summary>A one-handed melee weapon that can go in the off hand: a forged
        /// class made for it, or an infantry off-hand kit.</summary>
        public bool IsOffHandWeapon(string? itemId)
        {
            // A forged weapon qualifies if its class allows the off hand. A kit must be an
            // off-hand kit whose source unit is infantry.
            var info = ItemInfo(itemId);
            return info is { Kind: OwnedItemKind.CraftedWeapon } ? Smithing.ClassDef(info.Crafted!.Class).OffHand
                : info is { Kind: OwnedItemKind.WeaponKit } && EquipmentCatalog.OffHandKit(info.Kit!)
                  && C.UnitDef(info.Kit!.SourceUnitId)?.Role == TroopRole.Infantry;
        }

        /// <summary>Whether a hero currently fights with one light weapon in each hand.</summary>
        public bool DualWields(Hero? hero) =>
            !string.IsNullOrEmpty(hero?.Loadout?.ShieldId) && IsOffHandWeapon(hero!.Loadout!.ShieldId);

        internal WeaponClassDef? CraftedClass(string? itemId) => ItemInfo(itemId)?.Crafted is { } crafted ? Smithing.ClassDef(crafted.Class) : null;

        /// <summary>Why a shield can't sit next to this weapon, or "" if it can.
        /// Ranged heroes may carry a shield only with weapons they throw; other
        /// non-infantry roles can't carry one at all.</summary>
        internal string ShieldHandReason(Hero hero, string? weaponId)
        {
            // A hero whose unit definition is missing is treated as infantry, the role with no
            // shield restriction besides two-handed weapons.
            return ShieldHandReason(C.UnitDef(hero.UnitId)?.Role ?? TroopRole.Infantry, weaponId);
        }

        /// <summary>
        /// An empty weaponId stands for the archetype's own weapon. A ranged hero then fails,
        /// because nothing resolved is thrown.
        /// </summary>
        private string ShieldHandReason(TroopRole role, string? weaponId)
        {
            var weapon = CraftedClass(weaponId);
            // The two-handed check comes before any role check, so it applies to every role.
            if (weapon is { BothHands: true })
            {
                return "A " + weapon.Name.ToLowerInvariant() + " needs both hands: take off the shield first.";
            }
            // For a ranged hero, only a forged thrown class or the "eq.weapon.javelin" kit may
            // share hands with a shield.
            if (role == TroopRole.Ranged)
            {
                if (weapon is not { Thrown: true } && weaponId != "eq.weapon.javelin")
                {
                    return "A ranged hero can only carry a shield with throwing weapons.";
                }
            }
            else if (role != TroopRole.Infantry)
            {
                return "Only foot soldiers and throwers carry shields.";
            }
            return "";
        }

        /// <summary>The foot troops a hero's culture can serve as.</summary>
        public List<UnitDef> HeroArchetypes(string? heroId)
        {
            // The tier cap is the highest of 2, the current unit's tier and the creation
            // archetype's tier. For example, a tier 3 unit with a tier 1 creation archetype allows
            // tiers 1 to 3. Results are sorted by role, then tier, then ordinal id, so the list
            // order is stable.
            var hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || string.IsNullOrEmpty(hero.CultureId)) return new List<UnitDef>();
            var tier = Math.Max(2, Math.Max(C.UnitDef(hero.UnitId ?? "")?.Tier ?? 0, C.UnitDef(hero.Creation?.ArchetypeId ?? "")?.Tier ?? 0));
            return C.Content.Units.Where(unit => unit.Culture == hero.CultureId && unit.Tier is >= 1 && unit.Tier <= tier &&
                                                  Campaign.SupportsWardrobe(unit)).OrderBy(unit => unit.Role)
                .ThenBy(unit => unit.Tier).ThenBy(unit => unit.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>The gear slots whose equipped item can't still be used after a
        /// switch. Ammunition returns whenever it no longer has a weapon it fits.</summary>
        public List<EquipmentSlot> ArchetypeReturns(string? heroId, string? unitId)
        {
            // Works out what would come off if the hero switched to unitId, without changing
            // anything. A null hero, loadout or unit gives an empty list.
            var returning = new List<EquipmentSlot>();
            var hero = State.Heroes.Get(heroId ?? "");
            var unit = C.UnitDef(unitId ?? "");
            var loadout = hero?.Loadout;
            if (loadout == null || unit == null) return returning;
            var wardrobe = EquipmentCatalog.SupportsArchetype(unit);
            var weaponId = loadout.WeaponId ?? "";
            // The weapon stays only if the new archetype supports modular gear and the weapon's
            // role matches the new role.
            if (weaponId.Length > 0 && !(wardrobe && WeaponRole(weaponId) == unit.Role))
            {
                returning.Add(EquipmentSlot.Weapon);
                // Clearing the id means the shield and ammo checks below test against the
                // archetype's own weapon rather than the weapon being returned.
                weaponId = "";
            }
            var shieldId = loadout.ShieldId ?? "";
            // An off-hand weapon stays only for infantry. A real shield stays only if
            // ShieldHandReason allows it with the new role and the surviving weapon. For example,
            // an infantry hero with a forged sword and shield who switches to an archer loses the
            // sword, then the shield, because an empty weapon is not thrown.
            if (shieldId.Length > 0 && (IsOffHandWeapon(shieldId) ? unit.Role != TroopRole.Infantry : ShieldHandReason(unit.Role, weaponId).Length > 0))
            {
                returning.Add(EquipmentSlot.Shield);
            }
            // Ammunition that is not forged always comes back. Forged ammunition comes back when
            // it no longer fits the weapon that is left.
            if (!string.IsNullOrEmpty(loadout.AmmoId) && (CraftedClass(loadout.AmmoId) == null || AmmoReason(weaponId, loadout.AmmoId) is { Length: > 0 }))
            {
                returning.Add(EquipmentSlot.Ammo);
            }
            if (!string.IsNullOrEmpty(loadout.OutfitId) && !wardrobe) returning.Add(EquipmentSlot.Outfit);
            return returning;
        }

        /// <summary>Why the hero can't be put in that archetype's kit right now. Returns the reason, or "".</summary>
        public string ArchetypeChangeReason(string? heroId, string? unitId)
        {
            // The general gear gate and any tournament commitment are checked before anything
            // specific to the hero.
            var gate = EquipmentCommandReason();
            if (gate.Length > 0) return gate;
            var tournament = C.TournamentBusyReason();
            if (tournament.Length > 0) return tournament;
            var hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.Id != State.PlayerHeroId) return "Only your own character can change how they fight.";
            if (hero.State != HeroState.Active) return "You can't do that now.";
            var unit = C.UnitDef(unitId ?? "");
            // The target must be in HeroArchetypes, so it must share the hero's culture, stay
            // within the tier cap and support the wardrobe.
            if (unit == null || !HeroArchetypes(hero.Id).Any(u => u.Id == unit.Id)) return "Choose one of your culture's foot troops.";
            if (unit.Id == hero.UnitId) return "You already fight as " + unit.Name + ".";
            var party = State.PlayerParty;
            double freed = 0;
            // Every piece that would come off must fit under its per-item bag limit. Their
            // combined weight must also fit on top of the current cargo, with a 1e-9 tolerance for
            // floating-point sums.
            foreach (var slot in ArchetypeReturns(hero.Id, unit.Id))
            {
                var item = ItemInfo(hero.Loadout!.ItemId(slot));
                if (item == null) continue;
                if (EquipmentCount(party, item.Id) >= item.Limit) return "Your bag cannot hold another " + item.Name + ", which " + unit.Name + " can't use.";
                freed += item.Weight;
            }
            if (freed > 0 && C.CargoWeight(party) + freed > C.CargoCapacity(party) + 1e-9) return "No room in the bag for the gear " + unit.Name + " can't use.";
            return "";
        }

        /// <summary>Switches a hero between a culture's foot troops. Gear their new
        /// archetype can't use goes back in the bag immediately.</summary>
        public CommandResult ChangeHeroArchetype(string? heroId, string? unitId)
        {
            // Runs the same checks as the preview. Because ArchetypeChangeReason passed, the hero
            // and unit lookups below are expected to succeed.
            var reason = ArchetypeChangeReason(heroId, unitId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var unit = C.UnitDef(unitId)!;
            var returned = new List<string>();
            // Returns are computed before UnitId changes, because ArchetypeReturns compares the
            // current loadout against the target unit.
            foreach (var slot in ArchetypeReturns(hero.Id, unit.Id))
            {
                var item = ItemInfo(hero.Loadout!.ItemId(slot));
                if (item != null)
                {
                    SetEquipmentCount(State.PlayerParty.Equipment!, item.Id, EquipmentCount(State.PlayerParty, item.Id) + 1);
                    returned.Add(item.Name);
                }
                // The slot is cleared even when its item could not be resolved, so nothing
                // unusable stays on the hero.
                hero.Loadout.SetItem(slot, "");
            }
            hero.UnitId = unit.Id;
            // This produces messages such as "X now fights as an Archer (ranged); Y went back to
            // the bag." or ends with "." when nothing came off.
            var message = hero.Name + " now fights as " + Article(unit.Name) + " (" + RoleName(unit.Role) + ")" +
                (returned.Count > 0 ? "; " + string.Join(", ", returned.ToArray()) + " went back to the bag." : ".");
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Roles without a custom label fall back to the lowercase enum name.
        /// </summary>
        public static string RoleName(TroopRole role) => role switch
        {
            TroopRole.Infantry => "melee",
            TroopRole.Ranged => "ranged",
            TroopRole.Support => "support",
            _ => role.ToString().ToLowerInvariant()
        };

        /// <summary>"an armoured mule", "a trained mule": the leading "a" must
        /// become "an" when the name itself starts with a vowel sound.</summary>
        private static string Article(string name) =>
            (name.Length > 0 && "AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;

        /// <summary>A forged arrow or bolt needs a forged bow or crossbow.
        /// Returns the reason, or "".</summary>
        internal string AmmoReason(string? weaponId, string? ammoId)
        {
            // Only forged ammunition is restricted. Ammunition that is not forged, or that cannot
            // be resolved, always gives "".
            var ammo = CraftedClass(ammoId);
            if (ammo == null) return "";
            var weapon = CraftedClass(weaponId);
            // Arrows need a forged weapon of the bow family, and bolts need one of the crossbow
            // family. A missing or non-forged weapon gives a null family and fails. Other forged
            // ammo classes pass.
            if (ammo.Class == WeaponClass.Arrows && weapon?.Family != WeaponFamily.Bow) return "Forged arrows need a forged bow.";
            if (ammo.Class == WeaponClass.Bolts && weapon?.Family != WeaponFamily.Crossbow) return "Forged bolts need a forged crossbow.";
            return "";
        }

        /// <summary>Whether one hero's slot can take that inventory item right now.
        /// <paramref name="offHand"/> sends a one-handed melee weapon to the hero's
        /// second hand (the shield slot) instead. Returns the reason, or "".</summary>
        public string EquipmentEquipReason(string? heroId, string? itemId, bool offHand = false)
        {
            // Any hero-level problem is returned before the item itself is looked at.
            var gate = EquipmentHeroReason(heroId);
            if (gate.Length > 0) return gate;
            var info = ItemInfo(itemId);
            EquipmentSlot? slot = SlotOf(info);
            if (info == null || slot == null) return "Unknown equipment item.";
            // For the off hand, the item must be an off-hand weapon and the hero must be an
            // infantry archetype that supports the wardrobe. Only then is the target slot
            // redirected to Shield.
            if (offHand)
            {
                if (!IsOffHandWeapon(info.Id)) return "Only a one-handed melee weapon goes in the off hand.";
                var role = C.UnitDef(State.Heroes.Require(heroId).UnitId)?.Role;
                if (role != TroopRole.Infantry) return "Only foot soldiers can fight with a weapon in each hand.";
                if (!Campaign.SupportsWardrobe(C.UnitDef(State.Heroes.Require(heroId).UnitId))) return "This archetype can't carry a second weapon.";
                slot = EquipmentSlot.Shield;
            }
            if (info.Kit != null && C.UnitDef(info.Kit.SourceUnitId) == null) return "This item's source content is unavailable.";
            var hero = State.Heroes.Require(heroId);
            // A new weapon must match the hero's role. The message names the role as ranged or
            // melee.
            if (slot == EquipmentSlot.Weapon && WeaponRole(info.Id) != C.UnitDef(hero.UnitId)!.Role)
            {
                return "Choose a weapon for this hero's " + (C.UnitDef(hero.UnitId)!.Role == TroopRole.Ranged ? "ranged" : "melee") + " combat role.";
            }
            if (!Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId)) && (slot == EquipmentSlot.Shield || slot == EquipmentSlot.Ammo))
            {
                return "This archetype can't carry shields or forged ammunition.";
            }
            var currentShield = hero.Loadout?.ShieldId ?? "";
            var currentAmmo = hero.Loadout?.AmmoId ?? "";
            // When the weapon changes, the shield or off-hand item already worn must still be
            // allowed next to the new weapon. When dual wielding, the message is reworded to refer
            // to the off-hand weapon.
            if (slot == EquipmentSlot.Weapon)
            {
                if (currentShield.Length > 0)
                {
                    var reason = ShieldHandReason(hero, info.Id);
                    if (reason.Length > 0)
                    {
                        return DualWields(hero) ? reason.Replace("take off the shield first", "take off the off-hand weapon first") : reason;
                    }
                    // A two-handed kit cannot replace the main weapon while an off-hand weapon is
                    // worn.
                    if (DualWields(hero) && info.Kit?.Hand == EquipmentHand.Both)
                    {
                        return "The " + info.Name + " fills both hands: take off the off-hand weapon first.";
                    }
                }
                // Ammo already worn must suit the new weapon, so the player is told to remove it
                // first.
                if (currentAmmo.Length > 0)
                {
                    var reason = AmmoReason(info.Id, currentAmmo);
                    if (reason.Length > 0) return "Take off the " + (ItemInfo(currentAmmo)?.Name ?? "ammunition") + " first. " + reason;
                }
            }
            if (slot == EquipmentSlot.Shield)
            {
                // A shield is checked against the weapon currently worn. The reworded message
                // reads "A x needs both hands." because there is no shield to take off yet.
                var reason = ShieldHandReason(hero, hero.Loadout?.WeaponId ?? "");
                if (reason.Length > 0) return reason.Replace(": take off the shield first.", ".");
                if (offHand)
                {
                    var weaponId = hero.Loadout?.WeaponId;
                    // A main-hand kit that is two-handed blocks putting anything into the off
                    // hand.
                    if (!string.IsNullOrEmpty(weaponId) && !IsOffHandWeapon(weaponId) && ItemInfo(weaponId)?.Kit?.Hand == EquipmentHand.Both)
                    {
                        return "The " + ItemInfo(weaponId)!.Name + " already fills both hands. Equip a single weapon first.";
                    }
                }
            }
            if (slot == EquipmentSlot.Ammo)
            {
                var reason = AmmoReason(hero.Loadout?.WeaponId ?? "", info.Id);
                if (reason.Length > 0) return reason;
            }
            // slot is the redirected Shield slot for off-hand requests, so "Already equipped"
            // compares against the right slot.
            var currentItemId = hero.Loadout?.ItemId(slot.Value);
            if (currentItemId == info.Id) return "Already equipped.";
            var party = State.PlayerParty;
            if (EquipmentCount(party, info.Id) < 1) return "Your party doesn't own that.";
            // Whatever is displaced goes back to the bag, so its own per-item limit must have
            // room.
            var displaced = ItemInfo(currentItemId);
            if (displaced != null && EquipmentCount(party, displaced.Id) >= displaced.Limit) return "Your bag cannot hold another " + displaced.Name + ".";
            // Net weight moves into the bag. For example, replacing a 4 kg piece with a 1.5 kg one
            // adds 2.5 kg, which must fit. If the new item is heavier, the net is zero or less and
            // the weight check is skipped.
            var netKg = (displaced?.Weight ?? 0) - info.Weight;
            if (netKg > 0 && C.CargoWeight(party) + netKg > C.CargoCapacity(party) + 1e-9) return "No room for the item you're taking off.";
            return "";
        }

        /// <summary>Moves a bag item onto a hero's gear slot (or their second,
        /// off hand); whatever was there goes back in the bag.</summary>
        public CommandResult EquipHeroItem(string? heroId, string itemId, bool offHand = false)
        {
            // Runs the same checks as the preview, so the item lookup and the bag dictionary below
            // are expected to be present.
            var reason = EquipmentEquipReason(heroId, itemId, offHand);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var info = ItemInfo(itemId)!;
            // The slot is chosen the same way as in the preview: Shield for the off hand,
            // otherwise the item's own slot.
            var slot = offHand ? EquipmentSlot.Shield : SlotOf(info)!.Value;
            var previous = ItemInfo(hero.Loadout?.ItemId(slot));
            var inventory = State.PlayerParty.Equipment!;
            // The new item leaves the bag and the displaced item, if any, returns. This keeps the
            // total number of pieces the same.
            SetEquipmentCount(inventory, info.Id, EquipmentCount(State.PlayerParty, info.Id) - 1);
            if (previous != null) SetEquipmentCount(inventory, previous.Id, EquipmentCount(State.PlayerParty, previous.Id) + 1);
            hero.Loadout ??= new HeroEquipmentState();
            hero.Loadout.SetItem(slot, info.Id);
            var message = hero.Name + " equipped " + info.Name + (offHand ? " in the off hand." : ".");
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>Whether a hero's equipped item in that slot can be taken off. Returns the reason, or "".</summary>
        public string EquipmentUnequipReason(string? heroId, EquipmentSlot slot)
        {
            var gate = EquipmentHeroReason(heroId);
            if (gate.Length > 0) return gate;
            // Rejects values cast into the enum that are not defined members.
            if (!Enum.IsDefined(typeof(EquipmentSlot), slot)) return "Unknown equipment slot.";
            var hero = State.Heroes.Require(heroId);
            var itemId = hero.Loadout?.ItemId(slot);
            var info = ItemInfo(itemId);
            // An empty slot or an unresolved id means the hero is using the archetype's built-in
            // gear.
            if (info == null) return "This slot is the archetype's own gear; there's nothing to take off.";
            // Any ammunition blocks removing the weapon, whether or not it is forged.
            if (slot == EquipmentSlot.Weapon && !string.IsNullOrEmpty(hero.Loadout!.AmmoId))
            {
                return "Take off the " + (ItemInfo(hero.Loadout.AmmoId)?.Name ?? "ammunition") + " first: it needs this weapon.";
            }
            // Without the equipped weapon the hero falls back to the archetype's own weapon. The
            // empty id tests whether the shield or off-hand item is still allowed then.
            if (slot == EquipmentSlot.Weapon && !string.IsNullOrEmpty(hero.Loadout!.ShieldId) && ShieldHandReason(hero, "").Length > 0)
            {
                return "Take off the " + (DualWields(hero) ? "off-hand weapon" : "shield") + " first: the hero's own weapon has no hand free for it.";
            }
            var party = State.PlayerParty;
            // The returning piece must fit under its bag limit and within cargo capacity.
            if (EquipmentCount(party, info.Id) >= info.Limit) return "Your bag cannot hold another " + info.Name + ".";
            if (C.CargoWeight(party) + info.Weight > C.CargoCapacity(party) + 1e-9) return "No room for the item you're taking off.";
            return "";
        }

        /// <summary>Takes a hero's equipped item off onto the bag, leaving the
        /// archetype's own gear for that slot.</summary>
        public CommandResult UnequipHeroItem(string? heroId, EquipmentSlot slot)
        {
            var reason = EquipmentUnequipReason(heroId, slot);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var info = ItemInfo(hero.Loadout!.ItemId(slot))!;
            SetEquipmentCount(State.PlayerParty.Equipment!, info.Id, EquipmentCount(State.PlayerParty, info.Id) + 1);
            hero.Loadout.SetItem(slot, "");
            var message = hero.Name + " returned " + info.Name + " to the party's bag.";
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        public EquipmentTradeQuote QuoteEquipmentTrade(string? itemId, bool buying)
        {
            var info = ItemInfo(itemId);
            // The price is set before any check: the list price when buying and SalePrice when
            // selling, or 0 for an unknown item. Reason starts as the general gear gate, so a
            // gated quote is returned at once.
            var quote = new EquipmentTradeQuote { Total = info == null ? 0 : buying ? info.Price : SalePrice(info), Reason = EquipmentCommandReason() };
            if (!quote.Ok) return quote;
            if (info == null) { quote.Reason = "Unknown equipment item."; return quote; }
            if (buying && info.Kind == OwnedItemKind.Material) { quote.Reason = "The outfitter doesn't sell smithing stock."; return quote; }
            // Forged weapons can be sold to the outfitter but never bought there.
            if (buying && info.Kind == OwnedItemKind.CraftedWeapon) { quote.Reason = "No forged weapons sold here."; return quote; }
            var settlement = C.CurrentSettlement();
            var party = State.PlayerParty;
            // The party must stand within 0.01 of a town it is allowed to enter.
            if (settlement == null || settlement.Type != SettlementType.Town || !C.CanEnter(party, settlement) || !(Vec2.Distance(party.Position, settlement.Position) <= 0.01)) { quote.Reason = "Find a friendly town's outfitter."; return quote; }
            var market = settlement.Market;
            // The outfitter must be fully set up, including by EnsureEquipmentFields, before any
            // trade.
            if (market == null || !market.Initialized || !market.EquipmentInitialized || market.EquipmentStock == null) { quote.Reason = "This outfitter is unavailable."; return quote; }
            var marketErrors = new List<string>();
            Diagnostics.EquipmentValidation.CheckInventory(State, market.EquipmentStock, "This outfitter", marketErrors);
            // Validates the outfitter's stock, in the same way as the bag check, before trading
            // against it.
            if (marketErrors.Count > 0) { quote.Reason = marketErrors[0]; return quote; }
            // Forged weapons and materials never rest in the outfitter's stock,
            // so its gear limit doesn't apply to them.
            var forgedWeapon = info.Kind == OwnedItemKind.CraftedWeapon;
            // Only items that rest in the outfitter's stock are bound by its per-item limit.
            var limited = !forgedWeapon && info.Kind != OwnedItemKind.Material;
            // The else-if chain stops at the first failing rule, so the order decides which
            // message is shown. Price and stock problems come before gold limits.
            if (info.Kit != null && C.UnitDef(info.Kit.SourceUnitId) == null) quote.Reason = "This item's source content is unavailable.";
            // Only buying clothing needs the outfitter's clothing to be set up.
            else if (info.Kind == OwnedItemKind.Clothing && !market.ClothingInitialized && buying) quote.Reason = "This outfitter has no clothing yet.";
            else if (market.Gold < 0 || State.PlayerClan.Gold < 0) quote.Reason = "The trading accounts are invalid.";
            else if (buying && EquipmentStock(settlement, info.Id) < 1) quote.Reason = "Sold out.";
            else if (!buying && EquipmentCount(party, info.Id) < 1) quote.Reason = "You can only sell what's in the bag.";
            else if (buying && EquipmentCount(party, info.Id) >= info.Limit) quote.Reason = "No room in the bag for another.";
            else if (!buying && limited && EquipmentStock(settlement, info.Id) >= info.Limit) quote.Reason = "The outfitter has no room for it.";
            else if (buying && C.CargoWeight(party) + info.Weight > C.CargoCapacity(party) + 1e-9) quote.Reason = "No room for that.";
            else if (buying && State.PlayerClan.Gold < quote.Total) quote.Reason = "Not enough denars.";
            else if (!buying && market.Gold < quote.Total) quote.Reason = "The outfitter can't afford it.";
            else if (buying && market.Gold > long.MaxValue - quote.Total) quote.Reason = "The outfitter can't hold any more money.";
            else if (!buying && State.PlayerClan.Gold > long.MaxValue - quote.Total) quote.Reason = "Your treasury's full.";
            return quote;
        }

        public CommandResult TradeEquipment(string? itemId, bool buying)
        {
            // The quote recomputes every rule, so the price charged is the price that was checked.
            var quote = QuoteEquipmentTrade(itemId, buying);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            var info = ItemInfo(itemId)!;
            var settlement = C.CurrentSettlement()!;
            var party = State.PlayerParty;
            var forged = info.Kind == OwnedItemKind.CraftedWeapon;
            // A sold forged weapon's record leaves the forge once none is left in the bag.
            SetEquipmentCount(party.Equipment!, info.Id, EquipmentCount(party, info.Id) + (buying ? 1 : -1));
            // Forged weapons never go into outfitter stock; their smithing record is removed once
            // the last one is sold. This matches the quote, which never lets them be bought back.
            if (forged) { if (EquipmentCount(party, info.Id) == 0) State.Smithing.Weapons.Remove(info.Id); }
            // Materials never go into the outfitter's stock.
            else if (info.Kind != OwnedItemKind.Material)
            {
                // Outfitter stock moves the opposite way to the bag. Forged weapons and materials
                // skip this step.
                SetEquipmentCount(settlement.Market!.EquipmentStock!, info.Id, EquipmentStock(settlement, info.Id) + (buying ? -1 : 1));
            }
            // The outfitter's gold is changed here. The clan's gold goes through Transact so the
            // ledger records it under EquipmentTrade.
            settlement.Market!.Gold += buying ? quote.Total : -quote.Total;
            var message = (buying ? "Bought " : "Sold ") + info.Name + " for " + quote.Total + " denars at " + settlement.Name + ".";
            State.Transact(State.PlayerClan, buying ? -quote.Total : quote.Total, LedgerAccount.EquipmentTrade, message, false);
            State.AddLog(LogCategory.Economy, message, settlement.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Why the named item can't currently be discarded. Returns the reason, or "".
        /// No settlement requirement: gear comes off the person or the pack wherever
        /// the party happens to be.
        /// </summary>
        public string EquipmentDropReason(string? itemId, int count)
        {
            var gate = EquipmentCommandReason();
            if (gate.Length > 0) return gate;
            if (ItemInfo(itemId) == null) return "Unknown equipment item.";
            // At most 1000 pieces can be dropped at once, and never more than the bag holds.
            if (count < 1 || count > 1000) return "Choose between 1 and 1000.";
            if (EquipmentCount(State.PlayerParty, itemId) < count) return "You're not carrying that many.";
            return "";
        }

        /// <summary>
        /// Discards pieces from the bag outright. No gold changes hands.
        /// </summary>
        public CommandResult DropEquipment(string? itemId, int count)
        {
            var reason = EquipmentDropReason(itemId, count);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var info = ItemInfo(itemId)!;
            var party = State.PlayerParty;
            // The count cannot go below zero, because the check required at least count pieces.
            var remaining = EquipmentCount(party, info.Id) - count;
            SetEquipmentCount(party.Equipment!, info.Id, remaining);
            // A forged weapon's record goes once none is left in the bag.
            if (info.Kind == OwnedItemKind.CraftedWeapon && remaining == 0) State.Smithing.Weapons.Remove(info.Id);
            var message = "Discarded " + (count == 1 ? info.Name : count + " " + info.Name) + ".";
            State.AddLog(LogCategory.Economy, message, party.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>What the party would be paid selling one resolved item.</summary>
        public long SalePrice(OwnedItemInfo? item)
        {
            if (item == null) return 0;
            // Non-forged items sell for half price, using integer division: a price of 75 pays 37.
            if (item.Kind != OwnedItemKind.CraftedWeapon) return item.Price / 2;
            var hero = State.PlayerHero;
            // Forged weapons sell for 65% if any party smith has the artisan perk, otherwise 30%.
            // The result is rounded and never below 1, so a price of 100 gives 65 or 30, and a
            // price of 1 still pays 1.
            var factor = C.PartySmiths().Any(h => C.HasHeroPerk(h, "perk.smith.artisan")) ? 0.65 : 0.30;
            return Math.Max(1L, (long)Math.Round(item.Price * factor));
        }

        /// <summary>Writes a count, forgetting empty rows so saves stay clean.</summary>
        internal static void SetEquipmentCount(SortedDictionary<string, int> inventory, string id, int count)
        {
            // Only an exact zero removes the row. Any other value, including a negative one, is
            // stored as given, so callers must keep counts in range.
            if (count == 0) { inventory.Remove(id); return; }
            inventory[id] = count;
        }
    }
}
