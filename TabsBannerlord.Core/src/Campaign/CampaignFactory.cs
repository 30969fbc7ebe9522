/*
 * Builds a new campaign from the content database and the player's new-campaign options.
 * ValidateOptions gathers every user-facing problem as a list of messages. Create runs it first
 * and stops on any error. It then fills a CampaignState in a fixed order: clock, kingdoms,
 * settlements, clans, garrisons and stances, then the player's clan, hero and party. Finally it
 * wraps the state in a Campaign, which creates lord parties, villagers, bandits and recruits and
 * runs the finishing passes. Random draws come from named streams built from the options' seed, so
 * the order of draws shapes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
	public static class CampaignFactory
	{
		/// <summary>
		/// The clock starts here, with the next hour at 540 (480 + 60) and the next day at 1440 (24
		/// × 60), so a campaign opens at minute 480 of day zero.
		/// </summary>
		public const long FirstMinute = 480;

		/// <summary>
		/// Returns null whenever the stock scenario should be used: no realms chosen, a scenario
		/// other than the continent, any error in the list, or a realm set that matches the default
		/// set. Otherwise it returns the chosen realms, any custom cultures and units, and a
		/// scenario generated for them. ValidateOptions and Create both call it, so its side
		/// effects on content happen on each call.
		/// </summary>
		public static RealmPlan PlanRealms(ContentDatabase content, NewCampaignOptions o, List<string> errors)
		{
			if (o?.Realms == null || o.Realms.Count == 0 || o.ScenarioId != "scenario.continent") return null;
			RealmPlan plan = new RealmPlan();
			foreach (string id in o.Realms)
			{
				// A null realm id is looked up as an empty string rather than passed on as null.
				RealmSpec defined = ProceduralWorld.DefaultRealm(id ?? "");
				// A default realm is used only if its culture also exists in the loaded content;
				// otherwise the id falls through to the custom faction search.
				if (defined != null && content.Cultures.Contains(id)) { plan.Realms.Add(defined); continue; }
				// Null faction entries are skipped, and if two custom factions derive the same
				// culture id, the first one wins.
				CustomFactionDef faction = (o.CustomFactions ?? new List<CustomFactionDef>()).FirstOrDefault(f => f != null && CustomFactions.CultureId(f) == id);
				if (faction == null) { errors.Add("Unknown faction " + id + "."); continue; }
				string reason = CustomFactions.Reason(faction);
				// A custom faction with any reason text is rejected, and that realm is left out of
				// the plan.
				if (reason.Length > 0) { errors.Add(reason); continue; }
				CustomFactions.Build(faction, out CultureDef culture, out List<UnitDef> units);
				plan.Custom.Cultures.Add(culture); plan.Custom.Units.AddRange(units);
				plan.Realms.Add(CustomFactions.Realm(faction));
			}
			// The realm set is checked as a whole only after every id has been resolved.
			string realmError = ProceduralWorld.RealmsError(plan.Realms);
			if (realmError.Length > 0) errors.Add(realmError);
			// The list is shared with the caller, so errors added before this call also make the
			// plan null.
			if (errors.Count > 0) return null;
			if (ProceduralWorld.IsDefaultSet(plan.Realms)) return null;
			// Custom content is registered in the database before CreateScenario receives that
			// same database.
			CustomFactions.Register(content, plan.Custom, true);
			plan.Scenario = ProceduralWorld.CreateScenario(content, plan.Realms);
			return plan;
		}

		/// <summary>
		/// Returns early when content or options are null, or when realm planning fails. Otherwise
		/// it collects every further problem, so the player sees all messages at once. An empty
		/// list means Create can proceed.
		/// </summary>
		public static List<string> ValidateOptions(ContentDatabase content, NewCampaignOptions o)
		{
			List<string> errors = new List<string>();
			if (content == null) { errors.Add("Campaign content is unavailable."); return errors; }
			if (o == null) { errors.Add("Choose your campaign settings."); return errors; }
			RealmPlan plan = PlanRealms(content, o, errors);
			if (errors.Count > 0) return errors;
			// A generated scenario takes precedence; otherwise the scenario is looked up by id,
			// with a null id looked up as empty.
			ScenarioDef scenarioDef = plan?.Scenario ?? content.Scenarios.Get(o.ScenarioId ?? "");
			if (scenarioDef == null) { errors.Add("Unknown scenario " + o.ScenarioId); return errors; }

			PlayerStartDef start = scenarioDef.PlayerStarts.FirstOrDefault(s => s.Id == o.StartId);
			if (start == null) errors.Add("Unknown start " + o.StartId);
			ValidateName(o.PlayerName, "character", false, errors);
			ValidateName(o.ClanName, "clan", true, errors);
			if (!string.IsNullOrEmpty(o.PlayerCulture) && !content.Cultures.Contains(o.PlayerCulture)) errors.Add("Unknown culture " + o.PlayerCulture);
			if (!string.IsNullOrEmpty(o.PlayerHeroUnit) && !content.Units.Contains(o.PlayerHeroUnit)) errors.Add("Unknown hero archetype " + o.PlayerHeroUnit);
			// Both bounds are inclusive, so 20 and 400 pass while 19 or 401 add an error.
			if (o.Settings == null) errors.Add("Choose your campaign settings.");
			else if (o.Settings.ActiveUnitBudget < 20 || o.Settings.ActiveUnitBudget > 400) errors.Add("Active unit budget must be between 20 and 400.");
			// An empty banner colour is allowed because Create falls back to #d9a441, but the
			// emblem colour is always passed to IsEmblemColor, even when empty.
			if (!string.IsNullOrEmpty(o.BannerColor) && !CharacterCreation.IsBannerColor(o.BannerColor)) errors.Add("Pick a banner colour.");
			if (!CharacterCreation.IsEmblemColor(o.BannerEmblemColor)) errors.Add("Pick an emblem colour.");
			if (!string.IsNullOrEmpty(o.BannerSymbol) && !CharacterCreation.BannerSymbols.Contains(o.BannerSymbol)) errors.Add("Pick a banner emblem.");
			// Life stages and the background/training/trait choices are two mutually exclusive
			// ways of creating a character; supplying both is an error.
			if (HasLifeStages(o))
			{
				if (HasLegacyChoices(o)) errors.Add("Choose a life story, or a background, training and trait.");
				string reason = CharacterCreation.FocusReason(o.LifeStages, o.StartingAge, o.CreationFocus);
				if (reason.Length > 0) errors.Add(reason);
			}
			else if (o.StartingAge != 0 || (o.CreationFocus?.Count ?? 0) > 0) errors.Add("Choose your life story.");
			// Looks may only shape appearance: they require a created character, must pass loadout
			// checks and may hold no slot items.
			if (o.Looks != null) {
				if (!HasCreationChoices(o)) errors.Add("Only a created character can choose their looks.");
				EquipmentValidation.CheckLoadout(o.Looks, "Your character's looks", errors);
				if (o.Looks.SlotItems().Any()) errors.Add("Your character's looks cannot include equipment.");
			}
			// Choosing a start settlement is limited to a small warband start with no kingdom.
			// Generated realms check their own settlement ids; otherwise the scenario's world must
			// exist and hold a non-hideout location with that id.
			if (!string.IsNullOrEmpty(o.StartSettlementId) && start != null)
			{
				if (!string.IsNullOrEmpty(start.Kingdom) || start.Kind != StartKind.SmallWarband) errors.Add("Only an independent start can choose where to begin.");
				bool valid = plan != null ? ProceduralWorld.SettlementIds(plan.Realms).Contains(o.StartSettlementId) : content.Worlds.ContainsKey(scenarioDef.World) && content.World(scenarioDef.World).Locations.Any(l => l.Id == o.StartSettlementId && l.Type != SettlementType.Hideout);
				if (!valid) errors.Add("Pick a town, castle or village to start in.");
			}
			// On the legacy path, all three choices must name known entries; a single missing one
			// adds its own message.
			if (HasCreationChoices(o) && !HasLifeStages(o))
			{
				if (!CharacterCreation.Backgrounds.Any(choice => choice.Id == o.BackgroundId)) errors.Add("Choose your family background.");
				if (!CharacterCreation.Trainings.Any(choice => choice.Id == o.TrainingId)) errors.Add("Choose your training.");
				if (!CharacterCreation.Traits.Any(choice => choice.Id == o.TraitId)) errors.Add("Choose your starting trait.");
			}
			// The resolved archetype, explicit or default, must be among those CharacterCreation
			// offers for this culture and start.
			if (HasCreationChoices(o) && start != null)
			{
				string culture = string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture;
				string archetypeId = ResolveHeroUnit(content, o, start, culture);
				if (!CharacterCreation.Archetypes(content, culture, start).Any(unit => unit.Id == archetypeId)) errors.Add("Pick an archetype available for this culture and start.");
			}
			if (start != null)
			{
				string startCulture = string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture;
				if (content.Cultures.Contains(startCulture))
				{
					string heroUnit = ResolveHeroUnit(content, o, start, startCulture);
					if (string.IsNullOrEmpty(heroUnit) || !content.Units.Contains(heroUnit)) errors.Add("This culture and campaign start need an available hero archetype.");
				}
			}
			return errors;
		}

		/// <summary>
		/// True when any of the three older creation fields is set.
		/// </summary>
		private static bool HasLegacyChoices(NewCampaignOptions o)
		{
			return !string.IsNullOrEmpty(o.BackgroundId) || !string.IsNullOrEmpty(o.TrainingId) || !string.IsNullOrEmpty(o.TraitId);
		}

		private static bool HasLifeStages(NewCampaignOptions o)
		{
			return o.LifeStages != null && o.LifeStages.Count > 0;
		}

		/// <summary>
		/// False only for a default character that uses neither creation path.
		/// </summary>
		private static bool HasCreationChoices(NewCampaignOptions o)
		{
			return HasLegacyChoices(o) || HasLifeStages(o);
		}

		/// <summary>
		/// An optional name may be blank, but a given name is still checked. The 40-character limit
		/// applies before Create trims the name, so surrounding spaces count.
		/// </summary>
		private static void ValidateName(string name, string subject, bool optional, List<string> errors)
		{
			if (!optional && string.IsNullOrWhiteSpace(name)) errors.Add("Enter a name for your " + subject + ".");
			if (name != null && (name.Length > 40 || name.Any(char.IsControl) || name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0)) errors.Add("Your " + subject + " name must be at most 40 characters and contain no control characters or markup.");
		}

		/// <summary>
		/// Picks the hero unit in priority order: an explicit choice, then the creation default
		/// when the player made creation choices or changed culture, then the start's own unit,
		/// then the culture's hero unit. For example, a default character keeping the start culture
		/// with an empty start.HeroUnit gets content.Culture(cultureId).HeroUnit.
		/// </summary>
		private static string ResolveHeroUnit(ContentDatabase content, NewCampaignOptions options, PlayerStartDef start, string cultureId)
		{
			if (!string.IsNullOrEmpty(options.PlayerHeroUnit)) return options.PlayerHeroUnit;
			if (HasCreationChoices(options) || cultureId != start.Culture) return CharacterCreation.DefaultArchetype(content, cultureId, start);
			return string.IsNullOrEmpty(start.HeroUnit) ? content.Culture(cultureId).HeroUnit : start.HeroUnit;
		}

		/// <summary>
		/// Gives the campaign its own settings object, with new lists and a new ordinal-keyed
		/// dictionary, so later edits to the options do not reach the state. Null lists and
		/// dictionaries become empty. Any setting not listed here keeps its default in the new
		/// campaign.
		/// </summary>
		private static CampaignSettings CopySettings(CampaignSettings settings)
		{
			return new CampaignSettings { Difficulty = settings.Difficulty, ActiveUnitBudget = settings.ActiveUnitBudget, PlayerDamageTaken = settings.PlayerDamageTaken, TroopDamageTaken = settings.TroopDamageTaken, PersuasionEase = settings.PersuasionEase, PlayerMapSpeedBonus = settings.PlayerMapSpeedBonus, DisguiseDetection = settings.DisguiseDetection, AiLordStrength = settings.AiLordStrength, FullInformation = settings.FullInformation, HeroesCanDie = settings.HeroesCanDie, Ironman = settings.Ironman, AutosaveSlots = settings.AutosaveSlots, AutosaveIntervalDays = settings.AutosaveIntervalDays, PeopleAge = settings.PeopleAge, OldAgeDeaths = settings.OldAgeDeaths, Births = settings.Births, LordsMarry = settings.LordsMarry, Rebellions = settings.Rebellions, RandomEvents = settings.RandomEvents, AiGarrisonsImprove = settings.AiGarrisonsImprove, AiAggression = settings.AiAggression, EconomyPace = settings.EconomyPace, Bandits = settings.Bandits, WorldAge = settings.WorldAge, StartYear = settings.StartYear, MapsOn = new List<string>(settings.MapsOn ?? new List<string>()), MapsOff = new List<string>(settings.MapsOff ?? new List<string>()), HeroNames = new SortedDictionary<string, HeroNameLists>(settings.HeroNames ?? new SortedDictionary<string, HeroNameLists>(), StringComparer.Ordinal), TroopNaming = settings.TroopNaming?.Copy(), CutScenes = settings.CutScenes, FireArrows = settings.FireArrows };
		}

		/// <summary>
		/// Throws ArgumentException with all validation messages joined by spaces. Otherwise it
		/// builds the whole world in one pass and returns a Campaign whose state revision is 1.
		/// </summary>
		public static Campaign Create(ContentDatabase content, NewCampaignOptions o)
		{
			List<string> errors = ValidateOptions(content, o);
			if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors));
			// Validation has already passed, so a throwaway error list is enough here; the plan is
			// rebuilt to get its scenario and custom content.
			RealmPlan realmPlan = PlanRealms(content, o, new List<string>());
			ScenarioDef scenarioDef = realmPlan?.Scenario ?? content.Scenarios.Get(o.ScenarioId);
			PlayerStartDef start = scenarioDef.PlayerStarts.First(s => s.Id == o.StartId);
			// Generated realms produce their own world; the continent scenario without a realm
			// plan is generated from the seed alone; any other scenario loads a fixed world from
			// content.
			WorldDef world = realmPlan != null ? ProceduralWorld.Generate(o.Seed, realmPlan.Realms)
				: scenarioDef.World == "world.continent" ? ProceduralWorld.Generate(o.Seed) : content.World(scenarioDef.World);
			// Without a given id, the id is "cmp-" plus 16 hex digits from the seed combined with
			// an FNV-1a 64 hash of scenario, start and player name, so the same inputs give the
			// same id. WorldGeneration is recorded only for generated worlds, with a
			// field-by-field copy of each realm. CustomContent is kept only when custom cultures
			// exist.
			CampaignState state = new CampaignState { CampaignId = !string.IsNullOrEmpty(o.CampaignId) ? o.CampaignId : "cmp-" + StableHash.Combine(o.Seed, StableHash.Fnv1a64(o.ScenarioId + "|" + o.StartId + "|" + o.PlayerName)).ToString("x16"), ScenarioId = scenarioDef.Id, WorldId = world.Id, WorldGeneration = world.GenerationVersion == 0 ? null : new WorldGenerationState { Version = world.GenerationVersion, Seed = o.Seed, Realms = realmPlan == null ? null : realmPlan.Realms.Select(r => new RealmSpec { Culture = r.Culture, Name = r.Name, Capital = r.Capital, MarketTown = r.MarketTown, Biome = r.Biome }).ToList() }, CustomContent = realmPlan != null && realmPlan.Custom.Cultures.Count > 0 ? realmPlan.Custom : null, PlayerStartId = start.Id, DeveloperTools = o.DeveloperTools, DeveloperToolsDecided = true, Content = content.Manifest, Settings = CopySettings(o.Settings), Random = new RandomStreams(o.Seed) };
state.Clock.Minute = FirstMinute;
            state.Clock.NextHourMinute = 540;
            state.Clock.NextDayMinute = 1440;
            // One "names" stream serves lord names, lord skills and villager parties, so adding or
            // moving a draw changes every later outcome from it.
            RandomStream names = state.Random.Get("names");

            foreach (KingdomStartDef kv in scenarioDef.Kingdoms) state.Kingdoms.Add(new Kingdom { Id = kv.Id, Name = kv.Name, CultureId = kv.Culture, RulerClanId = kv.RulerClan, Color = kv.Color, Symbol = kv.Symbol });
            foreach (LocationDef l in world.Locations)
            {
                Settlement s = new Settlement { Id = l.Id, Name = l.Name, Type = l.Type, Position = new Vec2(l.X, l.Y), CultureId = l.Culture, BoundTo = l.BoundTo, Prosperity = l.Prosperity, BanditClanId = l.BanditClan, Product = l.Product, WallLevel = l.WallLevel, Militia = Campaign.StartingMilitia(l.Type, l.Id, l.Prosperity) };
                // Hideouts get no recruit slots, whatever their definition says.
                for (int i = 0; i < l.RecruitSlots && l.Type != SettlementType.Hideout; i++) s.Recruits.Add(new RecruitSlot());
                state.Settlements.Add(s);
            }
            // Shared across all clans, so randomly picked lord names stay unique across the whole
            // world.
            HashSet<string> usedNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (ClanStartDef c in scenarioDef.Clans)
            {
                Clan clan = new Clan { Id = c.Id, Name = c.Name, KingdomId = c.Kingdom, CultureId = c.Culture, Gold = c.Gold, Renown = c.Renown, IsBandit = c.IsBandit, Color = c.Color, Symbol = c.Symbol, BanditTroops = c.BanditTroops.Select(w => new WeightedUnit { Unit = w.Unit, Weight = w.Weight }).ToList() };
                state.Clans.Add(clan);
                // A later clan that lists the same settlement takes it over.
                foreach (string sid in c.Settlements) state.Settlements.Require(sid).OwnerClanId = clan.Id;
            }
            foreach (GarrisonStartDef g in scenarioDef.Garrisons)
                foreach (RosterEntryDef e in g.Troops) state.Settlements.Require(g.Settlement).Garrison.Add(e.Unit, e.Count);
            // This must follow the clan pass: a village with no owner inherits the owner of the
            // settlement it is bound to, or an empty owner if there is none.
            foreach (Settlement s in state.Settlements.Where(x => x.Type == SettlementType.Village && string.IsNullOrEmpty(x.OwnerClanId))) s.OwnerClanId = state.Settlements.Get(s.BoundTo ?? "")?.OwnerClanId ?? "";
            foreach (StanceDef kv in new List<StanceDef>(scenarioDef.Stances)) state.SetStance(kv.A, kv.B, kv.War ? Stance.War : Stance.Peace);

            CultureDef playerCulture = content.Culture(string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture);
            // Validation rejected a blank player name, so Trim is never called on null here.
            string playerName = o.PlayerName.Trim();
            // The clan name falls back from the option to the start's clan name and then to
            // "<player>'s Clan". The banner uses #d9a441 and ★ when those are left empty.
            Clan playerClan = new Clan { Id = "clan.player", Name = string.IsNullOrWhiteSpace(o.ClanName) ? (string.IsNullOrEmpty(start.ClanName) ? playerName + "'s Clan" : start.ClanName) : o.ClanName.Trim(), KingdomId = start.Kingdom, CultureId = playerCulture.Id, Gold = start.Gold, Renown = start.Renown, IsPlayerClan = true, Color = string.IsNullOrEmpty(o.BannerColor) ? "#d9a441" : o.BannerColor, Symbol = string.IsNullOrEmpty(o.BannerSymbol) ? "★" : o.BannerSymbol, EmblemColor = o.BannerEmblemColor ?? "" };
            if (HasLifeStages(o)) playerClan.Gold += CharacterCreation.StartingAge(o.StartingAge).Gold;
            state.Clans.Add(playerClan);
            state.PlayerClanId = playerClan.Id;
            string playerUnitId = ResolveHeroUnit(content, o, start, playerCulture.Id);
            // Any sex value other than Female becomes Male.
            Hero player = new Hero { Id = "hero.player", Name = playerName, ClanId = playerClan.Id, CultureId = playerCulture.Id, UnitId = playerUnitId, Occupation = HeroOccupation.Player, IsPlayer = true, Level = 1, Sex = o.PlayerSex == HeroSex.Female ? HeroSex.Female : HeroSex.Male, IsFamily = true };
            // Birth is set 84 days per year of age before day zero; without life stages the age is
            // 30, giving -2520.
            player.BornDay = -((HasLifeStages(o) && o.StartingAge > 0 ? o.StartingAge : 30) * 84L);
            // Baseline skills of riding 15 and 5 elsewhere apply only to a default character; both
            // creation paths replace the whole dictionary below.
            foreach (string skill in SkillIds.All) player.Skills[skill] = skill == "riding" ? 15 : 5;
            if (HasLifeStages(o))
            {
                player.Skills = CharacterCreation.LifeStageSkills(o.LifeStages);
                player.OriginFocus = CharacterCreation.OriginFocus(o.StartingAge);
                player.Attributes = CharacterCreation.LifeStageAttributes(o.LifeStages);
                // Counts the defined life stages, not the choices in the options.
                player.OriginAttributes = CharacterCreation.LifeStages.Count;
                // Only positive focus values are kept and stored on the creation record.
                SortedDictionary<string, int> creationFocus = new SortedDictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, int> focus in o.CreationFocus ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
                    if (focus.Value > 0) creationFocus[focus.Key] = focus.Value;
                foreach (KeyValuePair<string, int> focus in CharacterCreation.LifeStageFocus(o.LifeStages)) player.SkillFocus[focus.Key] = focus.Value;
                // Creation focus is added on top of the life-stage focus, so life stages giving a
                // skill 1 plus a chosen 2 yield 3.
                foreach (KeyValuePair<string, int> focus in creationFocus) player.SkillFocus[focus.Key] = (player.SkillFocus.TryGetValue(focus.Key, out int total) ? total : 0) + focus.Value;
                player.Creation = new CharacterCreationState { CultureId = playerCulture.Id, ArchetypeId = playerUnitId, BannerColor = playerClan.Color, BannerSymbol = playerClan.Symbol, BannerEmblemColor = playerClan.EmblemColor, LifeStages = new SortedDictionary<string, string>(o.LifeStages, StringComparer.Ordinal), Age = o.StartingAge, Focus = creationFocus, StartSettlementId = o.StartSettlementId ?? "" };
                player.Description = string.Join(" ", CharacterCreation.LifeStages.Select(stage => CharacterCreation.LifeStageChoice(stage.Id, o.LifeStages[stage.Id]).Description));
            }
            else if (HasCreationChoices(o))
            {
                player.Skills = CharacterCreation.StartingSkills(o.BackgroundId, o.TrainingId, o.TraitId);
                player.Creation = new CharacterCreationState { BackgroundId = o.BackgroundId, TrainingId = o.TrainingId, TraitId = o.TraitId, CultureId = playerCulture.Id, ArchetypeId = playerUnitId, BannerColor = playerClan.Color, BannerSymbol = playerClan.Symbol, BannerEmblemColor = playerClan.EmblemColor };
                // Validation guaranteed each id exists, so First cannot fail here.
                CharacterChoiceDef background = CharacterCreation.Backgrounds.First(choice => choice.Id == o.BackgroundId);
                CharacterChoiceDef training = CharacterCreation.Trainings.First(choice => choice.Id == o.TrainingId);
                CharacterChoiceDef trait = CharacterCreation.Traits.First(choice => choice.Id == o.TraitId);
                player.Description = background.Description + " " + training.Description + " " + trait.Description;
            }
            state.Heroes.Add(player);
            state.PlayerHeroId = player.Id;
            playerClan.LeaderHeroId = player.Id;

            // A commander start replaces the garrisons of its owned settlements with the start's
            // own, and takes their bound villages too.
            if (start.Kind == StartKind.Commander)
            {
                foreach (string sid in start.OwnedSettlements)
                {
                    Settlement s = state.Settlements.Require(sid); s.OwnerClanId = playerClan.Id; s.Garrison = new TroopRoster();
                    foreach (Settlement village in state.Settlements.Where(x => x.Type == SettlementType.Village && x.BoundTo == sid)) village.OwnerClanId = playerClan.Id;
                }
                foreach (GarrisonStartDef g in start.Garrisons) foreach (RosterEntryDef e in g.Troops) state.Settlements.Require(g.Settlement).Garrison.Add(e.Unit, e.Count);
            }
            // The chosen start settlement overrides the start's default location.
            Settlement startSettlement = state.Settlements.Require(string.IsNullOrEmpty(o.StartSettlementId) ? start.StartLocation : o.StartSettlementId);
            Party playerParty = new Party { Id = "party.player", Name = player.Name + "'s Warband", Kind = PartyKind.Player, ClanId = playerClan.Id, LeaderHeroId = player.Id, HomeSettlementId = startSettlement.Id, Position = startSettlement.Position, Food = start.Food, Morale = 60, State = PartyState.InSettlement, CurrentSettlementId = startSettlement.Id };
            playerParty.Troops.Heroes.Add(player.Id);
            foreach (RosterEntryDef e in start.Troops) playerParty.Troops.Add(e.Unit, e.Count);
            player.PartyId = playerParty.Id;
            state.Parties.Add(playerParty);
            state.PlayerPartyId = playerParty.Id;
            state.Player.Activity = PlayerActivity.InSettlement; state.Player.MenuSettlementId = startSettlement.Id;
            state.MerchantCaravansStarted = true;
            // The Campaign is created only after the core state is filled, because the steps below
            // use its methods and navigation.
            Campaign campaign = new Campaign(content, state);

            foreach (ClanStartDef cdef in scenarioDef.Clans.Where(c => !c.IsBandit))
            {
                Clan clan = state.Clans.Require(cdef.Id);
                // The clan's home is its first non-village settlement by ordinal id, and a village
                // only if it owns nothing else.
                Settlement home = state.Settlements.Where(s => s.OwnerClanId == clan.Id).OrderBy(s => s.Type == SettlementType.Village ? 1 : 0).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
                int count = 0;
                foreach (LordStartDef l in cdef.Lords)
                {
                    CultureDef cd = content.Culture(cdef.Culture);
                    string lordId = state.Ids.Allocate("hero");
                    // A lord without a given name or unit gets a random unused name and a unit
                    // chosen by culture and lord id.
                    Hero hero = new Hero { Id = lordId, Name = string.IsNullOrEmpty(l.Name) ? PickName(cd, names, usedNames) : l.Name, ClanId = clan.Id, CultureId = cdef.Culture, UnitId = string.IsNullOrEmpty(l.Unit) ? Campaign.LordUnitFor(content, cdef.Culture, lordId) : l.Unit, Occupation = HeroOccupation.Lord, Level = 5 };
                    // Smithing and riding start at 10; each other original skill is 10 plus a draw
                    // from names.Range(0, 30).
                    foreach (string skill in SkillIds.Original) hero.Skills[skill] = skill == "smithing" || skill == "riding" ? 10 : 10 + names.Range(0, 30);
                    state.Heroes.Add(hero);
                    // The first lord listed becomes the clan leader.
                    if (count == 0) clan.LeaderHeroId = hero.Id;
                    count++;
                    // A clan with no settlement still gets its lords, but with no party and an
                    // empty settlement.
                    if (home == null) { hero.SettlementId = ""; continue; }
                    Party party = campaign.CreateLordParty(hero, home);
                    // Explicit troops replace the default of PartyTroops basic troops of the
                    // culture.
                    if (l.Troops.Count > 0) foreach (RosterEntryDef e in l.Troops) party.Troops.Add(e.Unit, e.Count);
                    else party.Troops.Add(cd.BasicTroop, l.PartyTroops);
                }
            }
            foreach (Settlement v in state.Settlements.Where(s => s.Type == SettlementType.Village).ToList())
            {
                for (int i = 0; i < scenarioDef.VillagerPartiesPerVillage; i++)
                {
                    // A village with no owning clan gets villager parties with an empty clan id.
                    Clan vc = state.Clans.Get(v.OwnerClanId); CultureDef cd = content.Culture(v.CultureId);
                    // Departures are staggered by a whole number of hours from names.Range(1, 12)
                    // after the start minute.
                    Party villagers = new Party { Id = state.Ids.Allocate("party"), Name = "Villagers of " + v.Name, Kind = PartyKind.Villager, ClanId = vc != null ? vc.Id : "", HomeSettlementId = v.Id, Position = v.Position, State = PartyState.InSettlement, CurrentSettlementId = v.Id, Morale = 50, WaitUntilMinute = state.Clock.Minute + 60 * names.Range(1, 12) };
                    villagers.Troops.Add(cd.BasicTroop, 4 + names.Range(0, 5));
                    state.Parties.Add(villagers);
                }
            }
            // Bandit placement draws from the "world" stream, so it does not shift name or
            // recruitment draws.
            RandomStream rng = state.Random.Get("world");
            foreach (Settlement h in state.Settlements.Where(s => s.Type == SettlementType.Hideout).ToList())
            {
                Clan bc = state.Clans.Get(h.BanditClanId);
                // Each hideout with a known bandit clan gets two parties; an unknown clan gets
                // none.
                for (int i = 0; i < 2 && bc != null; i++)
                {
                    Party bp = campaign.SpawnBanditParty(h, bc, rng);
                    // Up to ten random offsets within ±4 of the hideout are tried; one must be
                    // passable and reachable from the hideout. If all fail, the party keeps the
                    // position SpawnBanditParty gave it.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        Vec2 offset = new Vec2(rng.Range(-4.0, 4.0), rng.Range(-4.0, 4.0));
                        if (!campaign.Nav.IsPassable(h.Position + offset) || !campaign.Nav.SameComponent(h.Position, h.Position + offset)) continue;
                        bp.Position = h.Position + offset; break;
                    }
                }
            }
            RandomStream recruitment = state.Random.Get("recruitment");
            foreach (Settlement s in state.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                CultureDef c = content.Culture(s.CultureId);
                List<WeightedUnit> table = s.Type == SettlementType.Village ? c.VillageRecruits : c.TownRecruits;
                foreach (RecruitSlot slot in s.Recruits)
                {
                    // Each slot fills with 75% chance; with an empty table no chance is drawn, so
                    // the stream advances only for usable tables.
                    if (table.Count == 0 || !recruitment.Chance(0.75)) continue;
                    int picked = recruitment.PickWeighted(table.Select(w => w.Weight).ToList());
                    // A negative pick leaves the slot empty and unavailable.
                    if (picked < 0) continue;
                    slot.UnitId = table[picked].Unit;
                    slot.Available = true;
                }
            }
            // These passes run once the lords, parties and settlements above exist, in this order.
            campaign.EnsureNotableFields();
            campaign.HeroDevelopmentSystem.EnsureHeroAttributes();
            campaign.StartFamilies();
            campaign.EnsureLordHorses();
            campaign.StartMerchantCaravans();
            campaign.RefreshContractOffers();
            state.AddLog(LogCategory.Info, player.Name + " begins their journey at " + startSettlement.Name + ".", startSettlement.Id);
            // The first revision of the new state is 1.
            state.Revision = 1;
            return campaign;
        }

        /// <summary>
        /// Tries up to 20 random picks from the culture's names and keeps the first one not used
        /// yet. Failing that, it returns "&lt;culture&gt; Lord N", where N is the used count plus
        /// one; with 7 names used, that is "&lt;culture&gt; Lord 8". An empty name list goes
        /// straight to this fallback.
        /// </summary>
        private static string PickName(CultureDef c, RandomStream rng, HashSet<string> used)
        {
            for (int i = 0; i < 20 && c.HeroNames.Count > 0; i++) { string n = c.HeroNames[rng.Range(0, c.HeroNames.Count)]; if (used.Add(n)) return n; }
            string fallback = c.Name + " Lord " + (used.Count + 1);
            used.Add(fallback);
            return fallback;
        }
    }
}
