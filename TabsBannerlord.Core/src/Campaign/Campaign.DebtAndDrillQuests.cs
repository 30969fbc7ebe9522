/*
 * Defines three notable quests as nested QuestTemplate subclasses, each moving a QuestState
 * through string stages set in Accept, Choose and Hourly. The debt quest holds a fee against one
 * settlement's market. It then sends the player to the debtor's settlement to take coin or goods,
 * or to promise payment, and finishes at the giver's settlement during the "carry" stage. The
 * drill quest either resolves at once, by moving troops or paying a drill master, or holds the
 * castle owner's reward while Hourly counts hours spent in the castle. The mortar quest lets
 * Accept choose between materials, masons' wages or a lent engineer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>A merchant guild lends a notable the money; the debt comes back too slowly.</summary>
        private sealed partial class DebtQuest : QuestTemplate
        {
            /// <summary>
            /// Builds the giver's pitch from the debtor's name, the debtor settlement's name and
            /// the owed sum stored in Needed. A missing settlement leaves the name blank through
            /// the null-conditional.
            /// </summary>
            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                var lines = new List<string>();
                lines.Add(q.TargetName + " of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name
                    + " owes the guild " + q.Needed + " denars. Owes it since the spring, and every letter comes back with excuses.");
                lines.Add("Go and collect it. Bring it here and a quarter is yours.");
                return lines;
            }

            /// <summary>
            /// Offers a single option. Its block text appears when the guild settlement's market
            /// holds less gold than the fee, using the same wording Accept returns when the escrow
            /// fails. A missing settlement or market counts as zero gold.
            /// </summary>
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var other = c.State.Settlements.Get(q.OtherSettlementId);
                return new List<StoryOption>
                {
                    Option("collect", "I'll collect it.",
                        (other?.Market?.Gold ?? 0) < q.Reward ? "The guild can't set aside your fee just now." : "",
                        "Go to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ", get the money (or goods) and bring it back. Your fee: " + q.Reward + " denars.")
                };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // Holds the fee against the guild settlement (OtherSettlementId), with no clan.
                // Require is used here, so that settlement must exist, whereas the offer text
                // tolerates a missing one.
                if (!c.HoldQuestEscrow(q, q.Reward, null, c.State.Settlements.Require(q.OtherSettlementId)))
                    return CommandResult.Fail("The guild can't set aside your fee just now.");
                // Stage "collect" is what Stage, Invalid and Choose test to show the debtor's
                // prompt and to route the first choice.
                q.Stage = "collect";
                return CommandResult.Success("Go to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".");
            }

            /// <summary>The most valuable good the notable has to spare.</summary>
            private static string BestGood(Campaign c, Settlement s)
            {
                // Picks the good whose whole stock is worth most, count times BasePrice, skipping
                // goods with no positive count or no trade-good entry; ties go to the
                // ordinal-smaller id. Example: 10 grain at 10 (worth 100) loses to 2 silver at 200
                // (worth 400). The product is widened to long so large stocks don't overflow. A
                // null market or stock, or nothing left, yields an empty string.
                return s.Market?.Stock?.Where(kv => kv.Value > 0 && global::TabsBannerlord.Core.Content.TradeGoods.Get(kv.Key) != null)
                    .OrderByDescending(kv => (long)kv.Value * global::TabsBannerlord.Core.Content.TradeGoods.Get(kv.Key).BasePrice).ThenBy(kv => kv.Key, System.StringComparer.Ordinal)
                    .Select(kv => kv.Key).FirstOrDefault() ?? "";
            }

            /// <summary>How much of the good is worth the debt (but never all of the notable's stock).</summary>
            private static int GoodsFor(Campaign c, Settlement s, string good, long debt)
            {
                // An empty id means BestGood found nothing, so no goods are owed.
                if (good.Length == 0) return 0;
                long price = global::TabsBannerlord.Core.Content.TradeGoods.Get(good).BasePrice;
                // The quantity is the debt divided by the base price and rounded up, then capped
                // by the notable's stock and raised to at least 1. Example: a debt of 300 at price
                // 40 gives ceil(7.5) = 8; with 5 in stock, 5 are taken. The price is floored at 1
                // so the division never divides by zero.
                return Math.Max(1, Math.Min(c.MarketStock(s, good), (int)Math.Ceiling(debt / (double)Math.Max(1L, price))));
            }

            public override void Daily(Campaign c, QuestState q)
            {
                // Applies only after coin or goods were collected (not on the forgive path) and
                // once the deadline minute has passed. The check repeats on each Daily call, so
                // the −12 is applied again on every call while this holds.
                if (q.Stage == "carry" && q.Approach != "paid" && q.DeadlineMinute <= c.State.Clock.Minute)
                    c.AdjustNotableRelation(q.GiverNotableId, -12, "you kept the guild's money");
            }

            /// <summary>The debtor disappears on the way.</summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                // While collecting, compares the settlement's current notable with the stored
                // TargetName. A different or missing notable produces this message; otherwise the
                // empty string is returned.
                return q.Stage == "collect" && c.SettlementNotable(q.TargetSettlementId)?.Name != q.TargetName
                    ? q.TargetName + " is gone, and the debt with them." : "";
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // First visit, at the debtor's settlement while collecting. ctx.Here is treated as
                // the debtor settlement because this branch is only entered when At matches the
                // target id.
                if (q.Stage == "collect" && At(ctx, q.TargetSettlementId))
                {
                    var debtor = ctx.Here;
                    var good = BestGood(c, debtor);
                    int goods = GoodsFor(c, debtor, good, q.Needed);
                    // Free cargo room counted in units of the chosen good: (capacity − current
                    // weight) / unit weight, rounded down. The unit weight is floored at 0.1 and
                    // defaults to 1.0 when the good has no entry. Example: capacity 100, load 70
                    // and weight 5 give 6.
                    int spare = (int)Math.Floor((c.CargoCapacity(c.State.PlayerParty) - c.CargoWeight(c.State.PlayerParty)) / Math.Max(0.1, global::TabsBannerlord.Core.Content.TradeGoods.Get(good)?.Weight ?? 1.0));
                    var prompt = Prompt(q, q.TargetName, "", new[] { "Ah. The guild. Yes. About that money...", "Times are hard, you understand. Very hard." });
                    // Demand is blocked when the debtor's market holds less gold than the whole
                    // debt; there is no partial payment.
                    prompt.Options.Add(Option("demand", "Pay what you owe. All " + q.Needed + " denars.", debtor.Market.Gold < q.Needed ? q.TargetName + " truly cannot pay just now." : "", "You carry the money back to the guild. " + q.TargetName + " will resent it (relation −8)."));
                    // Goods is blocked when no good was found, or when the computed quantity
                    // exceeds the free cargo room.
                    prompt.Options.Add(Option("goods", "Pay in goods, then: " + goods + " " + GoodName(good) + ".",
                        good.Length == 0 ? "They have nothing worth taking." : spare < goods ? "You have no room for " + goods + " " + GoodName(good) + "." : "",
                        "Carry the goods back; the guild will take them."));
                    // Forgive has no block text; the player's gold is only checked at hand-over.
                    prompt.Options.Add(Option("forgive", "Keep it. I'll settle the debt with the guild myself.", "",
                        q.TargetName + " will be grateful (relation +12); you pay " + q.Needed + " denars when you hand it over."));
                    // Close makes Choose return at once without changing the stage.
                    prompt.Options.Add(Option("close", "I'll come back.", "", ""));
                    return prompt;
                }
                // Second visit, back at the guild settlement with the debt in hand.
                if (q.Stage == "carry" && At(ctx, q.OtherSettlementId))
                {
                    bool goodsApproach = q.Approach == "goods";
                    bool paid = q.Approach == "paid";
                    // Coin and forgive both hand over Needed denars; goods hands over the recorded
                    // quantity of the recorded good.
                    string part = goodsApproach ? q.Quantity + " " + GoodName(q.GoodId) : q.Needed + " denars";
                    // The block reason checks the same thing Choose requires: enough of the good
                    // in cargo, or enough clan gold.
                    string reason = goodsApproach ? (c.CargoCount(c.State.PlayerParty, q.GoodId) < q.Quantity ? "You no longer carry the " + GoodName(q.GoodId) + "." : "")
                        : (c.State.PlayerClan.Gold < q.Needed ? "You no longer have the " + q.Needed + " denars." : "");
                    var prompt = Prompt(q, q.GiverName, "", new[] { "Well? Did " + q.TargetName + " pay?" });
                    prompt.Options.Add(Option("hand", "Hand over the " + part + "." + (paid ? " (your own money)" : ""), reason,
                        "Your fee: " + q.Reward + " denars."));
                    return prompt;
                }
                return null;
            }

            /// <summary>
            /// Routes by stage. In "collect" the option decides how the debt is taken, and the
            /// quest moves to "carry". Any other stage is treated as the hand-over.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") return CommandResult.Success("");
                var debtor = c.State.Settlements.Require(q.TargetSettlementId);
                var guild = c.State.Settlements.Require(q.OtherSettlementId);
                // The relation change goes to the settlement's current notable by id, which is
                // null when there is none.
                string debtorId = c.SettlementNotable(debtor.Id)?.Id;
                if (q.Stage == "collect")
                {
                    if (option == "demand")
                    {
                        // Checked again here because the debtor's gold may have changed since the
                        // prompt was built.
                        if (debtor.Market.Gold < q.Needed)
                            return CommandResult.Fail(q.TargetName + " cannot pay just now.");
                        // Gold moves from the debtor's market to the player clan under the quest
                        // account, so the clan must pay it out again at hand-over.
                        debtor.Market.Gold -= q.Needed;
                        c.State.Transact(c.State.PlayerClan, q.Needed, LedgerAccount.Quest, "The guild's debt, collected at " + debtor.Name + " (to hand over)");
                        c.AdjustNotableRelation(debtorId, -8, "you collected the guild's debt");
                        q.Approach = "coin";
                        QuestLog(c, q, "You collected " + q.Needed + " denars from " + q.TargetName + ".");
                    }
                    else if (option == "goods")
                    {
                        // Recomputed from the current stock, so the quantity can differ from the
                        // figure shown in the prompt.
                        var good = BestGood(c, debtor);
                        int goods = GoodsFor(c, debtor, good, q.Needed);
                        if (good.Length == 0) return CommandResult.Fail("They have nothing worth taking.");
                        // Takes the goods from the notable's market. The entry may drop to zero
                        // and stays in the dictionary; BestGood skips it after that.
                        debtor.Market.Stock[good] = c.MarketStock(debtor, good) - goods;
                        // Adds to any cargo of that good already carried.
                        c.State.PlayerParty.Cargo[good] = c.CargoCount(c.State.PlayerParty, good) + goods;
                        c.AdjustNotableRelation(debtorId, -2, "you took goods for the guild's debt");
                        q.Approach = "goods";
                        // Saves the good and the quantity so the hand-over checks and removes
                        // exactly what was taken.
                        q.GoodId = good; q.Quantity = goods;
                        QuestLog(c, q, "You took " + goods + " " + GoodName(good) + " from " + q.TargetName + " in place of the debt.");
                    }
                    else
                    {
                        // Settle it themselves.
                        c.AdjustNotableRelation(debtorId, HideoutGangMin, "you settled their debt");
                        // Any option other than demand and goods ends up here. Approach "paid"
                        // records that nothing was taken, so at hand-over Needed comes from the
                        // clan's own gold.
                        q.Approach = "paid";
                        QuestLog(c, q, "You forgave " + q.TargetName + "'s debt and will settle it yourself.");
                    }
                    // Every successful collect option ends in "carry", and StageMinute records
                    // when that happened.
                    q.Stage = "carry";
                    q.StageMinute = c.State.Clock.Minute;
                    return CommandResult.Success("Take it back to " + guild.Name + ".");
                }
                // Hand-over on the goods path: the cargo must still hold the recorded quantity.
                if (q.Approach == "goods")
                {
                    if (c.CargoCount(c.State.PlayerParty, q.GoodId) < q.Quantity) return CommandResult.Fail("You've lost the goods.");
                    int left = c.CargoCount(c.State.PlayerParty, q.GoodId) - q.Quantity;
                    // Removes the cargo entry when it reaches zero rather than leaving a zero
                    // count.
                    if (left == 0) c.State.PlayerParty.Cargo.Remove(q.GoodId); else c.State.PlayerParty.Cargo[q.GoodId] = left;
                    int gs = c.MarketStock(guild, q.GoodId);
                    // The guild's stock rises by the quantity but is capped at MarketStockLimit;
                    // anything above the cap is dropped.
                    guild.Market.Stock[q.GoodId] = Math.Min(MarketStockLimit, gs + q.Quantity);
                }
                else
                {
                    // Coin and forgive both pay Needed from clan gold into the guild market. For
                    // coin this passes on the money collected earlier; for forgive it is the
                    // player's own.
                    if (c.State.PlayerClan.Gold < q.Needed) return CommandResult.Fail("You haven't got the money any more.");
                    c.State.Transact(c.State.PlayerClan, -q.Needed, LedgerAccount.Quest, "The guild's debt, handed over at " + guild.Name);
                    guild.Market.Gold += q.Needed;
                }
                // Paying the debt yourself earns more: relation +10 and 1 renown, against +6
                // otherwise. Every approach gives 30 trade experience.
                c.AdjustNotableRelation(q.GiverNotableId, q.Approach == "paid" ? 10 : 6, "you settled the guild's debt");
                if (q.Approach == "paid") c.State.PlayerClan.Renown += 1;
                c.GrantSkillExperience(c.State.PlayerHero, "trade", 30, true);
                // The closing text names the approach that was taken.
                c.EndQuest(q, QuestStatus.Succeeded, q.Approach == "paid"
                    ? "You paid " + q.TargetName + "'s debt to the guild yourself."
                    : (q.Approach == "goods"
                        ? "You brought the guild goods in place of " + q.TargetName + "'s debt."
                        : "You collected " + q.TargetName + "'s debt for the guild."), 0);
                return CommandResult.Success("Your fee: " + q.Reward + " denars.");
            }

            /// <summary>
            /// The first objective is ticked once the quest reaches "carry".
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                return new List<QuestObjective>
                {
                    Goal("Collect the debt from " + q.TargetName + " in " + c.State.Settlements.Get(q.TargetSettlementId)?.Name, q.Stage == "carry"),
                    Goal("Hand it over in " + c.State.Settlements.Get(q.OtherSettlementId)?.Name)
                };
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return q.TargetName + " owes the guild " + q.Needed + " denars.";
            }

            /// <summary>
            /// Yields a single place: the debtor while collecting, the guild while carrying.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                yield return q.Stage == "carry" ? q.OtherSettlementId : q.TargetSettlementId;
            }
        }

        /// <summary>
        /// A castle's levy is raw: the notable wants seasoned troops, a drill,
        /// or a drill master paid for by the player.
        /// </summary>
        private sealed class DrillQuest : QuestTemplate
        {
            /// <summary>
            /// Number of tier-2-or-better men the troops option hands over.
            /// </summary>
            private const int Troops = 6;
            /// <summary>
            /// Hours the player must spend in the castle; TryOffer stores this in Needed.
            /// </summary>
            private const int DrillHours = 48;
            /// <summary>
            /// Drill master's fee, paid by the player.
            /// </summary>
            private const long DrillMaster = 250;

            public override string Id { get { return "notable.drill"; } }
            public override QuestSource Source => QuestSource.Notable;
            public override string[] GiverKinds => new[] { "castle" };
            public override int Days { get { return 7; } }
            public override string DelegateSkill => "leadership";
            public override int DelegateDays => 4;
            public override double DelegateDifficulty => 40;
            /// <summary>
            /// Returns the clan's name with a refusal when the target clan holds less gold than the
            /// reward.
            /// </summary>
            public override string DelegateEscrowReason(Campaign c, QuestState q) => (c.State.Clans.Get(q.TargetClanId)?.Gold ?? 0) >= q.Reward ? "" : c.State.Clans.Get(q.TargetClanId)?.Name + " cannot pay just now.";
            /// <summary>
            /// Holds the reward from the target clan, which is the castle owner.
            /// </summary>
            public override bool DelegateEscrow(Campaign c, QuestState q) => c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.TargetClanId));
            public override void DelegatedSuccess(Campaign c, QuestState q, Hero companion)
            {
                // After the base success handling, the castle's militia grows by 8, the same as
                // the drill master option.
                base.DelegatedSuccess(c, q, companion);
                var castle = c.State.Settlements.Get(q.TargetSettlementId);
                if (castle != null) castle.Militia += 8;
            }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var castle = giver.Settlement;
                var owner = c.State.Clans.Get(castle.OwnerClanId);
                // Offered only for castles owned by a clan that is not a bandit clan, not
                // eliminated, not the player's, and has at least 400 gold.
                if (owner == null || owner.IsBandit || owner.IsEliminated || owner.Id == c.State.PlayerClanId || owner.Gold < 400) return null;
                // The reward of 200 is the drill fee; Needed holds the drill hours that Hourly
                // counts up to.
                return new QuestState
                {
                    Title = "Drill the levy of " + castle.Name,
                    TargetSettlementId = castle.Id, TargetClanId = owner.Id,
                    Reward = 200, Needed = DrillHours
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "Look at them. The levy of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ". Half of them hold the spear by the pointy end.",
                    "If anyone comes over that hill, we are done for. I need real soldiers, or someone who can make soldiers of these."
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                // Each option's block text matches a check in Accept: spare tier-2 troops, the
                // owner's gold for the held fee, or the player's gold for the drill master.
                var owner = c.State.Clans.Get(q.TargetClanId);
                return new List<StoryOption>
                {
                    Option("troops", "Take " + Troops + " of my seasoned troops (tier 2 or better).",
                        c.HandableTroops(2) < Troops ? "You need " + Troops + " healthy troops of tier 2 or better to spare." : "",
                        "Settled at once. They join the garrison; " + (owner != null ? owner.Name : null) + " pays for them."),
                    Option("drill", "I'll drill them myself, for two days.",
                        (owner != null ? owner.Gold : 0L) < q.Reward ? (owner != null ? owner.Name : null) + " cannot pay just now." : "",
                        "Stay (wait) in the castle for " + DrillHours + " hours. The militia grows; " + q.Reward + " denars from " + (owner != null ? owner.Name : null) + "."),
                    Option("pay", "Hire them a proper drill master. (" + DrillMaster + " denars)",
                        c.State.PlayerClan.Gold < DrillMaster ? "You cannot spare " + DrillMaster + " denars." : "",
                        "Settled at once. The militia grows a little.")
                };
            }

            /// <summary>Troops are bought the way the player's own purchases are: the unit table's price, marked up a little.</summary>
            private long Price(Campaign c, List<string> units)
            {
                // Sums each unit's RecruitCost, using 20 when the unit is unknown, multiplies by
                // 1.5 and applies Round10. Example: six units costing 20 give 120 × 1.5 = 180.
                return Round10(units.Sum(u => c.UnitDef(u)?.RecruitCost ?? 20) * 1.5);
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                var castle = c.State.Settlements.Require(q.TargetSettlementId);
                var owner = c.State.Clans.Get(q.TargetClanId);
                if (approach == "troops")
                {
                    if (c.HandableTroops(2) < Troops)
                        return CommandResult.Fail("You need " + Troops + " healthy troops of tier 2 or better to spare.");
                    // Lists the healthy men of tier 2 or more, lowest tier first and then by unit
                    // id, one entry per man, and takes six. The list only sets the price;
                    // TakeTroops does the moving.
                    var taken = c.State.PlayerParty.Troops.Stacks.Where(s => (c.UnitDef(s.UnitId)?.Tier ?? 1) >= 2)
                        .OrderBy(s => c.UnitDef(s.UnitId)?.Tier ?? 1).ThenBy(s => s.UnitId, System.StringComparer.Ordinal)
                        .SelectMany(s => Enumerable.Repeat(s.UnitId, s.Healthy)).Take(Troops).ToList();
                    // The owner pays the unit prices, as everyone else does.
                    long price = Math.Min(Price(c, taken), owner?.Gold ?? 0);
                    // TakeTroops moves the men into the garrison, and the reported count comes
                    // from what it returns.
                    var moved = c.TakeTroops(Troops, 2, castle.Garrison);
                    // The price was capped at the owner's gold, so a poorer owner pays less; at
                    // zero no money changes hands.
                    if (price > 0)
                    {
                        // The owner pays under Recruitment, and the same sum reaches the player
                        // clan under Quest.
                        c.State.Transact(owner, -price, LedgerAccount.Recruitment, "Troops for " + castle.Name);
                        c.State.Transact(c.State.PlayerClan, price, LedgerAccount.Quest, "Troops for " + castle.Name);
                    }
                    c.AdjustNotableRelation(q.GiverNotableId, 8, "you gave the castle real soldiers");
                    // Reward is overwritten with the price actually paid.
                    q.Reward = price;
                    c.EndQuest(q, QuestStatus.Succeeded, moved.Count + " of your troops joined the garrison of " + castle.Name + " for " + price + " denars.", 0);
                    return CommandResult.Success(moved.Count + " troops joined the garrison.");
                }
                if (approach == "pay")
                {
                    // If PlayerPaysMarket fails, nothing else is changed.
                    if (!c.PlayerPaysMarket(castle, DrillMaster, "A drill master for " + castle.Name))
                        return CommandResult.Fail("You cannot spare " + DrillMaster + " denars.");
                    castle.Militia += 8;
                    c.AdjustNotableRelation(q.GiverNotableId, 5, "you hired a drill master");
                    // Reward is zero because the player paid instead of being paid.
                    q.Reward = 0;
                    c.EndQuest(q, QuestStatus.Succeeded, "A drill master you paid for is licking the levy of " + castle.Name + " into shape.", 0);
                    return CommandResult.Success("A drill master is hired.");
                }
                // Any other approach, including "drill", holds the reward from the owner and
                // starts the drill stage.
                if (!c.HoldQuestEscrow(q, q.Reward, owner))
                    return CommandResult.Fail((owner?.Name) + " cannot pay just now.");
                q.Stage = "drill";
                return CommandResult.Success("Wait in " + castle.Name + " for two days to drill the levy.");
            }

            public override void Hourly(Campaign c, QuestState q)
            {
                if (q.Stage != "drill") return;
                var party = c.State.PlayerParty;
                // Hours count only while the party is inside the target castle. The counter is not
                // reset on leaving, so the 48 hours need not be in one stay.
                if (party == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != q.TargetSettlementId) return;
                q.Hours++;
                // Reaching Needed moves the quest to "drilled", the stage that Stage waits for.
                if (q.Hours >= q.Needed)
                {
                    q.Stage = "drilled";
                    QuestLog(c, q, "Two days of drill: the levy can now hold a spear the right way round.");
                }
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The prompt appears only after drilling, and only at the castle.
                if (q.Stage != "drilled" || !At(ctx, q.TargetSettlementId)) return null;
                var prompt = Prompt(q, q.GiverName, "", new[] { "I watched them this morning. They marched in step! Mostly. Thank you, " + c.PlayerFirstName + "." });
                prompt.Options.Add(Option("collect", "Glad to help. (" + q.Reward + " denars)", "", ""));
                return prompt;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // Only the "collect" option is ever offered, so the option is not checked.
                var castle = c.State.Settlements.Require(q.TargetSettlementId);
                castle.Militia += HideoutGangMin;
                // Drilling gives 80 leadership experience and relation +10.
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 80, true);
                c.AdjustNotableRelation(q.GiverNotableId, 10, "you drilled the levy");
                c.EndQuest(q, QuestStatus.Succeeded, "You drilled the levy of " + castle.Name + ".", 0);
                return CommandResult.Success("Reward: " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                var castle = c.State.Settlements.Get(q.TargetSettlementId);
                // The hour counter is clamped to Needed in the objective text.
                return new List<QuestObjective>
                {
                    Goal("Drill the levy: stay in " + castle?.Name + " (" + Math.Min(q.Hours, q.Needed) + " / " + q.Needed + " hours)", q.Stage == "drilled"),
                    Goal("Report to " + q.GiverName)
                };
            }
            public override string Summary(Campaign c, QuestState q) { return "The levy of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " needs drilling."; }
            public override IEnumerable<string> Places(Campaign c, QuestState q) { yield return q.TargetSettlementId; }
        }

        /// <summary>A castle's walls crack; the notable needs material, money, or an engineer who knows what a wall is for.</summary>
        private sealed partial class MortarQuest : QuestTemplate
        {
            /// <summary>
            /// Quantities of timber and of clay the bring option asks for.
            /// </summary>
            private const int Timber = 4;
            private const int Clay = 4;
            /// <summary>
            /// Supervision hours; TryOffer stores this in Needed.
            /// </summary>
            private const int EngineerHours = 24;
            /// <summary>
            /// Minimum Engineering a party hero needs to supervise.
            /// </summary>
            private const int EngineerSkill = 40;
            /// <summary>
            /// Wages the player pays for the masons option.
            /// </summary>
            private const long Masons = 450;

            public override string Id { get { return "notable.mortar"; } }
            public override QuestSource Source => QuestSource.Notable;
            public override string[] GiverKinds => new[] { "castle" };
            public override int Days { get { return HideoutGangMin; } }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var castle = giver.Settlement;
                var owner = c.State.Clans.Get(castle.OwnerClanId);
                // Same owner conditions as the drill quest.
                if (owner == null || owner.IsBandit || owner.IsEliminated || owner.Id == c.State.PlayerClanId || owner.Gold < 400) return null;
                return new QuestState
                {
                    Title = "Mortar and stone for " + castle.Name,
                    TargetSettlementId = castle.Id, TargetClanId = owner.Id,
                    Reward = NamedHeroRansomPrice, Needed = EngineerHours
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "The east wall has a crack you could post a goat through. Somebody already did, last week. Twice.",
                    "I need timber and clay for the masons, or the masons' wages, or someone who knows one end of a trowel from the other."
                };
            }

            /// <summary>The party's best engineer, if anyone in it is one.</summary>
            private Hero Engineer(Campaign c)
            {
                // No party means no engineer.
                var party = c.State.PlayerParty;
                if (party == null) return null;
                // Among the party's heroes, keeps the active ones with at least EngineerSkill
                // Engineering and picks the highest, with ties broken by ordinal id. Returns null
                // when none qualify.
                return party.Troops.Heroes.Select(id => c.State.Heroes.Get(id))
                    .Where(h => h != null && h.State == HeroState.Active && h.Skill("engineering") >= EngineerSkill)
                    .OrderByDescending(h => h.Skill("engineering")).ThenBy(h => h.Id, System.StringComparer.Ordinal).FirstOrDefault();
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var owner = c.State.Clans.Get(q.TargetClanId);
                var engineer = Engineer(c);
                // One owner-gold message is reused by the bring and engineer options.
                string owed = (owner != null ? owner.Gold : 0L) < q.Reward ? (owner != null ? owner.Name : null) + " cannot pay just now." : "";
                return new List<StoryOption>
                {
                    Option("bring", "I'll bring you " + Timber + " timber and " + Clay + " clay.", owed,
                        "Buy or bring them here. " + q.Reward + " denars from " + (owner != null ? owner.Name : null) + "."),
                    Option("masons", "Pay the masons yourselves; here's the money. (" + Masons + " denars)",
                        c.State.PlayerClan.Gold < Masons ? "You cannot spare " + Masons + " denars." : "",
                        "Settled at once. The walls are safer."),
                    Option("engineer", engineer == null ? "Lend an engineer for a day." : "Lend " + engineer.Name + " to supervise the repairs for a day.",
                        engineer == null ? "Nobody in your party has " + EngineerSkill + " Engineering." : owed,
                        "Stay (wait) in the castle for " + EngineerHours + " hours. Engineering training; " + Round10(q.Reward * 2 / 3.0) + " denars.")
                };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                var castle = c.State.Settlements.Require(q.TargetSettlementId);
                var owner = c.State.Clans.Get(q.TargetClanId);
                if (approach == "masons")
                {
                    if (!c.PlayerPaysMarket(castle, Masons, "Masons for " + castle.Name))
                        return CommandResult.Fail("You cannot spare " + Masons + " denars.");
                    // Security rises by 5 and is clamped through Clamp100.
                    castle.Security = Clamp100(castle.Security + 5);
                    c.AdjustNotableRelation(q.GiverNotableId, 6, "you paid the masons");
                    // Reward is zero because the player paid the masons.
                    q.Reward = 0;
                    c.EndQuest(q, QuestStatus.Succeeded, "The masons of " + castle.Name + " are at work, paid by you.", 0);
                    return CommandResult.Success("The masons are paid.");
                }
                if (approach == "engineer")
                {
                    var engineer = Engineer(c);
                    if (engineer == null) return CommandResult.Fail("Nobody in your party has " + EngineerSkill + " Engineering.");
                    // The engineer's fee is two-thirds of the reward, put through Round10.
                    // Example: a reward of 300 gives 200.
                    if (!c.HoldQuestEscrow(q, Round10(q.Reward * 2 / 3.0), owner))
                        return CommandResult.Fail((owner?.Name) + " cannot pay just now.");
                    // Stores the chosen engineer as the target hero, which ties the supervision to
                    // that hero.
                    q.TargetHeroId = engineer.Id; q.TargetName = engineer.Name;
                    q.Stage = "supervise";
                    return CommandResult.Success("Wait in " + castle.Name + " for a day while " + engineer.Name + " supervises.");
                }
                // Any other approach, including "bring", holds the full reward from the owner and
                // starts "bring".
                if (!c.HoldQuestEscrow(q, q.Reward, owner))
                    return CommandResult.Fail((owner?.Name) + " cannot pay just now.");
                q.Stage = "bring";
                return CommandResult.Success("Bring " + Timber + " timber and " + Clay + " clay to " + castle.Name + ".");
            }
        }
    }
}
