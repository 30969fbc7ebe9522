/*
 * Holds which wall sides are breached or have a tower, with both breaches true by default; for a
 * side argument, negative means left.
 */
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class SiegeNavLayout
{
    public bool LeftBreach = true;
    public bool RightBreach = true;
    public bool LeftTower;
    public bool RightTower;
    public SiegeStyle Style;

    public bool HasTower(int side)
    {
        // A tower counts only while its wall is unbreached.
        return side >= 0 ? RightTower && !RightBreach : LeftTower && !LeftBreach;
    }

    public bool HasBreach(int side)
    {
        return side >= 0 ? RightBreach : LeftBreach;
    }
}
