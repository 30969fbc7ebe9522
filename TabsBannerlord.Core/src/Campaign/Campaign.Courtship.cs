/*
 * Forwards courtship and marriage to CourtshipSystem. That covers the meeting place and nobles
 * present there, courtship lookups, gift sizing, and courting, proposing and arranging marriages,
 * each with a matching reason query. It also covers the player's sex choice and family rules.
 * Results are returned unchanged.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public Settlement MeetingPlace() {
            return CourtshipSystem.MeetingPlace();
        }

        public List<Hero> NoblesHere() {
            return CourtshipSystem.NoblesHere();
        }

        public CourtshipState CourtshipOf(string heroId) {
            return CourtshipSystem.CourtshipOf(heroId);
        }

        public List<CourtshipState> PlayerCourtships() {
            return CourtshipSystem.PlayerCourtships();
        }

        /// <summary>
        /// The gift is a long, the same type CrimeFine uses for money, rather than the int used for
        /// counts elsewhere on Campaign.
        /// </summary>
        public long MarriageGiftFor(Hero noble) {
            return CourtshipSystem.MarriageGiftFor(noble);
        }

        public string CourtReason(string heroId) {
            return CourtshipSystem.CourtReason(heroId);
        }

        public CommandResult Court(string heroId) {
            return CourtshipSystem.Court(heroId);
        }

        public string ProposeReason(string heroId) {
            return CourtshipSystem.ProposeReason(heroId);
        }

        public CommandResult Propose(string heroId) {
            return CourtshipSystem.Propose(heroId);
        }

        public List<Hero> MarriageableFamily() {
            return CourtshipSystem.MarriageableFamily();
        }

        public string ArrangeReason(string memberId, string nobleId) {
            return CourtshipSystem.ArrangeReason(memberId, nobleId);
        }

        public CommandResult ArrangeMarriage(string memberId, string nobleId) {
            return CourtshipSystem.ArrangeMarriage(memberId, nobleId);
        }

        /// <summary>
        /// This has no setter and no cached value; each read asks CourtshipSystem again.
        /// </summary>
        public bool PlayerSexChoiceNeeded {
            get { return CourtshipSystem.PlayerSexChoiceNeeded; }
        }

        public CommandResult SetPlayerSex(HeroSex sex) {
            return CourtshipSystem.SetPlayerSex(sex);
        }

        /// <summary>
        /// rule is a plain string key passed on unchanged, and on is the setting forwarded with it.
        /// </summary>
        public CommandResult SetFamilyRule(string rule, bool on) {
            return CourtshipSystem.SetFamilyRule(rule, on);
        }
    }
}
