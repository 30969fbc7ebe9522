/*
 * The root of the campaign. It holds every entity table, subsystem state, the clock, the random
 * streams and the id allocator. It also answers the relationship questions the rest of the game
 * asks: a clan's faction, whether two factions are at war or allied, and whether two parties are
 * hostile, which includes the crime-based hunting of the player. Gold moves through Transact so
 * each change is written to a capped ledger, and AddLog does the same for log entries. Stances are
 * stored once per unordered faction pair, so lookups match either order.
 */
namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

/// <summary>Root aggregate of the campaign.</summary>
public sealed class CampaignState
{
    /// <summary>
    /// The schema version that new campaigns are stamped with.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Starts at CurrentSchemaVersion, so a freshly built state carries the current schema.
    /// </summary>
    public int SchemaVersion = CurrentSchemaVersion;
    public string CampaignId = "";
    public string ScenarioId = "";
    public string WorldId = "";
    public string PlayerStartId = "";
    public ContentManifest Content = new();
    public CampaignSettings Settings = new();
    public RandomStreams Random = new();
    public IdAllocator Ids = new();
    public ClockState Clock = new();

    public string PlayerHeroId = "";
    public string PlayerClanId = "";
    public string PlayerPartyId = "";
    public PlayerState Player = new();

    public EntityTable<Hero> Heroes = new();
    public EntityTable<Clan> Clans = new();
    public EntityTable<Kingdom> Kingdoms = new();
    public EntityTable<Settlement> Settlements = new();
    public EntityTable<Party> Parties = new();
    public EntityTable<Encounter> Encounters = new();

    public List<StanceRecord> Stances = new();

    /// <summary>The player's last known view of other parties, by party id.</summary>
    public SortedDictionary<string, Sighting> PlayerSightings = new(StringComparer.Ordinal);

    /// <summary>Encounters already converted to battles.</summary>
    public SortedSet<string> CommittedEncounters = new(StringComparer.Ordinal);

    public SortedSet<string> AppliedEventIds = new(StringComparer.Ordinal);
    public List<PendingConsequence> PendingConsequences = new();
    public List<LedgerEntry> Ledger = new();
    /// <summary>
    /// Caps on the Log and Ledger lists; AddLog and Transact drop the oldest entries once a list
    /// grows past its cap.
    /// </summary>
    public const int MaxLogEntries = 400;
    public const int MaxLedgerEntries = 600;
    /// <summary>
    /// Crime rating threshold used by HuntsPlayer; a rating of exactly 90 already counts.
    /// </summary>
    public const double HuntedCrime = 90;
    public List<LogEntry> Log = new();

    public List<WorkshopState> Workshops = new();
    public List<ContractState> Contracts = new();
    public List<CaravanState> Caravans = new();
    public List<MilitaryPartyState> MilitaryParties = new();
    public List<GarrisonPartyState> GarrisonParties = new();
    public ClanArmyState ClanArmy=new();
    public List<NotableState> Notables = new();
    public ClanServiceState ClanService = new();
    public DiplomacyState Diplomacy = new();
    public KingdomArmiesState KingdomArmies=new();
    public List<SiegeState> Sieges=new();
    public PoliticsState Politics=new();
    public ClanAllegianceState ClanAllegiance = new();
    public WardrobeState Wardrobe=new();
    public SmithingState Smithing=new();
    public HorsesState Horses=new();
    public SortedSet<string> EquipmentIntroduced = new(StringComparer.Ordinal);
    public HeroBondsState HeroBonds=new();
    public SortedDictionary<string,long> MerchantCaravanDue=new(StringComparer.Ordinal);
    public SortedDictionary<string,long> ClanCaravanDue=new(StringComparer.Ordinal);
    public SortedDictionary<string,long> PlayerCargoCosts=new(StringComparer.Ordinal);
    public bool OutlawPartiesDoubled;
    public bool LordUnitsVaried;
    public bool MerchantCaravansStarted;
    public bool EquipmentPiecesStocked;
    public bool DeveloperTools;
    public bool DeveloperToolsDecided;
    public TournamentsState Tournaments = new();
    public AbilitiesState Abilities=new();
    public List<string> EncyclopediaBookmarks=new();
    public SortedSet<string> MetHeroes = new(StringComparer.Ordinal);
    public ConversationsState Conversations = new();
    public WanderersState Wanderers = new();
    public FamiliesState Families=new();
    public CrimeState Crime=new();
    public RebellionState Rebellions=new();
    public QuestsState Quests=new();
    public TutorialState Tutorial=new();
    public StoryEventsState StoryEvents=new();
    public HideoutsState Hideouts=new();
    public LegendsState Legends=new();
    public ScoutingState Scouting=new();
    public List<FeastState> Feasts = new();
    /// <summary>Cultures the player added to this campaign, built-in or custom.</summary>
    public List<string> AddedCultureIds = new();
    public WorldGenerationState? WorldGeneration;
    public CustomContentState? CustomContent;
    /// <summary>
    /// Incremented only by Touch.
    /// </summary>
    public long Revision;

    public Party PlayerParty => Parties.Get(PlayerPartyId);
    public Hero PlayerHero => Heroes.Get(PlayerHeroId);
    public Clan PlayerClan => Clans.Get(PlayerClanId);

    /// <summary>Clans without a kingdom count as their own faction, so an independent lord
    /// can be at war with one.</summary>
    public string FactionOf(Clan clan) => clan == null ? "" :
        (string.IsNullOrEmpty(clan.KingdomId) ? clan.Id : clan.KingdomId);

    public string FactionOfParty(Party p) => FactionOf(Clans.Get(p.ClanId));

    /// <summary>
    /// Linear scan that matches the pair in either order, so FindStance("x","y") and
    /// FindStance("y","x") return the same record.
    /// </summary>
    public StanceRecord? FindStance(string a, string b)
    {
        foreach (var s in Stances)
            if ((s.A == a && s.B == b) || (s.A == b && s.B == a)) return s;
        return null;
    }

    public bool AtWar(string factionA, string factionB)
    {
        // A faction is never at war with itself, even if a stance record names it twice.
        if (factionA == factionB) return false;
        // A pair with no stance record is treated as not at war.
        var s = FindStance(factionA, factionB);
        return s != null && s.Stance == Stance.War;
    }

    public bool AreHostile(Clan? a, Clan? b)
    {
        // Null clans and a clan compared with itself are never hostile.
        if (a == null || b == null || a.Id == b.Id) return false;
        // A bandit clan and a non-bandit clan are hostile, but two bandit clans are not, even
        // different ones, because both flags are true and the inequality is false.
        if (a.IsBandit || b.IsBandit) return a.IsBandit != b.IsBandit;
        return AtWar(FactionOf(a), FactionOf(b));
    }

    /// <summary>Bandits are hostile to non-bandits; everyone else is hostile per their factions,
    /// or when one of them hunts the player.</summary>
    public bool AreHostile(Party a, Party b) => AreHostile(Clans.Get(a.ClanId), Clans.Get(b.ClanId))
        || HuntsPlayer(a, b) || HuntsPlayer(b, a);

    /// <summary>A party whose faction holds a crime rating against the player at or above
    /// <see cref="HuntedCrime"/> treats the player as hostile even though the factions are at peace.</summary>
    public bool HuntsPlayer(Party? hunter, Party? player)
    {
        // Hunting applies only when the second party is the player's own party, so this is called
        // both ways round by AreHostile.
        if (hunter == null || player == null || player.Id != PlayerPartyId || hunter.Id == player.Id
            || Crime?.Rating == null) return false;
        // Villagers and caravans never hunt the player, whatever the crime rating.
        if (hunter.Kind == PartyKind.Villager || hunter.Kind == PartyKind.Caravan) return false;
        var leader = Clans.Get(hunter.ClanId);
        // Bandit clans and the player's own clan are excluded here; bandits are already handled as
        // hostile by the clan check.
        if (leader == null || leader.IsBandit || leader.Id == PlayerClanId) return false;
        var faction = FactionOf(leader);
        // A party of the player's own faction does not hunt the player.
        if (faction == FactionOf(PlayerClan)) return false;
        // Example: a faction rating of 90 gives true, 89.5 gives false, and a faction with no
        // entry gives false.
        return Crime.Rating.TryGetValue(faction, out var r) && r >= HuntedCrime;
    }

    public bool AreAllied(Party a, Party b)
    {
        var ca = Clans.Get(a.ClanId); var cb = Clans.Get(b.ClanId);
        if (ca == null || cb == null) return false;
        // Bandit parties count as allied only with parties of the very same bandit clan.
        if (ca.IsBandit || cb.IsBandit) return ca.IsBandit && cb.IsBandit && ca.Id == cb.Id;
        var f1 = FactionOf(ca); var f2 = FactionOf(cb);
        // Parties of the same faction are allied; otherwise a live alliance agreement is needed.
        return f1 == f2 || FactionsAllied(f1, f2);
    }

    /// <summary>
    /// Requires a live Alliance agreement covering both factions in either order. EndsDay must be
    /// strictly after today, so an alliance whose EndsDay equals the current day no longer counts.
    /// </summary>
    public bool FactionsAllied(string? a, string? b) =>
        a != b
        && Diplomacy?.Agreements != null && Diplomacy.Agreements.Any(
            x => x != null && x.Kind == AgreementKind.Alliance && x.EndsDay > Clock.Day
                 && ((x.A == a && x.B == b) || (x.A == b && x.B == a)));

    public void SetStance(string a, string b, Stance stance)
    {
        var s = FindStance(a, b);
        if (s == null)
        {
            // A new record stores the pair in ordinal order. Example: SetStance("b","a") stores
            // A="a", B="b".
            s = new StanceRecord
            {
                A = string.CompareOrdinal(a, b) < 0 ? a : b,
                B = string.CompareOrdinal(a, b) < 0 ? b : a,
            };
            Stances.Add(s);
        }

        // Setting the same stance again returns early, so SinceMinute keeps the minute the stance
        // first took effect.
        if (s.Stance == stance) return;
        s.Stance = stance;
        s.SinceMinute = Clock.Minute;
    }

    /// <summary>
    /// Parties in any other state are left out of this view.
    /// </summary>
    public IEnumerable<Party> ActiveParties =>
        Parties.Where(p => p.State == PartyState.Active || p.State == PartyState.InSettlement
                           || p.State == PartyState.Engaged);

    public LogEntry AddLog(LogCategory category, string text, params string[] links)
    {
        var entry = new LogEntry { Id = Ids.AllocateNumber("log"), Minute = Clock.Minute, Category = category, Text = text };
        // Empty or null link ids are dropped rather than stored.
        entry.Links.AddRange(links.Where(l => !string.IsNullOrEmpty(l)));
        Log.Add(entry);
        // Trims from the front, so the oldest entries go first. Example: at 401 entries, one entry
        // is removed.
        if (Log.Count > MaxLogEntries) Log.RemoveRange(0, Log.Count - MaxLogEntries);
        return entry;
    }

    /// <summary>Applies a gold change to a clan and records it in the ledger. A charge for
    /// more than is held throws, unless a partial charge is allowed, which takes what the
    /// clan has and returns the amount applied.</summary>
    public long Transact(Clan? clan, long amount, LedgerAccount account,
        string reason, bool allowPartial = false)
    {
        // A null clan or a zero amount changes nothing and writes no ledger entry.
        if (clan == null || amount == 0) return 0;
        // Only charges, not credits, can overdraw.
        if (amount < 0 && clan.Gold + amount < 0)
        {
            if (!allowPartial) throw new InvalidOperationException(
                $"{clan.Name} cannot afford {-amount} gold for {reason}");
            // A partial charge takes what the clan holds. Example: with 30 gold, -50 becomes -30,
            // leaving 0.
            amount = -clan.Gold;
            // A clan with no gold gets no ledger entry for a partial charge, and 0 is returned.
            if (amount == 0) return 0;
        }

        clan.Gold += amount;
        Ledger.Add(new LedgerEntry
        {
            Minute = Clock.Minute, ClanId = clan.Id, Account = account, Amount = amount, Reason = reason,
        });
        // The ledger is trimmed oldest-first to MaxLedgerEntries, like the log.
        if (Ledger.Count > MaxLedgerEntries)
            Ledger.RemoveRange(0, Ledger.Count - MaxLedgerEntries);
        return amount;
    }

    /// <summary>Mutation counter.</summary>
    public void Touch() => Revision++;
}
