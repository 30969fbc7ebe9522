/*
 * Tracks and changes war, peace and truce records between kingdoms and independent clans in the
 * campaign state. It handles both player commands and the daily AI tick. Player actions first call
 * a reason method that returns a zero-length string when the action is allowed, then re-check that
 * reason before changing stances, truces or gold. Every change ends in FinishDiplomacyChange,
 * which logs it, notifies the host campaign, raises an event and touches the state. DailyDiplomacy
 * clears truces and wars whose factions are gone and runs pacts and elections; at most once every
 * seven days it lets AI kingdoms make a single peace or a single war. Truces, and the stances this
 * class rekeys, store their two faction ids in ordinal order, and the truce list is kept sorted by
 * that pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // War declarations and peace between kingdoms, plus the AI's weekly war
    // and peace decisions. Every peace signs a seven-day truce, during which
    // the pair cannot declare war on each other.
    internal sealed class DiplomacySystem
    {
        /// <summary>
        /// Length of every truce this class signs: EndsDay is the signing day plus this value.
        /// </summary>
        const int DefaultPeaceDays = 7;
        /// <summary>
        /// A war must have run this many days before the weekly AI considers ending it; the age is
        /// measured in minutes from the stance's SinceMinute.
        /// </summary>
        const int DiplomacyExhaustionDays = 21;
        /// <summary>
        /// Minimum days since a non-war stance began before the AI may declare war; a pair with no
        /// stance record counts from minute zero.
        /// </summary>
        const int WarCooldownDays = 14;
        /// <summary>
        /// Minimum absolute WarAdvantage for a long war to end in negotiated peace with tribute
        /// instead of white peace.
        /// </summary>
        const double DiplomacyClearAdvantage = 0.25;
        /// <summary>
        /// For an AI war, the stronger kingdom needs at least this multiple of the weaker's
        /// strength, for example 125 against 100.
        /// </summary>
        const double DiplomacyWarAdvantage = 1.25;
        /// <summary>
        /// Base distance, scaled by the host's StrategicRange, within which towns or castles of two
        /// kingdoms make them neighbours.
        /// </summary>
        const double DiplomacyWarRange = 20.0;

        /// <summary>
        /// Host campaign that supplies the state, the world data, and the pact, council, strength
        /// and event helpers called here.
        /// </summary>
        readonly Campaign C;
        internal DiplomacySystem(Campaign host) { C = host; }

        CampaignState State { get { return C.State; } }
        Content.WorldDef World { get { return C.World; } }

        // ---- save upgrade / queries ---------------------------------------

        /// <summary>Upgrades a save that lacks the diplomacy state or its truce
        /// list, and fills in the pact fields. Stamps the AI clock to "now" so
        /// an old save doesn't act on day one.</summary>
        public void EnsureDiplomacyFields()
        {
            // Records whether anything was created, so the state is touched once and only when the
            // save actually changed.
            bool migrated = false;
            if (State.Diplomacy == null)
            {
                State.Diplomacy = new DiplomacyState();
                migrated = true;
            }
            if (State.Diplomacy.Truces == null)
            {
                State.Diplomacy.Truces = new List<DiplomaticTruce>();
                migrated = true;
            }
            // The host upgrades the pact fields and can set the same flag.
            C.EnsurePactFields(ref migrated);
            if (!State.Diplomacy.Initialized)
            {
                State.Diplomacy.Initialized = true;
                // Setting LastAiDay to today makes the first weekly AI pass wait a full seven
                // days.
                State.Diplomacy.LastAiDay = State.Clock.Day;
                migrated = true;
            }
            if (migrated) State.Touch();
        }

        /// <summary>Days of truce remaining between the two factions; 0 when
        /// they are free to declare war.</summary>
        public long TruceDaysRemaining(string a, string b)
        {
            // Empty or identical ids, or a missing truce list, count as no truce.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b
                || State.Diplomacy == null || State.Diplomacy.Truces == null) return 0;
            // Matches the pair in either order and clamps expired truces to 0; the largest
            // remaining count wins. For example, EndsDay 12 on day 9 gives 3.
            return State.Diplomacy.Truces
                .Where(t => t != null && ((t.A == a && t.B == b) || (t.A == b && t.B == a)))
                .Select(t => Math.Max(0L, t.EndsDay - State.Clock.Day))
                .DefaultIfEmpty(0L)
                .Max();
        }

        /// <summary>A faction is reserved while one of its parties is engaged
        /// or assigned to an encounter, or while an open encounter involves
        /// one of its parties.</summary>
        internal bool DiplomacyFactionReserved(string factionId)
        {
            if (string.IsNullOrEmpty(factionId)) return false;
            // Committed and cancelled encounters no longer reserve a faction. Open ones reserve
            // the factions of the initiator and of every party in AllParties. Callers skip
            // reserved factions so no diplomacy changes while a fight is running.
            return State.Parties.Any(p =>
                    State.FactionOfParty(p) == factionId
                    && (p.State == PartyState.Engaged || !string.IsNullOrEmpty(p.EncounterId)))
                || State.Encounters.Any(e =>
                    e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled
                    && (FactionOfDiplomacyParty(e.InitiatorPartyId) == factionId
                        || e.AllParties.Any(id => FactionOfDiplomacyParty(id) == factionId)));
        }

        /// <summary>
        /// Returns the empty string when the party isn't found, so the result matches no real
        /// faction id.
        /// </summary>
        internal string FactionOfDiplomacyParty(string partyId)
        {
            var party = State.Parties.Get(partyId);
            return party == null ? "" : State.FactionOfParty(party);
        }

        /// <summary>
        /// Known means a kingdom that is not eliminated, or a living non-bandit clan outside any
        /// kingdom; unknown ids are not known.
        /// </summary>
        internal bool KnownDiplomacyFaction(string factionId)
        {
            var kingdom = State.Kingdoms.Get(factionId);
            if (kingdom != null) return !kingdom.IsEliminated;
            var clan = State.Clans.Get(factionId);
            return clan != null && !clan.IsEliminated && !clan.IsBandit
                   && string.IsNullOrEmpty(clan.KingdomId);
        }

        /// <summary>
        /// This is not the exact inverse of KnownDiplomacyFaction: a living bandit clan with no
        /// kingdom is neither known nor inactive, so the daily cleanup leaves wars with it in
        /// place.
        /// </summary>
        internal bool InactiveDiplomacyFaction(string factionId)
        {
            var kingdom = State.Kingdoms.Get(factionId);
            if (kingdom != null) return kingdom.IsEliminated;
            var clan = State.Clans.Get(factionId);
            return clan == null || clan.IsEliminated || !string.IsNullOrEmpty(clan.KingdomId);
        }

        internal bool HasIndependentDiplomacyObligations()
        {
            // This applies only while the player clan is outside any kingdom. It then holds while
            // the clan is at war with a known faction or has a truce whose EndsDay is still after
            // today.
            if (State.PlayerClan == null || !string.IsNullOrEmpty(State.PlayerClan.KingdomId)) return false;
            string clanId = State.PlayerClanId;
            bool war = State.Stances.Any(s => s.Stance == Stance.War
                && ((s.A == clanId && KnownDiplomacyFaction(s.B))
                    || (s.B == clanId && KnownDiplomacyFaction(s.A))));
            return war || (State.Diplomacy != null && State.Diplomacy.Truces != null
                && State.Diplomacy.Truces.Any(t => t.EndsDay > State.Clock.Day
                    && (t.A == clanId || t.B == clanId)));
        }

        internal Clan LivingDiplomacyRuler(string kingdomId)
        {
            // Returns the ruling clan only when its leader hero exists, is neither dead nor
            // inactive, and still belongs to that clan. Otherwise it returns null, which blocks
            // player peace and leaves the kingdom out of AI diplomacy.
            var ruler = C.ServiceRuler(kingdomId);
            var hero = ruler == null ? null : State.Heroes.Get(ruler.LeaderHeroId);
            return hero != null && hero.State != HeroState.Dead
                && hero.State != HeroState.Inactive && hero.ClanId == ruler.Id
                ? ruler : null;
        }

        /// <summary>
        /// Returns the first blocking reason as player text, or a zero-length string. The checks
        /// run in order: party, cargo command, clan leadership, initialized systems, authority,
        /// target ruler, own kingdom, then ongoing fighting.
        /// </summary>
        internal string PlayerDiplomacyReason(string targetKingdomId)
        {
            if (State.PlayerParty == null) return "Your party is unavailable.";
            string command = C.CargoCommandReason();
            if (command.Length > 0) return command;
            Clan clan = State.PlayerClan;
            ClanServiceState service = State.ClanService;
            if (clan.IsBandit || clan.IsEliminated || clan.LeaderHeroId != State.PlayerHeroId
                || State.PlayerHero.ClanId != clan.Id)
                return "Only your clan leader can negotiate, and they have to be free and here.";
            if (service == null || !service.Initialized || State.Diplomacy == null
                || !State.Diplomacy.Initialized)
                return "Diplomacy is unavailable.";
            // The player decides alone either as an independent clan, with no kingdom on the clan
            // or on its service, or as the ruling clan of its own kingdom with a living leader.
            bool independent = service.Kind == ClanServiceKind.Independent
                && string.IsNullOrEmpty(clan.KingdomId) && string.IsNullOrEmpty(service.KingdomId);
            bool ruler = service.Kind == ClanServiceKind.Ruler && service.KingdomId == clan.KingdomId
                && LivingDiplomacyRuler(clan.KingdomId)?.Id == clan.Id;
            if (!independent && !ruler) return "Your ruler decides war and peace.";
            if (LivingDiplomacyRuler(targetKingdomId) == null) return "This kingdom has no living ruler.";
            string own = State.FactionOf(clan);
            if (own == targetKingdomId) return "You can't negotiate against your own kingdom.";
            // A pending player encounter, or a reserved party on either side, blocks the change
            // until the fight ends.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId)
                || DiplomacyFactionReserved(own) || DiplomacyFactionReserved(targetKingdomId))
                return "Wait for the fighting involving these factions to finish.";
            return "";
        }

        public string DeclareKingdomWarReason(string targetKingdomId)
        {
            // Adds the war-specific checks after the shared ones: already at war, allied, or a
            // truce still running. A running truce puts its remaining days into the message.
            string reason = PlayerDiplomacyReason(targetKingdomId);
            if (reason.Length > 0) return reason;
            string own = State.FactionOf(State.PlayerClan);
            if (State.AtWar(own, targetKingdomId)) return "You are already at war with this kingdom.";
            if (C.Allied(own, targetKingdomId))
                return "You're allies. End the alliance before going to war.";
            long days = TruceDaysRemaining(own, targetKingdomId);
            return days <= 0 ? "" : "The truce lasts another " + days + " days.";
        }

        public CommandResult DeclareKingdomWar(string targetKingdomId)
        {
            string reason = DeclareKingdomWarReason(targetKingdomId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string own = State.FactionOf(State.PlayerClan);
            // Expired truce records for the pair are removed and logged before war is set, so no
            // stale agreement remains beside the war stance.
            RemoveExpiredPairTruces(own, targetKingdomId);
            State.SetStance(own, targetKingdomId, Stance.War);
            string message = DiplomacyFactionName(own) + " declared war on "
                             + DiplomacyFactionName(targetKingdomId) + ".";
            FinishDiplomacyChange(own, targetKingdomId, message);
            // Declaring war trains the diplomacy skill by 60 through the host.
            C.TrainDiplomacy(60.0);
            return CommandResult.Success(message);
        }

        public TradeQuote QuoteKingdomPeace(string targetKingdomId)
        {
            // Peace has a flat price of 1000 denars. The shared player checks fill Reason first,
            // and the later checks only run when those pass.
            var quote = new TradeQuote { Total = 1000, Reason = PlayerDiplomacyReason(targetKingdomId) };
            if (!quote.Ok) return quote;
            if (!State.AtWar(State.FactionOf(State.PlayerClan), targetKingdomId))
                quote.Reason = "You are already at peace with this kingdom.";
            else if (State.PlayerClan.Gold < quote.Total)
                quote.Reason = "Your clan needs " + quote.Total + " denars to secure peace.";
            else
            {
                Clan ruler = LivingDiplomacyRuler(targetKingdomId);
                // The target ruler is non-null here because PlayerDiplomacyReason already required
                // one. The quote refuses negative ruler gold or a sum that would overflow a long:
                // a ruler holding long.MaxValue minus 500 cannot take 1000.
                if (ruler.Gold < 0 || ruler.Gold > long.MaxValue - quote.Total)
                    quote.Reason = "Their ruler can't take the payment.";
                else if (State.Clock.Day > long.MaxValue - 7)
                    quote.Reason = "A truce cannot be recorded at this date.";
            }
            return quote;
        }

        public CommandResult MakeKingdomPeace(string targetKingdomId)
        {
            // Re-runs the whole quote so every check holds at the moment of payment.
            TradeQuote quote = QuoteKingdomPeace(targetKingdomId);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            Clan ruler = LivingDiplomacyRuler(targetKingdomId);
            string own = State.FactionOf(State.PlayerClan);
            string message = DiplomacyFactionName(own) + " paid " + quote.Total + " denars to "
                             + ruler.Name + " for peace with " + DiplomacyFactionName(targetKingdomId)
                             + "; a " + DefaultPeaceDays + "-day truce was signed.";
            // Gold moves from the player clan to the target's ruling clan under the same message,
            // before the stance changes.
            State.Transact(State.PlayerClan, -quote.Total, LedgerAccount.Other, message, false);
            State.Transact(ruler, quote.Total, LedgerAccount.Other, message, false);
            State.SetStance(own, targetKingdomId, Stance.Peace);
            // Unlike AI white peace, this truce records the payer, the recipient and the amount.
            AddDiplomacyTruce(own, targetKingdomId, State.PlayerClanId, ruler.Id, quote.Total);
            FinishDiplomacyChange(own, targetKingdomId, message);
            // Buying peace trains the diplomacy skill by 80.
            C.TrainDiplomacy(80.0);
            return CommandResult.Success(message);
        }

        internal void AddDiplomacyTruce(string a, string b, string payer = "", string recipient = "",
                                        long payment = 0)
        {
            // A new truce replaces whatever record the pair had before.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == a && t.B == b) || (t.A == b && t.B == a));
            // Stores the pair in ordinal order so sorting and lookups see one form. For example,
            // with ids "b" and "a", A is "a" and B is "b".
            State.Diplomacy.Truces.Add(new DiplomaticTruce
            {
                A = string.CompareOrdinal(a, b) < 0 ? a : b,
                B = string.CompareOrdinal(a, b) < 0 ? b : a,
                SignedDay = State.Clock.Day, EndsDay = State.Clock.Day + DefaultPeaceDays,
                PayerClanId = payer, RecipientClanId = recipient, Payment = payment,
            });
            SortDiplomacyTruces();
        }

        /// <summary>
        /// Sorts ordinally by first id, then second id, so the list order does not depend on
        /// insertion order.
        /// </summary>
        internal void SortDiplomacyTruces()
        {
            State.Diplomacy.Truces.Sort((a, b) => string.CompareOrdinal(a.A, b.A) != 0
                ? string.CompareOrdinal(a.A, b.A) : string.CompareOrdinal(a.B, b.B));
        }

        internal string DiplomacyFactionName(string id)
        {
            // Falls back from the kingdom name to the clan name, then to the raw id.
            return State.Kingdoms.Get(id)?.Name ?? State.Clans.Get(id)?.Name ?? id;
        }

        internal void FinishDiplomacyChange(string a, string b, string message)
        {
            // Both faction ids go with the log entry so it can be tied to either side.
            State.AddLog(LogCategory.Politics, message, a, b);
            C.OnDiplomacyChanged();
            string own = State.FactionOf(State.PlayerClan);
            // Changes that involve the player's own faction are flagged for the player (they pause
            // the clock). All other changes are raised as plain news.
            C.Raise(CampaignEventKind.Info, message, own == a || own == b, new[] { a, b });
            State.Touch();
        }

        internal void RemoveExpiredPairTruces(string a, string b)
        {
            // Only truces at or past EndsDay are removed; a running truce for the pair stays.
            // Matches are copied with ToList before the list is changed, and each removal writes
            // its own log line.
            foreach (var truce in State.Diplomacy.Truces
                .Where(t => t.EndsDay <= State.Clock.Day
                            && ((t.A == a && t.B == b) || (t.A == b && t.B == a))).ToList())
            {
                State.Diplomacy.Truces.Remove(truce);
                State.AddLog(LogCategory.Politics, "The truce between " + DiplomacyFactionName(truce.A) + " and "
                                                   + DiplomacyFactionName(truce.B) + " expired. Peace continues until war is declared.",
                             truce.A, truce.B);
            }
        }

        /// <summary>
        /// Rewrites every stance and truce that names oldFactionId so it names newFactionId
        /// instead.
        /// </summary>
        internal void MigrateIndependentDiplomacy(string oldFactionId, string newFactionId)
        {
            foreach (var stance in State.Stances
                .Where(s => s.A == oldFactionId || s.B == oldFactionId).ToList())
            {
                string other = stance.A == oldFactionId ? stance.B : stance.A;
                State.Stances.Remove(stance);
                // A stance between the old and the new faction is dropped entirely.
                if (other == newFactionId) continue;
                var existing = State.FindStance(newFactionId, other);
                if (existing != null) State.Stances.Remove(existing);
                // If the new faction already has a stance with the same other faction, only one
                // record survives. An existing war beats an incoming non-war stance. With equal
                // stances the existing one wins only when its SinceMinute is smaller; ties keep
                // the incoming one. For example, existing Peace since minute 100 against incoming
                // Peace since minute 50 keeps the incoming record.
                var selected = existing != null
                               && ((existing.Stance == Stance.War && stance.Stance != Stance.War)
                                   || (existing.Stance == stance.Stance
                                       && existing.SinceMinute < stance.SinceMinute))
                               ? existing : stance;
                // The surviving record is rekeyed in ordinal order before it is added back.
                selected.A = string.CompareOrdinal(newFactionId, other) < 0 ? newFactionId : other;
                selected.B = string.CompareOrdinal(newFactionId, other) < 0 ? other : newFactionId;
                State.Stances.Add(selected);
            }
            foreach (var truce in State.Diplomacy.Truces
                .Where(t => t.A == oldFactionId || t.B == oldFactionId).ToList())
            {
                string other = truce.A == oldFactionId ? truce.B : truce.A;
                // A truce between the old and the new faction is removed. Other truces are only
                // rekeyed, not merged; TruceDaysRemaining reads the largest if two end up naming
                // the same pair.
                if (other == newFactionId) { State.Diplomacy.Truces.Remove(truce); continue; }
                truce.A = string.CompareOrdinal(newFactionId, other) < 0 ? newFactionId : other;
                truce.B = string.CompareOrdinal(newFactionId, other) < 0 ? other : newFactionId;
            }
            // Rekeying breaks the ordering, so the list is sorted again.
            SortDiplomacyTruces();
        }

        /// <summary>
        /// Returns 0 for a kingdom with no ruling clan and never goes below 0. Otherwise it sums
        /// active lord and caravan parties of the kingdom, plus the garrisons of towns and castles
        /// owned by its living clans.
        /// </summary>
        public double KingdomMilitaryStrength(string kingdomId)
        {
            if (C.ServiceRuler(kingdomId) == null) return 0.0;
            // Comparing the nullable IsEliminated with false makes parties of clans that can't be
            // found count as eliminated, so they are left out.
            double strength = State.ActiveParties.Where(p =>
                (p.Kind == PartyKind.Lord || p.Kind == PartyKind.Caravan) && State.FactionOfParty(p) == kingdomId
                && State.Clans.Get(p.ClanId)?.IsEliminated == false).Sum(C.PartyStrength);
            foreach (var settlement in State.Settlements.Where(s =>
                         (s.Type == Content.SettlementType.Town || s.Type == Content.SettlementType.Castle)
                         && State.Clans.Get(s.OwnerClanId)?.KingdomId == kingdomId
                         && State.Clans.Get(s.OwnerClanId)?.IsEliminated == false))
            {
                // Garrison strength is healthy troops times unit power for each stack, plus the
                // power of each hero present.
                strength += settlement.Garrison.Stacks.Sum(s => s.Healthy * C.UnitPower(s.UnitId));
                strength += settlement.Garrison.Heroes.Sum(id => C.HeroPower(State.Heroes.Get(id)));
            }
            return Math.Max(0.0, strength);
        }

        /// <summary>
        /// Two kingdoms border each other when some town or castle of a lies within the scaled
        /// range of some town or castle of b. Only settlements in the world's location list with
        /// living owner clans count, and every left holding is checked against every right one.
        /// </summary>
        internal bool DiplomacyFrontier(string a, string b)
        {
            var known = new HashSet<string>(World.Locations.Select(l => l.Id), StringComparer.Ordinal);
            var holdings = State.Settlements.Where(s =>
                known.Contains(s.Id) && (s.Type == Content.SettlementType.Town || s.Type == Content.SettlementType.Castle)
                && State.Clans.Get(s.OwnerClanId)?.IsEliminated == false).ToList();
            return holdings.Any(left => State.Clans.Get(left.OwnerClanId)?.KingdomId == a
                && holdings.Any(right => State.Clans.Get(right.OwnerClanId)?.KingdomId == b
                    && Common.Vec2.Distance(left.Position, right.Position) <= C.StrategicRange(DiplomacyWarRange)));
        }

        public void DailyDiplomacy()
        {
            if (State.Diplomacy == null || !State.Diplomacy.Initialized) return;
            bool changed = false;
            // Iterates a copy because truces are removed inside the loop.
            foreach (var truce in State.Diplomacy.Truces.ToList())
            {
                // Truces of reserved factions are left alone until the fighting ends, even when
                // they have expired.
                if (DiplomacyFactionReserved(truce.A) || DiplomacyFactionReserved(truce.B)) continue;
                if (!KnownDiplomacyFaction(truce.A) || !KnownDiplomacyFaction(truce.B))
                {
                    State.Diplomacy.Truces.Remove(truce);
                    State.AddLog(LogCategory.Politics, "The agreement between " + DiplomacyFactionName(truce.A)
                                                       + " and " + DiplomacyFactionName(truce.B) + " ended: a faction is gone.",
                                 truce.A, truce.B);
                    changed = true;
                }
                else if (truce.EndsDay <= State.Clock.Day) { RemoveExpiredPairTruces(truce.A, truce.B); changed = true; }
            }
            // Wars where either side is unknown, eliminated, or a clan now inside a kingdom become
            // peace without a truce, unless a side is reserved.
            foreach (var stance in State.Stances.Where(s => s.Stance == Stance.War
                         && (InactiveDiplomacyFaction(s.A) || InactiveDiplomacyFaction(s.B))).ToList())
            {
                if (DiplomacyFactionReserved(stance.A) || DiplomacyFactionReserved(stance.B)) continue;
                State.SetStance(stance.A, stance.B, Stance.Peace);
                FinishDiplomacyChange(stance.A, stance.B, "The war between " + DiplomacyFactionName(stance.A)
                                                          + " and " + DiplomacyFactionName(stance.B) + " ended: a faction is gone.");
            }
            // Only truce removals need this touch; war endings were already touched through
            // FinishDiplomacyChange.
            if (changed) State.Touch();

            // Pacts and elections run every day, before the weekly gate.
            C.DailyPacts();
            C.DailyElections();

            // Once a week, a long war may end in negotiated or white peace, or
            // a clear military advantage along a frontier may start a new war.
            if (State.Clock.Day - State.Diplomacy.LastAiDay < 7) return;
            State.Diplomacy.LastAiDay = State.Clock.Day;
            // The AI clock advances even if no kingdom acts, so the next attempt is seven days
            // away.
            State.Touch();
            // Only kingdoms with a living ruler take part, minus the one ruled by the player's
            // clan. Ordinal id order makes the pair scan repeatable.
            var living = State.Kingdoms.Where(k => LivingDiplomacyRuler(k.Id) != null
                                                   && k.RulerClanId != State.PlayerClanId)
                .OrderBy(k => k.Id, StringComparer.Ordinal).ToList();
            for (int x = 0; x < living.Count; x++)
                for (int y = x + 1; y < living.Count; y++)
                {
                    string a = living[x].Id, b = living[y].Id; var rec = State.FindStance(a, b);
                    // A war qualifies once it is at least 21 days old, that is 30240 minutes, with
                    // both sides unreserved and no council decision pending for the pair.
                    if (rec?.Stance == Stance.War && State.Clock.Minute - rec.SinceMinute >= DiplomacyExhaustionDays * 24 * 60L
                        && !DiplomacyFactionReserved(a) && !DiplomacyFactionReserved(b) && !C.CouncilDiplomacyPending(a, b))
                    {
                        double strengthAdvantage = C.WarAdvantage(a, b);
                        // With an absolute advantage of at least 0.25, for example 0.3, the host
                        // makes a negotiated peace with tribute from TributeFor. The third
                        // argument is b when the advantage is positive and a otherwise.
                        if (Math.Abs(strengthAdvantage) >= DiplomacyClearAdvantage)
                        {
                            C.MakeNegotiatedPeace(a, b, strengthAdvantage > 0 ? b : a, C.TributeFor(strengthAdvantage));
                        }
                        else
                        {
                            // A smaller advantage gives white peace with an unpaid seven-day
                            // truce.
                            State.SetStance(a, b, Stance.Peace);
                            AddDiplomacyTruce(a, b);
                            FinishDiplomacyChange(a, b, living[x].Name + " and " + living[y].Name
                                                          + " agreed to white peace after a long war; a " + DefaultPeaceDays
                                                          + "-day truce was signed. No payment changed hands.");
                        }
                        // Only the first qualifying pair in id order ends its war, and no war can
                        // start that week.
                        return;
                    }
                }

            for (int x = 0; x < living.Count; x++)
                for (int y = x + 1; y < living.Count; y++)
                {
                    string a = living[x].Id, b = living[y].Id;
                    var existing = State.FindStance(a, b);
                    if (existing?.Stance == Stance.War) continue;
                    // Example: peace since minute 10000 needs the clock at minute 30160 or later,
                    // since the cooldown is 20160 minutes.
                    if (State.Clock.Minute - (existing?.SinceMinute ?? 0) < WarCooldownDays * 24 * 60L) continue;
                    if (TruceDaysRemaining(a, b) > 0) continue;
                    if (DiplomacyFactionReserved(a) || DiplomacyFactionReserved(b)) continue;
                    if (C.CouncilDiplomacyPending(a, b)) continue;
                    // Requires a shared frontier, no alliance, and no tribute record between the
                    // pair.
                    if (!DiplomacyFrontier(a, b) || C.Allied(a, b) || C.TributeBetween(a, b) != null) continue;
                    double aa = KingdomMilitaryStrength(a), bb = KingdomMilitaryStrength(b);
                    // Both sides need positive strength and the stronger at least 1.25 times the
                    // weaker: 130 against 100 passes, 120 against 100 does not.
                    if (aa <= 0 || bb <= 0 || Math.Max(aa, bb) < Math.Min(aa, bb) * DiplomacyWarAdvantage) continue;
                    // With equal strengths, a is named the attacker.
                    string attacker = aa >= bb ? a : b, defender = aa >= bb ? b : a;
                    State.SetStance(a, b, Stance.War);
                    FinishDiplomacyChange(a, b, DiplomacyFactionName(attacker) + " declared war on "
                                                + DiplomacyFactionName(defender) + " after building a military advantage along their frontier.");
                    // At most one AI war starts per week, and only in a week with no AI peace.
                    return;
                }
        }
    }
}
