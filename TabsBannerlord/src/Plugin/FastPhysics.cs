using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // while on, physics does not sync moved transforms on its own: everything
    // is synced once when it is turned on, and the earlier setting comes back
    // when it is turned off.
    internal static class FastPhysics
    {
        private static bool _saved;
        public static bool On { get; private set; }
        public static void Update(bool wanted)
        {
            if (wanted == On)
            {
                // Something else may have switched auto sync back on while this stays on, so it is
                // turned off again on every call.
                if (On && Physics.autoSyncTransforms) Physics.autoSyncTransforms = false;
                return;
            }
            if (wanted)
            {
                _saved = Physics.autoSyncTransforms;
                // Transforms moved under the old setting are pushed to physics once, before
                // syncing stops.
                Physics.SyncTransforms();
                Physics.autoSyncTransforms = false;
                On = true;
            }
            else
            {
                // Only what was there when it was turned on comes back, even if that was already
                // off.
                Physics.autoSyncTransforms = _saved;
                On = false;
            }
        }
    }
}
