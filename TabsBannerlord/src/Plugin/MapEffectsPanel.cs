/*
 * Draws village raid, siege and hideout effects on the campaign map, keeping its caches and clocks
 * on the host CampaignUi. The forwarding properties are read-only, so writes go through Ui. Each
 * UpdateMapEffects call gathers the on-screen items and folds their visible state into a hash
 * signature. It then redraws the map view's effect set (BeginEffects, Show calls, EndEffects) only
 * when that signature changes or the effect clock has moved at least 1/30. SiegeVisualFor reuses
 * one SiegeVisual per siege id, and SiegeCampDisplay moves a besieging party's marker to its camp
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.MapPresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Map siege / village / hideout visuals. The panel reads and writes the
    // host CampaignUi's map view and effect state.
    internal sealed class MapEffectsPanel
    {
        private readonly CampaignUi Ui;

        internal MapEffectsPanel(CampaignUi host)
        {
            Ui = host;
        }

        private Campaign C => Ui.C;

        /// <summary>
        /// Read-only views of host state; assignments must target Ui directly.
        /// </summary>
        private float _effectBuiltClock => Ui._effectBuiltClock;
        private float _effectClock => Ui._effectClock;
        private Dictionary<string, LocationDef> _effectLocations => Ui._effectLocations;
        private int _effectSignature => Ui._effectSignature;
        private WorldDef _effectWorld => Ui._effectWorld;
        private CampaignMapView _mapView => Ui._mapView;
        private Dictionary<string, SiegeVisual> _siegeVisuals => Ui._siegeVisuals;
        private float _zoom => Ui._zoom;

        /// <summary>
        /// The id lookup is rebuilt whenever the campaign's world instance changes. Locations with
        /// empty ids are skipped, a later duplicate id overwrites an earlier one, and a null or
        /// unknown id gives null.
        /// </summary>
        internal LocationDef MapLocation(string id)
        {
            if (!ReferenceEquals(_effectWorld, C.World) || _effectLocations == null)
            {
                Ui._effectWorld = C.World;
                Ui._effectLocations = new Dictionary<string, LocationDef>(StringComparer.Ordinal);
                foreach (var location in C.World.Locations)
                    if (!string.IsNullOrEmpty(location.Id))
                        _effectLocations[location.Id] = location;
            }

            return id != null && _effectLocations.TryGetValue(id, out var found)
                ? found
                : null;
        }

        /// <summary>
        /// The screen margin grows with zoom (zoom 1 gives 86 pixels), so effects just off the edge
        /// are still drawn.
        /// </summary>
        internal bool EffectInView(Vec2 point)
        {
            var p = _mapView.Project(point, 0.12f);
            var margin = 6f * _zoom + 80f;

            return p.x > -margin
                && p.y > -margin
                && p.x < Ui._mapRect.width + margin
                && p.y < Ui._mapRect.height + margin;
        }

        /// <summary>
        /// Unchecked so the hash wraps on overflow instead of throwing in a checked build.
        /// </summary>
        internal static int Mix(int hash, int value)
        {
            unchecked
            {
                return hash * 31 + value;
            }
        }

        internal void UpdateMapEffects()
        {
            if (_mapView == null || C == null)
                return;

            // The effect clock runs only while campaign time flows and no modal takes input. Each
            // frame adds at most 0.1 seconds, so a hitch cannot make it jump, and Rapid speed runs
            // it 1.6 times faster.
            if (C.IsTimeFlowing && !Ui.IsModalOpenForInput())
            {
                // Engines and wall crews keep working while the village burns around them.
                Ui._effectClock += Mathf.Min(0.1f, Time.unscaledDeltaTime)
                    * (C.State.Clock.Speed == TimeSpeed.Rapid ? 1.6f : 1f);
            }

            var signature = 17;
            var villages = new List<KeyValuePair<Settlement, bool>>();

            foreach (var settlement in C.State.Settlements)
            {
                if (settlement.Type != SettlementType.Village || !EffectInView(settlement.Position))
                    continue;

                // Negative damage counts as 0; a village is shown if it is damaged or currently
                // being raided.
                var damage = Math.Max(0, settlement.VillageRecovery?.Damage ?? 0);
                var raided = C.IsVillageBeingRaided(settlement);

                if (damage <= 0 && !raided)
                    continue;

                villages.Add(new KeyValuePair<Settlement, bool>(settlement, raided));
                signature = Mix(
                    Mix(Mix(signature, settlement.Id.GetHashCode()), damage),
                    raided ? 1 : 0);
            }

            var sieges = new List<SiegeVisual>();

            // A null siege list is treated as empty.
            foreach (var siege in C.State.Sieges ?? new List<SiegeState>())
            {
                if (siege.Stage == SiegeStage.Ended)
                    continue;

                var settlement = C.State.Settlements.Get(siege.SettlementId);
                var location = MapLocation(siege.SettlementId);

                if (settlement == null || location == null || !EffectInView(settlement.Position))
                    continue;

                var visual = SiegeVisualFor(siege, settlement, location);
                sieges.Add(visual);
                // Preparation is rounded to tenths, and build progress and wall damage to
                // twentieths, so small changes do not force a redraw. Example: Built 0.52 gives 10
                // and 0.54 gives 11.
                signature = Mix(Mix(Mix(signature, siege.Id.GetHashCode()), (int)siege.Stage), Mathf.RoundToInt(visual.Preparation * 10f));

                // Kind*8+Slot folds engine type and slot into one value.
                foreach (var engine in visual.Attackers.Concat(visual.Defenders))
                    signature = Mix(Mix(Mix(signature, (int)engine.Kind * 8 + engine.Slot), Mathf.RoundToInt(engine.Built * 20f)), engine.Destroyed ? 1 : 0);

                signature = Mix(
                    Mix(signature, Mathf.RoundToInt(visual.LeftDamage * 20f)),
                    Mathf.RoundToInt(visual.RightDamage * 20f));
            }

            var hideouts = new List<Settlement>();

            foreach (var hideout in C.State.Settlements)
            {
                if (hideout.Type != SettlementType.Hideout || !C.HideoutKnown(hideout) || !EffectInView(hideout.Position))
                    continue;

                hideouts.Add(hideout);
                // Active and inactive hideouts hash differently (2 and 3), so a state change
                // triggers a redraw.
                signature = Mix(Mix(signature, hideout.Id.GetHashCode()), hideout.HideoutActive ? 2 : 3);
            }

            // While paused only rebuild when the marker set changes.
            if (signature == _effectSignature && Mathf.Abs(_effectClock - _effectBuiltClock) < 1f / 30f)
                return;

            // The signature and build clock are recorded before drawing, so the next frame
            // compares against this set.
            Ui._effectSignature = signature;
            Ui._effectBuiltClock = _effectClock;
            // Every shown effect is issued between BeginEffects and EndEffects.
            _mapView.BeginEffects();

            foreach (var village in villages)
                _mapView.ShowRaid(
                    MapLocation(village.Key.Id),
                    _effectClock,
                    village.Value,
                    Mathf.Clamp01((village.Key.VillageRecovery?.Damage ?? 0) / 100f));

            // Raid intensity is damage/100 clamped to 0..1, e.g. damage 40 gives 0.4.
            foreach (var visual in sieges)
                _mapView.ShowSiege(visual, _effectClock);

            foreach (var hideout in hideouts)
                _mapView.ShowHideout(MapLocation(hideout.Id), _effectClock, hideout.HideoutActive);

            _mapView.EndEffects();
        }

        internal SiegeVisual SiegeVisualFor(SiegeState siege, Settlement settlement, LocationDef location)
        {
            // One SiegeVisual per siege id is kept and refreshed in place.
            if (!_siegeVisuals.TryGetValue(siege.Id, out var visual))
                _siegeVisuals[siege.Id] = visual = new SiegeVisual();

            // Past 64 entries the cache is emptied except for the current siege; other sieges get
            // fresh visuals on their next lookup.
            if (_siegeVisuals.Count > 64)
            {
                _siegeVisuals.Clear();
                _siegeVisuals[siege.Id] = visual;
            }

            visual.Location = location;
            visual.Stage = siege.Stage;
            // Preparation is measured against 360 minutes, e.g. 180 minutes gives 0.5.
            visual.Preparation = Mathf.Clamp01((float)(siege.PreparationMinutes / 360d));
            var besieger = C.State.Parties.Get(siege.BesiegerPartyId);
            var clan = besieger == null
                ? null
                : C.State.Clans.Get(besieger.ClanId);

            // Gray is used when the besieging party or its clan cannot be found.
            visual.Banner = clan == null
                ? UnityEngine.Color.gray
                : Ui.CachedHex(clan.Color);

            visual.Attackers.Clear();
            visual.Defenders.Clear();
            var works = siege.Works;

            if (works != null)
            {
                foreach (var engine in works.Attackers)
                    visual.Attackers.Add(EngineVisual(engine));

                foreach (var engine in works.Defenders)
                    visual.Defenders.Add(EngineVisual(engine));

                // Damage per wall is 1 minus health over the maximum for this wall level, e.g. 750
                // of 1000 gives 0.25.
                var maximumWall = SiegeWorksRules.WallMaxHealthFor(settlement.WallLevel);
                visual.LeftDamage = Mathf.Clamp01((float)(1d - works.LeftWallHealth / maximumWall));
                visual.RightDamage = Mathf.Clamp01((float)(1d - works.RightWallHealth / maximumWall));
            }
            else
            {
                visual.LeftDamage = visual.RightDamage = 0f;
            }

            return visual;
        }

        /// <summary>
        /// A null engine gives the default struct. A kind with no build time counts as fully built,
        /// and an engine is destroyed only once built with health at or below 0.
        /// </summary>
        internal static SiegeEngineVisual EngineVisual(SiegeEngineState engine)
        {
            if (engine == null)
                return default;

            var total = SiegeWorksRules.BuildMinutes(engine.Kind);

            return new SiegeEngineVisual
            {
                Kind = engine.Kind,
                Slot = engine.Slot,
                Built = total <= 0d
                    ? 1f
                    : Mathf.Clamp01((float)(engine.BuildProgress / total)),
                Destroyed = engine.IsBuilt && engine.Health <= 0d,
            };
        }

        /// <summary>Where to draw a battering party while it sits in its own camp.</summary>
        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp)
        {
            // camp keeps the given point whenever the result is false.
            camp = shown;

            if (_mapView == null || C.State.Sieges == null)
                return false;

            foreach (var s in C.State.Sieges)
            {
                if (s.BesiegerPartyId != p.Id || s.Stage == SiegeStage.Ended)
                    continue;

                var target = C.State.Settlements.Get(s.SettlementId);
                var location = MapLocation(s.SettlementId);

                // Only the first ongoing siege led by this party decides; the party must sit
                // within 0.01 of the target settlement to be drawn at its camp.
                if (target == null || location == null || Vec2.Distance(shown, target.Position) > 0.01)
                    return false;

                camp = _mapView.SiegeCampPoint(location);
                return true;
            }
            return false;
        }
    }
}
