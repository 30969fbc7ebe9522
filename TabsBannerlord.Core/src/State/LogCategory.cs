/*
 * Enumerates the categories log entries fall under, with explicit values.
 */
namespace TabsBannerlord.Core.State;

public enum LogCategory
{
    Info = 0,
    Travel = 1,
    Battle = 2,
    Recruitment = 3,
    Economy = 4,
    Captivity = 5,
    Warning = 6,
    Politics = 7
}
