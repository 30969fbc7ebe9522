/*
 * Runs multi-round persuasion talks for four goals: recruiting a clan, courtship, freeing a
 * captive and avoiding a fight. Reason decides whether a talk may open, and Start relies on it
 * before building a session with a goal-specific target, required progress and round count.
 * DealArguments draws three arguments from a fixed pool and prices each one; Argue rolls one,
 * moves progress, and then finishes or redeals. Finish applies the result and writes refusal and
 * persuasion days into the shared conversation state, which Reason and RecruitPersuaded read back.
 * The small command, encounter-option and battle-plan holders follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Persuasion conversations: whether one may start, the arguments on offer each round,
    /// and what winning or losing does.</summary>
    internal sealed class PersuasionSystem
    {
        private readonly Campaign C;
        internal PersuasionSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;
        /// <summary>
        /// Created on first use, so Barred, Persuaded and every caller never meet a null
        /// conversation state.
        /// </summary>
        private ConversationsState Talks => State.Conversations ?? (State.Conversations = new ConversationsState());
        /// <summary>
        /// Maps a BarKey to a day number; Reason refuses the talk while the current day is below
        /// it. Finish writes entries for recruiting, freeing and avoiding a fight, never for
        /// courtship.
        /// </summary>
        private SortedDictionary<string, long> Barred => Talks.PersuasionBarredUntilDay
            ?? (Talks.PersuasionBarredUntilDay = new SortedDictionary<string, long>(StringComparer.Ordinal));
        /// <summary>
        /// Maps a clan id to the last day, inclusive, that RecruitPersuaded reports true. A win
        /// sets today + 3, so the effect covers today and three more days.
        /// </summary>
        private SortedDictionary<string, long> Persuaded => Talks.RecruitPersuadedUntilDay
            ?? (Talks.RecruitPersuadedUntilDay = new SortedDictionary<string, long>(StringComparer.Ordinal));

        /// <summary>
        /// Each entry holds id, line, the player's skill used, the hearer's trait, and a sign. A
        /// sign of 1 means a high trait helps the argument, and −1 means it hurts. Every goal has
        /// at least six entries, so three can always be dealt.
        /// </summary>
        private static readonly Dictionary<PersuasionGoal, (string id, string text, string skill, string trait, int bent)[]> Pool =
            new Dictionary<PersuasionGoal, (string id, string text, string skill, string trait, int bent)[]>
        {
            [PersuasionGoal.RecruitClan] = new[]
            {
                ("safety", "Your house would be safer under my banner.", "leadership", "valor", -1),
                ("reward", "I reward those who serve me, with land and with gold.", "trade", "generosity", -1),
                ("liege", "Has your liege ever done as much for you as I would?", "diplomacy", "calculating", 1),
                ("victory", "Ride with me and share in the victories to come.", "tactics", "valor", 1),
                ("word", "I keep my word. Ask anyone who has dealt with me.", "charm", "honor", 1),
                ("gain", "Think what your house stands to gain, and what it stands to lose.", "trade", "honor", -1),
                ("people", "Your people would prosper in a realm that protects its villages.", "stewardship", "mercy", 1),
            },
            [PersuasionGoal.Courtship] = new[]
            {
                ("family", "Tell me of your family. I would like to know them.", "charm", "honor", 1),
                ("deeds", "Let me tell you of the battles I have fought.", "tactics", "valor", 1),
                ("verse", "I have a few lines of verse, if you'll hear them.", "charm", "mercy", 1),
                ("fortune", "I have plans for my house, and the coin to see them through.", "trade", "calculating", 1),
                ("folk", "I try to look after the people who depend on me.", "leadership", "mercy", 1),
                ("jest", "Shall I tell you what happened at the last feast I went to?", "charm", "calculating", -1),
                ("ride", "Ride out with me tomorrow. I know a fine stretch of country.", "riding", "valor", 1),
            },
            [PersuasionGoal.FreePrisoner] = new[]
            {
                ("friend", "They are worth more to you as a friend than as a captive.", "charm", "calculating", 1),
                ("mercy", "Show mercy. They have done you no wrong.", "leadership", "mercy", 1),
                ("honour", "There is no honour in keeping them. Let them go.", "diplomacy", "honor", 1),
                ("remember", "I will remember this kindness, and repay it.", "leadership", "generosity", 1),
                ("threat", "Keep them, and you will have me to deal with.", "tactics", "valor", -1),
                ("cost", "Feeding and guarding them costs you. Why bother?", "stewardship", "generosity", -1),
            },
            [PersuasionGoal.AvoidFight] = new[]
            {
                ("losses", "There's nothing here worth the men you would lose.", "tactics", "calculating", 1),
                ("foe", "We are not your enemy today. Let us both ride on.", "diplomacy", "mercy", 1),
                ("look", "Look at my men. Do you really want this fight?", "leadership", "valor", -1),
                ("honour", "Let us part as honourable foes, and meet another day.", "diplomacy", "honor", 1),
                ("poor", "We have nothing worth taking. Go and find richer prey.", "trade", "generosity", -1),
                ("ground", "You'd be fighting on my ground. Think about it.", "tactics", "valor", -1),
            }
        };

        /// <summary>The key a refusal is remembered under.</summary>
        internal static string BarKey(PersuasionGoal goal, string targetId) => (goal switch
        {
            PersuasionGoal.AvoidFight => "avoid:",
            PersuasionGoal.FreePrisoner => "free:",
            PersuasionGoal.RecruitClan => "recruit:",
            _ => "court:",
        }) + targetId;

        /// <summary>
        /// An empty id is never persuaded.
        /// </summary>
        internal bool RecruitPersuaded(string clanId)
            => !string.IsNullOrEmpty(clanId) && Persuaded.TryGetValue(clanId, out var day) && day >= State.Clock.Day;

        /// <summary>The lord's named captives, for the "free a prisoner" pleading screen.</summary>
        internal List<Hero> CaptivesToPlead(Hero lord)
        {
            // A lord with no clan holds nobody, so the list comes back empty.
            if (lord == null || string.IsNullOrEmpty(lord.ClanId)) return new List<Hero>();
            var house = State.Clans.Get(lord.ClanId);
            // Without a kingdom this is empty, so only captives from the player's own clan
            // qualify.
            var realm = State.PlayerClan?.KingdomId ?? "";
            // A captive qualifies when the lord's clan holds them and they belong to the player's
            // clan or realm. The lord must also lead that clan or the captor party. Results are
            // sorted by id, so the order is stable.
            return State.Heroes.Where(x =>
                    x.State == HeroState.Captive && !x.IsPlayer && C.HeroCaptorClan(x)?.Id == lord.ClanId
                    && (x.ClanId == State.PlayerClanId || (realm.Length > 0 && State.Clans.Get(x.ClanId)?.KingdomId == realm))
                    && (house?.LeaderHeroId == lord.Id || State.Parties.Get(x.CaptorPartyId)?.LeaderHeroId == lord.Id))
                .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>"" when the conversation can start — otherwise the sentence for the button.</summary>
        internal string Reason(PersuasionGoal goal, string heroId, string targetId, string partyId)
        {
            var talker = State.PlayerHero;
            // Only avoiding a fight may be attempted while the player hero is not active.
            if (talker == null || (talker.State != HeroState.Active && goal != PersuasionGoal.AvoidFight))
                return "You're not free to talk.";
            var hero = State.Heroes.Get(heroId ?? "");
            // The key must match what Finish writes for the same goal. For avoiding a fight it
            // uses the pending encounter's id, for recruiting the hero's clan id, and otherwise
            // the target id.
            var key = BarKey(goal, goal == PersuasionGoal.AvoidFight ? (C.PendingPlayerEncounter?.Id ?? "")
                : goal == PersuasionGoal.RecruitClan ? (hero?.ClanId ?? "") : targetId);
            // Courtship skips the refusal check entirely.
            if (goal != PersuasionGoal.Courtship && Barred.TryGetValue(key, out var until) && until > State.Clock.Day)
                return goal == PersuasionGoal.AvoidFight
                    ? "They have heard enough from you."
                    : (hero?.Name ?? "They") + " won't hear it again until day " + (until + 1) + ".";
            switch (goal)
            {
                case PersuasionGoal.RecruitClan:
                {
                    var clan = hero == null ? null : State.Clans.Get(hero.ClanId);
                    // Only the clan leader qualifies; any further refusal comes from the
                    // recruitment quote's own reason.
                    if (clan == null || clan.LeaderHeroId != hero.Id) return "Only the head of a house can bring it into your realm.";
                    return C.ClanAllegianceSystem.QuoteClanRecruitment(clan.Id, true, 0).Reason;
                }
                case PersuasionGoal.Courtship:
                    return hero == null ? "There is nobody to court." : C.CourtReason(hero.Id);
                case PersuasionGoal.FreePrisoner:
                {
                    var prisoner = State.Heroes.Get(targetId ?? "");
                    if (hero == null || prisoner == null) return "There is nobody to free.";
                    // The pleaded-with hero must actually hold the prisoner under
                    // CaptivesToPlead's rules.
                    if (!CaptivesToPlead(hero).Contains(prisoner)) return hero.Name + " doesn't hold " + prisoner.Name + ".";
                    return C.NamedCustodyReserved(prisoner) ? "Wait for the fighting around " + prisoner.Name + " to finish." : "";
                }
                default:
                {
                    var enc = C.PendingPlayerEncounter;
                    // The checks run in order: a pending encounter awaiting a decision, then a
                    // field battle or ambush, then not ironman-locked, then not started by the
                    // player. If a party id is given, it must be the enemy leader party.
                    if (enc == null || enc.Phase != EncounterPhase.AwaitingDecision) return "There is no fight to talk your way out of.";
                    if (enc.Kind != EncounterKind.FieldBattle && enc.Kind != EncounterKind.BanditAmbush) return "This is no place for talking.";
                    if (enc.MustFight) return "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
                    if (enc.InitiatorPartyId == State.PlayerPartyId) return "You started this. You can simply ride away.";
                    var them = EnemyLeaderParty(enc);
                    if (them == null) return "There is nobody to talk to.";
                    if (!string.IsNullOrEmpty(partyId) && them.Id != partyId) return "Talk to the one leading them.";
                    return "";
                }
            }
        }

        /// <summary>The enemy party you are talking to: the one that started the encounter, otherwise
        /// the largest stack on the enemy side.</summary>
        internal Party EnemyLeaderParty(Encounter enc)
        {
            if (enc == null) return null;
            // Whatever side the player is on, the other side is the enemy.
            var enemy = enc.PlayerSide == BattleSide.Defender ? BattleSide.Attacker : BattleSide.Defender;
            // A descending sort on a bool puts the initiator first. Then comes the largest troop
            // count, then the ordinal id as a tie-breaker. Null when no enemy party resolves.
            return enc.PartiesOn(enemy).Select(id => State.Parties.Get(id)).Where(p => p != null)
                .OrderByDescending(p => p.Id == enc.InitiatorPartyId).ThenByDescending(p => p.Troops.TotalTroops)
                .ThenBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>Start a conversation, or null when <see cref="Reason"/> says no.</summary>
        internal PersuasionSession Start(PersuasionGoal goal, string heroId, string targetId, string partyId)
        {
            // Every check in Reason must pass, so the hero, encounter and enemy lookups below are
            // not null when used.
            if (Reason(goal, heroId, targetId, partyId).Length > 0) return null;
            var s = new PersuasionSession { Goal = goal, HeroId = heroId ?? "", TargetId = targetId ?? "", PartyId = partyId ?? "" };
            var hero = State.Heroes.Get(s.HeroId);
            switch (goal)
            {
                case PersuasionGoal.RecruitClan:
                    // Recruitment sessions target the clan, which matches the key Reason and
                    // Finish use.
                    s.TargetId = hero.ClanId;
                    // Required is the progress to reach and Rounds the number of arguments
                    // allowed. A success adds 1 and a telling point 2, so recruiting needs three
                    // points within five rounds.
                    s.Required = 3;
                    s.Rounds = 5;
                    s.Request = "bring " + (State.Clans.Get(hero.ClanId)?.Name ?? "their house") + " into your realm";
                    break;
                case PersuasionGoal.Courtship:
                    s.TargetId = hero.Id;
                    s.Required = 2;
                    s.Rounds = 3;
                    s.Request = "win " + Campaign.First(hero) + "'s heart a little more";
                    break;
                case PersuasionGoal.FreePrisoner:
                    s.Required = 3;
                    s.Rounds = 4;
                    s.Request = "free " + State.Heroes.Get(s.TargetId).Name;
                    break;
                default:
                {
                    var enc = C.PendingPlayerEncounter;
                    var enemy = EnemyLeaderParty(enc);
                    s.EncounterId = enc.Id;
                    s.PartyId = enemy.Id;
                    s.TargetId = enc.Id;
                    // With no hero named, the talk is with the enemy party's leader, if it has
                    // one.
                    if (s.HeroId.Length == 0) s.HeroId = enemy.LeaderHeroId ?? "";
                    s.Required = 2;
                    s.Rounds = 3;
                    s.Request = "let you go without a fight";
                    break;
                }
            }
            // Deals the first hand of three arguments.
            DealArguments(s);
            return s;
        }

        internal Campaign.Personality BentOf(PersuasionSession s)
        {
            // A party with no hero gets a throwaway hero whose id is built from the party id, so
            // PersonalityOf still has something to read.
            var hero = State.Heroes.Get(s.HeroId)
                ?? new Hero { Id = "party:" + s.PartyId };
            return Campaign.PersonalityOf(hero);
        }

        /// <summary>
        /// An unknown trait gives 0, which removes the trait term from the chance.
        /// </summary>
        private static int TraitValue(Campaign.Personality p, string trait) => trait switch
        {
            "honor" => p.Honor,
            "mercy" => p.Mercy,
            "valor" => p.Valor,
            "generosity" => p.Generosity,
            "calculating" => p.Calculating,
            _ => 0,
        };

        /// <summary>The base chance before the skill, the bent and the perk are added, in 0..1.</summary>
        internal double BaseChance(PersuasionSession s)
        {
            var hero = State.Heroes.Get(s.HeroId);
            switch (s.Goal)
            {
                case PersuasionGoal.RecruitClan:
                    var q = C.ClanAllegianceSystem.QuoteClanRecruitment(s.TargetId, true, 0);
                    // A house with holdings that would also start a war falls from 0.42 to 0.42 −
                    // 0.06 − 0.08 = 0.28.
                    return 0.42 - (q.HoldingIds.Count > 0 ? 0.06 : 0) - (q.StartsWar ? 0.08 : 0);
                case PersuasionGoal.Courtship:
                    return 0.45 + C.FeastCourtshipBonusFor(hero);
                case PersuasionGoal.FreePrisoner:
                {
                    var prisoner = State.Heroes.Get(s.TargetId);
                    // Freeing a clan leader costs 0.10 and pleading with an enemy lord costs 0.12,
                    // so both together give 0.38 − 0.22 = 0.16.
                    var lordClan = prisoner != null && State.Clans.Get(prisoner.ClanId)?.LeaderHeroId == prisoner.Id;
                    var enemyLord = hero != null && C.HeroIsEnemy(hero);
                    return 0.38 - (lordClan ? 0.10 : 0) - (enemyLord ? 0.12 : 0);
                }
                default:
                {
                    // better odds for the stronger side, which is the point of the option
                    var enc = State.Encounters.Get(s.EncounterId);
                    var player = enc?.PlayerSide ?? BattleSide.Defender;
                    // One minus the player's win estimate gives the enemy's chance. An enemy win
                    // chance of 0.8 gives 0.5 − 0.3 × 0.7 = 0.29; at 0.2 it gives 0.71. With no
                    // encounter the value is a neutral 0.5.
                    var win = enc == null ? 0.5 : 1 - AutoResolver.EstimateWinChance(C, enc, player, 7);
                    var party = State.Parties.Get(s.PartyId);
                    var bandit = State.Clans.Get(party?.ClanId ?? "")?.IsBandit == true;
                    return 0.5 - (win - 0.5) * 0.7 - (bandit ? 0.05 : 0); // bandits take nothing seriously
                }
            }
        }

        /// <summary>Relation of the clan of the person you are talking to towards your clan.</summary>
        internal int Relation(PersuasionSession s)
        {
            var hero = State.Heroes.Get(s.HeroId);
            // Zero when the hero is missing or clanless.
            return !string.IsNullOrEmpty(hero?.ClanId) ? C.ClanRelation(State.PlayerClanId, hero.ClanId) : 0;
        }

        internal void DealArguments(PersuasionSession s)
        {
            s.Arguments.Clear();
            var pool = Pool[s.Goal];
            // The seed mixes goal, hero, party, current minute and round. The same moment always
            // deals the same hand, and each round reshuffles because Argue increments Round first.
            var rng = new Random(Campaign.StableSeed("persuade:" + s.Goal + ":" + s.HeroId + ":" + s.PartyId
                + ":" + State.Clock.Minute.ToString(CultureInfo.InvariantCulture) + ":" + s.Round));
            // Shuffles by a random key and keeps three.
            var picked = pool.OrderBy(_ => rng.Next()).Take(3).ToList();
            var bent = BentOf(s);
            var talker = State.PlayerHero;
            // Relation adds relation/300, capped at ±0.25, so a relation of 60 gives +0.20 and 90
            // caps at +0.25. The ease setting adds freely, and the perk is clamped to 0..0.30.
            var baseChance = BaseChance(s) + Math.Max(-0.25, Math.Min(0.25, Relation(s) / 300.0))
                + C.Settings.PersuasionEase
                + Math.Max(0.0, Math.Min(0.30, C.PersonalPerk(State.PlayerHero, PerkEffect.Persuasion)));
            foreach (var (id, text, skill, trait, want) in picked)
            {
                var uses = s.Uses.TryGetValue(id, out var u) ? u : 0;
                // Skill adds skill/600 up to 0.35, so 120 skill gives +0.20. The trait adds 0.15 ×
                // trait × sign, and each earlier use of this argument subtracts 0.12. For example,
                // base 0.45 plus skill 120 is 0.65; a trait of 1 against sign −1 takes it to 0.50,
                // and one prior use to 0.38.
                var c = baseChance + Math.Min(0.35, (talker?.Skill(skill) ?? 0) / 600.0)
                    + 0.15 * TraitValue(bent, trait) * want - 0.12 * uses;
                // The clamp keeps every argument between 5% and 95%. At c = 0.5 the telling-point
                // chance is 0.10 and the blunder chance 0.15.
                c = Math.Max(0.05, Math.Min(0.95, c));
                s.Arguments.Add(new PersuasionArgument
                {
                    Id = id, Text = text, Skill = skill, Trait = trait, Bent = want, Chance = c,
                    CriticalChance = c * 0.2, BlunderChance = (1 - c) * 0.3
                });
            }
        }

        /// <summary>Put one argument and roll it. A roll near the bottom is a telling point; one near
        /// the top is a blunder.</summary>
        internal PersuasionOutcome Argue(PersuasionSession s, string argumentId)
        {
            if (s == null || s.Finished) return PersuasionOutcome.None;
            var arg = s.Arguments.FirstOrDefault(a => a.Id == argumentId);
            if (arg == null) return PersuasionOutcome.None;
            // Validity is checked before rolling. A talk that has lost its point closes without
            // consequences and consumes no round.
            if (StillValid(s) is var gone && gone.Length > 0)
            {
                s.History.Add(gone);
                Finish(s, false, false);
                return PersuasionOutcome.None;
            }
            var roll = State.Random.Get("conversations").NextDouble();
            // The roll splits into bands: below the critical chance is a telling point, below the
            // chance is a success, at or above 1 − blunder is a blunder, and anything else fails.
            // At c = 0.5 these bands are <0.10, <0.50, ≥0.85, and the rest.
            var outcome = roll < arg.CriticalChance ? PersuasionOutcome.CriticalSuccess
                : roll < arg.Chance ? PersuasionOutcome.Success
                : roll >= 1 - arg.BlunderChance ? PersuasionOutcome.CriticalFailure : PersuasionOutcome.Failure;
            s.Last = outcome;
            s.Round += 1;
            // This count drives the 0.12 repeat penalty on the next deal.
            s.Uses[arg.Id] = (s.Uses.TryGetValue(arg.Id, out var u) ? u : 0) + 1;
            var change = outcome switch
            {
                PersuasionOutcome.CriticalSuccess => 2, PersuasionOutcome.Success => 1,
                PersuasionOutcome.CriticalFailure => -1, _ => 0,
            };
            // Blunders cannot push progress below zero.
            s.Progress = Math.Max(0, s.Progress + change);
            s.History.Add(Campaign.SkillWord(arg.Skill) + ": " + OutcomeWord(outcome) + (change > 0 ? " (+" + change + ")" : change < 0 ? " (−1)" : ""));
            // Grants 6 skill experience per argument, or 9 when the argument gained progress.
            C.GrantSkillExperience(State.PlayerHero, arg.Skill, 6 * (change > 0 ? 1.5 : 1), true);
            // A blunder costs one point of clan relation, except when avoiding a fight or when the
            // hero belongs to the player's clan.
            if (outcome == PersuasionOutcome.CriticalFailure && s.Goal != PersuasionGoal.AvoidFight)
            {
                var hero = State.Heroes.Get(s.HeroId);
                if (hero?.ClanId?.Length > 0 && hero.ClanId != State.PlayerClanId) C.AdjustClanRelation(State.PlayerClanId, hero.ClanId, -1);
            }
            // The talk is won at Required. It is lost when no rounds remain or when the shortfall
            // exceeds twice the rounds left, since one round adds at most 2. Otherwise a fresh
            // hand is dealt.
            if (s.Progress >= s.Required) Finish(s, true); else if (s.Required - s.Progress > 2 * s.RoundsLeft || s.RoundsLeft == 0) Finish(s, false);
            else DealArguments(s);
            State.Touch();
            return outcome;
        }

        internal static string OutcomeWord(PersuasionOutcome o) => o switch
        {
            PersuasionOutcome.CriticalSuccess => "a telling point", PersuasionOutcome.Success => "well argued",
            PersuasionOutcome.CriticalFailure => "a blunder", _ => "not convinced"
        };

        /// <summary>"" while the talking still makes sense. The battle can end, the lord can die or be
        /// captured.</summary>
        private string StillValid(PersuasionSession s) => s.Goal switch
        {
            PersuasionGoal.RecruitClan => C.ClanAllegianceSystem.QuoteClanRecruitment(s.TargetId, true, 0).Reason,
            PersuasionGoal.FreePrisoner => State.Heroes.Get(s.HeroId) is var hero
                && hero != null && CaptivesToPlead(hero).Contains(State.Heroes.Get(s.TargetId))
                && !C.NamedCustodyReserved(State.Heroes.Get(s.TargetId)) ? ""
                : "There is nobody left to free.",
            PersuasionGoal.AvoidFight => (PendingEncounterStillTalkable(s)) ? "" : "The moment for talking has passed.",
            _ => "",
        };

        /// <summary>
        /// Talk stays possible only while the same encounter is still pending and awaiting a
        /// decision.
        /// </summary>
        private bool PendingEncounterStillTalkable(PersuasionSession s)
        {
            var enc = C.PendingPlayerEncounter;
            return enc != null && enc.Id == s.EncounterId && enc.Phase == EncounterPhase.AwaitingDecision;
        }

        /// <summary>Apply the outcome. With <c>consequences=false</c> the session is only closed,
        /// which is what happens when the talk has lost its point.</summary>
        internal void Finish(PersuasionSession s, bool won, bool consequences = true)
        {
            // Finish runs once; later calls do nothing.
            if (s == null || s.Finished) return;
            s.Finished = true;
            s.Won = won;
            var hero = State.Heroes.Get(s.HeroId);
            // The session is marked finished and Won is set even when consequences are skipped.
            if (!consequences) return;
            switch (s.Goal)
            {
                case PersuasionGoal.RecruitClan:
                    // A win marks the clan persuaded through today + 3; a loss bars recruiting
                    // that clan for ten days.
                    if (won) Persuaded[s.TargetId] = State.Clock.Day + 3;
                    else Barred[BarKey(s.Goal, s.TargetId)] = State.Clock.Day + 10;
                    State.AddLog(LogCategory.Politics, won
                        ? "You persuaded " + hero?.Name + " to consider joining your realm."
                        : hero?.Name + " would not be persuaded to join your realm.", s.HeroId);
                    break;
                case PersuasionGoal.Courtship:
                    // Courtship delegates the whole result to CourtshipSystem and keeps its
                    // message on the session.
                    s.Result = C.CourtshipSystem.CourtResult(s.HeroId, won).Message;
                    break;
                case PersuasionGoal.FreePrisoner:
                    var prisoner = State.Heroes.Get(s.TargetId);
                    // The release happens only if the prisoner is still captive when the talk
                    // ends.
                    if (won && prisoner != null && prisoner.State == HeroState.Captive)
                    {
                        OutcomeCommitter.ReleaseHero(C, prisoner, "freed at your request by " + (hero?.Name ?? "their captor"));
                        State.AddLog(LogCategory.Captivity, (hero?.Name) + " freed " + prisoner.Name + " at your request.", prisoner.Id, s.HeroId);
                    }
                    else if (!won) Barred[BarKey(s.Goal, s.TargetId)] = State.Clock.Day + 7;
                    break;
                default:
                    // A win lets the player leave the encounter. A loss bars only today, which
                    // within one encounter blocks a second attempt.
                    if (won) C.BarterSystem.LetPlayerGo(s.EncounterId, "talked their way past " + (State.Parties.Get(s.PartyId)?.Name ?? "the enemy"));
                    else Barred[BarKey(s.Goal, s.EncounterId)] = State.Clock.Day + 1;
                    break;
            }
            State.Touch();
        }
    }

    /// <summary>
    /// Carries success or failure with a message; a failure always needs a message, while a success
    /// may leave it empty.
    /// </summary>
    public sealed class CommandResult
    {
        public bool Ok;
        public string Message = "";

        public static CommandResult Success(string msg = "") => new CommandResult { Ok = true, Message = msg };

        public static CommandResult Fail(string msg) => new CommandResult { Ok = false, Message = msg };
    }

    /// <summary>
    /// Holds the choices offered for an encounter, with counts, a win estimate, and texts for when
    /// fighting or leaving is refused.
    /// </summary>
    public sealed class EncounterOptions
    {
        public bool CanFight;
        public bool CanSimulate;
        public bool CanLeave;
        public bool CanSacrifice;
        public bool CanSurrender;
        public int SacrificeCount;
        public double WinEstimate;
        public int FriendlyTroops;
        public int EnemyEstimate;
        public string FightReason = "";
        public string LeaveReason = "";
    }

    /// <summary>
    /// Gathers an encounter's battle set-up: the manifest, the budget and per-side allowances, the
    /// map, per-side shares, and the initial picks.
    /// </summary>
    public sealed class BattlePlan
    {
        public Encounter Encounter;
        public BattleManifest Manifest;
        public int Budget;
        public BattleSide PlayerSide;
        public int PlayerSideAllowance;
        public int EnemySideAllowance;
        public BattleMapDef Map;
        public bool MapIsStandIn;
        public ReinforcementConfig Config;
        public Dictionary<string, int> PlayerSideShares = new Dictionary<string, int>();
        public Dictionary<string, int> EnemySideShares = new Dictionary<string, int>();
        public List<int> SuggestedInitial = new List<int>();
        public List<int> EnemyInitial = new List<int>();

        /// <summary>
        /// Counts manifest entries on one side.
        /// </summary>
        public int Eligible(BattleSide side) => Manifest.OnSide(side).Count();

        /// <summary>
        /// Reserves are the eligible count minus the initial picks, so 12 eligible with 8 picked
        /// leaves 4.
        /// </summary>
        public int Reserves(BattleSide side, IEnumerable<int> initial) => Eligible(side) - initial.Count();
    }
}
