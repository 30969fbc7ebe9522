/*
 * Declares the crime tiers and the string keys for the memories a hero keeps of the player.
 */
namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

/// <summary>
/// None is the zero value, so a default tier means no crime standing.
/// </summary>
public enum CrimeTier { None, Wanted, Outlaw, Hunted }

/// <summary>Keys for the kinds of memory a hero keeps of the player.</summary>
public static class HeroMemories
{
    /// <summary>
    /// Keys are plain string constants, so any code that compares memories must use these exact
    /// values.
    /// </summary>
    public const string Captured = "captured";
    public const string Released = "released";
    public const string Ransomed = "ransomed";
    public const string ExecutedKin = "executed_kin";
    public const string Defeated = "defeated";
    public const string BeatYou = "beat_you";
    public const string FoughtBeside = "fought_beside";
    public const string Gift = "gift";
    public const string SparWon = "spar_won";
    public const string SparLost = "spar_lost";
    public const string Lesson = "lesson";
    public const string Favour = "favour";
}
