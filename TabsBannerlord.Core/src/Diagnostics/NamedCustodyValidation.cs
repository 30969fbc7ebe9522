/*
 * Checks that captive named heroes agree with every roster that lists them and with their own
 * captor fields, and returns each mismatch as a message. A first pass counts how often each hero
 * id appears across all party and settlement rosters, and it flags prisoner entries that are not
 * captive heroes. A second pass goes through the heroes and uses those counts. For this reason the
 * roster pass must run before the hero pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    public static class NamedCustodyValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            var places = new Dictionary<string, int>(StringComparer.Ordinal);

            // Counts every non-empty id, including troop and garrison listings, so a captive also
            // listed as a troop reaches a count of 2. Empty ids are reported only in prisoner
            // rosters.
            void inspect(TroopRoster roster, bool prisoners)
            {
                foreach (string id in roster?.Heroes ?? new List<string>())
                {
                    if (string.IsNullOrEmpty(id)) { if (prisoners) errors.Add("named custody has no hero id"); continue; }
                    places[id] = places.TryGetValue(id, out int seen) ? seen + 1 : 1;
                    var hero = state.Heroes.Get(id);
                    if (prisoners && (hero is null || hero.State != HeroState.Captive)) errors.Add("named custody lists a non-captive or unknown hero " + id);
                }
            }

            foreach (var party in state.Parties) { inspect(party.Troops, false); inspect(party.Prisoners, true); }
            foreach (var settlement in state.Settlements) { inspect(settlement.Garrison, false); inspect(settlement.Prisoners, true); }
            foreach (var hero in state.Heroes)
            {
                bool byParty = !string.IsNullOrEmpty(hero.CaptorPartyId), bySettlement = !string.IsNullOrEmpty(hero.CaptorSettlementId);
                // A hero who is not captive must have no captor reference, and the remaining
                // checks are skipped for that hero.
                if (hero.State != HeroState.Captive) { if (byParty || bySettlement) errors.Add("named custody still on a hero who isn't captive: " + hero.Id); continue; }
                string where = "named custody of " + hero.Id;
                // byParty == bySettlement is true when both captor refs are set or neither is, so
                // exactly one holder is required; travelling refs must be empty.
                if (byParty == bySettlement || !string.IsNullOrEmpty(hero.PartyId) || !string.IsNullOrEmpty(hero.SettlementId)) errors.Add(where + " holder and travelling refs don't agree");
                // A captive listed in both a party's prisoners and a town's prisoners counts 2 and
                // fails here.
                if (!places.TryGetValue(hero.Id, out int found) || found != 1) errors.Add(where + " must appear in exactly one roster");
                if (hero.CaptiveSinceMinute < 0 || hero.CaptiveSinceMinute > state.Clock.Minute) errors.Add(where + " has a bad capture date");
                if (byParty)
                {
                    var holder = state.Parties.Get(hero.CaptorPartyId);
                    // The holding party must still exist, belong to a known clan, and list the
                    // hero exactly once among its prisoners.
                    if (holder is null || holder.State is PartyState.Destroyed or PartyState.Disbanded || !state.Clans.Contains(holder.ClanId)
                        || holder.Prisoners?.Heroes?.Count(id => id == hero.Id) != 1) errors.Add(where + " has no matching live party holder");
                }
                if (bySettlement)
                {
                    var holder = state.Settlements.Get(hero.CaptorSettlementId);
                    // A hideout cannot hold a named captive, and the settlement's owner clan must
                    // be known.
                    if (holder is null || holder.Type == SettlementType.Hideout || !state.Clans.Contains(holder.OwnerClanId)
                        || holder.Prisoners?.Heroes?.Count(id => id == hero.Id) != 1) errors.Add(where + " has no matching settlement holder");
                }
                // For the player's hero, the Player record's captive activity, captors and capture
                // minute must match the hero's fields exactly.
                if (hero.IsPlayer && (state.Player.Activity != PlayerActivity.Captive || state.Player.CaptorPartyId != hero.CaptorPartyId
                    || state.Player.CaptorSettlementId != hero.CaptorSettlementId || state.Player.CaptiveSinceMinute != hero.CaptiveSinceMinute))
                    errors.Add(where + " doesn't match whether the player is captive");
            }
            return errors;
        }
    }
}
