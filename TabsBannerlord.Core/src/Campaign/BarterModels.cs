/*
 * Enumerates the kinds of barter deal and the kinds of item a deal can hold.
 */
namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Serialization;

public enum BarterKind { Trade, Bribe, Tribute, Ransom, Peace, Recruit }

public enum BarterItemKind { Gold, Goods, Horse, Prisoners, Captive, Fief }
