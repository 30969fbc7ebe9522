/*
 * Draws one hero's character tab strip and gear page in Unity's immediate-mode GUI, which is
 * rebuilt on every frame. The page holds the equipped-slot tiles, a stat preview, and a Bag, Shop,
 * Abilities or Role sub-view below them. All view state lives on the host: the selected slot, the
 * previewed item id, which sub-view is open and each scroll position. It is read through the
 * forwarding properties and written as Ui.X. DrawCharacterGearProfile lays out the header, tabs,
 * tiles and comparison, then hands the lower area to roles, abilities or an item list. That list
 * merges catalog items with forged weapons from the party bag. Actions ask Campaign for a reason
 * string first and enable the button only when it is null or empty. Each command's result goes to
 * CommandFeedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The character tabs and the gear, role and ability editors as one
    /// component the host (<see cref="CampaignUi"/>) owns. The host forwards to
    /// <see cref="ResetEquipmentView"/> and <see cref="OpenEquipmentShop"/>.
    /// The shared fields and helpers stay on the host and are reached as Ui.X.
    ///</summary>
    internal sealed class EquipmentPanel
    {
        /// <summary>
        /// The owning host. It holds every shared field and helper this panel uses, so the panel
        /// keeps no view state of its own between frames.
        /// </summary>
        CampaignUi Ui;
        internal EquipmentPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// These forwards are getter-only, so they can only read host state. Every change must be
        /// assigned through Ui, or it would not compile.
        /// </summary>
        Campaign C => Ui.C;
        bool _characterPerks => Ui._characterPerks;
        bool _characterOrigin => Ui._characterOrigin;
        bool _characterGear => Ui._characterGear;
        bool _equipmentShop => Ui._equipmentShop;
        bool _gearAbilities => Ui._gearAbilities;
        string _equipmentPreviewId => Ui._equipmentPreviewId;
        UnityEngine.GUIStyle _heading => Ui._heading;
        UnityEngine.GUIStyle _label => Ui._label;
        UnityEngine.GUIStyle _small => Ui._small;
        UnityEngine.GUIStyle _eyebrow => Ui._eyebrow;
        EquipmentSlot _equipmentSlot => Ui._equipmentSlot;

        /// <summary>
        /// Returns the gear page to its default view: the Weapon slot, the Bag sub-view (shop,
        /// abilities and role all off), no preview, and the bag, shop and role lists scrolled to
        /// the top. The ability list scroll is not touched here.
        /// </summary>
        internal void ResetEquipmentView()
        {
            Ui._equipmentSlot = EquipmentSlot.Weapon;
            Ui._equipmentShop = Ui._gearAbilities = Ui._gearRole = false; Ui._equipmentPreviewId = "";
            Ui._equipmentBagScroll = Ui._equipmentShopScroll = Ui._roleScroll = Vector2.zero;
        }

        /// <summary>
        /// Jumps straight to the player hero's gear page with the Shop sub-view open.
        /// ResetEquipmentView clears _equipmentShop, so the flag must be set after that call.
        /// Setting it first would leave the Bag showing.
        /// </summary>
        internal void OpenEquipmentShop()
        {
            Ui.OpenCharacters(false);
            Ui._selectedCharacterId = C.State.PlayerHeroId;
            Ui._characterGear = true; Ui._characterPerks = Ui._characterOrigin = false;
            Ui.CloseWardrobe();
            ResetEquipmentView(); Ui._equipmentShop = true;
        }

        /// <summary>
        /// Draws the Skills, Perks, Gear and Origin tabs and reports whether one was clicked this
        /// frame. Three 8 px gaps come off the width before it is split four ways. For example, a
        /// width of 424 gives w = 100, with buttons at offsets 0, 108, 216 and 324.
        /// </summary>
        internal bool DrawCharacterTabs(Rect r, Hero hero)
        {
            var w = (r.width - 24f) / 4f;
            var changed = false;
            // Skills has no flag of its own. It shows as selected when none of the other three is
            // set, and clicking it clears all three.
            if (Ui.IconButton(new Rect(r.x, r.y, w, r.height), UiIcon.Hero,
                    "Skills", "Spend focus so this hero learns faster.", true, !_characterPerks && !_characterOrigin && !_characterGear)) { Ui._characterPerks = Ui._characterOrigin = Ui._characterGear = false; changed = true; }
            if (Ui.IconButton(new Rect(r.x + w + 8f, r.y, w, r.height), UiIcon.Upgrade,
                    "Perks", "Choose role perks and retrain in a friendly town.", true, _characterPerks && !_characterOrigin && !_characterGear)) { Ui._characterPerks = true; Ui._characterOrigin = Ui._characterGear = false; changed = true; }
            // A pending level-up choice badge.
            if (C.HasPerkToChoose(hero.Id))
                Ui.PerkWaitingMark(new Rect(r.x + w * 2f + 8f - 24f, r.y + 4f, 20f, 20f), CampaignUi.PerkWaitingTip(hero));
            // Each tab's selected test also checks the flags that outrank it: Gear beats Origin,
            // and Origin beats Perks. Only one tab lights up even if several flags are set.
            if (Ui.IconButton(new Rect(r.x + (w + 8f) * 2f, r.y, w, r.height), UiIcon.Sword,
                    "Gear", "Weapons and outfits, plus the wardrobe for clothes and size. Buy and sell in friendly towns.", true, _characterGear)) { Ui._characterGear = true; Ui._characterPerks = Ui._characterOrigin = false; changed = true; }
            // The Origin tab exists only for heroes with creation data. The && short-circuit skips
            // IconButton entirely, so the fourth slot stays blank and cannot be clicked.
            if (hero.Creation != null &&
                Ui.IconButton(new Rect(r.x + (w + 8f) * 3f, r.y, w, r.height), UiIcon.Chronicle,
                    "Origin", "Your creation choices and starting bonuses.", true, _characterOrigin && !_characterGear)) { Ui._characterOrigin = true; Ui._characterPerks = Ui._characterGear = false; changed = true; }
            // A tab switch drops any pending retraining review and scrolls both profile views back
            // to the top, so the new tab never opens mid-list.
            if (changed) { Ui.ClearHeroRetrainingReview(); Ui._characterProfileScroll = Ui._companionProfileScroll = Vector2.zero; }
            return changed;
        }

        /// <summary>
        /// Lays out the gear page for one hero. recruitment marks a companion who has not joined
        /// yet: every editing control is then disabled or blocked with a "Recruit" message. player
        /// is true only for the player hero outside recruitment, and only that case gets a Role
        /// sub-view.
        /// </summary>
        internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment)
        {
            var x = r.x + 16f;
            var width = r.width - 32f;
            var player = hero.IsPlayer && !recruitment;
            // The Role sub-view exists only for the player. Clearing the flag keeps another hero
            // from opening on a view with no tab.
            if (!player) Ui._gearRole = false;
            // The title stops 356 px short of the right edge. The Horse button sits at width-346
            // (152 wide) and the Wardrobe button at width-186 (152 wide), and the help icon takes
            // the last 24 px.
            Ui.Title(new Rect(x, r.y + 10f, width - 356f, 34f), hero.Name);
            // An empty reason enables the Wardrobe button. During recruitment the non-empty text
            // both disables it and becomes its tooltip.
            var wardrobeReason = recruitment ? "Recruit this companion to change their clothing." : "";
            if (Ui.IconButton(new Rect(x + width - 186f, r.y + 12f, 152f, 32f), UiIcon.Outfit,
                    "Wardrobe", wardrobeReason.Length > 0 ? wardrobeReason
                        : Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId))
                            ? "Outfits, clothes piece by piece, colours and size."
                            : "Outfits. This archetype's own pieces and size are fixed.", wardrobeReason.Length == 0))
                Ui.OpenWardrobe(hero);
            var mount = C.Horse(hero.MountId);
            // Only the branch for a hero with a horse gets the closing "Change horses…" line,
            // because the + binds inside that last conditional. For example, a dismounted hero
            // reads "<name> keeps <horse> but goes on foot." followed by that line.
            var mountReason = recruitment ? "Recruit this companion to give them a horse."
                : mount == null ? "No horse of their own. Open the stable to give " + hero.Name + " one from your herd."
                : hero.Name + (hero.Dismounted ? " keeps " + mount.Name + " but goes on foot."
                    : C.HeroRides(hero) ? " rides " + mount.Name + "."
                    : " cannot ride " + mount.Name + " now: " + C.HorseRideReason(mount, hero))
                  + "\nChange horses, or go on foot, at the stable.";
            // The horse button is disabled during recruitment and shows as selected while the hero
            // actually rides. Clicking it closes the character panel before opening the stable for
            // this hero.
            if (Ui.IconButton(new Rect(x + width - 346f, r.y + 12f, 152f, 32f), UiIcon.Horse,
                    mount?.Name ?? "Horse", mountReason, !recruitment, C.HeroRides(hero)))
            { Ui._charactersOpen = false; Ui.OpenStable(hero.Id); }
            Ui.Icon(new Rect(x + width - 24f, r.y + 17f, 22f, 22f), UiIcon.Help, Ui.Muted,
                "Pick a slot, then an item to compare. Gear comes from the shared party bag; each town purchase adds one.\n" +
                "An empty slot falls back to the archetype's own gear, which can't be sold.\n" +
                "Forged weapons land in the weapon bag; shields and forged arrows or bolts have their own slots.\n" +
                "Weapon sets fill both hands. A single weapon leaves the hero's own off hand, unless you put a shield or a second one-hander there (select Off hand).\n" +
                "A shield needs a free hand (one-handed or throwing weapons); arrows need a forged bow and bolts a forged crossbow.\n" +
                "Looks are all in the wardrobe: outfits, single clothing pieces, colours and size.\n" +
                "Skills, hiring and companion actions are on the other character tabs.");
            DrawCharacterTabs(new Rect(x, r.y + 52f, width, 28f), hero);
            // The equipped tiles form a 2×2 grid with a 10 px gutter. The Looks tile takes the
            // place where an Outfit slot tile would go, and the stat comparison row runs under the
            // grid.
            var halfW = (width - 10f) / 2f;
            DrawEquippedSlot(new Rect(x, r.y + 92f, halfW, 54f), hero, EquipmentSlot.Weapon, recruitment);
            DrawEquippedSlot(new Rect(x + halfW + 10f, r.y + 92f, halfW, 54f), hero, EquipmentSlot.Shield, recruitment);
            DrawEquippedSlot(new Rect(x, r.y + 152f, halfW, 54f), hero, EquipmentSlot.Ammo, recruitment);
            DrawLooksTile(new Rect(x + halfW + 10f, r.y + 152f, halfW, 54f), hero, recruitment);
            DrawEquipmentComparison(new Rect(x, r.y + 214f, width, 27f), hero);

            // The rest of the page is laid out against a rect shifted down 46 px. So r.y + 207
            // here sits 253 px below the original top, clear of the comparison row that ends at
            // 241.
            r = new Rect(r.x, r.y + 46f, r.width, r.height - 46f);
            var roleActive = Ui._gearRole;
            // Player tabs are narrower to make room for the Role button. For the player: Bag at 0,
            // Shop at 92, Abilities at 184 (108 wide), Role at 300, and the weight readout from
            // 404. For anyone else: Shop at 112, Abilities at 224 (124 wide), and the readout from
            // 360.
            var tabW = player ? 84f : 104f; var abilityTabW = player ? 108f : 124f; var nextTabX = tabW + 8f;
            // The sub-view flags are not cleared as a set by every button: Abilities leaves the
            // shop flag, and Role leaves both. The selected tests and the returns below give role
            // precedence, then abilities, then shop, then bag.
            if (Ui.IconButton(new Rect(x, r.y + 207f, tabW, 30f), UiIcon.Quartermaster,
                    "Bag", "Shared equipment carried by your party.", true, !_equipmentShop && !_gearAbilities && !roleActive))
            { Ui._equipmentShop = Ui._gearAbilities = Ui._gearRole = false; Ui._equipmentPreviewId = ""; }
            if (Ui.IconButton(new Rect(x + nextTabX, r.y + 207f, tabW, 30f), UiIcon.Town,
                    "Shop", "Town equipment stock. Each purchase buys one item.", true, _equipmentShop && !_gearAbilities && !roleActive))
            { Ui._equipmentShop = true; Ui._gearAbilities = Ui._gearRole = false; Ui._equipmentPreviewId = ""; }
            if (Ui.IconButton(new Rect(x + nextTabX * 2f, r.y + 207f, abilityTabW, 30f), UiIcon.Upgrade,
                    "Abilities", "Special abilities this hero has won in tournaments. Up to 5 can be on at once.", true, _gearAbilities && !roleActive))
            { Ui._gearAbilities = true; Ui._gearRole = false; Ui._equipmentPreviewId = ""; }
            // The weight readout starts 12 px after the Abilities tab, or 100 px further when the
            // 92 px Role button is drawn.
            var rightActionX = nextTabX * 2f + abilityTabW + 12f;
            if (player)
            {
                var unitDef = C.UnitDef(hero.UnitId);
                if (Ui.IconButton(new Rect(x + nextTabX * 2f + abilityTabW + 8f, r.y + 207f, 92f, 30f),
                        CampaignUi.CreationUnitIcon(unitDef), "Role",
                        "You fight as " + (unitDef?.Name ?? "?") + " (" + EquipmentRole(unitDef) + "). Choose another of your culture's troops to fight as.",
                        true, roleActive))
                { Ui._gearRole = true; Ui._roleScroll = Vector2.zero; Ui._equipmentPreviewId = ""; }
                rightActionX += 100f;
            }
            var party = C.State.PlayerParty;
            Ui.IconValue(new Rect(x + rightActionX, r.y + 209f, width - rightActionX, 26f), UiIcon.Quartermaster,
                $"{C.CargoWeight(party):0.#} / {C.CargoCapacity(party):0.#}",
                $"Weight carried / capacity. The bag holds {C.EquipmentWeight(party):0.#} of it; what's worn doesn't count.");
            // Role and Abilities replace the item list entirely. The tabs and weight readout above
            // are already drawn by this point.
            if (Ui._gearRole)
            {
                DrawHeroRoles(new Rect(x, r.y + 247f, width, r.height - 261f), hero);
                return;
            }
            if (_gearAbilities)
            {
                DrawHeroAbilities(new Rect(x, r.y + 247f, width, r.height - 261f), hero, recruitment);
                return;
            }
            var settlement = C.State.Settlements.Get(party?.CurrentSettlementId);
            // Trading is local only while the party is standing in a town; villages and castles
            // don't count.
            var local = party?.State == PartyState.InSettlement && settlement?.Type == SettlementType.Town;
            // The shop header shows the town and its merchant's gold only when trading is local.
            // Otherwise, or when the town has no market, it falls back to "Visit a town" and "—".
            if (_equipmentShop)
            {
                Ui.IconValue(new Rect(x, r.y + 247f, width - 150f, 24f), UiIcon.Town,
                    local ? settlement.Name : "Visit a town", "Equipment sellers are in friendly towns.", Ui.Muted);
                Ui.IconValue(new Rect(x + width - 142f, r.y + 247f, 142f, 24f), UiIcon.Gold,
                    local && settlement.Market != null ? settlement.Market.Gold.ToString("N0") : "—", "What the merchant has to buy your gear with.", Ui.Muted);
            }
            else
            {
                // The bag header shows the shared-equipment note when the hero may equip.
                // Otherwise the reason becomes the tooltip and the label reads "Read only", or
                // "Recruit to equip" during recruitment.
                var reason = recruitment
                    ? "Recruit this companion before changing their equipment."
                    : C.EquipmentHeroReason(hero.Id);
                Ui.IconValue(new Rect(x, r.y + 247f, width, 24f), string.IsNullOrEmpty(reason) ? UiIcon.Check : UiIcon.Locked,
                    string.IsNullOrEmpty(reason) ? "Shared party equipment" : recruitment ? "Recruit to equip" : "Read only",
                    string.IsNullOrEmpty(reason)
                        ? "Any hero in your party who can use it can equip it, or sell it in a friendly town."
                        : reason,
                    Ui.Muted);
            }
            // The Shield tile stands for the whole off hand. With it selected, the list also
            // includes off-hand catalog kits and forged weapons that can go in the off hand.
            var offHandList = _equipmentSlot == EquipmentSlot.Shield;
            // Catalog items matching the slot are listed every time in Shop mode, whatever the
            // local stock. In Bag mode only those with a positive party count are listed, followed
            // by matching forged weapons from the bag. Ids that ItemInfo cannot resolve are
            // dropped.
            var items = EquipmentCatalog.All
                .Where(item => (item.Slot == _equipmentSlot || offHandList && EquipmentCatalog.OffHandKit(item))
                               && (_equipmentShop || C.EquipmentCount(party, item.Id) > 0))
                .Select(item => C.ItemInfo(item.Id))
                .Concat(!_equipmentShop
                    ? OwnedForgedWeapons(party).Where(info => C.EquipmentSlotOf(info.Id) == _equipmentSlot
                                                              || offHandList && C.IsOffHandWeapon(info.Id))
                    : Enumerable.Empty<OwnedItemInfo>())
                .Where(item => item != null).ToList();
            var listRect = new Rect(x, r.y + 281f, width, r.height - 295f);
            var viewWidth = width - 24f;
            // A ref local picks one of two host fields, so the shop and bag lists keep separate
            // scroll positions. The assignment below writes straight back to the chosen field.
            ref var scroll = ref (_equipmentShop ? ref Ui._equipmentShopScroll : ref Ui._equipmentBagScroll);
            // Rows are 76 px tall on an 84 px pitch, so content height is count × 84, but never
            // less than the view. For example, 5 items need 420 px.
            scroll = GUI.BeginScrollView(listRect, scroll,
                new Rect(0, 0, viewWidth, Math.Max(listRect.height, items.Count * 84)));
            // An empty list gets an icon plus a headline and a hint chosen by the selected slot.
            if (items.Count == 0)
            {
                Ui.Icon(new Rect(viewWidth / 2f - 20f, 26f, 40f, 40f), UiIcon.Quartermaster, Ui.Muted);
                GUI.Label(new Rect(0, 86f, viewWidth, 24f),
                    _equipmentSlot == EquipmentSlot.Weapon
                        ? "No weapons in the bag"
                        : _equipmentSlot == EquipmentSlot.Shield
                            ? "No shields or one-handed weapons in the bag"
                        : _equipmentSlot == EquipmentSlot.Ammo
                            ? "No forged arrows or bolts in the bag"
                        : "No outfits in the bag", _heading);
                GUI.Label(new Rect(0, 118f, viewWidth, 24f),
                    _equipmentSlot == EquipmentSlot.Weapon || _equipmentSlot == EquipmentSlot.Shield
                        ? "Visit a town equipment shop or forge one at a smithy."
                        : _equipmentSlot == EquipmentSlot.Outfit
                            ? "Visit a town equipment shop."
                            : "Forge them at a town's smithy.", _small);
            }
            for (int index = 0; index < items.Count; index++)
                DrawEquipmentItem(new Rect(0f, index * 84f, viewWidth, 76f), hero, items[index], settlement, local, recruitment);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lists the hero's won abilities with an on or off switch for each. A null list is treated
        /// as empty, and the rows iterate over a copy of it. banner holds the recruitment message
        /// or the campaign's reason why abilities can't be used. It is appended to the header only
        /// when non-empty.
        /// </summary>
        internal void DrawHeroAbilities(Rect r, Hero hero, bool recruitment)
        {
            var held = (hero.Abilities ?? new List<string>()).ToList();
            var banner = recruitment ? "Recruit this companion to use their abilities." : C.AbilityHeroReason(hero.Id);
            Ui.IconValue(new Rect(r.x, r.y, r.width, 24f), UiIcon.Upgrade,
                C.ActiveAbilityCount(hero) + " / 5 abilities on" + (banner.Length > 0 ? " · " + banner : ""),
                "TABS unit-creator abilities, won at tournaments. Active ones go with this hero into every battle. While you control your hero, use TABS's special-ability key.", Ui.Muted);
            var listRect = new Rect(r.x, r.y + 34f, r.width, r.height - 34f);
            var viewWidth = r.width - 24f;
            // The 60 px row pitch (52 px rows) sets the scroll content height, with the view
            // height as the floor.
            Ui._abilityScroll = GUI.BeginScrollView(listRect, Ui._abilityScroll,
                new Rect(0, 0, viewWidth, Math.Max(listRect.height, held.Count * 60)));
            if (held.Count == 0)
            {
                Ui.Icon(new Rect(viewWidth / 2f - 20f, 26f, 40f, 40f), UiIcon.Upgrade, Ui.Muted);
                GUI.Label(new Rect(0, 86f, viewWidth, 24f), "No special abilities yet", _heading);
                GUI.Label(new Rect(0, 118f, viewWidth, 44f), "Win them as tournament prizes. A town's arena shows its tournament's prize.", _small);
            }
            for (var index = 0; index < held.Count; index++)
            {
                var key = held[index];
                var on = C.AbilityActive(hero, key);
                var row = new Rect(0, index * 60f, viewWidth, 52f);
                Ui.Surface(row);
                if (on) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(row.x + 12f, row.y + 13f, 26f, 26f), UiIcon.Upgrade, on ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(row.x + 50f, row.y + 4f, viewWidth - 200f, 26f), C.AbilityName(key), _heading);
                GUI.Label(new Rect(row.x + 50f, row.y + 28f, viewWidth - 200f, 20f), on ? "On in battle" : "Off", _small);
                // During recruitment every toggle reuses the banner text. Otherwise the campaign
                // checks the specific change, to the opposite of the current state. The button is
                // enabled only when that reason is empty.
                var toggleReason = recruitment ? banner : C.AbilityToggleReason(hero.Id, key, !on);
                if (Ui.IconButton(new Rect(row.xMax - 136f, row.y + 10f, 126f, 32f), on ? UiIcon.Locked : UiIcon.Check,
                        on ? "Switch off" : "Switch on",
                        toggleReason.Length == 0 ? (on ? "Stop using " : "Use ") + C.AbilityName(key) + " in battle." : toggleReason, toggleReason.Length == 0, !on))
                    Ui.CommandFeedback(C.SetAbilityActive(hero.Id, key, !on));
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Falls back to the word "Role" when the hero has no resolvable unit.
        /// </summary>
        static string EquipmentRole(UnitDef unit) => unit == null ? "Role" : Campaign.RoleName(unit.Role);
        /// <summary>
        /// Upper-cases only the first character, so "melee" becomes "Melee". An empty string is
        /// returned unchanged rather than indexed.
        /// </summary>
        static string Capitalised(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        /// <summary>
        /// Lists the archetypes this hero may fight as. The current one is outlined and marked
        /// "Fighting as", and every other one gets a "Fight as" button. That button is enabled only
        /// when the campaign gives no blocking reason.
        /// </summary>
        internal void DrawHeroRoles(Rect r, Hero hero)
        {
            var current = C.UnitDef(hero.UnitId);
            var options = C.HeroArchetypes(hero.Id);
            Ui.IconValue(new Rect(r.x, r.y, r.width, 24f), CampaignUi.CreationUnitIcon(current),
                "You fight as " + (current?.Name ?? "?") + " · " + EquipmentRole(current),
                "Your TABS unit in battle, and how you fight: melee, ranged or support. Skills, clothes, horse and abilities stay as they are; gear the new troop can't use goes back to the bag. The ratings are for auto-resolved battles.",
                Ui.Muted);
            var listRect = new Rect(r.x, r.y + 34f, r.width, r.height - 34f);
            var viewWidth = r.width - 24f;
            Ui._roleScroll = GUI.BeginScrollView(listRect, Ui._roleScroll,
                new Rect(0, 0, viewWidth, Math.Max(listRect.height, options.Count * 72)));
            for (int index = 0; index < options.Count; index++)
            {
                var option = options[index];
                // The trailing underscore keeps this per-row flag apart from the current unit
                // definition fetched above.
                var current_ = option.Id == hero.UnitId;
                var row = new Rect(0f, index * 72f, viewWidth, 64f);
                Ui.Surface(row);
                if (current_) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(row.x + 12f, row.y + 18f, 28f, 28f), CampaignUi.CreationUnitIcon(option), current_ ? Ui.Brass : Ui.Paper);
                GUI.Label(new Rect(row.x + 52f, row.y + 6f, viewWidth - 206f, 28f), option.Name, _heading);
                // The role label gets 118 px, then three 56 px cells show the attack, defense and
                // health ratings starting at x + 172.
                GUI.Label(new Rect(row.x + 52f, row.y + 36f, 118f, 22f), Capitalised(EquipmentRole(option)) + " · Tier " + option.Tier, _small);
                Ui.IconValue(new Rect(row.x + 172f, row.y + 35f, 56f, 23f), UiIcon.Sword, option.Attack.ToString("0.#"), "Auto-resolution attack rating");
                Ui.IconValue(new Rect(row.x + 172f + 56f, row.y + 35f, 56f, 23f), UiIcon.Shield, option.Defense.ToString("0.#"), "Auto-resolution defense rating");
                Ui.IconValue(new Rect(row.x + 172f + 112f, row.y + 35f, 56f, 23f), UiIcon.Health, option.Health.ToString("0.#"), "Auto-resolution health rating");
                if (current_)
                    Ui.IconValue(new Rect(row.xMax - 146f, row.y + 20f, 136f, 24f), UiIcon.Check, "Fighting as", "", Ui.Brass);
                else
                {
                    var blocked = C.ArchetypeChangeReason(hero.Id, option.Id);
                    // ArchetypeReturns gives the slots the new troop couldn't use. Each slot is
                    // turned into the name of the item the hero holds there. Slots with no named
                    // item are dropped, so the tooltip lists only real gear that would go back to
                    // the bag.
                    var dropped = C.ArchetypeReturns(hero.Id, option.Id)
                        .Select(slot => C.ItemInfo(hero.Loadout?.ItemId(slot))?.Name)
                        .Where(n => !string.IsNullOrEmpty(n)).ToList();
                    // A non-empty block reason replaces the whole tooltip. Otherwise the tooltip
                    // shows the role, any returned items and the option's notes, each on its own
                    // line.
                    var tip = blocked.Length > 0
                        ? blocked
                        : "Fight as " + option.Name + " (" + EquipmentRole(option) + ")."
                          + (dropped.Count > 0 ? "\nGoes back to the bag: " + string.Join(", ", dropped) + "." : "")
                          + (string.IsNullOrEmpty(option.Notes) ? "" : "\n" + option.Notes);
                    if (Ui.IconButton(new Rect(row.xMax - 146f, row.y + 16f, 136f, 32f),
                            CampaignUi.CreationUnitIcon(option), "Fight as", tip, blocked.Length == 0))
                        Ui.CommandFeedback(C.ChangeHeroArchetype(hero.Id, option.Id));
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Outfits are edited only in the wardrobe. So an Outfit slot selection is forced back to
        /// Weapon here, before the item list below reads the slot in this same frame.
        /// </summary>
        void DrawLooksTile(Rect r, Hero hero, bool recruitment)
        {
            if (_equipmentSlot == EquipmentSlot.Outfit) Ui._equipmentSlot = EquipmentSlot.Weapon;
            Ui.Surface(r);
            var outfit = C.ItemInfo(hero.Loadout?.OutfitId)?.Name ?? "Archetype's own";
            var tooltip = recruitment
                ? "Recruit this companion to change their looks."
                : "Looks: " + outfit + ".\nOpen the wardrobe for outfits, clothing pieces, colours and size.";
            // The invisible button covers the whole tile and is always drawn. During recruitment
            // the click is simply ignored, and the tooltip explains why.
            if (Ui.UiButton(r, new GUIContent("", tooltip), GUIStyle.none) && !recruitment)
                Ui.OpenWardrobe(hero);
            Ui.Icon(new Rect(r.x + 9f, r.y + 15f, 24f, 24f), UiIcon.Outfit, Ui.Brass);
            GUI.Label(new Rect(r.x + 43f, r.y + 4f, r.width - 82f, 20f), "Looks", _eyebrow);
            GUI.Label(new Rect(r.x + 43f, r.y + 24f, r.width - 82f, 28f), outfit, _label);
            Ui.Hint(r, tooltip);
        }

        /// <summary>
        /// Draws one equipped-slot tile. The left part, all but the last 38 px, is an invisible
        /// button that selects the slot for browsing. Selecting clears the preview and scrolls both
        /// lists back to the top. The right 38 px holds the remove button, which is shown only when
        /// an owned item fills the slot.
        /// </summary>
        internal void DrawEquippedSlot(Rect r, Hero hero, EquipmentSlot slot, bool recruitment)
        {
            Ui.Surface(r);
            var buttonRect = new Rect(r.x, r.y, r.width - 38f, r.height);
            if (Ui.UiButton(buttonRect, GUIContent.none, GUIStyle.none))
            { Ui._equipmentSlot = slot; Ui._equipmentPreviewId = ""; Ui._equipmentBagScroll = Ui._equipmentShopScroll = Vector2.zero; }
            if (_equipmentSlot == slot) Ui.Outline(r, Ui.Brass);
            var item = C.ItemInfo(hero.Loadout?.ItemId(slot));
            Ui.Icon(new Rect(r.x + 9f, r.y + 15f, 24f, 24f),
                slot == EquipmentSlot.Ammo ? UiIcon.Bow
                : slot == EquipmentSlot.Shield ? UiIcon.Shield
                : slot == EquipmentSlot.Weapon ? UiIcon.Sword : UiIcon.Outfit,
                Ui.Brass);
            // For the Weapon slot, the eyebrow reads "Forged weapon" for a crafted item and
            // "Weapon" for a main-hand-only kit. Anything else reads "Weapon set", and that
            // includes an empty slot, since a null Kit fails the pattern.
            GUI.Label(new Rect(r.x + 43f, r.y + 4f, r.width - 82f, 20f),
                slot == EquipmentSlot.Ammo ? "Arrows or bolts"
                : slot == EquipmentSlot.Shield
                    ? (C.DualWields(hero) ? "Off hand · second weapon" : "Off hand")
                : slot != EquipmentSlot.Weapon ? "Outfit" : item is { Kind: OwnedItemKind.CraftedWeapon } ? "Forged weapon"
                    : item?.Kit is { Hand: EquipmentHand.Main } ? "Weapon" : "Weapon set", _eyebrow);
            // Weapons and shields get a stat-sheet button, so their name label is narrowed by
            // another 34 px to make room for it.
            var extra = item != null && (item.IsWeapon || item.Kind == OwnedItemKind.Shield);
            GUI.Label(new Rect(r.x + 43f, r.y + 24f, r.width - (extra ? 116 : 82), 28f), item?.Name ??
                ((slot == EquipmentSlot.Shield || slot == EquipmentSlot.Ammo) ? "Archetype's own" : "Archetype default"), _label);
            if (extra) Ui.WeaponSheetButton(new Rect(r.xMax - 66f, r.y + 13f, 28f, 28f), item.Id, hero.Id);
            var reason = recruitment ? "Recruit this companion to change equipment." : C.EquipmentUnequipReason(hero.Id, slot);
            if (item != null && Ui.IconButton(new Rect(r.xMax - 34f, r.y + 13f, 26f, 28f), UiIcon.Close, "",
                    string.IsNullOrEmpty(reason) ? "Return " + item.Name + " to the party bag and restore the original archetype slot." : reason,
                    string.IsNullOrEmpty(reason)))
                Ui.CommandFeedback(C.UnequipHeroItem(hero.Id, slot));
            // The hint covers the same area as the select button. The 30 % dual-wield share is
            // formatted with the current culture's percent pattern.
            Ui.Hint(new Rect(r.x, r.y, r.width - 38f, r.height),
                (item?.Name ?? "Original " + (C.UnitDef(hero.UnitId)?.Name ?? "archetype") + " equipment") +
                (slot == EquipmentSlot.Ammo ? "\nSelect to browse forged arrows (for a forged bow) and bolts (for a forged crossbow)."
                 : slot == EquipmentSlot.Shield ? "\nThe off hand holds a shield or a second one-handed weapon. A shield raises defence (forged shields break after enough blows); a second weapon adds " + (0.3).ToString("P0") + " of the weaker weapon's attack. Foot soldiers only, beside a one-handed weapon."
                 : slot == EquipmentSlot.Weapon ? "\nSelect to browse compatible weapons." : "\nLooks only. No change to health, attack or defence.") +
                (item == null ? "\nThis intrinsic equipment cannot be removed or sold." : "\nRemove to return this owned item to the party bag."));
        }

        /// <summary>
        /// Shows attack, defence and ranged strength for the equipped kit. When a weapon or shield
        /// is being previewed, it shows the values with that item swapped in, each followed by its
        /// change. A non-weapon preview, or none at all, leaves the loadout unchanged, so the row
        /// reads "Equipped".
        /// </summary>
        internal void DrawEquipmentComparison(Rect r, Hero hero)
        {
            var current = C.HeroEquipmentStats(hero);
            var preview = C.ItemInfo(_equipmentPreviewId);
            // A weapon or shield joins the hand its slot says; the wrong-role advisory is
            // primaries-only (a shield has no role).
            var weapon = preview != null && (preview.IsWeapon || preview.Kind == OwnedItemKind.Shield);
            // A main-slot weapon whose role differs from the hero's unit role gets a warning in
            // place of the numbers, and no stats are computed for it.
            if (preview != null && C.EquipmentSlotOf(preview.Id) == EquipmentSlot.Weapon && weapon
                && C.WeaponRole(preview.Id) != C.UnitDef(hero.UnitId)?.Role)
            {
                Ui.IconValue(r, UiIcon.Warning, "Different combat role", preview.Name + " won't suit this hero: melee heroes take melee weapons, ranged heroes ranged kits. Keep it for someone else.", Ui.Muted);
                return;
            }
            // The preview works on a copy of the loadout, or on a fresh empty one when the hero
            // has none, so the hero's real equipment is not touched.
            var loadout = hero.Loadout?.Copy() ?? new HeroEquipmentState();
            var slot = weapon ? C.EquipmentSlotOf(preview.Id) : null;
            // With the off hand selected, a weapon that can be carried there is previewed in the
            // Shield slot. This matches what the "Off hand" equip button does.
            if (weapon && slot == EquipmentSlot.Weapon && _equipmentSlot == EquipmentSlot.Shield
                && C.IsOffHandWeapon(preview.Id))
                slot = EquipmentSlot.Shield;
            if (weapon && slot != null) loadout.SetItem(slot.Value, preview.Id);
            var stats = C.HeroEquipmentStats(hero, loadout);
            var live = weapon;
            GUI.Label(new Rect(r.x, r.y + 3f, 74f, 22f), live ? "Preview" : "Equipped", _small);
            var cell = (r.width - 82f) / 3f;
            // now holds the stats with the preview and then holds the current stats, so delta is
            // preview minus equipped. For example, an attack of 12 going to 13.5 shows "13.5
            // (+1.5)".
            double[] now = { stats.Attack, stats.Defense, stats.Ranged };
            double[] then = { current.Attack, current.Defense, current.Ranged };
            string[] labels = { "Attack", "Defence", "Ranged strength" };
            var icons = new[] { UiIcon.Sword, UiIcon.Shield, UiIcon.Bow };
            for (int index = 0; index < now.Length; index++)
            {
                var delta = now[index] - then[index];
                // The short label hides changes of .001 or less. The tooltip format's third
                // section prints an exact zero as "0" rather than a signed value.
                var text = now[index].ToString("0.#") + (live && Math.Abs(delta) > .001 ? " (" + delta.ToString("+0.#;-0.#") + ")" : "");
                Ui.IconValue(new Rect(r.x + 82f + index * cell, r.y, cell - 4f, r.height), icons[index], text,
                    labels[index] + ": " + now[index].ToString("0.##") +
                    (live ? "\n" + preview.Name + " compared with equipped kit: " + delta.ToString("+0.##;-0.##;0") : "\nCurrent hero equipment.") +
                    "\nCampaign combat rating. Health stays as it was.", live && delta != 0 ? Ui.Brass : Ui.Paper);
            }
        }
        /// <summary>
        /// Builds the stats suffix for a forged weapon's tooltip, starting with " · ". The fields
        /// shown depend on the weapon family of its class. A missing weapon or stats, or a family
        /// not handled here, gives an empty string. Crossbows label their draw speed as "reload",
        /// and other ranged classes as "draw".
        /// </summary>
        internal static string ForgedSummary(CraftedWeaponState w)
        {
            var stats = w?.Stats;
            if (stats == null) return "";
            switch (Smithing.ClassDef(w.Class).Family)
            {
                case WeaponFamily.Melee:
                    return " · " + stats.HitPoints.ToString("0") + " hit points · speed " + stats.Handling.ToString("0")
                           + " · " + stats.Breadth.ToString("0") + " cm wide";
                case WeaponFamily.Thrown:
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    return " · " + stats.MissileDamage.ToString("0.#") + " damage · speed " + stats.MissileSpeed.ToString("0")
                           + " · accuracy " + stats.Accuracy.ToString("0")
                           + (w.Class == WeaponClass.Crossbow ? " · reload " : " · draw ") + stats.DrawSpeed.ToString("0")
                           + " · range " + stats.Range.ToString("0") + " m";
                // Ammo reports bonuses, so its damage and accuracy carry a plus sign, and the
                // damage is tagged with the lower-cased missile kind.
                case WeaponFamily.Ammo:
                    return " · +" + stats.MissileDamage.ToString("0.#") + " " + stats.MissileKind.ToString().ToLowerInvariant()
                           + " damage · +" + stats.Accuracy.ToString("0") + " accuracy";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Returns the forged items in the party bag with a positive count, sorted by name and then
        /// by id in ordinal order, so the list order holds steady between frames. A null party, or
        /// an id that doesn't resolve, adds nothing.
        /// </summary>
        internal IEnumerable<OwnedItemInfo> OwnedForgedWeapons(Party party)
            => (party?.Equipment ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
                .Where(entry => entry.Value > 0 && Smithing.IsCraftedId(entry.Key))
                .Select(entry => C.ItemInfo(entry.Key))
                .Where(info => info != null)
                .OrderBy(info => info.Name, StringComparer.Ordinal)
                .ThenBy(info => info.Id, StringComparer.Ordinal);
        /// <summary>
        /// Draws one row of the bag or shop list. The left part, all but the last 118 px, is an
        /// invisible button that makes the item the preview. The right 110 px holds either a Buy
        /// button, or Equip and Sell buttons.
        /// </summary>
        internal void DrawEquipmentItem(Rect r, Hero hero, OwnedItemInfo item, Settlement settlement, bool local, bool recruitment)
        {
            Ui.Surface(r);
            var buttonRect = new Rect(r.x, r.y, r.width - 118f, r.height);
            if (Ui.UiButton(buttonRect, GUIContent.none, GUIStyle.none)) Ui._equipmentPreviewId = item.Id;
            if (_equipmentPreviewId == item.Id) Ui.Outline(r, Ui.Brass);
            // Only forged items look up their slot. A forged piece that goes in the Shield slot
            // gets the shield icon ahead of the generic forge icon.
            var itemSlot = item.Kind == OwnedItemKind.CraftedWeapon ? C.EquipmentSlotOf(item.Id) : (EquipmentSlot?)null;
            Ui.Icon(new Rect(r.x + 10f, r.y + 13f, 24f, 24f),
                item.Kind == OwnedItemKind.Outfit ? UiIcon.Outfit
                : itemSlot == EquipmentSlot.Shield || item.Kind == OwnedItemKind.Shield ? UiIcon.Shield
                : item.Kind == OwnedItemKind.CraftedWeapon ? UiIcon.Forge
                : C.WeaponRole(item.Id) == TroopRole.Ranged ? UiIcon.Bow : UiIcon.Sword);
            var extra = item.IsWeapon || item.Kind == OwnedItemKind.Shield;
            GUI.Label(new Rect(r.x + 44f, r.y + 8f, r.width - (extra ? 212 : 174), 36f), item.Name, _label);
            if (extra) Ui.WeaponSheetButton(new Rect(r.xMax - 150f, r.y + 22f, 32f, 32f), item.Id, hero.Id);
            // In the shop the count is the local merchant's stock, or 0 away from a town. In the
            // bag it is the party's unequipped count.
            Ui.IconValue(new Rect(r.x + 44f, r.y + 45f, 90f, 23f), _equipmentShop ? UiIcon.Shop : UiIcon.Quartermaster, (_equipmentShop
                ? local ? C.EquipmentStock(settlement, item.Id) : 0
                : C.EquipmentCount(C.State.PlayerParty, item.Id)).ToString(), _equipmentShop ? "Items in local merchant stock." : "Unequipped items in the shared party bag.", Ui.Muted);
            Ui.IconValue(new Rect(r.x + 140f, r.y + 45f, 94f, 23f), UiIcon.Quartermaster, item.Weight.ToString("0.#"), "Weight of one item while in the bag.", Ui.Muted);
            // This availability reason, when present, blocks both buying and equipping and is
            // added to the tooltip. It is outranked only by the recruitment message.
            var recruitEquip = HeroEquipmentBlueprints.AvailabilityReason(C, item.Id);
            Ui.Hint(buttonRect,
                item.Name +
                (item.Kind == OwnedItemKind.Outfit ? "\nCosmetic. No stat changes."
                 : item.Kind == OwnedItemKind.CraftedWeapon
                     ? "\nForged · tier " + item.Crafted.Tier + " · " + Smithing.ClassDef(item.Crafted.Class).Name
                       + ForgedSummary(item.Crafted) + ". Select to compare with what is equipped."
                 : item.Kind == OwnedItemKind.Shield
                     ? "\nShield on its own: +" + (item.Kit.ShieldDefense).ToString("P0") + " defence. Needs a free hand. Select to compare."
                 : item.Kit is { Hand: EquipmentHand.Main }
                     ? "\nSingle weapon: goes with the hero's own off hand or a shield, or in the off hand as a second weapon. Select to compare."
                 : item.Kit?.Slot == EquipmentSlot.Weapon
                     ? "\nWeapon set: fills both hands as the " + (C.UnitDef(item.Kit.SourceUnitId)?.Name ?? "troop") + " carries it. Select to compare."
                     : "\nSelect to compare with the current kit.") +
                "\nWeight: " + item.Weight.ToString("0.#") + (string.IsNullOrEmpty(recruitEquip) ? "" : "\n" + recruitEquip) +
                (extra && C.WeaponSheet(item.Id)?.Class.HasValue == true
                     ? "\n" + C.WeaponSheet(item.Id).Summary + "\nThe (i) button shows all its stats."
                     : ""));
            var x = r.xMax - 110f;
            if (_equipmentShop)
            {
                // The buy quote. A zero total shows "—" in place of a price, and the quote's
                // reason is used only when neither the recruitment nor the availability message
                // applies.
                var quote = C.QuoteEquipmentTrade(item.Id, true);
                var tip = recruitment ? "Shop from Your heroes to manage your party's equipment." : !string.IsNullOrEmpty(recruitEquip) ? recruitEquip : quote.Reason;
                if (Ui.IconButton(new Rect(x, r.y + 19f, 102f, 36f), UiIcon.Plus,
                    quote.Total > 0 ? quote.Total.ToString("N0") : "—",
                    string.IsNullOrEmpty(tip)
                        ? "Buy one " + item.Name + " for " + quote.Total.ToString("N0") + " denars. Adds to the party bag."
                        : tip, string.IsNullOrEmpty(tip)))
                { Ui.CommandFeedback(C.TradeEquipment(item.Id, true)); return; }
            }
            else
            {
                // A weapon meant for the offhand offers that as its Equip.
                var offHand = Ui._equipmentSlot == EquipmentSlot.Shield && item.IsWeapon
                              && C.EquipmentSlotOf(item.Id) == EquipmentSlot.Weapon;
                var equipReason = recruitment ? "Recruit this companion to equip items." : !string.IsNullOrEmpty(recruitEquip) ? recruitEquip : C.EquipmentEquipReason(hero.Id, item.Id, offHand);
                if (Ui.IconButton(new Rect(x, r.y + 6f, 102f, 29f), UiIcon.Check, offHand ? "Off hand" : "Equip",
                        string.IsNullOrEmpty(equipReason)
                            ? (offHand
                                ? "Carry " + item.Name + " in the off hand as a second weapon. Any shield or weapon there returns to the party bag."
                                : "Equip " + item.Name + ". Whatever's in this slot goes back to the bag.")
                            : equipReason, string.IsNullOrEmpty(equipReason)))
                    Ui.CommandFeedback(C.EquipHeroItem(hero.Id, item.Id, offHand));
                // The sell quote for one item from the bag. Its button shows the price, or "Sell"
                // when the total is zero, and is disabled whenever the quote carries a reason.
                var quote = C.QuoteEquipmentTrade(item.Id, false);
                var sellReason = recruitment ? "Shop from Your heroes to manage your party's equipment." : quote.Reason;
                if (Ui.IconButton(new Rect(x, r.y + 41f, 102f, 29f), UiIcon.Gold, quote.Total > 0 ? quote.Total.ToString("N0") : "Sell",
                        string.IsNullOrEmpty(sellReason)
                            ? "Sell one " + item.Name + " from the bag for " + quote.Total.ToString("N0") + " denars."
                            : sellReason, string.IsNullOrEmpty(sellReason)))
                { Ui.CommandFeedback(C.TradeEquipment(item.Id, false)); return; }
            }
        }
    }
}
