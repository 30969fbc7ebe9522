/*
 * Enumerates tax and realm policies, each defaulting to Balanced at zero.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum TaxPolicy { Balanced, Relief, Levy }
public enum RealmPolicy { Balanced, LocalCharters, WarLevy }
