using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.MapPresentation;

/// <summary>
/// Everything <see cref="Siege3d.Build"/> needs to draw one siege, as the campaign already knows it
/// (<b>G4</b>). The mod fills this from its model of the siege; the drawing never parses.
/// </summary>
public sealed class SiegeVisual
{
    /// <summary>Which siegeable site this is.</summary>
    public LocationDef Location;

    /// <summary>The current stage.</summary>
    public SiegeStage Stage;

    /// <summary>0..1 through the preparation countdown; only read while <see cref="Stage"/> is preparation.</summary>
    public float Preparation;

    /// <summary>Walls knocked down on each side, 0..1.</summary>
    public float LeftDamage, RightDamage;

    /// <summary>The attacking faction's banner colour.</summary>
    public Color Banner = Color.gray;

    /// <summary>The besiegers on the outer anchors.</summary>
    public readonly List<SiegeEngineVisual> Attackers = new();

    /// <summary>The defenders on the walls.</summary>
    public readonly List<SiegeEngineVisual> Defenders = new();
}
