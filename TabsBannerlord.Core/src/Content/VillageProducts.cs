/*
 * Lists the specialist village kinds, one for each good a village can produce. Each kind has a
 * display name, a name suffix and its daily food output. The Kind helper builds every entry and
 * leaves GoodsPerDay at its default. Get finds a kind by the good it produces and returns null
 * when no village makes that good.
 */
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// One kind of specialist village. Goods and delivery amounts edited here change which
    /// villages make what and how much of it.
    /// </summary>
    public sealed class VillageProductDef
    {
        /// <summary>
        /// Holds a TradeGoods id constant. Each good appears at most once in All, so the first
        /// match Get returns is the only one.
        /// </summary>
        public string GoodId = "";
        public string Name = "";
        public string NameSuffix = "";
        // How much food the village grows per day.
        public double FoodPerDay;
        /// <summary>
        /// True for the seven food-and-hides kinds, which grow 4 to 6 food a day. The other kinds
        /// grow 1 to 3.
        /// </summary>
        public bool FoodVillage;
        /// <summary>
        /// No entry in All overrides this, so every kind delivers 6 goods a day.
        /// </summary>
        public int GoodsPerDay = 6;
    }

    public static class VillageProducts
    {
        public static readonly List<VillageProductDef> All = new List<VillageProductDef>
        {
            Kind(TradeGoods.Grain,  "Wheat farm",       "Fields",      6, true),
            Kind(TradeGoods.Fish,   "Fishing village",  "Harbour",     5, true),
            Kind(TradeGoods.Meat,   "Hog farm",         "Sty",         5, true),
            Kind(TradeGoods.Olives, "Olive grove",      "Grove",       4, true),
            Kind(TradeGoods.Grapes, "Vineyard",         "Vines",       4, true),
            Kind(TradeGoods.Dates,  "Date palms",       "Oasis",       5, true),
            Kind(TradeGoods.Hides,  "Cattle farm",      "Pasture",     4, true),
            Kind(TradeGoods.Wool,   "Sheep farm",       "Downs",       3, false),
            Kind(TradeGoods.Horses, "Horse ranch",      "Paddock",     2, false),
            Kind(TradeGoods.Flax,   "Flax farm",        "Flaxmead",    2, false),
            Kind(TradeGoods.Cotton, "Cotton fields",    "Cottonfield", 2, false),
            Kind(TradeGoods.Clay,   "Clay pits",        "Claypits",    1, false),
            Kind(TradeGoods.Ore,    "Iron mine",        "Ironworks",   1, false),
            Kind(TradeGoods.Silver, "Silver mine",      "Silverdeep",  1, false),
            Kind(TradeGoods.Salt,   "Salt pans",        "Saltpans",    1, false),
            Kind(TradeGoods.Timber, "Lumber camp",      "Timberwood",  1, false),
            Kind(TradeGoods.Fur,    "Trappers' camp",   "Trappers",    1, false),
        };

        /// <summary>
        /// Arguments go in the order good, name, suffix, food, food-village flag. GoodsPerDay keeps
        /// its field default.
        /// </summary>
        static VillageProductDef Kind(string good, string name, string suffix, double food, bool foodVillage)
        {
            return new VillageProductDef { GoodId = good, Name = name, NameSuffix = suffix, FoodPerDay = food, FoodVillage = foodVillage };
        }

        public static VillageProductDef Get(string goodId) { return All.FirstOrDefault(k => k.GoodId == goodId); }
    }
}
