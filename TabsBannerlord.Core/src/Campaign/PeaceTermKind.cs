namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

/// <summary>The terms on which a war can end.</summary>
public enum PeaceTermKind { WhitePeace, PayTribute, DemandTribute }
