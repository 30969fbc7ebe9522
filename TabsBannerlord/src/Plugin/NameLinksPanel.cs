using System;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;

namespace TabsBannerlord.Plugin
{
    // Name links and the encyclopedia prompt, drawn on behalf of CampaignUi.
    internal sealed class NameLinksPanel
    {
        readonly CampaignUi Ui;

        internal NameLinksPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// Read-only views of CampaignUi state; writes go through Ui directly.
        /// </summary>
        bool _characterRecruitment   { get { return Ui._characterRecruitment; } }
        bool _charactersOpen   { get { return Ui._charactersOpen; } }
        bool _encyclopediaReturnRecruitment   { get { return Ui._encyclopediaReturnRecruitment; } }
        bool _encyclopediaReturnsToCharacters   { get { return Ui._encyclopediaReturnsToCharacters; } }
        GUIStyle _label   { get { return Ui._label; } }
        int _namePromptFrame   { get { return Ui._namePromptFrame; } }
        string _namePromptLink   { get { return Ui._namePromptLink; } }
        string _namePromptName   { get { return Ui._namePromptName; } }
        GUIStyle _title   { get { return Ui._title; } }
        // A name that can be traced somewhere - the person, the place in the
        // encyclopedia, the faction's page - jumps there only once it has been
        // asked about. The question opens beside the name.
        internal bool NamePromptOpen { get { return _namePromptLink.Length > 0; } }
        internal void CloseNamePrompt()
        {
            Ui._namePromptLink = Ui._namePromptName = "";
        }
        internal void EncyclopediaName(Rect r, string name, GUIStyle style, string personId)
        {
            EncyclopediaNameInput(r, name, style, personId);
            DrawEncyclopediaName(r, name, style);
        }

        internal Rect NameHit(Rect r, string name, GUIStyle style)
        {
            float left, width, top, height; Ui.TextExtent(r, name, style, out left, out width, out top, out height);
            // Clamped to the label's own rect; the result is at least 8 px tall so short text
            // stays clickable.
            float bottom = Mathf.Min(r.yMax, height + 4f); top = Mathf.Max(r.y, top);
            return new Rect(left, top, width, Mathf.Max(8f, bottom - top));
        }

        internal void DrawEncyclopediaName(Rect r, string name, GUIStyle style)
        {
            if (style == _title) Ui.Title(r, name, false); else GUI.Label(r, name, style);
            float left, width, top, height; Ui.TextExtent(r, name, style, out left, out width, out top, out height);
            Rect hit = NameHit(r, name, style); Event e = Event.current;
            // No hover underline while a prompt is open, so only the prompt seems interactive.
            if (!NamePromptOpen && hit.Contains(e.mousePosition) && e.type == EventType.Repaint)
                Ui.Fill(new Rect(left, height + 2f, width, style == _title ? 2 : 1), Ui.Brass);
            Ui.Hint(hit, name + "\nClick to view them in the encyclopedia.");
        }

        internal void EncyclopediaNameInput(Rect r, string name, GUIStyle style, string personId)
        {
            // Input is handled before drawing so a click on this name is consumed in the same
            // event.
            AskForPage(NameHit(r, name, style), name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, personId));
        }

        /// <summary>A name whose page is asked after before leaving the window, so
        /// a mistaken click costs nothing. The prompt opens beside the name rather
        /// than obscuring the whole of the screen.</summary>
        void AskForPage(Rect hit, string name, string link)
        {
            Event e = Event.current;
            // Only a left mouse-down inside the hit area opens it, and only when no prompt is
            // already open.
            if (NamePromptOpen || string.IsNullOrEmpty(link) || e.type != EventType.MouseDown || e.button != 0 || !hit.Contains(e.mousePosition)) return;
            Ui._namePromptLink = link; Ui._namePromptName = name;
            // Stored in screen space so the prompt can be placed correctly from a different GUI
            // group.
            Ui._namePromptAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
            Ui._namePromptFrame = Time.frameCount; Ui.PlayUi(UiSound.Click);
            // Consumed so controls beneath the name do not also react to the click.
            e.Use();
        }

        /// <summary>The same asked-about jump for a given hit area. The underline
        /// is drawn at the given height, or along the bottom of the hit area when
        /// none is given.</summary>
        internal void NameLink(Rect hit, string name, string link, float underline = -1f)
        {
            if (string.IsNullOrEmpty(link)) return;
            AskForPage(hit, name, link);
            if (!NamePromptOpen && Event.current.type == EventType.Repaint && hit.Contains(Event.current.mousePosition))
                Ui.Fill(new Rect(hit.x, underline >= 0f ? underline : hit.yMax - 3f, hit.width, 1f), Ui.Brass);
        }

        internal void LabelLink(Rect r, GUIContent content, GUIStyle style, string name, string link)
        {
            GUI.Label(r, content, style);
            // Where the text itself is, rather than the whole field.
            float left, width, top, textHeight;
            Ui.TextExtent(r, content.text, style, out left, out width, out top, out textHeight);
            // An unset font size of 0 is treated as 15.
            int fontSize = style.fontSize > 0 ? style.fontSize : 15;
            float height = Mathf.Min(r.height, style.CalcHeight(content, r.width));
            float bottom = Mathf.Max(textHeight + 2f, top + Mathf.Min(height - style.padding.vertical, fontSize * 1.25f) + 1f);
            // The hit area covers the name's first line and is underlined there.
            Rect hit = NameHit(r, content.text, style);
            // The hit area is extended to reach the underline drawn below the text.
            hit.yMax = Mathf.Max(hit.yMax, bottom + 2f);
            NameLink(hit, name, link, bottom);
        }

        /// <summary>An icon plus a value, whose value is a link to somewhere. The
        /// hit area is the value and nothing else, and begins where the value
        /// began - the glyph before it is no part of what the link is about.</summary>
        internal void IconValueLink(Rect r, UiIcon icon, string value, string tooltip, Color? tint, string name, string link)
        {
            Ui.IconValue(r, icon, value, tooltip, tint);
            float box = Math.Min(22f, r.height);
            Ui.EnsureIconStyles();
            // The value width is capped to what remains after the icon box and its 8 px gap.
            float textWidth = Mathf.Min(r.width - box - 8f, Ui._iconText.CalcSize(new GUIContent(value)).x);
            NameLink(new Rect(r.x + box + 8f, r.y + 2f, textWidth, r.height - 2f), name, link, -1f);
        }

        /// <summary>A person's page in the encyclopedia.</summary>
        internal static string HeroLink(string id) { return string.IsNullOrEmpty(id) ? "" : EncyclopediaLinks.For(EncyclopediaCategory.Heroes, id); }
        /// <summary>A clan's own page.</summary>
        internal static string ClanLink(string id) { return string.IsNullOrEmpty(id) ? "" : EncyclopediaLinks.For(EncyclopediaCategory.Clans, id); }
        internal static string KingdomLink(string id) { return string.IsNullOrEmpty(id) ? "" : EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, id); }
        /// <summary>A settlement's own page.</summary>
        internal static string SettlementLink(string id) { return string.IsNullOrEmpty(id) ? "" : EncyclopediaLinks.For(EncyclopediaCategory.Settlements, id); }

        internal Rect NamePromptRect(float w, float h)
        {
            Vector2 p = GUIUtility.ScreenToGUIPoint(Ui._namePromptAt);
            // Placed just below and right of the click, and clamped to stay 8 px inside the
            // screen; the prompt is 360 by 124.
            return new Rect(Mathf.Clamp(p.x + 6f, 8f, w - 360f - 8f),
                Mathf.Clamp(p.y + 10f, 8f, h - 88f - 36f - 8f), 360f, 88f + 36f);
        }
        internal Rect NamePromptView(Rect p) { return new Rect(p.x + 16f, p.yMax - 56f, 206f, 40f); }
        internal Rect NamePromptCancel(Rect p) { return new Rect(p.xMax - 126f, p.yMax - 56f, 110f, 40f); }

        internal void HandleNamePromptInput(float w, float h)
        {
            if (!NamePromptOpen) return;
            // The prompt stays open only while it keeps being handled every frame.
            if (Time.frameCount - _namePromptFrame > 2) { CloseNamePrompt(); return; }
            Ui._namePromptFrame = Time.frameCount;
            Event e = Event.current; if (e.type != EventType.MouseDown) return;
            Rect p = NamePromptRect(w, h);
            if (e.button == 0 && NamePromptView(p).Contains(e.mousePosition))
            {
                // Despite the variable's name, this holds the link; it is read before
                // CloseNamePrompt empties it.
                string name = _namePromptLink; CloseNamePrompt(); Ui.PlayUi(UiSound.Click);
                // Let Back lead back to whatever the name had been clicked from.
                bool fromCharacters = _charactersOpen, fromRecruitment = _characterRecruitment, fromRealm = Ui._realmOpen; int fromRealmTab = Ui._realmTab;
                Ui.OpenEncyclopedia(name);
                Ui._encyclopediaReturnsToCharacters = fromCharacters; Ui._encyclopediaReturnRecruitment = fromRecruitment;
                Ui._encyclopediaReturnsToRealm = fromRealm; Ui._encyclopediaReturnRealmTab = fromRealmTab;
            }
            // Anything else - stay where you are. Cancelled rather than ignored, so
            // the click cannot fall through and press whatever is beneath it.
            else if (!p.Contains(e.mousePosition) || e.button == 0 && NamePromptCancel(p).Contains(e.mousePosition)) CloseNamePrompt();
            e.Use();
        }

        /// <summary>A page opened from a character list or the realm returns there
        /// rather than to the screen behind it.</summary>
        internal void CloseEncyclopedia()
        {
            bool returnsToCharacters = _encyclopediaReturnsToCharacters;
            bool returnsToRealm = Ui._encyclopediaReturnsToRealm;
            // Cleared before the return screen is reopened so that reopening cannot reuse stale
            // flags.
            Ui._encyclopediaReturnsToCharacters = Ui._encyclopediaReturnsToRealm = false;
            Ui.ResetEncyclopediaView();
            if (returnsToCharacters) Ui.OpenCharacters(_encyclopediaReturnRecruitment);
            else if (returnsToRealm) { Ui.OpenRealm(); Ui.SelectRealmTab(Ui._encyclopediaReturnRealmTab); }
        }

        internal void DrawNamePrompt(float w, float h)
        {
            if (!NamePromptOpen) return;
            Rect p = NamePromptRect(w, h);
            // A small document, not an empty box: the question and its two answers.
            Ui.Document(p, PaperKind.Note); Ui.Icon(new Rect(p.x + 16, p.y + 16, 26, 26), UiIcon.Book, Ui.Brass);
            GUI.Label(new Rect(p.x + 52, p.y + 14, p.width - 68, 48), "View " + _namePromptName + " in the encyclopedia?", _label);
            Ui.IconButton(NamePromptView(p), UiIcon.Book, "Encyclopedia", "Open the encyclopedia page on " + _namePromptName + ".");
            Ui.IconButton(NamePromptCancel(p), UiIcon.Close, "Cancel", "Stay where you are. [Escape]", true, false);
        }
    }
}
