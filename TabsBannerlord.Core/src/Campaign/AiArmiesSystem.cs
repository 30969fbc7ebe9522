/*
 * Runs the kingdom armies of the campaign from State.KingdomArmies, which holds the list of armies
 * and an AttachedTo map. Each army records its marshal's party and hero, its member parties, its
 * cohesion and whether the player rides with it. EnsureKingdomArmyFields has to set up and
 * initialize that state first, because the daily pass does nothing until Initialized is set. Once
 * per new day, DailyKingdomArmies prunes members, wears down cohesion and disbands failing armies,
 * and every third day it calls FormAiArmies. Lord AI asks AiArmyOptions for army duties, while the
 * join and leave commands together with MaintainPlayerArmyFollow keep the player's follow order in
 * step with the marshal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

// Kingdom armies: a kingdom at war gathers its free lords behind a marshal,
// who then leads the army against enemy holdings it is strong enough to
// besiege. The player, as a vassal or mercenary of the realm, may march with
// such an army; while doing so the marshal decides where the warband goes.
internal sealed class AiArmiesSystem
{
    /// <summary>
    /// Holds the host Campaign given to the constructor; every piece of state and every shared
    /// helper is reached through it.
    /// </summary>
    private readonly Campaign C;

    internal AiArmiesSystem(Campaign host)
    {
        C = host;
    }

    private CampaignRules Rules => C.Rules;

    private CampaignState State => C.State;

    /// <summary>
    /// Can be called any number of times: it fills only the containers that are missing and calls
    /// Touch only when something changed. Setting LastDay to today on first setup means the first
    /// daily pass cannot run before the next day.
    /// </summary>
    public void EnsureKingdomArmyFields()
    {
        bool dirty = false;
        if (State.KingdomArmies == null) { State.KingdomArmies = new KingdomArmiesState(); dirty = true; }
        var ka = State.KingdomArmies;
        if (ka.Armies == null) { ka.Armies = new List<AiArmy>(); dirty = true; }
        if (ka.AttachedTo == null) { ka.AttachedTo = new SortedDictionary<string, string>(StringComparer.Ordinal); dirty = true; }
        if (!ka.Initialized) { ka.Initialized = true; ka.LastDay = State.Clock.Day; dirty = true; }
        if (dirty) State.Touch();
    }

    /// <summary>
    /// When no state exists this returns a new empty list that is not stored, so anything added to
    /// it is lost; it suits reading only.
    /// </summary>
    public List<AiArmy> AiArmies => State.KingdomArmies?.Armies ?? new List<AiArmy>();

    /// <summary>
    /// Returns the first matching army. The player matches any army with PlayerJoined set, whether
    /// or not the player's id is in MemberPartyIds.
    /// </summary>
    public AiArmy AiArmyOf(Party p)
        => p == null ? null : AiArmies.FirstOrDefault(a =>
            a.LeaderPartyId == p.Id || a.MemberPartyIds.Contains(p.Id)
            || (a.PlayerJoined && p.Id == State.PlayerPartyId));

    /// <summary>
    /// JoinAiArmyReason refuses a second join, so at most one army should carry PlayerJoined.
    /// </summary>
    public AiArmy PlayerAiArmy => AiArmies.FirstOrDefault(a => a.PlayerJoined);

    /// <summary>p rides with leader's own army (war member, or the player).</summary>
    internal bool MarchesWithAiArmy(Party p, Party leader)
    {
        var a = AiArmies.FirstOrDefault(x => x.LeaderPartyId == leader?.Id);
        return a != null && p != null
            && (a.MemberPartyIds.Contains(p.Id)
                || (a.PlayerJoined && p.Id == State.PlayerPartyId));
    }

    /// <summary>p is the marshal or a member of the army the player marches with.</summary>
    internal bool PlayerMarchesWith(Party p)
    {
        var a = PlayerAiArmy;
        return a != null && p != null && (p.Id == a.LeaderPartyId || a.MemberPartyIds.Contains(p.Id));
    }

    internal bool LiveLordParty(Party p)
        => p != null && p.Kind == PartyKind.Lord
           && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;

    /// <summary>
    /// minimum is the least number of combatants the party must have. The player's own party and
    /// every party of the player's clan are excluded, as is any party already busy in a military
    /// party, clan army, AI army, encounter, siege it leads, or raid.
    /// </summary>
    internal bool FreeForArmy(Party p, string kingdomId, int minimum)
    {
        if (!LiveLordParty(p) || p.Id == State.PlayerPartyId || p.ClanId == State.PlayerClanId || p.AiFrozen)
            return false;
        var clan = State.Clans.Get(p.ClanId);
        var leader = State.Heroes.Get(p.LeaderHeroId);
        return clan != null && !clan.IsEliminated && clan.KingdomId == kingdomId
               && leader != null && leader.CanFight && leader.ClanId == clan.Id
               && (p.State == PartyState.Active || p.State == PartyState.InSettlement)
               && string.IsNullOrEmpty(p.EncounterId)
               && C.MilitaryPartyFor(p) == null
               && !C.ClanArmyContains(p.Id)
               && AiArmyOf(p) == null
               && C.PartyCombatants(p) >= minimum
               && !State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id)
               && p.ActiveRaid == null;
    }

    /// <summary>
    /// True when the kingdom holds a War stance on either side of a stance record and
    /// KnownDiplomacyFaction accepts the other party to it.
    /// </summary>
    internal bool KingdomAtWar(string kingdomId) => State.Stances.Any(s =>
        s.Stance == Stance.War && ((s.A == kingdomId && C.KnownDiplomacyFaction(s.B))
                                   || (s.B == kingdomId && C.KnownDiplomacyFaction(s.A))));

    /// <summary>Live strength of an army: its leader, its members near the
    /// leader, and the player when riding with it.</summary>
    public double AiArmyStrength(AiArmy army)
    {
        var leader = State.Parties.Get(army?.LeaderPartyId ?? "");
        if (leader == null) return 0;
        // Only members within three battle radii of the marshal count; with a radius of 2, a
        // member 7 away adds nothing.
        double reach = Rules.JoinBattleRadius * 3;
        double s = C.PartyStrength(leader);
        foreach (var id in army.MemberPartyIds)
        {
            var m = State.Parties.Get(id);
            if (LiveLordParty(m) && Vec2.Distance(m.Position, leader.Position) <= reach)
                s += C.PartyStrength(m);
        }
        if (army.PlayerJoined && State.PlayerParty != null
            && Vec2.Distance(State.PlayerParty.Position, leader.Position) <= reach)
            s += C.PartyStrength(State.PlayerParty);
        return s;
    }

    /// <summary>
    /// An army counts as gathered two days after forming whatever happens. Before that, every live
    /// member must be within twice the battle radius of the leader. With no live members, All is
    /// true, so the army is gathered at once.
    /// </summary>
    internal bool AiArmyGathered(AiArmy army, Party leader)
        => State.Clock.Day - army.FormedDay >= 2
           || army.MemberPartyIds.Select(id => State.Parties.Get(id))
                .Where(LiveLordParty)
                .All(m => Vec2.Distance(m.Position, leader.Position) <= Rules.JoinBattleRadius * 2);

    internal void DailyKingdomArmies()
    {
        var ka = State.KingdomArmies;
        // Runs at most once per game day, and never before EnsureKingdomArmyFields has initialized
        // the state.
        if (ka == null || !ka.Initialized || ka.LastDay >= State.Clock.Day) return;
        ka.LastDay = State.Clock.Day;
        State.Touch();
        // Iterates over a copy because DisbandAiArmy removes armies from ka.Armies inside this
        // loop.
        foreach (var army in ka.Armies.ToList())
        {
            var leader = State.Parties.Get(army.LeaderPartyId);
            // Members that are gone or have left the realm drop out.
            army.MemberPartyIds.RemoveAll(id =>
            {
                var m = State.Parties.Get(id);
                // When the party is missing, LiveLordParty is false, so the right-hand side is
                // never evaluated and m is not dereferenced.
                return !LiveLordParty(m) || State.Clans.Get(m.ClanId)?.KingdomId != army.KingdomId;
            });
            // New armies start at 100 and lose 4 a day, so an army the player never joins runs out
            // of cohesion on its 25th daily pass.
            army.Cohesion = Math.Max(0, army.Cohesion - 4);
            // A vassal riding with the realm's army earns a little influence each day.
            if (army.PlayerJoined && State.PlayerClan?.KingdomId == army.KingdomId)
                C.AddPoliticalInfluence(State.PlayerClan, 0.5);
            // Checks run in order and the first reason that applies is the one reported. A marshal
            // party now led by a different hero also ends the army.
            string end = !LiveLordParty(leader) || State.Heroes.Get(army.LeaderHeroId)?.CanFight != true
                || leader.LeaderHeroId != army.LeaderHeroId
                    ? "its marshal has fallen"
                : !KingdomAtWar(army.KingdomId) ? "the war is over"
                : army.Cohesion <= 0 ? "its cohesion is spent"
                : army.MemberPartyIds.Count == 0 && !army.PlayerJoined ? "its lords have gone"
                : "";
            if (end.Length > 0) DisbandAiArmy(army, end);
        }
        // Every third day, kingdoms at war without an army try to form one.
        if (State.Clock.Day % 3 != 0) return;
        FormAiArmies(false);
    }

    /// <summary>One formation pass over every kingdom at war that has no
    /// army: the ruler's clan leader, else the strongest free lord, gathers
    /// up to five of the kingdom's free lords within reach (force=true lowers
    /// the thresholds, waives the influence cost and widens the reach).
    /// Returns the armies formed.</summary>
    internal int FormAiArmies(bool force)
    {
        var ka = State.KingdomArmies; int formed = 0;
        // Kingdoms are visited in ordinal id order, so formation results do not depend on storage
        // order.
        foreach (var kingdom in State.Kingdoms.Where(k => !k.IsEliminated && KingdomAtWar(k.Id))
                                               .OrderBy(k => k.Id, StringComparer.Ordinal))
        {
            // A kingdom holds at most one army at a time.
            if (AiArmies.Any(a => a.KingdomId == kingdom.Id)) continue;
            // A marshal needs 20 combatants and 20 clan influence. With force set, 5 combatants
            // are enough and influence is not checked.
            var candidates = State.Parties.Where(p => FreeForArmy(p, kingdom.Id, force ? 5 : 20)
                && (force || (State.Clans.Get(p.ClanId)?.Influence ?? 0) >= 20)).ToList();
            var ruler = C.ServiceRuler(kingdom.Id);
            // The party led by the ruler clan's own leader comes first, then the strongest party,
            // then the lowest id breaks ties.
            var marshal = candidates
                .OrderByDescending(p => ruler != null && p.ClanId == ruler.Id
                                        && State.Clans.Get(p.ClanId)?.LeaderHeroId == p.LeaderHeroId ? 1 : 0)
                .ThenByDescending(C.PartyStrength)
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (marshal == null) continue;
            // Members need 10 combatants (3 when forced) and must be within StrategicRange(18) (60
            // when forced). The nearest five are taken, with ties broken by id.
            var muster = State.Parties.Where(p => p.Id != marshal.Id
                && FreeForArmy(p, kingdom.Id, force ? 3 : 10)
                && Vec2.Distance(p.Position, marshal.Position) <= C.StrategicRange(force ? 60 : 18))
                .OrderBy(p => Vec2.Distance(p.Position, marshal.Position))
                .ThenBy(p => p.Id, StringComparer.Ordinal).Take(5).ToList();
            // When no lord is available to muster, no army forms and the marshal's clan keeps its
            // influence.
            if (muster.Count == 0) continue;
            var lead = State.Clans.Require(marshal.ClanId);
            // The influence cost is charged only after the muster succeeds, and it is paid by the
            // marshal's clan.
            if (!force) lead.Influence -= 20;
            formed++;
            var army = new AiArmy
            {
                Id = State.Ids.Allocate("army"),
                KingdomId = kingdom.Id,
                LeaderPartyId = marshal.Id,
                LeaderHeroId = marshal.LeaderHeroId,
                MemberPartyIds = muster.Select(p => p.Id).ToList(),
                FormedDay = State.Clock.Day,
                Cohesion = 100,
            };
            ka.Armies.Add(army);
            foreach (var m in muster) m.NextThinkMinute = 0;
            marshal.NextThinkMinute = 0;
            string marshalName = State.Heroes.Get(marshal.LeaderHeroId)?.Name;
            string who = string.Join(", ", muster.Select(m => State.Heroes.Get(m.LeaderHeroId)?.Name ?? m.Name));
            State.AddLog(LogCategory.Politics,
                $"{marshalName} of {lead.Name} gathers an army of {kingdom.Name}: {who}.",
                marshal.Id, kingdom.Id);
            // The player hears of it only when of the realm and near enough to join.
            var playerP = State.PlayerParty;
            // The notice requires the player's clan to belong to the kingdom and the player's
            // party to be within StrategicRange(18) of the marshal; the log entry above is written
            // in every case.
            if (State.PlayerClan?.KingdomId == kingdom.Id && playerP != null
                && playerP.State != PartyState.Destroyed
                && Vec2.Distance(playerP.Position, marshal.Position) <= C.StrategicRange(18))
                C.Raise(CampaignEventKind.Info,
                    $"{marshalName} of {lead.Name} gathers an army of {kingdom.Name}: {who}. "
                    + "Ride to them and march with the army from Realm → Army.", false, marshal.Id);
        }
        return formed;
    }

    internal void DisbandAiArmy(AiArmy army, string why)
    {
        // Removing the army first means AiArmyOf no longer finds it for the former members.
        State.KingdomArmies.Armies.Remove(army);
        foreach (var p in army.MemberPartyIds.Select(id => State.Parties.Get(id)).Where(LiveLordParty))
        {
            // Only Follow orders aimed at this marshal are cleared; any other order a member holds
            // stays in place.
            if (p.Order.Kind == OrderKind.Follow && p.Order.TargetId == army.LeaderPartyId)
                C.ClearOrder(p);
            p.NextThinkMinute = 0;
        }
        string name = State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal";
        State.AddLog(LogCategory.Politics, $"The army of {name} has broken up: {why}.", army.LeaderPartyId);
        // The player is told only when riding with the army; otherwise the break-up appears only
        // in the politics log.
        if (army.PlayerJoined)
        {
            var pp = State.PlayerParty;
            if (pp != null && pp.Order.Kind == OrderKind.Follow && pp.Order.TargetId == army.LeaderPartyId)
                C.ClearOrder(pp);
            C.Raise(CampaignEventKind.Info,
                $"The army of {name} has broken up ({why}). Your warband is your own again.",
                false, army.LeaderPartyId);
        }
        State.Touch();
    }

    // Army duties come before a lord's ordinary choices: members follow the
    // marshal; the marshal gathers, supplies and then leads the army against
    // the nearest town or castle it is strong enough to besiege. Returns true
    // when the duty replaces the ordinary choices.
    internal bool AiArmyOptions(Party p, double strength, List<Campaign.AiOption> options)
    {
        // The player's party is skipped here; MaintainPlayerArmyFollow steers it instead.
        var army = AiArmyOf(p);
        if (army == null || p.Id == State.PlayerPartyId) return false;
        var leader = State.Parties.Get(army.LeaderPartyId);
        if (leader == null) return false;
        // A member's duty replaces its ordinary choices, so it returns true. Every marshal branch
        // returns false, so the marshal's options compete by score with its ordinary ones: 2.4 to
        // gather, 2.5 to supply, 3.2 to besiege, against 2.9 for members.
        if (p.Id != leader.Id)
        {
            // A war member follows the marshal between battles.
            if (leader.State == PartyState.InSettlement)
                options.Add(new Campaign.AiOption
                {
                    Task = "Wait for the army", Score = 2.9,
                    Detail = $"outside {State.Settlements.Get(leader.CurrentSettlementId)?.Name}",
                    Apply = () => C.ClearOrder(p),
                });
            else
                options.Add(new Campaign.AiOption
                {
                    Task = "March with the army", Score = 2.9,
                    Detail = $"following {State.Heroes.Get(leader.LeaderHeroId)?.Name ?? leader.Name}",
                    Apply = () =>
                    {
                        // An existing Follow order on this marshal is left alone instead of being
                        // reissued on every think.
                        if (p.Order.Kind != OrderKind.Follow || p.Order.TargetId != leader.Id)
                            C.SetMoveOrder(p, OrderKind.Follow, leader.Position, leader.Id, "army");
                    },
                });
            return true;
        }
        // A marshal already besieging keeps to its siege.
        if (State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id)) return false;
        // While the army is still gathering, the marshal is offered only to hold position, with no
        // supply or siege option.
        if (!AiArmyGathered(army, p))
        {
            options.Add(new Campaign.AiOption
            {
                Task = "Gather the army", Score = 2.4,
                Detail = $"{army.MemberPartyIds.Count} lords on their way",
                Apply = () => C.ClearOrder(p),
            });
            return false;
        }
        // Supply is sought when food falls below five days' need. If no settlement qualifies,
        // nothing is added and no siege is considered on this think either.
        if (p.Food < C.DailyFoodNeed(p) * 5)
        {
            var market = State.Settlements
                .Where(s => s.Type != SettlementType.Hideout && C.CanEnter(p, s) && C.SettlementFood(s) > 0)
                .OrderBy(s => Vec2.Distance(s.Position, p.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            if (market != null)
                options.Add(new Campaign.AiOption
                {
                    Task = $"Supply the army at {market.Name}", Score = 2.5,
                    Detail = $"food {p.Food:0.0}",
                    Apply = () => C.AiSystem.GoToSettlementAi(p, market),
                });
            return false;
        }
        double force = AiArmyStrength(army);
        // A target must be a town or castle within StrategicRange(30) whose defenders the army
        // outmatches by a quarter. For example, 400 defender strength needs an army strength of at
        // least 500. SiegeOrderReason must also be empty.
        var target = State.Settlements
            .Where(s => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                && Vec2.Distance(s.Position, p.Position) <= C.StrategicRange(30)
                && force >= C.SiegeDefenderStrength(s) * 1.25
                && C.SiegeOrderReason(p, s).Length == 0)
            .OrderBy(s => Vec2.Distance(s.Position, p.Position))
            .ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        if (target != null)
        {
            // The target is recorded as soon as the option is built, even if the AI then chooses a
            // different option.
            army.TargetSettlementId = target.Id;
            options.Add(new Campaign.AiOption
            {
                Task = $"Lead the army against {target.Name}", Score = 3.2,
                Detail = $"army strength {force:0}",
                Apply = () => C.OrderSiege(p, target),
            });
        }
        return false;
    }

    /// <summary>Empty when the player may march with that army — a vassal or
    /// mercenary of its realm, free to ride with it.</summary>
    public string JoinAiArmyReason(string armyId)
    {
        var army = AiArmies.FirstOrDefault(a => a.Id == armyId);
        if (army == null) return "That army has broken up.";
        // Checks run in order and the first failure's message is returned, beginning with the
        // general free-to-act check.
        var why = C.RequireFree();
        if (!why.Ok) return why.Message;
        var clan = State.PlayerClan;
        var service = State.ClanService;
        if (clan?.KingdomId != army.KingdomId || service == null || service.Kind == ClanServiceKind.Independent)
            return $"Only vassals and mercenaries of {State.Kingdoms.Get(army.KingdomId)?.Name ?? "its realm"} may march with this army.";
        if (State.PlayerHero?.CanFight != true) return "You're not fit to lead right now.";
        if (State.ClanArmy?.Active == true) return "Disband your own army first.";
        if (PlayerAiArmy != null) return "You're already marching with an army.";
        var leader = State.Parties.Get(army.LeaderPartyId);
        var pp = State.PlayerParty;
        // The player must be within twice the battle radius of the marshal's party to join.
        if (leader == null || pp == null || Vec2.Distance(pp.Position, leader.Position) > Rules.JoinBattleRadius * 2)
            return $"Ride to {State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal"}'s army first.";
        return "";
    }

    public CommandResult JoinAiArmy(string armyId)
    {
        string reason = JoinAiArmyReason(armyId);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        // First cannot fail here, because JoinAiArmyReason has just confirmed that the army
        // exists.
        var army = AiArmies.First(a => a.Id == armyId);
        army.PlayerJoined = true;
        army.PlayerJoinedDay = State.Clock.Day;
        // Joining restores 10 cohesion, capped at 100; an army at 95 goes to 100.
        army.Cohesion = Math.Min(100, army.Cohesion + 10);
        // Sets the follow order straight away instead of waiting for the next maintenance call.
        MaintainPlayerArmyFollow();
        State.Touch();
        return CommandResult.Success($"You march with the army of {State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal"}. "
            + "Your warband follows the marshal and joins the army's battles; leave from Realm → Army.");
    }

    public CommandResult LeaveAiArmy()
    {
        var army = PlayerAiArmy;
        if (army == null) return CommandResult.Fail("You're not marching with an army.");
        army.PlayerJoined = false;
        army.PlayerJoinedDay = -1;
        var pp = State.PlayerParty;
        // Only a Follow order aimed at this marshal is cleared, so an order the player has issued
        // since then is kept.
        if (pp != null && pp.Order.Kind == OrderKind.Follow && pp.Order.TargetId == army.LeaderPartyId)
            C.ClearOrder(pp);
        State.Touch();
        return CommandResult.Success("You leave the army.");
    }

    /// <summary>While on an AI army the player's warband rides with the
    /// marshal's party; they rejoin between battles.</summary>
    internal void MaintainPlayerArmyFollow()
    {
        var army = PlayerAiArmy;
        var pp = State.PlayerParty;
        if (army == null || pp == null) return;
        var leader = State.Parties.Get(army.LeaderPartyId);
        // A marshal party that is gone or no longer a live lord party ends the whole army, with
        // the usual break-up messages.
        if (!LiveLordParty(leader)) { DisbandAiArmy(army, "its marshal has fallen"); return; }
        // When the player is captured or the warband is lost, the player is detached quietly
        // without a message, and the army itself goes on.
        if (State.Player.Activity == PlayerActivity.Captive
            || pp.State == PartyState.Destroyed || pp.State == PartyState.Disbanded)
        { army.PlayerJoined = false; army.PlayerJoinedDay = -1; State.Touch(); return; }
        // Nothing changes while the warband is in a settlement, engaged, or inside an encounter.
        if (pp.State != PartyState.Active || !string.IsNullOrEmpty(pp.EncounterId)) return;
        // While the marshal is in a settlement or engaged, the follow order is dropped so the
        // warband waits instead of trailing the marshal in.
        if (leader.State == PartyState.InSettlement || leader.State == PartyState.Engaged)
        {
            if (pp.Order.Kind == OrderKind.Follow && pp.Order.TargetId == leader.Id) C.ClearOrder(pp);
            return;
        }
        // Between battles the follow order is reissued if it was lost or points elsewhere, which
        // rejoins the warband to the marshal.
        if (pp.Order.Kind != OrderKind.Follow || pp.Order.TargetId != leader.Id)
            C.SetMoveOrder(pp, OrderKind.Follow, leader.Position, leader.Id, "army");
    }

    /// <summary>Empty unless the player rides with an AI army, whose marshal
    /// holds their orders.</summary>
    internal string MarchingWithArmyReason()
    {
        // A non-empty result names the marshal who holds the player's orders and tells the player
        // how to leave.
        var army = PlayerAiArmy;
        return army == null ? ""
            : $"You march with {State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal"}'s army. "
            + "Leave it first (Realm → Army).";
    }
}
