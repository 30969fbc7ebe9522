/*
 * Replaces the arena's drawn spectators with real unit and hero bodies, spreading the work over
 * many frames so no single frame stalls. Create adds the component and Plan lists the bodies to
 * build. Update then steps a state machine through Build, Settle, Bake, Combine and Done, handling
 * one body or one sector per frame. Baked variants are kept on each Body per level of detail. Seat
 * turns the geometry's seats into placements, CombineSector groups them by material key into
 * inactive meshes, and Swap turns those meshes on and hides the matching drawn groups. Finish is
 * the only place that sets Done; it discards any leftover models and writes the build report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Intro;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    // The spectators of the arena: dressed figures sitting and standing on its terraces in place of the drawn ones.  Every body
    // comes from the game itself.  A handful of the town culture's low-tier foot units appear in both team colours.  On the throne
    // sit the lord of the clan that holds the town and his spouse, when they can be there.  Each body is dressed through
    // HeroBodyBuilder and posed with IntroPoser, in a few seated and standing poses at three levels of detail.  Its skinned meshes
    // are baked on the CPU into plain arrays.
    //
    // The bodies are dressed and baked one a frame in a workshop far below the map.  Then the seats are drawn, and the audience is
    // merged per sector into a few meshes.  The flat figures are hidden only once every merge is built, so no terrace is ever empty.
    internal sealed class ArenaCrowd : MonoBehaviour
    {
        // The terraces are merged in sixteen sectors round the arena's centre; one more holds the judges and the throne.
        private const int Sectors = 16;

        // Three quarters of the seats are taken, and which ones (and their poses and spacing) is a seeded draw per seat.
        private const float Occupancy = 0.75f;

        // Roughly one figure in five stands rather than sits, as does every one on a seat that cannot be sat on; no two standing
        // figures in a row are closer than ninety centimetres.
        private const float StandingShare = 0.18f;

        // How deep a terrace step is: a seated figure whose thighs reach further is scaled down to fit it.
        private const float StepDepth = 0.8f;

        // The same for the throne.
        private const float ThroneDepth = 0.74f;

        // How far below its seat a seated figure may hang, once scaled; the knees are bent further until it fits.
        private const float MaxDrop = 0.47f;

        // The most vertices the whole audience may cost: over it, coarser levels of detail are drawn, and then seats are thinned.
        private const int VertexBudget = 3_000_000;

        // How far a seated figure sits back from the edge of its step.
        private const float EdgeGap = 0.03f;

        /// <summary>
        /// Update walks these stages in order, one step per frame; Done stops all further work, and
        /// only Finish sets it.
        /// </summary>
        private enum Stage { Build, Settle, Bake, Combine, Done }

        /// <summary>
        /// One submesh of a baked variant, with compacted vertex arrays in the model root's space
        /// that Triangles indexes from zero. CombineSector merges parts whose Key is equal, so Key
        /// must change whenever the material or the property block does.
        /// </summary>
        private sealed class Part
        {
            public Material Material;
            public MaterialPropertyBlock Block;
            /// <summary>
            /// The material's instance id, then "/", then the renderer's instance id only when that
            /// renderer carries a non-empty property block; parts with no block share one key per
            /// material.
            /// </summary>
            public string Key;
            public Vector3[] Vertices, Normals;
            public Vector2[] Uvs;
            public Vector2[][] MoreUvs;   // UV sets past the first, where the mesh has them
            /// <summary>
            /// Null when the mesh has no per-vertex colours of the right count; Emit fills white
            /// for such parts when they are merged with coloured ones.
            /// </summary>
            public Color32[] Colors;
            public int[] Triangles;
        }

        /// <summary>
        /// One posed bake of a body at one level of detail. For a seated variant, Contact and Front
        /// give the root-space point that Placement sets on the seat's edge.
        /// </summary>
        private sealed class Variant
        {
            public bool Seated;
            public float Contact, Front;
            /// <summary>
            /// The uniform scale Placement applies; for seated variants it already includes any
            /// shrinking that fits the thighs to the step depth.
            /// </summary>
            public float Scale;
            public int Vertices;                           // fixed once built, so the budget scan adds no arrays up
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// Make is called once in the Build stage, and Built holds the dressed model only until the
        /// Bake stage has posed it and discarded it.
        /// </summary>
        private sealed class Body
        {
            public string Label;
            /// <summary>
            /// Receives the workshop's transform and the workshop object; the object's layer is
            /// passed on to the builder.
            /// </summary>
            public Func<Transform, GameObject, HeroBodyBuilder.Built> Make;
            public HeroBodyBuilder.Built Built;
            /// <summary>
            /// Seat() pairs this value with the Seed of the throne seats, so the lord's body goes
            /// to seed 0 and the lady's to seed 1.
            /// </summary>
            public int Throne = -1;                      // -1 for a spectator; 0 lord, 1 lady
            // one list per level of detail
            public readonly List<Variant>[] Seated = { new List<Variant>(), new List<Variant>(), new List<Variant>() };
            /// <summary>
            /// Index 0 holds the full model; 1 and 2 hold the renderers LevelOf picks for LOD 1 and
            /// LOD 3.
            /// </summary>
            public readonly List<Variant>[] Standing = { new List<Variant>(), new List<Variant>(), new List<Variant>() };
        }

        /// <summary>
        /// The renderers that are baked for one level of detail: skinned meshes and plain meshes,
        /// kept apart because each is skinned by a different path.
        /// </summary>
        private sealed class Level
        {
            public List<SkinnedMeshRenderer> Skins = new List<SkinnedMeshRenderer>();
            public List<MeshRenderer> Meshes = new List<MeshRenderer>();
        }

        /// <summary>
        /// The result of Fit, in the model root's local space and before any scaling. ok says the
        /// knees reach far enough forward. contact is the height the body rests on. front is the
        /// forwardmost z below that height. drop is how far the body hangs below contact. depth is
        /// the room the thighs need on the step.
        /// </summary>
        private struct SeatFit
        {
            public bool ok;
            public float contact;
            public float front;
            public float drop;
            public float depth;
        }

        private SiegeBattleGeometry _geometry;
        private Action<string> _log;
        private readonly List<Body> _bodies = new List<Body>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private readonly List<GameObject> _chunks = new List<GameObject>();
        /// <summary>
        /// Started and stopped around each Update, so the logged milliseconds count only this
        /// component's own work and not the frames in between.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _work = new System.Diagnostics.Stopwatch();
        private readonly List<string> _report = new List<string>();     // what each body was built from, written out when done

        private Stage _stage;
        private GameObject _workshop;
        /// <summary>
        /// _next is one cursor shared by three stages in turn: Build and Bake step it over bodies,
        /// and Combine steps it over sectors 0 to 16. Each stage starts it again at zero.
        /// </summary>
        private int _next, _settle, _frames;

        // For each placement: the seat, what stands on it, the yaw it turns to, how far it is scaled, and the sector it belongs to.
        private List<(ArenaSeat Seat, Variant V, float Yaw, float Scale, int Sector)> _placed;

        /// <summary>
        /// Skin adds to _skippedParts each time it passes over a renderer, and Skin runs many times
        /// per body, so a single unreadable piece is counted once per bake.
        /// </summary>
        private int _skippedParts, _turnedParts;    // reported when the audience is done

        /// <summary>
        /// With no town the culture falls back to "medieval", and Plan then finds no clan, so the
        /// throne falls to townsfolk.
        /// </summary>
        public static ArenaCrowd Create(GameObject host, SiegeBattleGeometry geometry, Campaign campaign, Settlement town, ICollection<string> busyHeroes, Action<string> log)
        {
            var self = host.AddComponent<ArenaCrowd>();
            self.Plan(geometry, campaign.Content, town?.CultureId ?? "medieval", campaign, town, busyHeroes, log);
            return self;
        }

        // An arena with no campaign behind it (the sandbox): the culture's townsfolk fill the terraces and the throne.
        public static ArenaCrowd Create(GameObject host, SiegeBattleGeometry geometry, ContentDatabase content, string culture, Action<string> log)
        {
            var self = host.AddComponent<ArenaCrowd>();
            // Campaign, town and busy heroes are null. Plan never touches them, because a null
            // town leaves the clan null, and a null hero is judged absent before busyHeroes is
            // read.
            self.Plan(geometry, content, culture, null, null, null, log);
            return self;
        }

        /// <summary>
        /// Only lists the bodies and prepares the workshop; nothing is dressed until Update runs.
        /// Spectators come first and throne bodies last, which is the order Build and Bake follow.
        /// </summary>
        private void Plan(SiegeBattleGeometry geometry, ContentDatabase content, string culture, Campaign campaign, Settlement town, ICollection<string> busyHeroes, Action<string> log)
        {
            _geometry = geometry;
            _log = log;
            var townsfolk = Townsfolk(content, culture);
            // Each townsfolk unit gives two bodies, red then blue; with five units that makes ten
            // spectator bodies.
            foreach (var unit in townsfolk)
                foreach (var team in new[] { Landfall.TABS.Team.Red, Landfall.TABS.Team.Blue })
                {
                    // Townsfolk keeps only units that Humanoid accepted, and that requires a
                    // blueprint, so bp is not null here.
                    var bp = Blueprint(content, unit);
                    // A foreach variable is fresh on each pass, so each closure keeps its own unit
                    // and team.
                    _bodies.Add(new Body { Label = unit + (team == Landfall.TABS.Team.Red ? "" : " (blue)"), Make = (p, r) => HeroBodyBuilder.Build(bp, bp.m_props, bp.m_propData, team, p, r, r.layer, "Spectator " + unit) });
                }

            // The lord of the clan that holds this town and his spouse sit the throne in their own clothes when they are alive,
            // not the player and not busy elsewhere; otherwise one of the townsfolk takes the chair, which is never left empty.
            var clan = town == null ? null : campaign.State.Clans.Get(town.OwnerClanId);
            var lord = clan == null ? null : campaign.State.Heroes.Get(clan.LeaderHeroId);
            var lady = lord == null ? null : campaign.State.Heroes.Get(lord.SpouseId);
            var candidates = new[] { lord, lady };
            for (int which = 0; which < 2; which++)
            {
                var hero = candidates[which];
                // The || stops at the first true test, so a null hero never reaches busyHeroes,
                // which is null in the sandbox.
                bool absent = hero == null || hero.State != HeroState.Active || hero.IsPlayer || busyHeroes.Contains(hero.Id);
                if (!absent)
                    _bodies.Add(new Body { Label = hero.Name, Throne = which, Make = (p, r) => HeroBodyBuilder.Build(campaign, hero, p, r, r.layer, "Throne " + hero.Name) });
                else if (townsfolk.Count > 0)
                {
                    // With five townsfolk the lord's chair takes index 4, the last and highest
                    // tier, and the lady's takes index (4 + 1) % 5 = 0; with one unit both take
                    // index 0.
                    var bp = Blueprint(content, townsfolk[(townsfolk.Count - 1 + which) % townsfolk.Count]);
                    // A townsperson on the throne is always dressed in red.
                    _bodies.Add(new Body { Label = "throne " + which, Throne = which, Make = (p, r) => HeroBodyBuilder.Build(bp, bp.m_props, bp.m_propData, Landfall.TABS.Team.Red, p, r, r.layer, "Throne") });
                }
            }
            // With no spectator bodies the terraces cannot be filled, so this stops before a
            // workshop exists. Any hero bodies already listed are never built.
            if (townsfolk.Count == 0) { Finish("no townsfolk could be dressed; the drawn crowd is kept"); return; }
            _workshop = new GameObject("Arena crowd workshop") { hideFlags = HideFlags.HideAndDontSave };
            _workshop.transform.position = new Vector3(0f, -4000f, 0f);
            // The workshop's layer is what Make passes on, so the dressed models share the arena
            // geometry's layer.
            _workshop.layer = geometry.Root.layer;
        }

        // A handful of the culture's tier one to three foot units that take one slot, spread across the tiers; a few stock ones
        // when the culture has too few.
        private static List<string> Townsfolk(ContentDatabase content, string culture)
        {
            var list = content.Units
                .Where(u => u.Culture == culture && u.Tier >= 1 && u.Tier <= 3 && !u.Mounted && u.Slots == 1 && u.Workload <= 2d)
                .OrderBy(u => u.Tier)
                .ThenBy(u => u.Id, StringComparer.Ordinal)
                .Select(u => u.Id)
                .Where(id => Humanoid(content, id))
                .ToList();
            // Stock units are added only when fewer than two remain, and only those that are not
            // already listed and that pass Humanoid, so the list can still end up short or empty.
            if (list.Count < 2)
                list.AddRange(new[] { "medieval.peasant", "medieval.bard", "medieval.squire", "medieval.archer" }.Where(id => !list.Contains(id) && Humanoid(content, id)));
            if (list.Count <= 5) return list;
            // Spreads five picks over the sorted list at indices i * (n - 1) / 4. With nine units
            // that gives 0, 2, 4, 6, 8; with six it gives 0, 1, 2, 3, 5.
            return Enumerable.Range(0, 5).Select(i => list[i * (list.Count - 1) / 4]).Distinct().ToList();
        }

        private static Landfall.TABS.UnitBlueprint Blueprint(ContentDatabase content, string unitId)
        {
            // A null id is looked up as an empty string; an unknown unit yields no blueprint.
            UnitDef def = content.Units.Get(unitId ?? "");
            return def != null ? TabsAdapter.Blueprint(def.TabsUnitId) : null;
        }

        private static bool Humanoid(ContentDatabase content, string unitId)
        {
            var bp = Blueprint(content, unitId);
            if (bp == null || bp.UnitBase == null) return false;
            var unit = bp.UnitBase.GetComponent<Landfall.TABS.Unit>();
            // A unit base with no Unit component counts as humanoid; one that has it must use the
            // human rig.
            return unit == null || unit.RigType == Stitcher.TransformCatalog.RigType.Human;
        }

        // One body is dressed a frame and the models are left three frames to settle.  Then one body is posed and baked a frame,
        // and one sector is merged a frame; the flat figures are hidden only once every merge is built.
        private void Update()
        {
            if (_stage == Stage.Done) return;
            // Counts only the frames spent before Done, for the closing log line.
            _frames++;
            _work.Start();
            try
            {
                switch (_stage)
                {
                    case Stage.Build:
                        if (_next < _bodies.Count)
                        {
                            var body = _bodies[_next++];
                            // A body whose Make throws keeps a null Built, so the Bake stage
                            // passes over it and it gets no variants.
                            try { body.Built = body.Make(_workshop.transform, _workshop); }
                            catch (Exception e) { _log("[arena] crowd: " + body.Label + " could not be dressed: " + e.Message); }
                        }
                        // Moves on in the same frame that the last body is dressed.
                        if (_next >= _bodies.Count) { _stage = Stage.Settle; _settle = 0; }
                        break;
                    case Stage.Settle:
                        // The third Settle frame switches to Bake.
                        if (++_settle >= 3) { _stage = Stage.Bake; _next = 0; }
                        break;
                    case Stage.Bake:
                        if (_next < _bodies.Count)
                        {
                            var body = _bodies[_next++];
                            if (body.Built != null)
                            {
                                try { BakeBody(body); }
                                catch (Exception e) { _log("[arena] crowd: " + body.Label + " could not be posed: " + e.Message); }
                                // The model is discarded whether or not the bake threw, so at most
                                // one dressed model per body outlives its bake frame.
                                HeroBodyBuilder.Discard(body.Built.Model);
                                body.Built = null;
                            }
                        }
                        if (_next >= _bodies.Count)
                        {
                            if (_workshop != null) { UnityEngine.Object.Destroy(_workshop); _workshop = null; }
                            // Only spectator bodies count here. Throne bodies alone cannot fill
                            // the terraces, so they do not keep the audience going.
                            if (!_bodies.Any(b => b.Throne < 0 && (b.Seated[0].Count > 0 || b.Standing[0].Count > 0)))
                            {
                                // Every body failed to be dressed and posed: the flat figures stand.
                                Finish("no spectator could be posed; the drawn crowd is kept");
                                return;
                            }
                            Seat();
                            _stage = Stage.Combine;
                            _next = 0;
                        }
                        break;
                    case Stage.Combine:
                        // Sectors 0 to 15 are the terraces and 16 holds the judges and the throne,
                        // which makes seventeen Combine frames. Swap runs in the same frame as the
                        // last merge.
                        if (_next <= Sectors) { CombineSector(_next++); }
                        if (_next > Sectors) { Swap(); }
                        break;
                }
            }
            catch (Exception e)
            {
                // A bake or a combine that throws must not leave half an audience: the flat figures still stand.
                Clear();
                // Clear removes any merged meshes built so far. Swap has not run, so the flat
                // figures were never hidden.
                Finish("failed (" + e.Message + "); the drawn crowd is kept");
            }
            finally { _work.Stop(); }
        }

        private static BodyPose Pose(LimbPose armL, LimbPose armR, LimbPose leg, Vector3 head)
        {
            // Both legs always take the same pose.
            return new BodyPose { ArmL = armL, ArmR = armR, LegL = leg, LegR = leg, Head = head };
        }

        private static LimbPose Lp(float pitch, float outward, float bend)
        {
            // The fourth limb value is always zero in these poses.
            return new LimbPose(pitch, outward, bend, 0f);
        }

        /// <summary>
        /// Five seated poses. They share one leg pose and differ only in arms and head. BakeBody
        /// tests the seat fit with the first pose only, but it still checks each pose on its own
        /// when keeping it.
        /// </summary>
        private static IEnumerable<BodyPose> SeatedPoses(float bend)
        {
            var leg = Lp(-90f, 5f, bend);
            var rest = Lp(-30f, 8f, 20f);
            yield return Pose(rest, rest, leg, new Vector3(10f, 0f, 0f));
            yield return Pose(rest, rest, leg, new Vector3(8f, -22f, 0f));
            yield return Pose(rest, rest, leg, new Vector3(8f, 22f, 0f));
            yield return Pose(Lp(-48f, 6f, 60f), Lp(-48f, 6f, 60f), leg, new Vector3(16f, 0f, 0f));
            yield return Pose(rest, Lp(-165f, 18f, 15f), leg, new Vector3(-6f, 0f, 0f));
        }

        /// <summary>
        /// Three standing poses with straight legs, used for every body whether or not it can sit.
        /// </summary>
        private static IEnumerable<BodyPose> StandingPoses()
        {
            yield return Pose(Lp(-150f, 35f, 25f), Lp(-165f, 18f, 15f), Lp(0f, 7f, 0f), new Vector3(-15f, 0f, 0f));
            yield return Pose(Lp(-165f, 20f, 15f), Lp(-150f, 35f, 25f), Lp(0f, 7f, 0f), new Vector3(-12f, 8f, 0f));
            yield return Pose(Lp(2f, 7f, 10f), Lp(-2f, 7f, 10f), Lp(0f, 3f, 0f), new Vector3(12f, 0f, 0f));
        }

        // The renderers drawn at one level of detail: those outside any LOD group, and in each group the finest shown level
        // no finer than the one asked for.
        private static Level LevelOf(GameObject model, int level)
        {
            var grouped = new HashSet<Renderer>();
            var chosen = new HashSet<Renderer>();
            foreach (var group in model.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                foreach (var lod in lods)
                    foreach (var r in lod.renderers)
                        if (r != null) grouped.Add(r);
                int pick = Math.Min(level, lods.Length - 1);
                while (pick > 0 && !lods[pick].renderers.Any(Shown)) pick--;
                if (pick >= 0)
                    foreach (var r in lods[pick].renderers)
                        if (Shown(r)) chosen.Add(r);
            }
            var result = new Level();
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!Shown(r)) continue;
                // A renderer that belongs to some LOD group but was not chosen is left out;
                // renderers outside all groups are always kept.
                if (grouped.Contains(r) && !chosen.Contains(r)) continue;
                // Only skinned meshes with a mesh and mesh renderers whose filter has a mesh are
                // kept; every other kind of renderer is dropped.
                if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null) result.Skins.Add(skin);
                else if (r is MeshRenderer mesh && mesh.GetComponent<MeshFilter>()?.sharedMesh != null) result.Meshes.Add(mesh);
            }
            return result;
        }

        private static bool Shown(Renderer r)
        {
            return r != null && r.enabled && r.gameObject.activeInHierarchy;
        }

        private void Describe(Body body, GameObject model, Level level)
        {
            // Counts the disabled or inactive pieces for the report, not counting particle
            // renderers.
            int hidden = model.GetComponentsInChildren<Renderer>(true).Count(r => r.GetType().Name != "ParticleSystemRenderer" && !Shown(r));
            _report.Add(body.Label + (hidden > 0 ? " (" + hidden + " hidden pieces left out)" : ""));
            foreach (var renderer in level.Skins.Cast<Renderer>().Concat(level.Meshes.Cast<Renderer>()))
            {
                var skin = renderer as SkinnedMeshRenderer;
                var mesh = skin != null ? skin.sharedMesh : renderer.GetComponent<MeshFilter>().sharedMesh;
                var uv = new List<Vector2>();
                // Lists which of UV sets 0 to 3 hold data. An unreadable mesh cannot be queried,
                // so it lists none.
                int[] sets = mesh.isReadable
                    ? Enumerable.Range(0, 4).Where(set => { uv.Clear(); mesh.GetUVs(set, uv); return uv.Count > 0; }).ToArray()
                    : new int[0];
                var scale = renderer.transform.lossyScale;
                _report.Add("   " + (skin != null ? "skin " : "mesh ") + HeroFigureDump.PathOf(renderer.transform, model.transform)
                    + ": '" + mesh.name + "' " + mesh.vertexCount + " vertices"
                    + (mesh.isReadable ? "" : ", unreadable")
                    + ", uv " + string.Join(",", sets.Select(s => s.ToString()).ToArray())
                    + (mesh.isReadable && mesh.colors32.Length != 0 ? ", colours" : "")
                    + (scale.x * scale.y * scale.z < 0f ? ", mirrored" : "")
                    + ", materials " + string.Join(", ", renderer.sharedMaterials.Select(m => m == null ? "-" : m.name + " (" + (m.shader == null ? "?" : m.shader.name) + ")").ToArray()));
            }
        }

        // Poses one body seated (when its legs bend far enough for it to sit within the seat's depth and drop) and standing,
        // at three levels of detail, and keeps the baked variants.
        private void BakeBody(Body body)
        {
            var model = body.Built.Model;
            var root = model.transform;
            var poser = new IntroPoser(model);
            // Throwing here is caught in Update and logged, and the body is left with no variants.
            if (poser.Legs < 2) throw new InvalidOperationException("no legs to sit on");
            float height = body.Built.Height;
            // Rescales the figure to a height between 1.75 and 2.15. For example, Height 0.9 with
            // BaseScale 2 gives 1.8, which is inside the range, so scale = 1.8 / 0.9 = 2. The 0.2
            // floor keeps a tiny height from dividing to a huge value.
            float scale = Mathf.Clamp(height * body.Built.BaseScale, 1.75f, 2.15f) / Mathf.Max(0.2f, height);
            var full = LevelOf(model, 0);
            Describe(body, model, full);
            // The gap is measured on the full level, before any pose is applied, and the same gap
            // is used for every level of detail.
            float gap = ThighGap(root, poser, full, height);
            float depth = body.Throne >= 0 ? ThroneDepth : StepDepth;
            float bend = 90f;
            bool canSit = true;
            // Tries bend values 90, 80 and so on down to 40, keeping the first whose scaled drop
            // is at most MaxDrop. For example, drop 0.3, scale 2 and fit depth 0.5 give 0.8 / 1.0
            // = 0.8, then 0.3 × 2 × 0.8 = 0.48, which is over 0.47, so the next bend is tried.
            for (; bend >= 40f; bend -= 10f)
            {
                poser.Apply(SeatedPoses(bend).First());
                var fit = Fit(Skin(root, full), root, poser, gap);
                if (!fit.ok) { canSit = false; break; }
                if (fit.drop * scale * Mathf.Min(1f, depth / Mathf.Max(0.01f, fit.depth * scale)) <= MaxDrop) break;
            }
            // Running through every value leaves bend at 30, which marks the body as unable to
            // sit.
            if (bend < 40f) canSit = false;
            for (int level = 0; level < 3; level++)
            {
                // Level 1 takes LOD 1, and level 2 asks for LOD 3, which LevelOf clamps to the
                // group's last LOD.
                var parts = level == 0 ? full : LevelOf(model, level == 1 ? 1 : 3);
                if (canSit)
                    foreach (var pose in SeatedPoses(bend))
                    {
                        poser.Apply(pose);
                        var v = Skin(root, parts);
                        var fit = Fit(v, root, poser, gap);
                        // A pose whose arms or head break the fit is dropped by itself; the other
                        // poses are still kept.
                        if (!fit.ok) continue;
                        v.Seated = true;
                        v.Contact = fit.contact;
                        v.Front = fit.front;
                        // Shrinks the figure when its scaled thigh depth exceeds the step. For
                        // example, depth 0.8 over fit depth 0.5 × scale 2 gives 0.8, so the
                        // variant is drawn at 2 × 0.8 = 1.6.
                        v.Scale = scale * Mathf.Min(1f, depth / Mathf.Max(0.01f, fit.depth * scale));
                        body.Seated[level].Add(v);
                    }
                foreach (var pose in StandingPoses())
                {
                    poser.Apply(pose);
                    var v = Skin(root, parts);
                    // Standing variants keep the unshrunk scale.
                    v.Scale = scale;
                    body.Standing[level].Add(v);
                }
            }
            // Leaves the model standing before Update discards it.
            poser.Apply(BodyPose.Stand);
        }

        // How far below the hips the crotch of the main skin lies, standing.
        private float ThighGap(Transform root, IntroPoser poser, Level level, float height)
        {
            poser.Apply(BodyPose.Stand);
            float hips = (root.InverseTransformPoint(poser.Top(-1, true).position).y + root.InverseTransformPoint(poser.Top(1, true).position).y) * 0.5f;
            // The skin with the most bones is taken as the main body.
            var skin = level.Skins.OrderByDescending(s => s.bones?.Length ?? 0).FirstOrDefault();
            float lowest = float.NaN;
            if (skin != null)
            {
                var parts = Skin(root, new Level { Skins = { skin } }).Parts;
                // Looks only at vertices within 4% of the height from the centre line and between
                // 25% of the height below the hips and 5% above them.
                foreach (var vertex in parts.SelectMany(part => part.Vertices))
                    if (Mathf.Abs(vertex.x) < 0.04f * height && vertex.y < hips + 0.05f * height && vertex.y > hips - 0.25f * height)
                        if (float.IsNaN(lowest) || vertex.y < lowest)
                            lowest = vertex.y;
            }
            // For example, with height 1.8 the gap is held between 0.036 and 0.216, so hips at 1.0
            // and a lowest vertex at 0.9 give 0.1. When no vertex qualifies, 5% of the height is
            // used.
            if (!float.IsNaN(lowest)) return Mathf.Clamp(hips - lowest, 0.02f * height, 0.12f * height);
            return 0.05f * height;
        }

        private static SeatFit Fit(Variant v, Transform root, IntroPoser poser, float gap)
        {
            Vector3 Local(Transform t) => root.InverseTransformPoint(t.position);
            var hipL = Local(poser.Top(-1, true));
            var hipR = Local(poser.Top(1, true));
            var kneeL = Local(poser.Middle(-1, true));
            var kneeR = Local(poser.Middle(1, true));
            float hipY = (hipL.y + hipR.y) * 0.5f;
            float hipZ = (hipL.z + hipR.z) * 0.5f;
            float kneeZ = Mathf.Min(kneeL.z, kneeR.z);
            // The body rests at the hip joints' mean height minus the thigh gap measured standing.
            var fit = new SeatFit { contact = hipY - gap };
            float minZ = float.MaxValue;
            float minY = float.MaxValue;
            float minZBelow = float.MaxValue;
            foreach (var vertex in v.Parts.SelectMany(part => part.Vertices))
            {
                if (vertex.z < minZ) minZ = vertex.z;
                if (vertex.y < minY) minY = vertex.y;
                // The front is taken only from vertices more than 4 cm below the contact height,
                // so the torso above the seat does not count.
                if (vertex.y < fit.contact - 0.04f && vertex.z < minZBelow) minZBelow = vertex.z;
            }
            // If nothing hangs below the contact height, the knees' z stands in for the front.
            fit.front = minZBelow == float.MaxValue ? kneeZ : minZBelow;
            // The front must lie at least 45% of the way from hip z to knee z. For example, hip z
            // 0 and knee z 0.5 require front ≥ 0.225.
            fit.ok = fit.front >= hipZ + 0.45f * (kneeZ - hipZ);
            fit.drop = minY == float.MaxValue ? 0f : fit.contact - minY;
            // For example, front 0.4 and a rearmost vertex at z -0.2 need 0.4 - 0.03 + 0.2 = 0.57
            // of depth.
            fit.depth = fit.front - EdgeGap - minZ;
            return fit;
        }

        private Variant Skin(Transform root, Level level)
        {
            var v = new Variant();
            var toRoot = root.worldToLocalMatrix;
            foreach (var skin in level.Skins)
            {
                var mesh = skin.sharedMesh;
                // Tries CPU skinning first and falls back to Unity's bake; the second call
                // reassigns the same out arrays. If both fail the renderer adds nothing to the
                // variant.
                if (!SkinOnCpu(skin, toRoot, out var vertices, out var normals) && !SkinWithUnity(skin, root, out vertices, out normals))
                    _skippedParts++;
                else if (mesh.isReadable)
                    AddParts(v, skin, mesh, vertices, normals);
                else
                {
                    // An unreadable mesh gives no triangles; a baked copy carries the same submeshes and is readable.
                    // Being posed, the copy gives no unposed winding to compare against.
                    var readable = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                    try
                    {
                        // The copy is used only for triangles and UVs; the positions come from the
                        // skinning above.
                        skin.BakeMesh(readable);
                        AddParts(v, skin, readable, vertices, normals, false);
                    }
                    finally { UnityEngine.Object.Destroy(readable); }
                }
            }
            foreach (var renderer in level.Meshes)
            {
                var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                if (!mesh.isReadable) { _skippedParts++; continue; }
                // Maps the renderer's local space into the root's space, the same frame the
                // skinned parts use.
                var matrix = toRoot * renderer.transform.localToWorldMatrix;
                var source = mesh.vertices;
                var sourceNormals = mesh.normals;
                var vertices = new Vector3[source.Length];
                var normals = new Vector3[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    vertices[i] = matrix.MultiplyPoint3x4(source[i]);
                    // A vertex with no normal is given up.
                    normals[i] = i < sourceNormals.Length ? matrix.MultiplyVector(sourceNormals[i]).normalized : Vector3.up;
                }
                AddParts(v, renderer, mesh, vertices, normals);
            }
            return v;
        }

        /// <summary>
        /// Blends up to four bone matrices per vertex. It returns false unless the mesh is
        /// readable, every bone exists, bindposes match the bones one for one, and each vertex has
        /// its weights.
        /// </summary>
        private static bool SkinOnCpu(SkinnedMeshRenderer skin, Matrix4x4 toRoot, out Vector3[] vertices, out Vector3[] normals)
        {
            vertices = normals = null;
            var mesh = skin.sharedMesh;
            var bones = skin.bones;
            if (!mesh.isReadable || bones == null || bones.Length == 0 || bones.Any(b => b == null)) return false;
            var bindposes = mesh.bindposes;
            var weights = mesh.boneWeights;
            var source = mesh.vertices;
            if (bindposes == null || bindposes.Length != bones.Length || weights == null || weights.Length != source.Length || source.Length == 0) return false;
            var sourceNormals = mesh.normals;
            var matrices = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                matrices[i] = toRoot * bones[i].localToWorldMatrix * bindposes[i];
            vertices = new Vector3[source.Length];
            normals = new Vector3[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                var w = weights[i];
                var vertex = source[i];
                var normal = i < sourceNormals.Length ? sourceNormals[i] : Vector3.up;
                var position = matrices[w.boneIndex0].MultiplyPoint3x4(vertex) * w.weight0;
                var direction = matrices[w.boneIndex0].MultiplyVector(normal) * w.weight0;
                if (w.weight1 > 0f)
                {
                    position += matrices[w.boneIndex1].MultiplyPoint3x4(vertex) * w.weight1;
                    direction += matrices[w.boneIndex1].MultiplyVector(normal) * w.weight1;
                }
                if (w.weight2 > 0f)
                {
                    position += matrices[w.boneIndex2].MultiplyPoint3x4(vertex) * w.weight2;
                    direction += matrices[w.boneIndex2].MultiplyVector(normal) * w.weight2;
                }
                if (w.weight3 > 0f)
                {
                    position += matrices[w.boneIndex3].MultiplyPoint3x4(vertex) * w.weight3;
                    direction += matrices[w.boneIndex3].MultiplyVector(normal) * w.weight3;
                }
                float total = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                // Dividing by the weight total keeps the position an average even when the weights
                // do not sum to one; 0.5 and 0.3, for example, are divided by 0.8. Zero weights
                // fall back to bone 0 alone.
                vertices[i] = total > 1e-6f ? position / total : matrices[w.boneIndex0].MultiplyPoint3x4(vertex);
                normals[i] = direction.sqrMagnitude > 1e-12f ? direction.normalized : normal;
            }
            return true;
        }

        // For a skin the CPU cannot read: Unity bakes it, with the root rescaled so the skin's own scale comes out as one.
        private static bool SkinWithUnity(SkinnedMeshRenderer skin, Transform root, out Vector3[] vertices, out Vector3[] normals)
        {
            vertices = normals = null;
            var baked = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            var rootScale = root.localScale;
            bool wasEnabled = skin.enabled;
            try
            {
                // Only the x axis of the skin's scale is read. A skin scale of 0.01, for example,
                // multiplies the root's scale by 100 for the bake.
                float skinScale = skin.transform.lossyScale.x;
                if (skinScale > 1e-6f && Mathf.Abs(skinScale - 1f) > 1e-5f)
                    root.localScale = rootScale / skinScale;
                // A disabled skin is enabled for the bake, and the finally block sets it back.
                skin.enabled = true;
                skin.BakeMesh(baked);
                // Read before the root's scale is restored, in the same state that BakeMesh saw.
                var matrix = root.worldToLocalMatrix * Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
                root.localScale = rootScale;
                var source = baked.vertices;
                var sourceNormals = baked.normals;
                // An empty bake counts as failure, and the finally block still restores and
                // destroys.
                if (source.Length == 0) return false;
                vertices = new Vector3[source.Length];
                normals = new Vector3[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    vertices[i] = matrix.MultiplyPoint3x4(source[i]);
                    normals[i] = i < sourceNormals.Length ? matrix.MultiplyVector(sourceNormals[i]).normalized : Vector3.up;
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure becomes false, so Skin counts the renderer as skipped instead of
                // stopping the bake.
                return false;
            }
            finally
            {
                root.localScale = rootScale;
                skin.enabled = wasEnabled;
                UnityEngine.Object.Destroy(baked);
            }
        }

        // One part per submesh with a material, holding only the vertices it uses; a part the bake has turned inside out
        // (a mirrored bone) has its winding turned back.
        private void AddParts(Variant v, Renderer renderer, Mesh mesh, Vector3[] vertices, Vector3[] normals, bool unposed = true)
        {
            var materials = renderer.sharedMaterials;
            var uvList = new List<Vector2>();
            mesh.GetUVs(0, uvList);
            // UV set 0 is used only when its count matches the vertices; otherwise the parts get
            // zeroed UVs.
            var uvs = uvList.Count == vertices.Length ? uvList.ToArray() : new Vector2[vertices.Length];
            var moreUvs = new Vector2[3][];
            for (int set = 0; set < 3 && mesh.isReadable; set++)
            {
                uvList.Clear();
                mesh.GetUVs(set + 1, uvList);
                if (uvList.Count == vertices.Length) moreUvs[set] = uvList.ToArray();
            }
            Vector3[] bindVertices = null, bindNormals = null;
            // The unposed winding is compared only when the caller passes unposed meshes and the
            // mesh's normals match its vertices one for one.
            if (unposed && mesh.isReadable)
            {
                bindVertices = mesh.vertices;
                bindNormals = mesh.normals;
                if (bindNormals.Length != bindVertices.Length)
                {
                    bindNormals = null;
                    bindVertices = null;
                }
            }
            var colors = mesh.colors32;
            if (colors == null || colors.Length != vertices.Length) colors = null;
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            string blockKey = block.isEmpty ? "" : renderer.GetInstanceID().ToString();
            // Submeshes beyond the material list are dropped, and materials beyond the submeshes
            // are ignored.
            int subMeshes = Math.Min(mesh.subMeshCount, materials.Length);
            for (int sub = 0; sub < subMeshes; sub++)
            {
                if (materials[sub] == null) continue;
                var source = mesh.GetTriangles(sub);
                if (source.Length == 0) continue;
                // Renumbers the vertices in the order they are first met. For example, indices 7,
                // 3, 7, 9 become 0, 1, 0, 2 with map {7:0, 3:1, 9:2}.
                var map = new Dictionary<int, int>();
                var triangles = new int[source.Length];
                for (int t = 0; t < source.Length; t++)
                {
                    if (!map.TryGetValue(source[t], out int index))
                    {
                        index = map.Count;
                        map.Add(source[t], index);
                    }
                    triangles[t] = index;
                }
                var part = new Part
                {
                    Material = materials[sub],
                    Block = block.isEmpty ? null : block,
                    Key = materials[sub].GetInstanceID() + "/" + blockKey,
                    Vertices = new Vector3[map.Count],
                    Normals = new Vector3[map.Count],
                    Uvs = new Vector2[map.Count],
                    Colors = colors == null ? null : new Color32[map.Count],
                    MoreUvs = moreUvs.Any(c => c != null) ? moreUvs.Select(c => c != null ? new Vector2[map.Count] : null).ToArray() : null,
                    Triangles = triangles,
                };
                foreach (var pair in map)
                {
                    part.Vertices[pair.Value] = vertices[pair.Key];
                    part.Normals[pair.Value] = normals[pair.Key];
                    part.Uvs[pair.Value] = uvs[pair.Key];
                    if (colors != null) part.Colors[pair.Value] = colors[pair.Key];
                    if (part.MoreUvs != null)
                        for (int set = 0; set < 3; set++)
                            if (moreUvs[set] != null)
                                part.MoreUvs[set][pair.Value] = moreUvs[set][pair.Key];
                }
                // Flips a part only when its posed triangles face against their normals, unless
                // the bind mesh was already facing that way; the bind check keeps meshes built
                // inside out from being turned.
                if (Winding(triangles, part.Vertices, part.Normals) < 0f && (bindVertices == null || Winding(source, bindVertices, bindNormals) > 0f))
                {
                    // Swapping the second and third index of each triangle reverses its winding.
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        int swap = triangles[t + 1];
                        triangles[t + 1] = triangles[t + 2];
                        triangles[t + 2] = swap;
                    }
                    _turnedParts++;
                }
                v.Parts.Add(part);
                // The per-variant total is summed here once, so the budget scan in Seat reads a
                // number instead of adding up arrays.
                v.Vertices += map.Count;
            }
        }

        private static float Winding(int[] triangles, Vector3[] vertices, Vector3[] normals)
        {
            // Adds each triangle's face vector dotted with the sum of its three vertex normals. A
            // positive total means the faces mostly wind the same way as their normals; a trailing
            // partial triangle is ignored.
            float sum = 0f;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                sum += Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), normals[a] + normals[b] + normals[c]);
            }
            return sum;
        }

        // Draws who takes each seat, row by row; a seated figure right behind one seated in the row before is left out, so no
        // head hides another.  Then picks the finest level of detail the budget allows and thins the seats if even the coarsest
        // is over it.
        private void Seat()
        {
            // Only spectator bodies fill the terraces and the judges' seats; throne bodies are
            // kept for seats with Row -2.
            var spectators = _bodies.Where(b => b.Throne < 0).ToList();
            var seats = _geometry.ArenaSeats;
            var rows = seats.Where(s => s.Row >= 0).GroupBy(s => s.Row).OrderBy(g => g.Key).ToList();
            var drawn = new List<(ArenaSeat Seat, bool Standing, Body Body, int Pose)>();
            var previousRow = new List<ArenaSeat>();
            foreach (var row in rows)
            {
                var taken = new List<ArenaSeat>();
                var standingSpots = new List<Vector3>();
                foreach (var seat in row)
                {
                    // Seeding by the seat makes each seat's occupant, stance and pose the same
                    // whenever the arena is built.
                    var random = new System.Random(seat.Seed * 7919 + 17);
                    if (random.NextDouble() > Occupancy) continue;
                    var body = spectators[random.Next(spectators.Count)];
                    bool standing = !seat.CanSit || random.NextDouble() < StandingShare || body.Seated[0].Count == 0;
                    // A second standing figure within 0.9 m in the same row sits instead when it
                    // can; otherwise the seat stays empty.
                    if (standing && standingSpots.Any(p => (p - seat.Spot).sqrMagnitude < 0.9f * 0.9f))
                    {
                        if (!seat.CanSit || body.Seated[0].Count == 0) continue;
                        standing = false;
                    }
                    // A seat is kept when its figure stands, when it is in row 8, or when no taken
                    // seat of the row before lies within 0.99 horizontally. previousRow holds
                    // standing and seated seats alike.
                    if (standing || row.Key == 8 || !previousRow.Any(p => Flat(p.Edge - seat.Edge) < 0.99f))
                    {
                        taken.Add(seat);
                        if (standing) standingSpots.Add(seat.Spot);
                        // The pose number is drawn from 0 to 999, and Pick reduces it modulo each
                        // list's length.
                        drawn.Add((seat, standing, body, random.Next(1000)));
                    }
                }
                previousRow = taken;
            }
            // The judges' seats are never left empty; a body with no seated variants stands there
            // instead.
            foreach (var seat in seats.Where(s => s.Row == -1))
            {
                var random = new System.Random(seat.Seed * 7919 + 17);
                var body = spectators[random.Next(spectators.Count)];
                drawn.Add((seat, body.Seated[0].Count == 0, body, random.Next(1000)));
            }
            foreach (var seat in seats.Where(s => s.Row == -2))
            {
                // A throne seat stays empty only when no throne body with that Seed got any
                // variant.
                var body = _bodies.FirstOrDefault(b => b.Throne == seat.Seed && (b.Seated[0].Count > 0 || b.Standing[0].Count > 0));
                if (body != null) drawn.Add((seat, body.Seated[0].Count == 0, body, 0));
            }

            int vertices = 0;
            int choice = 1;
            // Choice 1 draws rows from 8 up at level 1 and the nearer rows at level 0; choice 2
            // draws every row at level 1, and choice 3 every row at level 2. The first choice
            // within budget is kept.
            for (; choice <= 3; choice++)
            {
                int level = choice;
                vertices = drawn.Sum(t => Pick(t.Body, t.Standing, LevelFor(t.Seat, level), t.Pose)?.Vertices ?? 0);
                if (vertices <= VertexBudget) break;
            }
            // If even choice 3 is over budget, the loop leaves choice at 4. It is set back to 3,
            // and vertices still holds the level-2 total.
            if (choice > 3) choice = 3;

            var thinning = new System.Random(911);
            _placed = new List<(ArenaSeat Seat, Variant V, float Yaw, float Scale, int Sector)>();
            // For example, 4,500,000 vertices keeps each terrace seat with chance 3,000,000 /
            // 4,500,000 ≈ 0.67.
            float keep = vertices > VertexBudget ? (float)VertexBudget / vertices : 1f;
            foreach (var (seat, standing, body, pose) in drawn)
            {
                // The fixed seed makes the thinning repeat exactly; the judges and the throne are
                // never thinned.
                if (seat.Row >= 0 && thinning.NextDouble() > keep) continue;
                var v = Pick(body, standing, LevelFor(seat, choice), pose);
                if (v == null) continue;
                var jitter = new System.Random(seat.Seed * 31 + 5);
                // Terrace figures turn by up to 7 degrees either way and are scaled to between 94%
                // and 100%; the judges and the throne are neither turned nor shrunk.
                float yaw = seat.Row < 0 ? 0f : ((float)jitter.NextDouble() - 0.5f) * 14f;
                float scale = v.Scale * (seat.Row < 0 ? 1f : 0.94f + 0.06f * (float)jitter.NextDouble());
                _placed.Add((seat, v, yaw, scale, seat.Row < 0 ? Sectors : SectorOf(seat.Edge)));
            }
        }

        private static int LevelFor(ArenaSeat seat, int choice)
        {
            if (choice == 1) return seat.Row >= 8 ? 1 : 0;
            if (choice == 2) return 1;
            return 2;
        }

        private static Variant Pick(Body body, bool standing, int level, int pose)
        {
            var list = standing ? body.Standing[level] : body.Seated[level];
            // When a body has no variant at the chosen level, its level 0 list is used.
            if (list.Count == 0) list = standing ? body.Standing[0] : body.Seated[0];
            return list.Count != 0 ? list[pose % list.Count] : null;
        }

        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }

        private static int SectorOf(Vector3 p)
        {
            // Measures the angle from +z toward +x about the seat coordinates' origin. A point at
            // (1, 0, 0), for example, gives π/2, which is a quarter turn × 16 = sector 4.
            float angle = Mathf.Atan2(p.x, p.z);
            if (angle < 0f) angle += 2f * Mathf.PI;
            return Mathf.Clamp((int)(angle / (2f * Mathf.PI) * Sectors), 0, Sectors - 1);
        }

        // Merges every placed part of one sector that shares a material into meshes of at most four hundred thousand vertices.
        private void CombineSector(int sector)
        {
            var byKey = new Dictionary<string, (Part Sample, List<(Part Part, Matrix4x4 Matrix)> Items)>();
            foreach (var placed in _placed)
            {
                if (placed.Sector != sector) continue;
                // One matrix per placement, shared by all of that variant's parts.
                var matrix = Placement(placed.Seat, placed.V, placed.Yaw, placed.Scale);
                foreach (var part in placed.V.Parts)
                {
                    if (!byKey.TryGetValue(part.Key, out var entry))
                    {
                        entry = (part, new List<(Part Part, Matrix4x4 Matrix)>());
                        byKey[part.Key] = entry;
                    }
                    entry.Items.Add((part, matrix));
                }
            }
            foreach (var group in byKey.Values)
            {
                int start = 0;
                while (start < group.Items.Count)
                {
                    int count = 0;
                    int end = start;
                    // Fills each mesh greedily, but always takes at least one part, even one over
                    // the cap. For example, parts of 150,000 vertices each go two to a mesh.
                    while (end < group.Items.Count && (count == 0 || count + group.Items[end].Part.Vertices.Length <= 400000))
                        count += group.Items[end++].Part.Vertices.Length;
                    Emit(sector, group.Sample, group.Items.GetRange(start, end - start), count);
                    start = end;
                }
            }
        }

        private static Matrix4x4 Placement(ArenaSeat seat, Variant v, float yaw, float scale)
        {
            // The seat's facing turned by the placement's yaw.
            var facing = seat.Facing * Quaternion.Euler(0f, yaw, 0f);
            Vector3 position;
            if (v.Seated)
                position = seat.Edge + facing * new Vector3(0f, 0.01f, EdgeGap) - facing * (new Vector3(0f, v.Contact, v.Front) * scale);
            else if (seat.Row < 0)
                position = seat.Edge + facing * new Vector3(0f, 0f, 0.3f) + Vector3.down * (seat.Spot.y - seat.Below);
            else
                position = seat.Spot;
            return Matrix4x4.TRS(position, facing, Vector3.one * scale);
        }

        /// <summary>
        /// Builds one mesh from parts that share a material key, placing each part with its own
        /// matrix and offsetting its triangle indices by the vertices already written.
        /// </summary>
        private void Emit(int sector, Part sample, List<(Part Part, Matrix4x4 Matrix)> items, int vertexCount)
        {
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            bool coloured = items.Any(i => i.Part.Colors != null);
            var colors = coloured ? new Color32[vertexCount] : null;
            var moreUvs = new Vector2[3][];
            for (int set = 0; set < 3; set++)
            {
                int index = set;
                if (items.Any(i => i.Part.MoreUvs != null && i.Part.MoreUvs[index] != null))
                    moreUvs[set] = new Vector2[vertexCount];
            }
            var triangles = new List<int>(vertexCount * 2);
            int offset = 0;
            foreach (var (part, matrix) in items)
            {
                for (int k = 0; k < part.Vertices.Length; k++)
                {
                    vertices[offset + k] = matrix.MultiplyPoint3x4(part.Vertices[k]);
                    normals[offset + k] = matrix.MultiplyVector(part.Normals[k]).normalized;
                    uvs[offset + k] = part.Uvs[k];
                    if (coloured)
                        colors[offset + k] = part.Colors != null ? part.Colors[k] : new Color32(255, 255, 255, 255);
                }
                for (int set = 0; set < 3; set++)
                    if (moreUvs[set] != null && part.MoreUvs != null && part.MoreUvs[set] != null)
                        Array.Copy(part.MoreUvs[set], 0, moreUvs[set], offset, part.Vertices.Length);
                foreach (var index in part.Triangles)
                    triangles.Add(offset + index);
                offset += part.Vertices.Length;
            }
            var mesh = new Mesh { name = "Arena crowd " + sector, hideFlags = HideFlags.HideAndDontSave };
            // Past 65000 vertices the mesh switches to 32-bit indices, since 16-bit ones cannot
            // address them all.
            if (vertexCount > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            if (coloured) mesh.colors32 = colors;
            if (moreUvs[0] != null) mesh.uv2 = moreUvs[0];
            if (moreUvs[1] != null) mesh.uv3 = moreUvs[1];
            if (moreUvs[2] != null) mesh.uv4 = moreUvs[2];
            mesh.SetTriangles(triangles, 0, true);
            // Passing true gives up the CPU copy, so the mesh can no longer be read from scripts.
            mesh.UploadMeshData(true);
            _meshes.Add(mesh);
            var chunk = new GameObject("Arena spectators " + sector) { layer = _geometry.Root.layer };
            // The false argument keeps the local coordinates, so the vertices are placed relative
            // to the geometry root.
            chunk.transform.SetParent(_geometry.Root.transform, false);
            // Kept inactive until Swap, so no part of the audience shows until every sector is
            // merged.
            chunk.SetActive(false);
            chunk.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = chunk.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = sample.Material;
            if (sample.Block != null) renderer.SetPropertyBlock(sample.Block);
            // Only the judges' and throne mesh casts shadows.
            renderer.shadowCastingMode = sector == Sectors ? ShadowCastingMode.On : ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            _chunks.Add(chunk);
        }

        // Shows the merged audience and hides the flat figures it replaces.
        private void Swap()
        {
            foreach (var chunk in _chunks)
                if (chunk != null) chunk.SetActive(true);
            // Each drawn group is hidden only when its replacement exists, and the throne group
            // only when both chairs are filled.
            bool terraces = _placed.Any(p => p.Seat.Row >= 0);
            bool judges = _placed.Any(p => p.Seat.Row == -1);
            bool throne = _placed.Count(p => p.Seat.Row == -2) == 2;
            foreach (var drawn in _geometry.ArenaCrowd)
            {
                if (drawn == null) continue;
                // The drawn groups are matched by object name.
                if (drawn.name == "Arena crowd" && terraces || drawn.name == "Judges" && judges || drawn.name == "Lord and lady" && throne)
                    drawn.SetActive(false);
            }
            int vertices = _placed.Sum(p => p.V.Vertices);
            // Poses are counted before the lists are cleared below.
            int poses = _bodies.Sum(b => b.Seated.Sum(l => l.Count) + b.Standing.Sum(l => l.Count));
            Finish(_placed.Count + " spectators ("
                + _placed.Count(p => !p.V.Seated) + " standing) from "
                + _bodies.Count(b => b.Seated[0].Count + b.Standing[0].Count > 0) + " bodies ("
                + string.Join(", ", _bodies.Select(b => b.Label + (b.Seated[0].Count > 0 ? "" : b.Standing[0].Count > 0 ? " standing only" : " failed")).ToArray())
                + "), " + poses + " poses, "
                + vertices + " vertices in "
                + _chunks.Count + " meshes"
                + (_skippedParts > 0 ? ", " + _skippedParts + " unreadable parts left out" : "")
                + (_turnedParts > 0 ? ", " + _turnedParts + " mirrored parts turned" : ""));
            // Drops the placements and variants, so their CPU arrays can be collected once the
            // meshes exist.
            _placed = null;
            foreach (var body in _bodies)
            {
                foreach (var list in body.Seated) list.Clear();
                foreach (var list in body.Standing) list.Clear();
            }
        }

        private void Finish(string what)
        {
            _stage = Stage.Done;
            // Finish can run before the Bake stage has finished, so the workshop and any dressed
            // model are let go here.
            if (_workshop != null) { UnityEngine.Object.Destroy(_workshop); _workshop = null; }
            foreach (var body in _bodies)
            {
                if (body.Built != null)
                {
                    HeroBodyBuilder.Discard(body.Built.Model);
                    body.Built = null;
                }
            }
            _log?.Invoke("[arena] crowd: " + what + " (" + _frames + " frames, " + _work.ElapsedMilliseconds + " ms of work).");
            if (_report.Count == 0) return;
            // The report goes into the BepInEx root folder. A failed write is ignored, and the
            // report is cleared so it is written only once.
            try { System.IO.File.WriteAllLines(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-arena-crowd.txt"), _report.ToArray()); }
            catch (Exception) { }
            _report.Clear();
        }

        private void Clear()
        {
            // Destroys the merged objects and their meshes; it does not touch the drawn figures.
            foreach (var chunk in _chunks)
                if (chunk != null) UnityEngine.Object.Destroy(chunk);
            _chunks.Clear();
            foreach (var mesh in _meshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            _meshes.Clear();
        }

        private void OnDestroy()
        {
            // Releases the merged meshes along with the workshop and any model still dressed when
            // the component is destroyed.
            Clear();
            if (_workshop != null) UnityEngine.Object.Destroy(_workshop);
            foreach (var body in _bodies)
                if (body.Built != null) HeroBodyBuilder.Discard(body.Built.Model);
        }
    }
}
