/*
 * Drives a modal story panel over the campaign screen, keeping all of its state on the shared
 * CampaignUi shell. OpenStory records a kind and id. DrawStory runs each frame: it asks the
 * campaign for the matching prompt and lays out the prompt's lines, note and option buttons in a
 * scroll view. A pressed option goes through ChooseStory to the campaign command for that kind. A
 * successful choice closes the panel, keeps it open for a chained quest step with a toast, or
 * switches it to an outcome view with a Continue button. An empty kind string means no story is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Quests, site encounters, and the "something happened on the road" panels.
/// The panel shows the campaign's prompt for the open story, narrates the outcome of a choice,
/// and offers a Continue button once only the outcome is left.
/// The state itself lives on the shell (CampaignUi).
/// </summary>
internal sealed class StoryPanel
{
    /// <summary>
    /// Shell that owns every story field; the properties below read through it on each access
    /// instead of caching values.
    /// </summary>
    private readonly CampaignUi Ui;
    internal StoryPanel(CampaignUi host) { Ui = host; }

    // Mutable shell fields and provided styles read through properties so reads always see the
    // latest values.
    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _button => Ui._button;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _label => Ui._label;
    private GUIStyle _small => Ui._small;
    private string _storyId => Ui._storyId;
    private string _storyKind => Ui._storyKind;
    private GUIStyle _storyLine => Ui._storyLine;
    private GUIStyle _storyOption => Ui._storyOption;
    private string _storyResult => Ui._storyResult;
    private string _storyResultTitle => Ui._storyResultTitle;
    private List<(string Text, float Until, string? Tag)> _toasts => Ui._toasts;

    /// <summary>
    /// CloseStory resets the kind to "", so an empty kind is the only sign that the panel is shut.
    /// </summary>
    internal bool StoryOpen => _storyKind.Length > 0;

    internal void OpenStory(string kind, string id)
    {
        // Null arguments become "", so the Length checks elsewhere never see null.
        Ui._storyKind = kind ?? "";
        Ui._storyId = id ?? "";
        // Clearing the result puts the panel back into prompt mode.
        Ui._storyResult = Ui._storyResultTitle = "";
        Ui._storyScroll = UnityEngine.Vector2.zero;
        // The panel opens on top of the settlement — hide the settlement panel while it is open.
        Ui._settlementDismissed = true;
    }

    internal void CloseStory()
    {
        Ui._storyKind = Ui._storyId = Ui._storyResult = Ui._storyResultTitle = "";
        // The settlement panel comes back only if the player is still in a settlement; otherwise
        // the dismissed flag set by OpenStory is left as it is.
        if (C != null && C.State.Player.Activity == PlayerActivity.InSettlement)
        {
            Ui._settlementDismissed = false;
        }
    }

    internal StoryPrompt? CurrentStoryPrompt()
    {
        if (C == null)
        {
            return null;
        }

        // An unknown kind yields null, which makes DrawStory close the panel; the event prompt
        // ignores the id.
        return _storyKind switch
        {
            "quest" => C.QuestPrompt(_storyId),
            "site" => C.SitePrompt(_storyId),
            "event" => C.PendingEventPrompt(),
            "hideout" => C.HideoutPrompt(_storyId),
            _ => null,
        };
    }

    internal void EnsureStoryStyles()
    {
        // Both styles are assigned together, so a non-null option style means both already exist;
        // they copy _button and _label, which must be set first.
        if (_storyOption != null)
        {
            return;
        }

        Ui._storyOption = new GUIStyle(_button)
        {
            wordWrap = true, alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(16, 16, 8, 8), fontSize = 15,
        };
        Ui._storyLine = new GUIStyle(_label) { fontSize = 16, wordWrap = true };
    }

    /// <summary>
    /// An encounter on the road should *appear*, not wait to be noticed.
    /// </summary>
    internal void ShowPendingEvent()
    {
        // This also replaces any other open story kind, because OpenStory overwrites the kind and
        // id.
        if (C != null && C.EventPending && _storyKind != "event")
        {
            OpenStory("event", "");
        }
    }

    internal void DrawStory(float w, float h)
    {
        EnsureStoryStyles();
        // In outcome mode no prompt is fetched. With neither a prompt nor an outcome (the story
        // resolved elsewhere or the id is gone), the panel closes itself.
        StoryPrompt? prompt = _storyResult.Length > 0 ? null : CurrentStoryPrompt();
        if (prompt == null && _storyResult.Length == 0)
        {
            CloseStory();
            return;
        }

        Ui.Dim(w, h);
        float width = 760f;
        float textWidth = width - 48f;
        string title = prompt?.Title ?? _storyResultTitle;
        string speaker = prompt == null ? "" : prompt.SpeakerRole;

        // Height: text lines + the narration + the options.
        float textHeight = 0f;
        if (prompt != null)
        {
            foreach (string line in prompt.Lines)
            {
                textHeight += _storyLine.CalcHeight(new GUIContent(line), textWidth) + 10f;
            }
            if (prompt.Note.Length > 0) { textHeight += _small.CalcHeight(new GUIContent(prompt.Note), textWidth) + 8f; }
        }
        else
        {
            textHeight = _storyLine.CalcHeight(new GUIContent(_storyResult), textWidth) + 10f;
        }
        // In outcome mode only the 44-high Continue button plus margin is reserved.
        float optionHeight = prompt == null ? 52f
            : prompt.Options.Sum(o => Math.Max(44f, _storyOption.CalcHeight(new GUIContent(o.Text), textWidth) + 4f) + 8f);
        // Capping at h-40 can make the panel shorter than its content; the scroll view then
        // carries the overflow.
        float height = Mathf.Min(h - 40f, 140f + textHeight + 20f + optionHeight + 30f);
        Rect rect = Ui.Center(w, h, width, height);
        Ui.Document(rect, _storyKind == "hideout" ? PaperKind.Proclamation : PaperKind.Missive);

        var titleIcon = _storyKind == "event" ? UiIcon.Alert
            : _storyKind == "site" ? UiIcon.Lookaround
            : _storyKind == "hideout" ? UiIcon.Shield
            : UiIcon.Book;
        Ui.Icon(new Rect(rect.x + 24f, rect.y + 24f, 30f, 30f), titleIcon, Ui.Brass);
        Ui.SectionLabel(new Rect(rect.x + 66f, rect.y + 22f, width - 90f, 18f),
            _storyKind == "event" ? "Something happened" + (speaker.Length > 0 ? " · " + speaker : "")
            : _storyKind == "site" ? (speaker.Length > 0 ? speaker : "A hidden place")
            : _storyKind == "hideout" ? "Bandit hideout"
            : "Quest" + (speaker.Length > 0 ? " · " + speaker : ""));
        GUI.Label(new Rect(rect.x + 66f, rect.y + 40f, width - 90f, 34f), new GUIContent(CampaignUi.Trim(title, 56), title), _heading);
        if (prompt != null && prompt.Speaker.Length > 0)
        {
            GUI.Label(new Rect(rect.x + 66f, rect.y + 72f, width - 90f, 24f), prompt.Speaker + " says:", _small);
        }

        // The body starts 104 below the top, under the icon, heading and speaker line.
        Rect body = new(rect.x + 24f, rect.y + 104f, width - 40f, rect.height - 128f);
        float content = textHeight + 20f + optionHeight;
        // Content height is at least the body height, so short content does not scroll.
        Ui._storyScroll = GUI.BeginScrollView(body, Ui._storyScroll, new Rect(0f, 0f, textWidth, Math.Max(body.height, content)));
        float y = 0f;
        if (prompt == null)
        {
            float resultHeight = _storyLine.CalcHeight(new GUIContent(_storyResult), textWidth);
            GUI.Label(new Rect(0f, y, textWidth, resultHeight), _storyResult, _storyLine);
            y += resultHeight + 20f;
            if (Ui.IconButton(new Rect(textWidth - 240f, y, 240f, 44f), UiIcon.Check, "Continue", "Close this and carry on. [Escape]"))
            {
                CloseStory();
            }
            GUI.EndScrollView();
            return;
        }
        foreach (string line in prompt.Lines)
        {
            float lineHeight = _storyLine.CalcHeight(new GUIContent(line), textWidth);
            GUI.Label(new Rect(0f, y, textWidth, lineHeight), line, _storyLine);
            y += lineHeight + 10f;
        }
        if (prompt.Note.Length > 0)
        {
            float noteHeight = _small.CalcHeight(new GUIContent(prompt.Note), textWidth);
            GUI.Label(new Rect(0f, y, textWidth, noteHeight), prompt.Note, _small);
            y += noteHeight + 8f;
        }
        y += 12f;
        foreach (StoryOption option in prompt.Options)
        {
            float optionButtonHeight = Math.Max(44f, _storyOption.CalcHeight(new GUIContent(option.Text), textWidth) + 4f);
            Rect rectOption = new(0f, y, textWidth, optionButtonHeight);
            // A disabled option shows its reason, followed by the hint on a new line when there is
            // one.
            var hint = option.Enabled ? option.Hint : option.Reason + (option.Hint.Length > 0 ? "\n" + option.Hint : "");
            // The previous GUI.enabled is kept so that disabling this button does not leak into
            // later buttons or the rest of the GUI; DenyIfPressed receives it before it is
            // lowered.
            bool was = GUI.enabled;
            Ui.DenyIfPressed(rectOption, was, option.Enabled);
            GUI.enabled = was && option.Enabled;
            bool pressed = GUI.Button(rectOption, new GUIContent(option.Text, hint), _storyOption);
            GUI.enabled = was;
            Ui.Hint(rectOption, hint);
            if (pressed)
            {
                Ui.PlayUi(UiSound.Confirm);
                ChooseStory(prompt, option);
            }
            y += optionButtonHeight + 8f;
        }
        GUI.EndScrollView();
    }

    internal void ChooseStory(StoryPrompt prompt, StoryOption option)
    {
        CommandResult result;
        // Dispatch uses the prompt's own Kind rather than the panel kind; anything other than
        // event, hideout or site is treated as a quest.
        if (prompt.Kind == "event")
        {
            result = C.ChooseEventOption(option.Id);
        }
        else if (prompt.Kind == "hideout")
        {
            result = C.ChooseHideoutOption(prompt.SubjectId, option.Id);
        }
        else if (prompt.Kind == "site")
        {
            result = C.ExploreSite(prompt.SubjectId, option.Id);
        }
        else
        {
            result = C.ChooseQuestOption(prompt.SubjectId, option.Id);
        }
        // On failure the feedback is shown and the same prompt stays up for another choice.
        if (!result.Ok)
        {
            Ui.CommandFeedback(result);
            return;
        }
        // Quest options chain: show the outcome, keep the panel open for the next choice.
        bool finished = option.Id == "close" || option.Id == "leave" || option.Id == "decline";
        // A quest that still has a prompt stays open for its next step. Its message goes to a
        // toast that lasts five seconds of unscaled time, so a paused timeScale does not hold it.
        if (prompt.Kind == "quest" && C.QuestPrompt(prompt.SubjectId) != null && !finished && _storyKind == "quest")
        {
            if (result.Message.Length > 0)
            {
                _toasts.Add((result.Message, Time.unscaledTime + 5f, null));
            }
            return;
        }
        if (finished || result.Message.Length == 0)
        {
            CloseStory();
        }
        else
        {
            // The title is stored because outcome mode has no prompt to read it from.
            Ui._storyResultTitle = prompt.Title;
            Ui._storyResult = result.Message;
            Ui._storyScroll = UnityEngine.Vector2.zero;
        }
    }

    /// <summary>
    /// What dismissing does on top of a story.
    /// Returns true if the story took the dismissal (the caller stops).
    /// </summary>
    internal bool DismissStory()
    {
        // Returns false only when nothing is open, letting the caller handle the dismissal.
        if (!StoryOpen)
        {
            return false;
        }
        // An unresolved encounter stays until the player chooses.
        if (_storyKind == "event" && _storyResult.Length == 0 && C.EventPending)
        {
            return true;
        }
        if (_storyKind == "hideout" && _storyResult.Length == 0 && C.HideoutChiefPending.Length > 0)
        {
            return true;
        }

        CloseStory();
        return true;
    }
}
