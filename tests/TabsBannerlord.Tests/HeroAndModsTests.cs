using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>Hero development, equipment, family, talk, quests, smithing, the encyclopedia and mods, through the Campaign
    /// commands the plugin's panels call.</summary>
    public class HeroAndModsTests
    {
        private static readonly Lazy<ContentDatabase> Pack = new Lazy<ContentDatabase>(() => ContentDatabase.LoadWithMods(
            Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "content"), "*.json").ToDictionary(f => Path.GetFileName(f), f => File.ReadAllText(f)),
            new List<ModContent>(), out _));

        // A created character in a town of their own culture, as in SettlementAndPartyTests.
        private static Campaign InTown(string town = "town.medieval", HeroSex sex = HeroSex.Male)
        {
            var o = new NewCampaignOptions
            {
                ScenarioId = ProceduralWorld.ScenarioId, StartId = "start.warband", Seed = 7, PlayerName = "Tester",
                PlayerCulture = "medieval", PlayerSex = sex, StartingAge = CharacterCreation.Ages[0].Age, DeveloperTools = true
            };
            foreach (LifeStageDef stage in CharacterCreation.LifeStages) o.LifeStages[stage.Id] = stage.Choices[0].Id;
            Campaign c = CampaignFactory.Create(Pack.Value, o);
            Assert.True(c.DeveloperTeleport(town).Ok);
            return c;
        }

        // J15: focus raises a skill's learning limit, a perk closes its pair, and retraining in a town refunds both for its price.
        [Fact]
        public void FocusAndPerksAreSpentThenRetrained()
        {
            Campaign c = InTown();
            Hero me = c.State.PlayerHero;
            int focus = c.HeroFocusAvailable(me), limit = c.HeroLearningLimit(me, SkillIds.Tactics);
            Assert.True(c.InvestHeroFocus(me.Id, SkillIds.Tactics).Ok);
            Assert.Equal(focus - 1, c.HeroFocusAvailable(me));
            Assert.Equal(limit + 30, c.HeroLearningLimit(me, SkillIds.Tactics));
            HeroPerkDef perk = HeroPerks.All.First(p => c.HeroPerkChoiceReason(me.Id, p.Id).Length == 0);
            HeroPerkDef other = HeroPerks.Tiers(perk.Skill).Single(t => t.Contains(perk)).First(p => p != perk);
            Assert.True(c.ChooseHeroPerk(me.Id, perk.Id).Ok);
            Assert.NotEqual("", c.HeroPerkChoiceReason(me.Id, other.Id));
            long gold = c.State.PlayerClan.Gold;
            HeroRetrainingQuote quote = c.QuoteHeroRetraining(me.Id);
            Assert.True(quote.Allowed, quote.Reason);
            Assert.True(c.RetrainHero(me.Id, quote.ExpectedRevision).Ok);
            Assert.Equal(c.HeroFocusBudget(me), c.HeroFocusAvailable(me));
            Assert.Empty(me.Perks);
            Assert.Equal(gold - quote.Cost, c.State.PlayerClan.Gold);
        }

        // J16: a weapon bought at the outfitter goes to the bag, onto the hero, and back to the bag when the hero
        // changes to an archetype that can't use it.
        [Fact]
        public void BoughtWeaponIsEquippedAndReturnedOnArchetypeChange()
        {
            Campaign c = InTown();
            Hero me = c.State.PlayerHero;
            Party party = c.State.PlayerParty;
            Settlement town = c.State.Settlements.Require(party.CurrentSettlementId);
            string item = town.Market.EquipmentStock.Keys.First(id => c.QuoteEquipmentTrade(id, true).Ok && c.WeaponRole(id) == c.UnitDef(me.UnitId).Role);
            long gold = c.State.PlayerClan.Gold, price = c.QuoteEquipmentTrade(item, true).Total;
            Assert.True(c.TradeEquipment(item, true).Ok);
            Assert.Equal(gold - price, c.State.PlayerClan.Gold);
            Assert.Equal(1, c.EquipmentCount(party, item));
            CommandResult equip = c.EquipHeroItem(me.Id, item);
            Assert.True(equip.Ok, equip.Message);
            Assert.Equal(item, me.Loadout.WeaponId);
            Assert.Equal(0, c.EquipmentCount(party, item));
            // Another culture troop of the other combat role can't carry it: it goes back to the bag.
            UnitDef other = c.HeroArchetypes(me.Id).First(u => u.Role != c.WeaponRole(item) && c.ArchetypeChangeReason(me.Id, u.Id).Length == 0);
            Assert.True(c.ChangeHeroArchetype(me.Id, other.Id).Ok);
            Assert.Equal(other.Id, me.UnitId);
            Assert.Equal("", me.Loadout.WeaponId ?? "");
            Assert.Equal(1, c.EquipmentCount(party, item));
        }

        // J18: in the keep a gift buys relation once a fortnight; good talks win a noble's favour, and the hand
        // they then give makes them the player's spouse, in the player's clan and party.
        [Fact]
        public void GiftThenCourtshipEndsInMarriage()
        {
            // The keeps' unmarried nobles at the start are men.
            Campaign c = InTown(sex: HeroSex.Female);
            Assert.True(c.BribeKeepGuards().Ok);
            Hero lord = c.NoblesHere().First(h => c.GiftReason(h.Id).Length == 0);
            int relation = c.ClanRelation(c.State.PlayerClanId, lord.ClanId);
            long gold = c.State.PlayerClan.Gold, cost = c.GiftCost(lord);
            Assert.True(c.GiveGift(lord.Id).Ok);
            Assert.True(c.ClanRelation(c.State.PlayerClanId, lord.ClanId) > relation);
            Assert.Equal(gold - cost, c.State.PlayerClan.Gold);
            Assert.False(c.GiveGift(lord.Id).Ok);
            c.State.PlayerClan.Gold += 100000;
            Hero noble = c.NoblesHere().First(h => c.CourtReason(h.Id).Length == 0);
            Assert.False(c.Propose(noble.Id).Ok);
            c.State.PlayerHero.Skills[SkillIds.Charm] = 200;
            for (int day = 0; day < 200 && c.CourtshipOf(noble.Id)?.Won != true; day++)
            {
                if (c.CourtReason(noble.Id).Length == 0) Assert.True(c.Court(noble.Id).Ok);
                c.DeveloperSkipTime(24 * 60, 10000);
            }
            Assert.Fail("days " + c.State.Clock.Day + " " + c.CourtshipOf(noble.Id)?.Progress + " " + c.CourtReason(noble.Id));
            CommandResult married = c.Propose(noble.Id);
            Assert.True(married.Ok, married.Message);
            Assert.Same(noble, c.SpouseOf(c.State.PlayerHero));
            Assert.Equal(c.State.PlayerClanId, noble.ClanId);
            Assert.Contains(noble.Id, c.State.PlayerParty.Troops.Heroes);
        }
    }
}
