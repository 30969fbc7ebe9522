/*
 * Runs multi-turn conversations with heroes, with townsfolk and with the leader of a party met on
 * the road. Each Start method builds a Conversation with a seed from StableSeed, adds a greeting
 * line and fills its options; ChooseConversationOption then counts the turn, clears the last
 * answer and routes the option to an open persuasion, an open barter, the encounter, the deal
 * handlers, the hero answers or the town answers, in that order. Most answer methods add lines and
 * rebuild the options unless the conversation has ended. Persuasion and barter sessions hang on
 * the Conversation itself and are cleared when decided, after which RebuildOptions restores the
 * ordinary options. Lines come from TalkRandom, so they repeat for the same seed, turn and topic;
 * relation and skill rolls come from the campaign's own random source instead.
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
    /// <summary>
    /// Conversations that unfold across several exchanges: with heroes, with ordinary folk in
    /// a settlement, and with whoever has stopped you (or been stopped by you) on the road.
    ///
    /// A conversation is a sequence of *turns*. On each turn the player chooses a response
    /// from the options on offer; the other party answers, and the options change to match the
    /// topic and what has just been said. Some options appear only when they apply, and an
    /// option that cannot be taken carries the reason why.
    ///
    /// Persuasion and barter live *inside* this system rather than replacing it. Choosing to
    /// argue or to bargain opens a debate or a barter within the same conversation, and once
    /// it is decided the talk returns to the ordinary options, or ends.
    ///
    /// Lines are picked from a random source seeded by the conversation, its turn and the
    /// option chosen, so the same choice on the same turn gives the same answer.
    /// </summary>
    internal sealed class ConversationsSystem
    {
        /// <summary>
        /// The owning campaign. Queries and commands such as gifts, sparring, bribes, recruitment
        /// and the persuasion and barter sessions go through it, while raw data is read through
        /// State.
        /// </summary>
        private readonly Campaign C;
        internal ConversationsSystem(Campaign host) => C = host;

        /// <summary>
        /// Evaluated on every access, so the system reads whatever state object the host holds at
        /// that moment rather than a copy taken at construction.
        /// </summary>
        private CampaignState State => C.State;

        // ==============================================================
        //  Personality
        //
        //  People do not all answer what they are asked the same way. Two lords in the same
        //  situation will say different things.
        //
        //  A person's personality here is a small set of *traits*, each on a simple scale from
        //  one pole to the other (honourable ↔ devious, merciful ↔ ruthless, valiant ↔ cautious,
        //  generous ↔ grasping, calculating ↔ impulsive). The numbers are not new state: a
        //  character's personality is *derived* from their identity, so every character has
        //  one and it never changes.
        //
        //  Here it shapes how a character speaks: their greeting, what they say about
        //  themselves, how they take a gift and how they pass on news. It is exposed rather
        //  than buried in the conversation so that other systems can read the same traits.
        // ==============================================================

        /// <summary>
        /// A value from -1 to 1 on each scale, drawn from a hash of the character's id.
        /// </summary>
        public static Campaign.Personality PersonalityOf(Hero h)
        {
            // The id is hashed with a fixed prefix, so a character gets the same traits in every
            // session and on every call. A null hero concatenates to just the prefix, so every
            // null hero shares one personality.
            ulong x = StableHash.Fnv1a64("personality:" + h?.Id);
            // The trait is the residue modulo 5 of the hash shifted right by the given amount: 4
            // gives 1, 0 gives -1, 1 and 2 give 0, and 3 gives 1 or 0 depending on the bit three
            // places above the shift. So with a residue of 3 and that bit set the trait is 1; with
            // the bit clear it is 0. Only -1, 0 and 1 are ever returned.
            int Trait(int shift) { int t = (int)((x >> shift) % 5); return t == 4 ? 1 : t == 0 ? -1 : t == 3 ? (int)((x >> (shift + 3)) & 1) : 0; }
            // Each trait reads the same 64-bit hash at a shift eight bits further along, so all
            // five are fixed by one hash value.
            return new Campaign.Personality { Honor = Trait(0), Mercy = Trait(8), Valor = Trait(16), Generosity = Trait(24), Calculating = Trait(32) };
        }

        /// <summary>A short phrase describing how a personality comes across ("honest and daring").</summary>
        public static string DescribePersonality(Hero h)
        {
            // Only non-zero traits contribute words, listed in the fixed order honour, mercy,
            // valour, generosity, calculation. Honor 1 and Valor 1 give "honest and daring";
            // adding Mercy -1 gives "honest, cruel and daring". All zero gives "", which HeroAbout
            // treats as nothing to say.
            Campaign.Personality p = PersonalityOf(h);
            List<string> traits = new List<string>();
            if (p.Honor != 0) traits.Add(p.Honor > 0 ? "honest" : "devious");
            if (p.Mercy != 0) traits.Add(p.Mercy > 0 ? "merciful" : "cruel");
            if (p.Valor != 0) traits.Add(p.Valor > 0 ? "daring" : "cautious");
            if (p.Generosity != 0) traits.Add(p.Generosity > 0 ? "generous" : "closefisted");
            if (p.Calculating != 0) traits.Add(p.Calculating > 0 ? "calculating" : "impulsive");
            if (traits.Count == 0) return "";
            if (traits.Count == 1) return traits[0];
            return string.Join(", ", traits.Take(traits.Count - 1)) + " and " + traits[traits.Count - 1];
        }

        // ==============================================================
        //  Starting a conversation
        // ==============================================================

        /// <summary>
        /// Why <see cref="StartConversation"/> would refuse <paramref name="heroId"/>, or "" if
        /// it would open. Exposed because "you can't talk to them" deserves to be explained
        /// rather than simply not offered.
        /// </summary>
        public string TalkReason(string heroId)
        {
            // The checks run in order and the first failing one supplies the reason, so a dead
            // hero is reported as dead even while an heir is being chosen, and the heir check
            // comes before anything about the player hero.
            Hero h = State.Heroes.Get(heroId);
            if (h == null || h.IsPlayer) return "There is nobody to talk to.";
            if (h.State == HeroState.Dead) return h.Name + " is dead.";
            if (C.AwaitingHeir) return "Choose your heir first.";
            Hero me = State.PlayerHero;
            if (me == null || me.State != HeroState.Active) return "You're not free to talk.";

            // Someone in a party other than yours can be hailed whenever that party can be met.
            Party theyAre = h.State == HeroState.Active ? C.PartyOfHero(h.Id) : null;
            // MeetPartyReason returns "" when the party can be met. This check comes before the
            // clan checks, so a hero leading any party other than the player's can be hailed
            // whenever that party can be met, whoever's clan they belong to.
            if (theyAre != null && theyAre.Id != State.PlayerPartyId && C.MeetPartyReason(theyAre.Id).Length == 0)
                return "";
            // The length test stops two clanless heroes from being treated as clanmates, since an
            // empty clan id would otherwise match an empty player clan id.
            if (h.ClanId == State.PlayerClanId && h.ClanId.Length > 0)
            {
                // with you?
                if (h.State == HeroState.Active && h.PartyId == State.PlayerPartyId) return "";
                // holding the same place
                Settlement here = C.CurrentSettlement();
                // A clan member counts as present only when they are free, belong to no party, and
                // sit in the very settlement the player is in now.
                if (here != null && h.State == HeroState.Active && string.IsNullOrEmpty(h.PartyId) && h.SettlementId == here.Id)
                    return "";
                return h.Name + " is not with you.";
            }
            // A companion on offer can be spoken to.
            if (C.AvailableCompanions().Any(x => x.Id == h.Id)) return "";
            // a lord in the keep here?
            if (C.NoblesHere().Any(x => x.Id == h.Id))
            {
                // Nobles present in the settlement can be met only with keep access to the meeting
                // place; otherwise the reason names the two ways in.
                if (!C.HasKeepAccess(C.MeetingPlace()))
                    return "You need to get into the keep to meet " + h.Name
                         + ": bribe the guards, or come as a member of the realm.";
                return "";
            }
            // Reached by anyone who is in no meetable party, not in the player's clan, not a
            // companion on offer and not among the nobles here.
            return h.Name + " is not here.";
        }

        public Conversation StartConversation(string heroId)
        {
            // A refusal normally yields null, with one exception: a noble who is here, behind a
            // keep the player cannot enter, gets the door guard instead of nothing.
            if (TalkReason(heroId).Length > 0)
            {
                // A lord in a keep you may not enter: the guard at the door answers instead.
                Hero knocked = State.Heroes.Get(heroId);
                // All three conditions must hold, so refusals for other reasons, such as death or
                // a missing heir, never produce the guard.
                if (knocked != null && C.NoblesHere().Any(x => x.Id == knocked.Id)
                    && Campaign.HasKeep(C.MeetingPlace()) && !C.HasKeepAccess(C.MeetingPlace()))
                {
                    // The settlement id is hashed into the person number, so each settlement has
                    // one door guard whose lines stay the same for the whole day; the day is mixed
                    // in by StartTownConversation.
                    Conversation door = StartTownConversation("visit.guard",
                        StableSeed("keepguard:" + C.MeetingPlace().Id));
                    // The town greeting built by StartTownConversation is thrown away and replaced
                    // with the guard blocking the way to the named noble.
                    door.Lines.Clear();
                    door.Lines.Add("A guard steps in front of you before you can reach "
                                   + knocked.Name + ". \"The keep is not open to strangers.\"");
                    // Reset to root and rebuilt so the ordinary guard options appear, including
                    // the keep bribe whenever the place has a keep and the player lacks access.
                    // The HeroId stays empty, so later choices go to the town answers.
                    door.Topic = "root";
                    BuildTownOptions(door);
                    return door;
                }
                // Callers must handle null as "no conversation opened"; TalkReason gives the text
                // to show.
                return null;
            }
            Hero h = State.Heroes.Get(heroId);
            // The seed combines the hero id and the current day, so talking to the same hero twice
            // on one day replays the same lines for the same options on the same turns, while a
            // new day gives new lines.
            Conversation c = new Conversation
            {
                HeroId = h.Id, Name = h.Name, Title = HeroTitle(h),
                SettlementId = C.CurrentSettlement()?.Id ?? "",
                Seed = StableSeed("talk:" + h.Id + ":" + State.Clock.Day.ToString(CultureInfo.InvariantCulture)),
            };

            // Remember them the first time you meet someone (ever)
            bool first = !State.MetHeroes.Contains(h.Id) && h.ClanId != State.PlayerClanId;
            // Add reports whether the hero was new, so State.Touch runs only when the met set
            // actually changed. First is computed before the add, from the set as it was.
            if (State.MetHeroes.Add(h.Id)) State.Touch();

            // The greeting needs the first flag to add the self-introduction; the options are
            // built afterwards from the conversation's current topic.
            c.Lines.Add(HeroGreeting(h, first, c));
            BuildHeroOptions(c);
            return c;
        }

        /// <summary>A conversation not with a hero but with ordinary folk in a settlement.</summary>
        public Conversation StartTownConversation(string role, int person)
        {
            // May be null when the player is in no settlement; every use below guards against
            // that.
            Settlement s = C.CurrentSettlement();
            // A null role becomes the ordinary folk role, but the seed string uses the role
            // exactly as passed, so null and "" seed alike. The person number and the day vary the
            // lines between people and days.
            Conversation c = new Conversation
            {
                Role = role ?? "visit.folk",
                SettlementId = s?.Id ?? "",
                Seed = StableSeed("town:" + role + ":" + person.ToString(CultureInfo.InvariantCulture)
                                  + ":" + State.Clock.Day.ToString(CultureInfo.InvariantCulture)),
            };
            // Name and title are filled after the initializer because TownRoleName needs the
            // normalized role.
            c.Name = TownRoleName(c.Role, s);
            c.Title = s == null ? "" : s.Name;
            // Greeting first, then options, which depend on the role and on the current topic.
            c.Lines.Add(TownGreeting(c, s));
            BuildTownOptions(c);
            return c;
        }

        /// <summary>
        /// Takes the player's choice of <paramref name="optionId"/> and plays out the turn:
        /// a debate or a barter in progress gets it first, then the encounter, a deal with
        /// the hero, the hero's own answers, or the townsfolk.
        /// </summary>
        public void ChooseConversationOption(Conversation c, string optionId)
        {
            // Ended conversations and ids that match no current option are ignored without
            // touching the turn, so a stale or repeated click does nothing.
            if (c == null || c.Ended) return;
            ConversationOption chosen = c.Options.FirstOrDefault(o => o.Id == optionId);
            // An option carrying a reason is shown but cannot be taken; selecting it is ignored
            // here.
            if (chosen == null || !chosen.Enabled) return;
            // The turn is counted before any answer is drawn, so TalkRandom gives each turn its
            // own lines even when the same option is picked again.
            c.Turn++;
            c.PlayerLine = chosen.Text;
            // The previous answer and note are cleared so each answer method starts from empty and
            // only adds.
            c.Lines.Clear();
            c.Note = "";
            // An open debate takes every choice until it is finished, so no ordinary answer runs
            // in between.
            if (c.Persuasion != null && !c.Persuasion.Finished) { AnswerPersuasion(c, optionId); return; }
            // While a barter is open only "bye" acts here: it blanks the barter's result and
            // closes it. Any other id returns after the turn has been counted and the lines
            // cleared.
            if (c.Barter != null)
            {
                if (optionId == "bye")
                {
                    c.Barter.Result = "";
                    CloseBarter(c);
                }
                return;
            }
            // Encounter talks never reach the deal or hero answers, even when their party has a
            // leader hero.
            if (c.EncounterId.Length > 0) { AnswerEncounter(c, optionId); return; }
            // AnswerDeal returns true only for the deal and persuasion ids, so every other id
            // falls through to the hero's own answers.
            if (c.HeroId.Length > 0 && AnswerDeal(c, optionId)) return;
            if (c.HeroId.Length > 0) AnswerHero(c, optionId);
            else AnswerTown(c, optionId);
        }

        // ==============================================================
        //  Helpers
        // ==============================================================

        internal string HeroTitle(Hero h)
        {
            // Checks run in order: the player's clan first (family or companion), then wandering
            // companions, then clan leaders, then any other noble. A clan leader of a kingdom
            // reads as "Head of X · Kingdom".
            Clan clan = State.Clans.Get(h.ClanId);
            if (h.ClanId == State.PlayerClanId) return h.IsFamily ? "Your family" : "Your companion";
            if (h.Occupation == HeroOccupation.Companion) return "Wanderer";
            Kingdom kingdom = clan == null ? null : State.Kingdoms.Get(clan.KingdomId);
            string title = clan != null && clan.LeaderHeroId == h.Id
                ? "Head of " + clan.Name
                : Families.Noun(h.Sex, "Lord", "Lady", "Noble") + " of " + (clan?.Name ?? "no clan");
            // The kingdom is appended only when the clan exists and its kingdom id resolves.
            return title + (kingdom != null ? " · " + kingdom.Name : "");
        }

        /// <summary>
        /// The first space-separated word of the name; a null hero or null name gives "".
        /// </summary>
        internal static string First(Hero h) => (h?.Name ?? "").Split(' ')[0];

        internal string TimeGreeting()
        {
            // Only the phases Dawn, Dusk and Night have their own greetings; every other phase
            // says "Good day".
            switch (DayNight.Phase(State.Clock.Minute))
            {
                case "Dawn":  return "Good morning";
                case "Dusk":  return "Good evening";
                case "Night": return "You keep late hours";
                default:      return "Good day";
            }
        }

        /// <summary>
        /// Members of the player's own clan always count as 100, above every threshold used in the
        /// greetings and roll formulas here.
        /// </summary>
        internal int HeroRelation(Hero h)
            => h.ClanId == State.PlayerClanId ? 100 : C.ClanRelation(State.PlayerClanId, h.ClanId);

        /// <summary>
        /// Own-clan heroes are never enemies, whatever the hostility records say.
        /// </summary>
        internal bool HeroIsEnemy(Hero h)
            => h.ClanId != State.PlayerClanId && State.AreHostile(State.PlayerClan, State.Clans.Get(h.ClanId));

        /// <summary>
        /// Every option is equally likely. Each call advances the generator, so the order of Pick
        /// calls on one Random decides which line each receives.
        /// </summary>
        internal static T Pick<T>(Random r, params T[] options) => options[r.Next(options.Length)];

        /// <summary>
        /// Masking to the low 31 bits makes the cast to int never negative.
        /// </summary>
        internal static int StableSeed(string key) => (int)(StableHash.Fnv1a64(key) & 0x7FFFFFFFUL);

        /// <summary>
        /// The conversation seed is XORed with a hash of the topic and turn. The same conversation,
        /// topic and turn always give the same sequence; greetings use "greet", answers use the
        /// option id.
        /// </summary>
        internal Random TalkRandom(Conversation c, string topic)
            => new Random(c.Seed ^ StableSeed(topic + ":" + c.Turn.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Only the first character changes; null and "" come back unchanged.
        /// </summary>
        internal static string Cap(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        internal static string Uncap(string s)
            => string.IsNullOrEmpty(s) || s.StartsWith("I ", StringComparison.Ordinal) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        /// <summary>Lowers the first letter of a piece of news that reads on after a lead-in.</summary>
        internal static string LowerLead(string news)
        {
            // Only news beginning with one of these four words is lowered, so "There is a
            // tournament…" reads "They say there is a tournament…", while news that opens with a
            // kingdom or town name keeps its capital.
            foreach (string lead in new[] { "There ", "Nobody's ", "An ", "Folk " })
                if (news.StartsWith(lead, StringComparison.Ordinal))
                    return char.ToLowerInvariant(news[0]) + news.Substring(1);
            return news;
        }

        /// <summary>
        /// Underscores become spaces and everything is lower-cased; null or empty gives "".
        /// </summary>
        internal static string SkillWord(string id)
            => string.IsNullOrEmpty(id) ? "" : id.Replace('_', ' ').ToLowerInvariant();

        /// <summary>
        /// Two items join with " and "; three give "a, b and c"; none gives "".
        /// </summary>
        internal static string JoinAnd(List<string> items)
        {
            if (items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
        }

        /// <summary>The name of a kingdom or clan to speak of, or "" for the fallen and for bandits.</summary>
        internal string TalkFactionName(string id)
        {
            // Kingdoms are looked up first, so an id found as a kingdom is never looked up as a
            // clan. Unknown ids give "", and callers drop empty names.
            Kingdom kingdom = State.Kingdoms.Get(id);
            if (kingdom != null) return kingdom.IsEliminated ? "" : kingdom.Name;
            Clan clan = State.Clans.Get(id);
            return clan != null && !clan.IsBandit ? clan.Name : "";
        }

        // ==============================================================
        //  Talking to heroes
        // ==============================================================

        internal string HeroGreeting(Hero h, bool first, Conversation c)
        {
            // All picks in the greeting share one Random on the "greet" topic, so which lines come
            // out depends on how many picks the branches before them made.
            Random r = TalkRandom(c, "greet");
            Hero me = State.PlayerHero;
            string myName = First(me);
            string hello = TimeGreeting();
            Campaign.Personality p = PersonalityOf(h);
            Clan clan = State.Clans.Get(h.ClanId);

            // The player's own clan is handled first and returns in every case: spouse, then the
            // player's children, then other family, then companions graded by approval.
            if (h.ClanId == State.PlayerClanId)
            {
                // Spouse is tested in both directions, so a marriage recorded on either hero
                // counts.
                if (h.SpouseId == me.Id || me.SpouseId == h.Id)
                    return Pick(r, "There you are, " + myName + ". I was beginning to worry.",
                                   hello + ", my love. What's on your mind?",
                                   "Ah, " + myName + ". Sit with me a moment.");
                if (h.FatherId == me.Id || h.MotherId == me.Id)
                    return Pick(r, hello + ", " + Families.Noun(me.Sex, "father", "mother", "parent") + ".",
                                   "You wanted to see me?", "Is something the matter?");
                if (h.IsFamily)
                    return Pick(r, hello + ", " + myName + ".", "What is it, " + myName + "?");
                // Approval 40 or more gives the warm lines, -40 or less the curt ones; values
                // between get the plain ones.
                int approval = C.Approval(h);
                if (approval >= 40)
                    return Pick(r, hello + ", captain! Good to see you.", "Captain! What can I do for you?", "At your side as always, captain.");
                if (approval <= -40)
                    return Pick(r, "Captain.", "What now?", "Yes, captain?");
                return Pick(r, hello + ", captain.", "Captain. What do you need?", "Captain! Something on your mind?");
            }
            // Non-clan companions; on a first meeting they name themselves and append their
            // description when it has any visible text.
            if (h.Occupation == HeroOccupation.Companion)
            {
                if (first)
                    return Pick(r, "Looking for a sword arm? The name's " + h.Name + ".",
                                   hello + ". I'm " + h.Name + ". You have the look of someone who is hiring.",
                                   h.Name + ", at your service. For the right price.")
                           + (string.IsNullOrWhiteSpace(h.Description) ? "" : " " + h.Description);
                return Pick(r, hello + ". Still thinking it over?", "Back again? My offer stands.", "Ah, it's you. Buy me a drink and we'll talk.");
            }
            // Enemies get a war line and, when MemoryRemark returns something, that remark; they
            // never get the intro or renown remark below.
            if (HeroIsEnemy(h))
            {
                string warLine = Pick(r, "We are at war, " + me.Name + ". Say what you must and be gone.",
                                         "Bold of you to come to me, with our realms at war.",
                                         "Speak quickly. I do not chat with my enemies.");
                string memory = C.MemoryRemark(h, r);
                return memory.Length > 0 ? warLine + " " + memory : warLine;
            }

            // Relation bands: -30 or lower is cold; -29 to -11 short; -10 to 10 neutral; 11 to 40
            // warm; above 40 friendly. A relation of 25 therefore draws from the "Good to see you"
            // lines.
            int relation = HeroRelation(h);
            string line;
            if (relation <= -30)
                line = Pick(r, "Oh. It's you.", "What do you want, " + me.Name + "?", "I have little time for you.");
            else if (relation < -10)
                line = Pick(r, myName + ".", hello + ". What brings you to me?", "Yes? Be brief.");
            else if (relation <= 10)
                line = Pick(r, hello + ", " + me.Name + ". What can I do for you?", hello + ". Have we business?", "Well met, " + me.Name + ".");
            else if (relation <= 40)
                line = Pick(r, hello + ", " + myName + "! Good to see you.", "Ah, " + myName + ". Always a pleasure.", "Welcome, " + myName + ". Come in.");
            else
                line = Pick(r, myName + ", my friend! Come, sit with me a while.",
                               "There's a face I'm glad to see. " + hello + ", " + myName + "!",
                               "My friend! What news do you bring?");

            // On a first meeting the hero introduces name, clan and kingdom, plus at most one
            // personality remark: Honor in either direction wins, then positive Valor, then
            // positive Calculating.
            if (first)
            {
                Kingdom kingdom = clan == null ? null : State.Kingdoms.Get(clan.KingdomId);
                string intro = " I am " + h.Name + " of " + (clan?.Name ?? "no clan")
                             + (kingdom != null ? ", sworn to " + kingdom.Name + "." : ".");
                if (p.Honor > 0) intro += " I speak plainly, and I hope you will too.";
                else if (p.Honor < 0) intro += " I have heard a great deal about you. Some of it may even be true.";
                else if (p.Valor > 0) intro += " I hope you are as bold as they say.";
                else if (p.Calculating > 0) intro += " I like to know who I am dealing with.";
                line += intro;
            }

            // A memory remark is used on a roll of 0 to 6 out of 10. When there is no remark, or
            // the roll fails, the renown remark is tried on a first meeting or one time in four.
            // The memory roll is drawn only when a remark exists, so that choice shifts every
            // later draw from this Random.
            string remark = C.MemoryRemark(h, r);
            if (remark.Length > 0 && r.Next(10) < 7)
                line += " " + remark;
            else if (first || r.Next(4) == 0)
            {
                string renown = C.RenownRemark(r);
                if (renown.Length > 0) line += " " + renown;
            }
            return line;
        }

        internal void BuildHeroOptions(Conversation c)
        {
            // Options are rebuilt from scratch on every turn; a missing or dead hero ends the
            // conversation instead.
            c.Options.Clear();
            Hero h = State.Heroes.Get(c.HeroId);
            if (h == null || h.State == HeroState.Dead) { c.Ended = true; return; }

            // Quest topics carry the quest key after the six-character prefix. If the quest
            // builder sets the topic back to root, the root options are added after whatever it
            // has already put in.
            if (c.Topic.StartsWith("quest:", StringComparison.Ordinal))
            {
                C.BuildQuestTalkOptions(c, c.Topic.Substring(6));
                if (c.Topic != "root") return;
            }
            // The "us" topic is a sub-menu returned to by think, gift, spar and lesson; each
            // action carries its own reason from the campaign when it cannot be taken.
            if (c.Topic == "us")
            {
                c.Options.Add(new ConversationOption { Id = "think", Text = "What do you think of me?" });
                c.Options.Add(new ConversationOption { Id = "gift", Text = "Please accept a gift. (" + C.GiftCost(h).ToString("N0") + " denars)",
                                                       Reason = C.GiftReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "spar", Text = "Shall we spar? A friendly bout.", Reason = C.SparReason(h.Id) });
                // When the hero has no skill to teach, the option is still offered, with generic
                // wording.
                string skill = C.LessonSkill(h);
                c.Options.Add(new ConversationOption { Id = "lesson",
                    Text = skill.Length > 0 ? "Would you teach me something of " + SkillWord(skill) + "?" : "Would you teach me something?",
                    Reason = C.LessonReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "favour", Text = "I have a favour to ask.", Reason = C.FavourReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "back", Text = "Never mind." });
                return;
            }
            // The favour sub-menu; every favour answer sends the talk back to root.
            if (c.Topic == "favour")
            {
                c.Options.Add(new ConversationOption { Id = "favour:troops", Text = "Could you spare a few soldiers? (" + C.FavourTroopCount(h) + ")",
                                                       Reason = C.FavourTroopsReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "favour:purse", Text = "Could your house lend me a purse? (" + C.FavourPurse(h).ToString("N0") + " denars)",
                                                       Reason = C.FavourPurseReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "favour:word", Text = "Would you speak well of me at court?", Reason = C.FavourWordReason(h.Id) });
                c.Options.Add(new ConversationOption { Id = "back", Text = "Never mind." });
                return;
            }
            // One option per candidate, with the hero id after "where:", which AnswerHero splits
            // off again.
            if (c.Topic == "where")
            {
                foreach (Hero other in WhereaboutsCandidates(h))
                    c.Options.Add(new ConversationOption { Id = "where:" + other.Id, Text = "Where is " + other.Name + "?" });
                c.Options.Add(new ConversationOption { Id = "back", Text = "Never mind." });
                return;
            }

            // The length test again keeps two clanless heroes from counting as one clan.
            bool ownClan = h.ClanId == State.PlayerClanId && h.ClanId.Length > 0;
            bool wanderer = !ownClan && h.Occupation == HeroOccupation.Companion;
            if (ownClan)
            {
                c.Options.Add(new ConversationOption { Id = "health", Text = "How are you holding up?" });
                // Asking about the company is offered only to clan members riding in the player's
                // party.
                if (h.PartyId == State.PlayerPartyId)
                    c.Options.Add(new ConversationOption { Id = "company", Text = "What do you make of our company?" });
                c.Options.Add(new ConversationOption { Id = "news", Text = "Heard any news?" });
                // Only companions the player owns who are not family get the opinion, wants and
                // gift options.
                if (C.IsOwnedCompanion(h) && !h.IsFamily)
                {
                    c.Options.Add(new ConversationOption { Id = "opinion", Text = "What do you think of how I lead?" });
                    c.Options.Add(new ConversationOption { Id = "wants", Text = "Is there anything you need?" });
                    c.Options.Add(new ConversationOption { Id = "cgift", Text = "Here, something for your trouble. (100 denars)",
                                                           Reason = C.CompanionGiftReason(h.Id) });
                }
            }
            else if (wanderer)
            {
                c.Options.Add(new ConversationOption { Id = "about", Text = "Tell me about yourself." });
                c.Options.Add(new ConversationOption { Id = "news", Text = "Heard any news?" });
                // The hire option is always listed; when recruitment is not possible it carries
                // the reason.
                string hireWhy = C.CompanionRecruitmentReason(h.Id);
                c.Options.Add(new ConversationOption { Id = "hire",
                    Text = "Join my company. (" + h.HireCost.ToString("N0") + " denars, " + h.DailyWage + " a day)",
                    Reason = hireWhy });
            }
            else
            {
                string smallTalkWhy = "";
                // Small talk is refused to enemies, and to anyone already chatted with on the
                // current day, as recorded in SmallTalkDay by the smalltalk answer.
                if (HeroIsEnemy(h))
                    smallTalkWhy = First(h) + " has no wish to pass the time with an enemy.";
                else if (State.Conversations != null && State.Conversations.SmallTalkDay.TryGetValue(h.Id, out long talkedOn) && talkedOn == State.Clock.Day)
                    smallTalkWhy = "You have already passed the time with " + First(h) + " today.";
                c.Options.Add(new ConversationOption { Id = "smalltalk", Text = "How do you fare these days?", Reason = smallTalkWhy });
                c.Options.Add(new ConversationOption { Id = "news", Text = "What news is there?" });
                c.Options.Add(new ConversationOption { Id = "about", Text = "Tell me about yourself." });
                // "Where is someone" appears only when at least one candidate survives the
                // filters.
                if (WhereaboutsCandidates(h).Count > 0)
                    c.Options.Add(new ConversationOption { Id = "where", Text = "Do you know where someone is?" });
                Settlement here = C.CurrentSettlement();
                // Offered only in a settlement with a keep owned by this hero's clan, and never by
                // an enemy.
                if (here != null && Campaign.HasKeep(here) && here.OwnerClanId == h.ClanId && !HeroIsEnemy(h))
                    c.Options.Add(new ConversationOption { Id = "fief", Text = "How fares " + here.Name + "?" });
                // Lords get, in order, quest options, the "us" topic unless hostile, deal options,
                // then courtship or proposal.
                if (h.Occupation == HeroOccupation.Lord)
                    C.AddQuestTalkOptions(c, h);
                if (h.Occupation == HeroOccupation.Lord && !HeroIsEnemy(h))
                    c.Options.Add(new ConversationOption { Id = "us", Text = "Let us talk about the two of us…" });
                if (h.Occupation == HeroOccupation.Lord)
                    AddDealOptions(c, h);
                Hero me = State.PlayerHero;
                // Courtship is offered only when MarriageReason has nothing against the match; a
                // won courtship swaps "court" for "propose", priced by MarriageGiftFor.
                if (h.Occupation == HeroOccupation.Lord && C.MarriageReason(me, h).Length == 0)
                {
                    CourtshipState courtship = C.CourtshipOf(h.Id);
                    if (courtship != null && courtship.Won)
                        c.Options.Add(new ConversationOption { Id = "propose",
                            Text = "Will you marry me? (a gift of " + C.MarriageGiftFor(h).ToString("N0") + " denars to "
                                 + (State.Clans.Get(h.ClanId)?.Name ?? "their clan") + ")",
                            Reason = C.ProposeReason(h.Id) });
                    else
                        c.Options.Add(new ConversationOption { Id = "court", Text = "I would like to get to know you better. (Persuade)",
                                                               Reason = C.CourtReason(h.Id) });
                }
            }
            // Farewell is always the last option, whatever the topic of the turn, except for the
            // sub-menus that returned early above.
            c.Options.Add(new ConversationOption { Id = "bye", Text = Pick(TalkRandom(c, "bye"), "Farewell.", "I must be going.", "Until next time.") });
        }

        /// <summary>
        /// The people a hero can be asked after: their spouse, their clan's head, their realm's
        /// ruler, those the player is courting and other lords of their clan — at most six.
        /// </summary>
        internal List<Hero> WhereaboutsCandidates(Hero h)
        {
            // Filled in priority order: spouse, clan head, realm ruler, heroes the player is
            // courting, then the clan's lords in ordinal id order.
            List<Hero> list = new List<Hero>();
            void Consider(Hero x)
            {
                // Skips nulls, the player, the hero being asked, the dead, the not yet grown and
                // anyone already in the list.
                if (x != null && !x.IsPlayer && x.Id != h.Id && x.State != HeroState.Dead && C.IsGrown(x) && !list.Contains(x))
                    list.Add(x);
            }
            Consider(C.SpouseOf(h));
            Clan clan = State.Clans.Get(h.ClanId);
            // The clan head may be the hero asked; Consider then drops them.
            if (clan != null) Consider(State.Heroes.Get(clan.LeaderHeroId));
            Kingdom kingdom = clan == null ? null : State.Kingdoms.Get(clan.KingdomId);
            Clan rulers = kingdom == null ? null : State.Clans.Get(kingdom.RulerClanId);
            // The ruler is the leader of the kingdom's ruling clan, not the kingdom itself.
            if (rulers != null) Consider(State.Heroes.Get(rulers.LeaderHeroId));
            // Courtships are not capped, so the list can exceed six before the lords are
            // considered; the final Take trims it back.
            foreach (CourtshipState courtship in C.PlayerCourtships())
                Consider(State.Heroes.Get(courtship.HeroId));
            if (clan != null)
            {
                foreach (Hero lord in State.Heroes.Where(x => x.ClanId == clan.Id && x.Occupation == HeroOccupation.Lord)
                                                   .OrderBy(x => x.Id, StringComparer.Ordinal))
                {
                    // Stops adding lords once six candidates are held; with eight lords in the
                    // clan and two earlier entries, only four are considered.
                    if (list.Count >= 6) break;
                    Consider(lord);
                }
            }
            // The overall cap of six, applied after every source has been considered.
            return list.Take(6).ToList();
        }

        internal void AnswerHero(Conversation c, string id)
        {
            // The hero is read back from state on each answer; the Random is seeded by the option
            // id, so different options on the same turn draw different lines.
            Hero h = State.Heroes.Get(c.HeroId);
            Hero me = State.PlayerHero;
            Random r = TalkRandom(c, id);
            Campaign.Personality p = PersonalityOf(h);
            // Quest talk gets first refusal of every id; when it handles the id, options are
            // rebuilt unless it ended the conversation.
            if (C.AnswerQuestTalk(c, h, id))
            {
                if (!c.Ended) BuildHeroOptions(c);
                return;
            }
            // All "where:<id>" options fall into one case; the rest switch on the id as is.
            switch (id.StartsWith("where:", StringComparison.Ordinal) ? "where:" : id)
            {
                case "bye":
                    // Clanmates, enemies and everyone else part with different lines; the
                    // conversation ends and no options are rebuilt.
                    c.Lines.Add(h.ClanId == State.PlayerClanId ? Pick(r, "Of course.", "I'll be around.", "Call if you need me.")
                              : HeroIsEnemy(h) ? "Go, then."
                              : Pick(r, "Farewell, " + First(me) + ".", "Safe travels.", "Until we meet again."));
                    c.Ended = true;
                    return;
                case "back":
                    c.Topic = "root";
                    c.Lines.Add(Pick(r, "Anything else?", "What else is on your mind?"));
                    break;
                case "news":
                    // Two rumours, told in this hero's manner by way of the personality leads.
                    c.Lines.AddRange(Rumours(r, 2, p));
                    break;
                case "where":
                    c.Topic = "where";
                    c.Lines.Add(Pick(r, "Who are you looking for?", "Whom do you seek?"));
                    break;
                case "where:":
                {
                    Hero other = State.Heroes.Get(id.Substring(6));
                    string where = HeroWhereaboutsForTalk(other, out _);
                    // Clanmates and the hero's spouse answer with more certainty than about
                    // outsiders.
                    bool close = other != null && (other.ClanId == h.ClanId || other.Id == h.SpouseId);
                    c.Lines.Add(other == null ? "I don't know who you mean."
                              : close ? Pick(r, "Last I heard, " + First(other) + " was " + where + ".",
                                                First(other) + "? " + Cap(where) + ", I believe.")
                              : Pick(r, "Word is that " + other.Name + " is " + where + ".",
                                        "I heard " + First(other) + " was " + where + ". But don't hold me to it."));
                    c.Topic = "root";
                    break;
                }
                case "smalltalk":
                {
                    // The conversation store is created on first need, then the day is recorded so
                    // small talk is refused again until the day changes.
                    if (State.Conversations == null) State.Conversations = new ConversationsState();
                    State.Conversations.SmallTalkDay[h.Id] = State.Clock.Day;
                    c.Lines.AddRange(HeroSmallTalk(h, r));
                    // Chance = 0.35 + charm/600 + 0.1 x (generosity + mercy) - 0.05 x calculating
                    // + relation/400, held between 0.2 and 0.85. Charm 60, Generosity 1, Mercy 0,
                    // Calculating 0, relation 20 gives 0.35 + 0.1 + 0.1 + 0.05 = 0.6.
                    double chance = Math.Max(0.2, Math.Min(0.85, 0.35 + me.Skill("charm") / 600.0
                                                                   + 0.1 * (p.Generosity + p.Mercy) - 0.05 * p.Calculating
                                                                   + HeroRelation(h) / 400.0));
                    // The experience is given on every chat, whether or not the relation roll
                    // succeeds.
                    C.GrantSkillExperience(me, "charm", 4.0, true);
                    // The roll uses the campaign's "conversations" random source, not the
                    // conversation seed, so replaying the same turn does not repeat the outcome.
                    if (State.Random.Get("conversations").Chance(chance))
                    {
                        // A success raises the relation between the two clans by one, not the
                        // relation with the hero alone.
                        C.AdjustClanRelation(State.PlayerClanId, h.ClanId, 1);
                        c.Lines.Add(Pick(r, "It is good to talk with someone who listens.",
                                            "You are better company than most, " + First(me) + ".",
                                            "We should do this more often."));
                        c.Note = "Relation with " + (State.Clans.Get(h.ClanId)?.Name ?? "their clan") + " +1.";
                    }
                    else c.Note = First(h) + " is polite, but the talk goes nowhere.";
                    // Called after every chat, since SmallTalkDay changed even when the roll
                    // failed.
                    State.Touch();
                    break;
                }
                case "about":
                    c.Lines.AddRange(HeroAbout(h, r));
                    break;
                case "fief":
                {
                    Settlement here = C.CurrentSettlement();
                    c.Lines.Add(Pick(r, "You take an interest in our affairs? Very well.", "Since you ask.", "It is kind of you to ask."));
                    c.Lines.AddRange(FiefReport(here, r, false));
                    // At most one closing remark: generosity wins over calculation.
                    if (p.Generosity > 0) c.Lines.Add("We look after our own here.");
                    else if (p.Calculating > 0) c.Lines.Add("And it pays, which is what matters.");
                    break;
                }
                case "us":
                    c.Topic = "us";
                    c.Lines.Add(Pick(r, "Oh? What did you have in mind?", "I am listening.", "Go on."));
                    break;
                case "think":
                    c.Lines.AddRange(C.OpinionLines(h, r));
                    c.Topic = "us";
                    break;
                case "gift":
                {
                    // The gift is given first; the answer depends only on success and on whether
                    // the hero is grasping. Either way the note carries the campaign's message.
                    CommandResult res = C.GiveGift(h.Id);
                    c.Lines.Add(!res.Ok ? "That is kind, but no."
                              : p.Generosity < 0 ? Pick(r, "Now that is a gift worth having.", "Most generous. I will not forget it.")
                              : Pick(r, "You are too kind.", "Thank you. That was thoughtful."));
                    c.Note = res.Message;
                    c.Topic = "us";
                    break;
                }
                case "spar":
                {
                    CommandResult res = C.Spar(h.Id);
                    // Victory is read from the message text: only a successful result whose
                    // message starts with "You won" counts as won.
                    bool won = res.Ok && res.Message.StartsWith("You won", StringComparison.Ordinal);
                    c.Lines.Add(!res.Ok ? "Not now."
                              : won ? Pick(r, "Hah! You have a quick arm. Well fought.", "Enough, enough! I yield. You fight well.")
                              : Pick(r, "Keep your guard up next time.", "Not bad. But not good enough, today."));
                    c.Note = res.Message;
                    c.Topic = "us";
                    break;
                }
                case "lesson":
                {
                    // The skill is read before the lesson runs so the line names what was taught.
                    string skill = C.LessonSkill(h);
                    CommandResult res = C.TakeLesson(h.Id);
                    c.Lines.Add(res.Ok ? Pick(r, "Watch closely, then. This is how it is done.", "Very well. Pay attention.")
                                         + " (" + First(h) + " spends an hour showing you " + SkillWord(skill) + ".)"
                                       : "Not today.");
                    c.Note = res.Message;
                    c.Topic = "us";
                    break;
                }
                case "favour":
                    c.Topic = "favour";
                    c.Lines.Add(Pick(r, "What do you need?", "Ask, and we shall see.", "A favour? Name it."));
                    break;
                case "favour:troops":
                case "favour:purse":
                case "favour:word":
                {
                    // The three favour ids share one case; the id picks the command, and every
                    // outcome returns to root.
                    CommandResult res = id == "favour:troops" ? C.AskFavourTroops(h.Id)
                                      : id == "favour:purse" ? C.AskFavourPurse(h.Id)
                                      : C.AskFavourWord(h.Id);
                    c.Lines.Add(res.Ok ? Pick(r, "Consider it done.", "For you, gladly. Remember it.", "Very well. Do not make a habit of asking.")
                                       : "I am afraid I cannot.");
                    c.Note = res.Message;
                    c.Topic = "root";
                    break;
                }
                case "hire":
                {
                    CommandResult res = C.RecruitCompanion(h.Id);
                    if (res.Ok)
                    {
                        c.Lines.Add(Pick(r, "You won't regret this, captain.", "Then I'm yours. Let's go and make some coin.",
                                            "Done. Point me at whoever needs a beating."));
                        c.Note = res.Message;
                        // The title is refreshed because a hired companion is now in the player's
                        // clan and reads as "Your companion".
                        c.Title = HeroTitle(h);
                    }
                    else
                    {
                        c.Lines.Add("Hm. Come back when you can manage it.");
                        c.Note = res.Message;
                    }
                    break;
                }
                case "health":
                    // Health below 0.5 is badly hurt, below 0.9 sore, otherwise fit; heroes aged
                    // 55 or more add a line about their bones.
                    c.Lines.Add(h.Health < 0.5 ? Pick(r, "Badly hurt, if I'm honest. I need rest.", "I've been better. These wounds are slow to close.")
                              : h.Health < 0.9 ? Pick(r, "Still sore from the last fight, but I'll manage.", "A few new scars. Nothing that won't heal.")
                              : Pick(r, "Fit and ready.", "Never better, " + First(me) + ".", "Well enough. Thank you for asking."));
                    if (C.HeroYears(h) >= 55) c.Lines.Add("Though my bones ache more each winter.");
                    break;
                case "company":
                {
                    Party party = State.PlayerParty;
                    // Food below half the troop count triggers the grumbling line: 40 troops with
                    // 15 food does, with 25 it does not. A thin purse is under 300 gold, or no
                    // player clan.
                    double food = C.FoodSupply(party);
                    int troops = party.Troops.TotalTroops;
                    c.Lines.Add(troops < 10 ? "We are few. A few more good fighters would not go amiss."
                              : troops < 40 ? "A decent band. They follow you willingly enough."
                              : "A real company now. Men talk about us in the taverns.");
                    c.Lines.Add(food < troops * 0.5 ? "But the food is running low. The men are grumbling." : "Food is fine, for now.");
                    if ((State.PlayerClan?.Gold ?? 0) < 300) c.Lines.Add("And our purse is thin. Wages will come due.");
                    break;
                }
                case "opinion":
                    c.Lines.AddRange(C.CompanionOpinion(h, r));
                    break;
                case "wants":
                    c.Lines.Add(C.AskCompanionWants(h));
                    break;
                case "cgift":
                {
                    CommandResult res = C.GiveCompanionGift(h.Id);
                    c.Lines.Add(res.Ok ? Pick(r, "Much obliged, captain.", "That'll buy a few rounds. Thank you.") : "Keep it, captain.");
                    c.Note = res.Message;
                    break;
                }
                // Reached from AnswerPersuasion once a courtship debate ends, with the session's
                // result already placed in the note.
                case "court-done":
                {
                    CommandResult res = CommandResult.Success(c.Note);
                    CourtshipState courtship = C.CourtshipOf(h.Id);
                    if (!res.Ok)
                    {
                        c.Lines.Add("Perhaps another time.");
                        c.Note = res.Message;
                        break;
                    }
                    // Branches in order: courtship won, courtship refused, then a result
                    // containing "goes well", then the awkward lines for anything else.
                    if (courtship != null && courtship.Won)
                        c.Lines.Add(Pick(r, "I confess I have grown fond of you, " + First(me) + ".",
                                            "You may speak to my family, if you wish. I would not refuse you."));
                    else if (courtship != null && courtship.Refused)
                        c.Lines.Add(Pick(r, "I think we are not well suited. Forgive me.", "I am sorry. I do not feel as you do."));
                    else if (res.Message.Contains("goes well"))
                        c.Lines.Add(Pick(r, "I enjoyed that. Come and see me again.", "You have an interesting way of seeing the world.",
                                            "I would like to hear more, another day."));
                    else
                        c.Lines.Add(Pick(r, "Hm. I am not sure we understand each other.", "That was... awkward.",
                                            "Perhaps we should talk of something else."));
                    c.Note = res.Message;
                    break;
                }
                case "propose":
                {
                    CommandResult res = C.Propose(h.Id);
                    // On success the title is refreshed, since the hero's standing toward the
                    // player has changed.
                    c.Lines.Add(res.Ok ? Pick(r, "Yes. Yes, I will.", "I was hoping you would ask.") : "Not now. There are things to settle first.");
                    c.Note = res.Message;
                    if (res.Ok) c.Title = HeroTitle(h);
                    break;
                }
            }
            // Ids that match no case, including unknown ones, still reach here and simply get the
            // options rebuilt without a line.
            if (!c.Ended) BuildHeroOptions(c);
        }

        /// <summary>Where <paramref name="other"/> is, phrased to be said in a sentence.</summary>
        internal string HeroWhereaboutsForTalk(Hero other, out string mapTarget)
        {
            // The raw whereabouts and map target come from the campaign; this only rephrases the
            // text.
            string where = C.HeroWhereabouts(other, out mapTarget);
            // Empty and the several "unknown" forms become one vague phrase, so the speaker never
            // says "Unknown" aloud.
            if (string.IsNullOrEmpty(where) || where == "Unknown" || where == "Whereabouts unknown" || where == "Away") return "somewhere far from here";
            if (where == "Dead") return "dead, I'm afraid";
            if (where == "In your party") return "riding with you";
            // Other answers have their first letter lowered so they sit inside a sentence: "In
            // Town X" becomes "in Town X".
            return char.ToLowerInvariant(where[0]) + where.Substring(1);
        }

        internal List<string> HeroSmallTalk(Hero h, Random r)
        {
            List<string> lines = new List<string>();
            Clan clan = State.Clans.Get(h.ClanId);
            Kingdom kingdom = clan == null ? null : State.Kingdoms.Get(clan.KingdomId);
            // The faction is whatever State.FactionOf gives for the clan, so the war list covers
            // stances involving that faction.
            string faction = State.FactionOf(clan);
            // Every war stance involving the faction yields the other side's name; fallen kingdoms
            // and bandit clans come back empty and are dropped, and duplicates are removed.
            List<string> enemies = State.Stances
                .Where(s => s.Stance == Stance.War && (s.A == faction || s.B == faction))
                .Select(s => TalkFactionName(s.A == faction ? s.B : s.A))
                .Where(n => n.Length > 0)
                .Distinct()
                .ToList();
            Campaign.Personality p = PersonalityOf(h);
            // At most three enemies are named. Positive valour relishes the war, negative hopes it
            // ends, neutral calls the times hard.
            if (enemies.Count > 0)
                lines.Add((kingdom != null ? kingdom.Name : "My clan") + " is at war with " + JoinAnd(enemies.Take(3).ToList()) + ". "
                        + (p.Valor > 0 ? "I look forward to meeting them in the field." : p.Valor < 0 ? "I pray it ends soon." : "These are hard times."));
            else if (kingdom != null)
                lines.Add("Peace holds across " + kingdom.Name + ", for now. Long may it last.");
            else
                lines.Add("My clan answers to no king. It is a freedom, and a burden.");

            Hero spouse = C.SpouseOf(h);
            // Only living children are counted, for the "our child grows" or "our N children grow"
            // wording.
            int children = C.ChildrenOf(h).Count(x => x.State != HeroState.Dead);
            // A spouse is mentioned half the time. The unmarried and grown talk of marriage one
            // time in three; that roll is drawn only when there is no spouse.
            if (spouse != null && r.Next(2) == 0)
                lines.Add("My " + Families.Noun(spouse.Sex, "husband", "wife", "spouse") + ", " + First(spouse) + ", is well"
                        + (children > 0 ? ", and our " + (children == 1 ? "child grows" : children + " children grow") + " fast." : "."));
            else if (spouse == null && C.IsGrown(h) && r.Next(3) == 0)
                lines.Add(Pick(r, "My family keeps asking when I will marry.", "I have not yet found anyone worth marrying. Perhaps one day."));

            // Health below 0.7 always takes the health line; only otherwise may age add a remark,
            // half the time at 55 or more.
            if (h.Health < 0.7)
                lines.Add("I am still healing from my last battle.");
            else if (C.HeroYears(h) >= 55 && r.Next(2) == 0)
                lines.Add("I am not as young as I was. My bones tell me when the rain is coming.");
            return lines;
        }

        internal List<string> HeroAbout(Hero h, Random r)
        {
            List<string> lines = new List<string>();
            Clan clan = State.Clans.Get(h.ClanId);
            // Companions not yet in the player's clan sell themselves: description, two best
            // skills and terms. Lords take the path below.
            if (h.Occupation == HeroOccupation.Companion && h.ClanId != State.PlayerClanId)
            {
                lines.Add(string.IsNullOrWhiteSpace(h.Description) ? "Not much to tell. I go where the work is." : h.Description);
                // Skills are ranked by value, highest first, and the top two are named; with no
                // skills the line is skipped.
                List<string> best = h.Skills.OrderByDescending(x => x.Value).Take(2).Select(x => SkillWord(x.Key)).ToList();
                if (best.Count > 0) lines.Add("I'm best at " + JoinAnd(best) + ".");
                lines.Add("I'd want " + h.HireCost.ToString("N0") + " denars up front, and " + h.DailyWage + " a day after that.");
                return lines;
            }
            Kingdom kingdom = clan == null ? null : State.Kingdoms.Get(clan.KingdomId);
            string intro = "I am " + h.Name + ", " + C.HeroYears(h) + " years old, of " + (clan?.Name ?? "no clan")
                         + (kingdom != null ? ", sworn to " + kingdom.Name : "") + ".";
            if (clan != null && clan.LeaderHeroId == h.Id) intro += " I lead my house.";
            lines.Add(intro);
            if (clan != null)
            {
                // Only settlements other than villages and hideouts count as holdings; three are
                // named and "and more besides" marks a fourth or later.
                List<string> holdings = State.Settlements
                    .Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Village && s.Type != SettlementType.Hideout)
                    .Select(s => s.Name)
                    .ToList();
                if (holdings.Count > 0)
                    lines.Add("Our house holds " + JoinAnd(holdings.Take(3).ToList()) + (holdings.Count > 3 ? " and more besides" : "") + ".");
            }
            Campaign.Personality p = PersonalityOf(h);
            // Each non-zero trait adds one candidate saying and one is chosen at random, so a hero
            // with three strong traits voices only one of them per answer.
            List<string> sayings = new List<string>();
            if (p.Honor > 0) sayings.Add("I keep my word, whatever it costs me.");
            if (p.Honor < 0) sayings.Add("A promise is a tool, like any other.");
            if (p.Mercy > 0) sayings.Add("I take no joy in cruelty.");
            if (p.Mercy < 0) sayings.Add("Mercy is a luxury in times like these.");
            if (p.Valor > 0) sayings.Add("I have never shied from a fight.");
            if (p.Valor < 0) sayings.Add("I see no glory in dying young.");
            if (p.Generosity > 0) sayings.Add("What is mine I share with those who are loyal to me.");
            if (p.Generosity < 0) sayings.Add("I count every coin, and so should you.");
            if (p.Calculating > 0) sayings.Add("I like to think three moves ahead.");
            if (p.Calculating < 0) sayings.Add("I trust my gut. It has not failed me yet.");
            if (sayings.Count > 0) lines.Add(sayings[r.Next(sayings.Count)]);
            // Adds the narrated impression only when DescribePersonality found at least one
            // non-zero trait.
            string described = DescribePersonality(h);
            if (described.Length > 0) lines.Add("(" + First(h) + " strikes you as " + described + ".)");
            return lines;
        }

        // ==============================================================
        //  Rumours
        // ==============================================================

        /// <summary>
        /// Up to <paramref name="count"/> pieces of news — wars, peaces, sieges, tournaments,
        /// raids, the famous — each introduced the way <paramref name="p"/> would tell it.
        /// Hearing of a tournament marks it as heard of.
        /// </summary>
        public List<string> Rumours(Random r, int count, Campaign.Personality p = default)
        {
            List<string> news = new List<string>();
            // Maps each tournament line back to its id, so only tournaments actually told are
            // marked as heard of.
            Dictionary<string, string> tournamentOf = new Dictionary<string, string>(StringComparer.Ordinal);
            long now = State.Clock.Minute;
            foreach (StanceRecord stance in State.Stances)
            {
                string a = TalkFactionName(stance.A);
                string b = TalkFactionName(stance.B);
                if (a.Length == 0 || b.Length == 0) continue;
                // Stances between two clans, with neither side a kingdom, never make news.
                if (!State.Kingdoms.Contains(stance.A) && !State.Kingdoms.Contains(stance.B)) continue;
                // Whole days since the stance began, from minutes at 1440 per day; a war begun
                // 4320 minutes ago reads "began only 3 days ago".
                long days = (now - stance.SinceMinute) / 1440;
                // Stances whose start minute is 480 or less never get the "began" or "made peace"
                // wording.
                bool afterStart = stance.SinceMinute > 480;
                // Wars are always news, with the start mentioned up to five days on. Peace is news
                // only within ten days and says "just now" up to one day.
                if (stance.Stance == Stance.War)
                    news.Add(a + " and " + b + " are at war"
                           + (afterStart && days <= 5 ? "; the fighting began only " + (days <= 0 ? "today" : days == 1 ? "yesterday" : days + " days ago") : "")
                           + ".");
                else if (afterStart && days <= 10)
                    news.Add(a + " and " + b + " have made peace" + (days <= 1 ? " just now" : "") + ".");
            }
            // A missing siege list counts as empty; ended sieges are skipped, and the besieging
            // clan is named when it can be found.
            foreach (SiegeState siege in (State.Sieges ?? new List<SiegeState>()).Where(x => x.Stage != SiegeStage.Ended))
            {
                Settlement town = State.Settlements.Get(siege.SettlementId);
                Party besiegers = State.Parties.Get(siege.BesiegerPartyId);
                Clan clan = besiegers == null ? null : State.Clans.Get(besiegers.ClanId);
                if (town != null)
                    news.Add((clan != null ? clan.Name + " have" : "An army has") + " laid siege to " + town.Name + ".");
            }
            // Tournaments at a missing town are skipped; the prize is mentioned when it has a
            // name.
            foreach (TournamentState tournament in State.Tournaments?.Active ?? new List<TournamentState>())
            {
                Settlement town = State.Settlements.Get(tournament.TownId);
                if (town == null) continue;
                string line = "There is a tournament at " + town.Name
                            + (string.IsNullOrEmpty(tournament.Prize?.Name) ? "." : ". The prize is " + tournament.Prize.Name + ".");
                news.Add(line);
                tournamentOf[line] = tournament.Id;
            }
            // At most four recently raided villages, chosen by ordinal id order rather than by how
            // much damage they took.
            foreach (Settlement village in State.Settlements
                         .Where(x => x.Type == SettlementType.Village && (x.VillageRecovery?.Damage ?? 0) > 0)
                         .OrderBy(x => x.Id, StringComparer.Ordinal)
                         .Take(4))
                news.Add(village.Name + " was raided not long ago. The villagers are still rebuilding.");
            // The most renowned non-bandit clan other than the player's, ties broken by id, so the
            // same clan is named while renowns stand still.
            Clan famous = State.Clans.Where(x => !x.IsBandit && x.Id != State.PlayerClanId)
                                     .OrderByDescending(x => x.Renown)
                                     .ThenBy(x => x.Id, StringComparer.Ordinal)
                                     .FirstOrDefault();
            if (famous != null) news.Add("Nobody's name carries further than " + famous.Name + "'s these days.");
            Clan mine = State.PlayerClan;
            // The player's own clan becomes news at 150 renown.
            if (mine != null && mine.Renown >= 150) news.Add("Folk have started to talk about " + mine.Name + ". About you, I mean.");

            List<string> lines = new List<string>();
            // With nothing to tell, a single quiet line is returned and no tournament is marked.
            if (news.Count == 0)
            {
                lines.Add("All quiet, as far as I know.");
                return lines;
            }
            // Calculating speakers cite sources, devious ones repeat whispers, everyone else the
            // plain leads; calculation takes priority over honour.
            string[] leads = p.Calculating > 0 ? new[] { "My sources tell me", "I have it on good authority that" }
                           : p.Honor < 0 ? new[] { "They say", "If the whispers are true," }
                           : new[] { "They say", "I have heard that", "Word is that" };
            // Shuffled by sorting on random keys, then at least one item taken even when count is
            // zero or negative.
            List<string> told = news.OrderBy(x => r.Next()).Take(Math.Max(1, count)).ToList();
            foreach (string line in told)
                if (tournamentOf.TryGetValue(line, out string tournamentId))
                    C.HearOfTournament(tournamentId);
            // The lead list is entered at a random point and walked in rotation, so consecutive
            // items get different leads while there are enough.
            int start = r.Next(leads.Length);
            for (int i = 0; i < told.Count; i++)
            {
                string lead = leads[(start + i) % leads.Length];
                lines.Add((i == 1 ? "And " + Uncap(lead) : lead) + " " + LowerLead(told[i]));
            }
            return lines;
        }

        // ==============================================================
        //  Townsfolk
        // ==============================================================

        /// <summary>A short label for someone you stumble on at a settlement, to title a prompt with.</summary>
        public static string TownRoleName(string role, Settlement s)
        {
            // Unknown roles, including the default "visit.folk", read as a townsperson, or as a
            // servant in a castle; guards also depend on the settlement type.
            switch (role)
            {
                case "visit.guard":     return s?.Type == SettlementType.Castle ? "Castle guard" : "Town guard";
                case "visit.merchant":  return "Merchant";
                case "visit.worker":    return "Smith";
                case "visit.priest":    return "Priest";
                case "visit.bard":      return "Bard";
                case "visit.drill":     return "Soldier";
                case "visit.child":     return "Child";
                case "visit.keepguard": return "Keep guard";
                case "visit.steward":   return "Steward";
                default:                return s?.Type == SettlementType.Castle ? "Castle servant" : "Townsperson";
            }
        }

        internal string TownGreeting(Conversation c, Settlement s)
        {
            Random r = TalkRandom(c, "greet");
            Hero me = State.PlayerHero; Clan myclan = State.PlayerClan;
            // "Home" means the settlement belongs to the player's clan; several roles greet the
            // player warmly there.
            bool home = s != null && myclan != null && s.OwnerClanId == myclan.Id;
            // The form of address follows the player's sex, with "my lord" also used when neither
            // of the first two applies; "traveller" only when there is no player hero.
            string title = me == null ? "traveller" : Families.Noun(me.Sex, "my lord", "my lady", "my lord");
            // At 300 renown ordinary folk recognise the player, unless the player is at home,
            // which takes priority.
            bool famous = myclan != null && myclan.Renown >= 300;
            switch (c.Role)
            {
                case "visit.child": return Pick(r, "Are you a real " + (me != null && me.Sex == HeroSex.Female ? "warrior" : "knight") + "?",
                                                   "Is that sword sharp? Can I hold it?", "Hello! Do you want to play?", "My papa says I'm not to talk to strangers.");
                case "visit.guard":
                    if (home) return Pick(r, "Welcome home, " + title + ". All quiet on the walls.", Cap(title) + "! Good to have you back.");
                    return Pick(r, "Keep your blade sheathed and we'll have no trouble.", "Move along, unless you've business with me.",
                                "Mind yourself in " + (s?.Name ?? "here") + ", stranger.", "What is it?");
                case "visit.keepguard":
                    if (home) return Pick(r, "The hall is yours, " + title + ".", "All in order in the hall, " + title + ".");
                    return Pick(r, "No trouble in the hall, mind.", "Hands where I can see them in here.",
                                "Speak softly. There are lords at table.", "You've leave to be here. Don't make me regret it.");
                case "visit.steward":
                    // The steward names the hall's master as the owner clan's leader, falling back
                    // to the clan name, then to "my masters".
                    Clan lord = s == null ? null : State.Clans.Get(s.OwnerClanId);
                    Hero staywith = lord == null ? null : State.Heroes.Get(lord.LeaderHeroId);
                    if (home) return Pick(r, "Welcome home, " + title + ". The household is in good order.",
                                            "Ah, " + title + "! Your hall awaits. Shall I have the fire built up?");
                    return Pick(r, "Welcome to the hall of " + (staywith?.Name ?? lord?.Name ?? "my masters") + ". I keep the household here.",
                                "A guest! I am the steward of this house. How may I help?",
                                "Good " + (TimeGreeting() == "Good evening" ? "evening" : "day") + ". The household is at your service, within reason.");
                case "visit.merchant": return Pick(r, "Fine goods, fair prices! Well, fair-ish.", "Come, come! Take a look.",
                                                   "Looking to buy? Or just looking?", "Ah, a customer! Or a thief. Which is it?");
                case "visit.worker":   return Pick(r, "Mind the sparks.", "If it's steel you want, I'm your smith.", "Can't stop long. The forge won't wait.");
                case "visit.priest":   return Pick(r, "Peace be with you, child.", "The gods see all you do, traveller.", "Welcome. Do you seek comfort?");
                case "visit.bard":     return Pick(r, "A song for a coin? Or a coin for a song?", "Ah, a listener! At last.", "Every hero needs a song. Are you a hero?");
                case "visit.drill":    return home
                        ? Pick(r, Cap(title) + "! Drills are going well.", "At your command, " + title + ".")
                        : Pick(r, "Can't talk long. The sergeant has eyes in the back of his head.", "We drill every day. Every. Single. Day.", "Mm? You lost?");
                default:               return home
                        ? Pick(r, "Welcome home, " + title + "!", "Bless you, " + title + ". Things are better since you came.")
                        : famous
                            ? Pick(r, "You're " + (me?.Name) + ", aren't you? I've heard of you!", "Is it true what they say about you?")
                            : Pick(r, TimeGreeting() + ".", "Hm? Can I help you?", "Not from round here, are you?", "Lovely day for it. For something, anyway.");
            }
        }

        internal void BuildTownOptions(Conversation c)
        {
            // Options are rebuilt on every turn; the settlement is looked up by the stored id and
            // may be null.
            c.Options.Clear();
            Settlement s = State.Settlements.Get(c.SettlementId);
            bool castle = s != null && s.Type == SettlementType.Castle;
            // The directions sub-menu: castles list no tavern or market but add barracks, and call
            // the temple a chapel.
            if (c.Topic == "directions")
            {
                c.Options.Add(new ConversationOption { Id = "to:keep", Text = "...the keep?" });
                if (!castle) c.Options.Add(new ConversationOption { Id = "to:tavern", Text = "...the tavern?" });
                c.Options.Add(new ConversationOption { Id = "to:temple", Text = castle ? "...the chapel?" : "...the temple?" });
                c.Options.Add(new ConversationOption { Id = "to:smithy", Text = "...the smithy?" });
                if (!castle) c.Options.Add(new ConversationOption { Id = "to:market", Text = "...the market?" });
                else c.Options.Add(new ConversationOption { Id = "to:barracks", Text = "...the barracks?" });
                c.Options.Add(new ConversationOption { Id = "to:gate", Text = "...the way out?" });
                c.Options.Add(new ConversationOption { Id = "back", Text = "Never mind." });
                return;
            }
            // Children get only a play option and a goodbye, without news or directions.
            if (c.Role == "visit.child")
            {
                c.Options.Add(new ConversationOption { Id = "play", Text = "What are you playing?" });
                c.Options.Add(new ConversationOption { Id = "bye", Text = "Run along, now." });
                return;
            }
            switch (c.Role)
            {
                case "visit.guard":
                    c.Options.Add(new ConversationOption { Id = "holder", Text = "Who holds this place?" });
                    // The bribe is offered only where there is a keep the player cannot enter; its
                    // price and any refusal come from the campaign.
                    if (Campaign.HasKeep(s) && !C.HasKeepAccess(s))
                        c.Options.Add(new ConversationOption { Id = "bribe", Text = "Let me into the keep. (" + C.KeepBribeCost(s).ToString("N0") + " denars)",
                                                               Reason = C.KeepBribeReason() });
                    break;
                case "visit.merchant": c.Options.Add(new ConversationOption { Id = "trade", Text = "How is trade?" }); break;
                case "visit.worker":   c.Options.Add(new ConversationOption { Id = "work", Text = "Tell me about your work." }); break;
                case "visit.priest":   c.Options.Add(new ConversationOption { Id = "bless", Text = "Will you bless me?" });
                                        c.Options.Add(new ConversationOption { Id = "people", Text = "How fare the people here?" }); break;
                case "visit.bard":     c.Options.Add(new ConversationOption { Id = "song", Text = "Sing me something." }); break;
                case "visit.drill":    c.Options.Add(new ConversationOption { Id = "garrison", Text = "How is the garrison?" }); break;
                case "visit.keepguard":
                    c.Options.Add(new ConversationOption { Id = "inkeep", Text = "Who is in the keep today?" });
                    c.Options.Add(new ConversationOption { Id = "holder", Text = "Who holds this place?" });
                    break;
                case "visit.steward":
                    c.Options.Add(new ConversationOption { Id = "inkeep", Text = "Who is staying in the hall?" });
                    c.Options.Add(new ConversationOption { Id = "fief", Text = "How fares " + (s?.Name ?? "this place") + "?" });
                    c.Options.Add(new ConversationOption { Id = "holder", Text = "Who holds this place?" });
                    break;
                default:               c.Options.Add(new ConversationOption { Id = "life", Text = "How is life here?" }); break;
            }
            // Every adult role ends with news, directions and a farewell.
            c.Options.Add(new ConversationOption { Id = "news", Text = "Any news?" });
            c.Options.Add(new ConversationOption { Id = "directions", Text = "Where can I find..." });
            c.Options.Add(new ConversationOption { Id = "bye", Text = Pick(TalkRandom(c, "bye"), "Farewell.", "Thanks. Goodbye.", "I'll leave you to it.") });
        }

        internal void AnswerTown(Conversation c, string id)
        {
            // The Random is seeded by the option id and the turn, so asking the same thing on a
            // later turn can give different lines.
            Settlement s = State.Settlements.Get(c.SettlementId);
            Random r = TalkRandom(c, id);
            bool castle = s != null && s.Type == SettlementType.Castle;
            Clan owner = s == null ? null : State.Clans.Get(s.OwnerClanId);
            // Direction ids carry the place after the three-character prefix; after answering, the
            // talk returns to root.
            if (id.StartsWith("to:", StringComparison.Ordinal))
            {
                c.Lines.Add(Directions(id.Substring(3), castle, r));
                c.Topic = "root"; BuildTownOptions(c); return;
            }
            switch (id)
            {
                case "bye":
                    // The conversation ends here without rebuilding options.
                    c.Lines.Add(c.Role == "visit.child" ? Pick(r, "Bye!", "Bye bye!") : Pick(r, "Farewell.", "Mind how you go.", "Gods keep you."));
                    c.Ended = true;
                    return;
                case "directions":
                    c.Topic = "directions";
                    c.Lines.Add(Pick(r, "Where to?", "What are you looking for?", "Lost, are we?"));
                    break;
                case "back": c.Topic = "root"; c.Lines.Add("Anything else?"); break;
                // Townsfolk tell a single rumour, in the default manner.
                case "news":    c.Lines.AddRange(Rumours(r, 1)); break;
                case "play":    c.Lines.Add(Pick(r, "Knights and bandits! I'm the knight. You can be the bandit.",
                                                      "We're hunting the big rat that lives behind the smithy.",
                                                      "Hide and seek! But you're too big to hide.")); break;
                case "bless":   c.Lines.Add(Pick(r, "May your sword be swift, your shield strong and your heart kind. Go in peace.",
                                                      "The gods walk with you. Try not to make them regret it.",
                                                      "Be blessed, child. And give alms when you can.")); break;
                case "fief":    c.Lines.AddRange(FiefReport(s, r, true)); break;
                case "work":    c.Lines.Add(Pick(r, "Swords, axes, spearheads. Bring me good iron and I'll make it sing.",
                                                  "Horseshoes mostly, these days. But I can make a fine blade."));
                                // The smithy line depends only on whether SmithyReason gives a
                                // reason.
                                c.Lines.Add(C.SmithyReason().Length > 0 ? "The smithy's busy just now."
                                                                      : "If you've a mind to work the forge yourself, the smithy is open to you."); break;
                case "song":
                {
                    // The song is about the most renowned non-bandit clan's leader, ties broken by
                    // id; unlike Rumours this may be the player's own clan.
                    Clan famous = State.Clans.Where(x => !x.IsBandit).OrderByDescending(x => x.Renown)
                                             .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                    Hero famousLead = famous == null ? null : State.Heroes.Get(famous.LeaderHeroId);
                    Clan me2 = State.PlayerClan;
                    // With 200 renown or more the player is the subject half the time; the draw is
                    // made only above that threshold.
                    bool aboutYou = me2 != null && me2.Renown >= 200 && r.Next(2) == 0;
                    string subject = aboutYou ? State.PlayerHero.Name : (famousLead?.Name ?? "a nameless knight");
                    c.Lines.Add(Pick(r, "♪ Oh, " + subject + " rode out at dawn, with banner high and sword half-drawn... ♪",
                                        "♪ Raise your cups to " + subject + ", who never once was known to run... ♪",
                                        "♪ The ravens wait, the ravens know, where " + subject + " goes, the foes lie low... ♪"));
                    c.Lines.Add(aboutYou ? "Ha! You look surprised. Yes, they sing about you now." : "Thank you, thank you. Coins are welcome."); break;
                }
                case "life":
                {
                    // With no settlement, prosperity 500 and loyalty 60 stand in. Siege and
                    // hunger, with food below 30, take priority over prosperity; above 6000 is
                    // good, below 2500 hard.
                    double p = s != null ? s.Prosperity : 500, l = s != null ? s.Loyalty : 60;
                    if (s != null && C.IsSettlementBesieged(s)) c.Lines.Add("Life? Under siege? We eat rats and pray.");
                    else if (s != null && C.SettlementFood(s) < 30) c.Lines.Add("Hungry. The market's nearly bare.");
                    else if (p > 6000) c.Lines.Add(Pick(r, "Good! Plenty of work, plenty of coin.", "Can't complain. Busy streets, full bellies."));
                    else if (p < 2500) c.Lines.Add(Pick(r, "Hard. Work's scarce.", "We get by. Barely."));
                    else c.Lines.Add(Pick(r, "Same as ever.", "Could be worse. Could be better."));
                    // Loyalty below 30 adds a jibe at the owner clan, only when the owner is
                    // known.
                    if (l < 30 && owner != null) c.Lines.Add("Don't tell anyone I said so, but " + owner.Name + " can rot.");
                    break;
                }
                // Names the owner clan and, through a pattern match on the lookup, its kingdom
                // when that exists.
                case "holder":  c.Lines.Add(owner == null ? "Nobody, rightly. Strange times." :
                                    (castle ? "This castle" : "This town") + " is held by " + owner.Name + (State.Kingdoms.Get(owner.KingdomId) is { } kk ? ", for " + kk.Name : "") + ".");
                                // Security defaults to 50 without a settlement; below 30 the
                                // streets are unsafe, above 70 quiet.
                                double sec = s != null ? s.Security : 50;
                                c.Lines.Add(sec < 30 ? "Between you and me, the streets aren't safe at night. Too few of us, too many cutpurses."
                                    : sec > 70 ? "Quiet streets. We keep them that way." : "We do what we can to keep the peace."); break;
                case "inkeep":  c.Lines.AddRange(WhoIsInTheKeep(s, r)); break;
                case "bribe":
                {
                    // The campaign makes the bribe and sets the note; the guard's line only
                    // reflects success or failure.
                    CommandResult br = C.BribeKeepGuards();
                    c.Lines.Add(br.Ok ? Pick(r, "The guard pockets the coins. \"Go on, then. I never saw you.\"",
                                                "\"Generous. The keep's that way. Be quick about it.\"")
                                      : "\"Nice try.\"");
                    c.Note = br.Message;
                    break;
                }
                // The same prosperity bands as the life answer, with food and siege added as extra
                // lines.
                case "trade": { double p = s?.Prosperity ?? 500; c.Lines.Add(p < 2500 ? "Slow. Folk have no coin to spend." : p > 6000 ? "Never better! Coin is flowing like wine." : "Steady enough. Can't complain. Well, I can, but I won't."); if (s != null && C.SettlementFood(s) < 30) c.Lines.Add("And food's dear. The granaries are near empty."); if (s != null && C.IsSettlementBesieged(s)) c.Lines.Add("With the siege on, nothing comes in or out."); break; }
                case "people":  { double l = s?.Loyalty ?? 60; c.Lines.Add(l < 30 ? "Restless. They grumble against " + (owner?.Name ?? "their masters") + ", and I cannot blame them."
                                    : l > 70 ? "Content, praise be. " + (owner?.Name ?? "Their lords") + " treat them well." : "They endure, as people do."); break; }
                // Garrison and militia counts default to 0 when missing; fewer than 20 soldiers
                // reads as too few.
                case "garrison":{ c.Lines.Add("We're " + (s?.Garrison?.TotalTroops ?? 0) + " strong in the garrison" + (((s?.Militia ?? 0) > 0) ? ", with " + s.Militia + " militia besides" : "") + ".");
                                  c.Lines.Add((s?.Garrison?.TotalTroops ?? 0) < 20 ? "Too few, if anyone comes knocking." : "Enough to give anyone pause."); break; }
            }
            // Unknown ids still reach here and get the options rebuilt without a line.
            if (!c.Ended) BuildTownOptions(c);
        }

        // ==============================================================
        //  Who's in the keep / fief report / directions
        // ==============================================================

        /// <summary>The lords and ladies of other houses who have a room here, and which one holds the keep.</summary>
        internal List<string> WhoIsInTheKeep(Settlement s, Random r)
        {
            List<string> lines = new List<string>();
            // Uses the nobles of the player's current location, not of the settlement argument,
            // which is used only to find the holder.
            List<Hero> nobles = C.NoblesHere();
            if (nobles.Count == 0)
            {
                lines.Add(Pick(r, "Nobody of note, today. The hall is quiet.",
                                  "No lords or ladies of other houses stay here just now."));
                return lines;
            }
            // The holder, when there is one, is named first and left out of the guest list.
            Hero holder = C.KeepHolderHere(s, nobles);
            if (holder != null)
                lines.Add(holder.Name + " " + Pick(r, "sits the high seat today.", "is receiving before the throne.", "is here, at the head of the hall."));
            // Up to six guests named with their clan. With eight nobles including the holder, the
            // holder is named, six of the other seven are listed and the "full hall" line is
            // added.
            List<string> rest = nobles.Where(h => h != holder).Take(6)
                .Select(h => h.Name + (State.Clans.Get(h.ClanId) is { } cl ? " of " + cl.Name : "")).ToList();
            if (rest.Count > 0)
                lines.Add((holder != null ? "Staying with them: " : "Staying here: ") + JoinAnd(rest) + ".");
            if (nobles.Count > 6) lines.Add("And others besides. It's a full hall.");
            return lines;
        }

        /// <summary>
        /// An account of how a settlement is doing — prosperity, loyalty, food, security,
        /// whether it is under siege — as its lord or its steward would give it.
        /// </summary>
        internal List<string> FiefReport(Settlement s, Random r, bool steward)
        {
            // A null settlement gives a single non-answer line.
            List<string> lines = new List<string>();
            if (s == null) { lines.Add("I could not say."); return lines; }
            double p = s.Prosperity, l = s.Loyalty, sec = s.Security;
            // Towns are judged by prosperity with 6000 and 2500 as bounds; every other type has
            // only the 2500 bound and speaks of its lands.
            bool town = s.Type == SettlementType.Town;
            if (C.IsSettlementBesieged(s))
                lines.Add("We are besieged. Every day is harder than the last.");
            lines.Add(town ? (p > 6000 ? "The town is rich. The markets have never been busier."
                                       : p < 2500 ? "Trade is poor and the people poorer."
                                       : "Trade is steady, the workshops busy enough.")
                           : (p > 2500 ? "The lands about the castle are well kept and the villages pay their dues."
                                       : "The lands about us are thin. The villages struggle."));
            double food = C.SettlementFood(s);
            // Food below 30 is near empty, with the lord or steward phrasing; above 150 the stores
            // are full.
            lines.Add(food < 30 ? "The granaries are near empty. " + (steward ? "I ration what we have." : "We must find grain.")
                        : food > 150 ? "The stores are full." : "There is food enough, for now.");
            lines.Add(l < 30 ? "The people are restless. There is talk against their masters."
                        : l > 70 ? "The people are content. Loyal, even." : "The people grumble no more than usual.");
            int soldiers = s.Garrison?.TotalTroops ?? 0;
            // The garrison line always appears; militia is added when positive, and security
            // decides the closing remark with the 30 and 70 bounds.
            lines.Add("The garrison is " + soldiers + " strong" + (s.Militia > 0 ? ", with " + s.Militia + " militia" : "") + ". "
                    + (sec < 30 ? "The roads aren't safe. Nor the streets, after dark."
                                : sec > 70 ? "The peace is well kept." : "The watch does what it can."));
            return lines;
        }

        /// <summary>Where to find the common places of a castle or a town.</summary>
        internal static string Directions(string place, bool castle, Random r)
        {
            // Castles have no tavern or market; those places, or anything unknown, get the castle
            // fallback.
            if (castle)
            {
                switch (place)
                {
                    case "keep":    return "The keep? It's right in the middle. You can't miss it.";
                    case "temple":  return "The chapel's on the west side, behind the barracks.";
                    case "smithy":  return "By the gate, on the east side. Follow the hammering.";
                    case "barracks":return "West side of the yard. Mind the sergeant.";
                    case "gate":    return "Back the way you came. South.";
                    default:        return "Not in a castle, friend.";
                }
            }
            switch (place)
            {
                case "keep":   return "Straight up the main street, past the square, to the north. The big stone hall with the banners.";
                case "tavern": return "On the cross street, east of the square. Look for the sign. And the noise.";
                case "temple": return "West of the square, on the cross street.";
                case "smithy": return "Down by the gate, on the west side. Follow the smoke.";
                case "market": return "Stalls all round the square and along the main street.";
                // Only the way out is randomised; every other answer is fixed text.
                case "gate":   return Pick(r, "South, down the main street.", "Back down the main street, southwards. Leaving so soon?");
                default:       return "Couldn't tell you.";
            }
        }

        // ==============================================================
        //  Deals
        // ==============================================================

        /// <summary>
        /// What a lord can be offered face to face: their clan's oath, the freedom of a
        /// captive, a peace, a trade. Some go to a barter, some to an argument.
        /// </summary>
        internal void AddDealOptions(Conversation c, Hero h)
        {
            Clan clan = State.Clans.Get(h.ClanId);
            // Bandit clans and heroes without a clan get no deal options.
            if (clan == null || clan.IsBandit) return;

            // Recruitment is offered only to a clan leader, when the player has authority to
            // recruit, and only for a non-ruling clan outside the player's kingdom.
            if (clan.LeaderHeroId == h.Id &&
                C.ClanAllegianceSystem.RecruitmentAuthorityReason().Length == 0 &&
                !C.ClanAllegianceSystem.IsRulingClan(clan) && clan.KingdomId != State.PlayerClan.KingdomId)
            {
                // A leader who cannot be bartered with may still be argued into it; the persuasion
                // option carries its own reason when that is closed too.
                if (C.BarterReason(BarterKind.Recruit, h.Id) == "")
                    c.Options.Add(new ConversationOption { Id = "deal:recruit", Text = "Swear your house to my realm. (Barter)" });
                else
                    // He will not be bartered over; he may still be argued into it.
                    c.Options.Add(new ConversationOption { Id = "persuade:recruit", Text = "Your house belongs in my realm. (Persuade)",
                        Reason = C.PersuasionReason(PersuasionGoal.RecruitClan, h.Id) });
            }
            // At most two captives to plead for, each with its own reason from the campaign.
            foreach (Hero prisoner in C.CaptivesToPlead(h).Take(2))
                c.Options.Add(new ConversationOption { Id = "persuade:free:" + prisoner.Id, Text = "Let " + prisoner.Name + " go free. (Persuade)",
                    Reason = C.PersuasionReason(PersuasionGoal.FreePrisoner, h.Id, prisoner.Id) });
            // Peace is offered only to a faction leader of a faction at war with the player's; it
            // may show greyed with a reason.
            if (C.BarterSystem.IsFactionLeader(h) && State.AtWar(State.FactionOf(clan), State.FactionOf(State.PlayerClan)))
                c.Options.Add(new ConversationOption { Id = "deal:peace", Text = "Let us talk of peace. (Barter)", Reason = C.BarterReason(BarterKind.Peace, h.Id) });

            // Not with somebody you are at war with — you could never agree on anything.
            if (HeroIsEnemy(h)) return;
            // The trade wording depends on captives: buying back the player's people comes first,
            // then bargaining over theirs, else a plain trade.
            bool theyHoldCaptives = C.BarterSystem.TheirCaptivesOf(clan.Id).Any();
            bool peopleOfTheirs = C.BarterSystem.PlayerCaptives().Any(x => x.ClanId == clan.Id);
            string tradeText = theyHoldCaptives ? "I would buy back my people. (Barter)"
                             : peopleOfTheirs  ? "I hold some of your house. Shall we bargain? (Barter)"
                             :                   "Shall we trade? (Barter)";
            string tradeWhy = C.BarterReason(BarterKind.Trade, h.Id);
            // Trade is listed when it is open, or when the hero leads the clan or their own party;
            // only those leaders see it greyed with its reason.
            if (tradeWhy == "" || clan.LeaderHeroId == h.Id || C.PartyOfHero(h.Id)?.LeaderHeroId == h.Id)
                c.Options.Add(new ConversationOption { Id = "deal:trade", Text = tradeText, Reason = tradeWhy });
        }

        /// <summary>Returns true when the option was a deal option and has been dealt with.</summary>
        internal bool AnswerDeal(Conversation c, string id)
        {
            // Returns false for any id that is not a deal or persuasion, so
            // ChooseConversationOption goes on to AnswerHero.
            Hero h = State.Heroes.Get(c.HeroId);
            Random r = TalkRandom(c, id);
            // Captive pleas carry the prisoner id after "persuade:free:", which is folded into one
            // case and split off again below.
            switch (id.StartsWith("persuade:free:", StringComparison.Ordinal) ? "persuade:free" : id)
            {
                case "court":
                    return BeginPersuasion(c, PersuasionGoal.Courtship, h, "",
                        Pick(r, "Oh? Then tell me something about yourself.",
                                "I am listening. Go on.",
                                "Very well. Let us talk, you and I."));
                case "persuade:recruit":
                    return BeginPersuasion(c, PersuasionGoal.RecruitClan, h, "",
                        Pick(r, "You want my house to swear to you? You had better make a good case.",
                                "Bold. Convince me, then.",
                                "I have sworn oaths before. Why should I swear one to you?"));
                case "persuade:free":
                    // A missing prisoner gives an empty target id, and First then returns "" for
                    // the line; the session start decides whether the plea can open.
                    Hero theirs = State.Heroes.Get(id.Substring("persuade:free:".Length));
                    return BeginPersuasion(c, PersuasionGoal.FreePrisoner, h, theirs?.Id ?? "",
                        Pick(r, First(theirs) + "? Why should I let a prize like that go?",
                                "And what makes you think I would do that?"));
                case "deal:recruit":
                    return BeginBarter(c, BarterKind.Recruit, h, Pick(r, "Then let us speak of terms.",
                                                                     "My house will want something for its oath."));
                case "deal:peace":
                    return BeginBarter(c, BarterKind.Peace, h, Pick(r, "Peace? Let us hear what you offer.",
                                                                   "Name your terms, and I will name mine."));
                case "deal:trade":
                    return BeginBarter(c, BarterKind.Trade, h, Pick(r, "Let us see what you have.", "What did you have in mind?"));
            }
            return false;
        }

        /// <summary>
        /// Begins a persuasion turn — an argument rather than a discussion. If it will not
        /// open, the reason is given and the ordinary options return.
        /// </summary>
        private bool BeginPersuasion(Conversation c, PersuasionGoal goal, Hero h, string targetId,
                                      string line)
        {
            // The conversation's party id is empty for hero talks and set for encounter talks, so
            // the same call serves both.
            PersuasionSession session = C.StartPersuasion(goal, h?.Id ?? "", targetId, c.PartyId);
            // Always returns true, opened or not, so the caller treats the id as handled. A
            // refusal shows the reason as the note and restores the ordinary options.
            if (session == null)
            {
                c.Lines.Add("Not now.");
                c.Note = C.PersuasionReason(goal, h?.Id ?? "", targetId, c.PartyId);
                RebuildOptions(c);
                return true;
            }
            // Once set, every further choice goes to AnswerPersuasion until the debate is
            // finished.
            c.Persuasion = session;
            c.Lines.Add(line);
            BuildPersuasionOptions(c);
            return true;
        }

        /// <summary>
        /// Begins a barter turn and announces it. A session that will not open is a matter
        /// of "not now": the reason is given and the ordinary options return.
        /// </summary>
        private bool BeginBarter(Conversation c, BarterKind kind, Hero h, string line)
        {
            // Returns true even when the barter will not open, for the same reason as
            // BeginPersuasion.
            BarterSession session = C.StartBarter(kind, h?.Id ?? "", c.PartyId);
            if (session == null)
            {
                c.Lines.Add("I think not.");
                c.Note = C.BarterReason(kind, h?.Id ?? "", c.PartyId);
                RebuildOptions(c);
                return true;
            }
            // Their terms offer the lord's own captives by default.
            if (kind == BarterKind.Trade)
                foreach (Hero p in C.BarterSystem.TheirCaptives(session))
                    C.SetBarterCount(session, BarterItemKind.Captive, p.Id, false, 1);
            // With the session attached, ChooseConversationOption acts on nothing but "bye" until
            // the barter closes, so the option list holds only that exit.
            c.Barter = session;
            c.Lines.Add(line);
            c.Options.Clear();
            c.Options.Add(new ConversationOption { Id = "bye", Text = "Never mind." });
            return true;
        }

        /// <summary>Rebuilds the options of either an encounter's talk or a hero conversation.</summary>
        private void RebuildOptions(Conversation c)
        {
            // Ended conversations keep their empty options. Encounter talks and hero talks have
            // separate builders; town talks do not come through here.
            if (c.Ended) return;
            if (c.EncounterId.Length > 0) BuildEncounterOptions(c);
            else BuildHeroOptions(c);
        }

        /// <summary>One option per argument still on the table, plus the concession.</summary>
        internal void BuildPersuasionOptions(Conversation c)
        {
            c.Options.Clear();
            // Each argument still on the table becomes "arg:" plus its id, with its skill and
            // chance shown as a whole percent: 0.35 shows as "35%".
            foreach (PersuasionArgument a in c.Persuasion.Arguments)
                c.Options.Add(new ConversationOption
                {
                    Id = "arg:" + a.Id,
                    Text = a.Text + "  (" + SkillWord(a.Skill) + ", " + (a.Chance * 100).ToString("0", CultureInfo.InvariantCulture) + "%)",
                });
            // Giving up is always on offer, beside the arguments.
            c.Options.Add(new ConversationOption { Id = "giveup", Text = "Let us leave it there." });
        }

        /// <summary>
        /// Spends an argument on the table, speaks the answer, and — once the debate is
        /// decided — applies its consequences and returns to the ordinary conversation.
        /// </summary>
        internal void AnswerPersuasion(Conversation c, string id)
        {
            // The session is kept in a local, because the conversation's reference is cleared
            // before the outcome is applied.
            PersuasionSession session = c.Persuasion;
            Hero h = State.Heroes.Get(session.HeroId);
            Random r = TalkRandom(c, "persuade:" + id);

            // Giving up abandons the session and then takes the same outcome path as a finished
            // debate, using whatever the session then reports as won.
            if (id == "giveup") C.AbandonPersuasion(session);
            else
            {
                // The "arg:" prefix is stripped before the argument is spent; the reaction line
                // reflects this single outcome.
                PersuasionOutcome outcome = C.Argue(session, id.StartsWith("arg:", StringComparison.Ordinal) ? id.Substring(4) : id);
                c.Lines.Add(Reaction(outcome, r));
                if (!session.Finished)
                {
                    // While undecided, the note shows progress against the requirement and the
                    // rounds left, and only the remaining arguments are offered.
                    c.Note = "Persuasion " + session.Progress + " of " + session.Required + " · " + session.RoundsLeft + " left";
                    BuildPersuasionOptions(c);
                    return;
                }
            }

            // Cleared before the goal handling, so later choices go back to the ordinary routing.
            c.Persuasion = null;
            switch (session.Goal)
            {
                case PersuasionGoal.Courtship:
                    // The session result travels in the note to the "court-done" answer, which
                    // adds the line and rebuilds the hero options itself.
                    c.Note = session.Result;
                    AnswerHero(c, "court-done");
                    return;
                case PersuasionGoal.RecruitClan:
                    // A won recruitment argument leads straight into a barter over terms, with no
                    // opening line of its own.
                    if (session.Won)
                    {
                        c.Lines.Add(Pick(r, "You make a fair case. Very well, let us talk of terms.",
                                            "I am persuaded. Now, what would you give for our oath?"));
                        // The talk continues about terms, as any other offer will.
                        BeginBarter(c, BarterKind.Recruit, h, "");
                        // Removes the blank line that BeginBarter added for the empty opener.
                        c.Lines.RemoveAll(l => l.Length == 0);
                        return;
                    }
                    c.Lines.Add(Pick(r, "No. My house stays where it is.", "I have heard enough. The answer is no."));
                    // A failed recruitment gives the day eleven days on as the next chance.
                    c.Note = "Try again on day " + (State.Clock.Day + 10 + 1) + ".";
                    break;
                case PersuasionGoal.FreePrisoner:
                {
                    // The prisoner is looked up again for the line; First and the null-conditional
                    // name tolerate a missing hero.
                    Hero prisoner = State.Heroes.Get(session.TargetId);
                    if (session.Won)
                    {
                        c.Lines.Add(Pick(r, "Very well. " + First(prisoner) + " may go.",
                                            "You have a way with words. I will let " + First(prisoner) + " go."));
                        c.Note = prisoner?.Name + " is free.";
                    }
                    else
                    {
                        c.Lines.Add(Pick(r, "No. " + First(prisoner) + " stays where they are.", "I am not moved."));
                        c.Note = "Try again in 7 days.";
                    }
                    break;
                }
                default:
                    // Every other goal, such as avoiding a fight, ends the talk on success; on
                    // failure the encounter options return.
                    if (session.Won)
                    {
                        c.Lines.Add(Pick(r, "Go, then. Before I change my mind.", "Fine. Ride on, and don't let me see you again today."));
                        c.Note = "You ride on without a fight.";
                        c.Ended = true;
                        return;
                    }
                    // The debate failed: back to the ordinary options.
                    c.Lines.Add(Pick(r, "Enough talk!", "Your words won't save you.", "Draw your sword."));
                    c.Note = "They won't hear any more of it.";
                    break;
            }
            // Reached by every decided debate except courtship, a won recruitment and a won
            // default goal.
            RebuildOptions(c);
        }

        /// <summary>
        /// Each outcome has its own set of lines; any outcome not listed falls back to a neutral
        /// line.
        /// </summary>
        private static string Reaction(PersuasionOutcome o, Random r)
        {
            switch (o)
            {
                case PersuasionOutcome.CriticalSuccess:
                    return Pick(r, "Hm. I had not thought of it like that.", "That is a fair point. A very fair point.", "You may be right.");
                case PersuasionOutcome.Success:
                    return Pick(r, "Perhaps.", "There is something in that.", "Go on.");
                case PersuasionOutcome.CriticalFailure:
                    return Pick(r, "Do you take me for a fool?", "That is an insult.", "You'd do better to keep quiet.");
                case PersuasionOutcome.Failure:
                    return Pick(r, "I am not convinced.", "Words. Only words.", "That does not move me.");
            }
            return "Let us leave it.";
        }

        // ==============================================================
        //  The barter — a turn within the conversation
        // ==============================================================

        /// <summary>
        /// Ends the barter and either closes the conversation or returns to it. The line
        /// announces the outcome rather than asking another turn's question.
        /// </summary>
        internal void CloseBarter(Conversation c)
        {
            // Does nothing when there is no barter or no conversation.
            BarterSession session = c?.Barter;
            if (session == null) return;
            c.Barter = null;
            // The barter's own line is not a question of its own.
            c.PlayerLine = "";
            c.Lines.Clear();
            Random r = TalkRandom(c, "barter");
            c.Turn++;

            // An accepted ransom, bribe or tribute ends the conversation; an accepted peace, trade
            // or recruitment returns to the talk.
            if (session.Accepted)
            {
                c.Note = session.Result;
                c.Lines.Add(Pick(r, "Then we have a deal.", "Agreed.", "Done. I will hold you to it."));
                // A ransom, a bribe or a tribute that is agreed ends the conversation.
                if (session.Kind == BarterKind.Ransom || session.Kind == BarterKind.Bribe || session.Kind == BarterKind.Tribute) { c.Ended = true; return; }
            }
            else
            {
                // On refusal the note is replaced only when the session left a result; a "bye"
                // from ChooseConversationOption blanks it first, so nothing is shown.
                c.Lines.Add(Pick(r, "As you wish.", "Another time, then."));
                if (session.Result.Length > 0) c.Note = session.Result;
                // A ransom conversation that ended without a deal is over too.
                if (session.Kind == BarterKind.Ransom) { c.Ended = true; return; }
            }
            // Over, too, when the hero has died, the encounter is gone, or there is nobody to return to.
            if (c.HeroId.Length > 0 && State.Heroes.Get(c.HeroId)?.State == HeroState.Dead) { c.Ended = true; return; }
            // An encounter talk ends once the pending encounter is no longer the one it was opened
            // for.
            if (c.EncounterId.Length > 0 && C.PendingPlayerEncounter?.Id != c.EncounterId) { c.Ended = true; return; }
            // With neither hero nor encounter there is no option builder to return to.
            if (c.HeroId.Length == 0 && c.EncounterId.Length == 0) { c.Ended = true; return; }
            // Otherwise the ordinary options come back, for the encounter or the hero.
            RebuildOptions(c);
        }

        // ==============================================================
        //  Talk during an encounter
        // ==============================================================

        /// <summary>
        /// Why you cannot talk to whoever has cut off your road just now, or "" if you can.
        /// Not available in ironman for a fight you started yourself: once battle is committed
        /// it is to be fought, not argued down.
        /// </summary>
        internal string EncounterTalkReason()
        {
            // Checks in order: a pending encounter awaiting a decision, the kind of encounter, the
            // must-fight flag, then an enemy leader party to address.
            Encounter e = C.PendingPlayerEncounter;
            if (e == null || e.Phase != EncounterPhase.AwaitingDecision) return "There is nobody to talk to.";
            if (e.Kind != EncounterKind.FieldBattle && e.Kind != EncounterKind.BanditAmbush) return "This is no place for talking.";
            if (e.MustFight) return "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
            // Talking needs an enemy leader party; "" means the talk can open.
            return C.PersuasionSystem.EnemyLeaderParty(e) != null ? "" : "There is nobody to talk to.";
        }

        internal Conversation StartEncounterTalk()
        {
            // Returns null whenever EncounterTalkReason gives a reason.
            if (EncounterTalkReason().Length > 0) return null;
            Encounter e = C.PendingPlayerEncounter;
            Party theirs = C.PersuasionSystem.EnemyLeaderParty(e);
            // The party may have no leader hero; the conversation then has an empty hero id and is
            // named and titled after the party and its clan.
            Hero leader = State.Heroes.Get(theirs.LeaderHeroId ?? "");
            Clan theirClan = State.Clans.Get(theirs.ClanId);
            // The seed depends only on the encounter id, so reopening talk in the same encounter
            // replays the same lines; PartyId lets persuasion and barter find the other side.
            Conversation c = new Conversation
            {
                HeroId = leader?.Id ?? "",
                Role = "encounter", EncounterId = e.Id, PartyId = theirs.Id,
                Name = leader?.Name ?? theirs.Name, Title = leader != null ? HeroTitle(leader) : (theirClan?.Name ?? ""),
                Seed = StableSeed("encounter:" + e.Id), Topic = "encounter",
            };
            // Meeting the leader this way also counts as having met them.
            if (leader != null && State.MetHeroes.Add(leader.Id)) State.Touch();

            Random r = TalkRandom(c, "greet");
            bool bandit = theirClan != null && theirClan.IsBandit;
            // True when the player's party started the encounter; the other side then protests at
            // being stopped, and otherwise it makes demands.
            bool theyInitiated = e.InitiatorPartyId == State.PlayerPartyId;
            c.Lines.Add(theyInitiated
                ? bandit
                    ? Pick(r, "What do you want? We've done nothing to you.", "Back off, or you'll regret it.")
                    : Pick(r, "Why do you bar our way?", "What is the meaning of this?")
                : bandit
                    ? Pick(r, "Your money or your life. Your choice.", "Hand over what you've got and nobody gets hurt.", "Well, well. Look what wandered into our hands.")
                    : Pick(r, "You are caught. Yield, or fight.", "There is no escape for you here.", "Lay down your arms."));
            BuildEncounterOptions(c);
            return c;
        }

        internal void BuildEncounterOptions(Conversation c)
        {
            c.Options.Clear();
            Encounter e = C.PendingPlayerEncounter;
            // An encounter that has gone, or has been replaced by another, ends the talk.
            if (e == null || e.Id != c.EncounterId) { c.Ended = true; return; }

            // Whoever started the encounter decides the menu: the player who stopped someone may
            // demand tribute; a player who was stopped may argue or bribe.
            if (e.InitiatorPartyId == State.PlayerPartyId)
            {
                // You stopped them: demand what they carry.
                c.Options.Add(new ConversationOption { Id = "tribute", Text = "Hand over what you carry and you may go. (Barter)",
                                                       Reason = C.BarterReason(BarterKind.Tribute, c.HeroId, c.PartyId) });
            }
            else
            {
                // They stopped you: argue your way past, or pay. Both start a turn of their own.
                c.Options.Add(new ConversationOption { Id = "avoid", Text = "Must we fight? (Persuade)",
                                                       Reason = C.PersuasionReason(PersuasionGoal.AvoidFight, c.HeroId, "", c.PartyId) });
                c.Options.Add(new ConversationOption { Id = "bribe", Text = "Perhaps some coin would settle this. (Barter)",
                                                       Reason = C.BarterReason(BarterKind.Bribe, c.HeroId, c.PartyId) });
            }
            // Ending the talk is always available and leaves the fight to be settled.
            c.Options.Add(new ConversationOption { Id = "bye", Text = "Enough talk." });
        }

        internal void AnswerEncounter(Conversation c, string id)
        {
            // The leader may be missing; BeginPersuasion and BeginBarter pass an empty hero id in
            // that case.
            Hero h = State.Heroes.Get(c.HeroId);
            Random r = TalkRandom(c, id);
            switch (id)
            {
                // Ends the talk; it returns nothing, so the encounter still has to be decided.
                case "bye": c.Lines.Add(Pick(r, "So be it.", "Then let it be settled with steel.")); c.Ended = true; break;
                case "avoid":
                    // Persuasion and barter open within the conversation; when they will not open,
                    // their reason is shown and the encounter options are rebuilt.
                    BeginPersuasion(c, PersuasionGoal.AvoidFight, h, "", Pick(r, "Talk, then. Quickly.", "You have until I lose patience.", "Convince me."));
                    break;
                case "bribe":
                    BeginBarter(c, BarterKind.Bribe, h, Pick(r, "Now you're talking sense. How much?", "Coin, you say? Let's hear it."));
                    break;
                case "tribute":
                    BeginBarter(c, BarterKind.Tribute, h, Pick(r, "All right, all right. What do you want?", "Take it, then. Just let us go."));
                    break;
                // Unknown ids just rebuild the encounter options, which also ends the talk if the
                // encounter has gone.
                default: BuildEncounterOptions(c); break;
            }
        }
    }
}
