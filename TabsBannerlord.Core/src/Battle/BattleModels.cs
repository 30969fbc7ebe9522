/*
 * Shared data types for battles. BattleActorRegistry tracks which nonzero actor ids belong to
 * which group. Encounter records who fights whom and which stage a battle is in. Combatant and
 * MountSpec describe each participant, and BattleManifest lists the combatants for one attempt.
 * BattleResult, CombatantResult and HeroBattleCredit carry a battle's outcome, while
 * PartyBattleReport and BattleReport summarise it per party and overall. Only the registry and the
 * manifest enforce rules; the rest are plain containers.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>
    /// Two dictionaries kept in step: an actor is in a group's set exactly when its owner entry
    /// points to that group. Every mutator validates all of its input before changing either
    /// dictionary, so a thrown exception leaves the registry unchanged. Groups are never empty:
    /// registration and replacement require at least one actor, and removing the last actor deletes
    /// the group.
    /// </summary>
    public sealed class BattleActorRegistry
    {
        /// <summary>
        /// Group id to the set of its actor ids.
        /// </summary>
        readonly Dictionary<int, HashSet<int>> _groups = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Actor id to its owning group id, used for ownership checks and reverse lookup.
        /// </summary>
        readonly Dictionary<int, int> _owners = new Dictionary<int, int>();

        public int GroupCount => _groups.Count;
        public int ActorCount => _owners.Count;

        /// <summary>
        /// Group id 0 is rejected, as is any reuse of an existing group id. Duplicate ids in the
        /// input collapse, so [5, 5, 7] registers two actors.
        /// </summary>
        public void RegisterGroup(int groupId, IEnumerable<int> actorIds)
        {
            if (groupId == 0) { throw new System.ArgumentOutOfRangeException(nameof(groupId)); }
            if (_groups.ContainsKey(groupId)) { throw new System.InvalidOperationException("Battle actor group already exists: " + groupId); }
            var actors = ReadActors(actorIds);
            ValidateOwnership(groupId, actors);
            _groups.Add(groupId, actors);
            foreach (int actor in actors) { _owners.Add(actor, groupId); }
        }

        /// <summary>
        /// Actors already in this group are skipped silently. Actors owned by another group throw
        /// before anything is added.
        /// </summary>
        public void AddActors(int groupId, IEnumerable<int> actorIds)
        {
            var actors = RequireGroup(groupId);
            var additions = ReadActors(actorIds);
            ValidateOwnership(groupId, additions);
            foreach (int actor in additions)
            {
                if (actors.Add(actor)) { _owners.Add(actor, groupId); }
            }
        }

        /// <summary>
        /// Replacements join the old actor's group. For example, group 3 holding {10, 11}, with 10
        /// replaced by {12, 13}, becomes {11, 12, 13}. Listing the old id among its own
        /// replacements keeps it registered.
        /// </summary>
        public void ReplaceActor(int oldActorId, IEnumerable<int> replacementActorIds)
        {
            if (!_owners.TryGetValue(oldActorId, out int groupId))
            {
                throw new System.InvalidOperationException("Cannot replace an unregistered battle actor: " + oldActorId);
            }
            var replacements = ReadActors(replacementActorIds);
            ValidateOwnership(groupId, replacements);
            var actors = _groups[groupId];
            actors.Remove(oldActorId);
            _owners.Remove(oldActorId);
            foreach (int replacement in replacements)
            {
                if (actors.Add(replacement)) { _owners.Add(replacement, groupId); }
            }
        }

        public bool TryGetGroup(int actorId, out int groupId) => _owners.TryGetValue(actorId, out groupId);

        /// <summary>
        /// Returns false for an unknown actor, leaving groupId at 0. groupEmpty tells the caller
        /// that the group was deleted, after which AddActors on it throws.
        /// </summary>
        public bool RemoveActor(int actorId, out int groupId, out bool groupEmpty)
        {
            groupEmpty = false;
            if (!_owners.TryGetValue(actorId, out groupId)) { return false; }
            _owners.Remove(actorId);
            var actors = _groups[groupId];
            actors.Remove(actorId);
            groupEmpty = actors.Count == 0;
            if (groupEmpty) { _groups.Remove(groupId); }
            return true;
        }

        /// <summary>
        /// Returns a sorted copy, or an empty array for an unknown group, so callers never hold or
        /// mutate the internal set.
        /// </summary>
        public int[] GetActors(int groupId)
        {
            if (!_groups.TryGetValue(groupId, out HashSet<int> actors)) { return new int[0]; }
            var result = new int[actors.Count];
            actors.CopyTo(result);
            System.Array.Sort(result);
            return result;
        }

        public void Clear()
        {
            _groups.Clear();
            _owners.Clear();
        }

        HashSet<int> RequireGroup(int groupId)
        {
            if (!_groups.TryGetValue(groupId, out HashSet<int> actors))
            {
                throw new System.InvalidOperationException("Battle actor group does not exist: " + groupId);
            }
            return actors;
        }

        /// <summary>
        /// Rejects null, any zero id and an empty input, all before the caller touches registry
        /// state.
        /// </summary>
        static HashSet<int> ReadActors(IEnumerable<int> actorIds)
        {
            if (actorIds == null) { throw new System.ArgumentNullException(nameof(actorIds)); }
            var actors = new HashSet<int>();
            foreach (int actor in actorIds)
            {
                if (actor == 0) { throw new System.ArgumentOutOfRangeException(nameof(actorIds), "Native actor ID cannot be zero."); }
                actors.Add(actor);
            }
            if (actors.Count == 0) { throw new System.ArgumentException("A battle actor group must contain at least one body.", nameof(actorIds)); }
            return actors;
        }

        /// <summary>
        /// Ownership by the same group is allowed, which is how AddActors tolerates repeats and how
        /// ReplaceActor accepts the old id.
        /// </summary>
        void ValidateOwnership(int groupId, HashSet<int> actors)
        {
            foreach (int actor in actors)
            {
                if (_owners.TryGetValue(actor, out int owner) && owner != groupId)
                {
                    throw new System.InvalidOperationException("Battle actor " + actor + " already belongs to group " + owner);
                }
            }
        }
    }

    /// <summary>
    /// One clash between parties on the campaign map. AutoResolver reads AttemptId,
    /// ExpectedRevision and the party lists from it when building a result.
    /// </summary>
    public sealed class Encounter : IEntity
    {
        public string Id { get; set; } = "";
        public long CreatedAtMinute;
        public EncounterKind Kind;
        public string Biome = "grassland";
        public Vec2 Position;
        public string InitiatorPartyId = "";
        public string SiegeId = "";
        public EncounterPhase Phase;
        public List<string> AttackerParties = new List<string>();
        public List<string> DefenderParties = new List<string>();
        public bool PlayerInvolved;
        public BattleSide PlayerSide;
        public string CurrentAttemptId = "";
        public int AttemptCounter;
        public long ExpectedRevision;
        public string BattleMapId = "";
        public string ResultSummary = "";
        public string Mission = "";
        public string HideoutId = "";
        public string HideoutStage = "";
        public string SiegeStage = "";
        public string SortieSiegeId = "";
        public string Sortie = "";
        public string VillageId = "", VillageMilitiaId = "", VillageGarrisonId = "", VillagersId = "";
        public int VillagersAtStart;
        public BattleManifest Manifest;
        public bool MustFight;
        /// <summary>
        /// Ordinal comparison keeps key order independent of culture.
        /// </summary>
        public SortedDictionary<string, int> SquadTroops = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
        public List<string> SquadHeroes = new List<string>();

        public bool IsKeepBattle => SiegeStage == "keep";

        /// <summary>
        /// Returns the encounter's own list, so changes made through it change the encounter.
        /// </summary>
        public List<string> PartiesOn(BattleSide side) => side == BattleSide.Attacker ? AttackerParties : DefenderParties;
        public IEnumerable<string> AllParties => AttackerParties.Concat(DefenderParties);
        /// <summary>
        /// A party in neither list is reported as a defender.
        /// </summary>
        public BattleSide SideOf(string partyId) =>
            AttackerParties.Contains(partyId) ? BattleSide.Attacker : BattleSide.Defender;
    }

    /// <summary>
    /// One body in a battle. AutoResolver reads equipment stats only when HeroId is set, and it
    /// writes State, EverDeployed and Outcome back onto the combatant.
    /// </summary>
    public sealed class Combatant
    {
        public int Id;
        public BattleSide Side;
        public string PartyId = "";
        public string UnitId = "";
        public string HeroId = "";
        public bool IsHero => !string.IsNullOrEmpty(HeroId);
        public int Tier = 1;
        public int Slots = 1;
        public HeroEquipmentState Loadout;
        public EquipmentCombatStats EquipmentStats;
        public MountSpec Mount;
        public TroopRole Role;
        public double Workload = 1;
        public string Group = "";
        public int Priority;
        public double WaitingSince;
        public DeploymentState State;
        public CombatOutcome Outcome;
        public bool EverDeployed;
    }

    /// <summary>What a horse contributes to a fight.</summary>
    public sealed class MountSpec
    {
        public string HorseId = "";
        public string Name = "";
        public string BreedId = "";
        public int Coat;
        public double Speed;
        public double Manoeuvre;
        public double Charge;
        public double HitPoints;
        public double Size = 1;
        public bool Heavy;
        public double RiderHealthBonus;
    }

    public sealed class BattleManifest
    {
        public string EncounterId = "";
        public string AttemptId = "";
        public List<Combatant> Combatants = new List<Combatant>();
        public int AttackerAllowance;
        public int DefenderAllowance;
        public int Budget;

        public Combatant Get(int id)
        {
            // Ids are issued sequentially from 1, so this is an index as long as nothing in
            // the middle was removed. The scan is the guard for when it was.
            if (id >= 1 && id <= Combatants.Count && Combatants[id - 1].Id == id) { return Combatants[id - 1]; }
            // Returns null when no combatant has the id.
            return Combatants.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Lazily filtered, so each enumeration reflects the list's current contents.
        /// </summary>
        public IEnumerable<Combatant> OnSide(BattleSide side) => Combatants.Where(c => c.Side == side);
    }

    public sealed class HeroBattleCredit
    {
        public string HeroId = "";
        public int Kills;
        public int KilledTiers;
        public double Damage;
        public string WeaponSkill = "";
        public bool Possessed;
    }

    public sealed class CombatantResult
    {
        public int Id;
        public CombatOutcome Outcome;
        public CombatOutcome MountOutcome;
    }

    /// <summary>
    /// The outcome of one battle attempt. AutoResolver copies the identifying fields from the
    /// encounter and sets Simulated.
    /// </summary>
    public sealed class BattleResult
    {
        public string CampaignId = "";
        public string EncounterId = "";
        public string AttemptId = "";
        public long ExpectedRevision;
        public BattleEndKind EndKind;
        public WinnerSide Winner;
        /// <summary>
        /// Stays at Defender when AutoResolver records a mutual destruction, since no side is set
        /// in that case.
        /// </summary>
        public BattleSide LosingSide = BattleSide.Defender;
        public double DurationSeconds;
        public bool Simulated;
        public List<CombatantResult> Outcomes = new List<CombatantResult>();
        public List<HeroBattleCredit> Credits = new List<HeroBattleCredit>();
    }

    public sealed class PartyBattleReport
    {
        public string PartyId = "";
        public string PartyName = "";
        public BattleSide Side;
        public int Fought;
        public int Reserve;
        public int Killed;
        public int Wounded;
        public int Captured;
        public int Escaped;
        public int PrisonersTaken;
        public long Loot;
        public int Xp;
        public long HeroXp;
        public bool Destroyed;
    }

    public sealed class BattleReport
    {
        public string EncounterId = "";
        public BattleEndKind EndKind;
        public WinnerSide Winner;
        public bool PlayerWon;
        public bool PlayerCaptured;
        public bool Simulated;
        public List<PartyBattleReport> Parties = new List<PartyBattleReport>();
        public List<string> Lines = new List<string>();
        public TroopRoster RescuedTroops = new TroopRoster();
        public int RescuedRecruited;
        public int RescuedReleased;
        public long RescueMinute;
        public Vec2 RescuePosition;
    }
}
