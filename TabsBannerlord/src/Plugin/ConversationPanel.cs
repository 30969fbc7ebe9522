/*
 * Draws the on-screen dialogue and turns key presses and clicks into conversation choices. Every
 * piece of dialogue state lives on the CampaignUi host: this panel reads it through proxy
 * properties and writes it back through the host's fields. OpenConversation or
 * OpenTownConversation set the host's conversation, and DrawConversation then runs on every GUI
 * event. It handles Escape and the digit keys first, then lays out the missive, spoken lines,
 * persuasion pips and reply buttons, and hands barter drawing to a BarterPanel. Choose passes a
 * reply to the campaign, and DrawTalkPortrait keeps one reusable HeroPreview keyed by hero id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;
internal sealed class ConversationPanel
{
    private readonly CampaignUi Ui;

    private readonly BarterPanel _barter;

    internal ConversationPanel(CampaignUi host)
    {
        Ui = host;
        // The barter panel is built on the same host, so it sees the same conversation state.
        _barter = new(host);
    }

    // proxies — the dialogue state lives on the host
    private Campaign? C => Ui.C;
    private GUIStyle _button => Ui._button;
    private GUIStyle _eyebrow => Ui._eyebrow;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _label => Ui._label;
    private BannerlordPlugin _p => Ui._p;
    private float _scale => Ui._scale;
    private GUIStyle _small => Ui._small;
    private Conversation? _talk => Ui._talk;
    private GUIStyle? _talkLine => Ui._talkLine;
    private GUIStyle? _talkOption => Ui._talkOption;
    private GUIStyle? _talkPlayer => Ui._talkPlayer;
    private HeroPreview? _talkPreview => Ui._talkPreview;
    private string _talkPreviewHeroId => Ui._talkPreviewHeroId;
    private List<(string Text, float Until, string? Route)> _toasts => Ui._toasts;

    /// <summary>True while a conversation is on screen.</summary>
    internal bool ConversationOpen => _talk is not null;

    /// <summary>Start a conversation with a hero. Returns true when one opened.</summary>
    internal bool OpenConversation(string heroId)
    {
        // With no campaign loaded there is nothing to talk to, so it returns false without showing
        // any feedback.
        if (C is null)
            return false;
        var talk = C.StartConversation(heroId);
        // When the campaign refuses, its reason for this hero is shown as failed command feedback.
        if (talk is null)
        {
            Ui.CommandFeedback(CommandResult.Fail(C.TalkReason(heroId)));
            return false;
        }
        Ui._talk = talk;
        // close the naming prompt along with it
        Ui.CloseNamePrompt();
        Ui.PlayUi(UiSound.Confirm);
        return true;
    }

    /// <summary>A conversation opened with a person in a town scene, by role.</summary>
    internal void OpenTownConversation(string role, int person)
    {
        if (C is null)
            return;
        // Whatever StartTownConversation returns becomes the open conversation, and no failure
        // feedback is shown here.
        Ui._talk = C.StartTownConversation(role, person);
        Ui.PlayUi(UiSound.Confirm);
    }

    /// <summary>End the dialogue (closing the panel) and tell the active battle scene.</summary>
    internal void EndConversation()
    {
        // The guard makes repeat calls harmless, so the battle scene hears of the ending only once
        // per conversation.
        if (_talk is null)
            return;
        Ui._talk = null;
        _p.ActiveBattle?.TownConversationEnded();
    }

    internal void DisposeTalkPreview()
    {
        // Clearing the id as well means the next portrait draw sees a mismatch and resets the view
        // of a fresh preview.
        _talkPreview?.Dispose();
        Ui._talkPreview = null;
        Ui._talkPreviewHeroId = "";
    }

    internal void EnsureTalkStyles()
    {
        // The three styles are built together and copy the host's styles, so _talkOption being set
        // means all three exist.
        if (_talkOption is not null)
            return;
        Ui._talkOption = new(_button)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 15,
            padding = new(14, 10, 4, 4)
        };
        Ui._talkLine = new(_label)
        {
            fontSize = 17,
            wordWrap = true
        };
        Ui._talkPlayer = new(_small)
        {
            fontSize = 14,
            fontStyle = FontStyle.Italic,
            wordWrap = true
        };
    }

    /// <summary>The conversation itself: who they are, what they say, and your reply choices. Keys 1-9 pick a reply; Escape leaves.</summary>
    internal void DrawConversation(float w, float h, bool inPerson)
    {
        if (_talk is not { } talk)
            return;
        EnsureTalkStyles();
        var e = Event.current;
        // Keys are handled before any layout, and e.Use consumes them so later controls don't
        // react to the same press.
        if (e.type == EventType.KeyDown)
        {
            if (e.keyCode == KeyCode.Escape)
            {
                e.Use();
                // While a barter is open, Escape clears its Result and closes only the barter,
                // leaving the conversation running.
                if (talk.Barter is not null && !talk.Ended)
                {
                    talk.Barter.Result = "";
                    C!.CloseBarter(talk);
                    return;
                }
                EndConversation();
                return;
            }
            // Maps the top-row and keypad keys 1–9 to indexes 0–8, so Alpha3 gives 2 and Keypad1
            // gives 0; any other key gives -1.
            var digit = ((int)e.keyCode >= (int)KeyCode.Alpha1 && (int)e.keyCode <= (int)KeyCode.Alpha9)
                ? (int)e.keyCode - (int)KeyCode.Alpha1
                : ((int)e.keyCode >= (int)KeyCode.Keypad1 && (int)e.keyCode <= (int)KeyCode.Keypad9)
                    ? (int)e.keyCode - (int)KeyCode.Keypad1
                    : -1;
            // Digit keys act only when no barter is open. Once the talk has ended, any digit
            // leaves it, and an out-of-range or disabled option consumes the key without doing
            // anything.
            if (digit >= 0 && talk.Barter is null)
            {
                e.Use();
                if (talk.Ended)
                    EndConversation();
                else if (digit < talk.Options.Count && talk.Options[digit].Enabled)
                    Choose(talk, talk.Options[digit].Id);
                return;
            }
        }
        // outside a scene the backdrop is dimmed; inside a scene the room stays clear
        if (!inPerson)
            Ui.Fill(new(0f, 0f, w, h), new(0f, 0f, 0f, 0.35f));
        // The panel takes 42% of the screen height, capped at 360: h=1080 gives 360, and h=720
        // gives 302.4.
        var panelH = Mathf.Min(360f, h * 0.42f);
        var panel = new Rect(0f, h - panelH, w, panelH);
        // the dialogue is drawn on a missive
        Ui.Document(new(14f, panel.y + 4f, w - 28f, panelH - 16f), PaperKind.Missive);
        var left = 32f;
        // An empty HeroId means there is no hero record, and the portrait then falls back to an
        // icon.
        var hero = talk.HeroId.Length > 0 ? C!.State.Heroes.Get(talk.HeroId) : null;
        // outside a scene the talker's portrait is drawn; inside a scene they stand in it
        if (!inPerson)
        {
            var portraitRect = new Rect(left, panel.y + 18f, 230f, panelH - 36f);
            DrawTalkPortrait(portraitRect, hero, talk);
            left = portraitRect.xMax + 24f;
        }
        // The text column reaches to about 52% of the width, but is never narrower than 320. For
        // example, with w=1920 and left=286 (32+230+24), it is 998.4-286=712.4.
        var textW = Mathf.Max(320f, w * 0.52f - left);
        var clan = hero is null ? null : C!.State.Clans.Get(hero.ClanId);
        GUI.Label(new(left, panel.y + 16f, textW, 30f), talk.Name, _heading);
        GUI.Label(
            new(left, panel.y + 46f, textW, 22f),
            talk.Title + (clan is not null && hero!.ClanId != C!.State.PlayerClanId && !talk.Ended ? RelationWord(hero) : ""),
            _small);
        var lineY = panel.y + 78f;
        // Only an unfinished persuasion is drawn, and 48 px are reserved for its label and pip
        // row.
        if (talk.Persuasion is { Finished: false } session)
        {
            DrawPersuasion(new(left, lineY, textW, 40f), session);
            lineY += 48f;
        }
        if (talk.PlayerLine.Length > 0)
        {
            var playerText = $"You: “{talk.PlayerLine}”";
            // Each height is measured with word wrap on, so the next line starts below the wrapped
            // text.
            var h2 = _talkPlayer!.CalcHeight(new(playerText), textW);
            GUI.Label(new(left, lineY, textW, h2), playerText, _talkPlayer);
            lineY += h2 + 8f;
        }
        foreach (var spoken in talk.Lines)
        {
            // a line already marked as a stage direction isn't quoted again
            var textLine = spoken.StartsWith("(", StringComparison.Ordinal)
                || spoken.StartsWith("♪", StringComparison.Ordinal)
                || spoken.StartsWith("A guard", StringComparison.Ordinal)
                || spoken.StartsWith("The guard", StringComparison.Ordinal)
                ? spoken
                : $"“{spoken}”";
            var lineH = _talkLine!.CalcHeight(new(textLine), textW);
            GUI.Label(new(left, lineY, textW, lineH), textLine, _talkLine);
            lineY += lineH + 6f;
        }
        if (talk.Note.Length > 0)
            GUI.Label(new(left, Mathf.Min(lineY + 4f, panel.yMax - 30f), textW, 24f), talk.Note, _eyebrow);
        if (talk.Barter is not null && !talk.Ended)
        {
            // The barter is drawn above the dialogue panel, in the space between the screen top
            // and the panel.
            _barter.Draw(new(40f, 24f, w - 80f, panel.y - 36f), talk);
        }
        // reply options down the panel's right side
        var optX = left + textW + 24f;
        var optW = w - optX - 32f;
        // An ended conversation shows only the Leave button and returns before any options are
        // drawn.
        if (talk.Ended)
        {
            if (Ui.IconButton(new(optX, panel.y + 24f, Mathf.Min(260f, optW), 42f), UiIcon.Back, "Leave  [1]", "End the conversation. [Escape]"))
                EndConversation();
            return;
        }
        // For example, with panelH=360 and 4 options the gap is 6, (324/4)-6=75 is clamped to 40,
        // total=184, and firstY is panel.y+88, which centres the list. With 10 options the gap is
        // 4, the height is 28.4, total=324, and firstY is panel.y+18.
        var gap = talk.Options.Count > 7 ? 4f : 6f;
        var optH = Mathf.Clamp((panelH - 36f) / Mathf.Max(1, talk.Options.Count) - gap, 28f, 40f);
        var total = talk.Options.Count * (optH + gap);
        var firstY = panel.y + Mathf.Max(18f, (panelH - total) / 2f);
        for (var i = 0; i < talk.Options.Count; i++)
        {
            var option = talk.Options[i];
            var r = new Rect(optX, firstY + i * (optH + gap), optW, optH);
            // GUI.enabled is restored after each button so a disabled option doesn't grey out the
            // controls drawn after it.
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && option.Enabled;
            // Only the first nine options are numbered, matching the keys that can pick them.
            var number = i < 9 ? $"{i + 1}.  " : "";
            var label = number + option.Text;
            // The tooltip carries the reason only when the option is disabled.
            if (Ui.UiButton(r, new GUIContent(label, option.Enabled ? "" : option.Reason), _talkOption!))
                Choose(talk, option.Id);
            GUI.enabled = wasEnabled;
            if (!option.Enabled)
                Ui.Hint(r, option.Reason);
        }
    }

    internal void DrawPersuasion(Rect r, PersuasionSession s)
    {
        GUI.Label(new(r.x, r.y, r.width, 20f), $"Persuading them to {s.Request} · {s.RoundsLeft} {(s.RoundsLeft == 1 ? "try" : "tries")} left", _small);
        // Pips share the width with 8 px gaps and are capped at 48. With width 712 and Required 3,
        // (712-16)/3 gives 232, which is capped to 48. Max(1, …) avoids division by zero when
        // Required is 0.
        var pip = Mathf.Min(48f, (r.width - 8f * (s.Required - 1)) / Mathf.Max(1, s.Required));
        for (var i = 0; i < s.Required; i++)
        {
            var pr = new Rect(r.x + i * (pip + 8f), r.y + 22f, pip, 14f);
            // Pips below Progress are filled gold; the rest stay dark.
            Ui.Fill(pr, i < s.Progress ? CampaignUi.AnvilGold : new Color(0.2f, 0.16f, 0.12f, 0.6f));
            Ui.Outline(pr, Ui.Edge, 1f);
        }
        if (s.History.Count > 0)
            GUI.Label(new(r.x + s.Required * (pip + 8f) + 8f, r.y + 18f, r.width - s.Required * (pip + 8f) - 8f, 22f), s.History[^1], _small);
    }

    internal string RelationWord(Hero hero)
    {
        var value = C!.ClanRelation(C.State.PlayerClanId, hero.ClanId);
        // Positive values gain a "+", so 12 becomes " · relation +12"; negative values keep their
        // own minus sign, and zero prints as 0.
        return $" · relation {(value > 0 ? "+" : "")}{value}";
    }

    internal void Choose(Conversation talk, string optionId)
    {
        C!.ChooseConversationOption(talk, optionId);
        // Note is read after the campaign has handled the choice. When it is set, it is also
        // queued as a toast for four seconds of unscaled time, so it isn't slowed by time scaling.
        if (talk.Note.Length > 0)
            _toasts.Add((talk.Note, Time.unscaledTime + 4f, null));
    }

    /// <summary>The talker's portrait: a live render of the hero, or an icon when there is none.</summary>
    internal void DrawTalkPortrait(Rect r, Hero? hero, Conversation talk)
    {
        Ui.Surface(r, false);
        var clan = hero is null ? null : C!.State.Clans.Get(hero.ClanId);
        if (clan is not null)
            Ui.Fill(new(r.x, r.y, r.width, 4f), Ui.CachedHex(clan.Color));
        var art = new Rect(r.x + 6f, r.y + 8f, r.width - 12f, r.height - 14f);
        Ui.ViewBackdrop(art);
        if (hero is null)
        {
            // With no hero, the guard role gets the guards icon and everyone else gets the hero
            // icon.
            Ui.Icon(new(art.center.x - 40f, art.center.y - 40f, 80f, 80f), talk.Role == "visit.guard" ? UiIcon.Guards : UiIcon.Hero, Ui.Brass);
            return;
        }
        // One preview is created lazily and reused for every hero.
        if (_talkPreview is null)
            Ui._talkPreview = new();
        if (_talkPreviewHeroId != hero.Id)
        {
            Ui._talkPreviewHeroId = hero.Id;
            // a new face opens at the default view
            _talkPreview!.ResetView();
        }
        // Rendering happens only on Repaint, because OnGUI also runs for layout and input events.
        if (Event.current.type == EventType.Repaint)
        {
            try
            {
                _talkPreview!.Show(C!, hero, C.HeroSize(hero));
                // The render size is multiplied by the UI scale so the texture matches the real
                // pixel size.
                _talkPreview.Render(Mathf.RoundToInt(art.width * _scale), Mathf.RoundToInt(art.height * _scale));
                if (_talkPreview.Ready)
                    GUI.DrawTexture(art, _talkPreview.Texture, ScaleMode.ScaleAndCrop);
            }
            catch (Exception ex)
            {
                // A render failure is logged rather than thrown, and the icon fallback below
                // covers it.
                BannerlordPlugin.Instance?.Log.LogWarning("[talk] portrait: " + ex.Message);
            }
        }
        // Until the preview is ready, or if rendering failed, the hero icon is shown instead.
        if (!_talkPreview!.Ready)
            Ui.Icon(new(art.center.x - 40f, art.center.y - 40f, 80f, 80f), UiIcon.Hero, Ui.Brass);
    }

}
