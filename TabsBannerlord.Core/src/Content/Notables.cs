/*
 * Maps each listed settlement to one named notable and a successor through a static table looked
 * up by settlement id. It then builds a display name for any generation, with a fallback when the
 * table has no usable name.
 */
using System.Globalization;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// A recurring named person pinned to a specific settlement.
    public sealed class NotableDef
    {
        /// <summary>
        /// Fields default to empty strings, so an entry that leaves one out yields "" rather than
        /// null, and NameFor treats that the same as a missing entry.
        /// </summary>
        public string SettlementId = "";
        public string Name = "";
        public string SuccessorName = "";
        public string Occupation = "";
    }

    public static class Notables
    {
        // One named player notable per settlement.
        public static readonly NotableDef[] All =
        {
            new NotableDef { SettlementId = "town.wobbleton", Name = "Merrin Copperkettle", SuccessorName = "Tessa Copperkettle", Occupation = "Guild steward" },
            new NotableDef { SettlementId = "town.skaldhavn", Name = "Siv Ropebraid", SuccessorName = "Orri Ropebraid", Occupation = "Harbour factor" },
            new NotableDef { SettlementId = "village.mudbury", Name = "Hob Fenboot", SuccessorName = "Nell Fenboot", Occupation = "Village elder" },
            new NotableDef { SettlementId = "village.hayfield", Name = "Ada Strawbell", SuccessorName = "Tobin Strawbell", Occupation = "Village elder" },
            new NotableDef { SettlementId = "village.turniphollow", Name = "Pella Rootwhistle", SuccessorName = "Garen Rootwhistle", Occupation = "Village elder" },
            new NotableDef { SettlementId = "village.gooseby", Name = "Orrin Featherlock", SuccessorName = "Mina Featherlock", Occupation = "Village elder" },
            new NotableDef { SettlementId = "village.fjordby", Name = "Edda Netbinder", SuccessorName = "Sten Netbinder", Occupation = "Village elder" },
            new NotableDef { SettlementId = "village.sealrock", Name = "Bruni Tidebutton", SuccessorName = "Ylva Tidebutton", Occupation = "Village elder" },
            new NotableDef { SettlementId = "castle.faceplant", Name = "Berra Stonecap", SuccessorName = "Aldo Stonecap", Occupation = "Castellan" },
            new NotableDef { SettlementId = "castle.duckwall", Name = "Milo Reedshield", SuccessorName = "Cora Reedshield", Occupation = "Castellan" },
            new NotableDef { SettlementId = "castle.hornhold", Name = "Torvi Bellhorn", SuccessorName = "Hald Bellhorn", Occupation = "Castellan" },
        };

        /// <summary>
        /// Returns the first match by case-sensitive id, or null when the settlement has no entry.
        /// </summary>
        public static NotableDef Get(string settlementId)
        {
            return All.FirstOrDefault(x => x.SettlementId == settlementId);
        }

        /// The player notable who holds this town, village or castle at a given
        /// generation (0 first). Generations above 1 get their number appended.
        /// Settlements without an entry fall back to "<settlement> Steward", so no
        /// call site can ship an empty NPC name.
        public static string NameFor(string settlementId, string settlementName, int generation)
        {
            NotableDef d = Get(settlementId);
            // Generation 0 picks Name, and every other value, including negatives, picks
            // SuccessorName. The null-conditional keeps a missing entry from throwing and yields
            // null instead.
            string n = generation == 0 ? d?.Name : d?.SuccessorName;
            if (string.IsNullOrEmpty(n)) n = settlementName + " Steward";
            // Worked example: town.wobbleton gives "Tessa Copperkettle" at generation 1 and "Tessa
            // Copperkettle 2" at generation 2. An unlisted settlement named Oakby gives "Oakby
            // Steward 3" at generation 3. Invariant formatting keeps the digits
            // culture-independent.
            return generation <= 1
                ? n
                : n + " " + generation.ToString(CultureInfo.InvariantCulture);
        }
    }
}
