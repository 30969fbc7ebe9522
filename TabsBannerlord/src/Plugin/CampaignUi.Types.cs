/*
 * Declares the data holders and enums nested in the partial CampaignUi class. AnvilWork bundles
 * the mutable state of one forging run into a single object. That state covers the phase, timers,
 * streak and hit counts, the result and display strings. HudPanel holds a validity flag, a
 * next-refresh time and a version value. StyleRole pairs a GUIStyle with three integer slots.
 * Several fields start with non-zero defaults, so a freshly constructed AnvilWork is not all
 * zeros.
 */
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        internal sealed class AnvilWork
        {
            public int SmithSkill;
            public WeaponClass Class;
            public ForgingSetup Setup;
            public AnvilPhase Phase;
            public float Clock;
            public float PhaseClock;
            public float InBand;
            public bool Started;
            public float Marker;
            public float Sweep;
            public float Target;
            public float Pause;
            public float FlashTime;
            public Color FlashColour;
            public int Streak;
            public int BestStreak;
            public int Perfects;
            public int Goods;
            public int Misses;
            public float BurstTime;
            public float BurstPower;
            public float Needle;
            public float PlungeTime;
            public CommandResult Result;
            /// <summary>
            /// Null until a quality has been assigned, so readers must check HasValue.
            /// </summary>
            public WeaponQuality? Quality;
            public double Score;
            public bool KeyHeld;
            public bool Holding;
            public string SmithId = "";
            public string OrderId = "";
            public string Name = "";
            public string Title = "";
            public string SmithName = "";
            public string ClassName = "";
            /// <summary>
            /// Always four slots, but each entry is null until something writes it.
            /// </summary>
            public string[] Parts = new string[4];
            /// <summary>
            /// Heat starts at 0.3 rather than zero, so a new run does not begin cold.
            /// </summary>
            public float Heat = 0.3f;
            /// <summary>
            /// The list reference is readonly, but its contents can still be added to and cleared.
            /// </summary>
            public readonly System.Collections.Generic.List<float> Offsets = new System.Collections.Generic.List<float>();
            public string Flash = "";
            public string HeatWarning = "";
            public float QuenchOffset = 1f;
        }

        internal sealed class HudPanel
        {
            public bool Valid;
            public float NextRefresh;
            /// <summary>
            /// Typed as object, so any value can be stored here and compared later.
            /// </summary>
            public object Version;
        }

        /// <summary>
        /// Underlying values follow declaration order, Heat 0 through Done 3.
        /// </summary>
        internal enum AnvilPhase { Heat, Hammer, Quench, Done }

        internal enum CouncilAction { None, Vote, Policy, Fief, Gift, Recruit, Expel, ProposeWar, ProposePeace, Law }

        internal enum DeveloperTab { Siege, Field, Clan, Party, World, Diplomacy }

        internal enum FamilyOrigin { Map, Realm, Characters }

        internal enum RealmAction { None, Found, Secede, War, Peace }

        internal enum SiegeReviewAction { None, Assault, Surrender }

        internal enum SiegeTestMode { Attack, Defend, Camp }

        internal enum SmithyTab { Forge, Refine, Smelt, Orders }

        internal enum StableTab { Herd, Market, Stud }

        /// <summary>
        /// This is a struct, so assigning it copies all four fields, and changing a copy does not
        /// affect the original.
        /// </summary>
        internal struct StyleRole
        {
            public GUIStyle Style;
            public int State;
            public int Colour;
            public int Texture;
        }
    }
}
