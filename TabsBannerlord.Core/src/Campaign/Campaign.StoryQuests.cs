/*
 * Plain data holders pass story decisions and quest journal entries to the screens. A StoryPrompt
 * carries a speaker, lines and a list of StoryOptions. A JournalEntry carries objectives, log
 * lines, places, timing and status.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The decision screen's story in one object: who is talking, in what voice, what
    /// they said, and the answers on offer.</summary>
    public sealed class StoryPrompt
    {
        public string Kind = "";
        public string SubjectId = "";
        public bool Optional;
        public string Title = "";
        public string Speaker = "";
        public string SpeakerRole = "";
        public List<string> Lines = new List<string>();
        public List<StoryOption> Options = new List<StoryOption>();
        public string Note = "";
    }

    public sealed class StoryOption
    {
        public string Id = "";
        public string Text = "";
        /// <summary>"" when the answer may be given; otherwise why it may not.</summary>
        public string Reason = "";
        public string Hint = "";
        /// <summary>
        /// An option is enabled exactly when its Reason is empty, so setting any reason disables
        /// it.
        /// </summary>
        public bool Enabled => Reason.Length == 0;
    }

    public sealed class QuestObjective
    {
        public bool Done;
        public string Text = "";
    }

    public sealed class JournalEntry
    {
        public string Id = "";
        public string Kind = "";
        public string Title = "";
        public bool Open;
        public bool Succeeded;
        public bool Tracked;
        public string GiverName = "";
        public string GiverLink = "";
        public string SourceLabel = "";
        public string Summary = "";
        public long StartedMinute;
        public List<QuestObjective> Objectives = new List<QuestObjective>();
        public List<QuestLogLine> Log = new List<QuestLogLine>();
        public List<string> Places = new List<string>();
        /// <summary>
        /// Starts at −1, unlike StartedMinute, so an unset deadline differs from a real one.
        /// </summary>
        public long DeadlineMinute = -1;
        public bool CanAbandon;
        public bool HasDecisionHere;
        public string StatusText = "";
        /// <summary>
        /// Also starts at −1 until the entry is given an end minute.
        /// </summary>
        public long EndedMinute = -1;
        public long Reward;
    }
}
