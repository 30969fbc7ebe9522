/*
 * Runs a quest whose reward is troops of q.UnitId joining the player's party. Accept picks the
 * path. Paying ends the quest at once. Hunting spawns a bandit band and sets Stage to "hunt". Any
 * other approach sets Stage to "gather" for a goods delivery. OnVictory moves a hunt to "beaten".
 * While the player is at the giver, Stage builds the hand-over or collect prompt, and Choose
 * removes delivered goods. Both paying and Choose finish through Grant and EndQuest. The Stage
 * string is the shared state that Invalid and Places read.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        internal sealed partial class LegendQuest : QuestTemplate
        {
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (approach == "pay")
                {
                    // The giver's settlement must have a market, because the payment goes to that
                    // market. If PlayerPaysMarket returns false, the player cannot afford it and
                    // nothing is granted.
                    long cost = PayCost(q);
                    Settlement giver = c.State.Settlements.Get(q.TargetSettlementId);
                    if (giver == null || giver.Market == null)
                    {
                        return CommandResult.Fail("There is nobody to pay here.");
                    }
                    if (!c.PlayerPaysMarket(giver, cost, "Paid for " + q.Title))
                    {
                        return CommandResult.Fail("You cannot spare " + cost.ToString("N0") + " denars.");
                    }
                    // Grant runs before EndQuest so that its reward text can be passed on as the
                    // quest outcome.
                    string paid = Grant(c, q);
                    c.EndQuest(q, QuestStatus.Succeeded, paid, 0);
                    return CommandResult.Success(paid);
                }
                if (approach == "hunt")
                {
                    Settlement near = c.State.Settlements.Require(q.TargetSettlementId);
                    string[] names = { "Thieves", "Wreckers", "Bandits", "Cutthroats" };
                    // Both the band's name and its spawn draw from the QuestStream random stream.
                    // The name is one of the four words plus the settlement name, and the band
                    // size is q.Needed.
                    RandomStream rng = c.State.Random.Get(QuestStream);
                    Party band = c.SpawnQuestBand(near.Position, names[rng.Range(0, names.Length)] + " near " + near.Name, q.Needed, null, rng);
                    // When no band spawns, the quest's fields are left unchanged.
                    if (band == null)
                    {
                        return CommandResult.Fail("There are no bandits to be found.");
                    }
                    // OnVictory, Invalid, Places and Objectives use the stored id to follow the
                    // band.
                    q.TargetPartyId = band.Id;
                    q.TargetName = band.Name;
                    q.Stage = "hunt";
                    return CommandResult.Success(band.Name + " were last seen near " + near.Name + ".");
                }
                // Any approach other than "pay" or "hunt" falls through to a delivery of q.GoodId.
                q.Stage = "gather";
                return CommandResult.Success("");
            }

            /// <summary>
            /// Adds q.Quantity troops, then gives +5 relation to the notable giver. If there is no
            /// notable, it raises the clan relation for a hero giver instead. Finally it adds 2
            /// renown and logs the outcome. For example, a quantity of 3 with a unit named Archer
            /// gives "3 Archers joined your party.", and a quantity of 1 gives "1 Archer joined
            /// your party.".
            /// </summary>
            static string Grant(Campaign c, QuestState q)
            {
                UnitDef unit = c.UnitDef(q.UnitId);
                c.State.PlayerParty.Troops.Add(q.UnitId, q.Quantity, 0, 0);
                if (!string.IsNullOrEmpty(q.GiverNotableId))
                {
                    c.AdjustNotableRelation(q.GiverNotableId, 5, "you helped them");
                }
                else if (!string.IsNullOrEmpty(q.GiverHeroId))
                {
                    // The relation changes between the player's clan and the giver's clan, not
                    // with the hero alone.
                    c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 5);
                }
                c.State.PlayerClan.Renown += 2;
                string granted = q.Quantity + " " + (unit != null ? unit.Name : null) + (q.Quantity == 1 ? "" : "s") + " joined your party.";
                c.State.AddLog(LogCategory.Recruitment, q.Title + ": " + granted, new[] { q.TargetSettlementId });
                return granted;
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Only a hunt whose own target party was among the beaten parties advances, and it
                // moves to "beaten" so that Stage offers the collect prompt.
                if (q.Stage != "hunt" || !beaten.Contains(q.TargetPartyId))
                {
                    return "";
                }
                q.Stage = "beaten";
                return "The bandits are beaten: go back to " + q.GiverName + ".";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // Returns a non-empty message only during a hunt, once the target party is gone.
                // Otherwise it returns an empty string.
                if (q.Stage != "hunt" || !PartyGone(c.State.Parties.Get(q.TargetPartyId)))
                {
                    return "";
                }
                return "Somebody else dealt with the bandits first.";
            }

            bool AtGiver(QuestState q, QuestContext ctx)
            {
                // Quests from a lord need the player to be talking to the giver hero. All other
                // quests need the player at the target settlement.
                return q.Source == QuestSource.Lord ? ctx != null && ctx.TalkingTo != null && ctx.TalkingTo.Id == q.GiverHeroId : At(ctx, q.TargetSettlementId);
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Returns null away from the giver, and also in "hunt" or any other stage besides
                // "gather" and "beaten".
                if (!AtGiver(q, ctx))
                {
                    return null;
                }
                if (q.Stage == "gather")
                {
                    int aboard = c.CargoCount(c.State.PlayerParty, q.GoodId);
                    StoryPrompt hand = Prompt(q, q.GiverName, "", new[] { "Have you brought the " + GoodName(q.GoodId).ToLowerInvariant() + "?" });
                    // Shows any shortfall. For example, carrying 7 of 10 needed adds "You carry 7
                    // of 10.".
                    hand.Options.Add(Option("hand", "Hand over " + q.Needed + " " + GoodName(q.GoodId).ToLowerInvariant() + ".", aboard < q.Needed ? "You carry " + aboard + " of " + q.Needed + "." : "", ""));
                    hand.Options.Add(Option("close", "Not yet.", "", ""));
                    // The prompt is Optional only while the player carries fewer goods than
                    // needed.
                    hand.Optional = aboard < q.Needed;
                    return hand;
                }
                if (q.Stage == "beaten")
                {
                    StoryPrompt collect = Prompt(q, q.GiverName, "", new[] { "You did it! As we promised." });
                    collect.Options.Add(Option("collect", "Welcome them to your party.", "", ""));
                    return collect;
                }
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // "close" leaves the quest running. Every option except "close" ends it through
                // Grant.
                if (option == "close")
                {
                    return CommandResult.Success("");
                }
                if (option == "hand")
                {
                    Party party = c.State.PlayerParty;
                    // This is what remains after the hand-over. With 12 carried and 10 needed, 2
                    // stay. With exactly 10, the key is removed rather than stored as zero. With
                    // 8, the result is -2, which fails and removes nothing.
                    int owned = c.CargoCount(party, q.GoodId) - q.Needed;
                    if (owned < 0)
                    {
                        return CommandResult.Fail("You do not carry enough.");
                    }
                    if (owned == 0)
                    {
                        party.Cargo.Remove(q.GoodId);
                    }
                    else
                    {
                        party.Cargo[q.GoodId] = owned;
                    }
                }
                string outcome = Grant(c, q);
                c.EndQuest(q, QuestStatus.Succeeded, outcome, 0);
                return CommandResult.Success(outcome);
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                // Deliver, not Stage, chooses between delivery objectives and hunt objectives. The
                // final "go back" goal stays false because the quest ends at the giver.
                if (Deliver)
                {
                    List<QuestObjective> delivery = new List<QuestObjective>();
                    // The aboard count is capped at Needed. For example, 15 carried against 10
                    // needed reads "10 aboard".
                    delivery.Add(Goal("Carry " + q.Needed + " " + GoodName(q.GoodId).ToLowerInvariant() + " (" + Math.Min(q.Needed, c.CargoCount(c.State.PlayerParty, q.GoodId)) + " aboard)", c.CargoCount(c.State.PlayerParty, q.GoodId) >= q.Needed));
                    delivery.Add(Goal("Bring them to " + (q.Source == QuestSource.Lord ? q.GiverName : c.State.Settlements.Get(q.TargetSettlementId)?.Name), false));
                    return delivery;
                }
                return new List<QuestObjective>() { Goal("Beat the bandits" + c.KnownPartyWhereabouts(q.TargetPartyId), q.Stage == "beaten"), Goal("Go back to " + q.GiverName, false) };
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return q.Note;
            }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The band is listed only during a hunt and after the player has sighted it. The
                // giver's settlement is always yielded last.
                if (q.Stage == "hunt" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId))
                {
                    yield return q.TargetPartyId;
                }
                yield return q.TargetSettlementId;
            }
        }
    }
}
