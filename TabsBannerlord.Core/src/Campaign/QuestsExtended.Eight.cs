/*
 * Defines four notable-given quest templates by overriding the QuestTemplate hooks. TryOffer
 * builds a QuestState from the giver's settlement. OfferLines and OfferOptions show that state,
 * and Accept applies the approach the player picked. After that, the string field q.Stage is the
 * only progress marker: OnVictory, Invalid, Stage and Choose each check it before acting, so each
 * step must set the stage the next one expects. Objectives, Summary and Places read the same state
 * for display and never change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{

/// <summary>
/// Quest templates offered by notables:
/// <list type="bullet">
///   <item><description><see cref="RustlersQuest"/> — a band of rustlers is driving off a town's herds.
///   The player can pay for a new herd, leave troops to guard the herds, or hunt the band down
///   and collect the reward.</description></item>
///   <item><description><see cref="VillageLevyQuest"/> — the village's lord demands a second levy.
///   The player can pay it, frighten off the bailiff, or plead with the lord by argument
///   (a Diplomacy chance) or by a gift.</description></item>
///   <item><description><see cref="StolenLedgerQuest"/> — a thief has taken a town's guild ledger.
///   The player defeats the thief, then returns the ledger for the reward, demands double,
///   or sells it to a notable of another town.</description></item>
///   <item><description><see cref="DebtQuest"/> — an old debt is owed in a nearby town.</description></item>
/// </list>
/// </summary>
public sealed partial class Campaign
{
    private sealed partial class RustlersQuest : QuestTemplate
    {
        /// <summary>
        /// Branches on the approach string. "pay" and "guard" finish the quest on the spot. Any
        /// other value, including an unknown one, falls through to the hunt path at the end.
        /// </summary>
        public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
        {
            Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
            if (approach == "pay")
            {
                // PlayerPaysMarket is checked before anything else changes. When it fails,
                // prosperity, relation and the quest state are left untouched.
                if (!c.PlayerPaysMarket(town, 300, "A new herd for " + town.Name))
                    return CommandResult.Fail("You cannot spare 300 denars.");
                // Paying for a new herd raises prosperity by 15, against 5 when the band is hunted
                // down. In exchange, this path pays no denar reward.
                town.Prosperity += 15.0;
                c.AdjustNotableRelation(q.GiverNotableId, 6, "you paid for a new herd");
                c.GrantSkillExperience(c.State.PlayerHero, "stewardship", 20.0, true);
                // Both immediate endings clear q.Reward, so later reads of the field report no
                // payment for this quest.
                q.Reward = 0;
                c.EndQuest(q, QuestStatus.Succeeded, "You paid for a new herd; " + town.Name + " will not forget it.", 0);
                return CommandResult.Success("You paid 300 denars for a new herd.");
            }
            if (approach == "guard")
            {
                // The count is checked before TakeTroops runs, so the party never loses only some
                // of the five men.
                if (c.HandableTroops(1) < 5) { return CommandResult.Fail("You need 5 healthy troops to spare."); }
                c.TakeTroops(5, 1, null);
                town.Militia += 5;
                c.AdjustNotableRelation(q.GiverNotableId, 6, "you left men to guard the herds");
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 20.0, true);
                q.Reward = 0;
                // q.Note serves as the herd word in every message and is never set in this class.
                c.EndQuest(q, QuestStatus.Succeeded, "5 of your men now stand guard over the " + q.Note + " of " + town.Name + ".", 0);
                return CommandResult.Success("5 troops joined " + town.Name + "'s militia.");
            }
            // The hunt path first holds the reward in escrow from the town. If the town can't
            // raise it, no band is spawned.
            if (!c.HoldQuestEscrow(q, q.Reward, null, town)) { return CommandResult.Fail(town.Name + " cannot raise the reward just now."); }
            // The band size is q.Quantity, and its random draws come from the shared QuestStream,
            // so the result depends on that stream's position.
            Party band = c.SpawnQuestBand(town.Position, "Rustlers of " + town.Name, q.Quantity, null, c.State.Random.Get(QuestStream));
            // When spawning fails, the escrow just taken is refunded so no money stays locked to a
            // quest that never starts.
            if (band == null) { c.RefundQuestEscrow(q); return CommandResult.Fail("No rustlers to be found."); }
            q.TargetPartyId = band.Id;
            q.TargetName = band.Name;
            // "hunt" enables the victory check, the invalidation check and the map marker for the
            // band.
            q.Stage = "hunt";
            return CommandResult.Success("The rustlers were last seen near " + town.Name + ".");
        }
        public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
        {
            // An empty string means "nothing happened". It is returned unless this quest's own
            // band is among the parties just beaten during the hunt.
            if (q.Stage != "hunt" || !beaten.Contains(q.TargetPartyId)) { return ""; }
            // Moving the stage to "beaten" keeps a later victory from firing again and stops
            // Invalid from cancelling the quest once the band is gone.
            q.Stage = "beaten";
            return "The rustlers are beaten: return to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " for your reward.";
        }
        public override string Invalid(Campaign c, QuestState q)
        {
            // Only a vanished band during the hunt invalidates the quest. After the player wins,
            // the band's absence is expected.
            return q.Stage == "hunt" && PartyGone(c.State.Parties.Get(q.TargetPartyId))
                ? "Somebody else dealt with the rustlers first." : "";
        }
        public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
        {
            // The return prompt appears only in the "beaten" stage and only when the context is at
            // the target town.
            if (q.Stage != "beaten" || !At(ctx, q.TargetSettlementId)) { return null; }
            StoryPrompt p = Prompt(q, q.GiverName, "", "You did it! The " + q.Note + " are home and the rustlers will think twice.",
                "Here, as we promised. It is not much, but it is honestly given.");
            p.Options.Add(Option("collect", "Take the reward. (" + q.Reward + " denars)", "", ""));
            return p;
        }
        /// <summary>
        /// The option string is not checked, because Stage offers only "collect". Every call grants
        /// the relation, prosperity, renown and leadership rewards and ends the quest.
        /// </summary>
        public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
        {
            Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
            c.AdjustNotableRelation(q.GiverNotableId, 8, "you saw off the rustlers");
            town.Prosperity += 5.0;
            c.State.PlayerClan.Renown += 2.0;
            c.GrantSkillExperience(c.State.PlayerHero, "leadership", 30.0, true);
            c.EndQuest(q, QuestStatus.Succeeded, "You saw off the rustlers of " + town.Name + ".", 0);
            return CommandResult.Success("Reward: " + q.Reward + " denars.");
        }
        public override List<QuestObjective> Objectives(Campaign c, QuestState q)
        {
            // The first goal is ticked once the band is beaten. The second stays unticked because
            // returning ends the quest at once.
            return new List<QuestObjective>
            {
                Goal("Defeat the rustlers" + c.KnownPartyWhereabouts(q.TargetPartyId), q.Stage == "beaten"),
                Goal("Return to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name, false)
            };
        }
        public override string Summary(Campaign c, QuestState q)
        { return "Rustlers are driving off the " + q.Note + " of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + "."; }
        public override IEnumerable<string> Places(Campaign c, QuestState q)
        {
            // The band is marked only while hunting and only if the player holds a sighting of it.
            // The town is yielded in every stage.
            if (q.Stage == "hunt" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) { yield return q.TargetPartyId; }
            yield return q.TargetSettlementId;
        }
    }

    private sealed class VillageLevyQuest : QuestTemplate
    {
        public override string Id { get; } = "notable.levy";
        public override QuestSource Source => QuestSource.Notable;
        public override string[] GiverKinds => new[] { "village" };
        public override int Days => 14;
        /// <summary>
        /// Returns null when the village's owner clan is missing, bandit, eliminated or the
        /// player's own, or when the clan leader is missing or dead. For example, a draw of 95 from
        /// rng.Range gives Round10 an input of 275 for the levy.
        /// </summary>
        public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
        {
            Settlement village = giver.Settlement;
            Clan owner = c.State.Clans.Get(village.OwnerClanId);
            if (owner == null || owner.IsBandit || owner.IsEliminated || owner.Id == c.State.PlayerClanId) { return null; }
            Hero lord = c.State.Heroes.Get(owner.LeaderHeroId);
            if (lord == null || lord.State == HeroState.Dead) { return null; }
            return new QuestState
            {
                Title = "The levy at " + village.Name, TargetSettlementId = village.Id, TargetClanId = owner.Id, TargetHeroId = lord.Id,
                TargetName = lord.Name, Quantity = (int)Round10(180 + rng.Range(0, 140))
            };
        }
        public override List<string> OfferLines(Campaign c, QuestState q)
        {
            // The null-conditional lookup turns a missing clan into an empty name instead of an
            // exception.
            return new List<string>
            {
                "The bailiff of " + c.State.Clans.Get(q.TargetClanId)?.Name + " came again. Another " + q.Quantity + " denars' worth of grain, he says, on top of what we already gave.",
                "If we pay it, we go hungry this winter. If we don't, he'll be back with soldiers. What are we to do?"
            };
        }
        public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
        {
            // A non-empty third argument carries the reason an option is unavailable. "pay" gets
            // one only when the clan's gold is below q.Quantity.
            return new List<StoryOption>
            {
                Option("pay", "I'll pay the extra levy for you. (" + q.Quantity + " denars)",
                    c.State.PlayerClan.Gold < q.Quantity ? "You cannot spare " + q.Quantity + " denars." : "",
                    "Settled at once. The money goes to " + c.State.Clans.Get(q.TargetClanId)?.Name + "; the village is grateful."),
                Option("plead", "I'll speak to " + q.TargetName + " on your behalf.", "",
                    "Find " + q.TargetName + " and argue the village's case (Diplomacy) or soften it with a gift."),
                Option("frighten", "Leave the bailiff to me. He won't be back.", "",
                    "Settled at once. The village is delighted; " + c.State.Clans.Get(q.TargetClanId)?.Name + " is not (relation −8, and a crime against its realm).")
            };
        }
        /// <summary>
        /// "pay" and "frighten" end the quest here. Every other approach moves it to the plead
        /// stage.
        /// </summary>
        public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
        {
            Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
            Clan owner = c.State.Clans.Get(q.TargetClanId);
            if (approach == "pay")
            {
                // A missing owner clan is rejected with the same message as a lack of gold, before
                // any money moves.
                if (c.State.PlayerClan.Gold < q.Quantity || owner == null) { return CommandResult.Fail("You cannot spare " + q.Quantity + " denars."); }
                // The levy moves directly from the player clan (a Quest expense) to the owner clan
                // (Taxes income). No market gold is involved.
                c.State.Transact(c.State.PlayerClan, -q.Quantity, LedgerAccount.Quest, "The levy of " + village.Name, false);
                c.State.Transact(owner, q.Quantity, LedgerAccount.Taxes, "The levy of " + village.Name + " (paid by " + c.State.PlayerClan.Name + ")", false);
                c.AdjustNotableRelation(q.GiverNotableId, 8, "you paid the levy");
                // Loyalty is capped by Clamp100, while prosperity is raised without a cap.
                village.Loyalty = Clamp100(village.Loyalty + 5.0);
                village.Prosperity += 5.0;
                c.EndQuest(q, QuestStatus.Succeeded, "You paid " + village.Name + "'s extra levy.", 0);
                return CommandResult.Success("You paid the levy.");
            }
            if (approach == "frighten")
            {
                c.AdjustNotableRelation(q.GiverNotableId, HideoutGangMin, "you saw off the bailiff");
                // The clan relation penalty is skipped when the owner clan no longer exists or is
                // eliminated. The crime below is still recorded.
                if (owner != null && !owner.IsEliminated) { c.AdjustClanRelation(c.State.PlayerClanId, owner.Id, -8); }
                // The crime is charged to whatever faction CrimeFactionOf resolves for the
                // village, with the village id passed alongside.
                c.AddCrime(c.CrimeFactionOf(village), 8, "threatening a bailiff at " + village.Name, new[] { village.Id });
                c.EndQuest(q, QuestStatus.Succeeded, "The bailiff fled from " + village.Name + " and has not been back.", 0);
                return CommandResult.Success("The bailiff will not be back in a hurry.");
            }
            // "plead" gates Invalid and Stage. The quest now waits until the player talks to the
            // lord.
            q.Stage = "plead";
            return CommandResult.Success("Find " + q.TargetName + " and speak for " + village.Name + ".");
        }
        public override string Invalid(Campaign c, QuestState q)
        {
            // Only the plead stage can be invalidated. The quest ends if the village has changed
            // owner clan or the lord is missing or dead.
            if (q.Stage != "plead") { return ""; }
            Settlement village = c.State.Settlements.Get(q.TargetSettlementId);
            if (village == null || village.OwnerClanId != q.TargetClanId) { return "The village has a new lord; the old levy is forgotten."; }
            Hero lord = c.State.Heroes.Get(q.TargetHeroId);
            return lord != null && lord.State != HeroState.Dead ? "" : q.TargetName + " is dead; the levy is forgotten in the confusion.";
        }
        /// <summary>
        /// Sums RebellionChancePerDay, diplomacy divided by 250, and clan relation divided by
        /// MaxCrime, then clamps the result to 0.1–0.9. A diplomacy of 100 adds 0.4, and whatever
        /// the total, neither outcome is ever certain.
        /// </summary>
        private double Chance(Campaign c, QuestState q)
        {
            return Math.Max(0.1, Math.Min(0.9, RebellionChancePerDay + c.Skill("diplomacy") / 250.0 + c.ClanRelation(c.State.PlayerClanId, q.TargetClanId) / MaxCrime));
        }
        /// <summary>
        /// The gift is 1.2 times the levy before Round10. A levy of 280 gives Round10 an input of
        /// 336.
        /// </summary>
        private long Gift(QuestState q) { return Round10(q.Quantity * 1.2); }
        public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
        {
            // The prompt is shown only while pleading and only when the player is talking to the
            // recorded lord. Where they meet does not matter.
            if (q.Stage != "plead" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.TargetHeroId) { return null; }
            Settlement village = c.State.Settlements.Get(q.TargetSettlementId);
            StoryPrompt p = Prompt(q, q.TargetName, "", "The levy at " + village?.Name + "? My bailiff knows his business. Why should I care what the villagers say?");
            // The displayed percentage is Chance computed when the prompt is built. Choose
            // recomputes it at roll time.
            p.Options.Add(Option("argue", "Hungry villagers grow nothing. Ease the levy and they will repay you. (" + (int)Math.Round(Chance(c, q) * 100.0) + "% chance)", "", "Diplomacy and your clans' relation decide it."));
            p.Options.Add(Option("gift", "Let me make up the difference myself. (" + Gift(q) + " denars)",
                c.State.PlayerClan.Gold < Gift(q) ? "You cannot spare " + Gift(q) + " denars." : "",
                "A sure way: the money goes to " + c.State.Clans.Get(q.TargetClanId)?.Name + "."));
            p.Options.Add(Option("close", "I will think on it.", "", ""));
            return p;
        }
        public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
        {
            // "close" leaves the stage at "plead", so the prompt returns the next time the player
            // talks to the lord.
            if (option == "close") { return CommandResult.Success(""); }
            Settlement village = c.State.Settlements.Require(q.TargetSettlementId);
            Clan owner = c.State.Clans.Get(q.TargetClanId);
            if (option == "gift")
            {
                long gift = Gift(q);
                // Gold is checked again here, because the player's purse may have changed since
                // the prompt was built.
                if (c.State.PlayerClan.Gold < gift) { return CommandResult.Fail("You cannot spare " + gift + " denars."); }
                c.State.Transact(c.State.PlayerClan, -gift, LedgerAccount.Quest, "A gift to ease the levy of " + village.Name, false);
                // The gift is booked as Quest income for the owner, unlike the Taxes entry used
                // when the levy itself is paid.
                c.State.Transact(owner, gift, LedgerAccount.Quest, "A gift from " + c.State.PlayerClan.Name, false);
                c.AdjustClanRelation(c.State.PlayerClanId, owner.Id, 1);
                c.AdjustNotableRelation(q.GiverNotableId, 10, "you had the levy eased");
                village.Prosperity += 10.0;
                c.EndQuest(q, QuestStatus.Succeeded, q.TargetName + " eased the levy of " + village.Name + " (you made up the difference).", 0);
                return CommandResult.Success("The levy is eased.");
            }
            // Any option other than "close" or "gift" counts as arguing. Diplomacy experience is
            // granted before the roll, so it is earned on success and failure alike.
            c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 40.0, true);
            // The roll draws from the shared QuestStream, using the chance recomputed now.
            if (c.State.Random.Get(QuestStream).Chance(Chance(c, q)))
            {
                c.AdjustNotableRelation(q.GiverNotableId, 10, "you had the levy eased");
                village.Prosperity += 10.0;
                c.EndQuest(q, QuestStatus.Succeeded, "You talked " + q.TargetName + " into easing the levy of " + village.Name + ".", 0);
                return CommandResult.Success(q.TargetName + " agrees to ease the levy.");
            }
            // A failed argument still gives the notable +2. It costs 3 clan relation and ends the
            // quest as Failed.
            c.AdjustNotableRelation(q.GiverNotableId, 2, "you tried");
            c.AdjustClanRelation(c.State.PlayerClanId, owner.Id, -3);
            c.EndQuest(q, QuestStatus.Failed, q.TargetName + " would not hear of it; the levy stands.", 0);
            return CommandResult.Success(q.TargetName + " will not change their mind.");
        }
        public override List<QuestObjective> Objectives(Campaign c, QuestState q)
        {
            string where;
            // HeroWhereaboutsForTalk returns readable text and, through the out parameter, a place
            // id. Objectives uses the text, and Places uses the id.
            string seen = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out where);
            var r = new List<QuestObjective>();
            r.Add(Goal("Speak to " + q.TargetName + " for " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " (they are " + seen + ")", false));
            return r;
        }
        public override string Summary(Campaign c, QuestState q)
        { return "The bailiff of " + c.State.Clans.Get(q.TargetClanId)?.Name + " demands another " + q.Quantity + " denars of grain."; }
        public override IEnumerable<string> Places(Campaign c, QuestState q)
        {
            string where;
            c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out where);
            // The lord's location is yielded only when the lookup produced a non-empty id. The
            // village is always yielded after it.
            if (!string.IsNullOrEmpty(where)) { yield return where; }
            yield return q.TargetSettlementId;
        }
    }

    private sealed class StolenLedgerQuest : QuestTemplate
    {
        public override string Id { get; } = "notable.ledger";
        public override QuestSource Source => QuestSource.Notable;
        public override string[] GiverKinds => new[] { "town" };
        public override int Days => 10;
        /// <summary>
        /// These overrides set the delegation parameters the base template exposes: scouting skill,
        /// 8 troops, 5 days and difficulty 70.
        /// </summary>
        public override string DelegateSkill { get { return "scouting"; } }
        public override int DelegateTroops { get { return 8; } }
        public override int DelegateDays { get { return 5; } }
        public override double DelegateDifficulty { get { return 70.0; } }
        /// <summary>
        /// Picks the nearest active bandit party that is not guarding a hideout, is hostile to the
        /// player clan and is within StrategicRange(45). Ties are broken by ordinal id, so the same
        /// state always yields the same band.
        /// </summary>
        public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
        {
            Settlement town = giver.Settlement;
            Party band = c.State.ActiveParties.Where(x => x.Kind == PartyKind.Bandit && string.IsNullOrEmpty(x.HideoutGuardOf)
                && c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(x.ClanId))
                && Vec2.Distance(town.Position, x.Position) <= c.StrategicRange(45.0))
                .OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
            if (band == null) { return null; }
            // The reward is NamedHeroRansomPrice plus Round10 of a draw in rng.Range(0,
            // EventCooldownDays).
            return new QuestState
            {
                Title = "The stolen ledger", TargetSettlementId = town.Id, TargetPartyId = band.Id, TargetName = band.Name,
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
            // A missing town or market counts as zero gold, which disables "recover".
            Settlement town = c.State.Settlements.Get(q.TargetSettlementId);
            return new List<StoryOption>
            {
                Option("recover", "I'll get your ledger back.",
                    (town?.Market?.Gold ?? 0) < q.Reward ? "The guild can't raise the reward just now." : "",
                    "Defeat " + q.TargetName + " and bring the ledger back. " + q.Reward + " denars from the guild.")
            };
        }
        public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
        {
            Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
            Party thief = c.State.Parties.Get(q.TargetPartyId);
            // The thief's status is checked before the escrow, so a band that has already vanished
            // holds no money.
            if (PartyGone(thief)) { return CommandResult.Fail("The thieves are already gone."); }
            if (!c.HoldQuestEscrow(q, q.Reward, null, town)) { return CommandResult.Fail("The guild can't raise the reward just now."); }
            // Writing a fresh sighting, and overwriting any older one for this party, makes the
            // thief show up in Places straight away.
            c.State.PlayerSightings[thief.Id] = new Sighting
            {
                PartyId = thief.Id, Position = thief.Position, SeenAtMinute = c.State.Clock.Minute,
                EstimatedStrength = EstimateCount(c.PartyCombatants(thief))
            };
            // "recover" enables the victory and invalidation checks and the thief's map marker.
            q.Stage = "recover";
            return CommandResult.Success(q.TargetName + " was last seen near " + town.Name + ".");
        }
        public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
        {
            if (q.Stage != "recover" || !beaten.Contains(q.TargetPartyId)) { return ""; }
            // "holding" means the player carries the ledger. From here, Stage offers a return or a
            // sale in any town.
            q.Stage = "holding";
            return "Among the thieves' loot: the guild's ledger. Take it back to " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + ".";
        }
        public override string Invalid(Campaign c, QuestState q)
        {
            // Only the recover stage is invalidated by a vanished thief. Once the ledger is held,
            // the band no longer matters.
            return q.Stage == "recover" && PartyGone(c.State.Parties.Get(q.TargetPartyId))
                ? "Somebody else destroyed the thieves, and the ledger was lost with them." : "";
        }
        public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
        {
            // Outside the "holding" stage, or away from a town, there is no prompt. The giver's
            // town gets the return prompt, and any other town gets the sale prompt.
            if (q.Stage != "holding" || ctx.Here == null || ctx.Here.Type != SettlementType.Town) { return null; }
            if (ctx.Here.Id == q.TargetSettlementId)
            {
                Settlement town = ctx.Here;
                StoryPrompt manner = Prompt(q, q.GiverName, "", "My ledger! And the seal... unbroken? Wonderful. Wonderful.");
                manner.Options.Add(Option("return", "Here it is. (" + q.Reward + " denars)", "", "The steward is grateful."));
                // Only q.Reward more is needed, so the option is disabled when the town market
                // holds less than the base reward.
                manner.Options.Add(Option("double", "It was hard won. Double the reward, or it goes in the river. (" + q.Reward * 2 + " denars)",
                    town.Market.Gold < q.Reward ? "The guild cannot pay more." : "",
                    "You get double; the steward will not forget it (relation −10)."));
                return manner;
            }
            NotableState broker = c.SettlementNotable(ctx.Here.Id);
            // A town without a notable offers no buyer and no prompt.
            if (broker == null) { return null; }
            // The broker offers 1.5 times the reward before Round10. A reward of 500 gives Round10
            // an input of 750.
            long their = Round10(q.Reward * 1.5);
            StoryPrompt ask = Prompt(q, broker.Name, broker.Occupation + " of " + ctx.Here.Name,
                "I hear you have a certain book. The guild of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + "'s book. I would pay to read it.");
            ask.Options.Add(Option("sell", "Sell it to " + broker.Name + ". (" + their + " denars)",
                ctx.Here.Market.Gold < their ? broker.Name + " cannot pay that much just now." : "",
                "You get " + their + "; the steward who sent you will be furious (relation −15)."));
            ask.Options.Add(Option("close", "It is not for sale.", "", ""));
            return ask;
        }
        public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
        {
            // "close" keeps the "holding" stage, so the offer repeats on the next town visit.
            if (option == "close") { return CommandResult.Success(""); }
            Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
            if (option == "sell")
            {
                // The sale is paid from the market of the current town, not the giver's. The quest
                // ends as Failed even though the player is paid.
                Settlement here = ctx.Here;
                NotableState buyer = c.SettlementNotable(here.Id);
                long their = Round10(q.Reward * 1.5);
                // The market's gold is checked again at choice time, since it may have dropped
                // since the prompt.
                if (here.Market.Gold < their) { return CommandResult.Fail("They cannot pay that much."); }
                here.Market.Gold -= their;
                c.State.Transact(c.State.PlayerClan, their, LedgerAccount.Quest, "The guild ledger, sold at " + here.Name, false);
                // buyer may be null if the notable has left. The null-conditional then passes a
                // null id to AdjustNotableRelation.
                c.AdjustNotableRelation(buyer?.Id, 8, "you sold them the ledger");
                c.AdjustNotableRelation(q.GiverNotableId, -15, "you sold the ledger");
                c.EndQuest(q, QuestStatus.Failed, "You sold the guild's ledger to " + buyer?.Name + " of " + here.Name + " for " + their + " denars.", 0);
                return CommandResult.Success("Sold for " + their + " denars.");
            }
            if (option == "double")
            {
                // The extra payment is capped by the town market's gold. With a reward of 500 and
                // 300 in the market, the escrow grows by 300.
                long give = Math.Min(q.Reward, town.Market.Gold);
                town.Market.Gold -= give;
                q.Escrow += give;
                c.AdjustNotableRelation(q.GiverNotableId, TributeRelation, "you demanded double");
                c.GrantSkillExperience(c.State.PlayerHero, "trade", 30.0, true);
                c.EndQuest(q, QuestStatus.Succeeded, "You returned the ledger to " + town.Name + " for double the reward.", 0);
                return CommandResult.Success("Paid double.");
            }
            // Any option that reaches this point, including "return", is the honest ending:
            // relation, renown and leadership experience.
            c.AdjustNotableRelation(q.GiverNotableId, 8, "you returned the ledger");
            c.State.PlayerClan.Renown += 1.0;
            c.GrantSkillExperience(c.State.PlayerHero, "leadership", 20.0, true);
            c.EndQuest(q, QuestStatus.Succeeded, "You returned the guild's ledger to " + town.Name + ", seal unbroken.", 0);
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
        { return "A thief stole the guild ledger of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + "."; }
        public override IEnumerable<string> Places(Campaign c, QuestState q)
        {
            // As with the rustlers, the thief is marked only while recovering and only if sighted.
            if (q.Stage == "recover" && c.State.PlayerSightings.ContainsKey(q.TargetPartyId)) { yield return q.TargetPartyId; }
            yield return q.TargetSettlementId;
        }
    }

    private sealed partial class DebtQuest : QuestTemplate
    {
        public override string Id { get; } = "notable.debt";
        public override QuestSource Source => QuestSource.Notable;
        public override string[] GiverKinds => new[] { "town" };
        public override int Days => 14;
        /// <summary>
        /// Candidates are other friendly towns with a notable, within StrategicRange(40), ordered
        /// by distance and then ordinal id. Skipping rng.Range(0, 2) entries can pass over the
        /// nearest town, and when the skip exceeds the candidate count, no quest is offered.
        /// </summary>
        public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
        {
            Settlement town = giver.Settlement;
            Settlement owed = c.State.Settlements.Where(s => s.Type == SettlementType.Town && s.Id != town.Id && c.ContractFriendlySettlement(s) && c.SettlementNotable(s.Id) != null && Vec2.Distance(s.Position, town.Position) <= c.StrategicRange(40.0))
                .OrderBy(s => Vec2.Distance(s.Position, town.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).Skip(rng.Range(0, 2)).FirstOrDefault();
            if (owed == null) { return null; }
            NotableState holder = c.SettlementNotable(owed.Id);
            // The debt is MaximumHeroSkill plus a draw from rng.Range(0, MaximumHeroSkill), passed
            // through Round10.
            long debt = Round10(MaximumHeroSkill + rng.Range(0, MaximumHeroSkill));
            return new QuestState
            {
                Title = "An old debt in " + owed.Name, TargetSettlementId = owed.Id, OtherSettlementId = town.Id, TargetName = holder.Name, Needed = (int)debt,
                Reward = Math.Max(60, Round10(debt / 4.0))
            };
        }
    }
}
}
