using UnityEngine;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Plugin
{
    /// <summary>A candidate field for a Bannerlord battle: a named spot on the bare ground.</summary>
    internal sealed class FieldZone
    {
        /// <summary>
        /// Plain data: all fields are public and set by whoever builds it.
        /// </summary>
        public string Id;
        public BattleSide Side;
        public Vector3 Center;
        public Vector3 Forward;
        public string Direction;
        public bool Searched;
    }
}
