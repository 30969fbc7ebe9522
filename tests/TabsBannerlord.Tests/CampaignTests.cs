/*
 * Runs whole campaign flows through Core against the content files copied beside the test
 * assembly: content loading with and without mods, campaign creation, travel, encounters, raids,
 * saving and loading. The shared helpers at the top build the content database once, make a
 * campaign from a fixed created character, and pick a roaming bandit, so most tests start from the
 * same seeded world. Save tests each get their own fresh folder, and compare states by serialising
 * them to JSON text. InvariantChecker is run after state-changing steps to show that each step
 * leaves the campaign consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>The campaign jobs through Core as the plugin uses it, on the shipped content pack.</summary>
    public class CampaignTests
    {
        // Read as the plugin's LoadContent reads it: every top-level content/*.json by file name.
        internal static Dictionary<string, string> PackFiles() =>
            Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "content"), "*.json")
                .ToDictionary(f => Path.GetFileName(f), f => File.ReadAllText(f));

        /// <summary>
        /// Built on first use and then shared by every test in the run, so no test may change this
        /// database; a test that needs other content loads its own, as the mod tests do. The mod
        /// list is empty, so the discarded per-mod results carry nothing.
        /// </summary>
        internal static readonly Lazy<ContentDatabase> Pack =
            new Lazy<ContentDatabase>(() => ContentDatabase.LoadWithMods(PackFiles(), new List<ModContent>(), out _));

        // A created character, as the plugin's character creation builds one: life story, age and culture.
        internal static NewCampaignOptions Options(bool developerTools = false)
        {
            // Seed 7 fixes the generated world, so positions, parties and outcomes repeat from run
            // to run.
            var o = new NewCampaignOptions
            {
                ScenarioId = ProceduralWorld.ScenarioId, StartId = "start.warband", Seed = 7, PlayerName = "Tester",
                PlayerCulture = "viking", StartingAge = CharacterCreation.Ages[0].Age, DeveloperTools = developerTools
            };
            // Every life stage takes its first choice, so the character is the same on every run
            // whatever the number of stages.
            foreach (LifeStageDef stage in CharacterCreation.LifeStages) o.LifeStages[stage.Id] = stage.Choices[0].Id;
            return o;
        }

        /// <summary>
        /// A null argument falls back to the shared pack; a test passes its own database only when
        /// it loaded extra content.
        /// </summary>
        internal static Campaign NewCampaign(ContentDatabase content = null) => CampaignFactory.Create(content ?? Pack.Value, Options());

        // The player's party, out of its settlement, and a roaming bandit party (not a hideout's guard).
        internal static (Party player, Party bandit) OutWithABandit(Campaign c)
        {
            // The party must first leave its starting settlement, and the test stops here if that
            // is refused.
            Assert.True(c.LeaveSettlement().Ok);
            // First throws if the seeded world has no bandit party that guards no hideout, which
            // fails the calling test at this point.
            return (c.State.PlayerParty, c.State.Parties.First(p => p.Kind == PartyKind.Bandit && p.HideoutGuardOf == ""));
        }

        /// <summary>
        /// Two states count as equal when their whole serialised JSON text matches, which compares
        /// every saved field at once.
        /// </summary>
        private static string Json(CampaignState s) => new JsonSerializer().ToNode(s, typeof(CampaignState)).ToJson();

        /// <summary>
        /// A new GUID folder on each call keeps slot files from one test out of another's way, even
        /// when tests run in parallel.
        /// </summary>
        private static SaveSystem Saves() =>
            new SaveSystem(Path.Combine(Path.GetTempPath(), "tb-tests-" + Guid.NewGuid().ToString("N")));

        [Fact]
        public void ContentPackValidatesAndRegistersTheContinent()
        {
            // The validator returns a list of problems, so an empty list means the shipped pack
            // passes every check.
            Assert.Empty(ContentValidator.Validate(Pack.Value));
            Assert.Equal(ProceduralWorld.WorldId, Pack.Value.World(ProceduralWorld.WorldId).Id);
            Assert.NotNull(Pack.Value.Scenarios.Get(ProceduralWorld.ScenarioId));
        }

        [Fact]
        public void BrokenModIsLeftOutAndTheBaseStillLoads()
        {
            var mod = new ModContent { Pack = new ContentPackInfo { Id = "typo" } };
            // The misspelt "Nmae" field makes the mod's file invalid; the test expects that key
            // named in the error, the unit absent, and the base world still registered.
            mod.Texts["units.json"] = "{\"units\": [{\"Id\": \"typo.unit\", \"Nmae\": \"Typo\"}]}";
            var db = ContentDatabase.LoadWithMods(PackFiles(), new List<ModContent> { mod }, out var results);
            Assert.False(results.Single().Loaded);
            Assert.Contains("Nmae", results.Single().Error);
            Assert.Null(db.Units.Get("typo.unit"));
            Assert.True(db.Worlds.ContainsKey(ProceduralWorld.WorldId));
        }

        [Fact]
        public void NewCampaignFromCreatedCharacter()
        {
            Campaign c = NewCampaign();
            Assert.Empty(InvariantChecker.Check(c));
            Assert.Equal("viking", c.State.PlayerHero.CultureId);
            Assert.Equal("village.medieval.fields", c.State.PlayerParty.CurrentSettlementId);
            // One kingdom is expected for each procedural culture.
            Assert.Equal(ProceduralWorld.Cultures.Length, c.State.Kingdoms.Count);
            // An unknown start is refused before anything is built.
            NewCampaignOptions o = Options();
            o.StartId = "start.nowhere";
            // The bad start id must throw before any state is returned.
            Assert.Throws<ArgumentException>(() => CampaignFactory.Create(Pack.Value, o));
        }

        [Fact]
        public void PartyTravelsToASettlement()
        {
            Campaign c = NewCampaign();
            Assert.True(c.GoToSettlement("town.medieval").Ok);
            // At most 500 one-step ticks, stopping early on arrival; if the party never arrives,
            // the assertion below fails instead of the loop running forever.
            for (int i = 0; i < 500 && c.State.PlayerParty.CurrentSettlementId != "town.medieval"; i++) c.Tick(1);
            Assert.Equal("town.medieval", c.State.PlayerParty.CurrentSettlementId);
        }

        [Fact]
        public void AutoResolveChangesBothSides()
        {
            Campaign c = NewCampaign();
            var (player, bandit) = OutWithABandit(c);
            // Thirty squires are added so that the player side is expected to win the
            // auto-resolve.
            player.Troops.Add("medieval.squire", 30);
            bandit.Position = player.Position;
            c.StartEncounter(player, bandit);
            // The bandit's healthy count is taken before the fight so its losses can be measured
            // afterwards.
            int theirs = bandit.Troops.TotalHealthy;
            var result = c.ChooseAutoResolve();
            Assert.True(result.Success, result.Error);
            Assert.True(result.Report.PlayerWon);
            // The winners take prisoners; the losers are fewer.
            Assert.True(player.Prisoners.TotalTroops > 0);
            Assert.True(bandit.Troops.TotalHealthy < theirs);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void RaidOnADefendedVillageIsFoughtThenBegins()
        {
            Campaign c = NewCampaign();
            Party player = c.State.PlayerParty;
            Settlement village = c.State.Settlements.Require(player.CurrentSettlementId);
            // The player's faction and the village owner's faction are put at war before the raid
            // on the village the party starts in.
            c.State.SetStance(c.State.FactionOf(c.State.PlayerClan), c.State.FactionOf(c.State.Clans.Get(village.OwnerClanId)), Stance.War);
            player.Troops.Add("medieval.squire", 60);
            // With four militia the raid first brings a defence fight; once that encounter is
            // pending the village's militia is expected to read 0.
            village.Militia = 4;
            Assert.True(c.RaidVillage(village.Id).Ok);
            for (int i = 0; i < 50 && c.PendingPlayerEncounter == null; i++) c.Tick(1);
            Encounter enc = c.PendingPlayerEncounter;
            Assert.Equal(EncounterKind.SettlementDefense, enc.Kind);
            Assert.Equal(village.Id, enc.VillageId);
            Assert.Equal(0, village.Militia);
            Assert.Empty(InvariantChecker.Check(c));

            var result = c.ChooseAutoResolve();
            Assert.True(result.Success, result.Error);
            Assert.True(result.Report.PlayerWon);
            // The defenders go home and the raid begins.
            Assert.Contains(result.Report.Lines, l => l.Contains("the raid begins"));
            Assert.Equal(village.Id, player.ActiveRaid.SettlementId);
            // After the win no SiegeDefender party may remain in the state, which matches the
            // report line saying the defenders go home.
            Assert.DoesNotContain(c.State.Parties, p => p.Kind == PartyKind.SiegeDefender);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void RaidLootsTheVillagesFoodWhateverThePartyCarries()
        {
            Campaign c = NewCampaign();
            Party player = c.State.PlayerParty;
            Settlement village = c.State.Settlements.Require(player.CurrentSettlementId);
            c.State.SetStance(c.State.FactionOf(c.State.PlayerClan), c.State.FactionOf(c.State.Clans.Get(village.OwnerClanId)), Stance.War);
            player.Troops.Add("medieval.squire", 60);
            // No militia, so the raid begins without a fight and the loop waits only for
            // ActiveRaid to be set.
            village.Militia = 0;
            Assert.True(c.RaidVillage(village.Id).Ok);
            for (int i = 0; i < 50 && player.ActiveRaid == null; i++) c.Tick(1);
            // A fractional store, as a day's eating leaves it; the raid ends before the next meal.
            player.Food = 12.2;
            // One step more than the whole steps that fit the required time, so the raid has
            // surely finished; with 100 required minutes and 30-minute steps that is 3 + 1 = 4
            // steps, 120 minutes.
            c.RunSteps(player.ActiveRaid.RequiredMinutes / c.Rules.StepMinutes + 1);
            Assert.Null(player.ActiveRaid);
            // 12.2 before and 32.2 after means exactly 20 food looted and none eaten, checked to
            // six decimals so the fraction is kept.
            Assert.Equal(32.2, player.Food, 6);
        }

        [Fact]
        public void SaveAndLoadGiveBackAnEqualState()
        {
            Campaign c = NewCampaign();
            c.RunSteps(30);
            SaveSystem saves = Saves();
            Assert.True(saves.Save(c.State, "slot", SaveKind.Manual).Success);
            LoadResult read = saves.Load("slot", Pack.Value);
            Assert.True(read.Success, read.Error);
            Assert.Equal(Json(c.State), Json(read.State));
            // The loaded state is wrapped in a new Campaign to show that it is consistent as well
            // as equal.
            Assert.Empty(InvariantChecker.Check(new Campaign(Pack.Value, read.State)));
        }

        // A save that holds no content record loads, and says the content has changed since.
        [Fact]
        public void SaveWithNoContentRecordLoads()
        {
            Campaign c = NewCampaign();
            // Clearing the content record makes the loader unable to match the save against the
            // current pack, so it reports a change.
            c.State.Content = null;
            SaveSystem saves = Saves();
            Assert.True(saves.Save(c.State, "slot", SaveKind.Manual).Success);
            LoadResult read = saves.Load("slot", Pack.Value);
            Assert.True(read.Success, read.Error);
            Assert.Contains(read.Notices, n => n.Contains("content or balance has changed"));
        }

        [Fact]
        public void AlteredSaveIsRecoveredFromBackupOrRefused()
        {
            Campaign c = NewCampaign();
            SaveSystem saves = Saves();
            Assert.True(saves.Save(c.State, "slot", SaveKind.Manual).Success);
            string first = Json(c.State);
            c.RunSteps(6);
            Assert.True(saves.Save(c.State, "slot", SaveKind.Manual).Success);
            string path = saves.PathFor("slot");
            // Editing the player's name without updating the checksum corrupts the newest file;
            // the loader falls back to the .bak, which the test expects to hold the first save, so
            // the state matches the JSON taken before the six steps.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Tester\"", "\"Cheater\""));

            LoadResult read = saves.Load("slot", Pack.Value);
            Assert.True(read.Success && read.RecoveredFromBackup, read.Error);
            Assert.Equal(first, Json(read.State));

            // With no backup left, the same corrupted file must be refused with a checksum error.
            File.Delete(path + ".bak");
            LoadResult refused = saves.Load("slot", Pack.Value);
            Assert.False(refused.Success);
            Assert.Contains("Checksum", refused.Error);
        }

        [Fact]
        public void StaleBackgroundSaveDoesNotReplaceANewerOne()
        {
            Campaign c = NewCampaign();
            SaveSystem saves = Saves();
            // The older snapshot is taken first but written last; the write reports it stale, and
            // the slot's header keeps the newer Manual save, so order comes from when a snapshot
            // was taken, not when it was written.
            SaveSnapshot older = saves.Snapshot(c.State).For("slot", SaveKind.Autosave);
            SaveSnapshot newer = saves.Snapshot(c.State).For("slot", SaveKind.Manual);
            Assert.True(saves.Write(newer).Success);
            Assert.True(saves.Write(older).Stale);
            Assert.Equal(SaveKind.Manual, SaveSystem.ReadHeader(saves.PathFor("slot")).Kind);
        }

        [Fact]
        public void DeveloperSiegeTestPreparesTheFortressAssault()
        {
            Campaign c = DeveloperSiegeScenario.Create(Pack.Value, false, 20);
            BattlePlan plan = c.PrepareBattle();
            Assert.Equal(SiegeAssault.MapId, plan.Map.Id);
            Assert.False(plan.MapIsStandIn);
        }

        [Fact]
        public void DeveloperFieldTestPreparesTheOpenField()
        {
            DeveloperFieldSetup setup = DeveloperFieldScenario.DefaultSetup(Pack.Value, 20);
            setup.Site = DeveloperFieldScenario.RandomSite(5);
            Campaign c = DeveloperFieldScenario.Create(Pack.Value, setup);
            Assert.Equal(FieldBattlefield.MapId, c.PrepareBattle().Map.Id);
        }

        [Fact]
        public void SaveMadeWithAModThatIsGoneLoadsRepaired()
        {
            var mod = new ModContent { Pack = new ContentPackInfo { Id = "guards" } };
            // The campaign is saved with the mod's unit in the party, then loaded against the base
            // pack without that mod; the load succeeds, a notice names the missing mod, and the
            // unknown troop is gone.
            mod.Texts["units.json"] = "{\"units\": [{\"Id\": \"guards.sentry\", \"Name\": \"Sentry\", \"TabsUnitId\": \"-1:9001\","
                + " \"Culture\": \"viking\", \"Health\": 1.5, \"Access\": [\"TownRecruit\"]}]}";
            Campaign c = NewCampaign(ContentDatabase.LoadWithMods(PackFiles(), new List<ModContent> { mod }, out _));
            c.State.PlayerParty.Troops.Add("guards.sentry", 5);
            SaveSystem saves = Saves();
            Assert.True(saves.Save(c.State, "slot", SaveKind.Manual).Success);

            LoadResult read = saves.Load("slot", Pack.Value);
            Assert.True(read.Success, read.Error);
            Assert.Contains(read.Notices, n => n.Contains("guards"));
            Assert.Null(read.State.PlayerParty.Troops.Find("guards.sentry"));
        }
    }
}
