/*
 * Draws a full-screen dress-up panel for one hero with Unity's immediate-mode GUI. The panel has a
 * slot column, a rotatable 3D preview, a list of pieces or outfits from the party bag or a town's
 * stock, and a detail pane with colour and size controls. It keeps no state of its own: every
 * selection, scroll position, drag value and tab flag lives on the CampaignUi host, read through
 * the mirrored getters and written back through Ui. OpenWardrobe sets up that state, DrawWardrobe
 * then runs on each GUI event and calls the other draw methods, and CloseWardrobe resets the state
 * and releases the preview. Each change is sent as a Campaign command, and a button is disabled
 * with the reason string Campaign returns; an empty reason means the action is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The hero dress-up screen.
    ///
    /// A hero wears nine slots in layers. Each slot can show the archetype's or outfit's own clothes, or hold a
    /// piece from the party bag or a town outfitter.
    ///
    /// The outfit is every hero's base look. The slots sit above it: a slot with nothing in it shows the
    /// outfit's own clothes.
    ///
    /// Every change here is a presentation override: clothes, colours and size are looks only.
    /// </summary>
    internal sealed class WardrobePanel
    {
        /// <summary>
        /// The host that owns every wardrobe field. This class only reads those fields and writes
        /// them back on each GUI pass.
        /// </summary>
        private readonly CampaignUi Ui;

        /// <summary>
        /// The host is held for the panel's whole life. Every getter below reads through it, so the
        /// host must outlive the panel.
        /// </summary>
        internal WardrobePanel(CampaignUi host) => Ui = host;

        // The host's state the draw code also reads, mirrored here so it reads naturally.
        private Campaign C => Ui.C;
        /// <summary>
        /// The mirrored getters are read-only, so every assignment in this class goes through Ui,
        /// where it survives to the next GUI pass. The chosen layer, the scroll positions and the
        /// feedback fields are not mirrored and are always used on Ui directly.
        /// </summary>
        private static UiIcon[] SlotIcons => CampaignUi.SlotIcons;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private HeroPreview _heroPreview => Ui._heroPreview;
        private GUIStyle _iconText => Ui._iconText;
        private float _scale => Ui._scale;
        private GUIStyle _small => Ui._small;
        private int _wardrobeChannel => Ui._wardrobeChannel;
        private string _wardrobeHeroId => Ui._wardrobeHeroId;
        private bool _wardrobeShop => Ui._wardrobeShop;
        private double _wardrobeSizeDrag => Ui._wardrobeSizeDrag;
        private ClothingSlot _wardrobeSlot => Ui._wardrobeSlot;
        private bool _wardrobeBase => Ui._wardrobeBase;

        /// <summary>True while the wardrobe covers the screen.</summary>
        internal bool WardrobeOpen => _wardrobeHeroId.Length > 0;

        /// <summary>Opens the dress-up screen on one hero.</summary>
        internal void OpenWardrobe(TabsBannerlord.Core.State.Hero hero)
        {
            // Clears any hero retraining review the host holds before the wardrobe's own fields
            // are set.
            Ui.ClearHeroRetrainingReview();
            // A null hero stores the empty id, and WardrobeOpen then stays false.
            Ui._wardrobeHeroId = hero?.Id ?? "";
            // A hero whose unit can't be dressed slot by slot opens on the base look.
            if (hero != null && !Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId))) Ui._wardrobeBase = true;
            // Minus one is the "none" value for both fields. No colour channel is open, and the
            // preview and slider use the stored hero size instead of a drag value.
            Ui._wardrobeChannel = -1;
            Ui._wardrobeSizeDrag = -1;
            // Both scroll views start at the top. The chained assignment gives the list and the
            // palette the same zero vector.
            Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero;
            // Runs on every open, so icons that could not be read earlier get another try before
            // the slot pedestals draw them.
            WardrobeCatalogueReader.RetryMissingIcons();
            // Drops any message left from an earlier screen so the footer starts empty.
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0;
        }

        /// <summary>
        /// The empty id is what closes the screen. The shop tab is reset so the next open starts on
        /// the bag. The chosen slot and the base-look flag are left as they are, so the next open
        /// starts on the same view.
        /// </summary>
        internal void CloseWardrobe()
        {
            Ui._wardrobeHeroId = "";
            Ui._wardrobeShop = false;
            Ui._wardrobeChannel = -1;
            Ui._wardrobeSizeDrag = -1;
            Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero;
            // The preview is live only while the wardrobe is open, so closing releases its
            // resources.
            DisposeHeroPreview();
        }

        /// <summary>
        /// Safe to call when no preview exists. Nulling the host field makes DrawWardrobePreview
        /// build a fresh preview on its next draw.
        /// </summary>
        internal void DisposeHeroPreview()
        {
            _heroPreview?.Dispose();
            Ui._heroPreview = null;
        }

        // ------------------------------------------------------------------ wardrobe

        /// <summary>
        /// Dressing a hero up, one slot at a time: the slots on the left, the preview in the middle, and on the
        /// right either the outfits (base look) or the pieces for the chosen slot, with a detail pane beside them.
        /// </summary>
        internal void DrawWardrobe(float w, float h, TabsBannerlord.Core.State.Hero hero)
        {
            // Dims everything behind the panel before the panel itself is drawn on top.
            Ui.Dim(w, h);
            var wide = Ui.Center(w, h, 1560, 840);
            Ui.Document(wide, PaperKind.Muster);
            // A culture id with no match falls back to a fixed label instead of failing.
            var culture = C.Content.Cultures.Get(hero.CultureId)?.Name ?? "Unknown culture";

            Ui.PanelHeading(wide, "Wardrobe", hero.Name);
            // Null when the hero wears no outfit. That choice picks the "Outfit" or "Archetype"
            // wording here and in the hint below.
            var themed = C.ItemInfo(hero.Loadout?.OutfitId);
            var archetype = themed != null ? "Outfit: " + themed.Name
                : "Archetype: " + (C.UnitDef(hero.UnitId)?.Name ?? "Unknown");
            GUI.Label(new Rect(wide.x + 24, wide.y + 78, 560, 22), culture + " · " + archetype, _small);
            Ui.Hint(new Rect(wide.x + 24, wide.y + 78, 560, 22),
                "Slots you leave on Default show this " + (themed != null ? "outfit's" : "archetype's") + " own clothing. Change it under Base look.");
            // The player party is the shared bag. Its weight, capacity and equipment weight are
            // shown in the header.
            var bag = C.State.PlayerParty;
            Ui.IconValue(new Rect(wide.xMax - 470, wide.y + 44, 200, 28), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury.");
            Ui.IconValue(new Rect(wide.xMax - 254, wide.y + 44, 230, 28), UiIcon.Quartermaster,
                $"{C.CargoWeight(bag):0.#} / {C.CargoCapacity(bag):0.#}",
                $"Weight carried / capacity. The bag holds {C.EquipmentWeight(bag):0.#} of it; what's worn doesn't count.");
            Ui.Icon(new Rect(wide.xMax - 46, wide.y + 18, 22, 22), UiIcon.Help, Ui.Muted, "Base look: the archetype's own clothes, or an outfit that dresses the hero as another troop. Every slot left on Default shows it.\nPick a slot, then wear something from the bag or buy from a town outfitter. Beaten enemies sometimes leave clothes behind.\nDefault: the archetype's or outfit's own clothes. Bare: nothing. Add: wear a piece on top of the slot's own (up to two), such as a helmet over hair.\nClothes, colours and size are just looks. Health, attack, defence and ranged stay the same.");
            // Each reason is empty when the action is allowed. The dress reason gates slot pieces,
            // colours and size, and the outfit reason gates the base-look outfit controls. The
            // outfit reason is coalesced to an empty string because its Length is read.
            var dressReason = C.WardrobeHeroReason(hero.Id);
            var outfitReason = C.EquipmentHeroReason(hero.Id) ?? "";
            // The bottom value is a height, not a y position: the panel height minus 204 for the
            // heading, footer and margins. For a panel 840 high, each column is 636 tall, starting
            // 108 below the panel top.
            float top = wide.y + 78 + 30, bottom = wide.height - 108 - 96;
            // The four columns start at offsets 24, 340, 736 and 1192, with widths 300, 380, 440
            // and 344 and 16-pixel gaps. The last one ends at 1536, leaving 24 on the right of a
            // 1560-wide panel.
            DrawWardrobeSlots(new Rect(wide.x + 24, top, 300, bottom), hero);
            DrawWardrobePreview(new Rect(wide.x + 340, top, 380, bottom), hero);
            // The base-look flag switches the two right-hand columns between the outfit list with
            // its detail and the piece list for the chosen slot with its detail.
            if (_wardrobeBase)
            {
                DrawOutfits(new Rect(wide.x + 736, top, 440, bottom), hero, outfitReason);
                DrawBaseLookDetail(new Rect(wide.x + 736 + 456, top, 344, bottom), hero, outfitReason, dressReason);
            }
            else
            {
                DrawWardrobePieces(new Rect(wide.x + 736, top, 440, bottom), hero, dressReason);
                DrawWardrobeDetail(new Rect(wide.x + 736 + 456, top, 344, bottom), hero, dressReason);
            }

            Ui.PanelFooter(wide);
            if (Ui.IconButton(new Rect(wide.x + 24, wide.yMax - 64, 190, 44), UiIcon.Back,
                "Gear", "Return to this hero's gear. [Escape]"))
                CloseWardrobe();
            // The banner follows the view on show, so it explains why that view's buttons are
            // disabled. An empty reason shows no banner.
            string banner = _wardrobeBase ? outfitReason : dressReason;
            if (banner.Length > 0)
                Ui.IconValue(new Rect(wide.x + 232, wide.yMax - 64, wide.width - 256, 22), UiIcon.Info,
                    "Read only · " + banner, banner, Ui.Muted);
            // The host draws its current feedback message here, the one that QuietFeedback and
            // CommandFeedback set.
            Ui.PanelFeedback(new Rect(wide.x + 232, wide.yMax - 38, wide.width - 256, 26), "");
        }

        /// <summary>
        /// The hero, turned by a drag. The preview stays live for the whole time the wardrobe is open, so a
        /// clothing change shows without a reopen. It draws the clothes, colours and size, but no weapons.
        /// </summary>
        internal void DrawWardrobePreview(Rect r, TabsBannerlord.Core.State.Hero hero)
        {
            Ui.Surface(r);
            Ui.SectionLabel(new Rect(r.x + 14, r.y + 10, r.width - 28, 18), "Preview");
            var picture = new Rect(r.x + 10, r.y + 34, r.width - 20, r.height - 34 - 56);
            Ui.ViewBackdrop(picture);

            // Built lazily and stored on the host, so the same preview is reused on every frame
            // until DisposeHeroPreview clears it.
            if (_heroPreview == null) Ui._heroPreview = new HeroPreview();
            var e = Event.current;
            // Showing and rendering only on Repaint keeps layout and input passes from redrawing
            // the 3D view several times a frame.
            if (e.type == EventType.Repaint)
            {
                // While the size slider is held, the preview takes the drag value, so the hero
                // resizes before anything is committed. Otherwise it uses the stored size.
                _heroPreview.Show(C, hero, _wardrobeSizeDrag >= 0 ? _wardrobeSizeDrag : C.HeroSize(hero));
                // Rendered at screen resolution.
                _heroPreview.Render(Mathf.RoundToInt(picture.width * _scale), Mathf.RoundToInt(picture.height * _scale));
                // The texture is drawn only once the preview reports Ready. Until then the label
                // below shows the preview's error or a waiting message.
                if (_heroPreview.Ready) GUI.DrawTexture(picture, _heroPreview.Texture, ScaleMode.StretchToFill, false);
            }
            // Checked on every event type, not only Repaint, so the message stays in place while
            // the preview is not ready.
            if (!_heroPreview.Ready)
                GUI.Label(new Rect(picture.x + 16, picture.center.y - 30, picture.width - 32, 60),
                    _heroPreview.Error.Length > 0 ? _heroPreview.Error : "Preparing the preview…", _small);

            // The control id claims mouse capture. A left press inside the picture takes
            // hotControl, so later drag and release events reach this control even when the
            // pointer leaves the picture.
            int grip = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(grip))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && picture.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = grip;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == grip)
                    {
                        // Each pixel of horizontal drag turns the model by 0.6 with the sign
                        // flipped, so dragging 100 pixels to the right calls Rotate(-60).
                        _heroPreview.Rotate(-e.delta.x * 0.6f);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == grip)
                    {
                        // Releasing hotControl ends the capture, so other controls get the mouse
                        // again.
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
            Ui.Hint(picture, $"Drag to turn {hero.Name}. Shows clothes, colours and size, but no weapons.");

            // Named "half", the width is really a third of the row less the margins. For a
            // 380-wide column, (380 - 32) / 3 gives 116 per button; with 6-pixel gaps the row
            // spans 10 to 370.
            float halfButton = (r.width - 20 - 12) / 3, buttons = r.yMax - 46;
            // The outer buttons turn by 45 in opposite directions, the same Rotate the drag uses.
            // The middle button returns to the front view.
            if (Ui.Button(new Rect(r.x + 10, buttons, halfButton, 36), "Turn left")) _heroPreview.Rotate(45);
            if (Ui.Button(new Rect(r.x + 10 + halfButton + 6, buttons, halfButton, 36), "Front")) _heroPreview.ResetView();
            if (Ui.Button(new Rect(r.x + 10 + (halfButton + 6) * 2, buttons, halfButton, 36), "Turn right")) _heroPreview.Rotate(-45);
        }

        /// <summary>
        /// One pedestal per slot. A worn piece shows its own icon (<see cref="WardrobeCatalogueReader.Icon" />); a slot
        /// left on Default shows the archetype's or outfit's own piece, which is what Default will put back.
        /// </summary>
        internal void DrawWardrobeSlots(Rect r, TabsBannerlord.Core.State.Hero hero)
        {
            // One row per slot plus one for the base look. With nine slots in a 636-high column,
            // each row is 63.6 high, drawn 6 shorter to leave a gap.
            float slotH = r.height / (Wardrobe.Slots.Length + 1);
            // The base look is one more pedestal above the slots.
            DrawBaseLookRow(new Rect(r.x, r.y, r.width, slotH - 6), hero);
            foreach (var slot in Wardrobe.Slots)
            {
                // Rows are placed by the slot's enum value, so slot values must index rows from
                // zero in display order. The +1 keeps row zero for the base look.
                var row = new Rect(r.x, r.y + ((int)slot + 1) * slotH, r.width, slotH - 6);
                Ui.Surface(row);
                // The click acts only when it changes the view. Switching slots resets the layer
                // to 1 (the slot's own piece), closes the colour channel and scrolls both lists
                // back to the top.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && (_wardrobeSlot != slot || _wardrobeBase))
                {
                    Ui._wardrobeBase = false;
                    Ui._wardrobeSlot = slot;
                    Ui._wardrobeLayer = 1;
                    Ui._wardrobeChannel = -1;
                    Ui._wardrobeListScroll = Ui._wardrobePaletteScroll = Vector2.zero;
                }
                if (_wardrobeSlot == slot && !_wardrobeBase) Ui.Outline(row, Ui.Brass, 2);

                // Null when the slot holds no override, which is the Default case. Otherwise the
                // state is either a worn piece or a Bare marker.
                var worn = C.WornClothing(hero, slot);
                var def = C.ClothingPiece(worn?.PieceId);
                // The default pieces are worked out even when something is worn, because the
                // Default case reads the first of them for its icon and name.
                var dress = DefaultClothing(hero, slot);

                // The state word says what the slot IS showing:
                //   Default : the archetype's clothes are shown, which is what a slot with nothing in it does.
                //   Owned   : one of the hero's own pieces is being worn. Default puts it back in the bag.
                //   Bare    : an override holds nothing here, including the default.
                var preview = worn != null
                    ? worn.Bare ? "" : def?.Id ?? ""
                    : dress.FirstOrDefault() ?? "";
                string name = worn != null
                    ? worn.Bare ? "Nothing worn" : def?.Name ?? "Unknown piece"
                    : DefaultClothingName(dress);

                float icon = row.height - 8;
                // The icon id is empty for a bare slot, so the dash shows. A worn slot uses the
                // worn piece's id. A Default slot uses the first default piece, or empty when the
                // unit wears nothing there.
                PieceIcon(new Rect(row.x + 4, row.y + 4, icon, icon), preview, slot);
                float left = row.x + icon + 14, textW = row.xMax - left - 8;
                Ui.SectionLabel(new Rect(left, row.y + 4, textW - 70, 16), Wardrobe.SlotName(slot));
                GUI.Label(new Rect(row.xMax - 76, row.y + 3, 70, 16),
                    worn == null ? "Default" : worn.Bare ? "Bare" : "Owned", _eyebrow);
                // Names the pieces on this slot's extra layers, beyond layer 1. An id that matches
                // no piece reads as "Unknown piece" instead of dropping the entry.
                var extras = C.ExtraClothingLayers(hero, slot).Select(l =>
                    C.ClothingPiece(C.WornClothing(hero, slot, l)?.PieceId)?.Name ?? "Unknown piece").ToList();
                Ui.EnsureIconStyles();
                GUI.Label(new Rect(left, row.y + 20, textW, row.height - 22),
                    name + (extras.Count > 0 ? " + " + string.Join(" + ", extras.ToArray()) : ""), _iconText);
                // The tooltip repeats the name and adds the extra layers, then a line that depends
                // on the same three states the eyebrow word shows.
                Ui.Hint(row, Wardrobe.SlotName(slot) + ": " + name
                    + (extras.Count > 0 ? "\nWorn on top: " + string.Join(", ", extras.ToArray()) + "." : "")
                    + (worn == null ? "\nThe " + (C.ItemInfo(hero.Loadout?.OutfitId) != null ? "outfit's" : "archetype's") + " own clothing."
                       : worn.Bare ? "\nNothing shown here, not even the archetype's own." : "\nYours. Default puts it back in the bag."));
            }
        }

        /// <summary>
        /// The one pedestal above the slots: the archetype, or the outfit worn over it. Every slot left on Default
        /// shows its clothing.
        /// </summary>
        private void DrawBaseLookRow(Rect row, TabsBannerlord.Core.State.Hero hero)
        {
            Ui.Surface(row);
            // Clicking selects the base look only if it is not already selected. Unlike a slot
            // click, this resets only the list scroll, not the palette scroll.
            if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !_wardrobeBase)
            {
                Ui._wardrobeBase = true;
                Ui._wardrobeChannel = -1;
                Ui._wardrobeListScroll = Vector2.zero;
            }
            if (_wardrobeBase) Ui.Outline(row, Ui.Brass, 2);

            // Null when no outfit is worn. The icon then turns muted, the eyebrow reads "Default"
            // and the name falls back to the unit's name.
            var outfit = C.ItemInfo(hero.Loadout?.OutfitId);
            float icon = row.height - 8;
            var swatch = new Rect(row.x + 4, row.y + 4, icon, icon);
            Ui.Fill(swatch, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
            Ui.Outline(swatch, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.45f));
            float pad = icon * 0.22f;
            Ui.Icon(new Rect(swatch.x + pad, swatch.y + pad, icon - pad * 2, icon - pad * 2),
                UiIcon.Hero, outfit != null ? Ui.Brass : Ui.Muted);

            float left = row.x + icon + 14, textW = row.xMax - left - 8;
            Ui.SectionLabel(new Rect(left, row.y + 4, textW - 70, 16), "Base look");
            GUI.Label(new Rect(row.xMax - 76, row.y + 3, 70, 16), outfit != null ? "Outfit" : "Default", _eyebrow);
            // The fallback chain is the outfit name, then the hero's unit name, then a fixed word,
            // so the row always has text.
            string name = outfit?.Name ?? C.UnitDef(hero.UnitId)?.Name ?? "Archetype";
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(left, row.y + 20, textW, row.height - 22), name, _iconText);
            Ui.Hint(row, "Base look: " + name + "\n"
                + (outfit != null ? "An outfit dresses the hero as another troop."
                                  : "The archetype's own clothes.") + " Every slot left on Default shows it.");
        }

        /// <summary>
        /// The outfits on offer: the party's bag, or a town outfitter's stock, ordered by name.
        /// </summary>
        private List<TabsBannerlord.Core.State.OwnedItemInfo> Outfits(TabsBannerlord.Core.State.Settlement settlement, bool local)
        {
            // In the shop tab an outfit is listed only when the party is at a local town and that
            // town stocks it. When local is false the list is always empty. In the bag tab the
            // party must carry at least one.
            var bag = C.State.PlayerParty;
            // Catalogue entries without item info are dropped. Sorting by name and then by id with
            // ordinal comparison keeps a fixed order even when two outfits share a name.
            return TabsBannerlord.Core.Content.EquipmentCatalog.All
                .Where(item => item.Slot == TabsBannerlord.Core.Content.EquipmentSlot.Outfit
                    && (_wardrobeShop ? local && C.EquipmentStock(settlement, item.Id) > 0
                        : C.EquipmentCount(bag, item.Id) > 0))
                .Select(item => C.ItemInfo(item.Id)).Where(info => info != null)
                .OrderBy(info => info.Name, StringComparer.Ordinal).ThenBy(info => info.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Outfits, the same two sources as pieces: the party's bag, or a town outfitter's stock.
        /// </summary>
        internal void DrawOutfits(Rect r, TabsBannerlord.Core.State.Hero hero, string reason)
        {
            var bag = C.State.PlayerParty;
            var settlement = C.State.Settlements.Get(bag?.CurrentSettlementId);
            // Local requires all four: the party is inside a settlement, the settlement is a town,
            // and its market has equipment stock. If any check fails, the outfitter tab shows
            // "visit a town" and lists nothing.
            bool local = bag != null && bag.State == TabsBannerlord.Core.State.PartyState.InSettlement
                && settlement != null && settlement.Type == TabsBannerlord.Core.Content.SettlementType.Town
                && settlement.Market?.EquipmentStock != null;

            // Both tabs reset the list scroll, so a switch never opens partway down a list that
            // may be shorter.
            if (Ui.TabButton(new Rect(r.x, r.y, 140, 34), UiIcon.Quartermaster, "Bag",
                    "Outfits carried in your party's shared bag.", true, !_wardrobeShop))
            { Ui._wardrobeShop = false; Ui._wardrobeListScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 150, r.y, 160, 34), UiIcon.Town, "Outfitter",
                    "Outfits sold here.", true, _wardrobeShop))
            { Ui._wardrobeShop = true; Ui._wardrobeListScroll = Vector2.zero; }
            // The merchant's gold shows only for a local town. Elsewhere it shows a dash.
            if (_wardrobeShop) Ui.IconValue(new Rect(r.x + 150 + 150 + 24, r.y + 4, r.width - (150 + 150 + 24), 26),
                UiIcon.Gold, local && settlement.Market != null ? settlement.Market.Gold.ToString("N0") : "—",
                "What the merchant has to buy your outfits with.", Ui.Muted);
            Ui.SectionLabel(new Rect(r.x, r.y + 46, r.width, 18),
                "Outfits" + (_wardrobeShop ? (local ? " · " + settlement.Name : " · visit a town") : " · in the bag"));

            var outfits = Outfits(settlement, local);
            var list = new Rect(r.x, r.y + 72, r.width, r.height - 72);
            float innerW = list.width - 20;
            // The content height is at least the visible height, so an empty or short list does
            // not scroll. Rows take 74 each (66 tall plus an 8 gap), so 12 outfits make 888.
            Ui._wardrobeListScroll = GUI.BeginScrollView(list, Ui._wardrobeListScroll,
                new Rect(0, 0, innerW, Math.Max(list.height, outfits.Count * 74)));
            // The empty message depends on the tab: no stock at this town, no town at all, or an
            // empty bag. Each has its own advice.
            if (outfits.Count == 0)
            {
                Ui.Icon(new Rect(innerW / 2 - 22, 30, 44, 44), UiIcon.Hero, Ui.Muted);
                GUI.Label(new Rect(0, 92, innerW, 26), _wardrobeShop ? (local ? "No outfits sold here" : "No outfitter nearby")
                    : "No outfits in the bag", _heading);
                GUI.Label(new Rect(0, 124, innerW, 48), _wardrobeShop
                    ? "Each town sells outfits of its own culture's troops. Try another town."
                    : "Buy one from a town outfitter.", _small);
            }
            for (int i = 0; i < outfits.Count; i++)
                DrawOutfit(new Rect(0, i * 74, innerW, 66), hero, outfits[i], reason);
            GUI.EndScrollView();
        }

        /// <summary>
        /// One row per outfit. The button area is 112 wide in the shop for a single buy button, or
        /// 168 in the bag for Wear at 74 and Sell at 80 with a 4 gap, ending 6 short of the row's
        /// right edge.
        /// </summary>
        private void DrawOutfit(Rect r, TabsBannerlord.Core.State.Hero hero, TabsBannerlord.Core.State.OwnedItemInfo item, string reason)
        {
            Ui.Surface(r);
            var sw = new Rect(r.x + 6, r.y + 6, r.height - 12, r.height - 12);
            Ui.Fill(sw, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
            // An outfit dresses the hero as a whole troop, so it shows the hero icon rather than a piece.
            Ui.Icon(new Rect(sw.x + 12, sw.y + 12, sw.width - 24, sw.height - 24), UiIcon.Hero, Ui.Muted);

            float left = r.x + r.height + 4;
            float buttonW = _wardrobeShop ? 112f : 168f;
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(left, r.y + 6, r.width - left - buttonW, 26), item.Name, _iconText);
            var bag = C.State.PlayerParty;
            var settlement = C.State.Settlements.Get(bag?.CurrentSettlementId);
            // The count comes from the town's stock in the shop tab and from the bag otherwise. It
            // looks the settlement up again instead of taking it from the caller.
            int count = _wardrobeShop ? C.EquipmentStock(settlement, item.Id) : C.EquipmentCount(bag, item.Id);
            GUI.Label(new Rect(left, r.y + 36, r.width - left - buttonW, 22),
                $"{item.Weight:0.##} wt  ·  ×{count}", _small);

            // An empty string means the item is available. A non-empty one is added to the tooltip
            // and blocks both buy and wear.
            string avail = HeroEquipmentBlueprints.AvailabilityReason(C, item.Id) ?? "";
            Ui.Hint(new Rect(r.x, r.y, r.width - buttonW, r.height),
                item.Name + "\nDresses the hero as "
                + (C.UnitDef(item.Kit?.SourceUnitId ?? "")?.Name ?? "another troop") + ". Appearance only."
                + (avail.Length > 0 ? "\n" + avail : ""));

            float right = r.xMax - buttonW + 4;
            if (_wardrobeShop)
            {
                var quote = C.QuoteEquipmentTrade(item.Id, true);
                // Availability wins over the price quote. A failed quote with no reason of its own
                // reads "Not for sale."
                string why = avail.Length > 0 ? avail : (quote.Ok ? "" : quote.Reason ?? "Not for sale.");
                // A quote total of zero shows a dash as the label. The button is enabled only when
                // the reason is empty.
                if (Ui.IconButton(new Rect(right, r.y + 14, 102, 38), UiIcon.Plus,
                        quote.Total > 0 ? quote.Total.ToString("N0") : "—",
                        why.Length == 0 ? "Buy " + item.Name + " for " + quote.Total.ToString("N0") + " denars. Adds it to the party bag." : why, why.Length == 0))
                    Ui.CommandFeedback(C.TradeEquipment(item.Id, true));
            }
            else
            {
                // "Wear" makes this outfit the base look; whatever outfit was worn goes back to the bag.
                string canWear = reason.Length > 0 ? reason : (avail.Length > 0 ? avail
                    : C.EquipmentEquipReason(hero.Id, item.Id) ?? "");
                // The reason is checked in order: the hero-level outfit reason first, then
                // availability, then whether this hero may wear this item. The first non-empty one
                // disables Wear and becomes its tooltip.
                if (Ui.IconButton(new Rect(right, r.y + 14, 74, 38), UiIcon.Check, "Wear",
                        canWear.Length == 0
                            ? "Wear " + item.Name + " as the base look. Any outfit worn now goes back to the bag."
                            : canWear, canWear.Length == 0))
                    Ui.CommandFeedback(C.EquipHeroItem(hero.Id, item.Id));
                // Selling quotes one item from the bag. When the quote fails the button is
                // disabled and shows the quote's reason.
                var quote = C.QuoteEquipmentTrade(item.Id, false);
                if (Ui.IconButton(new Rect(right + 78, r.y + 14, 80, 38), UiIcon.Gold,
                        quote.Total > 0 ? quote.Total.ToString("N0") : "Sell",
                        quote.Ok ? "Sell one " + item.Name + " from the bag for " + quote.Total.ToString("N0") + " denars."
                            : quote.Reason, quote.Ok))
                    Ui.CommandFeedback(C.TradeEquipment(item.Id, false));
            }
        }

        /// <summary>
        /// What is worn as the base look, laid out to read top to bottom like the slot detail pane: what shows
        /// there today, the one control that changes it, then size.
        /// </summary>
        internal void DrawBaseLookDetail(Rect r, TabsBannerlord.Core.State.Hero hero, string reason, string sizeReason)
        {
            Ui.Surface(r);
            float left = r.x + 14, width = r.width - 28, y = r.y + 12;
            var outfit = C.ItemInfo(hero.Loadout?.OutfitId);

            Ui.SectionLabel(new Rect(left, y, width, 18), "Worn · Base look");
            y += 26;
            GUI.Label(new Rect(left, y, width, 52), outfit?.Name ?? C.UnitDef(hero.UnitId)?.Name ?? "Archetype", _heading);
            GUI.Label(new Rect(left, y + 52, width, 70),
                outfit != null ? "An outfit. Slots left on Default show its clothes; your own pieces go over it."
                               : "The archetype's own clothes. Wear an outfit from the bag to look like another troop.", _small);
            y += 128;

            // With no outfit worn, the reason is a fixed sentence, so the button is disabled and
            // the tooltip's outfit.Name is never read. With an outfit, the hero-level reason wins
            // over the unequip check for the outfit slot.
            string why = outfit != null ? (reason.Length > 0 ? reason
                : C.EquipmentUnequipReason(hero.Id, TabsBannerlord.Core.Content.EquipmentSlot.Outfit) ?? "")
                : "Already the archetype's own look.";
            if (Ui.IconButton(new Rect(left, y, width, 34), UiIcon.Back, "Archetype's own", why.Length == 0
                    ? "Take off " + outfit.Name + ". It goes back to the bag." : why, why.Length == 0))
                Ui.CommandFeedback(C.UnequipHeroItem(hero.Id, TabsBannerlord.Core.Content.EquipmentSlot.Outfit));

            // Size sits at the bottom of the pane.
            float sizeTop = r.yMax - 128;
            // The size block sits 128 above the bottom, the same as in the slot detail pane, so
            // the slider stays in place when the view switches.
            Ui.Divider(left, sizeTop - 6, width);
            DrawWardrobeSize(new Rect(left, sizeTop + 4, width, 112), hero, sizeReason);
        }

        /// <summary>The pieces the hero's unit (or the unit its outfit dresses it as) wears in this slot by default.</summary>
        internal List<string> DefaultClothing(TabsBannerlord.Core.State.Hero hero, ClothingSlot slot)
        {
            // The outfit's source unit takes priority, then the hero's own unit, then an empty id.
            // The lookup works on the troop whose clothes the hero actually shows.
            string unitId = C.ItemInfo(hero.Loadout?.OutfitId)?.Kit?.SourceUnitId ?? hero.UnitId ?? "";
            // With no wardrobe data or no entry for the unit, the result is a new empty list,
            // never null.
            var list = C.State.Wardrobe?.UnitPieces != null && C.State.Wardrobe.UnitPieces.TryGetValue(unitId, out var p) ? p : null;
            return list == null ? new List<string>()
                : list.Where(id => { var piece = C.ClothingPiece(id); return piece != null && piece.Slot == slot; }).ToList();
        }

        /// <summary>
        /// Names a default set by its first piece. Three defaults whose first is "Cap" read "Cap
        /// +2". An empty set reads "Default (none)", and an unknown first id reads "Default".
        /// </summary>
        internal string DefaultClothingName(List<string> defaults)
        {
            if (defaults.Count == 0) return "Default (none)";
            string first = C.ClothingPiece(defaults[0])?.Name ?? "Default";
            return defaults.Count == 1 ? first : first + " +" + (defaults.Count - 1);
        }

        /// <summary>A clothing piece's icon, falling back to the slot's own icon (or a dash for nothing) when the
        /// piece has no picture.</summary>
        internal void PieceIcon(Rect r, string pieceId, ClothingSlot slot)
        {
            // The tinted box and border are drawn first, so they frame whichever picture follows.
            Ui.Fill(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.14f));
            Ui.Outline(r, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.45f));
            var sprite = WardrobeCatalogueReader.Icon(pieceId);
            // A sprite that fails to draw falls through to the fallback icon, the same as a
            // missing sprite.
            if (sprite != null && DrawSprite(r, sprite)) return;
            float pad = r.width * 0.22f;
            // The fallback is a dash for an empty id and otherwise the slot's own icon, indexed by
            // the slot's enum value. SlotIcons needs an entry for every slot value.
            Ui.Icon(new Rect(r.x + pad, r.y + pad, r.width - pad * 2, r.height - pad * 2),
                string.IsNullOrEmpty(pieceId) ? UiIcon.Minus : SlotIcons[(int)slot], Ui.Muted);
        }

        /// <summary>A <see cref="Sprite" />'s picture within a plain rectangle, kept to its aspect, or false when it has none.
        /// The texture rectangle is in pixels, so it is divided through to texture coordinates.</summary>
        internal static bool DrawSprite(Rect r, Sprite sprite)
        {
            // Any exception while drawing returns false, so the caller draws its fallback icon
            // instead of breaking the GUI pass.
            try
            {
                var texture = sprite.texture;
                if (texture == null) return false;
                Rect rect;
                // When textureRect throws, the sprite's rect is used instead.
                try { rect = sprite.textureRect; } catch { rect = sprite.rect; }
                if (rect.width <= 0 || rect.height <= 0) return false;
                // Texture coordinates are fractions of the texture. A 64 by 64 rect at (128, 0) in
                // a 256 by 256 texture gives uv (0.5, 0, 0.25, 0.25).
                var uv = new Rect(rect.x / texture.width, rect.y / texture.height,
                    rect.width / texture.width, rect.height / texture.height);
                float aspect = rect.width / rect.height;
                // The picture is fitted inside r and centred on the short side. For an 80 by 80
                // box, a sprite twice as wide as it is tall draws 80 by 40 with 20 pixels above
                // and below.
                Rect shape = aspect >= 1
                    ? new Rect(r.x, r.y + (r.height - r.width / aspect) / 2, r.width, r.width / aspect)
                    : new Rect(r.x + (r.width - r.height * aspect) / 2, r.y, r.height * aspect, r.height);
                GUI.DrawTextureWithTexCoords(shape, texture, uv);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mirrors DrawOutfits for the chosen slot's clothing pieces: the same bag and outfitter
        /// tabs, local-town check, scroll sizing and empty messages.
        /// </summary>
        internal void DrawWardrobePieces(Rect r, TabsBannerlord.Core.State.Hero hero, string reason)
        {
            var bag = C.State.PlayerParty;
            var settlement = C.State.Settlements.Get(bag?.CurrentSettlementId);
            bool local = bag != null && bag.State == TabsBannerlord.Core.State.PartyState.InSettlement && settlement != null
                && settlement.Type == TabsBannerlord.Core.Content.SettlementType.Town && settlement.Market?.EquipmentStock != null;

            if (Ui.TabButton(new Rect(r.x, r.y, 140, 34), UiIcon.Quartermaster, "Bag",
                    "Clothing carried in your party's shared bag.", true, !_wardrobeShop))
            { Ui._wardrobeShop = false; Ui._wardrobeListScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 150, r.y, 160, 34), UiIcon.Town, "Outfitter",
                    "Clothes sold here, one piece at a time.", true, _wardrobeShop))
            { Ui._wardrobeShop = true; Ui._wardrobeListScroll = Vector2.zero; }
            if (_wardrobeShop) Ui.IconValue(new Rect(r.x + 150 + 150 + 24, r.y + 4, r.width - (150 + 150 + 24), 26),
                UiIcon.Gold, local && settlement.Market != null ? settlement.Market.Gold.ToString("N0") : "—",
                "What the merchant has to buy your clothes with.", Ui.Muted);
            Ui.SectionLabel(new Rect(r.x, r.y + 46, r.width, 18),
                Wardrobe.SlotName(_wardrobeSlot) + (_wardrobeShop ? (local ? " · " + settlement.Name : " · visit a town") : " · in the bag"));

            // Only pieces for the selected slot are listed, sorted by tier, then name, then id. In
            // the shop tab they come from local town stock; in the bag tab they must be carried.
            var pieces = C.ClothingPieces
                .Where(piece => piece.Slot == _wardrobeSlot
                    && (_wardrobeShop ? local && C.EquipmentStock(settlement, piece.Id) > 0
                        : C.EquipmentCount(bag, piece.Id) > 0))
                .OrderBy(piece => piece.Tier).ThenBy(piece => piece.Name, StringComparer.Ordinal).ThenBy(piece => piece.Id, StringComparer.Ordinal)
                .ToList();

            // Scrolled like the other lists, so a long one reads as scrollable rather than being cut off at the
            // panel's edge.
            var list = new Rect(r.x, r.y + 72, r.width, r.height - 72);
            // The 20-pixel inset leaves room for the vertical scrollbar inside the list rect.
            float innerW = list.width - 20;
            Ui._wardrobeListScroll = GUI.BeginScrollView(list, Ui._wardrobeListScroll,
                new Rect(0, 0, innerW, Math.Max(list.height, pieces.Count * 74)));
            if (pieces.Count == 0)
            {
                Ui.Icon(new Rect(innerW / 2 - 22, 30, 44, 44), UiIcon.Outfit, Ui.Muted);
                GUI.Label(new Rect(0, 92, innerW, 26), _wardrobeShop ? (local ? "Nothing for this slot here" : "No outfitter nearby")
                    : "No " + Wardrobe.SlotName(_wardrobeSlot).ToLowerInvariant() + " clothing in the bag", _heading);
                // An empty catalogue gets its own message, so a slot with nothing to show is not
                // confused with clothing that has not loaded yet.
                GUI.Label(new Rect(0, 124, innerW, 48), C.ClothingPieces.Any()
                    ? (_wardrobeShop ? "Each town stocks its own culture's clothing and a share of every other piece. Try another town."
                                     : "Buy from a town outfitter, or win battles: beaten troops sometimes leave clothes behind.")
                    : "No TABS clothing has been read in yet. It shows once the game's content loads.", _small);
            }
            for (int i = 0; i < pieces.Count; i++)
                DrawWardrobePiece(new Rect(0, i * 74, innerW, 66), hero, pieces[i], settlement, local, reason);
            GUI.EndScrollView();
        }

        /// <summary>
        /// One row per piece. In the bag tab the 248-wide button area holds Wear at 74, Add at 78
        /// and Sell at 80, placed at offsets 0, 78 and 160, ending 4 short of the right edge.
        /// </summary>
        internal void DrawWardrobePiece(Rect r, TabsBannerlord.Core.State.Hero hero, ClothingPieceDef piece, TabsBannerlord.Core.State.Settlement settlement, bool local, string reason)
        {
            Ui.Surface(r);
            PieceIcon(new Rect(r.x + 6, r.y + 6, r.height - 12, r.height - 12), piece.Id, piece.Slot);

            float left = r.x + r.height + 4;
            float buttonW = _wardrobeShop ? 112f : 248f;
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(left, r.y + 6, r.width - left - buttonW, 26), piece.Name, _iconText);
            int count = _wardrobeShop ? C.EquipmentStock(settlement, piece.Id) : C.EquipmentCount(C.State.PlayerParty, piece.Id);
            // The colour count is shown only for pieces that have channels, with "colour" made
            // plural for more than one.
            GUI.Label(new Rect(left, r.y + 36, r.width - left - buttonW, 22),
                $"Tier {piece.Tier}  ·  {piece.Weight:0.##} wt  ·  ×{count}"
                + (piece.ColorChannels > 0 ? $"  ·  {piece.ColorChannels} colour" + (piece.ColorChannels == 1 ? "" : "s") : ""), _small);

            // A piece whose Item the game does not carry renders as nothing, so wearing it would leave the slot
            // bare in battle.
            string missing = WardrobeCatalogueReader.Item(piece.Id) == null
                ? "\nThis piece isn't installed in your game, so the slot would be bare in battle." : "";
            // The tooltip warns when the piece has no game item behind it, but wearing it is not
            // blocked here.
            Ui.Hint(new Rect(r.x, r.y, r.width - buttonW, r.height), piece.Name + "\n"
                + Wardrobe.SlotName(piece.Slot) + " · tier " + piece.Tier + " · weight " + piece.Weight.ToString("0.##") + " in the bag\nAppearance only." + missing);

            float right = r.xMax - buttonW + 4;
            if (_wardrobeShop)
            {
                var quote = C.QuoteEquipmentTrade(piece.Id, true);
                if (Ui.IconButton(new Rect(right, r.y + 14, 102, 38), UiIcon.Plus,
                        quote.Total > 0 ? quote.Total.ToString("N0") : "—",
                        quote.Ok ? "Buy one " + piece.Name + " for " + quote.Total.ToString("N0") + " denars. Adds it to the party bag." : quote.Reason, quote.Ok))
                    Ui.CommandFeedback(C.TradeEquipment(piece.Id, true));
            }
            else
            {
                // A hero-level reason overrides the piece check. An empty result enables Wear, and
                // the command replaces the slot's piece.
                string wear = reason.Length > 0 ? reason
                    : C.ClothingEquipReason(hero.Id, piece.Id);
                // "Wear" replaces what is in the slot and puts it back in the bag. "Add" wears the piece on top
                // instead, up to two more layers: a helmet over hair, say.
                if (Ui.IconButton(new Rect(right, r.y + 14, 74, 38), UiIcon.Check, "Wear",
                        wear.Length == 0 ? "Wear " + piece.Name + " instead of what's in this slot, which goes back to the bag."
                            : wear, wear.Length == 0))
                    Ui.CommandFeedback(C.EquipClothing(hero.Id, piece.Id));
                // The extra true asks the same check and command for wearing on top. After a
                // successful click the colour channel is closed, because the layer list changes.
                string stack = reason.Length > 0 ? reason : C.ClothingEquipReason(hero.Id, piece.Id, true);
                if (Ui.IconButton(new Rect(right + 78, r.y + 14, 78, 38), UiIcon.Plus, "Add",
                        stack.Length == 0
                            ? "Wear " + piece.Name + " as well, on top of what's in this slot (a helmet over hair, say). Up to two pieces can go on top."
                            : stack, stack.Length == 0))
                { Ui.CommandFeedback(C.EquipClothing(hero.Id, piece.Id, true)); Ui._wardrobeChannel = -1; }
                // Sell quotes one piece from the bag, the same as for outfits.
                var quote = C.QuoteEquipmentTrade(piece.Id, false);
                if (Ui.IconButton(new Rect(right + 160, r.y + 14, 80, 38), UiIcon.Gold,
                        quote.Total > 0 ? quote.Total.ToString("N0") : "Sell",
                        quote.Ok ? "Sell one " + piece.Name + " from the bag for " + quote.Total.ToString("N0") + " denars." : quote.Reason, quote.Ok))
                    Ui.CommandFeedback(C.TradeEquipment(piece.Id, false));
            }
        }

        /// <summary>
        /// What is worn now in the chosen slot: the piece at the top, the buttons to change it below, the pieces
        /// worn on top, then the colours and the size.
        /// </summary>
        internal void DrawWardrobeDetail(Rect r, TabsBannerlord.Core.State.Hero hero, string reason)
        {
            Ui.Surface(r);
            float left = r.x + 14, width = r.width - 28, y = r.y + 12;
            var slot = _wardrobeSlot;
            var worn = C.WornClothing(hero, slot);
            var def = C.ClothingPiece(worn?.PieceId);
            var dress = DefaultClothing(hero, slot);

            Ui.SectionLabel(new Rect(left, y, width, 18), "Worn · " + Wardrobe.SlotName(slot));
            y += 26;
            // The icon picks the same way as on the slot pedestal: a dash for Bare, the worn
            // piece, or the first default piece.
            PieceIcon(new Rect(left, y, 84, 84), worn?.Bare == true ? "" : (worn != null ? def?.Id ?? "" : (dress.FirstOrDefault() ?? "")), _wardrobeSlot);
            GUI.Label(new Rect(left + 96, y, width - 96, 52),
                worn != null ? (worn.Bare ? "Nothing worn" : def?.Name ?? "Unknown piece") : DefaultClothingName(dress), _heading);
            // A worn piece shows its tier. If its id matches no piece, the tier is left blank
            // after "tier ".
            GUI.Label(new Rect(left + 96, y + 56, width - 96, 26), worn != null ? worn.Bare ? "Bare slot" : "Your piece · tier " + def?.Tier : "Default clothing", _small);
            y += 96;

            // Each button has its own reason, and a hero-level reason disables both. Both close
            // the colour channel before the command runs, so no stale channel index is kept.
            string why = reason.Length > 0 ? reason : C.ClothingResetReason(hero.Id, slot);
            string bareWhy = reason.Length > 0 ? reason : C.ClothingBareReason(hero.Id, slot);
            float halfWidth = (width - 8) / 2;
            if (Ui.IconButton(new Rect(left, y, halfWidth, 34), UiIcon.Back, "Default", why.Length == 0
                    ? "Show the " + (C.ItemInfo(hero.Loadout?.OutfitId) != null ? "outfit's" : "archetype's") + " own clothing in this slot."
                      + (def != null ? " " + def.Name + " returns to the party bag." : "") : why, why.Length == 0))
            { Ui._wardrobeChannel = -1; Ui.CommandFeedback(C.ResetClothing(hero.Id, slot)); }
            if (Ui.IconButton(new Rect(left + halfWidth + 8, y, halfWidth, 34), UiIcon.Minus, "Bare", bareWhy.Length == 0
                    ? "Nothing in this slot, not even the default." + (def != null ? " " + def.Name + " returns to the party bag." : "") : bareWhy, bareWhy.Length == 0))
            { Ui._wardrobeChannel = -1; Ui.CommandFeedback(C.SetClothingBare(hero.Id, slot)); }
            y += 48;

            // The pieces on this slot beyond the first. Each is selectable for its own colours, and ✕ takes the
            // piece off.
            var layers = C.ExtraClothingLayers(hero, slot);
            // If the chosen layer is no longer among the extra layers, for example after it was
            // removed, the selection falls back to layer 1 and the channel closes.
            if (Ui._wardrobeLayer > 1 && !layers.Contains(Ui._wardrobeLayer)) { Ui._wardrobeLayer = 1; Ui._wardrobeChannel = -1; }
            if (layers.Count > 0)
            {
                Ui.SectionLabel(new Rect(left, y, width, 18), "Worn on top");
                y += 24;
                foreach (int layer in layers)
                {
                    var piece = C.ClothingPiece(C.WornClothing(hero, slot, layer)?.PieceId);
                    var layerRow = new Rect(left, y, width, 40);
                    // Clicking a layer selects it for recolouring. Clicking it again goes back to
                    // layer 1. The left part, 46 short of the row's width, is the click area, so
                    // the close button on the right stays separate.
                    bool chosen = Ui._wardrobeLayer == layer;
                    if (chosen) Ui.Outline(layerRow, Ui.Brass);
                    PieceIcon(new Rect(layerRow.x + 2, layerRow.y + 2, 36, 36), piece?.Id ?? "", slot);
                    var half = new Rect(layerRow.x, layerRow.y, width - 46, 40);
                    if (Ui.UiButton(half, GUIContent.none, GUIStyle.none))
                    { Ui._wardrobeLayer = chosen ? 1 : layer; Ui._wardrobeChannel = -1; }
                    GUI.Label(new Rect(layerRow.x + 46, layerRow.y + 8, width - 96, 24), piece?.Name ?? "Unknown piece", _small);
                    Ui.Hint(half, (piece?.Name ?? "This piece") + ", worn on top.\nSelect to recolour it; select it again for the slot's own piece.");
                    // Removing a layer goes back to layer 1 and closes the channel, so the colours
                    // never point at a layer that is gone.
                    string why2 = reason.Length > 0 ? reason : C.ClothingLayerRemoveReason(hero.Id, slot, layer);
                    if (Ui.IconButton(new Rect(layerRow.xMax - 40, layerRow.y + 4, 40, 32), UiIcon.Close, "", why2.Length == 0
                            ? "Take off " + (piece?.Name ?? "this piece") + ". It goes back to the bag." : why2, why2.Length == 0))
                    { Ui._wardrobeLayer = 1; Ui._wardrobeChannel = -1; Ui.CommandFeedback(C.RemoveClothingLayer(hero.Id, slot, layer)); }
                    y += 44;
                }
                y += 4;
            }

            // Colours and size share the bottom edge. Size never changes with the slot, so it is not keyed on one.
            float sizeTop = r.yMax - 128, channelsTop = y;
            // The colours follow the chosen layer, where 1 is the slot's own worn state. On a
            // Default slot nothing is worn there, so the colours section asks for one of the
            // player's own pieces.
            int layer2 = Ui._wardrobeLayer;
            var shown = C.WornClothing(hero, slot, layer2);
            // The colours take whatever height is left between the layer list and the size block,
            // less a 12-pixel margin.
            DrawWardrobeColours(new Rect(left, channelsTop, width, sizeTop - channelsTop - 12), hero, shown,
                C.ClothingPiece(shown?.PieceId), reason, layer2);
            Ui.Divider(left, sizeTop - 6, width);
            DrawWardrobeSize(new Rect(left, sizeTop + 4, width, 112), hero, reason);
        }

        /// <summary>
        /// The piece's colour channels: each one shows its colour and opens the whole palette. Any channel may
        /// hold any palette colour.
        /// </summary>
        internal void DrawWardrobeColours(Rect r, TabsBannerlord.Core.State.Hero hero, TabsBannerlord.Core.State.WornClothingState worn,
            ClothingPieceDef piece, string reason, int layer = 1)
        {
            // The piece name is added to the heading only for an extra layer, so it is clear which
            // piece is being recoloured.
            Ui.SectionLabel(new Rect(r.x, r.y, r.width - 110, 18), "Colours" + (layer > 1 && piece != null ? " · " + piece.Name : ""));
            // A piece with no channels also closes any open channel, so switching to it leaves no
            // palette open.
            if (piece == null || piece.ColorChannels <= 0)
            {
                Ui._wardrobeChannel = -1;
                GUI.Label(new Rect(r.x, r.y + 24, r.width, 44),
                    piece == null ? "Wear one of your own pieces to recolour it." : "This piece has no colours to change.", _small);
                return;
            }
            var palette = WardrobeCatalogueReader.Palette();
            // The overrides hold one palette index per channel, where minus one keeps that
            // channel's own colour. Channels past the end of the list also keep their own.
            var overrides = Wardrobe.NormalizeColors(worn.Colors);
            // An empty array is the "own colours" request, checked against the same layer that the
            // colours below change.
            string resetWhy = reason.Length > 0 ? reason : C.ClothingColorReason(hero.Id, piece.Slot, new int[0], layer);
            if (Ui.IconButton(new Rect(r.xMax - 104, r.y - 6, 104, 28), UiIcon.Back, "Own", resetWhy.Length == 0
                    ? "Back to this piece's own colours." : resetWhy, resetWhy.Length == 0))
            { Ui._wardrobeChannel = -1; QuietFeedback(C.SetClothingColors(hero.Id, piece.Slot, new int[0], layer)); }

            // At most 12 channels are shown. Cells are 34 wide on a 40 grid, so a 316-wide pane
            // fits (316 + 6) / 40 = 8 per row.
            int channels = Math.Min(piece.ColorChannels, 12);
            int cols = Math.Max(1, (int)((r.width + 6) / 40));
            // A channel chosen on another piece with more channels is closed here instead of
            // pointing past this piece's last channel.
            if (_wardrobeChannel >= channels) Ui._wardrobeChannel = -1;
            for (int c = 0; c < channels; c++)
            {
                var cell = new Rect(r.x + (c % cols) * 40, r.y + 28 + (c / cols) * 40, 34, 34);
                int colorIndex = c < overrides.Count ? overrides[c] : -1;
                // An index inside the palette shows that colour. Otherwise the channel's own
                // colour is shown, and when that is null too DrawSwatch draws its two-tone fill.
                Color? swatch = colorIndex >= 0 && colorIndex < palette.Length ? palette[colorIndex] : WardrobeCatalogueReader.OwnColor(piece.Id, c);
                DrawSwatch(cell, swatch, colorIndex < 0);
                if (_wardrobeChannel == c) Ui.Outline(cell, Ui.Brass, 2);
                if (Ui.UiButton(cell, GUIContent.none, GUIStyle.none))
                { Ui._wardrobeChannel = _wardrobeChannel == c ? -1 : c; Ui._wardrobePaletteScroll = Vector2.zero; }
                Ui.Hint(cell, "Colour " + (c + 1) + (colorIndex < 0 ? ": the piece's own colour." : ": palette colour " + colorIndex + ".") + "\nSelect to choose a new colour.");
            }
            // The palette starts under the channel grid. Ten channels in 8 columns make two rows,
            // so it begins 28 + 80 + 4 = 112 below the pane top.
            float paletteTop = r.y + 28 + (channels + cols - 1) / cols * 40 + 4;
            if (_wardrobeChannel < 0)
            {
                GUI.Label(new Rect(r.x, paletteTop, r.width, 40),
                    palette.Length == 0 ? "The colour palette is not loaded yet." : "Select a colour to change it.", _small);
                return;
            }
            if (palette.Length == 0)
            {
                GUI.Label(new Rect(r.x, paletteTop, r.width, 40), "The colour palette is not loaded yet.", _small);
                return;
            }
            int targetChannel = _wardrobeChannel;
            // Palette cells are 22 on a 25 grid inside the scrollbar inset. A 316-wide pane gives
            // (316 - 20 + 3) / 25 = 11 columns.
            int paletteCols = Math.Max(1, (int)((r.width - 20 + 3) / 25));
            // One more cell than the palette holds. Cell zero stands for index minus one, "keep
            // the own colour", so palette colour k sits at cell k + 1.
            int total = palette.Length + 1;
            var list = new Rect(r.x, paletteTop, r.width, Math.Max(40, r.yMax - paletteTop));
            float innerW2 = list.width - 20;
            Ui._wardrobePaletteScroll = GUI.BeginScrollView(list, Ui._wardrobePaletteScroll,
                new Rect(0, 0, innerW2, Math.Max(list.height, (total + paletteCols - 1) / paletteCols * 25)));
            // The current choice for the open channel is outlined and disabled, so clicking it
            // again sends nothing.
            int selectedColor = targetChannel < overrides.Count ? overrides[targetChannel] : -1;
            for (int p = 0; p < total; p++)
            {
                int index = p - 1;
                var cell = new Rect((p % paletteCols) * 25, (p / paletteCols) * 25, 22, 22);
                DrawSwatch(cell, index < 0 ? WardrobeCatalogueReader.OwnColor(piece.Id, targetChannel) : palette[index], index < 0);
                if (index == selectedColor) Ui.Outline(cell, Ui.Paper, 2);
                bool wasEnabled = GUI.enabled;
                // Every cell is disabled while a reason is set. The earlier enabled state is saved
                // and restored after each cell, so nothing outside the loop is affected.
                GUI.enabled = wasEnabled && reason.Length == 0 && index != selectedColor;
                if (Ui.UiButton(cell, new GUIContent("", index < 0 ? "Keep this channel's own colour." : "Palette colour " + index), GUIStyle.none))
                {
                    // The overrides are copied, padded with minus one up to the target channel,
                    // and one entry is set. With [3] and channel 2 set to 7, the request becomes
                    // [3, -1, 7].
                    var next = overrides.ToList();
                    while (next.Count <= targetChannel) next.Add(-1);
                    next[targetChannel] = index;
                    QuietFeedback(C.SetClothingColors(hero.Id, piece.Slot, next, layer));
                }
                GUI.enabled = wasEnabled;
            }
            GUI.EndScrollView();
        }

        internal void DrawSwatch(Rect r, Color? color, bool own)
        {
            // The edge colour fills the whole rect and the inner rect is drawn one pixel in, which
            // leaves a one-pixel border.
            Ui.Fill(r, Ui.Edge);
            var inner = new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2);
            // The colour's alpha is forced to 1, so a palette entry with transparency still shows
            // as a solid swatch.
            if (color.HasValue) Ui.Fill(inner, new Color(color.Value.r, color.Value.g, color.Value.b, 1f));
            else
            {
                // No colour to show: two tones, so the swatch is not a flat black.
                Ui.Fill(inner, CampaignUi.Night);
                // Two tones, red on the left and blue on the right, are drawn over the dark fill.
                Ui.Fill(new Rect(inner.x, inner.y, inner.width / 2, inner.height), new Color(0.55f, 0.18f, 0.16f));
                Ui.Fill(new Rect(inner.center.x, inner.y, inner.width / 2, inner.height), new Color(0.18f, 0.3f, 0.55f));
            }
            // A short light bar along the bottom marks a swatch that shows the piece's own colour,
            // not a palette pick.
            if (own) Ui.Fill(new Rect(r.x + 3, r.yMax - 6, Math.Max(2, r.width - 6), 3), Ui.Paper);
        }

        /// <summary>
        /// Sets the panel message straight from the command result, the message the footer's
        /// PanelFeedback shows.
        /// </summary>
        internal void QuietFeedback(CommandResult result)
        {
            // The panel's message, held for five seconds.
            Ui._panelFeedback = result.Message;
            // Unscaled time keeps the five seconds running even when game time is slowed or
            // paused.
            Ui._panelFeedbackUntil = Time.unscaledTime + 5;
        }

        /// <summary>
        /// The size slider at the bottom of the detail pane, with a mark at 100%, and five step buttons below it.
        /// </summary>
        internal void DrawWardrobeSize(Rect r, TabsBannerlord.Core.State.Hero hero, string reason)
        {
            // The stored size drives the step buttons. The value shown and drawn is the drag value
            // while the slider is held.
            double current = C.HeroSize(hero);
            double value = _wardrobeSizeDrag >= 0 ? _wardrobeSizeDrag : current;
            Ui.SectionLabel(new Rect(r.x, r.y, r.width - 90, 18), "Size");
            // Shown as a whole percent, so 1.07 reads "107%".
            GUI.Label(new Rect(r.xMax - 84, r.y - 6, 84, 30), Math.Round(value * 100) + "%", _heading);
            string hint = "Body size in battle, " + Math.Round(Wardrobe.MinimumSize * 100) + "–" + Math.Round(Wardrobe.MaximumSize * 100) + "%. Looks only: the hero's weight is compensated, and health, attack, defence and ranged strength stay the same.";
            Ui.Hint(new Rect(r.x, r.y - 6, r.width, 30), hint);

            var bar = new Rect(r.x + 8, r.y + 30, r.width - 16, 24);
            // The slider takes input only when the GUI is enabled and there is no reason.
            // Otherwise the fill and knob are drawn muted.
            bool enabled = GUI.enabled && reason.Length == 0;
            // Both positions are fractions of the size range. If that range ran from 0.8 to 1.2, a
            // size of 1.1 would put the knob 75% along the bar and 100% would sit at the halfway
            // mark.
            float x = (float)((value - Wardrobe.MinimumSize) / (Wardrobe.MaximumSize - Wardrobe.MinimumSize));
            float mark = (float)((Wardrobe.DefaultSize - Wardrobe.MinimumSize) / (Wardrobe.MaximumSize - Wardrobe.MinimumSize));
            Ui.Fill(new Rect(bar.x, bar.center.y - 2, bar.width, 4), Ui.Edge);
            // The fill and knob positions are clamped to the bar, even if a stored size lies
            // outside the range.
            Ui.Fill(new Rect(bar.x, bar.center.y - 2, bar.width * Mathf.Clamp01(x), 4), enabled ? Ui.Brass : Ui.Muted);
            Ui.Fill(new Rect(bar.x + bar.width * mark - 1, bar.y + 4, 2, bar.height - 8), Ui.Muted);
            Ui.Fill(new Rect(bar.x + bar.width * Mathf.Clamp01(x) - 6, bar.y, 12, bar.height), enabled ? Ui.Paper : Ui.Muted);
            Ui.Hint(bar, hint + (reason.Length > 0 ? "\n" + reason : "\nDrag to resize. The mark shows 100%."));

            int grip = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(grip))
            {
                case EventType.MouseDown:
                    // The press area is 8 pixels wider on each side, so the knob can be caught at
                    // either end. A press already sets a size, using SizeAt to map the pointer's x
                    // to a rounded size clamped to the range.
                    if (enabled && e.button == 0 && new Rect(bar.x - 8, bar.y, bar.width + 16, bar.height).Contains(e.mousePosition))
                    { GUIUtility.hotControl = grip; Ui._wardrobeSizeDrag = SizeAt(bar, e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    // Dragging only updates the host's drag value. The preview and the label
                    // follow it, but nothing is saved yet.
                    if (GUIUtility.hotControl == grip) { Ui._wardrobeSizeDrag = SizeAt(bar, e.mousePosition.x); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == grip)
                    {
                        GUIUtility.hotControl = 0;
                        double dropped = _wardrobeSizeDrag;
                        Ui._wardrobeSizeDrag = -1;
                        e.Use();
                        // The size is committed once, on release, and only if the campaign allows
                        // it. A refused size is dropped quietly and the preview goes back to the
                        // stored size, because the drag value was already cleared.
                        if (dropped >= 0 && C.HeroSizeReason(hero.Id, dropped).Length == 0) QuietFeedback(C.SetHeroSize(hero.Id, dropped));
                    }
                    break;
            }

            // Five buttons spanning the whole pane. The middle one resets to 100%.
            double[] steps = { -0.05, -0.01, 0, 0.01, 0.05 };
            string[] stepName = { "-5", "-1", "100%", "+1", "+5" };
            // Five buttons with four 6-pixel gaps fill the width, hence the 24 taken off before
            // dividing.
            float stepW = (r.width - 24) / steps.Length;
            for (int i = 0; i < steps.Length; i++)
            {
                // Each step is applied to the stored size, rounded and clamped to the range, so
                // "+5" near the top stops at the maximum. The middle button always asks for the
                // default size.
                double z = steps[i] == 0 ? Wardrobe.DefaultSize : Math.Max(Wardrobe.MinimumSize, Math.Min(Wardrobe.MaximumSize, Wardrobe.RoundSize(current + steps[i])));
                string why = reason.Length > 0 ? reason : C.HeroSizeReason(hero.Id, z);
                // The buttons are disabled while the slider is being dragged, so a drag and a
                // click cannot both set the size.
                if (Ui.Button(new Rect(r.x + i * (stepW + 6), r.y + 66, stepW, 32), stepName[i],
                    why.Length == 0 && _wardrobeSizeDrag < 0)) QuietFeedback(C.SetHeroSize(hero.Id, z));
                Ui.Hint(new Rect(r.x + i * (stepW + 6), r.y + 66, stepW, 32),
                    why.Length == 0 ? "Set size to " + Math.Round(z * 100) + "%." : why);
            }
        }

        /// <summary>Where along the track a drag is, as a rounded size.</summary>
        internal static double SizeAt(Rect bar, float mouseX) =>
            Math.Max(Wardrobe.MinimumSize, Math.Min(Wardrobe.MaximumSize,
                Wardrobe.RoundSize(Wardrobe.MinimumSize + Mathf.Clamp01((mouseX - bar.x) / Math.Max(1f, bar.width)) * (Wardrobe.MaximumSize - Wardrobe.MinimumSize))));
    }
}
