/*
 * Enumerates siege capture policies, Occupy at zero and Pillage at one.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum SiegeCapturePolicy
{
    Occupy = 0,
    Pillage = 1
}
