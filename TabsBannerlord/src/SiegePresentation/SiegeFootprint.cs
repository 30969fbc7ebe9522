/*
 * Holds a name, a ground rectangle on the X-Z plane and a height together as one value.
 */
namespace TabsBannerlord.SiegePresentation
{
    public struct SiegeFootprint
    {
        public string Name;
        public SiegeRect Rect;
        public float Height;

        public SiegeFootprint(string name, SiegeRect rect, float height)
        {
            Name = name;
            Rect = rect;
            Height = height;
        }
    }
}
