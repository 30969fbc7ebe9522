/*
 * Progress of one raid on a settlement, counted in minutes against a required total.
 */
using TabsBannerlord.Core.Common;
namespace TabsBannerlord.Core.State
{
    public sealed class RaidState
    {
        public string SettlementId = "";
        public string OwnerClanId = "";
        public long StartedAtMinute;
        public long LastProgressMinute;
        public int ProgressMinutes;
        public int RequiredMinutes;
    }
    }
