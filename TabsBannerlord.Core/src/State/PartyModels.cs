/*
 * Enumerates party kinds, party states and the roles within a party, each with explicit values;
 * Active, at zero, is a party state's default.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum PartyKind
{
    Player = 0,
    Lord = 1,
    Bandit = 2,
    Caravan = 3,
    Villager = 4,
    SiegeDefender = 5,
    Garrison = 6
}

public enum PartyState
{
    Active = 0,
    InSettlement = 1,
    Engaged = 2,
    Destroyed = 3,
    Disbanded = 4
}

public enum PartyRole
{
    Scout = 0,
    Surgeon = 1,
    Quartermaster = 2,
    Engineer = 3
}
