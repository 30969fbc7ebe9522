/*
 * Part of the campaign screen's UI class: most members forward to a dedicated panel object, and
 * the one large method here draws a settlement's garrison tab. That tab has four sections: a grid
 * of order buttons and steppers with a figures summary, one row per kind of soldier with promotion
 * progress, path choice and sending, buttons that form guard parties, and a list of the parties
 * out of the garrison. Each change goes through a command on C, and its result is passed to
 * CommandFeedback. Each control is enabled only when the matching C.*Reason call returns an empty
 * string. Otherwise that text becomes the tooltip. The scroll offset and the chosen send
 * destination live in fields, so they survive from one IMGUI frame to the next.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Family, succession and player-sex prompts are handled by FamilyPanel; these members only
        /// pass their arguments through.
        /// </summary>
        internal void CloseFamily() => FamilyPanel.CloseFamily();
        internal void ResetFamilyView() => FamilyPanel.ResetFamilyView();
        internal void DrawFamily(float w, float h) => FamilyPanel.DrawFamily(w, h);
        internal void DrawSettlementNobles(Rect body, Settlement s) => FamilyPanel.DrawSettlementNobles(body, s);
        internal void DrawSuccession(float w, float h) => FamilyPanel.DrawSuccession(w, h);
        internal void DrawPlayerSexPrompt(float w, float h) => FamilyPanel.DrawPlayerSexPrompt(w, h);
        /// <summary>
        /// Game settings are handled by GameSettingsPanel, with the same pass-through pattern.
        /// </summary>
        internal void OpenGameSettings() => GameSettingsPanel.OpenGameSettings();
        internal void UpdateGameSettings() => GameSettingsPanel.UpdateGameSettings();
        internal void DrawGameSettingsScreen(float w, float h) => GameSettingsPanel.DrawGameSettingsScreen(w, h);
        /// <summary>
        /// Upper-cases only the first character with the invariant culture and leaves the rest as
        /// it is, so "north gate" becomes "North gate". Null and empty both give an empty string
        /// rather than throwing.
        /// </summary>
        internal static string CapitalFirst(string text) => string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);
        /// <summary>
        /// Picks the neighbouring value in a list of steps. Going up, it returns the first entry
        /// greater than value, or the last entry if there is none. Going down (dir of zero or
        /// less), it scans from the end and returns the last entry smaller than value, or the first
        /// entry. For steps 10, 20, 50 and value 20, up gives 50 and down gives 10. Value 50 going
        /// up stays at 50.
        /// </summary>
        private static int StepInt(int[] steps, int value, int dir)
        {
            if (dir > 0)
            {
                foreach (int s in steps) if (s > value) return s;
                return steps.Last();
            }
            for (int i = steps.Length - 1; i >= 0; i--) if (steps[i] < value) return steps[i];
            return steps[0];
        }
        /// <summary>
        /// Draws the garrison tab inside r as one scroll view. It reads the settlement's orders and
        /// management state through C, and every button issues a C command whose result goes to
        /// CommandFeedback. It must run inside OnGUI, because it opens and closes a GUI scroll
        /// view.
        /// </summary>
        internal void DrawSettlementGarrisonOrders(Rect r, Settlement s)
        {
            // What can be set at all: the same rule the orders themselves are checked against, and its reason when not.
            var orders = C.GarrisonOrders(s);
            SettlementManagementState m = s.Management;
            string editReason = C.GarrisonOrdersReason();
            // An empty reason means the orders may be edited. Otherwise the reason replaces the
            // explanation in every order control's tooltip, and those controls are disabled.
            bool canEdit = editReason.Length == 0;
            // Content is laid out 24 px narrower than the visible rect.
            float inner = r.width - 24f;
            // Tier, then unit type: one line for each kind of soldier.
            var stacks = s.Garrison.Stacks.Where(st => st.Total > 0)
                .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 0)
                .ThenBy(st => st.UnitId, System.StringComparer.Ordinal).ToList();
            var parties = C.GarrisonPartiesFrom(s).ToList();
            // Content height is estimated before drawing, so the scroll view knows its extent.
            // Each list reserves at least one 58 px row for its empty message. With 3 kinds of
            // soldier and no parties, it is 170 + 24 + 174 + 52 + 58 + 70 = 548. The view never
            // gets shorter than r itself.
            float y0 = 170f + 24f + Math.Max(1, stacks.Count) * 58f + 52f + Math.Max(1, parties.Count) * 58f + 70f;
            // The returned offset is stored back in _garrisonScroll, so scrolling persists across
            // frames.
            _garrisonScroll = GUI.BeginScrollView(r, _garrisonScroll, new Rect(0f, 0f, inner, Math.Max(r.height, y0)));

            // The 136 px panel holds two rows of cells, at y 12 and 76, each 52 px tall.
            Surface(new Rect(0f, 0f, inner, 136f));
            float col = (inner - 24f) / 4f, x0 = 12f;
            // Cells come from a four-column grid with rows 64 px apart and 10 px gaps between
            // columns. Cell(2, 0) is the third column of the first row.
            Rect Cell(int c, int rr) => new Rect(x0 + col * c, 12f + rr * 64f, col - 10f, 52f);
            // Acts as a toggle: the label and accent show the current state, and the click sends
            // the opposite value. The extra-experience wording appears only when the daily drill
            // amount is above 5.
            if (IconButton(Cell(0, 0), UiIcon.Sword, orders.Training ? "Drilling" : "Drill",
                    canEdit ? (orders.Training
                        ? "Stop the daily drill."
                        : "Each day every healthy soldier gains " + C.GarrisonDrillXp(s) + " experience" + (C.GarrisonDrillXp(s) > 5 ? " (one more for the watchtower)." : ".")
                      ) : editReason, canEdit, orders.Training))
                CommandFeedback(C.SetGarrisonTraining(!orders.Training));
            if (IconButton(Cell(1, 0), UiIcon.Crown,
                    orders.AutoUpgrade ? "Promoting" : "Promote",
                    canEdit ? (orders.AutoUpgrade
                        ? "Stop promoting soldiers on their own."
                        : "At dawn, soldiers with enough experience are promoted, paid from your treasury at the usual price, within the wage limit and the tier cap.")
                      : editReason, canEdit, orders.AutoUpgrade))
                CommandFeedback(C.SetGarrisonAutoUpgrade(!orders.AutoUpgrade));
            // Lowering uses the steps without 0. A cap of 0 ("any tier") is treated as
            // int.MaxValue, so lowering from it lands on the last non-zero step. Lowering is off
            // at cap 1 and raising is off at cap 0.
            StepperCell(Cell(2, 0), "Promote up to", orders.TierCap == 0 ? "any tier" : "tier " + orders.TierCap,
                canEdit ? "The highest tier a soldier is promoted to. Keeps wages down." : editReason,
                canEdit && orders.TierCap != 1, canEdit && orders.TierCap != 0, () => CommandFeedback(C.SetGarrisonTierCap(StepInt(Campaign.GarrisonTierSteps.Where(t => t != 0).ToArray(), orders.TierCap == 0 ? int.MaxValue : orders.TierCap, -1))), () => CommandFeedback(C.SetGarrisonTierCap(StepInt(Campaign.GarrisonTierSteps, orders.TierCap, 1))));
            // Lowering is allowed above 0, and raising only below the last step. Both steppers
            // move through Campaign.GarrisonTargetSteps with StepInt.
            StepperCell(Cell(3, 0), "Recruit up to", orders.Target == 0 ? "no target" : orders.Target + " soldiers",
                canEdit ? "The size the garrison recruits to (volunteers and prisoners). With no target, only the wage limit (Manage tab) stops it." : editReason,
                canEdit && orders.Target > 0, canEdit && orders.Target < Campaign.GarrisonTargetSteps.Last(), () => CommandFeedback(C.SetGarrisonTarget(StepInt(Campaign.GarrisonTargetSteps, orders.Target, -1))), () => CommandFeedback(C.SetGarrisonTarget(StepInt(Campaign.GarrisonTargetSteps, orders.Target, 1))));
            if (IconButton(Cell(0, 1), UiIcon.Prisoners, orders.RecruitPrisoners ? "Prisoners join" : "Take prisoners",
                    canEdit ? (orders.RecruitPrisoners ? "Keep prisoners in the dungeon." : "Prisoners in the dungeon come round to serving over time (twice as slowly as in your party) and then join the garrison, up to its target and wage limit.") : editReason, canEdit, orders.RecruitPrisoners))
                CommandFeedback(C.SetGarrisonRecruitPrisoners(!orders.RecruitPrisoners));
            // The stored auto-recruit flag counts only while the management record's owner clan
            // matches the settlement's current owner. Otherwise the button shows as off.
            bool auto = m.GarrisonAutoRecruit && m.OwnerClanId == s.OwnerClanId;
            // The reason is asked for the state the click would set, which is the opposite of
            // auto.
            string autoReason = C.GarrisonAutoRecruitReason(!auto);
            if (IconButton(Cell(1, 1), UiIcon.Recruit, auto ? "Recruiting" : "Recruit",
                    autoReason.Length > 0 ? autoReason : (!auto ? "Each dawn the garrison takes on up to " + 4 + " volunteers from the town, and volunteers from its villages once " + 5 + " can march in together, paid from the treasury, up to its target size and wage limit." : "Stop taking on volunteers."),
                    autoReason.Length == 0, auto))
                CommandFeedback(C.SetGarrisonAutoRecruit(!auto));

            int incoming = C.GarrisonIncoming(s), prisoners = s.Prisoners.Stacks.Sum(st => st.Total);
            // Builds two lines, for example "40 of 60 soldiers, 5 on the way · 120 of 200 denars a
            // day". The "of" parts appear only when a target or wage limit is set, and wages are
            // rounded to whole denars.
            string figures = s.Garrison.TotalTroops + (orders.Target > 0 ? " of " + orders.Target : "") + " soldiers" + (incoming > 0 ? ", " + incoming + " on the way" : "") + " · " + C.GarrisonDailyWages(s).ToString("0") + (m.GarrisonWageLimit > 0 ? " of " + m.GarrisonWageLimit : "") + " denars a day\n"
                + "Dungeon: " + s.Prisoners.TotalTroops + " prisoners" + (prisoners > 0 ? ", " + prisoners + " ready to serve" : "");
            // The summary fills the third and fourth columns of the second grid row, beside the
            // prisoners and recruit buttons.
            var col2 = new Rect(x0 + col * 2f, 76f, col * 2f - 10f, 52f);
            GUI.Label(col2, figures, _small);

            float y = 150f;
            SectionLabel(new Rect(0f, y, 300f, 24f), "SOLDIERS");
            // These are the towns and castles troops can be sent to. The Send buttons on each row
            // and the selector here appear only when this list is non-empty.
            var idle = C.GarrisonTransferDestinations(s).ToList();
            if (idle.Count > 0)
            {
                // The index is kept between frames, but the list can shrink, so it is clamped back
                // into range before use.
                _garrisonSendIndex = Mathf.Clamp(_garrisonSendIndex, 0, idle.Count - 1);
                GUI.Label(new Rect(inner - 470f, y, 90f, 26f), "Send to", _small);
                if (IconButton(new Rect(inner - 380f, y - 6f, 36f, 32f), UiIcon.Back, "", "The previous town or castle.", idle.Count > 1))
                    _garrisonSendIndex = (_garrisonSendIndex + idle.Count - 1) % idle.Count;
                GUI.Label(new Rect(inner - 338f, y, 290f, 26f), Trim(idle[_garrisonSendIndex].Name, 26), _label);
                if (IconButton(new Rect(inner - 40f, y - 6f, 36f, 32f), UiIcon.Forward, "", "The next town or castle.", idle.Count > 1))
                    _garrisonSendIndex = (_garrisonSendIndex + 1) % idle.Count;
            }
            y += 36f;
            // With no soldiers, one placeholder row is drawn; y0 already reserved space for it.
            if (stacks.Count == 0)
            {
                GUI.Label(new Rect(16f, y + 10f, inner - 32f, 30f), "No soldiers. Leave some from your party (Manage tab), or recruit.", _muted);
                y += 58f;
            }
            // Each kind of soldier gets one 52 px row, spaced 58 px apart. An unknown unit shows
            // its id as its name and tier 1.
            foreach (TroopStack st in stacks)
            {
                UnitDef ud = C.UnitDef(st.UnitId);
                Surface(new Rect(0f, y, inner, 52f));
                Icon(new Rect(14f, y + 13f, 26f, 26f), UnitIcon(st.UnitId), Brass);
                GUI.Label(new Rect(50f, y + 6f, 250f, 24f), Trim(ud?.Name ?? st.UnitId, 28), _label);
                GUI.Label(new Rect(50f, y + 28f, 250f, 20f), "Tier " + (ud?.Tier ?? 1) + " · " + st.Healthy + " healthy" + (st.Wounded > 0 ? ", " + st.Wounded + " wounded" : ""), _small);
                UpgradeDef promotion = C.GarrisonPromotion(s, st.UnitId);
                var options = C.GarrisonPromotions(s, st.UnitId);
                if (promotion != null)
                {
                    // Counts how many healthy soldiers are ready for promotion, from pooled
                    // experience. With 250 experience, 100 needed each and 4 healthy, 2 are ready.
                    // The Max(1, …) guards against division by zero.
                    int ready = Math.Min(st.Healthy, st.Xp / Math.Max(1, promotion.Xp));
                    // This is the fraction of experience needed to promote the whole stack. For 5
                    // soldiers at 100 each with 250 experience, it is 250 / 500 = 0.5. An empty
                    // stack shows 0.
                    float share = st.Total == 0 ? 0f : Mathf.Clamp01((float)st.Xp / (st.Total * Math.Max(1, promotion.Xp)));
                    ProgressBar(new Rect(312f, y + 30f, 170f, 6f), share);
                    GUI.Label(new Rect(312f, y + 6f, 200f, 22f), ready > 0 ? ready + " ready (" + promotion.Gold + " each)" : "Training", _small);
                    // The tooltip explains where those places come from, which is where the number comes from.
                    var where = new Rect(312f, y, 180f, 52f);
                    Hint(where, "Experience towards promotion: " + st.Xp + " of " + st.Total * promotion.Xp + " for all of them (" + promotion.Xp + " each).");

                    // The chosen path is an empty string when the order has no entry for this
                    // unit. With several options, the " *" mark then flags that no path has been
                    // picked.
                    string chosen = orders.UpgradePaths.TryGetValue(st.UnitId, out string p) ? p : "";
                    string toggle = "→ " + Trim(C.UnitDef(promotion.To)?.Name ?? promotion.To, 20) + (options.Count > 1 && chosen.Length == 0 ? " *" : "");
                    string toggleTip = options.Count > 1
                        ? "Promoted to " + C.UnitDef(promotion.To)?.Name + (chosen.Length == 0 ? " (whichever the garrison has fewer of)" : "") + ". Click to choose: " + string.Join(", ", options.Select(u => C.UnitDef(u.To)?.Name)) + " or either."
                        : "Promoted to " + C.UnitDef(promotion.To)?.Name + ".";
                    // This is clickable only when the unit has more than one promotion option and
                    // the orders can be edited.
                    if (IconButton(new Rect(500f, y + 8f, 250f, 36f), UiIcon.Upgrade, toggle, canEdit ? toggleTip : editReason, canEdit && options.Count > 1))
                    {
                        // Cycles the path the garrison promotes this one down to, nothing else.
                        int at = chosen.Length == 0 ? -1 : options.FindIndex(u => u.To == chosen);
                        // Cycles through the options, then back to none. With options A and B, the
                        // order is "" → A → B → "". A stored path that is no longer an option
                        // gives index −1, which restarts at A.
                        string next = at + 1 < options.Count ? options[at + 1].To : "";
                        CommandFeedback(C.SetGarrisonUpgradePath(st.UnitId, next));
                    }
                }
                else GUI.Label(new Rect(312f, y + 16f, 430f, 24f), ud != null && ud.Upgrades.Count > 0 ? "Promotion above the tier cap" : "Top of its line", _muted);
                // The Send button targets whichever destination the selector above shows.
                if (idle.Count > 0)
                {
                    Settlement far = idle[_garrisonSendIndex];
                    // At most 5 soldiers are sent per click, and only healthy ones. The reason
                    // check asks about at least 1, so a stack with no healthy soldiers still gets
                    // a reason, and the zero-move button stays disabled.
                    int move = Math.Min(5, st.Healthy);
                    string sendReason = C.SendGarrisonTroopsReason(far.Id, st.UnitId, Math.Max(1, move));
                    if (IconButton(new Rect(inner - 236f, y + 8f, 226f, 36f), UiIcon.Map, "Send " + move,
                            sendReason.Length == 0 ? "March " + move + " of them to the garrison of " + far.Name + ". They can be attacked on the way." : sendReason,
                            sendReason.Length == 0 && move > 0)) CommandFeedback(C.SendGarrisonTroops(far.Id, st.UnitId, move));
                }
                y += 58f;
            }

            y += 8f;
            SectionLabel(new Rect(0f, y, 300f, 24f), "OUT OF THE GARRISON");
            // The guard buttons are right-aligned: each is 130 px wide on a 136 px pitch, starting
            // far enough left to fit them all.
            float bx = inner - Campaign.GarrisonGuardSizes.Length * 136f;
            foreach (int size in Campaign.GarrisonGuardSizes)
            {
                string reason = C.FormGarrisonGuardsReason(size);
                if (IconButton(new Rect(bx, y - 6f, 130f, 34f), UiIcon.Shield, "Guards " + size,
                        reason.Length == 0 ? "Send out " + size + " soldiers, a share of each kind, to patrol the land round " + s.Name + ". Give them other orders here or on the map: select a village, castle or town of your realm to guard it, or a party of your clan to escort it. Paid half as much again as in the garrison." : reason, reason.Length == 0))
                    CommandFeedback(C.FormGarrisonGuards(size));
                bx += 136f;
            }
            y += 42f;
            // As with soldiers, an empty list gets one placeholder row that y0 has already
            // counted.
            if (parties.Count == 0)
            {
                GUI.Label(new Rect(16f, y + 10f, inner - 32f, 30f), "No guards, recruits or transfers out.", _muted);
                y += 58f;
            }
            foreach (var (rec, p) in parties)
            {
                Surface(new Rect(0f, y, inner, 52f));
                // Guards get the shield icon, and every other party role gets the recruit icon.
                Icon(new Rect(14f, y + 13f, 26f, 26f), rec.Role == GarrisonPartyRole.Guards ? UiIcon.Shield : UiIcon.Recruit, Brass);
                GUI.Label(new Rect(50f, y + 6f, 330f, 24f), Trim(p.Name, 34), _label);
                GUI.Label(new Rect(50f, y + 28f, 420f, 20f), Trim(p.Troops.TotalTroops + " soldiers · " + C.DescribeGarrisonParty(rec), 60), _small);
                DrawGarrisonPartyOrders(new Rect(inner - 470f, y + 8f, 460f, 36f), rec);
                y += 58f;
            }
            y += 6f;
            // The note reflects a campaign setting that this tab only reads; nothing here changes
            // it.
            bool improve = C.Settings.AiGarrisonsImprove;
            Icon(new Rect(4f, y + 7f, 22f, 22f), UiIcon.Crown, Muted);
            var helpAt = new Rect(34f, y + 6f, inner - 40f, 26f);
            GUI.Label(helpAt, improve ? "Other lords' garrisons drill, promote and take in prisoners as yours do (a campaign rule)." : "Other lords' garrisons don't drill or promote (a campaign rule).", _small);
            Hint(helpAt, "Chosen in the campaign rules when this campaign began, and fixed for all of it.");

            // Closes the scroll view opened above. Every exit path from this method has to reach
            // this line.
            GUI.EndScrollView();
        }

        // An arrow-stepped number like Manage's.
        private void StepperCell(Rect r, string label, string value, string tip, bool canLower, bool canRaise, Action lower, Action raise)
        {
            // The label and value take the cell's width minus 96 px, leaving room for the two 42
            // px buttons at the right edge.
            GUI.Label(new Rect(r.x + 4f, r.y, r.width - 96f, 22f), label, _small);
            GUI.Label(new Rect(r.x + 4f, r.y + 22f, r.width - 96f, 28f), value, _label);
            Hint(new Rect(r.x, r.y, r.width - 96f, r.height), tip); // Behind the name and the figure, not over the buttons.
            if (IconButton(new Rect(r.xMax - 90f, r.y + 8f, 42f, 36f), UiIcon.Minus, "", tip, canLower)) lower();
            if (IconButton(new Rect(r.xMax - 44f, r.y + 8f, 42f, 36f), UiIcon.Plus, "", tip, canRaise)) raise();
        }

        /// <summary>
        /// Draws one button per order for a guard party, with the party's current order accented.
        /// Every other role gets an "On the march" label instead. The orders are sent with an empty
        /// target id, so a target is set elsewhere.
        /// </summary>
        internal void DrawGarrisonPartyOrders(Rect r, GarrisonPartyState record)
        {
            if (record.Role != GarrisonPartyRole.Guards) { GUI.Label(new Rect(r.x, r.y + 6f, r.width, 24f), "On the march", _muted); return; }
            var options = new[]
            {
                (GarrisonPartyOrder.Patrol, UiIcon.Map, "Patrol", "Patrol round their garrison, attacking enemies and outlaws who come near."),
                (GarrisonPartyOrder.Escort, UiIcon.Flag, "Follow", "Follow you, and fight beside you in battles on the map."),
                (GarrisonPartyOrder.Return, UiIcon.Castle, "Return", "Go back into the garrison.")
            };
            // The three buttons share the width, with 6 px gaps between them.
            float colW = (r.width - 12f) / 3f;
            for (int i = 0; i < options.Length; i++)
            {
                var (order, icon, label, tip) = options[i];
                // Each order is checked on its own, so a single order can be disabled while the
                // others stay clickable.
                string reason = C.GarrisonPartyOrderReason(record.Id, order, "");
                if (IconButton(new Rect(r.x + i * (colW + 6f), r.y, colW, r.height), icon, label, reason.Length == 0 ? tip : reason, reason.Length == 0, record.Order == order))
                    CommandFeedback(C.SetGarrisonPartyOrder(record.Id, order, ""));
            }
        }

        // The guards nearest a point with room for orders of that kind, the same rule the command uses, so where one is asked from is one that can say yes.
        internal (GarrisonPartyState, Party) NearestGuards(Vec2 at, GarrisonPartyOrder order, string targetId)
        {
            // Only the player clan's guard parties are considered. Parties that already hold
            // exactly this order and target are skipped. The rest are ranked by squared distance,
            // which orders them the same as true distance without a square root. When none
            // qualify, FirstOrDefault returns a tuple of two nulls.
            return C.GarrisonPartiesOf(C.State.PlayerClanId)
                .Where(x => x.Item1.Role == GarrisonPartyRole.Guards
                    && C.GarrisonPartyOrderReason(x.Item1.Id, order, targetId).Length == 0
                    && (x.Item1.Order != order || x.Item1.TargetId != targetId))
                .OrderBy(x => (x.Item2.Position.X - at.X) * (x.Item2.Position.X - at.X) + (x.Item2.Position.Y - at.Y) * (x.Item2.Position.Y - at.Y))
                .FirstOrDefault();
        }
        // The map's markers.
        internal bool PlayerIsIn(Settlement s) => HereMarkerPanel.PlayerIsIn(s);
        /// <summary>
        /// Map marker drawing is forwarded to HereMarkerPanel.
        /// </summary>
        internal void DrawHereGlow(Vector2 pos, float size) => HereMarkerPanel.DrawHereGlow(pos, size);
        internal void DrawHereMarks(Vector2 pos, float size) => HereMarkerPanel.DrawHereMarks(pos, size);
        internal bool HideoutAssaultOpen => HideoutsPanel.HideoutAssaultOpen;

        /// <summary>
        /// Hideout selection and assault are forwarded to HideoutsPanel; the selection call returns
        /// a float from that panel.
        /// </summary>
        internal float DrawHideoutSelection(Settlement s, float x, float y, float bw) => HideoutsPanel.DrawHideoutSelection(s, x, y, bw);
        internal void CloseHideoutAssault() => HideoutsPanel.CloseHideoutAssault();
        internal void DrawHideoutAssault(float w, float h) => HideoutsPanel.DrawHideoutAssault(w, h);
        internal void ShowHideoutChief() => HideoutsPanel.ShowHideoutChief();
        /// <summary>
        /// Cached HUD panels are drawn by HudCachePanel, given a key, refresh interval, version
        /// object and draw callback.
        /// </summary>
        internal void CachedPanel(string key, Rect rect, float interval, object version, bool shadow, Action draw) => HudCachePanel.CachedPanel(key, rect, interval, version, shadow, draw);
        /// <summary>
        /// Icons, buttons, hints and progress bars are drawn by IconsPanel, so every screen shares
        /// one set of styles.
        /// </summary>
        internal void EnsureIconStyles() => IconsPanel.EnsureIconStyles();
        internal void Hint(Rect r, string tooltip) => IconsPanel.Hint(r, tooltip);
        internal void Icon(Rect r, UiIcon icon, Color? tint = null, string tooltip = null) => IconsPanel.Icon(r, icon, tint, tooltip);
        internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool accent = false) => IconsPanel.IconButton(r, icon, text, tooltip, enabled, accent);
        internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip) => IconsPanel.BlueButton(r, icon, text, tooltip);
        internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool selected = false) => IconsPanel.TabButton(r, icon, text, tooltip, enabled, selected);
        internal void IconValue(Rect r, UiIcon icon, string value, string tooltip = null, Color? tint = null) => IconsPanel.IconValue(r, icon, value, tooltip, tint);
        internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip = null) => IconsPanel.IconStatCard(r, icon, value, label, tooltip);
        internal void ProgressBar(Rect r, float fraction, Color? tint = null) => IconsPanel.ProgressBar(r, fraction, tint);
        internal UiIcon UnitIcon(string unitId) => IconsPanel.UnitIcon(unitId);
        /// <summary>
        /// Journal, quest tracker and explore button calls are forwarded to JournalPanel.
        /// </summary>
        internal void OpenJournal(int tab = 0, string select = "") => JournalPanel.OpenJournal(tab, select);
        internal void CloseJournal() => JournalPanel.CloseJournal();
        internal void DrawJournal(float w, float h) => JournalPanel.DrawJournal(w, h);
        internal Rect MapTrackerRect => JournalPanel.MapTrackerRect;
        internal void DrawQuestTracker() => JournalPanel.DrawQuestTracker();
        internal void DrawSitesAndQuestMarker() => JournalPanel.DrawSitesAndQuestMarker();
        internal Rect MapExploreRect => JournalPanel.MapExploreRect;
        internal bool ExploreVisible => JournalPanel.ExploreVisible;
        internal void DrawExploreButton() => JournalPanel.DrawExploreButton();
        /// <summary>
        /// Kingdom army screens and the call confirmation are forwarded to KingdomArmyPanel.
        /// </summary>
        internal bool DismissKingdomArmyConfirmation() => KingdomArmyPanel.DismissKingdomArmyConfirmation();
        internal void DrawKingdomArmy(Rect r) => KingdomArmyPanel.DrawKingdomArmy(r);
        internal void DrawKingdomArmyCallConfirmation(Rect r) => KingdomArmyPanel.DrawKingdomArmyCallConfirmation(r);
        /// <summary>
        /// Map effects and siege camp positions are forwarded to MapEffectsPanel.
        /// </summary>
        internal void UpdateMapEffects() => MapEffectsPanel.UpdateMapEffects();
        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp) => MapEffectsPanel.SiegeCampDisplay(p, shown, out camp);
        /// <summary>
        /// The meeting panel is created on first access and cached in _meetingPanel, so every later
        /// call reuses the same instance built with this UI.
        /// </summary>
        internal MeetingPanel MeetingPanel => _meetingPanel ?? (_meetingPanel = new MeetingPanel(this));
        internal bool MeetingOpen => MeetingPanel.MeetingOpen;
        internal void UpdateMeeting() => MeetingPanel.UpdateMeeting();
        internal void CloseMeeting() => MeetingPanel.CloseMeeting();
        internal void DrawMeeting(float w, float h) => MeetingPanel.DrawMeeting(w, h);
        /// <summary>
        /// Military parties and their budgets are forwarded to their panels.
        /// </summary>
        internal void DrawMilitaryBudget(Rect r, MilitaryPartyState record) => MilitaryBudgetsPanel.DrawMilitaryBudget(r, record);
        internal void ResetMilitaryPartyView() => MilitaryPartiesPanel.ResetMilitaryPartyView();
        internal void OpenMilitaryParties() => MilitaryPartiesPanel.OpenMilitaryParties();
        internal void DrawMilitaryParties(Rect r) => MilitaryPartiesPanel.DrawMilitaryParties(r);
        /// <summary>
        /// Encyclopedia name links and the name prompt are forwarded to NameLinksPanel.
        /// </summary>
        internal bool NamePromptOpen => NameLinksPanel.NamePromptOpen;
        internal void CloseNamePrompt() => NameLinksPanel.CloseNamePrompt();
        internal void EncyclopediaName(Rect r, string name, GUIStyle style, string personId) => NameLinksPanel.EncyclopediaName(r, name, style, personId);
        internal void DrawEncyclopediaName(Rect r, string name, GUIStyle style) => NameLinksPanel.DrawEncyclopediaName(r, name, style);
        internal void EncyclopediaNameInput(Rect r, string name, GUIStyle style, string personId) => NameLinksPanel.EncyclopediaNameInput(r, name, style, personId);
        internal void HandleNamePromptInput(float w, float h) => NameLinksPanel.HandleNamePromptInput(w, h);
    }
}
