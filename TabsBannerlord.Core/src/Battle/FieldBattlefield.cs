/*
 * Works out the terrain description for a field battle. Plan returns the Normalized copy of a
 * campaign override when one exists. Otherwise it hashes the encounter id into a seed and dice
 * rolls, samples nav cells near the encounter, and finds the nearest region and settlement. It
 * then blends these into the ground, density values and feature flags. Describe turns a finished
 * site into the display name that both Plan and Normalized store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    // Where this encounter is fought: biome from the encounter record, terrain from the
    // nav cells around it, culture from the nearest settlement (else the nearest region).
    // Plan(Campaign,Encounter) with no Encounter does not read Nav.
    public sealed class FieldSite
    {
        public int Seed;
        public string Biome = "grassland";
        public string Flavor = ""; // golden|sakura|autumn|volcanic - presentation only
        public string Ground = "grass"; // grass|sand|snow|swamp|ash - the open-ground surface
        public double Relief, Trees, Rocks;
        public bool River, Bridge, Ford, Road, Coast, Village, Camp, Ruins, Hill;
        public int HillSide, CoastSide; // -1|0|1 where the rise / the shore falls on the map
        public string Culture = "";
        public bool StoneBuildings;
        public string Name = "Open field";

        /// <summary>
        /// MemberwiseClone suffices because every field is a number, flag or string, so the copy
        /// shares nothing that can be changed.
        /// </summary>
        public FieldSite Copy()
        {
            return (FieldSite)MemberwiseClone();
        }

        /// <summary>
        /// Returns a consistent copy. Densities are clamped to [0,1], a river with no bridge gets a
        /// ford, no river means no crossings, and a river rules out hill and coast. A village wins
        /// over a camp, and either one removes ruins.
        /// </summary>
        public FieldSite Normalized()
        {
            var result = Copy();
            result.Relief = Math.Max(0.0, Math.Min(1.0, result.Relief));
            result.Trees = Math.Max(0.0, Math.Min(1.0, result.Trees));
            result.Rocks = Math.Max(0.0, Math.Min(1.0, result.Rocks));
            if (result.River && !result.Bridge && !result.Ford) result.Ford = true;
            if (!result.River) { result.Bridge = false; result.Ford = false; }
            if (result.River) { result.Hill = false; result.Coast = false; }
            result.HillSide = Math.Max(-1, Math.Min(1, result.HillSide));
            // Zero or any positive side becomes 1, so the shore always falls on one flank.
            result.CoastSide = result.CoastSide < 0 ? -1 : 1;
            // A hill on the shore's side moves to the far side; a centred hill (0) never matches
            // and stays put.
            if (result.Coast && result.Hill && result.HillSide == result.CoastSide)
                result.HillSide = -result.CoastSide;
            if (result.Village && result.Camp) result.Camp = false;
            if (result.Village || result.Camp) result.Ruins = false;
            if (result.Seed < 0) result.Seed = -result.Seed;
            result.Name = FieldBattlefield.Describe(result);
            return result;
        }
    }

    public static class FieldBattlefield
    {
        public const string MapId = "map.bannerlord_field_v1";
        public const int MapContentVersion = 1;

        // Keeps a kind this world does not field from being handed the field map.
        public static bool Supports(EncounterKind kind)
        {
            return kind == EncounterKind.FieldBattle || kind == EncounterKind.BanditAmbush
                || kind == EncounterKind.SettlementDefense || kind == EncounterKind.HideoutRaid;
        }

        // Biome + terrain around the encounter + nearby culture (+ region flavour).
        public static FieldSite Plan(Campaign.Campaign c, Encounter enc)
        {
            if (c?.FieldSiteOverride != null) return c.FieldSiteOverride.Normalized();
            // The low 31 bits keep the seed non-negative; a null encounter hashes "field|" alone.
            var s = new FieldSite { Seed = (int)(StableHash.Fnv1a64("field|" + enc?.Id) & 0x7fffffff), Biome = enc?.Biome ?? "grassland" };

            // Nav cells around the encounter decide how much of the ground is rough,
            // wooded, wet or open.
            var counts = new Dictionary<TerrainType, int>();
            int total = 0;
            if (c?.Nav != null && enc != null)
            {
                (int x, int y) = c.Nav.ToCell(enc.Position);
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        // The 5×5 window minus its four corners (distance² 8 > 5) leaves 21 cells.
                        // Cells off the map are skipped, so total can be smaller or zero.
                        if (dx * dx + dy * dy > 5 || !c.Nav.InBounds(x + dx, y + dy)) continue;
                        TerrainType t = c.Nav.Cell(x + dx, y + dy).Type;
                        counts[t] = (counts.TryGetValue(t, out int n) ? n : 0) + 1;
                        total++;
                    }
            }
            // The nearest region lends its flavour biome.
            WorldRegionDef r = c?.World?.Regions?.OrderBy(q => Sq(q.X - (enc?.Position.X ?? 0)) + Sq(q.Y - (enc?.Position.Y ?? 0))).FirstOrDefault();
            if (r != null && (r.Biome == "golden" || r.Biome == "sakura" || r.Biome == "autumn" || r.Biome == "volcanic")) s.Flavor = r.Biome;
            // Hideouts are excluded. With no encounter, distances are measured from the origin, as
            // for the region above.
            Settlement sett = c?.State?.Settlements?.Where(q => q.Type != SettlementType.Hideout).OrderBy(q => Vec2.Distance(q.Position, enc?.Position ?? Vec2.Zero)).FirstOrDefault();
            s.Culture = sett?.CultureId ?? r?.Culture ?? "";
            // An empty culture also counts as stone.
            s.StoneBuildings = s.Culture != "viking" && s.Culture != "tribal" && s.Culture != "farmer" && s.Culture != "pirate";

            // Open ground follows the encounter biome, else a majority of the nav cells
            // around it.
            int fts(params TerrainType[] types) { return types.Sum(t => counts.TryGetValue(t, out int n) ? n : 0); }
            // ftw is a share of the sampled cells, and 0 when none were sampled. ftr turns the
            // encounter id and a salt into a repeatable roll in [0,1), with a separate roll per
            // salt.
            double ftw(int n) { return total == 0 ? 0.0 : (double)n / total; }
            double ftr(int salt) { return StableHash.Fnv1a64("field|" + enc?.Id + "|" + salt) % 10000u / 10000.0; }
            string biome = s.Biome ?? "grassland";
            // && binds tighter than ||, so either the biome decides or a strict majority does,
            // such as 11 of 21 cells. Snow outranks sand, which outranks swamp; ash applies only
            // when none of them holds.
            bool snowy = biome == "snow" || fts(TerrainType.Snow) * 2 > total && total > 0;
            bool sandy = biome == "desert" || fts(TerrainType.Desert) * 2 > total && total > 0;
            bool swampy = biome == "swamp" || fts(TerrainType.Swamp) * 2 > total && total > 0;
            s.Ground = snowy ? "snow" : sandy ? "sand" : swampy ? "swamp" : s.Flavor == "volcanic" ? "ash" : "grass";
            int wooded = fts(TerrainType.Forest), risen = fts(TerrainType.Hills), mounted = fts(TerrainType.Mountains);
            int wet = fts(TerrainType.River, TerrainType.Bridge, TerrainType.Ford);
            int paved = fts(TerrainType.Road, TerrainType.Bridge);
            int open = fts(TerrainType.Water, TerrainType.Beach);

            // Grassland with no hill or mountain cells and a roll of 0.5 gives 0.18. A mountains
            // biome with every sampled cell mountains sums to 1.53 and clamps to 1.
            s.Relief = Clamp(0.18 + 0.55 * ftw(risen + mounted) + 0.35 * ftw(mounted)
                + (biome == "hills" ? 0.30 : biome == "mountains" || biome == "mountain" ? 0.45 : 0)
                + (sandy ? 0.20 : 0) - (swampy ? 0.12 : 0) + (ftr(1) - 0.5) * 0.2);
            s.Trees = Clamp((sandy ? 0.03 : swampy ? 0.35 : snowy ? 0.30 : 0.22) + 0.75 * ftw(wooded) + (biome == "forest" ? 0.40 : 0) + (ftr(2) - 0.5) * 0.2);
            s.Rocks = Clamp(0.12 + 0.6 * ftw(mounted) + 0.25 * ftw(risen) + (sandy ? 0.15 : 0)
                + (s.Flavor == "volcanic" ? 0.25 : 0) + (ftr(3) - 0.5) * 0.15);
            s.Village = enc?.Kind == EncounterKind.SettlementDefense;
            s.Camp = enc?.Kind == EncounterKind.HideoutRaid;
            // Sandy sites get no river, even in a river biome.
            s.River = (wet > 0 || biome == "river") && !sandy;
            if (s.River)
            {
                s.Bridge = fts(TerrainType.Bridge) > 0 || ftr(4) < 0.55;
                // Without a bridge a ford is forced; with one, a second roll may add a ford too.
                s.Ford = !s.Bridge || ftr(5) < 0.6;
            }
            s.Road = paved > 0 || s.Bridge || ftr(6) < 0.2;
            // As in Normalized, a river rules out both coast and hill.
            s.Coast = !s.River && (open > 0 || biome == "coast");
            s.CoastSide = ftr(7) < 0.5 ? -1 : 1;
            s.Hill = !s.River && (biome == "hills" || risen + mounted > 0 || ftr(8) < 0.30);
            // The side is rolled even without a hill: 40% centred, otherwise an even split between
            // -1 and 1.
            s.HillSide = ftr(9) < 0.40 ? 0 : (ftr(10) < 0.5 ? -1 : 1);
            if (s.Coast && s.HillSide == s.CoastSide) s.HillSide = -s.CoastSide;
            s.Ruins = !s.Village && !s.Camp && ftr(11) < 0.20;
            s.Name = Describe(s);
            return s;
        }

        public static string Describe(FieldSite s)
        {
            // The first matching word wins, with ground checked before trees, relief and flavour.
            // The suffix then follows village, camp, river, shore, ruins in that order. For
            // example, grass ground with Trees 0.7 and a bridged river gives "Woodland bridge".
            string g = s.Ground == "snow" ? "Snowfield" : s.Ground == "sand" ? "Dunes"
                : s.Ground == "swamp" ? "Marsh" : s.Ground == "ash" ? "Ashlands"
                : s.Trees > 0.6 ? "Woodland" : s.Relief > 0.55 ? "Hills"
                : s.Flavor == "golden" ? "Golden fields" : s.Flavor == "sakura" ? "Blossom vale"
                : s.Flavor == "autumn" ? "Autumn meadows" : "Open field";
            if (s.Village) return g + " village";
            if (s.Camp) return g + " outlaw camp";
            if (s.River) return g + (s.Bridge ? " bridge" : " ford");
            if (s.Coast) return g + " shore";
            if (s.Ruins) return g + " ruins";
            return g;
        }

        static double Sq(double v) { return v * v; }
        static double Clamp(double v) { return Math.Max(0.0, Math.Min(1.0, v)); }
    }
}
