/*
 * Holds the mutable game-state records for troop rosters, scouting, settlement management, sieges,
 * wardrobe, smithing, tournaments and abilities. Most types are plain field bags, and the logic
 * lives in TroopRoster, SiegeWorksRules and a few derived properties. TroopRoster keeps one stack
 * per unit id, and when troops leave it shrinks the stack's experience and prisoner-recruitment
 * progress in proportion, then drops stacks whose Total is zero. SiegeWorksRules.Create builds a
 * SiegeWorksState, and Advance then steps construction in slices that end on each engine
 * completion or 30-minute volley, where Volley trades damage between engines and walls. Keyed
 * collections use ordinal string comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State {
	/// <summary>
	/// Stacks should hold at most one entry per unit id: Find returns the first match, and Validate
	/// reports duplicates. Heroes is a separate id list that the troop totals ignore.
	/// </summary>
	public sealed class TroopRoster {
		public List<TroopStack> Stacks = new();
		public List<string> Heroes = new();

		public int TotalHealthy => Stacks.Sum(s => s.Healthy);
		public int TotalWounded => Stacks.Sum(s => s.Wounded);
		public int TotalTroops => Stacks.Sum(s => s.Total);
		/// <summary>
		/// A roster with heroes but no troops is not empty.
		/// </summary>
		public bool IsEmpty => TotalTroops == 0 && Heroes.Count == 0;

		/// <summary>
		/// Linear search that returns null when no stack has this id.
		/// </summary>
		public TroopStack Find(string unitId) {
			return Stacks.FirstOrDefault(s => s.UnitId == unitId);
		}
		private TroopStack GetOrAdd(string unitId) {
			TroopStack s = Find(unitId);
			if (s == null) { s = new TroopStack { UnitId = unitId }; Stacks.Add(s); }
			return s;
		}
		/// <summary>
		/// A missing unit reads as zero rather than null.
		/// </summary>
		public int Healthy(string unitId) => Find(unitId)?.Healthy ?? 0;
		public int Wounded(string unitId) => Find(unitId)?.Wounded ?? 0;
		/// <summary>
		/// Throws on negative troop counts. An all-zero call returns before GetOrAdd, so it never
		/// creates an empty stack, but a call that gives only xp for an unknown unit creates a
		/// stack holding just that xp.
		/// </summary>
		public void Add(string unitId, int healthy, int wounded = 0, int xp = 0) {
			if (healthy < 0 || wounded < 0) throw new ArgumentOutOfRangeException(nameof(healthy), "Cannot add negative troops");
			if (healthy == 0 && wounded == 0 && xp == 0) return;
			TroopStack s = GetOrAdd(unitId);
			s.Healthy += healthy; s.Wounded += wounded; s.Xp += xp;
		}
		/// <summary>
		/// Takes up to count troops from one pool, then the rest from the other, with woundedFirst
		/// picking the order. It returns how many actually left, which is less than count when the
		/// stack runs short, and 0 for a missing unit or a non-positive count.
		/// </summary>
		public int Remove(string unitId, int count, bool woundedFirst = false) {
			TroopStack s = Find(unitId);
			if (s == null || count <= 0) return 0;
			int removed = 0;
			if (woundedFirst) {
				int fromWounded = Math.Min(count, s.Wounded);
				s.Wounded -= fromWounded; removed += fromWounded;
				int fromHealthy = Math.Min(count - removed, s.Healthy);
				s.Healthy -= fromHealthy; removed += fromHealthy;
			} else {
				int fromHealthy = Math.Min(count, s.Healthy);
				s.Healthy -= fromHealthy; removed += fromHealthy;
				int fromWounded = Math.Min(count - removed, s.Wounded);
				s.Wounded -= fromWounded; removed += fromWounded;
			}
			// The counts are already reduced here, so the size before removal is rebuilt by adding
			// removed back. Example: if Total falls from 10 to 5 with Xp 100, Xp becomes round(100
			// * 5 / 10) = 50, which keeps the same experience per remaining troop.
			int beforeTotal = s.Total + removed;
			if (beforeTotal > 0 && s.Xp > 0) s.Xp = (int)Math.Round(s.Xp * (double)s.Total / beforeTotal);
			ReducePrisonerRecruitment(s, beforeTotal);
			// Runs after the scaling so that a stack emptied by this call leaves the roster.
			Prune();
			return removed;
		}
		/// <summary>
		/// Like Remove, but touches only healthy troops, so wounded ones stay even when count is
		/// larger than Healthy.
		/// </summary>
		public int RemoveHealthy(string unitId, int count) {
			TroopStack s = Find(unitId);
			if (s == null || count <= 0) return 0;
			int removed = Math.Min(count, s.Healthy);
			// Captured before the change, unlike Remove, which rebuilds it afterwards. Both feed
			// the same proportional Xp and recruitment scaling.
			int beforeTotal = s.Total;
			s.Healthy -= removed;
			if (beforeTotal > 0 && s.Xp > 0) s.Xp = (int)Math.Round(s.Xp * (double)s.Total / beforeTotal);
			ReducePrisonerRecruitment(s, beforeTotal);
			Prune();
			return removed;
		}
		/// <summary>
		/// Wounded-only counterpart of RemoveHealthy, with the same clamping, scaling and pruning.
		/// </summary>
		public int RemoveWounded(string unitId, int count) {
			TroopStack s = Find(unitId);
			if (s == null || count <= 0) return 0;
			int removed = Math.Min(count, s.Wounded);
			int beforeTotal = s.Total;
			s.Wounded -= removed;
			if (beforeTotal > 0 && s.Xp > 0) s.Xp = (int)Math.Round(s.Xp * (double)s.Total / beforeTotal);
			ReducePrisonerRecruitment(s, beforeTotal);
			Prune();
			return removed;
		}
		/// <summary>
		/// Moves up to count healthy troops into the wounded pool and returns how many moved. Xp
		/// and recruitment progress are left alone, and there is no pruning because nothing is
		/// removed.
		/// </summary>
		public int Wound(string unitId, int count) {
			TroopStack s = Find(unitId);
			if (s == null || count <= 0) return 0;
			int x = Math.Min(count, s.Healthy); s.Healthy -= x; s.Wounded += x; return x;
		}
		/// <summary>
		/// Mirror of Wound: moves up to count wounded troops back to healthy.
		/// </summary>
		public int Heal(string unitId, int count) {
			TroopStack s = Find(unitId);
			if (s == null || count <= 0) return 0;
			int x = Math.Min(count, s.Wounded); s.Wounded -= x; s.Healthy += x; return x;
		}
		/// <summary>
		/// Ignores unknown units and non-positive amounts, so unlike Add it never creates a stack.
		/// </summary>
		public void AddXp(string unitId, int xp) {
			TroopStack s = Find(unitId);
			if (s != null && xp > 0) s.Xp += xp;
		}
		/// <summary>
		/// Scales progress by the share of the stack that remains, then clamps it between 0 and the
		/// new Total. For example, progress 4 with Total going from 10 to 5 becomes 2. A NaN or
		/// infinite value, or a stack that was already empty, resets progress to 0.
		/// </summary>
		private static void ReducePrisonerRecruitment(TroopStack stack, int before) {
			double value = stack.PrisonerRecruitment;
			if (before <= 0 || double.IsNaN(value) || double.IsInfinity(value)) value = 0;
			else value *= stack.Total / (double)before;
			stack.PrisonerRecruitment = Math.Max(0, Math.Min(stack.Total, value));
		}
		/// <summary>
		/// Drops every stack whose Total is zero, and each removal method calls it.
		/// </summary>
		public void Prune() {
			Stacks.RemoveAll(s => s.Total == 0);
		}
		/// <summary>
		/// Copies every stack field into new TroopStack objects, so changing the clone's counts
		/// leaves this roster untouched. The hero ids go into a new list.
		/// </summary>
		public TroopRoster Clone() {
			TroopRoster r = new();
			foreach (TroopStack s in Stacks) r.Stacks.Add(new TroopStack { UnitId = s.UnitId, Healthy = s.Healthy, Wounded = s.Wounded, Xp = s.Xp, PrisonerRecruitment = s.PrisonerRecruitment });
			r.Heroes.AddRange(Heroes);
			return r;
		}
		/// <summary>
		/// Appends messages prefixed with owner to errors instead of throwing. Recruitment progress
		/// may exceed Total by up to 1E-07 to tolerate floating rounding from the proportional
		/// scaling. Stack and hero ids are compared ordinally, so ids that differ only in case
		/// count as different.
		/// </summary>
		public void Validate(string owner, List<string> errors) {
			HashSet<string> seen = new(System.StringComparer.Ordinal);
			foreach (TroopStack s in Stacks) {
				if (s.Healthy < 0 || s.Wounded < 0 || s.Xp < 0)
					errors.Add(owner + ": negative counts for " + s.UnitId);
				if (double.IsNaN(s.PrisonerRecruitment) || double.IsInfinity(s.PrisonerRecruitment) || s.PrisonerRecruitment < 0 || s.PrisonerRecruitment > s.Total + 1E-07)
					errors.Add(owner + ": invalid prisoner recruitment progress for " + s.UnitId);
				if (!seen.Add(s.UnitId)) errors.Add(owner + ": duplicate stack " + s.UnitId);
			}
			HashSet<string> hs = new(System.StringComparer.Ordinal);
			foreach (string h in Heroes) if (!hs.Add(h)) errors.Add(owner + ": hero " + h + " listed twice");
		}
	}

	/// <summary>
	/// Pairs a unit id with Low and High values, the same low/high shape the report uses for food,
	/// defenders and others.
	/// </summary>
	public sealed class ScoutedUnitState {
		public string UnitId = "";
		public int Low;
		public int High;
	}

	/// <summary>
	/// Carries separate ObservedMinute and DeliveredMinute stamps and keeps each estimate as a
	/// Low/High pair.
	/// </summary>
	public sealed class ScoutReportState {
		public string SettlementId = "";
		public string ScoutName = "";
		public int Rating;
		public long ObservedMinute;
		public long DeliveredMinute;
		public int FoodLow;
		public int FoodHigh;
		public int DefendersLow;
		public int DefendersHigh;
		public int OthersLow;
		public int OthersHigh;
		public int WallLevel;
		public List<ScoutedUnitState> Units = new();
	}

	/// <summary>
	/// Report defaults to null. Hire, observe and return times are stored as separate minute
	/// stamps.
	/// </summary>
	public sealed class ScoutMissionState {
		public string Id = "";
		public string ScoutName = "";
		public string TownId = "";
		public string TargetId = "";
		public int Rating;
		public long Price;
		public long HiredMinute;
		public long ObserveMinute;
		public long ReturnMinute;
		public ScoutReportState Report = null;
	}

	/// <summary>
	/// Reports and Hired are sorted with ordinal comparison, so iteration follows ordinal key
	/// order.
	/// </summary>
	public sealed class ScoutingState {
		public List<ScoutMissionState> Missions = new();
		public SortedDictionary<string, ScoutReportState> Reports = new(StringComparer.Ordinal);
		public SortedSet<string> Hired = new(StringComparer.Ordinal);
	}

	/// <summary>
	/// The day stamps default to -1, which comes before any non-negative day index.
	/// </summary>
	public sealed class SettlementManagementState {
		public bool Initialized;
		public string OwnerClanId = "";
		public long LastDay = -1;
		public TaxPolicy Policy;
		public int GranaryLevel;
		public int WatchtowerLevel;
		public string ProjectId = "";
		public string ProjectOwnerClanId = "";
		public int ProjectRemainingDays;
		public long GarrisonWageLimit;
		public bool GarrisonAutoRecruit;
		public string GovernorHeroId = "";
		public long GovernorBudget;
		public long LastGovernorDay = -1;
		public long GovernorPaidDay = -1;
		public long GovernorSpentToday;
		public long GovernorSpendDay = -1;
		public double Hardship;
		public long LastRiotDay = -1;
		public long HardshipDay = -1;
		public List<string> ProjectQueue = new();
		public long QueueWaitingDay = -1;
		public long LastGarrisonBudgetDay = -1;
		public GarrisonOrdersState GarrisonOrders = new();
	}

	/// <summary>
	/// EndedMinute and LastSupplyDay start at -1. Works has no initializer and stays null until
	/// assigned, for example from SiegeWorksRules.Create, and Advance returns early on null.
	/// </summary>
	public sealed class SiegeState {
		public string Id = "";
		public string SettlementId = "";
		public string BesiegerPartyId = "";
		public string OwnerClanId = "";
		public SiegeStage Stage;
		public long StartedMinute;
		public long EndedMinute = -1;
		public long LastProcessedMinute;
		public double PreparationMinutes;
		public int StarvationDays;
		public long LastSupplyDay = -1;
		public string Result = "";
		public SiegeCapturePolicy CapturePolicy;
		public string EncounterId = "";
		public string GarrisonPartyId = "";
		public string MilitiaPartyId = "";
		public SiegeWorksState Works;
		public TroopRoster KeepTroops = new();
		public bool KeepStage;
		public bool KeepPending;
		public bool NoKeepBattle;
		public string KeepPartyId = "";
		public List<string> KeepAttackerIds = new();
		public string Sortie = "";
		public string SortieEncounterId = "";
		public string SortiePartyId = "";
	}
	/// <summary>
	/// An engine is built only when Kind is not None and BuildProgress has reached that kind's
	/// BuildMinutes, and it is operational only when it also has Health above zero. An empty slot
	/// is never built.
	/// </summary>
	public sealed class SiegeEngineState {
		public SiegeEngineKind Kind = SiegeEngineKind.None;
		public int Slot;
		public double Health;
		public double BuildProgress;
		public double MaxHealth => SiegeWorksRules.MaxHealth(Kind);
		public bool IsBuilt => Kind != SiegeEngineKind.None && BuildProgress >= SiegeWorksRules.BuildMinutes(Kind);
		public bool IsOperational => IsBuilt && Health > 0;
	}
	/// <summary>
	/// Both walls start at the level-1 maximum of 1200, and Create overrides them for the wall
	/// level. BombardmentMinutes counts up toward the next volley.
	/// </summary>
	public sealed class SiegeWorksState {
		public double BombardmentMinutes;
		public double LeftWallHealth = SiegeWorksRules.WallMaxHealth;
		public double RightWallHealth = SiegeWorksRules.WallMaxHealth;
		public bool BatteryEngaged;
		public List<SiegeEngineState> Attackers = new();
		public List<SiegeEngineState> Defenders = new();
	}
	public static class SiegeWorksRules {
		public const double WallMaxHealth = 1200;
		public const double VolleyMinutes = 30;
		public const int ArtillerySlots = 4;
		public const int AttackerSlots = 7;
		public const int DefenderSlots = 4;
		/// <summary>The attacker slot layout FitsSlot follows: towers after the artillery, the ram last. Making camp takes 360 minutes.</summary>
		public const int AttackerVehicleSlot = ArtillerySlots, LeftTowerSlot = ArtillerySlots, RightTowerSlot = ArtillerySlots + 1, RamSlot = AttackerSlots - 1;
		public const double PreparationMinutes = 360;
		public const double ConstructionSlowdown = 4;
		public const double DefenderVolleyDamage = 25;
		public const double AttackerCatapultTimeFactor = 0.953;
		/// <summary>
		/// Clamps the level to 1..3 and adds 50% per level above 1, so levels 1, 2 and 3 give 1200,
		/// 1800 and 2400.
		/// </summary>
		public static double WallMaxHealthFor(int wallLevel) => WallMaxHealth * (1 + 0.5 * (Math.Max(1, Math.Min(3, wallLevel)) - 1));
		/// <summary>
		/// Clamps the skill to 0..300, so the multiplier runs from 1 at skill 0 to 4 at skill 300.
		/// </summary>
		public static double EngineeringSpeed(int engineering) => 1 + Math.Max(0, Math.Min(300, engineering)) / 100.0;
		/// <summary>
		/// Dividing by ConstructionSlowdown of 4 gives 0.25 at skill 0 up to 1 at skill 300. The
		/// defender rate uses the same formula.
		/// </summary>
		public static double AttackerConstructionRate(int engineering) => EngineeringSpeed(engineering) / ConstructionSlowdown;
		/// <summary>
		/// Attacker catapults build at 1 / 0.953 ≈ 1.049 times speed, and every other kind builds
		/// at speed 1.
		/// </summary>
		public static double AttackerBuildSpeed(SiegeEngineKind kind) => kind == SiegeEngineKind.Catapult ? 1 / AttackerCatapultTimeFactor : 1;
		/// <summary>
		/// Divides the remaining work by the effective rate, with the rate clamped as in Advance.
		/// Example: a new catapult at engineering 100 has rate 0.5, so it needs 180 / (0.5 * 1.049)
		/// ≈ 343 minutes.
		/// </summary>
		public static double AttackerBuildMinutes(SiegeEngineKind kind, double attackerRate, double progress = 0) => Math.Max(0, BuildMinutes(kind) - progress) / (Math.Max(0.01, Math.Min(ConstructionSlowdown, attackerRate)) * AttackerBuildSpeed(kind));
		public static double DefenderConstructionRate(int engineering) => EngineeringSpeed(engineering) / ConstructionSlowdown;
		public static string Name(SiegeEngineKind kind) => kind switch { SiegeEngineKind.Ballista => "Ballista", SiegeEngineKind.Catapult => "Catapult", SiegeEngineKind.Trebuchet => "Trebuchet", SiegeEngineKind.SiegeTower => "Siege tower", SiegeEngineKind.BatteringRam => "Battering ram", _ => "Empty" };
		/// <summary>
		/// An empty slot (None) gets 0 health.
		/// </summary>
		public static double MaxHealth(SiegeEngineKind kind) => kind switch { SiegeEngineKind.Ballista => 240, SiegeEngineKind.Catapult => 300, SiegeEngineKind.Trebuchet => 600, SiegeEngineKind.SiegeTower => 540, SiegeEngineKind.BatteringRam => 720, _ => 0 };
		/// <summary>
		/// These fractions come to 120 minutes for a ballista, 180 for a catapult, siege tower or
		/// ram, and 240 for a trebuchet, with 0 for None.
		/// </summary>
		public static double BuildMinutes(SiegeEngineKind kind) => kind switch { SiegeEngineKind.Ballista => 1440.0/12, SiegeEngineKind.Catapult => 2160.0/12, SiegeEngineKind.Trebuchet => 2880.0/12, SiegeEngineKind.SiegeTower => 2160.0/12, SiegeEngineKind.BatteringRam => 2160.0/12, _ => 0 };
		public static bool IsArtillery(SiegeEngineKind kind) => kind == SiegeEngineKind.Ballista || kind == SiegeEngineKind.Catapult || kind == SiegeEngineKind.Trebuchet;
		/// <summary>
		/// Slots outside 0..6 fit nothing, and Kind None fits no slot at all.
		/// </summary>
		public static bool FitsSlot(int slot, SiegeEngineKind kind) => slot >= 0 && slot < AttackerSlots && (slot < ArtillerySlots ? IsArtillery(kind) : slot < AttackerSlots - 1 ? kind == SiegeEngineKind.SiegeTower : kind == SiegeEngineKind.BatteringRam);
		/// <summary>
		/// Attackers get seven empty slots, and defenders start with four finished catapults at
		/// their full 300 health.
		/// </summary>
		public static SiegeWorksState Create(int wallLevel = 1) {
			SiegeWorksState w = new SiegeWorksState { LeftWallHealth = WallMaxHealthFor(wallLevel), RightWallHealth = WallMaxHealthFor(wallLevel) };
			for (int i = 0; i < AttackerSlots; i++) w.Attackers.Add(new SiegeEngineState { Slot = i });
			for (int i = 0; i < DefenderSlots; i++) w.Defenders.Add(new SiegeEngineState { Slot = i, Kind = SiegeEngineKind.Catapult, Health = MaxHealth(SiegeEngineKind.Catapult), BuildProgress = BuildMinutes(SiegeEngineKind.Catapult) });
			return w;
		}
		public static double EngineDamage(SiegeEngineKind kind) => kind switch { SiegeEngineKind.Ballista => 50, SiegeEngineKind.Catapult => 45, SiegeEngineKind.Trebuchet => 35, _ => 0 };
		/// <summary>
		/// A trebuchet deals 30 wall damage, the same value as VolleyMinutes.
		/// </summary>
		public static double WallDamage(SiegeEngineKind kind) => kind switch { SiegeEngineKind.Ballista => 4, SiegeEngineKind.Catapult => 15, SiegeEngineKind.Trebuchet => VolleyMinutes, _ => 0 };
		/// <summary>
		/// Applied when counter-fire hits an engine, so a trebuchet target takes 1.5 times the
		/// damage.
		/// </summary>
		public static double IncomingDamageMultiplier(SiegeEngineKind kind) => kind == SiegeEngineKind.Trebuchet ? 1.5 : 1;
		/// <summary>
		/// Steps construction and bombardment together for the given minutes. Each slice ends at
		/// the earliest of three points: the minutes running out, the next volley, or the
		/// completion of either side's engine under construction. This lands each completion or
		/// volley exactly on its boundary. Example: with no construction and BombardmentMinutes at
		/// 10, 75 minutes run as slices of 20 and 30, fire two volleys, and leave 25.
		/// </summary>
		public static void Advance(SiegeWorksState works, double minutes, double attackerRate, double defenderRate) {
			if (works == null || minutes <= 0 || double.IsNaN(minutes) || double.IsInfinity(minutes)) return;
			// Clamping keeps the rates, and so the divisions below, away from zero.
			attackerRate = Math.Max(0.01, Math.Min(ConstructionSlowdown, attackerRate)); defenderRate = Math.Max(0.01, Math.Min(ConstructionSlowdown, defenderRate));
			while (minutes > 1e-9) {
				// A built defender with no health is reset to unbuilt so that the defenders
				// rebuild it. Its health returns only when that construction completes.
				foreach (SiegeEngineState e in works.Defenders.Where(e => e.IsBuilt && e.Health <= 0)) e.BuildProgress = 0;
				// Only the lowest-slot unfinished engine on each side receives work, and attacker
				// slots with Kind None are skipped.
				SiegeEngineState attacker = works.Attackers.Where(e => e.Kind != SiegeEngineKind.None && !e.IsBuilt).OrderBy(e => e.Slot).FirstOrDefault(), defender = works.Defenders.Where(e => !e.IsBuilt).OrderBy(e => e.Slot).FirstOrDefault();
				double dt = Math.Min(minutes, VolleyMinutes - works.BombardmentMinutes), attackerWork = attacker == null ? 0 : attackerRate * AttackerBuildSpeed(attacker.Kind);
				if (attacker != null) dt = Math.Min(dt, (BuildMinutes(attacker.Kind) - attacker.BuildProgress) / attackerWork);
				if (defender != null) dt = Math.Min(dt, (BuildMinutes(defender.Kind) - defender.BuildProgress) / defenderRate);
				// Work ignores a null engine, so a side with nothing to build just lets the time
				// pass.
				Work(attacker, dt * attackerWork); Work(defender, dt * defenderRate); works.BombardmentMinutes += dt; minutes -= dt;
				// The 1e-9 tolerance absorbs floating error so that a volley isn't missed by a
				// tiny remainder.
				if (works.BombardmentMinutes >= VolleyMinutes - 1e-9) { works.BombardmentMinutes = 0; Volley(works); }
			}
		}
		/// <summary>
		/// Caps progress at the required minutes. Once progress is within 1e-9 of that, it is set
		/// exactly and Health is set to full.
		/// </summary>
		private static void Work(SiegeEngineState engine, double work) { if (engine == null) return; double required = BuildMinutes(engine.Kind); engine.BuildProgress = Math.Min(required, engine.BuildProgress + work); if (engine.BuildProgress >= required - 1e-9) { engine.BuildProgress = required; engine.Health = MaxHealth(engine.Kind); } }
		/// <summary>
		/// Both sides fire at once: the defender list is taken before attacker damage lands, so a
		/// defender destroyed in this volley still adds counter-fire.
		/// </summary>
		private static void Volley(SiegeWorksState works) {
			List<SiegeEngineState> shooters = works.Attackers.Where(e => e.IsOperational && IsArtillery(e.Kind)).OrderBy(e => e.Slot).ToList(), defenders = works.Defenders.Where(e => e.IsOperational).OrderBy(e => e.Slot).ToList();
			SiegeEngineState defense = defenders.FirstOrDefault();
			// Counter-fire targets the lowest-slot working artillery, or the lowest-slot working
			// tower or ram when there is no artillery.
			SiegeEngineState structure = shooters.FirstOrDefault() ?? works.Attackers.Where(e => e.IsOperational && (e.Kind == SiegeEngineKind.SiegeTower || e.Kind == SiegeEngineKind.BatteringRam)).OrderBy(e => e.Slot).FirstOrDefault();
			// Example: a trebuchet in slot 0 and two catapults against four defenders deal 35 + 45
			// + 45 = 125 to defender 0, taking it from 300 to 175. Meanwhile 4 * 25 = 100
			// counter-fire becomes 150 damage on the trebuchet.
			double damage = shooters.Sum(e => EngineDamage(e.Kind)), defenseDamage = defenders.Count * DefenderVolleyDamage;
			// All attacker damage goes to the single lowest-slot working defender. Walls are hit
			// only when no defender works, the left wall first until it reaches zero and then the
			// right.
			if (defense != null) defense.Health = Math.Max(0, defense.Health - damage);
			else if (works.LeftWallHealth > 0) works.LeftWallHealth = Math.Max(0, works.LeftWallHealth - shooters.Sum(e => WallDamage(e.Kind)));
			else if (works.RightWallHealth > 0) works.RightWallHealth = Math.Max(0, works.RightWallHealth - shooters.Sum(e => WallDamage(e.Kind)));
			if (structure != null) structure.Health = Math.Max(0, structure.Health - defenseDamage * IncomingDamageMultiplier(structure.Kind));
		}
	}

	/// <summary>
	/// Both maps are sorted by ordinal string keys.
	/// </summary>
	public sealed class WardrobeState {
		public SortedDictionary<string, ClothingPieceDef> Pieces = new(StringComparer.Ordinal);
		public SortedDictionary<string, List<string>> UnitPieces = new(StringComparer.Ordinal);
	}
	public sealed class WornClothingState {
		public string PieceId = "";
		public List<int> Colors = new();
		public bool Bare;
		/// <summary>
		/// A null PieceId becomes "" and a null Colors becomes an empty list. The colors list is
		/// always new, so editing the copy doesn't change the original.
		/// </summary>
		public WornClothingState Copy() => new WornClothingState { PieceId = PieceId ?? "", Bare = Bare, Colors = new List<int>(Colors ?? new List<int>()) };
	}

	public sealed class CraftedWeaponState {
		public string Id = "";
		public string Name = "";
		public WeaponClass Class;
		public List<string> Parts = new();
		public WeaponQuality Quality = WeaponQuality.Common;
		public WeaponStats Stats = new();
		public int Tier = 1;
		public double TierScore = 1;
		public long Value;
		public int Difficulty;
		public long CraftedMinute;
		public string CrafterHeroId = "";
	}
	public sealed class CraftingOrderState {
		public string Id = "";
		public string SettlementId = "";
		public string IssuerKind = "";
		public string IssuerId = "";
		public string IssuerName = "";
		public int Slot;
		public WeaponClass Class;
		public List<string> DesignParts = new();
		public long BaseReward;
		public long PostedDay;
		/// <summary>
		/// These properties are recomputed from Smithing on every read. A design is valid when
		/// DesignReason returns no text, and an invalid design yields empty stats, zero difficulty
		/// and zero value.
		/// </summary>
		public bool Valid => Smithing.DesignReason(Class, DesignParts).Length == 0;
		public WeaponStats Required => Valid ? Smithing.Stats(Class, DesignParts) : new WeaponStats();
		public int Difficulty => Valid ? Smithing.Difficulty(DesignParts) : 0;
		/// <summary>
		/// Prices the order at Common quality from the required stats.
		/// </summary>
		public long OrderValue => Valid ? Smithing.Value(Class, Smithing.TierScore(Class, Required, DesignParts), WeaponQuality.Common) : 0;
	}
	/// <summary>
	/// The weapon and order counters start at 1, and LastOrderDay starts at -1.
	/// </summary>
	public sealed class SmithingState {
		public bool PartsInitialized;
		public bool OrdersInitialized;
		public SortedDictionary<string, double> Stamina = new(StringComparer.Ordinal);
		public SortedSet<string> UnlockedParts = new(StringComparer.Ordinal);
		public SortedDictionary<string, int> Research = new(StringComparer.Ordinal);
		public SortedDictionary<string, CraftedWeaponState> Weapons = new(StringComparer.Ordinal);
		public List<CraftingOrderState> Orders = new();
		public long NextWeaponNumber = 1;
		public long NextOrderNumber = 1;
		public long LastOrderDay = -1;
	}

	public sealed class TournamentPrizeState {
		public TournamentPrizeKind Kind;
		public string Name = "";
		public CraftedWeaponState Weapon = null;
		public HorseState Horse = null;
		public string AbilityId = "";
		public long Value;
	}
	/// <summary>
	/// Strength defaults to 1, and EliminatedInRound defaults to -1.
	/// </summary>
	public sealed class TournamentFighterState {
		public int Id;
		public string Name = "";
		public TournamentFighterKind Kind;
		public string HeroId = "";
		public string UnitId = "";
		public string ClanId = "";
		public double Strength = 1;
		public bool Eliminated;
		public int EliminatedInRound = -1;
	}
	/// <summary>
	/// Winner defaults to -1.
	/// </summary>
	public sealed class TournamentMatchState {
		public int Round;
		public bool Fought;
		public List<int> TeamA = new();
		public List<int> TeamB = new();
		public int Winner = -1;
	}
	public sealed class TournamentRunState {
		public int Round;
		public long BetThisRound;
		public long BetTotal;
		public long BetPayout;
		public int Attempts;
		public bool Spectating;
		public List<TournamentFighterState> Fighters = new();
		public List<TournamentMatchState> Matches = new();
		public double Odds = 1;
		public string AttemptId = "";
	}
	/// <summary>
	/// Run defaults to null, while Prize starts as an empty prize.
	/// </summary>
	public sealed class TournamentState {
		public string Id = "";
		public string TownId = "";
		public long AnnouncedMinute;
		public long EndMinute;
		public TournamentPrizeState Prize = new();
		public TournamentRunState Run = null;
	}
	public sealed class TournamentResultState {
		public string TownId = "";
		public string TownName = "";
		public bool PlayerWon;
		public bool ClanWon;
		public string WinnerName = "";
		public string PrizeName = "";
		public double Renown;
		public long BetTotal;
		public long BetPaid;
		public bool Seen;
		public List<string> Lines = new();
	}
	/// <summary>
	/// LastResult defaults to null, and Wins is sorted by ordinal keys.
	/// </summary>
	public sealed class TournamentsState {
		public bool Started;
		public long NextNumber = 1;
		public List<TournamentState> Active = new();
		public List<string> Heard = new();
		public SortedDictionary<string, int> Wins = new(StringComparer.Ordinal);
		public TournamentResultState LastResult = null;
		public bool WinsSeeded;
	}

	public sealed class AbilityDef {
		public string Id = "";
		public string Name = "";
	}
	public sealed class AbilitiesState {
		public SortedDictionary<string, AbilityDef> Known = new(StringComparer.Ordinal);
	}
}
