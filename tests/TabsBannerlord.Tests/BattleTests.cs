using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>
    /// Battles fought in the game, tournaments and the developer tools through Core's commands as the battle session
    /// and the panels call them; a tournament's final and the sandbox maps through the host, where the screen itself is the job.
    /// </summary>
    [Collection("Host")]
    public class BattleTests
    {
        private static Campaign NewCampaign(bool developerTools = false) =>
            CampaignFactory.Create(CampaignTests.Pack.Value, CampaignTests.Options(developerTools));

        // The player's party, strengthened, meets a bandit party and chooses "Deploy & fight": the battle is
        // prepared with room for everyone and launched, as the encounter panel and LaunchBattle do.
        private static (Campaign, Party, BattlePlan, ReinforcementScheduler) LaunchedFieldBattle()
        {
            Campaign c = NewCampaign();
            var (player, bandit) = CampaignTests.OutWithABandit(c);
            player.Troops.Add("medieval.squire", 30);
            bandit.Position = player.Position;
            c.StartEncounter(player, bandit);
            BattlePlan plan = c.PrepareBattle(500);
            // A combatant chosen twice is refused before anything starts.
            Assert.Contains("twice", c.ValidateInitialSelection(plan, plan.SuggestedInitial.Concat(plan.SuggestedInitial.Take(1)).ToList()));
            Assert.Equal("", c.ValidateInitialSelection(plan, plan.SuggestedInitial));
            Assert.Equal(plan.Encounter.CurrentAttemptId, c.BeginBattle());
            // The battle session's scheduler: both openings are placed on the field and the fight begins.
            var scheduler = new ReinforcementScheduler(plan.Manifest, plan.Config, new List<EntryZoneState>());
            scheduler.SelectInitial(plan.PlayerSide, plan.SuggestedInitial, plan.PlayerSideAllowance);
            scheduler.SelectInitial(BattleSide.Defender, plan.EnemyInitial, plan.EnemySideAllowance);
            foreach (SpawnRequest spawn in scheduler.TakeInitialSpawns()) scheduler.OnSpawned(spawn.CombatantId);
            scheduler.StartCombat();
            return (c, bandit, plan, scheduler);
        }

        private static CommitResult Submit(Campaign c, BattlePlan plan, ReinforcementScheduler scheduler, BattleEvaluation eval) =>
            c.SubmitBattleResult(scheduler.BuildResult(c.State.CampaignId, plan.Encounter.Id, plan.Encounter.CurrentAttemptId,
                plan.Encounter.ExpectedRevision, eval, 60));

        [Fact]
        public void FieldBattleWonInTheGameIsCommittedToTheCampaign()
        {
            var (c, bandit, plan, scheduler) = LaunchedFieldBattle();
            Assert.Equal(PlayerActivity.InBattle, c.State.Player.Activity);
            Assert.False(scheduler.Evaluate().Finished);
            // The game reports every bandit down; the session evaluates and submits.
            foreach (Combatant foe in plan.Manifest.OnSide(BattleSide.Defender)) scheduler.OnExited(foe.Id, CombatOutcome.Downed);
            BattleEvaluation eval = scheduler.Evaluate();
            Assert.True(eval.Finished);
            Assert.Equal(WinnerSide.Attacker, eval.Winner);
            CommitResult commit = Submit(c, plan, scheduler, eval);
            Assert.True(commit.Success, commit.Error);
            Assert.True(commit.Report.PlayerWon);
            Assert.Equal(0, bandit.Troops.TotalHealthy);
            Assert.True(c.State.PlayerParty.Prisoners.TotalTroops > 0);
            Assert.NotEqual(PlayerActivity.InBattle, c.State.Player.Activity);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void FullRetreatEndsTheBattleAsADefeatWithTheTroopsSaved()
        {
            var (c, _, plan, scheduler) = LaunchedFieldBattle();
            int ours = c.State.PlayerParty.Troops.TotalHealthy;
            scheduler.RetreatAll(plan.PlayerSide);
            Assert.False(scheduler.Evaluate().Finished);
            // Everyone reached the edge (or the retreat's time ran out).
            scheduler.CompleteRetreat(plan.PlayerSide);
            BattleEvaluation eval = scheduler.Evaluate();
            Assert.Equal(BattleEndKind.Retreat, eval.EndKind);
            CommitResult commit = Submit(c, plan, scheduler, eval);
            Assert.True(commit.Success, commit.Error);
            Assert.False(commit.Report.PlayerWon);
            Assert.Equal(ours, c.State.PlayerParty.Troops.TotalHealthy);
        }

        [Fact]
        public void InterruptedBattleGoesBackToTheDecisionAndRefusesItsLateResult()
        {
            var (c, _, plan, scheduler) = LaunchedFieldBattle();
            string attempt = plan.Encounter.CurrentAttemptId;
            c.AbortBattle("the game closed the battle");
            Assert.Equal(EncounterPhase.AwaitingDecision, c.PendingPlayerEncounter.Phase);
            Assert.Equal(PlayerActivity.InEncounter, c.State.Player.Activity);
            foreach (Combatant foe in plan.Manifest.OnSide(BattleSide.Defender)) scheduler.OnExited(foe.Id, CombatOutcome.Downed);
            BattleResult late = scheduler.BuildResult(c.State.CampaignId, plan.Encounter.Id, attempt, plan.Encounter.ExpectedRevision, scheduler.Evaluate(), 60);
            Assert.False(c.SubmitBattleResult(late).Success);
            // The encounter can be prepared and fought again.
            Assert.NotEqual(attempt, c.PrepareBattle().Encounter.CurrentAttemptId);
        }

        // A campaign whose player has joined the first tournament posted, in its town.
        private static Campaign JoinedTournament(out TournamentState t)
        {
            Campaign c = NewCampaign(developerTools: true);
            // The first step of the campaign posts its first tournaments.
            c.Step();
            t = c.ActiveTournaments.First();
            Assert.True(c.DeveloperTeleport(t.TownId).Ok);
            Assert.True(c.JoinTournament(t.TownId).Ok);
            return c;
        }

        [Fact]
        public void TournamentMatchesAreFoughtRoundByRound()
        {
            Campaign c = JoinedTournament(out _);
            BattlePlan plan = c.PrepareTournamentMatch();
            Assert.Equal(EncounterKind.Tournament, plan.Encounter.Kind);
            string attempt = c.BeginTournamentMatch(plan);
            Assert.Equal("Your match is under way.", c.TournamentFightReason());
            Assert.False(c.CompleteTournamentMatch("stale#1", true, false).Ok);
            // The first round won: the player fights on in the next round.
            Assert.True(c.CompleteTournamentMatch(attempt, true, false).Ok);
            Assert.Equal(1, c.PlayerTournament.Run.Round);
            Assert.Equal("", c.TournamentFightReason());
            // The second round lost: the player watches from the stands.
            Assert.True(c.CompleteTournamentMatch(c.BeginTournamentMatch(c.PrepareTournamentMatch()), false, true).Ok);
            Assert.True(c.PlayerTournament.Run.Spectating);
            Assert.Equal("You're out of the tournament.", c.TournamentFightReason());
        }

        // The first three rounds won; the final is fought in the game, with a bet on it: the hero, walked at the
        // opponent and swinging on each click, wins it, and the prize, the renown and the bet are paid.
        [Fact]
        public void TournamentFinalFoughtByTheHeroPaysThePrizeRenownAndBets()
        {
            Campaign c = JoinedTournament(out TournamentState t);
            for (int round = 0; round < 3; round++) Assert.True(c.CompleteTournamentMatch(c.BeginTournamentMatch(c.PrepareTournamentMatch()), true, false).Ok);
            using HostRunner host = SettlementHostTests.Continue("tournament", c);
            foreach (string line in new[] { "click Bet 150", "click Fight your match", "frames 120", "hold W 150" }) host.Run(line);
            string screen = "";
            for (int i = 0; i < 40 && !(screen = host.Run("screen")).Contains("You won the final!"); i++) { host.Run("clickat 800 450"); host.Run("frames 20"); }
            Assert.Contains("You are the champion of " + c.State.Settlements.Get(t.TownId).Name + " and won " + t.Prize.Name + ".", screen);
            Assert.Contains("Your bets paid ", screen);
            Assert.Contains("Your clan gained 3 renown.", screen);
        }

        [Fact]
        public void CampaignCheatsNeedDeveloperToolsFromCreation()
        {
            Campaign plain = NewCampaign();
            Assert.False(plain.DeveloperAddGold(1000).Ok);
            Campaign dev = NewCampaign(developerTools: true);
            long gold = dev.State.PlayerClan.Gold;
            Assert.True(dev.DeveloperAddGold(1000).Ok);
            Assert.Equal(gold + 1000, dev.State.PlayerClan.Gold);
            // A ruler's death opens an election; Close votes decides it now, on the campaign's first day too.
            Assert.Contains(dev.State.Kingdoms, k => dev.DeveloperRulerDies(k.Id).Message.Contains("votes for two days"));
            Assert.Equal("Developer: 1 council vote decided.", dev.DeveloperCloseCouncilVotes().Message);
            Assert.DoesNotContain(dev.State.Politics.Decisions, d => d.Status == KingdomDecisionStatus.Voting);
            Assert.Empty(InvariantChecker.Check(dev));
        }

        // A fresh work folder for the host, its plugin settings holding the given lines.
        private static HostRunner StartHost(string name, string settings = "")
        {
            string work = Path.Combine(AppContext.BaseDirectory, "host-v2-" + name);
            if (Directory.Exists(work)) Directory.Delete(work, true);
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(work, "BepInEx", "config")).FullName, "modauthor.tabsbannerlord.cfg"), settings);
            return HostRunner.Start(work);
        }

        [Fact]
        public void DeveloperFieldTestDeploysFightsAndEnds()
        {
            using HostRunner host = StartHost("field", "[Developer]\nEnableTools = true\n");
            host.Run("click BANNERLORD");
            host.Run("key F8");
            host.Run("click Battlefield tests");
            host.Run("click Armies");
            // Your side (the first list): the first clan; the enemy: another; both filled with their usual mix.
            host.Run("clickat 424 365");
            host.Run("click Hollowmere Council");
            host.Run("click 20");
            Assert.Contains("disposable battlefield", host.Run("click Fight on this battlefield"));
            Assert.Contains("placed 20 of our troops and 20 enemies", host.Run("frames 90"));
            // Deployment: the infantry group in a shield wall, then the battle.
            host.Run("click 1 · 15");
            host.Run("clickat 918 799");
            Assert.Contains("Battle on Open field: 20 vs 20 troops", host.Run("click Begin battle") + host.Run("frames 30"));
            Assert.Contains("\"F5 · Charge\"", host.Run("screen"));
            host.Run("key F9");
            Assert.Contains("Battlefield test ended. Your campaign is unchanged.", host.Run("screen"));
        }

        [Fact]
        public void SandboxMapOpensInTheGamesPlacementSandboxAndFights()
        {
            using HostRunner host = StartHost("maps");
            host.Run("click BANNERLORD MAPS");
            host.Run("click Arena");
            Assert.Contains("built Arena", host.Run("click Play in sandbox") + host.Run("frames 150"));
            // One unit on each side of the divider, then the game's own start key.
            Assert.Contains("-> allowed", host.Run("clickat 800 600"));
            Assert.Contains("-> allowed", host.Run("clickat 800 330"));
            host.Run("key Space");
            Assert.Contains("[game] battle decided", host.Run("frames 600"));
        }
    }
}
