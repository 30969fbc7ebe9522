/*
 * Reference-counts a unit blueprint and the Unity objects listed in Owned, destroying them only
 * once the session has called ReleaseSession and no unit still holds the lease. Retain attaches an
 * EquipmentBlueprintLifetime component to a unit and counts it. That component calls ReleaseUnit
 * when its unit is destroyed or switches to a blueprint that is neither Blueprint nor Mount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class EquipmentBlueprintLease(UnitBlueprint blueprint)
{
    public readonly UnitBlueprint Blueprint = blueprint;
    public UnitBlueprint Mount;
    public readonly List<UnityEngine.Object> Owned = [];

    private int _owners;
    private bool _released;

    public void Retain(Unit unit)
    {
        var leases = unit.GetComponents<EquipmentBlueprintLifetime>();
        // A unit already holding this lease is counted once, so repeated Retain calls cannot leave
        // _owners stuck above zero.
        if (leases.Any(x => x.Lease == this))
            return;
        // An emptied component, whose Lease was cleared by an earlier release, is reused rather
        // than stacking another.
        var lease = leases.FirstOrDefault(x => x.Lease == null) ?? unit.gameObject.AddComponent<EquipmentBlueprintLifetime>();
        lease.Lease = this;
        _owners++;
    }

    public void ReleaseSession()
    {
        _released = true;
        DestroyIfUnused();
    }

    public void ReleaseUnit()
    {
        _owners--;
        DestroyIfUnused();
    }

    private void DestroyIfUnused()
    {
        // Both conditions are needed: with two units retained and the session released, _owners is
        // 2 and nothing is destroyed until both units release.
        if (!_released || _owners != 0)
            return;
        if (Blueprint != null)
            UnityEngine.Object.Destroy(Blueprint);
        foreach (var item in Owned)
            if (item != null)
                UnityEngine.Object.Destroy(item);
        Owned.Clear();
    }
}

internal sealed class EquipmentBlueprintLifetime : MonoBehaviour
{
    internal EquipmentBlueprintLease Lease;
    private Unit _unit;

    private void Awake() => _unit = GetComponent<Unit>();

    private void LateUpdate()
    {
        if (Lease != null && (_unit == null
            || (_unit.unitBlueprint != Lease.Blueprint && (Lease.Mount == null || _unit.unitBlueprint != Lease.Mount))))
            Release();
    }

    private void OnDestroy() => Release();

    private void Release()
    {
        // Clearing Lease below means a LateUpdate release followed by OnDestroy decrements the
        // count only once.
        if (Lease == null)
            return;
        Lease.ReleaseUnit();
        Lease = null;
    }
}
