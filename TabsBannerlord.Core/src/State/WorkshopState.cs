/*
 * A clan's workshop in a settlement: its type, price, capital and profits. It starts enabled and
 * "Ready", with -1 marking that no day has been recorded.
 */
namespace TabsBannerlord.Core.State;
using System.Collections.Generic;using TabsBannerlord.Core.Common;
public sealed class WorkshopState
{
    public string Id="";
    public string OwnerClanId="";
    public string SettlementId="";
    public string SettlementOwnerClanId="";
    public string TypeId="";
    public bool Enabled=true;
    public string Status="Ready";
    public long PurchasePrice;
    public long Capital;
    public long LastProfit;
    public long TotalProfit;
    public long LastDay=-1;
}
