using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Sight and path queries used when ordering a group towards a target.
    internal interface ISightPaths
    {
        bool High(Vector3 world);

        /// <summary>
        /// Because way is an out parameter, it is always assigned, whatever the result.
        /// </summary>
        bool Waypoint(Vector3 from, Vector3 to, bool large, out Vector3 way);
    }
}
