/*
 * Enumerates orders and roles for garrison parties and directives for military parties, each
 * member with an explicit value.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum GarrisonPartyOrder
{
    Patrol = 0,
    Guard = 1,
    Escort = 2,
    Follow = 3,
    Return = 4
}
public enum GarrisonPartyRole
{
    Guards = 0,
    Recruits = 1,
    Transfer = 2
}
public enum MilitaryPartyDirective
{
    Patrol = 0,
    Follow = 1,
    Recall = 2
}
