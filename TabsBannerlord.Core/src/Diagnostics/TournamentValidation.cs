/*
 * Checks a campaign state for inconsistencies and returns one readable message per problem found,
 * without changing the state. It first checks ability records against the ability registry, then
 * every hero's learned abilities and loadout. After that it checks each active tournament's town,
 * schedule, prize, bracket, bets and the player's whereabouts. A state with no active tournaments
 * stops after the ability checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Consistency checks for learned abilities and for the active tournaments:
    /// their towns, prizes, brackets and bets.
    /// </summary>
    public static class TournamentValidation
    {
        /// <summary>Empty when everything is in order.</summary>
        public static List<string> Check(CampaignState state)
        {
            var problems = new List<string>();
            // A null state yields an empty list, which callers read as "everything is in order".
            if (state == null) return problems;

            if (state.Abilities?.Known != null)
            {
                foreach (var kvp in state.Abilities.Known)
                {
                    var ability = kvp.Value;
                    // The dictionary key must equal the record's own Id and be a recognised
                    // ability id.
                    if (ability == null || ability.Id != kvp.Key || !Tournaments.IsAbilityId(kvp.Key))
                        problems.Add("ability " + kvp.Key + " is malformed");
                }
            }

            foreach (var h in state.Heroes)
            {
                var learned = h.Abilities ?? new List<string>();
                // Compares distinct count to total count: ["a","a"] gives 1 against 2, so it is
                // flagged.
                if (learned.Distinct(StringComparer.Ordinal).Count() != learned.Count)
                    problems.Add("hero " + h.Id + " learned an ability twice");
                foreach (var id in learned)
                {
                    // The registry check applies only when the registry exists and is non-empty;
                    // otherwise only the id format is tested.
                    if (!Tournaments.IsAbilityId(id)
                        || (state.Abilities?.Known != null && state.Abilities.Known.Count > 0
                            && !state.Abilities.Known.ContainsKey(id)))
                        problems.Add("hero " + h.Id + " knows an unknown ability " + id);
                }
                // Equipped abilities must be a subset of learned ones.
                foreach (var id in h.Loadout?.Abilities ?? new List<string>())
                    if (!learned.Contains(id))
                        problems.Add("hero " + h.Id + " uses an ability they have not learned: "
                                     + id);
            }

            var t = state.Tournaments;
            if (t?.Active == null) return problems;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var towns = new HashSet<string>(StringComparer.Ordinal);
            int withBracket = 0;
            foreach (var rec in t.Active)
            {
                if (rec == null) { problems.Add("a tournament record is empty"); continue; }
                string desc = "tournament " + rec.Id;
                // A failed Add means the id was already seen; an empty id is never added, so it
                // cannot mask a later repeat.
                if (string.IsNullOrEmpty(rec.Id) || !ids.Add(rec.Id))
                    problems.Add(desc + " has a missing or repeated id");

                // A null TownId is looked up as "" so the lookup always receives a string.
                var town = state.Settlements.Get(rec.TownId ?? "");
                // Only valid towns enter the set, so a second record at the same town is reported.
                if (town == null || town.Type != SettlementType.Town)
                    problems.Add(desc + " is not held at a town");
                else if (!towns.Add(town.Id))
                    problems.Add(desc + " is the second tournament at " + town.Id);
                if (rec.EndMinute < rec.AnnouncedMinute)
                    problems.Add(desc + " ends before it was announced");

                var prize = rec.Prize;
                if (prize == null) problems.Add(desc + " has no prize");
                else
                {
                    if (prize.Kind == TournamentPrizeKind.Weapon
                        && (prize.Weapon == null
                            || Smithing.DesignReason(prize.Weapon.Class,
                                 prize.Weapon.Parts).Length > 0))
                        problems.Add(desc + " offers an invalid weapon");
                    if (prize.Kind == TournamentPrizeKind.Horse
                        && (prize.Horse == null
                            || Horses.Breed(prize.Horse.BreedId) == null))
                        problems.Add(desc + " offers an invalid horse");
                    if (prize.Kind == TournamentPrizeKind.Ability
                        && !Tournaments.IsAbilityId(prize.AbilityId))
                        problems.Add(desc + " offers an invalid ability");
                }

                var run = rec.Run;
                // Records without a run have no bracket yet; the remaining checks apply only to
                // running tournaments.
                if (run == null) continue;
                withBracket++;
                if (run.Fighters == null || run.Matches == null)
                {
                    problems.Add(desc + " has an incomplete bracket");
                    continue;
                }
                // Valid rounds are 0 up to Tournaments.Rounds minus one.
                if (run.Round < 0 || run.Round >= Tournaments.Rounds)
                    problems.Add(desc + " is in an unknown round " + run.Round);
                // Together these demand ids 1 to 16, each exactly once.
                if (run.Fighters.Count != 16
                    || run.Fighters.Select(f => f.Id).Distinct().Count()
                        != run.Fighters.Count
                    || run.Fighters.Any(f => f.Id < 1 || f.Id > 16))
                    problems.Add(desc
                                 + " does not have sixteen numbered fighters");
                // Fighter 1 must be the player and carry the player's hero id.
                var mine = run.Fighters.FirstOrDefault(f => f.Id == 1);
                if (mine == null || mine.Kind != TournamentFighterKind.Player
                                 || mine.HeroId != state.PlayerHeroId)
                    problems.Add(desc + " does not list your character first");
                // Exactly one fighter may be of player kind; zero also fails this test.
                if (run.Fighters.Count(f => f.Kind == TournamentFighterKind.Player) != 1)
                    problems.Add(desc + " lists your character more than once");
                foreach (var m in run.Matches)
                {
                    // Only -1, 0 and 1 are accepted winner values.
                    if (m.Winner < -1 || m.Winner > 1)
                        problems.Add(desc + " has a match with an unknown winner");
                    // Every id on either team must name a fighter in this bracket.
                    if ((m.TeamA.Concat(m.TeamB))
                            .Any(id => !run.Fighters.Any(f => f.Id == id)))
                        problems.Add(desc + " has a match with unknown fighters");
                }
                // A single round's bet is limited to 0 to 150; running totals and payouts only
                // need to be non-negative.
                if (run.BetThisRound < 0 || run.BetThisRound > 150
                    || run.BetTotal < 0 || run.BetPayout < 0)
                    problems.Add(desc + " has invalid bets");

                // While a bracket runs, the player party must stay inside this tournament's town.
                if (state.PlayerParty != null
                    && (state.PlayerParty.State != PartyState.InSettlement
                        || state.PlayerParty.CurrentSettlementId != rec.TownId))
                    problems.Add(desc + ": you left the town during your tournament");
            }
            // Counts records with a run, so two simultaneous brackets are reported once.
            if (withBracket > 1)
                problems.Add("you are in several tournaments at once");
            return problems;
        }
    }
}
