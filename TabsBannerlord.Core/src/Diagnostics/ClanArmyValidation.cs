using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// The rules loading a save enforces for the clan army; these checks enforce the rules the mechanism runs by.
    /// </summary>
    public static class ClanArmyValidation
    {
        /// <summary>Errors from a loaded save's clan army.</summary>
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            ClanArmyState army = state.ClanArmy;
            // No army state at all is accepted and reports nothing.
            if (army == null) return errors;
            if (double.IsNaN(army.Cohesion) || double.IsInfinity(army.Cohesion)
                || army.Cohesion < 0 || army.Cohesion > 100)
                errors.Add("clan army has invalid cohesion");
            // -1 is allowed for the daily and rally days as "not yet run"; the start minute has no
            // such marker.
            if (army.StartedMinute < 0 || army.StartedMinute > state.Clock.Minute
                || army.LastDailyDay < -1 || army.LastDailyDay > state.Clock.Day
                || army.LastRallyDay < -1 || army.LastRallyDay > state.Clock.Day)
                errors.Add("clan army has invalid clocks");
            // Returns at once, since every later check walks the members.
            if (army.Members == null) { errors.Add("clan army has no member collection"); return errors; }
            // The player commands it alone, leading it in person, and the party is theirs.
            if (!string.IsNullOrEmpty(army.OwnerClanId) && army.OwnerClanId != state.PlayerClanId)
                errors.Add("clan army is commanded by someone outside the clan");
            if (!string.IsNullOrEmpty(army.LeaderPartyId) && army.LeaderPartyId != state.PlayerPartyId)
                errors.Add("clan army leader can't lead it");
            // An inactive army is checked only for leftover members; its owner and leader may be
            // anything.
            if (!army.Active)
            {
                // A finished army keeps no one.
                if (army.Members.Count > 0) errors.Add("clan army still has members after breaking up");
                return errors;
            }
            if (army.Cohesion <= 0) errors.Add("clan army still active at zero cohesion");
            Clan clan = state.Clans.Get(army.OwnerClanId);
            Party leaderPartyCandidate = state.Parties.Get(army.LeaderPartyId);
            // Once active, owner and leader are required, not just optional: both must match the
            // player, and the leader party must be the player's warband (or a lord party) of that clan.
            if (string.IsNullOrEmpty(army.Id)
                || army.OwnerClanId != state.PlayerClanId || clan == null
                || clan.IsBandit
                || army.LeaderPartyId != state.PlayerPartyId || leaderPartyCandidate == null
                || (leaderPartyCandidate.Kind != PartyKind.Player && leaderPartyCandidate.Kind != PartyKind.Lord)
                || leaderPartyCandidate.ClanId != army.OwnerClanId)
                errors.Add("clan army has a bad commander id");
            // A full army runs on five others besides the commander: at most two their own parties and three
            // kingdom households.
            if (army.Members.Count < 1 || army.Members.Count > 5
                || army.Members.Count(member => member != null && !member.KingdomCall) > 2
                || army.Members.Count(member => member != null && member.KingdomCall) > 3)
                errors.Add("clan army has an invalid member count");
            HashSet<string> memberParties = new HashSet<string>(StringComparer.Ordinal);
            foreach (ClanArmyMember member in army.Members)
            {
                if (member == null) { errors.Add("clan army has a null member"); continue; }
                // The leader's own party can never be listed as a member, and each party may
                // appear once.
                if (string.IsNullOrEmpty(member.PartyId) || member.PartyId == army.LeaderPartyId
                    || !memberParties.Add(member.PartyId))
                    errors.Add("clan army has duplicate or missing membership");
                if (!Enum.IsDefined(typeof(MilitaryPartyDirective), member.PreviousDirective))
                    errors.Add("clan army has an invalid previous directive");
                Party party = state.Parties.Get(member.PartyId);
                MilitaryPartyState order = state.MilitaryParties?.FirstOrDefault(
                    candidate => candidate != null && candidate.PartyId == member.PartyId);
                if (member.KingdomCall)
                {
                    // A kingdom household: a lord party of another clan, led by one of that clan's heroes,
                    // naming its realm, on a term running a week from its call.
                    Clan levyClan = state.Clans.Get(member.OwnerClanId);
                    Hero lord = state.Heroes.Get(member.LeaderHeroId);
                    if (party == null || party.Kind != PartyKind.Lord || party.ClanId != member.OwnerClanId
                        || levyClan == null || levyClan.IsBandit || levyClan.IsPlayerClan
                        || levyClan.Id == state.PlayerClanId || lord == null
                        || lord.ClanId != member.OwnerClanId || state.Kingdoms.Get(member.KingdomId) == null
                        || order != null)
                        errors.Add("clan army has a bad kingdom party id");
                    // Service lasts exactly seven days from the call: a call on day 12 ends on day
                    // 19. The upper bound keeps CalledDay + 7 from overflowing.
                    if (member.CalledDay < 0 || member.CalledDay > state.Clock.Day
                        || member.CalledDay > long.MaxValue - 7
                        || member.EndsDay != member.CalledDay + 7
                        || member.LastSupportDay < member.CalledDay
                        || member.LastSupportDay > state.Clock.Day)
                        errors.Add("clan army has bad kingdom service dates");
                }
                else
                {
                    // A clan's own party answers no kingdom.
                    if (!string.IsNullOrEmpty(member.OwnerClanId) || !string.IsNullOrEmpty(member.LeaderHeroId)
                        || !string.IsNullOrEmpty(member.KingdomId) || member.CalledDay != -1
                        || member.EndsDay != -1 || member.LastSupportDay != -1)
                        errors.Add("clan army's own party has kingdom service terms on it");
                    if (party == null || party.Kind != PartyKind.Lord
                        || party.ClanId != army.OwnerClanId || order == null || order.OwnerClanId != army.OwnerClanId)
                        errors.Add("clan army member has no military party");
                    // Only an active order has to be Follow; an inactive one may keep any
                    // directive.
                    if (order?.IsActive == true && order.Directive != MilitaryPartyDirective.Follow)
                        errors.Add("clan army member is still on its own orders");
                }
            }
            return errors;
        }
    }
}
