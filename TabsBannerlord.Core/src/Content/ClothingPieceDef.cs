/*
 * Holds one cosmetic piece's five stored fields. Price and Weight are recomputed from Wardrobe by
 * slot and tier on every read, so Copy duplicates only the stored fields.
 */
namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// One cosmetic piece. Its price and weight come from Wardrobe.
    /// </summary>
    public sealed class ClothingPieceDef
    {
        public string Id = "";
        public string Name = "";
        public ClothingSlot Slot;
        public int Tier = 1;
        public int ColorChannels;
        public long Price { get { return Wardrobe.PriceFor(Slot, Tier); } }
        public double Weight { get { return Wardrobe.WeightFor(Slot, Tier); } }
        public ClothingPieceDef Copy() { return new ClothingPieceDef { Id = Id, Name = Name, Slot = Slot, Tier = Tier, ColorChannels = ColorChannels }; }
    }
}
