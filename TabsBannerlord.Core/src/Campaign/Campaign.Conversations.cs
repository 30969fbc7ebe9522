/*
 * Exposes conversation features on Campaign by forwarding to ConversationsSystem: hero, town and
 * encounter conversations, option choices, barter closing, and a set of text and random helpers.
 * Many members are static; those bind to static members of the ConversationsSystem type and never
 * build the lazy instance. The rest pass their arguments and results through unchanged.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public static Personality PersonalityOf(Hero h) {
            return ConversationsSystem.PersonalityOf(h);
        }

        public static string DescribePersonality(Hero h) {
            return ConversationsSystem.DescribePersonality(h);
        }

        public string TalkReason(string heroId) {
            return ConversationsSystem.TalkReason(heroId);
        }

        public Conversation StartConversation(string heroId) {
            return ConversationsSystem.StartConversation(heroId);
        }

        public Conversation StartTownConversation(string role, int person) {
            return ConversationsSystem.StartTownConversation(role, person);
        }

        public void ChooseConversationOption(Conversation c, string optionId) {
            ConversationsSystem.ChooseConversationOption(c, optionId);
        }

        public string EncounterTalkReason() {
            return ConversationsSystem.EncounterTalkReason();
        }

        public Conversation StartEncounterTalk() {
            return ConversationsSystem.StartEncounterTalk();
        }

        public void CloseBarter(Conversation c) {
            ConversationsSystem.CloseBarter(c);
        }

        /// <summary>
        /// First, Pick, StableSeed, Cap and SkillWord are static. They work without a Campaign
        /// instance and return whatever the static ConversationsSystem members return.
        /// </summary>
        internal static string First(Hero h) {
            return ConversationsSystem.First(h);
        }

        internal int HeroRelation(Hero h) {
            return ConversationsSystem.HeroRelation(h);
        }

        internal bool HeroIsEnemy(Hero h) {
            return ConversationsSystem.HeroIsEnemy(h);
        }

        /// <summary>
        /// options always arrives as an array, even when the caller lists values one by one, and is
        /// passed on as that same array. r is the caller's Random instance, not a new one.
        /// </summary>
        internal static T Pick<T>(Random r, params T[] options) {
            return ConversationsSystem.Pick(r, options);
        }

        internal static int StableSeed(string key) {
            return ConversationsSystem.StableSeed(key);
        }

        /// <summary>
        /// Unlike the static StableSeed, this is an instance member and takes the conversation plus
        /// a topic string.
        /// </summary>
        internal Random TalkRandom(Conversation c, string topic) {
            return ConversationsSystem.TalkRandom(c, topic);
        }

        internal static string Cap(string s) {
            return ConversationsSystem.Cap(s);
        }

        /// <summary>
        /// C# requires an out argument to be assigned before a method returns, so mapTarget is
        /// always set by the inner call whenever this returns normally.
        /// </summary>
        internal string HeroWhereaboutsForTalk(Hero other, out string mapTarget) {
            return ConversationsSystem.HeroWhereaboutsForTalk(other, out mapTarget);
        }

        internal static string SkillWord(string id) {
            return ConversationsSystem.SkillWord(id);
        }

        public static string TownRoleName(string role, Settlement s) {
            return ConversationsSystem.TownRoleName(role, s);
        }
    }
}
