/*
 * Plain state records for a campaign save: parties, diplomatic stances, sightings, ledger and log
 * lines, hero gear, families, garrisons, companion bonds, hideouts, horses, markets, military
 * parties and notables, plus a static resolver for owned-item ids. Most types are fields with
 * defaults and no behaviour, and many day or minute fields start at -1 where nothing has happened
 * yet. String-keyed maps use ordinal comparers, so key order depends only on character codes and
 * not on culture. OwnedItems.Resolve turns an id into an OwnedItemInfo by checking, in order, the
 * equipment catalog, the wardrobe pieces held in the state, the state's crafted weapons and the
 * smithing materials; Weight sums a bag by calling Resolve for each key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    /// <summary>A player army or an AI party — same shape, different controller.</summary>
    public sealed class Party : IEntity
    {
        public string Id { get; set; } = "";
        public string Name = "";
        public PartyKind Kind = PartyKind.Lord;
        public string ClanId = "";
        public string LeaderHeroId = "";
        public string HomeSettlementId = "";
        /// <summary>
        /// Maps each role to a string id, with at most one entry per role because the key is the
        /// role itself.
        /// </summary>
        public Dictionary<PartyRole, string> RoleAssignments =
            new Dictionary<PartyRole, string>();
        public PartyState State;
        public Vec2 Position;
        public MovementOrder Order = new MovementOrder();
        public string CurrentSettlementId = "";
        public string DestinationSettlementId = "";
        /// <summary>
        /// Holds the raid this party is carrying out and is left null when there is none.
        /// </summary>
        public RaidState ActiveRaid;

        public TroopRoster Troops = new TroopRoster();
        public TroopRoster Prisoners = new TroopRoster();
        /// <summary>
        /// Cargo and Equipment map item ids to counts in ordinal key order, so walking them gives
        /// the same sequence on every machine.
        /// </summary>
        public SortedDictionary<string, int> Cargo = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public double Food = 0.0;
        public long Gold = 0;
        public int StarvingDays;
        public int UnpaidDays = 0;
        /// <summary>
        /// A new party starts at 50 morale.
        /// </summary>
        public double Morale = 50.0;
        public string EncounterId = "";
        /// <summary>
        /// Stored as a campaign minute, like the other *Minute fields on this type.
        /// </summary>
        public long DisengagedUntilMinute;

        public bool AiFrozen = false;

        /// <summary>Don't plan again before this minute.</summary>
        public long NextThinkMinute = 0;

        /// <summary>
        /// Every party gets its own AiDecision object, so decisions are never shared between
        /// parties.
        /// </summary>
        public AiDecision Ai = new AiDecision();
        public string MerchantTownId = "";
        public string HideoutGuardOf = "";

        /// <summary>When the party was raised, in campaign minutes.</summary>
        public long CreatedAtMinute;

        /// <summary>Patrol dwell, absolute in campaign minutes.</summary>
        public long WaitUntilMinute;
    }

    public sealed class StanceRecord
    {
        /// <summary>
        /// A and B are the two string ids the stance is recorded between.
        /// </summary>
        public string A = "";
        public string B = "";
        public Stance Stance;
        public long SinceMinute;
    }

/// <summary>
/// One party's last known position and estimated strength, as of SeenAtMinute.
/// </summary>
public sealed class Sighting
    {
        public string PartyId = "";
        public Vec2 Position;
        public long SeenAtMinute;
        public int EstimatedStrength;
        public bool CurrentlyVisible;
    }


    /// <summary>One gold movement, for the ledger.</summary>
    public sealed class LedgerEntry
    {
        public long Minute;
        public LedgerAccount Account;
        public long Amount;          // + in, − out
        public string ClanId = "";   // empty = the player's
        public string Reason = "";
    }

    /// <summary>One line of the campaign log.</summary>
    public sealed class LogEntry
    {
        public long Id;
        public long Minute;
        public LogCategory Category;
        public string Text = "";
        /// <summary>party:{id} and settlement:{id} links in Text.</summary>
        public List<string> Links = new List<string>();
    }

    public sealed class EquipmentCombatStats
    {
        public double Attack;
        public double Defense;
        public double Health;
        public double Ranged;
        public TroopRole Role;
    }

    /// <summary>A hero's chosen gear: one item per slot, worn clothing, size and abilities.</summary>
    public sealed class HeroEquipmentState
    {
        public string WeaponId = "";
        public string OutfitId = "";
        public string ShieldId = "";
        public string AmmoId = "";
        /// <summary>
        /// Worn clothing keyed by string, in ordinal order; Copy drops entries whose value is null.
        /// </summary>
        public SortedDictionary<string, WornClothingState> Clothing =
            new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
        /// <summary>
        /// 1.0 is the neutral size that HasOverrides treats as no change.
        /// </summary>
        public double Size = 1.0;
        public List<string> Abilities = new List<string>();

        /// <summary>The item in one slot, or "" when empty.</summary>
        public string ItemId(EquipmentSlot slot)
        {
            // Shield and ammo are passed through ?? "", so a null left in those fields still reads
            // as an empty slot; weapon and outfit are returned exactly as stored, and any other
            // slot gives "".
            switch (slot)
            {
                case EquipmentSlot.Weapon: return WeaponId;
                case EquipmentSlot.Outfit: return OutfitId;
                case EquipmentSlot.Shield: return ShieldId ?? "";
                case EquipmentSlot.Ammo: return AmmoId ?? "";
                default: return "";
            }
        }

        public void SetItem(EquipmentSlot slot, string id)
        {
            // A null id is turned into "" so that setting a slot through here never stores null;
            // slots other than the four listed are left unchanged.
            id = id ?? "";
            switch (slot)
            {
                case EquipmentSlot.Weapon: WeaponId = id; break;
                case EquipmentSlot.Outfit: OutfitId = id; break;
                case EquipmentSlot.Shield: ShieldId = id; break;
                case EquipmentSlot.Ammo: AmmoId = id; break;
            }
        }

        /// <summary>The ids of the slots that hold something.</summary>
        public IEnumerable<string> SlotItems()
        {
            // Items come out in the fixed order weapon, outfit, shield, ammo, skipping null and
            // empty slots. Clothing is not included, and the same id held in two slots is returned
            // twice. Because this is an iterator, the fields are read when enumeration starts, not
            // when the method is called.
            string[] all = { WeaponId, OutfitId, ShieldId, AmmoId };
            foreach (string id in all)
                if (!string.IsNullOrEmpty(id)) yield return id;
        }

        /// <summary>A deep copy of the same gear.</summary>
        public HeroEquipmentState Copy()
        {
            // Lists and clothing entries are rebuilt, so editing the copy does not touch the
            // original. A null Abilities or Clothing becomes empty, and each clothing value is
            // duplicated through its own Copy.
            return new HeroEquipmentState
            {
                WeaponId = WeaponId,
                OutfitId = OutfitId,
                ShieldId = ShieldId ?? "",
                AmmoId = AmmoId ?? "",
                Size = Size,
                Abilities = new List<string>(Abilities ?? new List<string>()),
                Clothing = new SortedDictionary<string, WornClothingState>(
                    (Clothing ?? new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal))
                        .Where(x => x.Value != null)
                        .ToDictionary(x => x.Key, x => x.Value.Copy(), StringComparer.Ordinal),
                    StringComparer.Ordinal)
            };
        }

        public bool HasOverrides
        {
            get
            {
                // True when any slot holds an id, any clothing or ability is present, or Size is
                // off 1.0 by more than 1e-9; null collections count as empty. For example, Size
                // 1.05 alone makes this true, while Size 1.0000000001 does not.
                return !string.IsNullOrEmpty(WeaponId) || !string.IsNullOrEmpty(OutfitId)
                    || !string.IsNullOrEmpty(ShieldId) || !string.IsNullOrEmpty(AmmoId)
                    || (Clothing?.Count ?? 0) > 0
                    || Math.Abs(Size - 1.0) > 1e-9 || (Abilities?.Count ?? 0) > 0;
            }
        }
    }
    public sealed class CourtshipState
    {
        public string HeroId = "";        // who it is over
        public string SuitorId = "";
        /// <summary>
        /// Progress is compared against 3 in Won, so 3 or more counts as a win.
        /// </summary>
        public int Progress;              // 0..3; three wins the match
        public int Failures;
        public long StartedDay;
        public long LastTalkDay = -1;
        /// <summary>
        /// Because Refused tests &gt;= 0, a value of 0 already counts as refused; only a negative
        /// value means not refused.
        /// </summary>
        public long RefusedUntilDay = -1; // >= 0 once refused, until that day
        public bool Won { get { return Progress >= 3; } }
        public bool Refused { get { return RefusedUntilDay >= 0; } }
    }
    public sealed class FamiliesState
    {
        public bool Started;
        public bool PlayerSexChosen = true;
        public bool AwaitingHeir;
        public bool LineEnded;
        public List<CourtshipState> Courtships = new List<CourtshipState>();
        /// <summary>
        /// These maps use string keys in ordinal order, to a day number or a surname string.
        /// </summary>
        public SortedDictionary<string, long> RelativeDueDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, string> ClanSurnames = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public string DeceasedPlayerId = "";
        public SortedDictionary<string, int> LordParties = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// -1 marks a day that has not been recorded yet, as in the sibling state types.
        /// </summary>
        public long LastDay = -1;
    }
    public sealed class GarrisonOrdersState
    {
        public bool AutoUpgrade;
        public int TierCap;
        /// <summary>Keep the party filled to this.</summary>
        public int Target;
        public bool RecruitPrisoners;
        /// <summary>
        /// Training is on by default, while AutoUpgrade and RecruitPrisoners start off.
        /// </summary>
        public bool Training = true;
        /// <summary>
        /// Maps one string id to another, in ordinal key order.
        /// </summary>
        public SortedDictionary<string, string> UpgradePaths = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }
    public sealed class GarrisonPartyState
    {
        public string Id = "";
        public string PartyId = "";
        public string OwnerClanId = "";
        public string HomeSettlementId = "";
        public GarrisonPartyRole Role;
        public GarrisonPartyOrder Order;
        public string TargetId = "";
        public string DestinationId = "";
        public long StartedMinute;
    }
    public sealed class HeroMemoryState
    {
        public long Day;
        public string Kind = "";
        public string Detail = "";
    }
    public sealed class CompanionRequestState
    {
        public long AskedDay;
        public string Kind = "";
        public string TargetId = "";
    }
    public sealed class HeroBondsState
    {
        /// <summary>
        /// Each key holds its own list of memories; the lists are created by whoever adds the key,
        /// not here.
        /// </summary>
        public SortedDictionary<string, List<HeroMemoryState>> Memories =
            new SortedDictionary<string, List<HeroMemoryState>>(StringComparer.Ordinal);
        public SortedDictionary<string, long> GiftDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, long> FavourDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, long> SparDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, long> LessonDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, int> Approval = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, string> LastRemark = new SortedDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 until a hardship day is recorded.
        /// </summary>
        public long HardshipDay = -1;
        public SortedDictionary<string, CompanionRequestState> Requests =
            new SortedDictionary<string, CompanionRequestState>(StringComparer.Ordinal);
        public SortedDictionary<string, long> LeaveWarned = new SortedDictionary<string, long>(StringComparer.Ordinal);
    }
    public sealed class HideoutRecord
    {
        public bool Found;
        public string SettlementId = "";
        /// <summary>
        /// FoundMinute, ClearedMinute and ResettleDay start at -1 until the matching event is
        /// recorded.
        /// </summary>
        public long FoundMinute = -1;
        public int TimesCleared;
        public string GuardPartyId = "";
        public int Generation;
        public string ChiefUnitId = "";
        public string ChiefName = "";
        public string Stage = "";
        /// <summary>
        /// Troop counts keyed by unit id string, in ordinal order.
        /// </summary>
        public SortedDictionary<string, int> SquadTroops =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        public List<string> SquadHeroes = new List<string>();
        public long ClearedMinute = -1;
        public long ResettleDay = -1;
    }
    public sealed class HideoutsState
    {
        public bool Started;
        public List<HideoutRecord> Records = new List<HideoutRecord>();
    }
    public sealed class LegendsState
    {
        public bool SitesPlaced;
        /// <summary>
        /// A sorted set, so adding the same id twice leaves one entry.
        /// </summary>
        public SortedSet<string> Joined = new SortedSet<string>(StringComparer.Ordinal);
    }
    public sealed class HorseState
    {
        public string Id = "";
        public string Name = "";
        public string BreedId = "";
        /// <summary>
        /// The other blood for a cross-bred horse, or "" for a pure breed.
        /// </summary>
        public string CrossBreedId = "";
        public HorseSex Sex = HorseSex.Gelding;
        public int Coat;
        public long BornDay;
        /// <summary>
        /// New horses start at temperament 50 and condition 1.0, with no fatigue or injury.
        /// </summary>
        public int Temperament = 50;
        public double Speed, Manoeuvre, Charge;
        public double HitPoints, Stamina;
        public double Condition = 1.0;
        public double Fatigue;
        public HorseInjury Injury;
        public int InjuryDays;
        public double Experience;
        /// <summary>
        /// Bond values are keyed by string id in ordinal order.
        /// </summary>
        public SortedDictionary<string, double> Bond =
            new SortedDictionary<string, double>(StringComparer.Ordinal);
        public string PlaceId = "";        // the stable or the war horses it is with
        public HorsePlace Place;
        public int Battles;
        public string SireId = "", DamId = "";
        public string SireName = "", DamName = "";
        public long PregnantSinceDay = -1; // >= 0 while bearing
        public string FoalSireId = "", FoalSireName = "";
        public string FoalSireBreedId = "";
        public List<double> FoalSireTraits = new List<double>();
        /// <summary>
        /// LastFoalDay, like PregnantSinceDay, stays at -1 until set.
        /// </summary>
        public long LastFoalDay = -1;
        /// <summary>
        /// Stock horses only: the period this horse belongs to, -1 where none has been assigned.
        /// </summary>
        public long StockPeriod = -1;
        public string Origin = "";
        public long AcquiredDay;
    }

    public sealed class StudFarmState
    {
        public string SettlementId = "";
        public long PurchasePrice;
        public long BoughtDay;
        /// <summary>
        /// The campaign day the daily upkeep last ran for this stud (-1 = never).
        /// </summary>
        public long LastUpkeepDay = -1;
    }

    public sealed class HorsesState
    {
        /// <summary>
        /// Horses keyed by their string id, in ordinal order.
        /// </summary>
        public SortedDictionary<string, HorseState> Horses =
            new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
        public List<StudFarmState> StudFarms = new List<StudFarmState>();
        public SortedDictionary<string, long> MarketPeriods =
            new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 1, so the first number handed out is 1, not 0.
        /// </summary>
        public long NextHorseNumber = 1;
        public bool RidingInitialized;
        public SortedDictionary<string, double> TravelRidingToday =
            new SortedDictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// The -1 day fields here mark days that have not been recorded yet.
        /// </summary>
        public long TravelRidingDay = -1;
        public long LastDailyDay = -1;
        public SortedDictionary<string, HorseState> LordHorses =
            new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
        public SortedDictionary<string, long> LordRemountDay =
            new SortedDictionary<string, long>(StringComparer.Ordinal);
        public long LordHorsesDay = -1;
    }
    public sealed class MarketState
    {
        public bool Initialized;
        public long Gold;
        public SortedDictionary<string, int> Stock =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> EquipmentStock =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        public long LastDay = -1;
        /// <summary>
        /// Goods, equipment and clothing each have their own initialisation flag, so each can be
        /// filled separately.
        /// </summary>
        public bool EquipmentInitialized;
        public bool ClothingInitialized;
        public bool ExpandedGoods;
    }

    public sealed class MilitaryPartyState
    {
        public string Id = "";
        public string PartyId = "";
        public string OwnerClanId = "";
        public string LeaderHeroId = "";
        public string HomeSettlementId = "";
        public string Status = "Active";
        public long StartedMinute;
        public MilitaryPartyDirective Directive;
        /// <summary>
        /// Defaults: a recruitment target of 20 and a daily recruit budget of 100, while the food
        /// budget and wage limit start at -1.
        /// </summary>
        public int RecruitmentTarget = 20;
        public bool AutoRecruit;
        public long DailyRecruitBudget = 100;
        public long TreasuryReserve;
        public long DailyFoodBudget = -1;
        public long RecruitmentWageLimit = -1;
        public long RecruitmentSpentToday;
        public long FoodSpentToday;
        /// <summary>
        /// SpendingDay starts at -1 beside the per-day spending and recruit counters.
        /// </summary>
        public long SpendingDay = -1;
        public int RecruitsToday;

        /// <summary>
        /// The string comparison is exact and case-sensitive, so only the literal "Active" counts
        /// as active.
        /// </summary>
        public bool IsActive { get { return Status == "Active"; } }
    }
    public sealed class NotableState
    {
        public string Id = "";
        public string SettlementId = "";
        public string Name = "";
        public string Occupation = "";
        public string CultureId = "";
        public string OwnerClanId = "";
        /// <summary>
        /// A notable starts alive, at generation 0, with relation 0.
        /// </summary>
        public bool IsAlive = true;
        public string PredecessorId = "";
        public int Generation;
        public int PlayerRelation;
        /// <summary>
        /// -1 until the first recruit refill is recorded.
        /// </summary>
        public long LastRecruitRefillDay = -1;
    }
    public sealed class OwnedItemInfo
    {
        public string Id = "";
        public string Name = "";
        public OwnedItemKind Kind;
        public double Weight;
        public long Price;
        public int Limit;
        public EquipmentDef Kit;
        public ClothingPieceDef Piece;
        public CraftedWeaponState Crafted;
        public SmithingMaterial Material;
        /// <summary>
        /// Only catalogue weapons (kits), outfits and shields, plus wardrobe clothing, can be bought
        /// or sold in shops; crafted weapons and materials cannot.
        /// </summary>
        public bool Shoppable { get { return Kind == OwnedItemKind.WeaponKit || Kind == OwnedItemKind.Outfit || Kind == OwnedItemKind.Clothing || Kind == OwnedItemKind.Shield; } }
        /// <summary>
        /// Crafted weapons and catalogue weapon kits.
        /// </summary>
        public bool IsWeapon { get { return Kind == OwnedItemKind.CraftedWeapon || Kind == OwnedItemKind.WeaponKit; } }
    }

    /// <summary>Resolves owned-item ids across the places they live.</summary>
    public static class OwnedItems
    {
        /// <summary>What an owned item is, or null when it cannot be resolved.</summary>
        public static OwnedItemInfo Resolve(CampaignState state, string id)   
        {
            // Null or empty ids give null before any lookup is made.
            if (string.IsNullOrEmpty(id)) return null;
            // The catalog is checked first, so an id found there is always reported as a kit,
            // whatever the later checks would have said.
            EquipmentDef kit = EquipmentCatalog.Find(id);
            if (kit != null)
                return new OwnedItemInfo
                {
                    Id = id,
                    Name = kit.Name,
                    Kind = kit.Slot == EquipmentSlot.Weapon ? OwnedItemKind.WeaponKit
                        : kit.Slot == EquipmentSlot.Shield ? OwnedItemKind.Shield : OwnedItemKind.Outfit,
                    Weight = kit.Weight,
                    Price = kit.Price,
                    Limit = 100,
                    Kit = kit,
                };
            // Once an id looks like a wardrobe piece, a missing state, wardrobe or piece returns
            // null and does not fall through to the smithing checks.
            if (Wardrobe.IsPieceId(id))
            {
                ClothingPieceDef piece = null;
                if (state?.Wardrobe?.Pieces == null || !state.Wardrobe.Pieces.TryGetValue(id, out piece) || piece == null)
                    return null;
                return new OwnedItemInfo
                {
                    Id = id, Name = piece.Name, Kind = OwnedItemKind.Clothing,
                    Weight = piece.Weight, Price = piece.Price, Limit = 100, Piece = piece,
                };
            }
            // Crafted ids work the same way: they resolve only against the state's own weapons and
            // otherwise return null.
            if (Smithing.IsCraftedId(id))
            {
                CraftedWeaponState weapon = null;
                if (state?.Smithing?.Weapons == null || !state.Smithing.Weapons.TryGetValue(id, out weapon)
                    || weapon == null) return null;
                return new OwnedItemInfo
                {
                    Id = id, Name = CraftedName(weapon), Kind = OwnedItemKind.CraftedWeapon,
                    Weight = weapon.Stats?.Weight ?? 0.0, Price = weapon.Value,
                    Limit = 1, Crafted = weapon,
                };
            }
            SmithingMaterial material;
            // Materials need no state, and each one has a fixed weight of 0.5 and a limit of 999.
            if (Smithing.TryMaterialForItem(id, out material))
                return new OwnedItemInfo
                {
                    Id = id, Name = Smithing.MaterialName(material), Kind = OwnedItemKind.Material,
                    Weight = 0.5, Price = Smithing.MaterialValue(material),
                    Limit = 999, Material = material,
                };
            // Ids that match none of the four sources give null.
            return null;
        }

        public static string CraftedName(CraftedWeaponState weapon)
        {
            if (weapon == null) return "";
            // A non-empty quality name is put before the weapon name with a space, so quality "Q"
            // and name "N" give "Q N"; an empty quality name leaves the name alone.
            string q = Smithing.QualityName(weapon.Quality);
            return q.Length > 0 ? q + " " + weapon.Name : weapon.Name;
        }

        /// <summary>Total weight of a bag, by each kind's own weight.</summary>
        public static double Weight(CampaignState state, SortedDictionary<string, int> bag)
        {
            double weight = 0.0;
            // A null bag weighs 0.0.
            if (bag == null) return 0.0;
            foreach (KeyValuePair<string, int> pair in bag)
            {
                OwnedItemInfo info = Resolve(state, pair.Key);
                // Ids that don't resolve, and counts of zero or below, add nothing. For example,
                // four units of a material add 4 × 0.5 = 2.0.
                if (info != null && pair.Value > 0) weight += info.Weight * pair.Value;
            }

            return weight;
        }
    }
}
