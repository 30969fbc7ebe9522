using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    /// <summary>
    /// A party's latest AI decision: the task it picked, why, and the alternatives it weighed.
    /// </summary>
    public sealed class AiDecision
    {
        /// <summary>
        /// Campaign minute the decision was made; compared against the party's NextThinkMinute.
        /// </summary>
        public long AtMinute;
        public string Task = "Idle";
        public string Reason = "";
        public int OscillationCount;
        public List<AiAlternative> Alternatives = new List<AiAlternative>();

        /// <summary>What the party was doing just before this one (for "switched from X").</summary>
        public string PreviousTask = "";
    }
}
