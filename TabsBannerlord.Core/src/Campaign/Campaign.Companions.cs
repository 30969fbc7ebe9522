/*
 * Gives Campaign its companion surface. Recovery of separated companions goes to
 * CompanionRecoverySystem. Recruiting, dismissing, rejoining, party role assignment and role
 * lookups go to CompanionsSystem. Most actions come as a pair taking the same arguments: a
 * string-returning Reason method and a CommandResult command, so the reason can be queried before
 * the command is issued. Every method forwards its arguments and result without change.
 */
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public void RecoverSeparatedCompanions() {
            CompanionRecoverySystem.RecoverSeparatedCompanions();
        }

        /// <summary>
        /// This shares CompanionRecoverySystem with RecoverSeparatedCompanions, while every other
        /// wrapper in this part uses CompanionsSystem.
        /// </summary>
        internal void ShelterCompanion(Hero hero, Vec2 from, string reason) {
            CompanionRecoverySystem.ShelterCompanion(hero, from, reason);
        }

        public void EnsureCompanions() {
            CompanionsSystem.EnsureCompanions();
        }

        public int CompanionCount() {
            return CompanionsSystem.CompanionCount();
        }

        public int CompanionLimit() {
            return CompanionsSystem.CompanionLimit();
        }

        public System.Collections.Generic.IEnumerable<Hero> AvailableCompanions() {
            return CompanionsSystem.AvailableCompanions();
        }

        public string CompanionRecruitmentReason(string heroId) {
            return CompanionsSystem.CompanionRecruitmentReason(heroId);
        }

        public CommandResult RecruitCompanion(string heroId) {
            return CompanionsSystem.RecruitCompanion(heroId);
        }

        public string CompanionDismissalReason(string heroId) {
            return CompanionsSystem.CompanionDismissalReason(heroId);
        }

        public CommandResult DismissCompanion(string heroId) {
            return CompanionsSystem.DismissCompanion(heroId);
        }

        public string CompanionRejoinReason(string heroId) {
            return CompanionsSystem.CompanionRejoinReason(heroId);
        }

        public CommandResult RejoinCompanion(string heroId) {
            return CompanionsSystem.RejoinCompanion(heroId);
        }

        /// <summary>
        /// The reason query and AssignPartyRole take the identical role and heroId pair, so the
        /// exact assignment can be checked before it is made.
        /// </summary>
        public string PartyRoleAssignmentReason(PartyRole role, string heroId) {
            return CompanionsSystem.PartyRoleAssignmentReason(role, heroId);
        }

        public CommandResult AssignPartyRole(PartyRole role, string heroId) {
            return CompanionsSystem.AssignPartyRole(role, heroId);
        }

        public Hero RoleHolder(Party party, PartyRole role) {
            return CompanionsSystem.RoleHolder(party, role);
        }

        public int RoleSkill(Party party, PartyRole role) {
            return CompanionsSystem.RoleSkill(party, role);
        }

        /// <summary>
        /// This takes only a hero id; which assignments are cleared is decided entirely inside
        /// CompanionsSystem.
        /// </summary>
        public void ClearHeroRoleAssignments(string heroId) {
            CompanionsSystem.ClearHeroRoleAssignments(heroId);
        }

        internal string CompanionCommandReason() {
            return CompanionsSystem.CompanionCommandReason();
        }

        internal Settlement CompanionMeetingSettlement(bool townOnly) {
            return CompanionsSystem.CompanionMeetingSettlement(townOnly);
        }

        internal bool IsOwnedCompanion(Hero hero) {
            return CompanionsSystem.IsOwnedCompanion(hero);
        }

        /// <summary>
        /// Being static, this has no Campaign instance, so the call binds to a static member of the
        /// CompanionsSystem type and never creates the lazy instance.
        /// </summary>
        internal static bool IsPresentPartyHero(Party party, Hero hero) {
            return CompanionsSystem.IsPresentPartyHero(party, hero);
        }

        internal void JoinCompanionToPlayerParty(Hero hero) {
            CompanionsSystem.JoinCompanionToPlayerParty(hero);
        }
    }
}
