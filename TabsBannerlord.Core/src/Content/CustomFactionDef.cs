using System.Collections.Generic;

namespace TabsBannerlord.Core.Content {
    /// <summary>
    /// A custom TABS faction and its units.
    /// </summary>
    public sealed class CustomFactionDef {
        /// <summary>The section name. Identity is this, never the
        /// display name.</summary>
        public string Key = "";
        /// <summary>The display name.</summary>
        public string Name = "";
        /// <summary>
        /// Default colour used when the definition gives none.
        /// </summary>
        public string Color = "#888888";
        public List<CustomUnitInfo> Units = new List<CustomUnitInfo>();
        /// <summary>Where the definition came from.</summary>
        public string Source = "";
    }

    /// <summary>
    /// What the content pack needs to know about a custom unit.
    /// </summary>
    public sealed class CustomUnitInfo {
        public string TabsUnitId = "";
        public string Name = "";
        /// <summary>
        /// Cost, health and range come in as doubles and are not range-checked by the content
        /// validator.
        /// </summary>
        public double Cost;
        public double Health;
        /// <summary>
        /// Marks a cavalry unit.
        /// </summary>
        public bool Mounted;
        public double Range;
        /// <summary>Slot usage, 1 by default.</summary>
        public double Size = 1.0;
    }
}
