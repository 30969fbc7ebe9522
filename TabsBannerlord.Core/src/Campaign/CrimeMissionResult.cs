/*
 * Carries a crime mission's outcome: success, alarm raised, hero downed, guards downed.
 */
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class CrimeMissionResult
    {
        public bool Success, Alarm, HeroDown; public int GuardsDowned;
    }
}
