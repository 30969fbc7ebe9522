/*
 * Defines the template contract that every story request implements, plus three story chains:
 * mending walls, a stolen heirloom sword, and a feud between villages. A template builds a
 * QuestState in TryOffer, presents it with OfferLines and OfferOptions, and starts it in Accept.
 * From then on the string in QuestState.Stage decides which prompt Stage returns and what Choose
 * does with the player's pick. Hourly, OnVictory and Invalid move or end a quest from outside the
 * dialogue. All progress lives on the QuestState and in campaign state, so the templates
 * themselves hold no per-quest data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Map;
using TabsBannerlord.Core.State;
using static System.Math;
using static TabsBannerlord.Core.Campaign.Campaign;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Story requests: mending walls, the robbed grave of The Heirloom Blade, and Bad Blood.</summary>
    public sealed partial class Campaign
    {
        /// <summary>
        /// Bundles who is offering a quest: the hero or notable, their settlement, and identifying
        /// strings that TryOffer can read.
        /// </summary>
        internal sealed class QuestGiver
        {
            public Hero Hero;
            public NotableState Notable;
            public Settlement Settlement;
            public string Id = "";
            public string Kind = "";
            public string Name = "";
        }

        /// <summary>
        /// Where the player stands when a prompt is built or an option chosen: the hero spoken to,
        /// the settlement, or a discovery site. Any of these may be null, so template code checks
        /// before use.
        /// </summary>
        internal sealed class QuestContext
        {
            public Hero TalkingTo;
            public Settlement Here;
            public DiscoverySite Site;
        }

 /// <summary>
 /// Base for all quest kinds. The campaign calls TryOffer first, then OfferLines and OfferOptions,
 /// then Accept with the chosen option id as the approach. Stage and Choose drive the later
 /// dialogue, and the hooks below let the quest react to time, battles and raids.
 /// </summary>
 internal abstract class QuestTemplate
        {
            public abstract string Id { get; }
            public abstract QuestSource Source { get; }
            public abstract string[] GiverKinds { get; }
            /// <summary>
            /// Length of the quest in days, as declared by each template (30 for the heirloom
            /// story, 20 for the feud).
            /// </summary>
            public abstract int Days { get; }

            /// <summary>Builds the quest, or returns null when this giver has nothing to ask.</summary>
            public abstract QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng);

            public abstract List<string> OfferLines(Campaign c, QuestState q);
            public abstract List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx);
            public abstract CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx);
            public abstract List<QuestObjective> Objectives(Campaign c, QuestState q);

            // Stages: null when the quest is ready to resolve the normal way, at its home.
            public virtual StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx) { return null; }
            /// <summary>
            /// The default refuses every option, so only staged templates that override this ever
            /// accept a choice.
            /// </summary>
            public virtual CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx) { return CommandResult.Fail("Nothing to decide here."); }
            public virtual string Summary(Campaign c, QuestState q) { return q.Note; }
            /// <summary>
            /// The default marks only the giver's settlement. Templates whose work happens
            /// elsewhere override this.
            /// </summary>
            public virtual IEnumerable<string> Places(Campaign c, QuestState q) { yield return q.GiverSettlementId; }
            public virtual void Daily(Campaign c, QuestState q) { }

            /// <summary>Extra per-hour bookkeeping for staged quests. May advance, complete, or end the quest.</summary>
            public virtual void Hourly(Campaign c, QuestState q) { }

            /// <summary>
            /// Returns a message for the player, or an empty string when the battle did not concern
            /// this quest.
            /// </summary>
            public virtual string OnVictory(Campaign c, QuestState q, HashSet<string> beaten) { return ""; }
            public virtual string OnDefeat(Campaign c, QuestState q) { return ""; }
            public virtual void OnRaid(Campaign c, QuestState q, Settlement village) { }
            /// <summary>
            /// An empty string means the quest still stands. Any other text is a reason the quest
            /// can no longer go on.
            /// </summary>
            public virtual string Invalid(Campaign c, QuestState q) { return ""; }

            /// <summary>
            /// Defaults for handing the quest to a companion. Subclasses override these to set the
            /// skill, troops, duration and difficulty.
            /// </summary>
            public virtual string DelegateSkill => null;
            public virtual int DelegateTroops => 0;
            public virtual int DelegateDays => 5;
            public virtual double DelegateDifficulty => 60;

 // How to accept this quest as a playerless contract, for a companion to carry out. Default:
            // the reward is held from the giver's clan, or from the giver settlement's market.
            public virtual string DelegateEscrowReason(Campaign c, QuestState q)
            {
                // A quest with no reward needs no escrow, so nothing can block delegation.
                if (q.Reward <= 0) return "";
                // A quest from a lord is paid from the giver's clan treasury. A missing clan
                // counts as zero gold, so the check fails with a message.
                if (!string.IsNullOrEmpty(q.GiverHeroId))
                    return (c.State.Clans.Get(q.GiverClanId)?.Gold ?? 0) >= q.Reward ? "" : q.GiverName + " cannot pay just now.";
                // With no giver hero, the giver settlement's market must hold the whole reward.
                // The fallback name covers a settlement that no longer exists.
                var settlement = c.State.Settlements.Get(q.GiverSettlementId);
                if ((settlement?.Market?.Gold ?? 0) >= q.Reward) return "";
                return (settlement?.Name ?? q.GiverName) + " cannot raise the reward just now.";
            }
            /// <summary>
            /// Mirrors DelegateEscrowReason: the same source pays, and the result of
            /// HoldQuestEscrow is passed back unchanged.
            /// </summary>
            public virtual bool DelegateEscrow(Campaign c, QuestState q)
            {
                if (q.Reward <= 0) return true;
                if (!string.IsNullOrEmpty(q.GiverHeroId))
                    return c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null);
                return c.HoldQuestEscrow(q, q.Reward, null, c.State.Settlements.Get(q.GiverSettlementId));
            }
            /// <summary>
            /// A notable giver gains 5 relation. Only when there is no notable does the giver's
            /// clan gain 4 toward the player clan. The player clan gains 1 renown in every case.
            /// </summary>
            public virtual void DelegatedSuccess(Campaign c, QuestState q, Hero companion)
            {
                if (!string.IsNullOrEmpty(q.GiverNotableId)) c.AdjustNotableRelation(q.GiverNotableId, +5, companion.Name + " saw to their trouble");
                else if (!string.IsNullOrEmpty(q.GiverHeroId)) c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, +4);
                c.State.PlayerClan.Renown += 1;
            }

            /// <summary>
            /// Null reason or hint becomes an empty string, so callers can test options for
            /// emptiness without null checks.
            /// </summary>
            protected static StoryOption Option(string id, string text, string reason = "", string hint = "")
                => new StoryOption { Id = id, Text = text, Reason = reason ?? "", Hint = hint ?? "" };

            protected static StoryPrompt Prompt(QuestState q, string speaker, string role, params string[] lines)
            {
                var p = new StoryPrompt { Speaker = speaker, SpeakerRole = role };
                // Empty or null lines are dropped, so callers can pass optional lines inline
                // without gaps in the dialogue.
                p.Lines.AddRange(lines.Where(l => !string.IsNullOrEmpty(l)));
                return p;
            }

            protected static QuestObjective Goal(string text, bool done) => new QuestObjective { Text = text, Done = done };

            /// <summary>
            /// True only when the player is inside the given settlement. A null context or an
            /// open-map position gives false.
            /// </summary>
            protected static bool At(QuestContext ctx, string settlementId) => ctx?.Here != null && ctx.Here.Id == settlementId;

            /// <summary>
            /// Falls back to the raw good id when the trade goods table has no entry.
            /// </summary>
            protected static string GoodName(string goodId) => TradeGoods.Get(goodId)?.Name ?? goodId;
        }

        // ---- The mortar story quest ----
        private sealed partial class MortarQuest : QuestTemplate
        {
            /// <summary>
            /// Counts supervision time. Each hour adds one only while the quest is in the
            /// "supervise" stage, the player party is inside the target settlement, and the
            /// engineer is an active member of that party. Hours already counted stay when the
            /// party leaves.
            /// </summary>
            public override void Hourly(Campaign c, QuestState q)
            {
                if (q.Stage != "supervise") return;
                var party = c.State.PlayerParty;
                if (party == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != q.TargetSettlementId) return;
                var engineer = c.State.Heroes.Get(q.TargetHeroId);
                if (engineer == null || engineer.PartyId != party.Id || engineer.State != HeroState.Active) return;
                q.Hours++;
                // With Needed at 12, the twelfth qualifying hour moves the stage to "mended", and
                // the mended prompt appears on the next visit.
                if (q.Hours >= q.Needed)
                {
                    q.Stage = "mended";
                    QuestLog(c, q, engineer.Name + " finished supervising the repairs.");
                }
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Both stages are handled only in the target settlement. Elsewhere the quest shows
                // no prompt.
                if (!At(ctx, q.TargetSettlementId)) return null;
                if (q.Stage == "bring")
                {
                    var party = c.State.PlayerParty;
                    // The delivery needs 4 of each good at once. The option's reason text reports
                    // the current counts when either falls short.
                    bool enough = c.CargoCount(party, "good.timber") >= 4 && c.CargoCount(party, "good.clay") >= 4;
                    var p = Prompt(q, q.GiverName, "", "Did you bring the timber and the clay?");
                    p.Options.Add(Option("deliver", "Unload " + 4 + " timber and " + 4 + " clay.",
                        enough ? "" : "You carry " + c.CargoCount(party, "good.timber") + " timber and " + c.CargoCount(party, "good.clay") + " clay.",
                        "Reward: " + q.Reward + " denars."));
                    p.Options.Add(Option("close", "Not yet."));
                    return p;
                }
                if (q.Stage == "mended")
                {
                    var p = Prompt(q, q.GiverName, "", "Not a goat-sized crack left in it. " + q.TargetName + " knows their trade.");
                    // The collect option shows the escrowed amount held for the quest, not
                    // q.Reward.
                    p.Options.Add(Option("collect", "Good. (" + q.Escrow + " denars)"));
                    return p;
                }
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // Closing the prompt is a success with no message and leaves the stage as it was.
                if (option == "close") return CommandResult.Success("");
                var town = c.State.Settlements.Require(q.TargetSettlementId);
                // In the "bring" stage, every option other than "close" is treated as the
                // delivery. Any later stage falls through to the engineer's completion below.
                if (q.Stage == "bring")
                {
                    var party = c.State.PlayerParty;
                    // Counts are checked again here because cargo may have changed since the
                    // prompt was built.
                    if (c.CargoCount(party, "good.timber") < 4 || c.CargoCount(party, "good.clay") < 4)
                        return CommandResult.Fail("You do not carry enough.");
                    foreach (var good in new[] { "good.timber", "good.clay" })
                    {
                        // A good whose count drops to exactly zero is removed from the cargo
                        // dictionary, so no zero entries are left behind. Example: 6 timber leaves
                        // 2, while 4 clay removes the clay key.
                        int left = c.CargoCount(party, good) - 4;
                        if (left == 0) party.Cargo.Remove(good);
                        else party.Cargo[good] = left;
                    }
                    // Security is clamped to 100. Prosperity is raised by 20 with no cap.
                    town.Security = Clamp100(town.Security + 5);
                    town.Prosperity += 20;
                    c.AdjustNotableRelation(q.GiverNotableId, +8, "you brought building materials");
                    c.EndQuest(q, QuestStatus.Succeeded, "You brought timber and clay to mend the walls of " + town.Name + ".", 0);
                    return CommandResult.Success("Reward: " + q.Reward + " denars.");
                }
                // The engineer may have gone missing. Experience is skipped then, but the walls
                // are still counted as mended.
                var engineer = c.State.Heroes.Get(q.TargetHeroId);
                if (engineer != null) c.GrantSkillExperience(engineer, "engineering", 80, true);
                town.Security = Clamp100(town.Security + 8);
                c.AdjustNotableRelation(q.GiverNotableId, +10, "your engineer mended the walls");
                c.EndQuest(q, QuestStatus.Succeeded, q.TargetName + " supervised the repairs of " + town.Name + ".", 0);
                return CommandResult.Success("Reward: " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                var town = c.State.Settlements.Get(q.TargetSettlementId)?.Name;
                // The supervise and mended stages share one list. The hour count is capped at
                // Needed, so it never shows more than, say, 12 / 12.
                if (q.Stage == "supervise" || q.Stage == "mended")
                {
                    return new List<QuestObjective>
                    {
                        Goal(q.TargetName + " supervises the repairs: stay in " + town + " (" + Min(q.Hours, q.Needed) + " / " + q.Needed + " hours)", q.Stage == "mended"),
                        Goal("Report to " + q.GiverName, false),
                    };
                }
                var party = c.State.PlayerParty;
                // The carry goal is done only when both goods reach 4. The "aboard" figures are
                // capped at 4 even when the party carries more.
                return new List<QuestObjective>
                {
                    Goal("Carry " + 4 + " timber (" + Min(4, c.CargoCount(party, "good.timber")) + " aboard) and " + 4 + " clay (" + Min(4, c.CargoCount(party, "good.clay")) + " aboard)",
                        c.CargoCount(party, "good.timber") >= 4 && c.CargoCount(party, "good.clay") >= 4),
                    Goal("Deliver them to " + town, false),
                };
            }

            public override string Summary(Campaign c, QuestState q)
                => "The walls of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " need mending.";

            /// <summary>
            /// Only the target town is marked, never the giver's settlement.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { yield return q.TargetSettlementId; }
        }

        // ---- The Heirloom Blade: a grave robbed of an old soldier's sword ----
        private sealed class HeirloomStory : QuestTemplate
        {
            public override string Id => "story.heirloom";
            public override QuestSource Source => QuestSource.Chain;
            public override string[] GiverKinds => new[] { "tavern" };
            public override int Days => 30;

            /// <summary>
            /// The offer is made only where some hideout exists near the giver's town. The sword's
            /// name and the band size in Quantity are drawn from the quest stream.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var town = giver.Settlement;
                if (c.NearestHideout(town.Position) == null) return null;
                var names = new[] { "Wobblefang", "Old Grumbler", "the Turnip Splitter", "Lady Pointy", "Grandfather's Regret" };
                return new QuestState
                {
                    Title = "The Heirloom Blade",
                    TargetSettlementId = town.Id, TargetName = names[rng.Range(0, names.Length)],
                    Quantity = rng.Range(10, 15),
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                var lines = new List<string>();
                lines.Add("Buy an old soldier a drink? ... Thank you. My grandfather's sword, " + q.TargetName + ", was buried with him in a barrow outside " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".");
                lines.Add("Last week I went to pay my respects and the stones were pulled aside. Grave robbers. I'm too old to chase them. Will you find it? Bring it home?");
                return lines;
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx) => new List<StoryOption>
            {
                Option("seek", "I'll find your grandfather's sword.", hint: "Visit the barrow; follow where it leads."),
            };

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                var town = c.State.Settlements.Require(q.TargetSettlementId);
                // The barrow takes its name from the last word of the giver's name. It is placed
                // around the town, with StrategicRange(3) and StrategicRange(7) as the two
                // distance arguments.
                var site = c.NewQuestSite(q, SiteKind.Barrow, "The barrow of " + q.GiverName.Split(' ').Last() + "'s grandfather",
                    town.Position, c.StrategicRange(3), c.StrategicRange(7), c.State.Random.Get(QuestStream));
                q.TargetSiteId = site.Id;
                q.Stage = "barrow";
                return CommandResult.Success("The barrow lies outside " + town.Name + "; it is marked on your map.");
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The barrow prompt appears only while the player is at the quest's own site,
                // matched by id.
                if (q.Stage == "barrow" && ctx.Site != null && ctx.Site.Id == q.TargetSiteId)
                {
                    var site = Prompt(q, "", "", "The barrow's capstones have been levered aside. Boot prints in the mud; a broken spade.");
                    site.Title = ctx.Site.Name;
                    site.Options.Add(Option("search", "Search the barrow carefully. (6 hours)", hint: "Your party waits here while you search."));
                    // Digging carries a reason text when the party has fewer than 10 healthy
                    // troops.
                    site.Options.Add(Option("dig", "Set the men digging. (2 hours, needs 10 troops)",
                        c.State.PlayerParty.Troops.TotalHealthy < 10 ? "You need 10 healthy troops to dig." : ""));
                    site.Options.Add(Option("close", "Come back later."));
                    return site;
                }
                if (q.Stage != "blade") return null;
                var home = c.State.Settlements.Get(q.TargetSettlementId);
                // Back in the home town, the sword can only be returned or kept.
                if (ctx.Here != null && ctx.Here.Id == q.TargetSettlementId)
                {
                    var back = Prompt(q, q.GiverName, "in the tavern of " + home?.Name, "Is that... " + q.TargetName + "! You found it!");
                    back.Options.Add(Option("return", "It's yours. Your grandfather's sword, home again.", hint: "Renown, and the old soldier's grandson asks to ride with you."));
                    back.Options.Add(Option("keep", "I think I'll keep it.", hint: q.TargetName + " goes in your bag. The town will hear of it."));
                    return back;
                }
                // Away from home, a buyer is offered only in a town that has a notable. Villages
                // and castles give a bare prompt with keep and close.
                var buyer = ctx.Here == null || ctx.Here.Type != SettlementType.Town ? null : c.SettlementNotable(ctx.Here.Id);
                var prompt = Prompt(q, buyer?.Name ?? "", buyer == null ? "" : buyer.Occupation + " of " + ctx.Here.Name,
                    buyer == null ? "You carry " + q.TargetName + ", the old soldier's sword." : "That is a fine old blade. I would pay well for it.");
                if (buyer != null)
                {
                    // A fixed price of 700 denars. The option carries a reason text while the town
                    // market holds less than that.
                    long price = 700;
                    prompt.Options.Add(Option("sell", "Sell it to " + buyer.Name + ". (" + price + " denars)",
                        ctx.Here.Market.Gold < price ? buyer.Name + " cannot pay that much just now." : ""));
                }
                prompt.Options.Add(Option("keep", "Keep it for yourself.", hint: q.TargetName + " goes in your bag."));
                prompt.Options.Add(Option("close", "Not now."));
                prompt.Title = q.Title;
                // Marks the prompt as optional, unlike the barrow and homecoming prompts.
                prompt.Optional = true;
                return prompt;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") return CommandResult.Success("");
                var rng = c.State.Random.Get(QuestStream);
                var home = c.State.Settlements.Require(q.TargetSettlementId);
                if (q.Stage == "barrow")
                {
                    // The site may have been removed since the prompt was shown. In that case the
                    // quest stays in the barrow stage and the choice fails.
                    var site = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.TargetSiteId);
                    if (site == null) return CommandResult.Fail("The barrow is gone.");
                    // Digging waits 2 hours and any other option waits 6. If the wait fails, its
                    // result is returned before the site is marked explored.
                    var waited = c.Wait(option == "dig" ? 2 : 6);
                    if (!waited.Ok) return waited;
                    site.Explored = true;
                    site.ExploredMinute = c.State.Clock.Minute;
                    site.Outcome = "The grave was robbed by Gerrold the Grabby.";
                    // The band size is the Quantity drawn in TryOffer. If no band can be spawned,
                    // the quest is cancelled instead of being left without a target.
                    var band = c.SpawnQuestBand(site.Position, "Gerrold the Grabby's Band", q.Quantity, null, rng);
                    if (band == null)
                    {
                        c.EndQuest(q, QuestStatus.Cancelled, "The robbers' trail goes cold.", 0);
                        return CommandResult.Success("The trail goes cold.");
                    }
                    q.TargetPartyId = band.Id;
                    q.Stage = "thief";
                    QuestLog(c, q, "The grave is empty but for a scabbard and a note: \"Thanks for the sword. — G.\" Gerrold the Grabby's band is camped nearby.");
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 30, true);
                    return CommandResult.Success("Gerrold the Grabby took it. His band is camped nearby.");
                }
                // From here on the stage is "blade". The grandson is added only when a soldier
                // type exists for the town's culture, and he is mentioned in the log only if
                // JoinPlayer reports at least one joiner.
                if (option == "return")
                {
                    c.State.PlayerClan.Renown += 8;
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 60, true);
                    c.AdjustNotableRelation(c.SettlementNotable(home.Id)?.Id, +5, "you brought home an old soldier's sword");
                    var grandson = c.CultureSoldier(home.CultureId, 4, false);
                    int joined = grandson == null ? 0 : c.JoinPlayer(grandson.Id, 1);
                    c.EndQuest(q, QuestStatus.Succeeded, "You brought " + q.TargetName + " home to " + q.GiverName + "."
                        + (joined > 0 ? " Their grandson, a " + grandson.Name + ", rides with you now." : ""), 0);
                    return CommandResult.Success("The old soldier weeps with joy.");
                }
                if (option == "sell")
                {
                    long price = 700;
                    var here = ctx.Here;
                    // Market gold is checked again because it may have changed after the prompt
                    // was built. The 700 denars move from the market to the player clan as quest
                    // income.
                    if (here?.Market == null || here.Market.Gold < price) return CommandResult.Fail("They cannot pay.");
                    here.Market.Gold -= price;
                    c.State.Transact(c.State.PlayerClan, price, LedgerAccount.Quest, q.TargetName + ", sold at " + here.Name, false);
                    c.AdjustNotableRelation(c.SettlementNotable(home.Id)?.Id, -3, "you sold an old soldier's sword");
                    c.EndQuest(q, QuestStatus.Succeeded, "You sold " + q.TargetName + " in " + here.Name + " for " + price + " denars.", 0);
                    return CommandResult.Success("Sold for " + price + " denars.");
                }
                // Any other option in the blade stage keeps the sword. Keeping and selling both
                // cost 3 relation with the home notable, yet the quest still ends as Succeeded.
                var weapon = c.GiveRelicWeapon(q.TargetName, rng);
                c.AdjustNotableRelation(c.SettlementNotable(home.Id)?.Id, -3, "you kept an old soldier's sword");
                c.EndQuest(q, QuestStatus.Succeeded, "You kept " + q.TargetName + " for yourself.", 0);
                return CommandResult.Success(weapon + " is in your bag.");
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Only a win in the "thief" stage whose beaten set includes the robbers' party
                // moves the quest on. Every other victory returns an empty string.
                if (q.Stage != "thief" || !beaten.Contains(q.TargetPartyId)) return "";
                q.Stage = "blade";
                return "You took back " + q.TargetName + " from Gerrold the Grabby. Return it to " + q.GiverName + " in " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ", or not.";
            }

            /// <summary>
            /// The quest is voided only while the robbers are still being hunted and their party is
            /// gone. After the blade is taken back, the band's fate no longer matters.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
                => q.Stage == "thief" && PartyGone(c.State.Parties.Get(q.TargetPartyId)) ? "Somebody else caught Gerrold the Grabby, and the sword vanished." : "";

            /// <summary>
            /// The barrow goal counts as done once the stage has left "barrow". The third goal is
            /// never marked done, because the quest ends when it is met.
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                var town = c.State.Settlements.Get(q.TargetSettlementId)?.Name;
                return new List<QuestObjective>
                {
                    Goal("Visit the robbed barrow outside " + town, q.Stage != "barrow"),
                    Goal("Catch the grave robbers" + (q.Stage == "thief" ? c.KnownPartyWhereabouts(q.TargetPartyId) : ""), q.Stage == "blade"),
                    Goal("Bring " + q.TargetName + " home to " + q.GiverName + " in " + town + " (or keep it, or sell it)", false),
                };
            }

            public override string Summary(Campaign c, QuestState q)
                => "An old soldier's family sword, " + q.TargetName + ", was stolen from a barrow.";

            /// <summary>
            /// Sites are marked with a "site:" prefix. The robbers' party is marked only after the
            /// player has a sighting of it. The home town is marked at every stage.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                if (q.Stage == "barrow") yield return "site:" + q.TargetSiteId;
                if (q.Stage == "thief" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) yield return q.TargetPartyId;
                yield return q.TargetSettlementId;
            }
        }

        // ---- Bad Blood: quarrel between villages, notables, or new lords ----
        private sealed partial class FeudStory : QuestTemplate
        {
            public override string Id => "story.feud";
            public override QuestSource Source => QuestSource.Chain;
            public override string[] GiverKinds => new[] { "village" };
            public override int Days => 20;
            private const long Fine = 200;
            private const int FeastGrain = 3;

            /// <summary>
            /// The rival is the nearest other village that has a notable, is contract-friendly, and
            /// lies within StrategicRange(20). Equal distances are settled by ordinal id, so the
            /// same world always picks the same rival.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var village = giver.Settlement;
                var rival = c.State.Settlements
                    .Where(s => s.Type == SettlementType.Village && s.Id != village.Id && c.SettlementNotable(s.Id) != null
                                && c.ContractFriendlySettlement(s) && Vec2.Distance(s.Position, village.Position) <= c.StrategicRange(20))
                    .OrderBy(s => Vec2.Distance(s.Position, village.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
                if (rival == null) return null;
                var grievances = new[]
                {
                    rival.Name + "'s goat ate our prize cabbages. All of them. Then it ate the fence",
                    "someone moved the boundary stones in the night, and the tracks lead to " + rival.Name,
                    "they stole Lady Honkington, our prize goose, and now she lays for " + rival.Name,
                    rival.Name + "'s bell-ringer starts at dawn on purpose, and points the bell at us",
                };
                // The quest belongs to the giver's village, and the rival's notable is stored in
                // TargetName. Grain at FeastGrain, which is 3, is recorded as the good and
                // quantity.
                return new QuestState
                {
                    Title = "Bad blood between " + village.Name + " and " + rival.Name,
                    TargetSettlementId = village.Id, OtherSettlementId = rival.Id, TargetName = c.SettlementNotable(rival.Id).Name,
                    Note = grievances[rng.Range(0, grievances.Length)],
                    GoodId = "good.grain", Quantity = FeastGrain,
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                var lines = new List<string>();
                // Grievances are written to start mid-sentence, so Capital uppercases only the
                // first letter before they are shown. Example: "someone moved…" becomes "Someone
                // moved…".
                lines.Add("You'll have heard about " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + ". No? Well. " + Capital(q.Note) + ".");
                lines.Add("We want justice! Or at least an apology. And the goose back, if it comes to that.");
                return lines;
            }

            /// <summary>
            /// Null or empty input is returned unchanged, which avoids indexing an empty string.
            /// </summary>
            private static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx) => new List<StoryOption>
            {
                Option("side", "You are in the right. I'll make " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + " pay.",
                    hint: "Go to " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + " and demand amends."),
                Option("mediate", "Let me hear both sides first.",
                    hint: "Go to " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + " and listen; perhaps the feud can end."),
            };

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // Only "side" leads to the demand stage. Any other approach, including "mediate",
                // leads to listening.
                q.Stage = approach == "side" ? "demand" : "listen";
                return CommandResult.Success("Go to " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + ".");
            }

            /// <summary>
            /// The chance starts at 0.3 and rises by 0.005 per point of diplomacy, then is clamped
            /// between WeaponSkillDamageBonus and EscortSpeedFactor. Example: 100 diplomacy gives
            /// 0.8 before clamping.
            /// </summary>
            private double Persuade(Campaign c) => Max(WeaponSkillDamageBonus, Min(EscortSpeedFactor, 0.3 + c.Skill("diplomacy") / 200.0));

 /// <summary>
 /// The feud lapses once the rival village has no notable left, whatever the stage.
 /// </summary>
 public override string Invalid(Campaign c, QuestState q)
                => c.SettlementNotable(q.OtherSettlementId) != null ? "" : "There is nobody left in " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + " to quarrel with.";
        }
    }
}
