/*
 * Turns a timeline time into a frame of the intro and supplies the tools the shots use to build
 * it. A* search over the town grid finds routes, which are pulled tight into straight legs that
 * can be measured and walked. Evaluate clamps and freezes the clock, resets every actor and prop,
 * sets the grey, tint and fire state, and then hands off to exactly one shot method. The staging
 * helpers switch scenery sets, light the scene, aim the camera and pin props to heads and hands.
 * Easing curves, noise and procedural body poses drive the motion. Grey, Tint and Fire cache their
 * last value, so repeating a call each frame costs nothing.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core;
using TabsBannerlord.MapPresentation;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    public sealed partial class IntroStage : IDisposable
    {
        // ---- routes on the town grid --------------------------------------
        private List<Vector3> FindPath(Vector2Int from, Vector2Int to)
        {
            // A* search over the GridW×GridH cells with eight neighbours. cost holds the best
            // known distance from the start, cameFrom holds the predecessor used to rebuild the
            // path, and closed marks cells whose shortest distance is final.
            int w = GridW, h = GridH;
            var cost = new float[w, h];
            var cameFrom = new Vector2Int[w, h];
            var closed = new bool[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    cost[x, y] = float.MaxValue;

            // Entries are ordered by estimated total cost, with ties broken by cell index. Without
            // that tie-break, SortedSet would treat two different cells with equal scores as
            // duplicates and drop one. A cell can sit in the set more than once with older, worse
            // scores; the closed check below discards those stale entries.
            var open = new SortedSet<KeyValuePair<float, int>>(Comparer<KeyValuePair<float, int>>.Create(
                (p, q) => p.Key == q.Key ? p.Value.CompareTo(q.Value) : p.Key.CompareTo(q.Key)));
            // The straight-line distance never exceeds the true cost of straight and diagonal
            // steps, so the first time `to` is popped its path is the shortest.
            Func<Vector2Int, float> guess = c => Vector2.Distance(c, to);
            cost[from.x, from.y] = 0;
            open.Add(new KeyValuePair<float, int>(guess(from), from.x * h + from.y));
            bool found = false;
            while (open.Count > 0)
            {
                var top = open.Min;
                open.Remove(top);
                // Unpacks the index x*h+y; with h = 20, the index 47 gives cell (2, 7).
                var cell = new Vector2Int(top.Value / h, top.Value % h);
                if (closed[cell.x, cell.y]) continue;
                closed[cell.x, cell.y] = true;
                if (cell == to)
                {
                    found = true;
                    break;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var next = new Vector2Int(cell.x + dx, cell.y + dy);
                        if (!Free(next) || closed[next.x, next.y]) continue;
                        // no cutting a corner past a blocked cell
                        if (dx != 0 && dy != 0
                            && (!Free(new Vector2Int(cell.x + dx, cell.y)) || !Free(new Vector2Int(cell.x, cell.y + dy))))
                            continue;
                        // A diagonal step costs √2 ≈ 1.4142 and a straight step costs 1.
                        float g = cost[cell.x, cell.y] + (dx != 0 && dy != 0 ? 1.4142f : 1f);
                        // Only a strictly cheaper route to a neighbour replaces its cost and
                        // predecessor and queues it again.
                        if (g >= cost[next.x, next.y]) continue;
                        cost[next.x, next.y] = g;
                        cameFrom[next.x, next.y] = cell;
                        open.Add(new KeyValuePair<float, int>(g + guess(next), next.x * h + next.y));
                    }
                }
            }
            // Returns null when `to` cannot be reached, so callers must handle a null route.
            if (!found) return null;

            // Walks the predecessors back from the goal. The start's own entry is never read,
            // because the loop stops on reaching it.
            var cells = new List<Vector2Int> { to };
            var back = to;
            while (back != from)
            {
                back = cameFrom[back.x, back.y];
                cells.Add(back);
            }
            cells.Reverse();

            // keep only the turns that a straight line cannot skip
            var route = new List<Vector3> { CellPoint(cells[0]) };
            // String-pulling: anchor is the last kept cell. While a straight line from the anchor
            // to cell i stays clear, the cells in between are dropped; otherwise cell i-1 becomes
            // a turn. With cells A,B,C,D, where A→D is blocked but A→C is clear, C is kept. When
            // from equals to, the route is two copies of the same point.
            int anchor = 0;
            for (int i = 2; i < cells.Count; i++)
            {
                if (Clear(cells[anchor], cells[i])) continue;
                anchor = i - 1;
                route.Add(CellPoint(cells[anchor]));
            }
            route.Add(CellPoint(cells[cells.Count - 1]));
            return route;
        }

        private bool Clear(Vector2Int a, Vector2Int b)
        {
            // Samples about three points per cell of distance. A length of 2 gives ceil(6)+1 = 7
            // steps, which is eight samples including both ends.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 3) + 1;
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, (float)i / steps);
                if (!Free(new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y))))
                    return false;
                // Checking the floored and ceiled cells as well as the rounded one means a line
                // that grazes the corner of a blocked cell counts as blocked.
                if (!Free(new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)))
                    || !Free(new Vector2Int(Mathf.CeilToInt(p.x), Mathf.CeilToInt(p.y))))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sums the leg lengths; a route with fewer than two points has length 0.
        /// </summary>
        private static float RouteLength(List<Vector3> route)
        {
            float length = 0;
            for (int i = 1; i < route.Count; i++)
                length += Vector3.Distance(route[i - 1], route[i]);
            return length;
        }

        /// <summary>
        /// Walks the legs, subtracting each leg's length from distance until the remainder falls
        /// inside a leg. heading is that leg's direction, and zero-length legs are skipped. Past
        /// the end it returns the last point with the last real leg's heading. A negative distance
        /// extrapolates backwards along the first leg.
        /// </summary>
        private static Vector3 AlongRoute(List<Vector3> route, float distance, out Vector3 heading)
        {
            heading = Vector3.forward;
            for (int i = 1; i < route.Count; i++)
            {
                var leg = route[i] - route[i - 1];
                float span = leg.magnitude;
                if (span < 1e-4f) continue;
                heading = leg / span;
                if (distance <= span) return route[i - 1] + heading * distance;
                distance -= span;
            }
            return route[route.Count - 1];
        }

        private float TownRadius => TownLayout.Radius(Options.Castle);
        private Vector3 RoadSpot => new Vector3(GridMargin, 0, -TownRadius - 14);
        private Vector3 WorldSpot => new Vector3(0, 0, -TownRadius * PlayerPoleFoot);
        /// <summary>
        /// Index 0 gets one position; every other index gets the second.
        /// </summary>
        private static Vector3 TrebuchetAt(int i)
            => i == 0 ? new Vector3(-40, 0, -66) : new Vector3(14, 0, -74);

        /// <summary>
        /// Each helper below turns a vector local to one scenery set into stage space by adding
        /// that set's anchor.
        /// </summary>
        private static Vector3 Dream(Vector3 v) { return PropsAt + DreamAt + v; }
        private static Vector3 Doorstep(Vector3 v) { return PropsAt + DoorstepAt + v; }
        private static Vector3 Steps(Vector3 v) { return PropsAt + StepsAt + v; }
        private static Vector3 Fire(Vector3 v) { return PropsAt + FireAt + v; }
        private static Vector3 Alley(Vector3 v) { return PropsAt + AlleyAt + v; }
        private static Vector3 Siege(Vector3 v) { return SiegeAt + v; }
        private static Vector3 Space(Vector3 v) { return SpaceAt + v; }
        private static Vector3 OnMap(Vector3 v) { return MapAt + v; }
        /// <summary>
        /// With no world, the size falls back to 300×200. Otherwise the width is the first row's
        /// length times the cell size and the depth is the row count times the cell size.
        /// </summary>
        private Vector2 MapSize => Options.World == null ? new Vector2(300, 200)
            : new Vector2((float)(Options.World.Rows[0].Length * Options.World.CellSize),
                (float)(Options.World.Rows.Count * Options.World.CellSize));

        // =====================================================================
        public IntroLook Evaluate(float time)
        {
            // Neutral defaults, which the shot methods then override.
            var v = new IntroLook
            {
                Wash = new Color(0.5f, 0.5f, 0.5f),
                Multiply = Color.white,
                Bloom = Color.white,
                FlashColor = Color.white,
                RainSpeed = 1,
            };
            // Before the stage is ready, the frame is fully faded and nothing is staged.
            if (!Ready)
            {
                v.Fade = 1;
                return v;
            }
            var t = Mathf.Clamp(time, 0, Length);

            // Freezes the scene clock: from 42.9 to 44.4 and from 121.6 onward, t holds still and
            // Frozen is set. The shot choice below uses the raw time, so at time 43.5 LaughShot
            // receives t = 42.9 and time = 43.5.
            if (t >= 42.9f && t < 44.4f) { v.Frozen = true; t = 42.9f; }
            if (t >= 121.6f) { v.Frozen = true; t = 121.6f; }
            v.SceneTime = t;
            // Reset runs first so that each shot starts with nothing shown and displays only what
            // it casts.
            Reset();
            Grey(time >= 44.4f && time < 94);
            // During 37.4–40.8 the map turns reddish and the flames grow. At t = 38.7, Seg gives
            // 0.5, Smooth gives 0.5 and ceil(6) gives 6 flame rings.
            bool falling = time >= 37.4f && time < 40.8f;
            Tint(falling ? new Color(0.55f, 0.22f, 0.15f)
                : time >= 94 && time < 104.5f ? new Color(1, 0.96f, 0.88f) : Color.white);
            Fire(falling ? Mathf.CeilToInt(Smooth(Seg(t, 37.4f, 40)) * 12) : 0);

            // Each branch tests only an upper bound, so the order of these branches decides which
            // shot owns each time span.
            if (time < 11) SpaceShot(t, ref v);
            else if (time < 17.5f) MapDive(t, ref v);
            else if (time < 27) RoadShot(t, ref v);
            else if (time < 37.4f) DreamShot(t, ref v);
            else if (time < 40.8f) BurnShot(t, ref v);
            else if (time < 44.4f) LaughShot(t, time, ref v);
            else if (time < 56.5f) RealityShot(t, ref v);
            else if (time < 67.5f) DoorstepShot(t, ref v);
            else if (time < 77) StepsShot(t, ref v);
            else if (time < 86) GettingUpShot(t, ref v);
            else if (time < 94) ResolveShot(t, ref v);
            else if (time < 104.5f) WorldShot(t, ref v);
            else WarShot(t, time, ref v);

            v.TitleAlpha = Smooth(Seg(time, 122, 122.8f));
            // The end fade runs from 1.2 s to 0.1 s before Length and never lowers a fade that a
            // shot has already set.
            v.Fade = Mathf.Max(v.Fade, Smooth(Seg(time, Length - 1.2f, Length - 0.1f)));
            return v;
        }

        // ---- discipline ---------------------------------------------------
        private void Reset()
        {
            // Hides every actor and its weapon and off-hand item, restores unit scale, clears the
            // silhouette, and hides the carried props and the glow light. Shots must call Cast
            // again for anything they show.
            foreach (var a in _actors)
            {
                a.Show(false);
                a.Root.localScale = Vector3.one;
                a.Silhouette(false, _black);
                if (a.Weapon != null) On(a.Weapon, false);
                if (a.OffHand != null) On(a.OffHand, false);
            }
            foreach (var p in new[] { _p.Crown, _p.Purse, _p.Bundle, _p.Bandage, _p.Stick, _p.Coin })
                On(p, false);
            _glow.enabled = false;
        }

        /// <summary>
        /// Activates only the set passed in and hides the other four; passing null hides them all.
        /// </summary>
        private void Sets(Transform active)
        {
            foreach (var s in new[] { _space, _mapSet, _townSet, _props, _siegeSet })
                On(s, s == active);
        }

        private void PropSet(Transform shown)
        {
            Sets(_props);
            bool hill = shown == _p.Hill;
            // The hill, throne, sun and banners show and hide as one group; every other prop set
            // shows only when it is the one passed in.
            On(_p.Hill, hill); On(_p.Throne, hill); On(_p.Sun, hill);
            foreach (var b in _p.Banners) On(b, hill);
            On(_p.FireSet, shown == _p.FireSet);
            On(_p.Alley, shown == _p.Alley);
            On(_p.Doorstep, shown == _p.Doorstep);
            On(_p.Steps, shown == _p.Steps);
        }

        private static void On(Transform t, bool on)
        {
            // Ignores null and calls SetActive only when the state actually changes.
            if (t != null && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
        }

        private void Grey(bool on)
        {
            // The cached flag means retexturing happens only when grey is switched on or off, not
            // every frame.
            if (_grey == on) return;
            _grey = on;
            _townGeometry?.UseGreyTextures(on);
            _propsGeometry?.UseGreyTextures(on);
        }

        private void Tint(Color tint)
        {
            // Does nothing when there is no map or the tint is unchanged.
            if (_map == null || _mapTint == tint) return;
            _mapTint = tint;
            _map.SetTint(tint);
        }

        private void Fire(int rings)
        {
            if (rings == _fireShown) return;
            _fireShown = rings;
            // Shows the first `rings` flames and hides the rest; 0 hides them all, and a count
            // above the number of flames shows them all.
            for (int i = 0; i < _flames.Count; i++) On(_flames[i], i < rings);
        }

        private void Light(Vector3 euler, Color colour, float intensity,
            Color ambient, Color sky, float fogDensity = 0, Color? fog = null)
        {
            _sun.transform.localRotation = Quaternion.Euler(euler);
            _sun.color = colour;
            _sun.intensity = intensity;
            // The sun is switched off when intensity is zero or below. Fog is enabled only for a
            // positive density, and its colour defaults to the sky colour.
            _sun.enabled = intensity > 0;
            _ambient = ambient;
            Camera.backgroundColor = sky;
            _fog = fogDensity > 0;
            _fogDensity = fogDensity;
            _fogColor = fog ?? sky;
        }

        private void Fill(Vector3 at, Color colour, float intensity, float range)
        {
            _glow.enabled = intensity > 0;
            _glow.transform.localPosition = at;
            _glow.color = colour;
            _glow.intensity = intensity;
            _glow.range = range;
        }

        private void Shoot(Vector3 eye, Vector3 target, float fov, float roll = 0f)
        {
            var fwd = target - eye;
            // Guards against an eye sitting on its target, where LookRotation would be given a
            // zero direction. The roll is applied about the view axis after the look rotation.
            if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.forward;
            Camera.transform.localPosition = eye;
            Camera.transform.localRotation = Quaternion.LookRotation(fwd, Vector3.up)
                * Quaternion.Euler(0, 0, roll);
            Camera.fieldOfView = fov;
        }

        private IntroActor Cast(IntroActor a, Vector3 at, float yaw, float scale = 1)
        {
            // A null actor is passed back as null. A cast actor is shown, placed, scaled and has
            // its lean cleared.
            if (a == null) return null;
            a.Show(true);
            a.Place(at, yaw);
            a.Root.localScale = Vector3.one * scale;
            a.Lean(Vector3.zero, Vector3.zero, 0);
            return a;
        }

        // ---- head places --------------------------------------------------
        private float HeadTop(IntroActor a)
            => a != null && _headTop.TryGetValue(a, out var v) ? v : .25f;

        // The top of a head, less `below`, in this root's own space; without
        // a head bone, the measured crown height over the body.
        private Vector3 HeadPoint(IntroActor a, Vector3 head, float below = 0)
        {
            if (a == null) return Vector3.zero;
            // k is the actor's world height scale relative to the stage root's, so that offsets
            // grow with the actor. An actor at scale 2 under a root at scale 1 gives k = 2.
            float k = a.Root.lossyScale.y / Mathf.Max(1e-4f, Root.transform.lossyScale.y);
            if (a.Head == null)
                return Root.transform.InverseTransformPoint(a.Body.position)
                       + Vector3.up * (_headCrown.TryGetValue(a, out var height) ? height : a.Height) * k;
            // The extra head angles are applied on top of the body's rotation, so the head point
            // tilts with the head.
            var rot = a.Body.rotation * Quaternion.Euler(head);
            var world = a.Head.position + rot * Vector3.up * (HeadTop(a) - below) * k;
            return Root.transform.InverseTransformPoint(world);
        }

        private void OnHead(Transform prop, IntroActor a, Vector3 head,
            Vector3 offset, Vector3 euler, float below = 0)
        {
            // The prop is hidden whenever the actor is missing or inactive.
            if (prop == null || a == null || !a.Root.gameObject.activeSelf)
            {
                On(prop, false);
                return;
            }
            On(prop, true);
            float k = a.Root.lossyScale.y / Mathf.Max(1e-4f, Root.transform.lossyScale.y);
            var rot = Quaternion.Inverse(Root.transform.rotation)
                * a.Body.rotation * Quaternion.Euler(head);
            // Uses the measured head size, or failing that HeadTop/0.42 clamped to 0.65–2.4. The
            // default HeadTop of 0.25 gives 0.595, which clamps to 0.65; the result is then
            // multiplied by k.
            float s = (_headSize.TryGetValue(a, out var measured)
                ? measured : Mathf.Clamp(HeadTop(a) / .42f, .65f, 2.4f)) * k;
            prop.localPosition = HeadPoint(a, head, below) + rot * offset * s;
            prop.localRotation = rot * Quaternion.Euler(euler);
            prop.localScale = Vector3.one * s;
        }

        private void InHand(Transform prop, IntroActor a, int side, Quaternion rotation, Vector3 offset)
        {
            // A negative side means the left hand; any other value means the right.
            var hand = a == null ? null : (side < 0 ? a.HandL : a.HandR);

            if (prop == null || hand == null || !a.Root.gameObject.activeSelf)
            {
                On(prop, false);
                return;
            }

            On(prop, true);
            float k = a.Root.lossyScale.y / Mathf.Max(1e-4f, Root.transform.lossyScale.y);
            // The offset is turned with the prop's own rotation and scaled with the actor before
            // being added to the hand position.
            prop.localPosition = Root.transform.InverseTransformPoint(hand.position) + rotation * offset * k;
            prop.localRotation = rotation;
            prop.localScale = Vector3.one * k;
        }

        private Vector3 HandPoint(IntroActor a, int side)
        {
            var hand = a == null ? null : (side < 0 ? a.HandL : a.HandR);
            // Without a hand bone, falls back to half the actor's height above its root position.
            return hand == null
                ? (a == null ? Vector3.zero : a.Root.localPosition + Vector3.up * a.Height * .5f)
                : Root.transform.InverseTransformPoint(hand.position);
        }

        /// <summary>
        /// Gives the elbow-to-hand direction, or the body's down direction when either bone is
        /// missing or the two coincide. The actor must not be null.
        /// </summary>
        private Vector3 Forearm(IntroActor a, int side)
        {
            var hand = side < 0 ? a.HandL : a.HandR;
            var elbow = side < 0 ? a.ElbowL : a.ElbowR;
            return hand == null || elbow == null || (hand.position - elbow.position).sqrMagnitude < 1e-6f
                ? a.Body.rotation * Vector3.down
                : (hand.position - elbow.position).normalized;
        }

        /// <summary>
        /// Kind 3 is held in the left hand, pointing backwards. Every other kind goes in the right
        /// hand, with kind 2 leaning more along the facing. raise, clamped to 0..1, swings the
        /// weapon up towards the body's up direction.
        /// </summary>
        private void Wield(IntroActor a, float raise = 0)
        {
            if (a == null || !a.Root.gameObject.activeSelf)
            {
                return;
            }

            var facing = a.Body.rotation * Vector3.forward;
            var up = a.Body.rotation * Vector3.up;
            var outward = a.Body.rotation * Vector3.right;

            if (a.Weapon != null)
            {
                if (a.WeaponKind == 3)
                {
                    InHand(a.Weapon, a, -1,
                        Quaternion.LookRotation(-facing, Vector3.Slerp(up, Forearm(a, -1), .25f)),
                        Vector3.zero);
                }
                else
                {
                    var forearm = Forearm(a, 1);
                    // at rest, along the arm and out through the palm
                    var rest = a.WeaponKind == 2
                        ? Vector3.Slerp((forearm * .3f + facing).normalized, up, Mathf.Clamp01(raise))
                        : Vector3.Slerp((forearm + facing * .9f).normalized, up, Mathf.Clamp01(raise));
                    // The forward axis is set perpendicular to the weapon's up axis. When the two
                    // are nearly parallel, the facing is used instead so the rotation stays
                    // defined.
                    var cross = Vector3.Cross(outward, rest);
                    if (cross.sqrMagnitude < 1e-4f) cross = facing;
                    InHand(a.Weapon, a, 1, Quaternion.LookRotation(cross.normalized, rest), Vector3.zero);
                }
            }
            if (a.OffHand != null)
            {
                // The off-hand item sits 0.08 in front of the left hand and faces the body's
                // facing.
                InHand(a.OffHand, a, -1, Quaternion.LookRotation(facing, up), new Vector3(0, 0, .08f));
            }
        }

        /// <summary>
        /// Gives 0 to 1 as t moves from a to b. When b ≤ a, it becomes a step at b. For example,
        /// Seg(38.7, 37.4, 40) = 0.5.
        /// </summary>
        private static float Seg(float t, float a, float b)
            => b <= a ? (t >= b ? 1 : 0) : Mathf.Clamp01((t - a) / (b - a));
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: flat at both ends, with 0.5 at 0.5.
            return x * x * (3 - 2 * x);
        }
        private static float EaseIn(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x;
        }
        private static float EaseOut(float x)
        {
            x = Mathf.Clamp01(x);
            return 1 - (1 - x) * (1 - x);
        }
        private static float EaseOut3(float x)
        {
            x = Mathf.Clamp01(x);
            return 1 - (1 - x) * (1 - x) * (1 - x);
        }
        // Springs about 1: overshoot and settle.
        private static float Spring(float tau, float frequency = 11, float damping = 6)
            => tau <= 0 ? 0 : 1 - Mathf.Exp(-damping * tau) * Mathf.Cos(frequency * tau);
        // 0 before `at`, exp-decay after.
        private static float Decay(float t, float at, float length)
            => t < at ? 0 : Mathf.Exp(-(t - at) / Mathf.Max(.001f, length));
        private static float Noise(float t, float seed)
            => Mathf.PerlinNoise(t, seed) * 2 - 1;       // -1..1, smooth
        /// <summary>
        /// Three noise channels with different seeds give independent wobble on each axis.
        /// </summary>
        private static Vector3 Shake(float t, float amount, float speed = 17)
            => new Vector3(Noise(t * speed, 1.3f), Noise(t * speed, 7.7f), Noise(t * speed, 4.1f)) * amount;
        // A deterministic 0..1 from an index, for scattering.
        private static float Hash(int i, int salt)
        {
            // Mixes the index and salt by multiplying and xor-shifting with wrapping integer
            // arithmetic. The low 24 bits are divided by 2^24, which gives a value in [0, 1).
            uint x = (uint)(i * 374761393 + salt * 668265263);
            x = (x ^ (x >> 13)) * 1274126177u;
            return ((x ^ (x >> 16)) & 0xffffff) / (float)0x1000000;
        }
        /// <summary>
        /// Catmull-Rom spline through timed keys, with the end keys doubled as outer control
        /// points. The first and last spans are eased, and two keys use smoothstep. Keys must be
        /// non-empty and ordered by T. With keys at 0, 1 and 2, t = 0.5 gives u = 0.1875 + 0.25 =
        /// 0.4375.
        /// </summary>
        private static Vector3 Glide(float t, params Key[] keys)
        {
            // Before the first key and after the last, the end values are held.
            if (t <= keys[0].T) return keys[0].V;
            if (t >= keys[keys.Length - 1].T) return keys[keys.Length - 1].V;
            int i = 0;
            while (i < keys.Length - 2 && t > keys[i + 1].T) i++;
            float u = Seg(t, keys[i].T, keys[i + 1].T);
            if (keys.Length == 2) u = Smooth(u);
            else if (i == 0) u = u * u * (2 - u) * .5f + u * .5f;                       // ease out
            else if (i == keys.Length - 2) u = u * (1.5f - .5f * u * u) * .5f + u * .5f; // ease in
            var p0 = keys[Mathf.Max(0, i - 1)].V;
            var p1 = keys[i].V;
            var p2 = keys[i + 1].V;
            var p3 = keys[Mathf.Min(keys.Length - 1, i + 2)].V;
            float u2 = u * u;
            float u3 = u2 * u;
            return .5f * ((2 * p1) + (-p0 + p2) * u + (2 * p0 - 5 * p1 + 4 * p2 - p3) * u2
                + (-p0 + 3 * p1 - 3 * p2 + p3) * u3);
        }

        private static Vector3 Hop(Vector3 a, Vector3 b, float u, float height)
        {
            // Moves linearly across and along a two-parabola arc whose peak is `height` above the
            // higher end. rise is the fraction of u at which the peak occurs. With both ends at y
            // = 0 and height 1, rise = 0.5, and u = 0.25 gives y = 1 − 0.5² = 0.75.
            var h = Vector3.Lerp(a, b, u);
            float top = Mathf.Max(a.y, b.y) + height;
            float up = top - a.y;
            float down = top - b.y;
            float rise = Mathf.Sqrt(up) / (Mathf.Sqrt(up) + Mathf.Sqrt(Mathf.Max(.0001f, down)));
            h.y = u < rise
                ? top - up * (1 - u / rise) * (1 - u / rise)
                : top - down * ((u - rise) / (1 - rise)) * ((u - rise) / (1 - rise));
            return h;
        }

        private static LimbPose Lp(float pitch, float outward, float bend, float yaw = 0f)
            => new LimbPose(pitch, outward, bend, yaw);

        private static BodyPose Bp(LimbPose armL, LimbPose armR, LimbPose legL, LimbPose legR, Vector3 head)
        {
            var v = new BodyPose();
            v.ArmL = armL;
            v.ArmR = armR;
            v.LegL = legL;
            v.LegR = legR;
            v.Head = head;
            return v;
        }
        private static BodyPose Idle(float t, Vector3 head, float seed = 0)
        {
            // A slow sine breathing cycle moves the arms; seed offsets it so that actors don't
            // breathe in step.
            float breath = Mathf.Sin(t * 2.1f + seed);
            return Bp(
                Lp(2 * breath, 7 + 2 * breath, 10), Lp(-2 * breath, 7 + 2 * breath, 10),
                Leg, Leg, head);
        }
        private static BodyPose Proud(Vector3 head)
        {
            return Bp(
                Lp(18, 48, 105, -35), Lp(18, 48, 105, -35),
                Lp(0, 6, 0), Lp(0, 6, 0), head);
        }
        /// <summary>
        /// Arms swing against the legs, and each knee bends only during its own half of the cycle,
        /// when the cosine is on its side.
        /// </summary>
        private static BodyPose Walk(float phase, float stride, Vector3 head)
        {
            float s = Mathf.Sin(phase) * stride;
            float c = Mathf.Cos(phase) * stride;
            return Bp(
                Lp(28 * s, 8, 15), Lp(-28 * s, 8, 15),
                Lp(-30 * s, 2, Mathf.Max(0, c) * 35), Lp(30 * s, 2, Mathf.Max(0, -c) * 35),
                head);
        }
        /// <summary>
        /// Like Walk but with bigger swings, held arm bends and knees that stay partly bent
        /// throughout.
        /// </summary>
        private static BodyPose Run(float phase, Vector3 head)
        {
            float s = Mathf.Sin(phase);
            float c = Mathf.Cos(phase);
            return Bp(
                Lp(45 * s - 10, 10, 75), Lp(-45 * s - 10, 10, 75),
                Lp(-45 * s - 8, 3, 25 + Mathf.Max(0, c) * 60), Lp(45 * s - 8, 3, 25 + Mathf.Max(0, -c) * 60),
                head);
        }
        private static BodyPose Flail(float t, float amount, float seed = 0)
        {
            // Each limb angle reads its own noise channel (k = 1..15), so the limbs move
            // independently; amount scales them all.
            Func<float, float> n
                = k => Noise(t * 3.1f + seed, k) * amount;
            return Bp(
                Lp(-60 + n(1) * 80, 60 + n(2) * 50, 40 + n(3) * 40),
                Lp(-60 + n(4) * 80, 60 + n(5) * 50, 40 + n(6) * 40),
                Lp(-30 + n(7) * 50, 18 + n(8) * 15, 30 + n(9) * 40),
                Lp(-30 + n(10) * 50, 18 + n(11) * 15, 30 + n(12) * 40),
                new Vector3(n(13) * 30, n(14) * 40, n(15) * 20));
        }
        private static BodyPose Draw(float t, float draw, float seed)
        {
            var left = Lp(-88, -4, 4, 8);
            // The left arm stays fixed while the right arm blends from its rest pose to its full
            // pose as draw goes from 0 to 1.
            var right = LimbPose.Lerp(Lp(-80, 6, 30, -10), Lp(-92, 30, 135, -40), draw);
            return Bp(left, right, Lp(-8, 8, 6), Lp(10, 6, 4),
                new Vector3(4 + 2 * Mathf.Sin(t * 2 + seed), -10, 0));
        }
        private static BodyPose Cheer(float t, float seed)
        {
            float w = Mathf.Sin(t * 9 + seed);
            return Bp(
                Lp(-150 + 10 * w, 35, 25), Lp(-165 - 8 * w, 18, 15),
                Lp(0, 7, 0), Lp(0, 7, 0), new Vector3(-18, 0, 4 * w));
        }
        // A ladder in both fists, working the arms.
        private static BodyPose Climb(float phase)
        {
            // Arms and legs move in opposite phase on each side.
            float s = Mathf.Sin(phase);
            return Bp(
                Lp(-140 + 25 * s, 12, 40 - 20 * s), Lp(-140 - 25 * s, 12, 40 + 20 * s),
                Lp(-50 - 30 * s, 6, 70 + 30 * s), Lp(-50 + 30 * s, 6, 70 - 30 * s),
                new Vector3(-20, 0, 0));
        }
        private Quaternion PlanetTurn(float t)
        {
            // Spins 7.2 degrees per second from −24 degrees, with a slow wobble in tilt.
            float run = -24 + t * 7.2f;
            return Quaternion.Euler(5 * Mathf.Sin(t * 1.3f), 0, 8 + 5 * Mathf.Sin(t * 1.7f + 1))
                * Quaternion.AngleAxis(run, Vector3.up);
        }
        private Vector3 PlanetAt(float t)
        {
            // Slides from (130, −30, 0) to the origin between 0.3 s and 5.5 s with a cubic
            // ease-out.
            float u = EaseOut3(Seg(t, .3f, 5.5f));
            return new Vector3(
                Mathf.Lerp(130, 0, u),
                Mathf.Lerp(-30, 0, u),
                0);
        }
    }
}
