/*
 * Rebellion records: which clan rose in which settlement, its former owner and faction, when it
 * rose, and how it ended.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.State
{
    public sealed class RebellionState
    {
        public bool Initialized;
        public long LastDay = -1;
        public List<RebellionRecord> Records = new List<RebellionRecord>();
    }

    public sealed class RebellionRecord
    {
        public string Id = "";
        public string ClanId = "";
        public string SettlementId = "";
        public string FormerOwnerClanId = "";
        public string FormerFactionId = "";
        public long RoseDay;
        /// <summary>
        /// -1 while the rebellion has not ended.
        /// </summary>
        public long EndedDay = -1;
        public RebellionOutcome Outcome;
        public string KingdomId = "";
    }
}
