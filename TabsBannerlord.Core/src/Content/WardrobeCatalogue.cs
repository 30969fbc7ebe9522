/*
 * Holds catalogue pieces that each store a fixed wearer cost, plus UnitPieces, which maps unit
 * keys, kept in ordinal order, to lists of strings.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.Content
{
    public sealed class WardrobeCatalogue
    {
        public List<Piece> Pieces = new List<Piece>();
        public SortedDictionary<string, List<string>> UnitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        public sealed class Piece
        {
            public string Id = "";
            public string Name = "";
            public ClothingSlot Slot;
            public long WearerCost;
            public int ColorChannels;
        }
    }
}
