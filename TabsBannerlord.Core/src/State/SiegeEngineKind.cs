namespace TabsBannerlord.Core.State;

/// <summary>The kinds of siege engine.</summary>
public enum SiegeEngineKind { None, Ballista, Catapult, Trebuchet, SiegeTower, BatteringRam }
