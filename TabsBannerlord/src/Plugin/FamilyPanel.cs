/*
 * Draws the campaign's family overlays with Unity's immediate-mode GUI and turns button clicks
 * into campaign commands, whose results go to the host's feedback line. Apart from the divorce
 * confirmation, every piece of view state lives on the host CampaignUi: the private shims only
 * read it, and every write goes through Ui directly, so opening, closing and resetting must keep
 * those host fields consistent with each other. On each frame, DrawFamily uses the two education
 * ids on the host to choose between the upbringing pane and the courtship list, and it clears the
 * ids whenever they stop naming a valid choice. DrawSettlementNobles shows the keep gate instead
 * when there is no keep access, and it adds a feast strip for settlements with a keep.
 * DrawSuccession and DrawPlayerSexPrompt are full-screen prompts, and the two Open properties
 * report whether each is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The campaign's family screens: the family (marriage, children, divorce and courtship), the nobles
    /// in a settlement's keep and its feasts, the clan heir choice and the prompt to give the player
    /// character a sex. They read and reset the screen's own scratch on the host and use its helpers.
    /// </summary>
    internal sealed class FamilyPanel
    {
        /// <summary>
        /// The host holds the styles, the scroll positions and the page flags; every shim below
        /// reads through it, so it is fixed at construction and never replaced.
        /// </summary>
        private readonly CampaignUi Ui;

        // Divorce is the one action here that costs a relation and a piece of a family: a first click only
        // says what it would do, and a second inside six seconds carries it out.
        private float _divorceArmedAt;
        /// <summary>
        /// Id of the spouse the divorce button is armed for, or empty when it is disarmed; the arm
        /// only counts for this same id, so a different spouse always starts unarmed.
        /// </summary>
        private string _divorceArmed = "";

        /// <summary>
        /// Only stores the host; nothing is read from it until a draw or open call.
        /// </summary>
        internal FamilyPanel(CampaignUi host)
        {
            Ui = host;
        }

        // The scratch lives on the host; these shims read it.
        private Campaign C => Ui.C;
        /// <summary>
        /// Read-only views of host fields, so `_matchFor` and the education ids are always assigned
        /// through Ui, as OpenFamily and ResetFamilyView do.
        /// </summary>
        private GUIStyle _button => Ui._button;
        private bool _encyclopediaOpen => Ui._encyclopediaOpen;
        private string _familyEducationChildId => Ui._familyEducationChildId;
        private string _familyEducationStageId => Ui._familyEducationStageId;
        private CampaignUi.FamilyOrigin _familyOrigin => Ui._familyOrigin;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private string _matchFor => Ui._matchFor;
        private GUIStyle _muted => Ui._muted;
        private BannerlordPlugin _p => Ui._p;
        private bool _realmOpen => Ui._realmOpen;
        private GUIStyle _small => Ui._small;
        private bool _stableOpen => Ui._stableOpen;

        // Whether the succession screen or the sex prompt covers the map.
        internal bool SuccessionOpen => C != null && (C.AwaitingHeir || C.LineEnded);
        /// <summary>
        /// The sex prompt gives way to succession: while an heir is awaited or the line has ended,
        /// this is false even if a sex choice is still needed.
        /// </summary>
        internal bool PlayerSexPromptOpen => C != null && !SuccessionOpen && C.PlayerSexChoiceNeeded;

        /// <summary>
        /// Does nothing without a campaign. The origin is remembered so that CloseFamily can return
        /// to the realm or heroes page instead of the map.
        /// </summary>
        internal void OpenFamily(CampaignUi.FamilyOrigin origin = CampaignUi.FamilyOrigin.Map)
        {
            if (C == null) return;
            Ui._familyOrigin = origin;
            // One screen at a time: every other page closes.
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen =
                Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
            // Realm, stable and encyclopedia each have a reset helper rather than a plain flag, so
            // they are closed through those helpers, and only if open.
            if (_realmOpen) Ui.ResetRealmView();
            if (_stableOpen) Ui.ResetStableView();
            if (_encyclopediaOpen) Ui.ResetEncyclopediaView();
            Ui._familyOpen = true;
            // Both education ids are emptied so the right column opens on courtships and not on a
            // choice left from an earlier visit; feedback is cleared with a zero expiry.
            Ui._familyEducationChildId = Ui._familyEducationStageId = "";
            Ui._panelFeedback = "";
            Ui._panelFeedbackUntil = 0f;
        }

        // Close whichever page the screen was reached from.
        internal void CloseFamily()
        {
            // Copied first because ResetFamilyView sets the origin back to Map before the check
            // below.
            CampaignUi.FamilyOrigin origin = _familyOrigin;
            ResetFamilyView();
            if (origin == CampaignUi.FamilyOrigin.Realm) Ui.OpenRealm();
            else if (origin == CampaignUi.FamilyOrigin.Characters) Ui.OpenCharacters();
            // The map is already showing underneath; nothing to restore.
        }

        /// <summary>
        /// Puts the screen back to closed defaults: origin Map, no upbringing choice open, all
        /// three scroll views at the top and the match selector back on the player.
        /// </summary>
        internal void ResetFamilyView()
        {
            Ui._familyOrigin = CampaignUi.FamilyOrigin.Map;
            Ui._familyOpen = false;
            Ui._familyEducationChildId = Ui._familyEducationStageId = "";
            Ui._familyListScroll = Ui._familySideScroll = Ui._noblesScroll = Vector2.zero;
            Ui._matchFor = "";
        }

        /// <summary>
        /// Gives an empty string for a sex that is neither female nor male, which AgeLine then
        /// trims away.
        /// </summary>
        internal static string SexWord(Hero h) =>
            h.Sex == HeroSex.Female ? "Woman" : h.Sex == HeroSex.Male ? "Man" : "";

        // What h is to me: son, wife, grandchild, daughter-in-law and so on, in the word for h's sex.
        internal string KinLabel(Hero me, Hero h)
        {
            // The checks run in order and the first match wins: spouse, child, parent, sibling,
            // grandchild, child-in-law, former spouse, widowed spouse. For example, a hero who is
            // both a former wife of me and the wife of my son reads as Daughter-in-law. A null on
            // either side gives an empty label.
            if (me == null || h == null) return "";
            HeroSex s = h.Sex;
            // The spouse link is tested from both sides, so a marriage recorded on only one of the
            // two heroes still counts.
            if (me.SpouseId == h.Id || h.SpouseId == me.Id) return Families.Noun(s, "Husband", "Wife", "Spouse");
            if (h.FatherId == me.Id || h.MotherId == me.Id) return Families.Noun(s, "Son", "Daughter", "Child");
            if (me.FatherId == h.Id || me.MotherId == h.Id) return Families.Noun(s, "Father", "Mother", "Parent");
            // Siblings come from the campaign's own SiblingsOf and are matched by id.
            if (C.SiblingsOf(me).Any(x => x.Id == h.Id)) return Families.Noun(s, "Brother", "Sister", "Sibling");
            // A child of a child.
            if (C.ParentsOf(h).Any(p => p.FatherId == me.Id || p.MotherId == me.Id))
                return Families.Noun(s, "Grandson", "Granddaughter", "Grandchild");
            // Child-in-law means that h's spouse, as SpouseOf returns it, has me as father or
            // mother.
            Hero spouse = C.SpouseOf(h);
            if (spouse != null && (spouse.FatherId == me.Id || spouse.MotherId == me.Id))
                return Families.Noun(s, "Son-in-law", "Daughter-in-law", "Child-in-law");
            // Marriages that ended, by divorce or by death.
            if (h.DivorcedIds != null && h.DivorcedIds.Contains(me.Id)) return Families.Noun(s, "Former husband", "Former wife", "Former spouse");
            // DivorcedIds is checked first, so a hero listed in both sets reads as a former spouse
            // rather than a widow or widower.
            if (h.FormerSpouseIds != null && h.FormerSpouseIds.Contains(me.Id)) return Families.Noun(s, "Widower", "Widow", "Widowed spouse");
            // Fallback for any relation that matched none of the checks above.
            return "Family";
        }

        internal string AgeLine(Hero h)
        {
            // Adults get the sex word before their years; if SexWord is empty, TrimStart removes
            // the leading comma and space so the line starts with the years. Children leave out
            // the sex word and get ", a child" after their years.
            if (!C.IsChild(h)) return (SexWord(h) + ", " + C.HeroYears(h)).TrimStart(',', ' ');
            return C.HeroYears(h) + ", a child";
        }

        // ------------------------------------------------------------------
        // The family screen.
        // ------------------------------------------------------------------

        internal void DrawFamily(float w, float h)
        {
            // Redrawn every frame: the player's card, a scrolling list of living clan family, a
            // right column holding either an upbringing choice or the courtships, the feedback
            // line and the back button.
            Hero me = C.State.PlayerHero;
            Clan clan = C.State.PlayerClan;
            // Without a player hero or clan, the screen closes itself on this frame and draws
            // nothing.
            if (me == null || clan == null)
            {
                ResetFamilyView();
                return;
            }
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 1180f, 780f);
            Ui.Document(r, PaperKind.Codex);
            // Living family of the player's clan, excluding the player. Adults come before
            // children, then earlier birth days come first, with the id compared ordinally as a
            // final tie-break so the order stays the same from frame to frame.
            List<Hero> kin = C.State.Heroes
                .Where(x => x.ClanId == clan.Id && x.IsFamily && !x.IsPlayer && x.State != HeroState.Dead)
                .OrderBy(x => C.IsChild(x) ? 1 : 0)
                .ThenBy(x => x.BornDay)
                .ThenBy(x => x.Id, StringComparer.Ordinal)
                .ToList();
            // The living count adds one for the player, who is not in kin.
            Ui.PanelHeading(r, "Family", "The " + C.ClanSurname(clan) + " family",
                clan.Name + " · " + (kin.Count + 1) + " living · a year is " + 84
                + " days; children come of age at " + 18 + ".");

            Rect you = new Rect(r.x + 24f, r.y + 128f, 560f, 540f);
            Hero spouse = C.SpouseOf(me);
            string marriage = spouse == null
                ? "Unmarried. Court a lord or lady in the Keep wherever they're staying."
                : Families.Noun(spouse.Sex, "Husband", "Wife", "Spouse") + ": " + spouse.Name + " (" + C.HeroYears(spouse) + ")";
            // Picks whichever of the player and the spouse has a due day set, checking the player
            // first; a negative ChildDueDay means no child is due. The days left are clamped at
            // zero, so an overdue birth reads 0 days.
            Hero withChild = new[] { me, spouse }.FirstOrDefault(x => x != null && x.ChildDueDay >= 0);
            // The first heir candidate is the one named here, and it is also the one the
            // succession screen marks with a crown.
            List<Hero> heirs = C.HeirCandidates();
            string summary = (withChild == null ? "" : "A child is due in " + Math.Max(0, withChild.ChildDueDay - C.State.Clock.Day) + " days. ")
                + (heirs.Count > 0 ? "Your heir if you died today: " + heirs[0].Name + "." : "Nobody could succeed you yet. Marry, or bring grown family into the clan.");
            float cw = you.width - 32f;
            // Both texts are measured at the wrapped width with a 22-pixel minimum, and the card
            // grows to fit: 66 for name and age, then the marriage line, a 6 gap, the summary and
            // 10 of padding. With both texts at 22, the card is 126 pixels high.
            float mh = Mathf.Max(22f, _label.CalcHeight(new GUIContent(marriage), cw));
            float sh = Mathf.Max(22f, _muted.CalcHeight(new GUIContent(summary), cw));
            Rect card = new Rect(you.x, you.y, you.width, 66f + mh + 6f + sh + 10f);
            Ui.Surface(card);
            Ui.Icon(new Rect(card.x + 14f, card.y + 14f, 30f, 30f), UiIcon.Crown);
            GUI.Label(new Rect(card.x + 56f, card.y + 10f, card.width - 70f, 28f), me.Name, _heading);
            GUI.Label(new Rect(card.x + 56f, card.y + 38f, card.width - 70f, 22f),
                AgeLine(me) + " · head of " + clan.Name, _small);
            // With a spouse, the marriage label narrows by 150 to leave room for the divorce
            // button at the card's right edge.
            GUI.Label(new Rect(card.x + 16f, card.y + 66f, cw - (spouse != null ? 150 : 0), mh), marriage, _label);
            if (spouse != null)
                DrawDivorce(new Rect(card.xMax - 150f, card.y + 60f, 136f, 32f), spouse);
            float my = card.y + 66f + mh + 6f;
            GUI.Label(new Rect(card.x + 16f, my, cw, sh), summary, _muted);
            Ui.Hint(new Rect(card.x + 16f, my, cw, sh), "When you die, you pick an heir from the clan's grown family and play on as them. From about 50, old age can kill.");

            Ui.SectionLabel(new Rect(you.x, card.yMax + 16f, you.width, 20f), "Your family");
            // The list takes whatever the card leaves of the 540-high column, so a taller card
            // shortens the list.
            Rect list = new Rect(you.x, card.yMax + 42f, you.width, you.yMax - card.yMax - 42f);
            // The content height is 72 per row but never less than the view; ten relatives need
            // 720 pixels and scroll inside a shorter view.
            Ui._familyListScroll = GUI.BeginScrollView(list, Ui._familyListScroll,
                new Rect(0f, 0f, list.width - 20f, Math.Max(list.height, kin.Count * 72f)));
            if (kin.Count == 0)
                GUI.Label(new Rect(0f, 4f, list.width - 30f, 60f), "No one else yet. Marry, and your children turn up here as they grow.", _muted);
            // Children whose upbringing choice is due get a button for it in their row.
            List<(Hero Child, EducationStageDef Stage)> edu = C.EducationDue();
            string placeId = null;
            for (int i = 0; i < kin.Count; i++)
            {
                Hero k = kin[i];
                Rect row = new Rect(0f, i * 72f, list.width - 24f, 66f);
                Ui.Surface(row);
                // Children get a book icon and adults a hero icon; captives are tinted muted, and
                // everyone else keeps the default colour.
                Ui.Icon(new Rect(row.x + 12f, row.y + 18f, 28f, 28f), C.IsChild(k) ? UiIcon.Book : UiIcon.Hero,
                    k.State == HeroState.Captive ? Ui.Muted : (Color?)null);
                GUI.Label(new Rect(row.x + 52f, row.y + 6f, row.width - 200f, 26f), k.Name, _heading);
                string where = C.HeroWhereabouts(k, out placeId);
                GUI.Label(new Rect(row.x + 52f, row.y + 34f, row.width - 200f, 26f),
                    KinLabel(me, k) + " · " + AgeLine(k) + " · " + where, _small);
                Ui.Hint(new Rect(row.x, row.y, row.width - 150f, row.height),
                    k.Name + "\n" + KinLabel(me, k) + ", " + AgeLine(k) + "\n" + where
                    + (C.SpouseOf(k) != null ? "\nMarried to " + C.SpouseOf(k).Name : ""));
                // A relative with nothing due yields the default tuple, whose Child is null, and
                // that is how the two cases are told apart.
                var due = edu.FirstOrDefault(x => x.Child.Id == k.Id);
                if (due.Child != null)
                {
                    if (Ui.IconButton(new Rect(row.xMax - 140f, row.y + 13f, 128f, 40f), UiIcon.Chronicle,
                        "Upbringing", k.Name + " is " + due.Stage.Age + ": choose how they're raised."
                        + " Leave it, and it gets decided for them at the next step.", enabled: true, accent: true))
                    {
                        // Setting both ids switches the right column to the upbringing pane later
                        // in this same frame, provided the validity check below passes.
                        Ui._familyEducationChildId = k.Id;
                        Ui._familyEducationStageId = due.Stage.StageId;
                    }
                }
                // Everyone else opens in the encyclopedia, which closes this screen.
                else if (Ui.IconButton(new Rect(row.xMax - 52f, row.y + 13f, 40f, 40f), UiIcon.Book, "",
                    "Open " + k.Name + " in the encyclopedia"))
                {
                    Ui.OpenEncyclopedia(EncyclopediaLinks.For(EncyclopediaCategory.Heroes, k.Id));
                    // Only the flag is dropped, not a full ResetFamilyView, so the origin, the
                    // scroll positions and the match pick are kept.
                    Ui._familyOpen = false;
                }
            }
            GUI.EndScrollView();

            Rect right = new Rect(r.x + 604f, r.y + 128f, 552f, 540f);
            // The upbringing pane is shown only if both ids resolve and EducationReason for the
            // stage's first choice is empty. Otherwise both ids are cleared and the courtships
            // show instead, so a child who no longer qualifies drops out of the pane on the very
            // next frame.
            var child = C.State.Heroes.Get(_familyEducationChildId);
            var stage = Families.EducationStage(_familyEducationStageId);
            if (child != null && stage != null && C.EducationReason(child.Id, _familyEducationStageId, stage.Choices[0].Id).Length == 0)
                DrawFamilyEducation(right, child, stage);
            else
            {
                Ui._familyEducationChildId = Ui._familyEducationStageId = "";
                DrawFamilySide(right);
            }

            // Feedback from any command on this screen, including divorce and upbringing choices,
            // shows here above the footer.
            Ui.PanelFeedback(new Rect(r.x + 24f, r.yMax - 76f, r.width - 300f, 30f));
            Ui.PanelFooter(r);
            // The button text names the page that CloseFamily will return to.
            string back = _familyOrigin == CampaignUi.FamilyOrigin.Realm ? "Back to clan"
                : _familyOrigin == CampaignUi.FamilyOrigin.Characters ? "Back to heroes"
                : "Return to map";
            if (Ui.IconButton(new Rect(r.xMax - 234f, r.yMax - 64f, 210f, 44f), UiIcon.Back, back,
                "Close the family screen (F or Escape)", enabled: true, accent: true))
                CloseFamily();
        }

        // Divorcing the spouse: the first click arms the button and explains the cost, a second within
        // six seconds carries it out.
        private void DrawDivorce(Rect r, Hero spouse)
        {
            // A non-empty reason disables the button and becomes its hint, whatever the arm state.
            string reason = C.DivorceReason();
            // The button is armed only for this spouse and only within 6 seconds of real time;
            // unscaledTime keeps that window the same while the game is paused or sped up. If the
            // button was armed at 100.0, a click at 105.9 confirms the divorce, and a click at
            // 106.0 simply arms it again.
            bool armed = _divorceArmed == spouse.Id && Time.unscaledTime - _divorceArmedAt < 6f;
            Clan home = C.DivorceDestination(spouse);
            string hint = reason.Length > 0 ? reason
                : !armed ? spouse.Name + " would return to " + (home?.Name ?? "their family") + ", and "
                    + (home?.Name ?? "they") + " would think less of you (relation −"
                    + 20 + "). Your children stay with you. Click twice."
                : "Click again to divorce " + spouse.Name + ".";
            // Armed, the button changes its icon, its text and its accent. On any frame without a
            // click the method returns with nothing changed, and an unconfirmed arm lapses on its
            // own.
            if (!Ui.IconButton(r, armed ? UiIcon.Fine : UiIcon.Defection, armed ? "Confirm" : "Divorce", hint, reason.Length == 0, armed)) return;
            if (!armed) { _divorceArmed = spouse.Id; _divorceArmedAt = Time.unscaledTime; return; }
            // The arm is cleared before the command runs, so a failed divorce also needs two fresh
            // clicks.
            _divorceArmed = "";
            Ui.CommandFeedback(C.Divorce());
        }

        /// <summary>
        /// Lists the player's courtships in a scroll view of 66-pixel rows, with each one's status.
        /// </summary>
        internal void DrawFamilySide(Rect right)
        {
            float y = right.y;
            Ui.SectionLabel(new Rect(right.x, y, right.width, 20f), "Courtships");
            List<CourtshipState> courted = C.PlayerCourtships();
            Rect list = new Rect(right.x, y + 28f, right.width, right.yMax - y - 28f);
            Ui._familySideScroll = GUI.BeginScrollView(list, Ui._familySideScroll,
                new Rect(0f, 0f, list.width - 20f, Math.Max(list.height, courted.Count * 66f)));
            if (courted.Count == 0)
                GUI.Label(new Rect(0f, 4f, list.width - 30f, 90f), "None. Visit the Keep in a town or castle and talk to the unmarried lords and ladies there. Win their favour, then ask for their hand.", _muted);
            string placeId = null;
            for (int i = 0; i < courted.Count; i++)
            {
                CourtshipState c = courted[i];
                Hero h = C.State.Heroes.Get(c.HeroId);
                // A courtship whose hero no longer resolves is skipped but keeps its row index, so
                // its slot stays empty.
                if (h == null) continue;
                Rect row = new Rect(0f, i * 66f, list.width - 24f, 60f);
                Ui.Surface(row);
                Ui.Icon(new Rect(row.x + 12f, row.y + 16f, 26f, 26f), UiIcon.Heart);
                GUI.Label(new Rect(row.x + 50f, row.y + 6f, row.width - 60f, 24f),
                    h.Name + " · " + C.State.Clans.Get(h.ClanId)?.Name, _label);
                // A refused courtship shows the first day they will listen again, RefusedUntilDay
                // + 1; a won one says so. Otherwise the line shows favour out of 3, a pluralised
                // count of failures and the hero's whereabouts, as in "Favour 2 of 3 · 1 poor
                // conversation · whereabouts: …".
                string status = c.Refused ? "Not interested in you until day " + (c.RefusedUntilDay + 1)
                    : c.Won ? "You've won them over. Ask for their hand where they're staying."
                    : "Favour " + c.Progress + " of " + 3
                        + (c.Failures > 0 ? " · " + c.Failures + " poor conversation" + (c.Failures == 1 ? "" : "s") : "")
                        + " · whereabouts: " + C.HeroWhereabouts(h, out placeId);
                GUI.Label(new Rect(row.x + 50f, row.y + 32f, row.width - 60f, 24f), status, _small);
            }
            GUI.EndScrollView();
        }

        // The upbringing choices for one child at one stage; skills show by name, not by id.
        internal void DrawFamilyEducation(Rect right, Hero child, LifeStageDef stage)
        {
            // The title is narrowed by 130 to leave room for the Back button at the right end of
            // the same line.
            Ui.SectionLabel(new Rect(right.x, right.y, right.width - 130f, 20f), child.Name + " · " + stage.Name);
            // Back only clears the two ids and chooses nothing, so the stage stays due and the
            // Upbringing button remains in the child's row.
            if (Ui.IconButton(new Rect(right.xMax - 120f, right.y - 6f, 120f, 34f), UiIcon.Back, "Back", "Decide later"))
            {
                Ui._familyEducationChildId = Ui._familyEducationStageId = "";
                return;
            }
            // The stage prompt is written to the player, so "Your" and "you" are swapped for
            // "Their" and "they" to speak about the child.
            GUI.Label(new Rect(right.x, right.y + 28f, right.width, 24f), stage.Prompt.Replace("Your", "Their").Replace("you", "they"), _muted);
            // Rows are 74 high with a 6 gap and start 60 below the title, so choice i sits at 60 +
            // 80i; the third choice is at 220.
            float rowH = 74f;
            for (int i = 0; i < stage.Choices.Count; i++)
            {
                CharacterChoiceDef opt = stage.Choices[i];
                Rect row = new Rect(right.x, right.y + 60f + i * (rowH + 6f), right.width, rowH);
                // Bonuses are listed largest first with display names; bonuses of 1 and 3 read as
                // "+3 …, +1 …".
                string gains = string.Join(", ", opt.SkillBonuses.OrderByDescending(b => b.Value).Select(b => "+" + b.Value + " " + SkillDisplayName(b.Key)));
                // The button is drawn first, with empty text and the description as its tooltip,
                // so the name and gains labels paint over it.
                if (Ui.UiButton(row, new GUIContent("", opt.Description), _button))
                {
                    // The choice is sent, and the ids are cleared whether or not it succeeds,
                    // returning the column to courtships.
                    Ui.CommandFeedback(C.ChooseEducation(child.Id, stage.Id, opt.Id));
                    Ui._familyEducationChildId = Ui._familyEducationStageId = "";
                }
                GUI.Label(new Rect(row.x + 14f, row.y + 8f, row.width - 28f, 24f), opt.Name, _heading);
                GUI.Label(new Rect(row.x + 14f, row.y + 36f, row.width - 28f, 32f), gains, _small);
            }
        }

        /// <summary>
        /// A null or empty id gives an empty string without calling Skills.Name.
        /// </summary>
        internal static string SkillDisplayName(string skill) => string.IsNullOrEmpty(skill) ? "" : Skills.Name(skill);

        // ------------------------------------------------------------------
        // Settlement: noble families.
        // ------------------------------------------------------------------

        // The gate the screen draws instead of a hall when someone else's walls hide the lords and ladies.
        internal void DrawKeepGate(Rect body, Settlement s, int nobles)
        {
            // A 220-high notice that replaces the hall: the holder if known, why the guards
            // refuse, and a bribe button.
            Rect notice = new Rect(body.x, body.y, body.width, 220f);
            Ui.Surface(notice);
            Ui.Icon(new Rect(notice.x + 20f, notice.y + 20f, 32f, 32f), UiIcon.Castle, Ui.Brass);
            GUI.Label(new Rect(notice.x + 66f, notice.y + 18f, notice.width - 86f, 30f), "The keep of " + s.Name, _heading);
            Clan owner = C.State.Clans.Get(s.OwnerClanId);
            GUI.Label(new Rect(notice.x + 66f, notice.y + 48f, notice.width - 86f, 22f),
                (owner != null ? "Held by " + owner.Name + "." : "")
                + " Who is staying inside, you cannot tell from the gate.", _small);
            GUI.Label(new Rect(notice.x + 20f, notice.y + 84f, notice.width - 40f, 48f),
                "The guards at the gate turn you away: only members of the realm that holds this "
                + (s.Type == SettlementType.Town ? "town" : "castle") + " may enter the keep. "
                + "A purse of denars might change their minds for the rest of your visit.", _label);
            // Cost and reason are queried every frame. The button is enabled only when the reason
            // is empty, and any reason is also printed beside the button.
            long cost = C.KeepBribeCost(s);
            string why = C.KeepBribeReason();
            if (Ui.IconButton(new Rect(notice.x + 20f, notice.y + 148f, 300f, 44f), UiIcon.Gold,
                "Bribe the guards · " + cost.ToString("N0"),
                why.Length > 0 ? why : "Pay " + cost.ToString("N0") + " denars to enter the keep until you leave " + s.Name + ".",
                enabled: why.Length == 0, accent: true))
                Ui.CommandFeedback(C.BribeKeepGuards());
            if (why.Length > 0)
                GUI.Label(new Rect(notice.x + 336f, notice.y + 158f, notice.width - 356f, 30f), why, _muted);
        }

        internal void DrawSettlementNobles(Rect body, Settlement s)
        {
            // Without keep access, the gate replaces everything below it. With access, this draws
            // the match selector, an optional feast strip and one row per noble, with actions for
            // whichever hero `_matchFor` picks.
            Hero me = C.State.PlayerHero;
            List<Hero> nobles = C.NoblesHere();
            if (!C.HasKeepAccess(s)) { DrawKeepGate(body, s, nobles.Count); return; }
            List<Hero> marriageable = C.MarriageableFamily();

            // A stale pick (married off, or moved on) settles back to the default: the talk.
            if (_matchFor.Length > 0 && marriageable.All(x => x.Id != _matchFor)) Ui._matchFor = "";

            Ui.SectionLabel(new Rect(body.x, body.y, 200f, 20f), "Find a match for");
            float bx = body.x;
            // There are at most five buttons, 208 apart: the player, then the first four
            // marriageable relatives. A relative beyond the fourth cannot be picked here.
            foreach (Hero candidate in new List<Hero> { null }.Concat(marriageable.Take(4)))
            {
                // A null entry stands for the player: the list below then offers talk and courtship
                // instead of arranged matches.
                string label = candidate == null ? "You" : candidate.Name;
                string hint = candidate == null
                    ? (C.SpouseOf(me) != null ? "You are married." : "Court a lord or lady yourself.")
                    : candidate.Name + " (" + KinLabel(me, candidate) + ", " + C.HeroYears(candidate) + "). "
                      + "A wife joins her husband's clan: a daughter of your house leaves it, a son's bride joins it.";
                // The button whose id matches `_matchFor` is accented, with the player's matching
                // the empty string. A click sets the pick to that relative's id, or to empty for
                // the player.
                if (Ui.IconButton(new Rect(bx, body.y + 24f, 200f, 36f), candidate == null ? UiIcon.Crown : UiIcon.Hero,
                    label, hint, enabled: true, accent: (candidate?.Id ?? "") == _matchFor)) Ui._matchFor = candidate?.Id ?? "";
                bx += 208f;
            }

            // Settlements with a keep get a feast strip above the list.
            float stripH = 74f;
            // With a keep, the 48-high feast strip sits 70 below the top and the list starts at
            // 128; otherwise the list starts at 74.
            if (Campaign.HasKeep(s))
            {
                DrawFeastStrip(new Rect(body.x, body.y + 70f, body.width, 48f), s);
                stripH = 128f;
            }
            Rect list = new Rect(body.x, body.y + stripH, body.width, body.height - stripH);
            // With no nobles, the message replaces the list and the scroll position is left as it
            // was.
            if (nobles.Count == 0)
            {
                GUI.Label(new Rect(list.x, list.y + 6f, list.width, 60f), "No lords or ladies of other clans here right now. They come and go with their parties; spouses and grown children often wait at the clan's seat.", _muted);
                return;
            }
            // The content is exactly 78 per row, with no minimum height, unlike the family lists.
            Ui._noblesScroll = GUI.BeginScrollView(list, Ui._noblesScroll,
                new Rect(0f, 0f, list.width - 20f, nobles.Count * 78f));
            // The hero the arrange buttons act for. When the picked id does not resolve, subject
            // is null and the rows show no action buttons at all.
            Hero subject = _matchFor.Length == 0 ? me : C.State.Heroes.Get(_matchFor);
            for (int i = 0; i < nobles.Count; i++)
            {
                Hero n = nobles[i];
                Clan clan = C.State.Clans.Get(n.ClanId);
                Rect row = new Rect(0f, i * 78f, list.width - 24f, 72f);
                Ui.Surface(row);
                // The icon takes the clan's colour when the clan resolves, and the default colour
                // otherwise.
                Ui.Icon(new Rect(row.x + 12f, row.y + 20f, 28f, 28f), UiIcon.Hero, clan == null ? (Color?)null : Ui.CachedHex(clan.Color));
                Ui.EncyclopediaName(new Rect(row.x + 52f, row.y + 6f, 430f, 26f), n.Name, _heading, n.Id);
                Hero spouse = C.SpouseOf(n);
                string life = (spouse != null ? "Married to " + spouse.Name : "Unmarried");
                // Relation is between the two clans and shows a plus sign only when positive: +15,
                // -3 or 0.
                int rel = C.ClanRelation(C.State.PlayerClanId, n.ClanId);
                GUI.Label(new Rect(row.x + 52f, row.y + 34f, 470f, 34f),
                    (n.Sex == HeroSex.Female ? "Lady" : "Lord") + " of " + (clan?.Name ?? "no clan")
                    + " · " + C.HeroYears(n) + " · " + life + " · relation " + (rel > 0 ? "+" : "") + rel, _small);

                if (_matchFor.Length == 0)
                {
                    // Talk is the only way to court: these buttons spend a conversation, not a keystroke.
                    CourtshipState c = C.CourtshipOf(n.Id);
                    // A status line appears only once a courtship exists: lost interest, won, or
                    // favour out of 3.
                    string progress = c == null ? "" : c.Refused ? "Lost interest" : c.Won ? "Won their favour" : "Favour " + c.Progress + "/" + 3;
                    if (progress.Length > 0) GUI.Label(new Rect(row.x + 530f, row.y + 6f, 140f, 24f), progress, _small);
                    string why = C.TalkReason(n.Id);
                    // A feast makes courting likelier; the chance shown includes its bonus.
                    double feastBonus = C.FeastCourtshipBonusFor(n);
                    // The hint's chance is CourtshipChance from the player's charm and the clan
                    // relation, plus the feast bonus, capped at 95%. A base of 0.60 with a 0.15
                    // bonus shows 75%, and a base of 0.90 with the same bonus shows 95%.
                    if (Ui.IconButton(new Rect(row.xMax - 330f, row.y + 16f, 150f, 40f), UiIcon.Diplomacy,
                        "Talk", why.Length > 0 ? why
                        : "Talk with " + n.Name + ": pass the time, hear the news, or court them ("
                          + Math.Min(0.95, Families.CourtshipChance(me.Skill("charm"), rel) + feastBonus).ToString("P0")
                          + " chance a courting conversation goes well" + (feastBonus > 0 ? ", better at a feast" : "") + ").", enabled: why.Length == 0))
                        Ui.OpenConversation(n.Id);
                    string whyPropose = C.ProposeReason(n.Id);
                    // Proposing is accented only when it is allowed; the gift named in the hint
                    // comes from MarriageGiftFor for this noble.
                    if (Ui.IconButton(new Rect(row.xMax - 172f, row.y + 16f, 160f, 40f), UiIcon.Heart,
                        "Ask for hand", whyPropose.Length > 0 ? whyPropose
                        : "Marry " + n.Name + ". Marriage gift to " + (clan?.Name) + ": " + C.MarriageGiftFor(n).ToString("N0") + " denars. They join your clan and your party.",
                        enabled: whyPropose.Length == 0, accent: whyPropose.Length == 0))
                        Ui.CommandFeedback(C.Propose(n.Id));
                }
                else if (subject != null)
                {
                    string why = C.ArrangeReason(subject.Id, n.Id);
                    // A male subject takes a bride, who joins the player's clan; otherwise the
                    // subject leaves for the noble's clan, as the hint says.
                    bool bride = subject.Sex == HeroSex.Male;
                    if (Ui.IconButton(new Rect(row.xMax - 230f, row.y + 16f, 218f, 40f), UiIcon.Heart,
                        "Arrange match", why.Length > 0 ? why
                        : "Marry " + subject.Name + " to " + n.Name + ". Marriage gift: " + C.MarriageGiftFor(n).ToString("N0") + " denars. "
                          + (bride ? n.Name + " joins your clan and your party." : subject.Name + " joins " + (clan?.Name) + "."),
                        enabled: why.Length == 0, accent: why.Length == 0))
                        Ui.CommandFeedback(C.ArrangeMarriage(subject.Id, n.Id));
                }
            }
            GUI.EndScrollView();
        }

        // The keep's feast, over its hall: one already set out on the tables, the offer to host one in the
        // player's own keep, or a note that there is none.
        private void DrawFeastStrip(Rect r, Settlement s)
        {
            // Three cases are tried in order: a feast at this settlement, then an offer to host
            // when the player's clan owns it, then a plain note.
            Ui.Surface(r);
            FeastState feast = C.FeastAt(s.Id);
            if (feast != null)
            {
                Hero host = C.State.Heroes.Get(feast.HostHeroId);
                bool running = C.FeastHeld(feast);
                List<Hero> here = C.FeastGuestsHere(feast);
                long day = C.State.Clock.Day;
                // Days are shown counting from one: a running feast that started on day 10 reads
                // "day 3 of …" on day 12, with the length being EndDay minus StartDay. Before it
                // starts, the start day is shown as StartDay + 1.
                string when = running ? "day " + (day - feast.StartDay + 1L) + " of " + (feast.EndDay - feast.StartDay)
                    : "begins on day " + (feast.StartDay + 1L);
                // Guest ids that no longer resolve are dropped, and guests also found in
                // FeastGuestsHere get "(here)".
                string who = string.Join(", ", feast.Guests.Select(id => C.State.Heroes.Get(id)).Where(h => h != null)
                    .Select(h => h.Name + (here.Any(x => x.Id == h.Id) ? " (here)" : "")).ToArray());
                // For the player's own feast, the tooltip leaves out the guest-to-guest warming
                // and the "you are invited" note is hidden.
                bool mine = feast.HostClanId == C.State.PlayerClanId;
                string tip = (mine ? "Your feast" : ((host?.Name ?? "The host") + "'s feast"))
                    + ", day " + (feast.StartDay + 1) + " to day " + (feast.EndDay) + ". Each day the host is here, "
                    + "every guest's clan warms to the host's (+" + 2 + ")" + (mine ? "" : "; a guest who is here warms to them and to the other guests too")
                    + ". Courting goes better at a feast and can be tried every day. It eats "
                    + 1d.ToString("0") + " food a day for each guest from the stores, and ends early if they run out."
                    + "\n\nGuests: " + (who.Length > 0 ? who : "none yet")
                    + (feast.Declined.Count > 0 ? "\nTurned it down: " + feast.Declined.Count : "");
                Ui.Icon(new Rect(r.x + 14f, r.y + 10f, 28f, 28f), UiIcon.Crown, Ui.Brass, tip);
                GUI.Label(new Rect(r.x + 54f, r.y + 4f, r.width - 330f, 22f), (mine ? "Your feast" : "The feast of " + (host?.Name ?? "the holder")) + " · " + when, _label);
                GUI.Label(new Rect(r.x + 54f, r.y + 24f, r.width - 330f, 20f),
                    here.Count + " of " + feast.Guests.Count + " guests at the tables"
                    + (feast.PlayerInvited && !mine ? " · you are invited" : ""), _small);
                // Stores are shown against the daily use for the guests present now, not for every
                // guest invited.
                Ui.IconValue(new Rect(r.xMax - 270f, r.y + 10f, 256f, 28f), UiIcon.Food, C.SettlementFood(s).ToString("0") + " food", "Food in the stores. The feast eats "
                    + Campaign.FeastFoodPerDay(here.Count).ToString("0") + " a day with the guests here now.");
                return;
            }
            // Hosting is only offered where the player's clan owns the settlement. The candidate
            // count sets both the cost and the food estimate in the hint.
            if (s.OwnerClanId == C.State.PlayerClanId)
            {
                int invited = C.FeastCandidates(s, C.State.PlayerClan).Count;
                long cost = Campaign.FeastCost(invited);
                string why = C.HostFeastReason();
                Ui.Icon(new Rect(r.x + 14f, r.y + 10f, 28f, 28f), UiIcon.Crown, Ui.Brass);
                GUI.Label(new Rect(r.x + 54f, r.y + 13f, r.width - 380f, 22f), "Host a feast in your keep: lords nearby are invited to your tables.", _small);
                // The hint's start day is today plus two, shown plus one like the other days on
                // this strip, so on day 40 it reads "from day 43".
                if (Ui.IconButton(new Rect(r.xMax - 314f, r.y + 4f, 300f, 40f), UiIcon.Crown,
                    "Host a feast · " + cost.ToString("N0"),
                    why.Length > 0 ? why : "Invite " + invited + " lords (your realm's first, then your friends, then the nearest) to a feast here from day "
                        + (C.State.Clock.Day + 2L + 1L) + " for " + 3 + " days. Costs "
                        + cost.ToString("N0") + " denars now and about " + Campaign.FeastFoodPerDay(invited).ToString("0")
                        + " food a day from the stores. Each day you are here, every guest's clan warms to yours (+"
                        + 2 + "), and courting goes better. One feast a month.",
                    enabled: why.Length == 0, accent: why.Length == 0))
                    Ui.CommandFeedback(C.HostFeast());
                return;
            }
            GUI.Label(new Rect(r.x + 20f, r.y + 13f, r.width - 40f, 22f),
                "No feast here now. Lords holding a keep host one now and then, and ask their friends and their realm.", _muted);
        }

        // ------------------------------------------------------------------
        // Succession: after the player dies.
        // ------------------------------------------------------------------

        internal void DrawSuccession(float w, float height)
        {
            // Two forms: if the line has ended, only loading or leaving remain; otherwise the heir
            // candidates are listed.
            Ui.Dim(w, height);
            Rect r = Ui.Center(w, height, 900f, 680f);
            Ui.Document(r, PaperKind.Charter, UiSkin.Lapis);
            // Falls back to the current player hero. If both are null, the name and age fall back
            // to "Your character" and 0.
            Hero fallen = C.DeceasedPlayer ?? C.State.PlayerHero;

            if (C.LineEnded)
            {
                Ui.PanelHeading(r, "SUCCESSION", "Your line has ended", (fallen?.Name ?? "Your character") + " has died at "
                    + (fallen == null ? 0 : C.HeroYears(fallen)) + ", and nobody of your family is left to carry on " + (C.State.PlayerClan?.Name ?? "your clan") + ".");
                GUI.Label(new Rect(r.x + 24f, r.y + 150f, r.width - 48f, 120f),
                    "The campaign is over. Load an earlier save, or start again from the campaign menu. "
                    + "Next time, marry and have children (family screen, F) so someone can carry on.", _label);
                Ui.PanelFooter(r);
                // Opens the save page with the active slot's name filled in.
                if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 260f, 44f), UiIcon.Load, "Load a save",
                    "Choose a save to load", true, false)) { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
                if (Ui.IconButton(new Rect(r.xMax - 284f, r.yMax - 64f, 260f, 44f), UiIcon.Back,
                    "Campaign menu", "Leave this campaign", true, true)) Ui.OpenStartScreen();
                return;
            }

            // No cause is shown when it is empty, "of old age" for exactly that cause, and any
            // other cause is shown as given after a space.
            Ui.PanelHeading(r, "SUCCESSION", "Choose your heir", (fallen?.Name ?? "Your character") + " has died"
                + (string.IsNullOrEmpty(fallen?.DeathCause) ? "" : fallen.DeathCause == "old age" ? " of old age" : " " + fallen.DeathCause)
                + " at " + (fallen == null ? 0 : C.HeroYears(fallen)) + ". Who leads " + (C.State.PlayerClan?.Name ?? "your clan") + " now? You carry on as them.");

            List<Hero> candidates = C.HeirCandidates();
            Rect list = new Rect(r.x + 24f, r.y + 136f, r.width - 48f, r.height - 136f - 96f);
            // The content height is exactly 92 per candidate; an empty list draws nothing.
            Ui._heirScroll = GUI.BeginScrollView(list, Ui._heirScroll, new Rect(0f, 0f, list.width - 20f, candidates.Count * 92f));
            string placeId = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                Hero h = candidates[i];
                Rect row = new Rect(0f, i * 92f, list.width - 24f, 84f);
                Ui.Surface(row);
                // The first candidate gets the crown, and the accent as well if eligible, matching
                // the heir named on the family screen.
                Ui.Icon(new Rect(row.x + 14f, row.y + 26f, 30f, 30f), i == 0 ? UiIcon.Crown : UiIcon.Hero);
                GUI.Label(new Rect(row.x + 58f, row.y + 8f, row.width - 300f, 28f), h.Name, _heading);
                GUI.Label(new Rect(row.x + 58f, row.y + 36f, row.width - 300f, 22f),
                    (fallen == null ? "" : KinLabel(fallen, h)) + " · " + AgeLine(h) + " · " + C.HeroWhereabouts(h, out placeId), _small);
                // Skills are worth listing: an heir plays different campaigns depending on theirs.
                string skills = string.Join(" · ", h.Skills.OrderByDescending(x => x.Value).Take(3).Select(x => SkillDisplayName(x.Key) + " " + x.Value).ToArray());
                GUI.Label(new Rect(row.x + 58f, row.y + 58f, row.width - 300f, 22f), skills, _small);
                // A non-empty reason disables the button and serves as its hint.
                string why = C.HeirReason(h.Id);
                // The button uses only the first space-separated word of the name.
                if (Ui.IconButton(new Rect(row.xMax - 220f, row.y + 20f, 204f, 44f), UiIcon.Crown,
                    "Carry on as " + h.Name.Split(' ')[0], why.Length > 0 ? why : h.Name + " becomes your character and the head of your clan, and takes command of your warband.",
                    enabled: why.Length == 0, accent: i == 0 && why.Length == 0))
                {
                    // Views are reset only on success, because the player hero has changed; a
                    // failed choice leaves every view as it was.
                    CommandResult result = C.ChooseHeir(h.Id);
                    Ui.CommandFeedback(result);
                    // With the heir in place, the views start over from them.
                    if (result.Ok) { Ui.ResetCharacterView(); ResetFamilyView(); Ui._selected = ""; Ui.CenterOnPlayer(); }
                }
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(r.x + 24f, r.yMax - 82f, r.width - 48f, 60f),
                "Your heir keeps their own skills. The warband, treasury, fiefs, horses and your gear stay with the clan. A prisoner can only be chosen if nobody else in the family is free.", _muted);
        }

        // ------------------------------------------------------------------
        // One-time prompt: the player character's sex.
        // ------------------------------------------------------------------

        internal void DrawPlayerSexPrompt(float w, float h)
        {
            // There is no close button: the prompt offers only the two choices, and each sends
            // SetPlayerSex and reports the result.
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 640f, 300f);
            Ui.Document(r, PaperKind.Missive);
            Hero me = C.State.PlayerHero;
            Ui.PanelHeading(r, "Families", "Is " + me.Name + " a man or a woman?",
                "Families are on: marriage, children and heirs. Your TABS unit doesn't change.");
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 76f, 280f, 48f), UiIcon.Hero, "A man", "Your character is a man.", true, true))
                Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Male));
            if (Ui.IconButton(new Rect(r.xMax - 304f, r.yMax - 76f, 280f, 48f), UiIcon.Hero, "A woman", "Your character is a woman.", true, true))
                Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Female));
        }
    }
}
