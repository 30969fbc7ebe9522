using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>The game's editor-visible cosmetic pieces with their names, slots, color channels
/// and the unit cost of the blueprints that wear them.</summary>
internal static class WardrobeCatalogueReader
{
    // Reflected accessors for members the game does not expose.
    private static readonly PropertyInfo DefaultColorsProperty =
        AccessTools.Property(typeof(Landfall.TABS.CharacterItem), "DefaultColors");
    private static readonly FieldInfo PaletteColor =
        AccessTools.Field(typeof(ColorPaletteData), "m_color");

    private static WardrobeCatalogue _catalogue;
    private static Dictionary<string, CharacterItem> _items;
    private static FieldInfo _wrapperMaterial;
    private static Color[] _palette;
    // Icons delivered so far, and the pieces whose icon has already been requested.
    private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    private static readonly HashSet<string> IconRequests = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The stable piece id of an item's database entity, or empty when it has none.</summary>
    public static string PieceId(CharacterItem item)
        => item?.Entity == null ? "" : Wardrobe.PieceId(TabsAdapter.Id(item.Entity));

    /// <summary>Reads every editor-visible cosmetic once, with its name, slot, wearer cost and
    /// color channels, and which pieces each unit wears.</summary>
    public static WardrobeCatalogue Read(ContentDatabase content)
    {
        // The catalogue is built once per session; later calls ignore their content argument and
        // return the first result.
        if (_catalogue != null) return _catalogue;
        return _catalogue = ReadOnce(content);
    }

    private static WardrobeCatalogue ReadOnce(ContentDatabase content)
    {
        var db = DM.ContentDatabase.Instance();
        // The same piece may be listed several times; the first entry of the matching slot is kept.
        var byId = new Dictionary<string, CharacterItem>(StringComparer.Ordinal);
        for (var slot = 0; slot <= 9; slot++)
            foreach (var item in db.GetEditorVisibleCharacterItemsOfType((UnitRig.GearType)slot) ?? Enumerable.Empty<CharacterItem>())
            {
                var id = PieceId(item)!;
                // A piece listed under another slot's query is skipped unless its own GearT
                // matches the slot being read, so each id lands in its declared slot.
                if (id.Length == 0 || byId.ContainsKey(id) || (int)item.GearT != slot) continue;
                byId[id] = item;
            }

        // A piece's wearer cost is the highest unit cost among the blueprints that wear it.
        var costs = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var bp in TabsAdapter.Blueprints.Values)
        {
            long cost;
            // A blueprint whose cost cannot be computed contributes nothing, so its pieces may end
            // with a wearer cost of 0.
            try { cost = bp.GetUnitCost(false); }
            catch (Exception) { continue; }
            foreach (var id in Pieces(bp))
                if (!costs.TryGetValue(id, out var known) || cost > known) costs[id] = cost;
        }

        var catalogue = new WardrobeCatalogue();
        // Ordinal key order makes the piece list the same on every run regardless of database
        // enumeration order.
        foreach (var entry in byId.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var id = entry.Key;
            var item = entry.Value;
            var name = "";
            try { name = item.DisplayName; } catch (Exception) { }
            if (string.IsNullOrWhiteSpace(name)) name = item.Entity?.Name ?? "";
            catalogue.Pieces.Add(new WardrobeCatalogue.Piece
            {
                Id = id,
                Name = Tidy(name),
                Slot = (ClothingSlot)item.GearT,
                WearerCost = costs.TryGetValue(id, out var cost) ? cost : 0,
                ColorChannels = Math.Min(12, Channels(item)),
            });
        }
        // The catalogued pieces each unit's blueprint wears; units wearing none are left out.
        foreach (var unit in content.Units)
        {
            var bp = TabsAdapter.Blueprint(unit.TabsUnitId);
            if (bp == null) continue;
            // Only pieces in the catalogue are kept, each once, in the order the blueprint lists
            // them.
            var pieces = Pieces(bp).Where(byId.ContainsKey).Distinct(StringComparer.Ordinal).ToList();
            if (pieces.Count > 0) catalogue.UnitPieces[unit.Id] = pieces;
        }
        // Stored only after a full read, so Item falls back to a database lookup until Read has
        // run.
        _items = byId;
        return catalogue;
    }

    /// <summary>The piece ids of the props listed in a blueprint.</summary>
    private static IEnumerable<string> Pieces(UnitBlueprint bp)
    {
        GameObject[] props;
        // A blueprint whose props cannot be read yields no pieces rather than failing the whole
        // read.
        try { props = bp.m_props; } catch (Exception) { yield break; }
        foreach (var entity in props ?? new GameObject[0])
        {
            var item = (entity == null ? null : entity.GetComponent<CharacterItem>());
            var id = PieceId(item);
            if (id.Length > 0) yield return id;
        }
    }

    private static string Tidy(string name)
    {
        var s = (name ?? "").Replace('_', ' ').Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // For example "_iron__helm_" becomes "Iron helm"; only the first letter changes case.
        return s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>The live editor item a piece is built from, resolved by its stable id.</summary>
    public static CharacterItem Item(string pieceId)
    {
        // Ids absent from the catalogue are still resolved directly, so this works for pieces not
        // editor-visible.
        if (_items != null && _items.TryGetValue(pieceId ?? "", out var known) && known != null) return known;
        var native = Wardrobe.NativeId(pieceId);
        var split = native.LastIndexOf(':');
        // The native id is split at its last colon into a type and an instance number; anything
        // that does not parse to two integers yields null.
        if (split <= 0 || !int.TryParse(native.Substring(0, split), out var type)
                       || !int.TryParse(native.Substring(split + 1), out var instance)) return null;
        try
        {
            var prefab = DM.ContentDatabase.Instance().GetCharacterProp(new Landfall.TABS.DatabaseID(type, instance));
            return prefab == null ? null : prefab.GetComponent<CharacterItem>();
        }
        catch (Exception) { return null; }
    }

    /// <summary>The item's DefaultColors array, read by reflection; null when unavailable.</summary>
    private static Array DefaultMaterials(CharacterItem item)
    {
        try { return DefaultColorsProperty?.GetValue(item) as Array; }
        catch (Exception) { return null; }
    }

    private static int Channels(CharacterItem item)
    {
        var n = DefaultMaterials(item)?.Length ?? 0;
        // Falls back to the authored color count when the default color array is missing or empty.
        return n > 0 ? n : item.PropData?.m_colors?.Length ?? 0;
    }

    /// <summary>The unit editor's color palette, in its own order.</summary>
    public static Color[] Palette()
    {
        if (_palette != null) return _palette;
        try
        {
            var list = DM.ContentDatabase.Instance().GetUnitEditorColorPalette()?.Colors;
            // Empty results are not cached, so a later call tries the database again.
            if (list == null || list.Length == 0 || PaletteColor == null) return new Color[0];
            // At most 256 palette entries are used.
            return _palette = list.Take(256).Select(c => (Color)PaletteColor.GetValue(c)).ToArray();
        }
        catch (Exception) { return new Color[0]; }
    }

    /// <summary>The color a piece's channel carries before any tint: its authored palette entry
    /// when it declares one, none for a team-colored channel, else the material's own _Color.</summary>
    public static Color? OwnColor(string pieceId, int channel)
    {
        var item = Item(pieceId);
        if (item == null || channel < 0) return null;
        try
        {
            var def = item.PropData;
            if (def?.m_colors != null && channel < def.m_colors.Length && def.m_colors[channel] >= 0)
            {
                var team = def.m_isTeamColor != null && channel < def.m_isTeamColor.Length
                           && def.m_isTeamColor[channel];
                var palette = Palette();
                // A team-colored channel carries no own color, and the material is not consulted
                // for it either.
                if (team) return null;
                // An authored index beyond the palette falls through to the material's _Color
                // instead.
                if (def.m_colors[channel] < palette.Length) return palette[def.m_colors[channel]];
            }
            var materials = DefaultMaterials(item);
            if (materials == null || channel >= materials.Length) return null;
            // Each element wraps its Material in an m_material field.
            var wrapper = materials.GetValue(channel);
            if (wrapper == null) return null;
            // The wrapper field is looked up once from the first wrapper seen and reused for every
            // later item.
            _wrapperMaterial ??= AccessTools.Field(wrapper.GetType(), "m_material");
            var material = _wrapperMaterial?.GetValue(wrapper) as Material;
            return material != null && material.HasProperty("_Color") ? material.color : (Color?)null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The game's preview sprite for a piece, or null until it has been delivered.
    /// The icon is requested once and cached when it arrives.</summary>
    public static Sprite Icon(string pieceId)
    {
        if (string.IsNullOrEmpty(pieceId)) return null;
        if (Icons.TryGetValue(pieceId, out var known) && known != null) return known;
        // One request per piece until RetryMissingIcons forgets it.
        if (!IconRequests.Add(pieceId)) return null;
        try
        {
            var entity = Item(pieceId)?.Entity;
            if (entity != null)
                entity.GetSpriteIconAsync(sprite =>
                {
                    if (sprite != null) Icons[pieceId] = sprite;
                });
        }
        catch (Exception) { }
        // The callback may run synchronously inside GetSpriteIconAsync, so the cache is checked
        // again after the request.
        return Icons.TryGetValue(pieceId, out var delivered) ? delivered : null;
    }

    /// <summary>Forget requests that delivered nothing, so the next call asks once more.</summary>
    public static void RetryMissingIcons()
        => IconRequests.RemoveWhere(id => !Icons.ContainsKey(id));
}
