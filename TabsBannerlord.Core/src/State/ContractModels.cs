/*
 * Enumerates contract kinds and the statuses a contract can hold, each with an explicit value.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum ContractKind
{
    Delivery = 0,
    BanditBounty = 1,
    SettlementSupply = 2
}
public enum ContractStatus
{
    Offered = 0,
    Active = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4
}
