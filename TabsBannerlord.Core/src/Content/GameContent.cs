/*
 * Describes character creation as plain data: each life stage offers a prompt and a list of
 * choices, each choice grants skill bonuses keyed by skill id, and starting ages set age, free
 * focus points and gold.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// One discrete choice at a life stage, described as data.
    /// </summary>
    public sealed class CharacterChoiceDef
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive and enumerate in a fixed order
        /// on every platform.
        /// </summary>
        public SortedDictionary<string, int> SkillBonuses =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public sealed class LifeStageDef
    {
        public string Id = "";
        public string Name = "";
        public string Prompt = "";
        public List<CharacterChoiceDef> Choices = new List<CharacterChoiceDef>();
    }

    public sealed class StartingAgeDef
    {
        public int Age;
        public int FreeFocus;
        public long Gold;
        public string Name = "";
        public string Description = "";
    }
}
