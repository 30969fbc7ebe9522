namespace TabsBannerlord.Plugin;

using UnityEngine;
using Core.State;

/// <summary>
/// "At war" markers for the campaign map: settlements owned by a clan hostile
/// to the player are framed with a pulsing war-red double border and get a
/// red badge with a sword icon. State and palette are read through <see cref="Ui"/>.
/// </summary>
internal sealed class WarPanel(CampaignUi host)
{
    private readonly CampaignUi Ui = host;

    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;

    internal bool SettlementAtWar (Settlement s, Clan owner)
    {
        // Bandit settlements and bandit clans never get the war marker, even when hostile; only a
        // clan hostile to the player's own clan counts, and with no player clan nothing is at war.
        if (s == null || owner == null || s.Type == Core.Content.SettlementType.Hideout || owner.IsBandit)
            return false;
        var player = C.State.PlayerClan;
        return player != null && C.State.AreHostile(player, owner);
    }

    internal void DrawEnemySettlementFrame (Vector2 pos, float size)
    {
        // Pulse factor p swings between 0.55 and 1.0; PingPong over unscaled time at rate 1.6
        // keeps it animating while the game is paused or slowed.
        float p = 0.55f + 0.45f * Mathf.PingPong(Time.unscaledTime * 1.6f, 1f);
        // Outer alpha runs from about 0.60 to 0.80 with the pulse; the inner frame below stays at
        // full war red.
        var outer = CampaignUi.WarRed; outer.a = 0.35f + 0.45f * p;
        // Outer frame extends 6 px beyond the icon on each side, the inner one 3.5 px, so drawing
        // outer first leaves a 2.5 px pulsing rim around a solid red band.
        Ui.Fill(new(pos.x - size / 2f - 6f, pos.y - size / 2f - 6f, size + 12f, size + 12f), outer);
        Ui.Fill(new(pos.x - size / 2f - 3.5f, pos.y - size / 2f - 3.5f, size + 7f, size + 7f), CampaignUi.WarRed);
    }

    internal void DrawEnemySettlementBadge (Vector2 pos, float size)
    {
        // Badge is anchored 10 px up and left of the icon's top-left corner, fixed at 17 px
        // whatever the icon size.
        var badge = new Rect(pos.x - size / 2f - 10f, pos.y - size / 2f - 10f, 17f, 17f);
        Ui.Fill(badge, Ui.Ink);
        Ui.Fill(new(badge.x + 1f, badge.y + 1f, badge.width - 2f, badge.height - 2f), CampaignUi.WarRed);
        Ui.Icon(new(badge.x + 2f, badge.y + 2f, 13f, 13f), UiIcon.Sword, Ui.Paper);
    }
}
