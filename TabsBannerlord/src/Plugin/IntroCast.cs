/*
 * Builds the rigged bodies that fill an intro scene's roles. The constructor precomputes two unit
 * id lists, attackers from the hero's culture and defenders from an opposing one, by filtering the
 * content database and keeping only ids whose blueprint has a human rig. Make dispatches each role
 * and index to a builder, catches any exception into Log and returns null on failure. The three
 * hero roles are built from the hero's own appearance, the two ragged variants reclothed and
 * faded. Every other role comes from a unit blueprint, and each built body passes through Finish
 * for scaling and off-screen skinning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Intro;
using UnityEngine;

namespace TabsBannerlord.Plugin {

    /// Turns the intro's placeholder slots into rigged bodies built from TABS units.
    internal sealed class IntroCast {
        private readonly Campaign _campaign;
        private readonly Hero _hero;
        private readonly ContentDatabase _content;
        private readonly List<string> _attackers;
        private readonly List<string> _defenders;

        /// Problems met while building the cast.
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// The two lists are fixed here, so content added to the database later does not reach
        /// them.
        /// </summary>
        public IntroCast(Campaign campaign, Hero hero, ContentDatabase content) {
            _campaign = campaign; _hero = hero; _content = content;
            // A null hero, or one without a culture, is treated as medieval.
            var own = hero?.CultureId ?? "medieval";
            _attackers = Troops(own, "medieval.squire", "medieval.archer", "medieval.knight", "medieval.peasant");
            // The other side is viking unless the hero is viking, so a "tribal" hero faces vikings
            // and a viking hero faces medieval troops.
            var other = own == "viking" ? "medieval" : "viking";
            _defenders = other == "viking"
                ? Troops(other, "viking.headbutter", "viking.icearcher", "viking.brawler", "viking.berserker")
                : Troops(other, "medieval.squire", "medieval.archer", "medieval.knight");
        }

        /// Troops for this side: the culture's roster units that have a rigged TABS rig,
        /// lowest tier first, so five attackers read as a mixed company rather than five
        /// of one man.
        private List<string> Troops(string culture, params string[] fallback) {
            // Keeps only foot units of tier 1 to 4 that take one slot and have a workload of at
            // most 2.0; ordering by tier, then id, makes the list order stable between runs.
            var found = _content.Units.Where(u => u.Culture == culture && u.Tier >= 1 && u.Tier <= 4 && !u.Mounted && u.Slots == 1 && u.Workload <= 2.0)
                .OrderBy(u => u.Tier).ThenBy(u => u.Id).Select(u => u.Id).ToList();
            // The rig check runs after ordering, so survivors keep their tier order.
            found = found.Where(Humanoid).ToList();
            // The fixed ids are used only when no roster unit survives, and they too must pass the
            // rig check.
            return found.Count > 0 ? found : fallback.Where(Humanoid).ToList();
        }

        /// A unit with a human rig, or whose base carries no Unit component.
        private bool Humanoid(string unitId) {
            var bp = Blueprint(unitId);
            // Ids with no definition, no blueprint or no unit base are left out.
            if (bp == null || bp.UnitBase == null) return false;
            var unit = bp.UnitBase.GetComponent<Landfall.TABS.Unit>();
            // A base without a Unit component is accepted, as the summary says.
            return unit == null || unit.RigType == Stitcher.TransformCatalog.RigType.Human;
        }

        private global::Landfall.TABS.UnitBlueprint Blueprint(string unitId) {
            // A missing definition gives null, which every caller treats as "no unit".
            var def = _content.Units.Get(unitId ?? "");
            return def == null ? null : TabsAdapter.Blueprint(def.TabsUnitId);
        }

        public IntroBody Make(IntroRole role, int index, Transform parent, GameObject stageRoot) {
            // Any exception is logged with its role and index, and the slot stays empty.
            try {
                switch (role) {
                    case IntroRole.Hero: return HeroBody(parent, stageRoot);
                    case IntroRole.HeroRags: return Rags(parent, stageRoot, "Hero in rags");
                    case IntroRole.HeroYoung: return Rags(parent, stageRoot, "Hero at eighteen");
                    case IntroRole.Parent: return Unit(Pick(0, "medieval.peasant", "medieval.bard"), global::Landfall.TABS.Team.Red, parent, stageRoot, "Parent");
                    case IntroRole.Thug: return Unit(Pick(index, "viking.brawler", "tribal.clubber", "viking.headbutter", "medieval.squire"), global::Landfall.TABS.Team.Blue, parent, stageRoot, "Thug");
                    // Fallen bodies alternate sides by index, even on Blue, odd on Red, so both
                    // armies lie on the field.
                    case IntroRole.Fallen: return Unit(Pick(index, "medieval.knight", "viking.headbutter", "tribal.protector", "medieval.squire", "viking.berserker", "tribal.clubber"), index % 2 == 0 ? global::Landfall.TABS.Team.Blue : global::Landfall.TABS.Team.Red, parent, stageRoot, "Fallen");
                    // The index wraps, so with three attackers index 4 takes the second one; an
                    // empty list passes a null id to Unit.
                    case IntroRole.Attacker: return Unit(_attackers.Count == 0 ? null : _attackers[index % _attackers.Count], global::Landfall.TABS.Team.Red, parent, stageRoot, "Attacker");
                    case IntroRole.Defender: return Unit(_defenders.Count == 0 ? null : _defenders[index % _defenders.Count], global::Landfall.TABS.Team.Blue, parent, stageRoot, "Defender");
                }
            }
            catch (Exception ex) { Log.Add(role + " " + index + ": " + ex.Message); }
            // Reached by roles not listed above and by caught failures.
            return null;
        }

        /// One of these that has a rigged rig, chosen by index, or null if none has.
        private string Pick(int index, params string[] ids) {
            var found = ids.Where(Humanoid).ToList();
            // With all four thug ids humanoid, index 5 gives 5 % 4 = 1, the second id.
            return found.Count == 0 ? null : found[index % found.Count];
        }

        private IntroBody HeroBody(Transform parent, GameObject stageRoot) {
            // The body goes on the parent's layer, as do all other bodies here.
            return Finish(HeroBodyBuilder.Build(_campaign, _hero, parent, stageRoot, parent.gameObject.layer, "Intro hero"));
        }

        /// The hero from the skin up, minus the wear that calls them someone else, dressed
        /// in a peasant's clothes.
        private IntroBody Rags(Transform parent, GameObject stageRoot, string name) {
            // worn and wornData are parallel arrays of the hero's current items.
            var look = HeroEquipmentBlueprints.PreviewAppearance(_campaign, _hero, out GameObject[] worn, out global::Landfall.TABS.PropItemData[] wornData);
            var peasant = Blueprint("medieval.peasant");
            var items = new List<GameObject>();
            var datas = new List<global::Landfall.TABS.PropItemData>();
            for (int i = 0; i < worn.Length; i++) {
                var held = worn[i] == null ? null : worn[i].GetComponent<global::Landfall.TABS.CharacterItem>();
                // Only skin gear is kept; weapons and other gear are dropped.
                if (held == null || held.GearT != global::Landfall.TABS.UnitRig.GearType.Skins) continue;
                var itemName = worn[i].name.ToLowerInvariant();
                // Skins are matched by lowercase name, so any item whose name contains one of
                // these words is left off.
                if (itemName.Contains("helm") || itemName.Contains("crown") || itemName.Contains("armor") || itemName.Contains("armour") || itemName.Contains("hood")) continue;
                // wornData may be shorter than worn, so a null keeps items and datas the same
                // length.
                items.Add(worn[i]); datas.Add(i < wornData.Length ? wornData[i] : null);
            }
            if (peasant != null) {
                var props = peasant.m_props ?? new GameObject[0];
                var propData = peasant.m_propData ?? new global::Landfall.TABS.PropItemData[0];
                // Taken before the loop, so the peasant's own skins are skipped only when a hero
                // skin was kept.
                bool hadSkin = items.Count > 0;
                for (int i = 0; i < props.Length; i++) {
                    var part = props[i] == null ? null : props[i].GetComponent<global::Landfall.TABS.CharacterItem>();
                    if (part == null) continue;
                    if (hadSkin && part.GearT == global::Landfall.TABS.UnitRig.GearType.Skins) continue;
                    items.Add(props[i]); datas.Add(i < propData.Length ? propData[i] : null);
                }
            }
            // The ragged hero always stands on the Red team.
            var built = HeroBodyBuilder.Build(look, items.ToArray(), datas.ToArray(), global::Landfall.TABS.Team.Red,
                parent, stageRoot, parent.gameObject.layer, "Intro " + name);
            Fade(built.Model);
            return Finish(built);
        }

        /// Worn-down material: the same items with their colour taken back toward grey.
        private static void Fade(GameObject model) {
            // Passing true includes renderers on inactive children.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
                var shared = renderer.sharedMaterials;
                for (int m = 0; m < shared.Length; m++) {
                    var source = shared[m];
                    if (source == null || !source.HasProperty("_Color")) continue;
                    // A new material is changed instead of the shared asset, so other users of the
                    // source keep their colour; HideAndDontSave keeps the copy out of the
                    // hierarchy and scene saves.
                    var material = new Material(source) { name = source.name + " (rags)", hideFlags = HideFlags.HideAndDontSave };
                    Color c = material.color;
                    // Weighted grey level of the colour.
                    float v = 0.30f * c.r + 0.59f * c.g + 0.11f * c.b;
                    // Moves 80% of the way to a warm grey, then darkens; pure red (1,0,0) gives v
                    // 0.30 and ends near (0.374, 0.175, 0.139), and alpha is scaled by 0.85 as
                    // well.
                    material.color = Color.Lerp(c, new Color(v * 1.00f, v * 0.86f, v * 0.68f, c.a), 0.8f) * 0.85f;
                    shared[m] = material;
                }
                // sharedMaterials returns a copy of the array, so the edits apply only once it is
                // assigned back.
                renderer.sharedMaterials = shared;
            }
        }

        private IntroBody Unit(string unitId, global::Landfall.TABS.Team team, Transform parent, GameObject stageRoot, string name) {
            var bp = Blueprint(unitId);
            // A missing blueprint is logged with the requested id, null included.
            if (bp == null) { Log.Add(name + ": no TABS unit for '" + unitId + "'"); return null; }
            // The unit wears its blueprint's own props, unchanged.
            return Finish(HeroBodyBuilder.Build(bp, bp.m_props, bp.m_propData, team, parent, stageRoot, parent.gameObject.layer, "Intro " + name + " (" + unitId + ")"));
        }

        /// Keeps the skinned meshes updating off screen and applies the base scale to the
        /// model and its height.
        private static IntroBody Finish(HeroBodyBuilder.Built built) {
            // Bounds are recomputed every frame, so posed or moving bodies are not culled when
            // they leave their original bounds.
            foreach (var smr in built.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) smr.updateWhenOffscreen = true;
            built.Model.transform.localScale = Vector3.one * built.BaseScale;
            // Height is scaled to match the model, e.g. a height of 2 at base scale 0.9 reports
            // 1.8.
            return new IntroBody { Model = built.Model, Height = built.Height * built.BaseScale };
        }
    }
}
