/*
 * Defines a fixed catalogue of workshop kinds, each turning daily inputs into one unit of an
 * output good for a founding cost and a daily operating cost. Type fills in a definition and
 * writes its Description from the inputs and the trade goods' names. All is built once, when the
 * class is first used, so TradeGoods must resolve every input and output id at that point. Get
 * then searches All by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// A kind of workshop a lord builds: a fixed cost in denars, a daily output, daily inputs,
    /// and a daily operating cost.
    /// </summary>
    public sealed class WorkshopTypeDef
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        /// <summary>Denars charged when a lord founds the workshop.</summary>
        public long Cost = 1500;
        /// <summary>
        /// Type sets this together with the one-per-day output amount written into Description.
        /// </summary>
        public string OutputGoodId = "";
        /// <summary>Good id -> amount consumed per day.</summary>
        public SortedDictionary<string, int> Inputs = new SortedDictionary<string, int>();
        /// <summary>Denars the owner pays per day.</summary>
        public int OperatingCost = 6;
    }

    public static class WorkshopTypes
    {
        /// <summary>
        /// A linear search with ordinal string equality over All; an unknown or null id returns
        /// null.
        /// </summary>
        public static WorkshopTypeDef Get(string id)
        {
            return All.FirstOrDefault(x => x.Id == id);
        }
        private static WorkshopTypeDef Type(string id, string name, string output, long cost, int operating,
            params Tuple<string, int>[] inputs)
        {
            var type = new WorkshopTypeDef
            {
                Id = id,
                Name = name,
                OutputGoodId = output,
                Cost = cost,
                OperatingCost = operating
            };
            // If an input id repeats, the later amount wins in Inputs, while Description still
            // lists both entries.
            foreach (var one in inputs) type.Inputs[one.Item1] = one.Item2;
            // Produces text like "2 ore + 1 timber → 1 tools per day. Operating cost: 6 denars.",
            // with each good's name lowercased and inputs listed in argument order rather than
            // Inputs' sorted order.
            type.Description = string.Join(" + ", inputs.Select(i => i.Item2 + " " + TradeGoods.Get(i.Item1).Name.ToLowerInvariant()))
                + " → 1 " + TradeGoods.Get(output).Name.ToLowerInvariant() + " per day. Operating cost: " + operating + " denars.";
            return type;
        }
        /// <summary>
        /// The ids here are all distinct, so the first match Get finds is the only one.
        /// </summary>
        public static readonly WorkshopTypeDef[] All =
        {
            Type("workshop.smithy", "Smithy", "good.tools", 1500, 6, Tuple.Create("good.ore", 2), Tuple.Create("good.timber", 1)),
            Type("workshop.weavery", "Wool weavery", "good.cloth", 1500, 6, Tuple.Create("good.wool", 2)),
            Type("workshop.brewery", "Brewery", "good.beer", 1200, 5, Tuple.Create("good.grain", 3)),
            Type("workshop.winepress", "Wine press", "good.wine", 1500, 6, Tuple.Create("good.grapes", 2)),
            Type("workshop.olivepress", "Olive press", "good.oil", 1500, 6, Tuple.Create("good.olives", 2)),
            Type("workshop.linen", "Linen weavery", "good.linen", 1600, 6, Tuple.Create("good.flax", 2)),
            Type("workshop.velvet", "Velvet weavery", "good.velvet", 2200, 8, Tuple.Create("good.cotton", 2)),
            Type("workshop.tannery", "Tannery", "good.leather", 1600, 6, Tuple.Create("good.hides", 2)),
            Type("workshop.pottery", "Pottery shop", "good.pottery", 1200, 5, Tuple.Create("good.clay", 3)),
            Type("workshop.silversmith", "Silversmith", "good.jewelry", 2500, 10, Tuple.Create("good.silver", 2))
        };
    }
}
