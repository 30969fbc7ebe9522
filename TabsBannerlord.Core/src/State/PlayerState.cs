/*
 * Player-only state: current activity, menu and settlement access, captivity, autosave day, last
 * battle report and the siege the player aids. PendingConsequence holds a kind, subject and data
 * string.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Battle;

public sealed class PlayerState
{
    public PlayerActivity Activity;
    public long WaitUntilMinute;
    public string MenuSettlementId = "";
    public string KeepAccessSettlementId = "";
    public string PendingEncounterId = "";
    public string CaptorPartyId = "";
    public string CaptorSettlementId = "";
    public long CaptiveSinceMinute;
    public int CaptivityMaxDays;
    public long LastAutosaveDay;
    public BattleReport? LastReport;
    /// <summary>
    /// Starts true, so a new campaign has no unseen report.
    /// </summary>
    public bool LastReportSeen = true;
    /// <summary>The siege the player has sided with, and the side: "attackers" or "defenders".</summary>
    public string AidSiegeId = "";
    public string AidSide = "";
}

public sealed class PendingConsequence
{
    public string Id = "";
    public string Kind = "";
    public string SubjectId = "";
    public string Data = "";
}
