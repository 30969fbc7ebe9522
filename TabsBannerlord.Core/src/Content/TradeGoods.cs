/*
 * Defines the catalogue of trade goods. The static All list builds one TradeGoodDef per id
 * constant through the Good helper, giving each a display name, base price, weight, category and
 * town demand. Lookups go by exact id: Get scans All and returns null for an unknown id, and
 * IsOriginal checks membership in the five-id Original array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// Plain data for one good. A bare instance has empty Id and Name, zero price and weight, and
    /// the Raw category.
    /// </summary>
    public sealed class TradeGoodDef
    {
        public string Id = "";
        public string Name = "";
        public long BasePrice;
        public double Weight;
        /// <summary>
        /// Raw is the default, so Good always overwrites it with the category it is given.
        /// </summary>
        public GoodCategory Category = GoodCategory.Raw;
        /// <summary>Town demand for the good; zero where towns don't ask for it.</summary>
        public int TownDemand;
    }

    public static class TradeGoods
    {
        /// <summary>The five original goods.</summary>
        public static readonly string[] Original = { Timber, Ore, Wool, Tools, Cloth };
        /// <summary>
        /// Linear scan of All using ordinal string equality. The first match wins, and a null or
        /// unknown id returns null rather than throwing.
        /// </summary>
        public static TradeGoodDef Get(string id) { return All.FirstOrDefault(g => g.Id == id); }
        /// <summary>
        /// Array membership on exact strings: "good.timber" gives true, while "good.grain", though
        /// it is in All, gives false.
        /// </summary>
        public static bool IsOriginal(string id) { return Original.Contains(id); }

        /// <summary>
        /// Every entry in All passes demand explicitly, so the zero default only applies to new
        /// calls that leave it out.
        /// </summary>
        static TradeGoodDef Good(string id, string name, long price, double weight, GoodCategory category, int demand = 0)
        {
            return new TradeGoodDef { Id = id, Name = name, BasePrice = price, Weight = weight, Category = category, TownDemand = demand };
        }

        /// <summary>
        /// 27 goods, one per id constant. The five originals come first, in the same order as
        /// Original. Town demand is 1 for Tools, Cloth, Salt, Fur and every processed good from
        /// Beer on. Jewelry's .5 is the only fractional weight.
        /// </summary>
        public static readonly List<TradeGoodDef> All = new List<TradeGoodDef> {
            Good(Timber, "Hardwood",      14,  3, GoodCategory.Raw, 0),
            Good(Ore,    "Iron Ore",      22,  3, GoodCategory.Raw, 0),
            Good(Wool,   "Wool",          18,  2, GoodCategory.Raw, 0),
            Good(Tools,  "Tools",        100,  2, GoodCategory.Processed, 1),
            Good(Cloth,  "Cloth",         72,  1, GoodCategory.Processed, 1),
            // Foods.
            Good(Grain,  "Grain",        10,  1, GoodCategory.Food, 0),
            Good(Fish,   "Fish",         18,  1, GoodCategory.Food, 0),
            Good(Meat,   "Meat",         24,  1, GoodCategory.Food, 0),
            Good(Olives, "Olives",       20,  1, GoodCategory.Food, 0),
            Good(Grapes, "Grapes",       18,  1, GoodCategory.Food, 0),
            Good(Dates,  "Dates",        22,  1, GoodCategory.Food, 0),
            Good(Hides,  "Hides",        30,  2, GoodCategory.Raw, 0),
            Good(Flax,   "Flax",         22,  1, GoodCategory.Raw, 0),
            Good(Cotton, "Cotton",       26,  1, GoodCategory.Raw, 0),
            Good(Clay,   "Clay",         10,  2, GoodCategory.Raw, 0),
            Good(Silver, "Silver Ore",   80,  2, GoodCategory.Raw, 0),
            Good(Salt,   "Salt",         40,  1, GoodCategory.Raw, 1),
            Good(Horses, "Horses",      200,  2, GoodCategory.Raw, 0),
            Good(Fur,    "Fur",          60,  1, GoodCategory.Raw, 1),
            // Processed goods.
            Good(Beer,     "Beer",      40,  1, GoodCategory.Processed, 1),
            Good(Wine,     "Wine",      70,  1, GoodCategory.Processed, 1),
            Good(Oil,      "Oil",       80,  1, GoodCategory.Processed, 1),
            Good(Linen,    "Linen",     80,  1, GoodCategory.Processed, 1),
            Good(Velvet,   "Velvet",   160,  1, GoodCategory.Processed, 1),
            Good(Leather,  "Leather",   90,  1, GoodCategory.Processed, 1),
            Good(Pottery,  "Pottery",   50,  2, GoodCategory.Processed, 1),
            Good(Jewelry,  "Jewelry",  300, .5, GoodCategory.Processed, 1),
        };

        /// <summary>
        /// These ids are compile-time constants, so Original and All above can use them even though
        /// they are declared later in the class.
        /// </summary>
        public const string Timber = "good.timber";
        public const string Ore = "good.ore";
        public const string Wool = "good.wool";
        public const string Tools = "good.tools";
        public const string Cloth = "good.cloth";
        public const string Grain = "good.grain";
        public const string Fish = "good.fish";
        public const string Meat = "good.meat";
        public const string Olives = "good.olives";
        public const string Grapes = "good.grapes";
        public const string Dates = "good.dates";
        public const string Hides = "good.hides";
        public const string Flax = "good.flax";
        public const string Cotton = "good.cotton";
        public const string Clay = "good.clay";
        public const string Silver = "good.silver";
        public const string Salt = "good.salt";
        public const string Horses = "good.horses";
        public const string Fur = "good.fur";
        public const string Beer = "good.beer";
        public const string Wine = "good.wine";
        public const string Oil = "good.oil";
        public const string Linen = "good.linen";
        public const string Velvet = "good.velvet";
        public const string Leather = "good.leather";
        public const string Pottery = "good.pottery";
        public const string Jewelry = "good.jewelry";
    }
}
