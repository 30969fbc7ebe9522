namespace TabsBannerlord.Intro
{
    // The clothed figures of the prologue, by what they stand for rather than what
    // they wear.
    public enum IntroRole
    {
        /// <summary>
        /// Hero is value zero, so an unset role reads as Hero.
        /// </summary>
        Hero,       // the player
        HeroRags,   // the player, in rags
        HeroYoung,  // the player as a child
        Parent,
        Thug,
        Fallen,
        Attacker,
        Defender
    }
}
