using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public enum SiegeStyle
    {
        StoneCastle,
        TimberFort
    }

    // The materials the blockout is built from.
    public enum SiegeMat
    {
        /// <summary>
        /// Members are numbered implicitly in order. Inserting one before the town group renumbers
        /// all the town materials after it.
        /// </summary>
        Stone, StoneLight, StoneDark, Brick, Plaster, Timber, Planks, Logs, RoofTile, Slate,
        Thatch, Grass, Meadow, Dirt, Mud, Snow, Rock, Cloth, Gold, Canvas, Hide, Iron,
        Foliage, Conifer, Bark, Hay, Mountain, Sand, Crowd, Skin, Shadow, Rug, Flame,
        Beam, BeamEnd, DoorWood, Boards, Fieldstone, Glow, Straw,
        // For the town: wall stone, painted façade colours and paving.
        CastleStone, PlasterCream, PlasterPlum, PlasterLavender, PlasterOchre,
        PlasterRose, PlasterSage, PlasterSky, PaintedBlue, Paving, WallStone,
        // Palette is the slot whose UVs pick a flat tone from the palette texture.
        Palette, BannerCloth, Heraldry, Green, Teal, Pennant, Bone, Slush, PaintedPlank,
        OilPaintRed, FlowerRed, FlowerYellow, StepDark, StepMid
    }

    public struct TownSpot
    {
        public Vector3 Position;
        public Vector3 Facing;
        public bool Square;
    }

    // One figure standing at a post in town, facing where it faces.
    public struct TownPost
    {
        public TownPostKind Kind;
        public Vector3 Position;
        public Vector3 Facing;
    }

    public enum TownPostKind
    {
        /// <summary>
        /// Guard is value zero, so an unset post kind reads as Guard.
        /// </summary>
        Guard, Merchant, Worker, Priest, Bard, Drill, Noble, Companion, Throne, KeepGuard,
        Steward, GaolGuard, Prisoner, Guest
    }
}
