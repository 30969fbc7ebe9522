/*
 * Runs the new-campaign wizard in Unity's immediate-mode GUI: pages for realms, identity, life
 * stages, looks, heraldry and a final start page, beside a live preview and summary. The draft
 * itself lives on the host CampaignUi. This panel reads it through getter-only forwarding
 * properties and writes it back through Ui, so a value written earlier in a draw call is what
 * later reads in that call see. DrawNewGame runs on every GUI event and works in this order: it
 * fills the draft on first use, resolves the scenario and independent start, reconciles culture,
 * clan and archetype when either changes, and draws the tabs and current page. It then builds and
 * validates NewCampaignOptions, whose first error gates both Next and Begin. The preview figure is
 * created lazily and disposed when the wizard is left for the start screen, or once a new campaign
 * has switched the screen to the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The pages a player fills in before a new campaign: who they are, their kingdom, age, looks and
/// heraldry, the preview that shows all of that on the unit their first battle will use, and the
/// summary beside it. Reads and writes the draft <see cref="CampaignUi"/> keeps on the form, and
/// hands the finished character to the campaign factory.
/// </summary>
internal sealed class CharacterCreationPanel
{
    // The emblem colours are the banner's own, not the shared night palette's parchment and ink,
    // which stay what the dark panels around them are made of.
    private const string EmblemWhite = "#f3eee2", EmblemBlack = "#1c1a17";

    /// <summary>
    /// The host that owns every draft field. Apart from a cached text style, this panel keeps no
    /// state of its own.
    /// </summary>
    private readonly CampaignUi Ui;
    /// <summary>
    /// A no-wrap copy of the small style, built on first use by the skill grid and reused after
    /// that.
    /// </summary>
    private GUIStyle _skillLine;

    internal CharacterCreationPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// The page names and icons are indexed together by page number, and the number of page names
    /// sets how many tabs and steps the wizard has.
    /// </summary>
    private static UiIcon[] CreationPageIcons => CampaignUi.CreationPageIcons;
    private static string[] CreationPages => CampaignUi.CreationPages;

    /// <summary>
    /// These forwarders only read. Every write goes through Ui, because none of these properties
    /// has a setter.
    /// </summary>
    private UiScreen Screen => Ui.Screen;
    private GUIStyle _button => Ui._button;
    private int _creationAge => Ui._creationAge;
    private string _creationArchetype => Ui._creationArchetype;
    private string _creationClan => Ui._creationClan;
    private bool _creationClanEdited => Ui._creationClanEdited;
    private string _creationColor => Ui._creationColor;
    private string _creationEmblemColor => Ui._creationEmblemColor;
    private string _creationCulture => Ui._creationCulture;
    private bool _creationCultureEdited => Ui._creationCultureEdited;
    private int _creationEmblemPage => Ui._creationEmblemPage;
    private int _creationFurthest => Ui._creationFurthest;
    private Hero _creationHero => Ui._creationHero;
    private bool _creationInitialized => Ui._creationInitialized;
    private HeroEquipmentState _creationLooks => Ui._creationLooks;
    private int _creationPage => Ui._creationPage;
    private string _creationPlace => Ui._creationPlace;
    private HeroPreview _creationPreview => Ui._creationPreview;
    private int _creationScenario => Ui._creationScenario;
    private HeroSex _creationSex => Ui._creationSex;
    private double _creationSizeDrag => Ui._creationSizeDrag;
    private int _creationStage => Ui._creationStage;
    private SortedDictionary<string, string> _creationStages => Ui._creationStages;
    private string _creationStartId => Ui._creationStartId;
    private string _creationSymbol => Ui._creationSymbol;
    private GUIStyle _field => Ui._field;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _italic => Ui._italic;
    private GUIStyle _label => Ui._label;
    private GUIStyle _mapLabel => Ui._mapLabel;
    private bool _newBirths => Ui._newBirths;
    private int _newBudget => Ui._newBudget;
    private bool _newDeveloperTools => Ui._newDeveloperTools;
    private bool _newIronman => Ui._newIronman;
    private bool _newLordsMarry => Ui._newLordsMarry;
    private string _newName => Ui._newName;
    private bool _newOldAgeDeaths => Ui._newOldAgeDeaths;
    private bool _newPeopleAge => Ui._newPeopleAge;
    private bool _newRandomEvents => Ui._newRandomEvents;
    private bool _newRebellions => Ui._newRebellions;
    private string _newSeed => Ui._newSeed;
    private bool _onPaper => Ui._onPaper;
    private BannerlordPlugin _p => Ui._p;
    private float _scale => Ui._scale;
    private GUIStyle _small => Ui._small;

    /// <summary>A start the player begins from as an independent clan, with no kingdom of its own.</summary>
    internal static bool IndependentStart(PlayerStartDef start)
        => start != null && start.Kind == StartKind.SmallWarband && string.IsNullOrEmpty(start.Kingdom);

    /// <summary>
    /// Keeps only scenarios with at least one independent start. OrderByDescending on a bool puts
    /// "scenario.continent" first, and the rest follow in ordinal Id order, so ids "b",
    /// "scenario.continent", "a" come out as continent, a, b. The list is rebuilt on each call, and
    /// _creationScenario is an index into it.
    /// </summary>
    internal List<ScenarioDef> CreationScenarios() => _p.Content.Scenarios
        .Where(candidate => candidate.PlayerStarts.Any(IndependentStart))
        .OrderByDescending(candidate => candidate.Id == "scenario.continent")
        .ThenBy(candidate => candidate.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Prefers the independent start whose culture matches the draft's culture and otherwise takes
    /// the first independent start. It returns null only when the scenario has none, which cannot
    /// happen for a scenario taken from CreationScenarios.
    /// </summary>
    internal PlayerStartDef CreationStart(ScenarioDef scenario)
    {
        var starts = scenario.PlayerStarts.Where(IndependentStart).ToList();
        return starts.FirstOrDefault(start => start.Culture == _creationCulture) ?? starts.FirstOrDefault();
    }

    /// <summary>
    /// Every open resets to the first page and first stage and refreshes the factions. Defaults are
    /// written only while _creationInitialized is false, so leaving and coming back keeps the
    /// player's draft.
    /// </summary>
    internal void OpenNewCharacterCreator()
    {
        Ui.Screen = UiScreen.NewGame;
        Ui._creationPage = 0; Ui._creationStage = 0;
        // Clearing keyboard focus stops a text field that was focused on the previous screen from
        // holding onto its old text.
        GUI.FocusControl(null);
        Ui.RefreshCreationFactions();
        if (_creationInitialized) return;
        Ui._creationInitialized = true;
        Ui._newName = "Commander"; Ui._newStart = Ui._creationScenario = 0; Ui._newBudget = 120; Ui._newDifficulty = "Normal";
        Ui._newPeopleAge = Ui._newOldAgeDeaths = Ui._newBirths = Ui._newLordsMarry = Ui._newRebellions = Ui._newRandomEvents = true;
        Ui._newIronman = false; Ui._newDeveloperTools = false; Ui._newAiGarrisons = true;
        Ui._creationFurthest = 0; Ui._creationClanEdited = Ui._creationCultureEdited = false;
        Ui._creationCulture = Ui._creationArchetype = Ui._creationStartId = "";
        Ui._creationColor = "#d9a441"; Ui._creationSymbol = "★"; Ui._creationEmblemColor = "";
        Ui._creationSex = HeroSex.Male; Ui._creationEmblemPage = 0;
        // Seeds with the tick count read as unsigned, so a wrapped negative count still gives a
        // plain decimal number. CreationOptions later parses that number back as a ulong.
        Ui._newSeed = ((uint)Environment.TickCount).ToString();
        Ui.ResetCreationLife(); Ui.ResetCreationLooks();
        Ui._creationPlace = "";
        // Picks the first scenario, which is the continent when present. If there are no scenarios
        // or no start, the draft is left with empty culture and archetype, and DrawNewGame shows
        // its no-starts message.
        var scenario = CreationScenarios().FirstOrDefault();
        var start = scenario == null ? null : CreationStart(scenario);
        // The start is reconciled before its id is stored, so DrawNewGame sees a matching id and
        // does not reconcile a second time.
        if (start != null) { ReconcileCreationStart(start); Ui._creationStartId = start.Id; }
    }

    /// <summary>
    /// Brings culture, clan and archetype in line with a start without overriding the player's
    /// choices. Culture is reset unless the player picked it and it both exists and is allowed on
    /// the continent. The clan name is reset unless the player typed one. The archetype is checked
    /// last because the valid archetypes depend on the culture.
    /// </summary>
    internal void ReconcileCreationStart(PlayerStartDef start)
    {
        // For example, a culture the player picked that is missing from content, or no longer
        // allowed on the continent, falls back to the start's culture.
        if (!_creationCultureEdited || !_p.Content.Cultures.Contains(_creationCulture) || !CultureOnContinent(_creationCulture))
            Ui._creationCulture = start.Culture;
        if (!_creationClanEdited)
            Ui._creationClan = string.IsNullOrWhiteSpace(start.ClanName) ? CreationDefaultClanName() : start.ClanName;
        ReconcileCreationArchetype(start);
    }

    /// <summary>
    /// Outside the continent scenario every culture passes. On the continent, the host decides
    /// which cultures are allowed.
    /// </summary>
    private bool CultureOnContinent(string cultureId)
        => CurrentScenarioId() != "scenario.continent" || Ui.CreationCultureAllowed(cultureId);

    private string CurrentScenarioId()
    {
        var scenarios = CreationScenarios();
        // The index is clamped so that a stale index left over from a longer list still names a
        // scenario. An empty list gives "".
        return scenarios.Count == 0 ? "" : scenarios[Mathf.Clamp(_creationScenario, 0, scenarios.Count - 1)].Id;
    }

    /// <summary>
    /// Trims the name and cuts it to 33 characters before adding the 7 characters of "'s Clan", so
    /// the result fits the clan field's 40-character limit. For example, "  Ada " becomes "Ada's
    /// Clan".
    /// </summary>
    internal string CreationDefaultClanName()
    {
        var name = (_newName ?? "").Trim();
        return (name.Length > 33 ? name[..33] : name) + "'s Clan";
    }

    internal void ReconcileCreationArchetype(PlayerStartDef start)
    {
        // The current archetype is kept only while it is still offered for this culture and start.
        // The empty archetype written at initialisation is therefore always replaced by the
        // default.
        if (!CharacterCreation.Archetypes(_p.Content, _creationCulture, start).Any(unit => unit.Id == _creationArchetype))
            Ui._creationArchetype = CharacterCreation.DefaultArchetype(_p.Content, _creationCulture, start);
    }

    /// <summary>
    /// On the life page, Back steps back through its stages first. Going back onto that page from
    /// the next one lands on its last stage. From the first page, Back leaves for the start screen
    /// and frees the preview but keeps the draft, because _creationInitialized stays true.
    /// </summary>
    internal void CreationBack()
    {
        GUI.FocusControl(null);
        if (_creationPage == 2 && _creationStage > 0) Ui._creationStage--;
        else if (_creationPage > 0) { Ui._creationPage--; if (_creationPage == 2) Ui._creationStage = CampaignUi.CreationStageCount - 1; }
        else { Ui.Screen = UiScreen.Start; DisposeCreationPreview(); }
    }

    /// <summary>
    /// Mirrors CreationBack: it walks the life page's stages, enters that page at stage 0, and does
    /// nothing on the last page.
    /// </summary>
    internal void CreationNext()
    {
        GUI.FocusControl(null);
        if (_creationPage == 2 && _creationStage < CampaignUi.CreationStageCount - 1) Ui._creationStage++;
        else if (_creationPage < CreationPages.Length - 1) { Ui._creationPage++; if (_creationPage == 2) Ui._creationStage = 0; }
        // This reads the already advanced page through the forwarder. _creationFurthest is the
        // highest page reached, and it is what unlocks the tabs.
        Ui._creationFurthest = Math.Max(_creationFurthest, _creationPage);
    }

    /// <summary>
    /// Inside the life page the label names the next stage. Otherwise it names the next page, and
    /// it is empty on the last page.
    /// </summary>
    internal string CreationNextLabel()
    {
        if (_creationPage == 2 && _creationStage < CampaignUi.CreationStageCount - 1) return CampaignUi.CreationStageName(_creationStage + 1);
        return _creationPage < CreationPages.Length - 1 ? CreationPages[_creationPage + 1] : "";
    }

    internal void DisposeCreationPreview()
    {
        // The reference is cleared after disposing, so the next figure draw builds a fresh
        // preview.
        _creationPreview?.Dispose();
        Ui._creationPreview = null;
    }

    internal NewCampaignOptions CreationOptions(ScenarioDef scenario, PlayerStartDef start)
    {
        // A numeric seed is used as is. Any other text is hashed with 64-bit FNV-1a, so the same
        // text always gives the same seed, and a null seed hashes "seed".
        if (!ulong.TryParse(_newSeed, out var seed)) seed = StableHash.Fnv1a64(_newSeed ?? "seed");
        // The life stages are copied into a new ordinal-sorted dictionary, so the options no
        // longer track later edits to the draft's stages.
        var options = new NewCampaignOptions
        {
            ScenarioId = scenario.Id, StartId = start.Id, Seed = seed,
            PlayerName = (_newName ?? "").Trim(), ClanName = (_creationClan ?? "").Trim(),
            PlayerCulture = _creationCulture, PlayerHeroUnit = _creationArchetype,
            LifeStages = new SortedDictionary<string, string>(_creationStages, StringComparer.Ordinal),
            StartingAge = _creationAge,
            CreationFocus = Ui.CreationPlacedFocus(),
            BannerColor = _creationColor, BannerSymbol = _creationSymbol, BannerEmblemColor = _creationEmblemColor,
            StartSettlementId = _creationPlace ?? "",
            Looks = Ui.CreationLooksForOptions(),
            PlayerSex = _creationSex,
            Settings = new CampaignSettings
            {
                ActiveUnitBudget = _newBudget, PeopleAge = _newPeopleAge, OldAgeDeaths = _newOldAgeDeaths,
                Births = _newBirths, LordsMarry = _newLordsMarry, Rebellions = _newRebellions,
                RandomEvents = _newRandomEvents, Ironman = _newIronman,
                AiGarrisonsImprove = Ui._newAiGarrisons
            },
            DeveloperTools = _newDeveloperTools
        };
        // Difficulty is applied after the budget and toggles are set, so anything it writes takes
        // precedence over those values.
        Difficulty.Apply(options.Settings, Ui._newDifficulty);
        // Only the continent scenario carries the player's chosen realms into the options.
        if (scenario.Id == "scenario.continent") Ui.AddCreationRealms(options);
        return options;
    }

    /// <summary>
    /// IMGUI calls this once per event (layout, repaint and input), so the scenario lookup, option
    /// building and validation all repeat on every event.
    /// </summary>
    internal void DrawNewGame(float w, float h)
    {
        // The first draw can arrive before OpenNewCharacterCreator was ever called, so the draft
        // is filled here if needed.
        if (!_creationInitialized) OpenNewCharacterCreator();
        // Escape acts like Back. The event is used so that no other control also reacts to it, and
        // the return skips drawing for this event.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        { CreationBack(); Event.current.Use(); return; }
        Ui.TableBackdrop(w, h);
        // The wizard is a fixed 1480 by 840 document centred in the window.
        var r = Ui.Center(w, h, 1480, 840);
        Ui.Document(r, PaperKind.Codex);
        Ui.DocTitle(new Rect(r.x + 72, r.y + 14, 620, 40), "Create your character", UiIcon.Hero);
        GUI.Label(new Rect(r.xMax - 524, r.y + 24, 500, 26),
            "You begin as an independent clan, sworn to no realm.", _italic);
        var scenarios = CreationScenarios();
        // Math.Max keeps the clamp range valid when the list is empty, since Clamp with an upper
        // bound of -1 would misbehave.
        Ui._creationScenario = Mathf.Clamp(_creationScenario, 0, Math.Max(0, scenarios.Count - 1));
        var scenario = scenarios.Count == 0 ? null : scenarios[_creationScenario];
        // On the continent, the realm plan may supply its own scenario, which replaces the listed
        // one. If the plan or its scenario is null, the listed scenario stays.
        if (scenario != null && scenario.Id == "scenario.continent")
            scenario = Ui.CreationRealmPlan()?.Scenario ?? scenario;
        var start = scenario == null ? null : CreationStart(scenario);
        // With no independent start there is nothing to configure, so only a message and a Back
        // button are drawn.
        if (start == null)
        {
            GUI.Label(new Rect(r.x + 24, r.y + 130, 1160, 54), "No independent campaign starts are available.", _heading);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 180, 44), UiIcon.Back, "Back", "Return to the campaign menu.", true, false))
                Ui.Screen = UiScreen.Start;
            return;
        }
        // A reconcile is also needed when the start stays the same but the chosen culture stops
        // being allowed on the continent.
        if (start.Id != _creationStartId || !CultureOnContinent(_creationCulture))
        {
            Ui._creationStartId = start.Id;
            ReconcileCreationStart(start);
        }
        // The tabs share the width left after 24 on each side and 12 between tabs. With five pages
        // that is (1480 - 48 - 48) / 5 = 276.8 each.
        var pageWidth = (r.width - 48 - 12 * (CreationPages.Length - 1)) / CreationPages.Length;

        // Page switcher
        for (var index = 0; index < CreationPages.Length; index++)
        {
            var tab = new Rect(r.x + 24 + index * (pageWidth + 12), r.y + 70, pageWidth, 34);
            // Pages already passed show a check unless they are current, and only pages up to the
            // furthest one reached can be clicked.
            if (Ui.IconButton(tab, index < _creationFurthest && index != _creationPage ? UiIcon.Check : CreationPageIcons[index],
                    (index + 1) + "  " + CreationPages[index], CreationPages[index], index <= _creationFurthest, index == _creationPage))
            {
                Ui._creationPage = index;
                // Jumping straight to the life page always starts at its first stage.
                if (index == 2) Ui._creationStage = 0;
                GUI.FocusControl(null);
            }
        }

        // The body leaves 124 at the top for the title and tabs and 96 at the bottom for the
        // footer. The body is then split into a main panel and a 348-wide summary with a 24 gap
        // between them.
        var body = new Rect(r.x + 24, r.y + 124, r.width - 48, r.height - 124 - 96);
        var panel = new Rect(body.x, body.y, body.width - 372, body.height);
        var summary = new Rect(panel.xMax + 24, body.y, 348, body.height);
        // The realms page and the final page receive both rectangles and draw their own side
        // column. The looks page takes the whole body, and the remaining pages draw the shared
        // summary.
        switch (_creationPage)
        {
            case 0: Ui.DrawCreationRealms(panel, summary); break;
            case 1: DrawCreationIdentity(panel, start); DrawCreationSummary(summary); break;
            case 2: Ui.DrawCreationLife(panel); DrawCreationSummary(summary); break;
            case 3: Ui.DrawCreationLooks(body); break;
            case 4: DrawCreationHeraldry(panel); DrawCreationSummary(summary); break;
            default: Ui.DrawCreationStartPage(panel, summary, scenarios, scenario, start); break;
        }

        // The options are built on every event, so the footer always shows the current first
        // problem. The checks run in order: clan name, then realms, then the validator's first
        // message. An empty result enables Next and Begin.
        var options = CreationOptions(scenario, start);
        // A clan always needs a name before the campaign's own checks are worth showing. No realm
        // ticked leaves the options' realms empty, which reads as the usual twelve, so the realms
        // page's rule refuses it here.
        var error = string.IsNullOrWhiteSpace(_creationClan)
            ? "Enter a clan name."
            : scenario.Id == "scenario.continent" && Ui.CreationRealmIds().Count == 0 ? TabsBannerlord.Core.World.ProceduralWorld.RealmsError(null)
            : CampaignFactory.ValidateOptions(_p.Content, options).FirstOrDefault() ?? "";
        Ui.PanelFooter(r);
        if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 180, 44), UiIcon.Back, "Back",
                _creationPage == 0 ? "Back to the campaign menu. Your draft is kept. [Escape]" : "Back a step. [Escape]"))
            CreationBack();
        // With nothing to fix, the footer shows the plugin's latest notice instead.
        GUI.Label(new Rect(r.x + 224, r.yMax - 64, r.width - 520, 50), string.IsNullOrEmpty(error) ? _p.Notice ?? "" : error, _small);
        // Every page but the last offers Next. Returning right after advancing keeps the rest of
        // this event from drawing with the new page number.
        if (_creationPage < CreationPages.Length - 1)
        {
            var next = CreationNextLabel();
            if (Ui.IconButton(new Rect(r.xMax - 274, r.yMax - 64, 250, 44), UiIcon.Play, "Next: " + next,
                    "Continue to " + next + ".", string.IsNullOrEmpty(error), true))
            { CreationNext(); return; }
        }
        else if (Ui.IconButton(new Rect(r.xMax - 274, r.yMax - 64, 250, 44), UiIcon.Play, "Begin campaign",
                     "Create a new save slot with this character.", string.IsNullOrEmpty(error), true))
        {
            // The id is "cmp-" plus the first 16 of the 32 hex digits of a new GUID in "N" format.
            options.CampaignId = "cmp-" + Guid.NewGuid().ToString("N")[..16];
            // The slot is named from the player and the start without its prefix, so "Ada" with
            // "start.north" gives "Ada-north".
            _p.StartNewCampaign(options, _p.NewCampaignSlot(options.PlayerName + "-" + start.Id.Replace("start.", "")));
            // Dropping the cached save list makes the load screen rebuild it with the new slot.
            Ui._saveList = null;
            // The draft and preview are dropped only if starting actually switched to the map.
            // Otherwise they stay, so the player can try again.
            if (Screen == UiScreen.Map) { Ui._creationInitialized = false; DisposeCreationPreview(); }
        }
    }

    /// <summary>The identity page: who the character is, which culture they come from, and what
    /// kind of fighter they are. Culture carries the archetypes and starting clothes, so it is chosen
    /// here with the archetypes beneath it.</summary>
    internal void DrawCreationIdentity(Rect r, PlayerStartDef start)
    {
        // The page has two columns with a 20 gap. The name field gives up 190 of its column to the
        // Man and Woman buttons.
        var half = (r.width - 20) / 2f;
        Ui.SectionLabel(new Rect(r.x, r.y, half, 20), "Character name");
        Ui.SectionLabel(new Rect(r.x + half + 20, r.y, half, 20), "Clan name");
        var name = GUI.TextField(new Rect(r.x, r.y + 28, half - 190, 40), _newName ?? "", 40, _field);
        if (Ui.IconButton(new Rect(r.x + half - 180, r.y + 28, 86, 40), UiIcon.Hero, "Man", "A man. Either way, your battle archetype decides your TABS unit.", true, _creationSex == HeroSex.Male))
            Ui._creationSex = HeroSex.Male;
        if (Ui.IconButton(new Rect(r.x + half - 88, r.y + 28, 88, 40), UiIcon.Hero, "Woman", "A woman. Either way, your battle archetype decides your TABS unit.", true, _creationSex == HeroSex.Female))
            Ui._creationSex = HeroSex.Female;
        // Renaming the character updates the clan name only while the player has not typed one and
        // the start has no fixed clan name.
        if (name != _newName)
        {
            Ui._newName = name;
            if (!_creationClanEdited && string.IsNullOrWhiteSpace(start.ClanName)) Ui._creationClan = CreationDefaultClanName();
        }
        var clan = GUI.TextField(new Rect(r.x + half + 20, r.y + 28, half, 40), _creationClan ?? "", 40, _field);
        // Any edit marks the clan as the player's own, even clearing it. An empty clan is then not
        // refilled from the name, and it shows the clan-name error instead.
        if (clan != _creationClan) { Ui._creationClan = clan; Ui._creationClanEdited = true; }

        Ui.SectionLabel(new Rect(r.x, r.y + 94, 760, 20), "Culture");
        Ui.Icon(new Rect(r.xMax - 24, r.y + 92, 22, 22), UiIcon.Info, Ui.Muted, "Culture decides your archetypes, starting clothes and first troops. Wherever you set out from, you start independent.");
        var cultures = _p.Content.Cultures.Where(culture => CultureOnContinent(culture.Id)).ToList();
        const float cellHeight = 58;
        var columns = 4;
        // The rows are rounded up and the last row has no gap below it. With 9 cultures that is 3
        // rows, 166 high, and the visible height is capped at 166. With 13 cultures the grid is
        // 224 high and scrolls.
        var rows = (cultures.Count + columns - 1) / columns;
        // Math.Max keeps at least one row's height when no culture is allowed.
        var gridHeight = Math.Max(cellHeight - 8, rows * cellHeight - 8);
        var cultureView = Math.Min(166f, gridHeight);
        Ui._creationCultureScroll = GUI.BeginScrollView(
            new Rect(r.x, r.y + 124, r.width, cultureView),
            Ui._creationCultureScroll, new Rect(0, 0, r.width - 24, gridHeight));
        // The cell widths leave 24 on the right for the vertical scrollbar.
        var cultureWidth = (r.width - 24 - 10 * (columns - 1)) / columns;
        for (var index = 0; index < cultures.Count; index++)
        {
            var culture = cultures[index];
            var cell = new Rect(index % columns * (cultureWidth + 10), index / columns * cellHeight, cultureWidth, 50);
            // The button is evaluated first, so it is drawn on every event. Clicking the already
            // chosen culture changes nothing.
            if (Ui.UiButton(cell, GUIContent.none, _button) && _creationCulture != culture.Id)
            {
                Ui._creationCulture = culture.Id; Ui._creationCultureEdited = true;
                // A new culture brings its own archetypes, so their list starts again from the top.
                Ui._creationArchetypeScroll = Vector2.zero;
            }
            if (_creationCulture == culture.Id) Ui.Outline(cell, Ui.Brass, 2);
            Ui.Icon(new Rect(cell.x + 12, cell.y + 13, 24, 24),
                _creationCulture == culture.Id ? UiIcon.Check : UiIcon.Shield,
                _creationCulture == culture.Id ? Ui.Brass : CampaignUi.Hex(culture.Color));
            GUI.Label(new Rect(cell.x + 46, cell.y + 6, cell.width - 54, 42), culture.Name, _label);
            Ui.Hint(cell, culture.Name + "\nTABS faction: " + culture.TabsFaction);
        }
        GUI.EndScrollView();
        // The culture may have changed during this draw, so the archetype is checked again before
        // the list below is built.
        ReconcileCreationArchetype(start);
        // The archetype section sits below whatever height the culture view took, starting 150
        // down from the panel's top.
        var archetypeY = 150 + cultureView;
        var archetypeHeight = r.height - archetypeY - 30;
        Ui.SectionLabel(new Rect(r.x, r.y + archetypeY, 700, 20), "Battle archetype");
        Ui.Icon(new Rect(r.xMax - 24, r.y + archetypeY - 2, 22, 22), UiIcon.Info, Ui.Muted,
            "The TABS unit you fight as. The ratings below are for auto-resolved battles, not real TABS damage. Skills come from your life story.");
        var units = CharacterCreation.Archetypes(_p.Content, _creationCulture, start);
        const float rowHeight = 96;
        // Three cards per row, with the rows rounded up. The content height is at least the view
        // height, so a short list does not scroll.
        var archetypeRows = (units.Count + 2) / 3;
        Ui._creationArchetypeScroll = GUI.BeginScrollView(
            new Rect(r.x, r.y + archetypeY + 30, r.width, archetypeHeight),
            Ui._creationArchetypeScroll, new Rect(0, 0, r.width - 24, Math.Max(archetypeHeight, archetypeRows * rowHeight)));
        // Each card's width is what remains after two 12 gaps and a 24 scrollbar margin, divided
        // by three.
        var cardWidth = (r.width - 24 - 24) / 3;
        for (var index = 0; index < units.Count; index++)
        {
            var unit = units[index];
            var card = new Rect(index % 3 * (cardWidth + 12), index / 3 * rowHeight, cardWidth, 86);
            if (Ui.UiButton(card, GUIContent.none, _button)) Ui._creationArchetype = unit.Id;
            if (_creationArchetype == unit.Id) Ui.Outline(card, Ui.Brass, 2);
            Ui.Icon(new Rect(card.x + 14, card.y + 13, 28, 28), CreationUnitIcon(unit));
            GUI.Label(new Rect(card.x + 54, card.y + 10, card.width - 90, 30), unit.Name, _heading);
            if (_creationArchetype == unit.Id) Ui.Icon(new Rect(card.xMax - 30, card.y + 12, 20, 20), UiIcon.Check);
            var third = (card.width - 28) / 3f;
            // The "0.#" format drops a zero tenth, so 12.0 shows as "12" and 7.5 as "7.5".
            Ui.IconValue(new Rect(card.x + 14, card.y + 51, third - 6, 23), UiIcon.Sword, unit.Attack.ToString("0.#"), "Auto-resolution attack rating");
            Ui.IconValue(new Rect(card.x + 14 + third, card.y + 51, third - 6, 23), UiIcon.Shield, unit.Defense.ToString("0.#"), "Auto-resolution defense rating");
            Ui.IconValue(new Rect(card.x + 14 + third * 2, card.y + 51, third - 6, 23), UiIcon.Health, unit.Health.ToString("0.#"), "Auto-resolution health rating");
            Ui.Hint(new Rect(card.x, card.y, card.width, 42), unit.Name + " · " + unit.Role + " · Tier " + unit.Tier + "\n" + unit.Notes);
        }
        GUI.EndScrollView();
    }

    /// <summary>Heraldry as its own step: the banner drawn large beside the banner and emblem
    /// colours, and the emblems to choose from a page at a time.</summary>
    internal void DrawCreationHeraldry(Rect r)
    {
        // The left column, 344 wide, shows the large banner and clan name. The colour controls
        // start 28 past that column, at 372.
        Ui.Surface(new Rect(r.x, r.y, 344, r.height));
        Ui.DrawCreationBanner(new Rect(r.x + 58, r.y + 66, 228, 260), _creationColor, _creationSymbol, _creationEmblemColor);
        GUI.Label(new Rect(r.x + 24, r.y + 360, 296, 56), _creationClan, _heading);
        Ui.IconValue(new Rect(r.x + 24, r.y + 470, 296, 28), UiIcon.Flag, "Clan banner",
            "Your clan's colours and emblem, carried by your warband on the map.");
        var fieldX = r.x + 372;
        var field = r.width - 372;

        Ui.SectionLabel(new Rect(fieldX, r.y + 8, 300, 22), "Banner colour");
        GUI.Label(new Rect(fieldX + 310, r.y + 8, field - 310, 22), CreationColourName(_creationColor), _small);
        const float barSwatch = 38, barTop = 36, barH = 84;
        // Each preset swatch stores its exact hex value, which is what lets CreationColourName
        // show a name for it.
        var barColours = TabsBannerlord.Core.Content.CharacterCreation.BannerColors;
        var barW = (field - 8 * (barColours.Length - 1)) / barColours.Length;
        for (var index = 0; index < barColours.Length; index++)
            if (CreationColourSwatch(new Rect(fieldX + index * (barW + 8), r.y + barTop, barW, barSwatch),
                    CampaignUi.Hex(barColours[index]), _creationColor == barColours[index], CreationColourName(barColours[index])))
                Ui._creationColor = barColours[index];
        // The bars allow free colour picking. They return a new colour string when one is picked
        // and null when nothing changed.
        var pickedColour = Ui.DrawColourBars(new Rect(fieldX, r.y + barTop + barSwatch + 8, field, barH), 0, _creationColor, CampaignUi.Hex(_creationColor));
        if (pickedColour != null) Ui._creationColor = pickedColour;

        Ui.SectionLabel(new Rect(fieldX, r.y + 180, 300, 22), "Emblem colour");
        // An empty emblem colour means automatic.
        GUI.Label(new Rect(fieldX + 310, r.y + 180, field - 310, 22), _creationEmblemColor.Length == 0 ? "Automatic" : CreationColourName(_creationEmblemColor), _small);
        // The emblem choices are automatic, white, black, and then every banner colour, in that
        // order.
        var emblemColours = new[] { "", EmblemWhite, EmblemBlack }.Concat(barColours).ToArray();
        var emblemW = (field - 8 * (emblemColours.Length - 1)) / emblemColours.Length;
        // The automatic emblem colour depends on the banner colour. It paints the Auto swatch and
        // seeds the emblem bars.
        var automaticEmblem = CharacterBannerPanel.AutomaticEmblem(CampaignUi.Hex(_creationColor));
        for (var index = 0; index < emblemColours.Length; index++)
        {
            var swatch = new Rect(fieldX + index * (emblemW + 8), r.y + 208, emblemW, 38);
            var automatic = emblemColours[index].Length == 0;
            if (CreationColourSwatch(swatch, automatic ? automaticEmblem : CampaignUi.Hex(emblemColours[index]),
                    _creationEmblemColor == emblemColours[index], automatic ? "Automatic: black or white, whichever stands out on the banner." : CreationColourName(emblemColours[index])))
                Ui._creationEmblemColor = emblemColours[index];
            if (automatic) GUI.Label(new Rect(swatch.x, swatch.y + 8, swatch.width, 22), "Auto", _mapLabel);
        }
        // While the emblem colour is automatic, the bars start from the computed colour. Picking
        // from them stores a concrete colour, which turns automatic off.
        var pickedEmblem = Ui.DrawColourBars(new Rect(fieldX, r.y + 254, field, barH), 1,
            _creationEmblemColor, _creationEmblemColor.Length == 0 ? automaticEmblem : CampaignUi.Hex(_creationEmblemColor));
        if (pickedEmblem != null) Ui._creationEmblemColor = pickedEmblem;

        var symbols = TabsBannerlord.Core.Content.CharacterCreation.BannerSymbols;
        const int symbolColumns = 4, symbolRows = 2;
        const float symbolGap = 12, symbolHeader = 44;
        var symbolsPerPage = symbolColumns * symbolRows;
        // Eight emblems fit on each page and the page count is rounded up, with a minimum of one.
        // For example, 19 emblems give 3 pages.
        var symbolPages = Math.Max(1, (symbols.Length + symbolsPerPage - 1) / symbolsPerPage);
        // The page is clamped in case the emblem list is shorter than the stored page assumes.
        Ui._creationEmblemPage = Mathf.Clamp(_creationEmblemPage, 0, symbolPages - 1);

        // The page arrows and counter are right-aligned against the panel's right edge.
        var bannerX = r.xMax;
        var symbolsY = r.y + 352;
        Ui.SectionLabel(new Rect(fieldX, symbolsY + 6, 80, 22), "Emblem");
        GUI.Label(new Rect(fieldX + 92, symbolsY + 6, 240, 22), CampaignUi.CreationEmblemName(_creationSymbol), _small);
        if (Ui.IconButton(new Rect(bannerX - 140, symbolsY, 32, 32), UiIcon.Back, "", "Previous emblems", _creationEmblemPage > 0, false))
        { Ui._creationEmblemPage--; GUI.FocusControl(null); }
        var pageLabel = new Rect(bannerX - 106, symbolsY, 64, 32);
        GUI.Label(pageLabel, (_creationEmblemPage + 1) + " / " + symbolPages, _mapLabel);
        Ui.Hint(pageLabel, symbols.Length + " emblems. Browsing pages keeps your selected banner.");
        if (Ui.IconButton(new Rect(bannerX - 32, symbolsY, 32, 32), UiIcon.Play, "", "Next emblems", _creationEmblemPage < symbolPages - 1, false))
        { Ui._creationEmblemPage++; GUI.FocusControl(null); }
        var first = _creationEmblemPage * symbolsPerPage;
        // The last page may be partly filled. With 19 emblems, the third page starts at index 16
        // and shows 3.
        var pageCount = Math.Min(symbolsPerPage, symbols.Length - first);
        var cardW = (field - symbolGap * (symbolColumns - 1)) / symbolColumns;
        // Card height is capped at 108. Otherwise the height left below the header is shared by
        // the two rows, with a 10 gap between them.
        var cardH = Math.Min(108, (r.yMax - (symbolsY + symbolHeader) - 10 * (symbolRows - 1)) / symbolRows);
        for (var index = 0; index < pageCount; index++)
        {
            var symbol = symbols[first + index];
            var card = new Rect(fieldX + index % symbolColumns * (cardW + symbolGap), symbolsY + symbolHeader - 2 + index / symbolColumns * (cardH + 10), cardW, cardH);
            if (Ui.UiButton(card, GUIContent.none, _button)) Ui._creationSymbol = symbol;
            var selected = _creationSymbol == symbol;
            // The emblem glyph is at most 58 square and always leaves at least 24 of card height
            // around it.
            var emblem = Math.Min(58, cardH - 24);
            Ui.DrawCreationEmblem(new Rect(card.center.x - emblem / 2, card.center.y - emblem / 2, emblem, emblem), symbol,
                selected ? Ui.Brass : Ui.Paper);
            if (selected) { Ui.Outline(card, Ui.Brass, 2); Ui.Icon(new Rect(card.xMax - 26, card.y + 7, 18, 18), UiIcon.Check, Ui.Brass); }
            Ui.Hint(card, CampaignUi.CreationEmblemName(symbol));
        }
    }

    /// <summary>
    /// The button is drawn first so the inset colour and the selection marks paint over it. The
    /// method returns whether the swatch was clicked.
    /// </summary>
    private bool CreationColourSwatch(Rect swatch, Color color, bool selected, string hint)
    {
        var pressed = Ui.UiButton(swatch, GUIContent.none, _button);
        Ui.Fill(new Rect(swatch.x + 5, swatch.y + 5, swatch.width - 10, swatch.height - 10), color);
        if (selected)
        {
            Ui.Outline(swatch, Ui.Paper, 2);
            Ui.Fill(new Rect(swatch.center.x - 10, swatch.center.y - 10, 20, 20), CampaignUi.Night);
            Ui.Icon(new Rect(swatch.center.x - 8, swatch.center.y - 8, 16, 16), UiIcon.Check, CampaignUi.Daylight);
        }
        Ui.Hint(swatch, hint);
        return pressed;
    }

    /// <summary>
    /// The preset colours map to names, and any other colour shows as its upper-cased text. Null
    /// gives an empty string.
    /// </summary>
    internal static string CreationColourName(string color) => color switch
    {
        "#d9a441" => "Gold",
        "#3f6fb5" => "Blue",
        "#b5413f" => "Crimson",
        "#56865c" => "Forest",
        "#498d91" => "Teal",
        "#8564a6" => "Violet",
        "#c6c0a5" => "Ivory",
        "#ad633f" => "Copper",
        EmblemWhite => "White",
        EmblemBlack => "Black",
        _ => (color ?? "").ToUpperInvariant(),
    };

    /// <summary>
    /// Writes the current draft into the host's single Hero and returns that same object, so the
    /// preview always reads the latest choices.
    /// </summary>
    internal Hero CreationHero()
    {
        _creationHero.Name = string.IsNullOrWhiteSpace(_newName) ? "Your character" : _newName.Trim();
        _creationHero.UnitId = _creationArchetype ?? "";
        _creationHero.CultureId = _creationCulture ?? "";
        _creationHero.Sex = _creationSex;
        _creationHero.Loadout = _creationLooks;
        return _creationHero;
    }

    internal void DrawCreationFigure(Rect view, bool buttons)
    {
        Ui.ViewBackdrop(view);
        // The preview is built lazily and lives until DisposeCreationPreview is called.
        if (_creationPreview == null) Ui._creationPreview = new HeroPreview();
        var hero = CreationHero();
        var input = Event.current;
        // With buttons, the bottom 46 is kept for the row of turn buttons, and only the area above
        // it renders and takes drags.
        var drag = buttons ? new Rect(view.x, view.y, view.width, view.height - 46) : view;
        // Rendering happens only on repaint and once the unit database is ready. The texture is
        // sized in real pixels by applying the UI scale.
        if (input.type == EventType.Repaint && TabsAdapter.DatabaseReady)
        {
            // A non-negative _creationSizeDrag overrides the size from CreationSize.
            _creationPreview.Show(null, hero, _creationSizeDrag >= 0 ? _creationSizeDrag : Ui.CreationSize());
            _creationPreview.Render(Mathf.RoundToInt(drag.width * _scale), Mathf.RoundToInt(drag.height * _scale));
            if (_creationPreview.Ready) GUI.DrawTexture(drag, _creationPreview.Texture, ScaleMode.StretchToFill, false);
        }
        // Until a frame is ready this shows why: the database is still loading, the preview
        // reported an error, or it is still preparing.
        if (!_creationPreview.Ready || !TabsAdapter.DatabaseReady)
            GUI.Label(new Rect(drag.x + 16, drag.center.y - 30, drag.width - 32, 60),
                !TabsAdapter.DatabaseReady ? "Waiting for the game's units to load…" :
                _creationPreview.Error.Length > 0 ? _creationPreview.Error : "Preparing the preview…",
                _small);

        // A left press inside the view captures the hot control, drags turn the figure, and
        // release lets it go. Dragging 100 pixels to the right calls Rotate(-60).
        var control = GUIUtility.GetControlID(FocusType.Passive);
        switch (input.GetTypeForControl(control))
        {
            case EventType.MouseDown when input.button == 0 && drag.Contains(input.mousePosition):
                GUIUtility.hotControl = control; input.Use(); break;
            case EventType.MouseDrag when GUIUtility.hotControl == control:
                _creationPreview.Rotate(-input.delta.x * 0.6f); input.Use(); break;
            case EventType.MouseUp when GUIUtility.hotControl == control:
                GUIUtility.hotControl = 0; input.Use(); break;
        }
        Ui.Hint(drag, "Drag to turn. Shows archetype, clothes, colours and size, but no weapons.");

        // The summary draws the figure without buttons, so it stops here.
        if (!buttons) return;
        // The three buttons share the width, with two 6 gaps between them.
        var buttonWidth = (view.width - 12) / 3;
        var row = view.yMax - 38;
        if (Ui.Button(new Rect(view.x, row, buttonWidth, 36), "Turn left", true, false)) _creationPreview.Rotate(45);
        if (Ui.Button(new Rect(view.x + 6 + buttonWidth, row, buttonWidth, 36), "Front", true, false)) _creationPreview.ResetView();
        if (Ui.Button(new Rect(view.x + 12 + buttonWidth * 2, row, buttonWidth, 36), "Turn right", true, false)) _creationPreview.Rotate(-45);
    }

    internal void DrawCreationSummary(Rect r)
    {
        Ui.Surface(r);
        // The figure fills the top 270. The small banner then draws over its top-left corner.
        DrawCreationFigure(new Rect(r.x + 10, r.y + 10, r.width - 20, 270), false);
        Ui.DrawCreationBanner(new Rect(r.x + 18, r.y + 18, 34, 42), _creationColor, _creationSymbol, _creationEmblemColor);
        GUI.Label(new Rect(r.x + 18, r.y + 288, r.width - 36, 30), string.IsNullOrWhiteSpace(_newName) ? "Your character" : _newName, _heading);
        var culture = _p.Content.Cultures.Get(_creationCulture);
        var unit = _p.Content.Units.Get(_creationArchetype);
        // Age is left out of the line when the age setting does not map to a starting age.
        var age = CharacterCreation.StartingAge(_creationAge);
        var line = (culture?.Name ?? "Choose a culture") + " · " + (unit?.Name ?? "Choose an archetype") +
                   " · " + (_creationSex == HeroSex.Female ? "woman" : "man") + (age != null ? ", " + age.Age : "");
        GUI.Label(new Rect(r.x + 18, r.y + 318, r.width - 36, 22), line, _small);
        Ui.Hint(new Rect(r.x + 18, r.y + 288, r.width - 36, 52), _newName + "\n" + _creationClan + "\n" + line);
        Ui.Divider(r.x + 18, r.y + 348, r.width - 36);
        Ui.SectionLabel(new Rect(r.x + 18, r.y + 358, r.width - 120, 20), "Starting skills");
        // The unspent focus is the age's free pool minus everything placed by hand. For example, a
        // pool of 4 with 1 placed shows "3 focus left".
        var placed = Ui.CreationPlacedFocus().Values.Sum();
        var pool = CharacterCreation.FreeFocusPool(_creationAge);
        GUI.Label(new Rect(r.xMax - 118, r.y + 354, 100, 22), (pool - placed) + " focus left", _small);
        Ui.Hint(new Rect(r.xMax - 118, r.y + 354, 100, 22), "Unspent focus. Place it on the Age step, or later from the Character screen.");
        DrawCreationSkillGrid(new Rect(r.x + 18, r.y + 384, r.width - 36, r.yMax - r.y - 394));
    }

    /// <summary>Skills listed two to a row for the create-character page, each with its focus pips
    /// and current value.</summary>
    internal void DrawCreationSkillGrid(Rect r)
    {
        var skills = Ui.CreationSkills();
        var stages = Ui.CreationStageFocus();
        var placed = Ui.CreationPlacedFocus();
        const int columns = 2;
        // Skills sit two per row, rounded up, and the rows split the rect's height evenly.
        var rows = (SkillIds.All.Length + columns - 1) / columns;
        var rowHeight = r.height / Math.Max(1, rows);
        var cellWidth = (r.width - 10) / columns;
        for (var index = 0; index < SkillIds.All.Length; index++)
        {
            var id = SkillIds.All[index];
            // A skill the draft has no value for shows 5.
            var value = skills.TryGetValue(id, out var stored) ? stored : 5;
            // Focus from life stages and focus placed by hand are kept apart so the pips can
            // colour them differently.
            var storedFocus = stages.TryGetValue(id, out var stage) ? stage : 0;
            var handFocus = placed.TryGetValue(id, out var hand) ? hand : 0;
            var cell = new Rect(r.x + index % columns * (cellWidth + 10), r.y + index / columns * rowHeight, cellWidth, rowHeight - 2);
            var mid = cell.center.y;
            const float pipsWidth = 57, valueWidth = 34;
            Ui.Icon(new Rect(cell.x, mid - 9, 18, 18), CampaignUi.CharacterSkillIcon(id));
            var nameWidth = cellWidth - 24 - pipsWidth - valueWidth - 10;
            // The style is built only once, but its text colour is copied from the small style
            // every time, so it follows any change to that colour.
            var nameStyle = _skillLine ??= CampaignUi.NoWrap(_small);
            nameStyle.normal.textColor = _small.normal.textColor;
            GUI.Label(new Rect(cell.x + 24, mid - 11, nameWidth, 22), Ui.FitLine(CampaignUi.CharacterSkillName(id), nameStyle, nameWidth), nameStyle);
            DrawFocusPips(new Rect(cell.xMax - valueWidth - pipsWidth - 4, mid - 4, pipsWidth, 8), storedFocus, handFocus);
            GUI.Label(new Rect(cell.xMax - valueWidth, mid - 13, valueWidth, 26), value.ToString(), _heading);
            // The hint compares the total focus from both sources against the cap of 5.
            Ui.Hint(cell, CampaignUi.CharacterSkillName(id) + " " + value +
                " · focus " + (storedFocus + handFocus) + " / " + 5 +
                "\nBase " + (id == "riding" ? 15 : 5) + " plus your life story's bonuses. " +
                "Each focus point adds 20% to this skill's learning." + "\n" + CampaignUi.CharacterSkillEffect(id));
        }
    }

    /// <summary>
    /// Draws five pips. The first pips, one per stage focus, use one colour, the next ones, one per
    /// hand-placed focus, use another, and the rest are hollow. With 2 from stages and 1 by hand,
    /// pips 1–2 show stage colour, pip 3 hand colour, and pips 4–5 are empty. Totals above five
    /// simply fill every pip.
    /// </summary>
    internal void DrawFocusPips(Rect r, int fromStages, int fromHand)
    {
        const int focusCap = 5;
        var pipWidth = (r.width - 3 * (focusCap - 1)) / focusCap;
        for (var index = 0; index < focusCap; index++)
        {
            var pip = new Rect(r.x + index * (pipWidth + 3), r.y, pipWidth, r.height);
            if (index < fromStages + fromHand) Ui.Fill(pip, index < fromStages ? (_onPaper ? Ui.Paper : Ui.Brass) : (_onPaper ? Ui.Rubric : Ui.Paper));
            else { Ui.Fill(pip, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.12f)); Ui.Outline(pip, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.85f), 1f); }
        }
    }

    /// <summary>
    /// A null unit or role shows the hero icon, and any role not listed here shows the sword.
    /// </summary>
    internal static UiIcon CreationUnitIcon(UnitDef unit) => unit?.Role switch
    {
        null => UiIcon.Hero,
        TroopRole.Ranged => UiIcon.Bow,
        TroopRole.Cavalry => UiIcon.Horse,
        TroopRole.Support => UiIcon.Surgeon,
        TroopRole.Monster => UiIcon.Monster,
        TroopRole.Siege => UiIcon.Siege,
        _ => UiIcon.Sword,
    };
}
