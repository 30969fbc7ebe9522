using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

// Party movement: the speed model (factor by factor), the movement tick, leave orders, pursuit vs
// last-known positions, and sight ranges.
namespace TabsBannerlord.Core.Campaign
{
 // ---------------------------------------------------------------- movement

 internal sealed class MovementSystem
 {
  private readonly Campaign C;
  internal MovementSystem(Campaign host) { C = host; }

  private NavGrid Nav => C.Nav;
  private CampaignRules Rules => C.Rules;
  private CampaignState State => C.State;

  public SpeedBreakdown ComputeSpeed(Party p)
  {
   // Every speed factor is kept as its own multiplier, so the player can see exactly why the
   // party slowed down.
   var b = ComputeUnaccompaniedSpeed(p);

   // Only the leader of an active clan army is slowed by its members. Members that are not
   // fighting, are fleeing, or are busy with an order other than following this leader do not hold
   // the army back.
   if (State.ClanArmy?.Active == true && State.ClanArmy.LeaderPartyId == p.Id)
   {
    var scaledSpeed = b.Speed;
    foreach (var member in C.AssembledArmyParties().Where(member => member.Id != p.Id))
    {
     if (State.Heroes.Get(member.LeaderHeroId)?.CanFight != true) continue;
     if (member.Order.Kind == OrderKind.Flee) continue;
     if (member.State == PartyState.Active
      && member.Order.Kind != OrderKind.None
      && !(member.Order.Kind == OrderKind.Follow && member.Order.TargetId == p.Id))
      continue;
     scaledSpeed = Math.Min(scaledSpeed,
      ComputeUnaccompaniedSpeed(member).Speed);
    }
    // The army factor is added only when it actually slows the leader. Its multiplier is the
    // ratio, for example 3.0/4.0 = 0.75, so the listed factors still multiply out to the final
    // speed.
    if (scaledSpeed < b.Speed)
    {
     b.Factors.Add(new SpeedFactor
     {
       Label = "Army marching pace",
       Multiplier = scaledSpeed / b.Speed
     });
     b.Speed = scaledSpeed;
    }

    return b;
   }

   // A merged party may share its leader's command banner, but the slowest member still sets the
   // marching pace. The leader's own horse, perks, and supplies remain applied by the base model.
   var members = C.MergedMembers(p).ToList();
   // A party with no merged members keeps its own speed unchanged.
   if (members.Count == 0) return b;
   double merged = members.Min(m => ComputeUnaccompaniedSpeed(m).Speed);
   if (merged < b.Speed)
   {
    b.Factors.Add(new SpeedFactor { Label = "Army marching pace",
     Multiplier = merged / b.Speed });
    b.Speed = merged;
   }
   return b;
  }

  internal SpeedBreakdown ComputeUnaccompaniedSpeed(Party p)
  {
   var b = new SpeedBreakdown();
   double speed = Rules.BaseSpeed;
   void F(string label, double m)
   {
    // Multipliers within 1e-6 of 1 are left out, so the breakdown lists only factors that change
    // the speed.
    if (Math.Abs(m - 1.0) < 1e-6) return;
    b.Factors.Add(new SpeedFactor { Label = label, Multiplier = m });
    speed *= m;
   }

   var tile = Nav.TerrainAt(p.Position);
   F("Terrain: " + tile.Type, tile.Speed);

   int size = p.Troops.TotalTroops + p.Troops.Heroes.Count;
   // The size factor falls off along a hyperbola. For example, with SmallPartyBonus 0.1,
   // SizePenaltyMax 0.4 and HalfSize 100, a party of 100 gets 1 + 0.1 − 0.2 = 0.9. Size 0 gets the
   // full bonus.
   F("Party size", 1.0 + Rules.SmallPartyBonus - Rules.SizePenaltyMax * size / (size + Rules.SizePenaltyHalfSize));
   if (size > 0)
   {
    double wFrac = (double)p.Troops.TotalWounded / size;
    F("Wounded troops", 1.0 - wFrac * Rules.WoundedPenaltyMax);
    // The prisoner share is capped at 1, so a party holding more prisoners than its own men takes
    // no more than PrisonerPenaltyMax.
    double pFrac = Math.Min(1.0, (double)p.Prisoners.TotalTroops / size);
    F("Prisoners", 1.0 - pFrac * Rules.PrisonerPenaltyMax);

    double foot = 0;
    int count = 0;
    foreach (var st in p.Troops.Stacks)
    {
     var u = C.UnitDef(st.UnitId);
     // A unit whose definition can't be found counts as normal pace (1.0).
     foot += st.Total * (u != null ? u.MapSpeed : 1.0);
     count += st.Total;
    }
    if (count > 0)
    {
     // The average troop pace is moved away from 1 by TroopPaceSpread, then clamped to 1 ±
     // MountedBonusMax. For example, an average of 1.2 with a spread of 0.5 gives 1.1.
     double ratio = 1.0 + (foot / count - 1.0) * Rules.TroopPaceSpread;
     F(ratio >= 1 ? "Mounted troops" : "Slow troops",
      Math.Max(1.0 - Rules.MountedBonusMax, Math.Min(1.0 + Rules.MountedBonusMax, ratio)));
    }
   }

   // Horses and wagons add their own factors.
   C.HorseSpeedFactors(p, F);

   if (p.StarvingDays > 0) F("Starving", 1.0 - Rules.StarvingPenalty);
   if (p.Morale < 25) F("Low morale", 1.0 - Rules.LowMoralePenalty);

   int scout = C.RoleSkill(p, PartyRole.Scout);
   // Each point of scout skill adds 0.1% speed, so skill 100 gives ×1.1.
   if (scout > 0) F("Scout: " + C.RoleHolder(p, PartyRole.Scout).Name, 1.0 + scout / 1000.0);
   if (C.HasRolePerk(p, PartyRole.Scout, "perk.scout.pathfinder")) F("Pathfinder", 1.05);

   // Perk effects apply to the player's clan only.
   if (p.ClanId == State.PlayerClanId)
   {
    F("Perks", 1.0 + C.PartyPerk(p, PerkEffect.PartySpeed));

    double footSpeed = C.PartyPerk(p, PerkEffect.FootSpeed);
    if (footSpeed > 0 && size > 0)
    {
     int onFoot = p.Troops.Heroes.Count;
     foreach (var st in p.Troops.Stacks)
      if (C.UnitDef(st.UnitId)?.Mounted != true) onFoot += st.Total;
     // The foot-speed perk is scaled by the share of men on foot. Heroes always count as on foot.
     F("Perks: on foot", 1.0 + footSpeed * onFoot / size);
    }

    if (tile.Speed < 1.0)
     F("Perks: rough ground", 1.0 + C.PartyPerk(p, PerkEffect.TerrainSpeed));
   }

   double weight = C.CargoWeight(p), cap = C.CargoCapacity(p);
   // An overloaded party slows in step with its load, down to a limit of ×0.6. For example, a
   // weight of 150 against a capacity of 100 gives ×0.667.
   if (weight > cap) F("Cargo overload", Math.Max(0.6, cap / weight));
   if (p.Id == State.PlayerPartyId && C.EscortingWagons()) F("Escorting wagons", 0.85);
   if (p.Id == State.PlayerPartyId) F("Difficulty", 1.0 + C.Settings.PlayerMapSpeedBonus);

   // The clamp applies after all factors, so the final speed can differ from the product of the
   // listed multipliers.
   b.Speed = Math.Max(Rules.MinSpeed, Math.Min(Rules.MaxSpeed, speed));
   return b;
  }

  /// <summary>How far the party can currently see, in kilometres.</summary>
  public double SightRange(Party p)
  {
   int scout = C.RoleSkill(p, PartyRole.Scout);
   double range = Rules.BaseSightRange
    * Nav.TerrainAt(p.Position).Sight
    * (1.0 + scout / 100.0)
    * (C.HasRolePerk(p, PartyRole.Scout, "perk.scout.keen_eye") ? 1.20 : 1.0)
    * (1.0 + C.PartyPerk(p, PerkEffect.Sight));
   // Each point of scout skill adds 1% sight range. The same skill also softens the night penalty.
   return range * NightSight(p, scout);
  }

  /// <summary>Night shortens sight; the scout's skill blunts the loss (see <see cref="DayNight.SightFactor"/>).
  /// Parties sheltered in a settlement are indoors and unaffected.</summary>
  public double NightSight(Party p, int scouting)
  {
   if (p == null || p.State == PartyState.InSettlement) return 1.0;
   return DayNight.SightFactor(State.Clock.Minute, scouting);
  }

  /// <summary>Sight factor for the player's own party right now.</summary>
  public double PlayerNightSight()
  {
   if (State.PlayerParty == null) return 1.0;
   return NightSight(State.PlayerParty, C.RoleSkill(State.PlayerParty, PartyRole.Scout));
  }

  public bool SetMoveOrder(Party p, OrderKind kind, Vec2 point, string targetId = "", string reason = "")
  {
   // A player shut in a besieged settlement cannot leave by order. The message is raised, and the
   // method returns false before any path is planned.
   if (p.Id == State.PlayerPartyId && p.State == PartyState.InSettlement
     && C.BesiegedAgainst(p, State.Settlements.Get(p.CurrentSettlementId)))
   {
    C.Raise(CampaignEventKind.Warning,
     "The besiegers have " + State.Settlements.Get(p.CurrentSettlementId).Name + " surrounded. Break out through their lines first.", false);
    return false;
   }

   var result = Nav.FindPath(p.Position, point);
   // Remember the order as given, not just the goal the pathfinder found: after the forced
   // replan at the first waypoint, the goal alone would pin every chasing order to its stale
   // departure-time position.
   var order = new MovementOrder
   {
    Kind = kind,
    Point = result.Success ? result.Goal : point,
    TargetId = targetId ?? "",
    IssuedAtMinute = State.Clock.Minute,
    Reason = reason ?? "",
    LastKnownTargetPosition = point
   };
   if (!result.Success)
   {
    if (p.Id == C.State.PlayerPartyId)
     C.Raise(CampaignEventKind.Unreachable, result.Message, false);
    return false;
   }
   // The raid and siege end only once the path has succeeded. A failed order leaves what the party
   // was doing untouched.
   C.CancelRaid(p, "new orders");
   C.EndPartySiege(p, "New orders lifted the siege.");
   if (p.State == PartyState.InSettlement) LeaveSettlementInternal(p);
   order.Path = result.Points;
   order.PathGoal = result.Goal;
   p.Order = order;
   if (result.GoalAdjusted && p.Id == State.PlayerPartyId)
    C.Raise(CampaignEventKind.PathAdjusted, result.Message, false);
   return true;
  }

  public void ClearOrder(Party p) { C.CancelRaid(p, "orders cancelled"); C.EndPartySiege(p, "Orders cancelled; siege lifted."); p.Order = new MovementOrder(); }

  internal void Repath(Party p, Vec2 goal)
  {
   var result = Nav.FindPath(p.Position, goal);
   // If replanning fails, the path is emptied but the order is kept. OnPathCompleted then decides
   // what happens next.
   if (!result.Success) { p.Order.Path.Clear(); p.Order.PathIndex = 0; return; }
   p.Order.Path = result.Points;
   p.Order.PathIndex = 0;
   p.Order.PathGoal = result.Goal;
  }

  /// <summary>
  /// A party with an empty id never moves.
  /// </summary>
  internal bool CanMove(Party p) => p.State == PartyState.Active && !string.IsNullOrEmpty(p.Id);

  internal List<MoveSegment> MoveParties(double hours)
  {
   var segs = new List<MoveSegment>();
   // The player's speed is worked out once per tick while the clan army is active. The player
   // party then moves at the army's pace, which is the slowest eligible member's, and does not
   // recompute it for each party.
   double? commandedSpeed = State.ClanArmy?.Active == true
    ? (double?)ComputeSpeed(State.PlayerParty).Speed
    : null;
   // Parties with an engage order move after everyone else, so the chase step at the end of their
   // path steers at where the target is after this tick's moves, not where it was before.
   foreach (var p in State.Parties.OrderBy(party =>
     party.Order.Kind == OrderKind.Engage ? 1 : 0)
     .ToList())
   {
    if (!CanMove(p)) continue;
    if (C.ClanArmyContains(p.Id) && C.ClanArmyPartyReserved(p.Id)) continue;
    if (C.KingdomArmyAwaitingRelease(p)) continue;
    if (p.Id == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Captive) continue;
    Vec2 from = p.Position;
    UpdateDynamicTarget(p);
    // The scout trains by the ground covered.
    var scout = C.RoleHolder(p, PartyRole.Scout);
    double scoutKm = 0;
    if (p.Order.Kind != OrderKind.None && p.Order.Kind != OrderKind.Hold && p.Order.HasPath)
    {
     // The next waypoint can stop being walkable after the path was planned. When that happens the
     // path is rebuilt to the same goal before any movement this tick.
     if (!Nav.LineWalkable(p.Position, p.Order.Path[p.Order.PathIndex]))
      Repath(p, p.Order.PathGoal);

     double speed = p.Id == State.PlayerPartyId && commandedSpeed.HasValue
      ? commandedSpeed.Value
      : ComputeSpeed(p).Speed;
     double remaining = speed * hours;
     // A party that finishes its waypoint path but still wants to chase gets up to two recatches per tick.
     int recatches = 0;
     // Caps the chase so a target behind blocked ground cannot cause endless replanning in one
     // tick. Each failed straight-line catch costs one replan, and after two the party just waits
     // for the next tick.
     while (recatches < 2)
     {
      while (remaining > 1e-9 && p.Order.HasPath)
      {
       Vec2 wp = p.Order.Path[p.Order.PathIndex];
       double d = Vec2.Distance(p.Position, wp);
       // The party may pass several waypoints in one tick. Distance left over after reaching a
       // waypoint carries on toward the next one.
       if (d <= remaining)
       {
        p.Position = wp;
        remaining -= d;
        scoutKm += d;
        p.Order.PathIndex++;
       }
       else
       {
        p.Position = Vec2.MoveTowards(p.Position, wp, remaining);
        scoutKm += remaining;
        remaining = 0;
       }
      }

      // An engage order ends at the target's last position, but the target keeps moving.
      var chased = ChasedTarget(p);
      if (remaining <= 1e-9 || chased == null) break;
      double gap = Vec2.Distance(p.Position, chased.Position);
      if (gap < 1e-6) break;
      if (Nav.LineWalkable(p.Position, chased.Position))
      {
       double step = Math.Min(remaining, gap);
       p.Position = Vec2.MoveTowards(p.Position, chased.Position, step);
       scoutKm += step;
       // The target was caught up to in the open, so its current spot becomes the remembered one.
       // Any later replan then starts from a fresh position.
       p.Order.LastKnownTargetPosition = chased.Position;
       break;
      }
      Repath(p, chased.Position);
      recatches++;
     }
    }
    C.ApplyRoleTraining(p, PartyRole.Scout, scout, scoutKm);

    // Covering ground builds Athletics.
    C.TrainAthleticsOnTheMarch(p, scoutKm);

    segs.Add(new MoveSegment { PartyId = p.Id, From = from, To = p.Position });
   }

   // Arrivals are handled after every party has moved this tick.
   foreach (var p in State.Parties.ToList())
    if (CanMove(p) && p.Order.Kind != OrderKind.None && !p.Order.HasPath)
    {
     if (C.ClanArmyContains(p.Id) && C.ClanArmyPartyReserved(p.Id)) continue;
     if (C.KingdomArmyAwaitingRelease(p)) continue;
     OnPathCompleted(p);
    }
   return segs;
  }

  /// <summary>Engage and follow orders track their target while it is seen; flee orders keep running from the threat.</summary>
  internal void UpdateDynamicTarget(Party p)
  {
   var o = p.Order;
   if (o.Kind == OrderKind.Engage || o.Kind == OrderKind.Follow)
   {
    var target = State.Parties.Get(o.TargetId);
    if (target == null || target.State == PartyState.Destroyed || target.State == PartyState.Disbanded)
    {
     if (p.Id == State.PlayerPartyId) C.Raise(CampaignEventKind.TargetLost, "The party you were following is gone.", true);
     ClearOrder(p);
     return;
    }
    // Military and kingdom army parties following the free player always keep track of them.
    bool marchingWithClanArm = o.Kind == OrderKind.Follow
     && (C.MilitaryPartyFor(p) != null || C.IsKingdomArmyParty(p))
     && target.Id == State.PlayerPartyId
     && State.Player.Activity != PlayerActivity.Captive;
    // A party marching with an AI army keeps track of the party it follows.
    bool marchesWithAiArmy = o.Kind == OrderKind.Follow
     && C.MarchesWithAiArmy(p, target);
    bool seen = (o.Kind == OrderKind.Follow && (marchingWithClanArm || marchesWithAiArmy))
     || CanSee(p, target);
    // A target inside a settlement is never seen, but its spot is still recorded. The follower
    // then heads to the gate, and its arrival reports where the target went.
    if (target.State == PartyState.InSettlement) { seen = false; o.LastKnownTargetPosition = target.Position; }

    if (seen)
    {
     o.TargetLost = false;
     o.LastKnownTargetPosition = target.Position;
     // The path is rebuilt only when the target has drifted more than RepathDistance from the
     // planned goal. This avoids running a full pathfind every tick while the target is in view.
     if (!o.HasPath || Vec2.Distance(o.PathGoal, target.Position) > Rules.RepathDistance)
      Repath(p, target.Position);
    }
    else if (!o.TargetLost)
    {
     o.TargetLost = true;
     Repath(p, o.LastKnownTargetPosition);
     if (p.Id == State.PlayerPartyId)
      C.Raise(CampaignEventKind.TargetLost, "Lost sight of " + target.Name + "; heading to its last known position.", false, target.Id);
    }
   }
   else if (o.Kind == OrderKind.Flee)
   {
    var threat = State.Parties.Get(o.ThreatId);
    if (threat == null || threat.State != PartyState.Active || !CanSee(p, threat))
    {
     // A fleeing party that can no longer see its threat finishes the path it already has. The
     // order is only cleared once it has nowhere left to run.
     if (!o.HasPath) ClearOrder(p);
     return;
    }
    // The escape route is refreshed at most once an in-game hour (60 minutes), unless the path has
    // run out.
    if (!o.HasPath || State.Clock.Minute - o.IssuedAtMinute >= 60)
    {
     // Run directly away from the threat, as far as a passable tile allows.
     Vec2 away = (p.Position - threat.Position).Normalized;
     // If the party stands exactly on the threat, there is no direction to flee in. A fixed
     // direction is used so it still runs.
     if (away.LengthSquared < 1e-9) away = new Vec2(1, 0);
     // The party aims 6 km away. TryNearestReachable then moves that point to passable ground.
     Vec2 want = p.Position + away * 6;
     if (Nav.TryNearestReachable(p.Position, want, out var spot)) Repath(p, spot);
     o.IssuedAtMinute = State.Clock.Minute;
    }
   }
  }

  /// <summary>The live party an engage order is steering at, when it still has one.</summary>
  private Party ChasedTarget(Party p)
  {
   var order = p.Order;
   if (order.Kind != OrderKind.Engage || order.TargetLost) return null;
   var target = State.Parties.Get(order.TargetId);
   return target != null && target.State == PartyState.Active && target.Id != p.Id
    ? target
    : null;
  }

  internal void OnPathCompleted(Party p)
  {
   var o = p.Order;
   switch (o.Kind)
   {
    case OrderKind.GoToSettlement:
    {
     var s = State.Settlements.Get(o.TargetId);
     // The 0.01 slack lets a path that ends right on the enter radius still count as arrived.
     if (s != null && Vec2.Distance(p.Position, s.Position) <= Rules.SettlementEnterRadius + 0.01)
     {
      // The order is cleared before entry is tried, so a refused party is left idle, not stuck
      // retrying.
      ClearOrder(p);
      TryEnterSettlement(p, s);
     }
     else ClearOrder(p);
     break;
    }
    case OrderKind.Engage:
    case OrderKind.Follow:
    {
     var target = State.Parties.Get(o.TargetId);
     if (o.TargetLost && !(target != null && target.State == PartyState.InSettlement
      && Vec2.Distance(p.Position, target.Position) <= Rules.SettlementEnterRadius + 0.01))
     {
      if (p.Id == State.PlayerPartyId)
       C.Raise(CampaignEventKind.TargetLost, "No trace of " + (target?.Name ?? "the target") + " at its last known position.", true, o.TargetId);
     }
     else if (target != null && target.State == PartyState.InSettlement)
     {
      if (p.Id == State.PlayerPartyId)
       C.Raise(CampaignEventKind.TargetLost, o.Kind == OrderKind.Follow
        ? target.Name + " went into " + State.Settlements.Get(target.CurrentSettlementId)?.Name + "."
        : target.Name + " has taken refuge in " + State.Settlements.Get(target.CurrentSettlementId)?.Name + ".", true, target.Id);
     }
     else break; // chasing a target in the open with no path left: rethink next tick
     ClearOrder(p);
     break;
    }
    case OrderKind.MoveToPoint:
     ClearOrder(p);
     if (p.Id == State.PlayerPartyId)
      C.Raise(CampaignEventKind.ArrivedAtDestination, "Arrived at destination.", false);
     break;
    case OrderKind.Raid:
     break;
    case OrderKind.Besiege:
     break;
    default:
     ClearOrder(p);
     break;
   }
   if (p.Id == State.PlayerPartyId) C.UpdatePlayerTimeStates();
  }

  public bool CanEnter(Party p, Settlement s)
  {
   // Only that hideout's own guard party may enter it.
   if (s.Type == SettlementType.Hideout)
    return !string.IsNullOrEmpty(p.HideoutGuardOf) && p.HideoutGuardOf == s.Id;
   var owner = State.Clans.Get(s.OwnerClanId);
   var clan = State.Clans.Get(p.ClanId);
   if (clan == null || clan.IsBandit) return false;
   if (C.IsSettlementBesieged(s) && (p.Kind == PartyKind.Villager || p.Kind == PartyKind.Caravan)) return false;
   if (C.SiegeForSettlement(s.Id)?.Stage == SiegeStage.Assault) return false;
   if (p.Id == State.PlayerPartyId && C.BesiegedAgainst(p, s)) return false;
   return !State.AreHostile(clan, owner);
  }

  internal void TryEnterSettlement(Party p, Settlement s)
  {
   // The gate may stop the party before it gets in.
   if (C.StopAtGate(p, s)) { C.StopPlayerAtGate(p, s); return; }
   if (!CanEnter(p, s))
   {
    if (p.Id == State.PlayerPartyId)
     C.Raise(CampaignEventKind.Warning, C.BesiegedAgainst(p, s) && !State.AreHostile(State.Clans.Get(p.ClanId), State.Clans.Get(s.OwnerClanId))
      ? s.Name + " is under siege. Break in through the besiegers' lines, or keep your distance."
      : s.Name + " won't open its gates to you.", true, s.Id);
    return;
   }
   p.State = PartyState.InSettlement;
   p.CurrentSettlementId = s.Id;
   p.Position = s.Position;
   if (p.Id == State.PlayerPartyId)
   {
    State.Player.MenuSettlementId = s.Id;
    State.Player.KeepAccessSettlementId = "";
    State.Player.Activity = PlayerActivity.InSettlement;
    C.RefreshContractOffers();
    C.Raise(CampaignEventKind.ArrivedAtSettlement, "Arrived at " + s.Name + ".", true, s.Id);
   }
   else C.OnAiEnteredSettlement(p, s);
  }

  internal void LeaveSettlementInternal(Party p)
  {
   if (p.State != PartyState.InSettlement) return;
   p.State = PartyState.Active;
   // Clearing the settlement id here matters, because other code reads an empty id as being in the
   // open.
   p.CurrentSettlementId = ""; // the party is in the open, not holed up in a hideout
   if (p.Id == State.PlayerPartyId)
   {
    State.Player.MenuSettlementId = "";
    State.Player.KeepAccessSettlementId = "";
    if (State.Crime != null) State.Crime.DisguisedSettlementId = ""; // the town clothes come off
    if (State.Player.Activity == PlayerActivity.InSettlement || State.Player.Activity == PlayerActivity.Waiting)
     State.Player.Activity = PlayerActivity.Idle;
   }
  }

  /// <summary>Whether the observer can see the target on the map.</summary>
  public bool CanSee(Party observer, Party target)
  {
   if (target.State == PartyState.InSettlement) return false;
   return Vec2.Distance(observer.Position, target.Position) <= SightRange(observer);
  }

  internal void UpdateVisibility()
  {
   var player = State.PlayerParty;
   if (player == null) return;
   bool info = State.Settings.FullInformation;

   // The player's own party is the only observer.
   var observers = State.ActiveParties.Where(x => x.Id == player.Id).ToList();
   var sights = observers.Select(o => SightRange(o)).ToList();

   foreach (var other in State.Parties)
   {
    if (other.Id == player.Id) continue;
    bool active = other.State == PartyState.Active || other.State == PartyState.Engaged;
    bool seenNow = false;
    for (int i = 0; i < observers.Count && !seenNow; i++)
     seenNow = observers[i].State != PartyState.Destroyed
       && other.State != PartyState.InSettlement
       && Vec2.Distance(observers[i].Position, other.Position) <= sights[i];
    // Own caravans, military parties and kingdom armies are always known, as is everything under
    // full information; others when seen or near one of the player's settlements.
    bool visible = active && (IsPlayerCaravan(other) || C.IsPlayerMilitaryParty(other)
     || C.IsKingdomArmyParty(other) || info || seenNow
     || IsNearOwnedSettlement(other));

    // A sighting is only ever marked not visible here, never removed. ExpireSightings removes it
    // later.
    this.State.PlayerSightings.TryGetValue(other.Id, out var s);
    if (visible)
    {
     if (s == null) { s = new Sighting { PartyId = other.Id }; this.State.PlayerSightings[other.Id] = s; }
     s.Position = other.Position;
     s.SeenAtMinute = this.State.Clock.Minute;
     s.CurrentlyVisible = true;
     // Report a rough number, not an exact count.
     s.EstimatedStrength = EstimateCount(C.PartyCombatants(other));
    }
    else if (s != null) s.CurrentlyVisible = false;
   }

   C.NoteHeroesMet();
  }

  /// <summary>Is the party within reach of a settlement the player's clan owns?</summary>
  internal bool IsNearOwnedSettlement(Party p)
  {
   double r = Rules.BaseSightRange * 0.75;
   foreach (var s in State.Settlements)
   {
    bool allied = s.OwnerClanId == State.PlayerClanId;
    if (allied && Vec2.Distance(s.Position, p.Position) <= r) return true;
   }
   return false;
  }

  /// <summary>What the player's scouts would report as a headcount. Buckets:
  /// 1-5 exact, 6-20 to the nearest 5, above that to the nearest 10.</summary>
  public static int EstimateCount(int n)
  {
   if (n <= 5) return n;
   // Math.Round uses banker's rounding, so midpoints go to the even multiple. For example, 8 → 10,
   // 13 → 15, 25 → 20 and 35 → 40.
   if (n <= 20) return (int)System.Math.Round(n / 5.0) * 5;
   return (int)System.Math.Round(n / 10.0) * 10;
  }

  internal void ExpireSightings()
  {
   // Sightings fade at the expiry line. Old memory of parties that no longer exist goes too.
   long cutoff = State.Clock.Minute - (long)(Rules.SightingExpiryHours * 60);
   // The ids are copied to a list first so the dictionary can be edited while looping.
   foreach (var key in State.PlayerSightings.Values
    .Where(s => !s.CurrentlyVisible && s.SeenAtMinute < cutoff)
    .Select(s => s.PartyId).ToList()) State.PlayerSightings.Remove(key);
   foreach (var id in State.PlayerSightings.Keys.ToList())
   {
    var p = State.Parties.Get(id);
    if (p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded)
     State.PlayerSightings.Remove(id);
   }
  }

  /// <summary>Whether the player knows of this party: their own party, their caravans, military and
  /// garrison parties, kingdom armies, and parties currently sighted or remembered as quest targets.</summary>
  public bool IsKnownToPlayer(Party p)
  {
   return p.Id == State.PlayerPartyId || IsPlayerCaravan(p) || C.IsPlayerMilitaryParty(p)
    || C.IsPlayerGarrisonParty(p) || C.IsKingdomArmyParty(p)
     || (State.PlayerSightings.TryGetValue(p.Id, out var s) && (s.CurrentlyVisible || IsQuestQuarry(p.Id)));
  }

  /// <summary>Whether an active quest, or an active contract with no progress yet, targets this party.</summary>
  internal bool IsQuestQuarry(string partyId)
  {
    return State.Quests?.Quests?.Any(q => q != null
      && q.Status == QuestStatus.Active
      && q.TargetPartyId == partyId) == true
     || State.Contracts?.Any(c => c.Status == ContractStatus.Active
      && c.Progress == 0
      && c.TargetPartyId == partyId) == true;
  }

  public bool IsPlayerCaravan(Party p)
   => p != null && p.Kind == PartyKind.Caravan && p.ClanId == State.PlayerClanId
      && string.IsNullOrEmpty(p.MerchantTownId)
      && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;
 }
}
