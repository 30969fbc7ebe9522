/*
 * Holds an order check's outcome: success, reward, and required versus delivered totals.
 */
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class OrderEvaluation
    {
        public bool Success;
        public long Reward;
        public double RequiredSum, DeliveredSum;
    }
}
