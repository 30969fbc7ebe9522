/*
 * Screens the interface can show, declared from Start to SandboxMaps.
 */
namespace TabsBannerlord.Plugin
{
    internal enum UiScreen
    {
        Start,
        NewGame,
        Load,
        Map,
        Deployment,
        BattleHud,
        Developer,
        GameSettings,
        Mods,
        SandboxMaps
    }
}
