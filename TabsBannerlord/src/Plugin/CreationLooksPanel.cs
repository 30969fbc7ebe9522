/*
 * Builds and edits the clothing step of character creation: a slot list, a preview figure, the
 * culture's pieces for the selected slot, and a detail column with colour channels and a size
 * slider. All mutable state lives on the host CampaignUi. The panel reads it through getter-only
 * aliases and writes back through Ui directly. DrawCreationLooks is the per-frame entry. It first
 * prunes choices left over from a previous culture, then lays out four columns. Piece lists come
 * from a catalogue read on demand and cached per culture in the host's dictionary. Most edits
 * reset the selected colour channel to -1 so the palette never targets a stale channel.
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
    /// The character creation page that chooses wardrobe. Only the player's own archetype.
    /// </summary>
    internal sealed class CreationLooksPanel
    {
        /// <summary>
        /// Host that owns every field this panel edits. Writes must go through Ui because the
        /// aliases below have no setters.
        /// </summary>
        private readonly CampaignUi Ui;
        internal CreationLooksPanel(CampaignUi host) { Ui = host; }

        // Read-only aliases for the host's state that this panel reads.
        private string _creationArchetype { get { return Ui._creationArchetype; } }
        private string _creationCulture { get { return Ui._creationCulture; } }
        private HeroEquipmentState _creationLooks { get { return Ui._creationLooks; } }
        private int _creationLooksChannel { get { return Ui._creationLooksChannel; } }
        private string _creationLooksCulture { get { return Ui._creationLooksCulture; } }
        private ClothingSlot _creationLooksSlot { get { return Ui._creationLooksSlot; } }
        private Dictionary<string, List<WardrobeCatalogue.Piece>> _creationPieces { get { return Ui._creationPieces; } }
        private double _creationSizeDrag { get { return Ui._creationSizeDrag; } }
        private GUIStyle _eyebrow { get { return Ui._eyebrow; } }
        private GUIStyle _heading { get { return Ui._heading; } }
        private GUIStyle _iconText { get { return Ui._iconText; } }
        private BannerlordPlugin _p { get { return Ui._p; } }
        private GUIStyle _small { get { return Ui._small; } }

        /// <summary>
        /// Restores a fresh looks state: no overrides, Torso selected, no colour channel, no size
        /// drag (-1 is the "not dragging" sentinel), both scroll views at the top. Setting the
        /// looks culture to "" makes the next prune run, unless the creation culture is itself "".
        /// </summary>
        internal void ResetCreationLooks()
        {
            Ui._creationLooks = new HeroEquipmentState();
            Ui._creationLooksSlot = ClothingSlot.Torso;
            Ui._creationLooksChannel = -1;
            Ui._creationSizeDrag = -1;
            Ui._creationLooksScroll = Ui._creationPaletteScroll = Vector2.zero;
            Ui._creationLooksCulture = "";
        }

        /// <summary>
        /// Falls back to 1 (100%) whenever the stored size fails Wardrobe.ValidSize, for example on
        /// a freshly reset state.
        /// </summary>
        internal double CreationSize()
        {
            return !Wardrobe.ValidSize(_creationLooks.Size) ? 1 : _creationLooks.Size;
        }

        internal static WardrobeCatalogue CreationCatalogue()
        {
            // Null stands for "not loaded yet". That covers both an unready database and any
            // exception while reading, and callers show loading text instead. Nothing is cached
            // here, so each call reads the catalogue again.
            if (!TabsAdapter.DatabaseReady) return null;
            try { return WardrobeCatalogueReader.Read(BannerlordPlugin.Instance.Content); }
            catch (Exception) { return null; }
        }

        /// <summary>The chosen culture's pieces up to tier 3, cached per culture.</summary>
        internal List<WardrobeCatalogue.Piece> CreationCulturePieces()
        {
            List<WardrobeCatalogue.Piece> pieces;
            // A null culture is keyed as "", so the lookup and the store below use the same key. A
            // cache hit skips the catalogue read entirely.
            if (_creationPieces.TryGetValue(_creationCulture ?? "", out pieces)) return pieces;
            var catalogue = CreationCatalogue();
            // This empty result is not cached, so a later frame retries once the catalogue loads.
            if (catalogue == null) return new List<WardrobeCatalogue.Piece>();
            var allowed = CharacterCreation.CultureClothing(_p.Content, catalogue.UnitPieces, _creationCulture);
            // Keeps only the culture's allowed pieces at tier 3 or lower. It sorts by tier, then
            // by name, then by id, using ordinal comparison so the order is stable. Example:
            // tier-1 "Cap" and "Boots" list as Boots then Cap, and any tier-2 piece comes after
            // both.
            pieces = catalogue.Pieces.Where(delegate (WardrobeCatalogue.Piece piece) { return allowed.Contains(piece.Id) && Wardrobe.TierForCost(piece.WearerCost) <= 3; })
                .OrderBy(delegate (WardrobeCatalogue.Piece piece) { return Wardrobe.TierForCost(piece.WearerCost); })
                .ThenBy(delegate (WardrobeCatalogue.Piece piece) { return piece.Name; }, StringComparer.Ordinal)
                .ThenBy(delegate (WardrobeCatalogue.Piece piece) { return piece.Id; }, StringComparer.Ordinal).ToList();
            _creationPieces[_creationCulture ?? ""] = pieces;
            return pieces;
        }

        /// <summary>
        /// Runs its work once per culture change. When the catalogue is missing it returns before
        /// recording the culture, so pruning is retried on a later frame rather than skipped for
        /// good.
        /// </summary>
        internal void PruneCreationLooks()
        {
            if (_creationLooksCulture == _creationCulture || CreationCatalogue() == null) return;
            // The culture is recorded before pruning, so the next calls in the same frame return
            // at once.
            Ui._creationLooksCulture = _creationCulture;
            var allowed = new HashSet<string>(CreationCulturePieces().Select(delegate (WardrobeCatalogue.Piece piece) { return piece.Id; }), StringComparer.Ordinal);
            // Iterates a snapshot of the keys because entries are removed inside the loop.
            foreach (var key in _creationLooks.Clothing.Keys.ToList())
            {
                var worn = _creationLooks.Clothing[key];
                // Null and Bare entries survive. A chosen piece missing from the new culture's
                // list is dropped, so that slot falls back to Default.
                if (worn != null && !worn.Bare && !allowed.Contains(worn.PieceId ?? "")) _creationLooks.Clothing.Remove(key);
            }
            Ui._creationLooksChannel = -1;
        }

        /// <summary>
        /// Prunes first so the returned state never carries pieces outside the current culture. It
        /// returns Copy() rather than the live state, and null when nothing overrides the
        /// archetype's clothing.
        /// </summary>
        internal HeroEquipmentState CreationLooksForOptions()
        {
            PruneCreationLooks();
            return _creationLooks.HasOverrides ? _creationLooks.Copy() : null;
        }

        /// <summary>
        /// Null means Default (no entry for the slot). A non-null entry is either Bare or names a
        /// chosen piece.
        /// </summary>
        internal WornClothingState CreationWorn(ClothingSlot slot)
        {
            WornClothingState worn;
            return _creationLooks.Clothing.TryGetValue(Wardrobe.SlotKey(slot), out worn) ? worn : null;
        }

        /// <summary>
        /// Searches only the current culture's pieces. An id outside that list yields null, and the
        /// detail column then shows "Unknown piece".
        /// </summary>
        internal WardrobeCatalogue.Piece CreationPiece(string id)
        {
            return CreationCulturePieces().FirstOrDefault(delegate (WardrobeCatalogue.Piece piece) { return piece.Id == id; });
        }

        /// <summary>
        /// Takes the archetype's default ids from the catalogue's UnitPieces. It keeps those whose
        /// catalogue piece sits in this slot, and drops ids missing from the catalogue. It yields
        /// an empty list when the catalogue, the archetype entry or its list is missing.
        /// </summary>
        internal List<string> CreationDefaults(ClothingSlot slot)
        {
            var catalogue = CreationCatalogue();
            List<string> defaults;
            if (catalogue == null || !catalogue.UnitPieces.TryGetValue(_creationArchetype ?? "", out defaults) || defaults == null) return new List<string>();
            return defaults.Where(delegate (string id) { return catalogue.Pieces.Any(delegate (WardrobeCatalogue.Piece piece) { return piece.Id == id && piece.Slot == slot; }); }).ToList();
        }

        /// <summary>
        /// Unlike CreationPiece this searches the whole catalogue, so default pieces from outside
        /// the culture still get their names.
        /// </summary>
        internal string CreationPieceName(string id)
        {
            var catalogue = CreationCatalogue();
            var piece = catalogue == null ? null : catalogue.Pieces.FirstOrDefault(delegate (WardrobeCatalogue.Piece candidate) { return candidate.Id == id; });
            return (piece == null ? null : piece.Name) ?? "Unknown piece";
        }

        internal string CreationDefaultName(List<string> defaults)
        {
            // Shows the first default and a count of the rest. Example: three defaults give
            // "<first name> +2", one gives just its name, and none gives "Default (none)".
            return defaults.Count == 0 ? "Default (none)" : CreationPieceName(defaults[0]) + (defaults.Count == 1 ? "" : " +" + (defaults.Count - 1));
        }

        /// <summary>
        /// Fixed columns with 12 px gaps: slots 260 wide at x, preview 380 at +272, pieces 430 at
        /// +664, and the detail column gets whatever width remains after +1106.
        /// </summary>
        internal void DrawCreationLooks(Rect r)
        {
            PruneCreationLooks();
            float top = r.y, height = r.height;
            DrawCreationLooksSlots(new Rect(r.x, top, 260, height));
            var preview = new Rect(r.x + 272, top, 380, height);
            Ui.Surface(preview);
            Ui.SectionLabel(new Rect(preview.x + 14, preview.y + 10, preview.width - 28, 18), "Preview");
            Ui.DrawCreationFigure(new Rect(preview.x + 10, preview.y + 34, preview.width - 20, preview.height - 44), true);
            DrawCreationLooksPieces(new Rect(r.x + 664, top, 430, height));
            DrawCreationLooksDetail(new Rect(r.x + 1106, top, r.width - 1106, height));
        }

        internal void DrawCreationLooksSlots(Rect r)
        {
            // Rows share the height evenly. Each row's position comes from the slot enum's numeric
            // value, not from the loop index.
            float rowHeight = r.height / Wardrobe.Slots.Length;
            foreach (var slot in Wardrobe.Slots)
            {
                var row = new Rect(r.x, r.y + (int)slot * rowHeight, r.width, rowHeight - 6);
                Ui.Surface(row);
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none))
                {
                    if (_creationLooksSlot != slot)
                    {
                        // Changing slot clears the channel and both scroll positions. Clicking the
                        // already selected slot changes nothing.
                        Ui._creationLooksSlot = slot; Ui._creationLooksChannel = -1; Ui._creationLooksScroll = Ui._creationPaletteScroll = Vector2.zero;
                    }
                }
                if (_creationLooksSlot == slot) Ui.Outline(row, Ui.Brass, 2);
                var worn = CreationWorn(slot);
                var defaults = CreationDefaults(slot);
                // The row's icon shows the chosen piece, the archetype's first default when nothing is
                // chosen, and nothing when the slot is bare.
                var iconId = worn != null ? (worn.Bare ? "" : worn.PieceId ?? "") : defaults.FirstOrDefault() ?? "";
                // The icon is a square fitted to the row with 4 px padding on each side.
                var icon = row.height - 8;
                Ui.PieceIcon(new Rect(row.x + 4, row.y + 4, icon, icon), iconId, slot);
                float x = row.x + icon + 14, width = row.xMax - x - 8;
                Ui.SectionLabel(new Rect(x, row.y + 4, width - 70, 16), Wardrobe.SlotName(slot));
                GUI.Label(new Rect(row.xMax - 76, row.y + 3, 70, 16), worn == null ? "Default" : worn.Bare ? "Bare" : "Chosen", _eyebrow);
                // The same three-way split appears everywhere: no entry shows the defaults, Bare
                // shows "Nothing worn", otherwise the chosen piece's catalogue name.
                string pieceName = worn == null ? CreationDefaultName(defaults) : worn.Bare ? "Nothing worn" : CreationPieceName(worn.PieceId);
                Ui.EnsureIconStyles();
                GUI.Label(new Rect(x, row.y + 20, width, row.height - 22), pieceName, _iconText);
                Ui.Hint(row, Wardrobe.SlotName(slot) + ": " + pieceName
                    + (worn == null ? "\nYour archetype's own clothing." : worn.Bare ? "\nThis slot shows nothing." : "\nYour chosen piece."));
            }
        }

        internal void DrawCreationLooksPieces(Rect r)
        {
            var slot = _creationLooksSlot;
            var worn = CreationWorn(slot);
            Ui.SectionLabel(new Rect(r.x, r.y + 4, r.width - 40, 18), Wardrobe.SlotName(slot) + " · your culture's clothing");
            Ui.Icon(new Rect(r.xMax - 24, r.y, 22, 22), UiIcon.Help, Ui.Muted, "Everyday wear your culture's troops use, up to tier " + 3 + ". You start in them; swap them later and they go in the party's bag. Town outfitters sell finer.\nClothes, colours and size are just looks. Health, attack, defence and ranged stay the same.");
            // Default keeps the archetype's own clothing; Bare is an explicit empty slot.
            float width = (r.width - 8) / 2;
            // Default removes the slot's entry entirely, along with any colours stored in it. The
            // flags passed here depend on whether an entry exists.
            if (Ui.IconButton(new Rect(r.x, r.y + 30, width, 34), UiIcon.Back, "Default", "Show your archetype's own clothing in this slot.", worn != null, worn == null))
            {
                _creationLooks.Clothing.Remove(Wardrobe.SlotKey(slot)); Ui._creationLooksChannel = -1;
            }
            // Bare replaces any entry, including its piece and colours, with an explicit empty
            // slot.
            if (Ui.IconButton(new Rect(r.x + width + 8, r.y + 30, width, 34), UiIcon.Minus, "Bare", "Nothing in this slot, not even the archetype's own.", worn == null || !worn.Bare, worn != null && worn.Bare))
            {
                _creationLooks.Clothing[Wardrobe.SlotKey(slot)] = new WornClothingState { Bare = true }; Ui._creationLooksChannel = -1;
            }
            // Archetypes without wardrobe support offer no pieces here.
            bool armed = TabsBannerlord.Core.Campaign.Campaign.SupportsWardrobe(_p.Content.Units.Get(_creationArchetype ?? ""));
            // Archetypes that fail SupportsWardrobe get an empty list, which triggers the first
            // empty-state message below.
            var pieces = armed ? CreationCulturePieces().Where(delegate (WardrobeCatalogue.Piece piece) { return piece.Slot == slot; }).ToList() : new List<WardrobeCatalogue.Piece>();
            var listView = new Rect(r.x, r.y + 76, r.width, r.height - 76);
            float innerWidth = listView.width - 20;
            // Each piece row takes 66 px (58 plus an 8 px gap). The content is never shorter than
            // the view, so the scroll view stays fixed when the list is short.
            Ui._creationLooksScroll = GUI.BeginScrollView(listView, Ui._creationLooksScroll, new Rect(0, 0, innerWidth, Math.Max(listView.height, pieces.Count * 66)));
            if (pieces.Count == 0)
            {
                Ui.Icon(new Rect(innerWidth / 2 - 22, 30, 44, 44), UiIcon.Outfit, Ui.Muted);
                // Messages are checked in order: unsupported archetype, catalogue still loading,
                // then no pieces for this slot.
                GUI.Label(new Rect(0, 92, innerWidth, 26), !armed ? "This archetype keeps its own clothing" : CreationCatalogue() == null ? "The game's clothing is still loading" : "No " + Wardrobe.SlotName(slot).ToLowerInvariant() + " pieces for your culture", _heading);
                GUI.Label(new Rect(0, 124, innerWidth, 48), !armed ? "Pick another archetype on the Identity page to change clothes. Size still works." : CreationCatalogue() == null ? "It shows once the game's units load." : "Keep the default, go bare, or buy something at a town outfitter later.", _small);
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var row = new Rect(0, i * 66, innerWidth, 58);
                bool selected = worn != null && !worn.Bare && worn.PieceId == piece.Id;
                Ui.Surface(row);
                // Clicking the already worn piece does nothing, which keeps its colours. Picking
                // another piece replaces the entry with one that has no colours.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !selected)
                {
                    _creationLooks.Clothing[Wardrobe.SlotKey(slot)] = new WornClothingState { PieceId = piece.Id };
                    Ui._creationLooksChannel = -1;
                }
                if (selected) Ui.Outline(row, Ui.Brass, 2);
                Ui.PieceIcon(new Rect(row.x + 5, row.y + 5, row.height - 10, row.height - 10), piece.Id, slot);
                float textX = row.x + row.height + 4;
                Ui.EnsureIconStyles();
                GUI.Label(new Rect(textX, row.y + 4, row.width - textX - 40, 26), piece.Name, _iconText);
                var tier = Wardrobe.TierForCost(piece.WearerCost);
                GUI.Label(new Rect(textX, row.y + 30, row.width - textX - 40, 22), "Tier " + tier + (piece.ColorChannels > 0 ? "  ·  " + piece.ColorChannels + " colour" + (piece.ColorChannels == 1 ? "" : "s") : ""), _small);
                if (selected) Ui.Icon(new Rect(row.xMax - 30, row.y + 18, 20, 20), UiIcon.Check, Ui.Brass);
                Ui.Hint(row, piece.Name + "\n" + Wardrobe.SlotName(slot) + " · tier " + tier + (selected ? "\nWorn." : "\nSelect to wear it."));
            }
            GUI.EndScrollView();
        }

        internal void DrawCreationLooksDetail(Rect r)
        {
            Ui.Surface(r);
            float x = r.x + 14, width = r.width - 28, y = r.y + 12;
            var slot = _creationLooksSlot;
            var worn = CreationWorn(slot);
            // The piece is resolved only among culture pieces. Default and Bare slots have no
            // piece, so the colour section shows its prompt.
            var piece = worn != null && !worn.Bare ? CreationPiece(worn.PieceId) : null;
            Ui.SectionLabel(new Rect(x, y, width, 18), "Worn · " + Wardrobe.SlotName(slot));
            y += 26;
            var defaults = CreationDefaults(slot);
            Ui.PieceIcon(new Rect(x, y, 76, 76), worn != null ? (worn.Bare ? "" : worn.PieceId ?? "") : defaults.FirstOrDefault() ?? "", slot);
            GUI.Label(new Rect(x + 88, y, width - 88, 50), worn == null ? CreationDefaultName(defaults) : worn.Bare ? "Nothing worn" : (piece != null ? piece.Name : null) ?? "Unknown piece", _heading);
            // A missing piece is treated as cost 0 when computing its tier.
            GUI.Label(new Rect(x + 88, y + 52, width - 88, 24), worn == null ? "Archetype's clothing" : worn.Bare ? "Bare slot" : "Tier " + Wardrobe.TierForCost(piece != null ? piece.WearerCost : 0L), _small);
            y += 92;
            // The bottom 128 px are reserved for the divider and the 112 px size block.
            float sizeTop = r.yMax - 128;
            // The colours take the space above the size slider.
            DrawCreationColours(new Rect(x, y, width, sizeTop - y - 12), worn, piece);
            Ui.Divider(x, sizeTop - 6, width);
            DrawCreationSize(new Rect(x, sizeTop + 4, width, 112));
        }

        internal void DrawCreationColours(Rect r, WornClothingState worn, WardrobeCatalogue.Piece piece)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width - 110, 18), "Colours");
            // Covers Default, Bare, unknown pieces and pieces without channels. The channel is
            // cleared so returning to a colourable piece starts with none selected.
            if (piece == null || piece.ColorChannels <= 0)
            {
                Ui._creationLooksChannel = -1;
                GUI.Label(new Rect(r.x, r.y + 24, r.width, 44), piece == null ? "Pick a piece to recolour it." : "This piece has no colours to change.", _small);
                return;
            }
            var palette = WardrobeCatalogueReader.Palette();
            // Position i holds a palette index for channel i, or -1 for the piece's own colour.
            var colors = Wardrobe.NormalizeColors(worn.Colors);
            // Own clears every channel back to the piece's own colours. The flags passed here
            // depend on whether any channel is set.
            if (Ui.IconButton(new Rect(r.xMax - 104, r.y - 6, 104, 28), UiIcon.Back, "Own", "Back to this piece's own colours.", colors.Count > 0, false))
            {
                worn.Colors = new List<int>(); Ui._creationLooksChannel = -1;
            }
            // At most 12 channels are shown, whatever the piece reports.
            int channels = Math.Min(piece.ColorChannels, 12);
            // Swatches are 34 px on a 40 px pitch. The +6 allows the last swatch to skip its gap.
            // Example: width 200 gives (206 / 40) = 5 columns.
            int columns = Math.Max(1, (int)((r.width + 6) / 40));
            // Drops a selected channel that no longer exists, for example after switching to a
            // piece with fewer channels.
            if (_creationLooksChannel >= channels) Ui._creationLooksChannel = -1;
            for (int i = 0; i < channels; i++)
            {
                var swatch = new Rect(r.x + i % columns * 40, r.y + 28 + i / columns * 40, 34, 34);
                int index = i < colors.Count ? colors[i] : -1;
                // An index outside the palette, including -1, falls back to the piece's own colour
                // for that channel.
                Color? shown = index >= 0 && index < palette.Length ? palette[index] : WardrobeCatalogueReader.OwnColor(piece.Id, i);
                Ui.DrawSwatch(swatch, shown, index < 0);
                if (_creationLooksChannel == i) Ui.Outline(swatch, Ui.Brass, 2);
                if (Ui.UiButton(swatch, GUIContent.none, GUIStyle.none))
                {
                    // Clicking the selected swatch deselects it. Selecting any channel resets the
                    // palette scroll.
                    Ui._creationLooksChannel = _creationLooksChannel == i ? -1 : i; Ui._creationPaletteScroll = Vector2.zero;
                }
                Ui.Hint(swatch, "Colour " + (i + 1) + (index < 0 ? ": the piece's own colour." : ": palette colour " + index + ".") + "\nSelect to choose a new colour.");
            }
            // Ceiling division gives the swatch row count. Example: 7 channels in 5 columns gives
            // 2 rows, so the palette starts 28 + 80 + 4 px below the section top.
            float rowTop = r.y + 28 + (channels + columns - 1) / columns * 40 + 4;
            if (_creationLooksChannel < 0 || palette.Length == 0)
            {
                GUI.Label(new Rect(r.x, rowTop, r.width, 40), palette.Length == 0 ? "The colour palette is not loaded yet." : "Select a colour to change it.", _small);
                return;
            }
            int channel = _creationLooksChannel;
            // Palette cells are 22 px on a 25 px pitch, with 20 px kept for the scrollbar.
            // Example: width 200 gives (183 / 25) = 7 columns.
            int paletteColumns = Math.Max(1, (int)((r.width - 20 + 3) / 25));
            // One extra leading cell, index -1, restores the channel's own colour.
            int cells = palette.Length + 1;
            var view = new Rect(r.x, rowTop, r.width, Math.Max(40, r.yMax - rowTop));
            float innerWidth = view.width - 20;
            Ui._creationPaletteScroll = GUI.BeginScrollView(view, Ui._creationPaletteScroll, new Rect(0, 0, innerWidth, Math.Max(view.height, (cells + paletteColumns - 1) / paletteColumns * 25)));
            // A channel past the end of the stored list counts as using its own colour.
            int current = channel < colors.Count ? colors[channel] : -1;
            for (int i = 0; i < cells; i++)
            {
                int index = i - 1;
                var swatch = new Rect(i % paletteColumns * 25, i / paletteColumns * 25, 22, 22);
                Ui.DrawSwatch(swatch, index < 0 ? WardrobeCatalogueReader.OwnColor(piece.Id, channel) : palette[index], index < 0);
                if (index == current) Ui.Outline(swatch, Ui.Paper, 2);
                // The current choice is outlined but not clickable, so re-picking it never
                // rewrites the list.
                if (index != current && Ui.UiButton(swatch, new GUIContent("", index < 0 ? "Keep this channel's own colour." : "Palette colour " + index), GUIStyle.none))
                {
                    var edited = colors.ToList();
                    while (edited.Count <= channel) edited.Add(-1);
                    // Caps palette indices at 255. The own cell's -1 passes through unchanged.
                    edited[channel] = Math.Min(index, 255);
                    worn.Colors = Wardrobe.NormalizeColors(edited);
                }
            }
            GUI.EndScrollView();
        }

        internal void DrawCreationSize(Rect r)
        {
            var size = CreationSize();
            // While dragging, the preview value is shown, but the stored size changes only on
            // mouse release.
            var shown = _creationSizeDrag >= 0 ? _creationSizeDrag : size;
            Ui.SectionLabel(new Rect(r.x, r.y, r.width - 90, 18), "Size");
            GUI.Label(new Rect(r.xMax - 84, r.y - 6, 84, 30), Math.Round(shown * 100) + "%", _heading);
            string hint = "Body size in battle, " + Math.Round(Wardrobe.MinimumSize * 100) + "–" + Math.Round(Wardrobe.MaximumSize * 100) + "%. Looks only: your weight is compensated, and health, attack, defence and ranged strength stay the same.";
            Ui.Hint(new Rect(r.x, r.y - 6, r.width, 30), hint);
            var track = new Rect(r.x + 8, r.y + 30, r.width - 16, 24);
            // Maps size to a 0–1 track position. markAt places 100% on the same scale. Example:
            // with a hypothetical 0.8–1.2 range, 100% sits at the track's midpoint.
            float knob = (float)((shown - Wardrobe.MinimumSize) / (Wardrobe.MaximumSize - Wardrobe.MinimumSize));
            float markAt = (float)((1 - Wardrobe.MinimumSize) / (Wardrobe.MaximumSize - Wardrobe.MinimumSize));
            Ui.Fill(new Rect(track.x, track.center.y - 2, track.width, 4), Ui.Edge);
            Ui.Fill(new Rect(track.x, track.center.y - 2, track.width * Mathf.Clamp01(knob), 4), Ui.Brass);
            Ui.Fill(new Rect(track.x + track.width * markAt - 1, track.y + 4, 2, track.height - 8), Ui.Muted);
            Ui.Fill(new Rect(track.x + track.width * Mathf.Clamp01(knob) - 6, track.y, 12, track.height), Ui.Paper);
            Ui.Hint(track, hint + "\nDrag to resize. The mark shows 100%.");
            // The control id lets this slider claim hotControl, so drag and release events keep
            // reaching it after the pointer leaves the track.
            int control = GUIUtility.GetControlID(FocusType.Passive);
            var ev = Event.current;
            switch (ev.GetTypeForControl(control))
            {
                case EventType.MouseDown:
                    // Only left clicks count, and the hit area extends 8 px past each end so the
                    // knob is easy to grab at the limits.
                    if (ev.button == 0 && new Rect(track.x - 8, track.y, track.width + 16, track.height).Contains(ev.mousePosition))
                    {
                        GUIUtility.hotControl = control; Ui._creationSizeDrag = CampaignUi.SizeAt(track, ev.mousePosition.x); ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == control) { Ui._creationSizeDrag = CampaignUi.SizeAt(track, ev.mousePosition.x); ev.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == control)
                    {
                        GUIUtility.hotControl = 0;
                        // The drag value becomes the stored size only here. Clearing the sentinel
                        // afterwards re-enables the step buttons.
                        if (_creationSizeDrag >= 0) _creationLooks.Size = _creationSizeDrag;
                        Ui._creationSizeDrag = -1; ev.Use();
                    }
                    break;
            }
            double[] steps = { -0.05, -0.01, 0, 0.01, 0.05 };
            string[] labels = { "-5", "-1", "100%", "+1", "+5" };
            float width = (r.width - 24) / steps.Length;
            for (int i = 0; i < steps.Length; i++)
            {
                // The middle button always sets exactly 1. The others add their step, round it,
                // and clamp it to the allowed range. Example: 1.03 with +5 becomes about 1.08, and
                // at the upper limit +5 stays at the limit.
                double target = steps[i] == 0 ? 1 : Math.Max(Wardrobe.MinimumSize, Math.Min(Wardrobe.MaximumSize, Wardrobe.RoundSize(size + steps[i])));
                // A button is offered only when its target differs from the current size and no
                // drag is in progress. That means a step blocked by the range limit is not
                // offered.
                if (Ui.Button(new Rect(r.x + i * (width + 6), r.y + 66, width, 32), labels[i], Math.Abs(target - size) > 0.000000001 && _creationSizeDrag < 0)) _creationLooks.Size = target;
                Ui.Hint(new Rect(r.x + i * (width + 6), r.y + 66, width, 32), "Set size to " + Math.Round(target * 100) + "%.");
            }
        }

    }
}
