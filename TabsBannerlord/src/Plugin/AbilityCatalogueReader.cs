using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TabsBannerlord.Core;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Reads the special-ability catalogue the game keeps for the unit editor, and keeps a visual
/// prefab for each ability, so a mod can show the real model rather than a stand-in (M5). Read
/// once; D1 rule -- the game's own id from the entity, and a scene-object name where there is no
/// entity, never the display name.
/// </summary>
internal static class AbilityCatalogueReader
{
    /// <summary>The abilities a character can carry, in a stable order, for the offer list.</summary>
    public static List<AbilityDef> Read()
    {
        // The catalogue is read once and cached; every later call returns the same list, including
        // an empty one.
        if (_catalogue != null)
        {
            return _catalogue;
        }

        var prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);

        IEnumerable<SpecialAbility> found =
            DM.ContentDatabase.Instance().GetEditorVisibleSpecialAbilities()
            ?? Enumerable.Empty<SpecialAbility>();

        foreach (SpecialAbility sa in found)
        {
            // Destroyed or null entries are skipped, since they have no prefab to keep.
            if (sa == null || sa.gameObject == null)
            {
                continue;
            }

            string id = AbilityId(sa);
            // When two abilities share an id, the first one read is kept.
            if (id.Length == 0 || prefabs.ContainsKey(id))
            {
                continue;
            }

            string display = "";
            // Reading DisplayName can throw for some abilities; that counts as having no name and
            // the fallback is used.
            try { display = sa.DisplayName; } catch (Exception) { }
            if (string.IsNullOrWhiteSpace(display))
            {
                display = sa.Entity?.Name ?? sa.gameObject.name;
            }

            prefabs[id] = sa.gameObject;
            names[id] = Tidy(display);
        }

        _prefabs = prefabs;
        // Ordering by ordinal id keeps the offer list the same from run to run.
        _catalogue = names
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new AbilityDef { Id = x.Key, Name = x.Value })
            .ToList();
        return _catalogue;
    }

    /// <summary>The model for one ability id, or null when the catalogue knows none by that id.</summary>
    public static GameObject Prefab(string abilityId)
    {
        if (_prefabs == null)
        {
            // Asking for a prefab before the list was read triggers the read.
            Read();
        }

        return abilityId != null && _prefabs != null && _prefabs.TryGetValue(abilityId, out GameObject go)
            ? go
            : null;
    }

    /// <summary>The stable id a CharacterItem carries -- from its entity when it has one, else its scene-object name.</summary>
    public static string AbilityId(CharacterItem item)
    {
        if (item == null)
        {
            return "";
        }
        if (item.Entity != null)
        {
            return "ability." + TabsAdapter.Id(item.Entity);
        }
        // Ids made from a name carry a different prefix than entity ids, so the two kinds never
        // collide.
        return item.gameObject != null && !string.IsNullOrEmpty(item.gameObject.name)
            ? "ability.name:" + item.gameObject.name
            : "";
    }

    private static string Tidy(string name)
    {
        // "  fire_arrow  " becomes "Fire arrow"; a name left empty after tidying turns into
        // "Ability".
        name = (name ?? "").Replace("_", " ").Trim();
        while (name.Contains("  "))
        {
            name = name.Replace("  ", " ");
        }
        return name.Length == 0 ? "Ability" : char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    private static List<AbilityDef> _catalogue;
    private static Dictionary<string, GameObject> _prefabs;
}
