/*
 * Quest templates nested in the partial Campaign class, each driven as a small state machine over
 * QuestState.Stage. Accept either settles a quest at once through EndQuest or sets a stage string.
 * OnVictory, Stage and Choose then move the quest forward as the player beats a target party or
 * talks to someone in a settlement, and Invalid reports when the world has moved on without the
 * player. Objectives, Summary and Places feed the quest log and the map from the same QuestState
 * fields. Where a reward is paid from a settlement, HoldQuestEscrow reserves it when the quest is
 * accepted, and RefundQuestEscrow hands it back if setup then fails.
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
        // A village's herds are being driven off by rustlers; find and beat them.
        private sealed partial class RustlersQuest : QuestTemplate
        {
            /// <summary>
            /// Three outcomes: "pay" and "guard" end the quest at once as a success, while any
            /// other approach string falls through to the hunt path. On both instant paths q.Reward
            /// is set to 0 before EndQuest is called, so EndQuest sees no reward on those paths.
            /// </summary>
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // Require is used here and in Choose, whereas the log and map methods use Get with
                // ?. and tolerate a missing village.
                Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
                if (approach == "pay")
                {
                    // The early return comes before any state changes, so a failed payment leaves
                    // the village, the relation and the quest untouched.
                    if (!c.PlayerPaysMarket(village, 300, "A new herd for " + village.Name)) return CommandResult.Fail("You cannot spare " + 300 + " denars.");
                    village.Prosperity += 15;
                    c.AdjustNotableRelation(q.GiverNotableId, 6, "you paid for a new herd");
                    c.GrantSkillExperience(c.State.PlayerHero, "stewardship", 20, true);
                    q.Reward = 0;
                    c.EndQuest(q, QuestStatus.Succeeded, "You paid for a new herd; " + village.Name + " will not forget it.");
                    return CommandResult.Success("You paid " + 300 + " denars for a new herd.");
                }
                if (approach == "guard")
                {
                    // The same second argument 1 goes to both HandableTroops and TakeTroops, so
                    // the count that is checked is the pool the 5 men are taken from.
                    if (c.HandableTroops(1) < 5) return CommandResult.Fail("You need " + 5 + " healthy troops to spare.");
                    c.TakeTroops(5, 1);
                    village.Militia += 5;
                    c.AdjustNotableRelation(q.GiverNotableId, 6, "you left men to guard the herds");
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 20, true);
                    q.Reward = 0;
                    // q.Note names what is being driven off; Stage and Summary use it in their
                    // text too.
                    c.EndQuest(q, QuestStatus.Succeeded, 5 + " of your men now stand guard over the " + q.Note + " of " + village.Name + ".");
                    return CommandResult.Success(5 + " troops joined " + village.Name + "'s militia.");
                }
                // The reward is held from the village before the band is spawned; if the village
                // cannot cover q.Reward, nothing is spawned and the quest is not started.
                if (!c.HoldQuestEscrow(q, q.Reward, null, village)) return CommandResult.Fail(village.Name + " cannot raise the reward just now.");
                // The band's size is q.Quantity, and its randomness comes from the campaign's
                // QuestStream stream rather than a fresh generator.
                Party band = c.SpawnQuestBand(village.Position, "Rustlers of " + village.Name, q.Quantity, null, c.State.Random.Get(QuestStream));
                if (band == null)
                {
                    // The escrow taken just above is returned before failing, so a failed spawn
                    // leaves the village's coin where it was.
                    c.RefundQuestEscrow(q);
                    return CommandResult.Fail("No rustlers to be found.");
                }
                // The band's id is the link that OnVictory, Invalid, Objectives and Places all
                // match against.
                q.TargetPartyId = band.Id;
                q.TargetName = band.Name;
                q.Stage = "hunt";
                return CommandResult.Success("The rustlers were last seen near " + village.Name + ".");
            }

            /// <summary>
            /// beaten holds the ids of parties defeated in a battle. Only the "hunt" stage
            /// advances: if the stage is "hunt" and beaten contains TargetPartyId, the stage
            /// becomes "beaten". Otherwise the empty string is returned, meaning there is nothing
            /// to report.
            /// </summary>
            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                if (q.Stage != "hunt" || !beaten.Contains(q.TargetPartyId)) return "";
                q.Stage = "beaten";
                // Get with ?. gives a blank name rather than an exception if the settlement has
                // vanished.
                return "The rustlers are beaten: return to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " for your reward.";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // Checked only during "hunt": once the band is beaten, its disappearance no longer
                // ends the quest.
                return q.Stage == "hunt" && PartyGone(c.State.Parties.Get(q.TargetPartyId)) ? "Somebody else dealt with the rustlers first." : "";
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The reward prompt appears only after the band is beaten and only while At
                // reports the player at the target village.
                if (q.Stage != "beaten" || !At(ctx, q.TargetSettlementId)) return null;
                StoryPrompt prompt = Prompt(q, q.GiverName, "", new[] { "You did it! The " + q.Note + " are home and the rustlers will think twice.", "Here, as we promised. It is not much, but it is honestly given." });
                // The single option is "collect"; Choose does not look at the option id, so any
                // choice completes the quest.
                prompt.Options.Add(Option("collect", "Take the reward. (" + q.Reward + " denars)", "", ""));
                return prompt;
            }

            /// <summary>
            /// Each call ends the quest as a success and grants +8 notable relation, +5 prosperity,
            /// +2 renown and 30 leadership experience. The denars are not moved here; the returned
            /// text only reports q.Reward.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
                c.AdjustNotableRelation(q.GiverNotableId, 8, "you saw off the rustlers");
                village.Prosperity += 5;
                c.State.PlayerClan.Renown += 2;
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 30, true);
                c.EndQuest(q, QuestStatus.Succeeded, "You saw off the rustlers of " + village.Name + ".");
                return CommandResult.Success("Reward: " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                // The first goal counts as done once the stage is "beaten". The second is always
                // false because reaching it ends the quest.
                return new List<QuestObjective>
                {
                    Goal("Defeat the rustlers" + c.KnownPartyWhereabouts(q.TargetPartyId), q.Stage == "beaten"),
                    Goal("Return to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name, false)
                };
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return "Rustlers are driving off the " + q.Note + " of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".";
            }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // The band's id is offered to the map only while hunting and only if the player
                // holds a sighting of it, so an unseen band is not revealed. The village is always
                // yielded.
                if (q.Stage == "hunt" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) yield return q.TargetPartyId;
                yield return q.TargetSettlementId;
            }
        }

        // A village's bailiff demands more coin; the player may pay it, plead the
        // case with the lord, or frighten the bailiff.
        private sealed class VillageLevyQuest : QuestTemplate
        {
            /// <summary>
            /// Stable identifier of this template.
            /// </summary>
            public override string Id { get { return "notable.levy"; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            /// <summary>
            /// Offered only by givers of kind "village".
            /// </summary>
            public override string[] GiverKinds { get { return new[] { "village" }; } }
            /// <summary>
            /// The quest runs for 14 days.
            /// </summary>
            public override int Days { get { return 14; } }

            /// <summary>
            /// The offer needs an owner clan that exists, is not bandit, is not eliminated and is
            /// not the player's own. The clan leader stands in as the bailiff and must exist and be
            /// alive. Quantity is Round10(180 + rng.Range(0, 140)); for example, a draw of 57 gives
            /// 237 before rounding.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, TabsBannerlord.Core.Common.RandomStream rng)
            {
                Settlement village = giver.Settlement;
                Clan lord = c.State.Clans.Get(village.OwnerClanId);
                // The player's own clan is excluded, so the player is never asked to argue with
                // themselves.
                if (lord == null || lord.IsBandit || lord.IsEliminated || lord.Id == c.State.PlayerClanId) return null;
                Hero bailiff = c.State.Heroes.Get(lord.LeaderHeroId);
                if (bailiff == null || bailiff.State == HeroState.Dead) return null;
                return new QuestState
                {
                    Title = "The levy at " + village.Name,
                    TargetSettlementId = village.Id,
                    TargetClanId = lord.Id,
                    TargetHeroId = bailiff.Id,
                    TargetName = bailiff.Name,
                    Quantity = (int)Round10(180 + rng.Range(0, 140))
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "The bailiff of " + c.State.Clans.Get(q.TargetClanId)?.Name + " came again. Another " + q.Quantity + " denars' worth of grain, he says, on top of what we already gave.",
                    "If we pay it, we go hungry this winter. If we don't, he'll be back with soldiers. What are we to do?"
                };
            }

            /// <summary>
            /// In each Option the third argument is a refusal text. It is non-empty only for "pay"
            /// when the player's gold is below Quantity, and empty when the choice is open.
            /// </summary>
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                return new List<StoryOption>
                {
                    Option("pay", "I'll pay the extra levy for you. (" + q.Quantity + " denars)", c.State.PlayerClan.Gold < q.Quantity ? "You cannot spare " + q.Quantity + " denars." : "", "Settled at once. The money goes to " + c.State.Clans.Get(q.TargetClanId)?.Name + "; the village is grateful."),
                    Option("plead", "I'll speak to " + q.TargetName + " on your behalf.", "", "Find " + q.TargetName + " and argue the village's case (Diplomacy) or soften it with a gift."),
                    Option("frighten", "Leave the bailiff to me. He won't be back.", "", "Settled at once. The village is delighted; " + c.State.Clans.Get(q.TargetClanId)?.Name + " is not (relation −8, and a crime against its realm).")
                };
            }

            /// <summary>
            /// "pay" and "frighten" end the quest at once. Any other approach string, "plead"
            /// included, sets the "plead" stage and leaves the quest open for Stage and Choose.
            /// </summary>
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
                Clan lord = c.State.Clans.Get(q.TargetClanId);
                if (approach == "pay")
                {
                    // Gold is checked again here because it can change between the offer and
                    // acceptance. A missing lord also fails, and it gives the same message as lack
                    // of gold.
                    if (c.State.PlayerClan.Gold < q.Quantity || lord == null) return CommandResult.Fail("You cannot spare " + q.Quantity + " denars.");
                    // The player is debited under the Quest account and the lord credited the same
                    // sum under Taxes, so the coin moves between the two clans without being
                    // created or lost.
                    c.State.Transact(c.State.PlayerClan, -q.Quantity, LedgerAccount.Quest, "The levy of " + village.Name, false);
                    c.State.Transact(lord, q.Quantity, LedgerAccount.Taxes, "The levy of " + village.Name + " (paid by " + c.State.PlayerClan.Name + ")", false);
                    c.AdjustNotableRelation(q.GiverNotableId, 8, "you paid the levy");
                    // Loyalty goes through Clamp100, while Prosperity is raised unclamped.
                    village.Loyalty = Clamp100(village.Loyalty + 5);
                    village.Prosperity += 5;
                    c.EndQuest(q, QuestStatus.Succeeded, "You paid " + village.Name + "'s extra levy.");
                    return CommandResult.Success("You paid the levy.");
                }
                if (approach == "frighten")
                {
                    // The relation gain with the giver is the constant HideoutGangMin.
                    c.AdjustNotableRelation(q.GiverNotableId, HideoutGangMin, "you saw off the bailiff");
                    // The clan relation drops only if the lord still exists and is not eliminated.
                    // The crime on the next line is recorded regardless, against whatever
                    // CrimeFactionOf returns for the village.
                    if (lord != null && !lord.IsEliminated) c.AdjustClanRelation(c.State.PlayerClanId, lord.Id, -8);
                    c.AddCrime(c.CrimeFactionOf(village), 8, "threatening a bailiff at " + village.Name, new[] { village.Id });
                    c.EndQuest(q, QuestStatus.Succeeded, "The bailiff fled from " + village.Name + " and has not been back.");
                    return CommandResult.Success("The bailiff will not be back in a hurry.");
                }
                // The quest stays active in "plead" until Choose ends it, Invalid fires, or time
                // runs out.
                q.Stage = "plead";
                return CommandResult.Success("Find " + q.TargetName + " and speak for " + village.Name + ".");
            }

            /// <summary>
            /// Checked only while pleading. The quest lapses if the village is gone or has changed
            /// owner, or if the bailiff is missing or dead.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                if (q.Stage != "plead") return "";
                Settlement village = c.State.Settlements.Get(q.TargetSettlementId);
                if (village == null || village.OwnerClanId != q.TargetClanId) return "The village has a new lord; the old levy is forgotten.";
                Hero bailiff = c.State.Heroes.Get(q.TargetHeroId);
                return bailiff == null || bailiff.State == HeroState.Dead ? q.TargetName + " is dead; the levy is forgotten in the confusion." : "";
            }

            /// <summary>
            /// The sum RebellionChancePerDay + diplomacy/250 + clan relation/MaxCrime is clamped to
            /// [0.1, 0.9]: a sum of 1.2 returns 0.9 and -0.3 returns 0.1. Diplomacy 100 alone
            /// contributes 0.4 to the sum.
            /// </summary>
            private double Chance(Campaign c, QuestState q)
            {
                return Math.Max(0.1, Math.Min(0.9, RebellionChancePerDay + c.Skill("diplomacy") / 250.0 + c.ClanRelation(c.State.PlayerClanId, q.TargetClanId) / MaxCrime));
            }

            /// <summary>
            /// The gift is 1.2 times Quantity passed through Round10; a Quantity of 240 gives 288
            /// before rounding. It is recomputed on each call, and Stage and Choose agree because
            /// Quantity does not change.
            /// </summary>
            private long Gift(QuestState q) { return Round10(q.Quantity * 1.2); }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // The prompt is offered only in the "plead" stage and only while the player is
                // talking to the target hero.
                if (q.Stage != "plead" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.TargetHeroId) return null;
                Settlement village = c.State.Settlements.Get(q.TargetSettlementId);
                StoryPrompt prompt = Prompt(q, q.TargetName, "", new[] { "The levy at " + village?.Name + "? My bailiff knows his business. Why should I care what the villagers say?" });
                // The shown percentage is the same Chance that Choose rolls against, scaled by 100
                // and rounded; 0.437 shows as 44%.
                prompt.Options.Add(Option("argue", "Hungry villagers grow nothing. Ease the levy and they will repay you. (" + (int)Math.Round(Chance(c, q) * 100) + "% chance)", "", "Diplomacy and your clans' relation decide it."));
                prompt.Options.Add(Option("gift", "Let me make up the difference myself. (" + Gift(q) + " denars)", c.State.PlayerClan.Gold < Gift(q) ? "You cannot spare " + Gift(q) + " denars." : "", "A sure way: the money goes to " + c.State.Clans.Get(q.TargetClanId)?.Name + "."));
                prompt.Options.Add(Option("close", "I will think on it.", "", ""));
                return prompt;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // "close" leaves the stage at "plead", so the prompt returns the next time the
                // player speaks to the bailiff.
                if (option == "close") return CommandResult.Success("");
                Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
                Clan lord = c.State.Clans.Get(q.TargetClanId);
                if (option == "gift")
                {
                    long gift = Gift(q);
                    // Gold is checked again at choice time, since the refusal text in Stage was
                    // computed earlier.
                    if (c.State.PlayerClan.Gold < gift) return CommandResult.Fail("You cannot spare " + gift + " denars.");
                    // Both sides of the gift use the Quest ledger account, unlike the "pay" path,
                    // which credits the lord under Taxes.
                    c.State.Transact(c.State.PlayerClan, -gift, LedgerAccount.Quest, "A gift to ease the levy of " + village.Name, false);
                    c.State.Transact(lord, gift, LedgerAccount.Quest, "A gift from " + c.State.PlayerClan.Name, false);
                    c.AdjustClanRelation(c.State.PlayerClanId, lord.Id, 1);
                    c.AdjustNotableRelation(q.GiverNotableId, 10, "you had the levy eased");
                    village.Prosperity += 10;
                    c.EndQuest(q, QuestStatus.Succeeded, q.TargetName + " eased the levy of " + village.Name + " (you made up the difference).");
                    return CommandResult.Success("The levy is eased.");
                }
                // Argue the case with the lord: diplomacy and relation decide it. If it fails,
                // they bridle at being troubled (the levy stands; the player is out of it).
                c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 40, true);
                // The 40 diplomacy experience above is granted before the roll, so it is earned on
                // success and failure alike. The roll draws from QuestStream with the same clamped
                // Chance shown in the prompt.
                if (c.State.Random.Get(QuestStream).Chance(Chance(c, q)))
                {
                    c.AdjustNotableRelation(q.GiverNotableId, 10, "you had the levy eased");
                    village.Prosperity += 10;
                    c.EndQuest(q, QuestStatus.Succeeded, "You talked " + q.TargetName + " into easing the levy of " + village.Name + ".");
                    return CommandResult.Success(q.TargetName + " agrees to ease the levy.");
                }
                // On a failed argument the giver still gains 2, the lord's clan loses 3 relation,
                // and the quest ends as Failed. The command itself returns Success because the
                // conversation did complete.
                c.AdjustNotableRelation(q.GiverNotableId, 2, "you tried");
                c.AdjustClanRelation(c.State.PlayerClanId, lord.Id, -3);
                c.EndQuest(q, QuestStatus.Failed, q.TargetName + " would not hear of it; the levy stands.");
                return CommandResult.Success(q.TargetName + " will not change their mind.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string note;
                // HeroWhereaboutsForTalk returns a readable location and fills its out parameter;
                // Places uses that out value as a map id, but here it is not used.
                string whereabouts = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out note);
                List<QuestObjective> list = new List<QuestObjective>();
                // The single goal is never marked done, because each way of completing it ends the
                // quest.
                list.Add(Goal("Speak to " + q.TargetName + " for " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " (they are " + whereabouts + ")", false));
                return list;
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return "The bailiff of " + c.State.Clans.Get(q.TargetClanId)?.Name + " demands another " + q.Quantity + " denars of grain.";
            }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                string placeId;
                // The out parameter supplies the place id to highlight. A null or empty id is
                // skipped, leaving only the village.
                c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out placeId);
                if (!string.IsNullOrEmpty(placeId)) yield return placeId;
                yield return q.TargetSettlementId;
            }
        }

        // ----- Theft across the realm: a notable's treasure is stolen; recover ----
        // it from the thieves and buy it back (or sell it to another notable).
        private sealed class StolenLedgerQuest : QuestTemplate
        {
            /// <summary>
            /// Stable identifier of this template.
            /// </summary>
            public override string Id { get { return "notable.ledger"; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            /// <summary>
            /// Offered only by givers of kind "town".
            /// </summary>
            public override string[] GiverKinds { get { return new[] { "town" }; } }
            public override int Days { get { return 10; } }
            /// <summary>
            /// Delegation settings read through QuestTemplate: scouting skill, 8 troops, 5 days and
            /// a difficulty of 70.
            /// </summary>
            public override string DelegateSkill { get { return "scouting"; } }
            public override int DelegateTroops { get { return 8; } }
            public override int DelegateDays { get { return 5; } }
            public override double DelegateDifficulty { get { return 70; } }

            /// <summary>
            /// Candidates are active bandit parties that are not hideout guards, are hostile to the
            /// player's clan, and lie within StrategicRange(45) of the town. The nearest is taken,
            /// with an ordinal id tie-break so the same state always picks the same party. The
            /// reward is NamedHeroRansomPrice plus Round10 of a draw from rng.Range(0,
            /// EventCooldownDays).
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement town = giver.Settlement;
                // Thieves who fled to near this town.
                Party thieves = c.State.ActiveParties
                    .Where(x => x.Kind == PartyKind.Bandit && string.IsNullOrEmpty(x.HideoutGuardOf) && c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(x.ClanId)))
                    .Where(x => Vec2.Distance(town.Position, x.Position) <= c.StrategicRange(45))
                    .OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                // If no party qualifies, nothing is offered.
                if (thieves == null) return null;
                return new QuestState
                {
                    Title = "The stolen ledger",
                    TargetSettlementId = town.Id,
                    TargetPartyId = thieves.Id,
                    TargetName = thieves.Name,
                    Reward = NamedHeroRansomPrice + Round10(rng.Range(0, EventCooldownDays))
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                return new List<string>
                {
                    "A thief broke into the guild hall and made off with our ledger. Every debt, every deal, every... irregularity. All in one book.",
                    "He ran to " + q.TargetName + ". Get it back, unopened if you please, and the guild will pay you well."
                };
            }

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                Settlement town = c.State.Settlements.Get(q.TargetSettlementId);
                // A town with no market counts as 0 gold, so the option carries a refusal whenever
                // the market cannot cover q.Reward.
                return new List<StoryOption> { Option("recover", "I'll get your ledger back.", (town?.Market?.Gold ?? 0) < q.Reward ? "The guild can't raise the reward just now." : "", "Defeat " + q.TargetName + " and bring the ledger back. " + q.Reward + " denars from the guild.") };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
                Party thieves = c.State.Parties.Get(q.TargetPartyId);
                // The thieves are checked before the escrow is held, so a vanished party never
                // ties up the town's coin.
                if (PartyGone(thieves)) return CommandResult.Fail("The thieves are already gone.");
                if (!c.HoldQuestEscrow(q, q.Reward, null, town)) return CommandResult.Fail("The guild can't raise the reward just now.");
                // Learn the thieves' whereabouts so they can be tracked down.
                c.State.PlayerSightings[thieves.Id] = new Sighting { PartyId = thieves.Id, Position = thieves.Position, SeenAtMinute = c.State.Clock.Minute, EstimatedStrength = EstimateCount(c.PartyCombatants(thieves)) };
                // With the sighting just recorded, Places can show the thieves on the map from the
                // start of "recover".
                q.Stage = "recover";
                return CommandResult.Success(q.TargetName + " was last seen near " + town.Name + ".");
            }

            /// <summary>
            /// Defeating the target party moves "recover" to "holding"; the ledger is now with the
            /// player.
            /// </summary>
            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                if (q.Stage != "recover" || !beaten.Contains(q.TargetPartyId)) return "";
                q.Stage = "holding";
                return "Among the thieves' loot: the guild's ledger. Take it back to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".";
            }

            public override string Invalid(Campaign c, QuestState q)
            {
                // Only during "recover" does losing the party end the quest. After "holding" the
                // ledger is already in hand.
                return q.Stage == "recover" && PartyGone(c.State.Parties.Get(q.TargetPartyId)) ? "Somebody else destroyed the thieves, and the ledger was lost with them." : "";
            }

            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Ledger prompts appear only in the "holding" stage and only inside a town. The
                // giver's own town offers return or extortion; any other town with a notable
                // offers a sale.
                if (q.Stage != "holding" || ctx.Here == null || ctx.Here.Type != SettlementType.Town) return null;
                // Back at the guild: return it to the steward.
                if (ctx.Here.Id == q.TargetSettlementId)
                {
                    Settlement giverTown = ctx.Here;
                    StoryPrompt back = Prompt(q, q.GiverName, "", new[] { "My ledger! And the seal... unbroken? Wonderful. Wonderful." });
                    back.Options.Add(Option("return", "Here it is. (" + q.Reward + " denars)", "", "The steward is grateful."));
                    // The escrow already holds one Reward, so a second Reward from the market
                    // doubles it. The refusal shows when the market holds less than Reward.
                    back.Options.Add(Option("double", "It was hard won. Double the reward, or it goes in the river. (" + (q.Reward * 2) + " denars)", (giverTown.Market.Gold < q.Reward) ? "The guild cannot pay more." : "", "You get double; the steward will not forget it (relation −10)."));
                    return back;
                }
                // Or sell it to a notable of another town — delight one, anger the steward.
                NotableState buyer = c.SettlementNotable(ctx.Here.Id);
                // A town without a notable offers no buyer, so no prompt appears there.
                if (buyer == null) return null;
                // The sale price is 1.5 times Reward through Round10; a Reward of 500 gives 750.
                long price = Round10(q.Reward * 1.5);
                StoryPrompt sell = Prompt(q, buyer.Name, buyer.Occupation + " of " + ctx.Here.Name, new[] { "I hear you have a certain book. The guild of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + "'s book. I would pay to read it." });
                sell.Options.Add(Option("sell", "Sell it to " + buyer.Name + ". (" + price + " denars)", ctx.Here.Market.Gold < price ? buyer.Name + " cannot pay that much just now." : "", "You get " + price + "; the steward who sent you will be furious (relation −15)."));
                sell.Options.Add(Option("close", "It is not for sale.", "", ""));
                return sell;
            }

            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // "close" leaves the stage at "holding", so the ledger can still be returned or
                // sold later.
                if (option == "close") return CommandResult.Success("");
                Settlement giverTown = c.State.Settlements.Require(q.TargetSettlementId);
                // The sale recomputes the price and checks the buyer town's market again. It pays
                // the player from that market, then ends the quest as Failed with a -15 relation
                // to the giver.
                if (option == "sell")
                {
                    Settlement buyerTown = ctx.Here;
                    NotableState buyerNotable = c.SettlementNotable(buyerTown.Id);
                    long price = Round10(q.Reward * 1.5);
                    if (buyerTown.Market.Gold < price) return CommandResult.Fail("They cannot pay that much.");
                    buyerTown.Market.Gold -= price;
                    c.State.Transact(c.State.PlayerClan, price, LedgerAccount.Quest, "The guild ledger, sold at " + buyerTown.Name, false);
                    c.AdjustNotableRelation(buyerNotable?.Id, 8, "you sold them the ledger");
                    c.AdjustNotableRelation(q.GiverNotableId, -15, "you sold the ledger");
                    c.EndQuest(q, QuestStatus.Failed, "You sold the guild's ledger to " + buyerNotable?.Name + " of " + buyerTown.Name + " for " + price + " denars.");
                    return CommandResult.Success("Sold for " + price + " denars.");
                }
                if (option == "double")
                {
                    // The extra is capped by the market's gold: with Reward 500 and 320 in the
                    // market, only 320 is taken. It is added to q.Escrow rather than paid straight
                    // to the player.
                    long extra = Math.Min(q.Reward, giverTown.Market.Gold);
                    giverTown.Market.Gold -= extra;
                    q.Escrow += extra;
                    c.AdjustNotableRelation(q.GiverNotableId, -10, "you demanded double");
                    c.GrantSkillExperience(c.State.PlayerHero, "trade", 30, true);
                    c.EndQuest(q, QuestStatus.Succeeded, "You returned the ledger to " + giverTown.Name + " for double the reward.");
                    return CommandResult.Success("Paid double.");
                }
                // Reached for "return" and for any other option not handled above: +8 relation, +1
                // renown, 20 leadership experience.
                c.AdjustNotableRelation(q.GiverNotableId, 8, "you returned the ledger");
                c.State.PlayerClan.Renown += 1;
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 20, true);
                c.EndQuest(q, QuestStatus.Succeeded, "You returned the guild's ledger to " + giverTown.Name + ", seal unbroken.");
                return CommandResult.Success("Reward: " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                return new List<QuestObjective>
                {
                    Goal("Defeat " + q.TargetName + c.KnownPartyWhereabouts(q.TargetPartyId), q.Stage == "holding"),
                    Goal("Bring the ledger back to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " (or sell it to another town's steward)", false)
                };
            }

            public override string Summary(Campaign c, QuestState q)
            {
                return "A thief stole the guild ledger of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".";
            }

            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                // As with the rustlers, the thieves appear on the map only while being hunted and
                // only if sighted.
                if (q.Stage == "recover" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) yield return q.TargetPartyId;
                yield return q.TargetSettlementId;
            }
        }

        // An old debt: a notable asks you to collect it from another town's notable,
        // and return the coin for a cut.
        private sealed partial class DebtQuest : QuestTemplate
        {
            /// <summary>
            /// Stable identifier of this template.
            /// </summary>
            public override string Id { get { return "notable.debt"; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            /// <summary>
            /// Offered only by givers of kind "town".
            /// </summary>
            public override string[] GiverKinds { get { return new[] { "town" }; } }
            /// <summary>
            /// The quest runs for 14 days.
            /// </summary>
            public override int Days { get { return 14; } }

            /// <summary>
            /// Debtor towns are other towns that pass ContractFriendlySettlement, have a notable,
            /// and lie within StrategicRange(40), sorted by distance and then by ordinal id.
            /// Skip(rng.Range(0, 2)) can pass over the nearest, so the closest town is not always
            /// picked.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement town = giver.Settlement;
                Settlement debtor = c.State.Settlements.Where(s =>
                    s.Type == SettlementType.Town && s.Id != town.Id && c.ContractFriendlySettlement(s) && c.SettlementNotable(s.Id) != null)
                    .Where(s => Vec2.Distance(s.Position, town.Position) <= c.StrategicRange(40))
                    .OrderBy(s => Vec2.Distance(s.Position, town.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).Skip(rng.Range(0, 2)).FirstOrDefault();
                if (debtor == null) return null;
                // Non-null here, because the filter above only kept towns with a notable.
                NotableState debtorNotable = c.SettlementNotable(debtor.Id);
                // The amount is Round10 of MaximumHeroSkill plus a draw from rng.Range(0,
                // MaximumHeroSkill).
                long amount = Round10(MaximumHeroSkill + rng.Range(0, MaximumHeroSkill));
                // TargetSettlementId is the debtor's town and OtherSettlementId the giver's. The
                // reward is a quarter of the debt with a floor of 60: a debt of 400 gives 100, and
                // a debt of 200 gives 50 before the floor lifts it to 60.
                return new QuestState
                {
                    Title = "An old debt in " + debtor.Name,
                    TargetSettlementId = debtor.Id,
                    OtherSettlementId = town.Id,
                    TargetName = debtorNotable.Name,
                    Needed = (int)amount,
                    Reward = Math.Max(60, Round10(amount / 4.0))
                };
            }
        }
    }
}
