using UnityEngine;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Map;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.SiegePresentation
{
    public struct ArenaSeat
    {
        public Vector3 Spot;
        public Vector3 Edge;
        public Quaternion Facing;
        public float Below;
        /// <summary>
        /// Row of the seating tier, counted from the arena outward.
        /// </summary>
        public int Row;
        /// <summary>
        /// Per-seat seed, so each occupant's look stays the same between builds.
        /// </summary>
        public int Seed;
        public bool CanSit;
    }
    public enum SiegeStyle { StoneCastle, TimberFort }

    public enum LadderState { Lying, Raising, Raised, Falling }

    public enum FieldFlavor { None, Golden, Sakura, Autumn, Volcanic }
    public enum FieldGround { Grass, Snow, Sand, Swamp, Ash }

    public enum SiegeMat
    {
        // Castle shell.
        Stone, StoneLight, StoneDark, Brick,
        // Houses.
        Plaster, Timber, Planks, Logs, RoofTile, Slate, Thatch,
        // Ground.
        Grass, Meadow, Dirt, Mud, Snow, Rock,
        // Soft goods and metal.
        Cloth, Gold, Canvas, Hide, Iron,
        // Plants.
        Foliage, Conifer, Bark, Hay,
        // Backdrop and soldiers.
        Mountain, Sand, Crowd, Skin, Shadow,
        // Details.
        Rug, Flame,
        // Beams, their ends, and door wood.
        Beam, BeamEnd, DoorWood,
        // Lashed framing boards and rubble stone.
        Boards, Fieldstone,
        // Self-lit features.
        Glow,
        // Bedding, and the warmer stone keeps are built from.
        Straw, CastleStone,
        // Painted plaster rather than whitewash.
        PlasterCream, PlasterPlum, PlasterLavender, PlasterOchre,
        PlasterRose, PlasterSage, PlasterSky,
        // A painted door frame, hoist tower or shop front.
        PaintedBlue,
        // Worked stone underfoot and a wall with a finished face.
        Paving, WallStone
    }
    public static class FieldLayout
    {
        /// <summary>
        /// Half-extents of the battle field in metres, so the full field is 220 by 220.
        /// </summary>
        public const float HalfX = 110f, HalfZ = 110f;
        public const float ZoneZ = 46f;
        public const float ClearX = 42f;
        public const float ClearNear = 9f, ClearFar = 96f;
        /// <summary>
        /// Side length of one navigation cell. The field spans about 59 cells per side.
        /// </summary>
        public const float NavCell = 3.75f;
        /// <summary>
        /// 4095 is the most a 12-bit index can hold.
        /// </summary>
        public const int NavMaxVertices = 4095;
        public const float Extent = 720f;
    }
    public struct TownPost
    {
        public TownPostKind Kind;
        public Vector3 Position;
        public Vector3 Facing;
    }
    public enum TownPostKind
    {
        Guard, Merchant, Worker, Priest, Bard, Drill, Noble, Companion, Throne,
        // Where a person stands inside, rather than about a district.
        KeepGuard, Steward, GaolGuard, Prisoner
    }
    public struct TownSpot
    {
        public Vector3 Position;
        public Vector3 Facing;
        public bool Square;
    }
}
