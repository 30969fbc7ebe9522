/*
 * Defines four errand quests that lords hand out, each a QuestTemplate nested in Campaign and
 * driven through the same sequence of overrides. TryOffer inspects campaign state and returns
 * either null or a fresh QuestState carrying the target, reward and any note. OfferLines and
 * OfferOptions present that state, and Accept calls HoldQuestEscrow against the giver's clan
 * before setting Stage, which the later hooks check. Stage and Choose, or OnRaid for the raid,
 * then advance the quest and close it with EndQuest. Invalid returns a reason text when its checks
 * fail, and Objectives, Summary and Places describe the quest for display. The templates reuse
 * generic QuestState fields: the letter quest keeps its contents in Note and uses Progress and
 * Needed as read and leak flags, while the prisoner quest keeps a comma-joined list of enemy
 * realms in Note.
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
    /// Lord errand quests.
    /// </summary>
    public sealed partial class Campaign
    {
        /// <summary>Carry a sealed letter to another lord.</summary>
        private sealed class LetterQuest : QuestTemplate
        {
            /// <summary>
            /// One of these texts is drawn when the quest is offered and stored in Note. The player
            /// only sees it after choosing to break the seal.
            /// </summary>
            private static readonly string[] Contents =
            {
                "a proposal of marriage between their children, with a dowry of three hundred sheep",
                "a warning that bandits have been seen near their fiefs",
                "a long complaint about a borrowed hunting dog that was never returned",
                "an offer to buy their finest warhorse, and a veiled insult about their second-finest",
                "a recipe for honey cakes, written with surprising passion",
                "plans for a joint campaign in the spring",
            };

            public override string Id => "lord.letter";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => 15;
            public override string DelegateSkill => "diplomacy";
            public override int DelegateDays => 6;
            public override double DelegateDifficulty => 30;

            /// <summary>
            /// Picks the recipient from every grown, living lord outside both the player's clan and
            /// the giver's clan. Returns null when nobody qualifies, so no letter quest is offered.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var from = giver.Hero;
                // The giver's realm, used below to drop recipients whose realm is at war with it.
                var fromRealm = c.State.FactionOf(c.State.Clans.Get(from.ClanId));
                // The `?.IsBandit == false` test also drops heroes whose clan lookup yields null,
                // because null never equals false. The ordinal sort by Id makes the random draw
                // below pick the same lord for the same draw, whatever order the hero collection
                // is stored in.
                var targets = c.State.Heroes.Where(x => x.Id != from.Id && x.State == HeroState.Alive && x.Occupation == HeroOccupation.Lord && c.IsGrown(x)
                    && x.ClanId != c.State.PlayerClanId && x.ClanId != from.ClanId
                    && c.State.Clans.Get(x.ClanId)?.IsBandit == false
                    && !c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(x.ClanId))
                    && !c.State.AtWar(fromRealm, c.State.FactionOf(c.State.Clans.Get(x.ClanId))))
                    .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
                if (targets.Count == 0) return null;
                // The draw from Range(0, Count) is used directly as the list index.
                var to = targets[rng.Range(0, targets.Count)];
                return new QuestState
                {
                    Title = "A letter for " + to.Name, TargetHeroId = to.Id, TargetName = to.Name,
                    TargetClanId = to.ClanId,
                    Reward = 200 + Round10(rng.Range(0, 160)),
                    Note = Contents[rng.Range(0, Contents.Length)],
                };
            }

            /// <summary>
            /// If the target clan can't be found, the `?.Name` yields null, and string
            /// concatenation turns it into nothing rather than throwing.
            /// </summary>
            public override List<string> OfferLines(Campaign c, QuestState q) => new List<string>
            {
                "I need a letter carried to " + q.TargetName + " of " + c.State.Clans.Get(q.TargetClanId)?.Name + ". In their own hands, mind, not a steward's.",
                "And the seal stays unbroken. I will know if it is not.",
            };

            /// <summary>
            /// The third argument carries the can't-pay text when the giver's clan holds less gold
            /// than the reward; a missing clan counts as zero gold. Otherwise the argument is
            /// empty.
            /// </summary>
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var giver = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption>
                {
                    Option("carry", "I'll carry it.", (giver?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Find " + q.TargetName + " and speak to them. " + q.Reward + " denars."),
                };
            }

            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                // If the escrow can't be held, the quest is refused and Stage stays unset, so
                // Stage() keeps returning null for it.
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId)))
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                q.Stage = "carry";
                return CommandResult.Success("Find " + q.TargetName + ".");
            }

            /// <summary>
            /// Checks in order: a missing or dead target comes first, then whether the player is
            /// now hostile to the target's clan. The first reason found is the one reported.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                var target = c.State.Heroes.Get(q.TargetHeroId);
                if (target == null || target.State == HeroState.Dead) return q.TargetName + " is dead; the letter will never reach them.";
                if (c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(target.ClanId)))
                    return "You are at war with " + q.TargetName + "'s realm; the letter can't be delivered.";
                return "";
            }

            /// <summary>How likely your counsel is to be welcomed by the recipient.</summary>
            private double Counsel(Campaign c) => Math.Max(WeaponSkillDamageBonus, Math.Min(EscortSpeedFactor, 0.3 + c.Skill("diplomacy") / 200.0));

            /// <summary>
            /// Offers two different prompts: one while talking to the recipient, and one while not
            /// talking to anyone and the letter is still unread. Every other situation yields no
            /// prompt.
            /// </summary>
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                // Before Accept sets the stage, this template shows nothing.
                if (q.Stage != "carry") return null;
                // The recipient, when you speak with them.
                if (ctx.TalkingTo != null && ctx.TalkingTo.Id == q.TargetHeroId)
                {
                    // The recipient always gets the plain delivery option. The counsel option is
                    // added only when Progress is 1, meaning the letter was read.
                    var prompt = Prompt(q, q.TargetName, "", new[] { "A letter? From " + q.GiverName + "? Give it here." });
                    prompt.Options.Add(Option("deliver", "Hand over the letter.", "", q.Reward + " denars from " + q.GiverName + "."));
                    // The shown chance is Counsel rounded to a whole percent. For example, a
                    // diplomacy skill of 60 gives 0.3 + 60/200 = 0.6 before the clamp, shown as
                    // 60% if the clamp doesn't change it.
                    if (q.Progress == 1)
                        prompt.Options.Add(Option("counsel", "Hand it over, and say what you make of it. (" + (int)Math.Round(Counsel(c) * 100) + "% chance)", "",
                            "You read it, so you can speak to it (Diplomacy): " + q.TargetName + " may think better of you, or worse."));
                    return prompt;
                }
                // You still hold the letter: read it first, or carry it as it is.
                if (ctx.TalkingTo == null && q.Progress == 0)
                {
                    // This prompt appears only while Progress is 0. Once the seal is broken it is
                    // never offered again.
                    var prompt = Prompt(q, "", "", new[] { "The letter for " + q.TargetName + " sits in your saddlebag, sealed with " + q.GiverName + "'s wax." });
                    prompt.Title = q.Title;
                    // Marked Optional, and it also carries a "close" option so the player can keep
                    // the letter sealed.
                    prompt.Optional = true;
                    prompt.Options.Add(Option("read", "Break the seal and read it.", "", "You will know what it says. " + q.GiverName + " may notice."));
                    prompt.Options.Add(Option("close", "Leave it sealed.", "", ""));
                    return prompt;
                }
                // Talking to anyone other than the recipient, or being alone after reading, gives
                // no prompt.
                return null;
            }

            /// <summary>
            /// Handles the saddlebag choices ("close", "read") and the recipient's ("deliver",
            /// "counsel"). Any option other than close or read falls through to delivery.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                // Leaves Progress at 0, so the saddlebag prompt comes back the next time Stage is
                // asked with no one to talk to.
                if (option == "close") return CommandResult.Success("");
                if (option == "read")
                {
                    // Progress = 1 marks the letter as read. This unlocks the counsel option and
                    // the extra objective line.
                    q.Progress = 1;
                    // Some readers talk: folk learn things they shouldn't.
                    q.Needed = c.State.Random.Get(QuestStream).Chance(RebellionChancePerDay) ? 1 : 0;
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 20, true);
                    QuestLog(c, q, "You broke the seal. The letter is " + q.Note + ".");
                    return CommandResult.Success("The letter is " + q.Note + ".");
                }
                // deliver or counsel
                var target = c.State.Clans.Get(q.TargetClanId);
                // Base relation gain with the recipient's clan. Successful counsel raises it to 9,
                // and failed counsel lowers it to -3.
                int diplomacy = 3;
                string note = "";
                if (option == "counsel")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 30, true);
                    if (c.State.Random.Get(QuestStream).Chance(Counsel(c))) { diplomacy += 6; note = " Your counsel was welcome."; }
                    else { diplomacy -= 6; note = " " + q.TargetName + " did not care for your opinion."; }
                }
                // The recipient relation is only adjusted when their clan still exists, but the
                // giver's relation change below applies regardless.
                if (target != null) c.AdjustClanRelation(c.State.PlayerClanId, target.Id, diplomacy);
                // Reading it angers the sender, if they find out.
                bool learnedLeak = q.Progress == 1 && q.Needed == 1;
                // The sender's relation rises by 5, or falls by 5 when the letter was read and the
                // leak roll came up (Progress 1 and Needed 1).
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, learnedLeak ? -5 : 5);
                c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 20, true);
                // Diplomacy experience and the EndQuest success are granted for both plain
                // delivery and counsel; only the relation changes differ.
                c.EndQuest(q, QuestStatus.Succeeded, "You delivered " + q.GiverName + "'s letter to " + q.TargetName + "." + note +
                    (learnedLeak ? " " + q.GiverName + " heard that the seal was broken." : ""));
                return CommandResult.Success("Delivered. " + q.Reward + " denars.");
            }

            /// <summary>
            /// The delivery goal names where the target currently is. When the letter has been
            /// read, a completed goal quoting its contents is put first.
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                string where = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out _);
                var objectives = new List<QuestObjective> { Goal("Deliver the letter to " + q.TargetName + " in person (they are " + where + ")") };
                if (q.Progress == 1) objectives.Insert(0, Goal("You read it: " + q.Note, true));
                return objectives;
            }

            public override string Summary(Campaign c, QuestState q) => q.GiverName + " asked you to carry a sealed letter to " + q.TargetName + ".";
            /// <summary>
            /// Yields the location that HeroWhereaboutsForTalk writes to its out parameter for the
            /// recipient.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.TargetHeroId), out string at); yield return at; }
        }

        /// <summary>Raid a village held by your realm's enemies, for your overlord's benefit.</summary>
        private sealed class RaidOrderQuest : QuestTemplate
        {
            public override string Id => "lord.raid";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => HideoutGangMin;

            /// <summary>
            /// Offers a raid on one of the three hostile villages closest to the giver's realm.
            /// Returns null when the realm holds no settlements or no village qualifies.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                var hero = giver.Hero;
                var clan = c.State.Clans.Get(hero.ClanId);
                var realm = c.State.FactionOf(clan);
                // Every settlement whose owning clan's faction is the giver's realm. Only these
                // are used to measure distance.
                var homeFiefs = c.State.Settlements.Where(s => c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)) == realm).ToList();
                if (homeFiefs.Count == 0) return null;
                // A village qualifies if it is not already being raided, its owner's realm is at
                // war with the giver's realm, and the player is hostile to its owning clan. Each
                // village is ranked by its distance to the nearest home fief, with ties broken by
                // Id. For example, with qualifying villages at distances 12, 30, 5 and 18, the
                // three kept are those at 5, 12 and 18, and one of these is then drawn at random.
                var known = c.State.Settlements.Where(s => s.Type == SettlementType.Village && !c.IsVillageBeingRaided(s)
                    && c.State.AtWar(realm, c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)))
                    && c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(s.OwnerClanId)))
                    .OrderBy(s => homeFiefs.Min(x => Vec2.Distance(x.Position, s.Position))).ThenBy(s => s.Id, StringComparer.Ordinal).Take(3).ToList();
                if (known.Count == 0) return null;
                var village = known[rng.Range(0, known.Count)];
                // The target clan is recorded as the village's owner at offer time; Invalid
                // rechecks the live owner instead.
                return new QuestState
                {
                    Title = "Burn the fields of " + village.Name, TargetSettlementId = village.Id, TargetClanId = village.OwnerClanId,
                    TargetName = village.Name, Reward = 450 + Round10(rng.Range(0, KingdomFoundingRenown)),
                };
            }

            public override List<string> OfferLines(Campaign c, QuestState q) => new List<string>
            {
                q.TargetName + " feeds our enemies' garrisons. Every sack of grain from there is an arrow pointed at us.",
                "Raid it. Take what you like; I only want it empty.",
            };

            /// <summary>
            /// Same pattern as the other lord quests: the can't-pay text appears when the giver's
            /// clan gold, or zero for a missing clan, is below the reward.
            /// </summary>
            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var giver = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption>
                {
                    Option("raid", "Consider it burned.", (giver?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Raid " + q.TargetName + ". " + q.Reward + " denars, paid the moment it is done (raiding is a crime in its realm)."),
                };
            }

            /// <summary>
            /// The reward is held from the giver's clan up front; only after that does Stage become
            /// "raid", which OnRaid requires.
            /// </summary>
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId)))
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                q.Stage = "raid";
                return CommandResult.Success("Raid " + q.TargetName + ".");
            }

            /// <summary>
            /// Called for raids. Raids on any other village, or raids made before the quest was
            /// accepted, leave the quest untouched.
            /// </summary>
            public override void OnRaid(Campaign c, QuestState q, Settlement village)
            {
                if (q.Stage != "raid" || village.Id != q.TargetSettlementId) return;
                // On the target raid, relation with the giver rises by 6 and player renown rises
                // by 2, and then the quest ends as succeeded.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 6);
                c.State.PlayerClan.Renown += 2;
                c.EndQuest(q, QuestStatus.Succeeded, "You raided " + q.TargetName + " for " + q.GiverName + ".");
            }

            /// <summary>
            /// Checks in order: the village no longer exists, the player is no longer hostile to
            /// its current owner, or the giver's realm is no longer at war with the owner's realm.
            /// The first match is the reason reported.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                var village = c.State.Settlements.Get(q.TargetSettlementId);
                if (village == null) return "The village is gone.";
                // The village is no longer held by your enemies.
                if (!c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(village.OwnerClanId)))
                    return q.TargetName + " isn't held by your enemies any more; the raid's off.";
                var giver = c.State.Clans.Get(q.GiverClanId);
                if (!c.State.AtWar(c.State.FactionOf(giver), c.State.FactionOf(c.State.Clans.Get(village.OwnerClanId))))
                    return "The war is over; " + q.GiverName + " no longer wants it raided.";
                return "";
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q) => new List<QuestObjective> { Goal("Raid " + q.TargetName) };
            public override string Summary(Campaign c, QuestState q) => q.GiverName + " wants " + q.TargetName + " raided.";
            /// <summary>
            /// Yields the settlement id itself, whereas the letter and prisoner quests yield a
            /// hero's whereabouts.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { yield return q.TargetSettlementId; }
        }

        /// <summary>
        /// Bring your realm an enemy lord or lady as a prisoner.
        /// </summary>
        private sealed class PrisonerOrderQuest : QuestTemplate
        {
            public override string Id => "lord.prisoner";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => 20;

            /// <summary>
            /// Lists the factions at war with the realm of the given clan, taken from stance
            /// entries where that realm is on either side. Entries that are neither kingdoms nor
            /// non-bandit clans are dropped; a clan id with no clan record also fails that test.
            /// The result is de-duplicated and sorted ordinally, so the text built from it is
            /// stable.
            /// </summary>
            private static List<string> EnemyRealms(Campaign c, string clanId)
            {
                string mine = c.State.FactionOf(c.State.Clans.Get(clanId));
                return c.State.Stances.Where(s => s.Stance == Stance.War && (s.A == mine || s.B == mine))
                    .Select(s => s.A == mine ? s.B : s.A).Distinct(StringComparer.Ordinal)
                    .Where(f => c.State.Kingdoms.Contains(f) || c.State.Clans.Get(f)?.IsBandit == false)
                    .OrderBy(f => f, StringComparer.Ordinal).ToList();
            }

            /// <summary>
            /// The quest has no single target. Any lord of a qualifying enemy realm will do, so
            /// only the reward and the realm list are recorded.
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                // Only the enemy realms the player is hostile to as well.
                var enemies = EnemyRealms(c, giver.Hero.ClanId).Where(f => c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Get(c.State.Kingdoms.Get(f)?.RulerClanId ?? f))).ToList();
                if (enemies.Count == 0) return null;
                // The realm list is frozen into Note here for the offer text. Later checks
                // recompute it from current stances.
                return new QuestState
                {
                    Title = "A prisoner for " + giver.Hero.Name,
                    Reward = 700 + Round10(rng.Range(0, MaximumHeroSkill)),
                    Note = string.Join(",", enemies),
                };
            }

            /// <summary>
            /// Splits Note back into faction ids and names each one through DiplomacyFactionName.
            /// </summary>
            public override List<string> OfferLines(Campaign c, QuestState q) => new List<string>
            {
                "Our enemies have lords who would fetch a fine price, and tell us much besides. Bring me one, alive.",
                "Any lord or lady of " + string.Join(" or ", q.Note.Split(',').Select(c.DiplomacyFactionName)) + " will do.",
            };

            public override List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx)
            {
                var giver = c.State.Clans.Get(q.GiverClanId);
                return new List<StoryOption>
                {
                    Option("hunt", "I'll bring you one.", (giver?.Gold ?? 0) < q.Reward ? q.GiverName + " cannot pay just now." : "",
                        "Capture an enemy lord or lady in battle and hand them to " + q.GiverName + " where they hold a dungeon. " + q.Reward + " denars."),
                };
            }

            /// <summary>
            /// The reward is held from the giver's clan before Stage becomes "hunt", which Stage()
            /// requires before it shows the hand-over options.
            /// </summary>
            public override CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx)
            {
                if (!c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId)))
                    return CommandResult.Fail(q.GiverName + " cannot pay just now.");
                q.Stage = "hunt";
                return CommandResult.Success("Capture an enemy lord or lady.");
            }

            /// <summary>The prisoners in your custody who would qualify: an enemy realm lord or lady.</summary>
            private List<Hero> Candidates(Campaign c, QuestState q)
            {
                // Recomputed on each call rather than read from Note. A realm that has made peace
                // since the offer no longer counts, and a newly declared war does.
                var enemies = new HashSet<string>(EnemyRealms(c, q.GiverClanId), StringComparer.Ordinal);
                // When there is no player party, an empty list is used. Each prisoner must be a
                // captive lord held by the player's party, belong to an enemy realm, and get an
                // empty NamedCustodyIntegrityReason. The list is sorted by name, then Id, and
                // capped at four entries.
                return (c.State.PlayerParty?.Prisoners.Heroes ?? new List<string>()).Select(id => c.State.Heroes.Get(id))
                    .Where(h => h != null && h.State == HeroState.Captive && h.Occupation == HeroOccupation.Lord
                        && h.CaptorPartyId == c.State.PlayerPartyId && enemies.Contains(c.State.FactionOf(c.State.Clans.Get(h.ClanId)))
                        && c.NamedCustodyIntegrityReason(h.Id).Length == 0)
                    .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).Take(4).ToList();
            }

            /// <summary>
            /// Returns the current settlement only when it is a town or castle whose owner belongs
            /// to the giver's realm; anywhere else it returns null.
            /// </summary>
            private Settlement Dungeon(Campaign c, QuestState q, QuestContext ctx)
            {
                var here = ctx.Here;
                string realm = c.State.FactionOf(c.State.Clans.Get(q.GiverClanId));
                if (here == null || (here.Type != SettlementType.Town && here.Type != SettlementType.Castle) || c.State.FactionOf(c.State.Clans.Get(here.OwnerClanId)) != realm) return null;
                return here;
            }

            /// <summary>
            /// Shows hand-over options only while hunting, only while talking to the giver, and
            /// only when at least one qualifying prisoner is held.
            /// </summary>
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                if (q.Stage != "hunt" || ctx.TalkingTo == null || ctx.TalkingTo.Id != q.GiverHeroId) return null;
                var candidates = Candidates(c, q);
                if (candidates.Count == 0) return null;
                // Options are still listed without a valid dungeon, but each then carries the text
                // telling the player where to meet the giver. A reserved party gets the
                // finish-your-encounter text, checked only once a dungeon is found.
                var dungeon = Dungeon(c, q, ctx);
                var prompt = Prompt(q, q.GiverName, "", new[] { "You have brought me someone, I see." });
                // Each option id is "hand:" followed by the hero id, which Choose parses back.
                foreach (var h in candidates)
                    prompt.Options.Add(Option("hand:" + h.Id, "Hand over " + h.Name + " of " + c.State.Clans.Get(h.ClanId)?.Name + ".",
                        dungeon == null ? "Meet " + q.GiverName + " in a town or castle of their realm, where there is a dungeon."
                            : c.NamedCustodyPartyReserved(c.State.PlayerPartyId) ? "Finish your encounter first."
                            : "", "They go to " + dungeon?.Name + "'s dungeon. " + q.Reward + " denars."));
                prompt.Options.Add(Option("close", "Not yet.", "", ""));
                return prompt;
            }

            /// <summary>
            /// Everything is checked again here: the chosen hero must still be among the current
            /// candidates and the current place must still be a valid dungeon.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close") return CommandResult.Success("");
                // Substring(5) removes the five-character "hand:" prefix. Any other option text
                // becomes empty, which matches no candidate and so fails below.
                string heroId = option.StartsWith("hand:", StringComparison.Ordinal) ? option.Substring(5) : "";
                var hero = Candidates(c, q).FirstOrDefault(h => h.Id == heroId);
                var dungeon = Dungeon(c, q, ctx);
                if (hero == null || dungeon == null) return CommandResult.Fail("You can't hand that prisoner over here.");
                // Moves the prisoner from the player's party list to the dungeon list. The captor
                // party is cleared so the hero is held by the settlement only.
                c.State.PlayerParty.Prisoners.Heroes.Remove(hero.Id);
                dungeon.Prisoners.Heroes.Add(hero.Id);
                hero.CaptorPartyId = "";
                hero.CaptorSettlementId = dungeon.Id;
                c.State.AddLog(LogCategory.Captivity, hero.Name + " was handed over to " + q.GiverName + " and taken to " + dungeon.Name + "'s dungeon.", hero.Id, dungeon.Id);
                // Relation with the giver rises by 10, relation with the prisoner's clan changes
                // by TributeRelation, and player renown rises by 3.
                c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 10);
                c.AdjustClanRelation(c.State.PlayerClanId, hero.ClanId, TributeRelation);
                c.State.PlayerClan.Renown += 3;
                c.EndQuest(q, QuestStatus.Succeeded, "You handed " + hero.Name + " over to " + q.GiverName + ".");
                return CommandResult.Success(hero.Name + " is handed over. " + q.Reward + " denars.");
            }

            /// <summary>
            /// Lapses only when the giver's realm has no remaining qualifying wars; player
            /// hostility is not rechecked here.
            /// </summary>
            public override string Invalid(Campaign c, QuestState q)
            {
                if (EnemyRealms(c, q.GiverClanId).Count == 0) return q.GiverName + "'s realm is at peace; they don't want a prisoner now.";
                return "";
            }

            /// <summary>
            /// The capture goal counts as done as soon as any qualifying prisoner is held. Its
            /// realm list is the live one from EnemyRealms, not the list saved at offer time.
            /// </summary>
            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                bool have = Candidates(c, q).Count > 0;
                string where = c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out _);
                return new List<QuestObjective>
                {
                    Goal("Capture a lord or lady of " + string.Join(" or ", EnemyRealms(c, q.GiverClanId).Select(c.DiplomacyFactionName)), have),
                    Goal("Hand them to " + q.GiverName + " in a town or castle of their realm (they are " + where + ")"),
                };
            }

            public override string Summary(Campaign c, QuestState q) => q.GiverName + " wants an enemy lord or lady brought to them as a prisoner.";
            /// <summary>
            /// Yields the giver's location, since the hand-over happens with the giver.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q) { c.HeroWhereaboutsForTalk(c.State.Heroes.Get(q.GiverHeroId), out string at); yield return at; }
        }

        /// <summary>Raise a body of men for a lord's retinue.</summary>
        private sealed partial class RecruitsOrderQuest : QuestTemplate
        {
            public override string Id => "lord.recruits";
            public override QuestSource Source => QuestSource.Lord;
            public override string[] GiverKinds => new[] { "lord" };
            public override int Days => HideoutGangMin;

            /// <summary>
            /// Offered only to a lord whose PartyId is set. The number of men is drawn from
            /// Range(6, 11) and stored in Needed, and the reward is that count times 60 passed
            /// through Round10; for example, 8 men gives Round10(480).
            /// </summary>
            public override QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng)
            {
                if (string.IsNullOrEmpty(giver.Hero.PartyId)) return null;
                int count = rng.Range(6, 11);
                return new QuestState { Title = "Men for " + giver.Hero.Name + "'s retinue", Needed = count, Reward = Round10(count * 60) };
            }

            /// <summary>
            /// Both lines only read Needed, so the wording always matches the count drawn in
            /// TryOffer.
            /// </summary>
            public override List<string> OfferLines(Campaign c, QuestState q) => new List<string>
            {
                "My retinue is thin, and good men are hard to find. I need " + q.Needed + " of them: trained, not farmers with pitchforks.",
                "Bring them to me and I will pay what they are worth, and a little more.",
            };
        }
    }
}
