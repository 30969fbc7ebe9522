/*
 * Game time is kept in whole minutes; Day and HourOfDay derive from Minute, so minute 1,500 is day
 * 1, hour 1.
 */
namespace TabsBannerlord.Core.State;

public sealed class ClockState
{
    public long Minute;
    public double PendingMinutes;
    public TimeSpeed Speed = TimeSpeed.Paused;
    public TimeSpeed LastRunningSpeed = TimeSpeed.Normal;
    /// <summary>
    /// The first hour and day boundaries start at minute 60 and minute 1,440.
    /// </summary>
    public long NextHourMinute = 60;
    public long NextDayMinute = 60 * 24;
    public string PauseReason = "";

    public long Day => Minute / 60 / 24;
    public int HourOfDay => (int)(Minute / 60 % 24);
}
