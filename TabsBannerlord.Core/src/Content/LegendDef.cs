/*
 * Public-field record for one legend, with no behaviour: its placement and story fields plus the
 * text of a quest; strings start empty, not null, and QuestJoin starts at 2.
 */
namespace TabsBannerlord.Core.Content
{
    public sealed class LegendDef
    {
        public LegendRoute Route;
        public bool Unique;
        public int MinClanTier;
        public string Unit = "";
        public string Place = "";
        public string Culture = "";
        public string Enclave = "";
        public string Story = "";
        public string QuestGiver = "";
        public string QuestTitle = "";
        public string QuestTask = "";
        public string QuestGood = "";
        public int QuestJoin = 2;
    }
}
