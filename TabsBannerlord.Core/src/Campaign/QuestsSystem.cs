using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    // Quests: offers from lords, notables and tavern strangers, decided once per
    // giver per week; accepting, staging and ending them, with rewards held in
    // escrow; the Journal's quest and contract entries; and the helpers the
    // quest templates use (spots on the map, bandit bands, troops handed over).
    // Up to four quests run at once, one of them tracked.
    internal sealed class QuestsSystem
    {
        private const int QuestCap = 4;

        private readonly Campaign C;
        internal QuestsSystem(Campaign host) { C = host; }

        // Forwarders to the host's quest state and tables, so the bodies below
        // read as they did when this code lived inside Campaign.cs.
        private static Campaign.QuestTemplate[] AllQuestTemplates => Campaign.AllQuestTemplates;

        private NavGrid Nav => C.Nav;
        private CampaignState State => C.State;

        public void EnsureQuestFields()
        {
            var changed = false;
            if (State.Quests == null) { State.Quests = new QuestsState(); changed = true; }
            // Saves from before quests existed lack some or all of this state.
            var q = State.Quests;
            if (q.Quests == null) { q.Quests = new List<QuestState>(); changed = true; }
            if (q.GiverNextDay == null) { q.GiverNextDay = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (q.StoriesTold == null) { q.StoriesTold = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (q.Sites == null) { q.Sites = new List<DiscoverySite>(); changed = true; }
            if (q.TrackedQuestId == null) { q.TrackedQuestId = ""; changed = true; }
            if (q.NextQuestNumber < 1) { q.NextQuestNumber = 1; changed = true; }
            // Quests saved without a log are given an empty one, so QuestLog and the journal can
            // rely on it.
            foreach (var old in q.Quests.Where(x => x != null && x.Log == null))
            { old.Log = new List<QuestLogLine>(); changed = true; }
            if (!q.Started)
            {
                // Started is set before the sites are placed, so a save made from here on never
                // places them again.
                q.Started = true;
                q.LastDay = State.Clock.Day;
                // First start: place the discovery sites.
                C.PlaceDiscoverySites();
                changed = true;
            }
            // The save is marked changed only if something was actually filled in.
            if (changed) State.Touch();
        }

        // Quests under way.
        public IEnumerable<QuestState> ActiveQuests =>
            State.Quests?.Quests?.Where(x => x != null && x.Status == QuestStatus.Active) ?? Enumerable.Empty<QuestState>();

        public QuestState Quest(string id) => State.Quests?.Quests?.FirstOrDefault(x => x != null && x.Id == id);

        // The template a saved quest grew out of, by the id it was given - by
        // name rather than by catalogue position, so reordering or adding
        // templates never disturbs a live campaign.
        // Null for a template that has since gone from this build.
        internal Campaign.QuestTemplate TemplateOf(QuestState q) => q == null ? null : QuestTemplateFor(q.TemplateId);

        internal static Campaign.QuestTemplate QuestTemplateFor(string id)
        {
            foreach (var t in AllQuestTemplates) if (t.Id == id) return t;
            return null;
        }

        public static IEnumerable<string> QuestTemplateIds => AllQuestTemplates.Select(t => t.Id);

        // Whoever asks for work: a tavern stranger ("tavern:" plus the town's
        // id), a notable, or a living lord of another clan, met at the player's
        // meeting place.
        internal Campaign.QuestGiver ResolveGiver(string giverId)
        {
            if (string.IsNullOrEmpty(giverId)) return null;
            if (giverId.StartsWith("tavern:", StringComparison.Ordinal))
            {
                // Substring(7) strips "tavern:". Only a town has a tavern stranger.
                var t = State.Settlements.Get(giverId.Substring(7));
                return t == null || t.Type != SettlementType.Town ? null : new Campaign.QuestGiver
                { Id = giverId, Kind = "tavern", Settlement = t, Name = TavernStrangerName(t) };
            }
            // A notable resolves by id first, before any lord.
            var nb = State.Notables?.FirstOrDefault(n => n.Id == giverId);
            if (nb != null)
            {
                var t = State.Settlements.Get(nb.SettlementId);
                if (t == null || !nb.IsAlive) return null;
                return new Campaign.QuestGiver
                {
                    Id = giverId, Notable = nb, Settlement = t, Name = nb.Name,
                    Kind = t.Type == SettlementType.Village ? "village"
                        : t.Type == SettlementType.Castle ? "castle" : "town"
                };
            }
            var lord = State.Heroes.Get(giverId);
            // A lord of the player's own clan never gives work.
            if (lord == null || lord.State != HeroState.Active || lord.Occupation != HeroOccupation.Lord ||
                lord.ClanId == State.PlayerClanId) return null;
            var c = State.Clans.Get(lord.ClanId);
            if (c == null || c.IsEliminated || c.IsBandit) return null;
            return new Campaign.QuestGiver { Id = giverId, Kind = "lord", Hero = lord, Name = lord.Name, Settlement = C.MeetingPlace() };
        }

        // The stranger with work at a tavern: the name is stable per town, so
        // a quest followed up names them the way you remember them.
        internal string TavernStrangerName(Settlement town) =>
            new[] { "Old Bertram", "Grizzled Hilde", "One-Eyed Rolf", "Mother Agathe", "Toothless Wim", "Sir Dunmore (retired)", "Crooked Annik", "Long Tobias" }
            /// <summary>
            /// A stable hash of the town id picks one of the 8 names, so a given town always shows
            /// the same stranger.
            /// </summary>
            [(int)(StableHash.Fnv1a64("stranger|" + town.Id) % 8)];

        // A giver's per-week roll for work, keyed to the seed of the campaign
        // being played.
        internal RandomStream QuestWeekRandom(string giverId, long week)
        {
            // The stream is keyed by giver and week number and seeded by the campaign. It repeats
            // exactly for the same pair, and that is what keeps an offer stable across repeated
            // asks.
            return new RandomStream("quests|" + giverId + "|" + week.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
        }

        // The quest offered or under way from this giver - by notable, by lord,
        // or by the tavern it was asked for at.
        internal QuestState OpenQuestFrom(string giverId) =>
            State.Quests.Quests.FirstOrDefault(q => q != null &&
                (q.Status == QuestStatus.Offered || q.Status == QuestStatus.Active) &&
                (q.GiverNotableId == giverId || q.GiverHeroId == giverId ||
                 (q.GiverName.Length > 0 && "tavern:" + q.GiverSettlementId == giverId &&
                  q.Source == QuestSource.Chain && string.IsNullOrEmpty(q.GiverNotableId))));

        public string QuestWorkReason(string giverId)
        {
            if (State.Quests == null || !State.Quests.Started) return "Nobody has work for you yet.";
            var g = ResolveGiver(giverId);
            if (g == null) return "They have no work for you.";
            // An empty reason means the player may go ahead. An open quest from this giver counts
            // as such, and AskForWork then hands that quest back.
            if (OpenQuestFrom(giverId) != null) return "";
            if (State.Quests.GiverNextDay.TryGetValue(giverId, out var next) && next > State.Clock.Day)
                return g.Name + " has nothing more for you for now (until day " + (next + 1) + ").";
            if (g.Kind == "lord" && C.HeroIsEnemy(g.Hero)) return g.Name + " will not give work to an enemy.";
            // Lords and tavern strangers skip the friendly-settlement check.
            if (g.Kind != "lord" && g.Kind != "tavern" && !C.ContractFriendlySettlement(g.Settlement))
                return "Nobody here will deal with you.";
            return BuildQuestOffer(g, out var why) != null ? "" : why;
        }

        // Builds an offer by handing the giver's week's roll to each kind of quest
        // they give, in turn, until one has something to ask for. The roll (50/25/65
        // by giver kind) decides whether the giver has work this week, not which
        // kind the work is. A chain story is offered only if it was never told
        // and none of it is open.
        internal QuestState BuildQuestOffer(Campaign.QuestGiver giver, out string why)
        {
            why = giver.Name + " has no work for you this week.";
            var week = State.Clock.Day / 7;
            var rng = QuestWeekRandom(giver.Id, week);
            var chance = giver.Kind == "lord" ? 50 : giver.Kind == "tavern" ? 25 : 65;
            // The roll comes first on the week stream, so it is also fixed per giver and week.
            // Below the chance means there is work: 50 for a lord, 25 for a tavern stranger, 65
            // for a notable.
            if (rng.Range(0, 100) >= chance) return null;
            var candidates = AllQuestTemplates.Where(t => t.GiverKinds.Contains(giver.Kind) &&
                (t.Source != QuestSource.Chain ||
                 (!State.Quests.StoriesTold.ContainsKey(t.Id) &&
                  !State.Quests.Quests.Any(q => q.TemplateId == t.Id &&
                    (q.Status == QuestStatus.Active || q.Status == QuestStatus.Offered))))).ToList();
            // This is a Fisher-Yates shuffle drawn from the giver's week stream. The same giver in
            // the same week always tries the templates in the same order, so asking again that
            // week gives the same answer.
            for (var i = candidates.Count - 1; i > 0; i--) { var j = rng.Range(0, i + 1); var tmp = candidates[i]; candidates[i] = candidates[j]; candidates[j] = tmp; }
            foreach (var t in candidates)
            {
                var q = t.TryOffer(C, giver, rng);
                if (q != null) return FillOffer(q, t, giver);
            }
            return null;
        }

        internal QuestState FillOffer(QuestState q, Campaign.QuestTemplate t, Campaign.QuestGiver giver)
        {
            q.TemplateId = t.Id;
            q.Source = t.Source;
            q.Status = QuestStatus.Offered;
            q.OfferedMinute = State.Clock.Minute;
            // The offer stands until the week turns, counted in minutes. Day 10 is in week 1, so
            // the deadline is (1 + 1) * 7 * 1440 = 20160, the first minute of day 14.
            q.DeadlineMinute = (State.Clock.Day / 7 + 1) * 7 * 1440;  // it stands until this week turns
            q.GiverName = giver.Name;
            q.GiverSettlementId = giver.Settlement?.Id ?? q.GiverSettlementId;
            if (giver.Notable != null) { q.GiverNotableId = giver.Notable.Id; q.GiverClanId = giver.Settlement?.OwnerClanId ?? ""; }
            if (giver.Hero != null) { q.GiverHeroId = giver.Hero.Id; q.GiverClanId = giver.Hero.ClanId; }
            return q;
        }

        public CommandResult DeveloperOfferQuest(string templateId, string giverId, out string questId)
        {
            questId = "";
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            if (State.Quests == null || !State.Quests.Started) EnsureQuestFields();
            var t = QuestTemplateFor(templateId);
            var giver = ResolveGiver(giverId);
            if (t == null) return CommandResult.Fail("Unknown kind of quest.");
            if (giver == null) return CommandResult.Fail("Nobody to give it.");
            if (!t.GiverKinds.Contains(giver.Kind)) return CommandResult.Fail(giver.Name + " does not give that kind of task.");
            // A giver holds one quest at a time, developer tools included.
            if (OpenQuestFrom(giverId) != null)
                return CommandResult.Fail(giver.Name + " already has a task for you.");
            // The developer path uses its own key and the day rather than the week. Forcing an
            // offer draws nothing from the giver's weekly roll.
            var q = t.TryOffer(C, giver, QuestWeekRandom(giverId + "|developer|" + templateId, State.Clock.Day));
            if (q == null) return CommandResult.Fail("That task does not fit " + giver.Name + " or the world just now.");
            FillOffer(q, t, giver);
            // The post-increment hands out the current number and advances the counter, so quest
            // ids are never reused within a campaign.
            q.Id = "quest." + State.Quests.NextQuestNumber++.ToString(CultureInfo.InvariantCulture);
            State.Quests.Quests.Add(q);
            questId = q.Id;
            State.Touch();
            return CommandResult.Success("Developer: " + giver.Name + " offers \"" + q.Title + "\".");
        }

        public CommandResult DeveloperRevealSites()
        {
            if (!State.DeveloperTools) return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            if (State.Quests == null || !State.Quests.Started) EnsureQuestFields();
            var n = 0;
            foreach (var s in State.Quests.Sites.Where(x => !x.Found && string.IsNullOrEmpty(x.QuestId))) { s.Found = true; s.FoundMinute = State.Clock.Minute; n++; }
            State.Touch();
            return CommandResult.Success("Developer: " + n + " hidden places revealed.");
        }

        public CommandResult AskForWork(string giverId, out string questId)
        {
            questId = "";
            var reason = QuestWorkReason(giverId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // An offer already open with this giver stands: hand it back rather
            // than building another.
            var open = OpenQuestFrom(giverId);
            if (open != null) { questId = open.Id; return CommandResult.Success(""); }
            var giver = ResolveGiver(giverId);
            var q = BuildQuestOffer(giver, out reason);
            if (q == null) return CommandResult.Fail(reason);
            // The same counter as the developer path, so ids stay unique whichever route created
            // the offer.
            q.Id = "quest." + State.Quests.NextQuestNumber++.ToString(CultureInfo.InvariantCulture);
            State.Quests.Quests.Add(q);
            questId = q.Id;
            State.Touch();
            return CommandResult.Success("");
        }

        // What quest prompts are judged against: who the player is talking to,
        // the settlement the party is in, and the site here.
        internal Campaign.QuestContext PlayerQuestContext(Hero talkingTo = null)
        {
            var p = State.PlayerParty;
            var here = p != null && p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
            return new Campaign.QuestContext { TalkingTo = talkingTo, Here = here, Site = C.SiteHere() };
        }

        // Why the player cannot act on a quest just now; empty when free to.
        internal string QuestActionReason()
        {
            if (C.AwaitingHeir || C.LineEnded) return "Choose your heir first.";
            var party = State.PlayerParty;
            var hero = State.PlayerHero;
            if (party == null || hero == null || hero.State != HeroState.Active) return "Your character is not free.";
            var activity = State.Player.Activity;
            if (activity == PlayerActivity.Captive) return "You are a prisoner.";
            if (activity == PlayerActivity.InBattle || activity == PlayerActivity.InEncounter) return "Finish the encounter first.";
            if (!State.Player.LastReportSeen && State.Player.LastReport != null) return "Read the battle report first.";
            if (C.DisguiseBlockReason().Length > 0) return C.DisguiseBlockReason();
            if (C.TournamentBusyReason().Length > 0) return C.TournamentBusyReason();
            return "";
        }

        // A quest's prompt - the offer, or the stage under way - as a
        // StoryPrompt the UI can show. Null when there is nothing here to answer.
        public StoryPrompt QuestPrompt(string questId, string talkingToHeroId = "")
        {
            var q = Quest(questId);
            var t = TemplateOf(q);
            if (q == null || t == null) return null;
            var ctx = PlayerQuestContext(State.Heroes.Get(talkingToHeroId ?? ""));
            if (q.Status == QuestStatus.Offered)
            {
                var p = new StoryPrompt
                {
                    Kind = "quest",
                    SubjectId = q.Id,
                    Title = q.Title,
                    Speaker = q.GiverName,
                    SpeakerRole = GiverRole(q)
                };
                p.Lines.AddRange(t.OfferLines(C, q));
                var busy = QuestActionReason();
                var open = ActiveQuests.Count();
                // Each template speaks its own offer options.
                var options = t.OfferOptions(C, q, ctx);
                // Handing the task to a companion, when the delegation system
                // has such an option for it.
                var delegation = C.QuestDelegationSystem.OfferOption(t, q);
                if (delegation != null) options.Add(delegation);
                foreach (var o in options)
                {
                    // The busy reason and the cap are applied only to options that have no reason
                    // of their own, so a template's own refusal is the one shown.
                    if (o.Reason.Length == 0 && busy.Length > 0) o.Reason = busy;
                    // The cap counts quests under way, not offers. The offer is still shown, but
                    // accepting it is blocked at 4.
                    if (o.Reason.Length == 0 && open >= QuestCap)
                        o.Reason = "You already have " + QuestCap + " quests under way. Finish or abandon one first.";
                    p.Options.Add(o);
                }
                p.Options.Add(new StoryOption { Id = "decline", Text = "Not now." });
                p.Note = "Reward: " + (q.Reward > 0 ? q.Reward.ToString("N0") + " denars" : "their gratitude") + " · " +
                         QuestDurationText(t) + ".";
                return p;
            }
            // A quest a companion is carrying has no prompt for the player. ChooseQuestOption then
            // refuses every choice on it.
            if (q.Status != QuestStatus.Active || QuestDelegationSystem.IsDelegated(q)) return null;
            var stage = t.Stage(C, q, ctx);
            if (stage == null) return null;
            stage.Kind = "quest";
            stage.SubjectId = q.Id;
            if (stage.Title.Length == 0) stage.Title = q.Title;
            var reason = QuestActionReason();
            if (reason.Length > 0)
                foreach (var o in stage.Options)
                    if (o.Reason.Length == 0 && o.Id != "close") o.Reason = reason;
            return stage;
        }

        // How long the task gives you, as prose.
        internal static string QuestDurationText(Campaign.QuestTemplate t)
        {
            return t.Days + " days to do it";
        }

        // Who a task is sent by, as prose.
        internal string GiverRole(QuestState q)
        {
            if (!string.IsNullOrEmpty(q.GiverHeroId))
            {
                var h = State.Heroes.Get(q.GiverHeroId);
                var clan = State.Clans.Get(h?.ClanId ?? "");
                return clan == null ? "" : "of " + clan.Name;
            }
            var n = State.Notables?.FirstOrDefault(x => x.Id == q.GiverNotableId);
            var s = State.Settlements.Get(q.GiverSettlementId);
            if (n != null) return n.Occupation + (s != null ? " of " + s.Name : "");
            return s == null ? "" : "in the tavern of " + s.Name;
        }

        public CommandResult ChooseQuestOption(string questId, string optionId, string talkingToHeroId = "")
        {
            var q = Quest(questId);
            var t = TemplateOf(q);
            if (q == null || t == null) return CommandResult.Fail("That quest's gone.");
            // Options are checked against a freshly built prompt, so only a choice open right now
            // is accepted, with its current reason.
            var prompt = QuestPrompt(questId, talkingToHeroId);
            if (prompt == null) return CommandResult.Fail("Nothing to decide here.");
            var o = prompt.Options.FirstOrDefault(x => x.Id == optionId);
            if (o == null) return CommandResult.Fail("That choice is not open.");
            if (!o.Enabled) return CommandResult.Fail(o.Reason);
            var ctx = PlayerQuestContext(State.Heroes.Get(talkingToHeroId ?? ""));
            if (q.Status == QuestStatus.Offered)
            {
                if (optionId == "decline")
                {
                    // A declined offer is removed rather than closed, so it never appears in the
                    // journal.
                    State.Quests.Quests.Remove(q);
                    // Turning work down leaves the giver without work for you
                    // until the week turns.
                    State.Quests.GiverNextDay[GiverKey(q)] = (State.Clock.Day / 7 + 1) * 7;
                    State.Touch();
                    return CommandResult.Success("You turned the task down.");
                }
                q.Approach = optionId;
                q.AcceptedMinute = State.Clock.Minute;
                q.StageMinute = State.Clock.Minute;
                q.DeadlineMinute = State.Clock.Minute + t.Days * 1440;
                q.Status = QuestStatus.Active;
                // Delegation is the one template-independent approach; the
                // delegation system takes it over.
                var started = optionId == "delegate" ? C.QuestDelegationSystem.Accept(t, q) : t.Accept(C, q, optionId, ctx);
                if (!started.Ok)
                {
                    // A failed accept leaves the offer standing as it was.
                    q.Status = QuestStatus.Offered;
                    q.Approach = "";
                    q.AcceptedMinute = -1;
                    // This restores the same week-turn deadline FillOffer set, so a failed accept
                    // leaves nothing of the attempt on the offer.
                    q.DeadlineMinute = (State.Clock.Day / 7 + 1) * 7 * 1440;
                    return started;
                }
                // The status is read again because Accept may already have closed the quest. A
                // quest that is no longer Active is neither logged as accepted nor tracked.
                if (q.Status == QuestStatus.Active)
                {
                    QuestLog(q, "Accepted: " + o.Text);
                    // It is tracked unless another quest under way already is.
                    if (string.IsNullOrEmpty(State.Quests.TrackedQuestId) ||
                        Quest(State.Quests.TrackedQuestId)?.Status != QuestStatus.Active)
                        State.Quests.TrackedQuestId = q.Id;
                    // Quest links carry only ids that are set.
                    State.AddLog(LogCategory.Info, "Quest accepted: " + q.Title + ".", QuestLinks(q));
                }
                State.Touch();
                return started;
            }
            // Otherwise the choice answers the stage under way.
            var result = t.Choose(C, q, optionId, ctx);
            State.Touch();
            return result;
        }

        // The key a giver's next-work day is kept under: the lord, else the
        // notable, else the tavern of the giver's settlement.
        internal static string GiverKey(QuestState q) =>
            !string.IsNullOrEmpty(q.GiverHeroId) ? q.GiverHeroId
            : !string.IsNullOrEmpty(q.GiverNotableId) ? q.GiverNotableId
            : "tavern:" + q.GiverSettlementId;

        public string AbandonQuestReason(string questId)
        {
            var q = Quest(questId);
            return q == null || q.Status != QuestStatus.Active ? "That quest isn't under way." : "";
        }

        public CommandResult AbandonQuest(string questId)
        {
            var reason = AbandonQuestReason(questId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var q = Quest(questId);
            // Giving a task up costs 3 relation with the giver and starts the 7-day cooldown.
            EndQuest(q, QuestStatus.Cancelled, "You gave the task up.", 3);
            return CommandResult.Success("You gave up: " + q.Title + ".");
        }

        public CommandResult TrackQuest(string questId)
        {
            if (string.IsNullOrEmpty(questId))
            {
                State.Quests.TrackedQuestId = "";
                State.Touch();
                return CommandResult.Success("No quest is tracked.");
            }
            var q = Quest(questId);
            if (q == null || q.Status != QuestStatus.Active)
                return CommandResult.Fail("You can only track a quest that's under way.");
            State.Quests.TrackedQuestId = q.Id;
            State.Touch();
            return CommandResult.Success("Tracking: " + q.Title + ".");
        }

        public QuestState TrackedQuest
        {
            get
            {
                var q = Quest(State.Quests?.TrackedQuestId ?? "");
                return q != null && q.Status == QuestStatus.Active ? q : null;
            }
        }

        // One line in a quest's history; the journal keeps the last 30 of each,
        // bounded so the save stays small.
        internal void QuestLog(QuestState q, string text)
        {
            if (q.Log == null) q.Log = new List<QuestLogLine>();
            q.Log.Add(new QuestLogLine { Minute = State.Clock.Minute, Text = text });
            // Only one line is added per call, so removing the first line keeps the log at no more
            // than 30 entries.
            if (q.Log.Count > 30) q.Log.RemoveAt(0);
        }

        internal string[] QuestLinks(QuestState q) =>
            new[] { q.GiverSettlementId, q.GiverHeroId, q.TargetSettlementId, q.TargetHeroId }.Where(x => !string.IsNullOrEmpty(x)).ToArray();

        internal void EndQuest(QuestState q, QuestStatus status, string result, int relationPenalty = 0)
        {
            // Only an offered or active quest can end. A second call on a closed quest does
            // nothing, so no reward is paid or refunded twice.
            if (q.Status != QuestStatus.Active && q.Status != QuestStatus.Offered) return;
            // Payment comes before the refund. After a success the reward has already moved, and
            // the refund only returns what is left: the player's own stake, or a reward kept back
            // by the overflow guard.
            if (status == QuestStatus.Succeeded) PayQuestEscrow(q);
            // Whatever is still held goes back to whoever paid it.
            RefundQuestEscrow(q);
            q.Status = status;
            q.EndedMinute = State.Clock.Minute;
            q.Result = result;
            QuestLog(q, result);
            // A delegation still running on it is called back.
            C.QuestDelegationSystem.Return(q);
            if (relationPenalty > 0)
            {
                if (!string.IsNullOrEmpty(q.GiverNotableId))
                    C.AdjustNotableRelation(q.GiverNotableId, -relationPenalty, "quest " + status.ToString().ToLowerInvariant());
                else if (!string.IsNullOrEmpty(q.GiverHeroId) && State.Clans.Get(q.GiverClanId)?.IsEliminated == false)
                    C.AdjustClanRelation(State.PlayerClanId, q.GiverClanId, -relationPenalty);
            }
            // A success blocks the giver for 3 days and any other ending for 7. This overwrites
            // any earlier next-work day for the same key.
            State.Quests.GiverNextDay[GiverKey(q)] = State.Clock.Day + (status == QuestStatus.Succeeded ? 3 : 7);
            // A chain story recorded here is never offered again, because BuildQuestOffer skips
            // any template in StoriesTold.
            if (q.Source == QuestSource.Chain) State.Quests.StoriesTold[q.TemplateId] = State.Clock.Day;
            // Tracking passes to the quest under way with the nearest deadline, with ties broken
            // by ordinal id. With none left it becomes empty.
            if (State.Quests.TrackedQuestId == q.Id)
                State.Quests.TrackedQuestId = ActiveQuests.Where(x => x.Id != q.Id).OrderBy(x => x.DeadlineMinute)
                    .ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault()?.Id ?? "";
            var verdict = status == QuestStatus.Failed ? "Quest failed" : status == QuestStatus.Succeeded ? "Quest done" : "Quest closed";
            var line = verdict + ": " + q.Title + ". " + result;
            State.AddLog(status == QuestStatus.Succeeded ? LogCategory.Info : LogCategory.Warning, line, QuestLinks(q));
            C.Raise(CampaignEventKind.Info, line, false, QuestLinks(q));
            // Pruning runs after the status change, so this quest counts as closed. It stays if it
            // still holds escrow.
            PruneQuestHistory();
            State.Touch();
        }

        // Closed quests stay in the journal for a while, but not forever: only
        // the latest 40 are kept. A closed quest still holding escrow is kept
        // until that is settled.
        internal void PruneQuestHistory()
        {
            var closed = State.Quests.Quests
                .Where(x => x.Status != QuestStatus.Active && x.Status != QuestStatus.Offered && x.Escrow == 0)
                .OrderBy(x => x.EndedMinute)
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .ToList();
            // The list is oldest first, so the loop drops the oldest surplus. With 45 closed
            // quests it removes the first 5; with 40 or fewer it removes none.
            for (var i = 0; i < closed.Count - 40; i++) State.Quests.Quests.Remove(closed[i]);
        }

        // ---- quest escrow ------------------------------------------------

        // Holds a quest's reward from its payer - a settlement's market or a
        // clan - until the quest ends; false when the payer cannot afford it.
        internal bool HoldQuestEscrow(QuestState q, long amount, Clan clan, Settlement market)
        {
            // A zero or negative reward counts as held without touching any purse.
            // HoldPlayerEscrow instead returns false for zero.
            if (amount <= 0) return true;
            if (market != null)
            {
                if (market.Market == null || market.Market.Gold < amount) return false;
                market.Market.Gold -= amount;
                q.EscrowFrom = "market:" + market.Id;
            }
            else
            {
                if (clan == null || clan.IsEliminated || clan.Gold < amount) return false;
                State.Transact(clan, -amount, LedgerAccount.Quest, "Quest reward held: " + q.Title);
                q.EscrowFrom = "clan:" + clan.Id;
            }
            q.Escrow = amount;
            q.Reward = amount;
            return true;
        }

        internal bool HoldPlayerEscrow(QuestState q, long amount)
        {
            // A player stake must be positive. Zero is refused here, unlike a payer's reward.
            if (amount <= 0 || State.PlayerClan.Gold < amount) return false;
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Quest, "Held for a quest: " + q.Title);
            q.EscrowFrom = "player";
            q.Escrow = amount;
            return true;
        }

        // Pay what was held against the completing quest to the player; the
        // player's own stake is only ever refunded.
        internal void PayQuestEscrow(QuestState q)
        {
            if (q.Escrow <= 0 || q.EscrowFrom == "player") return;
            // A reward that would overflow the purse stays held in the escrow.
            if (State.PlayerClan.Gold > long.MaxValue - q.Escrow) return;
            State.Transact(State.PlayerClan, q.Escrow, LedgerAccount.Quest, "Quest reward: " + q.Title);
            q.Escrow = 0;
        }

        internal void RefundQuestEscrow(QuestState q)
        {
            if (q.Escrow <= 0) return;
            var payer = q.EscrowFrom ?? "";
            if (payer == "player")
            {
                State.Transact(State.PlayerClan, q.Escrow, LedgerAccount.Quest, "Returned from a quest: " + q.Title);
                q.Escrow = 0;
                return;
            }
            if (payer.StartsWith("market:", StringComparison.Ordinal))
            {
                // Substring(7) strips "market:". If the settlement or its market is gone, the
                // escrow stays on the quest for a later try.
                var s = State.Settlements.Get(payer.Substring(7));
                if (s?.Market != null)
                {
                    s.Market.Gold += q.Escrow;
                    q.Escrow = 0;
                    return;
                }
            }
            else if (payer.StartsWith("clan:", StringComparison.Ordinal))
            {
                // Substring(5) strips "clan:". A missing clan or a purse that would overflow
                // leaves the escrow in place, and DailyQuests tries again each day.
                var c = State.Clans.Get(payer.Substring(5));
                if (c != null && c.Gold <= long.MaxValue - q.Escrow)
                {
                    State.Transact(c, q.Escrow, LedgerAccount.Quest, "Unused quest reward returned");
                    q.Escrow = 0;
                }
            }
        }

        internal long MoveMarketGold(Settlement from, Settlement to, long amount)
        {
            if (from?.Market == null || to?.Market == null || amount <= 0) return 0;
            amount = Math.Min(amount, from.Market.Gold);
            from.Market.Gold -= amount;
            to.Market.Gold += amount;
            return amount;
        }

        internal bool PlayerPaysMarket(Settlement s, long amount, string reason)
        {
            if (s?.Market == null || amount <= 0 || State.PlayerClan.Gold < amount) return false;
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Quest, reason);
            s.Market.Gold += amount;
            return true;
        }

        internal static double Clamp100(double v) => Math.Max(0, Math.Min(100, v));

        internal void DailyQuests()
        {
            var quests = State.Quests;
            // This runs at most once per game day. LastDay is advanced before any work, so a
            // re-entry on the same day returns at once.
            if (quests == null || !quests.Started || quests.LastDay >= State.Clock.Day) return;
            quests.LastDay = State.Clock.Day;
            State.Touch();
            // Offers left standing past their week lapse without trace.
            quests.Quests.RemoveAll(q => q != null && q.Status == QuestStatus.Offered &&
                State.Clock.Minute >= q.DeadlineMinute);
            // The loop works on a copy in ordinal id order. EndQuest and pruning change the list
            // during the loop, and the order keeps the daily outcome the same from run to run.
            foreach (var q in quests.Quests.Where(x => x != null && x.Status == QuestStatus.Active)
                .OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                var t = TemplateOf(q);
                if (t == null) { EndQuest(q, QuestStatus.Cancelled, "This kind of task is no longer known."); continue; }
                if (QuestDelegationSystem.IsDelegated(q)) C.QuestDelegationSystem.Daily(q, t); else t.Daily(C, q);
                // The daily step may itself have ended the quest. It is then left alone here.
                if (q.Status != QuestStatus.Active) continue;
                var gone = QuestParticipantsReason(q, t);
                if (gone.Length > 0) EndQuest(q, QuestStatus.Cancelled, gone);
                else if (q.DeadlineMinute <= State.Clock.Minute) EndQuest(q, QuestStatus.Failed, "Time ran out.", 3);
            }
            // Closed quests that still hold escrow try again to return it to
            // whoever paid it.
            foreach (var q in quests.Quests.Where(x => x != null && x.Status != QuestStatus.Active && x.Escrow > 0).ToList())
                RefundQuestEscrow(q);
        }

        internal string QuestParticipantsReason(QuestState q, Campaign.QuestTemplate t)
        {
            if (!string.IsNullOrEmpty(q.GiverHeroId))
            {
                var lord = State.Heroes.Get(q.GiverHeroId);
                if (lord == null || lord.State == HeroState.Dead) return q.GiverName + " is dead; nobody will see the task through.";
                var lordClan = State.Clans.Get(lord.ClanId);
                if (lordClan == null || lordClan.IsEliminated) return q.GiverName + "'s clan is no more.";
                if (State.AreHostile(State.PlayerClan, lordClan)) return "You are at war with " + q.GiverName + "'s realm; the task is off.";
            }
            if (!string.IsNullOrEmpty(q.GiverNotableId))
                if (State.Notables?.FirstOrDefault(x => x.Id == q.GiverNotableId) is null or { IsAlive: false })
                    return q.GiverName + " is no longer there to see it through.";
            if (!string.IsNullOrEmpty(q.GiverSettlementId) && !State.Settlements.Contains(q.GiverSettlementId)) return "The place is gone.";
            // A task a companion is carrying skips its template's own checks.
            return QuestDelegationSystem.IsDelegated(q) ? "" : t.Invalid(C, q);
        }

        internal void HourlyQuests()
        {
            var quests = State.Quests;
            if (quests == null || !quests.Started) return;
            // A task a companion is seeing to is his business until it comes
            // back.
            foreach (var q in quests.Quests.Where(x => x != null && x.Status == QuestStatus.Active
                && !QuestDelegationSystem.IsDelegated(x)).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
                TemplateOf(q)?.Hourly(C, q);
            C.HourlyDiscoveries();
        }

        // ---- encounters record as quest progress -----------------------

        // Called once per battle the player's party fought in that ended in a
        // decision. A lost battle lets the player's own quests (not those a
        // companion carries) react to the defeat; a won one lets them count
        // the beaten parties, each line going to the report and the quest log.
        public void RecordQuestBattle(Encounter encounter, BattleResult result, BattleReport report)
        {
            if (encounter == null || result == null || report == null || !encounter.PlayerInvolved || State.Quests == null) return;
            // The player's own party must have fought on the player's side. A battle the player
            // was merely involved in through another party does not count.
            if (!encounter.PartiesOn(encounter.PlayerSide).Contains(State.PlayerPartyId)) return;
            // A draw or an undecided result records nothing.
            if (result.Winner != WinnerSide.Attacker && result.Winner != WinnerSide.Defender) return;
            // This compares two booleans: the player won when "the attacker won" matches "the
            // player attacked".
            var playerWon = result.Winner == WinnerSide.Attacker == (encounter.PlayerSide == BattleSide.Attacker);
            if (!playerWon)
            {
                foreach (var q in ActiveQuests.Where(x => !QuestDelegationSystem.IsDelegated(x))
                    .OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
                {
                    var line = TemplateOf(q)?.OnDefeat(C, q) ?? "";
                    if (!string.IsNullOrEmpty(line)) report.Lines.Add(line);
                }
                return;
            }
            var enemySide = encounter.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            // The names of the beaten parties go into a set compared ordinally. Templates test
            // their own target parties against it.
            var beaten = new HashSet<string>(encounter.PartiesOn(enemySide), StringComparer.Ordinal);
            if (State.StoryEvents != null) State.StoryEvents.LastVictoryMinute = State.Clock.Minute;
            foreach (var q in ActiveQuests.Where(x => !QuestDelegationSystem.IsDelegated(x))
                .OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                var t = TemplateOf(q);
                if (t == null) continue;
                var line = t.OnVictory(C, q, beaten);
                if (!string.IsNullOrEmpty(line))
                {
                    report.Lines.Add(line);
                    QuestLog(q, line);
                }
            }
        }

        // Called when a village is raided, so the quests under way can react.
        internal void RecordQuestRaid(Settlement village)
        {
            if (village == null || State.Quests == null) return;
            foreach (var q in ActiveQuests.OrderBy(x => x.Id, StringComparer.Ordinal).ToList()) TemplateOf(q)?.OnRaid(C, q, village);
        }

        public List<JournalEntry> JournalEntries(bool open)
        {
            var entries = new List<JournalEntry>();
            var ctx = PlayerQuestContext();
            foreach (var q in State.Quests?.Quests ?? new List<QuestState>())
            {
                if (q == null || q.Status == QuestStatus.Offered) continue;
                var isOpen = q.Status == QuestStatus.Active;
                if (isOpen != open) continue;
                var t = TemplateOf(q);
                var entry = new JournalEntry
                {
                    Id = q.Id,
                    Kind = "quest",
                    Title = q.Title,
                    GiverName = q.GiverName,
                    Open = isOpen,
                    Succeeded = q.Status == QuestStatus.Succeeded,
                    SourceLabel = q.Source == QuestSource.Lord ? "Lord's task"
                        : q.Source == QuestSource.Notable ? "Local task"
                        : q.Source == QuestSource.Chain ? "Story"
                        : "Discovery",
                    GiverLink = !string.IsNullOrEmpty(q.GiverHeroId) ? "hero:" + q.GiverHeroId
                        : !string.IsNullOrEmpty(q.GiverNotableId) ? "hero:" + q.GiverNotableId : "",
                    Reward = q.Reward,
                    StartedMinute = q.AcceptedMinute,
                    DeadlineMinute = isOpen ? q.DeadlineMinute : -1,
                    EndedMinute = q.EndedMinute,
                    StatusText = isOpen ? "Under way" : q.Status == QuestStatus.Succeeded ? "Done" : q.Status == QuestStatus.Failed ? "Failed" : "Closed",
                    Summary = isOpen ? t?.Summary(C, q) ?? "" : q.Result,
                    Log = (q.Log ?? new List<QuestLogLine>()).ToList(),
                    Tracked = isOpen && State.Quests.TrackedQuestId == q.Id,
                    CanAbandon = isOpen
                };
                if (t != null && isOpen && QuestDelegationSystem.IsDelegated(q))
                {
                    var asked = State.Heroes.Get(q.DelegateHeroId);
                    entry.Objectives = new List<QuestObjective>
                    {
                        new QuestObjective
                        {
                            Text = (asked?.Name ?? "Your companion") + " is seeing to it: word expected about day " +
                                   (q.DelegateDueMinute / 1440 + 1) + " (" + (int)Math.Round(q.DelegateChance * 100) + "% chance).",
                            Done = false
                        }
                    };
                    // This lists the companion's settlement if known; otherwise there is no place.
                    entry.Places = new List<string> { asked?.SettlementId ?? "" }.Where(x => !string.IsNullOrEmpty(x)).ToList();
                    // A delegated quest can still be given up from the journal.
                    entry.CanAbandon = true;
                }
                else if (t != null)
                {
                    entry.Objectives = t.Objectives(C, q);
                    entry.Places = t.Places(C, q).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
                    var prompt = isOpen ? t.Stage(C, q, ctx) : null;
                    // Only a prompt that is not optional marks the row as needing a decision.
                    entry.HasDecisionHere = prompt != null && !prompt.Optional;
                }
                entries.Add(entry);
            }
            foreach (var c in State.Contracts ?? new List<ContractState>())
            {
                // A contract that was never accepted is left out, whatever its status.
                if (c == null || c.Status == ContractStatus.Offered || !c.WasAccepted) continue;
                var isOpen = c.Status == ContractStatus.Active;
                if (isOpen != open) continue;
                var issuer = State.Settlements.Get(c.IssuerSettlementId);
                var destination = State.Settlements.Get(c.TargetSettlementId);
                var entry = new JournalEntry
                {
                    Id = c.Id,
                    Kind = "contract",
                    Title = c.Kind == ContractKind.BanditBounty ? "Bounty" : c.Kind == ContractKind.Delivery ? "Delivery" : "Supply request",
                    SourceLabel = "Contract",
                    GiverName = State.Notables?.FirstOrDefault(n => n.Id == c.IssuerNotableId)?.Name
                        ?? issuer?.Name ?? "",
                    GiverLink = string.IsNullOrEmpty(c.IssuerNotableId) ? "" : "hero:" + c.IssuerNotableId,
                    Open = isOpen,
                    Succeeded = c.Status == ContractStatus.Completed,
                    Reward = c.Reward,
                    DeadlineMinute = isOpen ? c.DeadlineMinute : -1,
                    StatusText = isOpen ? "Under way" : c.Status == ContractStatus.Completed ? "Done" :
                                 c.Status == ContractStatus.Failed ? "Failed" : "Given up",
                    Summary = c.Description,
                    CanAbandon = isOpen
                };
                if (Campaign.IsCargoContract(c))
                {
                    entry.Objectives.Add(new QuestObjective { Text = "Carry " + c.Quantity + " " + (TradeGoods.Get(c.GoodId)?.Name ?? c.GoodId) +
                        " (" + Math.Min(c.Quantity, C.CargoCount(State.PlayerParty, c.GoodId)) + " aboard)", Done = C.CargoCount(State.PlayerParty, c.GoodId) >= c.Quantity });
                    entry.Objectives.Add(new QuestObjective { Text = "Deliver them to " + (destination?.Name ?? "the destination"), Done = c.Status == ContractStatus.Completed });
                    entry.Places.Add(c.TargetSettlementId);
                }
                else
                {
                    var target = State.Parties.Get(c.TargetPartyId);
                    entry.Objectives.Add(new QuestObjective { Text = "Defeat " + (target?.Name ?? "the bandits") + KnownPartyWhereabouts(c.TargetPartyId), Done = c.Progress > 0 });
                    entry.Objectives.Add(new QuestObjective { Text = "Return to " + (issuer?.Name ?? "the issuer"), Done = c.Status == ContractStatus.Completed });
                    // The target appears on the map only before it is beaten and only once the
                    // player has sighted it.
                    if (c.Progress == 0 && target != null && State.PlayerSightings.ContainsKey(target.Id)) entry.Places.Add(target.Id);
                    entry.Places.Add(c.IssuerSettlementId);
                }
                entries.Add(entry);
            }
            if (!open)
                // The latest finished first.
                return entries.OrderByDescending(e => e.EndedMinute)
                    .ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
            // Entries without a deadline (-1) sort after all dated ones.
            return entries.OrderBy(e => e.DeadlineMinute < 0 ? long.MaxValue : e.DeadlineMinute)
                .ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
        }

        internal string KnownPartyWhereabouts(string partyId)
        {
            if (string.IsNullOrEmpty(partyId) || !State.PlayerSightings.TryGetValue(partyId, out var s) || s == null) return "";
            // Hideouts are never used as a landmark for where a party was seen.
            var near = State.Settlements.Where(x => x.Type != SettlementType.Hideout)
                .OrderBy(x => Vec2.Distance(x.Position, s.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
            if (s.CurrentlyVisible) return near == null ? " (in sight)" : " (in sight, near " + near.Name + ")";
            // Whole hours, rounded down. Under an hour reads "just now".
            var hours = Math.Max(0, (State.Clock.Minute - s.SeenAtMinute) / 60);
            return " (last seen" + (near == null ? "" : " near " + near.Name) + ", " + (hours < 1 ? "just now" : hours + "h ago") + ")";
        }

        // The places a quest speaks of right now, for the Journal's list and
        // for putting a quest on the world map when one of them is clicked.
        public List<string> QuestPlacesFor(string questId)
        {
            var q = Quest(questId);
            var t = TemplateOf(q);
            return q == null || t == null
                ? new List<string>()
                : t.Places(C, q).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        }

        // Quests whose decision you could take right now - for marking the
        // Journal's rows.
        public List<QuestState> QuestsWithDecisionHere()
        {
            var ctx = PlayerQuestContext();
            return ActiveQuests.Where(q =>{ var p = TemplateOf(q)?.Stage(C, q, ctx); return p is { Optional: false }; })
                .OrderBy(q => q.Id, StringComparer.Ordinal).ToList();
        }

        internal Settlement NearestHideout(Vec2 near) =>
            State.Settlements.Where(s => s.Type == SettlementType.Hideout && s.HideoutActive &&
                State.Clans.Get(s.BanditClanId)?.BanditTroops?.Count > 0)
                .OrderBy(s => Vec2.Distance(s.Position, near)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();

        // A spot near where a quest needs one: between min and max from the
        // centre, inside the world, passable and reachable from the centre, and
        // kept clear of settlements.
        internal Vec2 QuestSpotNear(Vec2 centre, double min, double max, RandomStream rng)
        {
            // After 50 tries the inner edge of the band steps in toward the
            // centre; when nothing fits at all, the centre itself is returned.
            for (var attempt = 0; attempt < 80; attempt++)
            {
                // The inner radius stays whole for attempts 0 to 49 and then shrinks linearly:
                // attempt 65 gives 0.5 and attempt 79 gives 1/30 of min.
                var shrink = attempt < 50 ? 1.0 : (80 - attempt) / 30.0;
                var band = min * shrink;
                var ang = rng.NextDouble() * Math.PI * 2;
                // The distance is drawn from band up to max. With min 2.5, max 5 and a full band,
                // it lands between 2.5 and 5 from the centre.
                var dist = band + rng.NextDouble() * (max - band);
                var p = new Vec2(centre.X + Math.Cos(ang) * dist, centre.Y + Math.Sin(ang) * dist);
                // The spot is kept a unit inside the world's edges.
                if (p.X < 1 || p.Y < 1 || p.X > Nav.WorldWidth - 1 || p.Y > Nav.WorldHeight - 1) continue;
                if (!Nav.IsPassable(p) || !Nav.SameComponent(p, centre)) continue;
                // A spot is accepted only if it lies at least 2.5 from every settlement.
                if (State.Settlements.Any(s => Vec2.Distance(s.Position, p) < 2.5)) continue;
                return p;
            }
            // The fallback is the centre itself, even though the centre was never checked against
            // these rules.
            return centre;
        }

        internal Party SpawnQuestBand(Vec2 near, string name, int size, List<string> units, RandomStream rng)
        {
            var hideout = NearestHideout(near);
            if (hideout == null) return null;
            var clan = State.Clans.Get(hideout.BanditClanId);
            var party = C.SpawnBanditParty(hideout, clan, rng);
            party.Troops.Stacks.Clear();
            if (units != null && units.Count > 0)
                for (var i = 0; i < size; i++) party.Troops.Add(units[i % units.Count], 1);
            else
            {
                var weights = clan.BanditTroops.Select(w => w.Weight).ToList();
                for (var i = 0; i < size; i++)
                {
                    var pick = rng.PickWeighted(weights);
                    // A failed weighted pick adds nothing, so the band can come out smaller than
                    // size.
                    if (pick >= 0) party.Troops.Add(clan.BanditTroops[pick].Unit, 1);
                }
            }
            party.Name = name;
            party.Position = QuestSpotNear(near, 2.5, 5, rng);
            // The band does not think for its first 360 minutes, six hours, so it stays near where
            // it was placed.
            party.NextThinkMinute = State.Clock.Minute + 360;
            // The band is entered as sighted on the spot, so the journal and the map can point at
            // it right away.
            State.PlayerSightings[party.Id] = new Sighting
            {
                PartyId = party.Id, Position = party.Position,
                SeenAtMinute = State.Clock.Minute, EstimatedStrength = Campaign.EstimateCount(C.PartyCombatants(party))
            };
            return party;
        }

        internal static bool PartyGone(Party p) => p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded;

        // How many of the player's healthy troops at or above a tier could be
        // handed over.
        internal int HandableTroops(int minTier)
        {
            var p = State.PlayerParty;
            // A unit with no definition counts as tier 1.
            return p == null ? 0 : p.Troops.Stacks.Where(s => (C.UnitDef(s.UnitId)?.Tier ?? 1) >= minTier).Sum(s => s.Healthy);
        }

        // Takes up to count healthy troops at or above a tier from the player's
        // party, lowest tiers first, into the given roster; returns their unit ids.
        internal List<string> TakeTroops(int count, int minTier, TroopRoster into)
        {
            var taken = new List<string>();
            var p = State.PlayerParty;
            // Lowest tiers go first, then by ordinal unit id, so the better troops are handed over
            // last.
            foreach (var stack in p.Troops.Stacks.Where(s => (C.UnitDef(s.UnitId)?.Tier ?? 1) >= minTier)
                .OrderBy(s => C.UnitDef(s.UnitId)?.Tier ?? 1).ThenBy(s => s.UnitId, StringComparer.Ordinal).ToList())
            {
                if (count <= 0) break;
                var take = Math.Min(count, stack.Healthy);
                if (take <= 0) continue;
                // Only healthy troops are taken. The stack's wounded stay with the player.
                p.Troops.RemoveHealthy(stack.UnitId, take);
                into?.Add(stack.UnitId, take);
                for (var j = 0; j < take; j++) taken.Add(stack.UnitId);
                count -= take;
            }
            return taken;
        }

        // Adds up to count of a unit to the player's party, within its size
        // limit; returns how many joined.
        internal int JoinPlayer(string unitId, int count)
        {
            var p = State.PlayerParty;
            if (p == null || C.UnitDef(unitId) == null) return 0;
            // The room left is the size limit less the troops and heroes already in the party,
            // never below zero. A limit of 100 with 90 troops and 3 heroes leaves room for 7.
            var room = Math.Min(Math.Max(0, C.PartySizeLimit(p) - p.Troops.TotalTroops - p.Troops.Heroes.Count), count);
            if (room > 0) p.Troops.Add(unitId, room);
            return room;
        }

        // The player hero's skill; zero without a player hero.
        internal int Skill(string skill) => State.PlayerHero?.Skill(skill) ?? 0;
        /// <summary>
        /// The first word of the player hero's name, or "friend" without a hero.
        /// </summary>
        internal string PlayerFirstName => State.PlayerHero?.Name?.Split(' ').FirstOrDefault() ?? "friend";
    }
}
