/*
 * Plain data holders for a tutorial. Chapters hold lists of step definitions whose delegates take
 * a Campaign and a TutorialState, and TutorialView carries flat values for one card, with no logic
 * beyond the Manual flag.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // =====================================================================
    //  Tutorial: start-up guidance chapters + manual step actions
    // =====================================================================

    public sealed class TutorialStepDef
    {
        public string Id = "", Title = "", Text = "", Hint = "";
        public Func<Campaign, string> Target;
        public string Practice = "";
        public Func<Campaign, TutorialState, bool> Check;  // null => Mark verb step
        public Action<Campaign, TutorialState> Mark;

        /// <summary>
        /// Depends only on Check, so a step with no Check counts as manual whether or not Mark is
        /// set.
        /// </summary>
        public bool Manual => Check == null;
    }

    public sealed class TutorialChapterDef
    {
        public string Id = "", Name = "", Summary = "", Icon = "";
        /// <summary>
        /// Starts as an empty list rather than null, so steps can be added straight away.
        /// </summary>
        public List<TutorialStepDef> Steps = new List<TutorialStepDef>();
    }

    /// <summary>Snapshot of the in-game tutorial card for rendering.</summary>
    public sealed class TutorialView
    {
        public bool Active;  public int ChapterNumber, ChapterCount, StepNumber, StepCount;
        public bool Manual, Done, Minimised, Finished;
        public string ChapterId = "", ChapterName = "", Title = "", Text = "", Hint = "", TargetId = "", Practice = "";
    }
}
