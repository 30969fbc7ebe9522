using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.MapPresentation
{
    /// <summary>
    /// One siege's visual state, with the attacking and defending engines
    /// listed separately.
    /// </summary>
    public sealed class SiegeVisual
    {
        public LocationDef Location;
        public SiegeStage Stage;
        public float Preparation;
        public float LeftDamage;
        public float RightDamage;
        /// <summary>
        /// Grey until a banner colour is assigned.
        /// </summary>
        public Color Banner = Color.gray;
        /// <summary>
        /// Readonly: both lists keep one instance for life, so callers change their contents, never
        /// replace them.
        /// </summary>
        public readonly List<SiegeEngineVisual> Attackers = new List<SiegeEngineVisual>();
        public readonly List<SiegeEngineVisual> Defenders = new List<SiegeEngineVisual>();
    }
}
