/*
 * Walks a campaign's diplomacy state and returns human-readable problems, an empty list when
 * nothing is found. Stance records are checked first. Then, if a DiplomacyState exists and was
 * initialised, come the evaluation day, truces, agreements, calls to war and pending elections, in
 * that order. Most checks add a message and continue, so one call can report many problems; a
 * missing DiplomacyState, an uninitialised one or a missing truce list ends the walk early.
 * Faction pairs must name known kingdoms or clans, with A sorting before B by ordinal comparison,
 * which also keys duplicate detection.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Integrity checks for diplomacy state.</summary>
    public static class DiplomacyValidation
    {
        public static List<string> Check(CampaignState state)
        {
            // Known rejects null or empty ids before any lookup, and accepts either a kingdom id
            // or a clan id.
            bool Known(string id) =>
                !string.IsNullOrEmpty(id) && (state.Kingdoms.Contains(id) || state.Clans.Contains(id));
            var problems = new List<string>();
            // Keys join A and B with a newline; the same set is cleared and reused for truces.
            var keys = new HashSet<string>(StringComparer.Ordinal);

            // Relations — the low-level diplomacy record everything else stands on.
            if (state.Stances == null)
            {
                problems.Add("diplomacy has no relation list");
            }
            else
            {
                foreach (StanceRecord record in state.Stances)
                {
                    if (record == null)
                    {
                        problems.Add("diplomacy contains an empty relation");
                        continue;
                    }
                    // A must sort strictly before B, so a record whose A equals B, or whose pair
                    // is reversed, is flagged: (b, a) fails while (a, b) passes.
                    if (!Known(record.A) || !Known(record.B) || string.CompareOrdinal(record.A, record.B) >= 0)
                    {
                        problems.Add("diplomacy relation has invalid faction identities");
                    }
                    // Because A must come first, each unordered pair has a single key, so a second
                    // (a, b) record counts as a duplicate.
                    if (!keys.Add(record.A + "\n" + record.B))
                    {
                        problems.Add("diplomacy contains duplicate relations");
                    }
                    // SinceMinute must lie between 0 and the current clock minute inclusive, and
                    // the stance must be a defined enum value.
                    if (!Enum.IsDefined(typeof(Stance), record.Stance) || record.SinceMinute < 0
                                                                       || record.SinceMinute > state.Clock.Minute)
                    {
                        problems.Add("diplomacy relation has an invalid stance or clock");
                    }
                }
            }

            DiplomacyState d = state.Diplomacy;
            if (d == null)
            {
                return problems;
            }
            // An uninitialised state must look untouched, with LastAiDay at -1 and no truces;
            // anything else is reported, and no further checks run.
            if (!d.Initialized)
            {
                if (d.LastAiDay != -1 || (d.Truces?.Count ?? 0) != 0)
                {
                    problems.Add("diplomacy was never set up but has data in it");
                }
                return problems;
            }
            // Once initialised, LastAiDay must be a real day no later than today.
            if (d.LastAiDay < 0 || d.LastAiDay > state.Clock.Day)
            {
                problems.Add("diplomacy has an invalid evaluation day");
            }

            // Truces.
            if (d.Truces == null)
            {
                problems.Add("diplomacy has no truce list");
                return problems;
            }
            keys.Clear();
            foreach (DiplomaticTruce truce in d.Truces)
            {
                if (truce == null)
                {
                    problems.Add("diplomacy contains an empty truce");
                    continue;
                }
                // Truce parties follow the same known, ordered rule as stances, and neither may be
                // a clan marked as bandit.
                if (!Known(truce.A) || !Known(truce.B) || string.CompareOrdinal(truce.A, truce.B) >= 0
                    || (state.Clans.Get(truce.A)?.IsBandit ?? false) || (state.Clans.Get(truce.B)?.IsBandit ?? false))
                {
                    problems.Add("truce has invalid faction identities");
                }
                if (!keys.Add(truce.A + "\n" + truce.B))
                {
                    problems.Add("diplomacy contains duplicate truces");
                }
                // A truce lasts exactly seven days, so one signed on day 10 must end on day 17.
                // The long.MaxValue − 7 test comes before the addition in the OR chain, so
                // SignedDay + 7 is never evaluated where it would wrap.
                if (truce.SignedDay < 0 || truce.SignedDay > state.Clock.Day
                    || truce.SignedDay > long.MaxValue - 7 || truce.EndsDay != truce.SignedDay + 7)
                {
                    problems.Add("truce has invalid dates");
                }
                // An unpaid truce names neither payer nor recipient; a paid one must be exactly
                // 1000, between two different clans that exist.
                if (truce.Payment == 0)
                {
                    if (!string.IsNullOrEmpty(truce.PayerClanId) || !string.IsNullOrEmpty(truce.RecipientClanId))
                    {
                        problems.Add("truce paid nobody but names a recipient");
                    }
                }
                else if (truce.Payment != 1000 || truce.PayerClanId == truce.RecipientClanId
                         || !state.Clans.Contains(truce.PayerClanId) || !state.Clans.Contains(truce.RecipientClanId))
                {
                    problems.Add("truce has an invalid payment record");
                }
                // Only a truce still running, with EndsDay after today, conflicts with a war
                // stance, which is matched with the pair in either order.
                if (state.Stances != null && truce.EndsDay > state.Clock.Day
                    && state.Stances.Exists(s => s != null && s.Stance == Stance.War && (s.A == truce.A && s.B == truce.B || s.A == truce.B && s.B == truce.A)))
                {
                    problems.Add("truce and war at the same time");
                }
            }

            // Agreements — alliances and tribute.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // A missing agreement list is treated as empty, whereas a missing truce list was
            // reported.
            foreach (DiplomaticAgreement a in d.Agreements ?? new List<DiplomaticAgreement>())
            {
                if (a == null)
                {
                    problems.Add("diplomacy contains an empty agreement");
                    continue;
                }
                if (string.IsNullOrEmpty(a.Id) || !ids.Add(a.Id))
                {
                    problems.Add("diplomatic agreement has a missing or duplicate id");
                }
                bool knownKind = Enum.IsDefined(typeof(AgreementKind), a.Kind);
                bool partiesKnown = (state.Kingdoms.Contains(a.A) || state.Clans.Contains(a.A))
                                    && (state.Kingdoms.Contains(a.B) || state.Clans.Contains(a.B))
                                    && string.CompareOrdinal(a.A, a.B) < 0;
                if (!knownKind || !partiesKnown)
                {
                    problems.Add("diplomatic agreement " + a.Id + " has invalid parties");
                }
                // An agreement must last at least one day: EndsDay must come after SignedDay, and
                // SignedDay may not be in the future.
                if (a.SignedDay < 0 || a.SignedDay > state.Clock.Day || a.EndsDay <= a.SignedDay)
                {
                    problems.Add("diplomatic agreement " + a.Id + " has invalid dates");
                }
                bool isTribute = a.Kind == AgreementKind.Tribute;
                // Tribute, and only tribute, has a positive daily amount. Its payer and recipient
                // must differ and be the agreement's two parties, in either direction. Other kinds
                // leave both ids empty, and paid totals and missed days cannot be negative.
                if (isTribute != (a.DailyAmount > 0)
                    || isTribute && (a.PayerFactionId == a.RecipientFactionId
                                     || (a.PayerFactionId != a.A || a.RecipientFactionId != a.B)
                                     && (a.PayerFactionId != a.B || a.RecipientFactionId != a.A))
                    || !isTribute && (a.PayerFactionId.Length > 0 || a.RecipientFactionId.Length > 0)
                    || a.PaidTotal < 0 || a.MissedDays < 0)
                {
                    problems.Add("diplomatic agreement " + a.Id + " has invalid terms");
                }
                // A running alliance must not coexist with a war between its parties.
                if (a.Kind == AgreementKind.Alliance && a.EndsDay > state.Clock.Day && state.AtWar(a.A, a.B))
                {
                    problems.Add("allies " + a.A + " and " + a.B + " are at war");
                }
            }

            // Calls to war and pending elections.
            ids.Clear();
            foreach (CallToWarRequest c in d.Calls ?? new List<CallToWarRequest>())
            {
                if (c == null)
                {
                    problems.Add("diplomacy contains an empty call to war");
                }
                else if (string.IsNullOrEmpty(c.Id) || !ids.Add(c.Id) || !Enum.IsDefined(typeof(CallToWarStatus), c.Status)
                         || c.Payment < 0 || c.CreatedDay > state.Clock.Day || c.ExpiresDay < c.CreatedDay
                         || c.Status == CallToWarStatus.Pending != (c.AnsweredDay < 0)
                         || c.CallerFactionId == c.AllyFactionId || c.AllyFactionId == c.EnemyFactionId)
                {
                    problems.Add("call to war " + c.Id + " is invalid");
                }
            }
            foreach (string kingdomId in d.PendingElections ?? new List<string>())
            {
                // Each pending election must name a kingdom that exists in the state.
                if (!state.Kingdoms.Contains(kingdomId))
                {
                    problems.Add("an election is pending in an unknown kingdom");
                }
            }
            return problems;
        }
    }
}
