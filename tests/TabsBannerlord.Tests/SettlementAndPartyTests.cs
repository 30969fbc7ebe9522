using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>Settlements, party, prisoners, trade, economy and the stable, through the Campaign commands the plugin's panels call.</summary>
    public class SettlementAndPartyTests
    {
        // A created character, as in CampaignTests; developer tools on, so a test can move the party as the F8 World tab does.
        private static Campaign NewCampaign(string start = "start.warband")
        {
            NewCampaignOptions o = CampaignTests.Options(true);
            o.StartId = start;
            o.PlayerCulture = "medieval";
            return CampaignFactory.Create(CampaignTests.Pack.Value, o);
        }

        internal static Settlement Here(Campaign c) => c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);

        internal static Campaign InTown(string town = "town.medieval")
        {
            Campaign c = NewCampaign();
            Assert.True(c.DeveloperTeleport(town).Ok);
            Assert.Equal(town, Here(c)?.Id);
            return c;
        }

        // A volunteer is hired once from a slot, for its price.
        [Fact]
        public void RecruitHiresAVolunteerOnce()
        {
            Campaign c = NewCampaign();
            Settlement village = Here(c);
            int slot = Enumerable.Range(0, village.Recruits.Count).First(i => c.RecruitmentReason(i).Length == 0);
            UnitDef unit = c.UnitDef(village.Recruits[slot].UnitId);
            long gold = c.State.PlayerClan.Gold, price = c.RecruitPrice(c.State.PlayerParty, unit);
            int troops = c.State.PlayerParty.Troops.TotalTroops;
            Assert.True(c.Recruit(slot).Ok);
            Assert.Equal(gold - price, c.State.PlayerClan.Gold);
            Assert.Equal(troops + 1, c.State.PlayerParty.Troops.TotalTroops);
            Assert.False(c.Recruit(slot).Ok);
        }

        // A companion left as governor of the player's castle draws pay from the next dawn and raises its taxes.
        [Fact]
        public void GovernorOfAnOwnedCastleIsPaidAndRaisesTaxes()
        {
            Campaign c = NewCampaign("start.commander");
            Assert.True(c.DeveloperTeleport("town.medieval").Ok);
            Hero companion = c.AvailableCompanions().First();
            Assert.True(c.RecruitCompanion(companion.Id).Ok);
            Assert.True(c.DeveloperTeleport("castle.medieval").Ok);
            Settlement castle = Here(c);
            Assert.Equal(c.State.PlayerClanId, castle.OwnerClanId);
            Assert.True(c.AssignGovernor(companion.Id).Ok);
            Assert.False(c.GovernorActive(castle));
            c.RunSteps(24 * 60 / c.Rules.StepMinutes + 1);
            Assert.True(c.GovernorActive(castle));
            Assert.Equal(1.10, c.GovernorTaxFactor(castle));
            Assert.Empty(InvariantChecker.Check(c));
        }

        // A queued project at a castle is paid at once (materials bought from outside) and built after its days.
        [Fact]
        public void QueuedWatchtowerIsPaidThenBuilt()
        {
            Campaign c = NewCampaign("start.commander");
            Settlement castle = Here(c);
            Assert.Equal("castle.medieval", castle.Id);
            long gold = c.State.PlayerClan.Gold, cost = c.QueuedProjectCost(castle, "project.watchtower");
            Assert.True(c.QueueSettlementProject("project.watchtower").Ok);
            Assert.Equal(gold - cost, c.State.PlayerClan.Gold);
            Assert.Equal("project.watchtower", castle.Management.ProjectId);
            c.RunSteps(4 * 24 * 60 / c.Rules.StepMinutes);
            Assert.Equal(1, castle.Management.WatchtowerLevel);
            Assert.Equal("", castle.Management.ProjectId);
        }

        // A project queued while the treasury is short waits for the money, and the answer says so.
        [Fact]
        public void QueuedProjectWaitsWhileTheTreasuryIsShort()
        {
            Campaign c = NewCampaign("start.commander");
            Settlement castle = Here(c);
            c.State.PlayerClan.Gold = c.QueuedProjectCost(castle, "project.watchtower") - 1;
            CommandResult queued = c.QueueSettlementProject("project.watchtower");
            Assert.True(queued.Ok);
            Assert.Equal("", castle.Management.ProjectId);
            Assert.Equal("Watchtower queued. It is paid for when work starts.", queued.Message);
        }

        // The Stats tab's prosperity forecast is what the next dawn applies (dawn's own security step moves it a little).
        [Fact]
        public void ProsperityForecastIsWhatDawnApplies()
        {
            Campaign c = NewCampaign();
            Settlement town = c.State.Settlements.Require("town.medieval");
            int toDawn = (int)((24 * 60 - c.State.Clock.Minute % (24 * 60)) / c.Rules.StepMinutes);
            c.RunSteps(toDawn - 1);
            double next = c.SettlementProsperityForecast(town).Next;
            c.RunSteps(1);
            Assert.Equal(next, town.Prosperity, 1);
            Assert.NotNull(c.VillageProduct(c.State.Settlements.Require("village.medieval.fields")));
        }

        // Troops upgrade with their stack's XP and the price; release sends them home.
        [Fact]
        public void TroopsUpgradeWithXpAndRelease()
        {
            Campaign c = NewCampaign();
            Party party = c.State.PlayerParty;
            TroopStack stack = party.Troops.Stacks.First(st => c.UnitDef(st.UnitId).Upgrades.Count > 0);
            UpgradeDef path = c.UnitDef(stack.UnitId).Upgrades[0];
            Assert.False(c.UpgradeTroops(stack.UnitId, path.To, 1).Ok);
            stack.Xp = path.Xp;
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.UpgradeTroops(stack.UnitId, path.To, 1).Ok);
            Assert.Equal(gold - c.UpgradePrice(party, path.Gold), c.State.PlayerClan.Gold);
            Assert.Equal(1, party.Troops.Healthy(path.To));
            Assert.Equal(0, party.Troops.Find(stack.UnitId)?.Xp ?? 0);
            Assert.True(c.ReleaseTroops(path.To, 1).Ok);
            Assert.Null(party.Troops.Find(path.To));
        }

        // Troops a beaten party held captive wait in the battle report; they join for free until the report is acknowledged.
        [Fact]
        public void RescuedTroopsJoinFromTheReport()
        {
            Campaign c = NewCampaign();
            var (player, bandit) = CampaignTests.OutWithABandit(c);
            player.Troops.Add("medieval.squire", 20);
            // A lone bandit is beaten outright (a party that routs takes its captives along).
            bandit.Troops.Stacks.RemoveAll(st => st.UnitId != bandit.Troops.Stacks[0].UnitId);
            bandit.Troops.Stacks[0].Healthy = 1;
            bandit.Prisoners.Add("medieval.peasant", 3);
            bandit.Position = player.Position;
            c.StartEncounter(player, bandit);
            var result = c.ChooseAutoResolve();
            Assert.True(result.Report.PlayerWon, result.Error);
            Assert.Equal(3, result.Report.RescuedTroops.TotalTroops);
            int troops = player.Troops.TotalTroops;
            var joined = c.RecruitRescuedTroops(result.Report.EncounterId, "medieval.peasant", 2);
            Assert.True(joined.Ok, joined.Message);
            Assert.Equal(troops + 2, player.Troops.TotalTroops);
            c.AcknowledgeReport();
            Assert.False(c.RecruitRescuedTroops(result.Report.EncounterId, "medieval.peasant", 1).Ok);
        }

        // A hired companion takes a party role and its skill is the party's for that role.
        [Fact]
        public void HiredCompanionTakesAPartyRole()
        {
            Campaign c = InTown();
            Hero scout = c.AvailableCompanions().First(h => h.Skill("scouting") > c.State.PlayerHero.Skill("scouting"));
            Assert.True(c.RecruitCompanion(scout.Id).Ok);
            Assert.True(c.AssignPartyRole(PartyRole.Scout, scout.Id).Ok);
            Assert.Equal(scout.Id, c.RoleHolder(c.State.PlayerParty, PartyRole.Scout).Id);
            Assert.Equal(scout.Skill("scouting"), c.RoleSkill(c.State.PlayerParty, PartyRole.Scout));
            Assert.False(c.AssignPartyRole(PartyRole.Surgeon, scout.Id).Ok);
        }

        // A scout hired in a tavern brings a report back from a foreign castle.
        [Fact]
        public void HiredScoutReportsBack()
        {
            Campaign c = InTown();
            Settlement target = c.State.Settlements.First(s => s.Type == SettlementType.Castle && c.ScoutHireReason(0, s.Id).Length == 0);
            ScoutOffer offer = c.ScoutOffers(Here(c)).First(o => o.Index == 0);
            Assert.True(c.HireScout(0, target.Id).Ok);
            Assert.False(c.HireScout(0, target.Id).Ok);
            Assert.Null(c.ScoutReport(target.Id));
            c.RunSteps(6 * 24 * 60 / c.Rules.StepMinutes);
            Assert.NotNull(c.ScoutReport(target.Id));
        }

        // Prisoners taken in battle ransom for denars in a town, or join once they have settled.
        [Fact]
        public void PrisonersAreRansomedOrRecruited()
        {
            Campaign c = InTown();
            Party party = c.State.PlayerParty;
            party.Prisoners.Add("medieval.squire", 4);
            Assert.False(c.RecruitPrisoners("medieval.squire", 1).Ok);
            party.Prisoners.Find("medieval.squire").PrisonerRecruitment = 1;
            Assert.True(c.RecruitPrisoners("medieval.squire", 1).Ok);
            Assert.Equal(1, party.Troops.Healthy("medieval.squire"));
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.RansomPrisoners("medieval.squire", 2).Ok);
            Assert.True(c.State.PlayerClan.Gold > gold);
            Assert.True(c.ReleasePrisoners("medieval.squire", 1).Ok);
            Assert.Equal(0, party.Prisoners.TotalTroops);
        }

        // Goods bought at a market sell back for less, and the stock moves both ways.
        [Fact]
        public void GoodsBoughtSellBackForLess()
        {
            Campaign c = InTown();
            Settlement town = Here(c);
            int stock = c.MarketStock(town, "good.grain");
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.TradeGoods("good.grain", 5, true).Ok);
            Assert.Equal(5, c.CargoCount(c.State.PlayerParty, "good.grain"));
            Assert.Equal(stock - 5, c.MarketStock(town, "good.grain"));
            Assert.True(c.TradeGoods("good.grain", 5, false).Ok);
            Assert.Equal(stock, c.MarketStock(town, "good.grain"));
            Assert.True(c.State.PlayerClan.Gold < gold);
            Assert.False(c.TradeGoods("good.grain", 1, false).Ok);
        }

        // A lord takes goods for denars in a barter once the deal is fair to him.
        [Fact]
        public void LordBartersDenarsForGoods()
        {
            Campaign c = InTown();
            Party party = c.State.PlayerParty;
            party.Cargo["good.grain"] = 20;
            Hero lord = c.State.Clans.Select(cl => c.State.Heroes.Get(cl.LeaderHeroId ?? "")).First(h => h != null && c.BarterReason(BarterKind.Trade, h.Id).Length == 0);
            BarterSession s = c.StartBarter(BarterKind.Trade, lord.Id);
            Assert.True(c.SetBarterCount(s, BarterItemKind.Gold, "gold", false, 1000).Ok);
            Assert.False(c.EvaluateBarter(s).Acceptable);
            Assert.True(c.SetBarterCount(s, BarterItemKind.Goods, "good.grain", true, 20).Ok);
            Assert.True(c.SetBarterCount(s, BarterItemKind.Gold, "gold", false, 20).Ok);
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.OfferBarter(s).Ok);
            Assert.Equal(gold + 20, c.State.PlayerClan.Gold);
            Assert.Equal(0, c.CargoCount(party, "good.grain"));
        }

        // "What would it take?" on an empty tribute table asks the beaten bandits for what they would pay.
        [Fact]
        public void BanditsPayTheTributeItTakes()
        {
            Campaign c = NewCampaign();
            var (player, bandit) = CampaignTests.OutWithABandit(c);
            player.Troops.Add("medieval.squire", 30);
            bandit.Position = player.Position;
            c.StartEncounter(player, bandit);
            BarterSession s = c.StartBarter(BarterKind.Tribute, "", bandit.Id);
            var balanced = c.BalanceBarter(s);
            Assert.True(balanced.Ok, balanced.Message);
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.OfferBarter(s).Ok);
            Assert.True(c.State.PlayerClan.Gold > gold);
        }

        // A local supply contract pays its reward when the goods are brought.
        [Fact]
        public void SupplyContractPaysOnDelivery()
        {
            Campaign c = InTown();
            ContractState contract = c.CurrentContractOffers().First(x => x.Kind == ContractKind.SettlementSupply);
            Assert.True(c.AcceptContract(contract.Id).Ok);
            Assert.False(c.CompleteContract(contract.Id).Ok);
            c.State.PlayerParty.Cargo[contract.GoodId] = contract.Quantity;
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.CompleteContract(contract.Id).Ok);
            Assert.Equal(gold + contract.Reward, c.State.PlayerClan.Gold);
            Assert.Equal(0, c.CargoCount(c.State.PlayerParty, contract.GoodId));
        }

        // A workshop and a caravan are bought, then each day's income and expenses reach the ledger.
        [Fact]
        public void WorkshopAndCaravanRunDaily()
        {
            Campaign c = InTown();
            c.State.PlayerClan.Gold = 10000;
            Assert.True(c.BuyWorkshop("workshop.brewery").Ok);
            Hero companion = c.AvailableCompanions().First();
            Assert.True(c.RecruitCompanion(companion.Id).Ok);
            string escort = c.State.PlayerParty.Troops.Stacks.First(st => st.Healthy >= 5).UnitId;
            Assert.True(c.LaunchCaravan(companion.Id, escort).Ok);
            Assert.Single(c.State.Caravans, x => x.OwnerClanId == c.State.PlayerClanId && x.IsActive);
            c.RunSteps(2 * 24 * 60 / c.Rules.StepMinutes);
            Assert.NotEqual("", c.State.Workshops.Single(w => w.OwnerClanId == c.State.PlayerClanId).Status);
            // The day's expenses reach the ledger the Ledger tab lists.
            Assert.Contains(c.State.Ledger, e => e.ClanId == c.State.PlayerClanId && e.Account == LedgerAccount.Wages && e.Amount < 0);
            Assert.Empty(InvariantChecker.Check(c));
        }

        // A horse bought at a market is ridden by the player, and dismounted when sold.
        [Fact]
        public void HorseIsBoughtRiddenAndSold()
        {
            Campaign c = InTown();
            c.State.PlayerClan.Gold = 10000;
            c.State.PlayerHero.Skills["riding"] = 300;
            HorseState horse = c.MarketHorses(Here(c).Id).First(h => c.QuoteHorsePurchase(h.Id).Ok);
            long price = c.QuoteHorsePurchase(horse.Id).Total;
            Assert.True(c.BuyHorse(horse.Id).Ok);
            Assert.Equal(10000 - price, c.State.PlayerClan.Gold);
            Assert.Contains(c.PartyHorses(c.State.PlayerParty), h => h.Id == horse.Id);
            var am = c.AssignMount(c.State.PlayerHeroId, horse.Id); Assert.True(am.Ok, am.Message);
            Assert.Equal(horse.Id, c.State.PlayerHero.MountId);
            Assert.True(c.SellHorse(horse.Id).Ok);
            Assert.Equal("", c.State.PlayerHero.MountId);
            Assert.True(c.State.PlayerClan.Gold < 10000);
        }
    }

    /// <summary>The settlement panels through the host, on a campaign saved in a town and continued from the Start screen.</summary>
    [Collection("Host")]
    public class SettlementHostTests
    {
        // A fresh work folder holding the campaign's save, continued from the Start screen.
        internal static HostRunner Continue(string name, Campaign c)
        {
            string work = Path.Combine(AppContext.BaseDirectory, "host-v3-" + name);
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Assert.True(new SaveSystem(Path.Combine(work, "BepInEx", "config", "TabsBannerlord", "saves")).Save(c.State, "town", SaveKind.Manual).Success);
            HostRunner host = HostRunner.Start(work);
            foreach (string line in new[] { "click BANNERLORD", "click Got it", "click Continue", "frames 10" }) host.Run(line);
            return host;
        }

        // A companion hired in the tavern is among Your heroes, with a companion's actions.
        [Fact]
        public void HiredCompanionIsListedAmongYourHeroes()
        {
            Campaign c = SettlementAndPartyTests.InTown();
            string name = c.AvailableCompanions().First().Name;
            using HostRunner host = Continue("companion", c);
            host.Run("click Companions");
            host.Run("click Hire");
            string screen = host.Run("screen");
            Assert.Contains("label \"" + name + "\"", screen);
            Assert.Contains("label \"Dismiss\"", screen);
        }

        // Resting in a town keeps the party waiting inside it; Enter settlement in the selection panel stops the rest
        // and opens the town, as the toolbar's Open settlement does.
        [Fact]
        public void EnterSettlementFromTheSelectionStopsARest()
        {
            using HostRunner host = Continue("rest", SettlementAndPartyTests.InTown());
            host.Run("click Rest 1 day");
            // Beside the town's marker, off the party standing on it.
            host.Run("clickat 813 448");
            host.Run("click Enter settlement");
            Assert.Contains("label \"Walk in town\"", host.Run("screen"));
        }

        // A lord's offer balanced with "What would it take?" is accepted as balanced.
        [Fact]
        public void BalancedBarterIsAccepted()
        {
            Campaign c = SettlementAndPartyTests.InTown();
            c.State.PlayerParty.Cargo["good.grain"] = 10;
            Assert.True(c.BribeKeepGuards().Ok);
            List<Hero> nobles = c.NoblesHere();
            int head = nobles.FindIndex(h => c.BarterReason(BarterKind.Trade, h.Id).Length == 0);
            using HostRunner host = Continue("barter", c);
            // The keep tab, its nobles' rows 78 apart, and the Talk button of the head of a house.
            host.Run("click Keep (" + nobles.Count + ")");
            host.Run("clickat 1047 " + (422 + 78 * head));
            string trade = host.Run("screen").Split('\n').First(l => l.Contains("(Barter)"));
            host.Run("click " + trade.Substring(trade.IndexOf('"') + 1, trade.LastIndexOf('"') - trade.IndexOf('"') - 1));
            host.Run("click All");
            // Their denars slider, a little way along; then the balance, and the offer.
            host.Run("clickat 1180 172");
            host.Run("click What would it take?");
            host.Run("click Make the offer");
            Assert.Contains("\"You traded 10 Grain for ", host.Run("screen"));
        }
    }
}
