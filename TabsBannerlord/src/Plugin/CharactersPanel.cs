/*
 * Draws the Characters panel of the campaign screen with Unity IMGUI. It shows a list of the
 * player's heroes or of tavern recruits, a profile with skills, perks or origin, actions for the
 * chosen hero, and a column of party roles. Apart from the host reference, the class keeps no
 * state. Every selection, scroll position and sub-view flag lives on the CampaignUi host: it is
 * read through the forwarding properties below and written back through Ui. DrawCharacters runs
 * every frame, settles both selections, then calls DrawCharacterList, DrawCharacterProfile (which
 * hands off to origin, perks or skills and then DrawCharacterActions) and DrawCharacterRoles.
 * Clicks become campaign commands whose results go to CommandFeedback, and static helpers turn
 * perk ids, skills and refusal reasons into icons and short text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Campaign = TabsBannerlord.Core.Campaign;
namespace TabsBannerlord.Plugin;
using static CampaignUi;

/// <summary>Heroes, companions, tavern recruitment and party roles.</summary>
internal sealed class CharactersPanel
{
    /// <summary>
    /// The host UI that owns every piece of view state. The forwarding properties below only read
    /// it, so any change to a selection, flag or scroll has to be written through this field.
    /// </summary>
    private readonly CampaignUi Ui;
    /// <summary>
    /// Side length of a skill button in the perk grid, also used as the height of the bottom-row
    /// buttons. The grid math in PerkSkillRows and DrawCharacterPerks assumes 44 px plus a 6 px
    /// gap, so changing this alone would misalign the grid.
    /// </summary>
    private const float PerkSkillButton = 44;
    internal CharactersPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// Expression-bodied, so every access reads the host's current campaign rather than one
    /// captured when the panel was built.
    /// </summary>
    private Campaign.Campaign C => Ui.C;
    private static PartyRole[] CharacterRoles => CampaignUi.CharacterRoles;
    private GUIStyle _button => Ui._button;
    /// <summary>
    /// These getters have no setters. Code that must change a flag or id assigns to Ui directly, as
    /// ResetCharacterView and the click handlers do. Assigning through these names would not
    /// compile.
    /// </summary>
    private bool _characterGear => Ui._characterGear;
    private bool _characterOrigin => Ui._characterOrigin;
    private bool _characterPerks => Ui._characterPerks;
    private bool _characterRecruitment => Ui._characterRecruitment;
    private GUIStyle _heading => Ui._heading;
    private HeroRetrainingQuote _heroRetrainingReview => Ui._heroRetrainingReview;
    private GUIStyle _iconCaption => Ui._iconCaption;
    private GUIStyle _iconText => Ui._iconText;
    private GUIStyle _label => Ui._label;
    private string _selectedCharacterId => Ui._selectedCharacterId;
    private string _selectedRecruitId => Ui._selectedRecruitId;
    private UiSkin _skin => Ui._skin;
    private GUIStyle _small => Ui._small;
    private GUIStyle _title => Ui._title;
    private GUIStyle _value => Ui._value;
    private string _wardrobeHeroId => Ui._wardrobeHeroId;

    /// <summary>
    /// Clears every Characters sub-view and both selections. The next draw then picks the first
    /// listed hero and recruit again.
    /// </summary>
    internal void ResetCharacterView()
    {
        // The retraining review belongs to one hero, so it is cleared before the selections it
        // refers to are dropped.
        Ui.ClearHeroRetrainingReview();
        Ui._characterRecruitment = false;
        Ui._characterPerks = false;
        Ui._characterOrigin = false;
        Ui._characterGear = false;
        // Equipment and wardrobe views are host sub-views. They are reset here so the next visit
        // does not reopen gear or the wardrobe for a hero who may no longer be selected.
        Ui.ResetEquipmentView();
        Ui.CloseWardrobe();
        // Chained assignment sets both ids to "". DrawCharacters treats "" as no match and falls
        // back to the first hero or recruit.
        Ui._selectedCharacterId = Ui._selectedRecruitId = "";
        // All four scroll views return to the top: the two lists and the two profile panes.
        Ui._characterListScroll = Ui._characterProfileScroll =
            Ui._companionRecruitScroll = Ui._companionProfileScroll = Vector2.zero;
    }

    /// <summary>
    /// Opening this panel closes the other full panels and clears any feedback still showing.
    /// </summary>
    internal void OpenCharacters(bool recruitment = false)
    {
        // A pending retraining review from an earlier visit would otherwise stay attached to
        // whatever hero ends up selected.
        Ui.ClearHeroRetrainingReview();
        Ui._charactersOpen = true;
        // The optional flag lets a caller open straight onto the Tavern tab instead of Your
        // heroes.
        Ui._characterRecruitment = recruitment;
        // Only one full panel is open at a time, so every other full-panel flag is switched off in
        // one chained assignment.
        Ui._partyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen =
            Ui._historyOpen = Ui._economyOpen = Ui._realmOpen = false;
        // Setting the expiry to zero as well as emptying the text makes sure no earlier message
        // reappears in this panel's feedback strip.
        Ui._panelFeedback = "";
        Ui._panelFeedbackUntil = 0f;
    }

    /// <summary>
    /// Called every frame with the screen width and height. Both lists are rebuilt each time, so
    /// changes in the campaign show up on the next frame without any caching.
    /// </summary>
    internal void DrawCharacters(float w, float h)
    {
        // The player party is read once here. It may be null, so its settlement id is reached with
        // ?. further down.
        var party = C.State.PlayerParty;
        // Here && binds tighter than ||, so the player is always listed whatever their state.
        // Other heroes must be lords (family) or hired companions of the player clan who are not
        // inactive. The player sorts first, then by name, with the id as a tiebreak so the order
        // stays stable.
        var heroes = C.State.Heroes.Where(hero =>
            hero.IsPlayer ||
            (hero.Occupation == HeroOccupation.Lord || hero.Occupation == HeroOccupation.Companion) &&
            hero.ClanId == C.State.PlayerClanId &&
            hero.State != HeroState.Inactive)
            .OrderByDescending(hero => hero.IsPlayer)
            .ThenBy(hero => hero.Name)
            .ThenBy(hero => hero.Id)
            .ToList();
        // The recruit list is built even on the Your heroes tab so that both selections can be
        // checked and written back every frame.
        var recruits = C.AvailableCompanions().ToList();
        // A stale or empty selection falls back to the first entry. The ids are then written back,
        // so an empty list leaves "".
        var selected = heroes.FirstOrDefault(hero => hero.Id == _selectedCharacterId) ?? heroes.FirstOrDefault();
        var selectedRecruit = recruits.FirstOrDefault(hero => hero.Id == _selectedRecruitId) ?? recruits.FirstOrDefault();
        Ui._selectedCharacterId = selected?.Id ?? "";
        Ui._selectedRecruitId = selectedRecruit?.Id ?? "";
        // The wardrobe replaces the whole panel, but only for a listed hero whose unit supports
        // it. Otherwise it is closed and the normal panel is drawn.
        if (Ui.WardrobeOpen)
        {
            // On the Tavern tab no wearer is searched for, so an open wardrobe is closed and the
            // normal panel is drawn.
            var wearer = _characterRecruitment
                ? null
                : heroes.FirstOrDefault(hero => hero.Id == _wardrobeHeroId);
            // The hero must still be in the current list and their unit definition must allow the
            // wardrobe. Otherwise control falls through to CloseWardrobe.
            if (wearer != null && Campaign.Campaign.SupportsWardrobe(C.UnitDef(wearer.UnitId)))
            {
                Ui.DrawWardrobe(w, h, wearer);
                return;
            }
            Ui.CloseWardrobe();
        }
        // The screen is dimmed behind the panel, and name-prompt input is handled before any panel
        // control is drawn. The prompt itself is drawn last.
        Ui.Dim(w, h); Ui.HandleNamePromptInput(w, h);
        // A 1260 × 780 panel is centred on the screen. Every rectangle below is placed relative to
        // p.
        var p = Ui.Center(w, h, 1260, 780);
        Ui.Document(p, PaperKind.Muster);
        Ui.PanelHeading(p, "Your warband", "Heroes and companions");
        // Shows the companion places used against the limit. The tooltip text gives the player the
        // rules; the numbers come from the campaign.
        Ui.IconValue(new Rect(p.x + 24, p.y + 86, 172, 28), UiIcon.Hero,
            $"{C.CompanionCount()} / {C.CompanionLimit()}",
            "Companion places used. Captives still take a place. Every 100 renown adds one, up to the limit.");
        Ui.IconValue(new Rect(p.x + 218, p.y + 86, 210, 28), UiIcon.Gold,
            $"{C.State.PlayerClan.Gold:N0}", "Denars for hiring and wages.");
        // The tab is drawn as active when the recruitment flag is off. Clicking it drops any
        // retraining review before switching, because reviews belong to a listed hero.
        if (Ui.TabButton(new Rect(p.x + 24, p.y + 130, 180, 36), UiIcon.Hero,
            "Your heroes", "Your character and companions.", true, !_characterRecruitment))
        {
            Ui.ClearHeroRetrainingReview();
            Ui._characterRecruitment = false;
        }
        // Same pattern for the Tavern tab, drawn as active when the recruitment flag is on.
        if (Ui.TabButton(new Rect(p.x + 214, p.y + 130, 218, 36), UiIcon.Recruit,
            "Tavern", "Meet and hire companions in this town.", true, _characterRecruitment))
        {
            Ui.ClearHeroRetrainingReview();
            Ui._characterRecruitment = true;
        }
        // When no settlement is found here, the Tavern tab shows "Visit a town" in place of a town
        // name.
        var here = C.State.Settlements.Get(party?.CurrentSettlementId);
        if (_characterRecruitment)
            Ui.IconValue(new Rect(p.x + 450, p.y + 136, 390, 26), UiIcon.Map,
                here?.Name ?? "Visit a town", "Recruit in friendly town taverns.");
        Ui.SectionLabel(new Rect(p.x + 856, p.y + 128, 380, 22), "Party roles");
        Ui.Icon(new Rect(p.x + 1208, p.y + 128, 22, 22), UiIcon.Help, Ui.Muted,
            "One role per hero. A healthy leader covers any role nobody else can fill. Hover a bonus to see what it does.");

        // The list column is 252 px wide and 484 px tall. The profile and roles columns sit beside
        // it at the same height.
        var r = new Rect(p.x + 24, p.y + 184, 252, 484);
        DrawCharacterList(r, _characterRecruitment ? recruits : heroes, _characterRecruitment);
        // The detail is looked up after the list is drawn. Because the id properties read the host
        // live, a row clicked this frame is shown in the profile in the same frame.
        var detail = _characterRecruitment
            ? recruits.FirstOrDefault(hero => hero.Id == _selectedRecruitId)
            : heroes.FirstOrDefault(hero => hero.Id == _selectedCharacterId);
        DrawCharacterProfile(new Rect(p.x + 292, p.y + 184, 548, 484), detail, _characterRecruitment);
        // Roles receive null on the Tavern tab, so no assign button can target a recruit.
        DrawCharacterRoles(new Rect(p.x + 856, p.y + 184, 380, 484), _characterRecruitment ? null : detail);

        // Command results from this panel appear in this strip below the three columns.
        Ui.PanelFeedback(new Rect(p.x + 24, p.y + 674, 1212, 24));
        Ui.PanelFooter(p);
        // The Campaign button closes the panel. Drawing continues this frame, and the flag takes
        // effect on the next one.
        if (Ui.IconButton(new Rect(p.x + 24, p.yMax - 64, 190, PerkSkillButton), UiIcon.Back, "Campaign",
            "Return to the campaign map."))
        {
            Ui.ClearHeroRetrainingReview();
            Ui._charactersOpen = false;
        }
        // Family closes this panel and opens the family view, recording Characters as the origin.
        if (Ui.IconButton(new Rect(p.x + 228, p.yMax - 64, 190, PerkSkillButton), UiIcon.Family, "Family",
            "Your spouse, children, heir, upbringing and courtships. [F]"))
        {
            Ui.ClearHeroRetrainingReview();
            Ui._charactersOpen = false;
            Ui.OpenFamily(CampaignUi.FamilyOrigin.Characters);
            // Returns at once so nothing more is drawn for a panel that was just closed.
            return;
        }
        // Talk is offered only for a selected hero who is not the player.
        if (detail != null && !detail.IsPlayer)
        {
            // An empty reason means talking is allowed. Otherwise the reason becomes the tooltip
            // and the button is disabled.
            var talkBlock = C.TalkReason(detail.Id);
            // Only the first space-separated word of the name goes on the button, so "Talk to"
            // stays short.
            if (Ui.IconButton(new Rect(p.x + 432, p.yMax - 64, 220, PerkSkillButton), UiIcon.Diplomacy,
                "Talk to " + detail.Name.Split(' ')[0], talkBlock.Length > 0 ? talkBlock : "Have a word with " + detail.Name + ".",
                talkBlock.Length == 0))
                Ui.OpenConversation(detail.Id);
        }
        Ui.IconValue(new Rect(p.x + 1006, p.yMax - 57, 224, 28), UiIcon.Info, "Hover for details",
            "Hover symbols, skills and actions for details.", Ui.Muted);
        // IMGUI draws in call order, so drawing the prompt last puts it over everything else in
        // the panel.
        Ui.DrawNamePrompt(w, h);
    }

    /// <summary>
    /// Draws one 96 px row per hero, placed 106 px apart, inside a scroll view. The same method
    /// serves both tabs; the recruitment flag picks which selection and scroll it reads and writes.
    /// </summary>
    internal void DrawCharacterList(Rect r, List<Hero> heroes, bool recruitment)
    {
        Ui.Surface(r);
        // The tavern list and the hero list each keep their own scroll position, so switching tabs
        // doesn't reset either.
        var listScroll = recruitment ? Ui._companionRecruitScroll : Ui._characterListScroll;
        // The content is at least as tall as the viewport, and otherwise 106 px per row. With 5
        // heroes and a 484 px column, the content is 530 px against a 464 px viewport, so it
        // scrolls.
        listScroll = GUI.BeginScrollView(new Rect(r.x + 10, r.y + 10, r.width - 20, r.height - 20), listScroll,
            new Rect(0, 0, r.width - 44, Math.Max(r.height - 20, heroes.Count * 106)));
        // An empty list shows a placeholder. The loop below then runs zero times, so nothing else
        // is drawn.
        if (heroes.Count == 0)
        {
            Ui.Icon(new Rect(78, 32, 52, 52), recruitment ? UiIcon.Map : UiIcon.Hero, Ui.Muted);
            GUI.Label(new Rect(10, 108, r.width - 64, 48), recruitment ? "No companions here" : "No heroes available", _heading);
            GUI.Label(new Rect(10, 170, r.width - 64, 50), recruitment ? "Visit a friendly town." : "Your clan's heroes appear here.", _small);
        }
        for (int i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            var row = new Rect(0, i * 106, r.width - 44, 96);
            // Recruits never show the waiting-perk mark. Their perks can't be chosen until they
            // are hired.
            bool waitingPerk = !recruitment && C.HasPerkToChoose(hero.Id);
            // When the mark is shown, the name slot loses another 30 px so the name doesn't run
            // under the 26 px mark drawn at xMax − 34.
            var nameSlot = new Rect(50, row.y + 8, row.width - (waitingPerk ? 90 : 60), 42);
            // The name input is registered before the row button so the name slot can take the
            // click first. The name itself is drawn after the button so it shows on top of it.
            Ui.EncyclopediaNameInput(nameSlot, hero.Name, _heading, hero.Id);
            // Selecting a row drops any retraining review, resets the gear view and scrolls that
            // tab's profile back to the top.
            if (Ui.UiButton(row, GUIContent.none, _button))
            {
                Ui.ClearHeroRetrainingReview();
                Ui.ResetEquipmentView();
                if (recruitment)
                {
                    Ui._selectedRecruitId = hero.Id;
                    Ui._companionProfileScroll = Vector2.zero;
                }
                else
                {
                    Ui._selectedCharacterId = hero.Id;
                    Ui._characterProfileScroll = Vector2.zero;
                }
            }
            // Compares against the live selection, so a row clicked this frame is outlined at
            // once.
            if (hero.Id == (recruitment ? _selectedRecruitId : _selectedCharacterId)) Ui.Outline(row, Ui.Brass, 2);
            // The icon and its tooltip follow the same precedence: the player first, then family,
            // then companion.
            Ui.Icon(new Rect(10, row.y + 13, 30, 30), hero.IsPlayer ? UiIcon.Crown
                : hero.IsFamily ? UiIcon.Family : UiIcon.Hero,
                hero.IsPlayer ? Ui.Brass : Ui.Paper, hero.IsPlayer ? "Your character"
                : hero.IsFamily ? "Family" : "Companion");
            Ui.DrawEncyclopediaName(nameSlot, hero.Name, _heading);
            if (waitingPerk)
                PerkWaitingMark(new Rect(row.xMax - 34, row.y + 12, 26, 26), PerkWaitingTip(hero));
            // Recruit rows show the hiring fee and daily wage. Hero rows instead show a state icon
            // and short status, greyed out when the hero can't fight.
            if (recruitment)
            {
                Ui.IconValue(new Rect(12, row.y + 61, 88, 23), UiIcon.Gold, $"{hero.HireCost:N0}", "One-time hiring fee in denars.");
                Ui.IconValue(new Rect(112, row.y + 61, row.width - 124, 23), UiIcon.Clock, $"{hero.DailyWage}/d",
                    "Daily wage, in a party or as governor. Party wage bonuses only cut party wages.", Ui.Muted);
            }
            else Ui.IconValue(new Rect(12, row.y + 61, row.width - 24, 23), CharacterStateIcon(hero), CharacterShortStatus(hero), CharacterLocation(hero), hero.CanFight ? Ui.Paper : Ui.Muted);
        }
        // The scroll view is closed, then the updated position is stored back on the host for
        // whichever list was drawn.
        GUI.EndScrollView();
        if (recruitment) Ui._companionRecruitScroll = listScroll;
        else Ui._characterListScroll = listScroll;
    }

    /// <summary>
    /// Draws one hero's profile: a header with culture, health and level, a tab strip, then origin,
    /// perks or skills inside a scroll view, and the action row below a divider. A null hero shows
    /// a placeholder, and the gear view replaces everything.
    /// </summary>
    internal void DrawCharacterProfile(Rect r, Hero hero, bool recruitment)
    {
        // The retraining review belongs to one hero. It is dropped when the panel switches to
        // recruits, to no hero or to another hero.
        if (_heroRetrainingReview != null && (recruitment || hero == null || _heroRetrainingReview.HeroId != hero.Id)) Ui.ClearHeroRetrainingReview();
        // The panel surface is drawn before the early returns, so the placeholder and gear views
        // appear on the same background.
        Ui.Surface(r);
        if (hero == null)
        {
            Ui.Icon(new Rect(r.center.x - 34, r.y + 98, 68, 68), UiIcon.Hero, Ui.Muted);
            GUI.Label(new Rect(r.x + 24, r.y + 196, r.width - 48, 42), "Choose a hero", _heading);
            GUI.Label(new Rect(r.x + 24, r.y + 244, r.width - 48, 48), recruitment ? "Select a tavern companion to compare skills." : "Select a hero from your warband.", _small);
            return;
        }
        // The gear profile returns early, so the action buttons at the bottom are not drawn while
        // gear is shown.
        if (_characterGear)
        {
            Ui.DrawCharacterGearProfile(r, hero, recruitment);
            return;
        }
        float contentWidth = r.width - 56;
        // A missing or blank description falls back to a line chosen by the player, family or
        // companion case. The description only appears as a tooltip on the info icon.
        var description = string.IsNullOrWhiteSpace(hero.Description)
            ? hero.IsPlayer ? "You. You lead this warband."
            : hero.IsFamily ? "Family. Serves like a companion, unpaid, and could succeed you."
            : "A named companion. Unlike troops, they carry over from battle to battle." : hero.Description;
        // The origin flag only counts when a creation record exists. Without one, the profile
        // falls through to perks or skills.
        bool originRecord = _characterOrigin && hero.Creation != null;
        // Fixed heights: 680 for a life-stage origin, 548 for the three-choice origin. The perk
        // and skill tabs compute their own heights.
        float contentHeight = originRecord
            ? (hero.Creation!.HasLifeStages ? 680 : 548)
            : _characterPerks ? PerkTabHeight(contentWidth) : Ui.CharacterSkillsHeight();
        // The Tavern and Your heroes profiles keep separate scroll positions.
        var contentScroll = recruitment ? Ui._companionProfileScroll : Ui._characterProfileScroll;
        // The viewport stops 128 px above the bottom of the panel, which leaves room for the
        // divider at yMax − 100 and the action row.
        contentScroll = GUI.BeginScrollView(new Rect(r.x + 16, r.y + 16, r.width - 32, r.height - 128), contentScroll,
            new Rect(0, 0, contentWidth, contentHeight));
        Ui.EncyclopediaName(new Rect(0, 0, contentWidth - 38, 42), hero.Name, _title, hero.Id);
        Ui.Icon(new Rect(contentWidth - 26, 5, 24, 24), UiIcon.Info, Ui.Muted, description);
        var culture = C.Content.Cultures.Get(hero.CultureId)?.Name ?? "Unknown culture";
        var archetype = C.UnitDef(hero.UnitId)?.Name ?? "Unknown archetype";
        // The sex and age suffix is left out when sex is unspecified. Otherwise it reads " ·
        // woman, <years>" or " · man, <years>".
        var sex = hero.Sex == HeroSex.Unspecified
            ? ""
            : $" · {(hero.Sex == HeroSex.Female ? "woman" : "man")}, {C.HeroYears(hero)}";
        GUI.Label(new Rect(0, 44, contentWidth, 24), culture + " · " + archetype + sex, _small);
        // Health is a 0–1 fraction shown as a whole percent, so 0.75 shows as 75%.
        Ui.IconValue(new Rect(0, 78, 152, 27), UiIcon.Health, $"{hero.Health:P0}", "Health. Below 50%, no battles and no party roles.");
        // The level is derived from the campaign. Its XP bounds come from HeroXpForLevel below.
        var level = C.HeroLevel(hero);
        // Level 50 is the cap. At the cap, toNext is 0 and the bar is drawn full instead of
        // divided.
        bool atMaxLevel = level >= 50;
        // levelBase is the total XP where the current level starts. toNext is the width of that
        // level in XP.
        long levelBase = Campaign.Campaign.HeroXpForLevel(level), toNext = atMaxLevel
            ? 0 : Campaign.Campaign.HeroXpForLevel(level + 1) - levelBase;
        // Negative XP is clamped to zero twice. Progress into the level never goes below zero.
        long intoLevel = Math.Max(
            0,
            Math.Max(0, hero.Xp) - levelBase);
        // One tooltip string is shared by the level badge, the level bar and the XP label.
        var levelTip = $"Character level {level}. {hero.Xp:N0} total XP.\n" +
                       (atMaxLevel ? "Maximum character level reached." : $"{intoLevel:N0} / {toNext:N0} XP toward level {level + 1}.") +
                       $"\nBattle hit points +{C.HeroBattleHealthBonus(hero.Id):P0} from experience (+{0.02:P0} a level)." +
                       "\nXP comes from fighting and party work. Role perks unlock with the matching skill.";
        Ui.IconValue(new Rect(172, 78, 134, 27), UiIcon.Hero, $"Lv {level}", levelTip);
        // The badge follows a three-way split: family lords, hired companions, and otherwise the
        // leader case.
        if (hero.Occupation == HeroOccupation.Lord && hero.IsFamily)
            Ui.IconValue(new Rect(334, 78, contentWidth - 334, 27), UiIcon.Family, "Family",
                "Family work unpaid and can't be dismissed.");
        else if (hero.Occupation == HeroOccupation.Companion)
        {
            Ui.IconValue(new Rect(334, 78, 110, 27), UiIcon.Gold, $"{hero.DailyWage}/d",
                "Daily wage, in a party or as governor. Governor pay starts next dawn; bonuses need full pay and good health. Party wage bonuses only cut party wages.");
            if (!recruitment)
            {
                // Approval, personality and any pending request are only shown for hired
                // companions, not tavern recruits.
                int approval = C.Approval(hero);
                var nature = Campaign.Campaign.DescribePersonality(hero);
                var want = C.CompanionRequest(hero);
                // A positive approval gets an explicit plus sign. The value turns vermilion at −60
                // or lower, the warning threshold given in the tooltip.
                Ui.IconValue(new Rect(452, 78, contentWidth - 452, 27), UiIcon.Attention,
                    (approval > 0 ? "+" : "") + approval,
                    $"What they think of you, −100 to +100. {(nature.Length > 0 ? hero.Name + " is " + nature + ". " : "")}" +
                    "Their nature decides what they like: battles won, mercy or cruelty, raids, pay and food. " +
                    "Below -60 they warn you; at -80 they leave.\n" +
                    "Talk to them: hear them out, ask what they need, or slip them some coin." +
                    (want != null ? "\nThey asked: " + C.DescribeRequest(want) : ""),
                    approval <= -60 ? UiSkin.Vermilion : null);
            }
        }
        else Ui.IconValue(new Rect(334, 78, contentWidth - 334, 27), UiIcon.Crown, "Leader", "Leads the party, and covers any role nobody else can.");
        // The health bar turns muted when the hero can't fight.
        Ui.ProgressBar(new Rect(0, 114, 152, 5), (float)hero.Health, hero.CanFight ? Ui.Brass : Ui.Muted);
        var levelBar = new Rect(172, 114, contentWidth - 172, 5);
        // Fill is the share of the current level done. For example, 250 XP into a 1000 XP level
        // fills a quarter. At the cap the bar is simply full, so the zero toNext is never divided
        // by.
        Ui.ProgressBar(levelBar, atMaxLevel ? 1 : (float)((double)intoLevel / toNext));
        Ui.Hint(new Rect(levelBar.x, levelBar.y - 5, levelBar.width, 15), levelTip);
        // The short location goes on the line and the long description into the tooltip. Both use
        // the same state priority.
        Ui.IconValue(new Rect(0, 129, contentWidth - 162, 24), CharacterStateIcon(hero), CharacterLocationShort(hero), CharacterLocation(hero), Ui.Muted);
        GUI.Label(new Rect(contentWidth - 154, 129, 154, 24), atMaxLevel ? "Max level" : $"{intoLevel:N0} / {toNext:N0} XP", _small);
        Ui.Hint(new Rect(contentWidth - 154, 129, 154, 24), levelTip);
        // Switching tabs resets the scroll, since each tab has a different content height.
        if (Ui.DrawCharacterTabs(new Rect(0, 161, contentWidth - 30, 28), hero))
            contentScroll = Vector2.zero;
        Ui.Icon(new Rect(contentWidth - 22, 165, 20, 20), UiIcon.Help, Ui.Muted,
            originRecord ? "Who you started as. Creation bonuses applied once; current skills are on the Skills tab."
            : _characterPerks
                ? "Every skill has a pair of perks each 25 points up to 275: pick one of each pair. Personal perks follow the hero; Leader perks work while they lead a party; Scout, Surgeon, Quartermaster and Engineer perks while they hold that role; Governor perks in the fief they govern; Clan leader perks while they lead your clan.\nRetraining in a friendly town refunds focus and clears perks, but keeps skills, attributes and XP."
                : "Attributes (2 to 10) raise how fast, and how far, their skills can be learned. Number: skill level. Meter: progress to the next. Each focus pip adds 20% to learning and 30 to the learning limit. Hover for how to train and exact rates.");
        // This dispatch must use the same tests as the contentHeight choice above, or the scroll
        // area will not match what is drawn.
        if (originRecord) DrawCharacterOrigin(hero, contentWidth);
        else if (_characterPerks) DrawCharacterPerks(hero, contentWidth, recruitment);
        else Ui.DrawCharacterSkills(hero, contentWidth, recruitment);
        // The scroll view is closed, then the possibly reset scroll is stored for the matching
        // tab.
        GUI.EndScrollView();
        if (recruitment) Ui._companionProfileScroll = contentScroll;
        else Ui._characterProfileScroll = contentScroll;
        // The divider separates the scroll area from the fixed action row, which
        // DrawCharacterActions places relative to r.yMax.
        Ui.Divider(r.x + 16, r.yMax - 100, r.width - 32);
        DrawCharacterActions(r, hero, recruitment);
    }

    /// <summary>
    /// Shows a three-choice origin. Records with life stages are passed to DrawCharacterLifeStory
    /// instead. The banner, culture and archetype follow below the rows.
    /// </summary>
    internal void DrawCharacterOrigin(Hero hero, float contentWidth)
    {
        // The caller only takes this path when Creation is set.
        var origin = hero.Creation!;
        // Life-stage records have their own layout and height, 680 against 548 in
        // DrawCharacterProfile.
        if (origin.HasLifeStages) { DrawCharacterLifeStory(origin, contentWidth); return; }
        // Each lookup can come back null when the stored id matches no choice. The row then shows
        // the era name and "Recorded at creation".
        var choices = new[]
        {
            CharacterCreation.Backgrounds.FirstOrDefault(choice => choice.Id == origin.BackgroundId),
            CharacterCreation.Trainings.FirstOrDefault(choice => choice.Id == origin.TrainingId),
            CharacterCreation.Traits.FirstOrDefault(choice => choice.Id == origin.TraitId)
        };
        // The era labels are in the same order as the three choices.
        var eras = new[] { "Origin", "Training", "Temperament" };
        for (int i = 0; i < choices.Length; i++)
        {
            // Rows start at y 201, below the tab strip that ends at 189. They are 68 px tall and
            // 78 px apart, so the third row ends at 425, clear of the banner at 445.
            var choice = choices[i]; var row = new Rect(0, 201 + i * 78, contentWidth, 68);
            Ui.Surface(row);
            // The icon is taken from the skill with the largest starting bonus. OrderByDescending
            // is stable, so a tie goes to the bonus listed first.
            Ui.Icon(new Rect(12, row.y + 19, 28, 28), choice == null ? UiIcon.Chronicle
                : CharacterSkillIcon(choice.SkillBonuses.OrderByDescending(pair => pair.Value).First().Key));
            GUI.Label(new Rect(54, row.y + 8, contentWidth - 66, 26), choice?.Name ?? eras[i], _heading);
            GUI.Label(new Rect(54, row.y + 38, contentWidth - 66, 24),
                choice == null ? "Recorded at creation" : CreationBonuses(choice), _small);
            // The hover text keeps the era label, with the name and description empty when the
            // choice was not found.
            Ui.Hint(row, $"{eras[i]}: {choice?.Name}\n{choice?.Description}\nStarting bonuses. You may have improved since.");
        }
        // The banner and the two lines beside it show the culture and archetype picked at
        // creation. Each falls back to the raw id when the content lookup finds nothing.
        Ui.DrawCreationBanner(new Rect(0, 445, 54, 66),
            origin.BannerColor, origin.BannerSymbol, origin.BannerEmblemColor);
        Ui.IconValue(new Rect(72, 449, contentWidth - 72, 26), UiIcon.Flag,
            C.Content.Cultures.Get(origin.CultureId)?.Name ?? origin.CultureId, "Culture chosen at character creation");
        Ui.IconValue(new Rect(72, 483, contentWidth - 72, 26), UiIcon.Hero,
            C.Content.Units.Get(origin.ArchetypeId)?.Name ?? origin.ArchetypeId, "Initial battle archetype");
    }

    /// <summary>
    /// Lists every defined life stage in order, 62 px apart, then the starting age, start
    /// settlement and banner below the last row. y carries the running position.
    /// </summary>
    internal void DrawCharacterLifeStory(CharacterCreationState origin, float contentWidth)
    {
        float y = 201;
        foreach (var stage in CharacterCreation.LifeStages)
        {
            // A stage with no stored choice looks up "". When that finds nothing, the row shows
            // "Recorded at creation" with an empty bonus line.
            var choice = CharacterCreation.LifeStageChoice(stage.Id,
                origin.LifeStages.TryGetValue(stage.Id, out var storedChoice) ? storedChoice : "");
            var row = new Rect(0, y, contentWidth, 56); Ui.Surface(row);
            Ui.Icon(new Rect(12, row.y + 14, 26, 26), choice == null ? UiIcon.Chronicle
                : CharacterSkillIcon(CharacterCreation.PrimarySkill(choice)));
            GUI.Label(new Rect(50, row.y + 5, contentWidth - 62, 26), stage.Name + " · " + (choice?.Name ?? "Recorded at creation"), _heading);
            GUI.Label(new Rect(50, row.y + 31, contentWidth - 62, 22),
                choice == null ? "" : CreationBonuses(choice) + " · +1 focus " + CharacterSkillName(CharacterCreation.PrimarySkill(choice)), _small);
            Ui.Hint(row, $"{stage.Name}: {choice?.Name}\n{choice?.Description}\nStarting bonuses. You may have improved since.");
            // 56 px rows with a 6 px gap.
            y += 62;
        }
        // When the stored age matches no defined starting age, the raw number is shown with a
        // plain tooltip.
        var age = CharacterCreation.StartingAge(origin.Age);
        // Sums the focus points the player placed. A record with no focus map counts as 0.
        int focusUsed = origin.Focus?.Values.Sum() ?? 0;
        Ui.IconValue(new Rect(0, y + 4, contentWidth, 26), UiIcon.Clock,
            age == null ? "Age " + origin.Age : "Age " + age.Age + " · " + age.Name,
            age == null ? "Starting age" : $"Starting age: {age.Description}\n{focusUsed} focus point{(focusUsed == 1 ? "" : "s")} placed in the creator.");
        // A missing start id is looked up as "". An empty or missing name gives the generic
        // campaign-start text.
        var startName = C.State.Settlements.Get(origin.StartSettlementId ?? "")?.Name;
        Ui.IconValue(new Rect(0, y + 36, contentWidth, 26), UiIcon.Map,
            string.IsNullOrEmpty(startName) ? "Set out from the campaign start" : $"Set out from {startName}",
            "Where your character began the campaign.");
        // Skips past the age and start lines (36 + 26 px plus a gap) before the banner.
        y += 76;
        Ui.DrawCreationBanner(new Rect(0, y, 54, 66),
            origin.BannerColor, origin.BannerSymbol, origin.BannerEmblemColor);
        Ui.IconValue(new Rect(72, y + 4, contentWidth - 72, 26), UiIcon.Flag,
            C.Content.Cultures.Get(origin.CultureId)?.Name ?? origin.CultureId, "Culture chosen at character creation");
        Ui.IconValue(new Rect(72, y + 38, contentWidth - 72, 26), UiIcon.Hero,
            C.Content.Units.Get(origin.ArchetypeId)?.Name ?? origin.ArchetypeId, "Initial battle archetype");
    }

    /// <summary>
    /// Counts the rows of the perk skill grid. DrawCharacterPerks lays the grid out with the same
    /// formula.
    /// </summary>
    private static int PerkSkillRows(float contentWidth)
    {
        // Each skill button is 44 px with a 6 px gap, so 50 px per slot. The +6 allows for the
        // last button in a row having no gap after it. A width of 492 fits (498 / 50) = 9 per row,
        // so 19 skills take 3 rows. At least one button per row keeps the division safe on tiny
        // widths.
        int buttonsPerRow = Math.Max(1, (int)((contentWidth + 6) / 50));
        // This is ceiling division: a partly filled last row still counts as a row.
        return (SkillIds.All.Length + buttonsPerRow - 1) / buttonsPerRow;
    }

    /// <summary>
    /// The fixed parts match DrawCharacterPerks: the grid starts at 198, each row takes 50, then 4
    /// + 40 before the tiers and 8 before retraining make 52, plus 160 for the retraining block. At
    /// width 492 this is 560 + 94 per tier. The tier count is taken from the stored skill, or from
    /// Leadership when none is stored.
    /// </summary>
    internal float PerkTabHeight(float contentWidth)
        => 198 + PerkSkillRows(contentWidth) * 50 + 52 + HeroPerks.Tiers(PerkSkill(null)).Count * PerkTierHeight + 160;

    /// <summary>
    /// A stored skill wins if it is still valid. Otherwise the profile opens on the first skill
    /// with a perk ready to pick, and failing that on the hero's highest skill.
    /// </summary>
    private string PerkSkill(Hero? hero)
        => SkillIds.All.Contains(Ui._characterPerkSkill)
            ? Ui._characterPerkSkill
            : hero == null
                ? SkillIds.Leadership
                : SkillIds.All.FirstOrDefault(skill => HeroPerks.All.Any(perk => perk.Skill == skill &&
                    C.HeroPerkChoiceReason(hero.Id, perk.Id).Length == 0)) ??
                  SkillIds.All.OrderByDescending(hero.Skill).First();

    /// <summary>
    /// Each tier takes 94 px: a 22 px header, a 27 px offset to a 54 px button (81 px), and 13 px
    /// of space.
    /// </summary>
    private const float PerkTierHeight = 94;
    /// <summary>
    /// Draws the skill grid, the selected skill's header and its perk tiers, then the retraining
    /// block. Positions must add up to PerkTabHeight.
    /// </summary>
    internal void DrawCharacterPerks(Hero hero, float contentWidth, bool recruitment)
    {
        const float buttonSize = PerkSkillButton;
        // Clicking a grid button stores the skill on the host. From the next frame on, PerkSkill
        // returns that stored skill.
        string selected = PerkSkill(hero);
        // This must stay equal to the PerkSkillRows math, or the grid and the scroll height
        // disagree.
        int perRow = Math.Max(1, (int)((contentWidth + 6) / 50));
        float rowY = 198;
        for (int i = 0; i < SkillIds.All.Length; i++)
        {
            string skill = SkillIds.All[i];
            // Slot i sits at column i % perRow and row i / perRow. With 9 per row, i = 10 lands at
            // column 1, row 1, so x 50 and y 248.
            var slot = new Rect(i % perRow * 50, rowY + i / perRow * 50, buttonSize, buttonSize);
            // An empty refusal reason from the campaign means the perk can be picked now. Recruits
            // never show the dot.
            bool available = recruitment is false && HeroPerks.All.Any(perk => perk.Skill == skill &&
                C.HeroPerkChoiceReason(hero.Id, perk.Id).Length == 0);
            // Counts the perks taken in this skill. A hero with no perk set counts 0.
            int chosen = hero.Perks == null ? 0 : HeroPerks.All.Count(perk => perk.Skill == skill && hero.Perks.Contains(perk.Id));
            if (Ui.UiButton(slot, GUIContent.none, _button)) Ui._characterPerkSkill = skill;
            if (skill == selected) Ui.Outline(slot, Ui.Brass, 2);
            Ui.Icon(new Rect(slot.x + 9, slot.y + 7, 26, 26), CharacterSkillIcon(skill), skill == selected ? Ui.Brass : Ui.Paper);
            GUI.Label(new Rect(slot.x + 2, slot.y + 30, slot.width - 4, 14), hero.Skill(skill).ToString(), _iconCaption);
            // A 6 px vermilion dot in the top-right corner marks a skill with a perk waiting.
            if (available) Ui.Fill(new Rect(slot.xMax - 9, slot.y + 3, 6, 6), UiSkin.Vermilion);
            Ui.Hint(slot, $"{CharacterSkillName(skill)} {hero.Skill(skill)} · {chosen} perk{(chosen == 1 ? "" : "s")} chosen" +
                (available ? "\nA perk is waiting to be chosen." : "") + "\n" + Skills.Get(skill)?.Description);
        }
        // Moves below the grid using the same row count as PerkTabHeight, plus a 4 px gap.
        rowY += PerkSkillRows(contentWidth) * 50 + 4;
        Ui.Divider(0, rowY, contentWidth);
        Ui.SectionLabel(new Rect(0, rowY + 10, contentWidth - 100, 20),
            CharacterSkillName(selected) + " · " + Skills.Attribute(Skills.AttributeOf(selected))?.Name + " skill");
        // Shown against 275, the top perk requirement given in the Perks tab help text.
        GUI.Label(new Rect(contentWidth - 100, rowY + 6, 100, 24), hero.Skill(selected) + " / 275", _small);
        Ui.Hint(new Rect(contentWidth - 100, rowY + 6, 100, 24), CharacterSkillEffect(selected));
        // Leaves 40 px for the section label before the first tier.
        rowY += 40;
        var tiers = HeroPerks.Tiers(selected);
        for (int tier = 0; tier < tiers.Count; tier++)
        {
            var choices = tiers[tier];
            // Each perk is labelled by the scope of its first mod, or Personal when it has none.
            // Distinct keeps a tier with two same-scope perks from printing the scope twice.
            var scopes = string.Join(" / ", choices.Select(perk => perk.Mods.Count == 0 ? "Personal" : PerkTrees.ScopeShort(perk.Mods[0].Scope)).Distinct().ToArray());
            DrawCharacterPerkPair(hero, choices,
                $"{CharacterSkillName(selected)} {choices[0].RequiredSkill} · {scopes}", selected,
                rowY + tier * PerkTierHeight, contentWidth, recruitment);
        }
        // The retraining block starts 8 px below the last tier, matching the 8 px in
        // PerkTabHeight.
        Ui.DrawHeroRetraining(hero, contentWidth, rowY + tiers.Count * PerkTierHeight + 8, recruitment);
    }

    /// <summary>
    /// Draws one tier: a header with the requirement, then one button per perk. Two choices share
    /// the width, and a single choice takes the left half.
    /// </summary>
    internal void DrawCharacterPerkPair(Hero hero, List<HeroPerkDef> choices, string title,
        string skill, float y, float contentWidth, bool recruitment)
    {
        // An empty tier falls back to a 25-point requirement, the first perk step.
        int required = choices.Count == 0 ? 25 : choices[0].RequiredSkill;
        // The header icon and tooltip describe the skill as a whole, not the individual perks.
        Ui.IconValue(new Rect(0, y, contentWidth - 120, 22), CharacterSkillIcon(skill), title, CharacterSkillEffect(skill), Ui.Muted);
        GUI.Label(new Rect(contentWidth - 112, y, 112, 22), $"{hero.Skill(skill)} / {required}", _small);
        Ui.Hint(new Rect(contentWidth - 112, y, 112, 22), $"Requires {required} {CharacterSkillName(skill).ToLowerInvariant()}." + (choices.Count > 1 ? " Choose one perk from this pair." : ""));
        // The two choices split the content width between them, half the width minus the gap.
        const float gap = 12;
        // The two perk buttons split the width after one 12 px gap. A width of 492 gives 240 px
        // each.
        var each = (contentWidth - gap) / 2;
        for (int at = 0; at < choices.Count; at++)
        {
            var choice = choices[at];
            // Button at takes the left half when 0 and starts after the gap when 1. With width
            // 492, that is x 0 and x 252, each 240 px wide.
            var slot = new Rect(at * (each + gap), y + 27, each, 54);
            bool chosen = hero.Perks != null && hero.Perks.Contains(choice.Id);
            // Refusals take priority in this order: recruits can't choose, then an open retraining
            // review blocks choosing, then the campaign's own reason. Empty means the perk can be
            // taken.
            string block = recruitment ? "Recruit this companion to choose their perks." : (_heroRetrainingReview != null ? "Finish or cancel the retraining review first." : C.HeroPerkChoiceReason(hero.Id, choice.Id));
            // A chosen perk's tooltip points to retraining. An open perk invites the choice. A
            // blocked one shows the reason.
            string tip = choice.Name + "\n" + choice.Description + "\n" + (chosen ? "Chosen. Retrain in a friendly town to change it." : string.IsNullOrEmpty(block) ? "Take this perk. You can retrain later for the other one." : block);
            // The button is enabled only when the perk is open to pick. The icon and labels after
            // it are re-enabled for chosen perks, so a taken perk looks bright but can't be
            // clicked again. The original enabled state is restored afterwards so later controls
            // aren't affected.
            bool was = GUI.enabled;
            GUI.enabled = was && !chosen && string.IsNullOrEmpty(block);
            // The click is recorded now but acted on only after drawing, at the end of the loop
            // body.
            bool clicked = Ui.UiButton(slot, GUIContent.none, _button);
            GUI.enabled = was && (chosen || string.IsNullOrEmpty(block));
            Ui.Icon(new Rect(slot.x + 10, slot.y + 14, 24, 24), CharacterPerkIcon(choice.Id), chosen ? Ui.Brass : Ui.Paper);
            // The icon text styles are made ready before the two labels that use them.
            Ui.EnsureIconStyles();
            GUI.Label(new Rect(slot.x + 42, slot.y + 4, slot.width - 68, 24), choice.Name, _iconText);
            GUI.Label(new Rect(slot.x + 42, slot.y + 28, slot.width - 50, 20), CharacterPerkBonus(choice.Id), _iconCaption);
            GUI.enabled = was;
            // A chosen perk gets a brass outline and a check in its top-right corner.
            if (chosen) { Ui.Outline(slot, Ui.Brass, 1); Ui.Icon(new Rect(slot.xMax - 23, slot.y + 8, 16, 16), UiIcon.Check, Ui.Brass); }
            Ui.Hint(slot, tip);
            // The choice is sent after the slot is drawn, so this frame shows the state before the
            // click.
            if (clicked) Ui.CommandFeedback(C.ChooseHeroPerk(hero.Id, choice.Id));
        }
    }

    /// <summary>
    /// Draws a vermilion token with an upgrade icon inset by 4 px on each side. The tooltip sits on
    /// the icon.
    /// </summary>
    internal void PerkWaitingMark(Rect r, string tooltip)
    {
        _skin.Token(r, UiSkin.Vermilion);
        Ui.Icon(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), UiIcon.Upgrade, UiSkin.GoldLeaf, tooltip);
    }
    /// <summary>
    /// Only the first word of a companion's name is used, and the player is addressed as "You".
    /// </summary>
    internal static string PerkWaitingTip(Hero hero)
        => (hero.IsPlayer ? "You have" : hero.Name.Split(' ')[0] + " has") + " a perk to choose. See the Perks tab.";
    /// <summary>
    /// Known perk ids get hand-picked icons. Several ids share an icon, such as every steel
    /// refinement showing the anvil. Any other id falls through to an icon chosen by its effect.
    /// </summary>
    internal static UiIcon CharacterPerkIcon(string perkId) => perkId switch
    {
        "perk.scout.pathfinder" => UiIcon.Speed,
        "perk.scout.keen_eye" => UiIcon.Scout,
        "perk.surgeon.field_medic" => UiIcon.Health,
        "perk.surgeon.survivor" => UiIcon.Shield,
        "perk.quartermaster.frugal" => UiIcon.Food,
        "perk.quartermaster.paymaster" => UiIcon.Gold,
        "perk.smith.charcoal" or "perk.smith.iron" or "perk.smith.steel" or "perk.smith.steel2" or "perk.smith.steel3"
            => UiIcon.Anvil,
        "perk.smith.curious_smith" or "perk.smith.curious_smelter"
            => UiIcon.Chronicle,
        "perk.smith.practical_refiner" or "perk.smith.practical_smelter" or "perk.smith.practical_smith"
            => UiIcon.Health,
        "perk.smith.artisan" => UiIcon.Gold,
        "perk.smith.edge" or "perk.smith.tip" => UiIcon.Sword,
        "perk.smith.master" or "perk.smith.experienced" or "perk.smith.legendary"
            => UiIcon.Crown,
        "perk.riding.war_rider" or "perk.riding.remount" or "perk.riding.nimble_rider" or "perk.riding.trail_rider"
            => UiIcon.Speed,
        "perk.riding.endurance" or "perk.riding.centaur" or "perk.riding.veterinarian"
            or "perk.riding.groom" or "perk.riding.cavalier"
            => UiIcon.Health,
        "perk.riding.lancer" => UiIcon.Sword,
        "perk.riding.horse_trader" => UiIcon.Gold,
        "perk.riding.packmaster" => UiIcon.Quartermaster,
        "perk.riding.forager" => UiIcon.Food,
        "perk.riding.breeder" or "perk.riding.trainer" or "perk.riding.steady_seat" or "perk.riding.stud_master"
            or "perk.riding.rough_rider" or "perk.riding.horse_whisperer" or "perk.riding.born_in_the_saddle"
            => UiIcon.Horse,
        // Other perks get an icon by what they do.
        _ => GenericPerkIcon(HeroPerks.Get(perkId))
    };

    /// <summary>
    /// Chooses an icon from the first mod's effect. An unknown perk id makes the ?. chain give
    /// null, so it also gets the upgrade icon.
    /// </summary>
    private static UiIcon GenericPerkIcon(HeroPerkDef perk)
    {
        // Null-conditional: a missing perk yields a null mod, not an exception.
        var mod = perk?.Mods.FirstOrDefault();
        // Only the first mod decides the icon. A perk with no mods gets the upgrade icon.
        return mod == null ? UiIcon.Upgrade : mod.Effect switch
        {
            var effect when effect is PerkEffect.TroopDamage or PerkEffect.HeroDamage
                => mod.Target == "Ranged" ? UiIcon.Bow : mod.Target == "Cavalry" ? UiIcon.Horse : UiIcon.Sword,
            var effect when effect is PerkEffect.HeroHealth or PerkEffect.TroopHealth or PerkEffect.Healing
                => UiIcon.Health,
            PerkEffect.HeroDamageTaken or PerkEffect.WoundSurvival => UiIcon.Shield,
            PerkEffect.Learning => UiIcon.Book,
            var effect when effect is PerkEffect.Wages or PerkEffect.GarrisonWages or PerkEffect.Influence or PerkEffect.Ransom
                or PerkEffect.Tax
                => UiIcon.Gold,
            var effect when effect is PerkEffect.Persuasion
                or PerkEffect.RelationBonus => UiIcon.Heart,
            var effect when effect is PerkEffect.CrimeDecay or PerkEffect.SneakChance or PerkEffect.EscapeChance => UiIcon.Mask,
            var effect when effect is PerkEffect.SmithStamina or PerkEffect.SmithRecovery => UiIcon.Anvil,
            var effect when effect is PerkEffect.PartySpeed or PerkEffect.FootSpeed or PerkEffect.TerrainSpeed => UiIcon.Speed,
            PerkEffect.Sight => UiIcon.Scout,
            PerkEffect.FoodUse => UiIcon.Food,
            PerkEffect.PartySize => UiIcon.Party,
            PerkEffect.PrisonerLimit => UiIcon.Prisoners,
            PerkEffect.Cargo => UiIcon.Quartermaster,
            PerkEffect.Morale => UiIcon.Morale,
            var effect when effect is PerkEffect.UpgradeCost or PerkEffect.RecruitCost => UiIcon.Upgrade,
            var effect when effect is PerkEffect.TroopDailyXp or PerkEffect.TroopBattleXp or PerkEffect.GarrisonXp => UiIcon.Crown,
            PerkEffect.AutoResolve => UiIcon.Tactics,
            PerkEffect.SiegeBuild or PerkEffect.DefenderSiegeBuild => UiIcon.Siege,
            PerkEffect.BuildSpeed => UiIcon.Engineering,
            var effect when effect is PerkEffect.Prosperity or PerkEffect.Loyalty
                or PerkEffect.Security or PerkEffect.Militia => UiIcon.Town,
            PerkEffect.CaravanTrade or PerkEffect.TradePrices => UiIcon.Trade,
            _ => UiIcon.Upgrade,
        };
    }
    // What a perk does, for the button tooltips. The perk definitions don't
    // carry their bonus numbers, so they live here.
    internal static string CharacterPerkBonus(string perkId) => perkId switch
    {
        "perk.scout.pathfinder" => "+5% speed",
        "perk.scout.keen_eye" => "+20% sight",
        "perk.surgeon.field_medic" => "+20% healing",
        "perk.surgeon.survivor" => "+5 pts survival",
        "perk.quartermaster.frugal" => "-10% food",
        "perk.quartermaster.paymaster" => "-10% wages",
        "perk.smith.charcoal" => "3 charcoal per batch",
        "perk.smith.iron" => "3 crude iron per ore",
        "perk.smith.curious_smelter" => "2× smelting research",
        "perk.smith.steel" => "Refine steel",
        "perk.smith.curious_smith" => "2× forging research",
        "perk.smith.steel2" => "Refine fine steel",
        "perk.smith.experienced" => "+5% forging score",
        "perk.smith.steel3" => "Refine Thamaskene",
        "perk.smith.practical_refiner" => "½ refining stamina",
        "perk.smith.practical_smelter" => "½ smelting stamina",
        "perk.smith.artisan" => "65% sale value",
        "perk.smith.practical_smith" => "½ forging stamina",
        "perk.smith.master" => "Wider blows",
        "perk.smith.edge" => "+2% swing damage",
        "perk.smith.tip" => "+2% thrust damage",
        "perk.smith.legendary" => "Legendary sooner",
        "perk.riding.nimble_rider" => "+5% horse speed",
        "perk.riding.steady_seat" => "-15 difficulty",
        "perk.riding.horse_whisperer" => "1.5× bonding",
        "perk.riding.groom" => "+30% recovery",
        "perk.riding.trail_rider" => "+3% party speed",
        "perk.riding.packmaster" => "+20% pack capacity",
        "perk.riding.cavalier" => "+10% horse health",
        "perk.riding.lancer" => "+15% charge",
        "perk.riding.horse_trader" => "-10% buy, 70% sell",
        "perk.riding.breeder" => "+4% foal quality",
        "perk.riding.rough_rider" => "2× battle Riding XP",
        "perk.riding.forager" => "-30% horse feed",
        "perk.riding.trainer" => "1.5× horse training",
        "perk.riding.remount" => "1.5× remount speed",
        "perk.riding.war_rider" => "+10% horse speed",
        "perk.riding.endurance" => "No fatigue",
        "perk.riding.stud_master" => "+4 stud places",
        "perk.riding.veterinarian" => "2× healing",
        "perk.riding.centaur" => "+10% rider health",
        "perk.riding.born_in_the_saddle" => "Ride any horse",
        // Other perks: the registry still knows their mods.
        _ => (HeroPerks.Get(perkId) is { } retired && retired.Mods.Count > 0
            ? string.Join(", ", retired.Mods.Select(PerkTrees.Short).ToArray())
            : ""),
    };
    /// <summary>
    /// Picks one of four action rows: hiring on the Tavern tab, ransom for a captive clan hero,
    /// rejoin and dismiss for other companions, or a leader note for the player.
    /// </summary>
    internal void DrawCharacterActions(Rect r, Hero hero, bool recruitment)
    {
        // block holds the reason shown in the status line under the buttons.
        string block;
        if (recruitment)
        {
            // An empty reason means the hire is allowed. A reason both disables the button and is
            // placed above the cost hint in its tooltip.
            block = C.CompanionRecruitmentReason(hero.Id);
            // The hint is built once and used for both the button tooltip and the cost tooltip.
            string rhint = string.Format("Hire {0}: {1:N0} denars, then {2} a day while in your party. Takes a companion place.",
                hero.Name, hero.HireCost, hero.DailyWage);
            if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Recruit, "Hire",
                string.IsNullOrEmpty(block) ? rhint : block + "\n" + rhint, string.IsNullOrEmpty(block), true))
            {
                // The result is kept so its success flag can be checked after the feedback is
                // shown.
                var result = C.RecruitCompanion(hero.Id);
                Ui.CommandFeedback(result);
                // A successful hire switches to Your heroes with the new companion selected.
                if (result.Ok) { Ui._selectedCharacterId = hero.Id; Ui._characterRecruitment = false; Ui._characterProfileScroll = Vector2.zero; }
            }
            Ui.IconValue(new Rect(r.x + 284, r.yMax - 81, 230, 27), UiIcon.Gold, $"{hero.HireCost:N0}", rhint, Ui.Brass);
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, r.width - 32, 28), block, "1 companion place", "Joins at once. Takes a companion place.");
        }
        // A captive companion can be ransomed from here.
        else if (!hero.IsPlayer && hero.State == HeroState.Captive)
        {
            // The quote gives the success flag, the refusal reason and the total shown beside the
            // button.
            var quote = C.HeroRansomQuote(hero.Id);
            var hint = "Pay the captor 300 denars through a friendly town. They go back to their refuge; find them there to rejoin.";
            // The ransom button is enabled only when the quote succeeds. Its tooltip then shows
            // the hint alone, or the refusal reason above it.
            if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Gold, "Pay ransom", quote.Ok ? hint : quote.Reason + "\n" + hint, quote.Ok, true))
                Ui.CommandFeedback(C.RansomClanHero(hero.Id));
            // The amount shown comes from the quote's total.
            Ui.IconValue(new Rect(r.x + 284, r.yMax - 81, 230, 27), UiIcon.Gold, $"{quote.Total:N0}", hint, Ui.Brass);
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, r.width - 32, 28), quote.Reason, "Returns to refuge", "Once released, find them at their refuge and choose Rejoin. They keep their health, XP and clan place.");
        }
        else if (!hero.IsPlayer)
        {
            // A companion counts as with you only if they are in your party's hero list, not just
            // tagged with your party id.
            bool with = hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id);
            // The dismissal reason is worked out whether or not the hero is with you, since
            // Dismiss appears in both cases.
            var dfs = C.CompanionDismissalReason(hero.Id);
            float x = r.x + 16;
            if (!with)
            {
                // For a hero who is away, the status line reports on rejoining. For a hero who is
                // with you, it reports on dismissing.
                block = C.CompanionRejoinReason(hero.Id);
                if (Ui.IconButton(new Rect(r.x + 16, r.yMax - 88, 242, 38), UiIcon.Party, "Rejoin", string.IsNullOrEmpty(block) ? "Rejoins here. No new fee." : block, string.IsNullOrEmpty(block), true))
                    Ui.CommandFeedback(C.RejoinCompanion(hero.Id));
                // When Rejoin is shown, Dismiss moves right to make room for it.
                x = r.x + 274;
            }
            else
                block = dfs;
            const string dTip = "Leaves your clan for the tavern. No refund.";
            // Dismiss is enabled only when the dismissal reason is empty.
            if (Ui.IconButton(new Rect(x, r.yMax - 88, 258, 38), UiIcon.Minus, "Dismiss", string.IsNullOrEmpty(dfs) ? dTip : dfs + "\n" + dTip, string.IsNullOrEmpty(dfs), false))
                Ui.CommandFeedback(C.DismissCompanion(hero.Id));
            // The status is narrowed to 284 px so the "no refund" label at x + 308 fits beside it.
            CharacterActionStatus(new Rect(r.x + 16, r.yMax - 42, 284, 28), block, with ? "Stays in town" : "No new hiring fee", with ? dTip : "Take them back into the party here. No second fee.");
            GUI.Label(new Rect(r.x + 308, r.yMax - 38, 224, 23), "Dismiss: no refund", _small);
            Ui.Hint(new Rect(r.x + 308, r.yMax - 42, 224, 28), dTip);
        }
        else Ui.IconValue(new Rect(r.x + 16, r.yMax - 75, r.width - 32, 30), UiIcon.Crown, "Party leader", "Covers empty roles while healthy and present. Assign companions to use their skills.", Ui.Brass);
    }

    // One row per role: what the effective party skill gives right now, and an
    // assign button for the selected hero.
    internal void DrawCharacterRoles(Rect r, Hero? selected)
    {
        // The party may be null. The campaign calls below receive it as it is, and the assignment
        // lookup uses ?. on it.
        var party = C.State.PlayerParty;
        const float gap = 6;
        // The rows share the height equally once the gaps between them are taken out. With four
        // roles in 484 px, each row is (484 - 3 × 6) / 4 = 116.5 px.
        float rowHeight = (r.height - gap * (CharacterRoles.Length - 1)) / CharacterRoles.Length;
        // Each role row shows its holder, its effective skill, the current bonus and status, and
        // buttons to assign the selected hero or clear the role.
        for (int i = 0; i < CharacterRoles.Length; i++)
        {
            var role = CharacterRoles[i];
            var row = new Rect(r.x, r.y + i * (rowHeight + gap), r.width, rowHeight);
            Ui.Surface(row);
            // The holder is whoever actually covers the role now: the assigned hero, or a
            // fallback. A null holder means no bonus.
            var holder = C.RoleHolder(party, role);
            // TryGetValue only writes when a dictionary exists. With no party or no assignments,
            // assignedId stays "" and the role reads as unassigned.
            string assignedId = ""; party?.RoleAssignments?.TryGetValue(role, out assignedId);
            // An empty or unknown id gives a null hero. CharacterRoleFallbackReason turns that
            // into "unavailable".
            var assigned = C.State.Heroes.Get(assignedId);
            string skillId = Campaign.Campaign.RoleSkillId(role);
            // The effective skill is the number all the bonus formulas below are computed from.
            int effective = C.RoleSkill(party, role);
            Ui.Icon(new Rect(row.x + 12, row.y + 10, 30, 30), CharacterSkillIcon(skillId), holder == null ? Ui.Muted : Ui.Brass, CharacterSkillEffect(skillId));
            GUI.Label(new Rect(row.x + 52, row.y + 6, 150, 24), role.ToString(), _heading);
            GUI.Label(new Rect(row.x + 200, row.y + 9, row.width - 262, 22), holder == null ? "Unfilled" : holder.Name, _small);
            GUI.Label(new Rect(row.xMax - 58, row.y + 5, 50, 28), effective.ToString(), _value);
            Ui.Hint(new Rect(row.xMax - 58, row.y + 5, 50, 28), "Effective " + CharacterSkillName(skillId).ToLowerInvariant() + " skill.");
            // Only the Engineer role falls back to the best engineer present. Every other role
            // falls back to the party leader.
            string leaderNote = role == PartyRole.Engineer
                ? "the best engineer present covers it"
                : "the party leader covers it";
            // Order matters. No holder means no bonus at all. No assignment means the fallback
            // covers it. A holder matching the assignment means the specialist works. Any other
            // case means the assigned hero is unfit and the fallback took over.
            string status = holder == null ? "Nobody fit to cover it. No bonus."
                : string.IsNullOrEmpty(assignedId) ? "Unassigned; " + leaderNote + "."
                : assignedId == holder.Id ? "Assigned specialist · Healthy and present."
                : (CharacterRoleFallbackReason(assigned) + "; " + leaderNote + ".");
            // Effect values sit 76 px above the row bottom, but never higher than 38 px below its
            // top, so short rows don't overlap the heading.
            float vy = row.y + Mathf.Max(38f, rowHeight - 76f);
            // Scout, Surgeon and Engineer get their own icon. Every other role, Quartermaster
            // included, falls to the food icon.
            var effectIcon = role switch
            {
                PartyRole.Engineer => UiIcon.Siege,
                PartyRole.Surgeon => UiIcon.Health,
                PartyRole.Scout => UiIcon.Speed,
                _ => UiIcon.Food,
            };
            string effect; string effectTip;
            if (role == PartyRole.Scout)
            {
                // Scout map speed and sight compound the skill share, the named perk and any perk
                // mod for the role. Skill 100 with pathfinder and no extra mod gives 1.10 × 1.05 =
                // 1.155, shown as +15.5%.
                double speed = (1 + effective / 1000.0)
                               * (C.HasRolePerk(party, role, "perk.scout.pathfinder") ? 1.05 : 1)
                               * (1 + C.PartyPerkFrom(party, role, PerkEffect.PartySpeed));
                // Sight grows ten times faster than speed per point. Skill 100 gives 2.00, and
                // keen eye lifts that to 2.40, so the tooltip reads +140.0%.
                double sight = (1 + effective / 100.0)
                               * (C.HasRolePerk(party, role, "perk.scout.keen_eye") ? 1.20 : 1)
                               * (1 + C.PartyPerkFrom(party, role, PerkEffect.Sight));
                // The row shows only the speed bonus. Sight is in the tooltip.
                effect = $"+{speed - 1:P1}";
                effectTip = $"Map speed +{speed - 1:P1}; sight range +{sight - 1:P1}. Includes the scout's perks.\n" + CharacterSkillEffect(skillId);
            }
            else if (role == PartyRole.Surgeon)
            {
                // Healing grows by 1% per skill point. Skill 100 gives 2.00, and field medic makes
                // that 2.40, shown as +140%.
                double healing = (1 + effective / 100.0)
                                 * (C.HasRolePerk(party, role, "perk.surgeon.field_medic") ? 1.20 : 1)
                                 * (1 + C.PartyPerkFrom(party, role, PerkEffect.Healing));
                // Survival adds up rather than multiplies: the base rate, the skill share and the
                // perk bonuses are summed. The total is capped at 95%, so more skill stops helping
                // once the sum reaches 0.95.
                double survival = Math.Min(0.95, C.Rules.BaseWoundSurvival + effective / 300.0
                                                 + (C.HasRolePerk(party, role, "perk.surgeon.survivor") ? 0.05 : 0)
                                                 + C.PartyPerkFrom(party, role, PerkEffect.WoundSurvival));
                // Whole-percent format, while survival in the tooltip keeps one decimal.
                effect = $"+{healing - 1:P0}";
                effectTip = $"Daily healing +{healing - 1:P0}; troop wound survival {survival:P1}. Includes the surgeon's perks.\n" + CharacterSkillEffect(skillId);
            }
            else if (role == PartyRole.Engineer)
            {
                // The build rate relative to skill 0, with the engineer's perks on top.
                double speedup = SiegeWorksRules.AttackerConstructionRate(effective)
                                 / Math.Max(1e-9, SiegeWorksRules.AttackerConstructionRate(0))
                                 * (1 + C.PartyPerkFrom(party, role, PerkEffect.SiegeBuild));
                // The row shows the increase. The tooltip shows the same value as a multiplier, so
                // 2.00× reads as +100%.
                effect = $"+{speedup - 1:P0}";
                effectTip = $"Siege engines build {speedup:0.00}× as fast as with no engineer. Includes the engineer's perks.\n" + CharacterSkillEffect(skillId);
            }
            else
            {
                // The skill share of the food saving stops at 25%, which it reaches at skill 250.
                // Frugal then multiplies on top: 0.75 × 0.9 = 0.675, shown as -32.5%.
                double upkeep = (1 - Math.Min(0.25, effective / 1000.0))
                                * (C.HasRolePerk(party, role, "perk.quartermaster.frugal") ? 0.9 : 1)
                                * (1 - C.PartyPerkFrom(party, role, PerkEffect.FoodUse));
                // The wage saving here depends only on paymaster and wage mods, not on the skill.
                // Paymaster alone gives 1 − 0.9 = 10%; with neither, the saving is 0%.
                double wage = 1 - (C.HasRolePerk(party, role, "perk.quartermaster.paymaster") ? 0.9 : 1)
                              * (1 - C.PartyPerkFrom(party, role, PerkEffect.Wages));
                // Upkeep is a multiplier, so the saving shown is one minus it.
                effect = $"-{1 - upkeep:P1}";
                effectTip = $"Food use -{1 - upkeep:P1}; party wages -{wage:P0}. Includes the quartermaster's perks.\n" + CharacterSkillEffect(skillId);
            }
            Ui.IconValue(new Rect(row.x + 12, vy, 130, 24), effectIcon, effect, effectTip, Ui.Brass);
            // The status badge follows the same split as the status text: unavailable, the
            // assigned specialist, or the fallback labelled by role.
            Ui.IconValue(new Rect(row.x + 156, vy, row.width - 168, 24),
                holder == null ? UiIcon.Unavailable : assignedId == holder.Id ? UiIcon.Check : UiIcon.Crown,
                holder == null ? "Unavailable" : assignedId == holder.Id ? "Assigned" : role == PartyRole.Engineer ? "Best present" : "Leader cover", status, Ui.Muted);
            // With no selected hero the reason is always non-empty, so the branches below that use
            // selected! are never reached.
            string reason = selected == null ? "Pick someone in Your heroes to give them a role." : C.PartyRoleAssignmentReason(role, selected.Id);
            // When the selected hero already holds the assignment, the button reads Assigned and
            // is disabled.
            bool assignedToSelected = selected != null && assignedId == selected.Id;
            string action = assignedToSelected ? "Assigned" : string.IsNullOrEmpty(reason) ? "Assign" : CharacterReasonShort(reason);
            float buttonY = row.yMax - 40;
            // The button is enabled only when the selected hero isn't assigned and the campaign
            // gives no refusal. A refusal is shortened on the label and shown in full as the
            // tooltip.
            if (Ui.IconButton(new Rect(row.x + 12, buttonY, row.width - 76, 32), assignedToSelected ? UiIcon.Check : UiIcon.Plus, action,
                assignedToSelected ? (selected!.Name + " is assigned to this role.") : string.IsNullOrEmpty(reason) ? $"Assign {selected!.Name} as {role.ToString().ToLowerInvariant()}." : reason, !assignedToSelected && string.IsNullOrEmpty(reason)))
                Ui.CommandFeedback(C.AssignPartyRole(role, selected!.Id));
            // An empty hero id asks the campaign whether the role may be cleared. The button is
            // only live when someone is actually assigned.
            string clearReason = C.PartyRoleAssignmentReason(role, "");
            // The tooltip capitalises the role's fallback note, so "the party leader covers it"
            // becomes "The party leader covers it if they can."
            if (Ui.IconButton(new Rect(row.xMax - 56, buttonY, 44, 32), UiIcon.Close, "",
                string.IsNullOrEmpty(clearReason) ? $"Unassign. {char.ToUpperInvariant(leaderNote[0])}{leaderNote.Substring(1)} if they can." : clearReason,
                !string.IsNullOrEmpty(assignedId) && string.IsNullOrEmpty(clearReason)))
                Ui.CommandFeedback(C.AssignPartyRole(role, ""));
        }
    }

    /// <summary>
    /// An empty reason shows a ready icon with the caller's text and tooltip. Any reason shows the
    /// unavailable icon, its short form, and the full reason as the tooltip.
    /// </summary>
    internal void CharacterActionStatus(Rect r, string reason, string readyText, string readyTip)
        => Ui.IconValue(r, string.IsNullOrEmpty(reason) ? UiIcon.Ready : UiIcon.Unavailable, string.IsNullOrEmpty(reason) ? readyText : CharacterReasonShort(reason), string.IsNullOrEmpty(reason) ? readyTip : reason, Ui.Muted);

    /// <summary>
    /// Reasons are matched by substring in this order. The first match wins, so the more specific
    /// phrases must come before the general ones.
    /// </summary>
    internal static string CharacterReasonShort(string reason)
    {
        // Empty means no refusal, so the label reads Ready.
        if (string.IsNullOrEmpty(reason)) return "Ready";
        // Matching is done on a lower-cased copy, so capitals in the campaign's reason text don't
        // matter.
        var text = reason.ToLowerInvariant();
        if (text.Contains("choose a character")) return "Select a hero";
        // Check before the companion-place test: occupancy refusals also say "companion".
        if (text.Contains("another party role")) return "Role occupied";
        if (text.Contains("companion limit")) return "No free places";
        // Both phrases are needed, so a reason that mentions denars without "you need" falls
        // through to later checks.
        if (text.Contains("you need") && text.Contains("denars")) return "Need denars";
        // "friendly town" is tested before "friendly settlement", so town-specific wording wins.
        if (text.Contains("friendly town")) return "Visit a town";
        if (text.Contains("friendly settlement")) return "Meet in settlement";
        if (text.Contains("current settlement") || text.Contains("in this town")) return "Not here";
        if (text.Contains("captive")) return "Captive";
        // Either phrase means the hero is no longer free to hire.
        if (text.Contains("another clan") || text.Contains("belongs to a clan")) return "Already recruited";
        if (text.Contains("healthy") || text.Contains("present in your party")) return "Hero unavailable";
        if (text.Contains("party leader")) return "Leading a party";
        // Any reason that matches no phrase still gets a label, and the full text stays in the
        // tooltip.
        return "Unavailable";
    }

    /// <summary>
    /// Picks a state icon. CharacterShortStatus, CharacterLocationShort and CharacterLocation keep
    /// the same order of checks, so icon and text always agree.
    /// </summary>
    internal UiIcon CharacterStateIcon(Hero hero)
    {
        if (hero.State == HeroState.Captive) return UiIcon.Prisoners;
        if (hero.State == HeroState.Dead) return UiIcon.Skull;
        if (hero.State == HeroState.Inactive) return UiIcon.Pause;
        // A governor counts as away from the party but gets the castle icon, so this test comes
        // before the away test.
        if (C.GovernorAssignedSettlement(hero.Id) != null) return UiIcon.Castle;
        // These checks follow a fixed priority: captive, dead, inactive, governor, away, then
        // fitness. A hero who fits several cases shows the first.
        if (hero.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(hero.Id))
            return UiIcon.Map;
        // A hero with you gets a check when fit to fight and the health icon while recovering.
        return hero.CanFight ? UiIcon.Check : UiIcon.Health;
    }
    /// <summary>
    /// The text counterpart of CharacterStateIcon, with one word for each of the same cases.
    /// </summary>
    internal string CharacterShortStatus(Hero hero)
    {
        if (hero.State == HeroState.Captive) return "Captive";
        if (hero.State == HeroState.Dead) return "Deceased";
        if (hero.State == HeroState.Inactive) return "Inactive";
        if (C.GovernorAssignedSettlement(hero.Id) != null) return "Governor";
        if (hero.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(hero.Id)) return "Away";
        return hero.CanFight ? "Ready" : "Recovering";
    }
    /// <summary>
    /// Gives the location text for the profile line, adding names where the short status gave only
    /// a state.
    /// </summary>
    internal string CharacterLocationShort(Hero hero)
    {
        if (hero.State == HeroState.Captive)
        {
            // The captor is looked up as a party first, then a settlement, and falls back to fixed
            // text when neither is found.
            var captor = C.State.Parties.Get(hero.CaptorPartyId)?.Name
                         ?? C.State.Settlements.Get(hero.CaptorSettlementId)?.Name ?? "Unknown captor";
            return "Captive · " + captor;
        }
        if (hero.State == HeroState.Dead) return "Deceased";
        if (hero.State == HeroState.Inactive) return "Inactive";
        var governed = C.GovernorAssignedSettlement(hero.Id);
        if (governed != null) return "Governor · " + governed.Name;
        // Only a hero listed in the player party's heroes counts as in your party. A matching
        // party id alone is not enough.
        if (hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id))
            return hero.CanFight ? "In your party · Ready" : "In your party · Recovering";
        // An away hero shows their settlement first, then their party, then just "Away".
        return C.State.Settlements.Get(hero.SettlementId)?.Name ?? C.State.Parties.Get(hero.PartyId)?.Name ?? "Away";
    }

    /// <summary>
    /// Maps each skill id to its icon. An unknown id, including null, gets the info icon.
    /// </summary>
    internal static UiIcon CharacterSkillIcon(string skill) => skill switch
    {
        SkillIds.Leadership => UiIcon.Leadership,
        SkillIds.Tactics => UiIcon.Tactics,
        SkillIds.Scouting => UiIcon.Scout,
        SkillIds.Stewardship => UiIcon.Quartermaster,
        SkillIds.Medicine => UiIcon.Surgeon,
        SkillIds.Trade => UiIcon.Trade,
        SkillIds.Engineering => UiIcon.Engineering,
        SkillIds.Diplomacy => UiIcon.Diplomacy,
        SkillIds.Smithing => UiIcon.Anvil,
        SkillIds.Riding => UiIcon.Horse,
        SkillIds.OneHanded => UiIcon.Sword,
        SkillIds.TwoHanded => UiIcon.GreatAxe,
        SkillIds.Polearm => UiIcon.Spear,
        SkillIds.Bow => UiIcon.Bow,
        SkillIds.Crossbow => UiIcon.Crossbow,
        SkillIds.Throwing => UiIcon.Javelin,
        SkillIds.Athletics => UiIcon.Athletics,
        SkillIds.Roguery => UiIcon.Mask,
        SkillIds.Charm => UiIcon.Heart,
        _ => UiIcon.Info,
    };
    /// <summary>
    /// Gives the long location text used in tooltips. It adds advice to each case, such as ransom
    /// for captive clan heroes and recall for governors.
    /// </summary>
    internal string CharacterLocation(Hero hero)
    {
        if (hero.State == HeroState.Captive)
        {
            var captor = C.State.Parties.Get(hero.CaptorPartyId)?.Name
                         ?? C.State.Settlements.Get(hero.CaptorSettlementId)?.Name;
            var text = string.IsNullOrEmpty(captor)
                ? "Captive. Can't take a role."
                : "Held captive by " + captor + ".";
            // Ransom advice is added only for captive heroes of the player's clan, never for the
            // player.
            if (!hero.IsPlayer && hero.ClanId == C.State.PlayerClanId)
                text += " A friendly town can arrange a ransom. Once freed they go to their refuge first.";
            return text;
        }
        if (hero.State == HeroState.Dead) return "This hero has died.";
        if (hero.State == HeroState.Inactive) return "Not active.";
        var governed = C.GovernorAssignedSettlement(hero.Id);
        // A governor is named by their settlement, with a pointer to where to recall them.
        if (governed != null) return "Governing " + governed.Name + ". Visit the holding and use Manage to recall this companion.";
        if (hero.PartyId == C.State.PlayerPartyId && C.State.PlayerParty.Troops.Heroes.Contains(hero.Id))
            return hero.CanFight ? "With you and fit for a role." : "Recovering with you. Needs 50% health for battle and roles.";
        var home = C.State.Settlements.Get(hero.SettlementId)?.Name;
        // A known settlement comes before any party, so a hero waiting in town reads "Waiting at".
        if (!string.IsNullOrEmpty(home)) return "Waiting at " + home + ".";
        // Only when the hero leads the military party found for their party id do they read as
        // leading a clan party. Any other party reads as travelling with it.
        var party = C.MilitaryPartyFor(C.State.Parties.Get(hero.PartyId));
        if (party != null && party.LeaderHeroId == hero.Id) return "Leading a clan party. Orders and regrouping are under Clan / Parties.";
        var camp = C.State.Parties.Get(hero.PartyId)?.Name;
        if (!string.IsNullOrEmpty(camp)) return "Travelling with " + camp + ".";
        return "Away from your party.";
    }

    /// <summary>
    /// Null or empty gives "Unknown". Any other id is passed to the skill registry for its name.
    /// </summary>
    internal static string CharacterSkillName(string? skill)
        => string.IsNullOrEmpty(skill) ? "Unknown" : Skills.Name(skill);
    /// <summary>
    /// Explains why an assigned hero isn't the one covering their role. The checks run from the
    /// most final state to the most temporary.
    /// </summary>
    internal string CharacterRoleFallbackReason(Hero? assigned)
    {
        // A null hero here comes from an empty or unknown assignment id.
        if (assigned == null) return "Assigned hero is unavailable";
        if (assigned.State == HeroState.Captive) return "Assigned hero is captive";
        if (assigned.State == HeroState.Dead) return "Assigned hero has died";
        // Captive and dead are checked first, so any other state that isn't Active reads as
        // inactive.
        if (assigned.State != HeroState.Active) return "Assigned hero is inactive";
        // Recovery is checked before presence, so a wounded hero away from the party reads as
        // recovering.
        if (!assigned.CanFight) return "Assigned hero is recovering";
        if (assigned.PartyId != C.State.PlayerPartyId || !C.State.PlayerParty.Troops.Heroes.Contains(assigned.Id))
            return "Assigned hero is away";
        // Reached when every check passes but the hero still isn't the holder. The campaign judged
        // them unfit for a reason not tested here.
        return "Assigned hero is unavailable";
    }

    /// <summary>
    /// Gives the tooltip for a skill: what it does and how it gains XP. Every weapon skill shares
    /// the same combat note.
    /// </summary>
    internal static string CharacterSkillEffect(string skill)
    {
        // The note is built once per call and appended to each of the six weapon skills.
        var combatXpNote = "A hero carrying one deals up to 15% more damage at 300 (in battle and when it is resolved for you). " +
                           "10 base XP a battle fought with it (+2 per enemy tier downed, up to 60), plus 12 per tier of each enemy they down themselves and " +
                           $"{0.05:0.##} per point of damage they deal. What you do while controlling another soldier counts for you.";
        // Any skill not listed gets the closing text saying it has no campaign effect yet.
        return skill switch
        {
            SkillIds.OneHanded => "Swords, axes, maces and daggers in one hand. " + combatXpNote,
            SkillIds.TwoHanded => "Great swords, axes and hammers. " + combatXpNote,
            SkillIds.Polearm => "Spears, pikes and halberds (and lances). " + combatXpNote,
            SkillIds.Bow => "Bows. " + combatXpNote,
            SkillIds.Crossbow => "Crossbows. " + combatXpNote,
            SkillIds.Throwing => "Javelins, throwing axes and knives. " + combatXpNote,
            SkillIds.Athletics => "Fitness on foot; its perks bring toughness and a quicker march. 3 base XP per km marched on foot (up to 60 a day) and 8 per battle fought on foot (+1 per enemy tier downed).",
            SkillIds.Roguery => "The underworld; its perks bring raid loot, ransoms, sneaking and a clean record. XP from sneaking into towns (20), prison breaks (60), underworld work (40), raids (40) and selling prisoners (2 each, up to 60).",
            SkillIds.Charm => "Courting, small talk and persuasion arguments of warmth and wit lean on it; its perks win friends, influence and recruits. 6 base XP per point of relation you gain with notables and lords (up to 80 a day), and from courting and small talk.",
            SkillIds.Leadership => "The leader's skill raises troop and prisoner limits. Trains by leading battles and doing non-cargo contracts.",
            SkillIds.Tactics => "The leader's skill counts in auto-resolved battles. Trains by leading battles.",
            SkillIds.Scouting => "As Scout: +0.1% map speed and +1% sight range per point. 5 base XP per km travelled, up to 100 a day before focus.",
            SkillIds.Stewardship => "As Quartermaster: 0.1% less food use per point, up to 25%. 2 base XP per unit of food eaten, up to 60 a day before focus. Needs troops in the party.",
            SkillIds.Medicine => "As Surgeon: +1% daily healing per point and better troop wound survival (max 95%). XP from real healing of troops and heroes, up to 60 base a day before focus.",
            SkillIds.Trade => "Better prices. Your skill sets what your party pays and gets (buy 110% → 102%, sell 80% → 92% of market value at 300); a caravan captain's sets their caravan's. XP from cargo contracts, profitable sales (1 base XP per 10 denars profit, up to 100 a day) and, as captain, the caravan's margin (the same).",
            SkillIds.Smithing => "Used at the smithy: more stamina, faster recovery, better odds, harder orders. Trains by refining, smelting, forging and filling orders.",
            SkillIds.Riding => "Personal skill: which horses this hero can ride (each needs a Riding level), how they handle in battle (+0.1% speed and manoeuvre per point) and the Riding perks. 1.5 base XP per hour riding on the march (up to 40 a day), 30 per battle fought mounted (+15 for a win).",
            SkillIds.Engineering => "As Engineer (the hero you assign, or else the best engineer present): siege build speed (skill 100 halves build times). 5 base XP per hour your crews build, plus 40 per finished engine, attacking or defending.",
            SkillIds.Diplomacy => "Your character only. Its perks bring influence, relations, persuasion and better ransoms. Trains on council proposals (50 base XP), ballots (20 plus half the influence spent), declaring war (60), buying peace (80), joining a kingdom (40), founding one (100), ransoming a hero (40) or prisoners (2 each, up to 40).",
            _ => "Tracked, but does nothing in the campaign yet."
        };
    }
}
