/*
 * Exposes clan army operations on Campaign by forwarding each call unchanged to one of three
 * lazily built systems. ClanAllegianceSystem handles the daily allegiance pass. ClanArmySystem
 * handles forming, adding to, releasing, disbanding, ending and reconciling the army.
 * ClanArmyDynamicsSystem handles gathering checks, food sharing and the daily army step. No
 * wrapper adds checks or state of its own, so arguments, defaults and results pass straight
 * through.
 */
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>Wrappers around ClanArmySystem and the daily ClanArmyDynamicsSystem logic.</summary>
    public sealed partial class Campaign {
        /// <summary>
        /// This goes to ClanAllegianceSystem, not to either system the summary above names.
        /// </summary>
        public void DailyClanAllegiance() {
            ClanAllegianceSystem.DailyClanAllegiance();
        }

        public void EnsureClanArmyFields() {
            ClanArmySystem.EnsureClanArmyFields();
        }

        public bool ClanArmyContains(string partyId) {
            return ClanArmySystem.ClanArmyContains(partyId);
        }

        public System.Collections.Generic.IEnumerable<Party> ClanArmyParties() {
            return ClanArmySystem.ClanArmyParties();
        }

        /// <summary>
        /// Being static, this method has no Campaign instance. ClanArmySystem here therefore names
        /// the type, and the call goes to a static member of that type, leaving the cached instance
        /// unbuilt.
        /// </summary>
        internal static bool ClanArmyLiveParty(Party party, string clanId) {
            return ClanArmySystem.ClanArmyLiveParty(party, clanId);
        }

        internal bool ClanArmyPartyReserved(string partyId) {
            return ClanArmySystem.ClanArmyPartyReserved(partyId);
        }

        internal bool ClanArmyBattleReserved() {
            return ClanArmySystem.ClanArmyBattleReserved();
        }

        internal bool ClanArmyPlayerAvailable() {
            return ClanArmySystem.ClanArmyPlayerAvailable();
        }

        public string ClanArmyActionReason(string militaryId, string action) {
            return ClanArmySystem.ClanArmyActionReason(militaryId, action);
        }

        internal void WakeClanArmyParty(Party party) {
            ClanArmySystem.WakeClanArmyParty(party);
        }

        public CommandResult FormClanArmy(string militaryId) {
            return ClanArmySystem.FormClanArmy(militaryId);
        }

        public CommandResult AddClanArmyParty(string militaryId) {
            return ClanArmySystem.AddClanArmyParty(militaryId);
        }

        internal void RestoreClanArmyMember(ClanArmyMember member) {
            ClanArmySystem.RestoreClanArmyMember(member);
        }

        public CommandResult ReleaseClanArmyParty(string militaryId) {
            return ClanArmySystem.ReleaseClanArmyParty(militaryId);
        }

        public CommandResult DisbandClanArmy() {
            return ClanArmySystem.DisbandClanArmy();
        }

        /// <summary>
        /// The default of true for notify is repeated here, so a caller that omits it still
        /// forwards true to ClanArmySystem.EndClanArmy.
        /// </summary>
        public void EndClanArmy(string reason, bool notify = true) {
            ClanArmySystem.EndClanArmy(reason, notify);
        }

        public void ReconcileClanArmy() {
            ClanArmySystem.ReconcileClanArmy();
        }

        public bool ArmyPartyGathered(Party party) {
            return ClanArmyDynamicsSystem.ArmyPartyGathered(party);
        }

        public System.Collections.Generic.IEnumerable<Party> AssembledArmyParties() {
            return ClanArmyDynamicsSystem.AssembledArmyParties();
        }

        /// <summary>
        /// assembled is a reference to the caller's own List, so any change ShareArmyFood makes to
        /// it is visible to the caller. Both day counts go through untouched.
        /// </summary>
        internal void ShareArmyFood(System.Collections.Generic.List<Party> assembled, double targetDays, double keepDays) {
            ClanArmyDynamicsSystem.ShareArmyFood(assembled, targetDays, keepDays);
        }

        public void DailyClanArmy() {
            ClanArmyDynamicsSystem.DailyClanArmy();
        }
    }
}
