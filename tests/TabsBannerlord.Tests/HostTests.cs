using System;
using System.IO;
using Host;
using Xunit;

// The host's engine is one per process, and the plugin's background work needs the thread pool that parallel
// test classes would hold: the tests run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TabsBannerlord.Tests
{
    /// <summary>The start, through the host example as the user runs it: the game's menu, the loader, the script commands.</summary>
    [Collection("Host")]
    public class HostTests
    {
        // Each test starts in a fresh work folder beside the tests (config, saves), as on a first start of the game.
        private static HostRunner StartHost(string name)
        {
            string work = Path.Combine(AppContext.BaseDirectory, "host-" + name);
            if (Directory.Exists(work)) Directory.Delete(work, true);
            return HostRunner.Start(work);
        }

        [Fact]
        public void BannerlordOpensTheStartScreen()
        {
            using var host = StartHost("start");
            Assert.Contains("Enabled=True", host.StartLog);
            Assert.Contains("menu button \"BANNERLORD\"", host.Run("screen"));
            host.Run("click BANNERLORD");
            string screen = host.Run("screen");
            foreach (string button in new[] { "Continue", "New campaign", "Load" }) Assert.Contains("\"" + button + "\"", screen);
        }

        [Fact]
        public void ExampleScriptMakesANewCampaignAndReachesTheMap()
        {
            using var host = StartHost("new-campaign");
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "example.txt"))) host.Run(line);
            string screen = host.Run("screen");
            // The campaign map with its HUD: the date, the gold and the party (icons with their values).
            Assert.Contains("texture \"Bannerlord campaign map\"", screen);
            Assert.Contains("label \"Day 1, ", screen);
            Assert.Contains("texture \"Bannerlord.Icon.Gold\"", screen);
            Assert.Contains("label \"800\"", screen);
            Assert.Contains("texture \"Bannerlord.Icon.Party\"", screen);
            Assert.Contains("label \"8/35\"", screen);
        }

        [Fact]
        public void ClearingEveryRealmRefusesTheNewCampaign()
        {
            using var host = StartHost("no-realms");
            foreach (string line in new[] { "click BANNERLORD", "click Got it", "click New campaign", "click Clear" }) host.Run(line);
            string screen = host.Run("screen");
            Assert.Contains("label \"A campaign needs at least 2 realms.\"", screen);
            Assert.Contains("label (disabled) \"Next: Identity\"", screen);
        }
    }
}
