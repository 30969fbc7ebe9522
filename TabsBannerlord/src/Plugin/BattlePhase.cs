/*
 * Stages a battle can be in, declared from Loading to Closed.
 */
namespace TabsBannerlord.Plugin
{
    internal enum BattlePhase
    {
        Loading,
        Placing,
        Deploying,
        Fighting,
        Results,
        Failed,
        Closed
    }
}
