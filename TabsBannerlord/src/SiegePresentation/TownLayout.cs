/*
 * Fixed sizes and geometry helpers for a wall laid out as a regular 28-sided polygon centred on
 * the origin, with angles measured from +Z towards +X. Radius reaches the corners and Apothem the
 * edge centres. Corners, the arrival point, the leave distance and the inside test are all derived
 * from these two.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed class TownBuildOptions
{
    public SiegeStyle Style;
    public int Seed;
    public bool Snow, Castle;
    /// <summary>The faction's colour for the banners over the gates and the town
    /// house.</summary>
    public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
}

public static class TownLayout
{
    public const int WallSides = 28;
    public const float TownRadius = 70f, CastleRadius = 44f;

    public const float WallThickness = 3f;
    public const float StoneWallHeight = 9.5f, TimberWallHeight = 8f;
    public const float GateHalfWidth = 3.2f, GateHeight = 6.5f;
    public const float MainStreetHalf = 4f, CrossStreetHalf = 3.5f, SquareRadius = 16f;
    public const float CountryReach = 200f;
    public const int GateEdge = 13;
    public static readonly Vector3 Pen = new(0f, 0f, 900f);

    public static float Radius(bool castle) => castle ? CastleRadius : TownRadius;
    public static float Step => 2f * Mathf.PI / WallSides;
    public static float Apothem(bool castle) => Radius(castle) * Mathf.Cos(Step * 0.5f);

    public static Vector3 Corner(bool castle, int i, float inset = 0f)
    {
        // Corners sit half a step off the axes, so edge centres fall on whole multiples of Step.
        // Dividing inset by the cosine moves each edge inward by exactly inset; for example, inset
        // 3 cuts the radius by about 3.02.
        var a = (i + 0.5f) * Step;
        var r = Radius(castle) - inset / Mathf.Cos(Step * 0.5f);
        return new(Mathf.Sin(a) * r, 0, Mathf.Cos(a) * r);
    }

    /// <summary>
    /// For a town Apothem is about 69.56, giving z of about -59.56: seven units past the wall's
    /// inner face on the -Z side.
    /// </summary>
    public static Vector3 Arrival(bool castle) => new(0f, 0, -Apothem(castle) + WallThickness + 7f);
    public static float LeaveDistance(bool castle) => Radius(castle) + 6f;

    /// <summary>True inside the wound perimeter.</summary>
    public static bool Inside(bool castle, float x, float z, float margin)
    {
        // Folds the angle to its offset from the nearest edge centre, within half a step either
        // way.
        var a = Mathf.Repeat(Mathf.Atan2(x, z) + Step * 0.5f, Step) - Step * 0.5f;
        // Distance along this direction to a line margin inside the wall's inner face, compared
        // squared to skip a square root. For a town with margin 0 the reach on +Z is about 66.56,
        // so (0, 66) is inside and (0, 67) is not.
        var reach = (Apothem(castle) - WallThickness - margin) / Mathf.Cos(a);
        return x * x + z * z <= reach * reach;
    }
}
