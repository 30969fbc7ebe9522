using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Props that dress a scene.
    public enum SceneryProp
    {
        /// <summary>
        /// Barrel is value zero, and the others follow in declaration order.
        /// </summary>
        Barrel, Well, Crate, HayBale, Campfire, Statue, Crop, LogPile, Cart, Bridge
    }
}
