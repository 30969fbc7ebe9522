/*
 * Validates and performs moves of healthy soldiers or food between the player party and the party
 * behind a military party record. Each Reason method returns an empty string when the move is
 * allowed and a player-facing message otherwise. Each Transfer method calls its Reason method
 * first, repeats the same record and party lookup, applies the change, sets the army's next think
 * to the current minute, logs and touches state. toMilitary set to true moves from the player
 * party into the army; false moves the other way.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class MilitaryTransfersSystem
    {
        private readonly Campaign C;
        internal MilitaryTransfersSystem(Campaign host) { C = host; }

        CampaignState State => C.State;
        /// <summary>
        /// Checks run in order and the first failure is returned. First and Require are reached
        /// only after MilitaryPartyActionReason has accepted the id.
        /// </summary>
        public string MilitaryTroopTransferReason(string id, string unitId, int count, bool toMilitary)
        {
            var reason = C.MilitaryPartyActionReason(id, "transfer");
            if (reason.Length > 0) return reason;
            if (count <= 0) return "Pick at least one soldier.";
            if (C.UnitDef(unitId) == null) return "Unknown troop type.";
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var army = State.Parties.Require(record.PartyId);
            var source = toMilitary ? State.PlayerParty : army;
            var target = toMilitary ? army : State.PlayerParty;
            var moved = source.Troops.Find(unitId);
            if (moved == null || moved.Healthy < count) return "It hasn't got that many healthy soldiers.";
            var receiving = target.Troops.Find(unitId);
            // Rejects negative counts or xp on either stack, and a source head count beyond int,
            // so the xp split below works on non-negative, bounded numbers.
            if (moved.Healthy < 0 || moved.Wounded < 0 || moved.Xp < 0
                || (long)moved.Healthy + moved.Wounded > int.MaxValue
                || receiving != null && (receiving.Healthy < 0 || receiving.Wounded < 0 || receiving.Xp < 0))
                return "The troop accounting is invalid.";
            if (Campaign.MilitaryTroopCount(target.Troops) + count > C.PartySizeLimit(target))
                return "No room there for them.";
            if ((long)(receiving?.Healthy ?? 0) + (receiving?.Wounded ?? 0) + count > int.MaxValue)
                return "The receiving roster cannot hold that many soldiers.";
            // combatCounts is at least count, which is positive, so the division cannot be by
            // zero. movedXp is the share matching the soldiers who stay, and remainingXp is the
            // share that leaves. Example: 300 xp over 10 soldiers, moving 4, gives round(300 * 6 /
            // 10) = 180 staying and 120 moving.
            var combatCounts = (long)moved.Healthy + moved.Wounded;
            var movedXp = (int)Math.Round((double)moved.Xp * (double)(combatCounts - count) / combatCounts);
            var remainingXp = moved.Xp - movedXp;
            if ((long)(receiving?.Xp ?? 0) + remainingXp > int.MaxValue)
                return "The receiving soldiers cannot hold more training experience.";
            var sourceAfter = Campaign.MilitaryTroopCount(source.Troops) - count;
            // Shifts the source's prisoner limit by the change in a quarter of its troop count,
            // using integer division. Example: 40 troops giving up 10 lowers the limit by 10 - 7 =
            // 3.
            var sourcePrisonerLimit = C.PrisonerLimit(source) + sourceAfter / 4
                - Campaign.MilitaryTroopCount(source.Troops) / 4;
            if (Campaign.MilitaryTroopCount(source.Prisoners) > sourcePrisonerLimit)
                return "Leave enough to guard its prisoners.";
            return "";
        }

        public CommandResult TransferMilitaryTroops(string id, string unitId, int count, bool toMilitary)
        {
            var reason = MilitaryTroopTransferReason(id, unitId, count, toMilitary);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var army = State.Parties.Require(record.PartyId);
            var source = toMilitary ? State.PlayerParty : army;
            var target = toMilitary ? army : State.PlayerParty;
            // The xp carried over is whatever RemoveHealthy took from the source stack, and all of
            // it if the stack is gone. The soldiers arrive healthy, with no wounded.
            var xpBefore = source.Troops.Find(unitId).Xp;
            source.Troops.RemoveHealthy(unitId, count);
            var xp = xpBefore - (source.Troops.Find(unitId)?.Xp ?? 0);
            target.Troops.Add(unitId, count, 0, xp);
            // Both directions reschedule the army's next think to the current minute.
            army.NextThinkMinute = State.Clock.Minute;
            var message = "Transferred " + count + " " + C.UnitDef(unitId).Name + " from " + source.Name + " to " + target.Name + ".";
            State.AddLog(LogCategory.Recruitment, message, source.Id, target.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        public string MilitaryFoodTransferReason(string id, double amount, bool toMilitary)
        {
            var reason = C.MilitaryPartyActionReason(id, "transfer");
            if (reason.Length > 0) return reason;
            // Rejects NaN, infinite, zero and negative amounts before any party is looked up.
            if (!Campaign.MilitaryFinite(amount) || amount <= 0) return "Choose a positive, finite food amount.";
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var army = State.Parties.Require(record.PartyId);
            var source = toMilitary ? State.PlayerParty : army;
            var target = toMilitary ? army : State.PlayerParty;
            if (!Campaign.MilitaryFinite(source.Food) || !Campaign.MilitaryFinite(target.Food)
                || source.Food < 0 || target.Food < 0) return "The food accounting is invalid.";
            // A party that eats cargo food is measured by its whole food supply; any other party
            // only by its Food field.
            var sourceBefore = C.EatsCargoFood(source) ? C.FoodSupply(source) : source.Food;
            if (sourceBefore < amount) return "It isn't carrying that much food.";
            // Recomputes the moved amount on both sides to catch floating-point loss. Example:
            // with target food at 1e16, adding 0.5 leaves it unchanged, so targetMoved is 0 and
            // the move is refused.
            var sourceAfter = sourceBefore - amount;
            var targetAfter = target.Food + amount;
            var sourceMoved = sourceBefore - sourceAfter;
            var targetMoved = targetAfter - target.Food;
            if (!Campaign.MilitaryFinite(targetAfter) || sourceMoved <= 0 || targetMoved <= 0
                || Math.Abs(sourceMoved - amount) > 0.0000001 || Math.Abs(targetMoved - amount) > 0.0000001
                || Math.Abs(sourceMoved - targetMoved) > 0.0000001)
                return "That food quantity cannot be transferred accurately.";
            return "";
        }

        public CommandResult TransferMilitaryFood(string id, double amount, bool toMilitary)
        {
            var reason = MilitaryFoodTransferReason(id, amount, toMilitary);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var army = State.Parties.Require(record.PartyId);
            var source = toMilitary ? State.PlayerParty : army;
            var target = toMilitary ? army : State.PlayerParty;
            // The source gives up food through TakeFood, while the target receives all of it in
            // its Food field.
            C.TakeFood(source, amount);
            target.Food += amount;
            army.NextThinkMinute = State.Clock.Minute;
            // The amount is shown with at most two decimals.
            var message = "Transferred " + amount.ToString("0.##") + " food from " + source.Name + " to " + target.Name + ".";
            State.AddLog(LogCategory.Economy, message, source.Id, target.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
