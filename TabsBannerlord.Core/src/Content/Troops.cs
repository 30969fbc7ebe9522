/*
 * Enumerates troop roles, unit rarities and kinds of start.
 */
namespace TabsBannerlord.Core.Content;

public enum TroopRole { Infantry, Ranged, Cavalry, Support, Monster, Siege }
public enum UnitRarity { Common, Uncommon, Rare, Elite, Unique }
public enum StartKind { SmallWarband, Commander }
