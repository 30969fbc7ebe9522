/*
 * Draws two panes of the campaign creation screen with Unity's immediate-mode GUI, redrawn on
 * every GUI pass. The troop pane sets a naming pattern or picks a ready style, previews what the
 * pattern builds for the creation culture, and lists every culture's troop types, filterable by
 * name, each with an editable name stored in _newTroopNaming.Renames. The hero pane picks a
 * culture and edits its men's, women's and surname lists in _newHeroNames. The raw text of each
 * list is cached in _heroNameText under the culture id plus "|m", "|f" or "|s". Each
 * BeginScrollView is paired with an EndScrollView in the same method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    // ---- The Advanced naming screen --------------------------------------------------------
    private void DrawAdvancedNames(Rect area)
    {
        var db = _p.Content;
        var patternNames = AdvancedPatternNames();
        // Null counts as empty, and the trimmed copy only decides which style button is lit.
        var pattern = (_newTroopNaming.Pattern ?? "").Trim();
        const float naming = 420f;

        // The left column: how troops are named.
        var x = area.x; var y = area.y;
        SectionLabel(new Rect(x, y, naming, 20), "Naming style"); y += 28;
        foreach (var (style, title, hint) in TroopNames.Styles)
        {
            // A style is lit when it equals the trimmed pattern, and the "{name}" style is also
            // lit for any pattern TroopNames.IsPlainPattern accepts.
            var chosen = style == pattern || (style == "{name}" && TroopNames.IsPlainPattern(pattern));
            // Clicking the lit style does nothing. Choosing another one drops keyboard focus, so a
            // focused pattern field does not keep its own edit text over the new value.
            if (IconButton(new Rect(x, y, naming, 40), chosen ? UiIcon.Selected : UiIcon.Tile, title, hint, enabled: true, chosen) && !chosen)
            { _newTroopNaming.Pattern = style; GUI.FocusControl(null); }
            y += 46;
        }
        y += 6;
        SectionLabel(new Rect(x, y, naming, 20), "Your own pattern"); y += 28;
        // The field writes straight back into the pattern on every pass, capped at 80 characters.
        _newTroopNaming.Pattern = GUI.TextField(new Rect(x, y, naming, 40), _newTroopNaming.Pattern ?? "", 80, _field);
        Hint(new Rect(x, y, naming, 40), "Any words, with these filled in for each troop: "
            + "{name} its TABS name, {culture} its culture, {rank} a rank for its role and tier, "
            + "{grade} a word for its tier, {tier} the tier's number, {role} its role.");
        y += 46;
        // The same string and width as the label below are measured so the next section starts
        // under the wrapped text. Both strings must stay identical.
        var howH = _small.CalcHeight(new GUIContent(
            "{name} TABS name · {culture} culture · {rank} rank for its role and tier · "
            + "{grade} Green to Legendary · {tier} 1 to 6 · {role}"), naming);
        GUI.Label(new Rect(x, y, naming, howH),
            "{name} TABS name · {culture} culture · {rank} rank for its role and tier · "
            + "{grade} Green to Legendary · {tier} 1 to 6 · {role}", _small);
        y += howH + 12;

        // Where every renaming shows, so a troop whose name a pattern built is still found.
        SectionLabel(new Rect(x, y, naming, 20), "Your culture's troops"); y += 28;
        // This maps unit ids to the names the current pattern builds. A unit missing from the map
        // shows its OriginalName.
        var built = AdvancedNames();
        // Only as many 26 px rows are taken as fit below y. For example, with yMax 700 and y 440,
        // that is 260 / 26 = 10 rows. Max(0) stops a negative count when y is already past the
        // bottom.
        foreach (var u in db.Units.Where(u => u.Culture == _creationCulture)
                     .OrderBy(u => u.Tier).ThenBy(u => u.OriginalName, StringComparer.Ordinal)
                     .Take(Mathf.Max(0, (int)((area.yMax - y) / 26)))) // only what fits on the page
        {
            Icon(new Rect(x, y + 2, 20, 20), CreationUnitIcon(u), Muted);
            var shown = built.TryGetValue(u.Id, out var b) ? b : u.OriginalName;
            // When the built name differs, the original follows it in parentheses, so a troop can
            // still be found by its TABS name.
            GUI.Label(new Rect(x + 28, y, naming - 28, 24),
                FitLine(shown == u.OriginalName ? shown : shown + "  (" + u.OriginalName + ")", _advancedSmallLine, naming - 28), _advancedSmallLine);
            y += 26;
        }

        // The right column: a list per culture you have, by name.
        var right = new Rect(area.x + naming + 32f, area.y, area.width - naming - 32f, area.height);

        // Above the whole list, so every culture's troops are found.
        SectionLabel(new Rect(right.x, right.y, right.width - 260, 20), "Troop types · type a name to rename one");
        // The control gets a name so the placeholder check below can tell whether this field has
        // focus.
        GUI.SetNextControlName("advanced-name-filter");
        _advancedFilter = GUI.TextField(new Rect(right.xMax - 250, right.y - 6, 250, 34), _advancedFilter ?? "", 40, _field);
        Hint(new Rect(right.xMax - 250, right.y - 6, 250, 34), "Find a troop type by its name.");
        // "Find…" shows only while the filter is empty and not focused.
        if (string.IsNullOrEmpty(_advancedFilter) && GUI.GetNameOfFocusedControl() != "advanced-name-filter")
            GUI.Label(new Rect(right.xMax - 240, right.y - 2, 230, 26), "Find…", _italic);
        var filter = (_advancedFilter ?? "").Trim();

        // There is one group per culture in play, and cultures with no matching units are left
        // out.
        var groups = new List<(string Id, List<UnitDef> Units)>();
        foreach (var id in CreationCulturesInPlay())
        {
            // A null culture is treated as "", so units without a culture gather under the "" id,
            // which gets its own heading below.
            var units = db.Units.Where(u => (u.Culture ?? "") == id)
                .Where(u => filter.Length == 0 || u.OriginalName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || (patternNames.TryGetValue(u.Id, out var a) && a.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (_newTroopNaming.Renames.TryGetValue(u.Id, out var r) && (r ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(u => u.Tier).ThenBy(u => u.OriginalName, StringComparer.Ordinal).ToList();
            if (units.Count > 0) groups.Add((id, units));
        }

        // The list starts 38 px lower to clear the heading and the filter field.
        var list = new Rect(right.x, right.y + 38, right.width, right.height - 38);
        var boxW = list.width - 18;
        // Per culture: its heading, a troop type and its editable name per line, and a gap.
        var contentH = groups.Sum(g => 34f + g.Units.Count * 34f + 6f);
        // The content is never shorter than the view.
        var content = new Rect(0, 0, boxW, Math.Max(list.height, contentH));
        _advancedNameScroll = GUI.BeginScrollView(list, _advancedNameScroll, content);
        // For example, with boxW 500 this gives min(220, 180) = 180, so the field starts at 244
        // and is 212 wide, leaving room for the button at boxW - 36.
        var leftW = Mathf.Min(220f, boxW * 0.36f); // the troop type's name and its tier
        var fieldAt = leftW + 64;                  // the editable name
        var fieldW = boxW - fieldAt - 44;          // and its "back to the built name" button
        var at = 0f;
        foreach (var group in groups)
        {
            var culture = db.Cultures.Get(group.Id);
            // The "" group gets a fixed title. Otherwise the culture's name is used, falling back
            // to the id if the culture is not found.
            SectionLabel(new Rect(0, at + 6, boxW, 22), group.Id.Length == 0 ? "Secret and legacy troops" : culture?.Name ?? group.Id);
            at += 34;
            foreach (var u in group.Units)
            {
                Icon(new Rect(4, at + 6, 20, 20), CreationUnitIcon(u), Muted);
                GUI.Label(new Rect(32, at + 4, leftW, 26), FitLine(u.OriginalName + "  · " + u.Tier, _advancedSmallLine, leftW), _advancedSmallLine);
                Hint(new Rect(32, at, leftW, 34), u.OriginalName + "\nTier " + u.Tier + " " + u.Role.ToString().ToLowerInvariant()
                    + (culture != null ? " of the " + culture.Name : ""));
                Icon(new Rect(leftW + 36, at + 8, 18, 18), UiIcon.Forward, Muted);

                // A key in Renames marks a troop as renamed, even when its stored value is empty
                // or null.
                var renamed = _newTroopNaming.Renames.TryGetValue(u.Id, out var own);
                var built2 = patternNames.TryGetValue(u.Id, out var a2) ? a2 : u.OriginalName;
                var value = renamed ? own ?? "" : built2; // empty keeps the built name; typing saves
                var edited = GUI.TextField(new Rect(fieldAt, at + 1, fieldW, 30), value, 40, _field);
                // Any edit is stored as a rename, including an empty one. It stays until the close
                // button removes it.
                if (edited != value && (renamed || edited != built2)) _newTroopNaming.Renames[u.Id] = edited;
                // The reset button appears only for renamed troops, and its hint quotes the built
                // name it returns to.
                if (renamed && IconButton(new Rect(boxW - 36, at + 2, 32, 28), UiIcon.Close, "", "Back to “" + built2 + "”.", true, false))
                { _newTroopNaming.Renames.Remove(u.Id); GUI.FocusControl(null); }
                at += 34;
            }
            at += 6;
        }
        // This shows when no culture has a unit passing the filter.
        if (groups.Count == 0) GUI.Label(new Rect(0, 8, boxW, 26), "No troop type has that name.", _italic);
        GUI.EndScrollView();
    }
    // ---- The Advanced hero name pane -------------------------------------------------------

    /// <summary>The names a culture's new heroes are given: a first name from "Men's names" or
    /// "Women's names" and their house's surname from "Surnames".</summary>
    private void DrawAdvancedHeroNames(Rect area)
    {
        var db = _p.Content;
        // Only cultures with a non-empty id that db.Cultures can resolve are listed, so Get on a
        // listed id is not null.
        var lists = CreationCulturesInPlay().Where(id => id.Length > 0 && db.Cultures.Get(id) != null).ToList();
        if (lists.Count == 0) { GUI.Label(area, "No culture to name.", _italic); return; }
        // This keeps the selection valid. It falls back to the creation culture if listed,
        // otherwise to the first culture.
        if (!lists.Contains(_heroNameCulture)) _heroNameCulture = lists.Contains(_creationCulture) ? _creationCulture : lists[0];
        // The wrapping, top-left text-area style is built once from _field and then reused.
        _advancedArea ??= new GUIStyle(_field) { wordWrap = true, alignment = TextAnchor.UpperLeft };

        const float cultureW = 300f;
        SectionLabel(new Rect(area.x, area.y, cultureW, 20), "Cultures");
        var cultures = new Rect(area.x, area.y + 28, cultureW, area.height - 28);
        // Each culture row takes 46 px, and the content is at least the view's height.
        var cultureBox = new Rect(0f, 0f, cultures.width - 18, Math.Max(cultures.height, lists.Count * 46f));
        _heroCultureScroll = GUI.BeginScrollView(cultures, _heroCultureScroll, cultureBox);
        for (var i = 0; i < lists.Count; i++)
        {
            var culture = db.Cultures.Get(lists[i]);
            var chosen = lists[i] == _heroNameCulture;
            var edited = HeroNames.IsCustom(_newHeroNames, lists[i]);
            if (IconButton(new Rect(0, i * 46f, cultureBox.width, 40), edited ? UiIcon.Selected : UiIcon.Heroes, TroopNames.CultureWord(culture),
                culture.Name + (edited ? ": your own names." : ": its own names."), true, chosen) && !chosen)
            { _heroNameCulture = lists[i]; GUI.FocusControl(null); }
        }
        GUI.EndScrollView();

        // This is non-null because _heroNameCulture was forced into the list above.
        var culture2 = db.Cultures.Get(_heroNameCulture);
        var names = new Rect(area.x + cultureW + 32f, area.y, area.width - cultureW - 32f, area.height);
        GUI.Label(new Rect(names.x, names.y - 6, names.width - 240, 34), culture2.Name, _heading);
        // The button is enabled only while the culture has custom names.
        if (IconButton(new Rect(names.xMax - 230, names.y - 6, 230, 36), UiIcon.Back,
            "The culture's own", "Back to the names this culture comes with.",
            HeroNames.IsCustom(_newHeroNames, _heroNameCulture), false))
        {
            // Dropping the stored names and all three cached texts makes the next pass reload each
            // list from HeroNames.
            _newHeroNames.HeroNames.Remove(_heroNameCulture);
            _heroNameText.Remove(_heroNameCulture + "|m");
            _heroNameText.Remove(_heroNameCulture + "|f");
            _heroNameText.Remove(_heroNameCulture + "|s");
            GUI.FocusControl(null);
        }
        // The names themselves: a first name from one list and a house's surname from the other.
        var howH = _small.CalcHeight(new GUIContent("The lords the world starts with take a first name from "
            + "here and their house's surname; their wives, husbands and children, the children born later, "
            + "the wanderers and the scouts of this culture are named from here too. Each house takes one of "
            + "the surnames (a different one while there are enough). Separate the names with commas. Left empty, a list is the culture's own."), names.width);
        GUI.Label(new Rect(names.x, names.y + 36, names.width, howH), "The lords the world starts with take a first name from "
            + "here and their house's surname; their wives, husbands and children, the children born later, "
            + "the wanderers and the scouts of this culture are named from here too. Each house takes one of "
            + "the surnames (a different one while there are enough). Separate the names with commas. Left empty, a list is the culture's own.", _small);
        var y = names.y + 36 + howH + 12;

        const float gap = 24f;
        // Three text areas share the space left after three 34 px headings (102) and two 12 px
        // gaps (24), with a 60 px minimum. For example, 600 px left gives (600 - 102 - 24) / 3 =
        // 158.
        var height = Mathf.Max(60f, (names.yMax - y - 102 - gap) / 3);
        foreach (var (asSex, title) in new[] { (HeroSex.Male, "Men's names"), (HeroSex.Female, "Women's names") })
        {
            var key = _heroNameCulture + (asSex == HeroSex.Female ? "|f" : "|m");
            // The raw text is cached so the player's spacing and commas survive between passes. It
            // is seeded only once, from the formatted current list.
            if (!_heroNameText.TryGetValue(key, out var text))
                _heroNameText[key] = text = HeroNames.Format(HeroNames.For(_newHeroNames, _heroNameCulture, asSex));
            var count = HeroNames.Parse(text).Count;
            // A list counts as the player's own when it is non-empty and differs from the
            // culture's defaults in content or order.
            var custom = count > 0 && !HeroNames.Parse(text).SequenceEqual(HeroNames.Defaults(_heroNameCulture, asSex));

            SectionLabel(new Rect(names.x, y + 6, names.width, 22),
                title + " · " + (count == 0 ? "the culture's own" : count + (custom ? " of your own" : " (the culture's own)")));
            y += 34;
            var edited = GUI.TextArea(new Rect(names.x, y, names.width, height), text, 4000, _advancedArea);
            // Each change keeps the raw text in the cache and stores the parsed list in
            // _newHeroNames.
            if (edited != text)
            {
                _heroNameText[key] = edited;
                HeroNames.Set(_newHeroNames, _heroNameCulture, asSex, HeroNames.Parse(edited));
            }
            y += height + 12;
        }
        var surnameKey = _heroNameCulture + "|s";
        if (!_heroNameText.TryGetValue(surnameKey, out var surnameText))
            _heroNameText[surnameKey] = surnameText = HeroNames.Format(HeroNames.Surnames(_newHeroNames, _heroNameCulture));
        var surnames = HeroNames.Parse(surnameText).Count;
        SectionLabel(new Rect(names.x, y + 6, names.width, 22),
            "Surnames · " + (surnames == 0 ? "made up as usual, like " + Wanderers.Surname(_heroNameCulture, 7) + " or " + Wanderers.Surname(_heroNameCulture, 1234) : surnames + " of your own"));
        y += 34;
        var surnameEdited = GUI.TextArea(new Rect(names.x, y, names.width, height), surnameText, 4000, _advancedArea);
        // As with the first names, the raw text is cached and the parsed list is stored through
        // SetSurnames.
        if (surnameEdited != surnameText)
        {
            _heroNameText[surnameKey] = surnameEdited;
            HeroNames.SetSurnames(_newHeroNames, _heroNameCulture, HeroNames.Parse(surnameEdited));
        }
    }
}
