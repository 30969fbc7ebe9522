/*
 * Defines the kingdom law catalogue as a fixed array of definitions with two lookups over it. Each
 * definition pairs a KingdomLaw value with display text and one of four group headings. Some
 * definitions also name a single law they cannot stand beside. Get scans the array for the
 * matching law, and Name falls back to the enum's own text when no definition exists. The effects
 * are described as text only; nothing here applies them.
 */
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>A law a kingdom can enact by council.</summary>
    public sealed class KingdomLawDef
    {
        /// <summary>
        /// Key that Get matches on; each law appears once in All.
        /// </summary>
        public KingdomLaw Law;
        /// <summary>
        /// Strings start empty, so a partly filled definition never yields null text.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Set to one of the group constants declared in KingdomLaws.
        /// </summary>
        public string Group = "";
        public string Summary = "";
        public string Effects = "";
        /// <summary>
        /// The one law that cannot be in force alongside this one. Definitions without an exclusion
        /// leave it at default(KingdomLaw), so that value alone doesn't show whether an exclusion
        /// was meant.
        /// </summary>
        public KingdomLaw Excludes;
    }

    /// <summary>The catalogue of kingdom laws: what a council may enact, and what each does.</summary>
    public static class KingdomLaws
    {
        /// <summary>
        /// Group headings stored in each definition's Group; All lists its laws grouped in this
        /// order.
        /// </summary>
        public const string Economy = "Economy";
        public const string Order = "Order and the people";
        public const string War = "War";
        public const string Crown = "Crown and council";

        /// <summary>The definition of a law.</summary>
        public static KingdomLawDef Get(KingdomLaw law)
        {
            // Linear search returning the first match; null for a law with no entry, so callers
            // other than Name must check.
            return All.FirstOrDefault(d => d.Law == law);
        }

        /// <summary>The display name of a law.</summary>
        public static string Name(KingdomLaw law)
        {
            var definition = Get(law);
            // An unlisted law shows the enum member's own identifier instead of a display name.
            return definition != null ? definition.Name : law.ToString();
        }

        /// <summary>
        /// Twenty-one laws: five Economy, seven Order, six War and three Crown. Exclusions come in
        /// three mutual pairs: Citizenship and Cantons, Council of the Commons and Sacred Majesty,
        /// Royal Privilege and Senate. Each side names the other, so changing one side means
        /// editing its partner too. The figures inside the Effects strings are not read by any code
        /// here.
        /// </summary>
        public static readonly KingdomLawDef[] All =
        {
            new KingdomLawDef
            {
                // Summary gives the law's premise, while Effects lists its changes, usually a gain
                // paired with a cost.
                Law = KingdomLaw.RoadTolls, Name = "Road Tolls", Group = Economy,
                Summary = "Tolls on every road into the realm's towns.",
                Effects = "Town taxes +10%. Town prosperity −0.5 a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Serfdom, Name = "Serfdom", Group = Economy,
                Summary = "Villagers are bound to the land and owe their lord labour.",
                Effects = "Village taxes +25%. Village hearths −0.25 a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.DebasementOfTheCurrency, Name = "Debasement of the Currency", Group = Economy,
                Summary = "The crown mints lighter coin and keeps the difference.",
                Effects = "The ruling clan gains 20 denars a day for every town and castle of the realm. Loyalty −0.5 a day in every fief."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.GrazingRights, Name = "Grazing Rights", Group = Economy,
                Summary = "Villagers may graze their herds on the lords' commons.",
                Effects = "Village hearths +0.25 a day. Castle taxes −10%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.HuntingRights, Name = "Hunting Rights", Group = Economy,
                Summary = "Lords and their men may hunt in any forest of the realm.",
                Effects = "Lords' parties of the realm eat 10% less. Village hearths −0.1 a day."
            },

            new KingdomLawDef
            {
                Law = KingdomLaw.Magistrates, Name = "Magistrates", Group = Order,
                Summary = "Paid magistrates keep the peace in towns and castles.",
                Effects = "Security +1 a day in towns and castles. Their taxes −5%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Bailiffs, Name = "Bailiffs", Group = Order,
                Summary = "Bailiffs hunt down troublemakers before unrest can spread.",
                Effects = "Unrest builds half as fast (rebellions are slower to start). Security +0.5 a day in towns and castles. Garrison wages +10%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.TrialByJury, Name = "Trial by Jury", Group = Order,
                Summary = "No one is punished without the judgement of their peers.",
                Effects = "Town security +0.5 a day. Executing a captive costs the clan of the realm 30 influence."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Citizenship, Name = "Citizenship", Group = Order, Excludes = KingdomLaw.Cantons,
                Summary = "The realm's own people are its citizens, with rights in law.",
                Effects = "Loyalty +0.75 a day in fiefs of the realm's culture. Council clans earn 0.25 less influence a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Cantons, Name = "Cantons", Group = Order, Excludes = KingdomLaw.Citizenship,
                Summary = "Conquered peoples keep their own customs and courts.",
                Effects = "The loyalty lost under a lord of another culture is halved. Town taxes −5%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.CouncilOfTheCommons, Name = "Council of the Commons", Group = Order, Excludes = KingdomLaw.SacredMajesty,
                Summary = "The towns send their own speakers to the court.",
                Effects = "Town loyalty +0.5 a day. The ruling clan earns 0.5 less influence a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.TribunesOfThePeople, Name = "Tribunes of the People", Group = Order,
                Summary = "Tribunes may veto a lord's levy in the people's name.",
                Effects = "Town loyalty +0.5 a day. The realm's parties are 10% smaller."
            },

            new KingdomLawDef
            {
                Law = KingdomLaw.NobleRetinues, Name = "Noble Retinues", Group = War,
                Summary = "Every lord keeps a standing retinue at the fiefs' expense.",
                Effects = "The realm's parties are 15% larger. Town and castle taxes −5%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.RoyalGuard, Name = "Royal Guard", Group = War,
                Summary = "The crown keeps its own guard, paid by the realm.",
                Effects = "The ruling clan's parties are 25% larger. Other council clans earn 0.25 less influence a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.MilitaryCoronae, Name = "Military Coronae", Group = War,
                Summary = "Crowns of honour for those who win the realm's battles.",
                Effects = "Influence from battles +50%. Town and castle taxes −5%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Marches, Name = "Marches", Group = War,
                Summary = "Castle lords hold the borders with wide powers.",
                Effects = "Castle security +1 a day; castle garrison wages −25%. Castle taxes −10%."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.CastleCharters, Name = "Castle Charters", Group = War,
                Summary = "Castles grant their lands to settlers in return for service.",
                Effects = "Castle loyalty +1 and prosperity +0.5 a day. The ruling clan earns 0.25 less influence a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.LandGrantsForVeterans, Name = "Land Grants for Veterans", Group = War,
                Summary = "Old soldiers are given land and stand in the militia.",
                Effects = "Militia +25% in every fief. Town and castle taxes −5%."
            },

            new KingdomLawDef
            {
                Law = KingdomLaw.RoyalPrivilege, Name = "Royal Privilege", Group = Crown, Excludes = KingdomLaw.Senate,
                Summary = "The ruler's voice weighs more than any lord's.",
                Effects = "The ruling clan's council ballot counts double. The ruling clan earns 0.5 more influence a day."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.SacredMajesty, Name = "Sacred Majesty", Group = Crown, Excludes = KingdomLaw.CouncilOfTheCommons,
                Summary = "The ruler is above the law and anointed by the gods.",
                Effects = "The ruling clan earns 1 more influence a day; loyalty +0.25 a day in every fief. Proposals by other clans cost 5 more influence."
            },
            new KingdomLawDef
            {
                Law = KingdomLaw.Senate, Name = "Senate", Group = Crown, Excludes = KingdomLaw.RoyalPrivilege,
                Summary = "The great clans meet as a senate that checks the ruler.",
                Effects = "Every council clan earns 0.5 more influence a day; the ruling clan earns 1 less."
            },
        };
    }
}
