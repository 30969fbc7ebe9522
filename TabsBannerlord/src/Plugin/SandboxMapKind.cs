/*
 * Kinds of sandbox map, such as Siege, Arena or Field.
 */
namespace TabsBannerlord.Plugin
{
    internal enum SandboxMapKind
    {
        Siege,
        Arena,
        Keep,
        Town,
        Castle,
        Field
    }
}
