/*
 * Turns a finished battle result into campaign changes. Validate checks the result against its
 * encounter and the campaign and stops at the first problem. Commit calls Validate and proceeds
 * only on success. It then walks the combatants in id order to kill, wound or capture them and
 * queues captives for the largest winning party. It frees the losers' own prisoners, splits loot,
 * gold, morale, renown and experience, and resets every participant party. Last, it marks the
 * encounter committed and hands the report to the other campaign systems. DestroyParty,
 * CaptureHero, ReleaseHero and KillHero keep hero, party and prisoner lists consistent, and Commit
 * relies on them for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>
    /// Applies a <see cref="BattleResult"/> to campaign state.
    /// </summary>
    public static class OutcomeCommitter
    {
        /// <summary>Structural checks run before committing.</summary>
        public static CommitResult Validate(Campaign.Campaign campaign, BattleResult result)
        {
            var state = campaign.State;
            // Each check returns the report at the first failure with Error set, and Duplicate set
            // for a repeat commit. Success stays false unless every check below passes.
            var report = new CommitResult();
            if (result == null) { report.Error = "No result."; return report; }
            if (result.CampaignId != state.CampaignId) { report.Error = "Result belongs to a different campaign."; return report; }
            // This runs before the phase check. A committed encounter has phase Committed, so
            // without it a repeat commit would be reported as "not in battle" instead of being
            // flagged Duplicate.
            if (state.CommittedEncounters.Contains(result.EncounterId))
            { report.Error = "Encounter already committed."; report.Duplicate = true; return report; }
            var encounter = state.Encounters.Get(result.EncounterId);
            if (encounter == null) { report.Error = "Unknown encounter " + result.EncounterId; return report; }
            if (encounter.Phase != EncounterPhase.InBattle)
            { report.Error = "Encounter is not in battle (phase " + encounter.Phase + ")."; return report; }
            // The result must come from the encounter's current attempt. A result carrying an
            // earlier attempt id is rejected even if everything else matches.
            if (encounter.CurrentAttemptId != result.AttemptId)
            { report.Error = "Obsolete battle attempt " + result.AttemptId + " (current " + encounter.CurrentAttemptId + ")."; return report; }
            // The revision recorded when the battle was prepared must still match the encounter's.
            // Otherwise the result is refused as stale.
            if (encounter.ExpectedRevision != result.ExpectedRevision)
            { report.Error = "Campaign changed since the battle was prepared."; return report; }
            if (result.EndKind == BattleEndKind.Interrupted)
            { report.Error = "Interrupted battles return to the encounter decision instead of committing."; return report; }
            // An empty string from the siege validation means no siege objection. Any other text
            // becomes the error as it stands.
            var siegeError = campaign.SiegeBattleValidation(encounter);
            if (siegeError.Length > 0) { report.Error = siegeError; return report; }

            var manifest = encounter.Manifest;
            if (manifest == null) { report.Error = "Encounter has no manifest."; return report; }
            // Each outcome must name a manifest combatant, appear once, and not be Pending. With
            // those rules, the count check after the loop means every combatant has exactly one
            // outcome. Example: 5 combatants with outcomes for 4 of them gives "Outcomes cover 4
            // of 5 combatants."
            var seen = new HashSet<int>();
            foreach (var o in result.Outcomes)
            {
                if (manifest.Get(o.Id) == null) { report.Error = "Outcome for unknown combatant " + o.Id; return report; }
                if (!seen.Add(o.Id)) { report.Error = "Duplicate outcome for combatant " + o.Id; return report; }
                if (o.Outcome == CombatOutcome.Pending) { report.Error = "Unresolved outcome for combatant " + o.Id; return report; }
            }
            if (seen.Count != manifest.Combatants.Count)
            {
                report.Error = "Outcomes cover " + seen.Count + " of " + manifest.Combatants.Count + " combatants.";
                return report;
            }
            // Commit later reads every participant party without a null check. One missing party
            // therefore fails the whole result here.
            foreach (var pid in encounter.AllParties)
            {
                if (state.Parties.Get(pid) == null)
                { report.Error = "Participant party missing: " + pid; return report; }
            }

            // These conditions match the player, side and end-kind parts of canRescue in Commit.
            // The prisoner rosters checked below are only examined when the losers' prisoners
            // could be handed to the player.
            if (encounter.PlayerInvolved && result.Winner != WinnerSide.None)
            {
                var loserSide = result.Winner == WinnerSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
                if (result.EndKind == BattleEndKind.Victory || result.EndKind == BattleEndKind.Surrender)
                {
                    // This is the side opposite the losers, so it is the winning side.
                    var capturor = loserSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
                    if (encounter.PlayerSide == capturor && encounter.PartiesOn(capturor).Contains(state.PlayerPartyId))
                    {
                        // Sums per unit id across all defeated parties: index 0 is healthy, 1 is
                        // wounded, 2 is xp. rescuedTotal counts healthy plus wounded over every
                        // party, so the rescued roster Commit builds stays within int range.
                        var rescuable = new Dictionary<string, long[]>(StringComparer.Ordinal);
                        long rescuedTotal = 0;
                        foreach (var enemyId in encounter.PartiesOn(loserSide))
                        {
                            var enemy = state.Parties.Get(enemyId);
                            var roster = enemy.Prisoners;
                            // Unit ids must be unique within one party's prisoner roster. The same
                            // unit held by two defeated parties is allowed and summed into one
                            // entry.
                            var ids = new HashSet<string>(StringComparer.Ordinal);
                            if (roster == null || roster.Stacks == null)
                            { report.Error = "The defeated party has invalid prisoner records."; return report; }
                            foreach (var stack in roster.Stacks)
                            {
                                // A stack must be non-null and name a known unit once in this
                                // roster. Its counts and xp must not be negative, and it must hold
                                // at least one troop. PrisonerRecruitment must be a finite number
                                // between 0 and healthy plus wounded. The long casts keep that sum
                                // from overflowing int.
                                if (stack == null || string.IsNullOrEmpty(stack.UnitId)
                                    || campaign.UnitDef(stack.UnitId) == null || !ids.Add(stack.UnitId)
                                    || stack.Healthy < 0 || stack.Wounded < 0 || stack.Xp < 0
                                    || (long) stack.Healthy + stack.Wounded <= 0
                                    || double.IsNaN(stack.PrisonerRecruitment) || double.IsInfinity(stack.PrisonerRecruitment)
                                    || stack.PrisonerRecruitment < 0 || stack.PrisonerRecruitment > (long) stack.Healthy + stack.Wounded)
                                { report.Error = "The defeated party has invalid prisoner records."; return report; }
                                long[] sum;
                                if (!rescuable.TryGetValue(stack.UnitId, out sum)) { rescuable[stack.UnitId] = sum = new long[3]; }
                                sum[0] += stack.Healthy; sum[1] += stack.Wounded; sum[2] += stack.Xp;
                                rescuedTotal += (long) stack.Healthy + stack.Wounded;
                                // Example: two defeated parties each holding 1,500,000,000 healthy
                                // troops reach a running total of 3,000,000,000. That exceeds
                                // int.MaxValue and fails, even though each stack alone is valid.
                                if (rescuedTotal > int.MaxValue || sum[2] > int.MaxValue)
                                { report.Error = "The rescued troop records exceed their supported capacity."; return report; }
                            }
                        }
                    }
                }
            }
            report.Success = true;
            return report;
        }

        /// <summary>
        /// Commit. Idempotency: a second commit of the same encounter returns a Duplicate
        /// result and changes nothing.
        /// </summary>
        public static CommitResult Commit(Campaign.Campaign campaign, BattleResult result)
        {
            // A failed validation is returned unchanged, so a duplicate or stale result changes no
            // state.
            var validity = Validate(campaign, result);
            if (!validity.Success) return validity;

            var state = campaign.State;
            var rules = campaign.Rules;
            var enc = state.Encounters.Get(result.EncounterId);
            var m = enc.Manifest;
            // Every survival and death roll below draws from the "battle" stream in combatant id
            // order.
            var rng = state.Random.Get("battle");

            // Validate guarantees unique ids, so this cannot throw on a duplicate key.
            var outcomes = result.Outcomes.ToDictionary(o => o.Id, o => o.Outcome);
            // A battle is decided unless it ended in mutual destruction or named no winner.
            // Example: Retreat with Winner Defender is decided and the loser is the Attacker. When
            // undecided, loserSide falls back to Defender, which still sorts downed tiers and XP
            // pools below by side.
            bool decided = result.EndKind != BattleEndKind.MutualDestruction && result.Winner != WinnerSide.None;
            var loserSide = decided
                ? (result.Winner == WinnerSide.Attacker ? BattleSide.Defender : BattleSide.Attacker)
                : BattleSide.Defender;
            var winnerSide = loserSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            bool surrender = result.EndKind == BattleEndKind.Surrender;

            var report = new BattleReport
            {
                EncounterId = enc.Id, EndKind = result.EndKind, Winner = result.Winner,
                Simulated = result.Simulated,
            };

            // The (id, side, leader) list is also passed to RememberBattle near the end.
            var parties = enc.AllParties
                .Select(pid => (id: pid, side: enc.SideOf(pid), leader: state.Parties.Get(pid)?.LeaderHeroId ?? ""))
                .ToList();
            var partyReports = new Dictionary<string, PartyBattleReport>(StringComparer.Ordinal);
            foreach (var p in parties)
            {
                var party = state.Parties.Get(p.id);
                partyReports[p.id] = new PartyBattleReport { PartyId = p.id, PartyName = party.Name, Side = p.side };
            }

            // The largest winning party takes the prisoners.
            Party winParty = null;
            if (decided)
            {
                // Ties on troop count go to the lower ordinal party id. Example: "A" and "B" with
                // 40 troops each pick "A". When the battle is undecided this stays null, so no
                // prisoners are placed and no heroes are captured.
                winParty = enc.PartiesOn(winnerSide)
                    .Select(id => state.Parties.Get(id)).Where(p => p != null)
                    .OrderByDescending(p => p.Troops.TotalTroops).ThenBy(p => p.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
            }

            // Captive troops are queued as (unit, healthy, wounded). They are only placed after
            // all casualties are known, because the winner's prisoner limit may turn some of them
            // loose.
            var downedPrisonerUnits = new List<(string unitId, int healthy, int wounded)>();
            var capturedHeroes = new List<Hero>();
            var rescuedTroops = new TroopRoster();
            // Rescue needs a decided Victory or Surrender in which the player's party fought on
            // the winning side. Only then do the losers' freed prisoners go to rescuedTroops
            // instead of just being cleared.
            bool canRescue = decided && enc.PlayerInvolved && enc.PlayerSide == winnerSide
                && enc.PartiesOn(winnerSide).Contains(state.PlayerPartyId)
                && (result.EndKind == BattleEndKind.Victory || surrender);
            double downedEnemyTier = 0;         // downed on the losing side
            double playerSideDownedTier = 0;    // downed on the winning side
            // Surgeon skill and the two survival perks are looked up once per party, keyed by
            // party id. Each downed troop uses its own party's values.
            var surgeonSkill = parties.ToDictionary(p => p.id, p => campaign.RoleSkill(state.Parties.Get(p.id), PartyRole.Surgeon), StringComparer.Ordinal);
            var survivorPerk = parties.ToDictionary(p => p.id, p => campaign.HasRolePerk(state.Parties.Get(p.id), PartyRole.Surgeon, "perk.surgeon.survivor"), StringComparer.Ordinal);
            var woundPerk = parties.ToDictionary(p => p.id, p =>
                campaign.PartyPerk(state.Parties.Get(p.id), Content.PerkEffect.WoundSurvival), StringComparer.Ordinal);

            // Ordering by id keeps the sequence of random draws the same for the same result.
            foreach (var c in m.Combatants.OrderBy(c => c.Id))
            {
                var outcome = outcomes[c.Id];
                var party = state.Parties.Get(c.PartyId);
                var pr = partyReports[c.PartyId];
                // This flag is true exactly when the battle was decided and the combatant is on
                // the losing side. It decides who is captured instead of wounded.
                bool forThePlayerSide = decided && c.Side == loserSide;

                // A downed combatant counts as having fought even if its EverDeployed flag is
                // false.
                if (c.EverDeployed || outcome == CombatOutcome.Downed) pr.Fought++; else pr.Reserve++;
                if (outcome == CombatOutcome.Downed)
                {
                    // Tiers are added up by side even in an undecided battle, and AwardXp uses
                    // them that way.
                    if (c.Side == loserSide) downedEnemyTier += c.Tier;
                    else playerSideDownedTier += c.Tier;
                }

                if (c.IsHero)
                {
                    var hero = state.Heroes.Get(c.HeroId);
                    if (hero == null) continue;
                    if (outcome == CombatOutcome.Downed)
                    {
                        // Death is only possible when the rules or the settings allow hero death.
                        // Then a non-player hero dies on a 10% roll. The roll is only drawn in
                        // that case, so the player hero never consumes a battle draw here.
                        bool dies = (!rules.HeroesCanDie && !state.Settings.HeroesCanDie) ? false
                                    : (!hero.IsPlayer && rng.Chance(0.1));
                        if (dies) { KillHero(campaign, hero, party); pr.Killed++; }
                        else
                        {
                            // A downed hero who lives is left at no more than 0.2 health.
                            hero.Health = Math.Min(hero.Health, 0.2);
                            if (forThePlayerSide && decided) { capturedHeroes.Add(hero); pr.Captured++; }
                            else pr.Wounded++;
                        }
                    }
                    else if (surrender && forThePlayerSide)
                    { capturedHeroes.Add(hero); pr.Captured++; }
                    else if (outcome == CombatOutcome.Fled) pr.Escaped++;
                }
                else
                {
                    if (outcome == CombatOutcome.Downed)
                    {
                        // Example: base 0.5, surgeon skill 60 adds 0.2, survivor perk adds 0.05
                        // and a wound perk of 0.1 gives 0.85. The result is capped at 0.95, so a
                        // downed troop always has at least a 5% chance to die.
                        double survive = Math.Min(0.95, rules.BaseWoundSurvival
                                                        + surgeonSkill[party.Id] / 300.0
                                                        + (survivorPerk[party.Id] ? 0.05 : 0)
                                                        + woundPerk[party.Id]);
                        // Each troop combatant stands for one troop of its unit. A loser who lives
                        // leaves the roster and is queued as one wounded captive. Anyone else who
                        // lives stays on as wounded, and a troop that dies is removed.
                        if (rng.Chance(survive))
                        {
                            if (forThePlayerSide && decided)
                            { party.Troops.RemoveHealthy(c.UnitId, 1); downedPrisonerUnits.Add((c.UnitId, 0, 1)); pr.Captured++; }
                            else { party.Troops.Wound(c.UnitId, 1); pr.Wounded++; }
                        }
                        else { party.Troops.RemoveHealthy(c.UnitId, 1); pr.Killed++; }
                    }
                    else if (surrender && forThePlayerSide)
                    { party.Troops.RemoveHealthy(c.UnitId, 1); downedPrisonerUnits.Add((c.UnitId, 1, 0)); pr.Captured++; }
                    else if (outcome == CombatOutcome.Fled) pr.Escaped++;
                }
            }

            // The wounded of the losing side (and everyone on surrender) become prisoners,
            // and the captives they held go free.
            if (decided)
            {
                // Retreat is decided but takes no captives and frees no prisoners. Only Victory or
                // Surrender passes the check below.
                foreach (var enemyId in enc.PartiesOn(loserSide))
                {
                    var enemy = state.Parties.Get(enemyId);
                    var epr = partyReports[enemyId];
                    if (result.EndKind == BattleEndKind.Victory || surrender)
                    {
                        // The stacks are copied first because Remove changes the roster during the
                        // loop. The sweep takes whatever wounded troops remain after the
                        // per-combatant pass, plus all healthy ones on a surrender.
                        foreach (var stack in enemy.Troops.Stacks.ToList())
                        {
                            int removeWounded = stack.Wounded;
                            int removeHealthy = surrender ? stack.Healthy : 0;
                            if (removeWounded + removeHealthy == 0) continue;
                            enemy.Troops.Remove(stack.UnitId, removeWounded + removeHealthy, woundedFirst: true);
                            downedPrisonerUnits.Add((stack.UnitId, removeHealthy, removeWounded));
                            epr.Captured += removeWounded + removeHealthy;
                        }
                        // Heroes captured in the first pass are still Active at this point, since
                        // CaptureHero runs later. The Contains check keeps them from being listed
                        // and counted twice.
                        foreach (var heroId in enemy.Troops.Heroes.ToList())
                        {
                            var h = state.Heroes.Get(heroId);
                            if (h == null || h.State != HeroState.Active) continue;
                            // Heroes who fled the field are not taken prisoner.
                            bool fled = enc.Manifest.Combatants.Any(c => c.HeroId == heroId && outcomes[c.Id] == CombatOutcome.Fled);
                            if (fled) continue;
                            if (!h.CanFight || surrender)
                            {
                                if (!capturedHeroes.Contains(h)) { capturedHeroes.Add(h); epr.Captured++; }
                            }
                        }
                        // The total is read before the stacks are cleared so the log line can
                        // report it. Without canRescue the freed troops are simply gone.
                        var prisoners = enemy.Prisoners.TotalTroops;
                        if (prisoners > 0)
                        {
                            if (canRescue)
                            {
                                foreach (var stack in enemy.Prisoners.Stacks)
                                    rescuedTroops.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                            }
                            enemy.Prisoners.Stacks.Clear();
                            state.AddLog(LogCategory.Battle, prisoners + " prisoners held by " + enemy.Name + " were freed.", enemy.Id);
                        }
                        // Captive heroes held by a defeated party are released whether or not the
                        // player can rescue troops.
                        foreach (var prisonerHeroId in enemy.Prisoners.Heroes.ToList())
                            ReleaseHero(campaign, state.Heroes.Get(prisonerHeroId),
                                "freed after the battle");
                        enemy.Prisoners.Heroes.Clear();
                    }
                }
            }

            // Horse consequences
            var mountOutcome = result.Outcomes.ToDictionary(o => o.Id, o => o.MountOutcome);
            // Mount results use the separate "horses" stream. A combatant with no mount outcome is
            // passed as Pending.
            var horseRng = state.Random.Get("horses");
            // Only hero combatants with a mount are handled. They are visited in id order, and the
            // call is told whether the hero was captured or died.
            foreach (var c in m.Combatants.Where(c => c.IsHero && c.Mount != null).OrderBy(c => c.Id))
            {
                var hero = state.Heroes.Get(c.HeroId);
                if (hero == null) continue;
                campaign.ApplyHorseBattleOutcome(c, outcomes[c.Id],
                    mountOutcome.TryGetValue(c.Id, out var fallen) ? fallen : CombatOutcome.Pending,
                    capturedHeroes.Contains(hero), hero.State == HeroState.Dead,
                    decided && c.Side == winnerSide, result.Simulated, horseRng, report.Lines, winParty);
            }

            // Loot and reward
            if (decided && (result.EndKind == BattleEndKind.Victory || surrender))
            {
                // Cargo goes to the largest winning party. The herd seizure is given only the
                // defeated party's heroes who were not captured.
                foreach (var enemyId in enc.PartiesOn(loserSide))
                {
                    var enemy = state.Parties.Get(enemyId);
                    var loot = campaign.SeizeCargo(enemy, winParty);
                    if (loot.Length > 0) report.Lines.Add(loot);
                    var herd = campaign.SeizeHerd(enemy, enemy.Troops.Heroes.Where(id =>
                        !capturedHeroes.Any(h => h.Id == id)).ToList());
                    if (herd.Length > 0) report.Lines.Add(herd);
                }
            }
            // Prisoners go to the winning party as far as it can hold them.
            if (winParty != null)
            {
                // Room is recomputed from the current roster for each queued entry, and wounded
                // captives take room before healthy ones. Example: limit 20 with 18 held and an
                // entry of 3 healthy and 2 wounded. That takes the 2 wounded and releases the 3
                // healthy.
                int prisonerLimit = campaign.PrisonerLimit(winParty);
                int prisonersAdded = 0;
                int released = 0;
                foreach (var (unitId, healthy, wounded) in downedPrisonerUnits)
                {
                    int room = Math.Max(0, prisonerLimit - winParty.Prisoners.TotalTroops);
                    int wtake = Math.Min(wounded, room); room -= wtake;
                    int htake = Math.Min(healthy, room);
                    if (wtake + htake > 0) winParty.Prisoners.Add(unitId, htake, wtake);
                    prisonersAdded += wtake + htake;
                    released += healthy + wounded - wtake - htake;
                }
                partyReports[winParty.Id].PrisonersTaken += prisonersAdded;
                if (released > 0) report.Lines.Add(released + " captives were released: " + winParty.Name + " cannot hold more prisoners.");
                // Captured heroes do not count against the troop limit. Companion recovery is
                // deferred for each of them and run once by the next call.
                foreach (var hero in capturedHeroes) CaptureHero(campaign, hero, winParty, true);
            }
            campaign.RecoverSeparatedCompanions();
            var winners = decided
                ? enc.PartiesOn(winnerSide).Select(id => state.Parties.Get(id)).ToList()
                : new List<Party>();
            if (decided)
            {
                // The loot pool starts at downed enemy tier times LootPerEnemyTier, rounded. It
                // then takes half of each defeated party's gold on Victory or Surrender, using
                // integer halving, so 7 gold yields 3. A Retreat adds no enemy gold.
                long gold = (long) Math.Round(downedEnemyTier * rules.LootPerEnemyTier);
                foreach (var enemyId in enc.PartiesOn(loserSide))
                {
                    var enemy = state.Parties.Get(enemyId);
                    if (enemy.Gold <= 0 || result.EndKind != BattleEndKind.Victory && !surrender) continue;
                    long taken = enemy.Gold / 2; enemy.Gold -= taken; gold += taken;
                }
                // Each winner counts as having fought at least once. Shares are truncated, so a
                // remainder is lost. Example: 10 gold over three parties with one fighter each
                // pays 3 apiece and drops 1. With fought counts 3 and 0, a pool of 100 splits 75
                // and 25.
                int totalFought = winners.Sum(p => Math.Max(1, partyReports[p.Id].Fought));
                foreach (var p in winners.OrderBy(p => p.Id, StringComparer.Ordinal))
                {
                    long share = totalFought == 0 ? 0 : gold * Math.Max(1, partyReports[p.Id].Fought) / totalFought;
                    partyReports[p.Id].Loot = share;
                    // Clan parties pay their loot into the clan treasury; everyone else keeps it.
                    var clan = state.Clans.Get(p.ClanId);
                    if (share > 0)
                    {
                        // Only Player, Lord and SiegeDefender parties of a non-bandit clan pay
                        // into the treasury through the ledger. Bandit parties and other kinds add
                        // the share to their own gold.
                        if (clan != null && !clan.IsBandit
                            && (p.Kind == PartyKind.Player || p.Kind == PartyKind.Lord || p.Kind == PartyKind.SiegeDefender))
                            state.Transact(clan, share, LedgerAccount.Loot, "Battle loot " + enc.Id);
                        else p.Gold += share;
                    }
                    // Each winning party gains 6 morale, capped at 100.
                    p.Morale = Math.Min(100, p.Morale + 6);
                    // Renown is split by the number of winning parties and scaled by 1 plus any
                    // positive battle-renown perk. Each party adds its share to its own clan, so a
                    // clan with two winning parties receives two shares.
                    if (clan != null && !clan.IsBandit && winners.Count > 0)
                        clan.Renown += rules.RenownPerEnemyTier * downedEnemyTier / winners.Count
                            * (1 + Math.Max(0, campaign.PartyPerk(p, Content.PerkEffect.BattleRenown)));
                }
                // Every defeated party loses morale.
                foreach (var enemyId in enc.PartiesOn(loserSide))
                {
                    var enemy = state.Parties.Get(enemyId);
                    // Defeated parties lose 10 morale, down to 0, on a Retreat as well.
                    enemy.Morale = Math.Max(0, enemy.Morale - 10);
                }
                // The player's party may loot clothing from the downed enemy troops.
                var pp = winners.FirstOrDefault(p => p.Id == state.PlayerPartyId);
                // Clothing is only looted on Victory or Surrender, and only if the player's party
                // fought among the winners and is not disbanded. It comes from downed non-hero
                // losers in id order.
                if (pp != null && pp.State != PartyState.Disbanded
                    && (result.EndKind == BattleEndKind.Victory || surrender))
                {
                    var downedPieces = m.Combatants
                        .Where(cb => cb.Side == loserSide && !cb.IsHero && outcomes[cb.Id] == CombatOutcome.Downed)
                        .OrderBy(cb => cb.Id).Select(cb => cb.UnitId);
                    var clothing = campaign.LootClothing(pp, downedPieces);
                    if (clothing.Length > 0) report.Lines.Add(clothing);
                }
            }

            // XP for both sides
            AwardXp(campaign, enc, m, outcomes, BattleSide.Attacker,
                    enc.AttackerParties.Count == 0 ? 0 : (loserSide == BattleSide.Attacker ? playerSideDownedTier : downedEnemyTier), partyReports, result.Credits);
            // Each side's XP pool is the tier downed on the other side, and a side with no parties
            // gets 0. Example: the attackers down tier 6 of defenders and lose tier 4. The
            // attackers then get 6 and the defenders 4, decided or not, because loserSide falls
            // back to Defender.
            AwardXp(campaign, enc, m, outcomes, BattleSide.Defender,
                    enc.DefenderParties.Count == 0 ? 0 : (loserSide == BattleSide.Defender ? playerSideDownedTier : downedEnemyTier), partyReports, result.Credits);

            // Post-battle state for every participant party
            long disengageMinute = state.Clock.Minute + (long) (rules.DisengageHours * 60.0);
            foreach (var p in enc.AllParties)
            {
                var party = state.Parties.Get(p);
                party.EncounterId = "";
                if (party.State == PartyState.Engaged) party.State = PartyState.Active;
                // An engage order is only cleared when its target took part in this encounter.
                if (party.Order.Kind == OrderKind.Engage && enc.AllParties.Contains(party.Order.TargetId))
                    campaign.ClearOrder(party);
                // Losers of a decided battle get the disengage time, and every participant gets it
                // when the battle is undecided. Winners of a decided battle do not.
                if ((decided && enc.SideOf(p) == loserSide) || !decided)
                    party.DisengagedUntilMinute = disengageMinute;

                var pr = partyReports[p];
                // HandleLeaderLoss runs before the empty-roster check. If it has already destroyed
                // the party, a second DestroyParty call returns at once because the state is
                // already Destroyed.
                HandleLeaderLoss(campaign, party, pr);
                if (party.Kind != PartyKind.SiegeDefender && party.State != PartyState.Disbanded && party.Troops.IsEmpty)
                {
                    // An emptied player party is disbanded, not destroyed: its herd is seized and
                    // its cargo, equipment and food are cleared. Siege defenders are never removed
                    // here even when empty.
                    if (party.Id == state.PlayerPartyId)
                    {
                        var herd = campaign.SeizeHerd(party);
                        if (herd.Length > 0) report.Lines.Add(herd);
                        party.State = PartyState.Disbanded; party.Cargo.Clear(); party.Equipment?.Clear(); party.Food = 0;
                    }
                    else DestroyParty(campaign, party, "defeated");
                    pr.Destroyed = true;
                }
            }

            // The phase is set before reconciling military parties and building the summary.
            enc.Phase = EncounterPhase.Committed;
            campaign.ReconcileMilitaryParties();
            // Parties left Destroyed or Disbanded by any step above, including the reconcile call,
            // are marked destroyed in the report.
            foreach (var pr in partyReports.Values)
            {
                var party = state.Parties.Get(pr.PartyId);
                if (party != null && (party.State == PartyState.Destroyed || party.State == PartyState.Disbanded))
                    pr.Destroyed = true;
            }
            // Validate checks this set, so any later commit of the same encounter is refused as
            // Duplicate.
            state.CommittedEncounters.Add(enc.Id);
            report.Parties = partyReports.Values.ToList();
            enc.ResultSummary = Summarize(campaign, enc, result, report);
            // The summary becomes the first line of the report, ahead of loot, horse and rescue
            // lines.
            report.Lines.Insert(0, enc.ResultSummary);
            state.AddLog(LogCategory.Battle, enc.ResultSummary, enc.AllParties.ToArray());

            if (enc.PlayerInvolved)
            {
                var playerHero = state.PlayerHero;
                report.PlayerWon = decided && enc.PlayerSide == winnerSide;
                report.PlayerCaptured = playerHero != null && playerHero.State == HeroState.Captive;
                var pp = state.PlayerParty;
                // Rescued troops are only offered while the player is free, the player's party is
                // active, and the player hero is in that party's hero list exactly once. Otherwise
                // the rescued roster is dropped.
                if (canRescue && !report.PlayerCaptured
                    && state.Player.Activity != PlayerActivity.Captive
                    && pp != null && pp.State == PartyState.Active && playerHero != null
                    && playerHero.State == HeroState.Active && playerHero.PartyId == pp.Id
                    && pp.Troops.Heroes.Count(id => id == playerHero.Id) == 1)
                {
                    report.RescuedTroops = rescuedTroops;
                    report.RescueMinute = state.Clock.Minute;
                    report.RescuePosition = pp.Position;
                    if (rescuedTroops.TotalTroops > 0)
                        report.Lines.Add(rescuedTroops.TotalTroops + " rescued troops are waiting on you.");
                }
                campaign.AcknowledgeReport();
                state.Player.LastReport = report;
                state.Player.LastReportSeen = false;
                state.Player.PendingEncounterId = "";
                if (!report.PlayerCaptured && state.Player.Activity != PlayerActivity.Captive)
                    state.Player.Activity = PlayerActivity.Idle;
                campaign.Raise(CampaignEventKind.BattleCommitted, enc.ResultSummary, true, enc.Id);
                campaign.RememberBattle(enc, parties, report.PlayerWon, decided);
                if (decided) campaign.CompanionsReactToBattle(report.PlayerWon);
            }
            // The remaining systems are notified in this fixed order, after the report is complete
            // and the encounter is committed.
            campaign.RecordPoliticalBattleInfluence(enc, result, report);
            campaign.CompleteSiegeBattle(enc, result, report);
            campaign.CompleteSiegeSortie(enc, result, report);
            campaign.RecordContractBattle(enc, result, report);
            campaign.CompleteHideoutRaid(enc, result, report);
            campaign.VillageBattlesSystem.CompleteVillageBattle(enc, result, report);
            campaign.RecordQuestBattle(enc, result, report);
            campaign.ReconcileCaravans();
            campaign.PruneEncounters();
            campaign.StartPendingKeepBattles();

            // Touch runs once the state changes are complete. Only then is the success result
            // returned with the report.
            state.Touch();
            return new CommitResult { Success = true, Report = report };
        }

        private static void AwardXp(Campaign.Campaign campaign, Encounter enc, BattleManifest m,
            Dictionary<int, CombatOutcome> outcomes, BattleSide side, double enemyTierDowned,
            Dictionary<string, PartyBattleReport> reports, List<HeroBattleCredit> credits = null)
        {
            var rules = campaign.Rules; var state = campaign.State;
            var local = m.OnSide(side).ToList();
            // Nothing is awarded when the side has no combatants or downed no enemy tier.
            if (local.Count == 0 || enemyTierDowned <= 0) return;
            // Heroes and downed troops are counted in the weights but receive no troop share, so
            // their part of the pool is not paid out. Example: pool 60 with 3 deployed troops, 1
            // deployed hero and 2 reserves at factor 0.5 gives weights of 5. Each surviving
            // deployed troop then earns 12 and each reserve 6.
            double totalShare = enemyTierDowned * rules.XpPerEnemyTier;
            double weights = local.Sum(c => c.EverDeployed ? 1.0 : rules.ReserveXpFactor);

            var perPartyUnit = new Dictionary<(string, string), double>();
            foreach (var c in local)
            {
                if (c.IsHero) continue;
                if (outcomes[c.Id] == CombatOutcome.Downed) continue;
                double w = c.EverDeployed ? 1.0 : rules.ReserveXpFactor;
                if (weights <= 0 || totalShare <= 0) continue;
                // Shares are summed per (party, unit) pair. The whole sum is rounded once when it
                // is applied.
                var key = (c.PartyId, c.UnitId);
                perPartyUnit.TryGetValue(key, out var cur);
                perPartyUnit[key] = cur + totalShare * w / weights;
            }
            foreach (var kv in perPartyUnit.OrderBy(k => k.Key.Item1, StringComparer.Ordinal).ThenBy(k => k.Key.Item2, StringComparer.Ordinal))
            {
                var over = state.Parties.Get(kv.Key.Item1);
                // A negative troop-XP perk is ignored, while a positive one scales the sum.
                int gained = (int) Math.Round(kv.Value * (1 + Math.Max(0, campaign.PartyPerk(over, Content.PerkEffect.TroopBattleXp))));
                over?.Troops.AddXp(kv.Key.Item2, gained);
                if (over != null) reports[over.Id].Xp += gained;
            }
            // Lord XP: leader and his heroes on this side share directly
            var leaderParty = state.Parties.Get(enc.PartiesOn(side).FirstOrDefault() ?? "");
            var leader = state.Heroes.Get(leaderParty?.LeaderHeroId ?? "");
            if (leader != null)
            {
                campaign.GrantSkillExperience(leader, "tactics", enemyTierDowned * 2.0);
                campaign.GrantSkillExperience(leader, "leadership", enemyTierDowned);
            }
            // Each deployed hero gets 5 experience per downed tier, capped at int.MaxValue. Unlike
            // troops, downed heroes are included.
            int heroXp = (int) Math.Min(int.MaxValue, Math.Round(enemyTierDowned * 5));
            var trained = new HashSet<string>(StringComparer.Ordinal);
            // Grouping by hero id gives each hero one award even if they appear as several
            // combatants. The trained set records who has been handled.
            foreach (var c in local.Where(c => c.IsHero && c.EverDeployed).GroupBy(c => c.HeroId).Select(g => g.First()))
            {
                var hero = state.Heroes.Get(c.HeroId);
                if (hero == null) continue;
                trained.Add(hero.Id);
                long oldXp = hero.Xp;
                campaign.GrantHeroExperience(hero, heroXp);
                campaign.TrainBattleSkills(c, hero, enemyTierDowned,
                    credits?.FirstOrDefault(x => x.HeroId == hero.Id));
                // The report shows the actual gain in the hero's Xp, never less than 0.
                reports[c.PartyId].HeroXp += Math.Max(0, hero.Xp - oldXp);
            }
            // A captain has no simulated combat entity. Explicit credits make the same skill
            // activity train the possessed player in performed and delegated battles alike.
            if (credits != null && enc.PlayerInvolved && enc.PlayerSide == side)
                foreach (var credit in credits.Where(x => x.Possessed && x.HeroId == state.PlayerHeroId && !trained.Contains(x.HeroId)))
                {
                    var player = state.PlayerHero;
                    long oldXp = player?.Xp ?? 0;
                    campaign.TrainBattleSkills(null, player, enemyTierDowned, credit, false);
                    var c = state.PlayerParty;
                    if (player != null && c != null && reports.TryGetValue(c.Id, out var rep))
                        rep.HeroXp += Math.Max(0, player.Xp - oldXp);
                }
        }

        /// <summary>Disbands a surviving party whose leader was taken or killed.</summary>
        private static void HandleLeaderLoss(Campaign.Campaign campaign, Party p, PartyBattleReport pr)
        {
            // Parties that MilitaryPartyFor reports on are left alone.
            if (campaign.MilitaryPartyFor(p) != null) return;
            var state = campaign.State;
            // Only Lord and Caravan parties with a leader id are affected.
            if ((p.Kind != PartyKind.Lord && p.Kind != PartyKind.Caravan)
                || string.IsNullOrEmpty(p.LeaderHeroId)) return;
            var leader = state.Heroes.Get(p.LeaderHeroId);
            // The party carries on as long as its leader is Active and still in its own hero list.
            if (leader != null && leader.State == HeroState.Active && p.Troops.Heroes.Contains(leader.Id)) return;
            if (p.Kind == PartyKind.Caravan)
            {
                var lost = p.Troops.TotalTroops;
                // Guards are counted before the roster is cleared so the log line can report them.
                // DestroyParty then releases the caravan's captives.
                p.Troops.Stacks.Clear();
                DestroyParty(campaign, p, "caravan leader lost");
                if (lost > 0) state.AddLog(LogCategory.Battle, lost + " guards of " + p.Name + " scattered after losing their leader.", p.Id);
                pr.Destroyed = true;
                return;
            }
            var home = state.Settlements.Get(p.HomeSettlementId);
            int returned = 0;
            // Troops and prisoners go to the home garrison only while the party's clan still owns
            // that settlement. Otherwise all of them scatter.
            if (home != null && home.OwnerClanId == p.ClanId)
            {
                foreach (var st in p.Troops.Stacks) { home.Garrison.Add(st.UnitId, st.Healthy, st.Wounded); returned += st.Total; }
                foreach (var st in p.Prisoners.Stacks) home.Prisoners.Add(st.UnitId, st.Healthy, st.Wounded);
            }
            // Troops not returned to the home garrison disperse.
            var scattered = p.Troops.TotalTroops - returned;
            // scattered is computed before the clear. Example: 30 troops with a home the clan owns
            // return all 30 and scatter none.
            p.Troops.Stacks.Clear(); p.Prisoners.Stacks.Clear();
            // Heroes are placed here with this party's own reason and the list is cleared.
            // DestroyParty's own hero loop then finds no one.
            foreach (var hid in p.Troops.Heroes.ToList())
            {
                var h = state.Heroes.Get(hid);
                if (h == null || h.PartyId != p.Id) continue;
                if (h.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(h, p.Position, "their party lost its leader");
                else { h.PartyId = ""; h.SettlementId = p.HomeSettlementId; }
            }
            p.Troops.Heroes.Clear();
            DestroyParty(campaign, p, returned > 0
                ? "leader lost; " + returned + " troops returned to " + home?.Name : "leader lost");
            if (scattered > 0)
                state.AddLog(LogCategory.Battle, scattered + " troops of " + p.Name + " scattered after losing their leader.", p.Id);
            pr.Destroyed = true;
        }

        /// <summary>Destroys a party, sending its heroes home and freeing its captive heroes.</summary>
        public static void DestroyParty(Campaign.Campaign campaign, Party p, string reason)
        {
            var state = campaign.State;
            // A second call on a destroyed party returns at once, which makes repeat destruction
            // harmless.
            if (p.State == PartyState.Destroyed) return;
            p.State = PartyState.Destroyed; p.EncounterId = ""; p.RoleAssignments?.Clear();
            p.Cargo?.Clear();
            p.Equipment?.Clear();
            p.Food = 0;
            // Only caravans lose their gold. Other destroyed parties keep theirs.
            if (p.Kind == PartyKind.Caravan) p.Gold = 0;
            campaign.ClearOrder(p);
            foreach (var hid in p.Troops.Heroes.ToList())
            {
                var h = state.Heroes.Get(hid);
                // A listed hero whose PartyId points to another party is skipped and keeps that
                // membership.
                if (h == null || h.PartyId != p.Id) continue;
                if (h.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(h, p.Position, "their party was destroyed");
                else { h.PartyId = ""; h.SettlementId = p.HomeSettlementId; }
            }
            p.Troops.Heroes.Clear();
            // Every captive hero is released before the prisoner lists are cleared, so none stays
            // tied to the destroyed party.
            foreach (var hid in p.Prisoners.Heroes.ToList()) ReleaseHero(campaign, state.Heroes.Get(hid), "freed when their captors were destroyed");
            p.Prisoners.Heroes.Clear();
            p.Prisoners.Stacks.Clear();
            state.PlayerSightings.Remove(p.Id);
            state.AddLog(LogCategory.Battle, p.Name + " was destroyed (" + reason + ").", p.Id);
        }

        public static void CaptureHero(Campaign.Campaign campaign, Hero hero, Party captor,
            bool deferCompanionRecovery = false)
        {
            // Dead heroes are skipped, as is a repeat capture by the same captor. A hero held by a
            // different captor is moved.
            if (hero == null || captor == null || hero.State == HeroState.Dead
                || hero.State == HeroState.Captive && hero.CaptorPartyId == captor.Id) return;
            var state = campaign.State;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            // The hero is removed from any previous captor's party or settlement list, so only one
            // captor holds them.
            state.Parties.Get(hero.CaptorPartyId)?.Prisoners.Heroes.Remove(hero.Id);
            state.Settlements.Get(hero.CaptorSettlementId)?.Prisoners.Heroes.Remove(hero.Id);
            var oldParty = state.Parties.Get(hero.PartyId);
            if (oldParty != null) oldParty.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = ""; hero.SettlementId = "";
            hero.State = HeroState.Captive; hero.CaptorPartyId = captor.Id;
            hero.CaptorSettlementId = ""; hero.CaptiveSinceMinute = state.Clock.Minute;
            // The Contains guard keeps the prisoner list free of duplicate ids.
            if (!captor.Prisoners.Heroes.Contains(hero.Id)) captor.Prisoners.Heroes.Add(hero.Id);
            state.AddLog(LogCategory.Captivity, hero.Name + " was taken prisoner by " + captor.Name + ".",
                         hero.Id, captor.Id);
            if (captor.Id == state.PlayerPartyId) campaign.RememberHero(hero, "captured", "");
            // A captured player loses their party: troops and prisoners are cleared, cargo goes to
            // the captor, and the party is disbanded. The captivity limit depends on whether the
            // captor's clan is bandit, and a missing clan counts as not bandit.
            if (hero.IsPlayer)
            {
                state.Player.Activity = PlayerActivity.Captive;
                state.Player.CaptorPartyId = captor.Id;
                state.Player.CaptorSettlementId = "";
                state.Player.CaptiveSinceMinute = state.Clock.Minute;
                bool bandits = state.Clans.Get(captor.ClanId)?.IsBandit ?? false;
                state.Player.CaptivityMaxDays = bandits
                    ? campaign.Rules.BanditMaxCaptivityDays : campaign.Rules.LordMaxCaptivityDays;
                var pp = state.PlayerParty;
                if (pp != null && pp.State != PartyState.Destroyed)
                {
                    // Captivity breaks up the player's column; its cargo goes to the captor.
                    pp.Troops.Stacks.Clear(); pp.Prisoners.Stacks.Clear();
                    campaign.SeizeCargo(pp, captor);
                    pp.Food = 0;
                    pp.State = PartyState.Disbanded;
                    campaign.ClearOrder(pp);
                }
                campaign.Raise(CampaignEventKind.Captured, captor.Name + " has taken you prisoner.", true, captor.Id);
                // Commit passes true so these reconcile steps run once after all its captures, not
                // once per hero.
                if (!deferCompanionRecovery) campaign.RecoverSeparatedCompanions();
            }
            if (!deferCompanionRecovery && oldParty != null && oldParty.Kind == PartyKind.Caravan)
                campaign.ReconcileCaravans();
            if (!deferCompanionRecovery) campaign.ReconcileMilitaryParties();
        }

        public static void ReleaseHero(Campaign.Campaign campaign, Hero hero, string reason)
        {
            if (hero == null || hero.State != HeroState.Captive) return;
            var state = campaign.State;
            Vec2 where;
            // The captor links are read before they are cleared below. The release point is the
            // captor party, else the jail settlement, else the player's party, else Vec2.Zero.
            var captor = state.Parties.Get(hero.CaptorPartyId);
            if (captor != null) captor.Prisoners.Heroes.Remove(hero.Id);
            var jail = state.Settlements.Get(hero.CaptorSettlementId);
            if (jail != null) jail.Prisoners.Heroes.Remove(hero.Id);
            where = captor?.Position ?? jail?.Position ?? state.PlayerParty?.Position ?? Vec2.Zero;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            hero.State = HeroState.Active; hero.PartyId = "";
            hero.CaptorPartyId = ""; hero.CaptorSettlementId = "";
            // A released player is passed to OnPlayerReleased, which takes over the rest. The
            // companion and home logic is skipped.
            if (hero.IsPlayer) { campaign.OnPlayerReleased(reason); return; }
            if (hero.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(hero, where, reason);
            else
            {
                // A released non-companion is placed at the first settlement owned by their clan.
                // If the clan owns none, the hero has no settlement.
                var home = state.Settlements.FirstOrDefault(s => s.OwnerClanId == hero.ClanId);
                hero.SettlementId = home?.Id ?? "";
                state.AddLog(LogCategory.Captivity, hero.Name + " was released (" + reason + ").", hero.Id);
            }
        }

        private static void KillHero(Campaign.Campaign campaign, Hero hero, Party party)
        {
            var state = campaign.State;
            hero.State = HeroState.Dead;
            // The loss is logged only if the loadout has a slot item or a clothing piece with an
            // id.
            if (hero.Loadout != null
                && (hero.Loadout.SlotItems().Any() || hero.Loadout.Clothing?.Values
                    .Any(w => !string.IsNullOrEmpty(w?.PieceId)) == true))
                state.AddLog(LogCategory.Economy, hero.Name + "'s equipped items were lost with them.", hero.Id);
            // Crafted weapons equipped by the dead hero are also removed from the smithing weapon
            // store.
            foreach (var itemId in hero.Loadout?.SlotItems().ToList() ?? new List<string>())
                if (Content.Smithing.IsCraftedId(itemId)) state.Smithing?.Weapons?.Remove(itemId);
            hero.Loadout = null;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            if (party != null) party.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = ""; hero.SettlementId = "";
            state.AddLog(LogCategory.Battle, hero.Name + " has fallen in battle.", hero.Id);
            // OnHeroDied runs last, after the hero has left their party, roles and governor posts.
            campaign.OnHeroDied(hero);
        }

        private static string Summarize(Campaign.Campaign campaign, Encounter enc, BattleResult result, BattleReport report)
        {
            // Party names are joined with " & ", and a missing party shows as its id.
            string Names(BattleSide s) => string.Join(" & ", enc.PartiesOn(s)
                .Select(id => campaign.State.Parties.Get(id)?.Name ?? id));
            // Losses count killed, wounded and captured. They are always listed attacker first,
            // then defender, not winner then loser.
            int Losses(BattleSide s) => report.Parties.Where(p => p.Side == s).Sum(p => p.Killed + p.Wounded + p.Captured);
            string aggr = Names(BattleSide.Attacker), def = Names(BattleSide.Defender);
            string sim = result.Simulated ? " (simulated)" : "";
            switch (result.EndKind)
            {
                case BattleEndKind.MutualDestruction:
                    return aggr + " and " + def + " destroyed each other" + sim + ".";
                // Retreat and Surrender name the sides by the result's LosingSide, not by Winner.
                case BattleEndKind.Retreat:
                    return string.Format("{0} retreated from {1}{2}. Losses {3} / {4}.",
                        Names(result.LosingSide), Names(result.LosingSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker), sim,
                        Losses(BattleSide.Attacker), Losses(BattleSide.Defender));
                case BattleEndKind.Surrender:
                    return Names(result.LosingSide) + " surrendered to " +
                           Names(result.LosingSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker) + ".";
                // Victory and any other end kind use Winner. Example output: "A defeated B
                // (simulated). Losses 5 / 12."
                default:
                    string win = result.Winner == WinnerSide.Attacker ? aggr : def;
                    string loss = result.Winner == WinnerSide.Attacker ? def : aggr;
                    return string.Format("{0} defeated {1}{2}. Losses {3} / {4}.",
                        win, loss, sim, Losses(BattleSide.Attacker), Losses(BattleSide.Defender));
            }
        }
    }
}
