/*
 * Enumerates siege stages in declared order from Marching to Ended, with explicit values.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum SiegeStage
{
    Marching = 0,
    Preparing = 1,
    Ready = 2,
    Assault = 3,
    Ended = 4
}
