using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    // women in your party look like women on the battlefield.
    //
    // we start from a man's blueprint and change what it looks like rather than
    // building a woman from nothing.
    internal static class FemaleLooks
    {
        // which body. everything here is dressed to fit the standard man, and
        // another build is not measured for any of it
        private const string StandardBody = "Humanoid_1";

        /// <summary>
        /// Each missing piece name is warned about once, however many heroes ask for it.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>(StringComparer.Ordinal);
        private static readonly LookPiece DefaultCoveredHair = new LookPiece { Name = "CP_western_hair003" };

        /// <summary>
        /// Built on first use and kept for the whole session; blueprints added later are not seen.
        /// </summary>
        private static Dictionary<string, KeyValuePair<GameObject, PropItemData>> _pieces;

        public static Hero HeroOf(Combatant c, Campaign campaign)
        {
            if (c == null || campaign == null) return null;
            string id = c.HeroId;
            // companions have which group they sat with written in it
            if (string.IsNullOrEmpty(id)) TownVisitRoles.Split(c.Group, out id);
            return string.IsNullOrEmpty(id) ? null : campaign.State.Heroes.Get(id);
        }

        // whether the blueprint's body is of the other sex than the hero
        public static bool Changes(Hero hero, string tabsId)
        {
            // An unset sex never changes anything, so such a hero keeps the blueprint as it is.
            if (hero == null || hero.Sex == default(HeroSex) || string.IsNullOrEmpty(tabsId)) return false;
            var womans = LooksConfig.Current.Women.Contains(tabsId);
            // A woman changes on a man's blueprint, a man on a woman's one.
            return hero.Sex == HeroSex.Female ? !womans : womans;
        }

        public static bool Changes(Combatant c, Campaign campaign)
        {
            var hero = HeroOf(c, campaign);
            if (hero == null || campaign == null) return false;
            // A look made for the unit and sex counts as a change even when the blueprint's body
            // already matches.
            return Changes(hero, campaign.UnitDef(c.UnitId)?.TabsUnitId) || LookUnits.For(c.UnitId, hero.Sex) != null;
        }

        // with no outfit of her own, a look made for the unit dresses her and
        // leaves the clothing slots she wears alone; without such a look the
        // pieces are changed one by one. either way the worn layers are laid
        // back over the result.
        public static void Apply(Hero hero,
                                 UnitBlueprint unit,
                                 string unitId,
                                 string tabsId,
                                 HeroEquipmentState loadout,
                                 ref GameObject[] props,
                                 ref PropItemData[] data)
        {
            // An outfit of her own always wins; only without one is a unit look used.
            var look = string.IsNullOrEmpty(loadout?.OutfitId) ? LookUnits.For(unitId, hero?.Sex ?? default(HeroSex)) : null;
            // read before the list is rebuilt, so they can be put back afterwards
            var layers = Layers(loadout, props, data);
            if (look != null)
            {
                var slots = new HashSet<int>();
                var keys = loadout?.Clothing?.Keys;
                if (keys != null)
                    foreach (var key in keys)
                        if (Wardrobe.TryParseSlotKey(key, out ClothingSlot slot)) slots.Add((int)slot);

                LookUnits.Dress(look, slots, ref props, ref data);
            }
            else
            {
                Dress(hero, unit, unitId, tabsId, HeadOf(loadout), ref props, ref data);
            }
            // This runs last, after either dressing path, so nothing it removed from a worn layer
            // survives.
            KeepLayers(layers, ref props, ref data);
        }

        // worn pieces from the second layer up that are already among the props,
        // with their data
        private static List<KeyValuePair<GameObject, PropItemData>> Layers(HeroEquipmentState loadout,
                                                                           GameObject[] props,
                                                                           PropItemData[] data)
        {
            var layers = new List<KeyValuePair<GameObject, PropItemData>>();
            var clothing = loadout?.Clothing ?? new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
            foreach (var entry in clothing)
            {
                // The first layer sits in the slot the dressing works on; only layers 2 and up are
                // carried over.
                if (!Wardrobe.TryParseLayerKey(entry.Key, out var slot, out var layer) || layer < 2) continue;
                if (entry.Value == null || entry.Value.Bare) continue;
                var item = WardrobeCatalogueReader.Item(entry.Value.PieceId);
                // A layer whose piece is not among the props was never worn on this blueprint and
                // is not added.
                var index = item == null || props == null ? -1 : Array.IndexOf(props, item.gameObject);
                if (index >= 0)
                    layers.Add(new KeyValuePair<GameObject, PropItemData>(props[index], data != null && index < data.Length ? data[index] : Copy(null)));
            }
            return layers;
        }

        private static void KeepLayers(List<KeyValuePair<GameObject, PropItemData>> layers, ref GameObject[] props, ref PropItemData[] data)
        {
            var keep = props ?? new GameObject[0];
            var missing = new List<KeyValuePair<GameObject, PropItemData>>();
            foreach (var layer in layers)
                if (Array.IndexOf(keep, layer.Key) < 0) missing.Add(layer);
            // Nothing to add leaves both arrays untouched, even null ones.
            if (missing.Count == 0) return;
            props = keep.Concat(missing.Select(x => x.Key)).ToArray();
            // Props and data grow in the same order, so index i of each still belongs together.
            data = (data ?? new PropItemData[0]).Concat(missing.Select(x => x.Value)).ToArray();
        }

        // the look's own voice, or the one the config gives where it has none
        public static void ApplyVoice(UnitBlueprint copy, Hero hero, string unitId, string tabsId, HeroEquipmentState loadout)
        {
            var look = string.IsNullOrEmpty(loadout?.OutfitId) ? LookUnits.For(unitId, hero?.Sex ?? default(HeroSex)) : null;
            // A look with no voice of its own falls through to the config voice below.
            if (look?.Voice != null) { LookUnits.Voice(look, copy); return; }
            Voice(copy, hero, unitId, tabsId);
        }

        private static int Pick(Hero hero, string salt, int count)
        {
            if (count <= 1) return 0;
            // The same hero always gets the same pick across battles; the salt keeps hair and
            // voice choices apart. For count 3 the hash modulo 3 gives 0, 1 or 2.
            return (int)(StableHash.Fnv1a64(salt + ":" + hero.Name + ":" + hero.CultureId) % (ulong)count);
        }

        // whether the lowercased name holds any of the fragments
        private static bool Has(string name, List<string> fragments)
        {
            var n = (name ?? "").ToLowerInvariant();
            // Fragments are compared as given, so they have to be written in lower case to match.
            return fragments.Any(f => n.Contains(f));
        }

        private static bool Matches(string name, string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return false;
            // A trailing star means a prefix: "hair*" matches "Hair_long" but not "long_hair".
            return pattern.EndsWith("*", StringComparison.Ordinal)
                ? name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                : string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHead(GameObject prop)
        {
            var item = prop == null ? null : prop.GetComponent<CharacterItem>();
            return item != null && item.GearT == UnitRig.GearType.Head;
        }

        // the whole game, since a culture can want a piece that no standard
        // blueprint carries in its own list
        private static bool Piece(LookPiece piece, out GameObject prop, out PropItemData data)
        {
            if (_pieces == null)
            {
                var found = new Dictionary<string, KeyValuePair<GameObject, PropItemData>>(StringComparer.OrdinalIgnoreCase);
                foreach (var blueprint in TabsAdapter.Blueprints.Values)
                {
                    if (blueprint?.m_props == null) continue;
                    for (var i = 0; i < blueprint.m_props.Length; i++)
                    {
                        var p = blueprint.m_props[i];
                        // The first blueprint to carry a name wins; later ones with the same name
                        // are ignored.
                        if (p == null || found.ContainsKey(p.name)) continue;
                        found[p.name] = new KeyValuePair<GameObject, PropItemData>(
                            p, blueprint.m_propData != null && i < blueprint.m_propData.Length ? blueprint.m_propData[i] : null);
                    }
                }
                _pieces = found;
            }

            prop = null;
            data = null;
            if (piece == null || !_pieces.TryGetValue(piece.Name ?? "", out var entry) || entry.Key == null)
            {
                // A null piece fails quietly; only a named piece that is not found gets logged.
                if (piece != null && MissingLogged.Add(piece.Name ?? ""))
                    BannerlordPlugin.Instance?.Log.LogWarning("[looks] no TABS piece is called " + piece.Name + ".");
                return false;
            }

            prop = entry.Key;
            // their own copy, so the scale and offset leave the shared entry alone
            data = Copy(entry.Value);
            // Scale multiplies per axis, so a piece scale of one leaves the stored scale as it is.
            data.m_scale = Vector3.Scale(data.m_scale, piece.Scale);
            data.m_positionOffset += piece.Offset;
            return true;
        }

        // headChosen means a piece was put on the head, and it is not taken off
        public static void Dress(Hero hero, UnitBlueprint unit, string unitId, string tabsId,
                                 bool headChosen, ref GameObject[] props, ref PropItemData[] data)
            => Dress(hero, unit, unitId, tabsId, headChosen ? HeadChoice.Piece : HeadChoice.None, ref props, ref data);

        // what the head wears. bare is an answer rather than an absence of one
        public enum HeadChoice { None, Bare, Piece }

        // from the loadout's head slot: nothing recorded, bare, or a piece
        public static HeadChoice HeadOf(HeroEquipmentState loadout)
        {
            WornClothingState head = null;
            if (loadout?.Clothing == null || !loadout.Clothing.TryGetValue(Wardrobe.SlotKey(ClothingSlot.Head), out head) || head == null)
                return HeadChoice.None;
            return head.Bare ? HeadChoice.Bare : HeadChoice.Piece;
        }

        public static void Dress(Hero hero, UnitBlueprint unit, string unitId, string tabsId,
                                 HeadChoice head, ref GameObject[] props, ref PropItemData[] data)
        {
            var headChosen = head != HeadChoice.None;
            // Nothing is done before the game's database is loaded, or when the body already fits
            // the hero.
            if (!TabsAdapter.DatabaseReady || !Changes(hero, tabsId)) return;
            // Other builds are left wholly unchanged, outfit and all.
            if (unit?.UnitBase == null || !unit.UnitBase.name.StartsWith(StandardBody, StringComparison.Ordinal)) return;

            var config = LooksConfig.Current;
            var list = new List<KeyValuePair<GameObject, PropItemData>>();
            for (var i = 0; i < (props?.Length ?? 0); i++)
                if (props[i] != null) list.Add(new KeyValuePair<GameObject, PropItemData>(props[i], data != null && i < data.Length ? data[i] : Copy(null)));

            var culture = config.Culture(hero.CultureId);
            var woman = hero.Sex == HeroSex.Female;
            var rules = woman ? config.WomanRules : config.ManRules;
            var named = rules.TryGetValue(unitId ?? "", out var rule);

            // a woman never keeps a beard, whatever rule follows
            if (woman && config.Beards.Count > 0)
                list.RemoveAll(x => Has(x.Key.name, config.Beards));

            if (named)
            {
                // Whatever was chosen for the head is shielded from the rule's removals.
                list.RemoveAll(x => !(headChosen && IsHead(x.Key))
                                 && rule.Remove.Any(r => Matches(x.Key.name, r)));
                foreach (var piece in rule.Add) Add(list, piece, headChosen);

                // a woman with her own hair on is already right
                if (woman && head == HeadChoice.Piece && !list.Any(x => Has(x.Key.name, config.WomensHair)))
                    AddHair(list, culture.WomanHairCovered ?? config.Culture("default").WomanHairCovered ?? DefaultCoveredHair);
            }
            else if (woman && head != HeadChoice.Bare)
            {
                // a man's hair goes unless something was put on her head; then
                // she gets covered hair under a cap, or her culture's own hair
                if (!headChosen) list.RemoveAll(x => IsHead(x.Key) && x.Key.name.ToLowerInvariant().Contains("hair") && !Has(x.Key.name, config.WomensHair));

                var hasHair = list.Any(x => Has(x.Key.name, config.WomensHair));
                // Any head piece not called hair counts as a cap.
                var hasCap  = list.Any(x => IsHead(x.Key) && !x.Key.name.ToLowerInvariant().Contains("hair"));
                if (!hasHair)
                {
                    if (hasCap) AddHair(list, culture.WomanHairCovered ?? config.Culture("default").WomanHairCovered ?? DefaultCoveredHair);
                    else if (culture.WomanHair.Count > 0) AddHair(list, culture.WomanHair[Pick(hero, "hair", culture.WomanHair.Count)]);
                }
            }
            else if (!woman && !headChosen)
            {
                // a man loses a woman's hair and gets his culture's hair and beard
                list.RemoveAll(x => Has(x.Key.name, config.WomensHair));
                if (culture.ManHair != null)  Add(list, culture.ManHair, false);
                if (culture.ManBeard != null) Add(list, culture.ManBeard, false);
            }

            // Both arrays are rebuilt together from one list, so they stay the same length.
            props = list.Select(x => x.Key).ToArray();
            data = list.Select(x => x.Value).ToArray();
        }

        private static void AddHair(List<KeyValuePair<GameObject, PropItemData>> list, LookPiece piece)
        {
            // Hair is added even over a chosen head piece, unlike Add.
            if (Piece(piece, out var prop, out var data)) list.Add(new KeyValuePair<GameObject, PropItemData>(prop, data));
        }

        private static void Add(List<KeyValuePair<GameObject, PropItemData>> list, LookPiece piece, bool headChosen)
        {
            if (!Piece(piece, out var prop, out var data)) return;
            // a helmet he was given (warriors_helmet, knight_helmet...) stays put
            if (headChosen && IsHead(prop)) return;
            list.Add(new KeyValuePair<GameObject, PropItemData>(prop, data));
        }

        // the voice is on the blueprint rather than on the actor, so the copy is
        // the only place it can go
        public static void Voice(UnitBlueprint copy, Hero hero, string unitId, string tabsId)
        {
            if (copy == null || !Changes(hero, tabsId)) return;
            var donor = VoiceDonor(hero, unitId);
            if (donor == null) return;
            var target = Traverse.Create(copy);
            var source = Traverse.Create(donor);
            // only the vocal reference and its path data are taken over
            target.Field("vocalRef").SetValue(source.Field("vocalRef").GetValue());
            target.Field("vocalPathData").SetValue(source.Field("vocalPathData").GetValue());
        }

        // The blueprint to take the voice from, or null if we should leave it be:
        // the unit's rule first, then the culture's voices.
        public static UnitBlueprint VoiceDonor(Hero hero, string unitId)
        {
            var config = LooksConfig.Current;
            var woman = hero.Sex == HeroSex.Female;
            var culture = config.Culture(hero.CultureId);
            string donor = "";

            // An empty voice in a rule does not count, and the culture voices are tried instead.
            if ((woman ? config.WomanRules : config.ManRules).TryGetValue(unitId ?? "", out var rule) && rule.Voice.Length > 0)
                donor = rule.Voice;
            else if (woman && culture.WomanVoice.Count > 0)
                donor = culture.WomanVoice[Pick(hero, "voice", culture.WomanVoice.Count)];
            else if (!woman)
                donor = culture.ManVoice;

            // An unknown or empty donor leaves the copy's voice alone.
            return string.IsNullOrEmpty(donor) ? null : TabsAdapter.Blueprint(donor);
        }

        private static PropItemData Copy(PropItemData source)
        {
            if (source == null) return new PropItemData { m_scale = Vector3.one, m_colors = new int[0], m_isTeamColor = new bool[0] };
            return new PropItemData
            {
                m_positionOffset = source.m_positionOffset,
                m_scale = source.m_scale == Vector3.zero ? Vector3.one : source.m_scale,
                m_equip = source.m_equip,
                m_colors = (source.m_colors ?? new int[0]).ToArray(),
                m_isTeamColor = (source.m_isTeamColor ?? new bool[0]).ToArray(),
            };
        }
    }
}
