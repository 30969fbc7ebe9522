/*
 * Holds the data for tutorial chapters and their steps, and the flat view a UI reads to show the
 * current step.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Actions;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class TutorialStepDef
    {
        public string Id = "", Title = "", Text = "", Hint = "", Practice = "";
        /// <summary>
        /// Check tests a step's completion against campaign and tutorial state; a step without one
        /// counts as manual.
        /// </summary>
        public Func<Campaign, TutorialState, bool> Check;
        public Action<Campaign, TutorialState> Mark;
        public Func<Campaign, string> Target;
        public bool Manual => Check == null;
    }

    public sealed class TutorialChapterDef
    {
        public string Id = "", Name = "", Summary = "", Icon = "";
        public List<TutorialStepDef> Steps = new List<TutorialStepDef>();
    }

    public sealed class TutorialView
    {
        public bool Active, Manual, Done, Minimised, Finished;
        public int ChapterNumber, ChapterCount, StepNumber, StepCount;
        public string ChapterId = "", ChapterName = "", Title = "", Text = "",
            Hint = "", TargetId = "", Practice = "";
    }
}
