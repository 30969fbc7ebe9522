/*
 * Diplomatic state: truces, agreements, call-to-war requests, captured settlements and pending
 * elections, plus the days the AI last ran. CampaignState.FactionsAllied reads Agreements to
 * decide alliances.
 */
namespace TabsBannerlord.Core.State;
using System.Collections.Generic;
public sealed class DiplomacyState
{
    public bool Initialized;
    /// <summary>
    /// -1 marks that no AI day has been recorded yet.
    /// </summary>
    public long LastAiDay=-1;
    public List<DiplomaticTruce> Truces=new();
    public List<DiplomaticAgreement> Agreements=new();
    public List<CallToWarRequest> Calls=new();
    public List<WarCapture> Captures=new();
    public List<string> PendingElections=new();
    public long LastPactAiDay=-1;
}
/// <summary>
/// A and B are matched in either order; an Alliance counts only while EndsDay is after the current
/// day.
/// </summary>
public sealed class DiplomaticAgreement
{
    public string Id="";
    public AgreementKind Kind;
    public string A="";
    public string B="";
    public string PayerFactionId="";
    public string RecipientFactionId="";
    public long SignedDay;
    public long EndsDay;
    public long DailyAmount;
    public long PaidTotal;
    public int MissedDays;
}
public sealed class CallToWarRequest
{
    public string Id="";
    public string CallerFactionId="";
    public string AllyFactionId="";
    public string EnemyFactionId="";
    public long Payment;
    public long CreatedDay;
    public long ExpiresDay;
    public CallToWarStatus Status;
    public long AnsweredDay=-1;
}
public sealed class WarCapture
{
    public long Day;
    public string CaptorFactionId="";
    public string LoserFactionId="";
    public string SettlementId="";
}
public sealed class DiplomaticTruce
{
    public string A="";
    public string B="";
    public string PayerClanId="";
    public string RecipientClanId="";
    public long SignedDay;
    public long EndsDay;
    public long Payment;
}
