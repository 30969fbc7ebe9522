using System;

using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    /// <summary>One line of a quest's running log.</summary>
    public sealed class QuestLogLine
    {
        public long Minute;
        public string Text = "";
    }

    public sealed class QuestState
    {
        public string Id = "";
        public string TemplateId = "";
        public string Title = "";
        public QuestSource Source;
        public QuestStatus Status;
        /// <summary>Who asked (a hero, a notable, or neither).</summary>
        public string GiverHeroId = "";
        public string GiverNotableId = "";
        public string GiverSettlementId = "";
        public string GiverClanId = "";
        public string GiverName = "";
        /// <summary>Where the work is, whatever the template calls it.</summary>
        public string TargetSettlementId = "";
        public string TargetPartyId = "";
        public string TargetHeroId = "";
        public string TargetClanId = "";
        /// <summary>The map site the quest points at.</summary>
        public string TargetSiteId = "";
        public string TargetName = "";
        public string OtherSettlementId = "";
        public string OtherSiteId = "";
        public string GoodId = "";
        public string UnitId = "";
        public string Approach = "";
        /// <summary>The beat of a staged quest currently in hand.</summary>
        public string Stage = "";
        public int Quantity;
        /// <summary>
        /// Counts up toward Needed.
        /// </summary>
        public int Progress;
        public int Needed;
        public long Reward;
        /// <summary>
        /// Gold held back while the quest runs; EscrowFrom says whose it is.
        /// </summary>
        public long Escrow;
        /// <summary>Whose gold is held in escrow (party id; empty for the player's).</summary>
        public string EscrowFrom = "";
        /// <summary>
        /// OfferedMinute, AcceptedMinute and EndedMinute give the quest's timeline; -1 marks a step
        /// not yet reached.
        /// </summary>
        public long OfferedMinute;
        /// <summary>When taken (-1 until accepted).</summary>
        public long AcceptedMinute = -1;
        public long DeadlineMinute;
        /// <summary>When it ended (-1 while active).</summary>
        public long EndedMinute = -1;
        /// <summary>How it ended: a success line, a failure line, or "" while active.</summary>
        public string Result = "";
        public string Note = "";
        public long StageMinute;
        public int Hours;
        /// <summary>
        /// Chance that a delegated hero succeeds.
        /// </summary>
        public double DelegateChance;
        public List<QuestLogLine> Log = new List<QuestLogLine>();
        public string DelegateHeroId = "";
        public SortedDictionary<string, int> DelegateUnits = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// -1 while nobody is delegated.
        /// </summary>
        public long DelegateDueMinute = -1;
    }
    /// <summary>A discoverable spot on the map — the site half of a discovery quest.</summary>
    public sealed class DiscoverySite
    {
        public string Id = "";
        public string Name = "";
        public SiteKind Kind;
        public Vec2 Position;
        /// <summary>The region settlement its quests are dealt from.</summary>
        public string RegionSettlementId = "";
        public bool Found;
        /// <summary>
        /// The quest that sent the player here, if any.
        /// </summary>
        public string QuestId = "";
        /// <summary>
        /// FoundMinute and ExploredMinute are -1 until those steps happen.
        /// </summary>
        public long FoundMinute = -1;
        public bool Explored;
        public long ExploredMinute = -1;
        /// <summary>A site's own goods.</summary>
        public SortedDictionary<string, int> Stock = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// -1 until the stock is first dealt.
        /// </summary>
        public long NextStockDay = -1;
        /// <summary>How exploring this site went (empty = unexplored).</summary>
        public string Outcome = "";
        public string LegendPlace = "";
    }

    public sealed class QuestsState
    {
        public bool Started;
        public long LastDay = -1;
        /// <summary>
        /// Counts up to build new quest ids, so ids are never reused.
        /// </summary>
        public int NextQuestNumber = 1;
        public List<QuestState> Quests = new List<QuestState>();
        public string TrackedQuestId = "";
        /// <summary>Next day each already-met giver may offer.</summary>
        public SortedDictionary<string, long> GiverNextDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>Storyteller anecdote markers ("hero|clan" -> day).</summary>
        public SortedDictionary<string, long> StoriesTold = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public List<DiscoverySite> Sites = new List<DiscoverySite>();
    }
}
