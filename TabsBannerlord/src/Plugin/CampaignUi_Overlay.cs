/*
 * Declares the nested enums, plain field holders and a style struct that other parts of the
 * partial CampaignUi class use. None of these types contains any logic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Helpers;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin;

internal sealed partial class CampaignUi
{
    internal enum DeveloperTab
    {
        Siege,
        Field,
        Clan,
        Party,
        World,
        Diplomacy
    }

    internal enum FamilyOrigin
    {
        Map,
        Realm,
        Characters
    }

    internal enum CouncilAction
    {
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

    internal enum RealmAction
    {
        None,
        Found,
        Secede,
        War,
        Peace
    }

    internal enum SiegeReviewAction
    {
        None,
        Assault,
        Surrender
    }

    internal enum SiegeTestMode
    {
        Attack,
        Defend,
        Camp
    }

    internal enum SmithyTab { Forge, Refine, Smelt, Orders }

    internal enum StableTab
    {
        Herd,
        Market,
        Stud
    }

    /// <summary>
    /// Holds only mutable fields: a validity flag, a float time and an untyped version object,
    /// which callers set and compare.
    /// </summary>
    internal sealed class HudPanel
    {
        public bool Valid;
        public float NextRefresh;
        public object Version;
    }

    internal sealed partial class AnvilWork
    {
        public string SmithId = "";
        public string OrderId = "";
        public string Name = "";
        public string Title = "";
        public string SmithName = "";
        public string ClassName = "";
        /// <summary>
        /// Starts as four null slots, not empty strings like the string fields above.
        /// </summary>
        public string[] Parts = new string[4];
        public float Heat = .3f;
        /// <summary>
        /// Readonly fixes only the list reference, so offsets can still be added or cleared in
        /// place.
        /// </summary>
        public readonly List<float> Offsets = new();
        public string Flash = "";
        public string HeatWarning = "";
        public float QuenchOffset = 1f;
    }

    internal enum AnvilPhase
    {
        Heat,
        Hammer,
        Quench,
        Done
    }

    /// <summary>
    /// This is a value type, so changing a copy taken from a collection leaves the stored entry
    /// unchanged.
    /// </summary>
    internal struct StyleRole
    {
        public GUIStyle Style;
        public int State;
        public int Colour;
        public int Texture;
    }
}
