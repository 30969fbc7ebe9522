/*
 * Two quest templates run inside Campaign: a feud between two villages and the chain story of a
 * lost legion. Each template's Stage builds a StoryPrompt from the quest's stage string and from
 * where the player stands: a settlement via At, or a site via ctx.Site. Choose then acts on the
 * option id picked, changing relations, gold, prosperity or cargo, and either moves q.Stage on or
 * ends the quest. Objectives, Summary and Places read the same stage string for the journal and
 * the map, so a stage name that Choose sets must match the names these methods test. In the legion
 * story, OnVictory closes the battle stage.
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
        /// <summary>Two villages do not like each other. Ask around, hear both sides and make peace.</summary>
        private sealed partial class FeudStory : QuestTemplate
        {
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Here "other" is the giver's village (TargetSettlementId) and "far" is the rival
                // (OtherSettlementId); Get can return null, which is why the prompt text uses ?.
                // throughout.
                Settlement other = c.State.Settlements.Get(q.TargetSettlementId), far = c.State.Settlements.Get(q.OtherSettlementId);
                NotableState farNotable = c.SettlementNotable(q.OtherSettlementId);
                // The rival village plays a scene only in the demand and listen stages; in any
                // other stage this block is skipped and the checks below run.
                if (At(ctx, q.OtherSettlementId))
                {
                    if (q.Stage == "demand" || q.Stage == "listen")
                    {
                        bool demanded = q.Stage == "demand";
                        // Both branches name the rival's notable, or q.TargetName when it has
                        // none; the listen branch adds a second line, and Prompt drops the null
                        // line the demand branch passes.
                        StoryPrompt p = Prompt(q, demanded ? farNotable?.Name ?? q.TargetName : farNotable?.Name ?? q.TargetName,
                            "Village elder of " + far?.Name,
                            demanded
                                ? "From " + other?.Name + ", are you? We never touched anything. Well. Hardly anything."
                                : "Their side of it, is it? Here is ours: they started it. Their goose ate our cabbages first!",
                            demanded ? null : "We would make peace, if they would. But they won't.");
                        if (demanded)
                        {
                            // The reason text stays empty while the rival market holds at least
                            // Fine gold, and otherwise says why the option is closed; Choose
                            // checks the gold again before paying.
                            p.Options.Add(Option("fine", "Pay " + other?.Name + " for the trouble. (" + Fine + " from " + far?.Name + "'s purse)",
                                (far?.Market?.Gold ?? 0) < Fine ? far?.Name + " cannot pay just now." : "", far?.Name + " pays; its elder will not like you (relation −10)."));
                            p.Options.Add(Option("threaten", "Pay up, or I'll make you sorry.", "",
                                "They pay in fear: " + far?.Name + " suffers (relation −15) and it is a crime in its realm."));
                        }
                        else
                        {
                            // Persuade(c) is a probability shown as a rounded percent, for example
                            // 0.347 becomes 35%; Choose rolls against the same value.
                            p.Options.Add(Option("persuade", "Come and share a feast with them, and end this. (" + (int)Math.Round(Persuade(c) * 100) + "% chance)", "",
                                "Diplomacy decides it."));
                            p.Options.Add(Option("sideb", "You are in the right. I'll tell " + other?.Name + " to apologise.", "",
                                far?.Name + " loves you for it (+10); " + other?.Name + " does not (−10)."));
                        }
                        p.Options.Add(Option("close", "I'll be back."));
                        return p;
                    }
                }

                // The report stage is set by the fine and threaten choices; answering here pays
                // out through the collect case.
                if (At(ctx, q.TargetSettlementId) && q.Stage == "report")
                {
                    StoryPrompt p = Prompt(q, q.GiverName, "", "Ha! That'll teach them. You have our thanks.");
                    p.Options.Add(Option("collect", "Glad to help."));
                    return p;
                }
                // The feast stage is set only by a successful persuade roll.
                if (At(ctx, q.TargetSettlementId) && q.Stage == "feast")
                {
                    StoryPrompt p = Prompt(q, q.GiverName, "", "A feast? With them? ... Well, if they're coming, we can't look mean. Did you bring the grain?");
                    // The grain cost is a fixed 3; the reason is non-empty while the party carries
                    // fewer, naming the shortfall.
                    p.Options.Add(Option("feast", "Lay out the feast. (" + 3 + " grain)",
                        c.CargoCount(c.State.PlayerParty, "good.grain") < 3 ? "You need " + 3 + " grain in your cargo." : "",
                        "Both villages make peace: they grow, and you are remembered."));
                    p.Options.Add(Option("close", "Not yet."));
                    return p;
                }
                // Null means this quest has no scene where the player is now.
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // Close changes nothing and keeps the stage, so the same prompt returns on the
                // next visit.
                if (option == "close") return CommandResult.Success("");
                Settlement mine = c.State.Settlements.Require(q.TargetSettlementId), far = c.State.Settlements.Require(q.OtherSettlementId);
                // This holds the id of the rival village's notable, not a faction; it may be null,
                // and every relation change for the rival side goes to it.
                string faction = c.SettlementNotable(far.Id)?.Id;
                switch (option)
                {
                    case "fine":
                        // The gold is checked again because the market may have changed since the
                        // prompt was built.
                        if (far.Market.Gold < Fine) return CommandResult.Fail(far.Name + " cannot pay.");
                        // Fine moves from the rival's market to the giver's market, so the giver's
                        // village is paid from the rival's purse, not the player's.
                        c.MoveMarketGold(far, mine, Fine);
                        c.AdjustNotableRelation(faction, -10, "you made them pay " + mine.Name);
                        q.Stage = "report";
                        QuestLog(c, q, far.Name + " paid " + Fine + " denars to " + mine.Name + ".");
                        return CommandResult.Success(far.Name + " pays. Tell " + mine.Name + ".");
                    case "threaten":
                        c.AdjustNotableRelation(faction, -15, "you threatened them");
                        // Prosperity is floored at zero, so a village at 6 drops to 0, not to -4.
                        far.Prosperity = Math.Max(0, far.Prosperity - 10);
                        // The crime, weight 8, is charged to the crime faction over the rival
                        // village and tied to that village's id.
                        c.AddCrime(c.CrimeFactionOf(far), 8, "threatening the villagers of " + far.Name, far.Id);
                        q.Stage = "report";
                        QuestLog(c, q, "You frightened " + far.Name + " into an apology.");
                        return CommandResult.Success(far.Name + " apologises, trembling. Tell " + mine.Name + ".");
                    // Siding with the rival ends the quest at once as a success, with no report
                    // visit; the giver loses 10 relation.
                    case "sideb":
                        c.AdjustNotableRelation(faction, 10, "you took their side");
                        c.AdjustNotableRelation(q.GiverNotableId, -10, "you took the other village's side");
                        c.EndQuest(q, QuestStatus.Succeeded, "You took " + far.Name + "'s side in the feud with " + mine.Name + ".");
                        return CommandResult.Success(far.Name + " is delighted. " + mine.Name + " is not.");
                    case "persuade":
                        // The experience is granted before the roll, so it is earned whether or
                        // not the villages agree.
                        c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 40, true);
                        // The roll draws from the quest random stream with the same chance the
                        // prompt showed.
                        if (c.State.Random.Get(QuestStream).Chance(Persuade(c)))
                        {
                            c.AdjustNotableRelation(faction, 5, "you talked of peace");
                            q.Stage = "feast";
                            QuestLog(c, q, far.Name + " agrees to a feast of reconciliation in " + mine.Name + ".");
                            return CommandResult.Success("They agree to a feast. Bring " + 3 + " grain to " + mine.Name + ".");
                        }
                        // A failed roll costs both notables 3 relation and ends the quest as
                        // Failed.
                        c.AdjustNotableRelation(faction, -3, "you meddled");
                        c.AdjustNotableRelation(q.GiverNotableId, -3, "you meddled");
                        c.EndQuest(q, QuestStatus.Failed, "Neither " + mine.Name + " nor " + far.Name + " would hear of peace. The feud goes on.");
                        return CommandResult.Success("They will not hear of it.");
                    // Collect is offered only in the report stage at the giver's village, after
                    // the fine or the threat.
                    case "collect":
                        c.AdjustNotableRelation(q.GiverNotableId, 10, "you stood up for them");
                        c.State.PlayerClan.Renown += 1;
                        c.EndQuest(q, QuestStatus.Succeeded, "You made " + far.Name + " pay " + mine.Name + " for the trouble.");
                        return CommandResult.Success(mine.Name + " is satisfied.");
                    case "feast":
                        // Cargo is checked again, since grain may have been sold or used after the
                        // prompt was shown.
                        if (c.CargoCount(c.State.PlayerParty, "good.grain") < 3) return CommandResult.Fail("You need " + 3 + " grain.");
                        int left = c.CargoCount(c.State.PlayerParty, "good.grain") - 3;
                        // The grain entry is removed when nothing is left instead of being kept at
                        // zero; 5 grain leaves 2, exactly 3 removes the key.
                        if (left == 0) c.State.PlayerParty.Cargo.Remove("good.grain"); else c.State.PlayerParty.Cargo["good.grain"] = left;
                        c.AdjustNotableRelation(q.GiverNotableId, 10, "you made peace");
                        c.AdjustNotableRelation(faction, 10, "you made peace");
                        // Unlike the threat, these gains have no upper cap.
                        mine.Prosperity += 10;
                        far.Prosperity += 10;
                        c.State.PlayerClan.Renown += 3;
                        c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 60, true);
                        c.EndQuest(q, QuestStatus.Succeeded, "The feud between " + mine.Name + " and " + far.Name + " ended over a feast you laid out.");
                        return CommandResult.Success("Peace, and pie.");
                }
                // Any option id not handled above, including ids from other stages, fails without
                // changing state.
                return CommandResult.Fail("That choice is not open.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string mine = c.State.Settlements.Get(q.TargetSettlementId)?.Name, far = c.State.Settlements.Get(q.OtherSettlementId)?.Name;
                // The first goal's wording follows q.Approach ("side" means demanding amends), and
                // it counts as done once the stage is report or feast.
                List<QuestObjective> list = new List<QuestObjective> { Goal(q.Approach == "side" ? "Demand amends from " + far : "Hear " + far + "'s side", q.Stage == "report" || q.Stage == "feast") };
                if (q.Stage == "feast")
                    list.Add(Goal("Bring " + 3 + " grain to " + mine + " for a feast of peace (" + Math.Min(3, c.CargoCount(c.State.PlayerParty, "good.grain")) + " aboard)", false));
                else
                    list.Add(Goal("Return to " + mine, false));
                return list;
            }

            public override string Summary(Campaign c, QuestState q)
            {
                // The journal line is the giver village's name followed by the quest's stored
                // note.
                return c.State.Settlements.Get(q.TargetSettlementId)?.Name + " says " + q.Note + ".";
            }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The single map marker points at the rival village while the player still has to
                // visit it, and at the giver's village afterwards.
                yield return q.Stage == "demand" || q.Stage == "listen" ? q.OtherSettlementId : q.TargetSettlementId;
            }
        }

        /// <summary>A legion gone quiet on its job a hundred years ago, still out there on the hillside,
        /// kneeling or not.</summary>
        private sealed class LegionStory : QuestTemplate
        {
            public override string Id { get { return "story.legion"; } }
            public override QuestSource Source { get { return QuestSource.Chain; } }
            public override string[] GiverKinds { get { return new[] { "tavern" }; } }

            /// <summary>
            /// PayChest is the gold paid on victory; Kneel is the number of troops asked of
            /// JoinPlayer when the legion kneels.
            /// </summary>
            private const long PayChest = 800;
            private const int Kneel = 4;

            public override int Days { get { return 40; } }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement home = giver.Settlement;
                // No offer is made unless a hideout exists near the giver's settlement and at
                // least one legion unit fits the filter for its culture.
                if (c.NearestHideout(home.Position) == null || LegionUnits(c, home.CultureId).Count == 0) return null;
                // Quantity, drawn from rng.Range(10, 15), is later the size of the band spawned
                // for the battle.
                return new QuestState { Title = "The Lost Legion", TargetSettlementId = home.Id, Quantity = rng.Range(10, 15) };
            }

            private static List<string> LegionUnits(Campaign c, string regionCulture)
            {
                // Picks foot units of tier 2 or more with Slots at most 1 and Workload at most 2,
                // sorts them by tier from highest and then by Id in ordinal order, and keeps up to
                // three ids.
                Func<string, List<string>> pick = culture => c.Content.Units
                    .Where(u => u.Culture == culture && u.Tier >= 2 && !u.Mounted && u.Slots <= 1 && u.Workload <= 2)
                    .OrderByDescending(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).Take(3).Select(u => u.Id).ToList();
                // Units of the "ancient" culture come first; the region's culture is used only
                // when none fit, and the result can still be empty.
                List<string> strong = pick("ancient");
                return strong.Count > 0 ? strong : pick(regionCulture);
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "A hundred years ago a legion marched into the hills past " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ". They never marched out.",
                    "Their standard is still out there, they say. And their pay chest. And... them. Every soldier in this tavern has a story. Mine is true.",
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                // There is one option, and Accept ignores the approach it sends.
                return new List<StoryOption> { Option("seek", "I'll find the Lost Legion.", "", "Start at the legion's old camp; it is marked on your map.") };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                Settlement home = c.State.Settlements.Require(q.TargetSettlementId);
                // The camp site is placed between StrategicRange(4) and StrategicRange(9) from the
                // home settlement, using the quest random stream.
                DiscoverySite site = c.NewQuestSite(q, SiteKind.Camp, "The Legion's last camp", home.Position, c.StrategicRange(4), c.StrategicRange(9), c.State.Random.Get(QuestStream));
                q.TargetSiteId = site.Id;
                q.Stage = "camp";
                return CommandResult.Success("The legion's old camp is marked on your map.");
            }

            /// <summary>
            /// Rest chance is VillageTradeProsperity plus leadership/200, capped at
            /// BaseSellMarkdown and floored at 0.1; leadership 60 adds 0.3 before the cap.
            /// </summary>
            private double Rest(Campaign c) { return Math.Max(0.1, Math.Min(BaseSellMarkdown, VillageTradeProsperity + c.Skill("leadership") / 200.0)); }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // This story plays only at discovery sites, never in towns or villages.
                if (ctx.Site == null) return null;
                if (q.Stage == "camp" && ctx.Site.Id == q.TargetSiteId)
                {
                    StoryPrompt p = Prompt(q, "", "", "Ditches and a rampart, grown over with thistles. Tent pegs of bronze. The camp was left in a hurry.");
                    p.Title = ctx.Site.Name;
                    p.Options.Add(Option("search", "Search the camp. (4 hours)", "", "Your party waits here while you search."));
                    p.Options.Add(Option("close", "Come back later.", "", ""));
                    return p;
                }
                // The second scene plays only at the battlefield site that the camp search
                // creates.
                if (q.Stage == "stand" && ctx.Site.Id == q.OtherSiteId)
                {
                    StoryPrompt p = Prompt(q, "", "", "Mist on the hillside. Rusted shields lie in rows, as if the men who held them simply lay down.", "Then the rows stand up.");
                    p.Title = ctx.Site.Name;
                    p.Options.Add(Option("standard", "Raise their standard and call them to rest. (" + (int)Math.Round(Rest(c) * 100) + "% chance)", "",
                        "Leadership decides it. If they kneel, some may follow you; if not, they attack."));
                    p.Options.Add(Option("fight", "Draw swords!", "", "Fight the legion. Their pay chest is the prize."));
                    p.Options.Add(Option("leave", "Back away slowly and leave them to their rest.", "", "The story ends here."));
                    return p;
                }
                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") return CommandResult.Success("");
                // One stream serves the battlefield placement, the kneel roll and the band spawn
                // below.
                RandomStream rng = c.State.Random.Get(QuestStream);
                Settlement home = c.State.Settlements.Require(q.TargetSettlementId);
                // In the camp stage every option except close counts as searching.
                if (q.Stage == "camp")
                {
                    // The search waits 4 hours first; if the wait fails, its result is returned
                    // and the stage, sites and experience stay unchanged.
                    CommandResult w = c.Wait(4);
                    if (!w.Ok) return w;
                    DiscoverySite camp = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.TargetSiteId);
                    if (camp != null) { camp.Explored = true; camp.ExploredMinute = c.State.Clock.Minute; camp.Outcome = "A map scratched on a shield."; }
                    // The battlefield lies between 8 and 15 strategic ranges from the camp, or
                    // from home if the camp record is missing.
                    DiscoverySite spot = c.NewQuestSite(q, SiteKind.Battlefield, "The Legion's last stand", camp?.Position ?? home.Position, c.StrategicRange(8), c.StrategicRange(15), rng);
                    q.OtherSiteId = spot.Id;
                    q.Stage = "stand";
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 40, true);
                    QuestLog(c, q, "On the inside of a shield, a map: the way the legion marched. The place where it ends is marked with a skull.");
                    return CommandResult.Success("A map on a shield shows where the legion made its last stand.");
                }
                // stand
                DiscoverySite site = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.OtherSiteId);
                // The culture comes from the site's region settlement and falls back to home; the
                // empty id keeps Get from receiving null.
                Settlement culture = c.State.Settlements.Get(site?.RegionSettlementId ?? "") ?? home;
                List<string> legion = LegionUnits(c, culture.CultureId);

                // Leaving marks the site explored and ends the quest as a success with 2 renown
                // and no fight.
                if (option == "leave")
                {
                    if (site != null) { site.Explored = true; site.ExploredMinute = c.State.Clock.Minute; site.Outcome = "You left the legion to rest."; }
                    c.State.PlayerClan.Renown += 2;
                    c.EndQuest(q, QuestStatus.Succeeded, "You found the Lost Legion and left them to their rest.");
                    return CommandResult.Success("You leave the dead in peace.");
                }
                if (option == "standard")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 60, true);
                    // The leadership experience is granted before the roll, so it is earned
                    // whether or not they kneel.
                    if (rng.Chance(Rest(c)))
                    {
                        if (site != null) { site.Explored = true; site.ExploredMinute = c.State.Clock.Minute; site.Outcome = "The legion knelt to its standard."; }
                        // Only the top unit in the list is offered to join; kept is the count
                        // JoinPlayer returns, and 0 when the list is empty, which switches the
                        // ending text to the mist line.
                        int kept = legion.Count == 0 ? 0 : c.JoinPlayer(legion[0], Kneel);
                        c.State.PlayerClan.Renown += 10;
                        c.EndQuest(q, QuestStatus.Succeeded, "The Lost Legion knelt to its standard." + (kept > 0 ? " " + kept + " of them, " + c.UnitDef(legion[0])?.Name + ", follow you now." : " They faded into the mist."));
                        return CommandResult.Success("They kneel.");
                    }
                    QuestLog(c, q, "The legion does not kneel.");
                    // fall through to battle
                }
                // The fight option and a failed kneel roll both reach this spawn; when no band can
                // be made, the quest ends as Cancelled instead of going to battle.
                Party band = c.SpawnQuestBand(site?.Position ?? c.State.PlayerParty.Position, "The Lost Legion", q.Quantity, legion, rng);
                if (band == null)
                {
                    c.EndQuest(q, QuestStatus.Cancelled, "The mist rolls in, and the legion is gone.");
                    return CommandResult.Success("The legion is gone.");
                }
                // The band is moved 0.6 to 1.2 from the player and made to think now, so it moves
                // on the player at once.
                band.Position = c.QuestSpotNear(c.State.PlayerParty.Position, 0.6, 1.2, rng);
                band.NextThinkMinute = c.State.Clock.Minute;
                // TargetPartyId links the band to OnVictory and Invalid, which both read it in the
                // battle stage.
                q.TargetPartyId = band.Id;
                q.Stage = "battle";
                return CommandResult.Success(option == "standard" ? "They do not kneel. The legion attacks!" : "The legion marches on you!");
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Any other win, or a win in another stage, returns an empty string and changes
                // nothing.
                if (q.Stage != "battle" || !beaten.Contains(q.TargetPartyId)) return "";
                RandomStream rng = c.State.Random.Get(QuestStream);
                // The 800 is credited to the player clan through the ledger under Discovery.
                c.State.Transact(c.State.PlayerClan, PayChest, LedgerAccount.Discovery, "The Lost Legion's pay chest");
                string blade = c.GiveRelicWeapon("The Legate's Blade", rng);
                c.State.PlayerClan.Renown += 15;
                DiscoverySite spot = c.State.Quests.Sites.FirstOrDefault(s => s.Id == q.OtherSiteId);
                // The site is marked explored only if its record can still be found.
                if (spot != null) { spot.Explored = true; spot.ExploredMinute = c.State.Clock.Minute; spot.Outcome = "You defeated the Lost Legion."; }
                c.EndQuest(q, QuestStatus.Succeeded, "You defeated the Lost Legion and took its pay chest (" + PayChest + " denars) and " + blade + ".");
                return "The Lost Legion falls. Their pay chest holds " + PayChest + " denars, and " + blade + ".";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // In the battle stage the quest becomes invalid once the band is gone; an empty
                // string means it is still valid.
                if (q.Stage == "battle" && PartyGone(c.State.Parties.Get(q.TargetPartyId))) return "The legion melted back into the mist.";
                return "";
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                // The second goal is ticked only in the battle stage, so a legion that kneels or
                // is left alone ends the quest with it still open.
                return new List<QuestObjective>
                {
                    Goal("Search the legion's old camp", q.Stage != "camp"),
                    Goal("Find the legion's last stand", q.Stage == "battle"),
                    Goal(q.Stage == "battle" ? "Defeat the Lost Legion" + c.KnownPartyWhereabouts(q.TargetPartyId) : "Lay the legion to rest, one way or another", false),
                };
            }

            public override string Summary(Campaign c, QuestState q) { return "A legion marched into the hills a hundred years ago and never came out."; }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // Site markers carry a "site:" prefix, while the band's marker is its bare party
                // id.
                if (q.Stage == "camp") yield return "site:" + q.TargetSiteId;
                if (q.Stage == "stand") yield return "site:" + q.OtherSiteId;
                // The band is shown on the map only while the player has a sighting of it.
                if (q.Stage == "battle" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) yield return q.TargetPartyId;
            }
        }
    }
}
