/*
 * Draws the siege-works screen: a rendered 3D camp with labels projected onto the two wall
 * sections, four defender slots and seven attacker slots, and beside it a construction panel with
 * wall health, build speed, queue time and a picker for the selected emplacement. The class keeps
 * only the camp view itself. Selection and expansion live on the host CampaignUi, and campaign
 * data comes through Ui.C. Clicking an attacker slot sets Ui._siegeBuildSlot, which the caller
 * hands back as selectedSlot on the next draw. The picker then calls C.BuildSiegeEngine or
 * C.ClearSiegeEngine, reports the result and closes on success.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The live siege screen: an orbiting 3D camp showing the earthwork wall and the artillery
    // emplacements, plus the panel for reading health, build progress and queueing engines.
    internal sealed class SiegeWorksPanel
    {
        /// <summary>
        /// Host UI that supplies styles, scale, drawing helpers and the shared siege-screen fields;
        /// this panel both reads and writes those fields.
        /// </summary>
        private readonly CampaignUi Ui;

        internal SiegeWorksPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// These forwarders read the host's current values on every access, so the drawing code
        /// below can use host members as if it lived on CampaignUi.
        /// </summary>
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        private static SiegeEngineKind[] SiegeArtilleryChoices => CampaignUi.SiegeArtilleryChoices;
        private GUIStyle _button => Ui._button;
        private GUIStyle _mapLabel => Ui._mapLabel;
        private bool _siegeWorksExpanded => Ui._siegeWorksExpanded;
        /// <summary>
        /// True only when the host flag is set and the player's siege is in the Preparing or Ready
        /// stage; a null campaign or no player siege short-circuits to false.
        /// </summary>
        internal bool SiegeWorksExpanded => _siegeWorksExpanded &&
            C?.PlayerSiege != null && (C.PlayerSiege.Stage == SiegeStage.Preparing ||
                                      C.PlayerSiege.Stage == SiegeStage.Ready);

        /// <summary>
        /// Returns the screen to its default: expanded, no emplacement selected (-1, which fails
        /// the 0..6 picker check in DrawSiegeSide), and an empty works id.
        /// </summary>
        internal void ResetSiegeWorksView()
        {
            Ui._siegeWorksExpanded = true;
            Ui._siegeBuildSlot = -1;
            Ui._siegeWorksId = "";
        }

        internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot)
        {
            // Layout: 12px margins each side, 108px reserved at the top and 44px at the bottom,
            // and 312px on the right for the 300px side panel plus its 12px gap. For example, a
            // 1000px panel gives innerWidth 976, a camp view 664 wide, and a side panel starting
            // 12px after the view's right edge.
            var left = panel.x + 12f;
            var innerWidth = panel.width - 24f;
            var view = new Rect(left, panel.y + 108f, innerWidth - 312f, panel.height - 108f - 44f);
            DrawCampView(view, siege, selectedSlot);
            DrawSiegeSide(new Rect(view.xMax + 12f, view.y, 300f, view.height), siege, selectedSlot);
        }

        internal void DisposeCampView()
        {
            // Nulling after disposal lets the next DrawCampView build a fresh view through ??=.
            _campView?.Dispose();
            _campView = null;
        }

        /// <summary>
        /// Created lazily on the first draw and kept across frames, so the camera's orbit and zoom
        /// persist until disposed.
        /// </summary>
        private SiegeCampView _campView;

        private void DrawCampView(Rect view, SiegeState siege, int selectedSlot)
        {
            Ui.ViewBackdrop(view);
            _campView ??= new SiegeCampView();
            var evt = Event.current;
            // Show and Render run only on Repaint, so the camp is rendered once per frame rather
            // than once for every IMGUI event (layout, mouse and so on). The target size is the
            // on-screen rect multiplied by Ui._scale and rounded to whole pixels.
            if (evt.type == EventType.Repaint)
            {
                _campView.Show(C, siege);
                _campView.Render(Mathf.RoundToInt(view.width * Ui._scale), Mathf.RoundToInt(view.height * Ui._scale));
                if (_campView.Ready)
                {
                    GUI.DrawTexture(view, _campView.Texture, ScaleMode.StretchToFill, false);
                    _campView.DrawShots(view);
                }
            }
            // Until the view is ready, only a message is drawn: the error text if it is non-empty,
            // otherwise the preparing notice. The early return skips the overlays and input
            // handling, so nothing can be clicked, orbited or zoomed.
            if (!_campView.Ready)
            {
                GUI.Label(new Rect(view.x + 16f, view.center.y - 30f, view.width - 32f, 60f),
                    _campView.Error.Length > 0 ? _campView.Error : "Preparing the camp…", Ui._small);
                return;
            }

            var works = siege.Works;
            // Used as the fallback when Works is null, in which case both walls show as full.
            var fullWall = C.SiegeWallMaxHealth(siege);
            // The wall: one section per side.
            for (var side = -1; side <= 1; side += 2)
            {
                // Side -1 is the left wall and 1 the right. When Project returns false, that label
                // is simply not drawn this frame.
                if (_campView.Project(SiegeCampView.WallSection(side), view, out var at))
                {
                    // The 160x25 label is centred on the projected point and sits just above it,
                    // then Fit pulls it back inside the view if it spills over an edge.
                    DrawSiegeWall(Fit(new Rect(at.x - 80f, at.y - 12f, 160f, 25f), view),
                        side < 0 ? "Left wall" : "Right wall",
                        side < 0 ? works?.LeftWallHealth ?? fullWall : works?.RightWallHealth ?? fullWall,
                        fullWall);
                }
            }

            for (var slot = 0; slot < 4; slot++)
            {
                if (_campView.Project(SiegeCampView.DefenderSlot(slot), view, out var at))
                {
                    var rect = Fit(new Rect(at.x - 42f, at.y - 46f, 84f, 40f), view);
                    // Defender slots are display-only: they are drawn as non-attackers, are never
                    // selected, and their click result is ignored.
                    DrawSiegeEngineSlot(rect, siege, SiegeEngineAt(works?.Defenders, slot), slot, false, false);
                }
            }

            for (var slot = 0; slot < 7; slot++)
            {
                if (!_campView.Project(SiegeCampView.AttackerSlot(slot), view, out var at)) { continue; }

                var rect = Fit(new Rect(at.x - 46f, at.y - 48f, 92f, 44f), view);
                // Clicking the slot that is already selected sets -1 and closes the picker.
                // Clicking any other slot selects it, and the change takes effect when the caller
                // passes the new value back in.
                if (DrawSiegeEngineSlot(rect, siege, SiegeEngineAt(works?.Attackers, slot), slot, true,
                        selectedSlot == slot))
                {
                    Ui._siegeBuildSlot = selectedSlot == slot ? -1 : slot;
                }
            }

            // Drag to look around, scroll to come closer.
            var control = GUIUtility.GetControlID(FocusType.Passive);
            // The MouseDown case excludes the recentre button's rect, which is the same rect drawn
            // by the IconButton below. Without that exclusion, this handler would capture the
            // press first and the button could never be clicked. Once this control is hot, drags
            // orbit the camera until MouseUp releases it.
            switch (evt.GetTypeForControl(control))
            {
                case EventType.MouseDown when view.Contains(evt.mousePosition) &&
                                              !new Rect(view.xMax - 40f, view.y + 6f, 34f, 30f).Contains(evt.mousePosition):
                    GUIUtility.hotControl = control; evt.Use(); break;
                case EventType.MouseDrag when GUIUtility.hotControl == control:
                    // Horizontal drag is scaled by 0.25 and vertical drag by 0.15 per pixel before
                    // being passed to Orbit.
                    _campView.Orbit(evt.delta.x * 0.25f, evt.delta.y * 0.15f); evt.Use(); break;
                case EventType.MouseUp when GUIUtility.hotControl == control:
                    GUIUtility.hotControl = 0; evt.Use(); break;
                case EventType.ScrollWheel when view.Contains(evt.mousePosition):
                    // Each scroll event zooms by one fixed step whatever its size: a positive
                    // delta multiplies by 1.1, any other delta by about 0.909.
                    _campView.Zoom(evt.delta.y > 0f ? 1.1f : 1f / 1.1f); evt.Use(); break;
            }

            if (Ui.IconButton(new Rect(view.xMax - 40f, view.y + 6f, 34f, 30f), UiIcon.Center, "",
                    "Back to the view from the camp."))
            {
                _campView.ResetView();
            }
            Ui.Hint(new Rect(view.x, view.y, view.width - 46f, 36f),
                "Drag to look around, scroll to come closer. Click an emplacement to build there.");
        }

        /// <summary>
        /// Clamps the rect's position so it lies inside the view with a 2px margin, keeping its
        /// size. For example, with a view spanning x 100..700 and a 92-wide rect at x 660, x is
        /// clamped to 700 - 92 - 2 = 606.
        /// </summary>
        private static Rect Fit(Rect r, Rect view)
        {
            return new Rect(Mathf.Clamp(r.x, view.x + 2f, view.xMax - r.width - 2f),
                Mathf.Clamp(r.y, view.y + 2f, view.yMax - r.height - 2f), r.width, r.height);
        }

        // The construction panel beside the camp view: walls, then the emplacements one at a time.
        private void DrawSiegeSide(Rect r, SiegeState siege, int selectedSlot)
        {
            var works = siege.Works;
            var left = r.x;
            var width = r.width;
            var y = r.y;
            // Computed once per draw so both wall bars share the same maximum, which also stands
            // in for health when Works is null.
            var wallMax = C.SiegeWallMaxHealth(siege);
            Ui.SectionLabel(new Rect(left, y, width - 26f, 16f), "Walls");
            y += 22f;
            DrawSiegeWall(new Rect(left, y, width, 25f), "Left wall", works?.LeftWallHealth ?? wallMax, wallMax);
            DrawSiegeWall(new Rect(left, y + 30f, width, 25f), "Right wall", works?.RightWallHealth ?? wallMax, wallMax);
            // 66 covers the second bar's 30px offset, its 25px height and an 11px gap.
            y += 66f;

            Ui.SectionLabel(new Rect(left, y, width - 26f, 16f), "Your siege works");
            Ui.Icon(new Rect(left + width - 18f, y - 2f, 17f, 17f), UiIcon.Info, Ui.Muted,
                "Click an emplacement in the camp to queue or swap an engine. Let time pass to build and bombard.\n" +
                "Your artillery goes for working defender engines first, then the walls. Their catapults go for your working artillery, then your towers and ram.\n" +
                "One build queue: lower-numbered slots first, then the towers and ram. The shooting doesn't stop while you build.");
            y += 24f;

            // Engineering is converted to a speed multiplier for display. The tooltip's trebuchet
            // time, computed at zero progress, is a reference figure at the current build rate.
            var engineering = C.SiegeEngineering(siege);
            var speed = SiegeWorksRules.EngineeringSpeed(engineering);
            Ui.IconValue(new Rect(left, y, width, 22f), UiIcon.Engineering,
                $"{engineering} · ×{speed:0.##}",
                $"Effective engineering: {engineering}. Construction speed: ×{speed:0.##} (a trebuchet takes " +
                $"{SiegeWorkTime(SiegeWorksRules.AttackerBuildMinutes(SiegeEngineKind.Trebuchet, C.SiegeBuildRate(siege), 0))}). " +
                "Your best fit engineer sets the build speed. Making camp still takes six hours.");
            y += 28f;
            // Slot 6 is the last attacker slot, so this is the time for the whole queue (slots
            // 0..6) plus whatever remains of making camp.
            var queueMinutes = SiegeQueueMinutes(siege, 6);
            // When no attacker engine is unfinished, the clock shows a dash rather than the
            // remaining camp time.
            var building = HasSiegeConstruction(works?.Attackers);
            Ui.IconValue(new Rect(left, y, width, 22f), UiIcon.Clock,
                building ? SiegeWorkTime(queueMinutes) : "—",
                building
                    ? "Time until the queue is done, camp included, if nothing changes. Destroyed engines have to be queued again."
                    : "Nothing being built. Pick an empty or wrecked emplacement.");
            y += 40f;

            // The picker opens only for a real attacker slot 0..6; -1 or any other value shows the
            // instruction label instead.
            if (selectedSlot >= 0 && selectedSlot < 7)
            {
                DrawSiegeBuildPicker(new Rect(left, y, width, 80f), siege, selectedSlot);
                return;
            }
            GUI.Label(new Rect(left, y, width, 60f), "Click an emplacement in the camp to build there.", Ui._small);
        }

        internal void DrawSiegeWall(Rect r, string name, double health, double maxHealth)
        {
            // Math.Max(1, maxHealth) stops a zero maximum from dividing by zero, and the result is
            // clamped to 0..1. For example, 450 of 600 gives 0.75, shown as 75%. At 0 or below,
            // the wall shows "×" in the damaged colour.
            var fraction = Mathf.Clamp01((float)(health / Math.Max(1, maxHealth)));
            Ui.Icon(new Rect(r.x, r.y, 20f, 20f), UiIcon.Castle, health > 0 ? Ui.Muted : CampaignUi.SiegeDamagedHealth);
            Ui.ProgressBar(new Rect(r.x + 27f, r.y + 8f, r.width - 75f, 5f), fraction,
                health > 0 ? CampaignUi.SiegeSoundHealth : CampaignUi.SiegeDamagedHealth);
            GUI.Label(new Rect(r.xMax - 45f, r.y - 1f, 45f, 22f), health > 0 ? fraction.ToString("P0") : "×", _mapLabel);
            // Math.Ceiling keeps a nearly destroyed wall from reading 0. For example, 0.3 health
            // remaining shows as 1.
            Ui.Hint(r, name + ": " + Math.Ceiling(health).ToString("0") + " / " + maxHealth.ToString("0") +
                       " health. " + (health <= 0
                           ? "Breached. A way into the courtyard when you storm."
                           : "Your artillery turns on the walls once the defenders' engines are down."));
        }

        internal bool DrawSiegeEngineSlot(Rect r, SiegeState siege, SiegeEngineState engine, int slot,
            bool attacker, bool selected)
        {
            // Each slot falls into exactly one state: empty (no engine or kind None), building
            // (not yet built), destroyed (built but not operational), or otherwise working.
            var empty = engine == null || engine.Kind == SiegeEngineKind.None;
            var building = !empty && !engine.IsBuilt;
            var destroyed = !empty && engine.IsBuilt && !engine.IsOperational;
            // An empty tower or ram slot still takes that slot's fixed vehicle kind, so its icon
            // shows what can go there. Empty batteries and empty defender slots stay None and show
            // the plus icon.
            var kind = empty ? attacker && slot >= SiegeWorksRules.AttackerVehicleSlot
                ? SiegeVehicleKind(slot) : SiegeEngineKind.None : engine.Kind;
            var fraction = 0f;
            var value = "+";
            var text = (attacker ? SiegeSlotName(slot) : $"Defender catapult {slot + 1}") + "\n";
            var crestColor = empty ? Ui.Muted : destroyed ? CampaignUi.SiegeDamagedHealth : Ui.Paper;
            if (empty)
            {
                text += attacker ? "Empty. Click to build something." : "No defending engine.";
            }
            else if (building)
            {
                // Progress is in build minutes against the kind's full build time. For example, 90
                // of 360 minutes gives 25%.
                fraction = Mathf.Clamp01((float)(engine.BuildProgress / SiegeWorksRules.BuildMinutes(engine.Kind)));
                value = fraction.ToString("P0");
                text += SiegeWorksRules.Name(engine.Kind) + " · building " + value + ".";
                if (attacker)
                {
                    // Counts the queue through this slot, so the estimate includes remaining camp
                    // time and every unfinished engine in lower-numbered slots.
                    text += $"\nReady in approximately {SiegeWorkTime(SiegeQueueMinutes(siege, slot))} with the current queue and engineering skill.";
                }
                else
                {
                    text += "\nThe defenders are constructing this engine.";
                }
            }
            else
            {
                fraction = Mathf.Clamp01((float)(engine.Health / engine.MaxHealth));
                value = destroyed ? "×" : fraction.ToString("P0");
                text += SiegeWorksRules.Name(engine.Kind) + " · " + Math.Ceiling(engine.Health).ToString("0") +
                        " / " + engine.MaxHealth.ToString("0") + " health.";
                if (destroyed)
                {
                    text += attacker ? "\nDestroyed. Click to rebuild or clear this emplacement." : "\nDestroyed. Defenders may rebuild their artillery.";
                }
                else
                {
                    // Working attacker batteries, working towers or ram, and working defender
                    // engines each get their own targeting note. The ram slot adds a gate note,
                    // and any other vehicle slot adds a tower note.
                    text += attacker && slot < SiegeWorksRules.AttackerVehicleSlot ? "\nTargets defender engines first, then walls."
                        : attacker ? "\nOnce your artillery is down, theirs can hit this." + (slot == SiegeWorksRules.RamSlot
                            ? " A damaged ram breaks the assault gate more slowly."
                            : " A tower that survives gives a ramp over its wall in the assault.")
                        : "\nTargets attacker artillery first, then towers and the ram.";
                }
            }
            // How exposed this type of engine is to their artillery, next to everything else that
            // decides whether it survives a bombardment.
            if (!empty)
            {
                // Uses the resolved kind and is added only when an engine occupies the slot, so
                // empty vehicle slots carry no exposure note.
                text += SiegeEngineVulnerabilityHint(kind);
            }
            var clicked = false;
            // Only attacker slots are buttons. Defender slots are drawn as a plain surface, so
            // this method always returns false for them.
            if (attacker) { clicked = Ui.UiButton(r, new GUIContent("", text), _button); }
            else { Ui.Surface(r); }
            if (selected) { Ui.Outline(r, Ui.Brass); }
            Ui.Icon(new Rect(r.x + 8f, r.y + 5f, 24f, 24f),
                kind == SiegeEngineKind.None ? UiIcon.Plus : SiegeEngineIcon(kind), crestColor);
            // An empty battery shows its 1-based number. Every other slot shows value: "+" when
            // empty, a percentage while building or working, or "×" when destroyed.
            GUI.Label(new Rect(r.x + 35f, r.y + 4f, r.width - 40f, 25f),
                empty && attacker && slot < SiegeWorksRules.AttackerVehicleSlot ? (slot + 1).ToString() : value,
                _mapLabel);
            if (building)
            {
                Ui.Icon(new Rect(r.xMax - 14f, r.y + 3f, 9f, 9f), UiIcon.Clock, Ui.Brass);
            }
            // Brass means building, the damaged colour means destroyed, and the sound colour means
            // working or empty. An empty slot's fraction stays 0, so its bar is blank.
            Ui.ProgressBar(new Rect(r.x + 7f, r.yMax - 7f, r.width - 14f, 3f), fraction,
                building ? Ui.Brass : destroyed ? CampaignUi.SiegeDamagedHealth : CampaignUi.SiegeSoundHealth);
            Ui.Hint(r, text);
            return clicked;
        }

        internal void DrawSiegeBuildPicker(Rect r, SiegeState siege, int slot)
        {
            Ui.Divider(r.x, r.y - 4f, r.width);
            // The current occupant decides whether the Clear button is enabled and which tooltip
            // it shows.
            var current = SiegeEngineAt(siege.Works?.Attackers, slot);
            var hasEngine = current != null && current.Kind != SiegeEngineKind.None;
            Ui.SectionLabel(new Rect(r.x, r.y + 2f, r.width - 78f, 19f), SiegeSlotName(slot));
            if (Ui.IconButton(new Rect(r.xMax - 66f, r.y - 2f, 28f, 24f), UiIcon.Stop, "",
                    hasEngine ? "Clear it. Progress and whatever's left of the engine are lost." : "This emplacement is empty.", enabled: hasEngine))
            {
                // The picker closes only when the campaign accepts the clear; a refusal is
                // reported and the picker stays open.
                var clearResult = C.ClearSiegeEngine(slot);
                Ui.NotifyCommand(clearResult);
                if (clearResult.Ok) { Ui._siegeBuildSlot = -1; }
            }
            if (Ui.IconButton(new Rect(r.xMax - 28f, r.y - 2f, 28f, 24f), UiIcon.Close, "", "Close construction choices."))
            {
                Ui._siegeBuildSlot = -1;
            }
            // Batteries (slots below AttackerVehicleSlot) get one button per artillery choice,
            // each a third of the width after two 8px gaps. For example, 300px gives buttons about
            // 94.7px wide. Vehicle slots offer only their fixed kind, at full width.
            if (slot < SiegeWorksRules.AttackerVehicleSlot)
            {
                var width = (r.width - 16f) / 3f;
                for (var choice = 0; choice < SiegeArtilleryChoices.Length; choice++)
                {
                    DrawSiegeBuildChoice(new Rect(r.x + choice * (width + 8f), r.y + 30f, width, 40f), siege, slot, SiegeArtilleryChoices[choice]);
                }
            }
            else
            {
                DrawSiegeBuildChoice(new Rect(r.x, r.y + 30f, r.width, 40f), siege, slot, SiegeVehicleKind(slot));
            }
        }

        internal void DrawSiegeBuildChoice(Rect r, SiegeState siege, int slot, SiegeEngineKind kind)
        {
            // An empty reason means the build is allowed. A non-empty reason replaces the tooltip
            // and disables the button.
            var reason = C.SiegeBuildReason(slot, kind);
            // The build time shown assumes zero progress and counts only this engine, which is why
            // the text points to earlier slots and the remaining camp time separately. Volley
            // figures are added only for artillery kinds.
            var tip = (reason.Length > 0 ? reason : "Queue " + SiegeWorksRules.Name(kind).ToLowerInvariant() + ". " +
                SiegeWorksRules.MaxHealth(kind).ToString("0") + " health; " +
                SiegeWorkTime(SiegeWorksRules.AttackerBuildMinutes(kind, C.SiegeBuildRate(siege), 0)) +
                " to build at your engineering level, plus earlier slots and what's left of making camp." +
                (SiegeWorksRules.IsArtillery(kind)
                    ? "\nEach volley deals " + SiegeWorksRules.EngineDamage(kind).ToString("0") +
                      " damage to enemy engines, or " + SiegeWorksRules.WallDamage(kind).ToString("0") +
                      " to walls once no defender engines remain. Each defending catapult deals " +
                      25d.ToString("0") + " per volley.\nIt opens fire as soon as it's built."
                    : "")) + SiegeEngineVulnerabilityHint(kind) +
                "\nReplacing it throws away its health and progress.";
            if (Ui.IconButton(r, SiegeEngineIcon(kind), SiegeWorksRules.Name(kind), tip, enabled: reason.Length == 0))
            {
                var buildResult = C.BuildSiegeEngine(slot, kind);
                Ui.NotifyCommand(buildResult);
                if (buildResult.Ok) { Ui._siegeBuildSlot = -1; }
            }
        }

        internal static string SiegeEngineVulnerabilityHint(SiegeEngineKind kind)
        {
            var multiplier = SiegeWorksRules.IncomingDamageMultiplier(kind);
            // Anything not above 1 (including a NaN multiplier) gives no hint. For example, 1.5
            // gives "takes 50% more damage".
            return !(multiplier > 1)
                ? string.Empty
                : "\nExposed frame: takes " + ((multiplier - 1) * 100).ToString("0") +
                  "% more damage from their artillery. Best once their battery is quiet.";
        }

        // Minutes until everything up to and including a slot is built, with what's left of
        // making camp counted first.
        internal double SiegeQueueMinutes(SiegeState siege, int throughSlot)
        {
            // Remaining camp time is the fixed preparation total minus the time already spent,
            // floored at 0. Each unfinished engine in slots 0..throughSlot then adds its remaining
            // minutes at one shared rate, with BuildProgress passed in so partly built engines
            // count only what is left. Empty and finished slots add nothing.
            var minute = Math.Max(0, SiegeWorksRules.PreparationMinutes - siege.PreparationMinutes);
            var rate = C.SiegeBuildRate(siege);
            for (var slot = 0; slot <= throughSlot; slot++)
            {
                var engine = SiegeEngineAt(siege.Works?.Attackers, slot);
                if (engine != null && engine.Kind != SiegeEngineKind.None && !engine.IsBuilt)
                {
                    minute += SiegeWorksRules.AttackerBuildMinutes(engine.Kind, rate, engine.BuildProgress);
                }
            }
            return minute;
        }

        // True while any of our emplacements is still queued, so the overall build time shows
        // even for a slot that's currently empty or broken.
        internal static bool HasSiegeConstruction(List<SiegeEngineState> engines)
        {
            // A null list counts as nothing under construction.
            if (engines == null) { return false; }
            foreach (var engine in engines)
            {
                if (engine != null && engine.Kind != SiegeEngineKind.None && !engine.IsBuilt) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Matches on each engine's Slot value, not its list index. The first match wins, and null
        /// is returned when no engine has that slot or the list is null.
        /// </summary>
        internal static SiegeEngineState SiegeEngineAt(List<SiegeEngineState> engines, int slot)
        {
            if (engines != null)
            {
                foreach (var engine in engines)
                {
                    if (engine != null && engine.Slot == slot) { return engine; }
                }
            }
            return null;
        }

        /// <summary>
        /// Negative values are clamped to 0 and fractions rounded up to whole minutes before
        /// formatting. For example, 12.2 becomes 13 minutes.
        /// </summary>
        internal static string SiegeWorkTime(double minutes) => CampaignUi.RaidTime((long)Math.Ceiling(Math.Max(0, minutes)));

        /// <summary>
        /// Slots below AttackerVehicleSlot are numbered batteries from 1. After that, the two tower
        /// constants are named, and any other slot is called the battering ram.
        /// </summary>
        internal static string SiegeSlotName(int slot) => slot < SiegeWorksRules.AttackerVehicleSlot
            ? "Battery " + (slot + 1)
            : slot switch
            {
                SiegeWorksRules.LeftTowerSlot => "Left siege tower",
                SiegeWorksRules.RightTowerSlot => "Right siege tower",
                _ => "Battering ram",
            };

        /// <summary>
        /// Every slot other than RamSlot is treated as a tower slot.
        /// </summary>
        internal static SiegeEngineKind SiegeVehicleKind(int slot) =>
            slot == SiegeWorksRules.RamSlot ? SiegeEngineKind.BatteringRam : SiegeEngineKind.SiegeTower;

        internal static UiIcon SiegeEngineIcon(SiegeEngineKind kind) => kind switch
        {
            SiegeEngineKind.Ballista => UiIcon.Ballista,
            SiegeEngineKind.Catapult => UiIcon.Catapult,
            SiegeEngineKind.Trebuchet => UiIcon.Trebuchet,
            SiegeEngineKind.SiegeTower => UiIcon.SiegeTower,
            SiegeEngineKind.BatteringRam => UiIcon.BatteringRam,
            _ => UiIcon.Plus,
        };

        /// <summary>
        /// Builds the pre-assault briefing. A null siege or null Works gets the fixed text for the
        /// old-style siege. Otherwise it counts breached walls (health at or below 0) and working
        /// towers.
        /// </summary>
        internal string SiegeAssaultPreparationHint(SiegeState siege)
        {
            var works = siege?.Works;
            if (works == null)
            {
                return "Fight the real defenders in a walled courtyard. This old-style siege keeps two open breaches and its ram. Get troops next to the ram to break the gate; defenders close by stop it.";
            }
            var breaches = (works.LeftWallHealth <= 0 ? 1 : 0) + (works.RightWallHealth <= 0 ? 1 : 0);
            var ram = SiegeEngineAt(works.Attackers, SiegeWorksRules.RamSlot);
            var towers = 0;
            for (var slot = SiegeWorksRules.LeftTowerSlot; slot <= SiegeWorksRules.RightTowerSlot; slot++)
            {
                var tower = SiegeEngineAt(works.Attackers, slot);
                // A tower counts only if it is operational and the wall in front of it still
                // stands. A tower facing a breached wall adds nothing, since the breach already
                // opens that side.
                if (tower != null && tower.IsOperational && (slot == SiegeWorksRules.LeftTowerSlot ? works.LeftWallHealth > 0 : works.RightWallHealth > 0))
                {
                    towers++;
                }
            }
            // The singular/plural wording is chosen from the counts. For example, one breach reads
            // "1 wall section is breached" and zero towers reads "0 surviving towers provide".
            return "Fight the real defenders in a walled courtyard. " + breaches + " wall section" + (breaches == 1 ? " is" : "s are") +
                " breached. " + towers + " surviving tower" + (towers == 1 ? " provides" : "s provide") +
                " stationary ramp access over intact walls. " +
                (ram != null && ram.IsOperational ? "Your ram is waiting at the central gate. Get troops next to it; defenders close by stop it."
                 : "No working ram. Troops can batter the gate by hand, five times slower than a sound ram.") +
                " The assault uses whatever engines survived and the wall damage done so far.";
        }
    }
}
