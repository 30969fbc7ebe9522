/*
 * Defines quest templates that build, offer, advance and settle three kinds of quest, plus two
 * small record types. A quest starts in `TryOffer`, which returns a new `QuestState` or null.
 * `OfferLines` and `OfferOptions` show the offer, and `Accept` sets the first `Stage` string from
 * the player's chosen approach. After that, `Stage` and `Choose` handle prompts at the giver or a
 * site, `OnVictory` moves the stage on when the target band is beaten, and `Invalid` reports when
 * the quest can no longer finish. `Objectives`, `Summary` and `Places` read the same `QuestState`
 * for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// A candidate action with a numeric `Score`, text fields and an `Apply` delegate that
        /// carries out the choice when invoked; `AttacksPlayer` flags options aimed at the player.
        /// </summary>
        internal sealed class AiOption
        {
            public string Task;
            public double Score;
            public string Detail;
            public Action Apply;
            public bool AttacksPlayer;
        }

        internal sealed class WarRecord
        {
            /// <summary>
            /// Clock minute from which this record counts; `Other` starts as an empty string rather
            /// than null.
            /// </summary>
            public long SinceMinute;
            public string Other = "";
        }

        // Quests generated from the legends: one per legend unit.
        internal sealed class LegendQuest : QuestTemplate
        {
            /// <summary>
            /// Legend definition this template was built from; every id, text and task choice below
            /// reads from it.
            /// </summary>
            private readonly LegendDef _l;

            public LegendQuest(LegendDef l) { _l = l; }

            /// <summary>
            /// Example: a legend whose `Unit` is "u.x" gets the id "legend.u.x", so each legend
            /// unit has its own quest id.
            /// </summary>
            public override string Id { get { return "legend." + _l.Unit; } }
            public override QuestSource Source
            {
                get
                {
                    // "lord" maps to `Lord`, "tavern" to `Chain`, and any other giver kind falls
                    // back to `Notable`.
                    return _l.QuestGiver == "lord" ? QuestSource.Lord : _l.QuestGiver == "tavern" ? QuestSource.Chain : QuestSource.Notable;
                }
            }

            public override string[] GiverKinds { get { return new[] { _l.QuestGiver }; } }
            /// <summary>
            /// Hunt quests take their day count from `HideoutGangMin`; every other task uses
            /// `ClanCaravanSize`.
            /// </summary>
            public override int Days { get { return _l.QuestTask == "hunt" ? HideoutGangMin : ClanCaravanSize; } }

            /// <summary>
            /// Only "deliver" counts as a delivery; every other task value is handled as a hunt
            /// throughout this class.
            /// </summary>
            private bool Deliver { get { return _l.QuestTask == "deliver"; } }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // One roll per giver each week; otherwise nothing doing.
                long weekNumber = c.State.Clock.Day / 7L;
                // Hashing the quest id, giver id, week number and world seed gives the same roll
                // for the same giver all week, so asking again that week cannot reroll it. The `%
                // 10000` keeps the roll in 0–9999. Example: on day 20, `weekNumber` is 2.
                ulong roll = StableHash.Fnv1a64(Id + "|" + giver.Id + "|" + weekNumber.ToString(CultureInfo.InvariantCulture) + "|" + c.State.Random.Seed.ToString(CultureInfo.InvariantCulture)) % 10000UL;
                // The roll, scaled by `ProsperityCeiling`, must come out under 0.2 for the offer
                // to go ahead; otherwise nothing is offered this week.
                if ((roll / ProsperityCeiling) >= 0.2)
                {
                    return null;
                }

                // A legend whose unit has no definition, or a giver with no settlement, yields no
                // offer.
                if (c.UnitDef(_l.Unit) == null || giver.Settlement == null)
                {
                    return null;
                }

                // Hunt quests also need a hideout near the giver's settlement; delivery quests
                // skip this check.
                if (!Deliver && c.NearestHideout(giver.Settlement.Position) == null)
                {
                    return null;
                }

                // `Quantity` is the number of troops promised. `TargetSettlementId` is the giver's
                // settlement, where the quest is handed in unless the giver is a lord.
                QuestState q = new QuestState { Title = _l.QuestTitle, UnitId = _l.Unit, TargetSettlementId = giver.Settlement.Id, Quantity = _l.QuestJoin, Note = _l.Story };
                if (Deliver)
                {
                    // An unknown `QuestGood` id cancels the offer rather than creating a delivery
                    // with no good.
                    TradeGoodDef g = global::TabsBannerlord.Core.Content.TradeGoods.Get(_l.QuestGood);
                    if (g == null)
                    {
                        return null;
                    }

                    q.GoodId = g.Id;
                    // Horses need fewer units than other goods. Example: a `Range(0, 3)` result of
                    // 2 gives 6 horses, while the same result for another good gives 8.
                    q.Needed = (g.Id == "good.horses") ? 4 + rng.Range(0, 3) : 6 + rng.Range(0, 5);
                }
                else
                {
                    // Hunt quests store the bandit band's size in `Needed`; `Accept` later spawns
                    // a band of that size.
                    q.Needed = 7 + rng.Range(0, 5);
                }

                return q;
            }

            private long PayCost(QuestState q)
            {
                TradeGoodDef g = global::TabsBannerlord.Core.Content.TradeGoods.Get(q.GoodId);
                // Unit price times `Needed` times `SiteReach`, rounded by `Round10`. Hunt quests
                // have no `GoodId`, so the lookup finds nothing and `MercenaryRetainer` stands in
                // for the unit price.
                return Round10(((g != null) ? g.BasePrice : MercenaryRetainer) * q.Needed * SiteReach);
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                UnitDef u = c.UnitDef(q.UnitId);
                List<string> lines = new List<string> { _l.Story };
                // The unit name gets an "s" unless exactly one troop joins; an unknown unit leaves
                // the name empty.
                lines.Add(Deliver ? ("Bring " + q.Needed + " " + QuestTemplate.GoodName(q.GoodId).ToLowerInvariant() + " and " + q.Quantity + " " + (u != null ? u.Name : "") + (q.Quantity == 1 ? "" : "s") + " will join you.") : ("Beat about " + q.Needed + " bandits nearby and " + q.Quantity + " " + (u != null ? u.Name : "") + (q.Quantity == 1 ? "" : "s") + " will join you."));
                return lines;
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                List<StoryOption> options = new List<StoryOption>();
                if (Deliver)
                {
                    // Lord givers travel, so the hint adds that the goods may go wherever the lord
                    // is instead of the target settlement.
                    options.Add(QuestTemplate.Option("deliver", "I'll bring the " + QuestTemplate.GoodName(q.GoodId).ToLowerInvariant() + ".", "", "Bring " + q.Needed + " to " + (c.State.Settlements.Get(q.TargetSettlementId) != null ? c.State.Settlements.Get(q.TargetSettlementId).Name : "") + ((q.Source == QuestSource.Lord) ? (" (or wherever " + q.GiverName + " is)") : "") + "."));
                    long price = PayCost(q);
                    // The third argument is the reason the choice cannot be taken; it is filled
                    // only when clan gold is below the price and left empty otherwise.
                    options.Add(QuestTemplate.Option("pay", "Pay for them instead. (" + price.ToString("N0") + " denars)", (c.State.PlayerClan.Gold < price) ? ("You cannot spare " + price.ToString("N0") + " denars.") : "", "Settled at once: the troops join you now."));
                }
                else
                {
                    options.Add(QuestTemplate.Option("hunt", "I'll deal with the bandits.", "", "Beat them, then come back."));
                }

                return options;
            }

            /// <summary>
            /// `approach` comes from the option ids offered above. Any value other than "pay" or
            /// "hunt" falls through to the gather stage used by deliveries.
            /// </summary>
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (approach == "pay")
                {
                    // The price is recomputed here rather than stored, so it uses the same
                    // `PayCost` formula as the option label.
                    long price = PayCost(q);
                    Settlement where = c.State.Settlements.Get(q.TargetSettlementId);
                    if (where == null || where.Market == null)
                    {
                        return CommandResult.Fail("There is nobody to pay here.");
                    }

                    // Payment goes to the target settlement's market; on failure nothing has been
                    // granted yet, so the quest stays as it was.
                    if (!c.PlayerPaysMarket(where, price, "Paid for " + q.Title))
                    {
                        return CommandResult.Fail("You cannot spare " + price.ToString("N0") + " denars.");
                    }

                    string said = Grant(c, q);
                    // Paying ends the quest at once with the same grant text that a delivery or
                    // hunt would give.
                    c.EndQuest(q, QuestStatus.Succeeded, said, 0);
                    return CommandResult.Success(said);
                }

                if (approach == "hunt")
                {
                    Settlement near = c.State.Settlements.Require(q.TargetSettlementId);
                    string[] names = new[] { "Thieves", "Wreckers", "Bandits", "Cutthroats" };
                    // Band names and composition come from the shared `QuestStream`, not from the
                    // `rng` used at offer time.
                    RandomStream rng = c.State.Random.Get(QuestStream);
                    // The band spawns near the target settlement with `q.Needed` members. A null
                    // result fails the accept, so the quest never enters the hunt stage without a
                    // party to chase.
                    Party band = c.SpawnQuestBand(near.Position, names[rng.Range(0, names.Length)] + " near " + near.Name, q.Needed, null, rng);
                    if (band == null)
                    {
                        return CommandResult.Fail("There are no bandits to be found.");
                    }

                    // The band's id is kept so that `OnVictory`, `Invalid`, `Places` and
                    // `Objectives` can follow that exact party.
                    q.TargetPartyId = band.Id;
                    q.TargetName = band.Name;
                    q.Stage = "hunt";
                    return CommandResult.Success(band.Name + " were last seen near " + near.Name + ".");
                }

                q.Stage = "gather";
                return CommandResult.Success("");
            }

            // Shared by paying, delivering and hunting: the recruits arrive
            // and the giver takes it as a kindness.
            private static string Grant(Campaign c, QuestState q)
            {
                UnitDef u = c.UnitDef(q.UnitId);
                c.State.PlayerParty.Troops.Add(q.UnitId, q.Quantity);
                if (!string.IsNullOrEmpty(q.GiverNotableId))
                {
                    c.AdjustNotableRelation(q.GiverNotableId, 5, "you helped them");
                }
                else if (!string.IsNullOrEmpty(q.GiverHeroId))
                {
                    // Only reached when there is no notable giver, so a quest carrying both ids
                    // raises only the notable relation.
                    c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 5);
                }

                c.State.PlayerClan.Renown += 2;
                string said = q.Quantity + " " + (u != null ? u.Name : "") + (q.Quantity == 1 ? "" : "s") + " joined your party.";
                c.State.AddLog(LogCategory.Recruitment, q.Title + ": " + said, q.TargetSettlementId);
                return said;
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Only a hunt-stage quest whose own band is among the beaten parties advances;
                // other victories leave it untouched.
                if (((q.Stage != "hunt") || !beaten.Contains(q.TargetPartyId)))
                {
                    return "";
                }

                q.Stage = "beaten";
                return "The bandits are beaten: go back to " + q.GiverName + ".";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // While hunting, a target party that has disappeared (per `PartyGone`) invalidates
                // the quest; in other stages this always returns empty.
                return ((q.Stage == "hunt") && PartyGone(c.State.Parties.Get(q.TargetPartyId))) ? "Somebody else dealt with the bandits first." : "";
            }

            private bool AtGiver(QuestState q, QuestContext ctx)
            {
                // Lord quests require talking to that hero, wherever they are. Other givers
                // require being at the target settlement.
                return (q.Source == QuestSource.Lord) ? ((ctx != null && ctx.TalkingTo != null && (ctx.TalkingTo.Id == q.GiverHeroId))) : QuestTemplate.At(ctx, q.TargetSettlementId);
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                if (!AtGiver(q, ctx))
                {
                    return null;
                }

                if (q.Stage == "gather")
                {
                    // Cargo is counted each time the prompt is built, so the hand-over option
                    // reflects the current hold.
                    int held = c.CargoCount(c.State.PlayerParty, q.GoodId);
                    StoryPrompt r = QuestTemplate.Prompt(q, q.GiverName, "", new[] { "Have you brought the " + QuestTemplate.GoodName(q.GoodId).ToLowerInvariant() + "?" });
                    r.Options.Add(QuestTemplate.Option("hand", "Hand over " + q.Needed + " " + QuestTemplate.GoodName(q.GoodId).ToLowerInvariant() + ".", (held < q.Needed) ? ("You carry " + held + " of " + q.Needed + ".") : "", ""));
                    r.Options.Add(QuestTemplate.Option("close", "Not yet.", "", ""));
                    // While the party is short of goods the prompt is marked optional and the
                    // hand-over option carries a reason it is blocked.
                    r.Optional = held < q.Needed;
                    return r;
                }

                if (q.Stage == "beaten")
                {
                    StoryPrompt r = QuestTemplate.Prompt(q, q.GiverName, "", new[] { "You did it! As we promised." });
                    r.Options.Add(QuestTemplate.Option("collect", "Welcome them to your party.", "", ""));
                    return r;
                }

                return null;
            }

            /// <summary>
            /// "close" does nothing. "hand" removes the goods first. Every other option, such as
            /// "collect" after a hunt, goes straight to the grant.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close")
                {
                    return CommandResult.Success("");
                }

                if (option == "hand")
                {
                    Party party = c.State.PlayerParty;
                    // Example: carrying 9 with 6 needed leaves 3 aboard; carrying exactly 6
                    // removes the cargo entry instead of keeping a zero count.
                    int left = c.CargoCount(party, q.GoodId) - q.Needed;
                    if (left < 0)
                    {
                        return CommandResult.Fail("You do not carry enough.");
                    }

                    if (left == 0)
                    {
                        party.Cargo.Remove(q.GoodId);
                    }
                    else
                    {
                        party.Cargo[q.GoodId] = left;
                    }
                }

                // The grant comes after the goods are removed, so a short hold returns a failure
                // before any troops are added.
                string said = Grant(c, q);
                c.EndQuest(q, QuestStatus.Succeeded, said, 0);
                return CommandResult.Success(said);
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                if (Deliver)
                {
                    // `Math.Min` caps the aboard count at the amount needed. Example: 9 carried
                    // with 6 needed shows "(6 aboard)".
                    return new List<QuestObjective>
                    {
                        QuestTemplate.Goal("Carry " + q.Needed + " " + QuestTemplate.GoodName(q.GoodId).ToLowerInvariant() + " (" + Math.Min(q.Needed, c.CargoCount(c.State.PlayerParty, q.GoodId)) + " aboard)", c.CargoCount(c.State.PlayerParty, q.GoodId) >= q.Needed),
                        QuestTemplate.Goal("Bring them to " + ((q.Source == QuestSource.Lord) ? q.GiverName : (c.State.Settlements.Get(q.TargetSettlementId) != null ? c.State.Settlements.Get(q.TargetSettlementId).Name : ""))),
                    };
                }

                // The first objective is complete only once the band is beaten; the return trip
                // carries no completion flag.
                return new List<QuestObjective>
                {
                    QuestTemplate.Goal("Beat the bandits" + c.KnownPartyWhereabouts(q.TargetPartyId), q.Stage == "beaten"),
                    QuestTemplate.Goal("Go back to " + q.GiverName),
                };
            }

            public override string Summary(Campaign c, QuestState q) { return q.Note; }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The band is listed as a place only while hunting and only once the player has
                // sighted it; the target settlement is always listed last.
                if (((q.Stage == "hunt") && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)))
                {
                    yield return q.TargetPartyId;
                }

                yield return q.TargetSettlementId;
            }
        }

        // An old soldier's grandfather's sword is robbed from a barrow, and
        // catching the thief's band is part of the finding.
        private sealed class HeirloomStory : QuestTemplate
        {
            /// <summary>
            /// A single fixed id, shared by every heirloom quest.
            /// </summary>
            public override string Id { get { return "story.heirloom"; } }
            public override QuestSource Source { get { return QuestSource.Chain; } }
            public override string[] GiverKinds { get { return new[] { "tavern" }; } }
            public override int Days { get { return 30; } }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // The robbers' hideout is looked up from the giver's settlement, so that
                // settlement must be set.
                Settlement town = giver.Settlement;
                // Needs a hideout somewhere for the robbers to come from.
                if (c.NearestHideout(town.Position) == null)
                {
                    return null;
                }

                string[] blades = new[] { "Wobblefang", "Old Grumbler", "the Turnip Splitter", "Lady Pointy", "Grandfather's Regret" };
                // `Quantity` here is the size of the thief's band spawned at the barrow;
                // `TargetName` holds the sword's name for every later line.
                return new QuestState { Title = "The Heirloom Blade", TargetSettlementId = town.Id, TargetName = blades[rng.Range(0, blades.Length)], Quantity = rng.Range(10, 15) };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                Settlement near = c.State.Settlements.Get(q.TargetSettlementId);
                return new List<string>
                {
                    "Buy an old soldier a drink? ... Thank you. My grandfather's sword, " + q.TargetName + ", was buried with him in a barrow outside " + (near != null ? near.Name : "") + ".",
                    "Last week I went to pay my respects and the stones were pulled aside. Grave robbers. I'm too old to chase them. Will you find it? Bring it home?",
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                return new List<StoryOption> { QuestTemplate.Option("seek", "I'll find your grandfather's sword.", "", "Visit the barrow; follow where it leads.") };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
                // The barrow takes its name from the last space-separated word of the giver's
                // name. It is placed relative to the town using the `StrategicRange(3)` and
                // `StrategicRange(7)` values and the shared quest random stream.
                DiscoverySite site = c.NewQuestSite(q, SiteKind.Barrow, "The barrow of " + q.GiverName.Split(' ').Last() + "'s grandfather", town.Position, c.StrategicRange(3), c.StrategicRange(7), c.State.Random.Get(QuestStream));
                q.TargetSiteId = site.Id;
                q.Stage = "barrow";
                return CommandResult.Success("The barrow lies outside " + town.Name + "; it is marked on your map.");
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The barrow prompt appears only when the player is at this quest's own site.
                if ((q.Stage == "barrow") && (ctx.Site != null) && (ctx.Site.Id == q.TargetSiteId))
                {
                    StoryPrompt p = QuestTemplate.Prompt(q, "", "", new[] { "The barrow's capstones have been levered aside. Boot prints in the mud; a broken spade." });
                    p.Title = ctx.Site.Name;
                    p.Options.Add(QuestTemplate.Option("search", "Search the barrow carefully. (6 hours)", "", "Your party waits here while you search."));
                    // Digging shows a blocking reason when fewer than 10 healthy troops are
                    // present.
                    p.Options.Add(QuestTemplate.Option("dig", "Set the men digging. (2 hours, needs 10 troops)", (c.State.PlayerParty.Troops.TotalHealthy < 10) ? "You need 10 healthy troops to dig." : ""));
                    p.Options.Add(QuestTemplate.Option("close", "Come back later."));
                    return p;
                }

                if (q.Stage == "blade")
                {
                    Settlement home = c.State.Settlements.Get(q.TargetSettlementId);
                    // In the home settlement the player can return the blade or keep it.
                    if ((ctx.Here != null) && (ctx.Here.Id == q.TargetSettlementId))
                    {
                        StoryPrompt r = QuestTemplate.Prompt(q, q.GiverName, "in the tavern of " + (home != null ? home.Name : ""), new[] { "Is that... " + q.TargetName + "! You found it!" });
                        r.Options.Add(QuestTemplate.Option("return", "It's yours. Your grandfather's sword, home again.", "", "Renown, and the old soldier's grandson asks to ride with you."));
                        r.Options.Add(QuestTemplate.Option("keep", "I think I'll keep it.", "", q.TargetName + " goes in your bag. The town will hear of it."));
                        return r;
                    }

                    // Elsewhere, only a town with a notable offers a buyer; villages and castles
                    // give a plain reminder with no sell option.
                    NotableState dealer = (ctx.Here != null) && (ctx.Here.Type == SettlementType.Town) ? c.SettlementNotable(ctx.Here.Id) : null;
                    StoryPrompt p = QuestTemplate.Prompt(q, ((dealer != null) ? dealer.Name : null) ?? "", (dealer != null) ? (dealer.Occupation + " of " + ctx.Here.Name) : "", new[] { (dealer != null) ? "That is a fine old blade. I would pay well for it." : "You carry " + q.TargetName + ", the old soldier's sword." });
                    if (dealer != null)
                    {
                        long price = 700L;
                        // The sale is blocked when the market's gold is below the fixed 700-denar
                        // price; `Choose` checks the same amount again.
                        p.Options.Add(QuestTemplate.Option("sell", "Sell it to " + dealer.Name + ". (" + price.ToString() + " denars)", ((ctx.Here.Market.Gold < price)) ? (dealer.Name + " cannot pay that much just now.") : ""));
                    }

                    p.Options.Add(QuestTemplate.Option("keep", "Keep it for yourself.", "", q.TargetName + " goes in your bag."));
                    p.Options.Add(QuestTemplate.Option("close", "Not now."));
                    p.Title = q.Title;
                    // Marked optional so the reminder can be dismissed while carrying the blade
                    // anywhere.
                    p.Optional = true;
                    return p;
                }

                return null;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close")
                {
                    return CommandResult.Success("");
                }

                // The random stream and home settlement are fetched before the stage check, so
                // both the barrow and blade branches use them.
                RandomStream rng = c.State.Random.Get(QuestStream);
                Settlement home = c.State.Settlements.Require(q.TargetSettlementId);
                if (q.Stage == "barrow")
                {
                    // The site is found by id among quest sites; if it has been removed, the
                    // option fails and the stage does not change.
                    DiscoverySite barrow = c.State.Quests.Sites.FirstOrDefault(delegate(DiscoverySite s) { return s.Id == q.TargetSiteId; });
                    if (barrow == null)
                    {
                        return CommandResult.Fail("The barrow is gone.");
                    }

                    // "dig" waits 2 hours and every other option 6. If the wait fails, its result
                    // is returned and the barrow stays unexplored.
                    CommandResult waited = c.Wait((option == "dig") ? 2 : 6);
                    if (!waited.Ok)
                    {
                        return waited;
                    }

                    // The barrow is marked explored with the current minute and a fixed outcome
                    // before the thief's band exists.
                    barrow.Explored = true;
                    barrow.ExploredMinute = c.State.Clock.Minute;
                    barrow.Outcome = "The grave was robbed by Gerrold the Grabby.";
                    // If no band can be spawned, the quest is cancelled rather than left waiting
                    // for a party that never appears.
                    Party thief = c.SpawnQuestBand(barrow.Position, "Gerrold the Grabby's Band", q.Quantity, null, rng);
                    if (thief == null)
                    {
                        c.EndQuest(q, QuestStatus.Cancelled, "The robbers' trail goes cold.", 0);
                        return CommandResult.Success("The trail goes cold.");
                    }

                    // The thief stage hinges on this party id: `OnVictory` advances on its defeat
                    // and `Invalid` ends the quest if it vanishes.
                    q.TargetPartyId = thief.Id;
                    q.Stage = "thief";
                    QuestLog(c, q, "The grave is empty but for a scabbard and a note: \"Thanks for the sword. — G.\" Gerrold the Grabby's band is camped nearby.");
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 30, true);
                    return CommandResult.Success("Gerrold the Grabby took it. His band is camped nearby.");
                }

                // The home settlement's notable may be missing, in which case a null id goes to
                // each relation change below.
                NotableState elder = c.SettlementNotable(home.Id);
                string elderId = elder != null ? elder.Id : null;

                if (option == "return")
                {
                    // Returning gives 8 renown, 60 leadership experience and +5 relation, and may
                    // add one culture soldier.
                    c.State.PlayerClan.Renown += 8;
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 60, true);
                    c.AdjustNotableRelation(elderId, 5, "you brought home an old soldier's sword");
                    UnitDef recruit = c.CultureSoldier(home.CultureId, 4, false);
                    // `JoinPlayer` reports how many actually joined; the grandson line is added
                    // only when that count is above zero.
                    int joined = (recruit != null) ? c.JoinPlayer(recruit.Id, 1) : 0;
                    c.EndQuest(q, QuestStatus.Succeeded, "You brought " + q.TargetName + " home to " + q.GiverName + "." + ((joined > 0) ? (" Their grandson, a " + recruit.Name + ", rides with you now.") : ""), 0);
                    return CommandResult.Success("The old soldier weeps with joy.");
                }

                if (option == "sell")
                {
                    // Must match the 700 shown in the sell option; the market's gold is checked
                    // again because it can change between prompt and choice.
                    long price = 700L;
                    Settlement sell = ctx.Here;
                    if ((sell == null) || (sell.Market == null) || (sell.Market.Gold < price))
                    {
                        return CommandResult.Fail("They cannot pay.");
                    }

                    // Gold leaves the market and enters the clan ledger under the quest account,
                    // so the two balances move together.
                    sell.Market.Gold -= price;
                    c.State.Transact(c.State.PlayerClan, price, LedgerAccount.Quest, q.TargetName + ", sold at " + sell.Name, false);
                    c.AdjustNotableRelation(elderId, -3, "you sold an old soldier's sword");
                    c.EndQuest(q, QuestStatus.Succeeded, "You sold " + q.TargetName + " in " + sell.Name + " for " + price.ToString() + " denars.", 0);
                    return CommandResult.Success("Sold for " + price.ToString() + " denars.");
                }

                // Any option left at this point, which in practice means "keep", puts a relic
                // weapon named after the blade into the bag and costs 3 relation.
                string weapon = c.GiveRelicWeapon(q.TargetName, rng);
                c.AdjustNotableRelation(elderId, -3, "you kept an old soldier's sword");
                c.EndQuest(q, QuestStatus.Succeeded, "You kept " + q.TargetName + " for yourself.", 0);
                return CommandResult.Success(weapon + " is in your bag.");
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Only the thief stage, with this quest's band among those beaten, advances to
                // carrying the blade.
                if (((q.Stage != "thief") || !beaten.Contains(q.TargetPartyId)))
                {
                    return "";
                }

                q.Stage = "blade";
                Settlement home = c.State.Settlements.Get(q.TargetSettlementId);
                return "You took back " + q.TargetName + " from Gerrold the Grabby. Return it to " + q.GiverName + " in " + (home != null ? home.Name : "") + ", or not.";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // While in the thief stage, losing the thief's party ends the quest; once the
                // blade is taken this never fires.
                return ((q.Stage == "thief") && PartyGone(c.State.Parties.Get(q.TargetPartyId))) ? "Somebody else caught Gerrold the Grabby, and the sword vanished." : "";
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                Settlement home = c.State.Settlements.Get(q.TargetSettlementId);
                return new List<QuestObjective>
                {
                    QuestTemplate.Goal("Visit the robbed barrow outside " + (home != null ? home.Name : ""), q.Stage != "barrow"),
                    QuestTemplate.Goal("Catch the grave robbers" + ((q.Stage == "thief") ? c.KnownPartyWhereabouts(q.TargetPartyId) : ""), q.Stage == "blade"),
                    QuestTemplate.Goal("Bring " + q.TargetName + " home to " + q.GiverName + " in " + (home != null ? home.Name : "") + " (or keep it, or sell it)"),
                };
            }

            public override string Summary(Campaign c, QuestState q) { return "An old soldier's family sword, " + q.TargetName + ", was stolen from a barrow."; }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                if (q.Stage == "barrow")
                {
                    // Sites use a "site:" prefix, which keeps them apart from party and settlement
                    // ids in the same list.
                    yield return "site:" + q.TargetSiteId;
                }

                if ((q.Stage == "thief") && c.State.PlayerSightings.ContainsKey(q.TargetPartyId))
                {
                    yield return q.TargetPartyId;
                }

                yield return q.TargetSettlementId;
            }
        }

        // An old quarrel between a village and a neighbouring one, taken up
        // by the village elder: hear the other side.
        private sealed partial class FeudStory : QuestTemplate
        {
            private const long Fine = 200L;
            /// <summary>
            /// The feast grain amount is stored as `Quantity` alongside grain as `GoodId` when the
            /// quest is offered.
            /// </summary>
            private const int FeastGrain = 3;

            public override string Id { get { return "story.feud"; } }
            public override QuestSource Source { get { return QuestSource.Chain; } }
            public override string[] GiverKinds { get { return new[] { "village" }; } }
            /// <summary>
            /// Feud quests run for 20 days.
            /// </summary>
            public override int Days { get { return 20; } }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // The nearest friendly village within reach whose elder will
                // lend you an ear.
                Settlement village = giver.Settlement;
                // Candidates must be other villages with a notable, judged friendly by
                // `ContractFriendlySettlement`, and within `StrategicRange(20)` of the giver's
                // village. The nearest is chosen, with ties broken by ordinal id, so the same map
                // always picks the same rival.
                Settlement other = c.State.Settlements.Where(delegate(Settlement s)
                {
                    return (s.Type == SettlementType.Village) && (s.Id != village.Id) && (c.SettlementNotable(s.Id) != null) && c.ContractFriendlySettlement(s);
                }).Where(delegate(Settlement s)
                {
                    return Vec2.Distance(s.Position, village.Position) <= c.StrategicRange(20);
                }).OrderBy(delegate(Settlement s) { return Vec2.Distance(s.Position, village.Position); }).ThenBy(delegate(Settlement s) { return s.Id; }, StringComparer.Ordinal).FirstOrDefault();
                if (other == null)
                {
                    return null;
                }

                string[] wrongs = new[]
                {
                    other.Name + "'s goat ate our prize cabbages. All of them. Then it ate the fence",
                    "someone moved the boundary stones in the night, and the tracks lead to " + other.Name,
                    "they stole Lady Honkington, our prize goose, and now she lays for " + other.Name,
                    other.Name + "'s bell-ringer starts at dawn on purpose, and points the bell at us",
                };
                return new QuestState
                {
                    Title = "Bad blood between " + village.Name + " and " + other.Name,
                    TargetSettlementId = village.Id,
                    OtherSettlementId = other.Id,
                    TargetName = c.SettlementNotable(other.Id).Name,
                    Note = wrongs[rng.Range(0, wrongs.Length)],
                    GoodId = "good.grain",
                    Quantity = FeastGrain,
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "You'll have heard about " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + ". No? Well. " + Capital(q.Note) + ".",
                    "We want justice! Or at least an apology. And the goose back, if it comes to that.",
                };
            }

            private static string Capital(string s)
            {
                // Upper-cases only the first character. Example: "someone moved the stones"
                // becomes "Someone moved the stones"; null or empty text is returned as it is.
                return string.IsNullOrEmpty(s) ? s : (char.ToUpperInvariant(s[0]) + s.Substring(1));
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                return new List<StoryOption>
                {
                    QuestTemplate.Option("side", "You are in the right. I'll make " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + " pay.", "", "Go to " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + " and demand amends."),
                    QuestTemplate.Option("mediate", "Let me hear both sides first.", "", "Go to " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + " and listen; perhaps the feud can end."),
                };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // Any approach other than "side", including "mediate", starts the listening stage.
                q.Stage = (approach == "side") ? "demand" : "listen";
                return CommandResult.Success("Go to " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + ".");
            }

            // How well the elder hears you: your diplomacy.
            private double Persuade(Campaign c)
            {
                // Builds 0.3 plus diplomacy divided by 200, then clamps it between
                // `WeaponSkillDamageBonus` and `EscortSpeedFactor`. Example: diplomacy 40 gives
                // 0.5 before clamping.
                return Math.Max(WeaponSkillDamageBonus, Math.Min(EscortSpeedFactor, 0.3 + c.Skill("diplomacy") / 200.0));
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // The feud becomes invalid as soon as the rival village no longer has a notable,
                // whatever the stage.
                return (c.SettlementNotable(q.OtherSettlementId) == null) ? ("There is nobody left in " + (c.State.Settlements.Get(q.OtherSettlementId) != null ? c.State.Settlements.Get(q.OtherSettlementId).Name : "") + " to quarrel with.") : "";
            }
        }
    }
}
