/*
 * Value types for rectangles on the ground plane and for named building footprints that carry a
 * height.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Axis-aligned rectangle on the ground plane, in world metres.
    public struct SiegeRect
    {
        public float MinX, MaxX, MinZ, MaxZ;
        public SiegeRect(float minX, float maxX, float minZ, float maxZ)
        { MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ; }
        /// <summary>
        /// A negative amount shrinks the rectangle on every side.
        /// </summary>
        public SiegeRect Expanded(float amount) { return new SiegeRect(MinX - amount, MaxX + amount, MinZ - amount, MaxZ + amount); }
        /// <summary>
        /// The comparisons are strict, so a point lying exactly on an edge is not contained.
        /// </summary>
        public bool Contains(float x, float z) { return x > MinX && x < MaxX && z > MinZ && z < MaxZ; }
        public float CenterX { get { return (MinX + MaxX) * 0.5f; } }
        public float CenterZ { get { return (MinZ + MaxZ) * 0.5f; } }
    }

    public struct SiegeFootprint
    {
        public string Name;
        public SiegeRect Rect;
        public float Height;
        public SiegeFootprint(string name, SiegeRect rect, float height) { Name = name; Rect = rect; Height = height; }
    }
}
