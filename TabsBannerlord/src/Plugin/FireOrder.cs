namespace TabsBannerlord.Plugin
{
    // How a selected group uses its weapons.
    internal enum FireOrder
    {
        /// <summary>
        /// AtWill is value zero, so an unset order reads as AtWill.
        /// </summary>
        AtWill,
        HoldFire,
        Focus
    }
}
