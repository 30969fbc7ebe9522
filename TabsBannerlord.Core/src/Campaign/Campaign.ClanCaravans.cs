/*
 * Forwards clan caravan queries and actions to ClanCaravansSystem, plus one lookup, CaravanFor,
 * that goes to the general CaravansSystem. The ClanCaravansSystem accessor is declared here rather
 * than alongside the other system accessors. Each wrapper returns the system's result unchanged.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>Thin wrappers around ClanCaravansSystem.</summary>
    public sealed partial class Campaign {
        /// <summary>
        /// The first read builds the system with this Campaign and caches it in
        /// _clanCaravansSystem, and later reads reuse that object. If the constructor throws, the
        /// field stays null and the next read tries again.
        /// </summary>
        internal ClanCaravansSystem ClanCaravansSystem {
            get { return _clanCaravansSystem ?? (_clanCaravansSystem = new ClanCaravansSystem(this)); }
        }

        /// <summary>
        /// This uses CaravansSystem rather than ClanCaravansSystem, so a caravan lookup can build
        /// that system without touching the clan one.
        /// </summary>
        internal CaravanState CaravanFor(Party p) {
            return CaravansSystem.CaravanFor(p);
        }

        public void EnsureClanCaravanFields() {
            ClanCaravansSystem.EnsureClanCaravanFields();
        }

        public bool IsClanCaravan(Party p) {
            return ClanCaravansSystem.IsClanCaravan(p);
        }

        /// <summary>The caravans belonging to one clan.</summary>
        public IEnumerable<CaravanState> ClanCaravans(string clanId) {
            return ClanCaravansSystem.ClanCaravans(clanId);
        }

        public int ClanCaravanLimit(Clan clan) {
            return ClanCaravansSystem.ClanCaravanLimit(clan);
        }

        public Settlement ClanCaravanHome(Clan clan) {
            return ClanCaravansSystem.ClanCaravanHome(clan);
        }

        public string ClanCaravanReason(Clan clan) {
            return ClanCaravansSystem.ClanCaravanReason(clan);
        }

        internal Party FormClanCaravan(Clan clan) {
            return ClanCaravansSystem.FormClanCaravan(clan);
        }

        internal bool ClanCaravanShouldGoHome(Party p) {
            return ClanCaravansSystem.ClanCaravanShouldGoHome(p);
        }

        internal void SettleClanCaravan(Party p, CaravanState c, Settlement home) {
            ClanCaravansSystem.SettleClanCaravan(p, c, home);
        }

        internal bool ReconcileClanCaravan(CaravanState c) {
            return ClanCaravansSystem.ReconcileClanCaravan(c);
        }

        internal void DailyClanCaravans() {
            ClanCaravansSystem.DailyClanCaravans();
        }
    }
}
