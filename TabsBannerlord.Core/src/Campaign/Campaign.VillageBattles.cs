using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    // Keeps the home front alive: villagers, the village militia, and the village garrison fight a party that comes to raid the village.
    internal sealed class VillageBattlesSystem
    {
        readonly Campaign C;
        internal VillageBattlesSystem(Campaign host) { C = host; }

        NavGrid Nav => C.Nav;
        CampaignRules Rules => C.Rules;
        CampaignState State => C.State;
        string BasicTroop(Settlement village) => Content.Cultures.Get(village?.CultureId ?? "")?.BasicTroop ?? "";
        ContentDatabase Content => C.Content;

        /// <summary>How many villagers a village's people put in the field when raided: a few farmers with pitchforks, not a host —
        /// between 3 and 15 depending on prosperity.</summary>
        public int Villagers(Settlement village)
        {
            if (village == null || village.Type != SettlementType.Village || C.UnitDef(BasicTroop(village)) == null) return 0;
            // Prosperity is divided by 80, rounded and held to 3..15. For example, 400 gives 5
            // villagers, 1500 gives 19, capped to 15, and 100 gives 1, raised to 3. Negative
            // prosperity counts as 0, so it still gives 3.
            double n = Math.Round(Math.Max(0, village.Prosperity) / 80.0);
            return (int)Math.Max(3, Math.Min(15, n));
        }

        /// <summary>True when the village has trained militia or men left to hold it that can turn out against a raider.</summary>
        public bool VillageTurnsOut(Settlement village)
        {
            if (village == null || village.Type != SettlementType.Village) return false;
            // Only healthy militia of a known unit type count. Wounded militia alone do not make
            // the village turn out.
            bool trained = village.Militia > 0 && C.MilitiaTroops(village, village.Militia, 0).Any(e => e.Value.Key > 0 && C.UnitDef(e.Key) != null);
            // A garrison holding any hero never turns out. BeginVillageBattle applies the same
            // hero rule before it makes a garrison proxy.
            bool men = village.Garrison != null && village.Garrison.Heroes.Count == 0 && village.Garrison.TotalHealthy > 0;
            return trained || men;
        }

        static bool Live(Encounter e) => e != null && e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled;

        /// <summary>The village's own defence that is still on the field, if any.</summary>
        public Encounter LiveBattle(string villageId) => string.IsNullOrEmpty(villageId) ? null
            : State.Encounters.FirstOrDefault(e => Live(e) && e.Kind == EncounterKind.SettlementDefense && e.VillageId == villageId);

        /// <summary>True for the raided village's working party — militia, garrison, or villagers — that exists only to be fought.</summary>
        public bool IsProxy(Party party) => party != null && party.Kind == PartyKind.SiegeDefender && State.Encounters.Any(e
            => Live(e) && e.Kind == EncounterKind.SettlementDefense && e.VillageId == party.HomeSettlementId && e.DefenderParties.Contains(party.Id)
            && (e.VillageMilitiaId == party.Id || e.VillageGarrisonId == party.Id || e.VillagersId == party.Id));

        /// <summary>
        /// Proxies are AI-frozen and placed on the village, so they stay put until RestoreDefenders
        /// removes them.
        /// </summary>
        Party Proxy(Settlement village, string name, TroopRoster roster) => new Party
        {
            Id = State.Ids.Allocate("village-defender"), Name = village.Name + " " + name, Kind = PartyKind.SiegeDefender,
            ClanId = village.OwnerClanId, HomeSettlementId = village.Id, Position = village.Position, Troops = roster,
            AiFrozen = true, CreatedAtMinute = State.Clock.Minute
        };

        /// <summary>A raider came in and the village turned out. The defenders are the village's militia, the men left to hold it,
        /// its villagers, and nearby parties of the faction holding it.</summary>
        internal Encounter BeginVillageBattle(Party raider, Settlement village)
        {
            Clan ownerClan = State.Clans.Get(village.OwnerClanId);
            Encounter enc = new Encounter
            {
                Id = State.Ids.Allocate("enc"), CreatedAtMinute = State.Clock.Minute, Kind = EncounterKind.SettlementDefense,
                Position = village.Position, Biome = Nav.TerrainAt(village.Position).Biome, InitiatorPartyId = raider.Id, VillageId = village.Id
            };
            enc.AttackerParties.Add(raider.Id);

            // The village turns out troops of its own as siege-defender parties.
            Party militia = Proxy(village, "militia", new TroopRoster());
            foreach (KeyValuePair<string, KeyValuePair<int, int>> kv in C.MilitiaTroops(village, village.Militia, village.WoundedMilitia)) militia.Troops.Add(kv.Key, kv.Value.Key, kv.Value.Value);
            // The militia now live in the proxy, so the village count is zeroed. This keeps them
            // from being counted twice until RestoreDefenders adds the survivors back.
            village.Militia = 0; village.WoundedMilitia = 0;
            State.Parties.Add(militia);
            enc.DefenderParties.Add(militia.Id); enc.VillageMilitiaId = militia.Id;

            if (village.Garrison != null && village.Garrison.Heroes.Count == 0 && village.Garrison.TotalTroops > 0)
            {
                // The proxy takes the village's garrison roster itself, and the village is given
                // an empty one. RestoreDefenders later adds the surviving stacks into that new
                // roster.
                Party garrison = Proxy(village, "garrison", village.Garrison);
                village.Garrison = new TroopRoster();
                State.Parties.Add(garrison); enc.DefenderParties.Add(garrison.Id); enc.VillageGarrisonId = garrison.Id;
            }

            int villagers = Villagers(village);
            if (villagers > 0)
            {
                Party v = Proxy(village, "villagers", new TroopRoster());
                v.Troops.Add(BasicTroop(village), villagers);
                State.Parties.Add(v);
                enc.DefenderParties.Add(v.Id); enc.VillagersId = v.Id; enc.VillagersAtStart = villagers;
            }

            // Nearby parties join: the raider's allies at war with the village's lord, and the lord's own faction against the raider.
            foreach (Party p in State.Parties.OrderBy(p => p.Id, StringComparer.Ordinal).ToList())
            {
                if (p.Id == raider.Id || p.Kind == PartyKind.SiegeDefender || p.Kind == PartyKind.Garrison || p.Kind == PartyKind.Villager
                    || p.Kind == PartyKind.Caravan || C.MilitaryPartyReserved(p.Id) || !string.IsNullOrEmpty(p.EncounterId) || p.DisengagedUntilMinute > State.Clock.Minute || C.PartyCombatants(p) == 0) continue;
                // A party inside the village may join from any distance. Any other party must be
                // interceptable and within JoinBattleRadius.
                bool here = p.State == PartyState.InSettlement && p.CurrentSettlementId == village.Id;
                if (!here && (!C.IsInterceptable(p) || Vec2.Distance(p.Position, village.Position) > Rules.JoinBattleRadius)) continue;
                Clan cl = State.Clans.Get(p.ClanId);
                if (cl == null || cl.IsBandit) continue;
                bool player = p.Id == State.PlayerPartyId;
                // A captive player, or one already facing an encounter, is not pulled into this
                // fight.
                if (player && (State.Player.Activity == PlayerActivity.Captive || !string.IsNullOrEmpty(State.Player.PendingEncounterId))) continue;
                // The player never joins the raider's side. A party that fits neither side stays
                // out, and if the village has no owner clan no one joins.
                if (!player && State.AreAllied(p, raider) && ownerClan != null && State.AreHostile(cl, ownerClan)) enc.AttackerParties.Add(p.Id);
                else if (ownerClan != null && State.FactionOf(cl) == State.FactionOf(ownerClan) && State.AreHostile(p, raider)) enc.DefenderParties.Add(p.Id);
            }

            State.Encounters.Add(enc);
            foreach (string pid in enc.AllParties)
            {
                Party p = State.Parties.Require(pid);
                // Joiners drop their own raids and sieges. The raider keeps its raid order,
                // because CompleteVillageBattle reads it to decide whether the raid starts.
                if (p.Id != raider.Id && p.Kind != PartyKind.SiegeDefender) { C.CancelRaid(p, "joined the fight at " + village.Name); C.EndPartySiege(p, "joined the fight at " + village.Name); }
                p.State = PartyState.Engaged; p.EncounterId = enc.Id;
            }
            State.AddLog(LogCategory.Battle, raider.Name + " came to raid " + village.Name + "; its militia turned out to defend it.", raider.Id, village.Id);

            enc.PlayerInvolved = enc.AllParties.Contains(State.PlayerPartyId);
            if (raider.Id == State.PlayerPartyId)
            {
                // The raid is recorded and the notable's relation drops by 10 as soon as the
                // player starts the fight, whatever its outcome.
                C.RecordPlayerVillageRaid(village);
                NotableState notable = C.SettlementNotable(village.Id);
                if (notable != null) C.AdjustNotableRelation(notable.Id, -10, "raiding their village");
            }
            // Only a fight involving the player waits for the player. Every other fight is
            // resolved by the AI at once.
            if (enc.PlayerInvolved)
            {
                enc.PlayerSide = enc.SideOf(State.PlayerPartyId);
                State.Player.PendingEncounterId = enc.Id; State.Player.Activity = PlayerActivity.InEncounter;
                C.NoteHeroesMet(); C.UpdatePlayerTimeStates();
                string how = (enc.PlayerSide == BattleSide.Attacker
                    ? "The people of " + village.Name + " take up arms: its militia and villagers stand between you and the village."
                    : raider.Name + " has come to raid " + village.Name + ". Its militia turn out to defend it, and you with them.");
                C.Raise(CampaignEventKind.EncounterStarted, how, true, enc.Id, village.Id);
            }
            else C.ResolveAiEncounter(enc);
            State.Touch();
            return enc;
        }

        /// <summary>The village fight is over. The defenders go back to the village; a raider that won and is still bound for it
        /// starts its raid, one that lost is driven off.</summary>
        internal void CompleteVillageBattle(Encounter enc, BattleResult result, BattleReport report)
        {
            if (enc == null || enc.Kind != EncounterKind.SettlementDefense || string.IsNullOrEmpty(enc.VillageId)) return;
            Settlement village = State.Settlements.Get(enc.VillageId);
            if (village == null) return;
            // Defenders go home before any check on the raider, so they return whether the raiders
            // won or lost.
            RestoreDefenders(enc, village, report);
            // A missing result counts as a defender win, so the raider is driven off.
            bool attackersWon = result != null && result.Winner == WinnerSide.Attacker;
            Party raider = State.Parties.Get(enc.InitiatorPartyId);
            // Only a raider still ordered to raid this village, and not raiding yet, carries on from here.
            if (raider == null || raider.Order.Kind != OrderKind.Raid || raider.Order.TargetId != village.Id || raider.ActiveRaid != null) return;
            if (!attackersWon)
            {
                C.CancelRaid(raider, "driven off by the village's defenders");
                if (report != null) report.Lines.Add("The raiders were driven off; " + village.Name + " is safe.");
                return;
            }
            string why = C.RaidsSystem.RaidPartyReason(raider, true);
            if (why.Length == 0) why = C.RaidsSystem.RaidTargetReason(raider, village);
            // The raid starts only if the raider still stands on the village, within 0.01, with no
            // path left to walk.
            if (why.Length == 0 && (raider.Order.HasPath || Vec2.Distance(raider.Position, village.Position) > 0.01)) why = "the warband left the village";
            // The last argument is true only for the player's own party.
            if (why.Length > 0) { C.CancelRaid(raider, why.TrimEnd('.'), raider.Id == State.PlayerPartyId); return; }
            C.RaidsSystem.StartRaiding(raider, village, false);
            if (report != null) report.Lines.Add("The defenders of " + village.Name + " are scattered: the raid begins.");
        }

        /// <summary>The village's own defence — militia, garrison, villagers — broke up before it ran its course. The defenders are back
        /// where they came from. A raiding player gives up the raid; a player who stood with the defenders is kept out of fights for an
        /// hour.</summary>
        internal void CancelVillageBattle(Encounter enc)
        {
            if (enc == null || enc.Kind != EncounterKind.SettlementDefense || string.IsNullOrEmpty(enc.VillageId)) return;
            Settlement village = State.Settlements.Get(enc.VillageId);
            if (village != null) RestoreDefenders(enc, village, null);
            Party raider = State.Parties.Get(enc.InitiatorPartyId);
            if (raider != null && raider.Id == State.PlayerPartyId)
            {
                // A raiding player gives up the raid only while it still targets this village.
                if (raider.Order.Kind == OrderKind.Raid && raider.Order.TargetId == enc.VillageId) C.CancelRaid(raider, "you thought better of it");
            }
            else if (enc.PlayerInvolved && enc.PlayerSide == BattleSide.Defender)
            {
                Party mine = State.PlayerParty;
                // This extends the disengage time to at least an hour from now and never shortens
                // a longer one.
                if (mine != null) mine.DisengagedUntilMinute = Math.Max(mine.DisengagedUntilMinute, State.Clock.Minute + 60);
            }
        }

        // Puts the village's own militia, garrison and villagers back where their homes are; the proxy parties are removed once their
        // men, prisoners and spoils are handed back.
        void RestoreDefenders(Encounter enc, Settlement village, BattleReport report)
        {
            Party militia = State.Parties.Get(enc.VillageMilitiaId);
            if (militia != null)
            {
                // The sum is taken in long and capped at int.MaxValue so the count cannot
                // overflow.
                village.Militia = (int)Math.Min(int.MaxValue, (long)village.Militia + militia.Troops.TotalHealthy);
                village.WoundedMilitia = (int)Math.Min(int.MaxValue, (long)village.WoundedMilitia + militia.Troops.TotalWounded);
            }
            Party garrison = State.Parties.Get(enc.VillageGarrisonId);
            if (garrison != null) foreach (TroopStack s in garrison.Troops.Stacks) village.Garrison.Add(s.UnitId, s.Healthy, s.Wounded, s.Xp);
            Party villagers = State.Parties.Get(enc.VillagersId);
            if (villagers != null)
            {
                // Survivors are the healthy and wounded still in the proxy, so villagers captured
                // or lost count as dead. For example, 8 at the start and 5 left gives 3 dead.
                int dead = Math.Max(0, enc.VillagersAtStart - villagers.Troops.TotalTroops);
                if (dead > 0)
                {
                    double p = village.Prosperity;
                    // Each fallen villager costs 2 prosperity, but the loss never takes prosperity
                    // below 100, or below its current value if that is already lower. For example,
                    // 300 with 3 dead gives 294, 104 with 3 dead stops at 100, and 60 stays at 60.
                    village.Prosperity = Math.Max(Math.Min(p, 100), p - dead * 2.0);
                    if (report != null) report.Lines.Add(dead.ToString() + (dead == 1 ? " villager" : " villagers") + " of " + village.Name + " fell defending it.");
                }
            }
            Clan villageLord = State.Clans.Get(village.OwnerClanId);
            foreach (string pid in new[] { enc.VillageMilitiaId, enc.VillageGarrisonId, enc.VillagersId })
            {
                Party p = State.Parties.Get(pid);
                if (p == null) continue;
                // This loops over a copy, so releasing heroes can change the prisoner roster
                // without breaking the loop.
                foreach (string heroId in p.Prisoners.Heroes.ToList())
                {
                    OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(heroId), "let go by the people of " + village.Name);
                }
                int troopsReleased = p.Prisoners.TotalTroops;
                if (troopsReleased > 0 && report != null) report.Lines.Add("The people of " + village.Name + " sent " + troopsReleased.ToString() + " captured raiders packing.");
                // Captured troops are dropped; none of them join the village.
                p.Prisoners = new TroopRoster();
                foreach (KeyValuePair<string, int> loot in p.Cargo)
                {
                    // With no market, the remaining cargo is lost.
                    if (village.Market?.Stock == null) break;
                    village.Market.Stock.TryGetValue(loot.Key, out int have);
                    // Each good's stock is held to 0..500. For example, 480 in stock plus 50
                    // looted gives 500.
                    village.Market.Stock[loot.Key] = (int)Math.Min(500L, Math.Max(0L, (long)have + loot.Value));
                }
                if (p.Food > 0) C.AddSettlementFood(village, "good.grain", p.Food);
                // Gold goes to the village's lord and is lost if the owner clan is missing.
                if (villageLord != null && p.Gold > 0) State.Transact(villageLord, p.Gold, LedgerAccount.Loot, "Village defenders' spoils");
                State.PlayerSightings.Remove(pid);
                State.Parties.Remove(pid);
            }
            // Clearing the ids means a later restore for this encounter finds no proxies and
            // cannot hand the same men back twice.
            enc.VillageMilitiaId = enc.VillageGarrisonId = enc.VillagersId = "";
            foreach (string pid in enc.AllParties)
            {
                Party p = State.Parties.Get(pid);
                // Parties that fought from inside the village are put back in it, at its position.
                if (p != null && p.CurrentSettlementId == village.Id && (p.State == PartyState.Engaged || p.State == PartyState.Active)) { p.State = PartyState.InSettlement; p.Position = village.Position; }
            }
            State.Touch();
        }
    }
}
