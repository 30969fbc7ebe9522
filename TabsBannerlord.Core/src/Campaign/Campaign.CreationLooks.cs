/*
 * Forwards character-creation looks to CreationLooksSystem, returning the sorted clothing set for
 * a culture and applying a chosen HeroEquipmentState.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    public sealed partial class Campaign {
        public SortedSet<string> CreationClothing(string cultureId) {
            return CreationLooksSystem.CreationClothing(cultureId);
        }

        public CommandResult ApplyCreationLooks(HeroEquipmentState looks) {
            return CreationLooksSystem.ApplyCreationLooks(looks);
        }
    }
}
