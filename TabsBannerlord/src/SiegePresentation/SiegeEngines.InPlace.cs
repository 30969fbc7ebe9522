using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeEngines
    {
        // The sandbox's working siege has no approach: the ram stands at the gate and the towers at
        // the walls from the start, so only the ram's blows, the towers' bridges, the ladders and
        // the climbs still play out.
        public void StartInPlace()
        {
            if (HasRam)
            {
                RamZ = SiegeLayout.RamDockZ;
                RamDocked = true;
                _geometry.RamRoot.position = _arena.TransformPoint(new Vector3(0f, 0f, RamZ));
            }
            foreach (Tower tower in Towers)
            {
                if (!tower.Present)
                    continue;
                tower.Z = SiegeLayout.TowerDockCenter;
                tower.Docked = true;
                tower.Rig.Root.position = _arena.TransformPoint(new Vector3(SiegeLayout.TowerLaneX(tower.Side), 0f, tower.Z));
                tower.Rig.Roll(tower.Z);
            }
        }
    }
}
