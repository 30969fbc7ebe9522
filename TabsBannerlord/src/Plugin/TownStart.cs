namespace TabsBannerlord.Plugin
{
    // Where the attackers of a town start.
    internal enum TownStart
    {
        /// <summary>
        /// Gate is value zero, so an unset start reads as Gate.
        /// </summary>
        Gate,
        KeepDoor,
        Keep
    }
}
