/*
 * Draws the raid UI: a small box above the map clock that tracks the player's current or ordered
 * raid, and two village recovery panels, one compact and one full, each with an aid button. The
 * panel keeps no state. RaidHudTarget chooses the settlement again on every access, and the draw
 * methods read raid progress, damage and output from Campaign each frame. The box's stop button
 * runs C.Stop(), and the aid buttons run AidVillageRecovery.
 */
using System;
using UnityEngine;
using Campaign = TabsBannerlord.Core.Campaign.Campaign;
using PartyState = TabsBannerlord.Core.State.PartyState;
using Common = TabsBannerlord.Core.Common;
using Content = TabsBannerlord.Core.Content;
using OrderKind = TabsBannerlord.Core.State.OrderKind;
using RaidState = TabsBannerlord.Core.State.RaidState;
using Settlement = TabsBannerlord.Core.State.Settlement;
using SettlementType = TabsBannerlord.Core.Content.SettlementType;
using State = TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    internal sealed class RaidsPanel
    {
        private readonly CampaignUi Ui;
        internal RaidsPanel(CampaignUi host) { Ui = host; }
        private Campaign C { get { return Ui.C; } }
        private GUIStyle _heading { get { return Ui._heading; } }
        /// <summary>
        /// Returns null when there is no campaign, no player party, or a destroyed or disbanded
        /// party. Otherwise it prefers the settlement of the raid in progress and falls back to the
        /// target of a Raid order.
        /// </summary>
        internal Settlement RaidHudTarget {
            get {
                var player = C?.State.PlayerParty;
                if (player == null || player.State == PartyState.Destroyed || player.State == PartyState.Disbanded) return null;
                string targetId = player.ActiveRaid?.SettlementId;
                if (string.IsNullOrEmpty(targetId) && player.Order.Kind == OrderKind.Raid) targetId = player.Order.TargetId;
                return string.IsNullOrEmpty(targetId) ? null : C.State.Settlements.Get(targetId);
            }
        }
        /// <summary>
        /// Recomputed on every access, so the box disappears as soon as the raid or order ends.
        /// </summary>
        internal bool RaidHudVisible { get { return RaidHudTarget != null; } }
        /// <summary>
        /// Sits 94 above the map clock and is 86 tall, which leaves an 8 gap above the clock.
        /// </summary>
        internal Rect RaidHudRect { get { return new Rect(Ui.MapClockRect.x, Ui.MapClockRect.y - 94, 330, 86); } }
        /// <summary>
        /// Negative values are clamped to 0. For example, 150 gives "2h 30m", 120 gives "2h" and 45
        /// gives "45m".
        /// </summary>
        internal static string RaidTime(long minutes) { minutes = Math.Max(0, minutes); if (minutes >= 60) return (minutes % 60 == 0) ? (minutes / 60) + "h" : (minutes / 60) + "h " + (minutes % 60) + "m"; return minutes + "m"; }
        internal string RaidStakes(Settlement settlement) { var player = C.State.PlayerParty; return "Raid " + settlement.Name + ": " + RaidTime(C.RaidDurationMinutes(player, settlement)) + " after arrival. Resistance: " + C.RaidDefenders(settlement) + ". Starting costs 10 relation here. You still eat while you raid, and can be caught. Loot is limited by what the village has and what you can carry; pull out and you lose the progress."; }
        internal void DrawRaidHud() {
            var target = RaidHudTarget; if (target == null) return;
            var player = C.State.PlayerParty;
            RaidState raid = player.ActiveRaid;
            // The raid counts as active only when the running raid belongs to this target.
            // Otherwise the party is still marching under a raid order.
            bool active = raid != null && raid.SettlementId == target.Id;
            var rect = RaidHudRect; Ui.Board(rect);
            Ui.Icon(new Rect(rect.x + 12, rect.y + 12, 24, 24), active ? UiIcon.Loot : UiIcon.Pursue, Ui.Brass);
            GUI.Label(new Rect(rect.x + 46, rect.y + 10, 230, 26), CampaignUi.Trim(target.Name, 24), _heading);
            Ui.Hint(new Rect(rect.x + 10, rect.y + 6, 266, 32), (active ? "Raiding " : "Marching to raid ") + target.Name + "\n" + RaidStakes(target));
            // The same Stop command serves both cases: it pulls out of an active raid or cancels
            // the march.
            if (Ui.IconButton(new Rect(rect.xMax - 44, rect.y + 8, 34, 30), UiIcon.Stop, "", active ? "Pull out. You lose the progress, and the relation stays lost." : "Cancel this raid order.")) Ui.NotifyCommand(C.Stop());
            // Progress is 0 while marching or when RequiredMinutes is 0, which avoids dividing by
            // zero. For example, 90 of 240 minutes gives 0.375.
            float progress = active && raid.RequiredMinutes > 0 ? Mathf.Clamp01((float)raid.ProgressMinutes / raid.RequiredMinutes) : 0f;
            Ui.IconValue(new Rect(rect.x + 12, rect.y + 42, 150, 24), active ? UiIcon.Loot : UiIcon.March, active ? progress.ToString("P0") : "Marching", active ? "Raid progress. Time has to be moving." : "On the way to the village.");
            // Time left is Required minus Progress, and RaidTime turns any overshoot into 0m.
            // While marching, the box shows the straight-line distance instead.
            Ui.IconValue(new Rect(rect.x + 174, rect.y + 42, 144, 24), active ? UiIcon.Clock : UiIcon.Pursue, active ? RaidTime(raid.RequiredMinutes - raid.ProgressMinutes) : Common.Vec2.Distance(player.Position, target.Position).ToString("0.0") + " km", active ? "Time left, if nobody interrupts." : "As the crow flies. The road may be longer.");
            Ui.ProgressBar(new Rect(rect.x + 12, rect.y + 73, rect.width - 24, 4), progress);
        }
        internal string VillageAidReason(Settlement settlement) {
            // Aid requires the party to be inside this settlement. After that, Campaign's general
            // reason decides, and an empty string means aid is allowed.
            if (C.State.PlayerParty?.CurrentSettlementId != settlement.Id) return "Go there to bring rebuilding materials.";
            return C.VillageRecoveryAidReason();
        }
        internal string VillageRecoveryHint(Settlement settlement) {
            // A village without recovery data is treated as undamaged.
            int damage = settlement.VillageRecovery?.Damage ?? 0;
            return "Village damage: " + damage + "/100. Production and tax: " + C.VillageOutputFactor(settlement).ToString("P0") + ". No recruiting at 50 damage or more. It repairs 20 damage each dawn when nobody's raiding it.";
        }
        internal string VillageAidHint { get { return "Contribute 3 hardwood and 1 tools from party cargo to repair up to 25 damage. Once per day. Grants 3 local relation unless your warband raided this village within the last 7 days."; } }
        internal void DrawVillageRecoverySummary(Rect r, State.Settlement settlement, bool hostile) {
            bool raided = C.IsVillageBeingRaided(settlement);
            string output = raided ? "Raiding" : C.VillageOutputFactor(settlement).ToString("P0");
            Ui.Surface(r);
            Ui.IconValue(new Rect(r.x + 8, r.y + 6, 96, 28), raided ? UiIcon.Loot : UiIcon.Econ, output, VillageRecoveryHint(settlement));
            // A hostile village has no Aid button, so the clock value stretches to fill the rest
            // of the row.
            Ui.IconValue(new Rect(r.x + 104, r.y + 6, hostile ? r.width - 114 : 84, 28), UiIcon.Clock, raided ? "—" : C.VillageRecoveryDays(settlement) + "d", raided ? "No recovery during a raid." : "Dawns until it's fully back, if nobody raids or helps.");
            // Aid is offered only for villages that are not hostile.
            if (!hostile) {
                string aidReason = VillageAidReason(settlement);
                if (Ui.IconButton(new Rect(r.xMax - 80, r.y + 5, 72, 30), UiIcon.Engineering, "Aid", aidReason.Length == 0 ? VillageAidHint : aidReason, aidReason.Length == 0)) Ui.NotifyCommand(C.AidVillageRecovery());
            }
            Ui.ProgressBar(new Rect(r.x + 8, r.yMax - 7, r.width - 16, 3), (float)C.VillageOutputFactor(settlement));
        }
        internal void DrawVillageRecovery(Rect r, Settlement settlement) {
            // Draws nothing for settlements that are not villages.
            if (settlement.Type != SettlementType.Village) return;
            bool raided = C.IsVillageBeingRaided(settlement);
            int damage = settlement.VillageRecovery?.Damage ?? 0;
            Ui.Surface(r);
            // The three stats share the width left after the 176 button and 40 of padding, split
            // 0.38, 0.25 and 0.30, with small gaps between them.
            float buttonW = 176, statW = r.width - buttonW - 40;
            Ui.IconValue(new Rect(r.x + 16, r.y + 12, statW * 0.38f, 28), raided ? UiIcon.Loot : UiIcon.Fire, raided ? "Under raid" : damage > 0 ? "Recovering" : "Intact", VillageRecoveryHint(settlement));
            Ui.IconValue(new Rect(r.x + 16 + statW * 0.39f, r.y + 12, statW * 0.25f, 28), UiIcon.Health, C.VillageOutputFactor(settlement).ToString("P0"), "What the village makes and pays in tax now. " + VillageRecoveryHint(settlement));
            Ui.IconValue(new Rect(r.x + 16 + statW * 0.68f, r.y + 12, statW * 0.30f, 28), UiIcon.Clock, raided ? "—" : C.VillageRecoveryDays(settlement) + " days", raided ? "No recovery during a raid." : "Dawns until it's fully back, if nobody raids or helps.");
            var player = C.State.PlayerParty;
            // Counts the player's cargo against the 3 timber and 1 tools that the aid hint asks
            // for.
            int timber = C.CargoCount(player, "good.timber"), tools = C.CargoCount(player, "good.tools");
            Ui.IconValue(new Rect(r.x + 16, r.y + 48, statW * 0.38f, 26), CampaignUi.EconomyGoodIcon("good.timber"), timber + " / 3", "Hardwood carried / required for recovery aid");
            Ui.IconValue(new Rect(r.x + 16 + statW * 0.39f, r.y + 48, statW * 0.25f, 26), UiIcon.Engineering, tools + " / 1", "Tools carried / required for recovery aid");
            Ui.ProgressBar(new Rect(r.x + 16 + statW * 0.68f, r.y + 58, statW * 0.29f, 5), (float)C.VillageOutputFactor(settlement));
            string reason = VillageAidReason(settlement);
            if (Ui.IconButton(new Rect(r.xMax - buttonW - 16, r.y + 24, buttonW, 42), UiIcon.Engineering, "Send aid", reason.Length == 0 ? VillageAidHint : reason, reason.Length == 0)) Ui.CommandFeedback(C.AidVillageRecovery());
        }
    }
}
