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
            Party player = s.PlayerParty;
            Assert.True(c.LeaveSettlement().Ok);
            player.Troops.Add("medieval.squire", 100);
            Assert.True(c.DeclareKingdomWar("kingdom.continent.medieval").Ok, c.DeclareKingdomWarReason("kingdom.continent.medieval"));
            var v = s.Settlements.Require("village.medieval.brook");
            var r = c.RaidVillage(v.Id);
            Assert.True(r.Ok, r.Message);
            for (int i = 0; i < 2000 && c.PendingPlayerEncounter == null && s.PlayerParty.EncounterId == ""; i++) c.Tick(1);
            _out.WriteLine($"act {s.Player.Activity} pending '{s.Player.PendingEncounterId}' party enc '{player.EncounterId}' state {player.State} at {c.FormatTime(s.Clock.Minute)}");
            var e = s.Encounters.Get(player.EncounterId);
            _out.WriteLine($"enc {e?.Id} kind {e?.Kind} phase {e?.Phase} involved {e?.PlayerInvolved} att {string.Join(",", e?.AttackerParties)} def {string.Join(",", e?.DefenderParties)}");
        }
    }
}
