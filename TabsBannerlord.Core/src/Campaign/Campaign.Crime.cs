/*
 * Forwards crime handling to CrimeSystem. That covers per-faction ratings and their tiers,
 * records, fines, gate stops, disguise, sneaking in and prisoner execution. The tier helpers are
 * static and need no Campaign instance. The other members pass their arguments to CrimeSystem
 * untouched and return its result.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public void EnsureCrimeFields() {
            CrimeSystem.EnsureCrimeFields();
        }

        public double CrimeRating(string faction) {
            return CrimeSystem.CrimeRating(faction);
        }

        /// <summary>
        /// Being static, this binds to a static member of the CrimeSystem type and never builds the
        /// lazy instance. The tier name and effect helpers below work the same way.
        /// </summary>
        public static CrimeTier CrimeTierOf(double rating) {
            return CrimeSystem.CrimeTierOf(rating);
        }

        public static string CrimeTierName(CrimeTier tier) {
            return CrimeSystem.CrimeTierName(tier);
        }

        public static string CrimeTierEffect(CrimeTier tier) {
            return CrimeSystem.CrimeTierEffect(tier);
        }

        public string CrimeFactionOf(Settlement s) {
            return CrimeSystem.CrimeFactionOf(s);
        }

        public string CrimeFactionName(string faction) {
            return CrimeSystem.CrimeFactionName(faction);
        }

        public CrimeTier CrimeTierWith(Settlement s) {
            return CrimeSystem.CrimeTierWith(s);
        }

        public List<KeyValuePair<string, double>> CrimeRecords() {
            return CrimeSystem.CrimeRecords();
        }

        /// <summary>
        /// links is a params array passed on as the same array. A caller may list any number of
        /// links; listing none arrives as an empty array, not null.
        /// </summary>
        internal void AddCrime(string faction, double amount, string what, params string[] links) {
            CrimeSystem.AddCrime(faction, amount, what, links);
        }

        internal void DailyCrime() {
            CrimeSystem.DailyCrime();
        }

        public long CrimeFine(string faction, bool inDisguise) {
            return CrimeSystem.CrimeFine(faction, inDisguise);
        }

        public string PayCrimeFineReason(Settlement s) {
            return CrimeSystem.PayCrimeFineReason(s);
        }

        public CommandResult PayCrimeFine(Settlement s) {
            return CrimeSystem.PayCrimeFine(s);
        }

        internal bool StopAtGate(Party p, Settlement s) {
            return CrimeSystem.StopAtGate(p, s);
        }

        internal void StopPlayerAtGate(Party p, Settlement s) {
            CrimeSystem.StopPlayerAtGate(p, s);
        }

        public Settlement CrimeGate() {
            return CrimeSystem.CrimeGate();
        }

        public CommandResult LeaveGate() {
            return CrimeSystem.LeaveGate();
        }

        /// <summary>
        /// This has no setter here; each read asks CrimeSystem again.
        /// </summary>
        public bool InDisguise {
            get { return CrimeSystem.InDisguise; }
        }

        public string DisguiseBlockReason() {
            return CrimeSystem.DisguiseBlockReason();
        }

        public double SneakChance(Settlement s) {
            return CrimeSystem.SneakChance(s);
        }

        public string SneakInReason() {
            return CrimeSystem.SneakInReason();
        }

        /// <summary>
        /// SneakChance, SneakInReason and SneakIn belong together; only SneakChance takes a
        /// settlement.
        /// </summary>
        public CommandResult SneakIn() {
            return CrimeSystem.SneakIn();
        }

        public string ExecuteReason(string heroId, bool inDungeon) {
            return CrimeSystem.ExecuteReason(heroId, inDungeon);
        }

        public CommandResult ExecutePrisoner(string heroId, bool inDungeon) {
            return CrimeSystem.ExecutePrisoner(heroId, inDungeon);
        }
    }
}
