using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Split out of the monolith. AI lord party size limits, muster targets and the upkeep a clan can afford.
    internal sealed class PartySizesSystem
    {
        private readonly Campaign C;
        internal PartySizesSystem(Campaign host) { C = host; }
        private static int[] ClanTierRenown => Campaign.ClanTierRenown;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        // Clan tier: the highest renown threshold the clan has reached.
        public static int ClanTier(Clan clan)
        {
            if (clan == null) return 0;
            int tier = 0;
            // Assumes thresholds ascend: each one reached overwrites tier, so the last index
            // reached wins. Index 0 is the floor, not a renown check that can fail.
            for (int t = 0; t < ClanTierRenown.Length; t++) if (clan.Renown >= ClanTierRenown[t]) tier = t;
            return tier;
        }
        // A lord party of a non-bandit AI clan that is not part of a military party.
        public bool IsAiLordParty(Party p)
        {
            if (p == null || p.Kind != PartyKind.Lord) return false;
            Clan clan = State.Clans.Get(p.ClanId);
            return clan != null && !clan.IsBandit && clan.Id != State.PlayerClanId && C.MilitaryPartyFor(p) == null;
        }
        // 20 + 15 per clan tier + 1 per 4 of the lord's leadership + 10 if the clan leader + 25 if the clan rules a kingdom
        // + 5 per owned town or castle (up to four), scaled by the lord strength setting.
        internal int AiLordPartySizeLimit(Party p)
        {
            Clan clan = State.Clans.Get(p.ClanId);
            Hero leaderHero = State.Heroes.Get(p.LeaderHeroId);
            // Example: a tier 2 clan leader with leadership 60 who rules a kingdom and owns 5
            // holdings gets 20+30+15+10+25+20 = 120 before scaling.
            int limit = 20 + ClanTier(clan) * 15;
            if (leaderHero != null)
            {
                limit += leaderHero.Skill("leadership") / 4;
                // clan is dereferenced without a null check, so a lord party is expected to belong
                // to an existing clan.
                if (clan.LeaderHeroId == leaderHero.Id)
                {
                    limit += 10;
                    Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
                    if (kingdom != null && !kingdom.IsEliminated && kingdom.RulerClanId == clan.Id) limit += 25;
                }
            }
            int owned = State.Settlements.Count(s => s.OwnerClanId == clan.Id &&
                                                     (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
            // Holdings beyond four add nothing.
            limit += 5 * Math.Min(4, owned);
            return (int)Math.Round(limit * C.Settings.AiLordStrength);
        }
        // a lord's temperament: a stable value in [0.8, 1.15), derived from his id
        public static double LordTemperament(string heroId) =>
            0.8 + 0.35 * (StableHash.Fnv1a64("temperament|" + heroId) % 10000) / 10000.0;

        // a lord's muster style: a stable factor derived from his id for how much of his party limit he fills —
        // modest, steady, or warlord.
        public static double LordMuster(string heroId)
        {
            // Three bands: 22% of ids fall in [0.45, 0.75), 64% in [0.80, 1.15), and 14% in [1.30,
            // 1.60). The gaps between bands keep LordMusterName's cut-offs of 0.78 and 1.25
            // unambiguous.
            double r = (StableHash.Fnv1a64("muster|" + heroId) % 10000) / 10000.0;
            if (r < 0.22) return Math.Round(0.45 + 0.30 * r / 0.22, 3);
            if (r < 0.86) return Math.Round(0.80 + 0.35 * (r - 0.22) / 0.64, 3);
            return Math.Round(1.30 + 0.30 * (r - 0.86) / 0.14, 3);
        }
        public static string LordMusterName(double muster) => muster < 0.78 ? "modest" : muster >= 1.25 ? "warlord" : "steady";

        // a lord's weight in splitting his clan's party budget: his muster style, more for the clan leader, more again for a ruler
        internal double LordBudgetWeight(Party p)
        {
            Clan clan = State.Clans.Get(p?.ClanId ?? "");
            double w = LordMuster(p?.LeaderHeroId);
            if (clan != null && clan.LeaderHeroId == p.LeaderHeroId)
            {
                // Weights multiply: a ruling clan leader with muster 1.0 weighs 1.4 × 1.3 = 1.82.
                w *= 1.4;
                Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
                if (kingdom != null && !kingdom.IsEliminated && kingdom.RulerClanId == clan.Id) w *= 1.3;
            }
            return w;
        }
        // Daily upkeep: wages plus food at the food price
        internal double PartyUpkeep(Party p) => Math.Ceiling(C.DailyWages(p)) + C.DailyFoodNeed(p) * Rules.FoodPrice;

        // A lord's share of his clan's daily budget: the clan's spendable income (or a sixtieth of its gold, if more) less
        // its settlements' garrison and governor wages, split across the clan's active lord parties by weight.
        internal double LordUpkeepShare(Party p)
        {
            Clan clan = State.Clans.Get(p?.ClanId ?? "");
            if (clan == null) return 0;
            // Despite its name, monthlyNet is a daily amount: 95% of daily income, or gold spread
            // over 60 days if that is larger.
            double monthlyNet = Math.Max(C.DailyIncome(clan.Id) * 0.95, clan.Gold / 60.0);
            double holdings = 0;
            double muster = 0;
            foreach (Settlement ms in State.Settlements)
                if (ms.OwnerClanId == clan.Id) holdings += C.GarrisonDailyWages(ms) + C.GovernorDailyWages(ms);
            foreach (Party mp in State.Parties)
                if (mp.ClanId == clan.Id && mp.Kind == PartyKind.Lord && mp.Id != State.PlayerPartyId
                    && (mp.State == PartyState.Active || mp.State == PartyState.InSettlement || mp.State == PartyState.Engaged))
                    muster += LordBudgetWeight(mp);
            if (muster <= 0) return 0;
            // The 1.15 lets the shares add up to 15% more than the net budget. Example: a net of
            // 100 with weights 1 and 1 gives each lord 57.5.
            return Math.Max(0, monthlyNet - holdings) * LordBudgetWeight(p) / muster * 1.15;
        }
        public bool LordCanGrowParty(Party p, double extraDaily)
        {
            Clan clan = State.Clans.Get(p?.ClanId ?? "");
            if (!ClanCanGrowParty(clan, extraDaily)) return false;
            // The clan treasury check comes first and applies to every party. Only AI lord parties
            // are then held to a personal share.
            if (!IsAiLordParty(p)) return true;
            return PartyUpkeep(p) + extraDaily <= LordUpkeepShare(p);
        }

        // A clan is at war when its faction is at war with any other faction.
        public bool ClanAtWar(Clan clan)
        {
            if (clan == null) return false;
            string faction = State.FactionOf(clan);
            return State.Stances.Any(s => s.Stance == Stance.War && (s.A == faction || s.B == faction));
        }
        // the clan's treasury can absorb `extraDaily` of new daily upkeep: 95% of daily income covers the daily expenses,
        // or the treasury holds more than sixty days of them.
        public bool ClanCanGrowParty(Clan clan, double extraDaily)
        {
            if (clan == null) return false;
            double net = C.DailyIncome(clan.Id);
            double expenses = C.DailyExpenses(clan.Id) + extraDaily;
            // Either test is enough: covering expenses from income, or holding more than 60 days
            // of them in gold.
            return expenses <= net * 0.95 || clan.Gold > expenses * 60;
        }

        // How many troops an AI lord recruits toward: his limit scaled by war or peace, his muster style and the clan's
        // funds, never below the recruit threshold (within the limit).
        public int AiLordRecruitTarget(Party p)
        {
            int limit = C.PartySizeLimit(p);
            if (!IsAiLordParty(p)) return limit;
            Clan clan = State.Clans.Get(p.ClanId);
            // at war he recruits up to the full limit; at peace to 60% of it
            double peace = ClanAtWar(clan) ? 1.0 : 0.6;
            // A clan that cannot absorb its current upkeep recruits at half. One holding under
            // 1500 gold recruits at three-quarters.
            double funds = !ClanCanGrowParty(clan, 0) ? 0.5 : clan.Gold < 1500 ? 0.75 : 1.0;
            int target = (int)Math.Round(limit * Math.Min(1.0, peace * LordMuster(p.LeaderHeroId) * funds));
            // The floor is the recruit threshold, clamped to the limit, so a small limit is never
            // exceeded.
            return Math.Max(Math.Min(Rules.LordRecruitThreshold, limit), Math.Min(limit, target));
        }
    }
}
