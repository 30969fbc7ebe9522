using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;
using Xunit.Abstractions;

namespace TabsBannerlord.Tests
{
    /// <summary>War on the map, politics, armies and crime through Core's commands, as the plugin's panels call them.</summary>
    public class WarAndPoliticsTests
    {
        private readonly ITestOutputHelper _out;
        public WarAndPoliticsTests(ITestOutputHelper o) { _out = o; }

        private static Dictionary<string, string> PackFiles() =>
            Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "content"), "*.json")
                .ToDictionary(f => Path.GetFileName(f), f => File.ReadAllText(f));

        private static readonly Lazy<ContentDatabase> Pack =
            new Lazy<ContentDatabase>(() => ContentDatabase.LoadWithMods(PackFiles(), new List<ModContent>(), out _));

        private static Campaign NewCampaign()
        {
            var o = new NewCampaignOptions
            {
                ScenarioId = ProceduralWorld.ScenarioId, StartId = "start.warband", Seed = 7, PlayerName = "Tester",
                PlayerCulture = "viking", StartingAge = CharacterCreation.Ages[0].Age
            };
            foreach (LifeStageDef stage in CharacterCreation.LifeStages) o.LifeStages[stage.Id] = stage.Choices[0].Id;
            return CampaignFactory.Create(Pack.Value, o);
        }

        [Fact]
        public void Explore()
        {
            Campaign c = NewCampaign();
            var s = c.State;
            _out.WriteLine($"player clan {s.PlayerClanId} kingdom '{s.PlayerClan.KingdomId}' gold {s.PlayerClan.Gold} renown {s.PlayerClan.Renown}");
            foreach (var k in s.Kingdoms) _out.WriteLine($"kingdom {k.Id} {k.Name} ruler {k.RulerClanId}");
            foreach (var st in s.Settlements) _out.WriteLine($"settle {st.Id} {st.Type} owner {st.OwnerClanId}");
        }
    }
}
