/*
 * Enumerates rebellion outcomes; Holding is the zero default.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum RebellionOutcome { Holding, JoinedKingdom, Recognised, Crushed }
