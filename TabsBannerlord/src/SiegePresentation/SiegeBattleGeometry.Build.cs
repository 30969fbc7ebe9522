/*
 * Builds a procedural siege battlefield as Unity objects under one Root, plus the gaol and alley
 * set pieces of the town. Build runs once per instance: it resolves the options, creates Root,
 * makes one material per SiegeMat value, runs the scene steps in a fixed order and returns Root.
 * If any step throws, it disposes and rethrows. Textures are cached process-wide in SharedTextures
 * and reused by every build, while materials belong to each build. After building, SetGateOpen and
 * SetRamProgress change the scene at runtime, and the gaol and alley code record colliders,
 * navigation doors, posts and disabled night lights in shared lists and fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Set by Build, and a non-null value makes any later Build call throw. PlaceModel copies
        /// its layer onto every placed model.
        /// </summary>
        public GameObject Root { get; private set; }
        /// <summary>
        /// Reset to zero at the start of each Build.
        /// </summary>
        public int TriangleCount { get; private set; }
        /// <summary>
        /// Reset to false by Build and then set only by SetGateOpen, so it matches which of the two
        /// gate objects is shown.
        /// </summary>
        public bool GateOpen { get; private set; }
        public SiegeBuildOptions Options => _options;
        public Transform RamRoot { get; private set; }
        /// <summary>
        /// SetRamProgress does nothing while this is null.
        /// </summary>
        public Transform RamBeam { get; private set; }

        /// <summary>
        /// Packs the flags into a fresh SiegeBuildOptions, so every other option keeps its default.
        /// By default the breaches and the ram are on and both towers are off.
        /// </summary>
        public GameObject Build(Transform parent, Shader shader = null, bool leftBreach = true, bool rightBreach = true,
            bool leftTower = false, bool rightTower = false, bool hasRam = true)
        {
            return Build(parent, shader, new SiegeBuildOptions
            {
                LeftBreach = leftBreach,
                RightBreach = rightBreach,
                LeftTower = leftTower,
                RightTower = rightTower,
                HasRam = hasRam
            });
        }

        public GameObject Build(Transform parent, Shader shader, SiegeBuildOptions options)
        {
            // The builder is one-shot: a second Build on the same instance throws instead of
            // stacking a second battlefield.
            if (Root != null)
            {
                throw new InvalidOperationException("Siege geometry is already built.");
            }

            // A null options argument falls back to a default SiegeBuildOptions.
            _options = options ?? new SiegeBuildOptions();
            TriangleCount = 0;
            GateOpen = false;
            // A tower is kept only on a side without a breach. For example, LeftTower and
            // LeftBreach both true leave _leftTower false, so no left tower is built and
            // HasTower(-1) returns false.
            _leftTower = _options.LeftTower && !_options.LeftBreach;
            _rightTower = _options.RightTower && !_options.RightBreach;
            _ground = _options.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            Root = new GameObject("Bannerlord siege battlefield v" + 2);
            Root.transform.SetParent(parent, false);
            // With no parent the scene lands on layer 0. Otherwise it takes the parent's layer.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                // Materials come first. A missing shader throws here, before any scenery object is
                // created under Root.
                BuildMaterials(shader);
                // Stores the argument as the caller passed it. BuildMaterials reassigns only its
                // own parameter, so this can be null even when a fallback shader was found.
                _fieldShader = shader;
                UseSiegeLook();
                BuildGround();
                BuildBackdrop();
                BuildFortification();
                BuildCourtyard();
                BuildCamp();
                BuildRam(_options.HasRam);
                if (_leftTower) BuildSiegeTower(-1);
                if (_rightTower) BuildSiegeTower(1);
                // Builds one ladder for each entry in SiegeLayout.LadderXs.
                for (int i = 0; i < SiegeLayout.LadderXs.Length; i++) BuildLadder(i);
                FinishPalette();
                return Root;
            }
            catch
            {
                // Tears down whatever was partly built. The bare throw then rethrows the original
                // exception with its stack intact.
                Dispose();
                throw;
            }
        }

        // ------------------------------------------------------------- materials

        private void BuildMaterials(Shader shader)
        {
            // Any render pipeline asset being set is treated as URP, which only affects which
            // shader is tried first.
            bool urp = GraphicsSettings.renderPipelineAsset != null;
            if (shader == null && urp)
            {
                // Tried only when the caller supplied no shader. Lit is preferred, then Simple
                // Lit.
                shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            }
            // A caller-supplied shader is kept as is. Otherwise the built-in shaders are tried in
            // order, down to an unlit texture shader.
            shader = shader ?? Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                throw new InvalidOperationException("No compatible siege scenery shader is available.");
            }

            // One material per SiegeMat value; SharedTextures and _materials are sized the same.
            for (int i = 0; i < SiegeTextures.Count; i++)
            {
                SiegeMat mat = (SiegeMat)i;
                // Process-wide: the textures never change, so all of them are
                // created once and reused by every rebuild.
                if (SharedTextures[i] == null)
                {
                    // Created only on the first build that finds the slot empty.
                    SharedTextures[i] = SiegeTextures.Create(mat);
                    // HideAndDontSave keeps the cached texture out of the hierarchy and scene
                    // saves, and out of unused-asset unloading, so it survives between builds.
                    SharedTextures[i].hideFlags = HideFlags.HideAndDontSave;
                }
                // A white tint leaves the texture colours unchanged. Only Iron gets a metallic
                // value (0.35); every other material is non-metallic.
                _materials[i] = NewMaterial(shader, SharedTextures[i], "Siege " + mat,
                    SiegeTextures.Smoothness(mat), mat == SiegeMat.Iron ? 0.35f : 0f, Color.white);
                // Flames and hot embers self-illuminate so the fires read at dusk and in a
                // moonlit night battle alike.
                if (mat == SiegeMat.Flame || mat == SiegeMat.Glow)
                {
                    // The multipliers push the colours past 1 so they read as HDR emission. Flame
                    // becomes (1.6, 0.992, 0.4) and Glow becomes (1.15, 0.805, 0.368).
                    Color hot = mat == SiegeMat.Flame
                        ? new Color(1f, 0.62f, 0.25f) * 1.6f
                        : new Color(1f, 0.7f, 0.32f) * 1.15f;
                    Glow(_materials[i], SharedTextures[i], hot);
                }
            }
            // Reuses the cached banner-cloth texture in a separate material tinted with the
            // options' banner colour scaled by 1.25. For example, (0.6, 0.2, 0.2) becomes (0.75,
            // 0.25, 0.25).
            _bannerMaterial = NewMaterial(shader, SharedTextures[(int)SiegeMat.BannerCloth], "Siege banner",
                0.05f, 0f, _options.BannerColor * 1.25f);
        }

        /// <summary>
        /// Turns on emission with the given colour and uses the base texture as the emission map.
        /// Each property is set only if the shader has it, so shaders without emission ignore it.
        /// RealtimeEmissive lets the glow feed realtime global illumination.
        /// </summary>
        private static void Glow(Material material, Texture texture, Color colour)
        {
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", colour);
            }
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", texture);
            }
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        /// <summary>
        /// Sets both the built-in names (_MainTex, _Color, _Glossiness) and the URP names
        /// (_BaseMap, _BaseColor, _Smoothness), each guarded by HasProperty. That lets one routine
        /// serve whichever shader the fallback chain picked. DontSave keeps these per-build
        /// materials out of saved scenes.
        /// </summary>
        private static Material NewMaterial(Shader shader, Texture texture, string name, float smoothness, float metallic, Color tint)
        {
            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.DontSave
            };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.08f, 0.08f, 0.08f));
            return material;
        }

        // ------------------------------------------------------------- cover

        public bool HasTower(int side) => side >= 0 ? _rightTower : _leftTower;

        /// <summary>
        /// Swaps the intact gate for the broken one, or back again. If either object is null, only
        /// that object's toggle is skipped and GateOpen still changes.
        /// </summary>
        public void SetGateOpen(bool open)
        {
            GateOpen = open;
            if (_gate != null) _gate.SetActive(!open);
            if (_brokenGate != null) _brokenGate.SetActive(open);
        }

        /// <summary>
        /// While working, the beam swings on a sine at 4.2 radians per second. Its forward offset
        /// runs from -0.7 to 0.7 and it lifts by up to 0.12 at both extremes. For example, a sine
        /// of 1 gives (0, 2.27, 0.7). When not working it rests at (0, 2.15, 0).
        /// </summary>
        public void SetRamProgress(float progress, bool working)
        {
            if (RamBeam == null)
            {
                return;
            }
            float blow = working ? Mathf.Sin(Time.time * 4.2f) : 0f;
            RamBeam.localPosition = new Vector3(0f, 2.15f + Mathf.Abs(blow) * 0.12f, blow * 0.7f);
        }

        // ------------------------------------------------------------- models

        private GameObject PlaceModel(string key, Transform parent, Vector3 localPosition)
        {
            // The override is asked with a one-element key array. A null delegate or a null answer
            // places nothing and returns null.
            GameObject source = ModelOverride?.Invoke(new[] { key });
            if (source == null)
            {
                return null;
            }
            // Keeping world position false makes the local position set below relative to the
            // parent.
            GameObject model = UnityEngine.Object.Instantiate(source, parent, false);
            model.name = "Model " + key;
            model.transform.localPosition = localPosition;
            // Activated explicitly in case the source is an inactive template.
            model.SetActive(true);
            // The true flag includes inactive descendants, so every part of the model ends up on
            // Root's layer. This needs Root, so it only works once Build has created it.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = Root.layer;
            }
            return model;
        }

        /// <summary>
        /// The search includes root itself and inactive children. The first name match in
        /// GetComponentsInChildren order wins, and null means no match.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        // ----------------------------------------------- set pieces worth framing

        /// <summary>The gaol: a stone keep with a barred cell row, a guard table and its own doorway.</summary>
        private void Gaol(Batch shell, SiegeRect rect, bool doorEast)
        {
            Block(rect.Expanded(0.4f));
            // Recording the footprint in _townSolids, GaolRect and HasGaol lets PickAlleys keep
            // fire barrels at least 6 units clear of the gaol.
            _townSolids.Add(rect);
            GaolRect = rect;
            HasGaol = true;
            Batch inside = new Batch();
            Batch flames = new Batch();
            // side is +1 for an east door and -1 for a west one, and X(depth) measures inward from
            // the inner face of the front wall. For a rect spanning X 10 to 20 with an east door:
            // doorX = 20, front = 19.3, backX = 10.7, interior = 8.6 and X(1.4) = 17.9.
            float side = doorEast ? 1 : -1;
            float midZ = rect.CenterZ;
            float doorX = doorEast ? rect.MaxX : rect.MinX;
            float front = doorX - side * 0.7f;
            float X(float depth) => front - side * depth;
            float backX = (doorEast ? rect.MinX : rect.MaxX) + side * 0.7f;
            float innerMinZ = rect.MinZ + 0.7f;
            float innerMaxZ = rect.MaxZ - 0.7f;
            float interior = Mathf.Abs(front - backX);
            // The navigation doorway runs from 2.5 inside the front face to 4.5 outside the door,
            // and 8 past each side of the 2.4-wide opening in Z. In the example above that is X
            // 16.8 to 24.5. Min and Max keep it valid for either door side.
            _navDoors.Add(new SiegeRect(
                Mathf.Min(front - side * 2.5f, doorX + side * 4.5f),
                Mathf.Max(front - side * 2.5f, doorX + side * 4.5f),
                midZ - 1.2f - 8f,
                midZ + 1.2f + 8f));

            // Shell walls.
            Block(shell, SiegeMat.CastleStone, V(rect.MinX, 0f, rect.MinZ), V(rect.MaxX, 4.6f, rect.MinZ + 0.7f), false);
            // Walls are 0.7 thick and 4.6 high. The front wall is split around a 2.4-wide doorway
            // (midZ ± 1.2) and closed above 2.9 by the lintel block.
            Block(shell, SiegeMat.CastleStone, V(rect.MinX, 0f, rect.MaxZ - 0.7f), V(rect.MaxX, 4.6f, rect.MaxZ), false);
            // Min and Max order the corners so the same blocks work whichever way side points.
            float backMin = Mathf.Min(backX, backX - side * 0.7f);
            float backMax = Mathf.Max(backX, backX - side * 0.7f);
            Block(shell, SiegeMat.CastleStone, V(backMin, 0f, rect.MinZ + 0.7f), V(backMax, 4.6f, rect.MaxZ - 0.7f), false);
            float frontMin = Mathf.Min(doorX, front);
            float frontMax = Mathf.Max(doorX, front);
            Block(shell, SiegeMat.CastleStone, V(frontMin, 0f, rect.MinZ + 0.7f), V(frontMax, 4.6f, midZ - 1.2f), false);
            Block(shell, SiegeMat.CastleStone, V(frontMin, 0f, midZ + 1.2f), V(frontMax, 4.6f, rect.MaxZ - 0.7f), false);
            Block(shell, SiegeMat.CastleStone, V(frontMin, 2.9f, midZ - 1.2f), V(frontMax, 4.6f, midZ + 1.2f), true);
            StoneRow(shell, SiegeMat.Fieldstone, V(rect.MinX - 0.1f, 0f, rect.MinZ), V(rect.MaxX + 0.1f, 0f, rect.MinZ), Vector3.back, -0.05f, 0.8f, 0.3f, 0.2f, 701);
            StoneRow(shell, SiegeMat.Fieldstone, V(rect.MaxX + 0.1f, 0f, rect.MaxZ), V(rect.MinX - 0.1f, 0f, rect.MaxZ), Vector3.forward, -0.05f, 0.8f, 0.3f, 0.2f, 702);
            // Each corner's two signs point away from the building, so the quoins stand proud on
            // the outside of all four corners.
            Quoins(shell, V(rect.MinX, 0f, rect.MinZ), -1f, -1f, 0.5f, 4.6f, 703);
            Quoins(shell, V(rect.MaxX, 0f, rect.MinZ), 1f, -1f, 0.5f, 4.6f, 704);
            Quoins(shell, V(rect.MaxX, 0f, rect.MaxZ), 1f, 1f, 0.5f, 4.6f, 705);
            Quoins(shell, V(rect.MinX, 0f, rect.MaxZ), -1f, 1f, 0.5f, 4.6f, 706);
            // The roof rests on the wall tops at 4.6, spans the full X width and runs the full Z
            // length, with stone gables at both ends.
            RoofOn(shell, new RoofSpec
            {
                Cover = RoofCover.Slate,
                HalfSpan = (rect.MaxX - rect.MinX) * 0.5f,
                Length = rect.MaxZ - rect.MinZ,
                Rise = 2.6f,
                Eaves = 0.5f,
                EndsMin = 0.45f,
                EndsMax = 0.45f,
                Gable = SiegeMat.CastleStone,
                WindowRing = SiegeMat.Fieldstone,
                GableMin = true,
                GableMax = true
            }, V(rect.CenterX, 4.6f, midZ), false, 707);

            // Front door, standing open against the wall.
            Vector3 door = V(doorX + side * 0.3f, 0f, midZ + 1.2f);
            // The open leaf lies 0.3 outside the wall and runs 2.3 along Z from the doorway's
            // edge. It tops out at 2.85, just under the 2.9 lintel.
            Block(shell, SiegeMat.DoorWood, V(Mathf.Min(door.x, door.x + side * 0.1f), 0.02f, midZ + 1.2f + 0.02f),
                V(Mathf.Max(door.x, door.x + side * 0.1f), 2.9f - 0.05f, midZ + 1.2f + 2.3f), false);
            // The three straps at 0.5, 1.45 and 2.4 stand 0.14 proud, against the leaf's 0.1, so
            // they show on its face.
            foreach (float band in new[] { 0.5f, 1.45f, 2.4f })
            {
                Block(shell, SiegeMat.Iron, V(Mathf.Min(door.x, door.x + side * 0.14f), band - 0.05f, midZ + 1.2f + 0.05f),
                    V(Mathf.Max(door.x, door.x + side * 0.14f), band + 0.05f, midZ + 1.2f + 2.25f), false);
            }

            // Barred windows along the front wall, clear of the doorway.
            for (float windowZ = rect.MinZ + 1.6f; windowZ < rect.MaxZ - 1.2f; windowZ += 2.4f)
            {
                // Windows within 2.1 of the doorway's centre are skipped. With MinZ 0 and MaxZ 12,
                // the loop tries Z 1.6, 4.0, 6.4 and 8.8, drops 4.0 and 6.4, and keeps 1.6 and
                // 8.8.
                if (Mathf.Abs(windowZ - midZ) > 2.1f)
                {
                    Vector3 window = V(doorX, 3.2f, windowZ);
                    // outward points away from the door wall and along runs across it. The dark
                    // pane sits 0.02 out from the wall face so it does not fight with the stone.
                    Vector3 outward = V(side, 0f, 0f);
                    Vector3 along = V(0f, 0f, -side);
                    Face(shell, SiegeMat.Shadow, outward,
                        window - along * 0.25f - Vector3.up * 0.3f + outward * 0.02f,
                        window + along * 0.25f - Vector3.up * 0.3f + outward * 0.02f,
                        window + along * 0.25f + Vector3.up * 0.3f + outward * 0.02f,
                        window - along * 0.25f + Vector3.up * 0.3f + outward * 0.02f);
                    foreach (float bar in new[] { -0.12f, 0f, 0.12f })
                    {
                        OBox(shell, SiegeMat.Iron, window + along * bar + outward * 0.05f, along, Vector3.up, outward, V(0.04f, 0.6f, 0.04f), false);
                    }
                    OBox(shell, SiegeMat.Fieldstone, window - Vector3.up * 0.42f + outward * 0.1f, along, Vector3.up, outward, V(0.85f, 0.2f, 0.26f), true);
                    OBox(shell, SiegeMat.Fieldstone, window + Vector3.up * 0.42f + outward * 0.08f, along, Vector3.up, outward, V(0.9f, 0.24f, 0.2f), false);
                    foreach (float jamb in new[] { -1f, 1f })
                    {
                        OBox(shell, SiegeMat.Fieldstone, window + along * jamb * 0.38f + outward * 0.07f, along, Vector3.up, outward, V(0.24f, 0.62f, 0.18f), false);
                    }
                }
            }

            // Frames the 2.4-wide, 2.9-high doorway on the outside face.
            Jambs(shell, V(doorX, 0f, midZ), V(0f, 0f, -side), Vector3.up, V(side, 0f, 0f), 1.2f, 2.9f, 0.5f, 0.34f, 0.2f);
            OBox(shell, SiegeMat.Fieldstone, V(doorX + side * 0.12f, 3.15f, midZ), V(0f, 0f, -side), Vector3.up, V(side, 0f, 0f), V(3.5f, 0.5f, 0.3f), true);
            // Two torches flank the doorway outside, one past each edge of the opening.
            Torch(shell, flames, V(doorX + side * 0.02f, 2.5f, midZ - 1.2f - 0.7f), V(side, 0f, 0f));
            Torch(shell, flames, V(doorX + side * 0.02f, 2.5f, midZ + 1.2f + 2.6f), V(side, 0f, 0f));
            // The threshold slab is 0.05 high and reaches 0.3 past the wall on the door side.
            Block(shell, SiegeMat.Fieldstone, V(frontMin - (doorEast ? 0f : 0.3f), 0f, midZ - 1.2f), V(frontMax + (doorEast ? 0.3f : 0f), 0.05f, midZ + 1.2f), false);

            // The walls are 4.6 high, so each collider is centred at 2.3.
            BoxCollider("Gaol wall", V(rect.CenterX, 2.3f, rect.MinZ + 0.35f), V(rect.MaxX - rect.MinX, 4.6f, 0.7f), null);
            BoxCollider("Gaol wall", V(rect.CenterX, 2.3f, rect.MaxZ - 0.35f), V(rect.MaxX - rect.MinX, 4.6f, 0.7f), null);
            BoxCollider("Gaol wall", V((backMin + backMax) * 0.5f, 2.3f, midZ), V(0.7f, 4.6f, innerMaxZ - innerMinZ), null);
            // The front-wall colliders cover only Z from innerMinZ to the doorway edges, which
            // leaves the 2.4-wide opening walkable.
            BoxCollider("Gaol wall", V((frontMin + frontMax) * 0.5f, 2.3f, (innerMinZ + midZ - 1.2f) * 0.5f), V(0.7f, 4.6f, midZ - 1.2f - innerMinZ), null);
            BoxCollider("Gaol wall", V((frontMin + frontMax) * 0.5f, 2.3f, (midZ + 1.2f + innerMaxZ) * 0.5f), V(0.7f, 4.6f, innerMaxZ - midZ - 1.2f), null);
            // The lintel spans 2.9 to 4.6, so it is 1.7 tall and centred at 3.75.
            BoxCollider("Gaol lintel", V((frontMin + frontMax) * 0.5f, 3.75f, midZ), V(0.7f, 4.6f - 2.9f, 2.4f), null);
            // The door leaf collider matches the open leaf, 0.14 thick and 2.3 long.
            BoxCollider("Gaol door leaf", V(door.x + side * 0.05f, 1.45f, midZ + 1.2f + 1.15f), V(0.14f, 2.9f, 2.3f), null);
            // The ceiling slab spans 3.6 to 3.9 over the whole footprint.
            BoxCollider("Gaol ceiling", V(rect.CenterX, 3.75f, midZ), V(rect.MaxX - rect.MinX, 0.3f, rect.MaxZ - rect.MinZ), null);

            // Floor, ceiling and beams.
            float floorMin = Mathf.Min(front, backX);
            float floorMax = Mathf.Max(front, backX);
            Face(inside, SiegeMat.StoneDark, Vector3.up, V(floorMin, 0.03f, innerMinZ), V(floorMax, 0.03f, innerMinZ), V(floorMax, 0.03f, innerMaxZ), V(floorMin, 0.03f, innerMaxZ));
            Face(inside, SiegeMat.Planks, Vector3.down, V(floorMin, 3.6f, innerMinZ), V(floorMax, 3.6f, innerMinZ), V(floorMax, 3.6f, innerMaxZ), V(floorMin, 3.6f, innerMaxZ));
            // Cross beams sit every 1.8, starting 0.9 in from the inner face of the end wall.
            for (float beamZ = innerMinZ + 0.9f; beamZ < innerMaxZ - 0.4f; beamZ += 1.8f)
            {
                Block(inside, SiegeMat.Timber, V(floorMin, 3.3f, beamZ - 0.13f), V(floorMax, 3.6f, beamZ + 0.13f), false);
            }

            // Three cells behind one bar line, split by stone partitions.
            float barsDepth = interior - 2.5f;
            // The bar line stands 2.5 in front of the back wall. In the example, barsDepth = 6.1
            // and barsX = 13.2, with backX at 10.7.
            float barsX = X(barsDepth);
            // The inner Z span splits into three equal cells, with partitions at one and two
            // thirds running from the bars to the back wall.
            float cellWidth = (innerMaxZ - innerMinZ) / 3f;
            for (int partition = 1; partition < 3; partition++)
            {
                float partitionZ = innerMinZ + partition * cellWidth;
                float low = Mathf.Min(barsX, backX);
                float high = Mathf.Max(barsX, backX);
                Block(inside, SiegeMat.StoneDark, V(low, 0f, partitionZ - 0.15f), V(high, 3.6f, partitionZ + 0.15f), false);
                BoxCollider("Gaol partition", V((low + high) * 0.5f, 1.8f, partitionZ), V(high - low, 3.6f, 0.3f), null);
            }
            // Top and bottom rails run the whole bar line across all three cells.
            Block(inside, SiegeMat.Iron, V(barsX - 0.04f, 2.55f, innerMinZ), V(barsX + 0.04f, 2.65f, innerMaxZ), false);
            Block(inside, SiegeMat.Iron, V(barsX - 0.04f, 0.05f, innerMinZ), V(barsX + 0.04f, 0.15f, innerMaxZ), false);
            for (int cell = 0; cell < 3; cell++)
            {
                float cellMin = innerMinZ + cell * cellWidth;
                float cellMax = cellMin + cellWidth;
                float gapMin = cellMin + 0.35f;
                float gapMax = gapMin + 1.3f;
                // Only the middle cell gets a door.
                bool hasDoor = cell == 1;
                for (float barZ = cellMin + 0.12f; barZ < cellMax - 0.08f; barZ += 0.2f)
                {
                    // Bars stand every 0.2. In the middle cell they are left out across the
                    // 1.3-wide gap from cellMin + 0.35, with 0.02 of slack on each side.
                    if (barZ < gapMin - 0.02f || barZ > gapMax + 0.02f || !hasDoor)
                    {
                        Log(inside, SiegeMat.Iron, V(barsX, 0.05f, barZ), V(barsX, 2.65f, barZ), 0.025f, 5, false, null);
                    }
                }
                // The bed lies 1.25 behind the bars, halfway between them and the back wall.
                float bedX = X(barsDepth + 1.25f);
                Face(inside, SiegeMat.Hay, Vector3.up, V(bedX - 0.6f, 0.05f, cellMin + 0.5f), V(bedX + 0.6f, 0.05f, cellMin + 0.5f), V(bedX + 0.6f, 0.05f, cellMax - 0.5f), V(bedX - 0.6f, 0.05f, cellMax - 0.5f));
                Frustum(inside, SiegeMat.Planks, V(X(interior - 0.3f), 0f, cellMax - 0.4f), 0.16f, 0.19f, 0.3f, 8, true, false, 0f);
                // The two iron rods meet at height 1.2 on the back wall, making a V-shaped
                // shackle.
                Beam(inside, SiegeMat.Iron, V(backX - side * 0.05f, 2f, cellMin + 1f), V(backX - side * 0.05f, 1.2f, cellMin + 1.3f), 0.03f, 0.03f);
                Beam(inside, SiegeMat.Iron, V(backX - side * 0.05f, 2f, cellMin + 1.6f), V(backX - side * 0.05f, 1.2f, cellMin + 1.3f), 0.03f, 0.03f);
                if (!hasDoor)
                {
                    // Cells without a door get one solid bar collider. The door cell gets two,
                    // leaving the gap to the door's own collider.
                    BoxCollider("Gaol bars", V(barsX, 1.35f, (cellMin + cellMax) * 0.5f), V(0.12f, 2.7f, cellMax - cellMin), null);
                }
                else
                {
                    BoxCollider("Gaol bars", V(barsX, 1.35f, (cellMin + gapMin) * 0.5f), V(0.12f, 2.7f, gapMin - cellMin), null);
                    BoxCollider("Gaol bars", V(barsX, 1.35f, (gapMax + cellMax) * 0.5f), V(0.12f, 2.7f, cellMax - gapMax), null);
                    // The door's origin is the hinge at gapMin on the bar line. Its bars are built
                    // locally from 0.1 to 1.3 along Z, so rotating this transform swings the leaf
                    // about the hinge.
                    GameObject cellDoor = Child("Gaol cell door", Root.transform);
                    cellDoor.transform.localPosition = V(barsX, 0f, gapMin);
                    Batch doorBars = new Batch();
                    for (float barZ = 0.1f; barZ < 1.3f; barZ += 0.2f)
                    {
                        Log(doorBars, SiegeMat.Iron, V(0f, 0.08f, barZ), V(0f, 2.5f, barZ), 0.028f, 5, false, null);
                    }
                    foreach (float rail in new[] { 0.15f, 1.3f, 2.45f })
                    {
                        Block(doorBars, SiegeMat.Iron, V(-0.04f, rail - 0.05f, 0.02f), V(0.04f, rail + 0.05f, 1.28f), false);
                    }
                    Box(doorBars, SiegeMat.Iron, V(side * 0.06f, 1.15f, 1.15f), V(0.08f, 0.22f, 0.12f), false);
                    Emit("Gaol cell door bars", doorBars, cellDoor.transform, true, false);
                    // The collider sits in the door's local space, so it swings with the leaf.
                    UnityEngine.BoxCollider doorCollider = cellDoor.AddComponent<UnityEngine.BoxCollider>();
                    doorCollider.center = V(0f, 1.3f, 0.65f);
                    doorCollider.size = V(0.12f, 2.6f, 1.3f);
                    _gaolCellDoor = cellDoor.transform;
                    // The swing is ±95 degrees, with its sign following the door side. Both door
                    // fields are set before the SetGaolCellDoor(0f) call that follows the loop.
                    _gaolCellSwing = side * 95f;
                    // The exit point is 0.9 in front of the bars, in the middle of the door gap.
                    GaolCellExit = V(X(barsDepth - 0.9f), 0f, (gapMin + gapMax) * 0.5f);
                    // The prisoner stands mid-cell, 1.375 behind the bars, facing the front of the
                    // building.
                    Post(TownPostKind.Prisoner, V(X(barsDepth + 1.375f), 0f, (cellMin + cellMax) * 0.5f), V(side, 0f, 0f));
                }
            }
            SetGaolCellDoor(0f);

            // Gaoler's table with stools.
            float tableZ = midZ - 1.9f;
            // The table sits 1.4 in from the front wall and 1.9 to one side of the doorway's
            // centre.
            Vector3 table = V(X(1.4f), 0f, tableZ);
            Box(inside, SiegeMat.Planks, table + V(0f, 0.74f, 0f), V(1.1f, 0.07f, 0.8f), false);
            foreach (float legX in new[] { -1f, 1f })
            {
                foreach (float legZ in new[] { -1f, 1f })
                {
                    Box(inside, SiegeMat.Timber, table + V(legX * 0.45f, 0.37f, legZ * 0.3f), V(0.08f, 0.74f, 0.08f), false);
                }
            }
            Disc(inside, SiegeMat.Iron, SiegeMat.Iron, table + V(0.2f, 0.79f, 0.1f), Vector3.up, 0.08f, 8);
            Frustum(inside, SiegeMat.Brick, table + V(-0.25f, 0.78f, -0.1f), 0.07f, 0.05f, 0.2f, 8, true, false, 0f);
            foreach (float stool in new[] { -1f, 1f })
            {
                Frustum(inside, SiegeMat.Timber, table + V(side * 0.2f, 0f, stool * 0.75f), 0.18f, 0.16f, 0.45f, 6, true, false, 0f);
            }
            BoxCollider("Gaol table", table + V(0f, 0.4f, 0f), V(1.2f, ScaffoldHeight, 0.9f), null);
            // The casks go in the front corner at the far end of the room from the table.
            Barrels(inside, V(X(0.6f), 0f, innerMaxZ - 0.6f), 9);
            BoxCollider("Gaol casks", V(X(0.6f), 0.5f, innerMaxZ - 0.6f), V(2.4f, 1f, 1f), null);

            // Spear rack beside the door.
            Vector3 rack = V(front - side * 0.12f, 0f, midZ - 1.2f - 1.1f);
            // The rack rail is 1.2 high. The four spears below are spaced 0.27 apart, and their
            // tops lean 0.08 deeper into the room.
            Beam(inside, SiegeMat.Timber, rack + V(0f, 1.2f, -0.5f), rack + V(0f, 1.2f, 0.5f), 0.08f, 0.08f);
            for (int spear = 0; spear < 4; spear++)
            {
                Beam(inside, SiegeMat.Timber, rack + V(0f, 0f, -0.4f + spear * 0.27f), rack + V(-side * 0.08f, 2.2f, -0.4f + spear * 0.27f), 0.04f, 0.04f);
            }

            Torch(inside, flames, V(X(barsDepth - 0.4f), 2.3f, innerMinZ + 0.02f), Vector3.forward);
            Torch(inside, flames, V(front - side * 0.02f, 2.3f, midZ + 1.2f + 0.6f), V(-side, 0f, 0f));
            // Each night light starts disabled and is only collected in GaolLights here.
            NightLight(GaolLights, V(X(1.6f), 2.6f, midZ - 1.4f), 7f, 1.2f);
            NightLight(GaolLights, V(X(barsDepth - 0.7f), 2.6f, midZ + 0.8f), 7f, 1.1f);
            NightLight(GaolLights, V(doorX + side * 1.5f, 3.2f, midZ), 9f, 1.1f);
            // GaolEntrance is 0.9 inside the front wall and GaolDoorFront is 2.4 outside it, both
            // on the doorway's centre line.
            GaolEntrance = V(X(0.9f), 0f, midZ);
            GaolDoorFront = V(doorX + side * 2.4f, 0f, midZ);
            // Seven guard posts: three inside (at the table and at each end of the bar line) and
            // four outside around the door.
            Post(TownPostKind.GaolGuard, V(X(1.4f), 0f, midZ - 0.8f), V(-side * 0.3f, 0f, -1f));
            Post(TownPostKind.GaolGuard, V(X(barsDepth - 0.75f), 0f, innerMinZ + 0.8f), Vector3.forward);
            Post(TownPostKind.GaolGuard, V(doorX + side * 1.2f, 0f, midZ - 2f), V(side, 0f, 0f));
            Post(TownPostKind.GaolGuard, V(doorX + side * 1.2f, 0f, midZ + 3.8f), V(side, 0f, 0f));
            Post(TownPostKind.GaolGuard, V(doorX + side * 1.6f, 0f, rect.MinZ + 0.5f), V(0.3f, 0f, -1f));
            Post(TownPostKind.GaolGuard, V(X(barsDepth - 0.75f), 0f, innerMaxZ - 0.8f), Vector3.back);
            Post(TownPostKind.GaolGuard, V(doorX + side * 3.6f, 0f, rect.MaxZ + 1f), V(0.3f, 0f, 1f));
            Emit("Gaol inside", inside, Root.transform, true, false);
            Emit("Gaol flames", flames, Root.transform, false, false);
        }

        /// <summary>Picks up to three enclosed town corners and puts a fire barrel in each.</summary>
        private void PickAlleys(TownWalkGrid walk)
        {
            // The list is cleared first, so a repeat call replaces earlier picks. A castle, or a
            // missing walk grid, leaves it empty and builds no barrels.
            TownAlleys.Clear();
            if (Castle || walk == null)
            {
                return;
            }
            float radius = TownLayout.Radius(false);
            List<KeyValuePair<float, Vector3>> candidates = new List<KeyValuePair<float, Vector3>>();
            for (int node = 0; node < walk.Nodes.Count; node++)
            {
                Vector3 spot = walk.Nodes[node];
                float distance = new Vector2(spot.x, spot.z).magnitude;
                // A node is kept only 26 to radius - 9 from the centre, at least 8 off the Z axis
                // and 7 off the X axis, and outside the keep.
                if (distance < 26f || distance > radius - 9f || Mathf.Abs(spot.x) < 8f || Mathf.Abs(spot.z) < 7f || InsideKeep(spot))
                {
                    continue;
                }
                if (HasGaol && GaolRect.Expanded(6f).Contains(spot.x, spot.z))
                {
                    continue;
                }
                int blocked = 0;
                int samples = 0;
                // Integer offsets inside a radius-4 disc give 49 samples. The 4.01 bound guards
                // against float drift at the last step. The centre sample is always counted, so
                // samples is never zero.
                for (float dx = -4f; dx <= 4.01f; dx++)
                {
                    for (float dz = -4f; dz <= 4.01f; dz++)
                    {
                        if (dx * dx + dz * dz > 16f)
                        {
                            continue;
                        }
                        samples++;
                        if (!walk.Clear(spot + V(dx, 0f, dz)))
                        {
                            blocked++;
                        }
                    }
                }
                // enclosure is the blocked fraction plus a per-node hash scaled by 0.05, which
                // separates equal scores. With 49 samples, 18 blocked gives 0.367 and passes. 17
                // blocked gives 0.347 and passes only if the hash adds at least 0.003.
                float enclosure = (float)blocked / samples + TownHash(node, 301) * 0.05f;
                // The node must also link to at least one other node.
                if (enclosure >= 0.35f && walk.Links[node].Count >= 1)
                {
                    candidates.Add(new KeyValuePair<float, Vector3>(enclosure, spot));
                }
            }
            // Sorting by descending enclosure lets the greedy pick below take the most shut-in
            // corners first.
            candidates.Sort((a, b) => b.Key.CompareTo(a.Key));

            foreach (KeyValuePair<float, Vector3> candidate in candidates)
            {
                // Takes at most three spots, each at least 34 from every spot already taken. That
                // can leave fewer than three.
                if (TownAlleys.Count >= 3)
                {
                    break;
                }
                bool apart = true;
                foreach (TownSpot taken in TownAlleys)
                {
                    if ((taken.Position - candidate.Value).magnitude < 34f)
                    {
                        apart = false;
                    }
                }
                if (!apart)
                {
                    continue;
                }
                // Adds up the unit directions, at eight 45-degree steps, whose point 3 ahead is
                // clear. The sum points toward the open side. If nothing is clear, or the sum
                // nearly cancels, facing falls back to forward.
                Vector3 open = Vector3.zero;
                for (int step = 0; step < 8; step++)
                {
                    float angle = step * Mathf.PI / 4f;
                    Vector3 direction = V(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    if (walk.Clear(candidate.Value + direction * 3f))
                    {
                        open += direction;
                    }
                }
                TownAlleys.Add(new TownSpot
                {
                    Position = candidate.Value,
                    Facing = open.sqrMagnitude > 0.01f ? open.normalized : Vector3.forward
                });
            }

            Batch barrels = new Batch();
            Batch fires = new Batch();
            foreach (TownSpot alley in TownAlleys)
            {
                // The barrel goes 1.3 behind the spot, away from the open side and into the
                // enclosed corner.
                Vector3 barrel = alley.Position - alley.Facing * 1.3f;
                Frustum(barrels, SiegeMat.Iron, barrel, 0.32f, 0.34f, 0.85f, 10, false, false, 0f);
                Frustum(barrels, SiegeMat.Shadow, barrel + V(0f, 0.8f, 0f), 0.3f, 0.29f, 0.04f, 10, true, false, 0f);
                for (int tongue = 0; tongue < 4; tongue++)
                {
                    // The four tongues sit in a 2 by 2 grid at ±0.1, with heights 0.5, 0.44, 0.38
                    // and 0.32. tongue % 2 picks the X column and integer tongue / 2 picks the Z
                    // row.
                    Flame(fires, barrel + V((tongue % 2 - 0.5f) * 0.2f, 0.84f, (tongue / 2 - 0.5f) * 0.2f), 0.5f - tongue * 0.06f, 0.14f);
                }
                BoxCollider("Alley fire barrel", barrel + V(0f, 0.45f, 0f), V(0.7f, 0.9f, 0.7f), null);
                NightLight(AlleyLights, barrel + V(0f, 1.6f, 0f), 9f, 1.3f);
            }
            Emit("Alley barrels", barrels, Root.transform, true, false);
            Emit("Alley flames", fires, Root.transform, false, false);
        }

        /// <summary>Point lights the timing rota switches without changing the layout.</summary>
        private void NightLight(List<Light> into, Vector3 local, float range, float intensity)
        {
            // Each light is a disabled point light without shadows, in the hall colour. It stays
            // dark until something enables the instance held in the given list.
            GameObject glow = Child("Night light", Root.transform);
            glow.transform.localPosition = local;
            Light point = glow.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = HallLightColour;
            point.range = range;
            point.intensity = intensity;
            point.shadows = LightShadows.None;
            point.enabled = false;
            into.Add(point);
        }
    }
}
