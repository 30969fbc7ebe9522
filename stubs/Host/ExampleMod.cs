// An example of a C# mod, not a stand-in: a second plugin installed in the game beside TabsBannerlord, as the loader
// would load it. It registers itself with the mod API, puts a button on the campaign map that opens its window, and
// counts the campaign's hours. The host creates it after the plugin (HostRunner.Start).
using BepInEx;
using TabsBannerlord.Modding;
using UnityEngine;

namespace Host
{
    [BepInPlugin(Guid, "Example Mod", "1.0.0")]
    public sealed class ExampleMod : BaseUnityPlugin
    {
        public const string Guid = "tabsbannerlord.example";

        int _hours;

        void Awake()
        {
            BannerlordApi.RegisterMod(Guid, "Example Mod", "1.0.0");
            BannerlordApi.OnHourPassed(Guid, _ => _hours++);
            ModWindow window = BannerlordApi.AddWindow(Guid, "Hour counter", 480f, 320f, body =>
            {
                BannerlordApi.Label(new Rect(0f, 0f, body.width, 30f), "Hours counted: " + _hours);
                if (BannerlordApi.Button(new Rect(0f, 44f, 160f, 40f), "Reset")) _hours = 0;
            });
            BannerlordApi.AddMapButton(Guid, "Example", "Open the example mod's hour counter.", window.Open);
        }
    }
}
