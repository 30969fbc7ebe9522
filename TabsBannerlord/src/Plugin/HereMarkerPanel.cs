namespace TabsBannerlord.Plugin
{
    using Core.Campaign;
    using Core.State;
    using UnityEngine;

    /// <summary>'You are here' halo and marks on the settlement card.</summary>
    internal sealed class HereMarkerPanel
    {
        readonly CampaignUi Ui;

        internal HereMarkerPanel(CampaignUi host) { Ui = host; }

        Campaign C { get { return Ui.C; } }
        UiSkin _skin { get { return Ui._skin; } }

        /// <summary>The player's party is present in this settlement.</summary>
        internal bool PlayerIsIn(Settlement s)
        {
            Party party = C?.State.PlayerParty;
            return s != null && party != null
                && party.State == PartyState.InSettlement
                && party.CurrentSettlementId == s.Id;
        }

        /// <summary>Soft breathing halo behind a you-are-here settlement.</summary>
        internal void DrawHereGlow(Vector2 pos, float size)
        {
            // Breath swings between 0 and 1 about every 2.6 seconds (2π / 2.4).
            float breath = 0.5f + 0.5f
                * Mathf.Sin(Time.unscaledTime * 2.4f);
            // Halo half-width ranges from 1.25 to 1.4 times size, so it always reaches past the
            // settlement icon.
            float half = size * (1.25f + 0.15f * breath);
            Color c = CampaignUi.HereGold;
            c.a = 0.55f + 0.3f * breath;
            _skin.Halo(
                new Rect(pos.x - half, pos.y - half, half * 2f, half * 2f
                ), c);
        }

        /// <summary>Gold ring plus a flag token: where you stand.</summary>
        internal void DrawHereMarks(Vector2 pos, float size)
        {
            float d = size + 16f;
            _skin.Ring(
                new Rect(pos.x - d / 2f, pos.y - d / 2f, d, d
                ), CampaignUi.HereGold);

            // Flag token at the settlement's east rim, just above it.
            Rect tok = new Rect(
                pos.x + size / 2f - 7f, pos.y - size / 2f - 10f, 17f, 17f);
            // A dark 17-pixel square with a gold 15-pixel inset makes a one-pixel outline around
            // the 13-pixel flag.
            Ui.Fill(tok, Ui.Ink);
            Ui.Fill(
                new Rect(tok.x + 1f, tok.y + 1f, tok.width - 2f,
                    tok.height - 2f
                ), CampaignUi.HereGold);
            Ui.Icon(
                new Rect(tok.x + 2f, tok.y + 2f, 13f, 13f),
                UiIcon.Flag, Ui.Ink);
        }
    }
}
