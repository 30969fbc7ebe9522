namespace TabsBannerlord.Plugin
{
    // Movement orders issued to the selected soldier group.
    internal enum GroupOrder
    {
        /// <summary>
        /// Native is value zero, so an unset order reads as Native.
        /// </summary>
        Native,
        Move,
        Hold,
        Retreat,
        Charge,
        Advance,
        FallBack,
        Follow,
        Face
    }
}
