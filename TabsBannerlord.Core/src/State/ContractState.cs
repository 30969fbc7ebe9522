/*
 * One contract offered by a settlement, clan or notable: a target, a good and a quantity, reward
 * and escrow, deadline, progress and status.
 */
namespace TabsBannerlord.Core.State;
public sealed class ContractState
{
    public string Id="";
    public ContractKind Kind;
    public string IssuerSettlementId="";
    public string IssuerClanId="";
    public string IssuerNotableId="";
    public string TargetSettlementId="";
    public string TargetPartyId="";
    public string GoodId="";
    public int Quantity;
    public long Reward;
    public long Escrow;
    public long OfferedDay;
    public long DeadlineMinute;
    public ContractStatus Status;
    public int Progress;
    public bool WasAccepted;
    public string Description="";
}
