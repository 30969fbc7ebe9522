namespace TabsBannerlord.Core.Content;

/// <summary>The ten clothing slots, one garment each.</summary>
public enum ClothingSlot
{
    /// <summary>
    /// There is one garment per slot, so equipping a slot replaces its garment.
    /// </summary>
    Head,
    Neck,
    Shoulders,
    Torso,
    Arms,
    Wrists,
    Hands,
    Waist,
    Legs,
    Feet
}
