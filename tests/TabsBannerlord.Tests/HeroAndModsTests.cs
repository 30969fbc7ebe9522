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
using TabsBannerlord.Modding;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>Hero development, equipment, family, talk, quests, smithing, the encyclopedia and mods, through the Campaign
    /// commands the plugin's panels call; the walk round a town and the mods through the host.</summary>
    public class HeroAndModsTests
    {
        // A created character (CampaignTests.Options) in a town of their own culture, developer tools on for the teleport.
        private static Campaign InTown(HeroSex sex = HeroSex.Male)
        {
            NewCampaignOptions o = CampaignTests.Options(true);
            o.PlayerCulture = "medieval";
            o.PlayerSex = sex;
            Campaign c = CampaignFactory.Create(CampaignTests.Pack.Value, o);
            Assert.True(c.DeveloperTeleport("town.medieval").Ok);
            return c;
        }

        // Focus raises a skill's learning limit, a perk closes its pair, and retraining in a town refunds both for its price.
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

        // Abilities won are used in battle, at most five at once.
        [Fact]
        public void AbilitiesAreSwitchedWithinTheCap()
        {
            Campaign c = InTown();
            Hero me = c.State.PlayerHero;
            c.ImportAbilities(Enumerable.Range(1, 6).Select(i => new AbilityDef { Id = "ability.test" + i, Name = "Test " + i }));
            foreach (AbilityDef a in c.KnownAbilities) c.LearnAbility(me, a.Id);
            Assert.Equal(5, c.ActiveAbilityCount(me));
            string sixth = me.Abilities.Single(a => !c.AbilityActive(me, a));
            Assert.False(c.SetAbilityActive(me.Id, sixth, true).Ok);
            Assert.True(c.SetAbilityActive(me.Id, me.Abilities[0], false).Ok);
            Assert.True(c.SetAbilityActive(me.Id, sixth, true).Ok);
            Assert.Equal(5, c.ActiveAbilityCount(me));
        }

        // A weapon bought at the outfitter goes to the bag, onto the hero, and back to the bag when the hero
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

        // The game's clothing, once read in, is sold by the outfitters; a piece bought is worn, recoloured and
        // taken off again into the bag.
        [Fact]
        public void ClothingIsBoughtWornRecolouredAndTakenOff()
        {
            Campaign c = InTown();
            Hero me = c.State.PlayerHero;
            Party party = c.State.PlayerParty;
            var catalogue = new WardrobeCatalogue();
            foreach (ClothingSlot slot in Enum.GetValues<ClothingSlot>())
                for (int i = 0; i < 3; i++)
                    catalogue.Pieces.Add(new WardrobeCatalogue.Piece { Id = Wardrobe.PieceId("-1:" + (int)slot + i), Name = slot + " piece " + i, Slot = slot, WearerCost = 100, ColorChannels = 2 });
            Assert.Equal(catalogue.Pieces.Count, c.ImportWardrobe(catalogue));
            string piece = c.ClothingPieces.Select(p => p.Id).First(id => c.QuoteEquipmentTrade(id, true).Ok);
            Assert.True(c.TradeEquipment(piece, true).Ok);
            Assert.True(c.EquipClothing(me.Id, piece).Ok);
            ClothingSlot worn = c.ClothingPiece(piece).Slot;
            Assert.Equal(piece, c.WornClothing(me, worn).PieceId);
            Assert.Equal(0, c.EquipmentCount(party, piece));
            Assert.False(c.SetClothingColors(me.Id, worn, new[] { 1, 2, 3 }).Ok);
            Assert.True(c.SetClothingColors(me.Id, worn, new[] { 4, 5 }).Ok);
            Assert.Equal(new[] { 4, 5 }, c.WornClothing(me, worn).Colors);
            Assert.True(c.ResetClothing(me.Id, worn).Ok);
            Assert.Equal(1, c.EquipmentCount(party, piece));
        }

        // In the keep a gift buys relation once a fortnight; a courting talk comes every other day; a won favour and
        // the hand then given make the noble the player's spouse, in the player's clan and party.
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
            Hero noble = c.NoblesHere().First(h => c.CourtReason(h.Id).Length == 0);
            Assert.False(c.Propose(noble.Id).Ok);
            Assert.True(c.Court(noble.Id).Ok);
            Assert.NotEqual("", c.CourtReason(noble.Id));
            // Three good talks, two days apart, win the favour; then the hand is asked for, with the marriage gift.
            c.CourtshipOf(noble.Id).Progress = 3;
            c.State.PlayerClan.Gold += 100000;
            CommandResult married = c.Propose(noble.Id);
            Assert.True(married.Ok, married.Message);
            Assert.Same(noble, c.SpouseOf(c.State.PlayerHero));
            Assert.Equal(c.State.PlayerClanId, noble.ClanId);
            Assert.Contains(noble.Id, c.State.PlayerParty.Troops.Heroes);
        }

        // A child of the player's clan reaching an upbringing stage is told of it once, on the day.
        [Fact]
        public void UpbringingIsAnnouncedOnce()
        {
            Campaign c = InTown();
            c.State.Heroes.Add(new Hero { Id = "hero.test.child", Name = "Test Child", ClanId = c.State.PlayerClanId, Sex = HeroSex.Female,
                                          State = HeroState.Inactive, BornDay = c.State.Clock.Day + 1 - 5 * 84 });
            int told = 0;
            c.EventRaised += (_, e) => told += e.Text.StartsWith("Test Child is 5:") ? 1 : 0;
            c.RunSteps(3 * 24 * 60 / c.Rules.StepMinutes);
            Assert.Equal(1, told);
        }

        // A talk in the keep; courting opens a persuasion whose arguments, once spent, settle one courting talk.
        [Fact]
        public void TalkPersuasionSettlesACourtingTalk()
        {
            Campaign c = InTown(sex: HeroSex.Female);
            Hero noble = c.NoblesHere().First();
            Assert.NotEqual("", c.TalkReason(noble.Id));
            Assert.True(c.BribeKeepGuards().Ok);
            noble = c.NoblesHere().First(h => c.CourtReason(h.Id).Length == 0);
            Conversation talk = c.StartConversation(noble.Id);
            c.ChooseConversationOption(talk, "court");
            Assert.NotNull(talk.Persuasion);
            for (int turn = 0; turn < 20 && talk.Persuasion != null; turn++)
                c.ChooseConversationOption(talk, talk.Options.First(o => o.Id.StartsWith("arg:")).Id);
            Assert.Null(talk.Persuasion);
            CourtshipState courting = c.CourtshipOf(noble.Id);
            Assert.Equal(1, courting.Progress + courting.Failures);
            Assert.Contains(talk.Options, o => o.Id == "court" && o.Reason.Length > 0);
            c.ChooseConversationOption(talk, "bye");
            Assert.True(talk.Ended);
        }

        // On a walk round the town, the player's hero, walked on with W, comes up to someone and talks to them with F.
        [Fact]
        public void TownVisitWalksUpToSomeoneAndTalks()
        {
            using HostRunner host = SettlementHostTests.Continue("town-walk", InTown());
            foreach (string line in new[] { "click Walk in town", "frames 120" }) host.Run(line);
            string screen = "";
            for (int i = 0; i < 60 && !(screen = host.Run("screen")).Contains("\"Talk to "); i++) host.Run("hold W 30");
            string name = System.Text.RegularExpressions.Regex.Match(screen, "\"Talk to ([^\"]+)\"").Groups[1].Value;
            Assert.NotEqual("", name);
            host.Run("key F");
            Assert.Contains("label \"" + name + "\"", host.Run("screen"));
        }

        // A notable's offer, taken, is under way in the journal and tracked; given up, it is closed there.
        [Fact]
        public void QuestIsTakenTrackedAndGivenUp()
        {
            Campaign c = InTown();
            NotableState giver = c.State.Notables.First(n => c.QuestWorkReason(n.Id).Length == 0);
            Assert.True(c.AskForWork(giver.Id, out string questId).Ok);
            Assert.Equal(QuestStatus.Offered, c.Quest(questId).Status);
            Assert.Empty(c.JournalEntries(true));
            StoryOption take = c.QuestPrompt(questId).Options.First(o => o.Id != "decline" && o.Id != "delegate" && o.Enabled);
            CommandResult taken = c.ChooseQuestOption(questId, take.Id);
            Assert.True(taken.Ok, taken.Message);
            Assert.Equal(QuestStatus.Active, c.Quest(questId).Status);
            Assert.True(c.TrackQuest(questId).Ok);
            Assert.True(c.JournalEntries(true).Single(e => e.Id == questId).Tracked);
            Assert.True(c.AbandonQuest(questId).Ok);
            Assert.Empty(c.JournalEntries(true));
            Assert.False(c.JournalEntries(false).Single(e => e.Id == questId).Succeeded);
            Assert.NotEqual("", c.QuestWorkReason(giver.Id));
            // A lord's letter for someone never sighted: the journal puts them far away.
            Assert.Contains(c.NoblesHere(), h => c.DeveloperOfferQuest("lord.letter", h.Id, out questId).Ok);
            Assert.True(c.ChooseQuestOption(questId, "carry").Ok);
            Assert.Equal("Whereabouts unknown", c.HeroWhereabouts(c.State.Heroes.Get(c.Quest(questId).TargetHeroId), out _));
            Assert.EndsWith("(they are somewhere far from here)", c.JournalEntries(true).Single(e => e.Id == questId).Objectives.First().Text);
        }

        // A quest under way whose result text came back empty (null) from a save is checked, not thrown on.
        [Fact]
        public void ActiveQuestWithNoResultTextPassesTheChecks()
        {
            Campaign c = InTown();
            NotableState giver = c.State.Notables.First(n => c.QuestWorkReason(n.Id).Length == 0);
            Assert.True(c.AskForWork(giver.Id, out string questId).Ok);
            StoryOption take = c.QuestPrompt(questId).Options.First(o => o.Id != "decline" && o.Id != "delegate" && o.Enabled);
            Assert.True(c.ChooseQuestOption(questId, take.Id).Ok);
            c.Quest(questId).Result = null;
            Assert.Empty(QuestValidation.Check(c.State));
        }

        // At a town's smithy a design of learned parts is forged at the anvil from its materials into the bag, as good
        // as the work allows; smelting it takes a charcoal and gives metal back.
        [Fact]
        public void ForgedWeaponIsSmeltedBack()
        {
            Campaign c = InTown();
            Hero me = c.State.PlayerHero;
            Party party = c.State.PlayerParty;
            const WeaponClass sword = WeaponClass.OneHandedSword;
            List<string> parts = Smithing.ClassDef(sword).Slots.Select(slot => Smithing.PartsFor(sword, slot).First(p => c.PartUnlocked(p.Id)).Id).ToList();
            WeaponDesignPreview design = c.PreviewWeapon(me.Id, sword, parts);
            Assert.StartsWith("You need", design.Reason);
            foreach (var m in design.Cost) (Smithing.IsCargoMaterial(m.Key) ? party.Cargo : party.Equipment)[Smithing.MaterialItemId(m.Key)] = m.Value;
            party.Equipment[Smithing.MaterialItemId(SmithingMaterial.Charcoal)] = design.Cost.GetValueOrDefault(SmithingMaterial.Charcoal) + 1;
            double stamina = c.SmithingStamina(me);
            // The anvil's work: a flawless heat, blows and quench, which must count every blow the design asks for.
            var work = new ForgingWork { Heat = 1, StrikeOffsets = Enumerable.Repeat(0d, design.Forging.Strikes).ToList(), QuenchOffset = 0 };
            Assert.False(c.Forge(me.Id, sword, parts, "Test blade", new ForgingWork { Heat = 1, StrikeOffsets = new List<double> { 0 } }).Ok);
            CommandResult forged = c.Forge(me.Id, sword, parts, "Test blade", work);
            Assert.True(forged.Ok, forged.Message);
            string blade = c.State.Smithing.Weapons.Keys.Single();
            Assert.Equal(1, c.EquipmentCount(party, blade));
            Assert.Equal(design.Forging.Ceiling, c.State.Smithing.Weapons[blade].Quality);
            Assert.All(design.Cost.Keys, m => Assert.Equal(m == SmithingMaterial.Charcoal ? 1 : 0, c.MaterialCount(party, m)));
            Assert.True(c.SmithingStamina(me) < stamina);
            Assert.True(c.Smelt(me.Id, blade).Ok);
            Assert.Empty(c.State.Smithing.Weapons);
            Assert.Equal(0, c.EquipmentCount(party, blade));
            Assert.Contains(Enum.GetValues<SmithingMaterial>(), m => Smithing.IsMetal(m) && c.MaterialCount(party, m) > 0);
        }

        // A lord is found by name, filtered by a facet and opened; skills show only for lords met; a page is bookmarked.
        [Fact]
        public void EncyclopediaFindsFiltersOpensAndBookmarks()
        {
            Campaign c = InTown();
            Hero lord = c.NoblesHere().First(), stranger = c.State.Heroes.First(h => h.Occupation == HeroOccupation.Lord && !c.KnowsHero(h));
            EncyclopediaEntry found = c.EncyclopediaSearch(lord.Name).First(e => e.Category == EncyclopediaCategory.Heroes);
            Assert.Equal(EncyclopediaLinks.For(EncyclopediaCategory.Heroes, lord.Id), found.Link);
            var query = new EncyclopediaQuery();
            query.Toggle("Culture", found.Facets["Culture"]);
            List<EncyclopediaEntry> heroes = c.EncyclopediaEntries(EncyclopediaCategory.Heroes), kept = Campaign.EncyclopediaFilter(heroes, query);
            Assert.True(kept.Count < heroes.Count);
            Assert.Contains(kept, e => e.Link == found.Link);
            // Met in this town; the stranger's skills are not known.
            Assert.Equal(lord.Skill(SkillIds.Tactics), found.Numbers[Campaign.SkillName(SkillIds.Tactics)]);
            Assert.False(heroes.Single(e => e.Link == EncyclopediaLinks.For(EncyclopediaCategory.Heroes, stranger.Id)).Numbers.ContainsKey(Campaign.SkillName(SkillIds.Tactics)));
            Assert.Equal(lord.Name, c.EncyclopediaPage(found.Link).Title);
            Assert.True(c.ToggleEncyclopediaBookmark(found.Link).Ok);
            Assert.Contains(found.Link, c.EncyclopediaBookmarks);
            Assert.False(c.ToggleEncyclopediaBookmark(EncyclopediaLinks.For(EncyclopediaCategory.Heroes, "hero.nobody")).Ok);
        }
    }

    /// <summary>Mods through the host, as a player installs and orders mods and the host's example mod uses the API.</summary>
    [Collection("Host")]
    public class ModsHostTests
    {
        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Folder mods beside the plugin load their content or show why not; the Mods page turns one off and moves it,
        // into mods.json; the example C# mod is listed, its map button opens its window, its hour count goes up.
        [Fact]
        public void FolderModsAndApiModLoadShowAndToggle()
        {
            string work = Path.Combine(AppContext.BaseDirectory, "host-v5-mods"), mods = Path.Combine(AppContext.BaseDirectory, "mods");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Assert.True(new SaveSystem(Path.Combine(work, "BepInEx", "config", "TabsBannerlord", "saves"))
                .Save(CampaignTests.NewCampaign().State, "mine", SaveKind.Manual, "manual save").Success);
            Write(Path.Combine(mods, "v5guard", "mod.json"), "{\"Id\": \"v5guard\", \"Name\": \"Guard Mod\", \"Version\": 2}");
            Write(Path.Combine(mods, "v5guard", "content", "units.json"), "{\"units\": [{\"Id\": \"viking.v5guard\", \"Name\": \"Fjord Guard\", " +
                "\"LooksLike\": \"viking.headbutter\", \"Culture\": \"viking\", \"Tier\": 1, \"Role\": \"Infantry\", \"Access\": [\"TownRecruit\"], \"RecruitCost\": 50, \"DailyWage\": 1.5}]}");
            Write(Path.Combine(mods, "v5needy", "mod.json"), "{\"Id\": \"v5needy\", \"Name\": \"Needy Mod\", \"Requires\": [\"v5absent\"]}");
            Write(Path.Combine(mods, "v5needy", "content", "units.json"), "{\"units\": []}");
            // The last session's order; the example mod, not in it, comes after.
            Write(Path.Combine(work, "BepInEx", "config", "TabsBannerlord", "mods.json"), "{\"Order\": [\"v5guard\", \"v5needy\"]}");
            int started = 0;
            try
            {
                using HostRunner host = HostRunner.Start(work);
                // The started hook, which the example does not use, by hand on its id.
                BannerlordApi.OnCampaignStarted(ExampleMod.Guid, _ => started++);
                Assert.Contains("[mods] content of v5guard loaded", host.StartLog);
                Assert.NotNull(BannerlordApi.Content.Units.Get("viking.v5guard"));
                host.Run("click BANNERLORD");
                host.Run("click Got it");
                host.Run("click Mods (3)");
                string page = host.Run("screen");
                Assert.Contains("\"Guard Mod v2\"", page);
                Assert.Contains("\"Not loaded: needs the mod 'v5absent', which isn't installed or is off\"", page);
                Assert.Contains("\"Example Mod v1\"", page);
                // v5needy is moved down below the example mod, then turned off.
                host.Run("click Down");
                host.Run("click On");
                string settings = File.ReadAllText(Path.Combine(work, "BepInEx", "config", "TabsBannerlord", "mods.json"));
                Assert.Matches("\"Order\": \\[\\s*\"v5guard\",\\s*\"tabsbannerlord.example\",\\s*\"v5needy\"", settings);
                Assert.Matches("\"Disabled\": \\[\\s*\"v5needy\"", settings);
                host.Run("click Back");
                host.Run("click Continue");
                host.Run("frames 10");
                Assert.Equal(1, started);
                // The party starts in a village; it leaves for the map.
                host.Run("click Leave");
                host.Run("click Example");
                int hours = Hours(host.Run("screen"));
                host.Run("click Close");
                // Time runs on the map at the time bar's fast speed: the hour hook is called.
                host.Run("clickat 935 854");
                host.Run("frames 120");
                host.Run("click Example");
                Assert.True(Hours(host.Run("screen")) > hours);
            }
            finally
            {
                Directory.Delete(mods, true);
            }
        }

        // The count the example mod's window shows.
        private static int Hours(string screen) => int.Parse(System.Text.RegularExpressions.Regex.Match(screen, "\"Hours counted: (\\d+)\"").Groups[1].Value);
    }
}
