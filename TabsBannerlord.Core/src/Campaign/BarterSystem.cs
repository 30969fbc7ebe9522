/*
 * Runs bargaining between the player and another hero, party or clan for six kinds of deal:
 * ransom, bribe, tribute, peace, clan recruitment and trade. Reason decides whether a bargain may
 * open, Start builds a BarterSession naming the counterparty and the fixed deal, Stock lists what
 * each side can put up, and SetCount keeps the session's offer within those limits. Evaluate adds
 * the deal's own value and every offered item on one gold scale (player items positive,
 * counterparty items negative) and compares the total against a margin set by relation and
 * personality. Offer rechecks that the session is still valid, then Transfer moves the items and
 * Conclude applies the outcome. All reads and writes go through the host campaign's State.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // ===================================================================
    //  The bargaining sub-mode.
    //
    //  One question drives all of it: "what is the other side of the table prepared
    //  to take for this?". Ransom, bribery, tribute, a negotiated peace, a clan's
    //  allegiance and plain trade are all the same exercise — offers from both sides
    //  judged against an acceptance threshold built from the counterparty's personality,
    //  relation and the state of the fight or the war — so they share one evaluator and
    //  one settlement path.
    // ===================================================================

    /// <summary>Bargaining between the player and another hero, party or clan.</summary>
    internal sealed class BarterSystem
    {
        /// <summary>
        /// The host campaign. Every lookup goes through its State and Rules, so this class keeps no
        /// state of its own beyond this reference.
        /// </summary>
        private readonly Campaign C;
        internal BarterSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;
        private CampaignRules Rules => C.Rules;

        // ---------------------------------------------------------------
        //  What there is to bargain with, and the other party
        // ---------------------------------------------------------------

        /// <summary>The party that holds the player captive, or null when the hold has fallen back to a settlement.</summary>
        internal Party CaptorParty() =>
            State.Parties.Get(State.Player.CaptorPartyId);

        /// <summary>The clan doing the holding, by either route.</summary>
        internal Clan CaptorClan()
        {
            // When the captor party cannot be found, the clan comes from the owner of the
            // settlement the player is held in.
            var p = CaptorParty();
            return p != null ? State.Clans.Get(p.ClanId)
                             : State.Clans.Get(State.Settlements.Get(State.Player.CaptorSettlementId)?.OwnerClanId ?? "");
        }

        /// <summary>
        /// Empty when the player may bargain with this party/hero, otherwise why not.
        /// The same message is the only feedback the hero-relation button ever gives, so
        /// it doubles as the grey-out reason and the toast.
        /// </summary>
        internal string Reason(BarterKind kind, string heroId, string partyId)
        {
            // Hero and party are resolved independently. A missing party falls back to the hero's
            // party, and the clan prefers the hero's clan over the party's.
            var hero = State.Heroes.Get(heroId ?? "");
            var party = State.Parties.Get(partyId ?? "") ?? (hero != null ? C.PartyOfHero(hero.Id) : null);
            var clan = State.Clans.Get(hero?.ClanId
                ?? party?.ClanId
                ?? "");
            // Checked before the kind, so with no player hero every kind of bargain is refused.
            if (State.PlayerHero == null) return "There is nobody to bargain for.";
            switch (kind)
            {
                case BarterKind.Ransom:
                    // Ransom needs the player to be a captive with a known captor clan. A bandit
                    // clan also needs its party to still exist.
                    if (State.Player.Activity != PlayerActivity.Captive) return "You are not a prisoner.";
                    if (CaptorClan() == null) return "Nobody is holding you for ransom.";
                    // A bandit hold without its party has nobody to ransom you to.
                    if (CaptorClan().IsBandit && CaptorParty() == null) return "Nobody is holding you for ransom.";
                    // Only clan gold and party cargo are counted here. Gold at or below zero and
                    // an empty cargo close the bargain.
                    return State.PlayerClan.Gold <= 0 && State.PlayerParty.Cargo.Values.Sum() == 0
                        ? "Your clan has nothing to pay with."
                        : "";
                case BarterKind.Bribe:
                case BarterKind.Tribute:
                {
                    // Bribe and tribute both need the player's pending encounter to be waiting on
                    // a decision, and only in a field battle or a bandit ambush.
                    var enc = C.PendingPlayerEncounter;
                    if (enc == null || enc.Phase != EncounterPhase.AwaitingDecision) return "There is no fight to bargain over.";
                    if (enc.Kind != EncounterKind.FieldBattle && enc.Kind != EncounterKind.BanditAmbush)
                        return "This is no place for bargaining.";
                    // A battle that must be settled leaves no room for buying a way out.
                    if (enc.MustFight) return "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
                    // Who started the fight picks the allowed kind. A bribe is possible only when
                    // the other side started it, and tribute only when the player did.
                    var initiated = enc.InitiatorPartyId == State.PlayerPartyId;
                    // You started it, you can simply break off — there is nothing to pay for.
                    if (kind == BarterKind.Bribe && initiated) return "You started this. You can simply ride away.";
                    // They caught you: you are in no position to demand tribute.
                    if (kind == BarterKind.Tribute && !initiated) return "They caught you: you're in no place to make demands.";
                    // The counterparty in a fight is the enemy leader party chosen by the
                    // persuasion system. Start relies on this check having found one.
                    var theirs = C.PersuasionSystem.EnemyLeaderParty(enc);
                    if (theirs == null) return "There is nobody to bargain with.";
                    // A banner that fights to the last man does not pay you to leave.
                    if (kind == BarterKind.Tribute && theirs.Kind == PartyKind.Lord
                        && State.Clans.Get(theirs.ClanId)?.IsBandit != true
                        && State.Heroes.Get(theirs.LeaderHeroId) is { } chief
                        && Campaign.PersonalityOf(chief).Valor > 0)
                        return $"{Campaign.First(chief)} would sooner die than pay you to leave.";
                    // Nobody pays tribute to a side they expect to beat.
                    if (kind == BarterKind.Tribute && TheirWinChance(enc) > 0.35)
                        return "They think they can beat you. They won't pay.";
                    return "";
                }
                case BarterKind.Peace:
                {
                    // Peace is only made with a faction's leader: the head of a clan that rules
                    // its kingdom, or of a clan with no kingdom.
                    if (hero == null || clan == null) return "There is nobody to make peace with.";
                    var side = State.FactionOf(clan);
                    if (!IsFactionLeader(hero))
                        return $"Only {C.DiplomacyFactionName(side)}'s ruler can make peace.";
                    // One source of forbiddance truth. The table turns blockers into
                    // explanatory rows; this short text is the grey-out tooltip.
                    return C.PeaceOffers(side).FirstOrDefault()?.Reason ?? "You can't make peace with them.";
                }
                case BarterKind.Recruit:
                    // Only the clan's own leader can be recruited with. The quote is taken with no
                    // gold contribution.
                    if (hero == null || clan == null || clan.LeaderHeroId != hero.Id)
                        return "Only the head of a house can swear it to your realm.";
                    var recruitment = C.ClanAllegianceSystem.QuoteClanRecruitment(clan.Id, false, 0L);
                    // A reason that starts with "This clan requires" is turned into a hint to
                    // persuade the hero first. Any other reason, including an empty one, is
                    // returned unchanged.
                    if (!recruitment.Ok && recruitment.Reason.StartsWith("This clan requires", StringComparison.Ordinal))
                        return $"Persuade {Campaign.First(hero)} first: {recruitment.Reason}";
                    return recruitment.Reason;
                default: // Trade
                    // Trade needs a non-bandit clan outside the player's own that is not an enemy,
                    // and a hero who leads either that clan or the party being bargained with.
                    if (hero == null || clan == null || clan.IsBandit) return "There is nobody to trade with.";
                    if (hero.ClanId == State.PlayerClanId) return "Your own clan shares a purse with you.";
                    if (C.HeroIsEnemy(hero)) return "We do not trade with our enemies.";
                    if (clan.LeaderHeroId != hero.Id && party?.LeaderHeroId != hero.Id)
                        return $"{Campaign.First(hero)} has no say over their house's purse.";
                    return "";
            }
        }

        /// <summary>
        /// A hero who leads a clan in a kingdom that cannot be found counts as no leader at all,
        /// because the kingdom lookup fails while the clan's KingdomId is not empty.
        /// </summary>
        internal bool IsFactionLeader(Hero h)
        {
            var cl = State.Clans.Get(h?.ClanId ?? "");
            if (cl == null || cl.LeaderHeroId != h.Id) return false;
            var k = State.Kingdoms.Get(cl.KingdomId ?? "");
            return k != null ? k.RulerClanId == cl.Id : string.IsNullOrEmpty(cl.KingdomId);
        }

        // ---------------------------------------------------------------
        //  Starting and evaluating
        // ---------------------------------------------------------------

        internal BarterSession Start(BarterKind kind, string heroId, string partyId)
        {
            // Start runs Reason again and returns null on any refusal, so callers must be ready
            // for a null session.
            if (Reason(kind, heroId, partyId).Length != 0) return null;
            var hero = State.Heroes.Get(heroId ?? "");
            // HeroId starts as the hero that was asked for. Ransom, bribe and tribute overwrite it
            // with the actual counterparty.
            var s = new BarterSession { Kind = kind, HeroId = hero?.Id ?? "" };
            Party p;
            if (kind == BarterKind.Ransom)
            {
                // The party may be null when the player is held in a settlement. The counterparty
                // hero is then the captor clan's leader.
                p = CaptorParty();
                s.ClanId = CaptorClan().Id;
                s.HeroId = p?.LeaderHeroId ?? State.Clans.Get(s.ClanId)?.LeaderHeroId ?? "";
                s.Deal = "They let you go free.";
            }
            else if (kind == BarterKind.Bribe || kind == BarterKind.Tribute)
            {
                var enc = C.PendingPlayerEncounter;
                // Reason has already made sure the pending encounter and the enemy leader party
                // exist.
                p = C.PersuasionSystem.EnemyLeaderParty(enc);
                s.EncounterId = enc.Id;
                s.HeroId = p.LeaderHeroId ?? "";
                s.ClanId = p.ClanId;
                s.Deal = kind == BarterKind.Bribe ? "They let you ride on." : "You let them go on their way.";
            }
            else
            {
                // Peace, recruitment and trade use the given party or else the hero's party. Trade
                // gets an empty Deal text because there is no fixed deal.
                p = State.Parties.Get(partyId ?? "") ?? C.PartyOfHero(hero.Id);
                s.ClanId = hero.ClanId;
                var cl = State.Clans.Get(s.ClanId);
                s.Deal = kind == BarterKind.Recruit ? $"{cl.Name} swears to your realm."
                    : kind == BarterKind.Peace ? "Peace between " + C.DiplomacyFactionName(State.FactionOf(State.PlayerClan))
                        + " and " + C.DiplomacyFactionName(State.FactionOf(cl)) + "."
                    : "";
            }
            // The display name falls back from hero, to party, to clan, and finally to "They".
            s.PartyId = p?.Id ?? "";
            s.Counterparty = State.Heroes.Get(s.HeroId)?.Name ?? p?.Name ?? State.Clans.Get(s.ClanId)?.Name ?? "They";
            return s;
        }

        /// <summary>The party the counterparty would hand money over from, or null if it's gone.</summary>
        internal Party TheirParty(BarterSession s)
        {
            var p = State.Parties.Get(s.PartyId);
            // A destroyed or disbanded party counts as gone. Its cargo and prisoners drop out of
            // Stock, and payments to it go nowhere.
            return p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded ? null : p;
        }

        /// <summary>Whether the counterparty pays out of its party's own purse rather than its clan's.</summary>
        internal bool PartyPurse(BarterSession s)
        {
            var p = TheirParty(s);
            var cl = State.Clans.Get(s.ClanId);
            // Bandits, an unknown clan, or a party that is neither a lord's party nor a caravan
            // pay from party gold. Lords and caravans, or no party at all, pay from the clan
            // treasury.
            return cl == null || cl.IsBandit || p != null && p.Kind != PartyKind.Lord && p.Kind != PartyKind.Caravan;
        }

        /// <summary>What the counterparty can be squeezed for right now.</summary>
        internal long TheirGold(BarterSession s)
        {
            var p = TheirParty(s);
            // Gold is clamped at zero, so a purse in debt offers nothing.
            return PartyPurse(s) ? Math.Max(0, p?.Gold ?? 0) : Math.Max(0, State.Clans.Get(s.ClanId)?.Gold ?? 0);
        }

        /// <summary>Demands in land are part of a peace or a swearing, and of nothing else.</summary>
        internal bool FiefsAllowed(BarterSession s) => s.Kind == BarterKind.Peace || s.Kind == BarterKind.Recruit;

        /// <summary>
        /// Only towns and castles the player's clan owns can be offered, skipping any under siege
        /// and the one the player is in. They are ordered by id so the list stays stable from one
        /// call to the next.
        /// </summary>
        internal List<Settlement> PlayerFiefs() => State.Settlements
            .Where(x => x.OwnerClanId == State.PlayerClanId
                && (x.Type == SettlementType.Town || x.Type == SettlementType.Castle)
                && !C.IsSettlementBesieged(x) && C.CurrentSettlement()?.Id != x.Id)
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// These are heroes held by the player's clan. The player and heroes in reserved custody
        /// are left out.
        /// </summary>
        internal List<Hero> PlayerCaptives() => State.Heroes
            .Where(x => x.State == HeroState.Captive && !x.IsPlayer
                && C.HeroCaptorClan(x)?.Id == State.PlayerClanId
                && !C.NamedCustodyReserved(x))
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        internal List<Hero> TheirCaptives(BarterSession s) => TheirCaptivesOf(s.ClanId);

        /// <summary>
        /// Only members of the player's clan held by the given clan are listed. The counterparty
        /// can offer nothing else in this category.
        /// </summary>
        internal List<Hero> TheirCaptivesOf(string clanId) => State.Heroes
            .Where(x => x.State == HeroState.Captive && !x.IsPlayer
                && C.HeroCaptorClan(x)?.Id == clanId && x.ClanId == State.PlayerClanId
                && !C.NamedCustodyReserved(x))
            .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();

        /// <summary>Everything each side can put on the table, counts capped at what that side actually holds.</summary>
        internal List<BarterItem> Stock(BarterSession s, bool playerSide)
        {
            // Max on each entry is the ceiling that SetCount and Offer enforce.
            var list = new List<BarterItem>();
            if (playerSide)
            {
                // Gold is capped to the int range because item counts are ints, and negative clan
                // gold becomes a Max of 0.
                list.Add(new BarterItem { Kind = BarterItemKind.Gold, Id = "gold", Name = "Denars", FromPlayer = true, Max = (int)Math.Min(int.MaxValue, Math.Max(0, State.PlayerClan.Gold)) });
                var party = State.PlayerParty;
                // A captive has no goods, horses or prisoners of his own to offer.
                if (State.Player.Activity != PlayerActivity.Captive)
                {
                    // Goods need a positive count and a known trade good definition, since
                    // ItemValue prices them from that definition.
                    foreach (var kv in party.Cargo.Where(kv => kv.Value > 0 && TradeGoods.Get(kv.Key) != null))
                        list.Add(new BarterItem { Kind = BarterItemKind.Goods, Id = kv.Key, Name = TradeGoods.Get(kv.Key).Name, FromPlayer = true, Max = kv.Value });
                    // A ransom never takes horses or prisoners, and the mount the player
                    // rides is never on the table.
                    if (s.Kind != BarterKind.Ransom)
                    {
                        // The horse the player rides is never listed, and each horse is a single
                        // item with Max 1.
                        foreach (var h in C.PartyHorses(party).Where(x => C.HorseRider(x)?.IsPlayer != true).OrderBy(x => x.Id, StringComparer.Ordinal))
                            list.Add(new BarterItem { Kind = BarterItemKind.Horse, Id = h.Id, Name = h.Name + " (" + C.BreedName(h) + ")", FromPlayer = true, Max = 1 });
                        foreach (var st in party.Prisoners.Stacks.Where(x => x.Total > 0 && C.UnitDef(x.UnitId) != null))
                            list.Add(new BarterItem { Kind = BarterItemKind.Prisoners, Id = st.UnitId, Name = C.UnitDef(st.UnitId).Name + " (prisoners)", FromPlayer = true, Max = st.Total });
                    }
                }
                // The player's captives can be offered in trade, peace and ransom, but not in a
                // bribe, tribute or recruitment.
                if (s.Kind == BarterKind.Trade || s.Kind == BarterKind.Peace || s.Kind == BarterKind.Ransom)
                    foreach (var h in PlayerCaptives())
                        list.Add(new BarterItem { Kind = BarterItemKind.Captive, Id = h.Id, Name = h.Name + " (your captive)", FromPlayer = true, Max = 1 });
                // Fiefs are offered only in peace and recruitment. Each one is a single item.
                if (FiefsAllowed(s))
                {
                    foreach (var f in PlayerFiefs()) list.Add(new BarterItem { Kind = BarterItemKind.Fief, Id = f.Id, Name = f.Name, FromPlayer = true, Max = 1 });
                }
            }
            else if (s.Kind == BarterKind.Trade || s.Kind == BarterKind.Tribute || s.Kind == BarterKind.Peace)
            {
                // Only trade, tribute and peace give the counterparty anything to offer. Ransom,
                // bribe and recruitment return an empty list for their side.
                list.Add(new BarterItem { Kind = BarterItemKind.Gold, Id = "gold", Name = "Denars", FromPlayer = false, Max = (int)Math.Min(int.MaxValue, TheirGold(s)) });
                var party = TheirParty(s);
                if (party != null)
                {
                    foreach (var kv in party.Cargo.Where(kv => kv.Value > 0 && TradeGoods.Get(kv.Key) != null))
                        list.Add(new BarterItem { Kind = BarterItemKind.Goods, Id = kv.Key, Name = TradeGoods.Get(kv.Key).Name, Max = kv.Value });
                    // Their prisoners are never part of a peace.
                    if (s.Kind != BarterKind.Peace)
                        foreach (var st in party.Prisoners.Stacks.Where(x => x.Total > 0 && C.UnitDef(x.UnitId) != null))
                            list.Add(new BarterItem { Kind = BarterItemKind.Prisoners, Id = st.UnitId, Name = C.UnitDef(st.UnitId).Name + " (prisoners)", Max = st.Total });
                }
                // Their captives are never part of a tribute.
                if (s.Kind != BarterKind.Tribute)
                    foreach (var h in TheirCaptives(s))
                        list.Add(new BarterItem { Kind = BarterItemKind.Captive, Id = h.Id, Name = h.Name + " (held by them)", Max = 1 });
            }
            return list;
        }

        internal CommandResult SetCount(BarterSession s, BarterItemKind kind, string id, bool fromPlayer, int count)
        {
            if (s == null || s.Finished) return CommandResult.Fail("The bargaining is over.");
            var opt = Stock(s, fromPlayer).FirstOrDefault(x => x.Kind == kind && x.Id == id);
            if (opt == null) return CommandResult.Fail("That isn't on offer.");
            // The count is clamped to the stock. With Max 40, asking for 55 gives 40, and asking
            // for -3 gives 0, which removes the entry.
            count = Math.Max(0, Math.Min(opt.Max, count));
            // Offer entries are keyed by kind, id and side, so the same goods can sit on the table
            // once for each side.
            var item = s.Offer.FirstOrDefault(x => x.Kind == kind && x.Id == id && x.FromPlayer == fromPlayer);
            if (count == 0) { if (item != null) s.Offer.Remove(item); return CommandResult.Success(""); }
            if (item == null) s.Offer.Add(item = new BarterItem { Kind = kind, Id = id, Name = opt.Name, FromPlayer = fromPlayer, Max = opt.Max });
            item.Count = count;
            // Max is refreshed from the current stock on every edit.
            item.Max = opt.Max;
            return CommandResult.Success("");
        }

        /// <summary>What a hero is worth, on the same gold scale as everything else on the table.</summary>
        internal long HeroWorth(Hero hero)
        {
            // Returns 0 for a null hero, so a missing captive adds nothing to either side.
            if (hero == null) return 0;
            var cl = State.Clans.Get(hero.ClanId);
            var king = cl != null && cl.LeaderHeroId == hero.Id;
            // For example, the leader of a tier 3 clan at level 20 is worth 300 + 450 + 500 + 1200
            // = 2450. Levels below 1 count as 1.
            long w = 300 + 150 * Campaign.ClanTier(cl) + 25 * Math.Max(1, hero.Level) + (king ? 1200 : 0);
            // A ruler is worth more again.
            var k = cl == null ? null : State.Kingdoms.Get(cl.KingdomId ?? "");
            // The ruler bonus needs both clan leadership and the clan ruling the kingdom. The tier
            // 3 leader above who rules is worth 4950.
            if (k != null && k.RulerClanId == cl.Id && king) w += 2500;
            return w;
        }

        /// <summary>A town is worth more than a castle; either is a powerful thing to surrender.</summary>
        internal long FiefWorth(Settlement s) => s == null ? 0 : (s.Type == SettlementType.Town ? 14000L : 9000L)
            + 1500L * State.Settlements.Count(v => v.BoundTo == s.Id && v.Type == SettlementType.Village);

        /// <summary>
        /// Unit tier, at least 1, times the ransom-per-tier rule, rounded. An unknown unit counts
        /// as tier 1.
        /// </summary>
        internal long PrisonerWorth(string unitId) => (long)Math.Round(Math.Max(1, C.UnitDef(unitId)?.Tier ?? 1) * Rules.RansomPerTier);

        /// <summary>
        /// One side's offer, in gold. Positive is worth money to the player; the other side's
        /// offer is judged the other way round (the player's own goods are discounted — he
        /// is not buying at his own market price, and nobody pays cost to a captor for them).
        /// </summary>
        internal long ItemValue(BarterSession s, BarterItem item, int count)
        {
            // Items from the player come out positive and items from the counterparty negative.
            // Acceptance needs the total to reach a margin.
            if (item == null || count <= 0) return 0;
            switch (item.Kind)
            {
                case BarterItemKind.Gold:
                    // Gold counts one to one.
                    return item.FromPlayer ? count : -count;
                case BarterItemKind.Goods:
                {
                    long price = TradeGoods.Get(item.Id)?.BasePrice ?? 0;
                    // For 10 units at base price 50, the player's goods are worth +400 (80%) and
                    // the counterparty's cost -500 (full price).
                    return item.FromPlayer ? (long)Math.Round(price * count * 0.8) : -price * count;
                }
                case BarterItemKind.Horse:
                {
                    var h = C.Horse(item.Id);
                    // Only the player ever offers horses, so this is always positive: 70% of the
                    // horse's value, rounded.
                    return h == null ? 0 : (long)Math.Round(C.HorseValue(h) * 0.7);
                }
                case BarterItemKind.Prisoners:
                {
                    long w = PrisonerWorth(item.Id);
                    var u = C.UnitDef(item.Id);
                    var cl = State.Clans.Get(s.ClanId);
                    bool kin = u != null && cl != null && u.Culture == cl.CultureId;
                    // Prisoners of the counterparty's own culture are worth 1.6 times as much. At
                    // worth 40, five kin prisoners give +320, others +160, and five of theirs give
                    // -200.
                    return item.FromPlayer ? (long)Math.Round(w * count * (kin ? 1.6 : 0.8)) : -w * count;
                }
                case BarterItemKind.Captive:
                {
                    var h = State.Heroes.Get(item.Id);
                    long w = HeroWorth(h);
                    // A captive they hand over costs its full worth.
                    if (!item.FromPlayer) return -w;
                    bool theirs = h != null && h.ClanId == s.ClanId;
                    bool dueToThem = h != null && !theirs && State.FactionOf(State.Clans.Get(h.ClanId)) == State.FactionOf(State.Clans.Get(s.ClanId));
                    // The player's captive is worth more the closer it is to them. At worth 2450
                    // it gives 2940 for their own clan, 1715 for their faction, and 858 (857.5
                    // rounded to even) otherwise.
                    return (long)Math.Round(w * (theirs ? 1.2 : dueToThem ? 0.7 : 0.35));
                }
                case BarterItemKind.Fief:
                    // A fief they give up costs 1.3 times its worth, using integer arithmetic.
                    return item.FromPlayer ? FiefWorth(State.Settlements.Get(item.Id)) : -FiefWorth(State.Settlements.Get(item.Id)) * 13 / 10;
            }
            return 0;
        }

        /// <summary>The non-negotiable part of the deal: a ransom, silence, a negotiated statement.</summary>
        internal long DealValue(BarterSession s, out string why)
        {
            // The deal value is positive when the deal gives the counterparty something and
            // negative when it costs them something the player must pay back.
            why = "";
            switch (s.Kind)
            {
                case BarterKind.Ransom:
                {
                    // What letting the player go is worth to the captor; the player
                    // bargains against this.
                    long w = HeroWorth(State.PlayerHero) + 100 * State.PlayerHero.Level;
                    if (State.Clans.Get(s.ClanId)?.IsBandit ?? false) w /= 2;
                    why = $"Your freedom is worth {w.ToString("N0", CultureInfo.InvariantCulture)} to them.";
                    return -w;
                }
                case BarterKind.Bribe:
                {
                    // When the encounter is no longer live, the win chance falls back to 0.5.
                    var enc = LiveEncounter(s);
                    double p = TheirWinChance(enc);
                    var party = State.PlayerParty;
                    long playerValue = party.Cargo.Sum(kv => (TradeGoods.Get(kv.Key)?.BasePrice ?? 0) * kv.Value);
                    // With 2000 gold, cargo worth 1000 and 30 troops, cost = 300 + 500 + 750 + 150
                    // = 1700.
                    double cost = State.PlayerClan.Gold * 0.15 + playerValue * 0.5 + 25 * party.Troops.TotalTroops + 150.0;
                    bool banditPushiness = State.Clans.Get(s.ClanId)?.IsBandit ?? false;
                    // At a win chance of 0.6 that asks round(0.6 × 1700 + 100) = 1120. Bandits
                    // multiply the product first, giving 1426.
                    long ask = (long)Math.Round(p * cost * (banditPushiness ? 1.3 : 1) + 100.0);
                    why = p > 0.5 ? "They think they would win." : "They aren't sure they would win.";
                    return -ask;
                }
                case BarterKind.Tribute:
                {
                    var enc = LiveEncounter(s);
                    double p = TheirWinChance(enc);
                    var party = TheirParty(s);
                    long theirValue = party == null ? 0 : party.Cargo.Sum(kv => (TradeGoods.Get(kv.Key)?.BasePrice ?? 0) * kv.Value);
                    // With 500 gold, cargo worth 300 and 20 troops, worth = 500 + 300 + 800 =
                    // 1600.
                    double worth = TheirGold(s) + theirValue + 40.0 * (party == null ? 0 : party.Troops.TotalTroops);
                    why = p < 0.15 ? "They know they would be beaten." : "They might yet put up a fight.";
                    // Their win chance of 0.2 gives 0.8 × 1600 × 0.8 = 1024, a positive value
                    // because letting them go is what they gain.
                    return (long)Math.Round((1 - p) * worth * 0.8);
                }
                case BarterKind.Peace:
                {
                    var cl = State.Clans.Get(s.ClanId);
                    string theirs = State.FactionOf(cl), mine = State.FactionOf(State.PlayerClan);
                    // Willingness comes from the pacts system. The break-even point is 0.1.
                    double w = C.PactsSystem.PeaceWillingness(theirs, mine);
                    why = w >= 0.1 ? "They are ready to end the war."
                        : w >= -0.25 ? "They think the war still favours them."
                        : "They expect to win this war.";
                    // A willingness of 0.35 gives +1500 toward the deal, and -0.4 gives -3000,
                    // which the player must make up.
                    return (long)Math.Round((w - 0.1) * 6000.0);
                }
                case BarterKind.Recruit:
                {
                    var h = State.Heroes.Get(s.HeroId);
                    var quote = C.QuoteClanRecruitment(s.ClanId);
                    // A Generosity of 1 with a Calculating of 0 gives 0.85, so a quote of 10000
                    // asks 8500.
                    double p = 1 - 0.15 * Campaign.PersonalityOf(h).Generosity + 0.1 * Campaign.PersonalityOf(h).Calculating;
                    var ask = (long)Math.Round(quote.GoldCost * p);
                    why = $"Their house wants {ask.ToString("N0", CultureInfo.InvariantCulture)} in gold or in kind to swear to you.";
                    return -ask;
                }
            }
            return 0;
        }

        internal Encounter LiveEncounter(BarterSession s)
        {
            var e = C.PendingPlayerEncounter;
            // Returns the encounter only when it is still the session's and still waiting on a
            // decision. Otherwise it returns null, which makes a bribe or tribute stale.
            return e != null && e.Id == s.EncounterId && e.Phase == EncounterPhase.AwaitingDecision ? e : null;
        }

        /// <summary>
        /// How likely the counterparty is to win the pending fight, from a short auto-resolve
        /// estimate; even odds when there is no fight.
        /// </summary>
        internal double TheirWinChance(Encounter enc) => enc == null ? 0.5 : 1 - AutoResolver.EstimateWinChance(C, enc, enc.PlayerSide, 7);

        // ---------------------------------------------------------------
        //  The other side's answer
        // ---------------------------------------------------------------

        internal BarterEvaluation Evaluate(BarterSession s)
        {
            var r = new BarterEvaluation();
            // A null session gives a default evaluation.
            if (s == null) return r;
            long deal = DealValue(s, out string why);
            r.DealValue = deal;
            // give adds up every negative item and a negative deal value. It measures how much the
            // counterparty is asked to part with.
            long give = 0; // everything asked of them, the deal itself included
            r.Balance = deal;
            foreach (var it in s.Offer)
            {
                long v = ItemValue(s, it, it.Count);
                r.Balance += v;
                if (v < 0) give -= v;
            }
            if (deal < 0) give -= deal;
            var hero = State.Heroes.Get(s.HeroId);
            int rel = hero == null || string.IsNullOrEmpty(hero.ClanId) ? 0 : C.ClanRelation(State.PlayerClanId, hero.ClanId);
            // Without a hero, personality is read from a placeholder hero whose id is built from
            // the party id.
            var p = Campaign.PersonalityOf(hero ?? new Hero { Id = "party:" + s.PartyId });
            // The margin is clamped at zero. At relation 0 with neutral personality it is 0.1.
            // Relation 60 brings it to 0, and relation -60 raises it to 0.2.
            double margin = Math.Max(0, 0.1 - rel / 600.0 + 0.05 * p.Calculating - 0.05 * p.Generosity);
            // For example, giving up 2000 at a margin of 0.1 needs a balance of at least 200.
            r.Needed = (long)Math.Round(give * margin);
            // Trade and tribute also need at least one item on the table, even when the balance
            // alone would pass.
            r.Acceptable = r.Balance >= r.Needed && (s.Kind != BarterKind.Tribute || s.Offer.Count > 0) && !(s.Offer.Count == 0 && (s.Kind == BarterKind.Trade || s.Kind == BarterKind.Tribute));
            // A refusal message puts the shortfall first and then DealValue's explanation.
            r.Why = r.Acceptable ? "They would accept."
                : s.Offer.Count == 0 && (s.Kind == BarterKind.Trade || s.Kind == BarterKind.Tribute) ? "Put something on the table."
                : $"They want {r.Shortfall.ToString("N0", CultureInfo.InvariantCulture)} more. {why}";
            return r;
        }

        /// <summary>
        /// Close the shortfall — the "Balance" button. An empty tribute table first asks for
        /// their gold, up to what the tribute is worth. Then it asks less of their gold, then
        /// adds the player's own gold, never more than the player's clan holds.
        /// </summary>
        internal CommandResult Balance(BarterSession s)
        {
            var eval = Evaluate(s);
            // An evaluation that already passes is left untouched.
            if (eval.Acceptable) return CommandResult.Success("They would already accept this.");
            if (s.Kind == BarterKind.Tribute && s.Offer.Count == 0)
            {
                // On an empty tribute table, their gold is first asked for up to the deal value.
                // SetCount then caps it at what they hold.
                SetCount(s, BarterItemKind.Gold, "gold", false, (int)Math.Min(int.MaxValue, eval.DealValue));
                eval = Evaluate(s);
            }
            long need = eval.Shortfall;
            bool broke = false;
            // First, ask for less of their gold…
            var cheap = s.Offer.FirstOrDefault(x => x.Kind == BarterItemKind.Gold && !x.FromPlayer);
            // Their gold is cut first. Asking 500 with a shortfall of 300 leaves 200 and closes
            // the gap.
            if (cheap != null) { var step = (int)Math.Min(cheap.Count, need); SetCount(s, BarterItemKind.Gold, "gold", false, cheap.Count - step); need -= step; }
            // …then put in the player's own gold, but never more than they actually hold.
            if (need > 0)
            {
                var pay = s.Offer.FirstOrDefault(x => x.Kind == BarterItemKind.Gold && x.FromPlayer);
                // The player's gold is raised by whatever shortfall is left, never past the clan's
                // gold. broke records that the cap was reached.
                var max = Stock(s, true).First(x => x.Kind == BarterItemKind.Gold).Max;
                broke = (pay?.Count ?? 0) + need > max;
                SetCount(s, BarterItemKind.Gold, "gold", true, (int)Math.Min(max, (pay?.Count ?? 0) + need));
            }
            // …and say what's actually true now.
            var after = Evaluate(s);
            return after.Acceptable ? CommandResult.Success("That would do it.")
                : CommandResult.Fail(broke ? $"Even all your gold isn't enough: {after.Why}" : after.Why);
        }

        internal CommandResult Offer(BarterSession s)
        {
            if (s == null || s.Finished) return CommandResult.Fail("The bargaining is over.");
            string stale = StillValid(s);
            // A stale session is marked finished for good, so later SetCount or Offer calls are
            // refused.
            if (stale.Length != 0) { s.Finished = true; s.Result = stale; return CommandResult.Fail(stale); }
            foreach (var it in s.Offer)
            {
                // Every count is checked against current stock, because cargo, prisoners or
                // captives may have changed since they were set.
                var st = Stock(s, it.FromPlayer).FirstOrDefault(x => x.Kind == it.Kind && x.Id == it.Id);
                if (st == null || st.Max < it.Count) return CommandResult.Fail($"{it.Name} is no longer on offer.");
            }
            var eval = Evaluate(s);
            // The evaluation is run again here; nothing from an earlier Balance call is reused.
            if (!eval.Acceptable) return CommandResult.Fail($"{s.Counterparty} refuses. {eval.Why}");
            if (s.Kind == BarterKind.Recruit)
            {
                // In a recruitment, the player's gold is the contribution. It is quoted again and
                // passed on to RecruitClan.
                long? contribution = s.Offer.Where(x => x.Kind == BarterItemKind.Gold && x.FromPlayer).Sum(x => (long)x.Count);
                var quote = C.ClanAllegianceSystem.QuoteClanRecruitment(s.ClanId, false, contribution);
                if (!quote.Ok) return CommandResult.Fail(quote.Reason);
                // Non-gold items and their gold move first. The player's gold is left out because
                // the recruitment itself pays it.
                Transfer(s, false);
                var r = C.ClanAllegianceSystem.RecruitClan(s.ClanId, null, contribution);
                if (!r.Ok) return r;
                s.Result = r.Message;
            }
            else
            {
                // For every other kind, all items move and then Conclude applies the deal.
                Transfer(s, true);
                s.Result = Conclude(s);
            }
            // Only an accepted offer reaches this point, and it closes the session. Trade logs
            // under economy and everything else under politics.
            s.Finished = s.Accepted = true;
            C.TrainDiplomacy(4.0);
            C.GrantSkillExperience(State.PlayerHero, "trade", 10.0, true);
            State.AddLog(s.Kind == BarterKind.Trade ? LogCategory.Economy : LogCategory.Politics, s.Result, s.HeroId);
            State.Touch();
            return CommandResult.Success(s.Result);
        }

        /// <summary>
        /// Returns an empty string when the deal can still go ahead. Trade and recruitment are
        /// never stale here.
        /// </summary>
        private string StillValid(BarterSession s)
        {
            switch (s.Kind)
            {
                case BarterKind.Bribe:
                case BarterKind.Tribute:
                    return LiveEncounter(s) != null ? "" : "The moment for bargaining has passed.";
                case BarterKind.Ransom:
                    // A ransom is stale once the player is free or held by a different clan.
                    return State.Player.Activity == PlayerActivity.Captive && CaptorClan()?.Id == s.ClanId
                        ? "" : "You are no longer their prisoner.";
                case BarterKind.Peace:
                    var cl = State.Clans.Get(s.ClanId);
                    // Peace uses the same check as Reason, except that a missing offer or a null
                    // reason counts as still valid.
                    return C.PeaceOffers(State.FactionOf(cl)).FirstOrDefault()?.Reason ?? "";
            }
            return "";
        }

        // ---------------------------------------------------------------
        //  What becomes of each thing
        // ---------------------------------------------------------------

        /// <summary>
        /// Moves both sides' offers: gold between purses, goods and prisoners between
        /// parties, horses out of the player's herd, captives released and fiefs handed over.
        /// </summary>
        private void Transfer(BarterSession s, bool includeGold)
        {
            var mine = State.PlayerParty;
            var theirs = TheirParty(s);
            var cl = State.Clans.Get(s.ClanId);
            // This is the ledger description for every gold movement in this barter.
            string what = "Barter with " + s.Counterparty;
            foreach (var it in s.Offer.ToList())
            {
                int n = it.Count;
                switch (it.Kind)
                {
                    case BarterItemKind.Gold:
                        // This skips the player's gold only when includeGold is false, which is
                        // the recruitment path.
                        if (!includeGold && it.FromPlayer) break; // the player's gold is paid through the recruitment itself
                        if (it.FromPlayer)
                        {
                            State.Transact(State.PlayerClan, -n, LedgerAccount.Trade, what, false);
                            // Payment into a party purse goes to their party only while it exists.
                            if (PartyPurse(s)) { if (theirs != null) theirs.Gold += n; }
                            else State.Transact(cl, n, LedgerAccount.Trade, what, false);
                        }
                        else
                        {
                            // Their gold comes from the purse that TheirGold reported.
                            if (PartyPurse(s)) theirs.Gold -= n;
                            else State.Transact(cl, -n, LedgerAccount.Trade, what, false);
                            State.Transact(State.PlayerClan, n, LedgerAccount.Trade, what, false);
                        }
                        break;
                    case BarterItemKind.Goods:
                        var from = it.FromPlayer ? mine : theirs;
                        var to = it.FromPlayer ? theirs : mine;
                        // The giver's entry is removed once it reaches zero. When there is no
                        // receiving party, the goods simply leave.
                        from.Cargo[it.Id] -= n;
                        if (from.Cargo[it.Id] <= 0) from.Cargo.Remove(it.Id);
                        if (to != null) to.Cargo[it.Id] = (to.Cargo.TryGetValue(it.Id, out var h) ? h : 0) + n;
                        break;
                    case BarterItemKind.Horse:
                        var horse = C.Horse(it.Id);
                        var rider = C.HorseRider(horse);
                        // A traded horse leaves the player's herd entirely, and any rider loses
                        // the mount.
                        if (rider != null) rider.MountId = "";
                        State.Horses.Horses.Remove(horse.Id);
                        break;
                    case BarterItemKind.Prisoners:
                        var fromP = it.FromPlayer ? mine : theirs;
                        var toP = it.FromPlayer ? theirs : mine;
                        // Only the number actually removed is added to the receiver, and emptied
                        // stacks are pruned.
                        int moved = fromP.Prisoners.Remove(it.Id, n, false);
                        fromP.Prisoners.Prune();
                        if (toP != null) toP.Prisoners.Add(it.Id, moved, 0, 0);
                        break;
                    case BarterItemKind.Captive:
                        // Captives from either side are released, with a log reason naming who
                        // they were released to.
                        OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(it.Id),
                            it.FromPlayer ? "released to " + (cl?.Name ?? s.Counterparty) + " in a bargain" : "released to you in a bargain");
                        break;
                    case BarterItemKind.Fief:
                        var fief = State.Settlements.Get(it.Id);
                        // The fief and every village bound to it that the player's clan owns pass
                        // to the counterparty clan.
                        C.ChangeSettlementOwner(fief, cl.Id);
                        foreach (var v in State.Settlements.Where(v => v.BoundTo == fief.Id && v.Type == SettlementType.Village && v.OwnerClanId == State.PlayerClanId).ToList())
                            C.ChangeSettlementOwner(v, cl.Id);
                        break;
                }
            }
        }

        /// <summary>What ending the bargaining does to the thing that was actually at stake.</summary>
        private string Conclude(BarterSession s)
        {
            // These texts describe each side's items for the result line.
            string mine = Describe(s.Offer.Where(x => x.FromPlayer));
            string theirs = Describe(s.Offer.Where(x => !x.FromPlayer));
            var cl = State.Clans.Get(s.ClanId);
            switch (s.Kind)
            {
                case BarterKind.Ransom:
                    // Paying a ransom releases the player hero.
                    OutcomeCommitter.ReleaseHero(C, State.PlayerHero, "you paid your ransom");
                    return $"You paid {mine} for your freedom.";
                case BarterKind.Bribe:
                    // A bribe ends the fight through LetPlayerGo, which also keeps the other side
                    // off the player for a while.
                    LetPlayerGo(s.EncounterId, "paid off " + s.Counterparty);
                    return $"You paid {s.Counterparty} {mine} to let you pass.";
                case BarterKind.Tribute:
                {
                    var enc = LiveEncounter(s);
                    // A non-bandit clan that is forced into tribute loses 3 relation with the
                    // player's clan.
                    if (cl != null && !cl.IsBandit && cl.Id != State.PlayerClanId) C.AdjustClanRelation(State.PlayerClanId, cl.Id, -3);
                    if (enc != null)
                    {
                        C.CancelEncounter(enc, "They paid tribute to be left alone.", null);
                        var their = TheirParty(s);
                        // Their party stays disengaged for 8 hours (480 minutes) after the tribute
                        // is paid.
                        if (their != null) their.DisengagedUntilMinute = State.Clock.Minute + 8 * 60L;
                    }
                    return $"{s.Counterparty} handed over {theirs} to be left alone.";
                }
                case BarterKind.Peace:
                {
                    string me = State.FactionOf(State.PlayerClan), them = State.FactionOf(cl);
                    // Peace is made through the pacts system with an extra 80 diplomacy training,
                    // on top of the 4 every accepted offer gives.
                    string negotiated = C.PactsSystem.MakeNegotiatedPeace(me, them, "", 0L);
                    C.TrainDiplomacy(80.0);
                    return negotiated + (mine.Length != 0 ? " You gave " + mine + "." : "")
                        + (theirs.Length != 0 ? " They gave " + theirs + "." : "");
                }
            }
            // Trade ends here. An empty side reads "nothing".
            return $"You traded {(mine.Length != 0 ? mine : "nothing")} for {(theirs.Length != 0 ? theirs : "nothing")} with {s.Counterparty}.";
        }

        internal static string Describe(IEnumerable<BarterItem> items)
        {
            // Gold shows as "1,200 denars" and goods or prisoners as count plus name. Horses,
            // captives and fiefs show by name only.
            var parts = items.Select(x => x.Kind == BarterItemKind.Gold ? x.Count.ToString("N0", CultureInfo.InvariantCulture) + " denars"
                : x.Kind == BarterItemKind.Goods || x.Kind == BarterItemKind.Prisoners ? x.Count + " " + x.Name : x.Name).ToList();
            // Parts are joined as "a, b and c". One part stands alone, and none gives an empty
            // string.
            return parts.Count == 0 ? "" : parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        /// <summary>
        /// Let the player out of the pending engagement — used by Bribe ("paid off").
        /// `how` completes the log line ("You {how}.").
        /// </summary>
        internal void LetPlayerGo(string encounterId, string how)
        {
            var enc = C.PendingPlayerEncounter;
            // Only acts when the pending encounter matches the given id.
            if (enc == null || enc.Id != encounterId) return;
            // The enemy party ids are collected before the encounter is cancelled and are used
            // both for the disengagement and for the log.
            var theirIds = enc.PartiesOn(enc.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker).ToList();
            C.CancelEncounter(enc, $"The player {how}.", State.PlayerPartyId);
            foreach (string pid in theirIds)
            {
                var p = State.Parties.Get(pid);
                // Each enemy party stays disengaged for 8 hours (480 minutes).
                if (p != null) p.DisengagedUntilMinute = State.Clock.Minute + 8 * 60L;
            }
            State.AddLog(LogCategory.Battle, $"You {how}.", theirIds.ToArray());
        }

        /// <summary>
        /// The conversation that opens a ransom bargain with a captor.
        /// Null when there is nobody to bargain with (the option should already be greyed out).
        /// </summary>
        internal Conversation StartRansomTalk()
        {
            // This returns null under the same conditions as Reason, so Start is not called with a
            // refused ransom.
            if (Reason(BarterKind.Ransom, "", "").Length != 0) return null;
            var s = Start(BarterKind.Ransom, "", "");
            // The greeting depends on whether a captor hero exists. The session rides along on the
            // conversation as Barter.
            var cap = State.Heroes.Get(s.HeroId);
            return new Conversation
            {
                HeroId = "", Role = "captor", Name = s.Counterparty, Title = State.Clans.Get(s.ClanId)?.Name ?? "", Barter = s, Topic = "ransom",
                Lines = { cap != null ? "So. You wish to discuss the price of your freedom." : "Want out, do you? It'll cost you." },
                Options = { new ConversationOption { Id = "bye", Text = "Never mind." } }
            };
        }
    }
}
