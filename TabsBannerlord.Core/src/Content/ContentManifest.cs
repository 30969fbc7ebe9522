/*
 * Holds a list of content pack records and a hash string, both initialised empty.
 */
using System.Collections.Generic;

namespace TabsBannerlord.Core.Content {
    public sealed class ContentManifest { public List<ContentPackInfo> Packs = new List<ContentPackInfo>(); public string Hash = ""; }
}
