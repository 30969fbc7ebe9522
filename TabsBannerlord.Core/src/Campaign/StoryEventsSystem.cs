/*
 * Runs the short story events that can interrupt the Player: it sets up their saved state, works
 * out which kind of place the Player is in, rolls once an hour for an event that fits there, and
 * then holds the game until one of its options is chosen. HourlyStoryEvents and
 * DeveloperStartEvent both fill StoryEventsState.Pending. PendingEventPrompt and ChooseEventOption
 * read that pending entry and clear it. The remaining helpers are shared by the event definitions
 * when they prepare, describe and resolve themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // The short story events that can happen along the road: an occasional chance each hour,
    // checked against where the Player happens to be, and always a decision of the Player's,
    // the game waiting on them until it is made. Turned on or off in the settings.
    internal sealed class StoryEventsSystem
    {
        private readonly Campaign C;

        internal StoryEventsSystem(Campaign host) { C = host; }

        private CampaignState State => C.State;

        private static List<Campaign.StoryEventDefinition> StoryEvents => Campaign.StoryEvents;

        /// <summary>
        /// Fills in whatever is missing from the saved event state and touches the state only if
        /// something changed. A pending event whose definition no longer exists is dropped, so the
        /// prompt and the choice code never see an id they cannot resolve.
        /// </summary>
        public void EnsureStoryEventFields()
        {
            var changed = false;
            if (State.StoryEvents == null) { State.StoryEvents = new StoryEventsState(); changed = true; }
            var se = State.StoryEvents;
            if (se.CooldownUntilDay == null) { se.CooldownUntilDay = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (se.History == null) { se.History = new List<EventRecord>(); changed = true; }
            if (se.Pending != null && StoryEventDef(se.Pending.EventId) == null) { se.Pending = null; changed = true; }
            // On the first start, the first event day is drawn from a stream seeded by the
            // campaign seed under its own name. Two campaigns with the same seed therefore get the
            // same first event day.
            if (!se.Started)
            {
                se.Started = true;
                se.NextDay = State.Clock.Day + new RandomStream("events.first", State.Random.Seed).Range(10, 19);
                changed = true;
            }
            if (changed) State.Touch();
        }

        public bool RandomEventsEnabled => C.Settings.RandomEvents;

        public CommandResult SetRandomEventsEnabled(bool on)
        {
            // Pending is left alone, so turning events off does not cancel one that is already
            // waiting.
            C.Settings.RandomEvents = on;
            State.AddLog(LogCategory.Info, "Random events: " + (on ? "on." : "off."));
            State.Touch();
            return CommandResult.Success(on ? "Random events are on: about once a fortnight, something will happen." : "Random events are off (one already waiting for your answer stays).");
        }

        /// <summary>One is waiting for the Player's answer, and the game waits on them.</summary>
        public bool EventPending => State.StoryEvents?.Pending != null;

        /// <summary>Which kind of place the Player is at, or "" if nothing can happen to them.</summary>
        internal string EventContext()
        {
            var party = State.PlayerParty;
            var act = State.Player.Activity;
            // Returning "" means nothing may happen: there is no party, the hero is not active,
            // the line is waiting on an heir, or it has ended.
            if (party == null || State.PlayerHero == null || State.PlayerHero.State != HeroState.Active || C.AwaitingHeir || C.LineEnded)
            {
                return "";
            }

            if (act == PlayerActivity.Captive
                || act == PlayerActivity.InBattle || act == PlayerActivity.InEncounter
                || act == PlayerActivity.Raiding || act == PlayerActivity.Besieging)
            {
                return "";
            }

            // An unread report holds events back until the Player has seen it.
            if (!State.Player.LastReportSeen && State.Player.LastReport != null)
            {
                return "";
            }

            if (!string.IsNullOrEmpty(party.EncounterId) || C.TournamentBusyReason().Length > 0 || C.InDisguise)
            {
                return "";
            }

            // This expects StoryEvents to exist, since EnsureStoryEventFields creates it. A
            // LastVictoryMinute below zero means there was no victory. Otherwise the six hours
            // (360 minutes) after a win count as "Battle", and this check comes before every
            // place-based one.
            var se = State.StoryEvents;
            if (se.LastVictoryMinute >= 0 && State.Clock.Minute - se.LastVictoryMinute <= 360L)
            {
                return "Battle"; // still standing over the field, the quiet after the noise
            }

            if (party.State == PartyState.InSettlement)
            {
                var here = State.Settlements.Get(party.CurrentSettlementId);
                // Being inside a hideout gives no context at all, and every other settlement
                // counts as "Settlement".
                if (here?.Type != SettlementType.Hideout)
                {
                    return "Settlement";
                }

                return "";
            }

            var hour = State.Clock.HourOfDay;
            // Night runs from 20:00 to 04:59. Waiting outside a settlement is always "Camp", and
            // travelling at night is "Camp" too. At hour 21 travelling gives "Camp", and at hour
            // 14 it gives "Road".
            var night = hour >= 20 || hour < 5;
            if (act == PlayerActivity.Waiting || (act == PlayerActivity.Travelling && night))
            {
                return "Camp";
            }

            if (act == PlayerActivity.Travelling)
            {
                return "Road";
            }

            return "";
        }

        // ---- offering, once an hour ---------------------------------------------

        internal void HourlyStoryEvents()
        {
            var se = State.StoryEvents;
            // Nothing is offered before NextDay, while an event is pending, when the setting is
            // off, or before the fields have been started.
            if (se == null || !se.Started || se.Pending != null || !C.Settings.RandomEvents || State.Clock.Day < se.NextDay)
            {
                return;
            }

            var context = EventContext();
            if (context.Length == 0)
            {
                return;
            }

            var rng = State.Random.Get("events.story");
            // After the gates pass, each hour has a one-in-five chance of going on to pick an
            // event.
            if (!rng.Chance(0.2))
            {
                return;
            }

            // the per-event cooldown keeps the same one from coming straight back
            var today = State.Clock.Day;
            // Each candidate gets its own fresh PendingEventState, so what one definition's
            // Prepare writes cannot leak into another's. Prepare runs for every candidate that
            // fits, and it draws from the same rng before the pick is made.
            var candidates = StoryEvents
                .Where(d => d.Context == context && (!se.CooldownUntilDay.TryGetValue(d.Id, out var until) || until <= today))
                .Select(d => new { d, pending = new PendingEventState { EventId = d.Id, Context = context, Minute = State.Clock.Minute } })
                .Where(x => x.d.Prepare(C, x.pending, rng))
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            // The pick is uniform among the candidates that prepared successfully.
            var chosen = candidates[rng.Range(0, candidates.Count)];
            se.Count++;
            // The running count gives each offered event a distinct instance id, such as
            // "event.7".
            chosen.pending.InstanceId = "event." + se.Count.ToString(CultureInfo.InvariantCulture);
            se.Pending = chosen.pending;
            se.NextDay = today + rng.Range(10, 19);
            // The cooldown keeps the chosen event away for 120 days. One chosen on day 50 can come
            // back on day 170 at the earliest, because a cooldown ending today no longer blocks
            // it.
            se.CooldownUntilDay[chosen.d.Id] = today + 120L;

            // The Player's wait and order are cleared and their time states updated before the
            // pause, so the game stops with them standing still.
            State.Player.WaitUntilMinute = 0;
            C.ClearOrder(State.PlayerParty); // they put in and see what has come up
            C.UpdatePlayerTimeStates();
            C.ForcePause(chosen.d.Title);
            C.Raise(CampaignEventKind.Info, chosen.d.Title, true);
            State.Touch();
        }

        /// <summary>Developer tool: show an event now, from one of the places it happens.</summary>
        public CommandResult DeveloperStartEvent(string eventId = "")
        {
            if (!State.DeveloperTools)
            {
                return CommandResult.Fail("Developer tools were not enabled when this campaign was created.");
            }

            // The fields are only ensured when they are missing or not yet started, so this tool
            // also works on a campaign that has never had an hourly tick.
            if (State.StoryEvents == null || !State.StoryEvents.Started)
            {
                EnsureStoryEventFields();
            }

            var se = State.StoryEvents;
            if (se.Pending != null)
            {
                return CommandResult.Fail("Something's already waiting for your answer.");
            }

            var context = EventContext();
            if (context.Length == 0)
            {
                return CommandResult.Fail("Nothing can happen right now (travel, wait or stay somewhere first).");
            }

            var rng = State.Random.Get("events.story");
            // When an id is given, the event runs even if its own context differs from the current
            // one. Even so, some context must be open, and the event's own Context is stored in
            // pending.
            var choices = StoryEvents.Where(d => eventId.Length == 0 ? d.Context == context : d.Id == eventId).ToList();
            if (choices.Count == 0)
            {
                return CommandResult.Fail(eventId.Length == 0 ? "No event fits here." : "Unknown event.");
            }

            // Matching events are tried in a random order until one prepares. Unlike the hourly
            // path, this leaves NextDay and the cooldowns untouched and does not clear the
            // Player's order.
            foreach (var d in choices.OrderBy(x => rng.NextDouble()).ToList())
            {
                var pending = new PendingEventState { EventId = d.Id, Context = d.Context, Minute = State.Clock.Minute };
                if (d.Prepare(C, pending, rng))
                {
                    se.Count++;
                    pending.InstanceId = "event." + se.Count.ToString(CultureInfo.InvariantCulture);
                    se.Pending = pending;
                    C.ForcePause(d.Title);
                    State.Touch();
                    return CommandResult.Success("Developer: " + d.Title + ".");
                }
            }

            return CommandResult.Fail("That event does not fit here and now.");
        }

        // ---------------- lookups -----------------------------------------------

        /// <summary>Where an event of this kind is held: "Settlement", "Road", "Camp" or "Battle".</summary>
        public static string StoryEventContext(string id)
        {
            return StoryEventDef(id)?.Context ?? "";
        }

        /// <summary>Each underlying event id with its title and location, for the developer command.</summary>
        public static List<KeyValuePair<string, string>> DeveloperEventList()
        {
            // Each entry pairs an id with a label of the form "title (road)".
            return StoryEvents.Select(d => new KeyValuePair<string, string>(d.Id, d.Title + " (" + d.Context.ToLowerInvariant() + ")")).ToList();
        }

        // ---- the page -----------------------------------------------------------

        /// <summary>The open question, in the same shape as a character conversation.</summary>
        public StoryPrompt PendingEventPrompt()
        {
            var pending = State.StoryEvents?.Pending;
            var def = pending == null ? null : StoryEventDef(pending.EventId);
            if (def == null)
            {
                return null;
            }

            // The speaker line follows the stored context. A settlement context shows the current
            // settlement's name, and falls back to "In town" when that settlement cannot be found.
            var prompt = new StoryPrompt
            {
                Kind = "event",
                SubjectId = pending.InstanceId,
                Title = def.Title,
                SpeakerRole = pending.Context == "Battle" ? "After the battle" : pending.Context == "Settlement" ? State.Settlements.Get(State.PlayerParty?.CurrentSettlementId ?? "")?.Name ?? "In town" : pending.Context == "Camp" ? "In camp" : "On the road"
            };
            // Lines and options are rebuilt from the definition each time they are read, so they
            // reflect the current gold, troops and other state.
            prompt.Lines.AddRange(def.Lines(C, pending));
            prompt.Options.AddRange(def.Options(C, pending));
            return prompt;
        }

        /// <summary>Take one of the choices, and resolve what happens.</summary>
        public CommandResult ChooseEventOption(string optionId)
        {
            var se = State.StoryEvents;
            var pending = se?.Pending;
            var def = pending == null ? null : StoryEventDef(pending.EventId);
            if (def == null)
            {
                return CommandResult.Fail("Nothing's waiting on you.");
            }

            // Options are recomputed here, so an option that has become disabled since the prompt
            // was shown is refused with its own reason.
            var option = def.Options(C, pending).FirstOrDefault(o => o.Id == optionId);
            if (option == null)
            {
                return CommandResult.Fail("That choice is not open.");
            }

            if (!option.Enabled)
            {
                return CommandResult.Fail(option.Reason);
            }

            // Resolve runs while the event is still pending, and only then is it cleared. A null
            // result is recorded as "".
            var result = def.Resolve(C, pending, optionId, State.Random.Get("events.story")) ?? "";
            se.Pending = null;
            se.History.Add(new EventRecord { InstanceId = pending.InstanceId, EventId = def.Id, Title = def.Title, Context = pending.Context, Minute = pending.Minute, Choice = option.Text, Result = result }); // the chosen answer and what it did
            // History keeps at most 40 records: the 41st answer drops the oldest one.
            if (se.History.Count > 40)
            {
                se.History.RemoveAt(0);
            }

            State.AddLog(LogCategory.Info, def.Title + ": " + result);
            State.Touch();
            return CommandResult.Success(result);
        }

        /// <summary>
        /// Returns the first definition with this id, or null when there is none.
        /// </summary>
        internal static Campaign.StoryEventDefinition StoryEventDef(string id)
        {
            return StoryEvents.FirstOrDefault(d => d.Id == id);
        }

        /// <summary>Every story event id, for the round-trip test.</summary>
        public static IEnumerable<string> StoryEventIds => StoryEvents.Select(d => d.Id);

        // ---- shared helpers for the events ----------------------------------------

        internal static StoryOption Opt(string id, string text, string reason = "", string hint = "")
            { return new StoryOption { Id = id, Text = text, Reason = reason ?? "", Hint = hint ?? "" }; }

        internal static List<string> L(params string[] lines) { return lines.ToList(); }

        internal void AddMorale(double delta)
        {
            var p = State.PlayerParty;
            // Morale is clamped to 0 to 100, so 95 plus 10 gives 100 and 5 minus 20 gives 0.
            if (p != null) p.Morale = Math.Max(0, Math.Min(100, p.Morale + delta));
        }

        /// <summary>Wounds one healthy soldier picked at random and names his troop, or "" if there is none.</summary>
        internal string WoundOne(RandomStream rng)
        {
            var p = State.PlayerParty;
            // Stacks are sorted by unit id before the draw, so the same random stream always picks
            // the same troop regardless of the order the stacks are stored in.
            var stacks = p == null ? null : p.Troops.Stacks.Where(s => s.Healthy > 0).OrderBy(s => s.UnitId, StringComparer.Ordinal).ToList();
            if (stacks == null || stacks.Count == 0) return "";
            var stack = stacks[rng.Range(0, stacks.Count)];
            p.Troops.Wound(stack.UnitId, 1);
            // The troop's name falls back to "soldier" when its unit definition is not found.
            return C.UnitDef(stack.UnitId)?.Name ?? "soldier";
        }

        internal Settlement NearestPlace(SettlementType? type, double within)
        {
            var p = State.PlayerParty;
            if (p == null) return null;
            // Hideouts are never returned. A null type accepts any other kind of settlement, and
            // when two places are equally near, the lower id wins.
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout && (type == null || s.Type == type) && Vec2.Distance(s.Position, p.Position) <= within)
                .OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        internal Settlement EventPlace(PendingEventState pending)
        {
            return State.Settlements.Get(pending.SettlementId ?? "");
        }

        /// <summary>
        /// Uses invariant grouping, so 1234 becomes "1,234 denars".
        /// </summary>
        internal string Gold(long n) { return n.ToString("N0", CultureInfo.InvariantCulture) + " denars"; }

        internal string CantAfford(long n)
        {
            // Returns "" when the clan has enough gold, and otherwise the text used as a disabled
            // option's reason.
            return State.PlayerClan.Gold >= n ? "" : "You cannot spare " + Gold(n) + ".";
        }

        internal bool PayPlace(Settlement s, long amount, string reason)
        {
            // Nothing is paid for a zero or negative amount or when the clan cannot afford it, and
            // false tells the caller so.
            if (amount <= 0 || State.PlayerClan.Gold < amount)
            {
                return false;
            }

            State.Transact(State.PlayerClan, -amount, LedgerAccount.Events, reason);
            // The money goes to the settlement's market when it has one. Otherwise it only leaves
            // the Player's clan.
            if (s?.Market != null)
            {
                s.Market.Gold += amount;
            }

            return true;
        }

        internal double Chance(double baseChance, string skill, double per)
        {
            // The skill adds to the base chance, and the result is held between 10% and 90%. A
            // base of 0.4 with skill 60 and per 200 gives 0.4 + 0.3 = 0.7.
            return Math.Max(0.1, Math.Min(0.9, baseChance + C.Skill(skill) / per));
        }

        internal static string Pct(double chance)
        {
            // Rounds to a whole percent, so 0.733 shows as "73%".
            return ((int)Math.Round(chance * 100)) + "%";
        }

        internal Clan FriendlyLordClan()
        {
            // Picks the non-bandit, surviving, non-hostile clan with an active leader that has the
            // best relation to the Player's clan, breaking ties by id. It returns null when no
            // clan qualifies.
            return State.Clans.Where(cl => !cl.IsBandit && !cl.IsEliminated && cl.Id != State.PlayerClanId
                    && !State.AreHostile(State.PlayerClan, cl) && State.Heroes.Get(cl.LeaderHeroId)?.State == HeroState.Active)
                .OrderByDescending(cl => C.ClanRelation(State.PlayerClanId, cl.Id)).ThenBy(cl => cl.Id, StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
