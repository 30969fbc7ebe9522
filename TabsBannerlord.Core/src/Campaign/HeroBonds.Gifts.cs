/*
 * Handles the player's dealings with lords of other clans: gifts bought with denars, and three
 * favours a friendly lord can grant — lent troops, a purse, or influence at court. Every action
 * first passes LordInteractionReason, then its own check method, whose empty result is what lets
 * the matching Give or Ask command proceed. Gifts and favours each keep per-hero day stamps, 14
 * days for gifts and 20 days for favours. Each success adjusts clan relation and records a memory
 * of the lord through RememberHero.
 */
using System;
using System.Globalization;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // ---- Gifts and favours --------------------------------------------------

    internal sealed partial class HeroBondsSystem
    {
        // A gift costs something, works once a fortnight, and is only fitting between lords.
        internal string LordInteractionReason(Hero h)
        {
            // Shared gate for gifts, favours, sparring and lessons; an empty string means the lord
            // may be dealt with. Each later check assumes the hero is non-null once this passes.
            if (h == null || h.State == HeroState.Dead)
                return "There is nobody to talk to.";
            if (h.Occupation != HeroOccupation.Lord || string.IsNullOrEmpty(h.ClanId) || h.ClanId == State.PlayerClanId)
                return "Only with lords and ladies of other clans.";
            if (C.HeroIsEnemy(h)) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " will not deal with an enemy.";
            if (C.TalkReason(h.Id).Length > 0) return C.TalkReason(h.Id);
            return "";
        }

        /// <summary>Denars a gift to this lord costs: a token, plus a little for a great house.</summary>
        public long GiftCost(Hero h)
            => 100L + 75L * TabsBannerlord.Core.Campaign.Campaign.ClanTier(State.Clans.Get(h?.ClanId ?? ""));

        public string GiftReason(string heroId)
        {
            Hero h = State.Heroes.Get(heroId ?? "");
            string r = LordInteractionReason(h);
            if (r.Length > 0) return r;
            // A lord never given a gift yields long.MaxValue here, so the cooldown passes. A gift
            // 10 days ago gives since = 10, and the wait shown is 4 more days.
            long since = DaySince(Bonds.GiftDay, h.Id, State.Clock.Day);
            if (since < 14)
                return "You gave " + TabsBannerlord.Core.Campaign.Campaign.First(h) + " a gift recently. Wait " + (14 - since) + " more day" + (14 - since == 1 ? "" : "s") + ".";
            // Cost grows with the lord's clan tier as 100 + 75 per tier, so a tier 2 house wants
            // 250 denars.
            if (State.PlayerClan.Gold < GiftCost(h))
                return "You cannot afford a fitting gift (" + GiftCost(h).ToString("N0", CultureInfo.InvariantCulture) + " denars).";
            return "";
        }

        public CommandResult GiveGift(string heroId)
        {
            string reason = GiftReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            Clan clan = State.Clans.Get(h.ClanId);
            long cost = GiftCost(h);
            TabsBannerlord.Core.Campaign.Campaign.Personality mind = TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h);
            // Base 3, +2 for a stingy lord, +1 for a calculating one, and -1 for a lord both
            // honourable and generous. A stingy, calculating lord gives 6, and an honourable,
            // generous one gives 2.
            int relation = 3
                + (mind.Generosity < 0 ? 2 : 0)
                + (mind.Calculating > 0 ? 1 : 0)
                - (mind.Honor > 0 && mind.Generosity > 0 ? 1 : 0);
            // The same amount leaves the player's clan and arrives in the lord's clan, so the gold
            // is moved and not destroyed.
            State.Transact(State.PlayerClan, -cost, LedgerAccount.Other, "A gift to " + h.Name);
            State.Transact(clan, cost, LedgerAccount.Other, "A gift from " + State.PlayerHero.Name);
            // Relation is raised clan to clan, not with this hero alone.
            C.AdjustClanRelation(State.PlayerClanId, clan.Id, relation);
            Bonds.GiftDay[h.Id] = State.Clock.Day;
            RememberHero(h, "gift");
            C.TrainDiplomacy(10);
            State.Touch();
            return CommandResult.Success("You gave " + h.Name + " a gift of " + cost.ToString("N0", CultureInfo.InvariantCulture) + " denars. Relation with " + clan.Name + " +" + relation + ".");
        }

        // ---- Favours ---------------------------------------------------
        //
        // Things a lord will *do*, unlike a gift: lend you troops, give a purse of coin or
        // put a word in for you at court. Only for a friend (relation 15+), at most once
        // every 20 days, and each costs a little relation.

        public string FavourReason(string heroId)
        {
            // Favours need a relation of 15 and share one FavourDay stamp. Troops, purse or a word
            // at court therefore all count against the same 20-day wait.
            Hero h = State.Heroes.Get(heroId ?? "");
            string r = LordInteractionReason(h);
            if (r.Length > 0) return r;
            if (C.HeroRelation(h) < 15) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " does not know you well enough to do you favours (relation " + 15 + " needed).";
            long since = DaySince(Bonds.FavourDay, h.Id, State.Clock.Day);
            return since < 20 ? TabsBannerlord.Core.Campaign.Campaign.First(h) + " helped you only " + since + " day" + (since == 1 ? "" : "s") + " ago." : "";
        }

        /// <summary>
        /// Records a favour done. <paramref name="relationCost"/> is what the lord takes for
        /// it (0 for one that costs nothing but the asking).
        /// </summary>
        internal void SpendFavour(Hero h, int relationCost)
        {
            // Stamping the day here starts the 20-day wait checked by FavourReason, whatever the
            // favour was.
            Bonds.FavourDay[h.Id] = State.Clock.Day;
            if (relationCost > 0) C.AdjustClanRelation(State.PlayerClanId, h.ClanId, -relationCost);
            RememberHero(h, "favour");
            State.Touch();
        }

        /// <summary>Soldiers lent to the player: a small detachment, larger from a generous lord.</summary>
        public int FavourTroopCount(Hero h) => 3 + (TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Generosity > 0 ? 2 : 0);

        /// <summary>Whether the lord has soldiers of his culture to lend and the party has room for them.</summary>
        public string FavourTroopsReason(string heroId)
        {
            // Beyond the favour checks, the lord's culture must name a basic troop that resolves
            // to a unit. The lent soldiers must also fit under the party size limit: with 48
            // troops, a limit of 50 and 3 to lend, it is refused.
            string reason = FavourReason(heroId);
            if (reason.Length > 0) return reason;
            Hero h = State.Heroes.Get(heroId);
            Party pp = State.PlayerParty;
            string basic = Content.Cultures.Get(h.CultureId ?? "")?.BasicTroop ?? "";
            if (C.UnitDef(basic) == null) return "They have no soldiers to spare.";
            if (pp.Troops.TotalTroops + FavourTroopCount(h) > C.PartySizeLimit(pp)) return "No room for more soldiers.";
            return "";
        }

        public CommandResult AskFavourTroops(string heroId)
        {
            string reason = FavourTroopsReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            // Safe only because FavourTroopsReason has already confirmed the culture's basic troop
            // resolves.
            string unit = Content.Cultures.Get(h.CultureId).BasicTroop;
            int count = FavourTroopCount(h);
            State.PlayerParty.Troops.Add(unit, count, 0, 0);
            SpendFavour(h, 3);
            return CommandResult.Success(count + " " + (C.UnitDef(unit)?.Name ?? unit) + " join you, lent by " + h.Name + ".");
        }

        /// <summary>The purse a lord gives: a tenth of what his clan can spare, within reason.</summary>
        public long FavourPurse(Hero h)
        {
            // Min of a tenth of the clan's gold and 250 + 100 per tier; negative gold counts as 0.
            // A tier 2 clan with 4000 denars gives min(400, 450) = 400.
            Clan clan = State.Clans.Get(h.ClanId);
            return clan == null ? 0 : Math.Min(Math.Max(0, clan.Gold) / 10, 250L + 100L * TabsBannerlord.Core.Campaign.Campaign.ClanTier(clan));
        }

        public string FavourPurseReason(string heroId)
        {
            string reason = FavourReason(heroId);
            if (reason.Length > 0) return reason;
            Hero h = State.Heroes.Get(heroId);
            // A purse under 100 denars is refused, so a clan holding less than 1000 denars never
            // pays one.
            return FavourPurse(h) < 100 ? TabsBannerlord.Core.Campaign.Campaign.First(h) + "'s house has no coin to spare." : "";
        }

        public CommandResult AskFavourPurse(string heroId)
        {
            string reason = FavourPurseReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            Clan clan = State.Clans.Get(h.ClanId);
            long amount = FavourPurse(h);
            State.Transact(clan, -amount, LedgerAccount.Other, "A purse for " + State.PlayerHero.Name);
            State.Transact(State.PlayerClan, amount, LedgerAccount.Other, "A purse from " + h.Name);
            // A generous lord charges 3 relation for the purse, any other 6.
            SpendFavour(h, TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Generosity > 0 ? 3 : 6);
            return CommandResult.Success(h.Name + " gives you a purse of " + amount.ToString("N0", CultureInfo.InvariantCulture) + " denars.");
        }

        /// <summary>A kindly word at the king's court, from a lord of your own realm.</summary>
        public string FavourWordReason(string heroId)
        {
            string reason = FavourReason(heroId);
            if (reason.Length > 0) return reason;
            Hero h = State.Heroes.Get(heroId);
            // Both clans must belong to the same kingdom, and it must be a non-empty one, so a
            // clan outside any kingdom cannot be spoken for.
            string kingdom = State.Clans.Get(h.ClanId)?.KingdomId ?? "";
            return kingdom.Length > 0 && kingdom == (State.PlayerClan.KingdomId ?? "") ? ""
                : "Only a lord of your own realm can speak for you at court.";
        }

        public CommandResult AskFavourWord(string heroId)
        {
            string reason = FavourWordReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            // A clan leader's word brings 12 influence, any other lord's 8. The relation cost is 2
            // either way.
            int influence = State.Clans.Get(h.ClanId)?.LeaderHeroId == h.Id
                ? 12
                : 8;
            State.PlayerClan.Influence += influence;
            SpendFavour(h, 2);
            return CommandResult.Success(h.Name + " speaks well of you at court. Influence +" + influence + ".");
        }
    }
}
