/*
 * Holds the siege build settings and the transform handles of a procedural siege tower, whose Roll
 * turns the wheels to match the distance travelled.
 */
using Unity.Mathematics;
using UnityEngine;
using static TabsBannerlord.SiegePresentation.SiegeLayout;

namespace TabsBannerlord.SiegePresentation
{
    public sealed class SiegeBuildOptions
    {
        public bool LeftTower, RightTower;
        public bool LeftBreach = true, RightBreach = true;
        public bool HasRam = true;
        /// <summary>
        /// One entry for each of the four ArtilleryPositions.
        /// </summary>
        public int[] Artillery = new int[4];
        public SiegeStyle Style;
        public bool Snow;
        public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
    }

    // Transform handles for the procedural tower.
    public sealed class SiegeTowerRig
    {
        public Transform Root, Bridge;
        public Transform[] Wheels = new Transform[0];
        /// <summary>
        /// Roll divides by this radius, and any value below 0.01 is treated as 0.01.
        /// </summary>
        public float WheelRadius = 1f;
        public int Side;

        // Visual roll of the wheels about their axle for a distance travelled z.
        public void Roll(float z)
        {
            // Distance divided by radius gives the turn in radians, which is converted to degrees
            // and wrapped to 0–360; a radius of 1 and z = π give 180 degrees.
            Quaternion r = Quaternion.Euler(Mathf.Repeat(z / Mathf.Max(0.01f, WheelRadius) * Mathf.Rad2Deg, 360f), 0f, 0f);
            // Every wheel gets the same local rotation about X, and null entries are skipped.
            foreach (Transform w in Wheels) if (w != null) w.localRotation = r;
        }
    }
}
