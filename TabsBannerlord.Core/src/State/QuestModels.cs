/*
 * Enumerates quest sources and statuses; Offered is a status's zero default.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum QuestSource
{
    Notable = 0,
    Lord = 1,
    Chain = 2,
    Discovery = 3
}
public enum QuestStatus
{
    Offered = 0,
    Active = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4
}
