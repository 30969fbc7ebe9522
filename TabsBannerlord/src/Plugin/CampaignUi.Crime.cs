/*
 * Draws the IMGUI panels for the player's crimes: the wanted-at-the-gate scene, the underworld
 * view inside a settlement, the two-click execute button, and the letterbox and objective overlays
 * shown during crime scenes. Every panel reads live state from the host `CampaignUi` and its
 * `Campaign` each frame. Most actions ask the campaign for a reason string first; an empty string
 * enables the button, and any other text becomes its tooltip and disables it. A click either runs
 * a campaign command, whose `CommandResult` goes to `Ui.CommandFeedback`, or hands a preparation
 * delegate to `_p.LaunchCrimeMission` to start a scene. State shared across frames, such as scroll
 * position and the armed execution, lives on the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Everything that touches the law and the underworld: the scene that
    /// opens when the player walks up to a settlement's gate while wanted
    /// (pay, sneak in disguised, or leave), the guilty person's own panel
    /// inside, the execution button and scene, and the in-battle readout
    /// for a prison break or an alley fight.
    /// </summary>
    internal sealed class CrimePanel
    {
        /// <summary>
        /// The host owns all shared UI state. The forwarding properties below are read-only, so any
        /// write, such as arming an execution, must go through `Ui` itself.
        /// </summary>
        private readonly CampaignUi Ui;
        internal CrimePanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private string _executeArmed => Ui._executeArmed;
        private float _executeArmedUntil => Ui._executeArmedUntil;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _mapLabel => Ui._mapLabel;
        private GUIStyle _muted => Ui._muted;
        private BannerlordPlugin _p => Ui._p;
        private GUIStyle _small => Ui._small;
        private List<(string Text, float Until, string HeroId)> _toasts => Ui._toasts;

        /// <summary>
        /// Null or empty text is ignored. Otherwise the text becomes the host's panel feedback for
        /// 10 seconds and a toast for 8 seconds, with no hero attached. Both deadlines use unscaled
        /// time, so they still expire while game time is slowed or paused.
        /// </summary>
        internal void Announce(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Ui._panelFeedback = text;
            Ui._panelFeedbackUntil = Time.unscaledTime + 10f;
            _toasts.Add((text, Time.unscaledTime + 8f, null));
        }

        // -- the settlement's gate, when wanted ---------------------------

        internal bool CrimeGateOpen => C != null && Screen == UiScreen.Map
            && C.State.Player.Activity != PlayerActivity.Captive && C.CrimeGate() != null;

        /// <summary>
        /// The gate settlement is fetched again every frame. Once `CrimeGate()` returns null, for
        /// example after paying or leaving, nothing is drawn. The panel is a 640×330 missive
        /// centred on the screen.
        /// </summary>
        internal void DrawCrimeGate(float w, float h)
        {
            Settlement s = C.CrimeGate();
            if (s == null) return;
            Rect rect = Ui.Center(w, h, 640f, 330f);
            Ui.Document(rect, PaperKind.Missive);
            Ui.DocTitle(new Rect(rect.x + 70f, rect.y + 18f, rect.width - 100f, 36f), "The gate of " + s.Name,
                s.Type == SettlementType.Town ? UiIcon.Town : UiIcon.Castle, null);
            // `f` is the faction whose law applies at this settlement. The tier is the player's
            // standing with it, and it drives both the message and the rating line.
            string f = C.CrimeFactionOf(s);
            var tier = C.CrimeTierWith(s);
            // War comes first: an enemy holder shuts the gates whatever the record says, then an
            // Outlaw or worse tier does; only below that does a fine buy entry.
            string what = C.State.AtWar(f, C.State.FactionOf(C.State.PlayerClan))
                ? s.Name + " is held by " + C.CrimeFactionName(f) + ", your enemy. Its gates are shut to you."
                : tier >= CrimeTier.Outlaw
                    ? C.CrimeFactionName(f) + " holds you " + Campaign.CrimeTierName(tier).ToLowerInvariant() + ": the gates are shut to you."
                    : "The guards know your face. " + C.CrimeFactionName(f) + " wants "
                        + C.CrimeFine(f, false).ToString("N0") + " denars for your crimes before you may come in.";
            // The message box is 64 px tall, so the longest of the three texts must wrap into
            // about three lines.
            GUI.Label(new Rect(rect.x + 24f, rect.y + 70f, rect.width - 48f, 64f), what, _label);
            GUI.Label(new Rect(rect.x + 24f, rect.y + 132f, rect.width - 48f, 22f),
                "Criminal rating with " + C.CrimeFactionName(f) + ": " + C.CrimeRating(f).ToString("0")
                + " (" + Campaign.CrimeTierName(tier) + ")", _small);

            // The action row starts 170 px below the panel's top, clear of the rating line that
            // ends at 154.
            float y = rect.y + 170f;
            // The fine is asked for with `false`, meaning not in disguise. The panel inside a
            // settlement passes `C.InDisguise` instead, which can give a different amount.
            long fine = C.CrimeFine(f, false);
            string payWhy = C.PayCrimeFineReason(s);
            // With no fine due there is no pay button at all. Sneaking and leaving are still
            // offered.
            if (fine > 0)
            {
                // The pay button is drawn whenever a fine exists. A non-empty reason from
                // `PayCrimeFineReason` disables it and replaces the tooltip.
                if (Ui.IconButton(new Rect(rect.x + 24f, y, 286f, 44f), UiIcon.Gold,
                    "Pay the fine · " + fine.ToString("N0"),
                    payWhy.Length > 0 ? payWhy : "Wipe your record with " + C.CrimeFactionName(f) + " clean and go in.",
                    payWhy.Length == 0, true)) Ui.CommandFeedback(C.PayCrimeFine(s));
            }
            // `SneakChance` is formatted with `P0`, so a chance of 0.35 shows as 35 percent,
            // rounded to whole percent.
            string sneakWhy = C.SneakInReason();
            if (Ui.IconButton(new Rect(rect.x + 330f, y, 286f, 44f), UiIcon.Scout,
                "Sneak in disguised · " + C.SneakChance(s).ToString("P0"),
                sneakWhy.Length > 0 ? sneakWhy
                    : "Slip in with the farmers going to market. Inside, you can walk the streets, break prisoners out "
                      + "and fight for alleys, but not trade, recruit or visit the keep. Caught at the gate, you are beaten and "
                      + "driven off; inside, you may be recognised any day. Scouting helps; a large following does not.",
                sneakWhy.Length == 0, false))
            {
                CommandResult r = C.SneakIn();
                Ui.CommandFeedback(r);
                // Only a successful sneak clears the host's settlement-dismissed flag, so the
                // settlement view can open for the player now inside.
                if (r.Ok) Ui._settlementDismissed = false;
            }
            // The feedback strip under the buttons shows the result text left by the last command.
            Ui.PanelFeedback(new Rect(rect.x + 24f, y + 54f, rect.width - 48f, 40f), "");
            // The Leave button is pinned 60 px above the bottom-right corner and is always
            // enabled.
            if (Ui.IconButton(new Rect(rect.xMax - 184f, rect.yMax - 60f, 160f, 40f), UiIcon.Back, "Leave",
                "Turn away from the gate. [Esc]", true, false)) C.LeaveGate();
        }

        // -- inside a settlement, when the player's own crimes follow him in

        internal void DrawSettlementUnderworld(Rect body, Settlement s)
        {
            // `y` is measured in scroll-view content coordinates, not screen coordinates.
            float y = 0f;
            Rect vp = new Rect(body.x, body.y, body.width, body.height);
            var alleys = C.AlleysOf(s);
            var inDungeon = C.DungeonPrisonersHere();
            // The content height is estimated ahead of drawing. It is 184 fixed, plus 66 per
            // prisoner with at least one row for the empty message, plus 40 for the alley header
            // and 92 per alley, plus 120 padding. For example, 2 prisoners and 3 alleys give
            // 184+132+40+276+120 = 752.
            float content = 184 + Mathf.Max(1, inDungeon.Count) * 66 + (alleys.Count > 0 ? 40 + alleys.Count * 92 : 0) + 120;
            // The view is 20 px narrower than the body to leave room for the vertical scrollbar.
            // The scroll position is stored on the host so it survives between frames.
            Ui._underworldScroll = GUI.BeginScrollView(vp, Ui._underworldScroll, new Rect(0f, 0f, body.width - 20f, content));
            float w = body.width - 24f;

            // Your record here and elsewhere, and what it does to you.
            string f = C.CrimeFactionOf(s);
            // The tier picks the icon: a skull from Outlaw up. Its colour is muted when the tier
            // is `None` and brass otherwise.
            var tier = C.CrimeTierWith(s);
            Rect rec = new Rect(0f, y, w, 128f);
            Ui.Surface(rec);
            Ui.Icon(new Rect(rec.x + 16f, rec.y + 16f, 28f, 28f), tier >= CrimeTier.Outlaw ? UiIcon.Skull : UiIcon.Relation,
                tier == CrimeTier.None ? Ui.Muted : Ui.Brass);
            GUI.Label(new Rect(rec.x + 56f, rec.y + 12f, 640f, 28f),
                "Your record with " + C.CrimeFactionName(f) + ": " + Campaign.CrimeTierName(tier)
                + " (" + C.CrimeRating(f).ToString("0") + ")", _heading);
            GUI.Label(new Rect(rec.x + 56f, rec.y + 40f, w - 80f, 22f),
                Campaign.CrimeTierEffect(tier) + (C.InDisguise ? " You are here in disguise." : ""), _small);
            // Each record pairs a faction key with a rating. Only the first five are listed, each
            // with the tier derived from its rating.
            var elsewhere = C.CrimeRecords();
            GUI.Label(new Rect(rec.x + 56f, rec.y + 62f, w - 360f, 40f),
                elsewhere.Count == 0 ? "No realm holds anything against you."
                    : "Elsewhere: " + string.Join(", ", elsewhere.Take(5).Select(x => C.CrimeFactionName(x.Key) + " "
                        + x.Value.ToString("0") + " (" + Campaign.CrimeTierName(Campaign.CrimeTierOf(x.Value)) + ")")), _small);
            // The fine depends on disguise here, and the tooltip describes the disguised
            // surcharge. The `&&` means `IconButton` is never called when the fine is zero, so no
            // button is drawn.
            long fine = C.CrimeFine(f, C.InDisguise);
            string payWhy = C.PayCrimeFineReason(s);
            if (fine > 0 && Ui.IconButton(new Rect(rec.xMax - 290f, rec.y + 70f, 274f, 42f), UiIcon.Gold,
                "Pay the fine · " + fine.ToString("N0"),
                payWhy.Length > 0 ? payWhy : "Settle with " + C.CrimeFactionName(f) + ": your record is wiped clean"
                    + (C.InDisguise ? " (half as much again, paid in disguise; you may then go about openly)." : "."),
                payWhy.Length == 0, true)) Ui.CommandFeedback(C.PayCrimeFine(s));
            // The step of 140 is the 128 px record block plus a 12 px gap.
            y += 140f;

            // The dungeon: anyone of yours held here, and a way to let them out.
            Ui.SectionLabel(new Rect(0f, y, 400f, 22f), "The dungeon");
            y += 26f;
            // The empty text depends on ownership. A player-owned settlement points to the
            // Prisoners view instead.
            if (inDungeon.Count == 0)
            {
                GUI.Label(new Rect(0f, y + 4f, w, 40f),
                    s.OwnerClanId == C.State.PlayerClanId
                        ? "These are your own cells: see Prisoners."
                        : "No lords, ladies or people of yours are held here.", _muted);
                y += 50f;
            }
            foreach (Hero cap in inDungeon)
            {
                Rect dr = new Rect(0f, y, w, 58f);
                Ui.Surface(dr);
                // The clan can be missing. The caption then drops the "Of …" part and starts
                // directly with the time held.
                Clan own = C.State.Clans.Get(cap.ClanId);
                Ui.Icon(new Rect(dr.x + 14f, dr.y + 15f, 26f, 26f), UiIcon.Prisoners, cap.ClanId == C.State.PlayerClanId ? Ui.Brass : Ui.Muted);
                Ui.EncyclopediaName(new Rect(dr.x + 52f, dr.y + 6f, 420f, 26f), cap.Name, _heading, cap.Id);
                // Days held comes from integer division of elapsed minutes by 1440. For example,
                // 3000 minutes shows as 2 days.
                GUI.Label(new Rect(dr.x + 52f, dr.y + 32f, 560f, 22f),
                    (cap.ClanId == C.State.PlayerClanId ? "One of your own" : own != null ? "Of " + own.Name : "")
                    + " · held " + ((C.State.Clock.Minute - cap.CaptiveSinceMinute) / 1440L) + " days", _small);
                // An empty reason enables the break-out. The tooltip adds gratitude from the
                // captive's clan only when the captive is not the player's own.
                string why = C.PrisonBreakReason(cap.Id);
                if (Ui.IconButton(new Rect(dr.xMax - 246f, dr.y + 9f, 232f, 40f), UiIcon.Shield, "Break them out",
                    why.Length > 0 ? why : "Tonight, alone, in person: get into the gaol, pick the lock of the cell and lead "
                        + cap.Name + " out through the gate. Unseen is best; the gaolers and the night watch fight once they "
                        + "notice you. If you fall, you take their place in the cells and your party scatters. Crime against "
                        + C.CrimeFactionName(f)
                        + (cap.ClanId == C.State.PlayerClanId ? "." : "; " + (own?.Name ?? "their clan") + " will be grateful."),
                    why.Length == 0, true))
                {
                    // The plugin receives the preparation step as a delegate rather than its
                    // result. If the launch returns false, its `Notice` is shown as a failure; if
                    // the notice is empty, nothing is shown.
                    if (!_p.LaunchCrimeMission(() => C.PreparePrisonBreak(cap.Id)) && !string.IsNullOrEmpty(_p.Notice))
                        Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                }
                y += 66f;
            }

            // Your alleys: take them, appoint someone, or fight for the rest.
            if (alleys.Count > 0)
            {
                y += 6f;
                Ui.SectionLabel(new Rect(0f, y, 400f, 22f), "The alleys");
                y += 28f;
                // Candidates are heroes in the player's party who resolve to a hero and are active
                // companions of the player's clan. Both fighting company and overseer picks come
                // from this list.
                var spare = C.State.PlayerParty.Troops.Heroes.Select(id => C.State.Heroes.Get(id))
                    .Where(x => x != null && x.Occupation == HeroOccupation.Companion && x.ClanId == C.State.PlayerClanId && x.State == HeroState.Active).ToList();
                foreach (AlleyState a in alleys)
                {
                    Rect dr = new Rect(0f, y, w, 84f);
                    Ui.Surface(dr);
                    bool mine = C.OwnsAlley(a);
                    Ui.Icon(new Rect(dr.x + 14f, dr.y + 14f, 26f, 26f), mine ? UiIcon.Owner : UiIcon.Skull, mine ? Ui.Brass : Ui.Muted);
                    GUI.Label(new Rect(dr.x + 52f, dr.y + 8f, 520f, 26f), a.Name, _heading);
                    // A null lookup means the alley has no overseer, which selects the assign
                    // branch below when the alley is the player's.
                    Hero over = C.State.Heroes.Get(a.OverseerHeroId);
                    string tail = mine
                        ? "Yours" + (over != null ? " · run by " + over.Name + " · about " + C.AlleyIncome(a) + " denars a day"
                            : " · nobody runs it: no takings, and a gang will soon try for it")
                            + (a.IncomeTotal > 0 ? " · " + a.IncomeTotal.ToString("N0") + " taken so far" : "")
                        : "Held by " + a.GangName + " under " + a.GangLeaderName + " · " + (a.GangSize + 1) + " of them";
                    GUI.Label(new Rect(dr.x + 52f, dr.y + 36f, w - 340f, 40f), tail, _small);
                    // Three cases follow. An alley not owned offers a fight. An owned alley with
                    // an overseer offers recall. An owned alley with no overseer offers up to
                    // three companions to appoint.
                    if (!mine)
                    {
                        string why = C.AlleyFightReason(a.Id);
                        // The company counts only companions who can fight, capped at 2. Three
                        // able companions give "2 best companions come"; one gives "comes".
                        int company = Mathf.Min(2, spare.Count(x => x.CanFight));
                        // Because the conditions are chained with `&&`, the mission is only
                        // launched after a click. The failure notice is only shown if the launch
                        // returned false.
                        if (Ui.IconButton(new Rect(dr.xMax - 246f, dr.y + 20f, 232f, 44f), UiIcon.Sword, "Fight for it",
                            why.Length > 0 ? why
                                : "Tonight, in person: walk into " + a.Name + " and beat " + a.GangName + " and " + a.GangLeaderName + "."
                                  + (company > 0 ? " Your " + company + " best companion"
                                    + (company > 1 ? "s come" : " comes") + " with you." : " You go alone.")
                                  + " If you fall, they empty your purse. Win, and the alley is yours.",
                            why.Length == 0, true)
                            && !_p.LaunchCrimeMission(() => C.PrepareAlleyFight(a.Id)) && !string.IsNullOrEmpty(_p.Notice))
                                Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                    }
                    else if (over != null)
                    {
                        string why = C.RecallOverseerReason(a.Id);
                        // The button names the overseer by the first space-separated word of their
                        // name.
                        if (Ui.IconButton(new Rect(dr.xMax - 246f, dr.y + 20f, 232f, 44f), UiIcon.Party, "Take " + over.Name.Split(' ')[0] + " back",
                            why.Length > 0 ? why : over.Name + " rejoins your party; the alley is left to itself.",
                            why.Length == 0, false))
                            Ui.CommandFeedback(C.RecallOverseer(a.Id));
                    }
                    else
                    {
                        // Pick buttons are laid out right to left in steps of 158 px, which is 150
                        // px width plus an 8 px gap, for at most three companions.
                        float bx = dr.xMax - 246f;
                        if (spare.Count == 0) GUI.Label(new Rect(bx, dr.y + 30f, 232f, 24f), "No companion with you to run it.", _small);
                        foreach (Hero pick in spare.Take(3))
                        {
                            string why = C.AssignOverseerReason(a.Id, pick.Id);
                            if (Ui.IconButton(new Rect(bx, dr.y + 20f, 150f, 44f), UiIcon.Hero, pick.Name.Split(' ')[0],
                                why.Length > 0 ? why : "Leave " + pick.Name + " here to run " + a.Name + " (level " + pick.Level
                                    + "): about " + C.AlleyIncome(a) + " denars a day once they start, and the stronger they are, the better they hold it.",
                                why.Length == 0, false))
                                Ui.CommandFeedback(C.AssignOverseer(a.Id, pick.Id));
                            bx -= 158f;
                        }
                    }
                    // The step of 92 is the 84 px row plus an 8 px gap.
                    y += 92f;
                }
            }

            // Every path through the method reaches this call. Returning early between
            // `BeginScrollView` and here would leave IMGUI's view stack unbalanced.
            GUI.EndScrollView();
        }

        /// <summary>
        /// Unlike the other buttons, this one is not drawn at all when `ExecuteReason` returns any
        /// text. Execution takes two clicks on the same hero within 4 seconds.
        /// </summary>
        internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon)
        {
            if (C.ExecuteReason(heroId, inDungeon).Length > 0) return;
            // The button counts as armed only for the same hero and before the deadline. An
            // expired arm needs no reset, because the time check simply fails.
            bool armed = _executeArmed == heroId && Time.unscaledTime < _executeArmedUntil;
            // A missing hero turns into an empty clan id. A missing clan falls back to "Their
            // clan" in the tooltip.
            Clan c2 = C.State.Clans.Get((C.State.Heroes.Get(heroId)?.ClanId) ?? "");
            if (Ui.IconButton(r, UiIcon.Skull, armed ? "Confirm execution" : "Execute",
                    "Put " + C.State.Heroes.Get(heroId)?.Name + " to death. " + (c2?.Name ?? "Their clan")
                    + " will hate you, their realm counts it a grave crime, and every honourable or merciful lord will think less of you. "
                    + (armed ? "Click again to confirm." : "Click twice to confirm."), true, armed))
            {
                if (armed)
                {
                    // The arm is cleared before acting, so a further click starts the two-click
                    // cycle over instead of executing again.
                    Ui._executeArmed = "";
                    // Play the execution as a scene where one can be staged; otherwise it resolves at once.
                    if (!_p.LaunchCrimeMission(() => C.PrepareExecutionScene(heroId, inDungeon)))
                        Ui.CommandFeedback(C.ExecutePrisoner(heroId, inDungeon));
                }
                else { Ui._executeArmed = heroId; Ui._executeArmedUntil = Time.unscaledTime + 4f; }
            }
        }

        // -- in the battle --------------------------------------------------

        internal void DrawExecutionHud(BattleSession b, float w, float h)
        {
            // The bar height is 12% of screen height scaled by a smoothstepped letterbox amount.
            // At h = 1080 and an amount of 1 it is 130 px; at 0.5 it is about 65 px.
            float bar = Mathf.Round(h * 0.12f * Mathf.SmoothStep(0f, 1f, b.LetterboxAmount));
            // Below one pixel nothing is drawn, not even the black bars.
            if (bar < 1f) return;
            Ui.Fill(new Rect(0f, 0f, w, bar), Color.black);
            Ui.Fill(new Rect(0f, h - bar, w, bar), Color.black);
            // Titles and caption appear only once the letterbox is at least 95% closed, after the
            // bars have nearly settled.
            if (b.LetterboxAmount < 0.95f) return;
            // The place name and mission title sit in the top bar. The caption is centred in the
            // bottom bar.
            Rect titleRect = new Rect(0f, bar * 0.5f - 26f, w, 22f);
            var place = new GUIStyle(_eyebrow) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(titleRect, (b.TownIsCastle ? "Castle of " : "") + b.TownName, place);
            GUI.Label(new Rect(0f, titleRect.yMax + 2f, w, 30f), b.MissionTitle, new GUIStyle(_heading) { alignment = TextAnchor.MiddleCenter });
            if (b.ExecutionCaption.Length > 0)
                GUI.Label(new Rect(w * 0.15f, h - bar * 0.5f - 14f, w * 0.7f, 28f), b.ExecutionCaption,
                    new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic });
            Rect sk = new Rect(w - 150f, h - bar * 0.5f - 17f, 130f, 34f);
            // Skipping ends the conversation first and then returns from the battle.
            if (Ui.Button(sk, "Skip (Tab)")) { Ui.EndConversation(); _p.ReturnFromBattle(); }
        }

        /// <summary>
        /// The objective readout for a crime scene: what the player must do, whether
        /// the alarm is up, and what came of it. Lockpick progress gets a bar; if the
        /// objective has a place, a marker points at it and shows the distance.
        /// </summary>
        internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h)
        {
            // The goal text is chosen by precedence: an active cut scene, then the player being
            // down, then prison-break states, then the alley fight.
            string goal;
            // A ceremony shows its own title and opening instead of a crime goal.
            var scene = _p.ActiveCutScene;
            if (scene != null) goal = scene.Opening;
            else if (b.MissionHeroDown) goal = "You are down.";
            else if (b.IsPrisonBreak) goal = b.PrisonerFreed
                ? (b.PrisonerDown ? b.PrisonerName + " has fallen. Get out!" : "Lead " + b.PrisonerName + " out through the gate.")
                : (b.AlarmRaised ? "The alarm is up!" : "Unseen. Find " + b.PrisonerName + "'s cell in the gaol.");
            else
                goal = b.GangBeaten ? "The gang is beaten. The alley is yours." : (b.AlarmRaised ? "Fight!" : "Find the gang in the alley.");
            // The goal strip sits 6 px below the bar passed in, at the same width.
            Rect goalBar = new Rect(bar.x, bar.yMax + 6f, bar.width, 34f);
            Ui.Board(goalBar);
            // The heading style marks an alarm during the fight. It stops once the gang is beaten.
            GUI.Label(new Rect(goalBar.x + 16f, goalBar.y + 7f, goalBar.width - 32f, 22f),
                (scene?.Title ?? b.MissionTitle) + " — " + goal, b.AlarmRaised && !b.GangBeaten ? _heading : _label);

            // A negative `LockpickProgress` hides the bar. The fill is clamped to between 0 and 1
            // of the inner width.
            if (b.LockpickProgress >= 0f)
            {
                Rect pr = new Rect(w / 2f - 170f, h * 0.62f + 54f, 340f, 18f);
                Ui.Fill(pr, new Color(0f, 0f, 0f, 0.6f));
                Ui.Fill(new Rect(pr.x + 2f, pr.y + 2f, (pr.width - 4f) * Mathf.Clamp01(b.LockpickProgress), pr.height - 4f), Ui.Brass);
            }

            // `Camera.main` can be null, and `MissionObjective` can return false. In either case
            // no marker is drawn.
            Camera cam = Camera.main;
            if (cam != null && b.MissionObjective(out Vector3 pos, out string to))
            {
                Vector3 sp = cam.WorldToScreenPoint(pos);
                // A non-positive `z` means the objective is behind the camera, so no marker is
                // drawn then.
                if (sp.z > 0f)
                {
                    // IMGUI's y axis runs downward, so screen y is flipped with `h - sp.y`. Both
                    // axes are clamped so an off-screen objective stays pinned inside the margins.
                    float sx = Mathf.Clamp(sp.x, 40f, w - 40f), sy = Mathf.Clamp(h - sp.y, 90f, h - 60f);
                    Unit me = b.TournamentHeroUnit;
                    // The distance is measured from the player's hero unit. Without that unit it
                    // is 0, and like any distance of 3 m or less it is not shown.
                    float d = me != null ? Vector3.Distance(TabsAdapter.Position(me), pos) : 0f;
                    Ui.Fill(new Rect(sx - 6f, sy - 6f, 12f, 12f), Ui.Brass);
                    GUI.Label(new Rect(sx - 120f, sy + 8f, 240f, 22f), to + (d > 3f ? " · " + d.ToString("0") + " m" : ""), _mapLabel);
                }
            }
        }
    }
}
