/*
 * Names eight intro roles, valued 0 to 7 in declaration order.
 */
using UnityEngine;

namespace TabsBannerlord.Intro
{
    public enum IntroRole
    {
        Hero,
        HeroRags,
        HeroYoung,
        Parent,
        Thug,
        Fallen,
        Attacker,
        Defender
    }
}
