using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Map;
using LookDirection = TabsBannerlord.Core.Map.Direction;

namespace TabsBannerlord.MapPresentation
{
    public struct SiegeEngineVisual
    {
        public TabsBannerlord.Core.State.SiegeEngineKind Kind;
        /// <summary>
        /// Index of the engine's placement.
        /// </summary>
        public int Slot;
        // How far the engine stands between a scaffold and finished.
        public float Built;
        // A destroyed slot.
        public bool Destroyed;
    }
}
