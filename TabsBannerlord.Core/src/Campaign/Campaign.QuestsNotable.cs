/*
 * Static helpers that round amounts to the nearest ten and pass quest log entries on to the
 * campaign.
 */
using System;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Helpers for notable-given quests.
    /// </summary>
    internal static class QuestsNotableSystem
    {
        /// <summary>
        /// Math.Round sends halves to the even neighbour, so 47 gives 50 but 45 gives 40.
        /// </summary>
        internal static long Round10(double v) { return (long)Math.Round(v / 10.0) * 10L; }

        internal static void QuestLog(Campaign c, QuestState q, string text)
        {
            c.QuestLog(q, text);
        }
    }
}
