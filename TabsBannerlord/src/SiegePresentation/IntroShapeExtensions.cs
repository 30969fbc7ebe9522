/*
 * Returns a new array with every profile point multiplied by scale and leaves the input as it was;
 * a null profile throws.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Small shared vector helper for 2D profiles.
    internal static class IntroShapeExtensions
    {
        public static Vector2[] Scaled(this Vector2[] profile, float scale)
        {
            Vector2[] scaled = new Vector2[profile.Length];
            for (int i = 0; i < scaled.Length; i++) scaled[i] = profile[i] * scale;
            return scaled;
        }
    }
}
