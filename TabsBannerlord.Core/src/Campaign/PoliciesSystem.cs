using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // The kingdom's standing laws and what they work on taxes, loyalty,
    // security, prosperity, militia, wages, party size, food and influence.
    // Proposing, repealing, and the council's own law bills live beside them.
    internal sealed class PoliciesSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal PoliciesSystem(Campaign host) => this.C = host;

        private CampaignState State => C.State;

        // --- queries -----------------------------------------------------------
        public bool LawInForce(string kingdomId, KingdomLaw law)
        {
            // An empty id stands for "no kingdom", which is what the LawKingdom lookups return, so
            // every caller may pass their result straight in.
            if (string.IsNullOrEmpty(kingdomId) || law == KingdomLaw.None) return false;
            bool posted = State.Politics?.Laws != null &&
                          State.Politics.Laws.Any(l => l != null && l.KingdomId == kingdomId && l.Law == law);
            // The law must be posted and the kingdom must exist and stand. A missing kingdom gives
            // null, which is not false, so no law is in force in it.
            return posted && State.Kingdoms.Get(kingdomId)?.IsEliminated == false;
        }

        // The laws a kingdom holds, in law order.
        public List<KingdomLaw> LawsInForce(string kingdomId)
        {
            if (State.Politics?.Laws == null) return new List<KingdomLaw>();
            return State.Politics.Laws
                .Where(l => l != null && l.KingdomId == kingdomId && l.Law != KingdomLaw.None)
                .Select(l => l.Law).Distinct().OrderBy(l => (int)l).ToList();
        }

        // The kingdom whose laws bind a settlement's people: its owner clan's
        // kingdom, when both the clan and that kingdom stand.
        internal string LawKingdomAt(Settlement s)
        {
            var lord = State.Clans.Get(s?.OwnerClanId ?? "");
            if (lord == null || lord.IsEliminated ||
                string.IsNullOrEmpty(lord.KingdomId)) return "";
            return State.Kingdoms.Get(lord.KingdomId)?.IsEliminated == false
                ? lord.KingdomId : "";
        }

        internal bool LawAt(Settlement s, KingdomLaw law)
            => LawInForce(LawKingdomAt(s), law);

        // The kingdom whose laws bind a clan's people: its own, when it stands.
        internal string LawKingdomOf(Clan clan)
        {
            if (clan == null || clan.IsEliminated || string.IsNullOrEmpty(clan.KingdomId)) return "";
            return State.Kingdoms.Get(clan.KingdomId)?.IsEliminated == false ? clan.KingdomId : "";
        }

        internal bool IsRulingClan(Clan clan, string kingdomId)
            => clan != null && !string.IsNullOrEmpty(kingdomId) &&
               C.ServiceRuler(kingdomId)?.Id == clan.Id;

        // --- the laws themselves, read by every pass ---------------------------
        // Taxing: the factor on a settlement's tax revenue.
        public double LawTaxFactor(Settlement s)
        {
            string k = LawKingdomAt(s);
            // Returns 1 when there is no ruling kingdom. The factors multiply, so a town with Road
            // Tolls, Magistrates and Cantons pays 1.10 × 0.95 × 0.95 ≈ 0.993 of its tax.
            if (k.Length == 0 || s == null) return 1.0;
            double f = 1.0;
            bool town = s.Type == SettlementType.Town, castle = s.Type == SettlementType.Castle,
                 fief = town || castle;
            if (town && LawInForce(k, KingdomLaw.RoadTolls))
                f *= 1.10; // tolls and tariffs in the markets
            if (s.Type == SettlementType.Village && LawInForce(k, KingdomLaw.Serfdom))
                f *= 1.25; // a villeinage that pays in full
            if (castle && LawInForce(k, KingdomLaw.GrazingRights))
                f *= 0.90; // grazing and open pasture for the castles
            if (fief && LawInForce(k, KingdomLaw.Magistrates))
                f *= 0.95; // the cost of magistrates and courts
            if (town && LawInForce(k, KingdomLaw.Cantons))
                f *= 0.95; // the cantons raise their own purses
            if (fief && LawInForce(k, KingdomLaw.NobleRetinues))
                f *= 0.95; // a retinue's upkeep before the lord's
            if (fief && LawInForce(k, KingdomLaw.MilitaryCoronae))
                f *= 0.95; // a silver corona for the fief's veterans
            if (castle && LawInForce(k, KingdomLaw.Marches))
                f *= 0.90; // less castle tax under the marches
            if (fief && LawInForce(k, KingdomLaw.LandGrantsForVeterans))
                f *= 0.95; // an acre of land for them out of the fief
            return f;
        }

        // Loyalty: the lines a fief's laws, and a lord of another culture, add
        // to its forecast.
        internal void AddLawLoyalty(StatForecast f, Settlement s)
        {
            if (s == null || s.Type == SettlementType.Hideout) return;
            bool town = s.Type == SettlementType.Town, castle = s.Type == SettlementType.Castle;
            string k = LawKingdomAt(s);
            var lord = State.Clans.Get(s.OwnerClanId);
            // The culture penalty needs no ruling kingdom, so it applies to a fief of an
            // independent clan as well. Cantons can halve it only when a kingdom's laws are in
            // force.
            if ((town || castle) && lord != null && !lord.IsBandit &&
                !string.IsNullOrEmpty(lord.CultureId) && !string.IsNullOrEmpty(s.CultureId) &&
                lord.CultureId != s.CultureId)
                f.Add("Ruled by a lord of another culture" +
                      (LawInForce(k, KingdomLaw.Cantons) ? " (Cantons: halved)" : ""),
                      -0.75 * (LawInForce(k, KingdomLaw.Cantons) ? 0.5 : 1.0));
            // Every line after this one is a kingdom law, so a fief with no ruling kingdom gets
            // only the culture line.
            if (k.Length == 0) return;
            if (LawInForce(k, KingdomLaw.DebasementOfTheCurrency))
                f.Add("Debasement of the Currency", -0.5);
            if (LawInForce(k, KingdomLaw.Citizenship) &&
                s.CultureId == State.Kingdoms.Get(k)?.CultureId)
                f.Add("Citizenship", 0.75);
            if (town && LawInForce(k, KingdomLaw.CouncilOfTheCommons))
                f.Add("Council of the Commons", 0.5);
            if (town && LawInForce(k, KingdomLaw.TribunesOfThePeople))
                f.Add("Tribunes of the People", 0.5);
            if (castle && LawInForce(k, KingdomLaw.CastleCharters))
                f.Add("Castle Charters", 1.0);
            if (LawInForce(k, KingdomLaw.SacredMajesty))
                f.Add("Sacred Majesty", 0.25);
        }

        // Security: the laws that keep the streets.
        public double LawSecurity(Settlement s)
        {
            string k = LawKingdomAt(s);
            if (k.Length == 0) return 0.0;
            bool town = s.Type == SettlementType.Town, castle = s.Type == SettlementType.Castle;
            double total = 0.0;
            if ((town || castle) && LawInForce(k, KingdomLaw.Magistrates)) total += 1.0;
            if ((town || castle) && LawInForce(k, KingdomLaw.Bailiffs)) total += 0.5;
            if (town && LawInForce(k, KingdomLaw.TrialByJury)) total += 0.5; // the crown's justice
            if (castle && LawInForce(k, KingdomLaw.Marches)) total += 1.0;
            return total;
        }

        // Prosperity: the laws that speak to a settlement's trade and land.
        internal void AddLawProsperity(StatForecast f, Settlement s)
        {
            string k = LawKingdomAt(s);
            if (k.Length == 0) return;
            if (s.Type == SettlementType.Town && LawInForce(k, KingdomLaw.RoadTolls))
                f.Add("Road Tolls", -0.5);
            if (s.Type == SettlementType.Castle && LawInForce(k, KingdomLaw.CastleCharters))
                f.Add("Castle Charters", 0.5);
            if (s.Type == SettlementType.Village)
            {
                if (LawInForce(k, KingdomLaw.Serfdom)) f.Add("Serfdom", -0.25);
                if (LawInForce(k, KingdomLaw.GrazingRights)) f.Add("Grazing Rights", 0.25);
                if (LawInForce(k, KingdomLaw.HuntingRights)) f.Add("Hunting Rights", -0.1);
            }
        }

        // Militia growth: a veterans' land grant keeps more of them on the fief.
        public double LawMilitiaFactor(Settlement s)
            => LawAt(s, KingdomLaw.LandGrantsForVeterans) ? 1.25 : 1.0;

        // Garrison upkeep: the pay of the men who serve under the crown.
        public double LawGarrisonWageFactor(Settlement s)
        {
            string k = LawKingdomAt(s);
            if (k.Length == 0) return 1.0;
            double f = 1.0;
            if ((s.Type == SettlementType.Town || s.Type == SettlementType.Castle) &&
                LawInForce(k, KingdomLaw.Bailiffs))
                f *= 1.10;
            if (s.Type == SettlementType.Castle && LawInForce(k, KingdomLaw.Marches))
                f *= 0.75;
            return f;
        }

        // Party size: the men a lord's or the player's party can muster.
        public double LawPartySizeFactor(Party p)
        {
            if (p == null || (p.Kind != PartyKind.Lord && p.Kind != PartyKind.Player)) return 1.0;
            var lord = State.Clans.Get(p.ClanId);
            string k = LawKingdomOf(lord);
            if (k.Length == 0) return 1.0;
            double f = 1.0;
            if (LawInForce(k, KingdomLaw.NobleRetinues)) f *= 1.15;
            if (LawInForce(k, KingdomLaw.TribunesOfThePeople)) f *= 0.9;
            // Royal Guard enlarges only the ruling clan's parties. With Noble Retinues as well it
            // gives 1.15 × 1.25 ≈ 1.44.
            if (LawInForce(k, KingdomLaw.RoyalGuard) && IsRulingClan(lord, k)) f *= 1.25;
            return f;
        }

        // Food: the hunting that lets the men go farther on the road. The party's
        // kingdom is its clan's; a bandit host has none.
        public double LawFoodFactor(Party p)
        {
            if (p == null || (p.Kind != PartyKind.Lord && p.Kind != PartyKind.Player)) return 1.0;
            string k = LawKingdomOf(State.Clans.Get(p.ClanId));
            return LawInForce(k, KingdomLaw.HuntingRights) ? 0.9 : 1.0;
        }

        // Influence: the daily income (positive) or drain (negative) a
        // kingdom's laws work on a clan, depending on whether it rules.
        public double LawInfluence(Clan clan, string kingdomId)
        {
            if (clan == null || string.IsNullOrEmpty(kingdomId)) return 0.0;
            bool ruler = IsRulingClan(clan, kingdomId);
            double t = 0.0;
            if (LawInForce(kingdomId, KingdomLaw.Citizenship)) t -= 0.25;
            if (ruler && LawInForce(kingdomId, KingdomLaw.CouncilOfTheCommons)) t -= 0.5;
            if (!ruler && LawInForce(kingdomId, KingdomLaw.RoyalGuard)) t -= 0.25;
            if (ruler && LawInForce(kingdomId, KingdomLaw.CastleCharters)) t -= 0.25;
            if (ruler && LawInForce(kingdomId, KingdomLaw.RoyalPrivilege)) t += 0.5;
            if (ruler && LawInForce(kingdomId, KingdomLaw.SacredMajesty)) t += 1.0;
            // Under the Senate the ruler loses 1 a day and every other clan gains 0.5.
            if (LawInForce(kingdomId, KingdomLaw.Senate)) t += ruler ? -1.0 : 0.5;
            return t;
        }

        // Battle influence: Military Coronae raise what a clan earns in battle.
        public double LawBattleInfluenceFactor(Clan clan)
            => LawInForce(LawKingdomOf(clan), KingdomLaw.MilitaryCoronae) ? 1.5 : 1.0;

        // A ballot's weight: under Royal Privilege the ruler's vote counts double.
        internal int LawBallotMultiplier(KingdomDecision decision, string clanId)
            => decision != null && clanId == decision.RulerClanId &&
               LawInForce(decision.KingdomId, KingdomLaw.RoyalPrivilege) ? 2 : 1;

        // The influence proposing a law costs a clan; Sacred Majesty makes it
        // dearer for all but the ruler.
        public int CouncilProposalCostFor(Clan clan)
        {
            string k = LawKingdomOf(clan);
            // The base cost is 10; non-ruling clans pay 15 under Sacred Majesty.
            return 10 + (k.Length > 0 && LawInForce(k, KingdomLaw.SacredMajesty) &&
                         !IsRulingClan(clan, k)
                   ? 5 : 0);
        }

        public int PlayerProposalCost() => CouncilProposalCostFor(State.PlayerClan);

        // The influence an execution costs: only under Trial by Jury.
        public int ExecutionInfluenceCost(Clan clan)
            => LawInForce(LawKingdomOf(clan), KingdomLaw.TrialByJury) ? 30 : 0;

        // ---------------------------------------------------------------------
        // The laws' daily income.
        internal void DailyLawIncome()
        {
            // Debasement of the Currency: the ruler takes 20 a day per town or
            // castle held in the realm.
            foreach (var kingdom in State.Kingdoms.Where(k => !k.IsEliminated &&
                         LawInForce(k.Id, KingdomLaw.DebasementOfTheCurrency)))
            {
                var ruler = C.ServiceRuler(kingdom.Id);
                if (ruler == null) continue;
                // The count covers every town and castle whose ruling kingdom is this one, whoever
                // holds it: 3 towns and 2 castles give 5 × 20 = 100 gold.
                long amount = (long)Math.Round(State.Settlements.Count(s =>
                    (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) &&
                    LawKingdomAt(s) == kingdom.Id) * 20.0);
                if (amount > 0)
                    State.Transact(ruler, amount, LedgerAccount.Taxes,
                        "Debasement of the Currency in " + kingdom.Name, false);
            }
        }

        // ---------------------------------------------------------------------
        // Put a law to the council.
        public string ProposeLawReason(KingdomLaw law, bool repeal)
        {
            // General council checks come first, so their reason wins over any reason the law
            // itself gives.
            string why = C.NewCouncilProposalReason();
            if (why.Length > 0) return why;
            return LawChangeReason(State.PlayerClan.KingdomId, law, repeal);
        }

        // What keeps a law from being proposed or enacted: already in force,
        // not in force to repeal, or meeting one it excludes. Empty when it can
        // proceed.
        internal string LawChangeReason(string kingdomId, KingdomLaw law, bool repeal)
        {
            var def = KingdomLaws.Get(law);
            // The None check follows the lookup because a None entry may exist in the definitions.
            if (def == null || law == KingdomLaw.None) return "Unknown policy.";
            bool posted = LawInForce(kingdomId, law);
            if (repeal) return posted ? "" : def.Name + " is not in force.";
            if (posted) return def.Name + " is already in force.";
            if (def.Excludes != KingdomLaw.None && LawInForce(kingdomId, def.Excludes))
                return def.Name + " cannot stand beside " + KingdomLaws.Name(def.Excludes) +
                       ". Repeal it first.";
            return "";
        }

        public CommandResult ProposeLaw(KingdomLaw law, bool repeal)
        {
            string fail = ProposeLawReason(law, repeal);
            if (fail.Length > 0) return CommandResult.Fail(fail);
            int cost = PlayerProposalCost();
            var d = C.NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId,
                                     KingdomDecisionKind.Law);
            d.Law = law; d.Repeal = repeal;
            // The cost is read before the decision is opened so the sum charged matches the
            // message. Nothing here checks that the clan has that much influence; the council
            // checks in ProposeLawReason are left to cover it.
            State.PlayerClan.Influence -= cost;
            State.Politics.Decisions.Add(d);
            C.OpenCouncilDecision(d);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success((repeal ? "Repeal of " : "") + KingdomLaws.Name(law) +
                " proposed. The council votes for two days; " + cost + " influence is spent.");
        }

        // The proposer's change, made good: take it off or put it on.
        internal string LawDecisionStaleReason(KingdomDecision decision)
            => LawChangeReason(decision.KingdomId, decision.Law, decision.Repeal);

        internal void ApplyLawDecision(KingdomDecision decision, out string effect)
        {
            var laws = State.Politics.Laws;
            string nm = KingdomLaws.Name(decision.Law);
            if (decision.Repeal)
            {
                laws.RemoveAll(l => l != null && l.KingdomId == decision.KingdomId &&
                                    l.Law == decision.Law);
                effect = nm + " is repealed.";
            }
            else
            {
                // Nothing here checks for a duplicate; callers are expected to have run
                // LawDecisionStaleReason first, which refuses a law already in force.
                laws.Add(new KingdomLawState
                {
                    KingdomId = decision.KingdomId,
                    Law = decision.Law,
                    EnactedMinute = State.Clock.Minute,
                });
                // Laws are kept sorted by ordinal kingdom id and then by law value, so the list
                // keeps one order however laws were enacted. Repeal removes every copy of the law
                // for that kingdom.
                laws.Sort((a, b) => a.KingdomId != b.KingdomId
                    ? string.CompareOrdinal(a.KingdomId, b.KingdomId)
                    : ((int)a.Law).CompareTo((int)b.Law));
                effect = nm + " is now in force.";
            }
        }

        // --- the council's mind on the law ------------------------------------
        // How much a law is in a clan's interest, from its fiefs, purse, wars
        // and place in the realm. Positive is in its interest; why names the
        // reason.
        public double LawInterest(Clan clan, string kingdomId, KingdomLaw law, out string why)
        {
            why = "";
            if (clan == null) return 0.0;
            bool ruler = IsRulingClan(clan, kingdomId);
            var kingdom = State.Kingdoms.Get(kingdomId);
            // Fiefs here are towns and castles only; villages are counted apart. Alien and
            // together are compared against different cultures, the clan's and the realm's, so one
            // fief can count in both.
            var fiefs = State.Settlements
                .Where(s => s.OwnerClanId == clan.Id &&
                            (s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
                .ToList();
            int towns = fiefs.Count(s => s.Type == SettlementType.Town);
            int castles = fiefs.Count - towns;
            int villages = State.Settlements.Count(s => s.OwnerClanId == clan.Id &&
                           s.Type == SettlementType.Village);
            int restless = fiefs.Count(s => s.Loyalty < 40.0);
            int lawless = fiefs.Count(s => s.Security < 40.0);
            int alien = fiefs.Count(s =>
                !string.IsNullOrEmpty(s.CultureId) && s.CultureId != clan.CultureId);
            int together = fiefs.Count(s => kingdom != null && s.CultureId == kingdom.CultureId);
            bool atWar = C.ClanAtWar(clan);
            bool thin = clan.Gold < 2000;
            double v;
            switch (law)
            {
                case KingdomLaw.RoadTolls:
                    v = towns * 1.5 + (thin ? 1 : 0) - 1.5 - restless * 0.5;
                    why = towns > 0 ? "its towns' takings" : "dearer roads";
                    break;
                case KingdomLaw.Serfdom:
                    v = villages * 0.4 - 1 - restless * 0.25;
                    why = villages > 0 ? "its villages' dues" : "the villagers' lot";
                    break;
                case KingdomLaw.DebasementOfTheCurrency:
                    // Non-rulers lose half a point per fief: a clan with 4 fiefs scores -3.
                    v = ruler ? 3.0 : -1 - fiefs.Count * 0.5;
                    why = ruler ? "the crown's coin" : "fiefs losing loyalty to fill the crown's purse";
                    break;
                case KingdomLaw.GrazingRights:
                    v = villages * 0.4 - castles - 0.5;
                    why = villages > castles ? "its villages' herds" : "its castles' taxes";
                    break;
                case KingdomLaw.HuntingRights:
                    v = 1 - villages * 0.3;
                    why = villages > 3 ? "its villages' forests" : "feeding its men";
                    break;
                case KingdomLaw.Magistrates:
                    v = lawless * 2 - fiefs.Count * 0.5 - 0.5;
                    why = lawless > 0 ? "lawless fiefs" : "the cost to its taxes";
                    break;
                case KingdomLaw.Bailiffs:
                    v = restless * 2.5 - fiefs.Count * 0.3 - 0.5;
                    why = restless > 0 ? "restless fiefs" : "dearer garrisons";
                    break;
                case KingdomLaw.TrialByJury:
                    v = towns * 0.5 - (ruler ? 1.5 : 0.25);
                    why = ruler ? "the crown's justice" : "safer streets";
                    break;
                case KingdomLaw.Citizenship:
                    v = together * 0.75 - 1;
                    why = together > 0 ? "its fiefs of the realm's own people" : "the influence it costs";
                    break;
                case KingdomLaw.Cantons:
                    v = alien * 2 - towns * 0.5 - 0.5;
                    why = alien > 0 ? "its fiefs of another culture" : "the cost to its towns' taxes";
                    break;
                case KingdomLaw.CouncilOfTheCommons:
                    v = ruler ? -2.5 : towns * 0.75 + restless - 0.5;
                    why = ruler ? "a check on the crown" : "its towns' loyalty";
                    break;
                case KingdomLaw.TribunesOfThePeople:
                    v = towns * 0.75 + restless - (atWar ? 2 : 0.5);
                    why = atWar ? "smaller armies in wartime" : "its towns' loyalty";
                    break;
                case KingdomLaw.NobleRetinues:
                    v = (atWar ? 2 : 0.5) - fiefs.Count * 0.25;
                    why = atWar ? "larger retinues for the war" : "the cost to its fiefs";
                    break;
                case KingdomLaw.RoyalGuard:
                    v = ruler ? 3.0 : -1.5;
                    why = ruler ? "the crown's guard" : "the crown's growing strength";
                    break;
                case KingdomLaw.MilitaryCoronae:
                    v = (atWar ? 2 : -0.5) - fiefs.Count * 0.25;
                    why = atWar ? "honours for the war" : "the cost in peacetime";
                    break;
                case KingdomLaw.Marches:
                    v = castles * 1.5 - 1 + (atWar ? 1 : 0);
                    why = castles > 0 ? "its castles on the border" : "lower castle taxes";
                    break;
                case KingdomLaw.CastleCharters:
                    v = castles * 1.5 - 1 - (ruler ? 0.5 : 0);
                    why = castles > 0 ? "its castles' loyalty" : "nothing for it";
                    break;
                case KingdomLaw.LandGrantsForVeterans:
                    v = (atWar ? 1 : 0) + lawless - fiefs.Count * 0.25;
                    why = atWar ? "militia for the war" : "the cost to its taxes";
                    break;
                case KingdomLaw.RoyalPrivilege:
                    v = ruler ? 4 : -2;
                    why = ruler ? "the crown's voice" : "the council's freedom";
                    break;
                case KingdomLaw.SacredMajesty:
                    // Restless fiefs soften a non-ruler's dislike: 4 restless fiefs bring -2 up to
                    // 0.
                    v = ruler ? 4.0 : -2 + restless * 0.5;
                    why = ruler ? "the crown's majesty" : "the council's freedom";
                    break;
                case KingdomLaw.Senate:
                    v = ruler ? -4 : 2;
                    why = ruler ? "the crown's authority" : "a voice for the great clans";
                    break;
                default:
                    v = 0.0;
                    break;
            }
            return v;
        }

        // A lord's leaning on a law: his clan's interest in it, and his feeling
        // for whoever put it to the council.
        internal bool CouncilLawPreference(KingdomDecision decision, Clan clan, out string reason)
        {
            double snt = LawInterest(clan, decision.KingdomId, decision.Law, out string why);
            // For a repeal, the clan's interest in the law counts against it: a clan that wants
            // the law opposes taking it off.
            if (decision.Repeal) snt = -snt;
            // Relation with the proposer adds one point per 20: at relation 40 and interest -1.5
            // the sum is +0.5, a yes vote.
            double sum = snt + C.ClanRelation(clan.Id, decision.ProposerClanId) / 20.0;
            // A proposer always votes for its own bill, whatever its interest.
            if (clan.Id == decision.ProposerClanId) sum = Math.Max(sum, 1.0);
            bool yes = sum > 0;
            string word = yes ? "Supports" : "Opposes";
            reason = clan.Id == decision.ProposerClanId ? "Supports its own proposal."
                : Math.Abs(C.ClanRelation(clan.Id, decision.ProposerClanId)) >= 40 && Math.Abs(snt) < 2.0
                    ? (yes ? "A friend of the proposer, and that settles it."
                           : "At feud with the proposer, and that settles it.")
                    : word + " it, thinking of " + why + ".";
            return yes;
        }

        // --- the backbench, writing its own bills ------------------------------
        // Every week or so each realm's council takes up a bill: of the members
        // with the influence to propose, the one who most wants a law put on or
        // taken off, where the council would carry it, proposes it. The player
        // never does. The dates are seeded per realm.
        internal void DailyLawProposals()
        {
            var politics = State.Politics;
            if (politics == null || !politics.Initialized || politics.Laws == null ||
                politics.Decisions == null) return;
            // The dictionary uses ordinal keys, so its order matches the ordinal ordering of
            // realms below and does not depend on culture.
            if (politics.NextLawProposalDay == null)
                politics.NextLawProposalDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
            long today = State.Clock.Day;
            foreach (var kingdom in State.Kingdoms.Where(k => !k.IsEliminated)
                                                  .OrderBy(k => k.Id, StringComparer.Ordinal).ToList())
            {
                // A realm seen for the first time gets only its first date, 10 to 16 days on, and
                // proposes nothing that day. The offset comes from a stable hash of the realm's
                // id, so it is the same in every run.
                if (!politics.NextLawProposalDay.TryGetValue(kingdom.Id, out long next))
                {
                    politics.NextLawProposalDay[kingdom.Id] =
                        today + 10 + (int)(StableHash.Fnv1a64("laws|" + kingdom.Id) % 7);
                    State.Touch();
                    continue;
                }
                if (today < next) continue;
                // The next date is set before any of the checks below, so a day skipped for a live
                // decision or a missing ruler still waits 7 to 11 days. Today is mixed into the
                // hash so the gaps vary from one bill to the next.
                politics.NextLawProposalDay[kingdom.Id] =
                    today + 7 + (int)(StableHash.Fnv1a64("laws|" + kingdom.Id + "|" + today) % 5);
                State.Touch();
                var ruler = C.ServiceRuler(kingdom.Id);
                if (ruler == null || !C.CouncilMember(kingdom.Id, ruler.Id) ||
                    C.DiplomacyFactionReserved(kingdom.Id) ||
                    politics.Decisions.Any(q => Campaign.CouncilIsLive(q) &&
                                                q.KingdomId == kingdom.Id) ||
                    State.Clock.Minute > long.MaxValue - 2880) continue;
                List<Clan> members = C.CouncilMembers(kingdom.Id).ToList();
                (Clan proposer, KingdomLaw law, bool repeal, double snt) best
                    = (null, KingdomLaw.None, false, 0.0);
                // The player's clan never proposes, and only clans able to pay the current cost
                // are considered.
                foreach (var c in members.Where(c =>
                             c.Id != State.PlayerClanId && c.Influence >= CouncilProposalCostFor(c)))
                    foreach (var def in KingdomLaws.All)
                    {
                        bool posted = LawInForce(kingdom.Id, def.Law);
                        double interest = LawInterest(c, kingdom.Id, def.Law, out _);
                        double snt = posted ? -interest : interest;
                        // A change must matter to its proposer: with interest 1.2 a lord stays
                        // silent, with 1.5 or more he may propose. For a law already in force the
                        // interest is negated, so a lord who dislikes it is weighed as wanting its
                        // repeal.
                        if (snt < 1.5) continue;
                        // The repeal flag is the law's own standing, so this only drops a law its
                        // exclusion blocks; a bill that would meet an excluding law is never
                        // tried.
                        if (LawChangeReason(kingdom.Id, def.Law, posted).Length > 0) continue;
                        var probe = new KingdomDecision
                        {
                            KingdomId = kingdom.Id, ProposerClanId = c.Id, RulerClanId = ruler.Id,
                            Kind = KingdomDecisionKind.Law, Law = def.Law, Repeal = posted,
                        };
                        int yes = members.Sum(x => CouncilLawPreference(probe, x, out _)
                            ? LawBallotMultiplier(probe, x.Id) : 0);
                        int turnout = members.Sum(x => LawBallotMultiplier(probe, x.Id));
                        // Only a bill a majority of the weighted ballots would
                        // carry is put forward.
                        if (yes * 2 <= turnout) continue;
                        // Ties on strength go to the ordinally smaller clan id, so the same state
                        // always picks the same proposer. A first candidate must beat the starting
                        // strength of zero, which any that passed the 1.5 floor does.
                        if (snt > best.snt || (snt == best.snt && best.proposer != null &&
                            string.CompareOrdinal(c.Id, best.proposer.Id) < 0))
                            best = (c, def.Law, posted, snt);
                    }
                if (best.proposer == null) continue;
                var d = C.NewCouncilDecision(kingdom.Id, best.proposer.Id,
                                         KingdomDecisionKind.Law);
                d.Law = best.law; d.Repeal = best.repeal;
                // The cost is worked out again at the moment it is paid, from the same laws that
                // were in force when the clan was chosen.
                best.proposer.Influence -= CouncilProposalCostFor(best.proposer);
                politics.Decisions.Add(d);
                C.OpenCouncilDecision(d);
            }
        }
    }
}
