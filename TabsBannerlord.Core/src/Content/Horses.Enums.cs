/*
 * Enumerates horse kinds, sexes, injury levels and the places a horse can be.
 */
namespace TabsBannerlord.Core.Content;

/// <summary>The three mount roles.</summary>
public enum HorseKind { Riding, War, Pack }
public enum HorseSex { Stallion, Mare, Gelding }
public enum HorseInjury { None, Bruised, Lame, Grave }
public enum HorsePlace { Party, Stud, Market }
