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

        // Lets campaign time run as the map does, resuming after the pauses the campaign forces, until done says stop.
        private static void RunUntil(Campaign c, Func<bool> done, int hours = 72)
        {
            for (int i = 0; i < hours * 60 && !done(); i++)
            {
                if (c.State.Clock.Speed == TimeSpeed.Paused) c.SetSpeed(TimeSpeed.Normal);
                c.Tick(1.0 / 60);
            }
        }

        [Theory]
        [InlineData(60)]
        [InlineData(100)]
        [InlineData(200)]
        [InlineData(400)]
        public void Explore(int troops)
        {
            Campaign c = NewCampaign();
            var s = c.State;
            Party player = s.PlayerParty;
            Assert.True(c.LeaveSettlement().Ok);
            player.Troops.Add("medieval.squire", troops);
            player.Cargo.Add("good.grain", 200);
            Assert.True(c.DeclareKingdomWar("kingdom.continent.medieval").Ok);
            var town = s.Settlements.Require("castle.medieval");
            var r = c.BesiegeSettlement(town.Id);
            Assert.True(r.Ok, r.Message);
            RunUntil(c, () => c.PlayerSiege?.Stage == SiegeStage.Ready || c.PendingPlayerEncounter != null);
            _out.WriteLine($"stage {c.PlayerSiege?.Stage} at {c.FormatTime(s.Clock.Minute)} enc {c.PendingPlayerEncounter?.Kind} defenders {c.SiegeDefenders(town)}");
            r = c.AssaultSettlement(SiegeCapturePolicy.Occupy);
            _out.WriteLine($"assault {r.Ok} {r.Message} reason {c.SiegeAssaultReason()}");
            var res = c.ChooseAutoResolve();
            _out.WriteLine($"auto {res.Success} {res.Error} won {res.Report?.PlayerWon} end {res.Report?.EndKind} owner {town.OwnerClanId}");
            foreach (var l in res.Report?.Lines ?? new List<string>()) _out.WriteLine(l);
            _out.WriteLine($"pending {c.PendingPlayerEncounter?.Id} keep {c.PendingPlayerEncounter?.IsKeepBattle}");
            res = c.ChooseAutoResolve();
            _out.WriteLine($"auto2 {res.Success} {res.Error} won {res.Report?.PlayerWon} end {res.Report?.EndKind} owner {town.OwnerClanId} siege {c.PlayerSiege?.Stage}");
            foreach (var l in res.Report?.Lines ?? new List<string>()) _out.WriteLine(l);
            Assert.Empty(InvariantChecker.Check(c));
        }
    }
}
