/*
 * Manages ordinary prisoner troops held by the player's party and by settlement dungeons:
 * recruiting willing ones, releasing them, and moving stacks between the party and a dungeon the
 * player owns. Each command pairs a reason method, which returns "" when the action is allowed,
 * with a command that calls it and then changes rosters, logs and calls State.Touch. Willingness
 * is stored per stack in PrisonerRecruitment as a count of prisoners rather than a fraction.
 * DailyPrisonerCare raises that count, recruitment spends it and transfers carry it along, and
 * PrisonerProgress clamps it wherever it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /** Ordinary prisoner recruitment, release, and dungeon stock. */
    internal sealed class PrisonersSystem
    {
        readonly Campaign C;
        internal PrisonersSystem(Campaign host) { C = host; }

        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }
        /** Calendar days for an ordinary prisoner to settle enough to rejoin. */
        public double PrisonerRecruitmentDays(string unitId)
        {
            // Base days plus unit tier, at least 1, with an unknown unit counted as tier 1. With a
            // base of 2, a tier-3 unit needs 5 days.
            return Math.Max(1, Rules.PrisonerRecruitmentBaseDays + (C.UnitDef(unitId)?.Tier ?? 1));
        }

        /** Whole ready prisoners in a stack once treatment has elapsed. */
        public int PrisonerReadyCount(TroopStack stack)
        {
            // The 1e-9 nudge lets progress that built up to 2.9999999999 through daily fractions
            // count as 3. With 4 healthy and progress 2.5, 2 are ready. Capping by Healthy means
            // the wounded never count.
            return stack == null ? 0 : Math.Min(stack.Healthy, (int)Math.Floor(PrisonerProgress(stack) + 1e-9));
        }

        internal static double PrisonerProgress(TroopStack stack)
        {
            // Progress is clamped to 0..Total, and NaN, infinity or a missing stack give 0. A bad
            // stored value therefore never makes more prisoners ready than exist.
            if (stack == null || double.IsNaN(stack.PrisonerRecruitment) || double.IsInfinity(stack.PrisonerRecruitment))
                return 0;
            return Math.Max(0, Math.Min(stack.Total, stack.PrisonerRecruitment));
        }

        internal string PrisonerCommandReason()
        {
            // Every prisoner command needs the player free and in a valid clan, the party active
            // or in a settlement and outside any encounter, and the player hero active and present
            // with the party.
            var free = C.RequireFree();
            if (!free.Ok) return free.Message;
            var party = State.PlayerParty;
            var hero = State.PlayerHero;
            if (State.PlayerClan == null || party.ClanId != State.PlayerClanId)
                return "Your party has no valid clan.";
            if (party.State != PartyState.Active && party.State != PartyState.InSettlement)
                return "Can't manage prisoners right now.";
            if (C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId))
                return "Deal with the encounter first.";
            if (hero == null || hero.State != HeroState.Active ||
                !Campaign.IsPresentPartyHero(party, hero))
                return "You have to be with the party to manage prisoners.";
            return "";
        }

        /**
         * Shared validation for ordinary roster movement. Named companions are
         * ineligible; their captivity belongs to the hero system.
         */
        internal string PrisonerStackReason(TroopRoster roster, string unitId, int count)
        {
            // The count is checked against Total, which includes the wounded. Commands that need
            // healthy prisoners test that separately.
            if (count <= 0) return "Pick at least one.";
            if (string.IsNullOrEmpty(unitId) || C.UnitDef(unitId) == null)
                return "Unknown prisoner troop type.";
            var stack = roster.Find(unitId);
            return stack != null && stack.Total >= count ? "" : "Not enough prisoners of that type.";
        }

        /** Why these healthy ordinary prisoners can't join now, or "". */
        public string PrisonerRecruitmentReason(string unitId, int count)
        {
            var reason = PrisonerCommandReason();
            if (reason.Length > 0) return reason;
            var party = State.PlayerParty;
            reason = PrisonerStackReason(party.Prisoners, unitId, count);
            if (reason.Length > 0) return reason;
            var stack = party.Prisoners.Find(unitId);
            // Only healthy prisoners join, and only as many as their stored progress allows.
            if (stack.Healthy < count) return "The wounded have to heal before they'll join.";
            if (PrisonerReadyCount(stack) < count) return "They're not ready to join you yet.";
            // Room is the party size limit minus current troops; for example, a limit of 50 with
            // 47 troops allows 3.
            if (count > C.PartySizeLimit(party) - party.Troops.TotalTroops)
                return "Not enough room in your party.";
            // Morale may fall exactly to the minimum but not below it. With a cost of 2 each, 5
            // recruits cost 10, so 50 morale with a 40 minimum is allowed.
            var cost = Math.Max(0, Rules.PrisonerRecruitmentMoraleCost) * count;
            if (party.Morale - cost < Rules.PrisonerRecruitmentMinMorale)
                return $"You can't drop below {Rules.PrisonerRecruitmentMinMorale:0} morale.";
            return "";
        }

        /** Move healthy ordinary prisoners into the carrying party. */
        public CommandResult RecruitPrisoners(string unitId, int count)
        {
            var reason = PrisonerRecruitmentReason(unitId, count);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var party = State.PlayerParty;
            // Progress is read before removal and reduced by the recruits, since each joining
            // prisoner uses one unit of it. With progress 6 and 4 recruited, 2 remain, capped by
            // the leftover stack's size; if the stack is gone, nothing carries over.
            var progress = Math.Max(0, PrisonerProgress(party.Prisoners.Find(unitId)) - count);
            party.Prisoners.RemoveHealthy(unitId, count);
            var carried = party.Prisoners.Find(unitId);
            if (carried != null) carried.PrisonerRecruitment = Math.Min(carried.Total, progress);
            party.Troops.Add(unitId, count);
            // The same morale cost as in the check is charged, with a negative rule value treated
            // as zero.
            party.Morale -= Math.Max(0, Rules.PrisonerRecruitmentMoraleCost) * count;
            var name = C.UnitDef(unitId).Name;
            var text = $"{count} {name} joined your warband from captivity.";
            State.AddLog(LogCategory.Recruitment, text, party.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        /** Why these ordinary prisoners can't be released now, or "". */
        public string PrisonerReleaseReason(string unitId, int count)
        {
            var reason = PrisonerCommandReason();
            return reason.Length > 0
                ? reason
                : PrisonerStackReason(State.PlayerParty.Prisoners, unitId, count);
        }

        /** Release ordinary prisoners without ransom, payment, or escape. */
        public CommandResult ReleasePrisoners(string unitId, int count)
        {
            var reason = PrisonerReleaseReason(unitId, count);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // Released prisoners simply leave the roster; no gold, ledger entry or skill training
            // is involved.
            State.PlayerParty.Prisoners.Remove(unitId, count);
            var text = $"Released {count} {C.UnitDef(unitId).Name}.";
            State.AddLog(LogCategory.Captivity, text, State.PlayerPartyId);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string PrisonerHeroReleaseReason(string heroId)
        {
            return C.NamedPrisonerActionReason(heroId, false);
        }

        public CommandResult ReleasePrisonerHero(string heroId)
        {
            return C.ReleasePrisonerHero(heroId, false);
        }

        /** The player's own settlement when roster transfers are available. */
        public Settlement PrisonerDungeon()
        {
            // A dungeon is offered only when prisoner commands are allowed at all, and then only
            // at a town or castle owned by the player's clan, with the party within the entry
            // radius plus 0.01. && binds tighter than ||, so the type test reads as neither town
            // nor castle.
            if (PrisonerCommandReason().Length > 0) return null;
            var setl = C.CurrentSettlement();
            if (setl == null || setl.OwnerClanId != State.PlayerClanId ||
                setl.Type != SettlementType.Town && setl.Type != SettlementType.Castle ||
                Vec2.Distance(State.PlayerParty.Position, setl.Position) >
                    Rules.SettlementEnterRadius + 0.01)
                return null;
            return setl;
        }

        /** Why an ordinary-prisoner transfer can't happen now, or "". */
        public string PrisonerTransferReason(string unitId, int count, bool toDungeon)
        {
            var reason = PrisonerCommandReason();
            if (reason.Length > 0) return reason;
            var place = PrisonerDungeon();
            if (place == null)
                return "Prisoners are moved in your own towns or castles.";
            var party = State.PlayerParty;
            // The direction flag swaps source and target: toDungeon moves prisoners from the party
            // into the dungeon, otherwise from the dungeon back into the party.
            var source = toDungeon ? party.Prisoners : place.Prisoners;
            var target = toDungeon ? place.Prisoners : party.Prisoners;
            reason = PrisonerStackReason(source, unitId, count);
            if (reason.Length > 0) return reason;
            // Room is the target's limit minus what it already holds: a dungeon limit of 100
            // holding 95 accepts 5, so moving 6 fails. The dungeon limit is a rule clamped at
            // zero, while the party's comes from its prisoner limit.
            var limit = toDungeon
                ? Math.Max(0, Rules.DungeonPrisonerLimit)
                : C.PrisonerLimit(party);
            if (count > limit - target.TotalTroops)
                return toDungeon ? "No room in this dungeon." : "No room for more prisoners.";
            return "";
        }

        /**
         * Ordinary prisoner transport. Healthy prisoners precede wounded ones
         * when both are moved, so the carrying party keeps useful custody.
         */
        public CommandResult TransferPrisoners(string unitId, int count, bool toDungeon)
        {
            var reason = PrisonerTransferReason(unitId, count, toDungeon);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // PrisonerDungeon is called again here; the checks just passed have shown it returns a
            // settlement.
            var place = PrisonerDungeon();
            var party = State.PlayerParty;
            var source = toDungeon ? party.Prisoners : place.Prisoners;
            var target = toDungeon ? place.Prisoners : party.Prisoners;
            var old = source.Find(unitId);
            // Healthy prisoners go first: moving 8 from a stack of 5 healthy and 4 wounded sends 5
            // healthy and 3 wounded.
            var healthy = Math.Min(count, old.Healthy);
            var wounded = count - healthy;
            var xp = old.Xp;
            var progress = PrisonerProgress(old);
            source.Remove(unitId, count);
            var left = source.Find(unitId);
            // XP moves as the difference in the source stack's XP before and after Remove.
            // Progress is measured the same way; because PrisonerProgress clamps to Total, a stack
            // with progress 7 cut from 10 to 4 keeps at most 4, so at least 3 travels.
            var movedXp = xp - (left != null ? left.Xp : 0);
            var movedProgress = progress - PrisonerProgress(left);
            target.Add(unitId, healthy, wounded, movedXp);
            // Prisoners already partway along keep their progress for the journey.
            var arrived = target.Find(unitId);
            // Arriving progress is added to what the target stack already had and capped at its
            // new total.
            arrived.PrisonerRecruitment = Math.Min(arrived.Total,
                PrisonerProgress(arrived) + Math.Max(0, movedProgress));
            var holding = toDungeon ? $"{place.Name}'s dungeon" : "your party";
            var text = $"{count} {C.UnitDef(unitId).Name} transferred to {holding}.";
            State.AddLog(LogCategory.Captivity, text, party.Id, place.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string PrisonerRansomReason()
        {
            // A disguise blocks ransom first. Otherwise the whole-roster quote decides, so this
            // reason concerns selling every ordinary prisoner rather than one stack.
            var disguised = C.DisguiseBlockReason();
            return disguised.Length > 0 ? disguised : C.QuoteAllPrisonerRansom().Reason;
        }

        /**
         * Daily ordinary-prisoner custody across every roster: wounds heal a
         * little each day, and healthy prisoners held by the player's own fed
         * party, with the player present, grow willing to join.
         */
        public void DailyPrisonerCare()
        {
            foreach (var p in State.Parties)
            {
                if (p.State != PartyState.Active && p.State != PartyState.InSettlement) continue;
                // Only the player's own party can gain willingness, and only while it is not
                // starving, the player is not captive, and the player hero is active and present
                // with it.
                var playerHere = p.Id == State.PlayerPartyId && p.StarvingDays == 0 &&
                    State.Player.Activity != PlayerActivity.Captive &&
                    State.PlayerHero?.State == HeroState.Active &&
                    Campaign.IsPresentPartyHero(p, State.PlayerHero);
                CareForPrisoners(p.Prisoners, playerHere);
            }
            foreach (var setl in State.Settlements)
                CareForPrisoners(setl.Prisoners, false);
        }

        internal void CareForPrisoners(TroopRoster roster, bool gainWillingness)
        {
            foreach (var stack in roster.Stacks)
            {
                // The healthy count is taken before healing, so prisoners healed today start
                // earning the next day.
                var ready = stack.Healthy;
                // Heals a quarter of the wounded, at least one. With banker's rounding, 10 wounded
                // heal 2 (2.5 rounds to 2), 6 heal 2 and 1 heals 1.
                if (stack.Wounded > 0) roster.Heal(stack.UnitId,
                    Math.Max(1, (int)Math.Round(stack.Wounded * 0.25)));
                // The daily gain is the healthy count divided by the recruitment days. For
                // example, 10 healthy prisoners at 5 days earn 2 a day, so all 10 are ready after
                // 5 days. Unknown units earn nothing.
                var earned = gainWillingness && C.UnitDef(stack.UnitId) != null
                    ? ready / PrisonerRecruitmentDays(stack.UnitId)
                    : 0;
                // Progress is re-clamped every day even with no gain, which resets NaN to 0 and
                // trims a value left above a stack's current total.
                stack.PrisonerRecruitment = Math.Min(stack.Total, PrisonerProgress(stack) + earned);
            }
        }
    }
}
