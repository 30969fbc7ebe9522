/*
 * Axis-aligned rectangle on the X-Z ground plane, given by its bounds, with centre, containment
 * and growth helpers.
 */
namespace TabsBannerlord.SiegePresentation
{
    public struct SiegeRect
    {
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;

        public SiegeRect(float minX, float maxX, float minZ, float maxZ)
        {
            MinX = minX;
            MaxX = maxX;
            MinZ = minZ;
            MaxZ = maxZ;
        }

        /// <summary>
        /// Grows every side by amount; a negative amount shrinks it.
        /// </summary>
        public SiegeRect Expanded(float amount)
        {
            return new SiegeRect(MinX - amount, MaxX + amount, MinZ - amount, MaxZ + amount);
        }

        /// <summary>
        /// Strict bounds, so points on an edge are outside.
        /// </summary>
        public bool Contains(float x, float z)
        {
            return x > MinX && x < MaxX && z > MinZ && z < MaxZ;
        }

        public float CenterX
        {
            get { return (MinX + MaxX) * 0.5f; }
        }

        public float CenterZ
        {
            get { return (MinZ + MaxZ) * 0.5f; }
        }
    }
}
