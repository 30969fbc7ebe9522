using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>Someone who may offer a quest: a hero, a notable, or a place.</summary>
        internal sealed class QuestGiver
        {
            /// <summary>
            /// Which of Hero, Notable or Settlement is set depends on what kind of giver this is.
            /// </summary>
            public Hero Hero;
            public NotableState Notable;
            public Settlement Settlement;
            public string Id = "", Kind = "", Name = "";
        }

        /// <summary>The place the player is standing right now, if any: a town or village, or a site.</summary>
        internal sealed class QuestContext
        {
            /// <summary>
            /// Any of these may be null. At() and the stage checks test for null before use.
            /// </summary>
            public Hero TalkingTo;
            public Settlement Here;
            public DiscoverySite Site;
        }

        internal abstract partial class QuestTemplate
        {
            public abstract string Id { get; }
            public abstract QuestSource Source { get; }
            public abstract string[] GiverKinds { get; }
            public abstract int Days { get; }

            /// <summary>The offer this giver makes today, or null if they have nothing to offer.</summary>
            public abstract QuestState TryOffer(Campaign c, QuestGiver giver, RandomStream rng);

            /// <summary>The body of the offer, to show before the player decides.</summary>
            public abstract List<string> OfferLines(Campaign c, QuestState q);

            /// <summary>The choices shown with the offer. Usually one: how the player means to do it.</summary>
            public abstract List<StoryOption> OfferOptions(Campaign c, QuestState q, QuestContext ctx);

            /// <summary>The player said yes. Do whatever the approach implies: point them somewhere, move a
            /// clock, nothing.</summary>
            public abstract CommandResult Accept(Campaign c, QuestState q, string approach, QuestContext ctx);

            /// <summary>The scene to play where the player is now, if this template has one here.</summary>
            public virtual StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx) { return null; }

            /// <summary>The player answered a prompt.</summary>
            public virtual CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                return CommandResult.Fail("Nothing to decide here.");
            }

            public abstract List<QuestObjective> Objectives(Campaign c, QuestState q);

            /// <summary>For the journal, once accepted, when the player is elsewhere on the map.</summary>
            public virtual string Summary(Campaign c, QuestState q) { return q.Note; }

            /// <summary>
            /// By default the journal points to the giver's settlement. Templates that send the
            /// player elsewhere override this.
            /// </summary>
            public virtual IEnumerable<string> Places(Campaign c, QuestState q)
            {
                yield return q.GiverSettlementId;
            }

            public virtual void Daily(Campaign c, QuestState q) { }

            public virtual void Hourly(Campaign c, QuestState q) { }

            /// <summary>The player won a battle involving this quest.</summary>
            public virtual string OnVictory(Campaign c, QuestState q, HashSet<string> beaten) { return ""; }

            public virtual string OnDefeat(Campaign c, QuestState q) { return ""; }

            public virtual void OnRaid(Campaign c, QuestState q, Settlement village) { }

            /// <summary>
            /// An empty string means the quest is still valid. Any other text is the reason it has
            /// lapsed.
            /// </summary>
            public virtual string Invalid(Campaign c, QuestState q) { return ""; }

            /// <summary>Delegation: whether the player may send a companion instead, and
            /// with what people. Null means the task is personal, or the player's own action.</summary>
            public virtual string DelegateSkill { get { return null; } }

            public virtual int DelegateTroops { get { return 0; } }

            public virtual int DelegateDays { get { return 5; } }

            public virtual double DelegateDifficulty { get { return 60; } }

            /// <summary>Why this quest cannot be sent out yet: the giver cannot pay its reward just now.
            /// Empty when delegation may proceed.</summary>
            public virtual string DelegateEscrowReason(Campaign c, QuestState q)
            {
                // Quests with no reward can always be delegated, since there is nothing to escrow.
                if (q.Reward <= 0) return "";
                // Hero giver: paid from the clan's chest. Notable giver: paid from the settlement's market.
                if (!string.IsNullOrEmpty(q.GiverHeroId))
                    return (c.State.Clans.Get(q.GiverClanId)?.Gold ?? 0) >= q.Reward ? "" : q.GiverName + " cannot pay just now.";
                // A missing settlement or market counts as 0 gold, so any positive reward is then
                // blocked.
                if ((c.State.Settlements.Get(q.GiverSettlementId)?.Market?.Gold ?? 0) >= q.Reward) return "";
                return (c.State.Settlements.Get(q.GiverSettlementId)?.Name ?? q.GiverName) + " cannot raise the reward just now.";
            }

            /// <summary>Escrow the quest's reward from the giver: taken from the giver's settlement or the employing
            /// clan's chest. False when the giver has not the gold.</summary>
            public virtual bool DelegateEscrow(Campaign c, QuestState q)
            {
                // The payer is chosen the same way as in DelegateEscrowReason, so a giver that
                // passes that check is asked for gold from the same source.
                if (q.Reward <= 0) return true;
                // Hero giver: escrow from the employing clan's chest. Notable giver: escrow from the giver's settlement.
                if (!string.IsNullOrEmpty(q.GiverHeroId))
                    return c.HoldQuestEscrow(q, q.Reward, c.State.Clans.Get(q.GiverClanId), null);
                return c.HoldQuestEscrow(q, q.Reward, null, c.State.Settlements.Get(q.GiverSettlementId));
            }

            /// <summary>What a companion's success does beyond the quest's own reward: the giver's goodwill and a
            /// little renown.</summary>
            public virtual void DelegatedSuccess(Campaign c, QuestState q, Hero companion)
            {
                // Only one relation is raised: the notable's when one is set, otherwise the giver
                // clan's. Renown is given either way.
                if (!string.IsNullOrEmpty(q.GiverNotableId)) c.AdjustNotableRelation(q.GiverNotableId, 5, companion.Name + " saw to their trouble");
                else if (!string.IsNullOrEmpty(q.GiverHeroId)) c.AdjustClanRelation(c.State.PlayerClanId, q.GiverClanId, 4);
                c.State.PlayerClan.Renown += 1;
            }

            // --- Helpers templates share --------------------------------------------------------------

            protected static StoryOption Option(string id, string text, string reason = "", string hint = "")
            {
                // A null reason or hint becomes an empty string, so callers never see null text.
                return new StoryOption { Id = id, Text = text, Reason = reason ?? "", Hint = hint ?? "" };
            }

            protected static StoryPrompt Prompt(QuestState q, string speaker, string role, params string[] lines)
            {
                StoryPrompt p = new StoryPrompt { Speaker = speaker, SpeakerRole = role };
                // Null or empty lines are dropped, which lets callers pass a null line for an
                // optional sentence.
                p.Lines.AddRange(lines.Where(l => !string.IsNullOrEmpty(l)));
                return p;
            }

            protected static QuestObjective Goal(string text, bool done = false) { return new QuestObjective { Text = text, Done = done }; }

            /// <summary>
            /// Returns false when there is no context or the player is not in a settlement.
            /// </summary>
            protected static bool At(QuestContext ctx, string settlementId) { return ctx?.Here != null && ctx.Here.Id == settlementId; }
        }
    }
}
