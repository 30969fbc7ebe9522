/*
 * Enumerates kinds of save: manual, autosave, and before or after battle.
 */
namespace TabsBannerlord.Core.Persistence;

using TabsBannerlord.Core.Serialization;

public enum SaveKind { Manual, Autosave, PreBattle, PostBattle }
