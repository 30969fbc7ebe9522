/*
 * Lets the player spar once a day with a lord of another clan, or take a lesson in a skill where
 * that lord clearly outclasses him. Both pass LordInteractionReason and their own check method
 * first. Each then stamps its day, grants experience and stores a memory of the lord through
 * RememberHero.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // ---- Sparring and lessons -----------------------------------------------

    internal sealed partial class HeroBondsSystem
    {
        /// <summary>A friendly bout of arms with a lord. Once a day.</summary>
        public string SparReason(string heroId)
        {
            Hero h = State.Heroes.Get(heroId ?? "");
            string r = LordInteractionReason(h);
            if (r.Length > 0) return r;
            Hero me = State.PlayerHero;
            // h is non-null here because LordInteractionReason rejects a null hero.
            if (!h.CanFight) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " is in no state to fight.";
            if (me == null || !me.CanFight) return "You are in no state to fight.";
            if (TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Valor < 0) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " sees no sense in trading blows for sport.";
            // A stamp from today gives 0 days since, which is below 1. A lord never sparred with
            // gives long.MaxValue and passes.
            if (DaySince(Bonds.SparDay, h.Id, State.Clock.Day) < 1) return "You have already sparred with " + TabsBannerlord.Core.Campaign.Campaign.First(h) + " today.";
            return "";
        }

        public CommandResult Spar(string heroId)
        {
            string reason = SparReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            Hero me = State.PlayerHero;
            // Win chance is the player's share of the combined power, each floored at 0.1. At 30
            // against 10 the player wins 75% of bouts.
            double mine = Math.Max(0.1, C.HeroPower(me)), theirs = Math.Max(0.1, C.HeroPower(h));
            RandomStream r = State.Random.Get("herobonds");
            bool win = r.NextDouble() < mine / (mine + theirs);
            // A valorous lord gives +2 relation whatever the outcome. Any other lord gives +1 only
            // when the player loses, and nothing when the player wins.
            int relation = TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h).Valor > 0 ? 2 : (win ? 0 : 1);
            if (relation > 0) C.AdjustClanRelation(State.PlayerClanId, h.ClanId, relation);
            C.GrantHeroExperience(me, win ? 40 : 25);
            Bonds.SparDay[h.Id] = State.Clock.Day;
            RememberHero(h, win ? "spar_won" : "spar_lost");
            State.Touch();
            return CommandResult.Success((win ? "You won the bout with " : "You lost the bout with ") + h.Name + ". +"
                + (win ? 40 : 25) + " experience" + (relation > 0 ? ", relation +" + relation : "") + ".");
        }

        /// <summary>The skill a lord would teach you first: one where he is genuinely better than you are.</summary>
        public string LessonSkill(Hero h)
        {
            Hero me = State.PlayerHero;
            if (h?.Skills == null || me == null) return "";
            // Only known skills where the lord leads by 25 or more and the player is still under
            // 300. The largest gap comes first, and ties go to the ordinal key order, so the
            // choice is stable.
            return h.Skills.Where(s => SkillIds.All.Contains(s.Key) && s.Value >= me.Skill(s.Key) + 25 && me.Skill(s.Key) < 300)
                .OrderByDescending(s => s.Value - me.Skill(s.Key)).ThenBy(s => s.Key, StringComparer.Ordinal).Select(s => s.Key).FirstOrDefault() ?? "";
        }

        public string LessonReason(string heroId)
        {
            Hero h = State.Heroes.Get(heroId ?? "");
            string r = LordInteractionReason(h);
            if (r.Length > 0) return r;
            // Lessons need relation 10, lower than the 15 that favours need, and have their own
            // 10-day LessonDay wait.
            if (C.HeroRelation(h) < 10) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " will teach only a friend (relation " + 10 + " needed).";
            long since = DaySince(Bonds.LessonDay, h.Id, State.Clock.Day);
            if (since < 10) return "Practise what " + TabsBannerlord.Core.Campaign.Campaign.First(h) + " showed you first (" + (10 - since) + " more day" + (10 - since == 1 ? "" : "s") + ").";
            if (LessonSkill(h).Length == 0) return TabsBannerlord.Core.Campaign.Campaign.First(h) + " has nothing to teach you that you do not already know.";
            return "";
        }

        public CommandResult TakeLesson(string heroId)
        {
            string reason = LessonReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero h = State.Heroes.Get(heroId);
            // Recomputed here, so the skill taught is the same one LessonReason just confirmed
            // exists.
            string skill = LessonSkill(h);
            C.GrantSkillExperience(State.PlayerHero, skill, 60, true);
            Bonds.LessonDay[h.Id] = State.Clock.Day;
            RememberHero(h, "lesson", skill);
            State.Touch();
            return CommandResult.Success(h.Name + " teaches you " + TabsBannerlord.Core.Campaign.Campaign.SkillWord(skill) + ". +" + 60 + " " + TabsBannerlord.Core.Campaign.Campaign.SkillWord(skill) + " practice.");
        }
    }
}
