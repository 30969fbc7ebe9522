/*
 * Exposes the campaign screens (deployment, developer tools, realm diplomacy, economy,
 * encyclopedia, equipment and family) as members of CampaignUi, so callers reach every panel
 * through this one class. Most members forward their arguments unchanged to a matching panel
 * object and return its result. The one member with its own logic draws the difficulty dialog. It
 * reads the current preset and each option's selected index from the campaign, and sends every
 * click back as a campaign command whose result goes to CommandFeedback. The dialog stays open
 * while _difficultyOpen is set, and Escape or Done clears that flag.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count)
        => DeploymentFormationsPanel.DrawDeploymentFormations(battle, x, y, count);

    internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount)
        => DeploymentOrdersPanel.DrawDeploymentQueue(battle, x, y, selectedCount);

    internal float DrawFireButtons(BattleSession battle, float x, float y, List<string> groups, string applies)
        => DeploymentOrdersPanel.DrawFireButtons(battle, x, y, groups, applies);

    internal float DrawSiegeToggles(BattleSession battle, float x, float y, List<string> groups, string applies)
        => DeploymentOrdersPanel.DrawSiegeToggles(battle, x, y, groups, applies);

    internal static string AppliesTo(List<string> groups)
        => DeploymentOrdersPanel.AppliesTo(groups);

    internal bool DeveloperCampaignTools => DeveloperPanel.DeveloperCampaignTools;

    internal void OpenDeveloperTools()
        => DeveloperPanel.OpenDeveloperTools();

    internal void HandleDeveloperShortcut()
        => DeveloperPanel.HandleDeveloperShortcut();

    internal void DrawDeveloperTools(float w, float h)
        => DeveloperPanel.DrawDeveloperTools(w, h);

    /// <summary>
    /// Both Test and Field count as test tabs; any other DeveloperTab value returns false.
    /// </summary>
    internal static bool IsTestTab(DeveloperTab tab) => tab is DeveloperTab.Test or DeveloperTab.Field;

    /// <summary>
    /// Created on first access with this CampaignUi as its owner and then reused from
    /// _developerFieldPanel, so every caller works with the same panel instance and its state.
    /// </summary>
    internal DeveloperFieldPanel DeveloperFieldPanel => _developerFieldPanel ??= new DeveloperFieldPanel(this);

    internal bool DrawDeveloperFieldTab(Rect r)
        => DeveloperFieldPanel.DrawDeveloperFieldTab(r);



    internal void DevAction(Rect r, string label, string tip, System.Func<CommandResult> run, bool enabled = true)
        => DeveloperCampaignPanel.DevAction(r, label, tip, run, enabled);

    internal void DevBox(Rect r, string title)
        => DeveloperCampaignPanel.DevBox(r, title);

    /// <summary>
    /// scroll is passed by ref, so the scroll offset the list produces is written back into the
    /// caller's own variable.
    /// </summary>
    internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight, System.Action<Rect, int> drawRow, string empty)
        => DeveloperCampaignPanel.DevList(r, ref scroll, count, rowHeight, drawRow, empty);

    internal bool DevRow(Rect row, bool selected, string left, string right, string tip)
        => DeveloperCampaignPanel.DevRow(row, selected, left, right, tip);

    internal void DrawDeveloperClanTab(Rect body)
        => DeveloperCampaignPanel.DrawDeveloperClanTab(body);

    internal void DrawDeveloperPartyTab(Rect body)
        => DeveloperCampaignPanel.DrawDeveloperPartyTab(body);

    internal void DrawDeveloperWorldTab(Rect body)
        => DeveloperCampaignPanel.DrawDeveloperWorldTab(body);

    internal void UpdateDeveloperSkip()
        => DeveloperCampaignPanel.UpdateDeveloperSkip();

    internal void StopDeveloperSkip(string stopped)
        => DeveloperCampaignPanel.StopDeveloperSkip(stopped);

    internal void DrawDeveloperDiplomacyTab(Rect body)
        => DeveloperDiplomacyPanel.DrawDeveloperDiplomacyTab(body);

    internal bool DrawDeveloperSiegeTab(Rect r)
        => DeveloperSiegePanel.DrawDeveloperSiegeTab(r);

    /// <summary>
    /// Draws the difficulty dialog over a dimmed screen: preset buttons on top, then one row of
    /// choice buttons for each difficulty option.
    /// </summary>
    internal void DrawDifficulty(float w, float h)
    {
        var e = Event.current;
        // Escape is checked before anything is drawn. e.Use() marks the event consumed so later
        // GUI code in this pass does not react to the same key, and return skips drawing the
        // dialog that has just closed.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            _difficultyOpen = false;
            e.Use();
            return;
        }
        Dim(w, h);
        var r = Center(w, h, 1000, 690);
        Document(r, PaperKind.Codex);
        PanelHeading(r, "Campaign", "Difficulty",
            "Change it at any time. A preset fills in every setting below, and each can be changed after.");
        string preset = C.DifficultyPreset;
        float x = r.x + 32, iw = r.width - 64, y = r.y + 124;
        // Four preset columns share the inner width with three 12-pixel gaps. When the panel is
        // 1000 wide, iw is 936, so each button is (936 - 36) / 4 = 225 wide.
        float cw = (iw - 36) / 4f;
        for (int i = 0; i < Difficulty.Presets.Length; i++)
        {
            string name = Difficulty.Presets[i];
            var pr = new Rect(x + i * (cw + 12), y, cw, 44);
            // The preset equal to the campaign's current one is highlighted, and clicking sends
            // the preset command even when that preset is already active.
            if (Button(pr, name, true, name == preset)) CommandFeedback(C.SetDifficultyPreset(name));
            Hint(pr, Difficulty.Describe(name));
        }
        GUI.Label(new Rect(x, y + 54, iw, 26), (preset == "Custom" ? "Custom: " : preset + ": ") +
            Difficulty.Describe(preset), _small);
        y += 100;
        Divider(x, y, iw); y += VillageMarkerZoom;

        // One labelled row per setting, with every choice present at once rather than
        // a record to flip through. The effect of each choice is stated outright, so
        // what a setting changes does not have to be learned by trying it.
        foreach (var option in Difficulty.Options)
        {
            GUI.Label(new Rect(x, y + 8, 300, 28), option.Name, _label);
            Hint(new Rect(x, y, 300, 44), option.Help);
            // current is the index of the value the settings hold now, and it picks which button
            // is highlighted.
            int current = option.IndexOf(C.Settings);
            // The value buttons split what is left after the 300-pixel name column and the
            // 12-pixel gaps. With three values and iw at 936, bw = (936 - 300 - 24) / 3 = 204.
            float bw = (iw - 300 - 12 * (option.Values.Length - 1)) / option.Values.Length;
            for (int i = 0; i < option.Values.Length; i++)
            {
                var br = new Rect(x + 300 + i * (bw + 12), y, bw, 40);
                // The i != current check keeps a click on the highlighted choice from issuing a
                // command for the value that is already set.
                if (Button(br, option.Labels[i], true, i == current) && i != current) CommandFeedback(C.SetDifficultyOption(option.Id, i));
                Hint(br, option.Help);
            }
            y += 56;
        }

        PanelFooter(r);
        // Done closes the dialog the same way Escape does, by clearing _difficultyOpen.
        if (IconButton(new Rect(r.xMax - 224, r.yMax - 64, 200, 44), UiIcon.Back, "Done",
                "Back to the Escape menu (Escape).")) _difficultyOpen = false;
    }

    internal void ResetRealmDiplomacyView()
        => DiplomacyPanel.ResetRealmDiplomacyView();

    internal void SelectRealmTab(int tab)
        => DiplomacyPanel.SelectRealmTab(tab);

    internal bool DismissRealmConfirmation()
        => DiplomacyPanel.DismissRealmConfirmation();

    internal void BeginRealmAction(RealmAction action, string target)
        => DiplomacyPanel.BeginRealmAction(action, target);

    internal void DrawRealmFounding(Rect r)
        => DiplomacyPanel.DrawRealmFounding(r);

    internal void DrawRealmDiplomacy(Rect r)
        => DiplomacyPanel.DrawRealmDiplomacy(r);

    internal void DrawRealmActionConfirmation(Rect r)
        => DiplomacyPanel.DrawRealmActionConfirmation(r);

    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon, string text, string tooltip)
        => DiplomacyPanel.RealmConfirmationFact(r, y, icon, text, tooltip);

    internal void ResetEconomyView()
        => EconomyPanel.ResetEconomyView();

    internal void OpenEconomy(int tab = 0)
        => EconomyPanel.OpenEconomy(tab);

    internal void DrawEconomy(float w, float h)
        => EconomyPanel.DrawEconomy(w, h);



    internal static UiIcon EconomyGoodIcon(string goodId)
        => EconomyPanel.EconomyGoodIcon(goodId);

    internal static string EconomyDate(long minute)
        => EconomyPanel.EconomyDate(minute);

    internal static string EconomySigned(long value)
        => EconomyPanel.EconomySigned(value);

    internal void EconomyEmpty(float width, UiIcon icon, string text)
        => EconomyPanel.EconomyEmpty(width, icon, text);



    internal void DisposeEncyclopediaPreview()
        => EncyclopediaPanel.DisposeEncyclopediaPreview();

    internal void ResetEncyclopediaView()
        => EncyclopediaPanel.ResetEncyclopediaView();

    internal void ResetEncyclopediaHistory()
        => EncyclopediaPanel.ResetEncyclopediaHistory();

    internal void OpenEncyclopedia(string link = null)
        => EncyclopediaPanel.OpenEncyclopedia(link);

    internal bool EncyclopediaTyping => EncyclopediaPanel.EncyclopediaTyping;

    internal void DrawEncyclopedia(float w, float h)
        => EncyclopediaPanel.DrawEncyclopedia(w, h);



    internal void ResetEquipmentView()
        => EquipmentPanel.ResetEquipmentView();

    internal void OpenEquipmentShop()
        => EquipmentPanel.OpenEquipmentShop();

    internal bool DrawCharacterTabs(Rect r, Hero hero)
        => EquipmentPanel.DrawCharacterTabs(r, hero);

    internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment)
        => EquipmentPanel.DrawCharacterGearProfile(r, hero, recruitment);

    internal bool SuccessionOpen => FamilyPanel.SuccessionOpen;
    internal bool PlayerSexPromptOpen => FamilyPanel.PlayerSexPromptOpen;

    internal void OpenFamily(FamilyOrigin origin = FamilyOrigin.Map)
        => FamilyPanel.OpenFamily(origin);

}
