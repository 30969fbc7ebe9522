using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using System; using System.Collections.Generic; using System.Linq;
namespace TabsBannerlord.Core.Campaign
{
  /// <summary>Hero clothing, sizes and clothing loot: the wardrobe.</summary>
internal sealed class WardrobeSystem
{
  private readonly TabsBannerlord.Core.Campaign.Campaign C;
  internal WardrobeSystem(TabsBannerlord.Core.Campaign.Campaign host) {
    C = host;
  }
  private CampaignState State { get { return C.State; } }
  /// <summary>
  /// This fills in missing containers on older or partial state. State is touched only when
  /// something was actually created. Heroes without a loadout are left as they are.
  /// </summary>
  public void EnsureWardrobeFields() {
    bool c = false;
    if (State.Wardrobe == null) {
      State.Wardrobe = new TabsBannerlord.Core.State.WardrobeState();
      c = true;
    }
    if (State.Wardrobe.Pieces == null) {
      State.Wardrobe.Pieces = new SortedDictionary<string, ClothingPieceDef>(StringComparer.Ordinal);
      c = true;
    }
    if (State.Wardrobe.UnitPieces == null) {
      State.Wardrobe.UnitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
      c = true;
    }
    // This covers only heroes that already have a loadout. Wear creates the loadout when one is
    // needed.
    foreach (Hero hero in State.Heroes) {
      if (hero.Loadout != null && hero.Loadout.Clothing == null) {
        hero.Loadout.Clothing = new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
        c = true;
      }
    }
    if (c) {
      State.Touch();
    }
  }
  /// <summary>One catalogue piece by id, null when unknown.</summary>
  public ClothingPieceDef ClothingPiece(string id) {
    ClothingPieceDef piece;
    // This returns null for a null id, for a missing wardrobe, or for an unknown id, so callers
    // can chain it after WornClothing(...)?.PieceId.
    return id == null || State.Wardrobe?.Pieces == null || !State.Wardrobe.Pieces.TryGetValue(id, out piece)
      ? null : piece;
  }
  /// <summary>All clothing pieces the campaign knows.</summary>
  public IEnumerable<ClothingPieceDef> ClothingPieces {
    get { var pieces = State.Wardrobe?.Pieces?.Values; return pieces ?? Enumerable.Empty<ClothingPieceDef>(); }
  }
  /// <summary>Stocks catalogue clothing into the campaign state. Returns the count imported.</summary>
  public int ImportWardrobe(WardrobeCatalogue catalogue) {
    if (catalogue?.Pieces == null) return 0;
    EnsureWardrobeFields();
    var wardrobe = State.Wardrobe;
    var unitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    // Ids from this catalogue are collected before any piece is added. Unit lists can then name
    // pieces that only become known further down in this same import.
    var known = new HashSet<string>(catalogue.Pieces.Where(p => p != null && Content.Wardrobe.IsPieceId(p.Id)).Select(p => p.Id),
      StringComparer.Ordinal);
    foreach (var entry in catalogue.UnitPieces ?? new SortedDictionary<string, List<string>>(StringComparer.Ordinal)) {
      var unit = C.UnitDef(entry.Key);
      if (unit == null || entry.Value == null) continue;
      // Ids are deduplicated and sorted so that the SequenceEqual below compares like with like.
      // Otherwise a reordered list would count as a change.
      var ids = entry.Value.Where(id => known.Contains(id) || wardrobe.Pieces.ContainsKey(id))
        .Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
      // The key is the resolved unit's own Id, which need not be the catalogue's key. Units that
      // end up with no known pieces are left out.
      if (ids.Count > 0) unitPieces[unit.Id] = ids;
    }
    // Pieces in id order, tier from the catalogue cost
    var added = new List<string>();
    foreach (var piece in catalogue.Pieces.OrderBy(p => p?.Id ?? "", StringComparer.Ordinal)) {
      if (piece == null || !Content.Wardrobe.IsPieceId(piece.Id)
        || !Enum.IsDefined(typeof(ClothingSlot), piece.Slot) || wardrobe.Pieces.ContainsKey(piece.Id)) continue;
      int tier = Content.Wardrobe.TierForCost(piece.WearerCost);
      wardrobe.Pieces[piece.Id] = new ClothingPieceDef {
        Id = piece.Id,
        Name = string.IsNullOrWhiteSpace(piece.Name)
          ? Content.Wardrobe.FallbackName(piece.Slot, Content.Wardrobe.NativeId(piece.Id)) : piece.Name.Trim(),
        Slot = piece.Slot,
        Tier = tier,
        ColorChannels = Math.Max(0, Math.Min(12, piece.ColorChannels)),
      };
      added.Add(piece.Id);
    }
    bool changed = added.Count > 0;
    foreach (var entry in unitPieces) {
      List<string> current;
      // A unit's mapping is replaced only when its list differs. Units missing from this catalogue
      // keep what they had.
      if (!wardrobe.UnitPieces.TryGetValue(entry.Key, out current)
        || !current.SequenceEqual(entry.Value)) { wardrobe.UnitPieces[entry.Key] = entry.Value; changed = true; }
    }
    // Stocking runs even when nothing was added, so towns that are still unstocked get their first
    // clothing on any import.
    changed |= StockClothing(added);
    if (changed) {
      if (added.Count > 0) State.AddLog(LogCategory.Economy, added.Count + " TABS clothing pieces are now sold by town outfitters.");
      State.Touch();
    }
    return added.Count;
  }
  /// <summary>Stocks clothing in town outfitters: a shuffled sample of pieces is spread one
  /// each over the towns, and every town stocked for the first time also gets up to three
  /// pieces per slot that are native to its culture.</summary>
  internal bool StockClothing(List<string> addedPieces) {
    // Only towns whose market has equipment set up take clothing. Ordering by id keeps the town
    // sequence stable, so the same random stream gives the same stocking on every run.
    var towns = State.Settlements
      .Where(s => s.Type == SettlementType.Town && s.Market != null && s.Market.EquipmentInitialized
        && s.Market.EquipmentStock != null)
      .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
    var catalogue = State.Wardrobe.Pieces.Keys.ToList();
    if (towns.Count == 0 || catalogue.Count == 0) return false;
    var rng = State.Random.Get("wardrobe");
    var unstocked = towns.Where(t => !t.Market.ClothingInitialized).ToList();
    // When no town is stocked yet, the sample is drawn from the whole catalogue.
    var sample = unstocked.Count == towns.Count ? catalogue.ToList() : addedPieces.ToList();
    bool changed = false;
    var cultures = ClothingCultures();
    Shuffle(sample, rng);
    // Pieces are dealt round-robin, so a town can get several. With 5 pieces and 2 towns, towns 0
    // and 1 get 3 and 2 pieces.
    for (int i = 0; i < sample.Count; i++) changed |= AddClothingStock(towns[i % towns.Count], sample[i], 1);
    foreach (var town in unstocked) {
      foreach (var slot in Content.Wardrobe.Slots) {
        // The catalogue comes from a sorted dictionary, and this explicit ordinal sort puts the
        // ids in a fixed order before shuffling. That way the picks depend only on the "wardrobe"
        // stream.
        var offered = catalogue
          .Where(id => State.Wardrobe.Pieces[id].Slot == slot && cultures.TryGetValue(id, out var cs) && cs.Contains(town.CultureId))
          .OrderBy(id => id, StringComparer.Ordinal).ToList();
        Shuffle(offered, rng);
        // Each native pick gets a count of 1 plus one draw from rng.Range(0, 2). AddClothingStock
        // still caps the total at 100.
        foreach (var id in offered.Take(3)) changed |= AddClothingStock(town, id, 1 + rng.Range(0, 2));
      }
      // The town is marked stocked and counted as a change even when its culture offers nothing.
      // Later imports then only feed it through the shared sample.
      town.Market.ClothingInitialized = true;
      changed = true;
    }
    return changed;
  }
  /// <summary>The cultures each clothing piece is native to, from the units that wear it.</summary>
  public Dictionary<string, SortedSet<string>> ClothingCultures() {
    var owners = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
    foreach (var entry in State.Wardrobe?.UnitPieces ?? new SortedDictionary<string, List<string>>(StringComparer.Ordinal)) {
      var culture = C.UnitDef(entry.Key)?.Culture;
      if (string.IsNullOrEmpty(culture) || entry.Value == null) continue;
      foreach (var id in entry.Value) {
        SortedSet<string> set;
        if (!owners.TryGetValue(id, out set)) owners[id] = set = new SortedSet<string>(StringComparer.Ordinal);
        set.Add(culture);
      }
    }
    return owners;
  }
  /// <summary>
  /// The list is shuffled in place, walking from the end and swapping each slot with a draw from
  /// rng.Range(0, i + 1). The outcome depends on the order the items come in.
  /// </summary>
  internal static void Shuffle(List<string> items, RandomStream rng) {
    for (int i = items.Count - 1; i > 0; i--) {
      int r = rng.Range(0, i + 1);
      string t = items[i]; items[i] = items[r]; items[r] = t;
    }
  }
  internal bool AddClothingStock(Settlement town, string id, int count) {
    int current = C.EquipmentStock(town, id);
    // Stock is capped at 100 per piece. With 99 and count 2 it becomes 100. With 100 already,
    // nothing changes and false is returned.
    var updated = Math.Min(100, current + count);
    if (updated == current) return false;
    town.Market.EquipmentStock[id] = updated;
    return true;
  }
  /// <summary>What a hero wears on one layer of a slot, null when nothing is recorded.</summary>
  public WornClothingState WornClothing(Hero hero, ClothingSlot slot, int layer = 1) {
    WornClothingState worn;
    return hero?.Loadout?.Clothing != null && hero.Loadout.Clothing.TryGetValue(Content.Wardrobe.LayerKey(slot, layer), out worn)
      ? worn : null;
  }
  /// <summary>The layers above the base worn on a slot, in wear order.</summary>
  public List<int> ExtraLayers(Hero hero, ClothingSlot slot) {
    // Layer 1 is the base, and layers 2 and 3 are the only ones that can be worn on top.
    return Enumerable.Range(2, 2)
      .Where(layer => WornClothing(hero, slot, layer) != null).ToList();
  }
  private bool WearsPiece(Hero hero, ClothingSlot slot, string pieceId) {
    return Enumerable.Range(1, 3)
      .Any(layer => WornClothing(hero, slot, layer)?.PieceId == pieceId);
  }
  /// <summary>Units that can change clothes: on foot, single-slot, backed by a TABS unit,
  /// and infantry, ranged or support.</summary>
  public static bool SupportsWardrobe(UnitDef unit) {
    // Mounted units, units that take more than one slot, and units without a TABS unit id cannot
    // change clothes.
    return unit != null && !unit.Mounted && unit.Slots == 1
      && !string.IsNullOrEmpty(unit.TabsUnitId)
      && (unit.Role == TroopRole.Infantry || unit.Role == TroopRole.Ranged || unit.Role == TroopRole.Support);
  }
  /// <summary>Why wardrobe changes cannot happen for a hero, empty when they can.</summary>
  public string WardrobeHeroReason(string heroId) {
    string wealth = C.EquipmentCommandReason();
    if (wealth.Length > 0) return wealth;
    var hero = State.Heroes.Get(heroId ?? "");
    // Only the player hero or a companion the player owns, in the player clan, may be dressed.
    if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero))) return "Pick yourself or a companion.";
    if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party to change clothes.";
    if (!SupportsWardrobe(C.UnitDef(hero.UnitId))) return "This archetype can't change clothes.";
    var errors = new List<string>();
    // A loadout that already fails equipment validation blocks every wardrobe change, and its
    // first error is reported.
    EquipmentValidation.CheckLoadout(State, hero.Loadout, "This hero", errors);
    return errors.FirstOrDefault() ?? "";
  }
  /// <summary>Why <paramref name="onTop"/> can't be worn, empty when it can: the piece must be
  /// owned and not already worn, and on top there must be a free layer; otherwise what comes
  /// off must fit the party's bag.</summary>
  public string ClothingEquipReason(string heroId, string pieceId, bool onTop = false) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    var piece = ClothingPiece(pieceId);
    if (piece == null) return "Unknown clothing piece.";
    var party = State.PlayerParty;
    if (C.EquipmentCount(party, piece.Id) < 1) return "You don't own that piece.";
    var hero = State.Heroes.Require(heroId);
    if (WearsPiece(hero, piece.Slot, piece.Id)) return "This piece is already worn.";
    // Wearing on top takes a piece out of the bag and returns nothing, so no bag check is needed.
    // Only layers 2 and 3 exist, so the limit is two.
    if (onTop) {
      if (ExtraLayers(hero, piece.Slot).Count >= 2) return "Two pieces are already worn on top here: take one off first.";
      return "";
    }
    var worn = WornClothing(hero, piece.Slot);
    var taken = ClothingPiece(worn?.PieceId);
    // The piece that comes off has to fit under the 100-per-piece count cap as well as the weight
    // cap.
    if (taken != null && C.EquipmentCount(party, taken.Id) >= 100) return "Your bag cannot hold another " + taken.Name + ".";
    // weightOut is the extra weight the bag takes on. Swapping a worn piece of weight 3 for one of
    // weight 1 puts 2 more into cargo. A lighter swap needs no room.
    double weightOut = (taken?.Weight ?? 0d) - piece.Weight;
    // The 1e-9 slack lets a bag that is filled exactly to capacity pass despite floating-point
    // rounding.
    if (weightOut > 0 && C.CargoWeight(party) + weightOut > C.CargoCapacity(party) + 1e-9)
      return "No room for what you're taking off.";
    return "";
  }
  /// <summary>Equips one owned piece, returning whatever the hero wore to the party's bag.
  /// With <paramref name="onTop"/> the piece goes over the hero's outfit instead of replacing
  /// it.</summary>
  public CommandResult EquipClothing(string heroId, string pieceId, bool onTop = false) {
    string reason = ClothingEquipReason(heroId, pieceId, onTop);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var hero = State.Heroes.Require(heroId);
    var piece = ClothingPiece(pieceId);
    var bag = State.PlayerParty.Equipment;
    if (onTop) {
      // the first free layer above the base
      int layer = Enumerable.Range(2, 2).First(l => WornClothing(hero, piece.Slot, l) == null);
      Campaign.SetEquipmentCount(bag, piece.Id, C.EquipmentCount(State.PlayerParty, piece.Id) - 1);
      Wear(hero)[Content.Wardrobe.LayerKey(piece.Slot, layer)] = new WornClothingState { PieceId = piece.Id };
      string onTopLog = hero.Name + " put on " + piece.Name + " as well.";
      State.AddLog(LogCategory.Info, onTopLog, hero.Id);
      State.Touch();
      return CommandResult.Success(onTopLog);
    }
    var oldPiece = ClothingPiece(WornClothing(hero, piece.Slot)?.PieceId);
    // WearsPiece has ruled out that the new piece is the one being replaced. Taking one out and
    // putting the old one back therefore never touches the same id.
    Campaign.SetEquipmentCount(bag, piece.Id, C.EquipmentCount(State.PlayerParty, piece.Id) - 1);
    if (oldPiece != null) Campaign.SetEquipmentCount(bag, oldPiece.Id, C.EquipmentCount(State.PlayerParty, oldPiece.Id) + 1);
    // Writing to the base key replaces whatever was there, including a bare marker. Layers worn on
    // top stay in place.
    Wear(hero)[Content.Wardrobe.SlotKey(piece.Slot)] = new WornClothingState { PieceId = piece.Id };
    string log = hero.Name + " put on " + piece.Name + ".";
    State.AddLog(LogCategory.Info, log, hero.Id);
    State.Touch();
    return CommandResult.Success(log);
  }
  internal SortedDictionary<string, WornClothingState> Wear(Hero hero) {
    if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
    if (hero.Loadout.Clothing == null) hero.Loadout.Clothing = new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
    return hero.Loadout.Clothing;
  }
  internal string ReturnPieceReason(Hero hero, ClothingSlot slot, int layer = 1) {
    var current = ClothingPiece(WornClothing(hero, slot, layer)?.PieceId);
    // Nothing to return means there is no bag check at all. This is the case for a bare slot or an
    // unknown piece.
    if (current == null) return "";
    var party = State.PlayerParty;
    if (C.EquipmentCount(party, current.Id) >= 100) return "Your bag cannot hold another " + current.Name + ".";
    if (C.CargoWeight(party) + current.Weight > C.CargoCapacity(party) + 1e-9)
      return "Your party needs room for " + current.Name + ".";
    return "";
  }
  internal void ReturnPiece(Hero hero, ClothingSlot slot, int layer = 1) {
    var current = ClothingPiece(WornClothing(hero, slot, layer)?.PieceId);
    if (current != null) Campaign.SetEquipmentCount(State.PlayerParty.Equipment, current.Id, C.EquipmentCount(State.PlayerParty, current.Id) + 1);
  }
  /// <summary>Why an archetype's outfit can't be put back, empty when it can: the slot must be
  /// dressed from the wardrobe and the piece must still fit the party's bag.</summary>
  public string ClothingResetReason(string heroId, ClothingSlot slot) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    if (!Enum.IsDefined(typeof(ClothingSlot), slot)) return "Unknown clothing slot.";
    var hero = State.Heroes.Require(heroId);
    // A bare slot still has a record, so it can be reset. Nothing goes back to the bag, and the
    // second log wording is used.
    if (WornClothing(hero, slot) == null) return "This slot already shows the archetype's own clothes.";
    return ReturnPieceReason(hero, slot);
  }
  /// <summary>Puts the slot back to the archetype's own clothes, with the piece going back
  /// to the party's bag.</summary>
  public CommandResult ResetClothing(string heroId, ClothingSlot slot) {
    string reason = ClothingResetReason(heroId, slot);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var hero = State.Heroes.Require(heroId);
    // The piece is read before ReturnPiece and the removal, so the log can still name it.
    var piece = ClothingPiece(WornClothing(hero, slot).PieceId);
    ReturnPiece(hero, slot);
    hero.Loadout.Clothing.Remove(Content.Wardrobe.SlotKey(slot));
    string log = piece != null ? hero.Name + " returned " + piece.Name + " to the party's bag."
      : hero.Name + "'s " + Content.Wardrobe.SlotName(slot).ToLowerInvariant() + " shows the archetype's own clothing again.";
    State.AddLog(LogCategory.Info, log, hero.Id);
    State.Touch();
    return CommandResult.Success(log);
  }
  /// <summary>Why a worn layer can't be taken off, empty when it can: the slot and layer must
  /// index a layer that is actually worn, and the piece must still fit the party's bag.</summary>
  public string ClothingLayerRemoveReason(string heroId, ClothingSlot slot, int layer) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    // Only layers 2 and 3 come off here. The base slot goes through ResetClothing or
    // SetClothingBare.
    if (!Enum.IsDefined(typeof(ClothingSlot), slot) || layer < 2 || layer > 3) return "Unknown clothing layer.";
    var hero = State.Heroes.Require(heroId);
    if (WornClothing(hero, slot, layer) == null) return "Nothing is worn there.";
    return ReturnPieceReason(hero, slot, layer);
  }
  /// <summary>Takes one worn layer off, returning the piece to the bag. Base layers have
  /// their own actions: this is for pieces worn on top.</summary>
  public CommandResult RemoveClothingLayer(string heroId, ClothingSlot slot, int layer) {
    string reason = ClothingLayerRemoveReason(heroId, slot, layer);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var hero = State.Heroes.Require(heroId);
    var piece = ClothingPiece(WornClothing(hero, slot, layer).PieceId);
    ReturnPiece(hero, slot, layer);
    hero.Loadout.Clothing.Remove(Content.Wardrobe.LayerKey(slot, layer));
    string log = hero.Name + " took off " + (piece?.Name ?? "the piece") + ". It's back in the party's bag.";
    State.AddLog(LogCategory.Info, log, hero.Id);
    State.Touch();
    return CommandResult.Success(log);
  }
  /// <summary>Why a slot can't be gone bare, empty when it can: the slot must be known and
  /// not already bare, and a worn piece must still fit the party's bag.</summary>
  public string ClothingBareReason(string heroId, ClothingSlot slot) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    if (!Enum.IsDefined(typeof(ClothingSlot), slot)) return "Unknown clothing slot.";
    var hero = State.Heroes.Require(heroId);
    if (WornClothing(hero, slot)?.Bare ?? false) return "This slot is already bare.";
    return ReturnPieceReason(hero, slot);
  }
  /// <summary>Puts the slot's wardrobe piece back in the party's bag and lets the hero go
  /// bare.</summary>
  public CommandResult SetClothingBare(string heroId, ClothingSlot slot) {
    string reason = ClothingBareReason(heroId, slot);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var hero = State.Heroes.Require(heroId);
    // The worn piece has to go back to the bag before the record is overwritten with the bare
    // marker, or it would be lost. Layers worn on top are not touched.
    ReturnPiece(hero, slot);
    Wear(hero)[Content.Wardrobe.SlotKey(slot)] = new WornClothingState { Bare = true };
    string log = hero.Name + " now wears nothing on the " + Content.Wardrobe.SlotName(slot).ToLowerInvariant() + ".";
    State.AddLog(LogCategory.Info, log, hero.Id);
    State.Touch();
    return CommandResult.Success(log);
  }
  /// <summary>Why a recolour can't happen, empty when it can: the hero must be on the
  /// wardrobe row, the slot must show an owned piece and the channel count can't grow past
  /// the piece's own.</summary>
  public string ClothingColorReason(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    var worn = WornClothing(State.Heroes.Require(heroId), slot, layer);
    var piece = ClothingPiece(worn?.PieceId);
    if (piece == null) return "You can only recolour your own pieces.";
    if (colors == null) return "Choose the piece's colours.";
    // The number of colours may not exceed the piece's channels or 12. Fewer is allowed.
    if (colors.Count > Math.Max(piece.ColorChannels, 0) || colors.Count > 12)
      return piece.Name + " has only " + piece.ColorChannels + " colour" + (piece.ColorChannels == 1 ? "" : "s") + ".";
    // Each colour must be between -1 and 255.
    if (colors.Any(c => c < -1 || c > 255)) return "Pick a colour.";
    // The comparison is made after normalising, so two lists that normalise to the same colours
    // count as no change.
    if (Content.Wardrobe.NormalizeColors(worn.Colors).SequenceEqual(Content.Wardrobe.NormalizeColors(colors)))
      return "Those colours are already on.";
    return "";
  }
  /// <summary>Sets a worn piece's colours. Empty puts the piece back in its own colours.</summary>
  public CommandResult SetClothingColors(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) {
    string reason = ClothingColorReason(heroId, slot, colors, layer);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var worn = WornClothing(State.Heroes.Require(heroId), slot, layer);
    // Colours are stored normalised. An empty result means the piece is back in its own colours.
    worn.Colors = Content.Wardrobe.NormalizeColors(colors);
    State.Touch();
    return CommandResult.Success(ClothingPiece(worn.PieceId).Name
      + (worn.Colors.Count == 0 ? " has its own colours again." : " recoloured."));
  }
  /// <summary>The hero's size, 1 when unset or invalid.</summary>
  public double HeroSize(Hero hero) {
    // A size that is missing or outside the valid band reads as 1.
    return hero?.Loadout == null || !Content.Wardrobe.ValidSize(hero.Loadout.Size) ? 1d : hero.Loadout.Size;
  }
  /// <summary>Why a hero can't be resized, empty when she can: wardrobe rules apply and the
  /// new size must be inside the band and different enough to mean something.</summary>
  public string HeroSizeReason(string heroId, double size) {
    string heroReason = WardrobeHeroReason(heroId);
    if (heroReason.Length > 0) return heroReason;
    // This message shows the band as 80% to 125%.
    if (!Content.Wardrobe.ValidSize(size)) return "Choose a size between " + Math.Round(80d) + "% and " + Math.Round(125d) + "%.";
    // The comparison is made on the rounded size. A request that rounds to the current size is
    // refused.
    if (Math.Abs(Content.Wardrobe.RoundSize(size) - HeroSize(State.Heroes.Require(heroId))) < 1e-9)
      return "Already that size.";
    return "";
  }
  /// <summary>Resizes a hero. Gear fits any size: only the mesh follows.</summary>
  public CommandResult SetHeroSize(string heroId, double size) {
    string reason = HeroSizeReason(heroId, size);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    var hero = State.Heroes.Require(heroId);
    if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
    hero.Loadout.Size = Content.Wardrobe.RoundSize(size);
    string log = hero.Name + "'s size is now " + Math.Round(hero.Loadout.Size * 100d) + "%.";
    State.Touch();
    return CommandResult.Success(log);
  }
  /// <summary>Downed units may drop a piece of their clothing into the player's bag. At most
  /// eight pieces per battle are won or left behind; the bag's count and weight caps apply.</summary>
  internal string LootClothing(Party player, IEnumerable<string> downedUnitIds) {
    // Only the player party loots clothing, and only once some unit has pieces mapped.
    if (player == null || player.Id != State.PlayerPartyId || State.Wardrobe?.UnitPieces == null
      || State.Wardrobe.UnitPieces.Count == 0) return "";
    // The bag is created here because the cap checks and the increment below both write into it.
    if (player.Equipment == null) player.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
    var rng = State.Random.Get("loot");
    var won = new List<string>(); int blocked = 0;
    foreach (string unitId in downedUnitIds) {
      // Won and blocked pieces share the cap of eight per battle. Units without pieces, and failed
      // rolls, don't count towards it.
      if (won.Count + blocked >= 8) break;
      List<string> pieces;
      if (!State.Wardrobe.UnitPieces.TryGetValue(unitId ?? "", out pieces) || pieces == null || pieces.Count == 0
        || rng.NextDouble() >= 0.06) continue;
      var piece = ClothingPiece(pieces[rng.Range(0, pieces.Count)]);
      if (piece == null) continue;
      // A piece that would break the 100-count cap or the cargo weight cap is counted as left
      // behind rather than dropped quietly.
      if (C.EquipmentCount(player, piece.Id) >= 100 || C.CargoWeight(player) + piece.Weight > C.CargoCapacity(player) + 1e-9) {
        blocked++; continue;
      }
      player.Equipment[piece.Id] = C.EquipmentCount(player, piece.Id) + 1;
      won.Add(piece.Name);
    }
    // The log line is written only when something was won or left behind.
    if (won.Count + blocked == 0) return "";
    string text = won.Count > 0 ? "Clothing looted: " + string.Join(", ", won) + "." : "";
    if (blocked > 0) text += (text.Length > 0 ? " " : "") + blocked + " more piece" + (blocked == 1 ? " was" : "s were") + " left behind: the bag is full.";
    State.AddLog(LogCategory.Economy, text, player.Id);
    return text;
  }
}
}
