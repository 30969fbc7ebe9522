/*
 * Draws the battle report screen with immediate-mode GUI calls, keeping all view state (tab,
 * chosen quantity, scroll positions, feedback timer) on the CampaignUi host rather than in this
 * class. PrepareReportView resets that state when the shown report or its encounter changes.
 * DrawReportTabs switches between the participant summary table and the rescued troops list, which
 * draws one DrawRescuedTroopRow per non-empty stack. Each recruit or release button first asks
 * Campaign for a blocking reason, is enabled only when that reason is empty, and passes the
 * command's result to the host's feedback display.
 */
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Battle report view: a summary of every participating party, and the troops freed in the battle,
/// which can be recruited for free or released.
/// </summary>
internal sealed class RescuedTroopsPanel
{
    /// <summary>
    /// The host owns every field this panel reads or changes, so other views sharing it see the
    /// same tab, quantity and scroll values.
    /// </summary>
    private readonly CampaignUi Ui;
    internal RescuedTroopsPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// Read-only forwarders to host fields; any write has to go through Ui directly, as the methods
    /// below do.
    /// </summary>
    private Campaign C => Ui.C;
    private BattleReport _displayedReport => Ui._displayedReport;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _label => Ui._label;
    private string _reportEncounterId => Ui._reportEncounterId;
    private int _reportTab => Ui._reportTab;
    private int _rescuedTroopQuantity => Ui._rescuedTroopQuantity;
    private GUIStyle _small => Ui._small;

    internal void PrepareReportView(BattleReport report)
    {
        // Returning early keeps the player's tab, quantity and scroll while the same report stays
        // open. Checking the EncounterId as well means a report object reused for another
        // encounter still resets.
        if (_displayedReport == report && _reportEncounterId == report.EncounterId) return;
        Ui._displayedReport = report;
        Ui._reportEncounterId = report.EncounterId;
        Ui._reportTab = 0;
        Ui._rescuedTroopQuantity = 1;
        Ui._reportScroll = Ui._rescuedTroopScroll = Vector2.zero;
        // Zeroing the timer stops feedback from the previous report showing over the new one.
        Ui._panelFeedbackUntil = 0f;
    }

    internal void DrawReportTabs(Rect r, BattleReport report)
    {
        // A report with no rescued roster shows "Rescued 0".
        var rescuedTroops = report.RescuedTroops?.TotalTroops ?? 0;
        if (Ui.TabButton(new Rect(r.x + 24f, r.y + 170f, 172f, 36f), UiIcon.Chronicle, "Summary", "Battle participants, casualties, prisoners, loot and experience.", true, _reportTab == 0)) Ui._reportTab = 0;
        if (Ui.TabButton(new Rect(r.x + 206f, r.y + 170f, 204f, 36f), UiIcon.Recruit, "Rescued " + rescuedTroops, "Freed troops join for free. Any left when you continue go their own way.", true, _reportTab == 1)) Ui._reportTab = 1;
        var party = C.State.PlayerParty;
        // Free places are the size limit minus every troop, wounded included, floored at zero.
        // With a limit of 50 and 53 troops this gives 0 rather than -3.
        var free = party != null ? Mathf.Max(0, C.PartySizeLimit(party) - party.Troops.TotalTroops) : 0;
        Ui.IconValue(new Rect(r.x + 444f, r.y + 175f, 230f, 26f), UiIcon.Party, free.ToString(), "Free places in your warband. Wounded ones need a place too.");
        Ui.IconValue(new Rect(r.x + 702f, r.y + 175f, 230f, 26f), UiIcon.Recruit, report.RescuedRecruited.ToString(), "Rescued troops recruited from this battle");
        Ui.IconValue(new Rect(r.x + 960f, r.y + 175f, 230f, 26f), UiIcon.Retreat, report.RescuedReleased.ToString(), "Rescued troops released from this battle");
    }

    internal void DrawReportSummary(Rect body, BattleReport report)
    {
        var text = string.Join("\n", report.Lines);
        // The text is measured at the label's 1136 width plus 26 padding. Empty text gives 0, so
        // the column headings start at the top.
        var textHeight = string.IsNullOrEmpty(text) ? 0f : _label.CalcHeight(new GUIContent(text), 1136f) + 26f;
        // Content height is the text, 48 for the header band and 64 per party row. The Max in the
        // next line stops the scroll area shrinking below the visible body.
        var logHeight = textHeight + 48f + report.Parties.Count * 64;
        Ui._reportScroll = GUI.BeginScrollView(body, Ui._reportScroll, new Rect(0, 0, 1168f, Mathf.Max(body.height, logHeight)));
        if (textHeight > 0f) GUI.Label(new(12f, 0f, 1136, textHeight - 14f), text, _label);
        // These four arrays are parallel. Index 0 is the name column with a text heading; the rest
        // get icon headings with the heading text as tooltip.
        float[] columns = [12f, 276f, 366f, 452f, 538f, 630f, 722f, 814f, 914f, 1044f];
        float[] widths = [252f, 82f, 78f, 78f, 84f, 84f, 84f, 92f, 122f, 110f];
        string[] headings = ["PARTICIPANT", "Fought", "Reserve", "Killed", "Wounded", "Captured", "Escaped", "Prisoners", "Loot", "XP"];
        var icons = new[] { UiIcon.Party, UiIcon.Sword, UiIcon.Clock, UiIcon.Skull, UiIcon.Health, UiIcon.Prisoners, UiIcon.Retreat, UiIcon.Prisoners, UiIcon.Gold, UiIcon.Upgrade };
        GUI.Label(new Rect(columns[0], textHeight, widths[0], 28f), headings[0], _small);
        for (int heading = 1; heading < headings.Length; heading++) Ui.Icon(new(columns[heading] + 8f, textHeight, 25f, 25f), icons[heading], Ui.Muted, headings[heading]);
        float row = textHeight + 38;
        // Sorting by Side groups the parties of each side together. OrderBy is stable, so report
        // order is kept within a side.
        foreach (var party in report.Parties.OrderBy(p => p.Side))
        {
            Ui.Surface(new Rect(0, row, 1168f, 56f));
            GUI.Label(new Rect(columns[0], row + 5f, widths[0], 25f), new GUIContent(CampaignUi.Trim(party.PartyName, 31), party.PartyName), _label);
            GUI.Label(new Rect(columns[0], row + 30f, widths[0], 22f), party.Side + (party.PartyId == C.State.PlayerPartyId ? " · Your party" : "") + (party.Destroyed ? " · Destroyed" : ""), _small);
            // The nine cells fill columns 1 to 9. The last combines troop and hero XP, so Xp 1200
            // and HeroXp 300 show as 1,500, with the split given in its tooltip.
            string[] cells = [party.Fought.ToString(), party.Reserve.ToString(), party.Killed.ToString(), party.Wounded.ToString(), party.Captured.ToString(), party.Escaped.ToString(), party.PrisonersTaken.ToString(), party.Loot.ToString("N0"), (party.Xp + party.HeroXp).ToString("N0")];
            for (int cell = 0; cell < cells.Length; cell++)
                GUI.Label(new Rect(columns[cell + 1], row + 16f, widths[cell + 1], 28f), new GUIContent(cells[cell], cell == cells.Length - 1 ? $"Troops: {party.Xp:N0} XP\nHeroes: {party.HeroXp:N0} XP from battle participation" : ""), _label);
            row += 64f;
        }
        GUI.EndScrollView();
    }

    internal void DrawRescuedTroops(Rect body, BattleReport report)
    {
        int[] quantities = [1, 5, 10];
        for (int q = 0; q < quantities.Length; q++)
        {
            var button = new Rect(body.x + q * 60, body.y, 50, 32);
            if (Ui.Button(button, quantities[q].ToString(), true, _rescuedTroopQuantity == quantities[q])) Ui._rescuedTroopQuantity = quantities[q];
            Ui.Hint(button, $"Recruit or release {quantities[q]} troops at a time.");
        }
        Ui.Icon(new Rect(body.xMax - 30f, body.y + 4f, 24f, 24f), UiIcon.Help, Ui.Muted, "Healthy ones join first, then the wounded, wounds and experience and all. Recruit fit takes as many of this type as you have room for. Normal wages after that.");
        // A missing roster falls back to a default-constructed instance. Stacks with a zero total
        // are dropped, so fully recruited or released types disappear.
        var troops = (report.RescuedTroops ?? new()).Stacks.Where(stack => stack.Total > 0).ToList();
        var scrollRect = new Rect(body.x, body.y + 44f, body.width, body.height - 44f);
        var contentHeight = Mathf.Max(scrollRect.height, troops.Count * 100);
        // Clamping before BeginScrollView matters because rows vanish as troops are taken. Five
        // rows (500) in a 300 view allow scroll up to 200. After recruiting down to two rows, the
        // content becomes 300, so the offset is pulled back to 0.
        Ui._rescuedTroopScroll.y = Mathf.Clamp(Ui._rescuedTroopScroll.y, 0f, Mathf.Max(0f, contentHeight - scrollRect.height));
        Ui._rescuedTroopScroll = GUI.BeginScrollView(scrollRect, Ui._rescuedTroopScroll, new(0, 0, 1168, contentHeight));
        if (troops.Count == 0)
        {
            Ui.Icon(new Rect(552f, 62f, 56f, 56f), UiIcon.Check, Ui.Muted);
            GUI.Label(new(396f, 134f, 400f, 32f), "No troops awaiting a decision", _heading);
        }
        float row = 0f;
        // Rows are 92 tall on a 100 stride, which matches the troops.Count * 100 content height.
        foreach (var stack in troops) { DrawRescuedTroopRow(new Rect(0, row, 1168, 92), report, stack); row += 100f; }
        GUI.EndScrollView();
    }

    internal void DrawRescuedTroopRow(Rect r, BattleReport report, TroopStack stack)
    {
        Ui.Surface(r);
        var unit = C.UnitDef(stack.UnitId);
        Ui.Icon(new Rect(r.x + 16f, r.y + 10f, 28f, 28f), Ui.UnitIcon(stack.UnitId), Ui.Brass);
        GUI.Label(new(r.x + 60f, r.y + 10f, 366, 28), new GUIContent(CampaignUi.Trim(unit?.Name ?? stack.UnitId, 38), unit?.Name ?? stack.UnitId), _heading);
        Ui.IconValue(new Rect(r.x + 444f, r.y + 12f, 202f, 26f), UiIcon.Shield, stack.Healthy.ToString(), "Healthy rescued troops");
        Ui.IconValue(new Rect(r.x + 664f, r.y + 12f, 202f, 26f), UiIcon.Health, stack.Wounded.ToString(), "Wounded. They join as they are and heal with you.");
        Ui.IconValue(new Rect(r.x + 884f, r.y + 12f, 268f, 26f), UiIcon.Upgrade, stack.Xp.ToString("N0"), "Shared experience. Recruits bring their share.");
        var y = r.y + 48f;
        // An empty reason means the action is allowed. A non-empty one becomes the disabled
        // button's tooltip.
        var recruitBlocker = C.RescuedTroopRecruitmentReason(report.EncounterId, stack.UnitId, _rescuedTroopQuantity);
        if (Ui.IconButton(new Rect(r.x + 16f, y, 202f, 34f), UiIcon.Recruit, "Recruit " + _rescuedTroopQuantity, recruitBlocker.Length > 0 ? recruitBlocker : "Take this many. No fee; normal wages.", recruitBlocker.Length == 0)) Ui.CommandFeedback(C.RecruitRescuedTroops(report.EncounterId, stack.UnitId, _rescuedTroopQuantity));
        var party = C.State.PlayerParty;
        var freePlaces = party != null ? Mathf.Max(0, C.PartySizeLimit(party) - party.Troops.TotalTroops) : 0;
        // Recruit fit takes the smaller of the stack and the free room. A stack of 12 with 7 free
        // places gives 7, and with no room it gives 0.
        var taken = Mathf.Min(stack.Total, freePlaces);
        // Max(1, taken) still asks the campaign about at least one troop when taken is 0. The
        // button is disabled in that case anyway by the taken > 0 check.
        var fillBlocker = C.RescuedTroopRecruitmentReason(report.EncounterId, stack.UnitId, Mathf.Max(1, taken));
        if (Ui.IconButton(new Rect(r.x + 230f, y, 222f, 34f), UiIcon.Party, "Recruit fit " + taken, fillBlocker.Length > 0 ? fillBlocker : $"Take {taken} of this type, as many as there's room for.", taken > 0 && fillBlocker.Length == 0)) Ui.CommandFeedback(C.RecruitRescuedTroops(report.EncounterId, stack.UnitId, taken));
        // Release uses the same selected quantity as Recruit. Once released, troops are gone from
        // the report.
        var releaseBlocker = C.RescuedTroopReleaseReason(report.EncounterId, stack.UnitId, _rescuedTroopQuantity);
        if (Ui.IconButton(new Rect(r.x + 464f, y, 202f, 34f), UiIcon.Retreat, "Release " + _rescuedTroopQuantity, releaseBlocker.Length > 0 ? releaseBlocker : "Let them go. You won't get another chance.", releaseBlocker.Length == 0)) Ui.CommandFeedback(C.ReleaseRescuedTroops(report.EncounterId, stack.UnitId, _rescuedTroopQuantity));
    }
}
