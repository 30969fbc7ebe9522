/*
    Governance: tax policy, walls/watchtower and the settlement projects.
*/
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Holds no state of its own: every read and write goes through the host campaign's
    /// CampaignState. Player commands follow one pattern. A Reason method returns an empty string
    /// when the action is allowed, or a message saying why not. The command re-runs that check
    /// before it changes anything, and it calls State.Touch after it changes state.
    /// </summary>
    internal sealed class GovernanceSystem
    {
        /// <summary>
        /// The host campaign, used both for its state and for the factors this class multiplies or
        /// adds in: governor, law, hardship, realm policy, perks, wall level and cargo counts.
        /// </summary>
        private readonly Campaign C;
        internal GovernanceSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Backfills management state on every settlement, hideouts included. It records the
        /// current owner as the owner snapshot, so the first owner sync sees no change of hands. It
        /// only touches state when something was actually created or initialised.
        /// </summary>
        public void EnsureGovernanceFields()
        {
            bool changed = false;
            foreach (Settlement settlement in State.Settlements)
            {
                if (settlement.Management == null)
                {
                    settlement.Management = new SettlementManagementState(); changed = true;
                }
                SettlementManagementState state = settlement.Management;
                if (!state.Initialized)
                {
                    state.Initialized = true; state.OwnerClanId = settlement.OwnerClanId;
                    // Setting LastDay to today makes DailyGovernance skip this settlement until
                    // the clock moves past the current day.
                    state.LastDay = State.Clock.Day; changed = true;
                }
            }
            if (changed) State.Touch();
        }
        // Projects held on a town or castle. A granary cuts how much a town eats, a watchtower steadies
        // security inside the walls, and walls raise the settlement's wall level. Different costs; the one mechanism.
        // Whether a project id is one of these — town-held settlement projects.
        public static bool IsSettlementProject(string id)
        {
            // Exact, case-sensitive comparison against the three ids; any other string, including
            // null, is not a settlement project.
            return id == "project.granary" || id == "project.watchtower" || id == "project.walls";
        }

        // The display name of a town-held project.
        public string ProjectName(string id)
        {
            if (id == "project.granary") return "Granary";
            if (id == "project.watchtower") return "Watchtower";
            if (id == "project.walls") return "Walls";
            return "Unknown project";
        }

        // The denar cost of a town-held project.
        public long ProjectCost(string id)
        {
            // Unknown ids cost 0, but ProjectStartReason rejects them before any cost is charged.
            return id == "project.granary" ? 300 : id == "project.watchtower" ? 400 : id == "project.walls" ? 2000 : 0;
        }

        // The timber a town-held project consumes, paid up front from the commanding party's cargo.
        public int ProjectTimber(string id) { return id == "project.granary" ? 5 : (id == "project.watchtower" ? 3 : (id == "project.walls" ? 10 : 0)); }

        // The tools a town-held project consumes — paid up front alongside timber.
        public int ProjectTools(string id) { return id == "project.granary" ? 2 : (id == "project.watchtower" ? 3 : (id == "project.walls" ? 5 : 0)); }
        // Days a project takes to complete: walls ten, everything else three.
        public static int ProjectDays(string id) { return id == "project.walls" ? 10 : 3; }
        // The level a town-held project currently stands at (walls read from the settlement's stored level).
        public int ProjectLevel(Settlement settlement, string id) { if (id == "project.granary") return settlement == null ? 0 : (settlement.Management?.GranaryLevel ?? 0); if (id == "project.watchtower") return settlement == null ? 0 : (settlement.Management?.WatchtowerLevel ?? 0); if (id == "project.walls") return C.WallLevel(settlement); return 0; }
        /// <summary>
        /// Only towns and castles carry a tax policy, a watchtower effect and the management
        /// commands; villages and hideouts never do.
        /// </summary>
        internal bool IsGovernedSettlement(Settlement settlement) { return settlement != null && (settlement.Type == SettlementType.Town || settlement.Type == SettlementType.Castle); }
        /// <summary>
        /// Falls back to Balanced when the settlement isn't governed or has no management. It also
        /// falls back when the recorded owner differs from the current one, so a captured place
        /// never applies the previous owner's policy before its state is synced.
        /// </summary>
        internal TaxPolicy EffectiveSettlementPolicy(Settlement settlement) { return !IsGovernedSettlement(settlement) || settlement.Management == null || settlement.Management.OwnerClanId != settlement.OwnerClanId ? TaxPolicy.Balanced : settlement.Management.Policy; }
        /// <summary>
        /// All factors multiply. With every host factor at 1.0, Levy gives 1.25 and Relief gives
        /// 0.75; Relief with a governor factor of 1.1 gives 0.825.
        /// </summary>
        public double GovernanceTaxFactor(Settlement settlement)
        {
            TaxPolicy policy = EffectiveSettlementPolicy(settlement);
            double factor = policy == TaxPolicy.Levy ? 1.25 : (policy == TaxPolicy.Relief ? 0.75 : 1.0);
            return factor * C.GovernorTaxFactor(settlement) * C.RealmPolicyTaxFactor(settlement)
                  * C.LawTaxFactor(settlement) * C.HardshipTaxFactor(settlement);
        }

        public double SettlementFoodConsumption(Settlement settlement, double baseConsumption)
        {
            // Each granary level in a town cuts consumption by ten percent, up to three levels.
            int level = settlement != null && settlement.Type == SettlementType.Town
                ? Math.Max(0, Math.Min(3, settlement.Management?.GranaryLevel ?? 0))
                : 0;
            // A negative base is treated as 0, and castles get no cut even if a level were stored.
            // For example, a town with base 20 and granary level 2 eats 20 × 0.8 = 16.
            return Math.Max(0, baseConsumption) * (1.0 - 0.1 * level);
        }

        /// <summary>
        /// Returns a delta, not the new value. The pull toward 50 is capped at ±0.5, and patrols
        /// add 0.05 per healthy garrison troop, capped at 1.0 (20 troops). Each watchtower level
        /// adds 0.5, up to three levels. The sum is clamped to 0–100 before the current value is
        /// subtracted, so the result never leaves that range.
        /// </summary>
        public double SettlementSecurityChange(Settlement settlement)
        {
            if (settlement == null || settlement.Type == SettlementType.Hideout) return 0;
            double pull = Math.Max(-0.5, Math.Min(0.5, 50 - settlement.Security));
            double patrol = Math.Min(1.0, Math.Max(0, settlement.Garrison?.TotalHealthy ?? 0) * 0.05);
            int watch = IsGovernedSettlement(settlement) ? Math.Max(0, Math.Min(3, settlement.Management?.WatchtowerLevel ?? 0)) : 0;
            // Example with zero law, hardship and perk terms: security 40, 10 healthy troops and
            // watchtower 2 give 40 + 0.5 + 0.5 + 1.0 = 42, so the delta is +2.
            return Math.Max(0, Math.Min(100, settlement.Security + pull + patrol + watch * 0.5 + C.LawSecurity(settlement)
                + C.HardshipSecurity(settlement) + C.SettlementPerk(settlement, PerkEffect.Security))) - settlement.Security;
        }

        /// <summary>
        /// Taking the change from the forecast keeps the breakdown the player sees and the applied
        /// daily change identical.
        /// </summary>
        public double SettlementLoyaltyChange(Settlement settlement)
        {
            return SettlementLoyaltyForecast(settlement).Change;
        }

        /// <summary>
        /// Each Add contributes a labelled line to Change. A null settlement or a hideout returns
        /// zero change with Current set to the stored loyalty, or 0 for null.
        /// </summary>
        public StatForecast SettlementLoyaltyForecast(Settlement settlement)
        {
            var result = new StatForecast { Current = settlement?.Loyalty ?? 0 };
            if (settlement == null || settlement.Type == SettlementType.Hideout) return result;
            // The drift toward 50 is capped at ±0.25 per day, half the security pull.
            result.Add("Settling towards 50", Math.Max(-0.25, Math.Min(0.25, 50 - settlement.Loyalty)));
            TaxPolicy policy = EffectiveSettlementPolicy(settlement);
            if (policy == TaxPolicy.Relief) result.Add("Tax relief", 1);
            else if (policy == TaxPolicy.Levy) result.Add("Tax levy", -1);
            if (C.SettlementFood(settlement) <= 0) result.Add("Hunger", -1);
            if (settlement.Security < 25) result.Add("Lawlessness", -0.5);
            result.Add("Governor", C.GovernorLoyaltyBonus(settlement));
            // The realm policy's local counterpart: charters or war levy.
            RealmPolicy realmPolicy = C.RealmPolicyAt(settlement);
            // Any realm policy other than LocalCharters is labelled "War levy"; the amount comes
            // from the host either way.
            result.Add(realmPolicy == RealmPolicy.LocalCharters ? "Local charters" : "War levy", C.RealmPolicyLoyaltyChange(settlement));
            // What the local law does to loyalty.
            C.AddLawLoyalty(result, settlement);
            // Sustained economic hardship erodes loyalty.
            result.Add("Hardship (" + Campaign.HardshipTier(settlement.Management?.Hardship ?? 0).ToLowerInvariant() + ")", C.HardshipLoyalty(settlement));
            result.Add("Perks", C.SettlementPerk(settlement, PerkEffect.Loyalty));
            double clamped = Math.Max(0, Math.Min(100, settlement.Loyalty + result.Change));
            // Adds a balancing line so Change lands exactly on the 0 or 100 limit. For example,
            // loyalty 99.5 with +1.5 of changes clamps to 100 and adds "Upper limit" −1.0. The
            // 1e-12 tolerance keeps floating-point noise from producing an empty line.
            if (Math.Abs(clamped - (settlement.Loyalty + result.Change)) > 1e-12) result.Add(clamped <= 0 ? "Lower limit" : "Upper limit", clamped - (settlement.Loyalty + result.Change));
            return result;
        }

        /// <summary>
        /// Shared gate for every management command, checked in order: cargo-command state, being
        /// governed and within 0.01 of the settlement's position, player ownership, entry, then
        /// initialised management. The first failure wins.
        /// </summary>
        internal string SettlementManagementReason()
        {
            string cargoReason = C.CargoCommandReason();
            if (cargoReason.Length > 0) return cargoReason;
            Settlement current = C.CurrentSettlement();
            if (!IsGovernedSettlement(current) || Vec2.Distance(State.PlayerParty.Position, current.Position) > 0.01) return "Go to the town or castle to manage it.";
            if (current.OwnerClanId != State.PlayerClanId) return "You don't own this place.";
            if (!C.CanEnter(State.PlayerParty, current)) return "You can't get in.";
            if (current.Management == null || !current.Management.Initialized) return "Settlement management is unavailable.";
            return "";
        }
        public string SettlementPolicyReason(TaxPolicy policy)
        {
            string reason = SettlementManagementReason();
            if (reason.Length > 0) return reason;
            // Rejects integers cast to TaxPolicy that match no declared member.
            if (!Enum.IsDefined(typeof(TaxPolicy), policy)) return "Unknown tax policy.";
            return "";
        }
        /// <summary>
        /// The owner sync runs before the comparison. After a capture the policy has already been
        /// reset to Balanced, so choosing Balanced then reports "already set".
        /// </summary>
        public CommandResult SetSettlementPolicy(TaxPolicy policy)
        {
            string reason = SettlementPolicyReason(policy);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement settlement = C.CurrentSettlement();
            // A town or castle that changed hands drops the old owner's policy, queue and project first.
            bool changedHands = SyncSettlementManagementOwner(settlement);
            SettlementManagementState management = settlement.Management;
            if (management.Policy == policy)
            {
                // The sync itself changed state even though the policy did not, so it still has to
                // be marked dirty.
                if (changedHands) State.Touch();
                return CommandResult.Success("Tax policy already set.");
            }
            management.Policy = policy;
            State.AddLog(LogCategory.Economy, settlement.Name + " adopted " + policy.ToString().ToLowerInvariant() + " taxes.", settlement.Id);
            State.Touch();
            return CommandResult.Success("Tax policy changed.");
        }
        // Town-held projects — a granary, a watchtower or walls, same mechanics behind one command, different
        // costs and outcomes. The project pays off once, when its timer runs out.
        public string ProjectStartReason(string id)
        {
            string reason = SettlementManagementReason();
            if (reason.Length > 0) return reason;
            if (!IsSettlementProject(id)) return "Unknown settlement project.";
            Settlement current = C.CurrentSettlement();
            SettlementManagementState state = current.Management;
            if (id == "project.granary" && current.Type != SettlementType.Town) return "Granaries cut how much townsfolk eat. Towns only.";
            // Only a project recorded under the current owner snapshot blocks a new one. A
            // leftover from a previous owner does not block, because StartSettlementProject's sync
            // clears it.
            if (state.OwnerClanId == current.OwnerClanId && !string.IsNullOrEmpty(state.ProjectId)) return "Finish or cancel the current project first.";
            // The cap of 3 matches the Math.Min(3, …) applied when a project completes.
            if (ProjectLevel(current, id) >= 3) return "Already at its highest level.";
            if (State.PlayerClan.Gold < ProjectCost(id)) return "You need " + ProjectCost(id) + " denars.";
            // Both materials are checked together, and the message always names both required
            // counts, even when only one is short.
            if (C.CargoCount(State.PlayerParty, "good.timber") < ProjectTimber(id) || C.CargoCount(State.PlayerParty, "good.tools") < ProjectTools(id)) return "Bring " + ProjectTimber(id) + " hardwood and " + ProjectTools(id) + " tools in your cargo.";
            return "";
        }

        /// <summary>
        /// Repeats the full precondition check, so gold and cargo are only taken when every
        /// condition in ProjectStartReason holds.
        /// </summary>
        public CommandResult StartSettlementProject(string id)
        {
            string reason = ProjectStartReason(id);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement current = C.CurrentSettlement();
            // The ownership can have changed since this settlement's management state was last advanced; drop a
            // stale policy/queue/project first so this new project doesn't inherit them.
            SyncSettlementManagementOwner(current);
            SettlementManagementState state = current.Management;
            // The cost is passed as a negative amount to charge the player clan.
            State.Transact(State.PlayerClan, -ProjectCost(id), LedgerAccount.Upgrade, "Construction: " + ProjectName(id) + " at " + current.Name, false);
            // Pay the materials up from the commanding party's cargo — a thing once spent on a project doesn't come back.
            ConsumeProjectCargo("good.timber", ProjectTimber(id));
            ConsumeProjectCargo("good.tools", ProjectTools(id));
            state.ProjectId = id;
            state.ProjectRemainingDays = ProjectDays(id);
            // Recording the owning clan at start lets ProgressProject and cancellation detect a
            // later change of hands.
            state.ProjectOwnerClanId = current.OwnerClanId;
            // With LastDay set to today, the daily tick skips this settlement today, so progress
            // starts on the next day.
            state.LastDay = State.Clock.Day;
            State.AddLog(LogCategory.Economy, "Construction started: " + ProjectName(id) + " at " + current.Name + ". Materials and " + ProjectCost(id) + " denars paid.", current.Id);
            State.Touch();
            return CommandResult.Success(ProjectName(id) + " started; ready in " + ProjectDays(id) + " days.");
        }

        // Remove `count` of `goodId` from the commanding party's cargo, deleting the entry when it's
        // consumed entirely so the cargo dictionary doesn't carry zero-count goods.
        internal void ConsumeProjectCargo(string goodId, int count)
        {
            // The new count is read from current cargo. For example, 12 timber minus 10 for walls
            // stores 2, while exactly 10 minus 10 removes the key.
            int remaining = C.CargoCount(State.PlayerParty, goodId) - count;
            if (remaining == 0) State.PlayerParty.Cargo.Remove(goodId);
            else State.PlayerParty.Cargo[goodId] = remaining;
        }
        /// <summary>
        /// Cancelling requires that the player clan started the project and that the owner snapshot
        /// still matches the current owner. Otherwise the project is treated as the previous
        /// owner's.
        /// </summary>
        public string CancelSettlementProjectReason()
        {
            string reason = SettlementManagementReason();
            if (reason.Length > 0) return reason;
            Settlement current = C.CurrentSettlement();
            SettlementManagementState state = current.Management;
            if (string.IsNullOrEmpty(state.ProjectId)) return "There is no active project.";
            if (state.ProjectOwnerClanId != State.PlayerClanId || state.OwnerClanId != current.OwnerClanId) return "The last owner started this one.";
            return "";
        }
        public CommandResult CancelSettlementProject()
        {
            string reason = CancelSettlementProjectReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement current = C.CurrentSettlement();
            string name = ProjectName(current.Management.ProjectId);
            // Nothing is refunded: neither the gold charged nor the consumed cargo is returned.
            ClearSettlementProject(current.Management); State.AddLog(LogCategory.Economy, "Cancelled " + name + " at " + current.Name + "; the materials and money spent were lost.", current.Id); State.Touch();
            return CommandResult.Success("Project cancelled. What you paid is gone.");
        }

        /// <summary>
        /// Resets the project to an empty string rather than null; the IsNullOrEmpty checks
        /// elsewhere treat both as no project.
        /// </summary>
        internal static void ClearSettlementProject(SettlementManagementState management) { management.ProjectId = ""; management.ProjectRemainingDays = 0; management.ProjectOwnerClanId = ""; }

        // A town or castle changing hands erases its old policy, project, build queue, garrison orders and
        // budgets immediately. The next owner gets a neutral managed state rather than an inherited plan.
        internal bool SyncSettlementManagementOwner(Settlement settlement)
        {
            SettlementManagementState management = settlement.Management;
            if (management.OwnerClanId == settlement.OwnerClanId) return false;
            if (!string.IsNullOrEmpty(management.ProjectId)) { State.AddLog(LogCategory.Economy, "Construction abandoned after " + settlement.Name + " changed hands; the materials and money spent were lost.", settlement.Id); ClearSettlementProject(management); }
            if (management.ProjectQueue != null && management.ProjectQueue.Count > 0) { State.AddLog(LogCategory.Economy, "The build queue at " + settlement.Name + " was dropped when it changed hands.", settlement.Id); management.ProjectQueue.Clear(); }
            management.QueueWaitingDay = -1; management.GarrisonWageLimit = 0; management.GarrisonAutoRecruit = false; management.GovernorBudget = 0;
            management.Policy = TaxPolicy.Balanced; management.GarrisonOrders = new GarrisonOrdersState(); management.OwnerClanId = settlement.OwnerClanId;
            return true;
        }

        internal void ProgressProject(Settlement settlement)
        {
            SettlementManagementState state = settlement.Management;
            if (string.IsNullOrEmpty(state.ProjectId)) return;
            // Covers a project whose starting clan no longer owns the settlement, even when the
            // owner snapshot itself matches.
            if (state.ProjectOwnerClanId != settlement.OwnerClanId) { State.AddLog(LogCategory.Economy, "An unfunded legacy project at " + settlement.Name + " was abandoned; construction costs were lost.", settlement.Id); ClearSettlementProject(state); return; }
            double bonus = Math.Max(0, Math.Min(1, C.SettlementPerk(settlement, PerkEffect.BuildSpeed)));
            // The BuildSpeed perk, clamped to 0–1, is the chance of an extra day of progress. At
            // 0.5 a three-day project can finish in two days. The "perks" random stream is only
            // drawn from when the bonus is positive.
            int progress = 1 + (bonus > 0 && State.Random.Get("perks").Chance(bonus) ? 1 : 0);
            // The floor at 0 keeps a double step on the last day from going negative.
            state.ProjectRemainingDays = Math.Max(0, state.ProjectRemainingDays - progress);
            if (state.ProjectRemainingDays > 0) return;
            string id = state.ProjectId;
            if (id == "project.granary") state.GranaryLevel = Math.Min(3, state.GranaryLevel + 1); // each level cuts consumption by ten percent
            else if (id == "project.watchtower") state.WatchtowerLevel = Math.Min(3, state.WatchtowerLevel + 1);
            else if (id == "project.walls") settlement.WallLevel = Math.Min(3, C.WallLevel(settlement) + 1);
            ClearSettlementProject(state);
            State.AddLog(LogCategory.Economy, ProjectName(id) + " completed at " + settlement.Name + ".", settlement.Id);
        }

        /// <summary>
        /// Runs once per day for each initialised, non-hideout settlement. The owner sync comes
        /// first, then the same-day guard, deltas, project progress and budgets.
        /// </summary>
        public void DailyGovernance()
        {
            bool changed = false;
            foreach (Settlement settlement in State.Settlements)
            {
                if (settlement.Type == SettlementType.Hideout || settlement.Management == null || !settlement.Management.Initialized) continue;
                SettlementManagementState state = settlement.Management;
                // The sync runs even on a day already processed, so a capture is reset as soon as
                // this is called.
                changed |= SyncSettlementManagementOwner(settlement);
                if (state.LastDay >= State.Clock.Day) continue;
                state.LastDay = State.Clock.Day;
                changed = true;
                // Both deltas are computed before either is applied. The loyalty forecast
                // therefore sees the day's starting security, including its Security < 25 check.
                double securityDelta = SettlementSecurityChange(settlement);
                double loyaltyDelta = SettlementLoyaltyChange(settlement);
                settlement.Security += securityDelta;
                settlement.Loyalty += loyaltyDelta;
                // Progress comes after the owner sync, so a project from a previous owner has
                // already been cleared by then.
                ProgressProject(settlement);
                C.DailySettlementBudgets(settlement);
            }
            if (changed) State.Touch();
        }
    }
}
