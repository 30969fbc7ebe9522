/*
 * Plain data types and constants for siege and field scenes. It holds arena seat records, field
 * flavour and ground enums, the FieldLayout dimensions and ladder states.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Data for one arena seat, including its Row, a Seed and whether someone can sit there.
    /// </summary>
    public struct ArenaSeat
    {
        public Vector3 Spot;
        public Vector3 Edge;
        public Quaternion Facing;
        public float Below;
        public int Row;
        public int Seed;
        public bool CanSit;
    }

    public enum FieldFlavor
    {
        None,
        Golden,
        Sakura,
        Autumn,
        Volcanic
    }

    public enum FieldGround
    {
        Grass,
        Snow,
        Sand,
        Swamp,
        /// <summary>
        /// Ash follows Swamp.
        /// </summary>
        Ash, // Volcanic ground
        // Woodland ground; its river takes the medieval water (VanillaProps.Water).
        Forest
    }

    /// <summary>
    /// Fixed sizes used for the field layout. HalfX and HalfZ are each 110, so doubled they give
    /// 220.
    /// </summary>
    public static class FieldLayout
    {
        public const float HalfX = 110f;
        public const float HalfZ = 110f;
        public const float ZoneZ = 46f;
        public const float ClearX = 42f;
        public const float ClearNear = 9f, ClearFar = 96f;
        // What the navigation mesh is built from.
        public const float NavCell = 3.75f;
        public const int NavMaxVertices = 4095;
        public const float Extent = 720f;
    }

    /// <summary>
    /// Ladder states, declared Lying, Raising, Raised, Falling.
    /// </summary>
    public enum LadderState
    {
        Lying,
        Raising,
        Raised,
        Falling
    }
}
