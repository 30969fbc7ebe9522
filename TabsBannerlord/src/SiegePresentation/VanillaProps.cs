/*
 * Builds Unity game objects for scenery props and river water out of TABS's own meshes and
 * materials, read from the game's asset files through VanillaModels. The first Make call runs
 * Describe, which fills every model table at once with JSON references (file, path id, name,
 * submesh) built by Ref and Material. Make then reads each part's mesh and materials, closes the
 * files, and assembles a root, a scaled and lifted group, and one child per part. Props and water
 * that fail to read are remembered in the shared Failed set, so they are skipped with a single
 * warning. Water materials are cached per ground type, failures included.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Plugin;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Props drawn with TABS' own models (the barrels, the crates, the hay
    /// bales, the campfire, the wells, crops, log piles, the carts and the
    /// bridge rail). Each one uses the bundle mesh and material that TABS
    /// uses, read out of the game.
    /// </summary>
    public static class VanillaProps
    {
        /// <summary>
        /// One drawn piece of a model: a mesh reference with its own local position, rotation
        /// (Euler degrees), scale and an optional pivot offset applied to an extra child.
        /// </summary>
        private sealed class Part
        {
            /// <summary>
            /// Parsed JSON holding a "mesh" object (file, pathId, name, submesh) and a one-element
            /// "materials" array, as built by Ref.
            /// </summary>
            public JsonObject Ref;
            public Vector3 Position;
            public Vector3 Euler;
            /// <summary>
            /// When non-zero, the mesh sits on a separate child moved by this much, so Position and
            /// Euler turn the part about a point other than the mesh's own origin.
            /// </summary>
            public Vector3 Offset;
            public Vector3 Scale = Vector3.one;
        }

        /// <summary>
        /// A whole prop: its parts share one group transform that carries Scale uniformly and Lift
        /// on the y axis.
        /// </summary>
        private sealed class Model
        {
            /// <summary>
            /// Also the key in Failed and the prefix of every created object's name, so two models
            /// with one name would share a failure.
            /// </summary>
            public string Name;
            public float Scale = 1f;
            public float Lift;
            public Part[] Parts;
        }

        /// <summary>
        /// Asset file that holds most of the props' meshes and materials.
        /// </summary>
        private const string props = "sharedassets7.assets";

        private static Model[] _barrels;
        private static Model[] _crops;
        private static Model[] _logPiles;
        /// <summary>
        /// _well doubles as the sign that Describe has run, since Describe sets it along with all
        /// the other tables.
        /// </summary>
        private static Model _well, _crate, _hay, _campfire, _statue, _cart, _bridge;
        /// <summary>
        /// Names of props and water that failed to load; HashSet.Add returning true only on first
        /// insert is what keeps each warning to a single log line.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Returns a new root object for the prop, or null if its meshes or materials can't be
        /// read; any SceneryProp value not listed falls back to a barrel. The variant picks among
        /// barrels, crops or log piles, and the double modulo keeps negative variants in range:
        /// with 4 barrels, variant -1 gives -1 % 4 = -1, then (-1 + 4) % 4 = 3.
        /// </summary>
        public static GameObject Make(SceneryProp kind, int variant)
        {
            if (_well == null) Describe();
            Model model;
            switch (kind)
            {
                case SceneryProp.Well: model = _well; break;
                case SceneryProp.Crate: model = _crate; break;
                case SceneryProp.HayBale: model = _hay; break;
                case SceneryProp.Campfire: model = _campfire; break;
                case SceneryProp.Statue: model = _statue; break;
                case SceneryProp.LogPile: model = _logPiles[((variant % _logPiles.Length) + _logPiles.Length) % _logPiles.Length]; break;
                case SceneryProp.Cart: model = _cart; break;
                case SceneryProp.Bridge: model = _bridge; break;
                case SceneryProp.Crop: model = _crops[((variant % _crops.Length) + _crops.Length) % _crops.Length]; break;
                default: model = _barrels[((variant % _barrels.Length) + _barrels.Length) % _barrels.Length]; break;
            }
            // A model that failed once is not read again; every later call returns null straight
            // away.
            if (Failed.Contains(model.Name)) return null;
            var meshes = new Mesh[model.Parts.Length];
            var mats = new Material[model.Parts.Length][];
            // Every part must load before any object is created, so a failure leaves nothing
            // half-built in the scene.
            try
            {
                for (int i = 0; i < model.Parts.Length; i++)
                {
                    if (!VanillaModels.TryMake(model.Parts[i].Ref, out meshes[i], out mats[i], out var reason))
                    {
                        Failed.Add(model.Name);
                        BannerlordPlugin.Instance?.Log?.LogWarning("TABS's " + model.Name + " couldn't be read from the game (" + reason + "): it's drawn as before.");
                        return null;
                    }
                }
            }
            finally { VanillaModels.CloseFiles(); }
            var root = new GameObject("TABS " + model.Name);
            var group = new GameObject(model.Name);
            group.transform.SetParent(root.transform, false);
            // Lift is added after the parts are placed and is not scaled by model.Scale, so it
            // moves the prop in the root's units.
            group.transform.localPosition = new Vector3(0f, model.Lift, 0f);
            group.transform.localScale = Vector3.one * model.Scale;
            for (int i = 0; i < meshes.Length; i++)
            {
                var part = model.Parts[i];
                // Each child is named after its first material when there is one, otherwise after
                // its index, e.g. "crate 0".
                var one = new GameObject(model.Name + " " + (mats[i].Length > 0 && mats[i][0] != null ? mats[i][0].name : i.ToString(CultureInfo.InvariantCulture)));
                one.transform.SetParent(group.transform, false);
                one.transform.localPosition = part.Position;
                one.transform.localRotation = Quaternion.Euler(part.Euler);
                one.transform.localScale = part.Scale;
                var geometry = one;
                if (part.Offset != Vector3.zero)
                {
                    // The mesh was authored around its own middle, not around where
                    // it should turn: this child moves it so.
                    geometry = new GameObject("mesh");
                    geometry.transform.SetParent(one.transform, false);
                    geometry.transform.localPosition = part.Offset;
                }
                geometry.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                foreach (var material in mats[i])
                    if (material != null && !material.enableInstancing) material.enableInstancing = true;
                geometry.AddComponent<MeshRenderer>().sharedMaterials = mats[i];
            }
            return root;
        }

        /// <summary>
        /// Fills every model table in one pass; the numbers passed to Material and Ref are asset
        /// path ids inside the named files, and each Ref picks one submesh of a mesh and pairs it
        /// with one material.
        /// </summary>
        private static void Describe()
        {
            // The barrel metal and wood materials are shared by all four barrels and, for the
            // wood, by the crate.
            string barrelMetal = Material(props, 193, "M_ForestCliff_Barrel_Metal");
            string barrelWood = Material(props, 194, "M_ForestCliff_Barrel_Wood");
            _barrels = new[]
            {
                Simple("barrel", 0.40f, 0f,
                    Ref(props, 1276, "SM_ForestCliff_Barrel_01", 0, barrelMetal),
                    Ref(props, 1276, "SM_ForestCliff_Barrel_01", 1, barrelWood)),
                Simple("lidded barrel", 0.37f, 0f,
                    Ref(props, 1091, "SM_ForestCliff_Barrel_02", 0, barrelMetal),
                    Ref(props, 1091, "SM_ForestCliff_Barrel_02", 1, barrelWood),
                    Ref(props, 1091, "SM_ForestCliff_Barrel_02", 2, Material(props, 189, "barrel_12_blinn"))),
                Simple("tall barrel", 0.34f, 0f,
                    Ref(props, 1020, "SM_ForestCliff_Barrel_03", 0, barrelMetal),
                    Ref(props, 1020, "SM_ForestCliff_Barrel_03", 1, barrelWood)),
                Simple("barrel on its side", 0.36f, 0.4234f,
                    Ref(props, 1121, "SM_ForestCliff_Barrel_04", 0, barrelMetal),
                    Ref(props, 1121, "SM_ForestCliff_Barrel_04", 1, barrelWood)),
            };
            _well = Simple("well", 1f, 0f,
                Ref("sharedassets9.assets", 31, "SM_ancient_well_01", 0, Material("sharedassets0.assets", 694, "M_Ancient_Dark_Marble")),
                Ref("sharedassets9.assets", 31, "SM_ancient_well_01", 1, Material("sharedassets0.assets", 698, "M_ancient_wood")),
                Ref("sharedassets9.assets", 31, "SM_ancient_well_01", 2, Material("sharedassets0.assets", 692, "M_Ancient_Blue_Stone")));
            _crate = Simple("crate", 0.23166023f, 0.45f,
                Ref(props, 1083, "SM_ForestCliff_Crate_01", 0, barrelWood));
            _hay = Simple("hay", 0.141f, 0.641f,
                Ref("sharedassets0.assets", 2342, "Hey", 0, Material(props, 167, "M_Hey")),
                Ref("sharedassets0.assets", 2342, "Hey", 1, Material("sharedassets0.assets", 707, "M_Rope")));
            _statue = Simple("statue", 1f, 0f,
                Ref(props, 975, "SM_ancient_statue_hoplite_01", 0, Material(props, 297, "M_Ancient_House_Marble")));
            string corn = Material(props, 163, "M_Farmland_Corn");
            _crops = new[]
            {
                Simple("corn", 1f, 0f,
                    Ref("sharedassets0.assets", 1818, "SM_Farmland_Corn_Fruit_03", 0, corn)),
                Simple("leafy corn", 1f, 0f,
                    Ref(props, 969, "SM_Farmland_Corn_Fruit_02", 0, corn)),
                Simple("carrot", 1f, -0.22f,
                    Ref(props, 1210, "SM_Carrot_03", 0, Material("sharedassets0.assets", 706, "M_Carrot_Orange")),
                    Ref(props, 1210, "SM_Carrot_03", 1, Material("resources.assets", 1242, "M_Carrot_Green"))),
                Simple("pumpkins", 1f, 0.05f,
                    Ref(props, 1460, "SM_Farmland_Pumpkins_03", 0, Material(props, 171, "M_Pumpkin_Green")),
                    Ref(props, 1460, "SM_Farmland_Pumpkins_03", 1, Material(props, 170, "M_Pumpkin"))),
            };
            _campfire = Campfire();
            string logBark = Material(props, 136, "M_Birch_Bark_02");
            string logWood = Material(props, 143, "M_Wood_Bare");
            _logPiles = new[]
            {
                Simple("log pile", 1f, 0f,
                    Ref(props, 1027, "SM_Logs_pile_01", 0, logBark),
                    Ref(props, 1027, "SM_Logs_pile_01", 1, logWood)),
                Simple("log pile 2", 1f, 0f,
                    Ref(props, 1157, "SM_Logs_pile_02", 0, logBark),
                    Ref(props, 1157, "SM_Logs_pile_02", 1, logWood)),
                Simple("log pile 3", 1f, 0f,
                    Ref(props, 1012, "SM_Logs_pile_03", 0, logBark),
                    Ref(props, 1012, "SM_Logs_pile_03", 1, logWood)),
            };
            string wagon = Material(props, 280, "M_Renaissance_Wood");
            string wheel = wagon;    // which are the same.
            // The handcart is built by hand rather than with Simple, because its body and two
            // wheels are separate meshes that need their own positions.
            _cart = new Model
            {
                Name = "handcart",
                Scale = 0.36211f,
                Parts = new[]
                {
                    new Part { Ref = Ref(props, 1237, "Renaissance_Wagon_02", 0, wagon), Position = new Vector3(-0.05123f, 1.93364f, 0f) },
                    new Part { Ref = Ref(props, 1392, "Wheel_01", 0, wheel), Position = new Vector3(2.15856f, 1.93364f, 0f) },
                    new Part { Ref = Ref(props, 1422, "Wheel_03", 0, wheel), Position = new Vector3(-1.96644f, 1.93364f, 0f) },
                },
            };
            // The rock material is used twice: on the railing's first submesh and on the walkway
            // mesh.
            string rock = Material(props, 158, "M_Bridge_Rock_02");
            _bridge = Simple("bridge", 1f, 0f,
                Ref(props, 1434, "Railing", 0, rock),
                Ref(props, 1434, "Railing", 1, Material(props, 157, "M_Bridge_Rock_01")),
                Ref(props, 1434, "Railing", 2, Material(props, 181, "M_Wagon_Wood")),
                Ref(props, 1450, "Walkable", 0, rock));
        }

        /// <summary>
        /// Assembles a campfire from repeated stone and log meshes: eight stones in a ring, four
        /// logs leaning to a point, and a frame of two uprights with a crossbar.
        /// </summary>
        private static Model Campfire()
        {
            var stone = Ref(props, 1018, "SM_Rock_01", 0, Material(props, 142, "M_Tribalfall_Rock_01"));
            var bark = Ref(props, 1522, "SM_Log_04", 0, Material(props, 300, "M_fall_tree"));
            var cut = Ref(props, 945, "SM_Log_04_inner", 0, Material(props, 143, "M_Wood_Bare"));
            // The logs' meshes aren't centred where they should turn: each one is
            // moved by this offset under its own turned parent.
            var lie = new Vector3(4.5566f, -0.4283f, -0.1855f);
            var parts = new List<Part>();
            // Adds one log running from one point to another as two parts, bark and cut ends, with
            // identical transforms. The rotation points the mesh's local z axis along the log: yaw
            // from atan2(dx, dz) and pitch from -asin(dy/length). For an upright 1.4 long,
            // dy/length is 1, so pitch is -90 and yaw is 0.
            void Log(Vector3 from, Vector3 to, float thickness)
            {
                Vector3 d = to - from;
                float length = d.magnitude;
                var euler = new Vector3(-Mathf.Asin(d.y / length) * Mathf.Rad2Deg, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                // The divisors make thickness and length absolute: a thickness of 0.273 gives
                // scale 1, and the 1.4 upright gets a z scale of 1.4 / 3.784, about 0.37.
                var scale = new Vector3(thickness / 0.273f, thickness / 0.273f, length / 3.784f);
                parts.Add(new Part { Ref = bark, Position = (from + to) * 0.5f, Euler = euler, Scale = scale, Offset = lie });
                parts.Add(new Part { Ref = cut, Position = (from + to) * 0.5f, Euler = euler, Scale = scale, Offset = lie });
            }
            // The stones are spaced 45 degrees apart on a radius of 0.8. The integer expressions
            // vary each stone without randomness: for i = 1, the yaw is 73 and the scale is 0.1 +
            // (37 % 5) * 0.01 = 0.12.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                parts.Add(new Part
                {
                    Ref = stone,
                    Position = new Vector3(Mathf.Cos(angle) * 0.8f, 0f, Mathf.Sin(angle) * 0.8f),
                    Euler = new Vector3(0f, i * 73 % 360, 0f),
                    Scale = Vector3.one * (0.1f + i * 37 % 5 * 0.01f),
                });
            }
            // The four logs start on a 0.6 radius at quarter turns plus 0.4 radians and all end at
            // the apex (0, 0.45, 0), making a cone.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI / 2f + 0.4f;
                Log(new Vector3(Mathf.Cos(angle) * 0.6f, 0.05f, Mathf.Sin(angle) * 0.6f), new Vector3(0f, 0.45f, 0f), 0.16f);
            }
            Log(new Vector3(-1.1f, 0f, 0f), new Vector3(-1.1f, 1.4f, 0f), 0.1f);
            Log(new Vector3(1.1f, 0f, 0f), new Vector3(1.1f, 1.4f, 0f), 0.1f);
            Log(new Vector3(-1.2f, 1.35f, 0f), new Vector3(1.2f, 1.35f, 0f), 0.08f);
            return new Model { Name = "campfire", Parts = parts.ToArray() };
        }

        /// <summary>
        /// Builds a model whose parts all sit at the group origin unrotated, one part per reference
        /// in the order given.
        /// </summary>
        private static Model Simple(string name, float scale, float lift, params JsonObject[] refs)
        {
            var parts = new Part[refs.Length];
            for (int i = 0; i < refs.Length; i++) parts[i] = new Part { Ref = refs[i] };
            return new Model { Name = name, Scale = scale, Lift = lift, Parts = parts };
        }

        // A material, described the way the mesh reader wants one: the file, the
        // path id, the name and its shader ("Standard").
        private static string Material(string file, long pathId, string name)
        {
            // Concatenates the JSON text directly, so file and name are inserted without any
            // escaping, and the invariant culture keeps the path id free of locale digit grouping.
            return "{\"file\":\"" + file + "\",\"pathId\":" + pathId.ToString(CultureInfo.InvariantCulture) +
                ",\"name\":\"" + name + "\",\"shader\":\"Standard\"}";
        }

        // One reference into the game's files: a mesh, one of its material slots.
        private static JsonObject Ref(string file, long pathId, string mesh, int submesh, string material)
        {
            // Wraps the mesh description and the given material JSON into one object whose
            // "materials" array holds exactly that material.
            return JsonParser.Parse("{\"mesh\":{\"file\":\"" + file + "\",\"pathId\":" + pathId.ToString(CultureInfo.InvariantCulture) +
                ",\"name\":\"" + mesh + "\",\"submesh\":" + submesh.ToString(CultureInfo.InvariantCulture) +
                "},\"materials\":[" + material + "]}").AsObject;
        }

        // TABS's own shader for the river, in the game's asset bundles.
        public const string WaterShader = "Marc Sureda/StylizedWater";

        /// <summary>
        /// Cached water material per ground; a null entry records a ground whose material failed,
        /// so it isn't tried again.
        /// </summary>
        private static readonly Dictionary<FieldGround, Material> Waters = new Dictionary<FieldGround, Material>();
        private static bool _waterCaught;

        /// <summary>
        /// Keeps the water shader once it has been loaded.
        /// </summary>
        public static void CatchShaders()
        {
            // Once the shader has been kept, further calls do nothing. If it isn't loaded yet, the
            // flag stays false and a later call tries again.
            if (_waterCaught) return;
            var loaded = VanillaModels.LoadedShader(WaterShader);
            if (loaded == null) return;
            VanillaModels.KeepShader(loaded);
            _waterCaught = true;
        }

        /// <summary>
        /// TABS's water material for this stretch of river, read from the
        /// game's asset files: the shader needs the camera's depth texture, so
        /// the main camera is asked to render it at once. Null if it can't be made.
        /// </summary>
        public static Material Water(FieldGround ground)
        {
            // Note that when the shader itself is missing nothing is cached, so that check repeats
            // on every call until the shader appears.
            if (Waters.TryGetValue(ground, out var material)) return material;
            if (VanillaModels.LoadedShader(WaterShader) == null)
            {
                if (Failed.Add("water shader"))
                    BannerlordPlugin.Instance?.Log?.LogWarning("TABS's water shader (" + WaterShader + ") isn't loaded: the river is drawn flat as before.");
                return null;
            }
            // Which file and which material, per ground.
            string BundleFile = "resources.assets", Name = "M_Medieval_Water";
            if (ground == FieldGround.Sand) { BundleFile = "sharedassets9.assets"; Name = "M_Ancient_Water_Sandbox"; }
            else if (ground != FieldGround.Forest) Name = "M_ForestCliff_Water_lvl1";
            try
            {
                if (!VanillaModels.TryMaterial(BundleFile, 0, Name, WaterShader, out material, out var reason))
                {
                    material = null;
                    if (Failed.Add("water " + Name))
                        BannerlordPlugin.Instance?.Log?.LogWarning("TABS's water (" + Name + ") couldn't be made (" + reason + "): the river is drawn flat as before.");
                }
            }
            finally { VanillaModels.CloseFiles(); }
            // Depth is OR-ed into the camera's existing depth texture flags, so other modes it
            // already renders are kept; this only happens once a material was actually made.
            if (material != null && Camera.main != null) Camera.main.depthTextureMode |= DepthTextureMode.Depth;
            Waters[ground] = material;
            return material;
        }
    }
}
