/*
 * Enumerates encounter kinds, settlement types, good categories and terrain types.
 */
namespace TabsBannerlord.Core.Content;

public enum EncounterKind
{
    FieldBattle = 0,
    BanditAmbush = 1,
    SettlementDefense = 2,
    HideoutRaid = 3,
    Siege = 4,
    Tournament = 5,
    TownVisit = 6
}
public enum SettlementType { Village, Town, Castle, Hideout }
public enum GoodCategory { Food, Raw, Processed }

/// <summary>
/// Terrain values are explicit, so each type keeps its number regardless of member order.
/// </summary>
public enum TerrainType
{
    Plains = 0,
    Forest = 1,
    Hills = 2,
    Mountains = 3,
    Water = 4,
    River = 5,
    Road = 6,
    Ford = 7,
    Bridge = 8,
    Swamp = 9,
    Snow = 10,
    Desert = 11,
    Beach = 12
}
