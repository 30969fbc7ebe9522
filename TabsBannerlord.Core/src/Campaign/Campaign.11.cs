/*
 * Defines three quest templates and one small record type. The Lost Legion chain moves a quest
 * through the stages "camp", "stand" and "battle", placing a map site for each stage. It ends
 * through Choose or through OnVictory once the spawned band is beaten. The village feud handles
 * the prompts and choices at the two villages, moving q.Stage among "demand"/"listen", "report"
 * and "feast" until EndQuest. The legend quest decides whether a giver offers a legendary unit
 * this week and builds the deliver, pay or hunt terms. Every step keeps its progress in the
 * QuestState fields and draws randomness from the shared QuestStream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        // ========================================================= Story arcs
        private sealed class LegionStory : QuestTemplate
        {
            public override string Id => "story.legion";
            public override QuestSource Source => TabsBannerlord.Core.State.QuestSource.Chain;
            public override string[] GiverKinds => new[] { "tavern" };
            public override int Days => 40;
            /// <summary>
            /// Paid to the clan through Transact in OnVictory, and quoted in the closing messages,
            /// so the amount stays the same everywhere.
            /// </summary>
            private const long PayChest = 800;
            /// <summary>
            /// How many troops are asked of JoinPlayer when the legion kneels; the message reports
            /// JoinPlayer's return value, which may differ.
            /// </summary>
            private const int Kneel = 4;

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // The quest is offered only if a hideout exists near the giver's settlement and at
                // least one legion unit can be picked for its culture; otherwise null means no
                // offer.
                var s = giver.Settlement;
                if (c.NearestHideout(s.Position) == null
                    || LegionUnits(c, s.CultureId).Count == 0) return null;
                // Quantity is later the band size passed to SpawnQuestBand when the legion is
                // fought.
                return new QuestState
                {
                    Title = "The Lost Legion", TargetSettlementId = s.Id,
                    Quantity = rng.Range(10, 15),
                };
            }

            // Tier 2+, never mounted, light troops: the "ancient" culture's
            // troops if there are any, otherwise the region's culture.
            private static List<string> LegionUnits(Campaign c, string regionCulture)
            {
                // Keeps at most three unit ids, highest tier first, with ties ordered by ordinal
                // id so the pick does not depend on content order; for example, tiers 4, 3, 3 and
                // 2 give the tier-4 unit, then the two tier-3 units sorted by id.
                List<string> pick(string culture) => c.Content.Units
                    .Where(u => u.Culture == culture && u.Tier >= 2 && !u.Mounted
                        && u.Slots <= 1 && u.Workload <= 2.0)
                    .OrderByDescending(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal)
                    .Take(3).Select(u => u.Id).ToList();
                var ancient = pick("ancient");
                // If both cultures give nothing the list is empty: TryOffer then makes no offer,
                // and Choose joins no one and spawns a band with no unit ids.
                return ancient.Count > 0 ? ancient : pick(regionCulture);
            }

            /// <summary>
            /// Get may return null; concatenating a null name yields an empty string rather than
            /// throwing.
            /// </summary>
            public override List<string> OfferLines(Campaign c, QuestState q)
                => new List<string>
                {
                    "A hundred years ago a legion marched into the hills past "
                        + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ". They never marched out.",
                    "Their standard is still out there, they say. And their pay chest. "
                        + "And... them. Every soldier in this tavern has a story. Mine is true.",
                };

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
                => new List<StoryOption>
                {
                    Option("seek", "I'll find the Lost Legion.", "",
                        "Start at the legion's old camp; it is marked on your map."),
                };

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // Require is used here, while Get is used in the text-only methods; the camp is
                // placed between StrategicRange(4) and StrategicRange(9) from the giver village,
                // using the quest random stream.
                var origin = c.State.Settlements.Require(q.TargetSettlementId);
                var site = c.NewQuestSite(q, SiteKind.Camp, "The Legion's last camp", origin.Position,
                    c.StrategicRange(4), c.StrategicRange(9), c.State.Random.Get(QuestStream));
                q.TargetSiteId = site.Id;
                // Setting "camp" is what makes Stage, Objectives and Places point at the camp
                // site.
                q.Stage = "camp";
                return CommandResult.Success("The legion's old camp is marked on your map.");
            }

            /// <summary>
            /// Success chance is 0.25 plus leadership/200, capped at BaseSellMarkdown and floored
            /// at 0.1; for example, leadership 30 gives 0.40 unless BaseSellMarkdown is lower.
            /// </summary>
            private double Rest(Campaign c)
                => Math.Max(0.1, Math.Min(BaseSellMarkdown, 0.25 + c.Skill("leadership") / 200.0));

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Legion prompts appear only when the player is at a quest site, and only when
                // that site matches the current stage's site; anywhere else null means no prompt.
                if (ctx.Site == null) return null;
                if (q.Stage == "camp" && ctx.Site.Id == q.TargetSiteId)
                {
                    var s = Prompt(q, "", "", new[]
                    {
                        "Ditches and a rampart, grown over with thistles. Tent pegs of bronze. The camp was left in a hurry.",
                    });
                    s.Title = ctx.Site.Name; // no quest title: the site is not the quest
                    s.Options.Add(Option("search", "Search the camp. (4 hours)", "",
                        "Your party waits here while you search."));
                    s.Options.Add(Option("close", "Come back later.", "", ""));
                    return s;
                }
                if (q.Stage == "stand" && ctx.Site.Id == q.OtherSiteId)
                {
                    var s = Prompt(q, "", "", new[]
                    {
                        "Mist on the hillside. Rusted shields lie in rows, as if the men who held them simply lay down.",
                        "Then the rows stand up.",
                    });
                    s.Title = ctx.Site.Name;
                    // The percentage shown is the same Rest value that Choose rolls against,
                    // rounded to a whole number.
                    s.Options.Add(Option("standard", "Raise their standard and call them to rest. (" + (int)Math.Round(Rest(c) * 100) + "% chance)", "",
                        "Leadership decides it. If they kneel, some may follow you; if not, they attack."));
                    s.Options.Add(Option("fight", "Draw swords!", "", "Fight the legion. Their pay chest is the prize."));
                    s.Options.Add(Option("leave", "Back away slowly and leave them to their rest.", "",
                        "The story ends here."));
                    return s;
                }
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // Closing the prompt changes nothing, so the player can come back to the same
                // prompt.
                if (option == "close") return CommandResult.Success("");
                var rng = c.State.Random.Get(QuestStream);
                var giver = c.State.Settlements.Require(q.TargetSettlementId);
                // In the camp stage any option other than "close" counts as searching.
                if (q.Stage == "camp") // search: the camp is found, a map says where it ended
                {
                    // The four-hour wait must succeed first; if it fails, its result is returned
                    // before any site or stage changes.
                    var waited = c.Wait(4);
                    if (!waited.Ok) return waited;
                    var camp = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.TargetSiteId);
                    if (camp != null)
                    {
                        camp.Explored = true; camp.ExploredMinute = c.State.Clock.Minute;
                        camp.Outcome = "A map scratched on a shield.";
                    }
                    // The last-stand site is placed 8 to 15 strategic ranges from the camp, or
                    // from the giver village if the camp site is missing.
                    var stand = c.NewQuestSite(q, SiteKind.Battlefield, "The Legion's last stand",
                        camp?.Position ?? giver.Position, c.StrategicRange(8), c.StrategicRange(15), rng);
                    q.OtherSiteId = stand.Id;
                    q.Stage = "stand";
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 40, true);
                    QuestLog(c, q, "On the inside of a shield, a map: the way the legion marched. "
                        + "The place where it ends is marked with a skull.");
                    return CommandResult.Success("A map on a shield shows where the legion made its last stand.");
                }
                // The region follows the last-stand site's own settlement and falls back to the
                // giver, so the legion's units are picked again for where it actually stands.
                var arrived = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.OtherSiteId);
                var region = c.State.Settlements.Get(arrived?.RegionSettlementId ?? "") ?? giver;
                var units = LegionUnits(c, region.CultureId);
                if (option == "leave")
                {
                    // Leaving marks the site explored and ends the quest as a success with a small
                    // renown gain, without any roll.
                    if (arrived != null) { arrived.Explored = true; arrived.ExploredMinute = c.State.Clock.Minute;
                        arrived.Outcome = "You left the legion to rest."; }
                    c.State.PlayerClan.Renown += 2;
                    c.EndQuest(q, QuestStatus.Succeeded, "You found the Lost Legion and left them to their rest.");
                    return CommandResult.Success("You leave the dead in peace.");
                }
                if (option == "standard")
                {
                    // Leadership experience is granted before the roll, so it is earned even if
                    // the legion does not kneel.
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 60, true);
                    if (rng.Chance(Rest(c)))
                    {
                        if (arrived != null) { arrived.Explored = true; arrived.ExploredMinute = c.State.Clock.Minute;
                            arrived.Outcome = "The legion knelt to its standard."; }
                        // Only the first unit id in the list joins; an empty list means no one
                        // joins, and the message says they faded into the mist.
                        int joined = units.Count == 0 ? 0 : c.JoinPlayer(units[0], Kneel);
                        c.State.PlayerClan.Renown += 10;
                        c.EndQuest(q, QuestStatus.Succeeded, "The Lost Legion knelt to its standard."
                            + (joined > 0 ? " " + joined + " of them, " + c.UnitDef(units[0])?.Name
                               + ", follow you now." : " They faded into the mist."));
                        return CommandResult.Success("They kneel.");
                    }
                    QuestLog(c, q, "The legion does not kneel.");
                }
                // Fight, or the standard failed: a band of the same troops.
                var band = c.SpawnQuestBand(arrived?.Position ?? c.State.PlayerParty.Position,
                    "The Lost Legion", q.Quantity, units, rng);
                if (band == null)
                {
                    c.EndQuest(q, QuestStatus.Cancelled, "The mist rolls in, and the legion is gone.");
                    return CommandResult.Success("The legion is gone.");
                }
                // The band is moved close to the player, 0.6 to 1.2 away, and its next think is
                // set to now, so it acts at once instead of waiting for its schedule.
                band.Position = c.QuestSpotNear(c.State.PlayerParty.Position, 0.6, 1.2, rng);
                band.NextThinkMinute = c.State.Clock.Minute;
                q.TargetPartyId = band.Id;
                // The "battle" stage hands the quest over to OnVictory and Invalid, which both
                // check it.
                q.Stage = "battle";
                return CommandResult.Success(option == "standard"
                    ? "They do not kneel. The legion attacks!" : "The legion marches on you!");
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Rewards are given only for the win that beat the quest band while in the battle
                // stage; any other victory returns an empty string and leaves the quest alone.
                if (q.Stage != "battle" || !beaten.Contains(q.TargetPartyId)) return "";
                var rng = c.State.Random.Get(QuestStream);
                // The pay chest is recorded under the Discovery ledger account, then a relic
                // weapon is given whose returned text is used in both messages.
                c.State.Transact(c.State.PlayerClan, PayChest, LedgerAccount.Discovery,
                    "The Lost Legion's pay chest");
                string wisdom = c.GiveRelicWeapon("The Legate's Blade", rng);
                c.State.PlayerClan.Renown += 15;
                var stand = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.OtherSiteId);
                if (stand != null) { stand.Explored = true; stand.ExploredMinute = c.State.Clock.Minute;
                    stand.Outcome = "You defeated the Lost Legion."; }
                c.EndQuest(q, QuestStatus.Succeeded, "You defeated the Lost Legion and took its pay chest ("
                    + PayChest + " denars) and " + wisdom + ".");
                return "The Lost Legion falls. Their pay chest holds " + PayChest + " denars, and " + wisdom + ".";
            }

            public override string Invalid(Campaign c, QuestState q)
                => q.Stage == "battle" && PartyGone(c.State.Parties.Get(q.TargetPartyId))
                    ? "The legion melted back into the mist." : "";

            /// <summary>
            /// The first goal is done once the camp stage is left; the second is done only in
            /// battle; the third has no done flag and changes its text in battle.
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
                => new List<QuestObjective>
                {
                    Goal("Search the legion's old camp", q.Stage != "camp"),
                    Goal("Find the legion's last stand", q.Stage == "battle"),
                    Goal(q.Stage == "battle"
                        ? "Defeat the Lost Legion" + c.KnownPartyWhereabouts(q.TargetPartyId)
                        : "Lay the legion to rest, one way or another"),
                };

            public override string Summary(Campaign c, QuestState q)
                => "A legion marched into the hills a hundred years ago and never came out.";

            /// <summary>
            /// Sites are yielded with a "site:" prefix; the band's party id is yielded only while
            /// the player has a sighting of it.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                if (q.Stage == "camp") yield return "site:" + q.TargetSiteId;
                if (q.Stage == "stand") yield return "site:" + q.OtherSiteId;
                if (q.Stage == "battle" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId))
                    yield return q.TargetPartyId;
            }
        }

        // A dispute between two villages. At the other village the player
        // either demands amends (a fine or threats) or hears its side, and
        // then takes that side or talks both villages into a feast of peace.
        private sealed partial class FeudStory : QuestTemplate
        {
            /// <summary>
            /// Prompts come from two places: the other village, in the "demand" or "listen" stage,
            /// and the giver village, in the "report" or "feast" stage; anything else returns null.
            /// </summary>
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                var giver = c.State.Settlements.Get(q.TargetSettlementId);
                var other = c.State.Settlements.Get(q.OtherSettlementId);
                var otherNotable = c.SettlementNotable(q.OtherSettlementId);
                if (At(ctx, q.OtherSettlementId))
                {
                    if (q.Stage == "demand" || q.Stage == "listen")
                    {
                        // With no notable at the other village, the speaker falls back to the
                        // quest's TargetName.
                        string heNotable = otherNotable?.Name ?? q.TargetName;
                        if (q.Stage == "demand")
                        {
                            var s = Prompt(q, heNotable, "Village elder of " + other?.Name, new[]
                            {
                                "From " + giver?.Name + ", are you? We never touched anything. Well. Hardly anything.",
                            });
                            // The fine option carries a blocking reason when the other village's
                            // market gold is below Fine; a missing market counts as zero gold.
                            s.Options.Add(Option("fine", "Pay " + giver?.Name + " for the trouble. (" + Fine + " from "
                                + other?.Name + "'s purse)", (other?.Market?.Gold ?? 0) < Fine
                                ? other?.Name + " cannot pay just now." : "",
                                other?.Name + " pays; its elder will not like you (relation −10)."));
                            s.Options.Add(Option("threaten", "Pay up, or I'll make you sorry.", "",
                                "They pay in fear: " + other?.Name + " suffers (relation −15) and it is a crime in its realm."));
                            s.Options.Add(Option("close", "I'll be back.", "", ""));
                            return s;
                        }
                        var l = Prompt(q, heNotable, "Village elder of " + other?.Name, new[]
                        {
                            "Their side of it, is it? Here is ours: they started it. Their goose ate our cabbages first!",
                            "We would make peace, if they would. But they won't.",
                        });
                        l.Options.Add(Option("persuade", "Come and share a feast with them, and end this. ("
                            + (int)Math.Round(Persuade(c) * 100) + "% chance)", "",
                            "Diplomacy decides it."));
                        l.Options.Add(Option("sideb", "You are in the right. I'll tell " + giver?.Name + " to apologise.", "",
                            other?.Name + " loves you for it (+10); " + giver?.Name + " does not (−10)."));
                        l.Options.Add(Option("close", "I'll be back.", "", ""));
                        return l;
                    }
                }
                // The report stage only needs a closing word; the gold already moved when the fine
                // was taken at the other village.
                if (At(ctx, q.TargetSettlementId) && q.Stage == "report")
                {
                    // The fine happens at the other village; coming back after it does not pay twice.
                    var s0 = Prompt(q, q.GiverName, "", new[] { "Ha! That'll teach them. You have our thanks." });
                    s0.Options.Add(Option("collect", "Glad to help.", "", ""));
                    return s0;
                }
                else if (At(ctx, q.TargetSettlementId) && q.Stage == "feast")
                {
                    // Three grain is the fixed feast cost, used the same way here, in Choose and
                    // in Objectives.
                    var have = c.CargoCount(c.State.PlayerParty, "good.grain");
                    var s2 = Prompt(q, q.GiverName, "", new[]
                    {
                        "A feast? With them? ... Well, if they're coming, we can't look mean. Did you bring the grain?",
                    });
                    s2.Options.Add(Option("feast", "Lay out the feast. (" + 3 + " grain)",
                        have < 3 ? "You need " + 3 + " grain in your cargo." : "",
                        "Both villages make peace: they grow, and you are remembered."));
                    s2.Options.Add(Option("close", "Not yet.", "", ""));
                    return s2;
                }
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") return CommandResult.Success("");
                var giver = c.State.Settlements.Require(q.TargetSettlementId);
                var other = c.State.Settlements.Require(q.OtherSettlementId);
                // The other village notable's id, which may be null when it has no notable; every
                // relation change with that village goes through it.
                string heRelation = c.SettlementNotable(other.Id)?.Id;
                switch (option)
                {
                    case "fine":
                        // Gold is checked again because the village's purse may have changed since
                        // the prompt was built.
                        if (other.Market.Gold < Fine) return CommandResult.Fail(other.Name + " cannot pay.");
                        c.MoveMarketGold(other, giver, Fine);
                        c.AdjustNotableRelation(heRelation, TributeRelation, "you made them pay " + giver.Name);
                        q.Stage = "report";
                        QuestLog(c, q, other.Name + " paid " + Fine + " denars to " + giver.Name + ".");
                        return CommandResult.Success(other.Name + " pays. Tell " + giver.Name + ".");
                    // Threatening needs no gold check: it costs 15 relation, takes 10 prosperity
                    // (floored at 0) and adds 8 crime in the faction of the other village.
                    case "threaten":
                        c.AdjustNotableRelation(heRelation, -15, "you threatened them");
                        other.Prosperity = Math.Max(0, other.Prosperity - 10);
                        c.AddCrime(c.CrimeFactionOf(other), 8, "threatening the villagers of " + other.Name, new[] { other.Id });
                        q.Stage = "report";
                        QuestLog(c, q, "You frightened " + other.Name + " into an apology.");
                        return CommandResult.Success(other.Name + " apologises, trembling. Tell " + giver.Name + ".");
                    // Taking the other side ends the quest at once, as a success, with no report
                    // stage.
                    case "sideb": // take the other village's part
                        c.AdjustNotableRelation(heRelation, 10, "you took their side");
                        c.AdjustNotableRelation(q.GiverNotableId, TributeRelation, "you took the other village's side");
                        c.EndQuest(q, QuestStatus.Succeeded, "You took " + other.Name + "'s side in the feud with " + giver.Name + ".");
                        return CommandResult.Success(other.Name + " is delighted. " + giver.Name + " is not.");
                    case "persuade":
                        c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 40, true);
                        // The persuade roll uses the quest random stream; success moves the quest
                        // to the feast stage, and failure ends it as failed with −3 relation at
                        // both villages.
                        if (c.State.Random.Get(QuestStream).Chance(Persuade(c)))
                        {
                            c.AdjustNotableRelation(heRelation, 5, "you talked of peace");
                            q.Stage = "feast";
                            QuestLog(c, q, other.Name + " agrees to a feast of reconciliation in " + giver.Name + ".");
                            return CommandResult.Success("They agree to a feast. Bring " + 3
                                + " grain to " + giver.Name + ".");
                        }
                        c.AdjustNotableRelation(heRelation, -3, "you meddled");
                        c.AdjustNotableRelation(q.GiverNotableId, -3, "you meddled");
                        c.EndQuest(q, QuestStatus.Failed, "Neither " + giver.Name + " nor " + other.Name + " would hear of peace. The feud goes on.");
                        return CommandResult.Success("They will not hear of it.");

                    // Only offered in the report stage, after the fine or the threat.
                    case "collect":
                        c.AdjustNotableRelation(q.GiverNotableId, 10, "you stood up for them");
                        c.State.PlayerClan.Renown += 1;
                        c.EndQuest(q, QuestStatus.Succeeded, "You made " + other.Name + " pay " + giver.Name + " for the trouble.");
                        return CommandResult.Success(giver.Name + " is satisfied.");
                    case "feast":
                        if (c.CargoCount(c.State.PlayerParty, "good.grain") < 3)
                            return CommandResult.Fail("You need " + 3 + " grain.");
                        // The three grain are subtracted and the cargo entry is removed at zero
                        // rather than kept as a zero count; for example, 5 grain leave 2, while
                        // exactly 3 remove the entry.
                        int grain = c.CargoCount(c.State.PlayerParty, "good.grain") - 3;
                        if (grain == 0) c.State.PlayerParty.Cargo.Remove("good.grain");
                        else c.State.PlayerParty.Cargo["good.grain"] = grain;
                        c.AdjustNotableRelation(q.GiverNotableId, 10, "you made peace");
                        c.AdjustNotableRelation(heRelation, 10, "you made peace");
                        // Both villages gain 10 prosperity, with no upper limit applied here.
                        giver.Prosperity += 10; other.Prosperity += 10;
                        c.State.PlayerClan.Renown += 3;
                        c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 60, true);
                        c.EndQuest(q, QuestStatus.Succeeded, "The feud between " + giver.Name + " and " + other.Name + " ended over a feast you laid out.");
                        return CommandResult.Success("Peace, and pie.");
                    // Any option not listed fails without changing state.
                    default:
                        return CommandResult.Fail("That choice is not open.");
                }
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string giver = c.State.Settlements.Get(q.TargetSettlementId)?.Name;
                string other = c.State.Settlements.Get(q.OtherSettlementId)?.Name;
                var list = new List<QuestObjective>
                {
                    Goal(q.Approach == "side" ? "Demand amends from " + other : "Hear " + other
                        + "'s side", q.Stage == "report" || q.Stage == "feast"),
                };
                if (q.Stage == "feast")
                    list.Add(Goal("Bring " + 3 + " grain to " + giver + " for a feast of peace ("
                        + Math.Min(3, c.CargoCount(c.State.PlayerParty, "good.grain")) + " aboard)"));
                else
                    list.Add(Goal("Return to " + giver));
                return list;
            }

            public override string Summary(Campaign c, QuestState q)
                => c.State.Settlements.Get(q.TargetSettlementId)?.Name + " says " + q.Note + ".";

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // Points to the other village while its answer is pending, and to the giver
                // village in every other stage.
                yield return q.Stage == "demand" || q.Stage == "listen" ? q.OtherSettlementId : q.TargetSettlementId;
            }
        }

        internal sealed class WarRecord
        {
            public long SinceMinute;
            /// <summary>
            /// Initialised to an empty string, so it is not null unless set to null.
            /// </summary>
            public string Other = "";
        }

        // A legendary unit joins the player once its quest is done: either a
        // delivery of goods or a bandit hunt near the giver.
        internal sealed partial class LegendQuest : QuestTemplate
        {
            /// <summary>
            /// The legend definition supplies the unit, giver kind, task, good, title, story and
            /// join count for every method.
            /// </summary>
            private readonly LegendDef _l;

            public LegendQuest(LegendDef l)
            {
                _l = l;
            }

            public override string Id => "legend." + _l.Unit;
            /// <summary>
            /// "lord" maps to Lord, "tavern" to Chain, and any other giver kind to Notable.
            /// </summary>
            public override QuestSource Source => _l.QuestGiver == "lord"
                ? TabsBannerlord.Core.State.QuestSource.Lord
                : _l.QuestGiver == "tavern"
                    ? TabsBannerlord.Core.State.QuestSource.Chain
                    : TabsBannerlord.Core.State.QuestSource.Notable;
            public override string[] GiverKinds => new[] { _l.QuestGiver };
            /// <summary>
            /// The length comes from HideoutGangMin for hunt tasks and from ClanCaravanSize for any
            /// other task.
            /// </summary>
            public override int Days => _l.QuestTask == "hunt" ? HideoutGangMin : ClanCaravanSize;
            /// <summary>
            /// Only "deliver" counts as a delivery; every other task value, including "hunt", takes
            /// the hunt branches.
            /// </summary>
            private bool Deliver => _l.QuestTask == "deliver";

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // The roll hashes the quest id, giver id, week number and game seed, so the same
                // giver gives the same answer all week and the same answer in any game with the
                // same seed.
                long week = c.State.Clock.Day / 7;
                string roll = Id + "|" + giver.Id + "|" + week.ToString(CultureInfo.InvariantCulture)
                    + "|" + c.State.Random.Seed.ToString(CultureInfo.InvariantCulture);
                // The hash remainder (0 to 9999) is divided by ProsperityCeiling, and an offer
                // goes ahead only if the result is below 0.2.
                if (StableHash.Fnv1a64(roll) % 10000UL / ProsperityCeiling >= 0.2) return null;
                // No offer without a known unit and a giver settlement; hunts also need a hideout
                // near that settlement.
                if (c.UnitDef(_l.Unit) == null || giver.Settlement == null) return null;
                if (!Deliver && c.NearestHideout(giver.Settlement.Position) == null) return null;
                var q = new QuestState
                {
                    Title = _l.QuestTitle, UnitId = _l.Unit, TargetSettlementId = giver.Settlement.Id,
                    Quantity = _l.QuestJoin, Note = _l.Story,
                };
                if (Deliver)
                {
                    var good = TradeGoods.Get(_l.QuestGood);
                    // An unknown trade good cancels the offer instead of making a delivery that
                    // cannot be met.
                    if (good == null) return null;
                    q.GoodId = good.Id;
                    // Horses need fewer units, 4 plus a roll from Range(0, 3); other goods need 6
                    // plus a roll from Range(0, 5).
                    q.Needed = good.Id == "good.horses" ? 4 + rng.Range(0, 3) : 6 + rng.Range(0, 5);
                }
                else
                    q.Needed = 7 + rng.Range(0, 5);
                return q;
            }

            private long PayCost(QuestState q)
                => Round10((TradeGoods.Get(q.GoodId)?.BasePrice ?? 50) * q.Needed * SiteReach);

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                var unit = c.UnitDef(q.UnitId);
                var lines = new List<string> { _l.Story };
                // The unit name is made plural with a plain "s" unless exactly one joins; a
                // missing unit gives an empty name.
                lines.Add(Deliver
                    ? "Bring " + q.Needed + " " + GoodName(q.GoodId).ToLowerInvariant() + " and " + q.Quantity
                        + " " + unit?.Name + (q.Quantity == 1 ? "" : "s") + " will join you."
                    : "Beat about " + q.Needed + " bandits nearby and " + q.Quantity
                        + " " + unit?.Name + (q.Quantity == 1 ? "" : "s") + " will join you.");
                return lines;
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var options = new List<StoryOption>();
                if (Deliver)
                {
                    options.Add(Option("deliver", "I'll bring the " + GoodName(q.GoodId).ToLowerInvariant() + ".", "",
                        "Bring " + q.Needed + " to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name
                        + (q.Source == TabsBannerlord.Core.State.QuestSource.Lord
                            ? " (or wherever " + q.GiverName + " is)" : "") + "."));
                    long cost = PayCost(q);
                    // The pay option stays listed, with a blocking reason, when the clan's gold is
                    // below the cost.
                    options.Add(Option("pay", "Pay for them instead. (" + cost.ToString("N0") + " denars)",
                        c.State.PlayerClan.Gold < cost ? "You cannot spare " + cost.ToString("N0") + " denars." : "",
                        "Settled at once: the troops join you now."));
                }
                else
                    options.Add(Option("hunt", "I'll deal with the bandits.", "", "Beat them, then come back."));
                return options;
            }
        }
    }
}
