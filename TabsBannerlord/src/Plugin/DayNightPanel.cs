using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Light and night handling broken out of <see cref="CampaignUi"/>. Holds a back-reference to the host
    /// view and reaches shared members by delegation (<c>C</c> forwards to <c>Ui.C</c>); the helpers reference them
    /// unqualified exactly as they did in the monolith.</summary>
    internal sealed class DayNightPanel
    {
        private readonly CampaignUi Ui;
        internal DayNightPanel(CampaignUi host) { Ui = host; }

        // Shared members delegated to the host so the moved helper bodies read unchanged.
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        private MapHeroFigure _mapHero => Ui._mapHero;
        private float _mapLightApplied => Ui._mapLightApplied;
        private TabsBannerlord.Core.Campaign.Campaign _mapLightCampaign => Ui._mapLightCampaign;
        private CampaignMapView _mapLightView => Ui._mapLightView;
        private float _mapNight => Ui._mapNight;
        private CampaignMapView _mapView => Ui._mapView;
        private Texture2D _sightTexture => Ui._sightTexture;

        // The daylight tint applied to the whole scene. The sun eases the night's blue-heavy light towards white, with
        // a warm lift over dawn and dusk.
        internal static Color DaylightTint(long minute)
        {
            float day = (float)DayNight.Daylight(minute);
            Color lit = Color.Lerp(CampaignUi.NightLight, Color.white, day);
            // 4·d·(1−d) is 0 at full night or full day, 1 at d = 0.5 and 0.75 at d = 0.25, so the
            // glow peaks halfway through a change.
            float twilight = 4f * day * (1f - day);
            // Every phase but "Dawn" picks the dusk glow; it only matters where twilight is above
            // zero.
            Color glow = DayNight.Phase(minute) == "Dawn" ? CampaignUi.DawnGlow : CampaignUi.DuskGlow;
            return new Color(lit.r * Mathf.Lerp(1f, glow.r, twilight),
                             lit.g * Mathf.Lerp(1f, glow.g, twilight),
                             lit.b * Mathf.Lerp(1f, glow.b, twilight), 1f);
        }

        // Lights the map scene and the hero figures to the world clock.
        internal void UpdateMapLighting()
        {
            if (_mapView == null || ReferenceEquals(C, null)) return;
            long now = C.State.Clock.Minute;
            Color target = DaylightTint(now);
            float night = 1f - (float)DayNight.Daylight(now);
            // A new view or campaign snaps the light to the target with no fade and skips the
            // twenty-per-second limit.
            bool restart = !ReferenceEquals(_mapLightView, _mapView) || !ReferenceEquals(_mapLightCampaign, C);
            if (restart)
            {
                Ui._mapLightView = _mapView; Ui._mapLightCampaign = C; Ui._mapLight = target; Ui._mapNight = night;
            }
            else
            {
                // The light fades between the hours rather than snapping, so a turn of the
                // clock is watched coming on or going off as it happens.
                float step = 1f - Mathf.Exp(-Mathf.Min(0.1f, Time.unscaledDeltaTime) * 6f);
                // Exponential ease with frame time capped at 0.1 s: a 60 fps frame moves about 10%
                // of the way (1 − e^−0.1), a capped frame about 45%.
                Ui._mapLight = Color.Lerp(Ui._mapLight, target, step);
                Ui._mapNight = Mathf.Lerp(_mapNight, night, step);
            }
            if (!restart && Time.unscaledTime - _mapLightApplied < 0.05f) return;   // applied at most twenty times a second
            // Easing still runs every frame; only pushing the colour to the scene is limited.
            Ui._mapLightApplied = Time.unscaledTime;
            _mapView.SetLighting(Ui._mapLight);
            MapHeroFigure.SetLighting(Ui._mapLight);
        }

        // The map after dark: a veil over all of it, open round the player's party as far as it sees,
        // so what lies out of sight is dark the way it is at night.
        internal void DrawNightSight()
        {
            // Below 0.01 of night the veil would be invisible, so nothing is drawn.
            if (ReferenceEquals(C, null) || _mapView == null || _mapNight < 0.01f) return;
            Party player = C.State.PlayerParty;
            if (ReferenceEquals(player, null) || player.State == PartyState.Destroyed || player.State == PartyState.Disbanded
                || C.State.Player.Activity == PlayerActivity.InBattle) return;   // the battle is let show

            Vec2 at = Ui.PartyDisplayPosition(player);
            Vector2 centre = _mapView.Project(at, 0f);
            Vector2 radius = _mapView.GroundEllipse(at, (float)C.SightRange(player));
            // A sight ellipse under one pixel in either direction is not drawn.
            if (radius.x < 1f || radius.y < 1f) return;

            EnsureSightTexture();
            // The bounds span radius/0.82 each side, so the sight edge lands at 0.82 of the
            // texture's half-width, the middle of its 0.72–0.92 rim; for a radius of 100 px the
            // half-span is about 122 px.
            Rect bounds = new Rect(centre.x - radius.x / 0.82f,
                                   centre.y - radius.y / 0.82f,
                                   2f * radius.x / 0.82f,
                                   2f * radius.y / 0.82f);
            Rect shown = new Rect(0f, 0f, Ui._mapRect.width, Ui._mapRect.height);
            // Texture coordinates of the map area within those bounds; past 0–1 they hit the
            // clamped opaque border, veiling everything out of sight. v is flipped because GUI y
            // runs down and texture v up.
            float u0 = (shown.xMin - bounds.xMin) / bounds.width, u1 = (shown.xMax - bounds.xMin) / bounds.width;
            float v1 = 1f - (shown.yMin - bounds.yMin) / bounds.height, v0 = 1f - (shown.yMax - bounds.yMin) / bounds.height;

            Color was = GUI.color;
            // Strength follows the eased night, at most 0.45 alpha at full night.
            GUI.color = new Color(CampaignUi.NightShade.r, CampaignUi.NightShade.g, CampaignUi.NightShade.b, 0.45f * _mapNight);
            GUI.DrawTextureWithTexCoords(shown, _sightTexture, new Rect(u0, v0, u1 - u0, v1 - v0), true);
            GUI.color = was;
        }

        // A soft disc, clear at the middle and opaque outside: the veil's graded opening, stretched to the patch
        // the party sees. The border stays opaque through the stretch so reaching the edge is never seen.
        internal void EnsureSightTexture()
        {
            // Built once and kept on the host.
            if (_sightTexture != null) return;
            const int side = 128;
            Ui._sightTexture = new Texture2D(side, side, TextureFormat.RGBA32, false)
            { name = "Bannerlord night sight", hideFlags = HideFlags.HideAndDontSave };
            _sightTexture.filterMode = FilterMode.Bilinear;
            _sightTexture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[side * side];
            const float inner = 0.72f;          // the disc's radius, in the units of a 1x1 area
            const float soft = 0.2f;            // where the rim eases off, out to the radius
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    float dx = (x + 0.5f) / side * 2f - 1f, dy = (y + 0.5f) / side * 2f - 1f;
                    // Alpha is 0 within 0.72 of the centre and 255 beyond 0.92, smoothstepped
                    // between: at 0.82 t is 0.5 and alpha 128.
                    float t = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - inner) / soft);
                    t = t * t * (3f - 2f * t);
                    bool edge = x == 0 || y == 0 || x == side - 1 || y == side - 1;
                    pixels[y * side + x] = new Color32(255, 255, 255, edge ? (byte)255 : (byte)Mathf.RoundToInt(t * 255f));
                }
            _sightTexture.SetPixels32(pixels);
            // The pixel copy is dropped from memory, so the texture cannot be read back or rebuilt
            // in place.
            _sightTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }

        // The clock's day-or-night sign, by the hour.
        internal UiIcon ClockIcon() => DayNight.Daylight(C.State.Clock.Minute) >= 0.5 ? UiIcon.Sun : UiIcon.Moon;

        // What the player is told about the day and night: when dusk falls and what the scouting does.
        internal string DayNightLine()
        {
            long now = C.State.Clock.Minute;
            string phase = DayNight.Phase(now);
            Party party = C.State.PlayerParty;
            if (ReferenceEquals(party, null)) return phase + ".";
            int skill = C.RoleSkill(party, PartyRole.Scout);
            // With no scout holder the line says "your scout".
            string who = C.RoleHolder(party, PartyRole.Scout)?.Name ?? "your scout";
            double scouted = DayNight.NightPenalty(skill);
            string scouting = "Scouting " + skill + " (" + who + ") cuts the night's loss of sight from "
                + Math.Round(50d) + "% to " + Math.Round(scouted * 100) + "%.";
            // Only the "Day" phase skips the sight factor; every other phase reports it, and only
            // "Night" adds when dawn breaks.
            if (phase == "Day")
                return "Day. Dusk falls at 18:00; at night your party sees less far while travelling. " + scouting;
            double factor = DayNight.SightFactor(now, skill);
            return phase + ": while travelling your party sees " + Math.Round(factor * 100) + "% as far as by day. " + scouting
                + (phase == "Night" ? " Dawn breaks at 05:00." : "");
        }
    }
}
