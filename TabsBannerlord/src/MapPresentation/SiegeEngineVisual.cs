/*
 * Plain data for drawing one siege engine: its kind, slot, Built amount and Destroyed flag.
 */
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.MapPresentation
{
    public struct SiegeEngineVisual
    {
        public SiegeEngineKind Kind;
        public int Slot;
        public float Built;
        public bool Destroyed;
    }
}
