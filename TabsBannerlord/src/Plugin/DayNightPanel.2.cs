using System;
using System.Linq;
using Audio = TabsBannerlord.Core.Audio;
using Battle = TabsBannerlord.Core.Battle;
using C = TabsBannerlord.Core.Campaign;
using Content = TabsBannerlord.Core.Content;
using Math = System.Math;
using S = TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using LandfallBattle = Landfall.TABS.Battle.Battle;
using Placement = Landfall.TABS.UnitPlacement;
using TabsCamera = Landfall.TABS.SandboxPlacementCamera;
using TimeService = Landfall.TABS.Service.TimeService;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Draws the world-map tint for the time of day and the fog beyond the party's night sight; all
/// state lives on the host CampaignUi so it survives this panel being rebuilt.
/// </summary>
internal sealed class DayNightPanel
{
    private readonly CampaignUi Ui;
    internal DayNightPanel(CampaignUi host) { Ui = host; }

    private C.Campaign C => Ui.C;
    private MapHeroFigure _mapHero => Ui._mapHero;
    private float _mapLightApplied => Ui._mapLightApplied;
    private C.Campaign _mapLightCampaign => Ui._mapLightCampaign;
    private CampaignMapView _mapLightView => Ui._mapLightView;
    private float _mapNight => Ui._mapNight;
    private CampaignMapView _mapView => Ui._mapView;
    private Texture2D _sightTexture => Ui._sightTexture;

    internal static Color DaylightTint(long minute)
    {
        float d = (float)Content.DayNight.Daylight(minute);
        Color tint = Color.Lerp(CampaignUi.NightLight, Color.white, d);
        // g peaks at 1 when daylight is half way and falls to 0 at full day or full night, so the
        // dawn or dusk glow only shows in twilight; d = 0.5 gives g = 1, d = 0.25 gives 0.75.
        float g = 4f * d * (1f - d);
        // Any phase other than "Dawn" takes the dusk glow, but at full day or night g is 0 and the
        // choice has no effect.
        Color glow = Content.DayNight.Phase(minute) == "Dawn" ? CampaignUi.DawnGlow : CampaignUi.DuskGlow;
        return new Color(tint.r * Mathf.Lerp(1f, glow.r, g),
            tint.g * Mathf.Lerp(1f, glow.g, g),
            tint.b * Mathf.Lerp(1f, glow.b, g), 1f);
    }
    internal void UpdateMapLighting()
    {
        if (_mapView == null || C == null) return;
        long minute = C.State.Clock.Minute;
        Color target = DaylightTint(minute);
        float night = 1f - (float)Content.DayNight.Daylight(minute);
        // A new view or campaign snaps straight to the target so the map never fades in from
        // another campaign's light.
        bool reset = _mapLightView != _mapView || _mapLightCampaign != C;
        if (reset) {
            Ui._mapLightView = _mapView;
            Ui._mapLightCampaign = C;
            Ui._mapLight = target;
            Ui._mapNight = night;
        } else {
            // Frame-rate independent easing: capping the step at 0.1s keeps a long hitch from
            // jumping the whole way; at 60fps blend is about 0.095 per frame.
            float blend = 1f - Mathf.Exp(-Mathf.Min(0.1f, Time.unscaledDeltaTime) * 6f);
            Ui._mapLight = Color.Lerp(Ui._mapLight, target, blend);
            Ui._mapNight = Mathf.Lerp(_mapNight, night, blend);
        }
        // Apply the lighting at 20fps instead of every frame.
        // Swapping to a different view or campaign must not wait.
        if (!reset && Time.unscaledTime - _mapLightApplied < 0.05f) return;
        Ui._mapLightApplied = Time.unscaledTime;
        _mapView.SetLighting(Ui._mapLight);
        MapHeroFigure.SetLighting(Ui._mapLight);
    }
    internal void DrawNightSight()
    {
        // Below 1% night the fog would be invisible, so nothing is drawn.
        if (C == null || _mapView == null || _mapNight < 0.01f) return;
        var party = C.State.PlayerParty;
        if (party == null || party.State == S.PartyState.TravelingToSettlement
            || party.State == S.PartyState.PausedInEncounter
            || C.State.Player.Activity == S.PlayerActivity.BattleMap) return;
        Vec2 ground = Ui.PartyDisplayPosition(party);
        Vector2 p = _mapView.Project(ground);
        // The clear disc covers how far the party can see.
        Vector2 r = _mapView.GroundEllipse(ground, (float)C.SightRange(party));
        // A sight ellipse under a pixel wide has nothing to clear, and dividing by its size below
        // would break the uv math.
        if (r.x < 1f || r.y < 1f) return;

        EnsureSightTexture();
        // The glow texture is a circle with a feathered rim, so the fog
        // is scaled up to put its rim at the real sight radius.
        const float rimFraction = 0.82f;
        // Example: a 100px sight radius gives a brush about 122px in radius, so the rim at 0.82 of
        // it lands on 100px.
        Rect brush = new(p.x - r.x / rimFraction, p.y - r.y / rimFraction,
            2f * r.x / rimFraction, 2f * r.y / rimFraction);
        // Only the part of the disc that falls on the visible map is drawn.
        Rect view = new(0f, 0f, Ui._mapRect.width, Ui._mapRect.height);
        // Uvs can run below 0 or above 1 when the brush is smaller than the map; clamped wrap then
        // repeats the opaque edge pixels, fogging everything outside the disc.
        float u0 = (view.xMin - brush.xMin) / brush.width, u1 = (view.xMax - brush.xMin) / brush.width;
        // V is flipped because GUI y grows downward while texture v grows upward.
        float v0 = 1f - (view.yMin - brush.yMin) / brush.height, v1 = 1f - (view.yMax - brush.yMin) / brush.height;
        Color prior = GUI.color;
        GUI.color = new Color(CampaignUi.NightShade.r, CampaignUi.NightShade.g,
            CampaignUi.NightShade.b, 0.45f * _mapNight);
        GUI.DrawTextureWithTexCoords(view, _sightTexture, new Rect(u0, v1, u1 - u0, v0 - v1));
        GUI.color = prior;
    }

    // 128px is plenty for a 2D disc; the screen's resolution only decides how many pixels
    // it covers.
    internal void EnsureSightTexture()
    {
        // Built once and kept on the host; rebuilding each frame would leak textures, since
        // HideAndDontSave ones are not cleaned up by scene loads.
        if (_sightTexture != null) return;
        const int resolution = 128;
        Ui._sightTexture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false) {
            // HideAndDontSave keeps Unity from destroying it when a screen or save reloads.
            name = "Bannerlord night sight", hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[resolution * resolution];
        // An edge pixel keeps its alpha at exactly 255, so clamped bilinear sampling at
        // the uv boundary reads a flat 255 instead of averaging against the clear border.
        byte a(float t) => t <= 0f ? (byte)0 : t >= 1f ? (byte)255 : (byte)Mathf.RoundToInt(255f * t);
        for (int y = 0; y < resolution; y++)
            for (int x = 0; x < resolution; x++) {
                // Pixel centres mapped to -1..1, so distance 1 is the inscribed circle's edge.
                float nx = (x + 0.5f) / resolution * 2f - 1f, ny = (y + 0.5f) / resolution * 2f - 1f;
                float distance = Mathf.Sqrt(nx * nx + ny * ny);
                // smoothstep thins the haze across a soft rim instead of cutting it off.
                float rim = Mathf.Clamp01((distance - 0.72f) / 0.20f);
                bool edge = x == 0 || y == 0 || x == resolution - 1 || y == resolution - 1;
                pixels[y * resolution + x] =
                    new Color32(255, 255, 255, edge ? (byte)255 : a(rim * rim * (3f - 2f * rim)));
            }
        _sightTexture.SetPixels32(pixels);
        // The second argument drops the CPU copy of the pixels after upload; the texture is never
        // written again.
        _sightTexture.Apply(false, true);
    }

    /// <summary>
    /// Sun from half daylight upward, the same midpoint where the twilight glow peaks.
    /// </summary>
    internal UiIcon ClockIcon() => Content.DayNight.Daylight(C.State.Clock.Minute) >= 0.5 ? UiIcon.Sun : UiIcon.Moon;
    internal string DayNightLine()
    {
        long minute = C.State.Clock.Minute;
        string phase = Content.DayNight.Phase(minute);
        var player = C.State.PlayerParty;
        if (player == null) return phase + ".";
        int scouting = C.RoleSkill(player, S.PartyRole.Scouts);
        string scout = C.RoleHolder(player, S.PartyRole.Scouts)?.Name ?? "your scout";
        double fraction = Content.DayNight.NightPenalty(scouting);
        string scoutNote = $"Scouting {scouting} ({scout}) cuts the night's loss of sight from "
            + Math.Round(50.0) + "% to " + Math.Round(fraction * 100.0) + "%.";
        if (phase == "Day")
            return "Day. Dusk falls at 18:00; at night your party sees less far while travelling. " + scoutNote;
        double night = Content.DayNight.SightFactor(minute, scouting);
        return phase + ": while travelling your party sees " + Math.Round(night * 100.0)
            + "% as far as by day. " + scoutNote + (phase == "Night" ? " Dawn breaks at 05:00." : "");
    }
}
