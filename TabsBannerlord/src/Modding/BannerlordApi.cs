using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Plugin;
using UnityEngine;
using UnityEngine.UI;

namespace TabsBannerlord.Modding;

/// <summary>What a battle turned out as, handed to the ended hook.</summary>
public sealed class BattleInfo
{
    /// <summary>The encounter's id, the same one the rest of the game uses to find it.</summary>
    public string EncounterId = "";

    /// <summary>What kind of encounter it was.</summary>
    public EncounterKind Kind;

    /// <summary>Whether it was the step into a town.</summary>
    public bool IsTownVisit;

    /// <summary>Only true in the ended hook -- false while it is still running, so one event serves both.</summary>
    public bool Ended;

    /// <summary>How the battle ended, the player's view. Set when it ends.</summary>
    public bool PlayerWon;
}

/// <summary>A window a mod asked for, handed back so the mod can tell whether it is open.</summary>
public sealed class ModWindow
{
    /// <summary>Whether the player has it open right now.</summary>
    public bool IsOpen => ReferenceEquals(BannerlordApi.OpenWindow, this);

    /// <summary>Opens it; a no-op while the mod is switched off.</summary>
    public void Open()
    {
        if (BannerlordApi.IsModEnabled(ModId))
        {
            BannerlordApi.OpenWindow = this;
        }
    }

    /// <summary>Shuts it, if it is the one that is open.</summary>
    public void Close()
    {
        if (IsOpen)
        {
            BannerlordApi.OpenWindow = null;
        }
    }

    internal string ModId = "";

    public string Title = "";

    public float Width;

    public float Height;

    internal Action<Rect> Draw;
}

/// <summary>
/// The mod API <b>N2</b>. A C# mod subscribes to campaign time, battles and campaign events, adds
/// buttons and small windows to the map, draws with the game's own look, and registers a map model.
/// Content that needs no code does none of that -- see CONTENT_PACKS.md.
///
/// A mod is a separate C# project. Nothing a mod does catches the mod: a handler that throws is
/// logged, and the campaign carries on.
/// </summary>
public static class BannerlordApi
{
    /// <summary>Kept at one until something breaks, so old mods keep loading.</summary>
    public const int ApiVersion = 1;

    private static BannerlordPlugin Plugin => BannerlordPlugin.Instance;

    /// <summary>The current campaign, null before one is started or loaded.</summary>
    public static Campaign Campaign => Plugin?.Campaign;

    /// <summary>Every prefab, XML definition and PNG the game shipped, for the picker mods present (<b>D1</b>).</summary>
    public static ContentDatabase Content => Plugin?.Content;

    /// <summary>True while a battle ticks, so a mod's button can be greyed out there.</summary>
    public static bool InBattle => Plugin?.ActiveBattle != null;

    /// <summary>Registers the mod.</summary>
    /// <param name="id">A short lower-case id that is unlikely to collide; use your plugin's GUID.</param>
    public static void RegisterMod(string id, string name, string version, string author = "")
    {
        if (string.IsNullOrEmpty(id))
        {
            throw new ArgumentException("A mod needs an id.", nameof(id));
        }

        ModRegistry.RegisterCode(id, name, version, author);
    }

    /// <summary>Whether the player has left it switched on -- content does not need this check, it is applied already.</summary>
    public static bool IsModEnabled(string id)
    {
        return ModRegistry.IsEnabled(id ?? "");
    }

    // --- campaign hooks ------------------------------------------------------------------

    /// <summary>Called once a campaign is started, and again after each Load -- a fresh world to set up.</summary>
    public static void OnCampaignStarted(string modId, Action<Campaign> handler)
    {
        Add(CampaignStarted, modId, handler);
    }

    /// <summary>Called once an hour passes in the campaign.</summary>
    public static void OnHourPassed(string modId, Action<Campaign> handler)
    {
        Add(HourHandlers, modId, handler);
    }

    /// <summary>Called once a day passes in the campaign.</summary>
    public static void OnDayPassed(string modId, Action<Campaign> handler)
    {
        Add(DayHandlers, modId, handler);
    }

    /// <summary>Called after every campaign event is applied -- combat, parties, settlements, faction turns.</summary>
    public static void OnCampaignEvent(string modId, Action<Campaign, CampaignEvent> handler)
    {
        Add(EventHandlers, modId, handler);
    }

    /// <summary>Called once, on the first campaign frame a battle is running.</summary>
    public static void OnBattleStarted(string modId, Action<BattleInfo> handler)
    {
        Add(BattleStarted, modId, handler);
    }

    /// <summary>
    /// Called once, on the first campaign frame after a battle finishes, with how it ended -- so a
    /// mod can tear down what it built for it.
    /// </summary>
    public static void OnBattleEnded(string modId, Action<BattleInfo> handler)
    {
        Add(BattleEnded, modId, handler);
    }

    private static void Add<T>(List<Handler<T>> list, string modId, T handler)
        where T : class
    {
        // This runs before the null check, so a bad modId is reported ahead of a missing handler.
        Known(modId);
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        list.Add(new Handler<T> { ModId = modId, Action = handler });
    }

    // Calls each enabled mod's handler on a copy of the list, so a handler may subscribe more.
    private static void Run<T>(List<Handler<T>> list, Action<T> call, string what)
    {
        // The copy is taken before the loop, so handlers added during a run are first called on
        // the next run, and disabled mods are skipped on every run without being removed.
        foreach (Handler<T> handler in list.ToList())
        {
            if (!ModRegistry.IsEnabled(handler.ModId))
            {
                continue;
            }

            // One handler throwing is reported and the others in the list still run.
            try
            {
                call(handler.Action);
            }
            catch (Exception ex)
            {
                Report(handler.ModId, what, ex);
            }
        }
    }

    // --- UI: buttons and windows on the map ----------------------------------------------

    /// <summary>
    /// A button on the map's button bar, with the game's ink-paper look.
    /// </summary>
    public static void AddMapButton(string modId, string label, string tooltip, Action onClick)
    {
        Known(modId);
        if (onClick == null)
        {
            throw new ArgumentNullException(nameof(onClick));
        }

        Buttons.Add(new MapButton { ModId = modId, Label = label ?? "", Tooltip = tooltip ?? "", Click = onClick });
    }

    /// <summary>
    /// A window drawn large, modal, in the same language as the game's lists and picking screens.
    /// The callback draws inside a group the size of the window's body, so it works in (0,0) coordinates.
    /// </summary>
    public static ModWindow AddWindow(string modId, string title, float width, float height, Action<Rect> draw)
    {
        Known(modId);
        if (draw == null)
        {
            throw new ArgumentNullException(nameof(draw));
        }

        return new ModWindow { ModId = modId, Title = title ?? "", Width = width, Height = height, Draw = draw };
    }

    /// <summary>A small note at the bottom of the screen.</summary>
    public static void ShowMessage(string text)
    {
        if (string.IsNullOrEmpty(text) || Plugin == null)
        {
            return;
        }

        Plugin.Ui._toasts.Add((text, Time.unscaledTime + 5f, null));
    }

    /// <summary>A button drawn the game's way, for mods that draw their own windows. Returns true on the click.</summary>
    public static bool Button(Rect r, string text, bool enabled = true)
    {
        return Plugin != null && Plugin.Ui.Button(r, text, enabled);
    }

    /// <summary>Body text, muted the way the game does it.</summary>
    public static void Label(Rect r, string text)
    {
        if (Plugin != null)
        {
            GUI.Label(r, text, Plugin.Ui._muted);
        }
    }

    /// <summary>A heading.</summary>
    public static void Heading(Rect r, string text)
    {
        if (Plugin != null)
        {
            GUI.Label(r, text, Plugin.Ui._heading);
        }
    }

    // --- map model hook ------------------------------------------------------------------

    /// <summary>
    /// A model for a map sprite -- a fort, a quarry, anything a definition's <c>ModelKey</c> names.
    /// Return it once and it is kept; it must keep working after it goes destroyed (disable it rather
    /// than Destroy). A definition that names nothing answering keeps its disc.
    /// </summary>
    public static void RegisterModel(string modId, string key, GameObject prefab)
    {
        Known(modId);
        if (prefab == null)
        {
            throw new ArgumentNullException(nameof(prefab));
        }

        // A disabled mod's model is never registered, so switching the mod on later does not bring
        // it back until it registers again.
        if (IsModEnabled(modId))
        {
            ModRegistry.RegisterModel(key, () => prefab);
        }
    }

    /// <summary>A model made on first use -- keeps startup cheap and waits for the mod to be ready.</summary>
    public static void RegisterModel(string modId, string key, Func<GameObject> make)
    {
        Known(modId);
        if (make == null)
        {
            throw new ArgumentNullException(nameof(make));
        }

        if (IsModEnabled(modId))
        {
            ModRegistry.RegisterModel(key, make);
        }
    }

    /// <summary>An icon a definition's <c>Icon</c> names ("mod:your_name").</summary>
    public static void RegisterIcon(string modId, string name, Texture2D texture)
    {
        Known(modId);
        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }

        if (IsModEnabled(modId))
        {
            ModRegistry.RegisterIcon(name, texture);
        }
    }

    private static void Known(string modId)
    {
        if (string.IsNullOrEmpty(modId))
        {
            throw new ArgumentException("Pass your mod's id.", nameof(modId));
        }

        // Code mods call RegisterMod first; this quiet fallback lets a tool's UI work before then.
        if (ModRegistry.Mods.All(m => m.Id != modId))
        {
            ModRegistry.RegisterCode(modId, modId, "", "");
        }
    }

    // --- delivery, called from CampaignUi ------------------------------------------------

    internal static ModWindow OpenWindow;

    private static Campaign _watched;
    private static object _battle;
    private static BattleInfo _battleInfo;

    /// <summary>
    /// Called from the campaign UI each frame, this turns changes of campaign and battle into
    /// one-shot calls, so each handler fires on a transition and never on every tick.
    /// </summary>
    internal static void Tick()
    {
        // Switching save or starting over hands the API a fresh world to set up.
        Campaign c = Plugin?.Campaign;
        // A new campaign (start, Load or none) detaches the API's handlers from the old one first,
        // so a replaced campaign does not keep calling mods with a world that is gone.
        if (c != _watched)
        {
            if (_watched != null)
            {
                _watched.HourPassed -= Hour;
                _watched.DayPassed -= Day;
                _watched.EventRaised -= Event;
            }

            _watched = c;
            // Any open window belonged to the old world, so it is closed rather than carried
            // across.
            OpenWindow = null;
            if (c != null)
            {
                c.HourPassed += Hour;
                c.DayPassed += Day;
                c.EventRaised += Event;
                // This runs after the subscriptions above, so an hour or event raised inside a
                // started handler already reaches the mods.
                Run(CampaignStarted, h => h(c), "OnCampaignStarted");
            }
        }

        // Battles: a transition is the event, so a mod is not asked once a tick.
        BattleSession b = Plugin?.ActiveBattle;
        // Going straight from one battle to another ends the first and starts the second in the
        // same tick; ended always runs before started.
        if (b != _battle)
        {
            // _battleInfo can be null only if the watched battle was never set up here, and then
            // no ended call is made for it.
            if (_battle != null && _battleInfo != null)
            {
                BattleInfo ended = _battleInfo;
                ended.Ended = true;
                // The result is read at the moment of the transition, so it counts only if the
                // campaign has already written its report for this encounter id.
                ended.PlayerWon = PlayerWon(ended.EncounterId);
                Run(BattleEnded, h => h(ended), "OnBattleEnded");
            }

            _battle = b;
            // Cleared before the next battle is built, so a battle never sees the previous one's
            // info object.
            _battleInfo = null;
            if (b != null)
            {
                _battleInfo = new BattleInfo
                {
                    EncounterId = b.Manifest?.EncounterId ?? "",
                    Kind = b.Plan.Encounter.Kind,
                    IsTownVisit = b.IsTownVisit,
                };
                // Copied to a local so the lambda keeps this object even if _battleInfo changes
                // while handlers run.
                BattleInfo started = _battleInfo;
                Run(BattleStarted, h => h(started), "OnBattleStarted");
            }
        }
    }

    // Read from the campaign's last report, and only when that report is this encounter's.
    private static bool PlayerWon(string encounterId)
    {
        // Any null on the way, or a report for a different encounter, reads as a loss instead of
        // throwing.
        BattleReport r = Plugin?.Campaign?.State.Player.LastReport;
        return r != null && r.EncounterId == encounterId && r.PlayerWon;
    }

    private static void Hour(Campaign c) => Run(HourHandlers, h => h(c), "OnHourPassed");

    private static void Day(Campaign c) => Run(DayHandlers, h => h(c), "OnDayPassed");

    private static void Event(Campaign c, CampaignEvent e)
    {
        Run(EventHandlers, h => h(c, e), "OnCampaignEvent");
    }

    internal static bool HasMapButtons => Buttons.Any(b => ModRegistry.IsEnabled(b.ModId));

    // One row of buttons side by side -- measured before drawing so the bar fits the label lengths.
    internal static float MapButtonsWidth(CampaignUi ui)
    {
        // 10 of padding on each side, plus 6 after every button, with the last gap taken off
        // again: two 100-wide buttons give 20 + 106 + 106 - 6 = 226.
        float widest = 20f;
        foreach (MapButton b in Buttons.Where(b => ModRegistry.IsEnabled(b.ModId)))
        {
            widest += ButtonWidth(ui, b) + 6f;
        }

        return widest - 6f;
    }

    private static float ButtonWidth(CampaignUi ui, MapButton b)
    {
        // The label width plus 24 of padding, kept between 44 and 220, so an empty label or a long
        // one stays a usable size.
        return Mathf.Clamp(ui._button.CalcSize(new GUIContent(b.Label)).x + 24f, 44f, 220f);
    }

    internal static void DrawMapButtons(CampaignUi ui, Rect bar)
    {
        ui.Board(bar, true);

        float x = bar.x + 10f;
        // This is a copy, so a click handler that adds a button does not change the list during
        // the loop.
        foreach (MapButton b in Buttons.Where(b => ModRegistry.IsEnabled(b.ModId)).ToList())
        {
            float wid = ButtonWidth(ui, b);
            var r = new Rect(x, bar.y + 6f, wid, 32f);
            if (ui.Button(r, b.Label, true))
            {
                try
                {
                    b.Click();
                }
                catch (Exception ex)
                {
                    Report(b.ModId, "a map button", ex);
                }
            }

            if (b.Tooltip.Length > 0)
            {
                // Drawn after the button, over the same rect, so hovering the button shows the
                // tooltip.
                GUI.Label(r, new GUIContent("", b.Tooltip)); // an empty label that only carries the tooltip
            }

            x += wid + 6f;
        }
    }

    // --- windows -------------------------------------------------------------------------

    internal static void DrawWindow(CampaignUi ui, float w, float h)
    {
        ModWindow window = OpenWindow;
        if (window == null)
        {
            return;
        }

        if (!ModRegistry.IsEnabled(window.ModId))
        {
            OpenWindow = null;
            return;
        }

        ui.Dim(w, h);
        // Each side is at least 420 by 320 and at most the screen less 40, so a window's own size
        // is only a request.
        Rect panel = ui.Center(w, h, Mathf.Clamp(window.Width, 420f, w - 40f), Mathf.Clamp(window.Height, 320f, h - 40f));
        ui.Document(panel, PaperKind.Missive);
        ModInfo owner = ModRegistry.Mods.FirstOrDefault(m => m.Id == window.ModId);
        ui.PanelHeading(panel, owner?.Name ?? window.ModId, window.Title);

        // The mod clips to its own body, so a window larger than the screen is its problem kept there.
        var body = new Rect(panel.x + 24f, panel.y + 128f, panel.width - 48f, panel.height - 128f - 88f);
        GUI.BeginGroup(body);
        // EndGroup sits in finally so a draw that throws still leaves GUI groups balanced for the
        // rest of the frame.
        try
        {
            window.Draw(new Rect(0f, 0f, body.width, body.height));
        }
        catch (Exception ex)
        {
            Report(window.ModId, "window " + window.Title, ex);
            // A window that throws is shut, so it is not drawn again and does not throw once a
            // frame.
            OpenWindow = null;
        }
        finally
        {
            GUI.EndGroup();
        }

        if (ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back, "Close", "Back. [Escape]"))
        {
            window.Close();
        }
    }

    // --- failures: a full report the first time, a short one after ------------------------

    private static void Report(string modId, string what, Exception ex)
    {
        string where = modId + "|" + what;
        // The key is mod plus place, so the first failure at each place gets the full stack and
        // repeats get only the message.
        if (Failed.Add(where))
        {
            Plugin?.Log.LogError("Mod " + modId + " failed in " + what + ": " + ex);
        }
        else
        {
            Plugin?.Log.LogWarning("Mod " + modId + " failed in " + what + " again: " + ex.Message);
        }
    }

    private static readonly List<Handler<Action<Campaign>>> CampaignStarted = new();
    private static readonly List<Handler<Action<Campaign>>> HourHandlers = new();
    private static readonly List<Handler<Action<Campaign>>> DayHandlers = new();
    private static readonly List<Handler<Action<Campaign, CampaignEvent>>> EventHandlers = new();
    private static readonly List<Handler<Action<BattleInfo>>> BattleStarted = new();
    private static readonly List<Handler<Action<BattleInfo>>> BattleEnded = new();
    private static readonly List<MapButton> Buttons = new();
    private static readonly HashSet<string> Failed = new(StringComparer.Ordinal);

    private sealed class Handler<T>
    {
        public string ModId;

        public T Action;
    }

    private sealed class MapButton
    {
        public string ModId;

        public string Label;

        public string Tooltip;

        public Action Click;
    }
}
