/*
 * Defines four quest templates as nested classes of Campaign: a lord's request for a captured
 * enemy noble, a lord's request for trained recruits, a lord's request to clear bandits from his
 * lands, and a village notable's complaint about rustlers. Each template follows the same path.
 * TryOffer builds a QuestState or returns null when the giver can't offer it. OfferLines and
 * OfferOptions present it. Accept holds the reward through HoldQuestEscrow and sets q.Stage. Later
 * hooks such as Stage, Choose or OnVictory recheck live campaign state before completing the quest
 * through EndQuest. The per-quest data travels only in QuestState fields such as Needed, Progress,
 * Quantity and Note.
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
        private sealed partial class PrisonerOrderQuest : QuestTemplate
        {
            /// <summary>
            /// Collects the factions at war with the given clan's faction: the other side of every
            /// War stance that names it. Only kingdoms, or clans whose IsBandit is exactly false,
            /// are kept, so unknown ids and bandit clans drop out. For example, War stances (k1,k2)
            /// and (k3,k1) with realm k1 give [k2, k3]. Duplicates are removed and the list is
            /// sorted ordinally, so the Note string and the objective text are stable.
            /// </summary>
            private static List<string> EnemyRealms(Campaign c, string clanId)
            {
                string realm = c.State.FactionOf(c.State.Clans.Get(clanId));
                return c.State.Stances
                    .Where(s => s.Stance == Stance.War && (s.A == realm || s.B == realm))
                    .Select(s => s.A == realm ? s.B : s.A)
                    .Where(f => c.State.Kingdoms.Contains(f) || c.State.Clans.Get(f)?.IsBandit == false)
                    .Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList();
            }
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // Also requires that the player clan is hostile to each enemy faction's ruling
                // clan. For a kingdom that is its RulerClanId; for a clan faction it is the
                // faction id itself. This filter is applied only at offer time, not in Candidates
                // or Objectives.
                List<string> enemies = EnemyRealms(c, giver.Hero.ClanId)
                    .Where(f => c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(c.State.Kingdoms.Get(f)?.RulerClanId ?? f)))
                    .ToList();
                if (enemies.Count == 0) { return null; }
                // The filtered faction ids are stored comma-joined in Note, and OfferLines splits
                // them back, so this round-trips only while faction ids contain no comma.
                return new QuestState { Title = "A prisoner for " + giver.Hero.Name, Reward = 700 + Round10(rng.Range(0, MaximumHeroSkill)),
                    Note = string.Join(",", enemies) };
            }
            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                // Uses the offer-time snapshot in Note, while Objectives and Invalid recompute
                // EnemyRealms from current stances.
                var enemies = q.Note.Split(',');
                return new List<string> { "Our enemies have lords who would fetch a fine price, and tell us much besides. Bring me one, alive.",
                    "Any lord or lady of " + string.Join(" or ", enemies.Select(f => c.DiplomacyFactionName(f))) + " will do." };
            }
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                Clan g = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption> {
                    Option("hunt", "I'll bring you one.", (g?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Capture an enemy lord or lady in battle and hand them to " + q.GiverName + " where they hold a dungeon. " + q.Reward + " denars."),
                };
            }
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // If the escrow can't be held, the call fails and q.Stage stays unset, so Stage
                // and Choose never open the hand-over.
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId))) { return CommandResult.Fail(q.GiverName + " cannot pay just now."); }
                q.Stage = "hunt";
                return CommandResult.Success("Capture an enemy lord or lady.");
            }
            private List<Hero> Candidates(Campaign c, QuestState q)
            {
                // Candidates uses the giver's enemy realms as they stand now, so a peace made
                // after the offer removes those prisoners from the list.
                HashSet<string> enemies = new HashSet<string>(EnemyRealms(c, q.GiverClanId), StringComparer.Ordinal);
                // Keeps only captive lords held by the player's own party, belonging to an enemy
                // faction, and with an empty custody-integrity reason. They are ordered by name
                // then id and capped at four, so the prompt shows at most four hand-over options
                // plus Not yet. A missing player party yields an empty list.
                return (c.State.PlayerParty?.Prisoners.Heroes ?? new List<string>()).Select(id => c.State.Heroes.Get(id))
                    .Where(h => h != null && h.State == HeroState.Captive && h.Occupation == HeroOccupation.Lord
                        && h.CaptorPartyId == c.State.PlayerPartyId && enemies.Contains(c.State.FactionOf(c.State.Clans.Get(h.ClanId)))
                        && c.NamedCustodyIntegrityReason(h.Id).Length == 0)
                    .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).Take(4).ToList();
            }
            /// <summary>
            /// Only the current settlement can serve as the dungeon, and only if it is a town or
            /// castle whose owner clan belongs to the giver's faction. Villages, foreign holds or
            /// no settlement give null.
            /// </summary>
            private Settlement Dungeon(Campaign c, QuestState q, QuestContext ctx)
            {
                Settlement s = ctx.Here;
                string faction = c.State.FactionOf(c.State.Clans.Get(q.GiverClanId));
                return (s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                    && c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)) == faction) ? s : null;
            }
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                if (q.Stage != "hunt" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.GiverHeroId) { return null; }
                var candidates = Candidates(c, q);
                // With no eligible prisoner the giver offers no quest dialogue at all.
                if (candidates.Count == 0) { return null; }
                Settlement dungeon = Dungeon(c, q, ctx);
                StoryPrompt p = Prompt(q, q.GiverName, "", "You have brought me someone, I see.");
                foreach (Hero h in candidates)
                {
                    // Options are still listed when no dungeon is here, but disabled. The
                    // missing-dungeon reason is checked before the encounter reservation, so it
                    // takes precedence. The id "hand:" + hero id is parsed in Choose.
                    p.Options.Add(Option("hand:" + h.Id, "Hand over " + h.Name + " of " + c.State.Clans.Get(h.ClanId)?.Name + ".",
                        dungeon == null ? "Meet " + q.GiverName + " in a town or castle of their realm, where there is a dungeon."
                            : c.NamedCustodyPartyReserved(c.State.PlayerPartyId) ? "Finish your encounter first." : "",
                        "They go to " + dungeon?.Name + "'s dungeon. " + q.Reward + " denars."));
                }
                p.Options.Add(Option("close", "Not yet."));
                return p;
            }
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") { return CommandResult.Success(""); }
                // Substring(5) strips the five-character "hand:" prefix. Any other option yields
                // "", which matches no candidate.
                string heroId = option.StartsWith("hand:", StringComparison.Ordinal) ? option.Substring(5) : "";
                // Candidates and Dungeon are recomputed instead of trusted from the prompt,
                // because state may change between Stage and Choose. A prisoner who is no longer
                // eligible, or ranks beyond the first four, fails here.
                Hero h = Candidates(c, q).FirstOrDefault(x => x.Id == heroId);
                Settlement dungeon = Dungeon(c, q, ctx);
                if (h == null || dungeon == null) { return CommandResult.Fail("You can't hand that prisoner over here."); }
                // Moves the hero from the player party's prisoner list to the dungeon's, then
                // clears the captor party and points the captor settlement at the dungeon, so both
                // captivity records agree.
                c.State.PlayerParty.Prisoners.Heroes.Remove(h.Id);
                dungeon.Prisoners.Heroes.Add(h.Id);
                h.CaptorPartyId = "";
                h.CaptorSettlementId = dungeon.Id;
                c.State.AddLog(LogCategory.Captivity, h.Name + " was handed over to " + q.GiverName + " and taken to " + dungeon.Name + "'s dungeon.", new[] { h.Id, dungeon.Id });
                // Rewards: +10 relation with the giver's clan, -10 with the prisoner's clan and +3
                // renown, all before the quest is ended as succeeded.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 10);
                c.AdjustClanRelation(c.State.PlayerClanId, h.ClanId, -10);
                c.State.PlayerClan.Renown += 3;
                c.EndQuest(q, QuestStatus.Succeeded, "You handed " + h.Name + " over to " + q.GiverName + ".");
                return CommandResult.Success(h.Name + " is handed over. " + q.Reward + " denars.");
            }
            /// <summary>
            /// An empty string means the quest is still valid. It turns invalid once the giver's
            /// faction has no enemy realm left.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q) { return EnemyRealms(c, q.GiverClanId).Count > 0 ? "" : q.GiverName + "'s realm is at peace; they don't want a prisoner now."; }
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                // The first goal is met as soon as any eligible prisoner is held. The second is
                // always shown as unmet, since completing it ends the quest in Choose.
                bool have = Candidates(c, q).Count > 0;
                string gP = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out _);
                return new List<QuestObjective> { Goal("Capture a lord or lady of " + string.Join(" or ", EnemyRealms(c, q.GiverClanId).Select(f => c.DiplomacyFactionName(f))), have),
                    Goal("Hand them to " + q.GiverName + " in a town or castle of their realm (they are " + gP + ")", false) };
            }
            public override string Summary(Campaign c, QuestState q) { return q.GiverName + " wants an enemy lord or lady brought to them as a prisoner."; }
            /// <summary>
            /// Yields the place reported through the out parameter of HeroWhereaboutsForTalk, not
            /// its return value.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out string p); yield return p; }
        }

        private sealed class RecruitsOrderQuest : QuestTemplate
        {
            public override string Id { get { return "lord.recruits"; } }
            public override QuestSource Source { get { return QuestSource.Lord; } }
            public override string[] GiverKinds { get { return new[] { "lord" }; } }
            public override int Days { get { return HideoutGangMin; } }
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // Only a lord who currently leads a party can offer this, since the troops are
                // delivered into that party.
                if (string.IsNullOrEmpty(giver.Hero.PartyId)) { return null; }
                int need = rng.Range(6, 11);
                // The reward is sixty per troop, passed through Round10. For example, need 7
                // passes 420.
                return new QuestState { Title = "Men for " + giver.Hero.Name + "'s retinue", Needed = need, Reward = Round10(need * 60) };
            }
            public override List<string> OfferLines(Campaign c, QuestState q) { return new List<string> { "My retinue is thin, and good men are hard to find. I need " + q.Needed + " of them: trained, not farmers with pitchforks.", "Bring them to me and I will pay what they are worth, and a little more." }; }
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                Clan g = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption> { Option("raise", "I'll find you " + q.Needed + " good men.", (g?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "", "Bring " + q.Needed + " troops of tier 2 or better and hand them over in person. " + q.Reward + " denars.") };
            }
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId))) { return CommandResult.Fail(q.GiverName + " cannot pay just now."); }
                q.Stage = "raise";
                return CommandResult.Success("Raise " + q.Needed + " troops of tier 2 or better.");
            }
            /// <summary>
            /// Returns the giver's party only if it sits in the same settlement as the current
            /// context and is not in an encounter. Otherwise it returns null, and hand-over is
            /// refused.
            /// </summary>
            private Party GiverParty(Campaign c, QuestState q, QuestContext ctx)
            {
                Hero g = c.State.Heroes.Get(q.GiverHeroId);
                Party p = c.State.Parties.Get(g?.PartyId ?? "");
                return (p != null && p.State == PartyState.InSettlement && ctx.Here != null && p.CurrentSettlementId == ctx.Here.Id && string.IsNullOrEmpty(p.EncounterId)) ? p : null;
            }
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                if (q.Stage != "raise" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.GiverHeroId) { return null; }
                Party give = GiverParty(c, q, ctx);
                // Counts troops the player could hand over at the tier threshold 2 used throughout
                // this quest.
                int have = c.HandableTroops(2);
                StoryPrompt p = Prompt(q, q.GiverName, "", "Have you found my men?");
                // A troop shortage is reported before an absent giver party, so the player first
                // learns how many troops are missing.
                p.Options.Add(Option("hand", "Hand over " + q.Needed + " troops (tier 2 or better).",
                    have < q.Needed ? "You have " + have + " troops of tier 2 or better; " + q.Needed + " are needed." : give == null ? q.GiverName + "'s party is not here to take them." : "", "Your lowest-tier troops of tier 2 or better go first. " + q.Reward + " denars."));
                p.Options.Add(Option("close", "Not yet."));
                return p;
            }
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") { return CommandResult.Success(""); }
                Party give = GiverParty(c, q, ctx);
                // Both conditions are checked again here, since the prompt's disabled state is not
                // enforced by Choose itself.
                if (give == null || c.HandableTroops(2) < q.Needed) { return CommandResult.Fail("You can't hand them over here."); }
                // The giver party's troop roster is passed as the destination for the Needed
                // troops taken from the player.
                c.TakeTroops(q.Needed, 2, give.Troops);
                // Rewards: +6 relation with the giver's clan and 40 leadership experience for the
                // player hero, then the quest ends as succeeded.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 6);
                c.GrantSkillExperience(c.State.PlayerHero, "leadership", 40, true);
                c.EndQuest(q, QuestStatus.Succeeded, "You brought " + q.Needed + " troops for " + q.GiverName + "'s retinue.");
                return CommandResult.Success("Handed over. " + q.Reward + " denars.");
            }
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string gP = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out _);
                int have = c.HandableTroops(2);
                // The displayed count is capped at Needed. With 12 troops and 8 needed it reads "8
                // with you", and the goal is met.
                return new List<QuestObjective> { Goal("Have " + q.Needed + " troops of tier 2 or better (" + Math.Min(have, q.Needed) + " with you)", have >= q.Needed),
                    Goal("Hand them to " + q.GiverName + " in person (they are " + gP + ")", false) };
            }
            public override string Summary(Campaign c, QuestState q) { return q.GiverName + " needs " + q.Needed + " trained troops."; }
            public override IEnumerable<string> Places(Campaign c, QuestState q) { c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out string p); yield return p; }
        }

        // -------------------------------------------------------------- Roads

        private sealed class RoadsQuest : QuestTemplate
        {
            public override string Id { get { return "lord.roads"; } }
            public override QuestSource Source { get { return QuestSource.Lord; } }
            public override string[] GiverKinds { get { return new[] { "lord" }; } }
            public override int Days { get { return 20; } }
            public override string DelegateSkill { get { return "tactics"; } }
            public override int DelegateTroops { get { return HideoutGangMin; } }
            public override int DelegateDays { get { return 8; } }
            public override double DelegateDifficulty { get { return 80; } }
            /// <summary>
            /// Bands appears only in the texts, while TryOffer sets Needed to 3 on its own. The two
            /// must be kept equal, or the promised count and the real progress differ.
            /// </summary>
            private const int Bands = 3;
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // Only a lord whose clan owns at least one settlement can offer this, because
                // progress is measured near that clan's fiefs.
                if (!c.State.Settlements.Any(s => s.OwnerClanId == giver.Hero.ClanId)) { return null; }
                return new QuestState { Title = "Clear the roads of " + c.State.Clans.Get(giver.Hero.ClanId)?.Name, Needed = 3,
                    Reward = 550 + Round10(rng.Range(0, 150)) };
            }
            public override List<string> OfferLines(Campaign c, QuestState q) { return new List<string> { "Bandits on every road. My merchants won't travel, my villagers won't sell, and my bailiff hides under his bed.", "Break " + Bands + " of their bands in my lands and I will pay you handsomely." }; }
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                Clan g = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption> { Option("hunt", "I'll clear your roads.", (g?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                    "Defeat " + Bands + " bandit parties near " + q.GiverName + "'s clan's fiefs. " + q.Reward + " denars, paid when the last one falls.") };
            }
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId))) { return CommandResult.Fail(q.GiverName + " cannot pay just now."); }
                q.Stage = "hunt";
                return CommandResult.Success("Defeat " + Bands + " bandit parties in " + c.State.Clans.Get(q.GiverClanId)?.Name + "'s lands.");
            }
            /// <summary>
            /// A party counts as in the lands when it lies within StrategicRange(30) of any
            /// settlement owned by the giver's clan.
            /// </summary>
            private bool InLands(Campaign c, QuestState q, Party p) { return p != null && c.State.Settlements.Any(s => s.OwnerClanId == q.GiverClanId && Vec2.Distance(s.Position, p.Position) <= c.StrategicRange(30)); }
            public override string OnVictory(Campaign c, QuestState q, HashSet<string> beaten)
            {
                if (q.Stage != "hunt") { return ""; }
                // Counts the beaten parties that still resolve to bandit parties inside the lands.
                // Ids that no longer resolve are skipped.
                int n = beaten.Select(id => c.State.Parties.Get(id)).Count(p => p != null && p.Kind == PartyKind.Bandit && InLands(c, q, p));
                if (n == 0) { return ""; }
                // Progress is clamped to Needed. For example, Progress 2 plus 2 bandit kills gives
                // min(3, 4) = 3 and completes the quest. From 0, one kill gives the message "1 of
                // 3".
                q.Progress = Math.Min(q.Needed, q.Progress + n);
                if (q.Progress < q.Needed) { return "Bandits broken in " + c.State.Clans.Get(q.GiverClanId)?.Name + "'s lands: " + q.Progress + " of " + q.Needed + "."; }
                // Completion gives +8 relation with the giver's clan, +3 renown and 40 tactics
                // experience, then ends the quest. The returned text is shown as the victory note.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 8);
                c.State.PlayerClan.Renown += 3;
                c.GrantSkillExperience(c.State.PlayerHero, "tactics", 40, true);
                c.EndQuest(q, QuestStatus.Succeeded, "You cleared the roads of " + c.State.Clans.Get(q.GiverClanId)?.Name + "'s lands.");
                return "The roads are clear: " + q.GiverName + " pays " + q.Reward + " denars.";
            }
            public override List<QuestObjective> Objectives(Campaign c, QuestState q) { return new List<QuestObjective> { Goal("Defeat bandit parties near the fiefs of " + c.State.Clans.Get(q.GiverClanId)?.Name + " (" + q.Progress + " / " + q.Needed + ")", q.Progress >= q.Needed) }; }
            public override string Summary(Campaign c, QuestState q) { return q.GiverName + " wants the bandits on their roads broken."; }
            /// <summary>
            /// Points to a single place: the giver clan's first settlement, ordered by settlement
            /// type, then by id.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { return c.State.Settlements.Where(s => s.OwnerClanId == q.GiverClanId).OrderBy(s => s.Type).ThenBy(s => s.Id, StringComparer.Ordinal).Select(s => s.Id).Take(1); }
        }

        // ------------------------------------------------------------ Village notables

        private sealed partial class RustlersQuest : QuestTemplate
        {
            public override string Id { get { return "notable.rustlers"; } }
            public override QuestSource Source { get { return QuestSource.Notable; } }
            public override string[] GiverKinds { get { return new[] { "village" }; } }
            public override int Days { get { return 10; } }
            public override string DelegateSkill { get { return "tactics"; } }
            public override int DelegateTroops { get { return 6; } }
            public override int DelegateDays { get { return 4; } }
            public override double DelegateDifficulty { get { return 50; } }
            private const long HerdCost = 300;
            private const int Guards = 5;
            /// <summary>
            /// Turns the village's primary good into the word used in the dialogue. Wool gives
            /// sheep, hides or meat give cattle, horses give horses, and anything else gives goats.
            /// </summary>
            private static string Herd(Campaign c, Settlement v)
            {
                string good = c.PrimaryVillageGood(v);
                return good == "good.wool" ? "sheep" : good == "good.hides" || good == "good.meat" ? "cattle" : good == "good.horses" ? "horses" : "goats";
            }
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                Settlement v = giver.Settlement;
                // Offered only when a hideout can be found near the village, since the rustlers
                // must have a camp to be hunted.
                if (c.NearestHideout(v.Position) == null) { return null; }
                // Quantity is the approximate rustler count quoted in the hunt option, and Note
                // keeps the herd word for OfferLines.
                return new QuestState { Title = "Rustlers at " + v.Name, TargetSettlementId = v.Id, Reward = WorkshopRecharterFee + Round10(rng.Range(0, EventCooldownDays)),
                    Quantity = rng.Range(6, 11), Note = Herd(c, v) };
            }
            public override List<string> OfferLines(Campaign c, QuestState q)
            {
                Settlement v = c.State.Settlements.Get(q.TargetSettlementId);
                return new List<string> { "Rustlers! They come by night and drive off our " + q.Note + ". Three nights running now.", "We are farmers, not fighters. They camp somewhere near " + v?.Name + ", bold as you like. Will you help us?" };
            }
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                Settlement v = c.State.Settlements.Get(q.TargetSettlementId);
                // There are three ways to settle the quest. Hunt is disabled when the village
                // market can't fund the reward, a missing market counting as zero. Pay is disabled
                // when the player clan has less than HerdCost. Guard is disabled when fewer than
                // Guards troops are handable at threshold 1.
                return new List<StoryOption>
                {
                    Option("hunt", "I'll hunt the rustlers down.", (v?.Market?.Gold ?? 0) < q.Reward ? v?.Name + " cannot raise the reward just now." : "",
                        "Defeat about " + q.Quantity + " rustlers nearby, then come back. " + q.Reward + " denars from the village purse."),
                    Option("pay", "Here: buy yourselves a new herd. (" + HerdCost + " denars)", c.State.PlayerClan.Gold < HerdCost ? "You cannot spare " + HerdCost + " denars." : "",
                        "Settled at once. The village grows; the elder is grateful."),
                    Option("guard", "I'll leave " + Guards + " of my men to guard the herds.", c.HandableTroops(1) < Guards ? "You need " + Guards + " healthy troops to spare." : "",
                        "Settled at once. Your weakest " + Guards + " troops join the village militia."),
                };
            }
        }
    }
}
