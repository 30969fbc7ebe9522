/*
 * Quest templates for lords and notables, plus the record type for authored story events. Each
 * template follows the same flow: TryOffer builds a QuestState or returns null, and OfferLines and
 * OfferOptions present it. Accept holds the reward through HoldQuestEscrow and sets q.Stage.
 * Hourly, Daily, OnVictory, OnDefeat and Stage/Choose then move the quest forward until EndQuest
 * closes it. All per-quest data travels in the shared QuestState fields (Stage, Progress, Needed,
 * Quantity, Note, target ids), so the meaning of each field depends on the template. Objectives,
 * Summary and Places only read that state to build journal text and map markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Pathfinding;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// Quests given by lords and notables: the recruits order, clearing the roads, the wagon
    /// escort and the village rustlers, plus the shape of an authored story event.
    public sealed partial class Campaign
    {
        // ---- the lord's recruits order -----------------------------------------------

        /// What a clan commander comes to you for. They fight for the realm, after all, but the
        /// wars have cost them men and the arithmetic must be met somehow.
        private sealed partial class RecruitsOrderQuest : QuestTemplate
        {
            /// <summary>
            /// Builds the one offer option. Its third argument is the "cannot pay" text when the
            /// giver clan's gold is below the reward (a missing clan counts as 0 gold), and an
            /// empty string otherwise.
            /// </summary>
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q,
                QuestContext ctx)
            {
                Clan commander = c.State.Clans.Get(q.GiverClanId);
                List<StoryOption> options = new List<StoryOption>();
                options.Add(Option("raise", "I'll find you " + q.Needed.ToString() + " good men.",
                    (commander == null ? 0 : commander.Gold) < q.Reward
                        ? q.GiverName + " cannot pay just now." : "",
                    "Bring " + q.Needed.ToString() + " troops of tier 2 or better and hand them over"
                    + " in person. " + q.Reward.ToString() + " denars."));
                return options;
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach,
                QuestContext ctx)
            {
                // The reward is held up front. If HoldQuestEscrow refuses, q.Stage stays unset and
                // the quest is not started.
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null))
                {
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                }
                q.Stage = "raise";
                return CommandResult.Success("Raise " + q.Needed.ToString()
                    + " troops of tier 2 or better.");
            }

            /// <summary>
            /// Returns the giver's party only when it can take troops right now. It must be resting
            /// inside a settlement, that settlement must be the one the player is in (ctx.Here),
            /// and it must not be in an encounter. Any failed condition gives null.
            /// </summary>
            private Party GiverParty(Campaign c, QuestState q, QuestContext ctx)
            {
                Hero giver = c.State.Heroes.Get(q.GiverHeroId);
                // A hero with no party yields a null id, so ?? "" keeps the lookup from receiving
                // null.
                Party party = c.State.Parties.Get((giver == null ? null : giver.PartyId) ?? "");
                return party != null && party.State == PartyState.InSettlement && ctx.Here != null
                    && party.CurrentSettlementId == ctx.Here.Id && string.IsNullOrEmpty(party.EncounterId)
                    ? party : null;
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The hand-over prompt appears only during the "raise" stage and only while the
                // player is talking to the giver hero themselves.
                if (q.Stage != "raise" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.GiverHeroId)
                {
                    return null;
                }
                Party giverParty = GiverParty(c, q, ctx);
                // Counts the player's troops of tier 2 or higher that could be handed over.
                int eligible = c.HandableTroops(2);
                StoryPrompt p = Prompt(q, q.GiverName, "", new[] { "Have you found my men?" });
                // Checks the troop shortfall first, so it is reported ahead of an absent giver
                // party. For example, 3 eligible troops against 5 needed shows the count message
                // even when the giver's party is away.
                p.Options.Add(Option("hand", "Hand over " + q.Needed.ToString()
                        + " troops (tier 2 or better).",
                    eligible < q.Needed
                        ? "You have " + eligible.ToString() + " troops of tier 2 or better; "
                          + q.Needed.ToString() + " are needed."
                        : giverParty == null
                            ? q.GiverName + "'s party is not here to take them." : "",
                    "Your lowest-tier troops of tier 2 or better go first. " + q.Reward.ToString()
                    + " denars."));
                p.Options.Add(Option("close", "Not yet.", "", ""));
                return p;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option,
                QuestContext ctx)
            {
                // "close" only dismisses the prompt and leaves the quest in its "raise" stage.
                if (option == "close") { return CommandResult.Success(""); }
                Party giverParty = GiverParty(c, q, ctx);
                // Repeats the prompt's checks, because the giver's party or the player's roster
                // may have changed between showing the prompt and choosing.
                if (giverParty == null || c.HandableTroops(2) < q.Needed)
                {
                    return CommandResult.Fail("You can't hand them over here.");
                }
                // Moves q.Needed troops of tier 2 or better into the giver party's roster. The
                // prompt text promises the lowest tiers go first.
                c.TakeTroops(q.Needed, 2, giverParty.Troops);
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 6);
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 40, true);
                c.EndQuest(q, TabsBannerlord.Core.State.QuestStatus.Succeeded,
                    "You brought " + q.Needed.ToString() + " troops for " + q.GiverName
                    + "'s retinue.", 0);
                return CommandResult.Success("Handed over. " + q.Reward.ToString() + " denars.");
            }

            /// <summary>
            /// The first goal caps the count shown at the number needed. For example, 12 eligible
            /// troops against 8 needed reads "8 with you" and is marked done. The second goal is
            /// always open, because handing over ends the quest instead.
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string place;
                // The return value gives the descriptive whereabouts used in the goal text. The
                // out value is unused here, while Places yields that out value instead.
                string where = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out place);
                int eligible = c.HandableTroops(2);
                List<QuestObjective> list = new List<QuestObjective>();
                list.Add(Goal("Have " + q.Needed.ToString() + " troops of tier 2 or better ("
                    + Math.Min(eligible, q.Needed).ToString() + " with you)", eligible >= q.Needed));
                list.Add(Goal("Hand them to " + q.GiverName + " in person (they are " + where + ")",
                    false));
                return list;
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return q.GiverName + " needs " + q.Needed.ToString() + " trained troops.";
            }
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                string where;
                c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out where);
                yield return where;
            }
        }

        // ---- clear the roads ---------------------------------------------------------

        /// <summary>Break three bandit parties in the giver's own lands.</summary>
        private sealed class RoadsQuest : QuestTemplate
        {
            /// <summary>
            /// The fixed number of bandit parties to break. It is copied into q.Needed at offer
            /// time.
            /// </summary>
            private const int Bands = 3;
            public override string Id { get { return "lord.roads"; } }
            public override QuestSource Source { get { return QuestSource.Lord; } }
            public override string[] GiverKinds { get { return new[] { "lord" }; } }
            public override int Days { get { return 20; } }
            public override string DelegateSkill { get { return "tactics"; } }
            public override int DelegateTroops { get { return HideoutGangMin; } }
            public override int DelegateDays { get { return 8; } }
            public override double DelegateDifficulty { get { return 80.0; } }

            /// <summary>
            /// Offered only when the giver's clan owns at least one settlement. A clan that cannot
            /// be found makes ?.Name null, and string concatenation turns that into an empty title
            /// suffix.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                bool hasLands = c.State.Settlements.Any(s => s.OwnerClanId == giver.Hero.ClanId);
                if (!hasLands) { return null; }
                return new QuestState
                {
                    Title = "Clear the roads of " + c.State.Clans.Get(giver.Hero.ClanId)?.Name,
                    Needed = Bands,
                    Reward = 550 + Round10(rng.Range(0, 150)),
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "Bandits on every road. My merchants won't travel, my villagers won't sell, and"
                        + " my bailiff hides under his bed.",
                    "Break " + Bands.ToString() + " of their bands in my lands and I will pay you"
                        + " handsomely."
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q,
                QuestContext ctx)
            {
                Clan commander = c.State.Clans.Get(q.GiverClanId);
                List<StoryOption> options = new List<StoryOption>();
                // The option is barred with the "cannot pay" text when the giver clan's gold is
                // below the reward. Payment is described as coming when the last band falls.
                options.Add(Option("hunt", "I'll clear your roads.",
                    (commander == null ? 0 : commander.Gold) < q.Reward
                        ? q.GiverName + " cannot pay just now." : "",
                    "Defeat " + Bands.ToString() + " bandit parties near " + q.GiverName
                    + "'s clan's fiefs. " + q.Reward.ToString()
                    + " denars, paid when the last one falls."));
                return options;
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach,
                QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null))
                {
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                }
                q.Stage = "hunt";
                return CommandResult.Success("Defeat " + Bands.ToString()
                    + " bandit parties in " + c.State.Clans.Get(q.GiverClanId)?.Name + "'s lands.");
            }

            /// <summary>
            /// A party counts as being in the giver's lands when it lies within StrategicRange(30)
            /// of any settlement the giver's clan owns now. If fiefs change hands, the area that
            /// counts changes with them.
            /// </summary>
            private bool InLands(Campaign c, QuestState q, Party p)
            {
                return p != null && c.State.Settlements.Any(s =>
                    s.OwnerClanId == q.GiverClanId
                    && Vec2.Distance(s.Position, p.Position)
                        <= c.StrategicRange(30));
            }

            /// <summary>
            /// Credits each beaten bandit party that lies in the giver's lands. Parties that can no
            /// longer be looked up are skipped, and outside the "hunt" stage nothing is counted.
            /// </summary>
            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                if (q.Stage != "hunt") { return ""; }
                int cleared = beaten.Select(id => c.State.Parties.Get(id))
                    .Count(p => p != null && p.Kind == PartyKind.Bandit
                        && InLands(c, q, p));
                if (cleared == 0) { return ""; }
                // Progress is capped at Needed. For example, at 2 of 3, a battle that breaks two
                // qualifying bands gives min(3, 4) = 3 and completes the quest.
                q.Progress = Math.Min(q.Needed, q.Progress + cleared);
                if (q.Progress < q.Needed)
                {
                    return "Bandits broken in " + c.State.Clans.Get(q.GiverClanId)?.Name
                        + "'s lands: " + q.Progress.ToString() + " of " + q.Needed.ToString() + ".";
                }
                // Completion gives +8 clan relation, +3 renown and 40 tactics experience, then
                // ends the quest as succeeded.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 8);
                c.State.PlayerClan.Renown += 3;
                c.GrantSkillExperience(c.State.PlayerHero, "tactics", 40, true);
                c.EndQuest(q, TabsBannerlord.Core.State.QuestStatus.Succeeded,
                    "You cleared the roads of " + c.State.Clans.Get(q.GiverClanId)?.Name
                    + "'s lands.", 0);
                return "The roads are clear: " + q.GiverName + " pays "
                    + q.Reward.ToString() + " denars.";
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                List<QuestObjective> list = new List<QuestObjective>();
                // Shows the current count against Needed, and the goal is marked done once
                // Progress reaches Needed.
                list.Add(Goal("Defeat bandit parties near the fiefs of "
                    + c.State.Clans.Get(q.GiverClanId)?.Name + " ("
                    + q.Progress.ToString() + " / " + q.Needed.ToString() + ")",
                    q.Progress >= q.Needed));
                return list;
            }
            public override string Summary(Campaign c, QuestState q)
            {
                return q.GiverName + " wants the bandits on their roads broken.";
            }
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The giver's first fief.
                return c.State.Settlements.Where(s => s.OwnerClanId == q.GiverClanId)
                    .OrderBy(s => s.Type).ThenBy(s => s.Id, StringComparer.Ordinal)
                    .Select(s => s.Id).Take(1);
            }
        }

        // ---- the notable's escort ----------------------------------------------------

        /// <summary>
        /// A guild's wagons must reach another town's market. You ride with them — 15% slower
        /// than how you normally travel — and if a raiding party comes for them on the way, you
        /// see them off.
        /// </summary>
        private sealed class EscortQuest : QuestTemplate
        {
            /// <summary>
            /// Public so other campaign code can refer to this template by id.
            /// </summary>
            public const string TemplateId = "notable.escort";
            /// <summary>
            /// Cargo descriptions. One is picked at random into q.Note and used in the dialogue,
            /// summary and completion text.
            /// </summary>
            private static readonly string[] Loads = { "cloth and dyes", "wine and oil",
                "salt and spices", "iron tools", "fine pottery", "furs and hides" };

            public override string Id { get { return TemplateId; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            public override string[] GiverKinds { get { return new[] { "town" }; } }
            public override int Days { get { return 14; } }
            public override string DelegateSkill { get { return "tactics"; } }
            public override int DelegateTroops { get { return 8; } }
            public override int DelegateDays { get { return 6; } }
            public override double DelegateDifficulty { get { return 60.0; } }

            /// <summary>
            /// Candidate destinations must meet all of these conditions: be another town, not under
            /// siege, and not hostile to the player or to the origin's owner. They must also lie
            /// between StrategicRange(12) and StrategicRange(60) away and be reachable on the same
            /// navigation component. Sorting by id makes the random pick depend only on the stream,
            /// not on collection order.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement town = giver.Settlement;
                Clan me = c.State.PlayerClan, owner = c.State.Clans.Get(town.OwnerClanId);
                List<Settlement> targets = c.State.Settlements
                    .Where(s => s.Type == SettlementType.Town && s.Id != town.Id
                        && !c.IsSettlementBesieged(s)
                        && !c.State.AreHostile(me, c.State.Clans.Get(s.OwnerClanId))
                        && !c.State.AreHostile(owner, c.State.Clans.Get(s.OwnerClanId))
                        && Vec2.Distance(town.Position, s.Position) >= c.StrategicRange(12)
                        && Vec2.Distance(town.Position, s.Position) <= c.StrategicRange(60)
                        && c.Nav.SameComponent(town.Position, s.Position))
                    .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
                if (targets.Count == 0) { return null; }
                Settlement target = targets[rng.Range(0, targets.Count)];
                // Travel time in days is the straight-line distance divided by one day's strategic
                // range, with a floor of 1.0 to avoid dividing by a tiny value. For example, a
                // route of 20 day-lengths gives 220 + 20 × 9 = 400 plus a random 0–100 before
                // Round10.
                double days = Vec2.Distance(town.Position, target.Position)
                    / Math.Max(1.0, c.StrategicRange(1.0));
                return new QuestState
                {
                    Title = "Wagons for " + target.Name,
                    TargetSettlementId = target.Id,
                    OtherSettlementId = town.Id,
                    TargetName = target.Name,
                    Quantity = rng.Range(3, 7),
                    Note = Loads[rng.Range(0, Loads.Length)],
                    Reward = Round10(220.0 + days * 9.0 + rng.Range(0, 100)),
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "I have " + q.Quantity.ToString() + " wagons of " + q.Note + " that must reach "
                        + q.TargetName + ", and the roads are full of thieves who know it.",
                    "Ride with them. If they arrive whole, you will be paid well; if raiders come,"
                        + " see them off."
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q,
                QuestContext ctx)
            {
                Settlement origin = c.State.Settlements.Get(q.OtherSettlementId);
                List<StoryOption> options = new List<StoryOption>();
                // The reward comes from the origin market's gold rather than a clan purse. A
                // missing origin or market counts as 0, which bars the option.
                options.Add(Option("escort", "I'll take your wagons to " + q.TargetName + ".",
                    (origin == null || origin.Market == null ? 0L : origin.Market.Gold)
                        < q.Reward ? "The merchants can't raise the reward just now." : "",
                    "Travel with the wagons (15% slower) and bring them to " + q.TargetName
                    + ". Raiders may come for them on the way. " + q.Reward.ToString()
                    + " denars."));
                return options;
            }

            /// <summary>
            /// Uses the same test as the offer option, so a delegated escort is refused for the
            /// same reason the player would see. An empty string means the escrow can be raised.
            /// </summary>
            public override string DelegateEscrowReason(Campaign c, QuestState q)
            {
                Settlement origin = c.State.Settlements.Get(q.OtherSettlementId);
                return (origin == null || origin.Market == null ? 0L : origin.Market.Gold)
                    >= q.Reward
                    ? "" : "The merchants can't raise the reward just now.";
            }

            public override bool DelegateEscrow(Campaign c, QuestState q)
            {
                return c.HoldQuestEscrow(q, q.Reward, null,
                    c.State.Settlements.Get(q.OtherSettlementId));
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach,
                QuestContext ctx)
            {
                // Uses Require rather than Get for the origin, unlike the other lookups in this
                // class. Progress is reset to 0 so the ambush in Hourly can happen.
                Settlement origin = c.State.Settlements.Require(q.OtherSettlementId);
                if (!c.HoldQuestEscrow(q, q.Reward, null, origin))
                {
                    return CommandResult.Fail("The merchants can't raise the reward just now.");
                }
                q.Stage = "escort";
                q.Progress = 0;
                return CommandResult.Success("The wagons are with you. Take them to "
                    + q.TargetName + ".");
            }

            /// <summary>
            /// The quest becomes invalid if the destination disappears or its owner turns hostile
            /// to the player's clan. The origin town's fate is not checked.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                Settlement target = c.State.Settlements.Get(q.TargetSettlementId);
                if (target == null) { return "The place is gone."; }
                if (c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(target.OwnerClanId)))
                {
                    return target.Name + " is now an enemy's; the merchants call the wagons back.";
                }
                return "";
            }

            /// <summary>
            /// Progress is 0 until raiders are sent after the travelling player partway along the
            /// route, 1 once they are, and 2 when they have been beaten.
            /// </summary>
            public override void Hourly(Campaign c, QuestState q)
            {
                // Once Progress leaves 0, the ambush check stops running, so at most one raid is
                // set up per escort.
                if (q.Stage != "escort" || q.Progress != 0) { return; }
                Party player = c.State.PlayerParty;
                Settlement origin = c.State.Settlements.Get(q.OtherSettlementId);
                Settlement target = c.State.Settlements.Get(q.TargetSettlementId);
                // Raiders are only sent at the travelling player who is not already in an
                // encounter. Hours spent in a settlement or a fight are skipped.
                if (player == null || origin == null || target == null
                    || player.State != PartyState.Travelling || !string.IsNullOrEmpty(player.EncounterId))
                {
                    return;
                }
                // The floor on total keeps the division defined when origin and destination share
                // a position. h is the straight-line distance from the origin divided by the route
                // length. For example, 40 units out on a 100-unit route gives h = 0.4.
                double total = Math.Max(0.000001, Vec2.Distance(origin.Position, target.Position));
                double h = Vec2.Distance(origin.Position, player.Position) / total;
                // The raid needs at least 30% of the route covered, and it never starts within
                // StrategicRange(3) of the destination.
                if (h < 0.3 || h > EscortSpeedFactor
                    || Vec2.Distance(player.Position, target.Position) < c.StrategicRange(3))
                {
                    return;
                }
                RandomStream rng = c.State.Random.Get(QuestStream);
                // Raider strength is derived from the player's healthy troops plus heroes and
                // clamped to the range 8 to 40.
                int strength = Math.Max(8, Math.Min(40, (int)Math.Round(
                    (player.Troops.TotalHealthy + player.Troops.Heroes.Count) * BaseSellMarkdown)));
                Party raiders = c.SpawnQuestBand(player.Position, "Wagon raiders", strength, null,
                    rng);
                // Progress is set before the null check, so a failed spawn still uses up the
                // single ambush attempt.
                q.Progress = 1;
                if (raiders == null) { return; }
                q.TargetPartyId = raiders.Id;
                // The band is moved to a spot 1.5 to 3.0 away from the player, then ordered to
                // engage the player's party.
                raiders.Position = c.QuestSpotNear(player.Position, 1.5, 3.0, rng);
                c.SetMoveOrder(raiders, OrderKind.Engage, player.Position, player.Id,
                    "ambush");
                QuestLog(c, q, "Raiders are after the wagons!");
                c.Raise(CampaignEventKind.Warning, "Raiders have come for the wagons you are"
                    + " escorting!", true, new[] { raiders.Id });
            }

            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                // Only the band spawned for this escort counts. Beating other parties in the same
                // battle does not advance Progress.
                if (q.Stage != "escort" || string.IsNullOrEmpty(q.TargetPartyId)
                    || !beaten.Contains(q.TargetPartyId)) { return ""; }
                // Progress 2 marks the raid as defeated. Choose reads it to raise the rewards.
                q.Progress = 2;
                return "The raiders are beaten off; the wagons roll on to " + q.TargetName + ".";
            }

            public override string OnDefeat(Campaign c, QuestState q)
            {
                // Losing any battle during the escort fails the quest, whether or not the raiders
                // were the enemy.
                if (q.Stage != "escort") { return ""; }
                c.EndQuest(q, TabsBannerlord.Core.State.QuestStatus.Failed,
                    "The wagons were plundered when you were beaten.", 3);
                return "The merchant's wagons were plundered.";
            }

            /// <summary>
            /// A captor could carry the player away; the wagons cannot follow, so the quest ends.
            /// </summary>
            public override void Daily(Campaign c, QuestState q)
            {
                // Checked daily, so the quest ends on the first daily tick after capture.
                if (q.Stage == "escort"
                    && c.State.Player.Activity == PlayerActivity.Captive)
                {
                    c.EndQuest(q, TabsBannerlord.Core.State.QuestStatus.Failed,
                        "The wagons were lost when you were taken.", 3);
                }
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Only at the destination.
                if (q.Stage != "escort" || !At(ctx, q.TargetSettlementId)) { return null; }
                Settlement origin = c.State.Settlements.Get(q.OtherSettlementId);
                StoryPrompt p = Prompt(q, "The merchants' factor", "in " + q.TargetName, new[]
                {
                    "The wagons from " + (origin == null ? null : origin.Name)
                        + "! Every one of them, too.",
                    "Here is what was promised, and the guild's thanks."
                });
                p.Options.Add(Option("deliver", "Hand over the wagons. ("
                    + q.Reward.ToString() + " denars)", "", ""));
                return p;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option,
                QuestContext ctx)
            {
                // The only option offered at the destination is "deliver", so the option id is not
                // checked. Relation, trade experience and +5 prosperity at the destination apply
                // in every case.
                c.AdjustNotableRelation(q.GiverNotableId, 6, "you brought their wagons through");
                c.GrantSkillExperience(c.State.PlayerHero, "trade", 30, true);
                // A beaten raid is worth more. Progress 2 gives 40 tactics experience and 2
                // renown, and any other progress gives 15 and 1.
                c.GrantSkillExperience(c.State.PlayerHero, "tactics",
                    q.Progress == 2 ? 40 : 15, true);
                c.State.PlayerClan.Renown += q.Progress == 2 ? 2 : 1;
                Settlement dest = c.State.Settlements.Get(q.TargetSettlementId);
                if (dest != null) { dest.Prosperity += 5; }
                c.EndQuest(q, TabsBannerlord.Core.State.QuestStatus.Succeeded,
                    "You brought " + q.Quantity.ToString() + " wagons of " + q.Note
                    + " safely to " + q.TargetName + ".", 0);
                return CommandResult.Success("Delivered. " + q.Reward.ToString() + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                return new List<QuestObjective>
                {
                    Goal("Bring the wagons to " + q.TargetName
                         + (q.Progress == 1
                            ? " (raiders are after them" + c.KnownPartyWhereabouts(q.TargetPartyId)
                              + ")" : ""), false)
                };
            }

            public override string Summary(Campaign c, QuestState q)
            {
                Settlement o = c.State.Settlements.Get(q.OtherSettlementId);
                return q.Quantity.ToString() + " wagons of " + q.Note + " from "
                    + (o != null ? o.Name : null) + " must reach " + q.TargetName + ".";
            }
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The raiders are pointed out on the map only while they are out and the player
                // has a sighting of them. The destination is always listed after them.
                if (q.Progress == 1 && c.State.PlayerSightings.ContainsKey(q.TargetPartyId))
                {
                    yield return q.TargetPartyId;
                }
                yield return q.TargetSettlementId;
            }
        }

        // ---- the story channel -------------------------------------------------------

        /// <summary>
        /// An authored story event: its lines, its options, whether it can be prepared, and
        /// the aftermath text a chosen option resolves to.
        /// </summary>
        internal sealed class StoryEventDefinition
        {
            /// <summary>
            /// Lookup key for the event. Context and Title are free text carried with the
            /// definition.
            /// </summary>
            public string Id = "";
            public string Context = "";
            public string Title = "";
            /// <summary>
            /// By default preparation always succeeds, so an event with no Prepare can always be
            /// raised.
            /// </summary>
            public Func<Campaign, PendingEventState, RandomStream, bool> Prepare = (c, pending, rng) => true;
            /// <summary>
            /// Lines, Options and Resolve have no defaults and stay null unless assigned.
            /// </summary>
            public Func<Campaign, PendingEventState, List<string>> Lines;
            public Func<Campaign, PendingEventState, List<StoryOption>> Options;
            /// <summary>
            /// Takes the campaign, the pending event, the chosen option id and a random stream, and
            /// returns the aftermath text for that choice.
            /// </summary>
            public Func<Campaign, PendingEventState, string, RandomStream, string> Resolve;
        }

        // ---- rustlers at the farm ----------------------------------------------------

        /// <summary>
        /// A village elder hires you to deal with the rustlers driving off the herd. The herd
        /// is whatever the village produces.
        /// </summary>
        private sealed partial class RustlersQuest : QuestTemplate
        {
            /// <summary>
            /// The price of the "pay" option, checked against the player clan's gold.
            /// </summary>
            private const long HerdCost = 300L;
            /// <summary>
            /// The number of troops the "guard" option leaves with the village.
            /// </summary>
            private const int Guards = 5;
            public override string Id { get { return "notable.rustlers"; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            public override string[] GiverKinds { get { return new[] { "village" }; } }
            public override int Days { get { return 10; } }
            public override string DelegateSkill { get { return "tactics"; } }
            public override int DelegateTroops { get { return 6; } }
            public override int DelegateDays { get { return 4; } }
            public override double DelegateDifficulty { get { return 50.0; } }

            /// <summary>
            /// Maps the village's primary good to the animal named in the dialogue. For example,
            /// "good.wool" gives sheep and both "good.hides" and "good.meat" give cattle. Any other
            /// good, including none, gives goats.
            /// </summary>
            private static string Herd(Campaign c, Settlement v)
            {
                string good = c.PrimaryVillageGood(v);
                switch (good)
                {
                    case "good.wool": return "sheep";
                    case "good.hides": return "cattle";
                    case "good.meat": return "cattle";
                    case "good.horses": return "horses";
                    default: return "goats";
                }
            }

            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement village = giver.Settlement;
                // The quest is only offered when a hideout can be found near the village.
                if (c.NearestHideout(village.Position) == null) { return null; }
                return new QuestState
                {
                    Title = "Rustlers at " + village.Name,
                    TargetSettlementId = village.Id,
                    Reward = WorkshopRecharterFee + Round10(rng.Range(0, EventCooldownDays)),
                    Quantity = rng.Range(6, 11),
                    Note = Herd(c, village),
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                // A missing village makes the camp sentence read with an empty name, because
                // concatenating null produces an empty string.
                Settlement v = c.State.Settlements.Get(q.TargetSettlementId);
                return new List<string>
                {
                    "Rustlers! They come by night and drive off our " + q.Note + ". Three nights"
                        + " running now.",
                    "We are farmers, not fighters. They camp somewhere near "
                        + (v != null ? v.Name : null) + ", bold as you like. Will you help us?"
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q,
                QuestContext ctx)
            {
                Settlement v = c.State.Settlements.Get(q.TargetSettlementId);
                List<StoryOption> options = new List<StoryOption>();
                // The hunt reward comes from the village market's gold, and a missing village or
                // market counts as 0. The other two options settle the matter at once from the
                // player's own gold or troops.
                options.Add(Option("hunt", "I'll hunt the rustlers down.",
                    (v == null || v.Market == null ? 0L : v.Market.Gold) < q.Reward
                        ? (v != null ? v.Name : null) + " cannot raise the reward just now."
                        : "",
                    "Defeat about " + q.Quantity.ToString()
                    + " rustlers nearby, then come back. " + q.Reward.ToString()
                    + " denars from the village purse."));
                options.Add(Option("pay", "Here: buy yourselves a new herd. ("
                        + HerdCost.ToString() + " denars)",
                    c.State.PlayerClan.Gold < HerdCost
                        ? "You cannot spare " + HerdCost.ToString() + " denars." : "",
                    "Settled at once. The village grows; the elder is grateful."));
                options.Add(Option("guard", "I'll leave " + Guards.ToString()
                        + " of my men to guard the herds.",
                    c.HandableTroops(1) < Guards
                        ? "You need " + Guards.ToString() + " healthy troops to spare."
                        : "",
                    "Settled at once. Your weakest " + Guards.ToString()
                    + " troops join the village militia."));
                return options;
            }
        }
    }
}
