using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// The cached top panel, rebuilt from its source every few moments.
        /// </summary>
        internal sealed class HudPanel
        {
            /// <summary>
            /// False by default, so a new panel counts as not yet built.
            /// </summary>
            public bool Valid;
            public object Version;
            public float NextRefresh;
        }

        /// <summary>
        /// The play of the anvil, kept from one frame to the next: the order and smith being forged,
        /// the beat's clock, marker, strikes and streaks, the heat, and the result of the quench.
        /// </summary>
        internal sealed class AnvilWork
        {
            /// <summary>
            /// Text fields start as empty strings, so a fresh instance holds no null text.
            /// </summary>
            public string SmithId = "";
            public string OrderId = "";
            public string Name = "";
            public string Title = "";
            public int SmithSkill;
            public string SmithName = "";
            public string ClassName = "";
            public WeaponClass Class;
            public ForgingSetup Setup;
            /// <summary>
            /// Four part slots are made up front, so valid indices are 0 to 3 and each slot starts
            /// null.
            /// </summary>
            public string[] Parts = new string[4];
            public AnvilPhase Phase;
            public float Clock;
            public float PhaseClock;
            public float InBand;
            /// <summary>
            /// A new forging starts at 0.30 heat rather than zero.
            /// </summary>
            public float Heat = 0.30f;
            public bool Started;
            public float Marker;
            public float Sweep;
            public float Target;
            public float Pause;
            public float FlashTime;
            public Color FlashColour;
            public string Flash = "";
            public int Streak;
            public int BestStreak;
            public int Perfects;
            public int Goods;
            public int Misses;
            /// <summary>
            /// Readonly: the list is never replaced, only its contents change, so references to it
            /// stay current.
            /// </summary>
            public readonly List<float> Offsets = new List<float>();
            public float BurstTime;
            public float BurstPower;
            public float Needle;
            public float PlungeTime;
            public string HeatWarning = "";
            public CommandResult Result;
            /// <summary>
            /// Null means no quality has been set, kept apart from the enum's zero value.
            /// </summary>
            public WeaponQuality? Quality;
            public double Score;
            /// <summary>
            /// Starts at 1.0 rather than the float default of zero.
            /// </summary>
            public float QuenchOffset = 1.0f;
            public bool KeyHeld;
            public bool Holding;
        }

        internal enum AnvilPhase
        {
            Heat,
            Hammer,
            Quench,
            Done,
        }

        /// <summary>
        /// Which of the player's own office is open —
        /// holding, and its governance.
        /// </summary>
        internal enum CouncilAction
        {
            /// <summary>
            /// None is first, so a default value means no council action is open.
            /// </summary>
            None,
            Vote,
            Policy,
            Fief,
            Gift,
            Recruit,
            Expel,
            ProposeWar,
            ProposePeace,
            Law
        }

        internal enum DeveloperTab
        {
            Siege,
            Field,
            Clan,
            Party,
            World,
            Diplomacy,
        }

        /// <summary>
        /// Where a family's page was opened from: a map row, the realm's list, or the characters' list.
        /// </summary>
        internal enum FamilyOrigin
        {
            Map,
            Realm,
            Characters,
        }

        /// <summary>
        /// The realm commands: found a realm, secede from one, declare war, or seek peace.
        /// </summary>
        internal enum RealmAction
        {
            /// <summary>
            /// None is first, so a default value means no realm command is chosen.
            /// </summary>
            None,
            Found,
            Secede,
            War,
            Peace,
        }

        internal enum SiegeReviewAction
        {
            None,
            Assault,
            Surrender,
        }

        /// <summary>How a test siege is started by hand.</summary>
        internal enum SiegeTestMode
        {
            Attack,
            Defend,
            Camp,
        }

        /// <summary>Which of the smithy's panels is showing:<c>Forge</c>, <c>Refine</c>, <c>Smelt</c>, or <c>Orders</c>.</summary>
        internal enum SmithyTab
        {
            Forge,
            Refine,
            Smelt,
            Orders,
        }

        /// <summary>
        /// Which list the stable shows: its stock, the market about it, or the horses being bred in the run.
        /// </summary>
        internal enum StableTab
        {
            Herd,
            Market,
            Stud,
        }

        internal struct StyleRole
        {
            public GUIStyle Style;
            public int State;
            public int Colour;
            public int Texture;
        }
    }
}
