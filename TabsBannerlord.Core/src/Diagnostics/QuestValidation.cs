/*
 * Checks the common quest state of a campaign and collects readable problem messages instead of
 * throwing. The four core quest lists must all be present before anything else runs. Each quest
 * record is then checked on its own, and only active quests get the timing and reference checks.
 * After that come the limits that span all quests, then each discovery site, and last the optional
 * random event state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks the common parts of the quest layer.</summary>
    public static class QuestValidation
    {
        /// <summary>
        /// A state without quests is not an error; a missing core list stops the check, since the
        /// later steps rely on all four lists.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var problems = new List<string>();
            // The null-conditional access means a null state, like a null quest block, gives an
            // empty list.
            QuestsState quests = state?.Quests;
            if (quests == null)
                return problems;
            if (quests.Quests == null || quests.Sites == null || quests.GiverNextDay == null ||
                quests.StoriesTold == null)
            {
                problems.Add("quests are missing their lists");
                return problems;
            }
            // Template ids are copied into an ordinal set, so each quest's kind check is a single
            // case-sensitive lookup.
            var templates = new HashSet<string>(Campaign.Campaign.QuestTemplateIds, StringComparer.Ordinal);
            // The set is shared by every quest, so the second record with an id is reported. Empty
            // ids are caught by the IsNullOrEmpty test before Add runs.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (QuestState quest in quests.Quests)
            {
                if (quest == null)
                {
                    problems.Add("a quest record is missing"); continue;
                }
                // The id may be empty here, and the message then just ends after the word quest.
                string where = "quest " + quest.Id;
                if (string.IsNullOrEmpty(quest.Id) || !ids.Add(quest.Id))
                    problems.Add(where + " has a missing or repeated id");
                if (!templates.Contains(quest.TemplateId))
                    problems.Add(where + " is of an unknown kind " + quest.TemplateId);
                if (!Enum.IsDefined(typeof(QuestStatus), quest.Status) ||
                    !Enum.IsDefined(typeof(QuestSource), quest.Source))
                    problems.Add(where + " has an unknown status or source");
                if (quest.Escrow < 0 || quest.Reward < 0)
                    problems.Add(where + " has negative escrow or reward");
                // Positive escrow must name who paid it. Together with the next check, escrow can
                // only appear once a quest has left the Offered status.
                if (quest.Escrow > 0 && string.IsNullOrEmpty(quest.EscrowFrom))
                    problems.Add(where + " holds escrow from nobody");
                if (quest.Status == QuestStatus.Offered && quest.Escrow > 0)
                    problems.Add(where + " holds escrow before it was accepted");
                if (quest.Log == null)
                    problems.Add(where + " has no log");
                // Only active quests get reference and time checks. Other statuses just need an
                // end minute of 0 or more, and offered quests need none.
                if (quest.Status == QuestStatus.Active)
                {
                    // The acceptance minute must lie between 0 and the current clock minute
                    // inclusive.
                    if (quest.AcceptedMinute < 0 || quest.AcceptedMinute > state.Clock.Minute)
                        problems.Add(where + " was accepted at an impossible time");
                    // Result may be null on an active quest.
                    if (quest.EndedMinute >= 0 || !string.IsNullOrEmpty(quest.Result))
                        problems.Add(where + " is under way but has an ending");
                    // Each reference is optional: an empty id is skipped and only a non-empty one
                    // must resolve.
                    if (!string.IsNullOrEmpty(quest.GiverHeroId) && !state.Heroes.Contains(quest.GiverHeroId))
                        problems.Add(where + " names an unknown giver " + quest.GiverHeroId);
                    // With no notables list at all, any named notable counts as unknown.
                    if (!string.IsNullOrEmpty(quest.GiverNotableId) &&
                        (state.Notables == null || !state.Notables.Any((n) => n.Id == quest.GiverNotableId)))
                        problems.Add(where + " names an unknown notable " + quest.GiverNotableId);
                    // The giver, target and other settlement ids are checked alike through a
                    // temporary array.
                    foreach (string placeId in new[] { quest.GiverSettlementId, quest.TargetSettlementId,
                        quest.OtherSettlementId })
                        if (!string.IsNullOrEmpty(placeId) && !state.Settlements.Contains(placeId))
                            problems.Add(where + " names an unknown settlement " + placeId);
                    foreach (string siteId in new[] { quest.TargetSiteId, quest.OtherSiteId })
                        if (!string.IsNullOrEmpty(siteId) &&
                            !quests.Sites.Any((s) => s.Id == siteId))
                            problems.Add(where + " names an unknown site " + siteId);
                    if (quest.Hours < 0 || quest.Progress < 0)
                        problems.Add(where + " has negative progress");
                }
                else if (quest.Status != QuestStatus.Offered && quest.EndedMinute < 0)
                    problems.Add(where + " ended at no time");
            }
            // Null records are skipped. Five or more active quests give this one message, not one
            // per extra quest.
            if (quests.Quests.Count(q => q != null && q.Status == QuestStatus.Active) > 4)
                problems.Add("more than 4 quests are under way");
            // A set tracked id must match an active quest, so tracking an offered or ended quest
            // is reported.
            if (!string.IsNullOrEmpty(quests.TrackedQuestId) &&
                !quests.Quests.Any((q) => q != null && q.Id == quests.TrackedQuestId &&
                    q.Status == QuestStatus.Active))
                problems.Add("the tracked quest " + quests.TrackedQuestId + " is not under way");
            // Site ids have their own set, so a site may share an id with a quest.
            var siteIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (DiscoverySite site in quests.Sites)
            {
                if (site == null)
                {
                    problems.Add("a discovery site is missing"); continue;
                }
                if (string.IsNullOrEmpty(site.Id) || !siteIds.Add(site.Id))
                    problems.Add("discovery site " + site.Id + " has a missing or repeated id");
                // A NaN or infinite value on either axis counts as no position.
                if (double.IsNaN(site.Position.X) || double.IsNaN(site.Position.Y) ||
                    double.IsInfinity(site.Position.X) || double.IsInfinity(site.Position.Y))
                    problems.Add("discovery site " + site.Id + " has no position");
                // A site must be found before it can be explored.
                if (site.Explored && !site.Found)
                    problems.Add("discovery site " + site.Id + " was explored but never found");
                // A site linked to a quest id that no longer exists is reported only while it is
                // still unexplored.
                if (!string.IsNullOrEmpty(site.QuestId) &&
                    !quests.Quests.Any((q) => q != null && q.Id == site.QuestId))
                    if (!site.Explored)
                        problems.Add("discovery site " + site.Id + " belongs to an unknown quest " + site.QuestId);
            }
            // Random event state is optional, and a null block is skipped.
            StoryEventsState story = state.StoryEvents;
            if (story != null)
            {
                // Unlike the quest lists, missing event lists are reported without stopping the
                // check.
                if (story.CooldownUntilDay == null || story.History == null)
                    problems.Add("random events are missing their lists");
                var storyIds = new HashSet<string>(Campaign.Campaign.StoryEventIds, StringComparer.Ordinal);
                if (story.Pending != null)
                {
                    // The pending event needs both a known event id and an instance id, and either
                    // fault gives the same message.
                    if (!storyIds.Contains(story.Pending.EventId) ||
                        string.IsNullOrEmpty(story.Pending.InstanceId))
                        problems.Add("the waiting random event " + story.Pending.EventId + " is unknown");
                }
                // Once random events have started, a next day below 0 is reported.
                if (story.Started && story.NextDay < 0)
                    problems.Add("random events have no next day");
            }
            return problems;
        }
    }
}
