/*
 * Forwards contract handling to ContractsSystem. That covers refreshing and listing offers, the
 * accept, complete and abandon actions (each paired with a reason query), a daily step, and a
 * battle hook that receives an encounter with its result and report. No wrapper adds logic, so
 * results come straight from ContractsSystem.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public void EnsureContractFields() {
            ContractsSystem.EnsureContractFields();
        }

        public void RefreshContractOffers() {
            ContractsSystem.RefreshContractOffers();
        }

        public IEnumerable<ContractState> CurrentContractOffers() {
            return ContractsSystem.CurrentContractOffers();
        }

        internal bool ContractFriendlySettlement(Settlement settlement) {
            return ContractsSystem.ContractFriendlySettlement(settlement);
        }

        /// <summary>
        /// Being static, this binds to a static member of the ContractsSystem type, so it can be
        /// called without a Campaign and never builds the cached system.
        /// </summary>
        public static bool IsCargoContract(ContractState contract) {
            return ContractsSystem.IsCargoContract(contract);
        }

        public string ContractAcceptReason(string id) {
            return ContractsSystem.ContractAcceptReason(id);
        }

        public CommandResult AcceptContract(string id) {
            return ContractsSystem.AcceptContract(id);
        }

        public string ContractCompleteReason(string id) {
            return ContractsSystem.ContractCompleteReason(id);
        }

        public CommandResult CompleteContract(string id) {
            return ContractsSystem.CompleteContract(id);
        }

        public string ContractAbandonReason(string id) {
            return ContractsSystem.ContractAbandonReason(id);
        }

        public CommandResult AbandonContract(string id) {
            return ContractsSystem.AbandonContract(id);
        }

        public void DailyContracts() {
            ContractsSystem.DailyContracts();
        }

        /// <summary>
        /// The encounter, result and report are handed over together in one call. The Battle
        /// namespace import is needed for these parameter types.
        /// </summary>
        public void RecordContractBattle(Encounter encounter, BattleResult result, BattleReport report) {
            ContractsSystem.RecordContractBattle(encounter, result, report);
        }
    }
}
