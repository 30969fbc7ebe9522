/*
 * Draws the family screen, the keep's list of nobles with courtship and match buttons, the heir
 * chooser and the player-sex prompt, all as Unity immediate-mode GUI that is redrawn every frame.
 * Nearly all lasting view state (open flags, scroll positions, the child picked for upbringing,
 * the match subject) lives on the host CampaignUi: this class reads it through forwarding
 * properties and writes it back through Ui, keeping only the divorce confirmation state itself.
 * Game actions are campaign calls whose results go to Ui.CommandFeedback. The paired reason
 * queries gate them: an empty reason string enables a button, and any other text becomes its hint.
 * OpenFamily records where the screen was opened from so that CloseFamily can return there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The family screen: your marriage and children, courtship and matches at the keep, and what happens when you die.
/// Extracted from <see cref="CampaignUi"/> so that file no longer holds every panel the game has.
/// </summary>
internal sealed class FamilyPanel
{
    /// <summary>
    /// Host whose fields hold the panel flags and scroll positions that this class reads and
    /// writes.
    /// </summary>
    readonly CampaignUi Ui;
    /// <summary>
    /// Unscaled time of the first divorce click, so pausing the game (time scale 0) does not
    /// stretch the six-second confirm window.
    /// </summary>
    float _divorceArmedAt;
    /// <summary>
    /// Id of the spouse the divorce button is armed for; empty means not armed.
    /// </summary>
    string _divorceArmed = "";

    internal FamilyPanel(CampaignUi host) => Ui = host;


    // Borrowed from the host: the host still owns panel state and helpers these use.
    BannerlordPlugin _p => Ui._p;
    TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    UnityEngine.GUIStyle _label => Ui._label;
    UnityEngine.GUIStyle _heading => Ui._heading;
    UnityEngine.GUIStyle _small => Ui._small;
    UnityEngine.GUIStyle _muted => Ui._muted;
    UnityEngine.GUIStyle _button => Ui._button;
    /// <summary>
    /// These forwards are read-only, so every assignment in this class writes through Ui directly.
    /// </summary>
    CampaignUi.FamilyOrigin _familyOrigin => Ui._familyOrigin;
    bool _stableOpen => Ui._stableOpen;
    bool _realmOpen => Ui._realmOpen;
    bool _encyclopediaOpen => Ui._encyclopediaOpen;
    string _familyEducationChildId => Ui._familyEducationChildId;
    string _familyEducationStageId => Ui._familyEducationStageId;
    string _matchFor => Ui._matchFor;

    /// <summary>The inheritance decision is on this character right now.</summary>
    internal bool SuccessionOpen => C != null && (C.AwaitingHeir || C.LineEnded);
    /// <summary>
    /// Yields to succession, so the sex prompt and the heir screen are never both open.
    /// </summary>
    internal bool PlayerSexPromptOpen => C != null && !SuccessionOpen && C.PlayerSexChoiceNeeded;

    // =============================================================== open / close
    internal void OpenFamily(CampaignUi.FamilyOrigin origin = CampaignUi.FamilyOrigin.Map)
    {
        // With no campaign nothing opens, and the previous origin is left untouched.
        if (C == null) return;
        // Remembered so CloseFamily can return to the realm or characters screen instead of the
        // map.
        Ui._familyOrigin = origin;
        // Closes every other simple panel so the family screen draws alone.
        Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
        // Realm, stable and encyclopedia are closed through the host's reset methods rather than
        // by clearing a flag.
        if (_realmOpen) Ui.ResetRealmView();
        if (_stableOpen) Ui.ResetStableView();
        if (_encyclopediaOpen) Ui.ResetEncyclopediaView();
        Ui._familyOpen = true;
        // Drops any upbringing choice left over from a previous visit, so the right side starts on
        // courtships.
        Ui._familyEducationChildId = Ui._familyEducationStageId = "";
        Ui._panelFeedback = "";
        // Clears the feedback line and its expiry so an old message does not show on the new
        // screen.
        Ui._panelFeedbackUntil = 0;
    }

    internal void CloseFamily()
    {
        // Captured first because ResetFamilyView sets the origin back to Map; without this,
        // closing would never leave for realm or characters.
        var origin = _familyOrigin;
        ResetFamilyView();
        if (origin == CampaignUi.FamilyOrigin.Realm) Ui.OpenRealm();
        else if (origin == CampaignUi.FamilyOrigin.Characters) Ui.OpenCharacters();
    }

    internal void ResetFamilyView()
    {
        // Map is the neutral origin. A later OpenFamily sets its own.
        Ui._familyOrigin = CampaignUi.FamilyOrigin.Map;
        Ui._familyOpen = false;
        Ui._familyEducationChildId = Ui._familyEducationStageId = "";
        // Scroll positions reset so the next opening starts at the top of each list.
        Ui._familyListScroll = Ui._familySideScroll = Ui._noblesScroll = Vector2.zero;
        Ui._matchFor = "";
    }

    /// <summary>
    /// Any sex other than Male or Female gives an empty word, which AgeLine then trims away.
    /// </summary>
    internal static string SexWord(Hero h)
        => h.Sex switch { HeroSex.Male => "Man", HeroSex.Female => "Woman", _ => "" };

    /// <summary>What this person is to you, from the tables your parents, children and clan decide.</summary>
    internal string KinLabel(Hero me, Hero h)
    {
        // Either hero missing gives an empty label rather than "Family".
        if (me == null || h == null) return "";
        var sex = h.Sex;
        // Checked both ways, so a marriage recorded on only one side still counts.
        if (me.SpouseId == h.Id || h.SpouseId == me.Id) return Families.Noun(sex, "Husband", "Wife", "Spouse");
        if (h.FatherId == me.Id || h.MotherId == me.Id) return Families.Noun(sex, "Son", "Daughter", "Child");
        if (me.FatherId == h.Id || me.MotherId == h.Id) return Families.Noun(sex, "Father", "Mother", "Parent");
        if (C.SiblingsOf(me).Any(x => x.Id == h.Id)) return Families.Noun(sex, "Brother", "Sister", "Sibling");
        // Grandchild test: some parent of h has me as a father or mother.
        if (C.ParentsOf(h).Any(p => p.FatherId == me.Id || p.MotherId == me.Id)) return Families.Noun(sex, "Grandson", "Granddaughter", "Grandchild");
        var sp = C.SpouseOf(h);
        // Child-in-law test: h's current spouse is my child.
        if (sp != null && (sp.FatherId == me.Id || sp.MotherId == me.Id)) return Families.Noun(sex, "Son-in-law", "Daughter-in-law", "Child-in-law");
        // Divorce is checked before widowhood, so an id present in both lists reads as a former
        // spouse.
        if (h.DivorcedIds != null && h.DivorcedIds.Contains(me.Id)) return Families.Noun(sex, "Former husband", "Former wife", "Former spouse");
        if (h.FormerSpouseIds != null && h.FormerSpouseIds.Contains(me.Id)) return Families.Noun(sex, "Widower", "Widow", "Widowed spouse");
        return "Family";
    }

    internal string AgeLine(Hero h)
    {
        // Children get "7, a child" with no sex word. Adults get "Woman, 34". An unknown sex would
        // give ", 34", and TrimStart turns it into "34".
        return C.IsChild(h)
            ? $"{C.HeroYears(h)}, a child"
            : $"{SexWord(h)}, {C.HeroYears(h)}".TrimStart(',', ' ');
    }

    // =============================================================== the family screen
    internal void DrawFamily(float w, float h)
    {
        var me = C.State.PlayerHero;
        var clan = C.State.PlayerClan;
        // If the player hero or clan is gone, the screen closes itself instead of drawing with
        // nulls.
        if (me == null || clan == null) { ResetFamilyView(); return; }
        Ui.Dim(w, h);
        var r = Ui.Center(w, h, 1180, 780);
        Ui.Document(r, PaperKind.Codex);

        // Living clan family other than the player. Adults come before children, then earlier
        // BornDay first, then ordinal id, so the row order stays the same from frame to frame.
        var family = C.State.Heroes.Where(x => x.ClanId == clan.Id && x.IsFamily && !x.IsPlayer && x.State != HeroState.Dead)
            .OrderBy(x => C.IsChild(x) ? 1 : 0).ThenBy(x => x.BornDay).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();

        // Adds one to the count because the list leaves out the player.
        Ui.PanelHeading(r, "Family", $"The {C.ClanSurname(clan)} family", $"{clan.Name} · " + $"{family.Count + 1} living · a year is {84} days; children come of age at {18}.");

        // ----- Left: your situation and the people with whom it will end.
        var left = new Rect(r.x + 24, r.y + 128, 560, 540);
        var spouse = C.SpouseOf(me);
        var marriage = spouse == null ? "Unmarried. Court a lord or lady in the Keep wherever they're staying."
            : $"{Families.Noun(spouse.Sex, "Husband", "Wife", "Spouse")}: {spouse.Name} ({C.HeroYears(spouse)})";
        // The first of player and spouse with a non-negative due day. Example: due on day 130
        // while the clock reads 125 gives "due in 5 days"; Math.Max shows 0 once the day has
        // passed.
        var due = new[] { me, spouse }.FirstOrDefault(x => x != null && x.ChildDueDay >= 0);
        // The same list DrawSuccession offers, where the first entry gets the crown and the
        // default highlight.
        var heir = C.HeirCandidates();
        var status = (due == null ? "" : $"A child is due in {Math.Max(0, due.ChildDueDay - C.State.Clock.Day)} days. ")
                   + (heir.Count > 0 ? $"Your heir if you died today: {heir[0].Name}." : "Nobody could succeed you yet. Marry, or bring grown family into the clan.");

        // Wrap width is 560 − 32 = 528, and both text heights are measured at it so long lines
        // wrap inside the box.
        float inner = left.width - 32;
        var line2h = Mathf.Max(22, _label.CalcHeight(new GUIContent(marriage), inner));
        var statusH = Mathf.Max(22, _muted.CalcHeight(new GUIContent(status), inner));
        // The box grows with the wrapped text. Example: line2h 22 and statusH 44 give 66 + 22 + 6
        // + 44 + 10 = 148.
        var me_box = new Rect(left.x, left.y, left.width, 66 + line2h + 6 + statusH + 10);
        Ui.Surface(me_box);
        Ui.Icon(new Rect(me_box.x + 14, me_box.y + 14, 30, 30), UiIcon.Crown);
        GUI.Label(new Rect(me_box.x + 56, me_box.y + 10, me_box.width - 70, 28), me.Name, _heading);
        GUI.Label(new Rect(me_box.x + 56, me_box.y + 38, me_box.width - 70, 22), $"{AgeLine(me)} · head of {clan.Name}", _small);
        // Narrowed by 150 when married so the marriage line does not run under the divorce button.
        GUI.Label(new Rect(me_box.x + 16, me_box.y + 66, inner - (spouse != null ? 150 : 0), line2h), marriage, _label);
        if (spouse != null)
        {
            // Divorce must never be a mystery click (S08012).
            DrawDivorce(new Rect(me_box.xMax - 150, me_box.y + 60, 136, 32), spouse);
        }
        // Uses the same offsets as the box height above, so the status text ends just inside the
        // box.
        var labelY = me_box.y + 66 + line2h + 6;
        GUI.Label(new Rect(me_box.x + 16, labelY, inner, statusH), status, _muted);
        Ui.Hint(new Rect(me_box.x + 16, labelY, inner, statusH),
            "When you die, you pick an heir from the clan's grown family and play on as them. From about 50, old age can kill.");

        Ui.SectionLabel(new Rect(left.x, me_box.yMax + 16, left.width, 20), "Your family");
        var listRect = new Rect(left.x, me_box.yMax + 42, left.width, left.yMax - (me_box.yMax + 42));
        // Rows are 72 apart (66 high plus a 6 gap). The content is never shorter than the
        // viewport, so a short list does not scroll.
        Ui._familyListScroll = GUI.BeginScrollView(listRect, Ui._familyListScroll, new Rect(0, 0, listRect.width - 20, Math.Max(listRect.height, family.Count * 72)));
        if (family.Count == 0) GUI.Label(new Rect(0, 4, listRect.width - 30, 60), "No one else yet. Marry, and your children turn up here as they grow.", _muted);
        // Computed once per frame outside the loop. Each entry pairs a hero with their pending
        // stage, including its Age and StageId.
        var education = C.EducationDue();
        for (int i = 0; i < family.Count; i++)
        {
            var m = family[i];
            var row = new Rect(0, i * 72, listRect.width - 24, 66);
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 12, row.y + 18, 28, 28), C.IsChild(m) ? UiIcon.Link : UiIcon.Hero, m.State == HeroState.Wounded ? Ui.Muted : (Color?)null);
            GUI.Label(new Rect(row.x + 52, row.y + 6, row.width - 200, 26), m.Name, _heading);
            var place = C.HeroWhereabouts(m, out _);
            GUI.Label(new Rect(row.x + 52, row.y + 34, row.width - 200, 26), $"{KinLabel(me, m)} · {AgeLine(m)} · {place}", _small);
            Ui.Hint(new Rect(row.x, row.y, row.width - 150, row.height),
                $"{m.Name}\n{KinLabel(me, m)}, {AgeLine(m)}\n{place}" + (C.SpouseOf(m) != null ? $"\nMarried to {C.SpouseOf(m).Name}" : ""));

            // On these tuples FirstOrDefault returns the default tuple when no entry matches, and
            // its null Item1 marks "no upbringing due".
            var due2 = education.FirstOrDefault(x => x.Item1.Id == m.Id);
            if (due2.Item1 != null)
            {
                // Only records child and stage. DrawFamily shows the choice on the right side on
                // the next pass.
                if (Ui.IconButton(new Rect(row.xMax - 140, row.y + 13, 128, 40), UiIcon.Chronicle, "Upbringing", $"{m.Name} is {due2.Item2.Age}: choose how they're raised. Leave it, and it gets decided for them at the next step."))
                { Ui._familyEducationChildId = m.Id; Ui._familyEducationStageId = due2.Item2.StageId; }
            }
            else if (Ui.IconButton(new Rect(row.xMax - 52, row.y + 13, 40, 40), UiIcon.Book, hint: $"Open {m.Name} in the encyclopedia"))
            { Ui.OpenEncyclopedia(EncyclopediaLinks.For(EncyclopediaCategory.People, m.Id)); Ui._familyOpen = false; }
        }
        GUI.EndScrollView();

        // ----- Right: courtships, or the education decision.
        var right = new Rect(r.x + 604, r.y + 128, 552, 540);
        var ed = C.State.Heroes.Get(_familyEducationChildId);
        var stage = Families.EducationStage(_familyEducationStageId);
        // The decision is shown only if both ids still resolve and the first choice has no
        // blocking reason. Otherwise the selection is cleared and the courtships list is drawn.
        if (ed != null && stage != null && C.EducationReason(ed.Id, _familyEducationStageId, stage.Choices[0].Id).Length == 0)
            DrawFamilyEducation(right, ed, stage);
        else { Ui._familyEducationChildId = Ui._familyEducationStageId = ""; DrawFamilySide(right); }

        Ui.PanelFeedback(new Rect(r.x + 24, r.yMax - 76, r.width - 300, 30));
        Ui.PanelFooter(r);
        // The label names the same destination CloseFamily will go to.
        var back = _familyOrigin == CampaignUi.FamilyOrigin.Realm ? "Back to clan" : _familyOrigin == CampaignUi.FamilyOrigin.Characters ? "Back to heroes" : "Return to map";
        if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Back, back, "Close the family screen (F or Escape)")) CloseFamily();
    }

    /// <summary>
    /// Divorce, with the reason it's blocked shown on the button (S08012).
    /// </summary>
    void DrawDivorce(Rect r, Hero spouse)
    {
        // A non-empty reason disables the button and replaces its hint text.
        var reason = C.DivorceReason();
        // A divorce changes the relationship and the clans pay attention, so it is asked for twice (S08014).
        var armed = _divorceArmed == spouse.Id && Time.unscaledTime - _divorceArmedAt < 6;
        var destination = C.DivorceDestination(spouse);
        var detail = reason.Length > 0 ? reason
            : !armed ? $"{spouse.Name} would return to {destination?.Name ?? "their family"}, and {destination?.Name ?? "they"} would think less of you (relation −{20}). Your children stay with you. Click twice."
            : $"Click again to divorce {spouse.Name}.";
        if (!Ui.IconButton(r, armed ? UiIcon.Confirm : UiIcon.Exit, armed ? "Confirm" : "Divorce", detail, reason.Length == 0, armed)) return;
        // The first click only arms and records the time; nothing happens to the marriage.
        if (!armed) { _divorceArmed = spouse.Id; _divorceArmedAt = Time.unscaledTime; return; }
        // Disarmed before the command runs, so a later click has to confirm again.
        _divorceArmed = "";
        Ui.CommandFeedback(C.Divorce());
    }

    internal void DrawFamilySide(Rect right)
    {
        var y = right.y;
        Ui.SectionLabel(new Rect(right.x, y, right.width, 20), "Courtships");
        var courtships = C.PlayerCourtships();
        var listRect = new Rect(right.x, y + 28, right.width, right.yMax - y - 28);
        // Rows are 66 apart, and the content height is clamped to the viewport as in the family
        // list.
        Ui._familySideScroll = GUI.BeginScrollView(listRect, Ui._familySideScroll, new Rect(0, 0, listRect.width - 20, Math.Max(listRect.height, courtships.Count * 66)));
        if (courtships.Count == 0)
            GUI.Label(new Rect(0, 4, listRect.width - 30, 90), "None. Visit the Keep in a town or castle and talk to the unmarried lords and ladies there. Win their favour, then ask for their hand.", _muted);
        for (int i = 0; i < courtships.Count; i++)
        {
            var c = courtships[i];
            var noble = C.State.Heroes.Get(c.HeroId);
            // A courtship whose noble no longer exists is skipped. Its slot stays blank because i
            // still places the rows after it.
            if (noble == null) continue;
            var row = new Rect(0, i * 66, listRect.width - 24, 60);
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 12, row.y + 16, 26, 26), UiIcon.Heart);
            GUI.Label(new Rect(row.x + 50, row.y + 6, row.width - 60, 24), $"{noble.Name} · {C.State.Clans.Get(noble.ClanId)?.Name}", _label);
            // Refused comes first, then Won, then progress out of 3. Example: Progress 2 with
            // Failures 1 reads "Favour 2 of 3 · 1 poor conversation · whereabouts: …".
            // RefusedUntilDay + 1 is shown as the day interest returns.
            var state = !c.Refused
                ? (c.Won ? "You've won them over. Ask for their hand where they're staying." : $"Favour {c.Progress} of {3}" + (c.Failures > 0 ? $" · {c.Failures} poor conversation{(c.Failures == 1 ? "" : "s")}" : "") + $" · whereabouts: {C.HeroWhereabouts(noble, out _)}")
                : $"Not interested in you until day {c.RefusedUntilDay + 1}";
            GUI.Label(new Rect(row.x + 50, row.y + 32, row.width - 60, 24), state, _small);
        }
        GUI.EndScrollView();
    }

    internal void DrawFamilyEducation(Rect right, Hero child, LifeStageDef stage)
    {
        Ui.SectionLabel(new Rect(right.x, right.y, right.width - 130, 20), $"{child.Name} · {stage.Name}");
        // Clearing both ids makes DrawFamily fall back to courtships, and the return skips the
        // choices for this frame.
        if (Ui.IconButton(new Rect(right.xMax - 120, right.y - 6, 120, 34), UiIcon.Back, "Back", "Decide later", true, false))
        { Ui._familyEducationChildId = Ui._familyEducationStageId = ""; return; }
        // Plain case-sensitive replacements turn the second-person prompt into words about the
        // child.
        GUI.Label(new Rect(right.x, right.y + 28, right.width, 24), stage.Prompt.Replace("Your", "Their").Replace("you", "they"), _muted);
        float rowH = 74;
        for (int i = 0; i < stage.Choices.Count; i++)
        {
            var choice = stage.Choices[i];
            // Each row is 74 high with a 6 gap, starting 60 below the section top. Example: choice
            // 2 starts 60 + 2 × 80 = 220 down.
            var r = new Rect(right.x, right.y + 60 + i * (rowH + 6), right.width, rowH);
            // Bonuses are sorted largest first. Example: bonuses of 10 and 20 read "+20 …, +10 …".
            var bonus = string.Join(", ", choice.SkillBonuses.OrderByDescending(b => b.Value).Select(b => $"+{b.Value} {SkillDisplayName(b.Key)}"));
            // The whole row is one button with the description as its tooltip, and the labels are
            // drawn over it. The selection is cleared after any click, whatever the result.
            if (Ui.UiButton(r, new GUIContent("", choice.Description), _button)) { Ui.CommandFeedback(C.ChooseEducation(child.Id, stage.Id, choice.Id)); Ui._familyEducationChildId = Ui._familyEducationStageId = ""; }
            GUI.Label(new Rect(r.x + 14, r.y + 8, r.width - 28, 24), choice.Name, _heading);
            GUI.Label(new Rect(r.x + 14, r.y + 36, r.width - 28, 32), bonus, _small);
        }
    }

    /// <summary>
    /// Null or empty skill ids give "" without looking anything up.
    /// </summary>
    internal static string SkillDisplayName(string skill) => string.IsNullOrEmpty(skill) ? "" : Skills.Name(skill);

    // =============================================================== marriage at the keep

    /// <summary>
    /// The keep is shut until you are of the realm that holds its town or castle (S08011). The door is the reason, not a grey button.
    /// </summary>
    internal void DrawKeepGate(Rect body, Settlement s, int nobles)
    {
        var card = new Rect(body.x, body.y, body.width, 220);
        Ui.Surface(card);
        Ui.Icon(new Rect(card.x + 20, card.y + 20, 32, 32), UiIcon.Castle, Ui.Brass);
        GUI.Label(new Rect(card.x + 66, card.y + 18, card.width - 86, 30), $"The keep of {s.Name}", _heading);
        // With no owning clan, only the second sentence shows, starting with a space.
        var owner = C.State.Clans.Get(s.OwnerClanId);
        GUI.Label(new Rect(card.x + 66, card.y + 48, card.width - 86, 22), (owner != null ? $"Held by {owner.Name}." : "") + " Who is staying inside, you cannot tell from the gate.", _small);
        GUI.Label(new Rect(card.x + 20, card.y + 84, card.width - 40, 48),
            $"The guards at the gate turn you away: only members of the realm that holds this {(s.Type == SettlementType.Town ? "town" : "castle")} may enter the keep. A purse of denars might change their minds for the rest of your visit.", _label);
        // Cost and reason are read each frame, so the button follows changes in gold or status.
        var bribe = C.KeepBribeCost(s);
        var reason = C.KeepBribeReason();
        if (Ui.IconButton(new Rect(card.x + 20, card.y + 148, 300, 44), UiIcon.Gold, $"Bribe the guards · {bribe:N0}",
            reason.Length > 0 ? reason : $"Pay {bribe:N0} denars to enter the keep until you leave {s.Name}.", reason.Length == 0, true))
            Ui.CommandFeedback(C.BribeKeepGuards());
        // The blocking reason is shown beside the button as well as in its hint.
        if (reason.Length > 0) GUI.Label(new Rect(card.x + 336, card.y + 158, card.width - 356, 30), reason, _muted);
    }

    internal void DrawSettlementNobles(Rect body, Settlement s)
    {
        var me = C.State.PlayerHero;
        var nobles = C.NoblesHere();
        // Without keep access only the gate card is drawn, and the noble list is never shown.
        if (!C.HasKeepAccess(s)) { DrawKeepGate(body, s, nobles.Count); return; }
        var mine = C.MarriageableFamily();

        // A match subject who is no longer marriageable falls back to the player.
        if (_matchFor.Length > 0 && mine.All(x => x.Id != _matchFor)) Ui._matchFor = "";
        Ui.SectionLabel(new Rect(body.x, body.y, 200, 20), "Find a match for");
        float fx = body.x;
        // Null stands for the player. At most four family members follow, each button 208 to the
        // right of the last.
        foreach (var h in new List<Hero> { null }.Concat(mine.Take(4)))
        {
            if (Ui.IconButton(new Rect(fx, body.y + 24, 200, 36), h == null ? UiIcon.Diplomacy : UiIcon.Hero,
                h == null ? "You" : h.Name, h == null ? (C.SpouseOf(me) != null ? "You are married." : "Court a lord or lady yourself.")
                                                      : $"{h.Name} ({KinLabel(me, h)}, {C.HeroYears(h)}). A wife joins her husband's clan: a daughter of your house leaves it, a son's bride joins it.", true, (h?.Id ?? "") == _matchFor))
                Ui._matchFor = h?.Id ?? "";
            fx += 208;
        }

        var listRect = new Rect(body.x, body.y + 74, body.width, body.height - 74);
        // Returns before BeginScrollView, so no unmatched EndScrollView runs.
        if (nobles.Count == 0) { GUI.Label(new Rect(listRect.x, listRect.y + 6, listRect.width, 60), "No lords or ladies of other clans here right now. They come and go with their parties; spouses and grown children often wait at the clan's seat.", _muted); return; }
        Ui._noblesScroll = GUI.BeginScrollView(listRect, Ui._noblesScroll, new Rect(0, 0, listRect.width - 20, nobles.Count * 78));
        // The player, or the selected relative. If that lookup fails, subject is null and the rows
        // show no action button.
        var subject = _matchFor.Length == 0 ? me : C.State.Heroes.Get(_matchFor);
        for (int i = 0; i < nobles.Count; i++)
        {
            var h = nobles[i];
            var clan = C.State.Clans.Get(h.ClanId);
            var row = new Rect(0, i * 78, listRect.width - 24, 72);
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 12, row.y + 20, 28, 28), UiIcon.Hero, clan != null ? Ui.CachedHex(clan.Color) : (Color?)null);
            Ui.EncyclopediaName(new Rect(row.x + 52, row.y + 6, 430, 26), h.Name, _heading, h.Id);
            var spouse = C.SpouseOf(h);
            GUI.Label(new Rect(row.x + 52, row.y + 34, 470, 34),
                $"{(h.Sex == HeroSex.Female ? "Lady" : "Lord")} of {(clan != null ? clan.Name : "no clan")} · {C.HeroYears(h)} · " +
                (spouse != null ? $"Married to {spouse.Name}" : "Unmarried") + $" · relation {(C.ClanRelation(C.State.PlayerClanId, h.ClanId) > 0 ? "+" : "")}{C.ClanRelation(C.State.PlayerClanId, h.ClanId)}", _small);

            // An empty _matchFor means the player courts for themself; otherwise the buttons
            // arrange a match for the chosen relative.
            if (_matchFor.Length == 0)
            {
                var courtship = C.CourtshipOf(h.Id);
                // Same precedence as the courtships list: refused, then won, then progress out of
                // 3.
                var state = courtship == null ? "" : courtship.Refused ? "Lost interest" : courtship.Won ? "Won their favour" : $"Favour {courtship.Progress}/{3}";
                if (state.Length > 0) GUI.Label(new Rect(row.x + 530, row.y + 6, 140, 24), state, _small);
                var talk = C.TalkReason(h.Id);
                // P0 formats the chance as a whole percent. Example: 0.35 shows as "35%".
                if (Ui.IconButton(new Rect(row.xMax - 330, row.y + 16, 150, 40), UiIcon.Diplomacy, "Talk",
                    talk.Length > 0 ? talk : $"Talk with {h.Name}: pass the time, hear the news, or court them ({Families.CourtshipChance(me.Skill("charm"), C.ClanRelation(C.State.PlayerClanId, h.ClanId)):P0} chance a courting conversation goes well).", talk.Length == 0, false))
                    Ui.OpenConversation(h.Id);
                var why = C.ProposeReason(h.Id);
                // Enabled and highlighted only when nothing blocks the proposal.
                if (Ui.IconButton(new Rect(row.xMax - 172, row.y + 16, 160, 40), UiIcon.Heart, "Ask for hand",
                    why.Length > 0 ? why : $"Marry {h.Name}. Marriage gift to {clan?.Name}: {C.MarriageGiftFor(h):N0} denars. They join your clan and your party.", why.Length == 0, why.Length == 0))
                    Ui.CommandFeedback(C.Propose(h.Id));
            }
            else if (subject != null)
            {
                var why = C.ArrangeReason(subject.Id, h.Id);
                // A male subject brings the noble into the player's clan, and a female subject
                // leaves for the noble's. The hint text follows the same rule.
                bool spouseJoins = subject.Sex == HeroSex.Male;
                if (Ui.IconButton(new Rect(row.xMax - 230, row.y + 16, 218, 40), UiIcon.Heart, "Arrange match", why.Length > 0 ? why : $"Marry {subject.Name} to {h.Name}. Marriage gift: {C.MarriageGiftFor(h):N0} denars. {(spouseJoins ? $"{h.Name} joins your clan and your party." : $"{subject.Name} joins {clan?.Name}.")}", why.Length == 0, why.Length == 0))
                    Ui.CommandFeedback(C.ArrangeMarriage(subject.Id, h.Id));
            }
        }
        GUI.EndScrollView();
    }

    // =============================================================== succession
    internal void DrawSuccession(float w, float h)
    {
        Ui.Dim(w, h);
        var r = Ui.Center(w, h, 900, 680);
        Ui.Document(r, PaperKind.Charter, UiSkin.Lapis);
        // Falls back to the current player hero when no deceased player is recorded.
        var dead = C.DeceasedPlayer ?? C.State.PlayerHero;

        // With no heir possible, the only actions offered are loading a save or leaving for the
        // start screen.
        if (C.LineEnded)
        {
            Ui.PanelHeading(r, "SUCCESSION", "Your line has ended",
                $"{dead?.Name ?? "Your character"} has died at {(dead == null ? 0 : C.HeroYears(dead))}, and nobody of your family is left to carry on {C.State.PlayerClan?.Name ?? "your clan"}.");
            GUI.Label(new Rect(r.x + 24, r.y + 150, r.width - 48, 120), "The campaign is over. Load an earlier save, or start again from the campaign menu. Next time, marry and have children (family screen, F) so someone can carry on.", _label);
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 260, 44), UiIcon.Load, "Load a save", "Choose a save to load"))
            { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
            if (Ui.IconButton(new Rect(r.xMax - 284, r.yMax - 64, 260, 44), UiIcon.Back, "Campaign menu", "Leave this campaign"))
                Ui.OpenStartScreen();
            return;
        }

        Ui.PanelHeading(r, "SUCCESSION", "Choose your heir",
            $"{dead?.Name ?? "Your character"} has died{(string.IsNullOrEmpty(dead?.DeathCause) ? "" : dead.DeathCause == "old age" ? " of old age" : $" {dead.DeathCause}")} at {(dead == null ? 0 : C.HeroYears(dead))}. Who leads {C.State.PlayerClan?.Name ?? "your clan"} now? You carry on as them.");

        var candidates = C.HeirCandidates();
        var listRect = new Rect(r.x + 24, r.y + 136, r.width - 48, r.height - 136 - 96);
        // Rows are 92 apart. Unlike the family lists, the content height here is not clamped to
        // the viewport.
        Ui._heirScroll = GUI.BeginScrollView(listRect, Ui._heirScroll, new Rect(0, 0, listRect.width - 20, candidates.Count * 92));
        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            var row = new Rect(0, i * 92, listRect.width - 24, 84);
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 14, row.y + 26, 30, 30), i == 0 ? UiIcon.Crown : UiIcon.Hero);
            GUI.Label(new Rect(row.x + 58, row.y + 8, row.width - 300, 28), c.Name, _heading);
            // Kinship is worked out relative to the dead hero, because the player hero may already
            // have changed.
            string kin = dead == null ? "" : KinLabel(dead, c);
            GUI.Label(new Rect(row.x + 58, row.y + 36, row.width - 300, 22), $"{kin} · {AgeLine(c)} · {C.HeroWhereabouts(c, out _)}", _small);
            // The three highest skills, shown as name and value.
            var skills = string.Join(" · ", c.Skills.OrderByDescending(x => x.Value).Take(3).Select(x => $"{SkillDisplayName(x.Key)} {x.Value}"));
            GUI.Label(new Rect(row.x + 58, row.y + 58, row.width - 300, 22), skills, _small);

            var why = C.HeirReason(c.Id);
            // The label uses only the first word of the name. The first candidate is highlighted
            // when it has no blocking reason.
            if (Ui.IconButton(new Rect(row.xMax - 220, row.y + 20, 204, 44), UiIcon.Crown, $"Carry on as {c.Name.Split(' ')[0]}", why.Length > 0 ? why : $"{c.Name} becomes your character and the head of your clan, and takes command of your warband.", why.Length == 0, i == 0 && why.Length == 0))
            {
                var result = C.ChooseHeir(c.Id);
                Ui.CommandFeedback(result);
                // On success the character and family views are cleared, the selection dropped and
                // the map centred on the new player. On failure only the feedback shows.
                if (result.Ok) { Ui.ResetCharacterView(); ResetFamilyView(); Ui._selected = ""; Ui.CenterOnPlayer(); }
            }
        }
        GUI.EndScrollView();
        GUI.Label(new Rect(r.x + 24, r.yMax - 82, r.width - 48, 60), "Your heir keeps their own skills. The warband, treasury, fiefs, horses and your gear stay with the clan. A prisoner can only be chosen if nobody else in the family is free.", _muted);
    }

    internal void DrawPlayerSexPrompt(float w, float h)
    {
        Ui.Dim(w, h);
        var r = Ui.Center(w, h, 640, 300);
        Ui.Document(r, PaperKind.Missive);
        var me = C.State.PlayerHero;
        // The prompt stays up for as long as PlayerSexPromptOpen holds.
        Ui.PanelHeading(r, "Families", $"Is {me.Name} a man or a woman?", "Families are on: marriage, children and heirs. Your TABS unit doesn't change.");
        // Both choices are always enabled and highlighted, so neither button reads as the default.
        if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 76, 280, 48), UiIcon.Hero, "A man", "Your character is a man.", true, true))
            Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Male));
        if (Ui.IconButton(new Rect(r.xMax - 304, r.yMax - 76, 280, 48), UiIcon.Hero, "A woman", "Your character is a woman.", true, true))
            Ui.CommandFeedback(C.SetPlayerSex(HeroSex.Female));
    }
}
