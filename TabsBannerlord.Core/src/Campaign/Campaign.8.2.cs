/*
 * Gives the campaign one entry point onto its smithing, story event, succession, tutorial,
 * underworld, village recovery, wanderer, wardrobe, tournament and town visit features. Every
 * member except WeaponSheet and TutorialActive passes its arguments unchanged to the matching
 * subsystem and returns that subsystem's result, so any checks, state changes and random draws
 * happen in the subsystem that is called. Many features come in pairs: a string ...Reason query
 * next to a CommandResult command that takes the same arguments. WeaponSheet is the only member
 * with its own logic: it builds a weapon's sheet and, for a chosen hero, adds a note comparing
 * battle stats with and without the item.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

public sealed partial class Campaign
{
    /// <summary>
    /// Forwards to SmithingSystem with the part list and name as given; when work is omitted, null
    /// is passed on.
    /// </summary>
    public CommandResult CompleteOrder(string heroId, string orderId, IList<string> partIds, string name,
        ForgingWork? work = null) => SmithingSystem.CompleteOrder(heroId, orderId, partIds, name, work);

    /// <summary>
    /// heroId is optional and goes through as null when left out, so the reason text can be asked
    /// for with or without a hero.
    /// </summary>
    public string DeveloperSmithingReason(string? heroId = null) => SmithingDeveloperSystem.DeveloperSmithingReason(heroId);

    public CommandResult DeveloperAddSmithingMaterials() => SmithingDeveloperSystem.DeveloperAddSmithingMaterials();

    public CommandResult DeveloperClearSmithingMaterials() => SmithingDeveloperSystem.DeveloperClearSmithingMaterials();

    /// <summary>
    /// level is handed over as is; any range check on the skill value is up to
    /// SmithingDeveloperSystem.
    /// </summary>
    public CommandResult DeveloperSetSmithingSkill(string heroId, int level) => SmithingDeveloperSystem.DeveloperSetSmithingSkill(heroId, level);

    public CommandResult DeveloperRestoreSmithingStamina(string heroId) => SmithingDeveloperSystem.DeveloperRestoreSmithingStamina(heroId);

    public CommandResult DeveloperLearnAllSmithingParts() => SmithingDeveloperSystem.DeveloperLearnAllSmithingParts();

    public CommandResult DeveloperNewSmithingOrders() => SmithingDeveloperSystem.DeveloperNewSmithingOrders();

    /// <summary>
    /// Internal helper that builds the CommandResult for the developer commands above; link is
    /// optional and passed through as null when omitted.
    /// </summary>
    internal CommandResult DeveloperDone(string message, string? link = null) =>
        SmithingDeveloperSystem.DeveloperDone(message, link);

/// <summary>
/// Forwards to StoryEventsSystem; it is public, unlike the hourly tick below, so outside code can
/// call it directly.
/// </summary>
public void EnsureStoryEventFields() => StoryEventsSystem.EnsureStoryEventFields();

    public bool RandomEventsEnabled => StoryEventsSystem.RandomEventsEnabled;

    /// <summary>
    /// Returns the subsystem's CommandResult, so callers see its outcome rather than a bare
    /// property set.
    /// </summary>
    public CommandResult SetRandomEventsEnabled(bool on) =>
        StoryEventsSystem.SetRandomEventsEnabled(on);

    /// <summary>Is a drawn event waiting to be read?</summary>
    public bool EventPending => StoryEventsSystem.EventPending;

    /// <summary>
    /// Internal hourly entry point for story events; it takes no arguments and returns nothing.
    /// </summary>
    internal void HourlyStoryEvents() => StoryEventsSystem.HourlyStoryEvents();

    /// <summary>Force the next event now (developer tool, and how we test each one). An empty
    /// <paramref name="eventId"/> draws at random as usual.</summary>
    public CommandResult DeveloperStartEvent(string eventId = "") => StoryEventsSystem.DeveloperStartEvent(eventId);

    /// <summary>
    /// Static, so an event id can be looked up without a campaign instance.
    /// </summary>
    public static string StoryEventContext(string id) => StoryEventsSystem.StoryEventContext(id);

    // -------------------- display --------------------

    public StoryPrompt? PendingEventPrompt() => StoryEventsSystem.PendingEventPrompt();

    /// <summary>
    /// optionId is matched by StoryEventsSystem against the options of the pending event.
    /// </summary>
    public CommandResult ChooseEventOption(string optionId) => StoryEventsSystem.ChooseEventOption(optionId);

    // -------------------- catalogue --------------------

public static IEnumerable<string> StoryEventIds => StoryEventsSystem.StoryEventIds;


    /// <summary>
    /// Internal builder for event options; reason and hint are optional and passed on as given.
    /// </summary>
    internal static StoryOption Opt(string id, string text, string reason = "", string hint = "") =>
        StoryEventsSystem.Opt(id, text, reason, hint);

    internal static List<string> L(params string[] lines) => StoryEventsSystem.L(lines);

    /// <summary>
    /// delta is a double, so fractional changes are handed over without rounding here.
    /// </summary>
    internal void AddMorale(double delta) => StoryEventsSystem.AddMorale(delta);

    /// <summary>
    /// Uses the caller's RandomStream, so the draw comes from that stream rather than from a fresh
    /// source.
    /// </summary>
    internal string WoundOne(RandomStream rng) => StoryEventsSystem.WoundOne(rng);

    /// <summary>
    /// A null type is passed through unchanged, and within is forwarded as the distance limit.
    /// </summary>
    internal Settlement? NearestPlace(SettlementType? type, double within) =>
        StoryEventsSystem.NearestPlace(type, within);

    /// <summary>
    /// Takes the PendingEventState and returns a nullable Settlement, so callers must handle a null
    /// place.
    /// </summary>
    internal Settlement? EventPlace(PendingEventState p) => StoryEventsSystem.EventPlace(p);

    internal string Gold(long n) => StoryEventsSystem.Gold(n);

    internal string CantAfford(long n) => StoryEventsSystem.CantAfford(n);

    /// <summary>
    /// Returns a bool rather than a CommandResult, so event code can branch on whether the payment
    /// went through.
    /// </summary>
    internal bool PayPlace(Settlement s, long amount, string reason) => StoryEventsSystem.PayPlace(s, amount, reason);

    /// <summary>
    /// The base chance, skill name and per-point step are forwarded unchanged; the resulting chance
    /// is computed by StoryEventsSystem.
    /// </summary>
    internal double Chance(double baseChance, string skill, double per) => StoryEventsSystem.Chance(baseChance, skill, per);

    /// <summary>
    /// Static formatter for a chance value, usable without a campaign instance.
    /// </summary>
    internal static string Pct(double chance) => StoryEventsSystem.Pct(chance);

    /// <summary>
    /// Nullable result: callers must cope with there being no clan to return.
    /// </summary>
    internal Clan? FriendlyLordClan() => StoryEventsSystem.FriendlyLordClan();

    // -------------------- player succession --------------------

    /// <summary>Is a close relation waiting for the player to name an heir?</summary>
    public bool AwaitingHeir => SuccessionSystem.AwaitingHeir;

/// <summary>
/// Read-only flag forwarded from SuccessionSystem, shown next to AwaitingHeir.
/// </summary>
public bool LineEnded => SuccessionSystem.LineEnded;

    /// <summary>
    /// Nullable, so it can be read whether or not a succession is under way.
    /// </summary>
    public Hero? DeceasedPlayer => SuccessionSystem.DeceasedPlayer;

    /// <summary>
    /// Internal start of the succession flow; HeirCandidates, HeirReason and ChooseHeir below read
    /// and act on the state it sets up in SuccessionSystem.
    /// </summary>
    internal void BeginSuccession(Hero deceased) => SuccessionSystem.BeginSuccession(deceased);

    public List<Hero> HeirCandidates() => SuccessionSystem.HeirCandidates();

    /// <summary>
    /// Gives the reason text for one candidate, matching the heroId that ChooseHeir takes.
    /// </summary>
    public string HeirReason(string heroId) => SuccessionSystem.HeirReason(heroId);

    public CommandResult ChooseHeir(string heroId) => SuccessionSystem.ChooseHeir(heroId);

    // -------------------- the tutorial --------------------

    public static IReadOnlyList<TutorialChapterDef> TutorialChapters => TutorialSystem.Chapters;

    /// <summary>Start it (over).</summary>
    public CommandResult StartTutorial(IEnumerable<string> chapters) => TutorialSystem.StartTutorial(chapters);

    /// <summary>
    /// Forwards to TutorialSystem; unlike StartTutorial it returns nothing.
    /// </summary>
    public void StopTutorial() => TutorialSystem.StopTutorial();

    /// <summary>
    /// Next and Back step through the tutorial in TutorialSystem and return nothing, so callers
    /// read TutorialView afterwards to see where it stands.
    /// </summary>
    public void TutorialNext() => TutorialSystem.TutorialNext();

    public void TutorialBack() => TutorialSystem.TutorialBack();

    /// <summary>"No need — skip this lesson."</summary>
    public void SkipTutorialChapter() => TutorialSystem.SkipTutorialChapter();

    /// <summary>
    /// The minimised flag is set by value, so calling it twice with the same value is a plain
    /// repeat.
    /// </summary>
    public void SetTutorialMinimised(bool minimised) => TutorialSystem.SetTutorialMinimised(minimised);

    /// <summary>
    /// name is passed through as given; TutorialSystem decides what each signal name means.
    /// </summary>
    public void TutorialSignal(string name) => TutorialSystem.TutorialSignal(name);

    /// <summary>
    /// Returns TutorialSystem's bool result unchanged.
    /// </summary>
    public bool UpdateTutorial() => TutorialSystem.UpdateTutorial();

    /// <summary>
    /// The method shares its name with its return type and forwards to TutorialSystem.View; the
    /// result is nullable.
    /// </summary>
    public TutorialView? TutorialView() => TutorialSystem.View();

    /// <summary>
    /// Reads State directly: false when State.Tutorial is null, otherwise its Active flag.
    /// </summary>
    public bool TutorialActive => State.Tutorial?.Active ?? false;

    // -------------------- backroom alleys --------------------

    internal void EnsureAlleys() => UnderworldSystem.EnsureAlleys();

    /// <summary>
    /// Returns a List of AlleyState for the given settlement, straight from UnderworldSystem.
    /// </summary>
    public List<AlleyState> AlleysOf(Settlement s) => UnderworldSystem.AlleysOf(s);

    /// <summary>An alley by id, or <see langword="null"/>.</summary>
    public AlleyState? Alley(string id) => UnderworldSystem.Alley(id);

    /// <summary>Whether the player holds an alley that is still theirs.</summary>
    public bool OwnsAlley(AlleyState a) => UnderworldSystem.OwnsAlley(a);

    /// <summary>
    /// Income is a long, matching the long amounts used for gold elsewhere in this class.
    /// </summary>
    public long AlleyIncome(AlleyState a) => UnderworldSystem.AlleyIncome(a);

    /// <summary>
    /// Internal daily entry point for alleys, forwarded with no arguments.
    /// </summary>
    internal void DailyAlleys() => UnderworldSystem.DailyAlleys();

    /// <summary>
    /// Takes the same alley and hero ids as AssignOverseer, so the reason can be checked before
    /// running the command.
    /// </summary>
    public string AssignOverseerReason(string alleyId, string heroId) =>
        UnderworldSystem.AssignOverseerReason(alleyId, heroId);

    public CommandResult AssignOverseer(string alleyId, string heroId) =>
        UnderworldSystem.AssignOverseer(alleyId, heroId);

    /// <summary>
    /// Takes the same alley id as RecallOverseer below.
    /// </summary>
    public string RecallOverseerReason(string alleyId) => UnderworldSystem.RecallOverseerReason(alleyId);

    public CommandResult RecallOverseer(string alleyId) => UnderworldSystem.RecallOverseer(alleyId);

    // -------------------- underworld missions --------------------

    public List<Hero> DungeonPrisonersHere() => UnderworldSystem.DungeonPrisonersHere();

    /// <summary>
    /// The reason queries for prison breaks and alley fights take the same ids as the matching
    /// Prepare calls below.
    /// </summary>
    public string PrisonBreakReason(string heroId) => UnderworldSystem.PrisonBreakReason(heroId);

    public string AlleyFightReason(string alleyId) => UnderworldSystem.AlleyFightReason(alleyId);

    /// <summary>
    /// Nullable result: the plan may be null, so callers must check it before starting a battle.
    /// </summary>
    public BattlePlan? PreparePrisonBreak(string heroId) => UnderworldSystem.PreparePrisonBreak(heroId);

    public BattlePlan? PrepareAlleyFight(string alleyId) => UnderworldSystem.PrepareAlleyFight(alleyId);

    /// <summary>
    /// Unlike the two Prepare calls above, this returns a non-nullable BattlePlan; inDungeon is
    /// passed through unchanged.
    /// </summary>
    public BattlePlan PrepareExecutionScene(string heroId, bool inDungeon) => UnderworldSystem.PrepareExecutionScene(heroId, inDungeon);

    /// <summary>
    /// mission is a plain string naming which crime mission finished, and r carries its
    /// CrimeMissionResult.
    /// </summary>
    public CommandResult CompleteCrimeMission(string mission, CrimeMissionResult r) =>
        UnderworldSystem.CompleteCrimeMission(mission, r);

    // -------------------- village recovery --------------------

    public void EnsureVillageRecoveryFields() => VillageRecoverySystem.EnsureVillageRecoveryFields();

    /// <summary>
    /// The output and tax factors are doubles computed per settlement by VillageRecoverySystem.
    /// </summary>
    public double VillageOutputFactor(Settlement settlement) =>
        VillageRecoverySystem.VillageOutputFactor(settlement);

    public double VillageTaxFactor(Settlement settlement) => VillageRecoverySystem.VillageTaxFactor(settlement);

    /// <summary>
    /// Whole days of recovery for the settlement, as an int.
    /// </summary>
    public int VillageRecoveryDays(Settlement settlement) =>
        VillageRecoverySystem.VillageRecoveryDays(settlement);

    public string VillageRecruitmentReason(Settlement settlement) =>
        VillageRecoverySystem.VillageRecruitmentReason(settlement);

    /// <summary>
    /// baseUnits is the unscaled amount for goodId; the adjusted amount comes back from
    /// VillageRecoverySystem.
    /// </summary>
    public int VillageProductionAmount(Settlement settlement, string goodId, int baseUnits) =>
        VillageRecoverySystem.VillageProductionAmount(settlement, goodId, baseUnits);

    /// <summary>
    /// Records a raid by the player; ApplyVillageRaidDamage below takes a playerRaid flag of its
    /// own.
    /// </summary>
    public void RecordPlayerVillageRaid(Settlement settlement) =>
        VillageRecoverySystem.RecordPlayerVillageRaid(settlement);

    /// <summary>
    /// playerRaid is passed through unchanged, so the same call serves raids by the player and by
    /// others.
    /// </summary>
    public void ApplyVillageRaidDamage(Settlement settlement, bool playerRaid) =>
        VillageRecoverySystem.ApplyVillageRaidDamage(settlement, playerRaid);

    /// <summary>
    /// Public daily entry point, unlike the internal Daily and Hourly members of other features in
    /// this class.
    /// </summary>
    public void DailyVillageRecovery() => VillageRecoverySystem.DailyVillageRecovery();

    /// <summary>
    /// Takes no arguments, matching AidVillageRecovery below.
    /// </summary>
    public string VillageRecoveryAidReason() => VillageRecoverySystem.VillageRecoveryAidReason();

    public CommandResult AidVillageRecovery() => VillageRecoverySystem.AidVillageRecovery();

    /// <summary>
    /// A plain bool test on one hero, forwarded to WanderersSystem.
    /// </summary>
    public bool IsWanderer(Hero h) => WanderersSystem.IsWanderer(h);

    public IEnumerable<Hero> WanderingHeroes => WanderersSystem.WanderingHeroes;

    public int WandererTarget => WanderersSystem.WandererTarget;

    /// <summary>
    /// Nullable result for a hero id, so callers must handle a hero with no plan.
    /// </summary>
    public WandererPlan? WandererPlan(string heroId) => WanderersSystem.WandererPlan(heroId);

    public void EnsureWandererFields() => WanderersSystem.EnsureWandererFields();

    /// <summary>
    /// Internal hook that hands a new wanderer's Hero to WanderersSystem.
    /// </summary>
    internal void NoteNewWanderer(Hero hero) => WanderersSystem.NoteNewWanderer(hero);

    /// <summary>
    /// The daily and hourly wanderer ticks are internal and take no arguments.
    /// </summary>
    internal void DailyWanderers() => WanderersSystem.DailyWanderers();

    internal void HourlyWanderers() => WanderersSystem.HourlyWanderers();

    // ---------- Wardrobe ----------

    public void EnsureWardrobeFields() => WardrobeSystem.EnsureWardrobeFields();

    /// <summary>
    /// Nullable lookup by id; ClothingPieces below lists the pieces.
    /// </summary>
    public ClothingPieceDef? ClothingPiece(string id) => WardrobeSystem.ClothingPiece(id);

    public IEnumerable<ClothingPieceDef> ClothingPieces => WardrobeSystem.ClothingPieces;

    /// <summary>
    /// Returns the int result of importing the given catalogue.
    /// </summary>
    public int ImportWardrobe(WardrobeCatalogue catalogue) =>
        WardrobeSystem.ImportWardrobe(catalogue);

    /// <summary>
    /// Returns a Dictionary whose values are SortedSet instances, so each set's strings come back
    /// in sorted order.
    /// </summary>
    public Dictionary<string, SortedSet<string>> ClothingCultures() =>
        WardrobeSystem.ClothingCultures();

    /// <summary>
    /// layer defaults to 1, so leaving it out asks about the first layer.
    /// </summary>
    public WornClothingState WornClothing(Hero hero, ClothingSlot slot, int layer = 1) =>
        WardrobeSystem.WornClothing(hero, slot, layer);

    /// <summary>
    /// Forwards to WardrobeSystem.ExtraLayers, whose name differs from this wrapper's.
    /// </summary>
    public List<int> ExtraClothingLayers(Hero hero, ClothingSlot slot) =>
        WardrobeSystem.ExtraLayers(hero, slot);

    /// <summary>
    /// Static, so it can be checked against a UnitDef without a campaign instance.
    /// </summary>
    public static bool SupportsWardrobe(UnitDef unit) => WardrobeSystem.SupportsWardrobe(unit);

    /// <summary>
    /// The wardrobe reason queries return nullable strings, unlike the non-nullable reasons of
    /// other features in this class.
    /// </summary>
    public string? WardrobeHeroReason(string heroId) => WardrobeSystem.WardrobeHeroReason(heroId);

    /// <summary>
    /// onTop defaults to false and is passed through like the matching EquipClothing argument.
    /// </summary>
    public string? ClothingEquipReason(string heroId, string pieceId, bool onTop = false) =>
        WardrobeSystem.ClothingEquipReason(heroId, pieceId, onTop);

    public CommandResult EquipClothing(string heroId, string pieceId, bool onTop = false) =>
        WardrobeSystem.EquipClothing(heroId, pieceId, onTop);

    /// <summary>
    /// The layer number is given explicitly here, with no default as in the color calls below.
    /// </summary>
    public string? ClothingLayerRemoveReason(string heroId, ClothingSlot slot, int layer) =>
        WardrobeSystem.ClothingLayerRemoveReason(heroId, slot, layer);

    public CommandResult RemoveClothingLayer(string heroId, ClothingSlot slot, int layer) =>
        WardrobeSystem.RemoveClothingLayer(heroId, slot, layer);

    /// <summary>
    /// Reset and bare each act on a whole slot rather than on a single layer.
    /// </summary>
    public string? ClothingResetReason(string heroId, ClothingSlot slot) =>
        WardrobeSystem.ClothingResetReason(heroId, slot);

    public CommandResult ResetClothing(string heroId, ClothingSlot slot) =>
        WardrobeSystem.ResetClothing(heroId, slot);

    public string? ClothingBareReason(string heroId, ClothingSlot slot) =>
        WardrobeSystem.ClothingBareReason(heroId, slot);

    public CommandResult SetClothingBare(string heroId, ClothingSlot slot) =>
        WardrobeSystem.SetClothingBare(heroId, slot);

    /// <summary>
    /// colors is an IList of ints handed over unchanged, and layer defaults to 1.
    /// </summary>
    public string? ClothingColorReason(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) =>
        WardrobeSystem.ClothingColorReason(heroId, slot, colors, layer);

    public CommandResult SetClothingColors(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) =>
        WardrobeSystem.SetClothingColors(heroId, slot, colors, layer);

    /// <summary>
    /// Size is a double; HeroSizeReason and SetHeroSize below take the same kind of value.
    /// </summary>
    public double HeroSize(Hero hero) => WardrobeSystem.HeroSize(hero);

    public string? HeroSizeReason(string heroId, double size) => WardrobeSystem.HeroSizeReason(heroId, size);

    public CommandResult SetHeroSize(string heroId, double size) =>
        WardrobeSystem.SetHeroSize(heroId, size);

    /// <summary>
    /// Internal; takes the player's Party and the ids of downed units, and returns a nullable
    /// string.
    /// </summary>
    internal string? LootClothing(Party player, IEnumerable<string> downedUnitIds) =>
        WardrobeSystem.LootClothing(player, downedUnitIds);

    // -------------------- the player's weapon list --------------------

    public WeaponSheet? WeaponSheet(string itemId, Hero? forHero = null)
    {
        // A crafted item owned by the player gets its sheet from the crafted data; anything else
        // is built from its catalogue entry together with the UnitDef lookup.
        OwnedItemInfo? owned = ItemInfo(itemId);
        WeaponSheet? s = owned?.Crafted is not null
            ? WeaponSheets.For(owned.Crafted)
            : WeaponSheets.For(EquipmentCatalog.Find(itemId), UnitDef);
        // The plain sheet is returned as is when there is no sheet, no hero to compare for, or no
        // weapon Class on the sheet.
        if (s is null || forHero is null || s.Class is null) return s;
        // An item with no equipment slot cannot be tried on, so the sheet is returned without a
        // note.
        EquipmentSlot? q = EquipmentSlotOf(itemId);
        if (q is null) return s;
        // Baseline stats come from passing no override loadout, and the second call below passes
        // the trial loadout.
        var before = HeroEquipmentStats(forHero, null);
        // The item is set on the result of Copy(), or on a new state when the hero has no loadout,
        // rather than on forHero.Loadout itself.
        HeroEquipmentState copy = forHero.Loadout?.Copy() ?? new();
        copy.SetItem(q.Value, itemId);
        var after = HeroEquipmentStats(forHero, copy);
        // A mismatch note is added when the item has a weapon role that differs from the hero's
        // unit role; if UnitDef finds no unit, that role is null and the comparison also counts as
        // a mismatch.
        string fit = WeaponRole(itemId) is { } r && r != UnitDef(forHero.UnitId)?.Role
            ? " (it doesn't suit them: " + r.ToString().ToLowerInvariant() + " weapon)" : "";
        // The format "0.##" prints up to two decimals, and "+0.##;-0.##;0" gives each difference a
        // sign and prints 0 when unchanged. Example: attack 10 before and 12.5 after gives "attack
        // 12.5 (+2.5)", while equal defence gives "(0)".
        s.Notes.Add("For " + forHero.Name + fit + ": attack " + after.Attack.ToString("0.##")
                    + " (" + (after.Attack - before.Attack).ToString("+0.##;-0.##;0")
                    + "), defence " + after.Defense.ToString("0.##")
                    + " (" + (after.Defense - before.Defense).ToString("+0.##;-0.##;0")
                    + "), ranged " + after.Ranged.ToString("0.##")
                    + " (" + (after.Ranged - before.Ranged).ToString("+0.##;-0.##;0") + ") in simulated battles.");
        // The hero note is added to s.Notes, so it comes back with the sheet.
        return s;
    }

    // -------------------- tournaments --------------------

    public void EnsureTournamentFields() => TournamentsSystem.EnsureTournamentFields();

    /// <summary>
    /// Tournaments that are running, listed next to HeardTournaments below.
    /// </summary>
    public IEnumerable<TournamentState> ActiveTournaments => TournamentsSystem.ActiveTournaments;

    /// <summary>
    /// Nullable lookup by town id.
    /// </summary>
    public TournamentState? TournamentAt(string townId) => TournamentsSystem.TournamentAt(townId);

    public IEnumerable<TournamentState> HeardTournaments => TournamentsSystem.HeardTournaments;

    /// <summary>
    /// Internal; takes a tournament id.
    /// </summary>
    internal void HearOfTournament(string id) => TournamentsSystem.HearOfTournament(id);

    /// <summary>
    /// Pairs each Hero with an int count, as a List of KeyValuePair.
    /// </summary>
    public List<KeyValuePair<Hero, int>> TournamentLeaderboard() => TournamentsSystem.TournamentLeaderboard();

    public int TournamentWins(string heroId) => TournamentsSystem.TournamentWins(heroId);

    public TournamentState? PlayerTournament => TournamentsSystem.PlayerTournament;

    public string TournamentBusyReason() => TournamentsSystem.TournamentBusyReason();

    public void EnsureTournaments() => TournamentsSystem.EnsureTournaments();

    /// <summary>
    /// Nullable result: a tournament may not be announced at the given town.
    /// </summary>
    public TournamentState? AnnounceTournamentAt(string townId) => TournamentsSystem.AnnounceTournamentAt(townId);

    internal void DailyTournaments() => TournamentsSystem.DailyTournaments();

    /// <summary>
    /// Internal; draws the prize from the caller's RandomStream.
    /// </summary>
    internal TournamentPrizeState WeaponPrize(RandomStream rng) => TournamentsSystem.WeaponPrize(rng);

    /// <summary>
    /// Nullable lookup of a fighter by int id within the given run.
    /// </summary>
    public TournamentFighterState? TournamentFighter(TournamentRunState run, int id) =>
        TournamentsSystem.TournamentFighter(run, id);

    public IEnumerable<TournamentMatchState> RoundMatches(TournamentRunState run) =>
        TournamentsSystem.RoundMatches(run);

    public TournamentMatchState? PlayerMatch(TournamentRunState run) => TournamentsSystem.PlayerMatch(run);

    /// <summary>
    /// Returns an unnamed pair of ints; their meaning is set by TournamentsSystem.
    /// </summary>
    public (int, int) TournamentEntrantPreview(string townId) =>
        TournamentsSystem.TournamentEntrantPreview(townId);

    public string TournamentJoinReason(string townId) => TournamentsSystem.TournamentJoinReason(townId);

    public CommandResult JoinTournament(string townId) => TournamentsSystem.JoinTournament(townId);

    /// <summary>
    /// Bets use long amounts, like the gold values elsewhere in this class.
    /// </summary>
    public string TournamentBetReason(long amount) => TournamentsSystem.TournamentBetReason(amount);

    public CommandResult PlaceTournamentBet(long amount) => TournamentsSystem.PlaceTournamentBet(amount);

    /// <summary>
    /// Nullable: there may be no next match to watch.
    /// </summary>
    public TournamentMatchState? NextSpectatorMatch(TournamentRunState run) =>
        TournamentsSystem.NextSpectatorMatch(run);

    public string TournamentWatchReason() => TournamentsSystem.TournamentWatchReason();

    public CommandResult SkipSpectatorMatch() => TournamentsSystem.SkipSpectatorMatch();

    /// <summary>
    /// attemptId and the teamAWon flag go through as given to close out a watched match.
    /// </summary>
    public CommandResult CompleteSpectatorMatch(string attemptId, bool teamAWon) =>
        TournamentsSystem.CompleteSpectatorMatch(attemptId, teamAWon);

    public string TournamentFightReason() => TournamentsSystem.TournamentFightReason();

    /// <summary>
    /// Nullable plan; the string from BeginTournamentMatch, AbortTournamentMatch with a reason, and
    /// CompleteTournamentMatch with an attempt id then act on the match.
    /// </summary>
    public BattlePlan? PrepareTournamentMatch() => TournamentsSystem.PrepareTournamentMatch();

    public string BeginTournamentMatch(BattlePlan plan) => TournamentsSystem.BeginTournamentMatch(plan);

    public void AbortTournamentMatch(string reason) => TournamentsSystem.AbortTournamentMatch(reason);

    /// <summary>
    /// Both outcome flags are passed through unchanged with attemptId.
    /// </summary>
    public CommandResult CompleteTournamentMatch(string attemptId, bool playerTeamWon, bool playerKnockedOut) =>
        TournamentsSystem.CompleteTournamentMatch(attemptId, playerTeamWon, playerKnockedOut);

    public string TournamentWithdrawReason() => TournamentsSystem.TournamentWithdrawReason();

    public CommandResult WithdrawFromTournament() => TournamentsSystem.WithdrawFromTournament();

    /// <summary>
    /// Forwards to TournamentsSystem with no arguments and returns nothing.
    /// </summary>
    public void MarkTournamentResultSeen() => TournamentsSystem.MarkTournamentResultSeen();

    // -------------------- town visits --------------------

    public string TownVisitReason() => TownVisitSystem.TownVisitReason();

    /// <summary>
    /// Nullable plan, with TownVisitReason above giving the reason text.
    /// </summary>
    public BattlePlan? PrepareTownVisit() => TownVisitSystem.PrepareTownVisit();

    /// <summary>
    /// staying is the list of heroes passed in; the result is a nullable Hero from TownVisitSystem.
    /// </summary>
    public Hero? KeepHolderHere(Settlement s, IList<Hero> staying) => TownVisitSystem.KeepHolderHere(s, staying);

    /// <summary>
    /// Static check on a UnitDef alone, needing no campaign instance.
    /// </summary>
    internal static bool WalksTheStreets(UnitDef u) => TownVisitSystem.WalksTheStreets(u);

    /// <summary>
    /// fallback is handed to TownVisitSystem together with the settlement, and the result is
    /// non-nullable.
    /// </summary>
    internal UnitDef TownVisitLocal(Settlement s, UnitDef fallback) => TownVisitSystem.TownVisitLocal(s, fallback);
}
