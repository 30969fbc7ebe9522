namespace TabsBannerlord.Core.State;

using System.Collections.Generic;

/// <summary>A feast a lord hosts at his keep, from announcement to its outcome.</summary>
public sealed class FeastState
{
    public string Id = "";
    public string SettlementId = "";
    public string HostHeroId = "";
    public string HostClanId = "";
    public long AnnouncedDay;
    public long StartDay;
    public long EndDay;
    public List<string> Guests = new();
    public List<string> Declined = new();
    public List<string> Attended = new();
    public bool PlayerInvited;
    public bool PlayerAttended;
    public long GoldSpent;
    public double FoodEaten;
    public int DaysHeld;
    /// <summary>Empty while the feast is announced or held.</summary>
    public string Outcome = "";

    public bool Over => !string.IsNullOrEmpty(Outcome);
}
