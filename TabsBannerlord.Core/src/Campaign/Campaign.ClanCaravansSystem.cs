using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>
/// Trade – AI clans with the gold for it fit out caravans of their own, guarded
/// by their culture's merchant escort, and run them from their own towns.
/// </summary>
internal sealed class ClanCaravansSystem
{
    private readonly Campaign C;
    internal ClanCaravansSystem(Campaign host) { C = host; }

    private CampaignState State => C.State;
    private ContentDatabase Content => C.Content;

    // ------------------------------------------------------------ save migration

    /// <summary>ClanCaravanDue on saves made before it existed: idempotent.</summary>
    public void EnsureClanCaravanFields()
    {
        if (State.ClanCaravanDue == null) { State.ClanCaravanDue = new SortedDictionary<string, long>(System.StringComparer.Ordinal); State.Touch(); }
    }

    // ------------------------------------------------------------ identity

    /// <summary>A clan caravan: a caravan party whose caravan record is flagged ClanCaravan.</summary>
    public bool IsClanCaravan(Party p) => p != null && p.Kind == PartyKind.Caravan && C.CaravanFor(p)?.ClanCaravan == true;

    /// <summary>The clan's own active caravans.</summary>
    public IEnumerable<CaravanState> ClanCaravans(string clanId)
        => State.Caravans.Where(c => c.ClanCaravan && c.IsActive && c.OwnerClanId == clanId);

    /// <summary>An AI clan: not bandits, not eliminated, not the player's clan.</summary>
    internal static bool AiClan(Clan clan, string playerClanId)
        => clan != null && !clan.IsBandit && !clan.IsEliminated && clan.Id != playerClanId;

    // ------------------------------------------------------------ the fit-out

    /// <summary>How many the clan runs at once: one, or two once it holds 30,000 gold.</summary>
    public int ClanCaravanLimit(Clan clan) => clan == null ? 0 : (clan.Gold < 30000 ? 1 : 2);

    /// <summary>The town the clan's caravan trades from: its own open-market town
    /// first, else the nearest open-market town it is not hostile to, measured from
    /// its first holding. Null for a clan with nowhere.</summary>
    public Settlement ClanCaravanHome(Clan clan)
    {
        if (clan == null) return null;
        var covered = State.Settlements.Where(s => s.OwnerClanId == clan.Id && s.Type == SettlementType.Town
                                                   && s.Market?.Stock != null && s.Market.Initialized
                                                   && !C.IsSettlementBesieged(s)
                                                   && !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId))).OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        // Every covered town is owned by the clan itself, so the hostility test only drops one
        // when a clan counts as hostile to itself; with no such town the search falls through to
        // any open market.
        var proven = covered.FirstOrDefault();
        if (proven != null) return proven;
        // Distance is measured from the clan's lowest-Id non-hideout holding, so the choice stays
        // stable when several holdings exist.
        var seat = State.Settlements.Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout).OrderBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        if (seat == null) return null;
        var reachable = State.Settlements.Where(s => s.Type == SettlementType.Town
                                                     && s.Market?.Stock != null && s.Market.Initialized
                                                     && !C.IsSettlementBesieged(s)
                                                     && !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId)))
                                         .OrderBy(s => Vec2.Distance(seat.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        return reachable;
    }

    /// <summary>Gold out of the clan's own pocket right now: the fit-out float plus
    /// the guards' recruit cost, priced from the culture's own troop roster.</summary>
    public long ClanCaravanCost(Clan clan, Settlement home)
    {
        // MaxValue makes any gold check against this cost fail rather than pass for a missing clan
        // or home.
        if (clan == null || home == null) return long.MaxValue;
        var guards = C.MerchantCaravanEscort(clan.CultureId, 16); // (unit, count)
        // Example: a float of 1,500 plus 10 guards at 40 and 6 at 90 gives 1,500 + 400 + 540 =
        // 2,440.
        return 1500 + guards.Sum(e => (long)(C.UnitDef(e.Item1)?.RecruitCost ?? 0) * e.Item2);
    }

    /// <summary>Empty when the clan can run one now: an AI clan, a living leader, a
    /// town or castle of its own, under its caravan limit, a market to trade from,
    /// guards its culture can muster, and enough gold above the purse floor.</summary>
    public string ClanCaravanReason(Clan clan)
    {
        if (!AiClan(clan, State.PlayerClanId)) return "Only AI clans run their own caravans this way.";
        var leader = State.Heroes.Get(clan.LeaderHeroId);
        if (leader == null || leader.State == HeroState.Dead) return "The clan has no leader.";
        if (!State.Settlements.Any(s => s.OwnerClanId == clan.Id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)))
            return "The clan holds no town or castle.";
        // Checked before the home and cost lookups, which scan every settlement.
        if (ClanCaravans(clan.Id).Count() >= ClanCaravanLimit(clan)) return "The clan already runs as many caravans as it can.";
        var home = ClanCaravanHome(clan);
        if (home == null) return "There is no town to trade from.";
        if (C.MerchantCaravanEscort(clan.CultureId, 16).Count == 0) return "Nobody to guard a caravan.";
        // The clan must keep 5,000 after paying; with a cost of 2,440 it needs at least 7,440
        // gold.
        if (clan.Gold < 5000 + ClanCaravanCost(clan, home)) return "The clan cannot spare the money.";
        return "";
    }

    /// <summary>Fits one out at the clan's home town: the float and the guards from
    /// the culture's merchant escort, paid from the clan's gold, with the next
    /// fit-out due ten days on.</summary>
    internal Party FormClanCaravan(Clan clan)
    {
        // Assumes ClanCaravanReason returned empty, so home is not null here.
        var home = ClanCaravanHome(clan);
        var rng = State.Random.Get("clancaravans");
        var now = State.Clock.Minute;
        var party = new Party
        {
            Id = State.Ids.Allocate("party"), Name = clan.Name + " caravan", Kind = PartyKind.Caravan, ClanId = clan.Id,
            HomeSettlementId = home.Id, State = PartyState.InSettlement, CurrentSettlementId = home.Id, Position = home.Position,
            Gold = 1500, Morale = 50, CreatedAtMinute = now, NextThinkMinute = now,
            WaitUntilMinute = now + 60 * rng.Range(1, 13),
        };
        long spent = 0;
        foreach (var (unitId, count) in C.MerchantCaravanEscort(clan.CultureId, 16))
        {
            party.Troops.Add(unitId, count);
            spent += (long)(C.UnitDef(unitId)?.RecruitCost ?? 0) * count;
        }
        var caravan = new CaravanState
        {
            Id = State.Ids.Allocate("caravan"), PartyId = party.Id, OwnerClanId = clan.Id, HomeSettlementId = home.Id,
            StartedMinute = now, ClanCaravan = true,
        };
        // The charge uses the actual guards added, which matches ClanCaravanCost only while the
        // escort list is the same both times.
        State.Transact(clan, -(1500 + spent), LedgerAccount.Trade, "Fitted out " + party.Name);
        State.Parties.Add(party);
        State.Caravans.Add(caravan);
        C.ResupplyCaravan(party, home);
        // 14,400 minutes is ten days at 1,440 per day.
        State.ClanCaravanDue[clan.Id] = now + 14400;
        State.AddLog(LogCategory.Economy, clan.Name + " sent out a caravan from " + home.Name + ".", party.Id, clan.Id, home.Id);
        State.Touch();
        return party;
    }

    /// <summary>A clan caravan heads home when it is down to fewer than eight
    /// healthy troops or carries more than 4,500 gold.</summary>
    internal bool ClanCaravanShouldGoHome(Party p) => p.Troops.TotalHealthy < 8 || p.Gold > 4500;

    /// <summary>At home: gold above the float goes to the clan, a short float is
    /// topped up from what the clan can spare, and missing guards are hired back
    /// up to full strength as far as the clan's purse allows.</summary>
    internal void SettleClanCaravan(Party p, CaravanState c, Settlement home)
    {
        var clan = State.Clans.Get(c.OwnerClanId);
        if (clan == null || !AiClan(clan, State.PlayerClanId)) return;
        if (p.Gold > 1500)
        {
            long profit = p.Gold - 1500;
            p.Gold = 1500;
            // Profit that would push clan gold past long.MaxValue is dropped, but the caravan
            // float is still cut back to 1,500 and the log still reports it.
            if (clan.Gold <= long.MaxValue - profit)
                State.Transact(clan, profit, LedgerAccount.Trade, "Profit from " + p.Name);
            State.AddLog(LogCategory.Economy, p.Name + " brought " + profit + " denars home to " + clan.Name + ".", p.Id, clan.Id, home.Id);
        }
        else if (p.Gold < 1500 && clan.Gold > 5000)
        {
            // Never takes the clan below 5,000: with 5,600 gold and a caravan holding 900, only
            // 600 of the missing 600 is paid; with 5,300, only 300.
            long topUp = Math.Min(1500 - p.Gold, clan.Gold - 5000);
            State.Transact(clan, -topUp, LedgerAccount.Trade, "Funds for " + p.Name);
            p.Gold += topUp;
        }
        // Counts wounded troops too, so only troops actually gone are replaced.
        int missing = 16 - p.Troops.TotalTroops;
        if (missing > 0)
        {
            int hired = 0;
            foreach (var (unitId, count) in C.MerchantCaravanEscort(clan.CultureId, missing))
            {
                long price = Math.Max(0, C.UnitDef(unitId)?.RecruitCost ?? 0);
                // Each stack is capped by what the clan can pay above 5,000 at that moment, and
                // gold falls as earlier stacks are hired, so later stacks may get fewer or none.
                // Free units are always taken in full.
                int take = price == 0 ? count : (int)Math.Min(count, Math.Max(0L, clan.Gold - 5000) / price);
                if (take > 0)
                {
                    p.Troops.Add(unitId, take);
                    State.Transact(clan, -take * price, LedgerAccount.Recruitment, "Guards for " + p.Name);
                    hired += take;
                }
            }
            if (hired > 0)
                State.AddLog(LogCategory.Economy, p.Name + " hired " + hired + " new guards at " + home.Name + ".", p.Id, home.Id);
        }
        State.Touch();
    }

    /// <summary>Keeps a clan caravan in order: a living, guarded one whose home is
    /// gone or hostile moves to the clan's current home; one left without guards or
    /// without its clan is broken up and marked lost, and the clan waits twenty days
    /// before the next. True when the home changed or the caravan was lost.</summary>
    internal bool ReconcileClanCaravan(CaravanState c)
    {
        var party = State.Parties.Get(c.PartyId);
        var clan = State.Clans.Get(c.OwnerClanId);
        bool alive = party != null && party.Kind == PartyKind.Caravan && party.ClanId == c.OwnerClanId
                     && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded;
        // Only a live caravan with guards whose clan is still an AI clan is kept; everything else
        // below is written off.
        if (alive && party.Troops.TotalTroops > 0 && AiClan(clan, State.PlayerClanId))
        {
            var home = State.Settlements.Get(c.HomeSettlementId);
            // Only a missing or hostile home triggers a move; a besieged or marketless home is
            // kept.
            if (home == null || State.AreHostile(clan, State.Clans.Get(home.OwnerClanId)))
            {
                var next = ClanCaravanHome(clan);
                // If no better home exists the caravan keeps its current one and reports no
                // change.
                if (next != null && next.Id != c.HomeSettlementId) { c.HomeSettlementId = next.Id; party.HomeSettlementId = next.Id; return true; }
            }
            return false;
        }
        if (alive) // no guards left, or its clan gone
        {
            // Troops, gold and cargo are emptied before destruction so nothing carries over to a
            // captor or a loot split.
            party.Troops.Stacks.Clear();
            party.Gold = 0;
            party.Cargo.Clear();
            OutcomeCommitter.DestroyParty(C, party, AiClan(clan, State.PlayerClanId) ? "no guards left" : "its clan is no more");
        }
        c.Status = "Lost";
        c.CargoCosts.Clear();
        if (AiClan(clan, State.PlayerClanId))
            State.ClanCaravanDue[clan.Id] = Math.Max(State.ClanCaravanDue.TryGetValue(clan.Id, out var lost) ? lost : 0L, State.Clock.Minute + 28800);
        State.AddLog(LogCategory.Economy, (party?.Name ?? "A clan caravan") + " was lost.", c.PartyId, c.OwnerClanId);
        return true;
    }

    // ------------------------------------------------------------ the daily pass

    internal void DailyClanCaravans()
    {
        EnsureClanCaravanFields();
        foreach (var clan in State.Clans.Where(x => AiClan(x, State.PlayerClanId)).OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
        {
            if (!State.ClanCaravanDue.TryGetValue(clan.Id, out var due))
            {
                // Staggered off the Id rather than the shared RNG, two to thirteen days out.
                State.ClanCaravanDue[clan.Id] = State.Clock.Minute + ((2 + (long)(StableHash.Fnv1a64("clan-caravan|" + clan.Id) % 12)) * 1440);
                State.Touch();
                continue;
            }
            // A clan past its due time but not yet able keeps retrying every day, since the due
            // time only moves forward when a caravan forms or is lost.
            if (State.Clock.Minute < due || ClanCaravanReason(clan).Length > 0) continue;
            FormClanCaravan(clan);
        }
    }
}
