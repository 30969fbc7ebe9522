/*
 * Forwards the map lighting update, night-sight drawing, clock icon and day-night text to
 * DayNightPanel.
 */
namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    internal void UpdateMapLighting() => DayNightPanel.UpdateMapLighting();
    internal void DrawNightSight() => DayNightPanel.DrawNightSight();
    internal UiIcon ClockIcon() => DayNightPanel.ClockIcon();
    internal string DayNightLine() => DayNightPanel.DayNightLine();
}
