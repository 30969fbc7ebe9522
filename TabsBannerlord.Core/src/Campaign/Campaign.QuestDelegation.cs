using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Handing a task to a companion instead of taking it on: who can do it,
    /// how well they are likely to do it, and what happens while they are away.
    /// </summary>
    internal sealed class QuestDelegationSystem
    {
        private readonly Campaign C;
        public const string Option = "delegate";
        public const string Stage = "delegated";

        internal QuestDelegationSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        // -------- state --------

        internal static bool IsDelegated(QuestState q)
        {
            // A quest counts as delegated only with both the delegate approach and a hero
            // recorded; Return clears the hero id.
            return q != null && q.Approach == Option && !string.IsNullOrEmpty(q.DelegateHeroId);
        }

        /// <summary>The delegated quest a companion is away on, or null if they are free.</summary>
        public QuestState DelegatedQuestOf(string heroId)
        {
            if (string.IsNullOrEmpty(heroId))
            {
                return null;
            }
            return State.Quests?.Quests?.FirstOrDefault(q =>
                q != null && q.Status == QuestStatus.Active && q.DelegateHeroId == heroId);
        }

        /// <summary>
        /// The companion best placed for a task: capable, healthy, free. Skill first,
        /// then health.
        /// </summary>
        internal Hero BestDelegate(Campaign.QuestTemplate t)
        {
            Party party = State.PlayerParty;
            if (party == null || string.IsNullOrEmpty(t?.DelegateSkill))
            {
                return null;
            }
            // The sort is skill, then health, then ordinal id, so equal candidates always resolve
            // to the same hero.
            return party.Troops.Heroes
                .Select(id => State.Heroes.Get(id))
                .Where(h => h != null
                    && C.IsOwnedCompanion(h)
                    && h.CanFight                          // an injured companion cannot be off the map
                    && Campaign.IsPresentPartyHero(party, h)
                    && C.GovernorAssignedSettlement(h.Id) == null
                    && DelegatedQuestOf(h.Id) == null)
                .OrderByDescending(h => h.Skill(t.DelegateSkill))
                .ThenByDescending(h => h.Health)
                .ThenBy(h => h.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// The chance the companion completes the task unaided, kept within 0.15..0.95.
        /// Skill against the task's difficulty counts most; level counts a little.
        /// </summary>
        public static double Chance(Campaign.QuestTemplate t, Hero h)
        {
            if (h == null)
            {
                return 0;
            }
            // Every 150 points of skill over the difficulty adds one whole to the chance, so 15
            // points make ten percentage points; each level above 5 adds half a point.
            double chance = 0.5
                + (h.Skill(t.DelegateSkill) - t.DelegateDifficulty) / 150.0
                + (h.Level - 5) * 0.005;
            // Worked example: skill 80 against difficulty 50 at level 15 gives 0.5 + 0.2 + 0.05 =
            // 0.75; skill 0 against difficulty 100 clamps up to 0.15.
            return Math.Max(0.15, Math.Min(0.95, chance));
        }

        internal static string SkillName(string id)
        {
            // Only the first character is changed; an empty or null id gives an empty name.
            return string.IsNullOrEmpty(id) ? "" : char.ToUpperInvariant(id[0]) + id.Substring(1);
        }

        // -------- the conversation --------

        internal StoryOption OfferOption(Campaign.QuestTemplate t, QuestState q)
        {
            if (string.IsNullOrEmpty(t?.DelegateSkill))
            {
                return null;
            }
            Hero best = BestDelegate(t);
            string kit = t.DelegateTroops > 0 ? " and " + t.DelegateTroops + " soldiers" : "";
            if (best == null)
            {
                return new StoryOption
                {
                    Id = Option,
                    Text = "Send one of my companions" + kit + ".",
                    Reason = "Bring a healthy companion who can be spared.",
                    Hint = "A companion with " + SkillName(t.DelegateSkill) + " can see to it while you do other things.",
                };
            }
            double chance = Chance(t, best);
            // Enough soldiers first, then whether the reward can be raised.
            string broke = C.HandableTroops(1) >= t.DelegateTroops
                ? t.DelegateEscrowReason(C, q)
                : "You need " + t.DelegateTroops + " healthy soldiers to send with them.";
            return new StoryOption
            {
                Id = Option,
                Text = "Send " + best.Name + kit + ". (" + (int)Math.Round(chance * 100) + "% chance)",
                Reason = broke ?? "",
                Hint = best.Name + " (" + SkillName(t.DelegateSkill) + " " + best.Skill(t.DelegateSkill) + ") is away about "
                    + t.DelegateDays + " days. Success pays the reward; failure costs some of the soldiers and the giver's regard.",
            };
        }

        /// <summary>
        /// Where they wait while it is done. The quest's own place if it has one,
        /// otherwise the giver's, otherwise wherever the player is, otherwise
        /// the nearest town - never a hideout.
        /// </summary>
        internal Settlement WaitingPlace(QuestState q)
        {
            // Candidates are tried in order; a null id is looked up as an empty one so it finds
            // nothing.
            foreach (string id in new[] { q.TargetSettlementId, q.GiverSettlementId,
                State.PlayerParty?.CurrentSettlementId })
            {
                Settlement s = State.Settlements.Get(id ?? "");
                if (s != null && s.Type != SettlementType.Hideout)
                {
                    return s;
                }
            }
            Vec2 at = State.PlayerParty?.Position ?? Vec2.Zero;
            // Ties in distance fall back to id order so the same town is chosen every time; null
            // only if there are no towns.
            return State.Settlements.Where(x => x.Type == SettlementType.Town)
                .OrderBy(x => Vec2.Distance(at, x.Position))
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Off with them: a troop kit, a chance, and word in a few days.
        ///
        /// The chance shown to the player is the chance the quest's outcome is rolled on
        /// when the time comes. It is taken at the moment they are sent, because the world
        /// moves on while they are travelling: the assessment should be what was true
        /// when the player decided.
        /// </summary>
        internal CommandResult Accept(Campaign.QuestTemplate t, QuestState q)
        {
            Hero best = BestDelegate(t);
            if (best == null)
            {
                return CommandResult.Fail("Bring a healthy companion who can be spared.");
            }
            if (C.HandableTroops(1) < t.DelegateTroops)
            {
                return CommandResult.Fail("You need " + t.DelegateTroops + " healthy soldiers to send with them.");
            }
            Settlement place = WaitingPlace(q);
            if (place == null)
            {
                return CommandResult.Fail("There is nowhere for them to set out from.");
            }
            // Money before the men go.
            if (!t.DelegateEscrow(C, q))
            {
                string why = t.DelegateEscrowReason(C, q);
                return CommandResult.Fail(why != null && why.Length > 0 ? why : "The reward can't be raised just now.");
            }

            // The chance is fixed now and Daily rolls on this stored value, not on the companion's
            // skill at return.
            q.DelegateChance = Chance(t, best);
            q.DelegateUnits = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Each soldier taken is counted under its unit.
            foreach (string unit in C.TakeTroops(t.DelegateTroops, 1))
            {
                int held;
                q.DelegateUnits[unit] = (q.DelegateUnits.TryGetValue(unit, out held) ? held : 0) + 1;
            }

            // They leave the party and wait at the place from which they set out.
            C.ClearHeroRoleAssignments(best.Id);           // left the party: off every role
            State.PlayerParty.Troops.Heroes.Remove(best.Id);
            best.PartyId = "";
            best.SettlementId = place.Id;
            q.DelegateHeroId = best.Id;
            q.Stage = Stage;
            // DelegateDays is counted in days of 1440 minutes, held as long so the sum cannot
            // overflow int.
            q.DelegateDueMinute = State.Clock.Minute + t.DelegateDays * 1440L;
            // Far enough out that the deadline cannot fire before "when they get back".
            q.DeadlineMinute = Math.Max(q.DeadlineMinute, q.DelegateDueMinute + 2880L);
            C.QuestLog(q, best.Name + " set out to see to it"
                + (t.DelegateTroops > 0 ? " with " + t.DelegateTroops + " of your soldiers" : "") + ".");
            return CommandResult.Success(best.Name + " sets out. Expect word in about " + t.DelegateDays + " days.");
        }

        // -------- when they get back --------

        internal void Daily(QuestState q, Campaign.QuestTemplate t)
        {
            // Only quests in the delegated stage and past their due minute are settled; later
            // calls return at once because EndQuest moves the quest on.
            if (!IsDelegated(q) || q.Stage != Stage || State.Clock.Minute < q.DelegateDueMinute)
            {
                return;
            }
            Hero companion = State.Heroes.Get(q.DelegateHeroId);
            RandomStream rng = State.Random.Get("quests");

            // A companion who died, was captured, or left the clan while away ends the quest as a
            // failure with no roll.
            if (companion == null || companion.State != HeroState.Active || companion.ClanId != State.PlayerClanId)
            {
                // Nobody to come back is as good as going badly.
                C.EndQuest(q, QuestStatus.Failed, "Nobody came back to finish the task.", relationPenalty: 3);
                return;
            }

            bool success = rng.Chance(q.DelegateChance);
            int sent = q.DelegateUnits.Values.Sum();
            // A task has cost something. How much depends on how it went.
            int lost = sent == 0 ? 0 : (int)Math.Round(sent * rng.Range(success ? 0 : 30, success ? 21 : 61) / 100.0);
            // Casualties come off the units in order, so the same
            // draw takes the same men whatever order they were carried in.
            foreach (string unit in q.DelegateUnits.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList())
            {
                if (lost <= 0)
                {
                    break;
                }
                int taken = Math.Min(lost, q.DelegateUnits[unit]);
                q.DelegateUnits[unit] -= taken;
                lost -= taken;
                if (q.DelegateUnits[unit] <= 0)
                {
                    q.DelegateUnits.Remove(unit);
                }
            }
            int returned = q.DelegateUnits.Values.Sum();

            // Experience is given whatever the result, more on success (80) than failure (30).
            C.GrantSkillExperience(companion, t.DelegateSkill, success ? 80 : 30, true);
            if (success)
            {
                // The quest's own terms, not a generic settlement quest's.
                t.DelegatedSuccess(C, q, companion);
                C.EndQuest(q, QuestStatus.Succeeded,
                    companion.Name + " saw to it" + (sent > returned ? ", losing " + (sent - returned) + " of the soldiers" : "") + ".", 0);
            }
            else
            {
                // Tired, not dead: an injured companion would otherwise be unassignable
                // for days, which is a punishment that lingers after the quest is over.
                companion.Health = Math.Min(companion.Health, 0.6);
                C.EndQuest(q, QuestStatus.Failed,
                    companion.Name + " could not see it through and came back hurt"
                    + (sent > returned ? ", with " + (sent - returned) + " fewer soldiers" : "") + ".", relationPenalty: 3);
            }
        }

        /// <summary>
        /// Put a returned companion and their men back with the player, wherever they are now.
        /// They only join when the player could be somewhere that will have them: no encounter,
        /// no captivity, still a Player-clan hero.
        /// </summary>
        internal void Return(QuestState q)
        {
            if (q == null || string.IsNullOrEmpty(q.DelegateHeroId))
            {
                return;
            }
            Hero companion = State.Heroes.Get(q.DelegateHeroId);
            SortedDictionary<string, int> units = q.DelegateUnits ?? new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The hero and units are cleared from the quest before anything joins, so a second
            // call finds no hero and does nothing.
            q.DelegateHeroId = "";
            q.DelegateUnits = new SortedDictionary<string, int>(StringComparer.Ordinal);

            Party party = State.PlayerParty;
            Hero player = State.PlayerHero;
            bool here = party != null && State.Player.Activity != PlayerActivity.Captive
                && string.IsNullOrEmpty(party.EncounterId) && party.State != PartyState.Engaged
                && player != null && player.State == HeroState.Active;

            bool joined = false;
            if (here && companion != null && companion.State == HeroState.Active && companion.ClanId == State.PlayerClanId
                && string.IsNullOrEmpty(companion.PartyId) && C.GovernorAssignedSettlement(companion.Id) == null)
            {
                C.JoinCompanionToPlayerParty(companion);
                joined = true;
            }
            int onboard = 0, refused = 0;
            // In unit order, the same way the troops went out: the numbers
            // in the log are the same whatever order the kit was carried in.
            foreach (KeyValuePair<string, int> unit in units)
            {
                // When the player cannot take them in, no soldier joins and all are counted as
                // gone home.
                int took = here ? C.JoinPlayer(unit.Key, unit.Value) : 0;
                onboard += took;
                refused += unit.Value - took;
            }

            // A companion who did not rejoin is reported at their settlement, falling back to "a
            // town" when it cannot be found.
            string where = companion != null && !joined && companion.State == HeroState.Active
                ? " " + companion.Name + " waits at " + (State.Settlements.Get(companion.SettlementId)?.Name ?? "a town") + "." : "";
            if (companion != null || onboard + refused > 0)
            {
                State.AddLog(LogCategory.Info,
                    (joined ? companion.Name + " is back with your party" : "Your people are back")
                    + (onboard > 0 ? " with " + onboard + " soldiers" : "")
                    + (refused > 0 ? "; " + refused + " who had no room went home" : "") + "." + where,
                    companion?.Id ?? "");
            }
        }
    }
}
