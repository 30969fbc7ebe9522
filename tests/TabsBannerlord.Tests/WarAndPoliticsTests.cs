/*
 * Drives Core's campaign commands end to end, the way the plugin's panels call them. Each test
 * builds its own campaign from the shared content pack and changes its state directly to set up a
 * scene: troops, gold, influence, positions. It then issues commands and advances the clock with
 * RunUntil until an expected state appears. Most tests end by requiring that InvariantChecker
 * reports nothing. GoTo and FoundKingdomAtACastle build on RunUntil, so each of them also fails
 * the test if its goal is never reached.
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
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>War on the map, politics, armies and crime through Core's commands, as the plugin's panels call them.</summary>
    public class WarAndPoliticsTests
    {
        /// <summary>
        /// Developer tools are switched on because several tests rely on the Developer* commands,
        /// such as revealing hideouts or adding renown, crime and relation.
        /// </summary>
        private static Campaign NewCampaign() =>
            CampaignFactory.Create(CampaignTests.Pack.Value, CampaignTests.Options(developerTools: true));

        // Lets campaign time run as the map does (a frame at a time, resuming after the pauses the campaign forces) until done.
        private static void RunUntil(Campaign c, Func<bool> done, int hours = 96)
        {
            // The loop checks done before every tick, so a condition that already holds costs no
            // ticks. The budget is hours × 60 ticks of 1/60 each, so the default of 96 allows at
            // most 5760 ticks.
            for (int i = 0; i < hours * 60 && !done(); i++)
            {
                // The pause is lifted before each tick, so no tick is spent while the campaign is
                // paused.
                if (c.State.Clock.Speed == TimeSpeed.Paused) c.SetSpeed(TimeSpeed.Normal);
                c.Tick(1.0 / 60);
            }
            // The loop can end on its budget alone, so this assertion turns a timeout into a clear
            // failure rather than a confusing failure in a later assertion.
            Assert.True(done(), "the campaign never got there");
        }

        private static void GoTo(Campaign c, string settlementId)
        {
            // The travel order itself must succeed; otherwise the wait below could only time out.
            Assert.True(c.GoToSettlement(settlementId).Ok);
            RunUntil(c, () => c.State.PlayerParty.CurrentSettlementId == settlementId);
        }

        [Fact]
        public void SiegeWithEnginesThenAssaultTakesWallsKeepAndCastle()
        {
            Campaign c = NewCampaign();
            Settlement castle = c.State.Settlements.Require("castle.medieval");
            // One hundred squires make the auto-resolved battles below winnable.
            c.State.PlayerParty.Troops.Add("medieval.squire", 100);
            // The war comes before the siege order, which is aimed at a castle of that kingdom.
            Assert.True(c.DeclareKingdomWar("kingdom.continent.medieval").Ok);
            Assert.True(c.BesiegeSettlement(castle.Id).Ok);
            // Siege engines are built only once the siege has reached its Ready stage.
            RunUntil(c, () => c.PlayerSiege?.Stage == SiegeStage.Ready);
            Assert.True(c.BuildSiegeEngine(0, SiegeEngineKind.Catapult).Ok);
            Assert.Equal(SiegeEngineKind.Catapult, c.PlayerSiege.Works.Attackers.Single(e => e.Slot == 0).Kind);

            // With the Occupy policy, a won assault hands the castle to the player's clan, as the
            // owner check below expects.
            Assert.True(c.AssaultSettlement(SiegeCapturePolicy.Occupy).Ok);
            Assert.Equal(EncounterKind.Siege, c.PendingPlayerEncounter.Kind);
            // The walls first, then the keep the defenders fell back to; an auto-resolved win takes each.
            Assert.True(c.ChooseAutoResolve().Report.PlayerWon);
            Assert.True(c.PendingPlayerEncounter.IsKeepBattle);
            // The second auto-resolve fights the keep battle. Winning it completes the capture,
            // which clears PlayerSiege.
            CommitResult keep = c.ChooseAutoResolve();
            Assert.True(keep.Report.PlayerWon);
            Assert.Equal(c.State.PlayerClanId, castle.OwnerClanId);
            Assert.Null(c.PlayerSiege);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void PlayerWhoTookTheBesiegersSideFightsBesideThemWhenTheyStorm()
        {
            Campaign c = NewCampaign();
            Settlement castle = c.State.Settlements.Require("castle.viking");
            // A Wobblemark lord, with the men and food to see it through, besieges a Frostheim castle.
            Party lord = c.State.Parties.First(p => p.Kind == PartyKind.Lord && p.ClanId == "clan.continent.medieval.wardens");
            lord.Troops.Add("medieval.squire", 100);
            lord.Food += 500;
            // The lord is placed on the castle so that the siege order starts with no march.
            lord.Position = castle.Position;
            Assert.True(c.OrderSiege(lord, castle).Ok);
            // The player leaves the starting settlement so that the party can be moved onto the
            // castle.
            Assert.True(c.LeaveSettlement().Ok);
            c.State.PlayerParty.Position = castle.Position;
            Assert.True(c.TakeAidSide(castle.Id, AidSide.Attackers).Ok);
            // The wait gives the besiegers time to storm. RunUntil then catches the encounter that
            // the wait's pauses hand back.
            Assert.True(c.Wait(96).Ok);
            RunUntil(c, () => c.PendingPlayerEncounter != null);
            Assert.Equal(EncounterKind.Siege, c.PendingPlayerEncounter.Kind);
            Assert.Contains(c.State.PlayerPartyId, c.PendingPlayerEncounter.AttackerParties);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void HideoutSquadFightsTheGangAlone()
        {
            Campaign c = NewCampaign();
            // Hideouts are revealed first so that an active one can be found by querying
            // settlements.
            Assert.True(c.DeveloperRevealHideouts().Ok);
            Settlement camp = c.State.Settlements.First(s => s.Type == SettlementType.Hideout && s.HideoutActive);
            Assert.True(c.LeaveSettlement().Ok);
            c.State.PlayerParty.Troops.Add("medieval.squire", 40);
            c.State.PlayerParty.Position = camp.Position;
            // HideoutHere finds the camp only because the party was moved onto its position.
            Assert.Equal(camp.Id, c.HideoutHere()?.Id);
            // More than the squad limit is refused; the suggested squad goes in, the rest of the party stays out.
            var all = new Dictionary<string, int> { ["medieval.squire"] = 40 };
            // All 40 squires exceed the squad limit, so the assault is refused.
            Assert.False(c.StartHideoutAssault(camp.Id, all, new List<string>()).Ok);
            c.SuggestHideoutSquad(out var units, out var heroes);
            Assert.True(c.StartHideoutAssault(camp.Id, units, heroes).Ok);
            // The encounter's figures count the squad too: more troops left outside change nothing.
            EncounterOptions options = c.GetEncounterOptions();
            // FriendlyTroops counts squad units plus heroes, not the whole party.
            Assert.Equal(units.Values.Sum() + heroes.Count, options.FriendlyTroops);
            c.State.PlayerParty.Troops.Add("medieval.squire", 40);
            // The estimate stays the same after 40 more squires join the party, which shows that
            // only the squad is counted.
            Assert.Equal(options.WinEstimate, c.GetEncounterOptions().WinEstimate);
            BattlePlan plan = c.PrepareBattle();
            Assert.Equal(units.Values.Sum() + heroes.Count,
                plan.Manifest.Combatants.Count(x => x.PartyId == c.State.PlayerPartyId));
            // Cancelling and leaving end the encounter without a battle, so the invariant check
            // sees a settled state.
            Assert.True(c.CancelPreparation().Ok);
            Assert.True(c.ChooseLeave().Ok);
            Assert.Empty(InvariantChecker.Check(c));
        }

        // The player takes a castle of Wobblemark's, holds court there and founds a kingdom, as the realm panel does.
        private static Kingdom FoundKingdomAtACastle(Campaign c)
        {
            Settlement castle = c.State.Settlements.Require("castle.medieval");
            // Ownership is granted directly, skipping a siege. This gives the player a seat for
            // holding court.
            c.ChangeSettlementOwner(castle, c.State.PlayerClanId);
            GoTo(c, castle.Id);
            // The refusal is checked before renown is added. The 250 added next clears the 200
            // threshold.
            Assert.Equal("Earn 200 renown before founding a kingdom.", c.FoundKingdomReason("Testmark"));
            Assert.True(c.DeveloperAddRenown(250).Ok);
            Assert.True(c.FoundKingdom("Testmark").Ok);
            Kingdom realm = c.State.Kingdoms.Single(k => k.Name == "Testmark");
            Assert.Equal(realm.Id, c.State.PlayerClan.KingdomId);
            return realm;
        }

        [Fact]
        public void FoundedKingdomPassesALawByCouncilVote()
        {
            Campaign c = NewCampaign();
            Kingdom realm = FoundKingdomAtACastle(c);
            // One hundred influence is given before the proposal is made.
            c.State.PlayerClan.Influence = 100;
            Assert.True(c.ProposeLaw(KingdomLaw.RoadTolls, false).Ok);
            KingdomDecision vote = c.State.Politics.Decisions.Single(d => d.KingdomId == realm.Id);
            Assert.True(c.VoteCouncil(vote.Id, true, 0).Ok);
            // The player's yes vote does not enact the law; it takes effect only when the decision
            // resolves.
            Assert.False(c.LawInForce(realm.Id, KingdomLaw.RoadTolls));
            Assert.True(c.Wait(72).Ok);
            // ResolvedMinute reaching zero or above marks the vote as resolved.
            RunUntil(c, () => vote.ResolvedMinute >= 0);
            // The decision's Result text is shown if the vote fails.
            Assert.True(vote.Passed, vote.Result);
            Assert.True(c.LawInForce(realm.Id, KingdomLaw.RoadTolls));
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void RecruitedClanJoinsTheRealmAndItsLordAnswersTheArmyCall()
        {
            Campaign c = NewCampaign();
            Kingdom realm = FoundKingdomAtACastle(c);
            // Frostheim takes an alliance against a shared enemy.
            Assert.True(c.DeclareKingdomWar("kingdom.continent.medieval").Ok);
            Assert.True(c.ProposeAlliance("kingdom.continent.viking").Ok);
            // Influence and gold are set generously so that only the alliance rule can refuse a
            // recruitment.
            c.State.PlayerClan.Influence = 500;
            c.State.PlayerClan.Gold = 20000;
            // Raising relation by 40 with both candidate clans makes relation no obstacle either.
            foreach (string clan in new[] { "clan.continent.viking.wardens", "clan.continent.spooky.wardens" })
                Assert.True(c.DeveloperAdjustRelation(clan, 40).Ok);
            // A landed clan's old kingdom goes to war with yours: never an ally's.
            Assert.Equal("Taking this landed clan would break your alliance with its kingdom.",
                c.QuoteClanRecruitment("clan.continent.viking.wardens").Reason);
            Assert.True(c.RecruitClan("clan.continent.spooky.wardens").Ok);
            Assert.Equal(realm.Id, c.State.Clans.Require("clan.continent.spooky.wardens").KingdomId);
            // Recruiting the other landed clan puts the realm at war with that clan's former
            // kingdom.
            Assert.True(c.State.AtWar(realm.Id, "kingdom.continent.spooky"));

            Party lord = c.State.Parties.First(p => p.Kind == PartyKind.Lord && p.ClanId == "clan.continent.spooky.wardens");
            Assert.True(c.CallKingdomArmyParty(lord.Id).Ok);
            Assert.True(c.State.ClanArmy.Active);
            // The KingdomCall flag marks the lord as summoned through the realm rather than as a
            // member of the player's clan.
            Assert.Contains(c.State.ClanArmy.Members, m => m.PartyId == lord.Id && m.KingdomCall);
            Assert.Empty(InvariantChecker.Check(c));
        }

        [Fact]
        public void ClanArmyOfACompanionWarbandIsValidAndSaves()
        {
            Campaign c = NewCampaign();
            // Companions are offered in a town, so the party travels there first.
            GoTo(c, "town.medieval");
            Hero companion = c.AvailableCompanions().First();
            Assert.True(c.RecruitCompanion(companion.Id).Ok);
            // The twenty squires give the warband troops to take from the party when it is
            // launched.
            c.State.PlayerParty.Troops.Add("medieval.squire", 20);
            Assert.True(c.LaunchMilitaryParty(companion.Id, "medieval.squire").Ok);
            MilitaryPartyState band = c.State.MilitaryParties.Single();
            Assert.True(c.SetMilitaryPartyBudget(band.Id, true, 30, 100, 20, 40, 500).Ok);
            Assert.True(c.FormClanArmy(band.Id).Ok);
            Assert.True(c.State.ClanArmy.Active);
            Assert.Empty(InvariantChecker.Check(c));
            // A save made with the army gathered loads back.
            var saves = new SaveSystem(Path.Combine(Path.GetTempPath(), "tb-v4-" + Guid.NewGuid().ToString("N")));
            Assert.True(saves.Save(c.State, "army", SaveKind.Manual).Success);
            // Loading needs the same content pack, since saved state refers to its ids.
            LoadResult read = saves.Load("army", CampaignTests.Pack.Value);
            // The loader's Error text is shown if loading fails.
            Assert.True(read.Success, read.Error);
            Assert.True(read.State.ClanArmy.Active);
        }

        [Fact]
        public void WantedPlayerIsStoppedAtTheGateAndPaysToGoIn()
        {
            Campaign c = NewCampaign();
            Settlement town = c.State.Settlements.Require("town.medieval");
            string realm = c.CrimeFactionOf(town);
            // Forty crime puts the player at the Wanted tier in this town's faction.
            Assert.True(c.DeveloperAddCrime(town.Id, 40).Ok);
            Assert.Equal(CrimeTier.Wanted, c.CrimeTierWith(town));
            Assert.True(c.GoToSettlement(town.Id).Ok);
            RunUntil(c, () => c.CrimeGate() == town);
            // An empty CurrentSettlementId shows the party was held outside the walls.
            Assert.Equal("", c.State.PlayerParty.CurrentSettlementId);
            long gold = c.State.PlayerClan.Gold, fine = c.CrimeFine(realm, false);
            // With this content pack, the fine for this crime comes to 820 gold.
            Assert.Equal(820, fine);
            Assert.True(c.PayCrimeFine(town).Ok);
            // Exactly the fine is deducted from the clan's gold, and nothing else.
            Assert.Equal(gold - fine, c.State.PlayerClan.Gold);
            // Paying the fine also lets the party into the town.
            Assert.Equal(town.Id, c.State.PlayerParty.CurrentSettlementId);
            Assert.Equal(CrimeTier.None, c.CrimeTierWith(town));
            // An outlaw is not dealt with at the gate.
            Assert.True(c.LeaveSettlement().Ok);
            // Seventy more crime raises the tier beyond the level that the gate guards will
            // handle.
            Assert.True(c.DeveloperAddCrime(town.Id, 70).Ok);
            Assert.True(c.GoToSettlement(town.Id).Ok);
            RunUntil(c, () => c.CrimeGate() == town);
            Assert.Equal("The gate guards won't deal with an outlaw. Get inside first.", c.PayCrimeFineReason(town));
            // An empty reason means sneaking in is allowed.
            Assert.Equal("", c.SneakInReason());
            Assert.Empty(InvariantChecker.Check(c));
        }
    }
}
