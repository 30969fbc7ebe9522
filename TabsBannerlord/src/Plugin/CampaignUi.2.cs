/*
 * Most members of this part of CampaignUi forward a call to one per-area panel object, such as the
 * anvil, battle orders, character creation, council, crime, day/night or developer panels, so
 * callers use one surface while each panel keeps its own drawing and state. The culture screen is
 * built here instead. OpenCulture resets the screen's fields and reads the custom faction list,
 * DrawCultureStrip on the town screen offers the button that opens it, and DrawCulturePanel draws
 * it on each GUI pass until CloseCulture clears _cultureOpen. DrawCulturePanel relies on
 * OpenCulture having filled _cultureFactions first. Taking up a culture needs two clicks: the
 * first stores the culture id in _cultureConfirm, and the second clears it and hands
 * C.ChangePlayerCulture's result to CommandFeedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TabsBannerlord.Plugin;

// The campaign GUI.
internal sealed partial class CampaignUi
{
    /// <summary>
    /// Only reads the anvil panel's flag; the open/closed state lives in AnvilPanel, not in this
    /// class.
    /// </summary>
    internal bool AnvilOpen => AnvilPanel.AnvilOpen;

    internal void CancelAnvil()
    {
        AnvilPanel.CancelAnvil();
    }

    internal void OpenAnvil(Hero smith, CraftingOrderState order, string title, ForgingSetup setup)
    {
        AnvilPanel.OpenAnvil(smith, order, title, setup);
    }

    internal void DrawAnvil(Rect r)
    {
        AnvilPanel.DrawAnvil(r);
    }

    internal bool DeploymentPointerOverUi()
    {
        return BattleDeploymentPanel.DeploymentPointerOverUi();
    }

    internal void DrawBattleDeployment(BattleSession battle, float w, float h)
    {
        BattleDeploymentPanel.DrawBattleDeployment(battle, w, h);
    }

    /// <summary>
    /// Static, unlike its neighbours, so it can be called without a CampaignUi instance; the battle
    /// and height pass straight through.
    /// </summary>
    internal static Rect BattleOrdersRect(BattleSession b, float h)
    {
        return BattleOrdersPanel.BattleOrdersRect(b, h);
    }
    internal bool BattlePointerOverUi()
    {
        return BattleOrdersPanel.BattlePointerOverUi();
    }
    internal float FeedLineHeight(string line)
    {
        return BattleOrdersPanel.FeedLineHeight(line);
    }
    internal Rect BattleFeedRect(BattleSession battle, float w, float h)
    {
        return BattleOrdersPanel.BattleFeedRect(battle, w, h);
    }

    internal void DrawBattleOrders(BattleSession b, float w, float h)
    {
        BattleOrdersPanel.DrawBattleOrders(b, w, h);
    }

    internal void DrawBattleOrderFeedback(BattleSession b, float h)
    {
        BattleOrdersPanel.DrawBattleOrderFeedback(b, h);
    }

    internal string PerfOverlayText()
    {
        return BattleOrdersPanel.PerfOverlayText();
    }
    internal Rect PerfOverlayRect(float w, string text)
    {
        return BattleOrdersPanel.PerfOverlayRect(w, text);
    }

    internal void DrawPerfOverlay(float w, string text)
    {
        BattleOrdersPanel.DrawPerfOverlay(w, text);
    }

    internal void ResetCaravanView()
    {
        CaravansPanel.ResetCaravanView();
    }

    internal void DrawEconomyCaravans(Rect r)
    {
        CaravansPanel.DrawEconomyCaravans(r);
    }

    /// <summary>
    /// An omitted emblemColor reaches the panel as an empty string; this wrapper does not pick a
    /// colour itself.
    /// </summary>
    internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor = "")
    {
        CharacterBannerPanel.DrawCreationBanner(r, color, symbol, emblemColor);
    }

    /// <summary>
    /// Alpha defaults to fully opaque (1f) when callers omit it; any other value is passed through
    /// unchanged.
    /// </summary>
    internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor = "",
        float alpha = 1f)
    {
        CharacterBannerPanel.DrawClanBanner(r, color, symbol, emblemColor, alpha);
    }

    internal string DrawColourBars(Rect r, int slot, string hex, Color shown)
    {
        return CharacterBannerPanel.DrawColourBars(r, slot, hex, shown);
    }

    internal static string CreationEmblemName(string symbol)
    {
        return CharacterBannerPanel.CreationEmblemName(symbol);
    }

    internal void DrawCreationEmblem(Rect r, string symbol, Color color)
    {
        CharacterBannerPanel.DrawCreationEmblem(r, symbol, color);
    }

    internal List<ScenarioDef> CreationScenarios()
    {
        return CharacterCreationPanel.CreationScenarios();
    }

    /// <summary>
    /// A null scenario is passed on as it is, and a null result from the panel comes back to the
    /// caller unchanged.
    /// </summary>
    internal PlayerStartDef? CreationStart(ScenarioDef? scenario)
    {
        return CharacterCreationPanel.CreationStart(scenario);
    }

    internal void OpenNewCharacterCreator()
    {
        CharacterCreationPanel.OpenNewCharacterCreator();
    }

    internal void DisposeCreationPreview()
    {
        CharacterCreationPanel.DisposeCreationPreview();
    }

    // ---- New Game -------------------------------------------------------------------------

    internal void DrawNewGame(float w, float h)
    {
        CharacterCreationPanel.DrawNewGame(w, h);
    }

    internal void DrawCreationFigure(Rect view, bool buttons)
    {
        CharacterCreationPanel.DrawCreationFigure(view, buttons);
    }

    internal void DrawFocusPips(Rect r, int fromStages, int fromHand)
    {
        CharacterCreationPanel.DrawFocusPips(r, fromStages, fromHand);
    }

    internal static UiIcon CreationUnitIcon(UnitDef unit)
    {
        return CharacterCreationPanel.CreationUnitIcon(unit);
    }

    internal void ClearHeroRetrainingReview()
    {
        CharacterDevelopmentPanel.ClearHeroRetrainingReview();
    }

    internal bool DismissHeroRetrainingReview()
    {
        return CharacterDevelopmentPanel.DismissHeroRetrainingReview();
    }

    internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment)
    {
        CharacterDevelopmentPanel.DrawCharacterSkills(hero, contentWidth, recruitment);
    }

    internal float CharacterSkillsHeight()
    {
        return CharacterDevelopmentPanel.CharacterSkillsHeight();
    }

    internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment)
    {
        CharacterDevelopmentPanel.DrawHeroRetraining(hero, contentWidth, y, recruitment);
    }

    internal void ResetCharacterView()
    {
        CharactersPanel.ResetCharacterView();
    }

    internal void OpenCharacters(bool recruitment = false)
    {
        CharactersPanel.OpenCharacters(recruitment);
    }

    internal void DrawCharacters(float w, float h)
    {
        CharactersPanel.DrawCharacters(w, h);
    }

    internal void PerkWaitingMark(Rect r, string tooltip)
    {
        CharactersPanel.PerkWaitingMark(r, tooltip);
    }

    internal static string PerkWaitingTip(Hero hero)
    {
        return CharactersPanel.PerkWaitingTip(hero);
    }

    internal static UiIcon CharacterSkillIcon(string skill)
    {
        return CharactersPanel.CharacterSkillIcon(skill);
    }

    internal static string CharacterSkillName(string skill)
    {
        return CharactersPanel.CharacterSkillName(skill);
    }

    internal static string CharacterSkillEffect(string skill)
    {
        return CharactersPanel.CharacterSkillEffect(skill);
    }

    internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown)
    {
        return ClanAllegiancePanel.ClanAllegianceTooltip(clan, defectionReason, cooldown);
    }

    internal string ClanAllegianceSnapshot(string clanId)
    {
        return ClanAllegiancePanel.ClanAllegianceSnapshot(clanId);
    }

    internal void DrawClanAllegianceAction(Rect r, Clan clan)
    {
        ClanAllegiancePanel.DrawClanAllegianceAction(r, clan);
    }

    internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId)
    {
        ClanAllegiancePanel.DrawClanExpulsionConsequence(r, y, clanId);
    }

    internal void DrawClanAllegianceConfirmation(Rect r)
    {
        ClanAllegiancePanel.DrawClanAllegianceConfirmation(r);
    }

    internal void ResetClanArmyView()
    {
        ClanArmyPanel.ResetClanArmyView();
    }

    internal void OpenClanArmy()
    {
        ClanArmyPanel.OpenClanArmy();
    }

    internal void DrawClanArmy(Rect r)
    {
        ClanArmyPanel.DrawClanArmy(r);
    }

    internal bool ConversationOpen => ConversationPanel.ConversationOpen;

    internal bool OpenConversation(string heroId)
    {
        return ConversationPanel.OpenConversation(heroId);
    }

    internal void OpenTownConversation(string role, int person)
    {
        ConversationPanel.OpenTownConversation(role, person);
    }

    internal void EndConversation()
    {
        ConversationPanel.EndConversation();
    }

    internal void DisposeTalkPreview()
    {
        ConversationPanel.DisposeTalkPreview();
    }

    internal void DrawConversation(float w, float h, bool inPerson)
    {
        ConversationPanel.DrawConversation(w, h, inPerson);
    }

    internal void ResetCouncilView()
    {
        CouncilPanel.ResetCouncilView();
    }

    internal void ClearCouncilAction()
    {
        CouncilPanel.ClearCouncilAction();
    }

    internal bool DismissCouncilConfirmation()
    {
        return CouncilPanel.DismissCouncilConfirmation();
    }

    internal void DrawCouncil(Rect r)
    {
        CouncilPanel.DrawCouncil(r);
    }

    internal string CouncilDecisionSnapshot(KingdomDecision decision)
    {
        return CouncilPanel.CouncilDecisionSnapshot(decision);
    }

    internal string CouncilTimeLeft(KingdomDecision decision)
    {
        return CouncilPanel.CouncilTimeLeft(decision);
    }

    internal void BeginCouncilAction(CouncilAction action, string target)
    {
        CouncilPanel.BeginCouncilAction(action, target);
    }

    internal bool CouncilDiplomacyDecision(KingdomDecision decision)
    {
        return CouncilDiplomacyPanel.CouncilDiplomacyDecision(decision);
    }

    internal UiIcon CouncilDecisionIcon(KingdomDecision decision)
    {
        return CouncilDiplomacyPanel.CouncilDecisionIcon(decision);
    }

    internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment)
    {
        return CouncilDiplomacyPanel.CouncilDiplomacySnapshot(kingdomId, targetId, payment);
    }

    internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision)
    {
        return CouncilDiplomacyPanel.CouncilDiplomacyConsequenceTooltip(decision);
    }

    internal void DrawCouncilDiplomacy(Rect r, string kingdomId)
    {
        CouncilDiplomacyPanel.DrawCouncilDiplomacy(r, kingdomId);
    }

    internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision)
    {
        CouncilDiplomacyPanel.DrawCouncilDiplomacyConfirmation(r, decision);
    }

    internal static int CreationStageCount => CreationLifePanel.CreationStageCount;

    internal static string CreationStageName(int index)
    {
        return CreationLifePanel.CreationStageName(index);
    }

    internal void ResetCreationLife()
    {
        CreationLifePanel.ResetCreationLife();
    }

    /// <summary>
    /// The nullable result is the creation-life panel's own value; this wrapper neither copies it
    /// nor replaces null.
    /// </summary>
    internal SortedDictionary<string, int>? CreationPlacedFocus()
    {
        return CreationLifePanel.CreationPlacedFocus();
    }

    internal SortedDictionary<string, int> CreationStageFocus()
    {
        return CreationLifePanel.CreationStageFocus();
    }

    internal SortedDictionary<string, int> CreationSkills()
    {
        return CreationLifePanel.CreationSkills();
    }

    internal static string CreationBonuses(CharacterChoiceDef choice)
    {
        return CreationLifePanel.CreationBonuses(choice);
    }

    internal void DrawCreationLife(Rect r)
    {
        CreationLifePanel.DrawCreationLife(r);
    }

    internal void ResetCreationLooks()
    {
        CreationLooksPanel.ResetCreationLooks();
    }

    internal double CreationSize()
    {
        return CreationLooksPanel.CreationSize();
    }

    internal HeroEquipmentState CreationLooksForOptions()
    {
        return CreationLooksPanel.CreationLooksForOptions();
    }

    internal void DrawCreationLooks(Rect r)
    {
        CreationLooksPanel.DrawCreationLooks(r);
    }

    /// <summary>
    /// Created on first access with ??= and bound to this CampaignUi; every later access returns
    /// that same instance, so realm choices made on it persist between frames.
    /// </summary>
    internal CreationRealmsPanel CreationRealmsPanel => _creationRealmsPanel ??= new CreationRealmsPanel(this);

    internal void DrawCreationRealms(Rect left, Rect side)
    {
        CreationRealmsPanel.DrawCreationRealms(left, side);
    }

    internal void RefreshCreationFactions()
    {
        CreationRealmsPanel.RefreshCreationFactions();
    }

    /// <summary>
    /// The wrappers from here to AddCreationRealms call the realms panel under shorter names
    /// (RealmIds, Plan, CultureAllowed, AddToOptions); callers see the Creation-prefixed names
    /// only.
    /// </summary>
    internal List<string> CreationRealmIds()
    {
        return CreationRealmsPanel.RealmIds();
    }

    internal RealmPlan CreationRealmPlan()
    {
        return CreationRealmsPanel.Plan();
    }

    internal bool CreationCultureAllowed(string cultureId)
    {
        return CreationRealmsPanel.CultureAllowed(cultureId);
    }

    internal void AddCreationRealms(NewCampaignOptions options)
    {
        CreationRealmsPanel.AddToOptions(options);
    }

    internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios,
        ScenarioDef? scenario, PlayerStartDef? start)
    {
        CreationStartPanel.DrawCreationStartPage(left, side, scenarios, scenario, start);
    }

    internal void Announce(string text)
    {
        CrimePanel.Announce(text);
    }

    internal bool CrimeGateOpen => CrimePanel.CrimeGateOpen;

    internal void DrawCrimeGate(float w, float h)
    {
        CrimePanel.DrawCrimeGate(w, h);
    }

    internal void DrawSettlementUnderworld(Rect body, Settlement s)
    {
        CrimePanel.DrawSettlementUnderworld(body, s);
    }

    internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon)
    {
        CrimePanel.DrawExecuteButton(r, heroId, inDungeon);
    }

    internal void DrawExecutionHud(BattleSession b, float w, float h)
    {
        CrimePanel.DrawExecutionHud(b, w, h);
    }

    internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h)
    {
        CrimePanel.DrawCrimeMissionHud(b, bar, w, h);
    }


    // ---- Culture: how your clan's people got that way --------------------------------------

    // Open the screen, and read the custom faction list once (or why it cannot be read).
    internal void OpenCulture()
    {
        // Every opening starts clean: scroll at the top, no pending confirmation and no leftover
        // feedback, so a half-finished two-click change from an earlier visit cannot carry over.
        _cultureOpen = true;
        _cultureScroll = Vector2.zero;
        _cultureConfirm = "";
        _panelFeedback = "";
        _panelFeedbackUntil = 0;
        // If Read throws, an empty list and the exception message are stored instead, so
        // DrawCulturePanel can still run and show the message in its nothing-to-offer line.
        try { _cultureFactions = FactionCatalogue.Read(out _cultureFactionProblem); }
        catch (Exception e) { _cultureFactions = new List<Core.Content.CustomFactionDef>(); _cultureFactionProblem = e.Message; }
    }

    /// <summary>
    /// Leaves _cultureFactions and the scroll position as they are; they only matter again after
    /// OpenCulture, which resets the scroll and reads the list again.
    /// </summary>
    internal void CloseCulture()
    {
        _cultureOpen = false;
        // Clearing the pending id means a first click made before closing never counts as the
        // confirming click later.
        _cultureConfirm = "";
    }

    // The town screen's strip: what the people here are, and the button to the screen.
    internal void DrawCultureStrip(Rect r, Settlement s)
    {
        // Draws the strip background first so the icon, label and button below sit on top of it.
        Surface(r);
        string clan = C.CultureName(C.State.PlayerClan?.CultureId);
        Icon(new Rect(r.x + VillageMarkerZoom, r.y + PartyFigureForget, 26f, 26f), UiIcon.Flag, Brass);
        string line1 = "Its people: " + C.SettlementCultureText(s) + ".   Your clan: " + clan + ".";
        // The tooltip text is assembled from the fixed figures 25 and 60; it does not read them
        // from campaign state.
        string tip = "A town or castle you hold slowly takes on your clan's culture, up to "
                     + Math.Round(25d) + "% over about "
                     + 60 + " days, and that share of its new recruits are "
                     + "your culture's troops. Lose it and what it took on fades away.";
        // The label's width leaves about 280 pixels on the right for the Culture button, which
        // starts 214 pixels from the strip's right edge.
        GUI.Label(new Rect(r.x + 50f, r.y + 6f, r.width - 280f, 34f), new GUIContent(line1, tip), _label);
        // When IconButton returns true the full culture screen opens; OpenCulture also reloads the
        // custom faction list at that point.
        if (IconButton(new Rect(r.xMax - 214f, r.y + 3f, 206f, 40f), UiIcon.Flag, "Culture",
                "Take up another culture for your clan (in any town), or bring a culture into this campaign.",
                true))
        {
            OpenCulture();
        }
    }

    // The whole culture panel.
    internal void DrawCulturePanel(float w, float h)
    {
        // Without a campaign or a player clan there is nothing to show, so the open flag is
        // cleared and nothing is drawn; the screen stays closed until OpenCulture runs again.
        if (C == null || C.State.PlayerClan == null) { _cultureOpen = false; return; }
        Dim(w, h);
        Rect box = Center(w, h, 1000f, 720f);
        // The charter is tinted with the clan culture's colour, or grey #888888 when the lookup
        // yields no culture or no colour.
        Document(box, PaperKind.Charter,
            CachedHex(C.Content.Cultures.Get(C.State.PlayerClan.CultureId ?? "")?.Color ?? "#888888"));
        Clan self = C.State.PlayerClan;
        long price = C.CultureChangeCost();
        PanelHeading(box, "Culture", "Your clan is " + C.CultureName(self.CultureId),
            "Take up another culture for " + price.ToString("N0") + " denars in any town. "
            + "Your towns and castles slowly become up to a quarter of it.");

        // Custom factions whose derived culture id is already in the campaign are dropped, so a
        // faction brought in once is not offered again. The comparison is ordinal, which makes it
        // case-sensitive.
        List<string> campaign = C.CampaignCultureIds();
        List<string> builtIn = C.AddableBuiltInCultures();
        HashSet<string> have = new(campaign, StringComparer.Ordinal);
        List<Core.Content.CustomFactionDef> custom = _cultureFactions!
            .Where(f => !have.Contains(Core.Content.CustomFactions.CultureId(f))).ToList();

        // Each row takes 56 pixels: 48 for the row itself (rowH - 8) and 8 of gap below it.
        const float rowH = 56f;
        float contentW = 928f;
        // The scroll content height covers both sections. Math.Max(1, …) keeps one row for the
        // empty-offer message. With 3 campaign cultures, 1 built-in and 0 custom it comes to 30 +
        // 168 + 60 + 56 + 40 = 354.
        float total = 30f + (campaign.Count * rowH) + 60f
                      + (Math.Max(1, builtIn.Count + custom.Count) * rowH) + 40f;
        // The viewport skips 132 pixels at the top for the heading and 120 at the bottom for the
        // feedback line and footer. In a 720-pixel box that leaves 468 pixels.
        Rect viewport = new(box.x + 24f, box.y + 132f, 952f, box.height - 132f - 120f);
        // The content height is never smaller than the viewport, so short lists fill the area
        // instead of making a smaller scroll region.
        _cultureScroll = GUI.BeginScrollView(viewport, _cultureScroll,
            new Rect(0f, 0f, contentW, Math.Max(viewport.height, total)));

        float y = 0f;
        SectionLabel(new Rect(0f, y, contentW, 22f), "CULTURES IN THIS CAMPAIGN");
        y += 30f;
        foreach (string id in campaign)
        {
            Core.Content.CultureDef? def = C.Content.Cultures.Get(id);
            // Only towns and castles count toward a culture's holdings; villages and any other
            // settlement type are left out of the note.
            int towns = C.State.Settlements.Count(s => s.CultureId == id
                                                       && (s.Type == SettlementType.Town
                                                           || s.Type == SettlementType.Castle));
            // Your own culture is labelled first. Otherwise a culture with holdings shows its
            // count, and one with none is marked as brought in. For example, towns = 1 gives "1
            // town or castle" and towns = 4 gives "4 towns and castles".
            string note = id == self.CultureId ? "Your clan's culture"
                          : towns > 0 ? (towns + (towns == 1 ? " town or castle" : " towns and castles"))
                          : "Brought in: no towns or lords of its own";
            CultureRow(new Rect(0f, y, contentW, rowH - 8f), def, note);
            string reason = C.CultureChangeReason(id);
            // A row asks for confirmation only while it is the pending id and has no blocking
            // reason. If a reason appears after the first click, the button goes back to its plain
            // label.
            bool ask = _cultureConfirm == id && reason.Length == 0;
            string after = id == self.CultureId ? "Yours"
                           : ask ? "Pay " + price.ToString("N0") : "Take it up";
            // A non-empty reason always wins as the tooltip, so the player sees why the button is
            // disabled instead of the price text.
            string tip = reason.Length > 0 ? reason
                         : ask ? "Click again to pay " + price.ToString("N0")
                                 + " denars and become " + (def?.Name) + "."
                         : "Make your clan " + (def?.Name) + " for "
                           + price.ToString("N0") + " denars. The troops you have stay; your "
                           + "fiefs start taking on the new culture.";
            // The button is enabled only when CultureChangeReason returns an empty string. Your
            // own culture's row shows a check mark and "Yours".
            if (IconButton(new Rect(contentW - 214f, y + 4f, 206f, 40f),
                    id == self.CultureId ? UiIcon.Check : UiIcon.Flag, after, tip, reason.Length == 0, ask))
            {
                // The first click only records this id, which also moves a pending confirmation
                // away from any other row. Nothing is paid or changed until the same row is
                // clicked again.
                if (!ask)
                {
                    _cultureConfirm = id;
                }
                else
                {
                    // The pending id is cleared before the change runs, so a further click starts
                    // a new two-click cycle whatever the result.
                    _cultureConfirm = "";
                    CommandFeedback(C.ChangePlayerCulture(id));
                }
            }
            y += rowH;
        }

        // The gap before the second section and the 24 and 30 steps after it are separate from the
        // fixed 60 in the total height.
        y += VillageMarkerZoom;
        SectionLabel(new Rect(0f, y, contentW, 22f), "BRING A CULTURE INTO THIS CAMPAIGN");
        y += 24f;
        GUI.Label(new Rect(0f, y, contentW, 22f),
            "Free, and it stays for the rest of the campaign. It gets no towns or lords, but your "
            + "clan can take it up and spread it to your fiefs.", _small);
        y += 30f;
        // With nothing to offer, the message shows the faction-reading problem when there is one,
        // otherwise the stock explanation. The one row it takes matches the Math.Max(1, …) in the
        // total height.
        if (builtIn.Count + custom.Count == 0)
        {
            GUI.Label(new Rect(0f, y + 8f, contentW, 40f),
                "Every realm's culture is already here" + (_cultureFactionProblem.Length > 0
                    ? ". " + _cultureFactionProblem
                    : ", and TABS has no custom factions to offer (make one in TABS's faction "
                      + "creator, or install a mod that adds one)."), _muted);
            y += rowH;
        }
        // Built-in cultures carry no reason check here: their button is always enabled, and any
        // refusal comes back through CommandFeedback.
        foreach (string id in builtIn)
        {
            Core.Content.CultureDef? def = C.Content.Cultures.Get(id);
            CultureRow(new Rect(0f, y, contentW, rowH - 8f), def, "A realm left out when this campaign began");
            if (IconButton(new Rect(contentW - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in",
                    "Bring the " + (def?.Name) + " culture into this campaign.", true))
            {
                CommandFeedback(C.AddBuiltInCulture(id));
            }
            y += rowH;
        }
        // Custom factions have no CultureDef in content yet, so a temporary one with only their
        // name and colour is built to draw the row. Any source other than "creator" is labelled as
        // coming from a mod.
        foreach (Core.Content.CustomFactionDef f in custom)
        {
            string reason = C.AddCustomCultureReason(f);
            CultureRow(new Rect(0f, y, contentW, rowH - 8f),
                new Core.Content.CultureDef { Name = f.Name, Color = f.Color },
                (f.Source == "creator" ? "From TABS's faction creator" : "From a mod")
                + " · " + f.Units.Count + (f.Units.Count == 1 ? " unit" : " units"));
            // The button is enabled only when AddCustomCultureReason returns an empty string;
            // otherwise that reason becomes its tooltip.
            if (IconButton(new Rect(contentW - 214f, y + 4f, 206f, 40f), UiIcon.Plus, "Bring in",
                    reason.Length > 0 ? reason
                        : "Bring " + f.Name + " into this campaign as a culture, its units as its troops.",
                    reason.Length == 0))
            {
                CommandFeedback(C.AddCustomCulture(f));
            }
            y += rowH;
        }

        // Closes the scroll view opened above; the feedback line, footer and buttons after it are
        // drawn in box coordinates, outside the scrolled area.
        GUI.EndScrollView();
        PanelFeedback(new Rect(box.x + 24f, box.yMax - 110f, 952f, 36f));
        PanelFooter(box);
        if (IconButton(new Rect(box.x + 24f, box.yMax - 64f, 190f, 44f), UiIcon.Back, "Close",
                "Close. [Escape]", true))
        {
            CloseCulture();
        }
        // The treasury figure is read from the clan on every frame, so it updates right after a
        // paid culture change.
        IconValue(new Rect(box.xMax - 300f, box.yMax - 58f, 276f, 30f), UiIcon.Gold,
            self.Gold.ToString("N0"), "Your clan treasury");
    }

    /// <summary>
    /// Draws one culture row: an 8-pixel colour swatch on the left, then the name and a note. A
    /// missing definition shows "?" with grey, and the text stops 280 pixels short of the right
    /// edge to leave room for the row's button.
    /// </summary>
    private void CultureRow(Rect r, Core.Content.CultureDef? def, string note)
    {
        Surface(r);
        Rect swatch = new(r.x + 12f, r.y + 10f, 8f, r.height - 20f);
        Fill(swatch, CachedHex(def?.Color ?? "#888888"));
        GUI.Label(new Rect(r.x + 34f, r.y + 2f, r.width - 280f, 26f), def?.Name ?? "?", _label);
        GUI.Label(new Rect(r.x + 34f, r.y + 24f, r.width - 280f, 22f), note, _small);
    }

    internal void UpdateMapLighting()
    {
        DayNightPanel.UpdateMapLighting();
    }

    internal void DrawNightSight()
    {
        DayNightPanel.DrawNightSight();
    }

    internal UiIcon ClockIcon()
    {
        return DayNightPanel.ClockIcon();
    }

    internal string DayNightLine()
    {
        return DayNightPanel.DayNightLine();
    }

    internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count)
    {
        return DeploymentFormationsPanel.DrawDeploymentFormations(battle, x, y, count);
    }

    internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount)
    {
        return DeploymentOrdersPanel.DrawDeploymentQueue(battle, x, y, selectedCount);
    }

    internal float DrawFireButtons(BattleSession battle, float x, float y, List<string> groups, string applies)
    {
        return DeploymentOrdersPanel.DrawFireButtons(battle, x, y, groups, applies);
    }

    internal float DrawSiegeToggles(BattleSession battle, float x, float y, List<string> groups, string applies)
    {
        return DeploymentOrdersPanel.DrawSiegeToggles(battle, x, y, groups, applies);
    }

    internal static string AppliesTo(List<string> groups)
    {
        return DeploymentOrdersPanel.AppliesTo(groups);
    }

    internal bool DeveloperCampaignTools => DeveloperPanel.DeveloperCampaignTools;

    internal void OpenDeveloperTools()
    {
        DeveloperPanel.OpenDeveloperTools();
    }

    internal void HandleDeveloperShortcut()
    {
        DeveloperPanel.HandleDeveloperShortcut();
    }

    internal void DrawDeveloperTools(float w, float h)
    {
        DeveloperPanel.DrawDeveloperTools(w, h);
    }

    /// <summary>
    /// True for exactly two tabs, Test and Field; every other DeveloperTab value gives false.
    /// </summary>
    internal static bool IsTestTab(DeveloperTab tab)
    {
        return tab is DeveloperTab.Test or DeveloperTab.Field;
    }

    /// <summary>
    /// Lazily created with ??= and tied to this CampaignUi, like the realms panel above, so the
    /// field tab keeps its state between frames.
    /// </summary>
    internal DeveloperFieldPanel DeveloperFieldPanel => _developerFieldPanel ??= new DeveloperFieldPanel(this);

    internal bool DrawDeveloperFieldTab(Rect r)
    {
        return DeveloperFieldPanel.DrawDeveloperFieldTab(r);
    }

    /// <summary>
    /// The run delegate is passed on without being called; when it runs, if at all, is up to the
    /// developer campaign panel.
    /// </summary>
    internal void DevAction(Rect r, string label, string tip, Func<CommandResult> run, bool enabled = true)
    {
        DeveloperCampaignPanel.DevAction(r, label, tip, run, enabled);
    }

    internal void DevBox(Rect r, string title)
    {
        DeveloperCampaignPanel.DevBox(r, title);
    }

    /// <summary>
    /// The scroll position is passed by reference, so the panel's changes land in the caller's own
    /// Vector2 and last into the next frame.
    /// </summary>
    internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight,
        Action<Rect, int> drawRow, string empty)
    {
        DeveloperCampaignPanel.DevList(r, ref scroll, count, rowHeight, drawRow, empty);
    }

    /// <summary>
    /// Returns whatever the developer campaign panel reports for this row; the selection state is
    /// owned by the caller, not by this wrapper.
    /// </summary>
    internal bool DevRow(Rect row, bool selected, string left, string right, string tip)
    {
        return DeveloperCampaignPanel.DevRow(row, selected, left, right, tip);
    }

    internal void DrawDeveloperClanTab(Rect body)
    {
        DeveloperCampaignPanel.DrawDeveloperClanTab(body);
    }

    internal void DrawDeveloperPartyTab(Rect body)
    {
        DeveloperCampaignPanel.DrawDeveloperPartyTab(body);
    }

    internal void DrawDeveloperWorldTab(Rect body)
    {
        DeveloperCampaignPanel.DrawDeveloperWorldTab(body);
    }

    /// <summary>
    /// Only forwards; any skip state it advances or stops is kept by the developer campaign panel,
    /// and StopDeveloperSkip passes its message there too.
    /// </summary>
    internal void UpdateDeveloperSkip()
    {
        DeveloperCampaignPanel.UpdateDeveloperSkip();
    }

    internal void StopDeveloperSkip(string stopped)
    {
        DeveloperCampaignPanel.StopDeveloperSkip(stopped);
    }

    internal void DrawDeveloperDiplomacyTab(Rect body)
    {
        DeveloperDiplomacyPanel.DrawDeveloperDiplomacyTab(body);
    }

    internal bool DrawDeveloperSiegeTab(Rect r)
    {
        return DeveloperSiegePanel.DrawDeveloperSiegeTab(r);
    }
}
