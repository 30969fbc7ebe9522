/*
 * Plain settings for building a field: a seed, ground and flavor choices, on/off feature switches,
 * hill and coast sides, density amounts and a banner colour.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed class FieldBuildOptions
{
    public int Seed;
    public FieldGround Ground;
    public FieldFlavor Flavor;
    public bool River, Bridge, Ford, Road, Coast, Village, Camp, Ruins, Hill;
    public int HillSide;
    public SiegeStyle Style;
    public float Relief = 0.25f;
    public float Trees = 0.3f;
    public float Rocks = 0.15f;
    public int CoastSide = 1;
    public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
}
