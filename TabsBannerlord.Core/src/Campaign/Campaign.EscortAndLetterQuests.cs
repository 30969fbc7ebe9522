/*
 * Holds the quest templates for a merchant's escort, a lord's sealed letter, a lord's raid order
 * and a lord's prisoner order, plus a shared helper for naming trade goods. The escort, letter and
 * raid templates each build a QuestState in TryOffer from the giver and a seeded RandomStream, and
 * hold the reward in escrow on Accept before moving to their working Stage. After that the
 * campaign drives them through hooks such as Hourly, Daily, OnVictory, OnDefeat, OnRaid, Stage and
 * Choose until EndQuest closes the quest. Everything a quest remembers between calls lives in
 * QuestState fields (Stage, Progress, Needed, Note, TargetPartyId), and each template gives those
 * fields its own meaning. Candidate lists are sorted by id with ordinal comparison before the
 * random pick, so the same stream always yields the same offer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Cm = TabsBannerlord.Core.Campaign.Campaign;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Quest templates: an escort, a letter carried to another lord,
    /// an order of raids, and a lord's prisoner order.
    /// </summary>
    public sealed partial class Campaign
    {
        internal abstract partial class QuestTemplate
        {
            /// <summary>
            /// Returns the trade good's display name, or the id itself when TradeGoods has no entry
            /// for it.
            /// </summary>
            protected static string GoodName(string goodId) => global::TabsBannerlord.Core.Content.TradeGoods.Get(goodId)?.Name ?? goodId;
        }

        // An escort: wagons of goods brought from one town to another.
        private sealed class EscortQuest : QuestTemplate
        {
            /// <summary>
            /// One entry is picked at offer time and stored in Note, where it reappears in the
            /// offer lines, the summary and the success message.
            /// </summary>
            private static readonly string[] Loads = { "cloth and dyes", "wine and oil", "salt and spices", "iron tools", "fine pottery", "furs and hides" };

            public const string TemplateId = "notable.escort";

            public override string Id => TemplateId;
            public override QuestSource Source => QuestSource.Notable;
            public override string[] GiverKinds => new[] { "town" };

            public override int Days => 14;
            public override string DelegateSkill => "tactics";
            public override int DelegateTroops => 8;
            public override int DelegateDays => 6;
            public override double DelegateDifficulty => 60.0;

            /// <summary>
            /// Destinations must be other towns that are not under siege, are not hostile to the
            /// player or to the giver town's owner, are reachable on the same navigation component,
            /// and lie between StrategicRange(12) and StrategicRange(60) from the giver's town. The
            /// giver's town is kept as OtherSettlementId and the destination as TargetSettlementId.
            /// </summary>
            public override QuestState TryOffer(Cm c, QuestGiver giver, RandomStream rng)
            {
                var town = giver.Settlement;
                var me = c.State.PlayerClan;
                var owner = c.State.Clans.Get(town.OwnerClanId);
                var dests = c.State.Settlements.Where(s =>
                    s.Type == SettlementType.Town && s.Id != town.Id
                    && !c.IsSettlementBesieged(s)
                    && !c.State.AreHostile(me, c.State.Clans.Get(s.OwnerClanId))
                    && !c.State.AreHostile(owner, c.State.Clans.Get(s.OwnerClanId))
                    && Vec2.Distance(town.Position, s.Position) >= c.StrategicRange(12)
                    && Vec2.Distance(town.Position, s.Position) <= c.StrategicRange(60)
                    && c.Nav.SameComponent(town.Position, s.Position))
                    .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
                // With no destination that passes every filter, no offer is made.
                if (dests.Count == 0) return null;
                var to = dests[rng.Range(0, dests.Count)];
                // The leg is measured in units of StrategicRange(1.0), with the divisor floored at
                // 1 so a tiny range can't blow the figure up. For example, a 20-unit leg gives 220
                // + 180 + roll, so a roll of 37 becomes Round10(437).
                double legDays = Vec2.Distance(town.Position, to.Position) / Math.Max(1.0, c.StrategicRange(1.0));
                return new QuestState
                {
                    Title = "Wagons for " + to.Name,
                    TargetSettlementId = to.Id, OtherSettlementId = town.Id, TargetName = to.Name,
                    Quantity = rng.Range(3, 7), Note = Loads[rng.Range(0, Loads.Length)],
                    Reward = Round10(220.0 + legDays * 9.0 + rng.Range(0, 100)),
                };
            }

            public override List<string> OfferLines(Cm c, QuestState q)
            {
                return new List<string>
                {
                    "I have " + q.Quantity + " wagons of " + q.Note + " that must reach " + q.TargetName + ", and the roads are full of thieves who know it.",
                    "Ride with them. If they arrive whole, you will be paid well; if raiders come, see them off.",
                };
            }

            /// <summary>
            /// The affordability check reads the market gold of OtherSettlementId, the giver's own
            /// town, because that market is the one the reward is escrowed from.
            /// </summary>
            public override List<StoryOption> OfferOptions(Cm c, QuestState q, QuestContext ctx)
            {
                var dest = c.State.Settlements.Get(q.OtherSettlementId);
                return new List<StoryOption>
                {
                    Option("escort", "I'll take your wagons to " + q.TargetName + ".",
                        (dest?.Market?.Gold ?? 0) < q.Reward ? "The merchants can't raise the reward just now." : "",
                        "Travel with the wagons (15% slower) and bring them to " + q.TargetName + ". Raiders may come for them on the way. " + q.Reward + " denars."),
                };
            }

            /// <summary>
            /// An empty string means the origin market can cover the reward. Otherwise the reason
            /// is the same one Accept fails with.
            /// </summary>
            public override string DelegateEscrowReason(Cm c, QuestState q)
                => (c.State.Settlements.Get(q.OtherSettlementId)?.Market?.Gold ?? 0) < q.Reward ? "The merchants can't raise the reward just now." : "";
            public override bool DelegateEscrow(Cm c, QuestState q) => c.HoldQuestEscrow(q, q.Reward, null, c.State.Settlements.Get(q.OtherSettlementId));
            public override CommandResult Accept(Cm c, QuestState q, string approach, QuestContext ctx)
            {
                // Require is used here rather than Get, so a missing origin town is not silently
                // accepted. Escrow must succeed before the stage is set, so a failed hold leaves
                // the quest unstarted.
                var dest = c.State.Settlements.Require(q.OtherSettlementId);
                if (!c.HoldQuestEscrow(q, q.Reward, null, dest))
                    return CommandResult.Fail("The merchants can't raise the reward just now.");
                q.Stage = "escort";
                // Progress 0 means no raiders have been sent yet. Hourly raises it to 1 once it
                // spawns them, and OnVictory raises it to 2 when they are beaten.
                q.Progress = 0;
                return CommandResult.Success("The wagons are with you. Take them to " + q.TargetName + ".");
            }

            /// <summary>
            /// Only the destination is checked. A hostile or missing origin town does not cancel
            /// the escort.
            /// </summary>
            public override string Invalid(Cm c, QuestState q)
            {
                var to = c.State.Settlements.Get(q.TargetSettlementId);
                if (to == null) return "The place is gone.";
                if (c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(to.OwnerClanId)))
                    return to.Name + " is now an enemy's; the merchants call the wagons back.";
                return "";
            }

            /// <summary>
            /// At most one ambush is tried per quest, because Progress leaves 0 on the first
            /// attempt. The player must be active and outside any encounter.
            /// </summary>
            public override void Hourly(Cm c, QuestState q)
            {
                if (q.Stage != "escort" || q.Progress != 0) return;
                var party = c.State.PlayerParty;
                var from = c.State.Settlements.Get(q.OtherSettlementId);
                var to = c.State.Settlements.Get(q.TargetSettlementId);
                if (party == null || from == null || to == null || party.State != PartyState.Active || !string.IsNullOrEmpty(party.EncounterId)) return;
                double span = Math.Max(1e-6, Vec2.Distance(from.Position, to.Position));
                // The fraction is the straight distance from the origin divided by the route
                // length, not the progress along the road. For example, with a 100-unit route and
                // the party 45 units from the origin, frac is 0.45 and passes the 0.3 floor. The
                // span is floored at 1e-6 so two towns at the same spot can't divide by zero.
                double frac = Vec2.Distance(from.Position, party.Position) / span;
                if (frac < 0.3 || frac > EscortSpeedFactor) return; //  well clear of both gates
                // No ambush starts within StrategicRange(3) of the destination, even when the
                // fraction allows it.
                if (Vec2.Distance(party.Position, to.Position) < c.StrategicRange(3)) return;
                var ev = c.State.Random.Get(QuestStream);
                // The band size follows the player's healthy troops plus heroes, scaled by
                // BaseSellMarkdown and clamped to 8..40. A product that rounds to 5 still gives 8,
                // and one that rounds to 55 gives 40.
                int want = Math.Max(8, Math.Min(40, (int)Math.Round((party.Troops.TotalHealthy + party.Troops.Heroes.Count) * BaseSellMarkdown)));
                var band = c.SpawnQuestBand(party.Position, "Wagon raiders", want, null, ev);
                // Progress is set before the null check, so a failed spawn still uses up the
                // single ambush. TargetPartyId stays empty in that case.
                q.Progress = 1;
                if (band == null) return;
                q.TargetPartyId = band.Id;
                // The band is moved to a spot near the party, picked with the same event stream,
                // and ordered to engage the player party directly.
                band.Position = c.QuestSpotNear(party.Position, 1.5, 3.0, ev);
                c.SetMoveOrder(band, OrderKind.Engage, party.Position, party.Id, "ambush");
                QuestLog(c, q, "Raiders are after the wagons!");
                c.Raise(CampaignEventKind.Warning, "Raiders have come for the wagons you are escorting!", true, band.Id);
            }

            public override string OnVictory(Cm c, QuestState q, HashSet<string> beaten)
            {
                // Only a victory that includes this quest's raider band counts. Other fought
                // parties leave Progress untouched.
                if (q.Stage != "escort" || string.IsNullOrEmpty(q.TargetPartyId) || !beaten.Contains(q.TargetPartyId)) return "";
                q.Progress = 2;
                return "The raiders are beaten off; the wagons roll on to " + q.TargetName + ".";
            }

            public override string OnDefeat(Cm c, QuestState q)
            {
                if (q.Stage != "escort") return "";
                // Losing any battle during the escort ends the quest as failed, whether or not the
                // raiders were the foe.
                c.EndQuest(q, QuestStatus.Failed, "The wagons were plundered when you were beaten.", 3);
                return "The merchant's wagons were plundered.";
            }
            public override void Daily(Cm c, QuestState q)
            {
                if (q.Stage != "escort") return;
                // Being taken captive is checked once per day and fails the escort the same way a
                // defeat does.
                if (c.State.Player.Activity == PlayerActivity.Captive)
                    c.EndQuest(q, QuestStatus.Failed, "The wagons were lost when you were taken.", 3);
            }

            /// <summary>
            /// The receipt prompt appears only while escorting and only when the context places the
            /// player at the destination town.
            /// </summary>
            public override StoryPrompt Stage(Cm c, QuestState q, QuestContext ctx)
            {
                if (q.Stage != "escort" || !At(ctx, q.TargetSettlementId)) return null;
                var rcpt = Prompt(q, "The merchants' factor",
                    "in " + q.TargetName, new[]
                    {
                        "The wagons from " + c.State.Settlements.Get(q.OtherSettlementId)?.Name + "! Every one of them, too.",
                        "Here is what was promised, and the guild's thanks.",
                    });
                rcpt.Options.Add(Option("deliver",
                    "Hand over the wagons. (" + q.Reward + " denars)", "", ""));
                return rcpt;
            }

            /// <summary>
            /// Every chosen option delivers the wagons. Beating the raiders (Progress 2) earns 40
            /// tactics XP and 2 renown. An unambushed or unresolved trip (Progress 0 or 1) earns 15
            /// and 1. The destination's prosperity rises by 5 whenever it still exists.
            /// </summary>
            public override CommandResult Choose(Cm c, QuestState q, string option, QuestContext ctx)
            {
                c.AdjustNotableRelation(q.GiverNotableId, 6, "you brought their wagons through");
                c.GrantSkillExperience(c.State.PlayerHero, "trade", 30, true);
                c.GrantSkillExperience(c.State.PlayerHero, "tactics", q.Progress == 2 ? 40 : 15, true);
                c.State.PlayerClan.Renown += q.Progress == 2 ? 2 : 1;
                var to = c.State.Settlements.Get(q.TargetSettlementId);
                if (to != null) to.Prosperity += 5;
                c.EndQuest(q, QuestStatus.Succeeded,
                    "You brought " + q.Quantity + " wagons of " + q.Note + " safely to " + q.TargetName + ".", 0);
                return CommandResult.Success("Delivered. " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Cm c, QuestState q)
            {
                // While raiders are out (Progress 1), the goal also shows their last known
                // whereabouts.
                var g = Goal("Bring the wagons to " + q.TargetName
                    + (q.Progress == 1 ? " (raiders are after them" + c.KnownPartyWhereabouts(q.TargetPartyId) + ")" : ""),
                    false);
                return new List<QuestObjective> { g };
            }

            public override string Summary(Cm c, QuestState q)
                => q.Quantity + " wagons of " + q.Note + " from "
                   + c.State.Settlements.Get(q.OtherSettlementId)?.Name + " must reach " + q.TargetName + ".";

            public override IEnumerable<string> Places(Cm c, QuestState q)
            {
                // The raider band is listed as a place only once it has been sighted, so an unseen
                // ambush is not revealed on the map.
                if (q.Progress == 1 && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) yield return q.TargetPartyId;
                yield return q.TargetSettlementId;
            }
        }

        // A sealed letter for another lord. Reading it is allowed (the dialogue
        // offers it), but the sender may hear that the seal was broken.
        private sealed class LetterQuest : QuestTemplate
        {
            private static readonly string[] Contents =
            {
                "a proposal of marriage between their children, with a dowry of three hundred sheep",
                "a warning that bandits have been seen near their fiefs",
                "a long complaint about a borrowed hunting dog that was never returned",
                "an offer to buy their finest warhorse, and a veiled insult about their second-finest",
                "a recipe for honey cakes, written with surprising passion",
                "plans for a joint campaign in the spring"
            };

            public override string Id => "lord.letter";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => 15;
            public override string DelegateSkill => "diplomacy";
            public override int DelegateDays => 6;
            public override double DelegateDifficulty => 30.0;

            /// <summary>
            /// Recipients are other active, grown lords outside both the player's clan and the
            /// giver's clan. Their clan must be known and not bandit, since a null clan fails the
            /// IsBandit == false test. They must not be hostile to the player, and their realm must
            /// not be at war with the giver's realm.
            /// </summary>
            public override QuestState TryOffer(Cm c, QuestGiver giver, RandomStream rng)
            {
                var me = giver.Hero;
                var realm = c.State.FactionOf(c.State.Clans.Get(me.ClanId));
                var targets = c.State.Heroes.Where(x =>
                    x.Id != me.Id && x.State == HeroState.Active && x.Occupation == HeroOccupation.Lord
                    && c.IsGrown(x) && x.ClanId != c.State.PlayerClanId && x.ClanId != me.ClanId
                    && c.State.Clans.Get(x.ClanId)?.IsBandit == false
                    && !c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(x.ClanId))
                    && !c.State.AtWar(realm, c.State.FactionOf(c.State.Clans.Get(x.ClanId))))
                    .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
                if (targets.Count == 0) return null;
                var them = targets[rng.Range(0, targets.Count)];
                return new QuestState
                {
                    Title = "A letter for " + them.Name,
                    TargetHeroId = them.Id, TargetName = them.Name, TargetClanId = them.ClanId,
                    Reward = 200 + Round10(rng.Range(0, 160)),
                    Note = Contents[rng.Range(0, Contents.Length)],
                };
            }

            public override List<string> OfferLines(Cm c, QuestState q)
            {
                return new List<string>
                {
                    "I need a letter carried to " + q.TargetName + " of " + c.State.Clans.Get(q.TargetClanId)?.Name + ". In their own hands, mind, not a steward's.",
                    "And the seal stays unbroken. I will know if it is not.",
                };
            }

            public override List<StoryOption> OfferOptions(Cm c, QuestState q, QuestContext ctx)
            {
                var issuer = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption>
                {
                    Option("carry", "I'll carry it.",
                        (issuer?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Find " + q.TargetName + " and speak to them. " + q.Reward + " denars."),
                };
            }

            /// <summary>
            /// Escrow comes from the giver's clan gold, not a market. If the clan can't cover it,
            /// the quest does not start.
            /// </summary>
            public override CommandResult Accept(Cm c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null))
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                q.Stage = "carry";
                return CommandResult.Success("Find " + q.TargetName + ".");
            }

            /// <summary>
            /// Death or a missing record of the recipient cancels the quest first, then war between
            /// the player and the recipient's clan does.
            /// </summary>
            public override string Invalid(Cm c, QuestState q)
            {
                var to = c.State.Heroes.Get(q.TargetHeroId);
                if (to == null || to.State == HeroState.Dead) return q.TargetName + " is dead; the letter will never reach them.";
                if (c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(to.ClanId)))
                    return "You are at war with " + q.TargetName + "'s realm; the letter can't be delivered.";
                return "";
            }

            /// <summary>
            /// The chance starts at 0.3 and adds 0.5% per diplomacy point, then is clamped between
            /// WeaponSkillDamageBonus and EscortSpeedFactor. For example, diplomacy 60 gives 0.6
            /// before the clamp.
            /// </summary>
            private double Counsel(Cm c) => Math.Max(WeaponSkillDamageBonus, Math.Min(EscortSpeedFactor, 0.3 + c.Skill("diplomacy") / 200.0));
            public override StoryPrompt Stage(Cm c, QuestState q, QuestContext ctx)
            {
                if (q.Stage != "carry") return null;
                // Delivery is offered only while talking to the recipient in person. The counsel
                // option needs Progress 1, which is set only by reading the letter.
                if (ctx.TalkingTo != null && ctx.TalkingTo.Id == q.TargetHeroId)
                {
                    var rcpt = Prompt(q, q.TargetName, "",
                        new[] { "A letter? From " + q.GiverName + "? Give it here." });
                    rcpt.Options.Add(Option("deliver", "Hand over the letter.", "",
                        q.Reward + " denars from " + q.GiverName + "."));
                    if (q.Progress == 1)
                        rcpt.Options.Add(Option("counsel",
                            "Hand it over, and say what you make of it. ("
                            + (int)Math.Round(Counsel(c) * 100) + "% chance)", "",
                            "You read it, so you can speak to it (Diplomacy): "
                            + q.TargetName + " may think better of you, or worse."));
                    return rcpt;
                }

                //  Anywhere but their court: the letter is still in your saddlebag.
                if (ctx.TalkingTo == null && q.Progress == 0)
                {
                    var any = Prompt(q, "", "", new[]
                    {
                        "The letter for " + q.TargetName + " sits in your saddlebag, sealed with " + q.GiverName + "'s wax.",
                    });
                    any.Title = q.Title;
                    any.Optional = true;
                    any.Options.Add(Option("read", "Break the seal and read it.", "",
                        "You will know what it says. " + q.GiverName + " may notice."));
                    any.Options.Add(Option("close", "Leave it sealed.", "", ""));
                    return any;
                }
                return null;
            }

            public override CommandResult Choose(Cm c, QuestState q, string option, QuestContext ctx)
            {
                // Closing the saddlebag prompt changes nothing, so the prompt can come back later.
                if (option == "close") return CommandResult.Success("");
                if (option == "read")
                {
                    q.Progress = 1;
                    // Whether the sender learns of the broken seal is rolled once, at reading
                    // time, and stored in Needed. Delivery therefore uses a fixed outcome instead
                    // of rolling again.
                    q.Needed = c.State.Random.Get(QuestStream).Chance(RebellionChancePerDay) ? 1 : 0;
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 20, true);
                    QuestLog(c, q, "You broke the seal. The letter is " + q.Note + ".");
                    return CommandResult.Success("The letter is " + q.Note + ".");
                }
                var them = c.State.Clans.Get(q.TargetClanId);
                // The recipient's clan gets +3 for a plain delivery. Counsel that lands raises
                // this to +9, and counsel that fails drops it to -3. Both "deliver" and "counsel"
                // reach this point.
                int give = 3;
                string msg = "";
                if (option == "counsel")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 30, true);
                    if (c.State.Random.Get(QuestStream).Chance(Counsel(c))) { give += 6; msg = " Your counsel was welcome."; }
                    else { give -= 6; msg = " " + q.TargetName + " did not care for your opinion."; }
                }
                if (them != null) c.AdjustClanRelation(c.State.PlayerClanId, them.Id, give);
                // The giver's clan gains 5 relation unless the letter was read and the stored roll
                // says the sender heard, in which case it loses 5.
                bool broken = q.Progress == 1 && q.Needed == 1;
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, broken ? -5 : 5);
                c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 20, true);
                c.EndQuest(q, QuestStatus.Succeeded,
                    "You delivered " + q.GiverName + "'s letter to " + q.TargetName + "." + msg + (broken ? " " + q.GiverName + " heard that the seal was broken." : ""),
                    0);
                return CommandResult.Success("Delivered. " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Cm c, QuestState q)
            {
                string where = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out _);
                var g = new List<QuestObjective>();
                g.Add(Goal("Deliver the letter to " + q.TargetName + " in person (they are " + where + ")", false));
                // A read letter adds a completed goal in first place that shows its contents.
                if (q.Progress == 1) g.Insert(0, Goal("You read it: " + q.Note, true));
                return g;
            }

            public override string Summary(Cm c, QuestState q)
                => q.GiverName + " asked you to carry a sealed letter to " + q.TargetName + ".";

            public override IEnumerable<string> Places(Cm c, QuestState q)
            {
                // The place reported is the out value from HeroWhereaboutsForTalk, not the string
                // that method returns.
                c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out string where);
                yield return where;
            }
        }

        private sealed class RaidOrderQuest : QuestTemplate
        {
            public override string Id => "lord.raid";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => HideoutGangMin;

            public override QuestState TryOffer(Cm c, QuestGiver giver, RandomStream rng)
            {
                var me = giver.Hero;
                var issuer = c.State.Clans.Get(me.ClanId);
                string realm = c.State.FactionOf(issuer);
                // Home covers every settlement whose owner shares the giver's realm. It is only
                // used to rank targets by distance.
                var home = c.State.Settlements.Where(s => c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)) == realm).ToList();
                if (home.Count == 0) return null;
                // Targets are villages not already being raided whose owners are at war with the
                // giver's realm and hostile to the player. They are ranked by distance to the
                // nearest home settlement, ties are broken by id, and the closest three are kept.
                // One of those three is picked at random.
                var targets = c.State.Settlements.Where(s =>
                    s.Type == SettlementType.Village && !c.IsVillageBeingRaided(s)
                    && c.State.AtWar(realm, c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)))
                    && c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(s.OwnerClanId)))
                    .OrderBy(s => home.Min(x => Vec2.Distance(x.Position, s.Position)))
                    .ThenBy(s => s.Id, StringComparer.Ordinal).Take(3)
                    .ToList();
                if (targets.Count == 0) return null;
                var to = targets[rng.Range(0, targets.Count)];
                return new QuestState
                {
                    Title = "Burn the fields of " + to.Name,
                    TargetSettlementId = to.Id, TargetClanId = to.OwnerClanId, TargetName = to.Name,
                    Reward = 450 + Round10(rng.Range(0, KingdomFoundingRenown)),
                };
            }

            public override List<string> OfferLines(Cm c, QuestState q)
            {
                return new List<string>
                {
                    q.TargetName + " feeds our enemies' garrisons. Every sack of grain from there is an arrow pointed at us.",
                    "Raid it. Take what you like; I only want it empty.",
                };
            }

            public override List<StoryOption> OfferOptions(Cm c, QuestState q, QuestContext ctx)
            {
                var issuer = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption>
                {
                    Option("raid", "Consider it burned.",
                        (issuer?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Raid " + q.TargetName + ". " + q.Reward + " denars, paid the moment it is done (raiding is a crime in its realm)."),
                };
            }

            public override CommandResult Accept(Cm c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null))
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                q.Stage = "raid";
                return CommandResult.Success("Raid " + q.TargetName + ".");
            }

            /// <summary>
            /// Raiding the target village while the raid stage is active completes the quest at
            /// once, with +6 relation to the giver's clan and 2 renown. Raids on other villages are
            /// ignored.
            /// </summary>
            public override void OnRaid(Cm c, QuestState q, Settlement village)
            {
                if (q.Stage != "raid" || village.Id != q.TargetSettlementId) return;
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 6);
                c.State.PlayerClan.Renown += 2;
                c.EndQuest(q, QuestStatus.Succeeded, "You raided " + q.TargetName + " for " + q.GiverName + ".", 0);
            }

            /// <summary>
            /// The village must still exist and be held by a clan hostile to the player, and the
            /// giver's realm must still be at war with the owner's realm. The first check that
            /// fails gives the reason.
            /// </summary>
            public override string Invalid(Cm c, QuestState q)
            {
                var to = c.State.Settlements.Get(q.TargetSettlementId);
                if (to == null) return "The village is gone.";
                if (!c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(to.OwnerClanId)))
                    return q.TargetName + " isn't held by your enemies any more; the raid's off.";
                var issuer = c.State.Clans.Get(q.GiverClanId);
                if (!c.State.AtWar(c.State.FactionOf(issuer), c.State.FactionOf(c.State.Clans.Get(to.OwnerClanId))))
                    return "The war is over; " + q.GiverName + " no longer wants it raided.";
                return "";
            }

            public override List<QuestObjective> Objectives(Cm c, QuestState q)
                => new List<QuestObjective> { Goal("Raid " + q.TargetName, false) };

            public override string Summary(Cm c, QuestState q)
                => q.GiverName + " wants " + q.TargetName + " raided.";

            public override IEnumerable<string> Places(Cm c, QuestState q) { yield return q.TargetSettlementId; }
        }

        private sealed partial class PrisonerOrderQuest : QuestTemplate
        {
            public override string Id => "lord.prisoner";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => 20;
        }
    }
}
