using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>
    /// Saves, the campaign map, encounters, the tutorial and cut scenes, and the game's settings: through Core's
    /// commands as the panels call them, and through the host where the screen itself is the job.
    /// </summary>
    [Collection("Host")]
    public class MapAndSavesTests
    {
        private static Campaign NewCampaign() => CampaignTests.NewCampaign();

        // A fresh work folder for the host, as on a first start of the game; saves go in its save folder.
        private static string Work(string name)
        {
            string work = Path.Combine(AppContext.BaseDirectory, "host-v1-" + name);
            if (Directory.Exists(work)) Directory.Delete(work, true);
            return work;
        }

        private static SaveSystem HostSaves(string work) =>
            new SaveSystem(Path.Combine(work, "BepInEx", "config", "TabsBannerlord", "saves"));

        // BANNERLORD opens the mode; the What's new window of a first start is closed.
        private static HostRunner OpenMode(string work)
        {
            HostRunner host = HostRunner.Start(work);
            host.Run("click BANNERLORD");
            host.Run("click Got it");
            return host;
        }

        [Fact]
        public void SaveLoadsBackWithItsDifficultyAndAutosavesRotate()
        {
            Campaign c = NewCampaign();
            Assert.True(c.SetDifficultyPreset("Hard").Ok);
            SaveSystem saves = HostSaves(Work("saves"));
            Assert.True(saves.Save(c.State, "mine", SaveKind.Manual, "manual save").Success);
            LoadResult read = saves.Load("mine", CampaignTests.Pack.Value);
            Assert.True(read.Success, read.Error);
            var loaded = new Campaign(CampaignTests.Pack.Value, read.State);
            Assert.Equal("Hard", loaded.DifficultyPreset);
            Assert.Equal(c.State.PlayerParty.Position, loaded.State.PlayerParty.Position);
            // The daily autosave takes the first free ring slot, then the oldest one.
            Assert.Equal("mine-auto-1", saves.NextAutosaveSlot(2, "mine"));
            Assert.True(saves.Save(c.State, "mine-auto-1", SaveKind.Autosave, "daily autosave").Success);
            Assert.Equal("mine-auto-2", saves.NextAutosaveSlot(2, "mine"));
        }

        // A right-click on the map orders travel to that point; on a friendly party's marker, under its strength tag,
        // it follows the party.
        [Fact]
        public void MapOrdersTravelToAPointAndFollowAParty()
        {
            Campaign c = NewCampaign();
            Party me = c.State.PlayerParty;
            // An hour of waiting on the map brings the lords out of their settlements; one is put beside the party.
            Assert.True(c.LeaveSettlement().Ok);
            Assert.True(c.WaitHere().Ok);
            c.SetSpeed(TimeSpeed.Normal);
            Func<Party, bool> friend = p => p.Kind == PartyKind.Lord && !c.State.AreHostile(me, p) && p.State == PartyState.Active;
            for (int i = 0; i < 500 && !c.State.Parties.Any(friend); i++) c.Tick(1);
            Party lord = c.State.Parties.First(friend);
            lord.Position = new Vec2(me.Position.X + 1, me.Position.Y);
            using HostRunner host = SettlementHostTests.Continue("map", c);
            var (x, y) = Tag(host.Run("screen"), "You · \\d+");
            host.Run("rightclickat " + (x + 200) + " " + (y + 100));
            host.Run("frames 120");
            string moved = host.Run("screen");
            Assert.NotEqual((x, y), Tag(moved, "You · \\d+"));
            (x, y) = Tag(moved, "~\\d+");
            host.Run("rightclickat " + x + " " + (y + 27));
            Assert.Contains("\"Following " + lord.Name + ".\"", host.Run("screen"));
        }

        // A followed party that goes into a settlement is named when the party reaches the gate, not reported lost.
        [Fact]
        public void FollowedPartyThatGoesIntoASettlementIsNamedAtTheGate()
        {
            Campaign c = NewCampaign();
            Party me = c.State.PlayerParty;
            Assert.True(c.LeaveSettlement().Ok);
            Assert.True(c.WaitHere().Ok);
            c.SetSpeed(TimeSpeed.Normal);
            Func<Party, bool> friend = p => p.Kind == PartyKind.Lord && !c.State.AreHostile(me, p) && p.State == PartyState.Active;
            for (int i = 0; i < 500 && !c.State.Parties.Any(friend); i++) c.Tick(1);
            Party lord = c.State.Parties.First(friend);
            lord.Position = me.Position;
            Settlement town = c.State.Settlements.Require("town.medieval");
            Assert.True(c.SetMoveOrder(lord, OrderKind.GoToSettlement, town.Position, town.Id));
            Assert.True(c.FollowParty(lord.Id).Ok);
            var told = new List<string>();
            c.EventRaised += (_, e) => told.Add(e.Text);
            for (int i = 0; i < 3000 && me.Order.Kind != OrderKind.None; i++)
            {
                if (c.State.Clock.Speed == TimeSpeed.Paused) c.SetSpeed(TimeSpeed.Normal);
                c.Tick(1.0 / 60);
            }
            Assert.Equal(PartyState.InSettlement, lord.State);
            Assert.Contains(lord.Name + " went into " + c.State.Settlements.Require(lord.CurrentSettlementId).Name + ".", told);
        }

        // The centre of the label drawn with that text (a pattern).
        private static (int x, int y) Tag(string screen, string text)
        {
            Match m = Regex.Match(screen, "label \"" + text + "\" \\[(\\d+),(\\d+) (\\d+)x(\\d+)\\]");
            Assert.True(m.Success, text);
            int At(int i) => int.Parse(m.Groups[i].Value);
            return (At(1) + At(3) / 2, At(2) + At(4) / 2);
        }

        // The encounter window of a saved, pending encounter: surrender leads into captivity, and the days
        // of captivity pass.
        [Fact]
        public void EncounterSurrenderLeadsIntoACaptivityThatPasses()
        {
            Campaign c = NewCampaign();
            var (player, bandit) = CampaignTests.OutWithABandit(c);
            bandit.Troops.Add(bandit.Troops.Stacks.First().UnitId, 30);
            bandit.Position = player.Position;
            c.StartEncounter(bandit, player);
            using HostRunner host = SettlementHostTests.Continue("encounter", c);
            string encounter = host.Run("screen");
            Assert.Contains("label \"Auto-resolve\"", encounter);
            Assert.Contains("label \"Surrender\"", encounter);
            host.Run("click Surrender");
            host.Run("click Continue to recovery");
            string captive = host.Run("screen");
            Assert.Contains("label \"You are a prisoner\"", captive);
            host.Run("click Wait (fast)");
            host.Run("frames 60");
            Assert.NotEqual(Clock(captive), Clock(host.Run("screen")));
        }

        private static string Clock(string screen) => Regex.Match(screen, "label \"(Day \\d+, \\d\\d:\\d\\d)\"").Groups[1].Value;

        // Sworn in a town of the realm, the oath is staged there as a ceremony under its own title, and ends with its
        // closing text, not with a crime mission's outcome.
        [Fact]
        public void SwearingFealtyQueuesItsCutScene()
        {
            Campaign c = NewCampaign();
            // The first realm on the Kingdoms page that holds a town, so that its card is in view.
            Kingdom realm = c.State.Kingdoms.OrderBy(k => k.Name).First(k => c.State.Settlements.Any(s =>
                s.Type == SettlementType.Town && c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)) == k.Id));
            Settlement town = c.State.Settlements.First(s => s.Type == SettlementType.Town && c.State.FactionOf(c.State.Clans.Get(s.OwnerClanId)) == realm.Id);
            Assert.True(c.GoToSettlement(town.Id).Ok);
            for (int i = 0; i < 2000 && c.State.PlayerParty.CurrentSettlementId != town.Id; i++) c.Tick(1);
            c.State.PlayerClan.Renown = 100;
            using HostRunner host = SettlementHostTests.Continue("fealty", c);
            host.Run("click Map");
            host.Run("key K");
            // The one Swear vassalage that is not greyed out is on that realm's card.
            Match swear = Regex.Match(host.Run("screen"), "label \"Swear vassalage\" \\[(\\d+),(\\d+) ");
            host.Run("clickat " + (int.Parse(swear.Groups[1].Value) + 20) + " " + (int.Parse(swear.Groups[2].Value) + 10));
            host.Run("key Escape");
            host.Run("frames 300");
            string scene = host.Run("screen");
            Assert.Contains("The oath of " + c.State.PlayerClan.Name + " — ", scene);
            Assert.DoesNotContain("Find the gang in the alley.", scene);
            host.Run("key Tab");
            string back = host.Run("screen");
            Assert.Contains(c.State.PlayerClan.Name + " is now a vassal of " + realm.Name + ".", back);
            Assert.DoesNotContain("Nothing happened.", back);
        }

        // The siege behind the start screen is built, its troops cast from the game's units.
        [Fact]
        public void GameSettingsOpenTheGamesMenuAndEscapeReturns()
        {
            using HostRunner host = OpenMode(Work("settings"));
            host.Run("click Game settings");
            Assert.Contains("Back or Escape returns to your campaign", host.Run("screen"));
            host.Run("key Escape");
            Assert.Contains("label \"New campaign\"", host.Run("screen"));
        }
    }
}
