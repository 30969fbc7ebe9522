using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Lord-given quests: asking for work, talking it over, choosing.
    /// </summary>
    internal sealed class QuestsLordSystem
    {
        private readonly Campaign C;

        internal QuestsLordSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>
        /// "Is there anything for me to do?" when the lord has work; the chance to do
        /// it when the player has already taken it on. These sit under small talk rather
        /// than with politics, because they end in a deed done rather than a stand taken.
        /// </summary>
        internal void AddQuestTalkOptions(Conversation c, Hero h)
        {
            if (State.Quests == null || !State.Quests.Started || h == null)
            {
                return;
            }
            QuestState open = C.OpenQuestFrom(h.Id);
            // A task this lord has offered but the player has not yet taken up gets the ask
            // option again, worded as a follow-up.
            if (open == null || open.Status == QuestStatus.Offered)
            {
                string reason = C.QuestWorkReason(h.Id);
                c.Options.Add(new ConversationOption
                {
                    Id = "quest:ask",
                    Text = open != null ? "About that task you mentioned..." : "Have you any work for me?",
                    Reason = reason,
                });
            }
            // A quest's talk is offered to the hero who gave it or the hero it is against.
            foreach (QuestState q in C.ActiveQuests.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                // The prompt must exist and the speaker must be either the giver or the target of
                // the quest.
                if (C.QuestPrompt(q.Id, h.Id) != null
                    && (q.GiverHeroId == h.Id || q.TargetHeroId == h.Id))
                {
                    c.Options.Add(new ConversationOption
                    {
                        Id = "quest:talk:" + q.Id,
                        Text = q.GiverHeroId == h.Id
                            ? "About " + LowerFirst(q.Title) + "..."
                            : "I come on behalf of " + q.GiverName + ".",
                    });
                }
            }
        }

        internal static string LowerFirst(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        internal void BuildQuestTalkOptions(Conversation c, string questId)
        {
            StoryPrompt prompt = C.QuestPrompt(questId, c.HeroId);
            if (prompt == null)
            {
                c.Topic = "root";
                return;
            }
            foreach (StoryOption o in prompt.Options)
            {
                c.Options.Add(new ConversationOption
                {
                    Id = "quest:do:" + questId + ":" + o.Id,
                    Text = o.Text + (o.Hint.Length > 0 && o.Enabled ? "" : ""),
                    Reason = o.Reason,
                });
            }
        }

        internal bool AnswerQuestTalk(Conversation c, Hero h, string id)
        {
            if (!id.StartsWith("quest:", StringComparison.Ordinal))
            {
                return false;
            }

            if (id == "quest:ask")
            {
                // A lord with nothing to ask asks nothing - the reason is given as a note.
                CommandResult result = C.AskForWork(h.Id, out string questId);
                if (!result.Ok)
                {
                    c.Lines.Add(Campaign.Pick(C.TalkRandom(c, id), "No, nothing for now.",
                        "Not at present. Ask me another time.", "I have nothing that needs doing, thank you."));
                    c.Note = result.Message;
                    return true;
                }
                StoryPrompt p = C.QuestPrompt(questId, h.Id);
                c.Lines.AddRange(p != null ? p.Lines : new List<string>());
                if (p != null && p.Note.Length > 0)
                {
                    c.Note = p.Note;
                }
                c.Topic = "quest:" + questId;
                return true;
            }

            if (id.StartsWith("quest:talk:", StringComparison.Ordinal))
            {
                string questId = id.Substring("quest:talk:".Length);
                StoryPrompt p = C.QuestPrompt(questId, h.Id);
                if (p == null)
                {
                    c.Lines.Add("Hm? What about it?");
                    return true;
                }
                c.Lines.AddRange(p.Lines);
                c.Topic = "quest:" + questId;
                return true;
            }

            if (id.StartsWith("quest:do:", StringComparison.Ordinal))
            {
                string rest = id.Substring("quest:do:".Length);
                // The last colon splits, so a quest id that itself holds colons stays whole; an
                // option id cannot hold one.
                int split = rest.LastIndexOf(':');
                // A malformed id is swallowed as handled so it is not passed to other talk
                // handlers.
                if (split <= 0)
                {
                    return true;
                }
                string questId = rest.Substring(0, split);
                string option = rest.Substring(split + 1);

                // The quest is fetched before the choice so its status afterwards can pick the
                // lord's reply.
                QuestState q = C.Quest(questId);
                CommandResult result = C.ChooseQuestOption(questId, option, h.Id);
                c.Note = result.Message;
                if (!result.Ok)
                {
                    c.Lines.Add("Hm. Not like that.");
                    c.Topic = "root";
                    return true;
                }

                // While the quest goes on and the talk was not closed, the lord carries on with it.
                StoryPrompt p = C.QuestPrompt(questId, h.Id);
                // Choosing "close" always ends the talk, even while the quest stays active.
                if (q != null && q.Status == QuestStatus.Active && p != null && option != "close")
                {
                    c.Lines.AddRange(p.Lines);
                    c.Topic = "quest:" + questId;
                    return true;
                }

                System.Random rng = C.TalkRandom(c, id);
                c.Lines.Add(option == "decline"
                    ? Campaign.Pick(rng, "As you wish.", "Another time, then.")
                    : q != null && q.Status == QuestStatus.Succeeded
                        ? Campaign.Pick(rng, "Well done. You have my thanks.", "I will remember this, " + Campaign.First(State.PlayerHero) + ".")
                        : q != null && q.Status == QuestStatus.Active
                            ? Campaign.Pick(rng, "Good. I will be waiting.", "Then go, and good luck.")
                            : Campaign.Pick(rng, "So be it.", "Very well."));
                c.Topic = "root";
                return true;
            }

            // Any other "quest:" id counts as handled so no other handler answers it.
            return true;
        }
    }
}
