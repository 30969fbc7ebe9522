/*
 * State for story events: at most one pending choice saved across exit, a running count, per-key
 * cooldown days, and a history of resolved events with the choice made and its result.
 */
using System;

using System.Collections.Generic;
using TabsBannerlord.Core.Content;


namespace TabsBannerlord.Core.State
{
    /// <summary>An opportunity awaiting the player's choice (saved across exit).</summary>
    public sealed class PendingEventState
    {
        public string InstanceId = "";
        public string EventId = "";
        public long Minute;
        public int Number;
        public string Context = "";        // a human detail for the popup
        public string SettlementId = "";
        public string HeroId = "";
        public string UnitId = "";
        public string GoodId = "";
        public string SiteId = "";
    }

    public sealed class EventRecord
    {
        public long Minute;
        public string InstanceId = "";
        public string EventId = "";
        public string Title = "";
        public string Context = "";
        public string Choice = "";
        public string Result = "";
    }

    public sealed class StoryEventsState
    {
        public bool Started;
        /// <summary>
        /// A single reference, so only one pending event is held at a time; null when none is
        /// waiting.
        /// </summary>
        public PendingEventState Pending;
        public int Count;
        /// <summary>
        /// NextDay and LastVictoryMinute start at -1 until set.
        /// </summary>
        public long NextDay = -1;
        /// <summary>
        /// Maps a string key to the day its cooldown ends, in ordinal key order.
        /// </summary>
        public SortedDictionary<string, long> CooldownUntilDay =
            new SortedDictionary<string, long>(StringComparer.Ordinal);
        public List<EventRecord> History = new List<EventRecord>();
        public long LastVictoryMinute = -1;
    }
    }
