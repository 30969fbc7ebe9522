/*
 * Draws the deployment formation toolbar in immediate-mode GUI: a row of formation buttons, then a
 * frontage stepper and a spacing stepper. Every control reads its current state from the
 * BattleSession and sends clicks straight back to it. The x position moves along the row as each
 * group is drawn, and the right edge is returned so the caller can place the next group after it.
 * The formation, name, hint and icon arrays come from CampaignUi and are indexed in parallel, so
 * each must have at least as many entries as DeploymentFormations.
 */
using System;
using Audio = TabsBannerlord.Core.Audio;
using Battle = TabsBannerlord.Core.Battle;
using C = TabsBannerlord.Core.Campaign;
using Content = TabsBannerlord.Core.Content;
using Math = System.Math;
using S = TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using Placement = Landfall.TABS.UnitPlacement;
using TabsCamera = Landfall.TABS.SandboxPlacementCamera;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin;

internal sealed class DeploymentFormationsPanel
{
    private readonly CampaignUi Ui;
    internal DeploymentFormationsPanel(CampaignUi host) { Ui = host; }
    private static string[] DeploymentFormationHints => CampaignUi.DeploymentFormationHints;
    private static UiIcon[] DeploymentFormationIcons => CampaignUi.DeploymentFormationIcons;
    private static string[] DeploymentFormationNames => CampaignUi.DeploymentFormationNames;
    private static Battle.DeploymentFormation[] DeploymentFormations => CampaignUi.DeploymentFormations;

    private GUIStyle _accentButton => Ui._accentButton;
    private GUIStyle _button => Ui._button;
    private GUIStyle _mapLabel => Ui._mapLabel;
    /// <summary>
    /// count is the number of selected troops, and when it is zero every button is disabled. Each
    /// button is 34 wide on a 36 stride, so five formations would move x on by 5 * 36 + 8 = 188
    /// before the steppers start.
    /// </summary>
    internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count)
    {
        for (int i = 0; i < DeploymentFormations.Length; i++) {
            var formation = DeploymentFormations[i];
            string formationTip = DeploymentFormationNames[i] + "\n" + DeploymentFormationHints[i] +
                "\nSelected troops only. If it won't fit, the whole layout shifts inward.";
            if (Ui.IconButton(new Rect(x + i * 36, y, 34, 30), DeploymentFormationIcons[i], "", formationTip,
                count > 0, count > 0 && battle.CurrentDeploymentFormation == formation))
                battle.ApplyDeploymentFormation(formation);
        }
        x += DeploymentFormations.Length * 36 + 8;

        // Frontage changes need at least two troops and a formation that allows its width to
        // change. Otherwise the label shows "— wide" and both buttons stay disabled.
        bool canReshape = count > 1 && battle.DeploymentFormationCanChangeWidth;
        int width = battle.DeploymentFormationColumns;
        string shapeTip = "Frontage: soldiers per rank. " + (battle.DeploymentFormationCanChangeWidth
            ? "A narrower frontage creates more ranks." : "Use spacing to resize a circle, square or wedge.");
        if (Ui.IconButton(new Rect(x, y, 28, 30), UiIcon.Minus, "", "Narrower frontage. " + shapeTip,
            canReshape && width > 1, false))
            battle.ChangeDeploymentFormationWidth(-1);
        GUI.Label(new Rect(x + 30, y + 3, 60, 24),
            new GUIContent(count == 0 || !canReshape ? "— wide" : width + " wide", shapeTip), _mapLabel);
        // Frontage can grow only up to the troop count. With 6 troops selected, the plus button is
        // disabled once the width reaches 6.
        if (Ui.IconButton(new Rect(x + 92, y, 28, 30), UiIcon.Plus, "", "Wider frontage. " + shapeTip,
            canReshape && width < count, false))
            battle.ChangeDeploymentFormationWidth(1);

        x += 130;
        // Spacing is a ratio against the formation's default, so 1.0 is shown as "gap 100%". It
        // moves in steps of 0.15. Minus is enabled while the value is above 0.7501 and plus while
        // it is below 1.9999, and the small margins keep values reached by repeated floating-point
        // steps from tipping over a bound.
        double spacing = battle.DeploymentFormationSpacing;
        if (Ui.IconButton(new Rect(x, y, 28, 30), UiIcon.Minus, "",
            "Tighter. Everyone still gets room to stand.", count > 1 && spacing > 0.7501, false))
            battle.AdjustDeploymentFormationSpacing(-0.15);
        GUI.Label(new Rect(x + 30, y + 3, 60, 24), new GUIContent(count == 0 ? "gap —" : "gap " + (spacing * 100.0).ToString("0") + "%", "Spacing against this formation's default. Big troops always get the room they need."), _mapLabel);
        if (Ui.IconButton(new Rect(x + 92, y, 28, 30), UiIcon.Plus, "",
            "Looser spacing. Spacing against this formation's default. Big troops always get the room they need.", count > 1 && spacing < 1.9999, false))
            battle.AdjustDeploymentFormationSpacing(0.15);
        // The spacing group ends at the plus button's right edge: x + 92 + 28.
        return x + 120;
    }
    /// <summary>
    /// Draws a button with a caption under the icon. GUI.enabled is saved first, so DenyIfPressed
    /// sees both the outer enabled state and the requested one. The shared _mapLabel text colour is
    /// swapped to Ink when the button is selected and to Paper when it is not, then put back, so
    /// other labels drawn with that style keep their colour. GUI.enabled is also restored, so later
    /// controls are not left disabled.
    /// </summary>
    internal bool DeploymentFormationButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled, bool selected)
    {
        bool was = GUI.enabled;
        Ui.DenyIfPressed(r, was, enabled);
        GUI.enabled = was && enabled;
        bool clicked = GUI.Button(r, new GUIContent("", tooltip), selected ? _accentButton : _button);
        if (clicked) Ui.PlayUi(Audio.UiSound.Deny);
        Color body = selected ? Ui.Ink : Ui.Paper;
        Ui.Icon(new Rect(r.center.x - 11, r.y + 4f, 22, 22), icon, body);
        Color prior = _mapLabel.normal.textColor;
        _mapLabel.normal.textColor = body;
        GUI.Label(new Rect(r.x + 2, r.y + 28, r.width - 4, 17), text, _mapLabel);
        _mapLabel.normal.textColor = prior;
        GUI.enabled = was;
        Ui.Hint(r, tooltip);
        return clicked;
    }
}
