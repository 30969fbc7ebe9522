using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// The rules loading a save enforces for clan allegiance history; these checks enforce the rules the
    /// mechanism runs by.
    /// </summary>
    public static class ClanAllegianceValidation
    {
        /// <summary>Every problem with this campaign's clan allegiance history.</summary>
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            // No allegiance state at all is accepted and reports nothing.
            ClanAllegianceState allegiance = state.ClanAllegiance;
            if (allegiance == null) return errors;
            if (!allegiance.Initialized)
            {
                // Nothing can have been set up yet to explain this history.
                if (allegiance.LastAiDay != -1 || (allegiance.Records?.Count ?? 0) != 0)
                    errors.Add("clan allegiance was never set up but has data in it");
                return errors;
            }
            // While it's underway the last evaluation is a real day within this campaign's life.
            if (allegiance.LastAiDay < 0 || allegiance.LastAiDay > state.Clock.Day)
                errors.Add("clan allegiance has an invalid evaluation day");
            // Returns at once, since every later check walks this list.
            if (allegiance.Records == null) { errors.Add("clan allegiance has no history list"); return errors; }
            // Only one record can belong to a clan.
            HashSet<string> members = new HashSet<string>(StringComparer.Ordinal);
            foreach (ClanAllegianceRecord record in allegiance.Records)
            {
                if (record == null) { errors.Add("clan allegiance contains an empty record"); continue; }
                string label = "clan allegiance " + record.ClanId;
                Clan clan = state.Clans.Get(record.ClanId);
                Clan sponsor = state.Clans.Get(record.SponsorClanId);
                // A null clan id is tracked as an empty string, so two records with missing ids
                // still count as duplicates.
                if (clan == null || clan.IsBandit || clan.IsPlayerClan || clan.Id == state.PlayerClanId
                    || !members.Add(record.ClanId ?? ""))
                    errors.Add(label + " has an unknown, duplicate or unrecruitable clan");
                if (sponsor == null || sponsor.IsBandit || sponsor.Id == record.ClanId)
                    errors.Add(label + " has a bad sponsor");
                // Realm ids must be present; an empty string means no realm and is allowed, while
                // a non-empty one must name a known kingdom.
                if (record.PreviousKingdomId == null || record.KingdomId == null
                    || (record.PreviousKingdomId.Length > 0 && !state.Kingdoms.Contains(record.PreviousKingdomId))
                    || (record.KingdomId.Length > 0 && !state.Kingdoms.Contains(record.KingdomId)))
                    errors.Add(label + " has an unknown realm");
                // Any kind other than Recruited or Swore is treated as a departure: it must leave
                // a realm, join none and pay nothing.
                if (!Enum.IsDefined(typeof(ClanAllegianceChange), record.Kind))
                    errors.Add(label + " has an unknown change kind");
                else if (record.Kind == ClanAllegianceChange.Recruited)
                {
                    // A recruitment needs its terms: the realm joined (a different one than it left) and the
                    // gold that brought it over.
                    if (string.IsNullOrEmpty(record.KingdomId) || record.KingdomId == record.PreviousKingdomId
                        || record.SigningPayment < 1000)
                        errors.Add(label + " has invalid recruitment terms");
                }
                else if (record.Kind == ClanAllegianceChange.Swore)
                {
                    // An oath promises a realm and costs nothing.
                    if (string.IsNullOrEmpty(record.KingdomId) || record.KingdomId == record.PreviousKingdomId
                        || record.SigningPayment != 0)
                        errors.Add(label + " has invalid fealty terms");
                }
                else if (string.IsNullOrEmpty(record.PreviousKingdomId) || !string.IsNullOrEmpty(record.KingdomId)
                    || record.SigningPayment != 0)
                    errors.Add(label + " has invalid departure terms");
                // The calendar never reaches the maximum day, so a valid change day leaves room for its cooldown.
                if (record.ChangedDay < 0 || record.ChangedDay > state.Clock.Day
                    || record.ChangedDay > long.MaxValue - 7
                    || record.CooldownUntilDay != record.ChangedDay + 7)
                    errors.Add(label + " has an invalid change day or cooldown");
            }
            return errors;
        }
    }
}
