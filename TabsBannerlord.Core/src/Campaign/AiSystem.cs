/*
 * Drives every party the player does not control by scoring candidate tasks and carrying out the
 * best one. RunAi walks all parties and limits each one through its NextThinkMinute. Think gathers
 * visible hostiles and handles defending a besieged fort or resting in a settlement. Otherwise it
 * collects kind-specific options, adds a possible attack on the player, sorts them, may keep the
 * previous task, applies the chosen task's Apply closure and records the decision.
 * OnAiEnteredSettlement runs on arrival, spending clan gold on recruits and food and setting a
 * waiting time. All state lives in the host Campaign; random draws share its "ai" stream.
 */
namespace TabsBannerlord.Core.Campaign
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TabsBannerlord.Core.Common;
    using TabsBannerlord.Core.Content;
    using TabsBannerlord.Core.State;
    using AiOption = TabsBannerlord.Core.Campaign.Campaign.AiOption;

    // ai system
    sealed class AiSystem
    {
        /// <summary>
        /// The only field. Every property below reads through this host, so the system keeps no
        /// state of its own.
        /// </summary>
        readonly Campaign C;
        internal AiSystem(Campaign host) { C = host; }
        ContentDatabase Content { get { return C.Content; } }
        World.NavGrid Nav { get { return C.Nav; } }
        CampaignRules Rules { get { return C.Rules; } }
        CampaignState State { get { return C.State; } }

        internal void RunAi()
        {
            long now = State.Clock.Minute;
            // Iterates over a copy of the party list, so parties added or removed while thinking
            // do not disturb the loop.
            foreach (Party p in State.Parties.ToList())
            {
                if (p.Id == State.PlayerPartyId || p.AiFrozen) continue;
                if (p.Kind == PartyKind.SiegeDefender) continue;
                // Only skips merged parties whose army has its own AI; a merged party without one
                // still thinks for itself.
                if (C.IsMergedIntoArmy(p) && C.AiArmyOf(p) != null) continue; // merged parties are driven by the army's AI
                if (p.State != PartyState.Active && p.State != PartyState.InSettlement) continue;
                // Clan army members think normally unless their slot is reserved.
                if (C.ClanArmyContains(p.Id)) { if (C.ClanArmyPartyReserved(p.Id)) continue; }
                // An active party with no order skips the time check and rethinks on every call;
                // the throttle applies only to parties with an order or inside a settlement.
                if (p.Order.Kind != OrderKind.None || p.State != PartyState.Active)
                    if (now < p.NextThinkMinute && !SightedPlayer(p)) continue; // scripted order, unless the player shows up
                long interval = (long)(Rules.AiThinkIntervalHours * 60);
                // The offset is fixed per party id, which spreads parties over different minutes.
                // Example: a 2-hour interval and StepMinutes 10 give 120 minutes plus an offset of
                // 0 to 29.
                long stagger = (long)(StableHash.Fnv1a64(p.Id) % (ulong)Math.Max(1, Rules.StepMinutes * 3)); // align to steps; offset per party
                p.NextThinkMinute = now + interval + stagger;
                Think(p);
            }
        }

        internal void Think(Party p)
        {
            var options = new List<AiOption>();
            Clan clan = State.Clans.Get(p.ClanId);
            // Uses the strength of the army head, so a merged party weighs its whole army. The
            // 0.01 floor keeps the ratios in AddFleeOrFight finite.
            double myStrength = Math.Max(0.01, C.MapStrength(C.ArmyHead(p)));
            var hostiles = new List<(Party party, double strength, double dist)>();

            // What the party can see: hostiles.
            if (p.State == PartyState.Active)
            {
                foreach (Party other in State.Parties)
                {
                    if (other.Id == p.Id || other.State != PartyState.Active || !State.AreHostile(p, other) || !C.CanSee(p, other)) continue;
                    // A captive player is not a threat or a target.
                    if (other.Id == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Captive) continue;
                    if (C.IsMergedIntoArmy(other)) continue; // absorbed; the army is the threat
                    // Each entry carries the strength and distance that AddFleeOrFight turns into
                    // scores.
                    hostiles.Add((other, C.MapStrength(other), Vec2.Distance(p.Position, other.Position)));
                }
            }

            // Parties at a settlement defend it when it is besieged, or rest until their waiting time is over.
            if (p.State == PartyState.InSettlement)
            {
                Clan defendingClan = State.Clans.Get(p.ClanId);
                // Only a lord outside any military party defends, and only in a fort whose siege
                // is still being prepared or ready.
                if (p.Kind == PartyKind.Lord && C.MilitaryPartyFor(p) == null && DefendsUnderSiege(p, defendingClan, out Settlement underSiegeFort))
                {
                    // Tops food up to one day's need from the fort's stock. A party already
                    // holding enough takes nothing.
                    double need = C.DailyFoodNeed(p) - p.Food;
                    if (need > 0) p.Food += C.TakeSettlementFood(underSiegeFort, need);
                    // This option has no Apply, so the party stays put. The return skips all other
                    // options, including attacking the player.
                    Record(p, new List<AiOption>{ new AiOption { Task = "Defend " + underSiegeFort.Name, Score = 3,
                        Detail = "under siege" } }, 0);
                    return;
                }
                // WaitUntilMinute is set by OnAiEnteredSettlement on arrival.
                if (State.Clock.Minute < p.WaitUntilMinute)
                {
                    Record(p, new List<AiOption>{ new AiOption { Task = "Resting", Score = 1,
                        Detail = "in " + State.Settlements.Get(p.CurrentSettlementId)?.Name } }, 0);
                    return;
                }
            }

            switch (p.Kind)
            {
                case PartyKind.Bandit: BanditOptions(p, myStrength, hostiles, options); break;
                case PartyKind.Villager: VillagerOptions(p, myStrength, hostiles, options); break;
                case PartyKind.Caravan: C.CaravanOptions(p, myStrength, hostiles, options); break;
                case PartyKind.Garrison: C.GarrisonsSystem.Options(p, myStrength, hostiles, options); break;
                case PartyKind.Lord:
                    // A lord answering a kingdom call follows kingdom army logic. A lord attached
                    // to a military party follows military logic. Otherwise LordOptions applies.
                    if (C.ClanArmyContains(p.Id) && State.ClanArmy.Members.Any(member => member.KingdomCall && member.PartyId == p.Id)) C.KingdomArmyOptions(p, clan, myStrength, hostiles, options);
                    else if (C.MilitaryPartyFor(p) != null) C.MilitaryOptions(p, clan, myStrength, hostiles, options);
                    else LordOptions(p, clan, myStrength, hostiles, options);
                    break;
            }

            // Runs after the kind-specific builders so it can see any flee option and replace a
            // duplicate engage option against the player.
            AttackPlayerOption(p, myStrength, options);
            // With nothing to choose, no order changes and the previous decision record stays.
            if (options.Count == 0) return;
            // Ties are broken by ordinal task name, so equal scores always pick the same task.
            options = options.OrderByDescending(o => o.Score).ThenBy(o => o.Task, StringComparer.Ordinal).ToList();
            int chosen = 0;
            string prev = p.Ai.Task;
            // Hysteresis for parties already under an order: a different best task is overridden
            // by the previous one when that one scores at least 85% of the best. Example: best
            // 1.2, previous 1.05 ≥ 1.02, so the party keeps its task and the oscillation count
            // grows. Attacking the player and previous flee tasks are never held back.
            if (options[0].Task != prev && options.Count > 1 && p.Order.Kind != OrderKind.None && !options[0].AttacksPlayer)
            {
                int keep = options.FindIndex(o => o.Task == prev);
                // keep > 0 excludes a previous task that is no longer offered (index -1).
                if (keep > 0 && options[keep].Score >= options[0].Score * 0.85 && !prev.StartsWith("Flee", StringComparison.Ordinal))
                {
                    chosen = keep; p.Ai.OscillationCount++;
                }
            }
            // Options without Apply only change the recorded task.
            options[chosen].Apply?.Invoke();
            Record(p, options, chosen);
        }

        // A party inside a besieged fort of its own faction stays to defend it.
        bool DefendsUnderSiege(Party p, Clan clan, out Settlement fort)
        {
            // fort is still assigned when the method returns false, so callers must use it only on
            // true.
            fort = State.Settlements.Get(p.CurrentSettlementId);
            SiegeState s = fort == null ? null : C.SiegeForSettlement(fort.Id);
            if (s == null || (s.Stage != SiegeStage.Preparing && s.Stage != SiegeStage.Ready)) return false;
            return clan != null && State.FactionOf(clan) == State.FactionOf(State.Clans.Get(fort.OwnerClanId));
        }

        /// <summary>
        /// Builds the decision from the chosen option and keeps the first four entries as
        /// alternatives. Callers pass a sorted list, so these are the top scores. PreviousTask is
        /// read before p.Ai is replaced.
        /// </summary>
        internal void Record(Party p, List<AiOption> options, int chosen)
        {
            AiDecision d = new AiDecision { Task = options[chosen].Task, Reason = options[chosen].Detail ?? "",
                AtMinute = State.Clock.Minute, PreviousTask = p.Ai.Task, OscillationCount = p.Ai.OscillationCount };
            foreach (AiOption o in options.Take(4))
                d.Alternatives.Add(new AiAlternative { Task = o.Task, Score = Math.Round(o.Score, 3), Detail = o.Detail ?? "" });
            p.Ai = d;
        }

        // Shared by all kinds: escape greater threats, engage lesser ones.
        internal void AddFleeOrFight(Party p, double myStrength, List<(Party party, double strength, double dist)> hostiles, List<AiOption> options, bool canEngage)
        {
            // Hostiles are taken nearest first, ties broken by id, and each hostile yields at most
            // one option.
            foreach ((Party t, double s, double d) in hostiles.OrderBy(x => x.dist).ThenBy(x => x.party.Id, StringComparer.Ordinal))
            {
                // r above 1 means this party is stronger than the hostile.
                double r = myStrength / Math.Max(0.01, s);
                Party target = t;
                if (r < Rules.FleeStrengthRatio)
                {
                    // Closer and stronger threats score higher. Example: r 0.5 at distance 2 gives
                    // 2 × (1 + 4/6) ≈ 3.33, so the option scores about 4.83. Beyond distance 6
                    // only the ratio counts.
                    double score = 1.0 / r * (1.0 + Math.Max(0, 6.0 - d) / 6.0);
                    options.Add(new AiOption
                    {
                        Task = "Flee " + target.Name,
                        Score = 1.5 + score,
                        Detail = string.Format("threat {0} ratio {1:0.00} at {2:0.0}", target.Name, r, d),
                        Apply = () =>
                        {
                            // Any raid in progress is called off before the flee order replaces
                            // the current order.
                            C.CancelRaid(p, "withdrawing from a threat", notify: true);
                            p.Order = new MovementOrder { Kind = OrderKind.Flee, ThreatId = target.Id, IssuedAtMinute = State.Clock.Minute - 60 };
                        }
                    });
                }
                else if (canEngage && r >= Rules.EngageStrengthRatio && target.DisengagedUntilMinute <= State.Clock.Minute)
                {
                    // Targets that are still disengaged after a fight are left alone.
                    options.Add(new AiOption
                    {
                        Task = "Engage " + target.Name,
                        Score = 1.0 + Math.Min(3, r) / 2.0 + Math.Max(0, 6.0 - d) / 12.0,
                        Detail = string.Format("prey {0} ratio {1:0.00} at {2:0.0}", target.Name, r, d),
                        Apply = () => C.SetMoveOrder(p, OrderKind.Engage, target.Position, target.Id, "ai")
                    });
                }
            }
        }

        /// <summary>
        /// Adds a fixed score of 5.0 for attacking the player. That is above any engage option from
        /// AddFleeOrFight, whose maximum is 3.0.
        /// </summary>
        internal void AttackPlayerOption(Party p, double myStrength, List<AiOption> options)
        {
            Party me = State.PlayerParty;
            if (!MayAttackPlayer(p, me) || !OutmatchesPlayer(p, myStrength, me)) return;
            // A party that sees a threat large enough to flee from does not turn on the player.
            if (options.Any(o => o.Task.StartsWith("Flee ", StringComparison.Ordinal))) return;
            string task = "Engage " + me.Name;
            // Removes the ordinary engage option against the player so only this flagged one
            // remains.
            options.RemoveAll(o => o.Task == task);
            // Used only for the detail text.
            double ratio = myStrength / Math.Max(0.01, C.MapStrength(me));
            options.Add(new AiOption
            {
                Task = task,
                Score = 5.0,
                AttacksPlayer = true,
                Detail = string.Format("prey {0} ratio {1:0.00} at {2:0.0}", me.Name, ratio, Vec2.Distance(p.Position, me.Position)),
                Apply = () => C.SetMoveOrder(p, OrderKind.Engage, me.Position, me.Id, "ai")
            });
        }

        /// <summary>
        /// Lets RunAi break a party's waiting time when the player comes into view. Returns false
        /// when the party is fleeing or already engaging the player, so it is not re-woken on every
        /// step.
        /// </summary>
        internal bool SightedPlayer(Party p)
        {
            Party me = State.PlayerParty;
            if (!MayAttackPlayer(p, me) || p.Order.Kind == OrderKind.Flee || (p.Order.Kind == OrderKind.Engage && p.Order.TargetId == me.Id)) return false;
            double myStrength = Math.Max(0.01, C.MapStrength(C.ArmyHead(p)));
            return OutmatchesPlayer(p, myStrength, me);
        }

        // Only active bandits and lords go after the player.
        bool MayAttackPlayer(Party p, Party me)
        {
            return me != null && (p.Kind == PartyKind.Bandit || p.Kind == PartyKind.Lord) && p.State == PartyState.Active;
        }

        bool OutmatchesPlayer(Party p, double myStrength, Party me)
        {
            // Requires strictly greater strength. A disengaged, captive or merged player is
            // ignored.
            return me.State == PartyState.Active && State.Player.Activity != PlayerActivity.Captive && !C.IsMergedIntoArmy(me) && me.DisengagedUntilMinute <= State.Clock.Minute &&
                   State.AreHostile(p, me) && C.CanSee(p, me) && myStrength > C.MapStrength(me);
        }

        internal void BanditOptions(Party p, double myStrength, List<(Party party, double strength, double dist)> hostiles, List<AiOption> options)
        {
            // Bandits may engage any hostile weak enough.
            AddFleeOrFight(p, myStrength, hostiles, options, canEngage: true);
            Settlement home = State.Settlements.Get(p.HomeSettlementId);
            // Return home only once the bandit is more than 1.5 patrol radii away from it.
            if (home != null && Vec2.Distance(p.Position, home.Position) > Rules.PatrolRadius * 1.5)
                options.Add(new AiOption { Task = "Return to hideout", Score = 0.6, Detail = home.Name,
                    Apply = () => C.SetMoveOrder(p, OrderKind.Patrol, home.Position, "", "home") });
            // Patrol is offered only when idle (0.5) or already patrolling (0.3). Without a home,
            // the bandit patrols around its current spot.
            if (p.Order.Kind == OrderKind.None || p.Order.Kind == OrderKind.Patrol) options.Add(new AiOption { Task = "Patrol", Score = p.Order.Kind == OrderKind.None ? 0.5 : 0.3,
                Detail = "around " + (home?.Name ?? "camp"), Apply = () => PatrolNear(p, home?.Position ?? p.Position) });
        }

        internal void VillagerOptions(Party p, double myStrength, List<(Party party, double strength, double dist)> hostiles, List<AiOption> options)
        {
            // Villagers never engage and only flee.
            AddFleeOrFight(p, myStrength, hostiles, options, canEngage: false);
            Settlement home = State.Settlements.Get(p.HomeSettlementId);
            Settlement boundTown = State.Settlements.Get(home?.BoundTo ?? "");
            // Without a home, only flee options remain.
            if (home == null) return;
            if (p.State == PartyState.InSettlement)
            {
                // At home the target is the bound town; anywhere else it is home. At home with no
                // bound town, no travel option is added.
                Settlement dest = p.CurrentSettlementId == home.Id ? boundTown : home;
                if (dest != null) options.Add(new AiOption { Task = "Travel to " + dest.Name, Score = 0.8, Detail = "trade run",
                    Apply = () => C.SetMoveOrder(p, OrderKind.GoToSettlement, dest.Position, dest.Id, "trade") });
            }
            else if (p.Order.Kind == OrderKind.None)
            {
                // Resuming on the map heads to the bound town first and falls back to home.
                Settlement dest = boundTown ?? home;
                options.Add(new AiOption { Task = "Travel to " + dest.Name, Score = 0.7, Detail = "resume trade run",
                    Apply = () => C.SetMoveOrder(p, OrderKind.GoToSettlement, dest.Position, dest.Id, "trade") });
            }
        }

        internal void LordOptions(Party p, Clan clan, double myStrength, List<(Party party, double strength, double dist)> hostiles, List<AiOption> options)
        {
            // When the host offers army options, the lord adds only flee options and returns.
            if (C.AiArmyOptions(p, myStrength, options)) { AddFleeOrFight(p, myStrength, hostiles, options, canEngage: false); return; }
            bool underOwnSiege = State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id);
            // Engaging is disabled while this lord is besieging, or while it has fewer combatants
            // than half the recruit threshold.
            AddFleeOrFight(p, myStrength, hostiles, options, canEngage: !underOwnSiege && C.PartyCombatants(p) >= Rules.LordRecruitThreshold / 2);
            int troops = C.PartyCombatants(p);
            // Enterable settlements, nearest first.
            var towns = State.Settlements.Where(s => s.Type != SettlementType.Hideout && C.CanEnter(p, s)).OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
            var owned = towns.Where(s => s.OwnerClanId == p.ClanId).ToList();
            int wanted = C.AiLordRecruitTarget(p);
            // belowDesired compares against 60% of the target. Example: a target of 100 means
            // below 60 troops.
            bool belowThreshold = troops < Rules.LordRecruitThreshold, belowDesired = troops < (int)(wanted * 0.6);
            if (belowThreshold || belowDesired)
            {
                // Requires more than 50 clan gold. Below the threshold, clan upkeep must be
                // affordable; otherwise the party must be able to grow.
                if (towns.Count > 0 && (clan?.Gold ?? 0) > 50 && (belowThreshold ? C.ClanCanAffordUpkeep(clan, 0) : C.LordCanGrowParty(p, 0)))
                {
                    // Prefers the nearest town with an available slot the relations allow, then
                    // the nearest own settlement open for village recruitment, then any open one.
                    Settlement target = towns.FirstOrDefault(s => s.Recruits.Any(r => r.Available && C.RecruitSlotRelationReason(s, r, p.ClanId).Length == 0))
                        ?? owned.FirstOrDefault(s => C.VillageRecruitmentReason(s).Length == 0)
                        ?? towns.FirstOrDefault(s => C.VillageRecruitmentReason(s).Length == 0);
                    if (target != null)
                    {
                    // Example: with threshold 20 and 10 troops, the score is 1.2 + 0.5 = 1.7.
                    // Above the threshold with 50 of 100 wanted, it is 0.35 + 0.175 = 0.525.
                    options.Add(new AiOption { Task = "Recruit at " + target.Name, Score = belowThreshold ? 1.2 + (double)(Rules.LordRecruitThreshold - troops) / Rules.LordRecruitThreshold
                            : 0.35 + 0.35 * (wanted - troops) / Math.Max(1d, wanted), Detail = string.Format("{0} / {1} troops", troops, wanted),
                        Apply = () => GoToSettlementAi(p, target) });
                    }
                }
            }
            // Resupply is triggered below one and a half days of food and always targets the
            // nearest enterable settlement.
            if (p.Food < C.DailyFoodNeed(p) * 1.5 && towns.Count > 0)
            {
                Settlement target = towns[0];
                options.Add(new AiOption { Task = "Resupply at " + target.Name, Score = 1.1, Detail = string.Format("food {0:0.0}", p.Food),
                    Apply = () => GoToSettlementAi(p, target) });
            }
            if (p.State == PartyState.InSettlement || p.Order.Kind == OrderKind.None || p.Order.Kind == OrderKind.Patrol)
            {
                // Patrol near a random own settlement, else near the nearest one.
                Settlement anchor = owned.Count > 0
                    ? owned[C.RandomInt("ai", 0, owned.Count)]
                    : towns.FirstOrDefault();
                // Idle lords score 0.5 and patrolling lords 0.25, so any other need outranks a
                // patrol.
                options.Add(new AiOption { Task = "Patrol", Score = p.Order.Kind == OrderKind.None ? 0.5 : 0.25,
                    Detail = "near " + (anchor?.Name ?? "here"), Apply = () => PatrolNear(p, anchor?.Position ?? p.Position) });
            }
            C.LordRaidOptions(p, clan, myStrength, hostiles, options);
            C.LordSiegeOptions(p, clan, myStrength, hostiles, options);
            C.FeastsSystem.FeastAiOptions(p, options);
        }

        internal void GoToSettlementAi(Party p, Settlement s)
        {
            // Needed because a party already inside would otherwise get a move order that never
            // produces an arrival.
            if (p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id)
                OnAiEnteredSettlement(p, s); // already inside; arrival logic will not fire again
            else
                C.SetMoveOrder(p, OrderKind.GoToSettlement, s.Position, s.Id, "ai");
        }

        internal void PatrolNear(Party p, Vec2 anchor)
        {
            RandomStream rs = State.Random.Get("ai");
            // Up to eight random points are drawn, 2 to PatrolRadius from the anchor at a uniform
            // angle. The first passable one reachable from the party wins. If all fail, no order
            // is issued and the current order stands.
            for (int tries = 0; tries < 8; tries++)
            {
                double a = rs.Range(0, Math.PI * 2), dist = rs.Range(2, Rules.PatrolRadius);
                Vec2 dest = anchor + new Vec2(Math.Cos(a) * dist, Math.Sin(a) * dist);
                if (Nav.IsPassable(dest) && Nav.SameComponent(p.Position, dest))
                {
                    C.SetMoveOrder(p, OrderKind.Patrol, dest, "", "patrol");
                    return;
                }
            }
        }

        internal void OnAiEnteredSettlement(Party p, Settlement s)
        {
            // Kingdom army and military parties have their own arrival handling and return early.
            if (C.IsKingdomArmyParty(p)) { C.KingdomArmySettlementArrival(p, s); return; }
            if (C.MilitaryPartyFor(p) != null) { C.MilitarySettlementArrival(p, s); return; }
            Clan clan = State.Clans.Get(p.ClanId);
            if (p.Kind == PartyKind.Lord && clan != null)
            {
                // Example: size limit 80, recruit target 60 and 55 troops leave 5 slots.
                int maximum = Math.Min(C.PartySizeLimit(p), C.AiLordRecruitTarget(p));
                int availableSlots = maximum - p.Troops.TotalTroops;
                foreach (RecruitSlot r in s.Recruits.Where(r => r.Available).ToList())
                {
                    if (C.RecruitSlotRelationReason(s, r, p.ClanId).Length > 0) continue;
                    if (availableSlots <= 0) break;
                    UnitDef u = C.UnitDef(r.UnitId);
                    // Keeps a 100-gold reserve beyond the recruit cost. A missing unit or a too
                    // costly unit skips only this slot.
                    if (u == null || clan.Gold < u.RecruitCost + 100) continue;
                    double extraUpkeep = u.DailyWage + Rules.FoodPerTroopPerDay * u.FoodUse * Rules.FoodPrice;
                    // Daily upkeep that cannot be afforded ends recruiting entirely, unlike the
                    // skips above.
                    if (C.PartyCombatants(p) < Rules.LordRecruitThreshold ? !C.ClanCanAffordUpkeep(clan, extraUpkeep) : !C.LordCanGrowParty(p, extraUpkeep)) break;
                    // Each slot yields one troop and is then marked taken.
                    State.Transact(clan, -u.RecruitCost, LedgerAccount.Recruitment, p.Name + " recruits " + u.Name + " at " + s.Name);
                    p.Troops.Add(u.Id, 1);
                    r.Available = false;
                    availableSlots--;
                }
                // a party left with almost no fighters raises an emergency levy of the culture's basic troop
                // at its own settlement
                if (C.PartyCombatants(p) < 3 && s.OwnerClanId == p.ClanId && C.VillageRecruitmentReason(s).Length == 0)
                {
                    // Cultures without a basic troop raise no levy.
                    string basic = Content.Cultures.Get(s.CultureId)?.BasicTroop;
                    if (basic != null)
                    {
                        p.Troops.Add(basic, Rules.LordEmergencyLevy);
                        State.AddLog(LogCategory.Recruitment, $"{p.Name} raised an emergency levy of {Rules.LordEmergencyLevy} at {s.Name}.", p.Id, s.Id);
                    }
                }
                // Buys up to a week of food minus what is carried, capped by the settlement's
                // stock.
                double need = Math.Min(C.SettlementFood(s), C.DailyFoodNeed(p) * 7 - p.Food);
                if (need > 0)
                {
                    // Cost rounds up. Example: 3.2 food at price 2 costs 7. The purchase is
                    // all-or-nothing and needs 50 gold spare.
                    long cost = (long)Math.Ceiling(need * C.FoodPrice(s));
                    if (clan.Gold >= cost + 50) { State.Transact(clan, -cost, LedgerAccount.Food, p.Name + " buys food at " + s.Name); p.Food += C.TakeSettlementFood(s, need); }
                }
                // Drawn from the shared "ai" stream, so the result depends on how many draws came
                // before it.
                p.WaitUntilMinute = State.Clock.Minute + C.RandomInt("ai", 2, 7) * 60;
                // The host or a guest of a feast here stays on until it is over.
                C.FeastsSystem.FeastArrival(p, s);
            }
            else if (p.Kind == PartyKind.Caravan) C.CaravanTradeArrival(p, s);
            else if (p.Kind == PartyKind.Villager)
            {
                // Villagers wait a random number of hours before the trade arrival is handled.
                p.WaitUntilMinute = State.Clock.Minute + C.RandomInt("ai", 3, 9) * 60;
                C.VillageTradeArrival(p, s);
            }
        }
    }
}
