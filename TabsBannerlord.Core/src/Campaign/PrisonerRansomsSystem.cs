/*
 * Turns prisoners into gold in two ways: ordinary troop stacks are sold to the current town's
 * market broker, and named heroes are exchanged between the player's clan and another clan for a
 * fixed price. Each action first builds a TradeQuote through a chain of checks (town access,
 * roster integrity, stack availability, price, then funding), and the chain stops at the first
 * non-empty reason. Only a passing quote leads to a commit step, which removes prisoners, moves
 * gold through the ransom ledger, logs, trains skills and calls State.Touch. The ordinary commit
 * re-checks nothing, so it must only follow a passing quote; the hero commit computes its own
 * quote first.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /** Ordinary-prisoner ransom payments and named-hero ransom actions. */
    internal sealed class PrisonerRansomsSystem
    {
        /// <summary>
        /// The owning campaign. Every rule and state read, and every shared check such as custody,
        /// perks and skill training, is reached through it.
        /// </summary>
        readonly Campaign C;
        internal PrisonerRansomsSystem(Campaign host) { C = host; }

        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }
        /** Why a ransom can't even be quoted (must be an enterable town), or "". */
        internal string RansomTownReason()
        {
            // Player-side readiness is checked first, so a quote is refused for those reasons
            // before any town or custody test runs.
            var reason = C.PrisonerCommandReason();
            if (reason.Length > 0) return reason;
            if (C.NamedCustodyPartyReserved(State.PlayerPartyId))
                return "Deal with the encounter first.";
            // The settlement must be a town the party can enter, and the party must stand on it,
            // within 0.01 units. A castle, a village or no settlement at all gives the
            // friendly-towns message.
            var setl = C.CurrentSettlement();
            return setl != null && setl.Type == SettlementType.Town &&
                   C.CanEnter(State.PlayerParty, setl) &&
                   Vec2.Distance(State.PlayerParty.Position, setl.Position) <= 0.01
                ? ""
                : "Ransoms are arranged in friendly towns.";
        }

        internal string OrdinaryRansomRosterReason()
        {
            var stacks = State.PlayerParty.Prisoners.Stacks;
            // A null stack makes the first Any true before GroupBy runs, so the grouping never
            // reads UnitId from a null. Healthy plus Wounded is summed as long, so a pair whose
            // sum exceeds int.MaxValue is caught rather than wrapping. Duplicate unit ids would
            // split one troop type over several stacks, so they fail too.
            if (stacks.Any(s => s == null || C.UnitDef(s.UnitId) == null ||
                                s.Healthy < 0 || s.Wounded < 0 ||
                                (long)s.Healthy + s.Wounded > int.MaxValue) ||
                stacks.GroupBy(s => s.UnitId).Any(g => g.Count() > 1))
                return "Your prisoners' troop records must be valid before ransom.";
            // Named prisoners are checked even though only ordinary troops are sold. Each must
            // pass the custody integrity check and name the player's party as captor; a hero
            // missing from State.Heroes yields a null captor, which also fails.
            if (State.PlayerParty.Prisoners.Heroes.Any(id =>
                    C.NamedCustodyIntegrityReason(id).Length > 0 ||
                    State.Heroes.Get(id)?.CaptorPartyId != State.PlayerPartyId))
                return "Your prisoners' custody records must be valid before ransom.";
            return "";
        }

        internal TradeQuote OrdinaryRansomPrice(string unitId, int count)
        {
            var quote = new TradeQuote();
            var def = C.UnitDef(unitId);
            // Price is count × tier × RansomPerTier × (1 + ransom perk), with a negative perk
            // treated as zero. For example, 10 tier-3 prisoners at 10 per tier with a 0.2 perk
            // give 10 × 3 × 10 × 1.2 = 360. A NaN, infinite or negative rate, or an unknown or
            // negative-tier unit, gives no price.
            var tierRate = Rules.RansomPerTier;
            if (def == null || def.Tier < 0 || double.IsNaN(tierRate) ||
                double.IsInfinity(tierRate) || tierRate < 0)
            {
                quote.Reason = "The ransom price is unavailable.";
                return quote;
            }
            // Math.Round uses banker's rounding by default, so an exact 2.5 becomes 2 and 3.5
            // becomes 4.
            var exact = Math.Round(count * (double)def.Tier * tierRate *
                        (1 + Math.Max(0, C.PartyPerk(State.PlayerParty, PerkEffect.Ransom))));
            // The product is tested as a double before the cast to long, since values at or past
            // long.MaxValue cannot become a usable total. A negative count also lands here, as a
            // negative result.
            if (double.IsNaN(exact) || double.IsInfinity(exact) || exact < 0 || exact >= long.MaxValue)
            {
                quote.Reason = "That ransom amount is too large.";
                return quote;
            }
            quote.Total = (long)exact;
            return quote;
        }

        internal TradeQuote FundOrdinaryRansom(TradeQuote quote)
        {
            // A quote that already failed passes through unchanged, so callers can feed the price
            // step's result straight in.
            if (!quote.Ok) return quote;
            // CurrentSettlement is not null-checked here. Both quote methods run the town check
            // first, and that check requires a current settlement.
            var broker = C.CurrentSettlement().Market;
            // The town market's own gold pays the ransom, so the market must be set up and solvent
            // and must hold at least the total. The player clan's gold is compared against
            // long.MaxValue minus the total so that the later credit cannot overflow.
            if (broker == null || !broker.Initialized || broker.Stock == null || broker.Gold < 0)
                quote.Reason = "There's no ransom broker here.";
            else if (broker.Gold < quote.Total)
                quote.Reason = "The town can't afford that. Offer fewer.";
            else if (State.PlayerClan.Gold < 0 || State.PlayerClan.Gold > long.MaxValue - quote.Total)
                quote.Reason = "Your treasury can't take that much.";
            return quote;
        }

        /** Why these ordinary prisoners can't be ransomed here, and their total. */
        public TradeQuote QuotePrisonerRansom(string unitId, int count)
        {
            // Checks run in a fixed order: town, then the whole roster, then the chosen stack.
            // Price and funding are only computed for a request that passes all three.
            var quote = new TradeQuote { Reason = RansomTownReason() };
            if (!quote.Ok) return quote;
            quote.Reason = OrdinaryRansomRosterReason();
            if (!quote.Ok) return quote;
            quote.Reason = C.PrisonerStackReason(State.PlayerParty.Prisoners, unitId, count);
            if (!quote.Ok) return quote;
            return FundOrdinaryRansom(OrdinaryRansomPrice(unitId, count));
        }

        /** The full payment for every ordinary prisoner currently in the roster. */
        public TradeQuote QuoteAllPrisonerRansom()
        {
            var quote = new TradeQuote { Reason = RansomTownReason() };
            if (!quote.Ok) return quote;
            quote.Reason = OrdinaryRansomRosterReason();
            if (!quote.Ok) return quote;
            // Empty stacks are allowed but add nothing. At least one stack must hold a prisoner,
            // or there is nothing to sell.
            if (!State.PlayerParty.Prisoners.Stacks.Any(s => s.Total > 0))
            {
                quote.Reason = "You're not holding any ordinary prisoners.";
                return quote;
            }
            // Each stack is priced separately and the subtotals are summed, so rounding applies
            // per stack. One unpriceable stack fails the whole quote.
            foreach (var stack in State.PlayerParty.Prisoners.Stacks)
            {
                var sub = OrdinaryRansomPrice(stack.UnitId, stack.Total);
                if (!sub.Ok) { quote.Reason = sub.Reason; return quote; }
                // The addition is tested before it is made, because quote.Total + sub.Total could
                // overflow long.
                if (quote.Total > long.MaxValue - sub.Total)
                {
                    quote.Reason = "That ransom amount is too large.";
                    return quote;
                }
                quote.Total += sub.Total;
            }
            return FundOrdinaryRansom(quote);
        }

        /** Ransom ordinary prisoners in a town. The broker's gold pays for them. */
        public CommandResult RansomPrisoners(string unitId, int count)
        {
            // The quote is rebuilt at command time, so the checks see the current roster and
            // treasury.
            var quote = QuotePrisonerRansom(unitId, count);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            // Prisoners leave the roster before payment, and CommitOrdinaryRansom then pays
            // without re-checking anything.
            State.PlayerParty.Prisoners.Remove(unitId, count, false);
            return CommitOrdinaryRansom(quote.Total, count);
        }

        /** Ransom the WHOLE ordinary roster at a friendly town. */
        public CommandResult RansomAllOrdinaryPrisoners()
        {
            var quote = QuoteAllPrisonerRansom();
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            long released = 0;
            // ToList takes a snapshot, so removing stacks inside the loop does not change the
            // sequence being walked. released sums every stack's healthy and wounded count as a
            // long.
            foreach (var stack in State.PlayerParty.Prisoners.Stacks.ToList())
            {
                released += stack.Total;
                State.PlayerParty.Prisoners.Remove(stack.UnitId, stack.Total, false);
            }
            return CommitOrdinaryRansom(quote.Total, released);
        }

        /// <summary>
        /// Shared payout for both ordinary ransom commands: the town market loses the total and the
        /// player clan gains it through the ransom ledger. It assumes a passing quote at the same
        /// settlement, with the prisoners already removed.
        /// </summary>
        internal CommandResult CommitOrdinaryRansom(long total, long count)
        {
            var broker = C.CurrentSettlement();
            broker.Market.Gold -= total;
            var text = $"Ransomed {count} prisoners for {total} denars at {broker.Name}.";
            State.Transact(State.PlayerClan, total, LedgerAccount.Ransom, text);
            State.AddLog(LogCategory.Captivity, text, State.PlayerPartyId, broker.Id);
            C.TrainDiplomacyForRansom(count);
            // Roguery training is twice the count, capped at 60, so 12 prisoners give 24 and 40
            // prisoners give 60.
            C.TrainRoguery(Math.Min(60d, count * 2d));
            State.Touch();
            return CommandResult.Success(text);
        }

        /** Why this named prisoner can't be ransomed at all and the asking price, or defaults. */
        public TradeQuote HeroRansomQuote(string heroId, bool buyback, bool inDungeon = false)
        {
            // Named ransoms cost a fixed 300 whatever the hero, and the total stays 300 even when
            // a reason is returned.
            var quote = new TradeQuote { Total = 300, Reason = RansomTownReason() };
            if (!quote.Ok) return quote;
            var hero = State.Heroes.Get(heroId);
            // With buyback, the player's clan pays another captor clan for one of its own members;
            // otherwise the player holds the hero and the hero's home clan pays. Buyback only
            // needs intact custody records, while a sale uses the named-prisoner action check with
            // the dungeon flag.
            quote.Reason = buyback
                ? C.NamedCustodyIntegrityReason(heroId)
                : C.NamedPrisonerActionReason(heroId, inDungeon);
            if (!quote.Ok) return quote;
            if (hero.IsPlayer)
            {
                quote.Reason = "Your own captivity uses the release and escape controls.";
                return quote;
            }
            if (C.NamedCustodyReserved(hero))
            {
                quote.Reason = "Wait for the captor's fight to finish.";
                return quote;
            }
            var captor = C.HeroCaptorClan(hero);
            var home = State.Clans.Get(hero.ClanId);
            if (buyback && hero.ClanId != State.PlayerClanId)
            {
                quote.Reason = "You can only arrange the return of your own clan's people.";
                return quote;
            }
            // && binds tighter than ||, so this fails when there is no captor clan, or when a
            // buyback would be from the player's own clan.
            if (captor == null || buyback && captor.Id == State.PlayerClanId)
            {
                quote.Reason = "Your clan doesn't ransom from itself. Just release them.";
                return quote;
            }
            // For a sale, the player's clan must be the captor and the hero must belong to some
            // other clan that exists.
            if (!buyback && (captor.Id != State.PlayerClanId || home == null ||
                             home.Id == State.PlayerClanId))
            {
                quote.Reason = "A ransom needs another clan to pay.";
                return quote;
            }
            // Payer and payee follow the direction: in a buyback the player pays the captor, and
            // in a sale the home clan pays the player. Eliminated clans or negative treasuries
            // block either side, the payer needs the 300, and the payee's gold must not overflow
            // when it is added.
            var payer = buyback ? State.PlayerClan : home;
            var payee = buyback ? captor : State.PlayerClan;
            if (payer == null || payer.IsEliminated || payee == null || payee.IsEliminated ||
                payer.Gold < 0 || payee.Gold < 0)
                quote.Reason = "Both clans must have an available treasury.";
            else if (payer.Gold < quote.Total)
                quote.Reason = buyback ? "You can't afford it." : "Their clan can't afford it.";
            else if (payee.Gold > long.MaxValue - quote.Total)
                quote.Reason = "They can't take that much.";
            return quote;
        }

        /** A prisoner held by the player, ransomed back to their home clan. */
        public CommandResult RansomPrisonerHero(string heroId, bool inDungeon = false)
        {
            return CommitHeroRansom(heroId, false, inDungeon);
        }

        /** A clan member held by someone else is bought back and rejoins their home clan. */
        public CommandResult RansomClanHero(string heroId)
        {
            return CommitHeroRansom(heroId, true, false);
        }

        internal CommandResult CommitHeroRansom(string heroId, bool buyback, bool inDungeon)
        {
            // The full quote runs again here, so both public hero-ransom commands get every check
            // before any gold moves.
            var quote = HeroRansomQuote(heroId, buyback, inDungeon);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            var hero = State.Heroes.Get(heroId);
            var captor = C.HeroCaptorClan(hero);
            // Payer and payee are derived exactly as in the quote, so the clans that were checked
            // are the ones charged.
            var payer = buyback ? State.PlayerClan : State.Clans.Get(hero.ClanId);
            var payee = buyback ? captor : State.PlayerClan;
            var text = $"{payer.Name} paid {quote.Total} denars to {payee.Name} for {hero.Name}'s release.";
            // The same amount is debited and credited through the ransom ledger under one shared
            // message.
            State.Transact(payer, -quote.Total, LedgerAccount.Ransom, text);
            State.Transact(payee, quote.Total, LedgerAccount.Ransom, text);
            OutcomeCommitter.ReleaseHero(C, hero, "ransomed by " + payer.Name);
            // Only heroes the player sold are remembered; a bought-back clan member is not.
            if (!buyback) C.RememberHero(hero, "ransomed");
            State.AddLog(LogCategory.Captivity, text, hero.Id, payer.Id, payee.Id);
            C.TrainDiplomacy(40);
            State.Touch();
            return CommandResult.Success(text);
        }
    }
}
