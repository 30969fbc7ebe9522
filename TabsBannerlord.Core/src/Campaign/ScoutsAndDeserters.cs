/*
 * Runs the tavern scouting trade: each town offers a weekly list of scouts, one can be paid to
 * visit a foreign town or castle, and an hourly tick turns the trip into an intelligence report.
 * Offers and reports come from random streams seeded from the campaign id and keyed by town and
 * week or by mission id, so recomputing them gives the same results. That is why ScoutHireReason
 * and HireScout can each rebuild the list and find the same offer by index. The other members
 * expect the scouting state that EnsureScoutingFields creates to be present.
 */
namespace TabsBannerlord.Core.Campaign;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using static TabsBannerlord.Core.State.LedgerAccount;

/// <summary>
/// Index is the slot in the week's list and stays the same when other slots are hired.
/// </summary>
public sealed class ScoutOffer
{
    public string Name = "";
    public int Index;
    public int Rating;
    public long Price;
}

internal sealed class ScoutingSystem
{
    private readonly Campaign C; internal ScoutingSystem(Campaign host) { C = host; }
    private CampaignState State => C.State;

    internal const int OffersPerTavern = 3;
    internal const int MaximumRating = 5;
    internal const int MaximumMissions = 6;
    internal const double ScoutSpeed = 7;
    internal const double WatchHours = 6;

    /// <summary>
    /// Both tables are indexed by star rating; slot 0 is never read, because ratings are at least 1
    /// wherever they are used.
    /// </summary>
    private static readonly long[] Prices = { 0, 45, 110, 200, 320, 480 };
    private static readonly double[] Spread = { 0, 0.45, 0.3, 0.18, 0.1, 0.04 };

    /// <summary>
    /// Fills in every missing collection, including the unit lists of delivered reports and of
    /// reports still held by missions, so later code can use them without null checks.
    /// </summary>
    internal void EnsureScoutingFields()
    {
        if (State.Scouting == null) State.Scouting = new ScoutingState();
        var f = State.Scouting;
        if (f.Missions == null) f.Missions = new List<ScoutMissionState>();
        if (f.Reports == null) f.Reports = new SortedDictionary<string, ScoutReportState>(StringComparer.Ordinal);
        if (f.Hired == null) f.Hired = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var report in f.Reports.Values.Concat(f.Missions.Select(m => m.Report)))
            if (report != null && report.Units == null) report.Units = new List<ScoutedUnitState>();
    }

    private long Week => State.Clock.Day / 7;
    private static string OfferKey(string townId, long week, int index)
        => townId + '|' + week.ToString(System.Globalization.CultureInfo.InvariantCulture) + '|'
            + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private RandomStream Stream(string name)
        => new("scouting|" + name, StableHash.Fnv1a64(State.CampaignId ?? ""));

    /// <summary>
    /// Within a week the stream gives the same three scouts with the same prices. Every slot is
    /// drawn even when it is already hired and only then filtered out, which keeps the names and
    /// prices of later slots from shifting. Prices round to a multiple of 5: a 3-star base of 200
    /// times 1.07 is 214, or 42.8 fives, rounded to 43, so 215 denars.
    /// </summary>
    public List<ScoutOffer> ScoutOffers(Settlement town)
    {
        var offers = new List<ScoutOffer>();
        if (town == null || town.Type != SettlementType.Town) return offers;
        long week = Week;
        var rng = Stream(town.Id + '|' + week.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < OffersPerTavern; i++)
        {
            int rating = 1 + rng.PickWeighted(new double[] { 20, 30, 28, 15, 7 });
            var sex = (HeroSex)(rng.Chance(0.3) ? 2 : 1);
            string name = Families.Name(town.CultureId, sex, "", rng, names);
            names.Add(name);
            long price = (long)Math.Round(Prices[rating] * rng.Range(0.9, 1.15) / 5) * 5;
            if (!State.Scouting!.Hired.Contains(OfferKey(town.Id, week, i))) // hired that week only
                offers.Add(new ScoutOffer { Index = i, Name = name, Rating = rating, Price = price });
        }
        return offers;
    }

    /// <summary>
    /// Sorted by distance from the player's party, then by id; with no party every distance is
    /// zero, so the order is by id alone.
    /// </summary>
    public IEnumerable<Settlement> ScoutTargets() => State.Settlements
        .Where(s => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && !IsOwnRealm(s))
        .OrderBy(s => Vec2.Distance(s.Position, State.PlayerParty?.Position ?? s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal);

    /// <summary>
    /// A settlement whose owner clan can't be found counts as foreign and can be scouted.
    /// </summary>
    private bool IsOwnRealm(Settlement s)
    {
        var owner = State.Clans.Get(s.OwnerClanId);
        return owner != null && State.FactionOf(owner) == State.FactionOf(State.PlayerClan);
    }

    private Settlement? Tavern()
    {
        var town = C.CurrentSettlement();
        return town != null && town.Type == SettlementType.Town ? town : null;
    }

    /// <summary>
    /// A target can have only one scout on the way at a time, and a missing or out-of-range index
    /// reads as an offer already hired.
    /// </summary>
    public string ScoutHireReason(int index, string targetId)
    {
        var busy = C.RequireFree(); if (!busy.Ok) return busy.Message;
        var town = Tavern(); if (town == null) return "Scouts are hired in a town's tavern.";
        var offer = ScoutOffers(town).FirstOrDefault(o => o.Index == index);
        if (offer == null) return "That scout has already been hired.";
        var target = State.Settlements.Get(targetId ?? "");
        if (target == null) return "Choose a town or castle to scout.";
        if (target.Type != SettlementType.Town && target.Type != SettlementType.Castle) return "Scouts look over towns and castles.";
        if (IsOwnRealm(target)) return target.Name + " is your own realm's; its stewards can tell you all about it.";
        if (State.Scouting!.Missions.Count(m => m.TargetId == target.Id) > 0) return "A scout is already on the way to " + target.Name + ".";
        if (State.Scouting.Missions.Count >= MaximumMissions) return "You already have " + MaximumMissions + " scouts out.";
        if (State.PlayerClan!.Gold < offer.Price) return "You need " + offer.Price.ToString("N0", CultureInfo.InvariantCulture) + " denars.";
        return "";
    }

    // Minutes a scout needs to walk from one settlement to another.
    public long ScoutTravelMinutes(Settlement? from, Settlement? target)
        => from == null || target == null ? 0 : (long)Math.Ceiling(Vec2.Distance(from.Position, target.Position) / ScoutSpeed * 60);

    /// <summary>
    /// Travel takes at least an hour each way, and the scout watches for six hours. With 180
    /// minutes of travel, the report is taken 540 minutes after hiring and arrives at 720, shown as
    /// 12 hours. Keys from earlier weeks are pruned before the new hire is recorded, so the set
    /// only holds hires from the current week.
    /// </summary>
    public CommandResult HireScout(int index, string targetId)
    {
        string reason = ScoutHireReason(index, targetId);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        var town = Tavern()!;
        var offer = ScoutOffers(town).First(o => o.Index == index);
        var target = State.Settlements.Get(targetId)!;
        long now = State.Clock.Minute;
        long travel = Math.Max(60, ScoutTravelMinutes(town, target));
        var mission = new ScoutMissionState
        {
            Id = State.Ids.Allocate("scout"), ScoutName = offer.Name, Rating = offer.Rating, Price = offer.Price,
            TownId = town.Id, TargetId = target.Id, HiredMinute = now,
            ObserveMinute = now + travel + (long)(WatchHours * 60), ReturnMinute = now + travel * 2 + (long)(WatchHours * 60),
        };
        State.Transact(State.PlayerClan!, -offer.Price, Scouting, "Scout sent to " + target.Name, false);
        State.Scouting!.Missions.Add(mission);
        // The offer is spent; the list for this week is fixed until the next one.
        string stamp = "|" + Week.ToString(CultureInfo.InvariantCulture) + '|'; // weeks are never negative
        State.Scouting.Hired.RemoveWhere(k => !k.Contains(stamp));
        State.Scouting.Hired.Add(OfferKey(town.Id, Week, index));
        string msg = offer.Name + " rides for " + target.Name + ". Expect word in about " + Hours(mission.ReturnMinute - now) + ".";
        State.AddLog(LogCategory.Info, msg, target.Id);
        State.Touch();
        return CommandResult.Success(msg);
    }

    /// <summary>
    /// Rounds up to whole hours with a minimum of one, and from 48 hours on shows days rounded to
    /// the nearest: 3,000 minutes is 50 hours and prints as 2 days.
    /// </summary>
    private static string Hours(long minutes)
    {
        long h = Math.Max(1, (minutes + 59) / 60);
        return h >= 48 ? ((h + 12) / 24) + " days" : h + " hours";
    }

    public ScoutReportState? ScoutReport(string settlementId)
        => State.Scouting!.Reports.TryGetValue(settlementId ?? "", out var r) ? r : null;

    /// <summary>
    /// Walks a copy of the list so missions can be removed in the loop. A mission whose target no
    /// longer exists is dropped without a report. Observing and delivering are separate steps, but
    /// one tick does both when the clock has passed both minutes. A delivered report replaces any
    /// earlier one for that settlement.
    /// </summary>
    internal void HourlyScouting()
    {
        var missions = State.Scouting!.Missions;
        if (missions.Count == 0) return;
        long now = State.Clock.Minute;
        foreach (var m in missions.ToList())
        {
            var target = State.Settlements.Get(m.TargetId);
            if (target == null) { missions.Remove(m); State.Touch(); continue; } // lost with its town
            if (m.Report == null && now >= m.ObserveMinute)
            {
                m.Report = Observe(m, target);
                State.Touch();
            }
            if (m.Report != null && now >= m.ReturnMinute)
            {
                m.Report.DeliveredMinute = now;
                State.Scouting.Reports[target.Id] = m.Report; // each dispatch refreshes knowledge
                missions.Remove(m);
                string msg = m.ScoutName + " is back from " + target.Name + ": " + Summary(m.Report) + ".";
                State.AddLog(LogCategory.Info, msg, target.Id);
                C.Raise(CampaignEventKind.Info, msg, false, target.Id);
                State.Touch();
            }
        }
    }

    public static string Range(int low, int high) => low == high ? low.ToString("N0", CultureInfo.InvariantCulture)
        : low.ToString("N0", CultureInfo.InvariantCulture) + "–" + high.ToString("N0", CultureInfo.InvariantCulture);

    public static string Summary(ScoutReportState r)
        => "about " + Range(r.DefendersLow, r.DefendersHigh) + " defenders, " + Range(r.FoodLow, r.FoodHigh) + " food, walls level " + r.WallLevel;

    // What the scout brings back: food and defender bands, the rating + 1 largest
    // troop types, the rest lumped together, and a wall level that 1- and 2-star
    // scouts may misread.
    internal ScoutReportState Observe(ScoutMissionState m, Settlement s)
    {
        // Keying the stream by mission id makes each mission's report reproducible, and clamping
        // the rating keeps it a valid index into Spread.
        var rng = Stream("report|" + m.Id);
        int rating = Math.Max(1, Math.Min(5, m.Rating));
        var report = new ScoutReportState { SettlementId = s.Id, ScoutName = m.ScoutName, Rating = rating, ObservedMinute = State.Clock.Minute };
        Estimate(C.SettlementFood(s), rating, rng, out report.FoodLow, out report.FoodHigh);
        Estimate(C.SiegeDefenders(s), rating, rng, out report.DefendersLow, out report.DefendersHigh);
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // Only positive amounts are counted, and militia, garrison and resident-party troops of
        // one type merge into a single entry; stacks add only their healthy troops.
        void Add(string unitId, long n) { if (!string.IsNullOrEmpty(unitId) && n > 0) counts[unitId] = counts.TryGetValue(unitId, out var v) ? v + n : n; }
        // The whole garrison: the militia, the garrison stacks and the resident
        // parties that would defend a siege.
        foreach (var kv in C.MilitiaTroops(s, s.Militia, 0)) Add(kv.Key, kv.Value.Key);
        foreach (var t in s.Garrison.Stacks) Add(t.UnitId, t.Healthy);
        foreach (var p in C.SiegeResidentDefenders(s)) foreach (var t in p.Troops.Stacks) Add(t.UnitId, t.Healthy);
        // Units with no definition are dropped before ranking, and ties in count are broken by id.
        // A 3-star scout names the four largest types and folds every other type into the Others
        // band.
        var ordered = counts.Where(e => C.UnitDef(e.Key) != null)
            .OrderByDescending(e => e.Value).ThenBy(e => e.Key, StringComparer.Ordinal).ToList();
        foreach (var e in ordered.Take(rating + 1))
        {
            var unit = new ScoutedUnitState { UnitId = e.Key };
            Estimate(e.Value, rating, rng, out unit.Low, out unit.High);
            report.Units.Add(unit);
        }
        long rest = ordered.Skip(rating + 1).Sum(e => e.Value);
        if (rest > 0) Estimate(rest, rating, rng, out report.OthersLow, out report.OthersHigh);
        int wall = C.WallLevel(s);
        if (rating <= 2 && rng.Chance(rating == 1 ? 0.35 : 0.2)) wall += rng.Chance(0.5) ? 1 : -1;
        // A misread shifts the level by one either way, and the clamp means a misread past either
        // end leaves it unchanged.
        report.WallLevel = Math.Max(1, Math.Min(3, wall));
        return report;
    }

    // An interval of width 2 · spread(rating) · truth, wider for dimmer scouts.
    private static void Estimate(double truth, int rating, RandomStream rng, out int low, out int high)
    {
        // Negative truths count as zero, and half holds the full interval width. For a truth of
        // 200 and a 3-star spread of 0.18, half is 72; an offset of 0.5 puts the center at 164, so
        // the report reads 164 to 236.
        truth = Math.Max(0, truth);
        double half = 2 * Spread[rating] * truth;
        // Finer scouts' intervals always contain the truth; 1- and 2-star scouts'
        // intervals may sit entirely off one side of it.
        double offset = rating <= 2 ? rng.Range(-0.25, 1.25) : rng.NextDouble();
        double center = truth - half * offset;
        low = (int)Math.Max(0, Math.Round(center));
        high = (int)Math.Max(low, Math.Round(center + half));
    }
}
