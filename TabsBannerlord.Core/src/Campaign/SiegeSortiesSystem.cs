/*
 * Runs the fights that leave or enter a besieged town or castle: a garrison sally against the
 * camp, the player's break-out or break-in against a picket, and the keep battle after the walls
 * fall. Each player command checks its matching Reason method first; the Start methods then move
 * troops into a temporary SiegeDefender proxy party and open an encounter linked to the siege.
 * While that encounter runs, the siege's Sortie, SortieEncounterId and SortiePartyId mark it busy,
 * which blocks any second sortie. Complete or Cancel clears those fields and hands the proxy's
 * men, captives and spoils back to the settlement or the camp before removing the proxy.
 * Encounters without the player are resolved at once by the host's AI resolver, and party and
 * stack lists that decide who joins are sorted by ordinal id first.
 */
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
    // M35: sallies and break-outs. @Sally leads every able man of a besieged garrison, with the parties sheltering inside,
    // out against the besiegers' camp: a won sally breaks the siege, a beaten one leaves the siege engines worn. @BreakOut
    // lets the player through a blockade of their own; @BreakIn fights a way into a friendly town under siege. Both fight a
    // picket cut from the besiegers, or pass unopposed when no picket can be raised.
    // A stormed town's keep holds out for a while (the manifest's Keep rule, M27).
    internal sealed class SiegeSortiesSystem
    {
        /// <summary>
        /// Sortie kinds, stored on both the siege and the encounter; Complete and Cancel treat
        /// anything other than Sally as a picket fight whose proxy goes back to the camp.
        /// </summary>
        public const string Sally = "sally";
        public const string BreakOut = "breakout";
        public const string BreakIn = "breakin";

        // The keep's garrison: whatever the gates and walls didn't take — 15% of the defenders, 5..24 men.
        public const int KeepGuardMinimum = 5;
        public const int KeepGuardMaximum = 24;
        public const int KeepBattleBudget = 60;
        /// <summary>
        /// Worked through KeepGuard: 100 defenders round to 15 men, 20 defenders give 3 and are
        /// raised to 5, and 200 give 30 and are capped at 24.
        /// </summary>
        public const double KeepGuardShare = 0.15;
        /// <summary>
        /// Used as own &gt;= camp * ratio in DailyAiSallies: a camp of strength 100 needs 140 or
        /// more behind the walls.
        /// </summary>
        public const double AiSallyStrengthRatio = 1.4;   // a garrison short of this edge over the camp doesn't march
        /// <summary>
        /// Drawn from the "siege.sally" random stream once per qualifying siege on each daily pass.
        /// </summary>
        public const double AiSallyChance = 0.5;           // one confident garrison in two sallies in any given day
        /// <summary>
        /// Multiplied by 60 and added to the clock minute; StartSally skips any party whose
        /// DisengagedUntilMinute is still in the future, so the camp can't pull it back into a
        /// sally fight.
        /// </summary>
        public const int SortieDisengageHours = 4;         // the camp leaves the breakers alone for a while

        /// <summary>
        /// The host campaign; every read and write of world state goes through it, and the three
        /// properties below are shorthands for its parts.
        /// </summary>
        private readonly Campaign C;
        internal SiegeSortiesSystem(Campaign host) { C = host; }
        private NavGrid Nav => C.Nav;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        /// <summary>
        /// Resolves the siege an encounter is a sortie of, by SortieSiegeId; a null encounter, an
        /// empty id or a null Sieges list all give null, and Complete and Cancel then do nothing.
        /// </summary>
        internal SiegeState SiegeOf(Encounter enc) =>
            (enc != null && !string.IsNullOrEmpty(enc.SortieSiegeId))
                ? State.Sieges?.FirstOrDefault(s => s.Id == enc.SortieSiegeId) : null;

        // The siege at a settlement if it's open for a sortie — none while another one is under way.
        private SiegeState OpenSiege(Settlement s)
        {
            // OpenSiege gives null for a missing settlement, a siege in Assault or Ended, or one
            // whose SortieEncounterId is already set, so only one sortie can run per siege.
            SiegeState siege = s == null ? null : C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.Assault || siege.Stage == SiegeStage.Ended) return null;
            return string.IsNullOrEmpty(siege.SortieEncounterId) ? siege : null;
        }

        /// <summary>
        /// A null siege looks up an empty id; callers treat a null result as there being no
        /// besieger.
        /// </summary>
        private Party Besieger(SiegeState siege) => State.Parties.Get(siege?.BesiegerPartyId ?? "");

        // Is this party shut inside the settlement by the siege?
        internal bool ShutOut(Party p, Settlement s)
        {
            // Unlike OpenSiege this counts the Assault stage too: the party is shut in whenever an
            // unended siege has a besieger hostile to it, and a friendly or missing besieger means
            // it may come and go.
            SiegeState siege = s == null ? null : C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.Ended) return false;
            Party besieger = Besieger(siege);
            return besieger != null && State.AreHostile(p, besieger);
        }

        // ---------- @Sally: lead the garrison (the player's party, a lord in it, or both) out against the camp ----------

        public string SallyReason()
        {
            // Checks run in order and the first failing message is returned; an empty string means
            // the sally may go ahead. The cargo check comes before everything else.
            string blocked = C.CargoCommandReason();
            if (blocked.Length > 0) return blocked;
            Party party = State.PlayerParty;
            // The player must be parked inside a settlement, not merely standing at it.
            Settlement s = party != null && party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null;
            if (s == null) return "You have to be inside a besieged town or castle.";
            SiegeState siege = C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.Ended) return s.Name + " isn't under siege.";
            if (siege.Stage == SiegeStage.Assault) return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId)) return "Someone is already fighting outside the walls.";
            Party besieger = Besieger(siege);
            // The camp must be free: on the map, in no encounter and not reserved for another
            // battle.
            if (besieger == null || besieger.State != PartyState.Active || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id)) return "The besiegers are busy elsewhere.";
            Clan owner = State.Clans.Get(s.OwnerClanId);
            // Only a warband of the owner's own faction may lead the garrison out; an allied
            // outsider sheltering inside is refused here.
            if (State.FactionOf(State.PlayerClan) != State.FactionOf(owner)) return "Only the realm's own warbands lead a sally from " + s.Name + ".";
            if (!State.AreHostile(party, besieger)) return "You aren't at war with the besiegers.";
            if (C.PartyCombatants(party) == 0) return "Nobody in your party is fit to fight.";
            return "";
        }

        public CommandResult SallyOut()
        {
            string reason = SallyReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = State.Settlements.Require(State.PlayerParty.CurrentSettlementId);
            // StartSally can still give null, for instance when no attacker could be gathered, and
            // that case is reported as a failure.
            if (StartSally(OpenSiegeOrAny(s), State.PlayerParty) != null) return CommandResult.Success("You lead a sally against the siege camp.");
            return CommandResult.Fail("The sally couldn't be made ready.");
        }

        /// <summary>
        /// After SallyReason has passed, OpenSiege should find the siege; the plain lookup is only
        /// a fallback.
        /// </summary>
        private SiegeState OpenSiegeOrAny(Settlement s) => OpenSiege(s) ?? C.SiegeForSettlement(s.Id);

        // ---------- @BreakOut: the player's party through the blockade, @BreakIn: through it into the town ----------

        public string BreakOutReason()
        {
            string blocked = C.CargoCommandReason();
            if (blocked.Length > 0) return blocked;
            Party party = State.PlayerParty;
            Settlement s = party != null && party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null;
            if (s == null) return "You're not in a settlement.";
            // ShutOut comes first so the siege and besieger used below are known to exist; a
            // friendly blockade needs no break-out.
            if (!ShutOut(party, s)) return s.Name + " isn't besieged by your enemies: you can leave as you like.";
            SiegeState siege = C.SiegeForSettlement(s.Id);
            if (siege.Stage == SiegeStage.Assault) return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId)) return "Someone is already fighting outside the walls.";
            Party besieger = Besieger(siege);
            if (besieger.State != PartyState.Active || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id)) return "The besiegers are busy elsewhere.";
            if (C.PartyCombatants(party) == 0) return "Nobody in your party is fit to fight.";
            // A party marching under another party's army head can't break out on its own.
            Party head = C.ArmyHead(party);
            if (head != null && head.Id != party.Id) return "Your army is staying here: " + C.MarchingWithArmyReason();
            return "";
        }

        public CommandResult BreakOutOfSettlement()
        {
            string reason = BreakOutReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = State.Settlements.Require(State.PlayerParty.CurrentSettlementId);
            SiegeState siege = C.SiegeForSettlement(s.Id);
            // With a picket raised the outcome comes later, through Complete; otherwise the party
            // walks out unopposed at once.
            if (StartPicketFight(siege, State.PlayerParty, BreakOut) != null) return CommandResult.Success("You make for the besiegers' lines.");
            LeaveFreely(State.PlayerParty, s);       // no picket could be raised: through, no fight
            return CommandResult.Success("You slipped out of " + s.Name + ".");
        }

        public string BreakInReason(string settlementId)
        {
            string blocked = C.CargoCommandReason();
            if (blocked.Length > 0) return blocked;
            Party party = State.PlayerParty;
            Settlement s = State.Settlements.Get(settlementId ?? "");
            // Only towns and castles can be broken into; an unknown id or a null player party
            // gives the same message.
            if (party == null || s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return "There's nowhere to break into.";
            // The party must be out on the map and free, and a captive player is refused.
            if (party.State != PartyState.Active || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id) || State.Player.Activity == PlayerActivity.Captive) return "Deal with your own encounter first.";
            if (!ShutOut(party, s)) return s.Name + " isn't besieged by your enemies.";
            SiegeState siege = C.SiegeForSettlement(s.Id);
            if (siege.Stage == SiegeStage.Assault) return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId)) return "Someone is already fighting outside the walls.";
            Clan owner = State.Clans.Get(s.OwnerClanId);
            // Any owner clan not hostile to the player's clan will open its gates, so neutral
            // owners are accepted too.
            if (State.AreHostile(State.PlayerClan, owner)) return s.Name + " won't open its gates to you.";
            // The player must be within the same radius used for joining a battle.
            if (Vec2.Distance(party.Position, s.Position) > Rules.JoinBattleRadius) return "Get closer to " + s.Name + " first.";
            Party besieger = Besieger(siege);
            if (besieger.State != PartyState.Active || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id)) return "The besiegers are busy elsewhere.";
            if (C.PartyCombatants(party) == 0) return "Nobody in your party is fit to fight.";
            Party head = C.ArmyHead(party);
            if (head != null && head.Id != party.Id) return "Your army decides where it goes: " + C.MarchingWithArmyReason();
            return "";
        }

        public CommandResult BreakIntoSettlement(string settlementId)
        {
            string reason = BreakInReason(settlementId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = State.Settlements.Require(settlementId);
            SiegeState siege = C.SiegeForSettlement(s.Id);
            C.ClearOrder(State.PlayerParty);         // the player acts on the spot
            if (StartPicketFight(siege, State.PlayerParty, BreakIn) != null) return CommandResult.Success("You charge the besiegers' lines.");
            // Reached only when no picket could be raised, which happens when the camp has no
            // healthy men to spare.
            EnterFreely(State.PlayerParty, s);
            return CommandResult.Success("You slipped into " + s.Name + ".");
        }

        // ---------- the encounters ----------

        private Encounter NewEncounter(SiegeState siege, Settlement s, string sortie, string initiatorId) =>
            new Encounter
            {
                Id = State.Ids.Allocate("enc"),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.FieldBattle,      // a field battle around the camp — at the lines or in front of the walls
                Position = s.Position, Biome = Nav.TerrainAt(s.Position).Biome,
                InitiatorPartyId = initiatorId,
                SortieSiegeId = siege.Id, Sortie = sortie,
            };

        // Moves healthy men of one unit between rosters, with the experience they carry.
        internal static int MoveHealthy(TroopRoster from, TroopRoster to, string unitId, int count)
        {
            // Reads the stack's XP before and after the removal; the difference is the experience
            // that leaves with the moved men. If the stack had 100 XP before and 70 after, 30 XP
            // arrives with them. Healthy men only, so they arrive with no wounded.
            int xp = from.Find(unitId)?.Xp ?? 0;
            int moved = from.RemoveHealthy(unitId, count);
            int xpAfter = from.Find(unitId)?.Xp ?? 0;
            // The count actually removed may be lower than asked; that count is returned so
            // callers such as KeepGuard can track what is still wanted.
            if (moved > 0) to.Add(unitId, moved, 0, Math.Max(0, xp - xpAfter));
            return moved;
        }

        /// <summary>
        /// Builds an AI-frozen SiegeDefender party at the settlement holding the given roster as
        /// its Troops; callers must add it to State.Parties themselves.
        /// </summary>
        private Party Proxy(Settlement s, string clanId, string name, TroopRoster roster) =>
            new Party
            {
                Id = State.Ids.Allocate("siege-defender"), Name = name,
                Kind = PartyKind.SiegeDefender, ClanId = clanId,
                HomeSettlementId = s.Id, Position = s.Position, Troops = roster,
                AiFrozen = true,
                CreatedAtMinute = State.Clock.Minute,
            };

        private void Reserve(Encounter enc)
        {
            // Every party on either side has its raid cancelled and is tied to this encounter,
            // which is what later "busy" checks read through EncounterId and state.
            foreach (string pid in enc.AllParties)
            {
                Party p = State.Parties.Require(pid);
                C.CancelRaid(p, "joined a fight at a siege");
                p.State = PartyState.Engaged;
                p.EncounterId = enc.Id;
            }
        }

        // Garrisons answering a siege call join the fight: "defend" puts them on the settlement's side, a party's id beside
        // that party. They join only against a hostile lead — on the settlement's side only for its own realm, on the other
        // only beside an allied lead.
        internal void AddGuards(Encounter enc, Settlement s, BattleSide settlementSide,
            Party settlementLead, Party campLead)
        {
            // Only garrison parties are considered, and those already in the fight are skipped.
            foreach (Party p in State.Parties.Where(p => p.Kind == PartyKind.Garrison).OrderBy(p => p.Id, StringComparer.Ordinal).ToList())
            {
                if (enc.AllParties.Contains(p.Id)) continue;
                // SiegeCall gives an empty string for no call, "defend" for the settlement's side,
                // or the id of a party to stand beside; an id found on neither side is skipped.
                string call = C.GarrisonsSystem.SiegeCall(p, s);
                if (call.Length == 0) continue;
                BattleSide call_side;
                if (call == "defend") call_side = settlementSide;
                else if (enc.AttackerParties.Contains(call)) call_side = BattleSide.Attacker;
                else if (enc.DefenderParties.Contains(call)) call_side = BattleSide.Defender;
                else continue;
                // The lead a garrison would fight beside and the lead it would fight against
                // depend on which side it was called to.
                bool defending = call_side == settlementSide;
                Party allied_lead = defending ? settlementLead : campLead;
                Party hostile_lead = defending ? campLead : settlementLead;
                Clan clan = State.Clans.Get(p.ClanId);
                // A garrison joins only against a hostile lead, and only if its clan exists.
                if (clan == null || hostile_lead == null || !State.AreHostile(p, hostile_lead)) continue;
                // Defenders must belong to the owner's faction; joiners on the camp's side must be
                // allied with that side's lead.
                if (defending
                    ? State.FactionOf(clan) != State.FactionOf(State.Clans.Get(s.OwnerClanId))   // someone else's men
                    : (allied_lead == null || !State.AreAllied(p, allied_lead)))                 // not our army's garrison
                    continue;
                // Added to the side's list here and brought to the siege right away; Reserve,
                // called later by the Start methods, marks it engaged.
                enc.PartiesOn(call_side).Add(p.Id);
                C.GarrisonsSystem.BringToSiege(p, s);
            }
        }

        private void Involve(Encounter enc, string text, params string[] refs)
        {
            // When the player is on either side the encounter becomes the player's pending one,
            // any wait is cancelled and the start event is raised; otherwise callers resolve it by
            // AI right after.
            enc.PlayerInvolved = enc.AllParties.Contains(State.PlayerPartyId);
            if (!enc.PlayerInvolved) return;
            enc.PlayerSide = enc.SideOf(State.PlayerPartyId);
            State.Player.PendingEncounterId = enc.Id;
            State.Player.Activity = PlayerActivity.InEncounter;
            State.Player.WaitUntilMinute = 0;
            C.NoteHeroesMet();
            C.Raise(CampaignEventKind.EncounterStarted, text, true, refs);
        }

        internal Encounter StartSally(SiegeState siege, Party leader)
        {
            // Returns null without any change when the settlement or besieger can't be found.
            Settlement s = State.Settlements.Get(siege?.SettlementId ?? "");
            Party besieger = Besieger(siege);
            if (s == null || besieger == null) return null;
            Clan owner = State.Clans.Get(s.OwnerClanId);
            // The proxy: every able man of the garrison.
            TroopRoster roster = new TroopRoster();
            // Every healthy man leaves the garrison for the proxy, unit by unit in id order;
            // wounded men stay behind. The stack list is copied first because the garrison changes
            // during the loop.
            foreach (TroopStack st in s.Garrison.Stacks.OrderBy(x => x.UnitId, StringComparer.Ordinal).ToList())
                MoveHealthy(s.Garrison, roster, st.UnitId, st.Healthy);
            // An empty garrison raises no proxy; the sally can still go ahead with the parties
            // inside.
            Party proxy = roster.TotalHealthy > 0 ? Proxy(s, s.OwnerClanId, s.Name + " sally", roster) : null;
            if (proxy != null) State.Parties.Add(proxy);

            // The initiator is the leader, else the proxy; if both are missing it stays empty and
            // is set to the first attacker further down.
            Encounter enc = NewEncounter(siege, s, Sally, leader?.Id ?? proxy?.Id ?? "");
            if (leader != null) enc.AttackerParties.Add(leader.Id);
            if (proxy != null) enc.AttackerParties.Add(proxy.Id);
            // Everyone sheltering at the siege who is at war with the besiegers joins the sally; the player only when leading it.
            foreach (Party p in C.SiegeResidentDefenders(s).OrderBy(p => p.Id, StringComparer.Ordinal).ToList())
            {
                // Parties sheltering inside join only if free, able to fight and at war with the
                // besieger.
                if (enc.AllParties.Contains(p.Id) || C.MilitaryPartyReserved(p.Id) || !string.IsNullOrEmpty(p.EncounterId)
                    || C.PartyCombatants(p) == 0 || !State.AreHostile(p, besieger)) continue;
                // The player's party joins only when it is the leader, so an AI sally never drags
                // the player out.
                if (p.Id == State.PlayerPartyId && leader?.Id != p.Id) continue;   // the player fights only beside their own call
                enc.AttackerParties.Add(p.Id);
            }
            // With nobody to march, the garrison's men are handed straight back and the proxy is
            // removed; no encounter is registered.
            if (enc.AttackerParties.Count == 0)
            { if (proxy != null) ReturnToSettlement(proxy, s, null); return null; }

            if (string.IsNullOrEmpty(enc.InitiatorPartyId)) enc.InitiatorPartyId = enc.AttackerParties[0];
            // The besieger always heads the camp side.
            enc.DefenderParties.Add(besieger.Id);
            // Nearby allies of the besiegers at war with the owner join the camp.
            foreach (Party p in State.Parties.OrderBy(p => p.Id, StringComparer.Ordinal).ToList())
            {
                // Outside joiners must be free, interceptable, not disengaged, able to fight and
                // within the battle radius of the settlement; proxies and garrisons are left to
                // AddGuards.
                if (enc.AllParties.Contains(p.Id) || p.Kind == PartyKind.SiegeDefender || p.Kind == PartyKind.Garrison
                    || !C.IsInterceptable(p) || C.MilitaryPartyReserved(p.Id) || p.DisengagedUntilMinute > State.Clock.Minute
                    || C.PartyCombatants(p) == 0 || Vec2.Distance(p.Position, s.Position) > Rules.JoinBattleRadius) continue;
                Clan clan = State.Clans.Get(p.ClanId);
                if (clan == null) continue;
                if (p.Id == State.PlayerPartyId && !State.AreAllied(p, besieger)) continue;   // the player joins only on the camp's side
                // A party joins the camp only if it is allied with the besieger and its clan is
                // hostile to the settlement's owner.
                if (State.AreAllied(p, besieger) && State.AreHostile(clan, owner)) enc.DefenderParties.Add(p.Id);
            }
            // The settlement side's lead for garrison calls is the proxy, else the first attacker.
            AddGuards(enc, s, BattleSide.Attacker, proxy ?? State.Parties.Get(enc.AttackerParties[0]), besieger);

            // These three fields mark the siege busy until Complete or Cancel clears them;
            // SortiePartyId stays empty when there is no proxy.
            siege.Sortie = Sally; siege.SortieEncounterId = enc.Id;
            siege.SortiePartyId = proxy?.Id ?? "";
            State.Encounters.Add(enc);
            Reserve(enc);                                // both sides
            State.AddLog(LogCategory.Battle, "The defenders of " + s.Name + " sallied out against " + besieger.Name + "'s camp.",
                s.Id, besieger.Id);
            Involve(enc, enc.AttackerParties.Contains(State.PlayerPartyId)
                ? "You lead the sally out of " + s.Name + " against the siege camp."
                : "The garrison of " + s.Name + " sallies out against your camp!", enc.Id, s.Id);
            State.Touch();
            // An encounter without the player is resolved on the spot.
            if (!enc.PlayerInvolved) C.ResolveAiEncounter(enc);
            return enc;
        }

        // The picket's size: the breaker's fighters and a fifth more, plus three, at least 5, never more than the camp holds.
        internal int PicketSize(Party besieger, Party breaker)
        {
            // For 10 fighters: ceil(10 * 1.2) + 3 = 15. For 0 fighters: 3, raised to 5. Either
            // result is then capped by the camp's healthy men, so an empty camp gives 0.
            int want = (int)Math.Ceiling(C.PartyCombatants(breaker) * 1.2) + 3;
            return Math.Min(besieger.Troops.TotalHealthy, Math.Max(5, want));
        }

        // The picket — a proxy cut out of the camp's healthy roster in proportion to its stacks — against the breaker, who
        // fights as the attacker.
        internal Encounter StartPicketFight(SiegeState siege, Party breaker, string sortie)
        {
            Settlement s = State.Settlements.Get(siege?.SettlementId ?? "");
            Party besieger = Besieger(siege);
            if (s == null || besieger == null) return null;
            int size = PicketSize(besieger, breaker);
            if (size <= 0) return null;
            TroopRoster roster = new TroopRoster();
            // The picket is cut from healthy stacks in proportion to their size. With size 10 and
            // three stacks of 7 (21 in all), each gets floor(7 * 10 / 21) = 3, making 9; the one
            // man left goes to the first stack in id order.
            List<TroopStack> stacks = besieger.Troops.Stacks.Where(x => x.Healthy > 0).OrderBy(x => x.UnitId, StringComparer.Ordinal).ToList();
            int total = stacks.Sum(x => x.Healthy);
            var picked = stacks.Select(x => (x.UnitId, want: (int)Math.Floor(x.Healthy * (double)size / total), have: x.Healthy)).ToList();
            int left = size - picked.Sum(x => x.want);
            // Hands out the leftover from rounding one man at a time, cycling through the stacks
            // for at most two passes and never taking more than a stack holds.
            for (int k = 0; left > 0 && k < picked.Count * 2; k++)
            {
                int i = k % picked.Count;
                if (picked[i].want < picked[i].have) { picked[i] = (picked[i].UnitId, picked[i].want + 1, picked[i].have); left--; }
            }
            foreach (var x in picked.Where(x => x.want > 0)) MoveHealthy(besieger.Troops, roster, x.UnitId, x.want);
            // If no man could be moved, no proxy is made and null tells the caller to let the
            // party pass unopposed.
            if (roster.TotalHealthy == 0) return null;
            Party t = Proxy(s, besieger.ClanId, besieger.Name + " pickets", roster);
            State.Parties.Add(t);

            Encounter enc = NewEncounter(siege, s, sortie, breaker.Id);
            enc.AttackerParties.Add(breaker.Id);
            // The breaker is always the attacker and the picket the defender, which is what
            // Complete reads as the breaker winning or losing.
            enc.DefenderParties.Add(t.Id);
            // Only a break-in calls garrisons, counting the breaker as the settlement-side lead.
            if (sortie == BreakIn) AddGuards(enc, s, BattleSide.Attacker, breaker, besieger);
            // The picket proxy is recorded so Complete or Cancel can send its men back to the
            // camp.
            siege.Sortie = sortie; siege.SortieEncounterId = enc.Id;
            siege.SortiePartyId = t.Id;
            State.Encounters.Add(enc);
            Reserve(enc);
            Involve(enc, sortie == BreakOut
                ? "You make for the lines round " + s.Name + ": " + t.Name + " stand in the way."
                : "You charge the lines round " + s.Name + ": " + t.Name + " stand in the way.", enc.Id, s.Id);
            State.Touch();
            if (!enc.PlayerInvolved) C.ResolveAiEncounter(enc);
            return enc;
        }

        // ---------- returning, from a settled encounter ----------

        internal void ReturnToSettlement(Party proxy, Settlement s, BattleReport report)
        {
            // Everything the proxy holds goes to the settlement: troops with their wounded and XP
            // to the garrison, captured men to its prisoners.
            foreach (TroopStack st in proxy.Troops.Stacks) s.Garrison.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            foreach (TroopStack st in proxy.Prisoners.Stacks) s.Prisoners.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            foreach (string id in proxy.Prisoners.Heroes)
            {
                Hero h = State.Heroes.Get(id);
                if (h == null) continue;
                if (!s.Prisoners.Heroes.Contains(id)) s.Prisoners.Heroes.Add(id);
                // Captive heroes are re-homed to the settlement as their captor, with the player's
                // own captor fields kept in step.
                h.CaptorPartyId = ""; h.CaptorSettlementId = s.Id;
                if (h.IsPlayer) { State.Player.CaptorPartyId = ""; State.Player.CaptorSettlementId = s.Id; }
            }
            foreach (var kv in proxy.Cargo) // the spoils go to the market
            {
                s.Market.Stock.TryGetValue(kv.Key, out int have);
                // Summed in long so a large cargo can't overflow, then clamped to 0..500: 480 in
                // stock plus 50 carried gives 500.
                s.Market.Stock[kv.Key] = (int)Math.Min(500L, Math.Max(0L, have + (long)kv.Value));
            }
            // The proxy's food goes back into the settlement as grain.
            if (proxy.Food > 0) C.AddSettlementFood(s, "good.grain", proxy.Food);
            Clan ownerClan = State.Clans.Get(s.OwnerClanId);
            if (ownerClan != null && proxy.Gold > 0) State.Transact(ownerClan, proxy.Gold, LedgerAccount.Loot, "Siege defenders' spoils");
            // Removes the proxy once its contents have been handed over.
            Drop(proxy, report);
        }

        // The pickets back to their camp with their wounded, captives and loot. If the camp is gone, captive heroes go free
        // and the men scatter.
        internal void ReturnToCamp(Party proxy, Party besieger, BattleReport report)
        {
            // With the camp destroyed or disbanded, captive heroes are released and the picket's
            // men are dropped along with the proxy.
            if (besieger == null || besieger.State == PartyState.Destroyed || besieger.State == PartyState.Disbanded)
            {
                foreach (string id in proxy.Prisoners.Heroes.ToList())
                    OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(id), "the besiegers' camp was gone");
                if (proxy.Troops.TotalTroops > 0) report?.Lines.Add(proxy.Troops.TotalTroops + " of " + proxy.Name + " scattered: their camp was gone.");
                Drop(proxy, report);
                return;
            }
            // Same handover as ReturnToSettlement but into the besieger party, which becomes the
            // captor of any captive heroes.
            foreach (TroopStack st in proxy.Troops.Stacks) besieger.Troops.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            foreach (TroopStack st in proxy.Prisoners.Stacks) besieger.Prisoners.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
            foreach (string id in proxy.Prisoners.Heroes)
            {
                Hero h = State.Heroes.Get(id);
                if (h == null) continue;
                if (!besieger.Prisoners.Heroes.Contains(id)) besieger.Prisoners.Heroes.Add(id);
                h.CaptorPartyId = besieger.Id; h.CaptorSettlementId = "";
                if (h.IsPlayer) { State.Player.CaptorPartyId = besieger.Id; State.Player.CaptorSettlementId = ""; }
            }
            // Cargo is merged key by key with no cap, unlike a market's stock.
            foreach (var kv in proxy.Cargo) besieger.Cargo[kv.Key] = (besieger.Cargo.TryGetValue(kv.Key, out int c) ? c : 0) + kv.Value;
            besieger.Food += proxy.Food;
            Clan ownerClan = State.Clans.Get(besieger.ClanId);
            if (proxy.Gold > 0)
            {
                // A clan that isn't bandit books the spoils; bandits and clanless camps keep them in the party's purse.
                if (ownerClan != null && !ownerClan.IsBandit) State.Transact(ownerClan, proxy.Gold, LedgerAccount.Loot, "Pickets' spoils");
                else besieger.Gold += proxy.Gold;
            }
            // The proxy is removed after its contents reach the camp.
            Drop(proxy, report);
        }

        private void Drop(Party proxy, BattleReport report)
        {
            // Any equipment left on the proxy is counted for the report and then discarded.
            if (proxy.Equipment != null && proxy.Equipment.Count > 0)
            {
                int loose = proxy.Equipment.Values.Sum();
                proxy.Equipment.Clear();
                if (loose > 0) report?.Lines.Add(loose + " loose equipment items were abandoned after the fight.");
            }
            // Rosters are emptied before removal, so the men now counted elsewhere no longer sit
            // on the proxy too.
            proxy.Troops.Stacks.Clear(); proxy.Prisoners.Stacks.Clear(); proxy.Prisoners.Heroes.Clear();
            State.PlayerSightings.Remove(proxy.Id);
            State.Parties.Remove(proxy.Id);
        }

        // Back behind the walls after a sortie: fighters go inside again, but not the proxies, the garrisons, or a player who
        // was taken or fell.
        private void BackInside(Party p, Settlement s)
        {
            // Only active, ordinary parties go back inside; proxies and garrisons are handled by
            // their own paths.
            if (p == null || p.State != PartyState.Active || p.Kind == PartyKind.SiegeDefender || p.Kind == PartyKind.Garrison) return;
            if (p.Id == State.PlayerPartyId && (State.Player.Activity == PlayerActivity.Captive || State.PlayerHero?.State != HeroState.Active)) return; // handled with the player's outcome
            p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id; p.Position = s.Position;
            C.ClearOrder(p);
            if (p.Id == State.PlayerPartyId)
            {
                State.Player.MenuSettlementId = s.Id;
                // Only an idle or in-encounter player is switched to the settlement view; any
                // other activity is left as it is.
                if (State.Player.Activity == PlayerActivity.Idle || State.Player.Activity == PlayerActivity.InEncounter)
                    State.Player.Activity = PlayerActivity.InSettlement;
            }
        }

        // Out with nobody in the way: the party leaves the settlement, stands at its gates, and the camp leaves it alone for
        // a while.
        private void LeaveFreely(Party p, Settlement s)
        {
            // The party's time-state is refreshed after it leaves, and it stands at the gates
            // disengaged, like a break-out that won.
            C.LeaveSettlementInternal(p);
            p.Position = s.Position;
            p.DisengagedUntilMinute = State.Clock.Minute + SortieDisengageHours * 60;
            C.UpdatePlayerTimeStates();
            State.Touch();
        }

        // In through the lines: the party is inside the settlement.
        private void EnterFreely(Party p, Settlement s)
        {
            // Puts the party straight inside; for the player this also resets the keep access,
            // opens the settlement view and refreshes contract offers.
            p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id; p.Position = s.Position;
            C.ClearOrder(p);
            if (p.Id == State.PlayerPartyId)
            {
                State.Player.MenuSettlementId = s.Id;
                State.Player.KeepAccessSettlementId = "";
                State.Player.Activity = PlayerActivity.InSettlement;
                C.RefreshContractOffers();
                C.UpdatePlayerTimeStates();
            }
            State.Touch();
        }

        // ---------- the outcome ----------

        internal void Complete(Encounter enc, BattleResult result, BattleReport report)
        {
            SiegeState siege = SiegeOf(enc);
            // Ignores encounters that are not this siege's current sortie, such as one already
            // settled or cancelled.
            if (siege == null || siege.SortieEncounterId != enc.Id) return;
            Settlement s = State.Settlements.Get(siege.SettlementId);
            Party besieger = Besieger(siege);
            Party proxy = State.Parties.Get(siege.SortiePartyId);
            // The sortie side is always the attacker, so an attacker win means the garrison or
            // breaker prevailed; mutual destruction counts as a loss for them.
            bool defendersWon = result.Winner == WinnerSide.Attacker && result.EndKind != BattleEndKind.MutualDestruction;
            string kind = siege.Sortie;
            // The siege is cleared of its sortie before the handover below, so a new sortie can
            // start afterwards.
            siege.Sortie = siege.SortieEncounterId = siege.SortiePartyId = "";

            if (kind == Sally)
            {
                // The garrison's men go back to the walls first, then the parties that sallied
                // return inside.
                if (proxy != null && s != null) ReturnToSettlement(proxy, s, report);
                foreach (string pid in enc.AttackerParties) BackInside(State.Parties.Get(pid), s);
                if (defendersWon)
                {
                    report?.Lines.Add("The sally broke the siege of " + s?.Name + ".");
                    // A won sally ends the whole siege.
                    C.EndSiege(siege, "The defenders sallied out and broke the siege.");
                }
                else
                {
                    // The camp held: its working engines lose health in proportion to the camp's men downed, at most 60%.
                    BattleManifest mf = enc.Manifest;
                    // Here the manifest's Defender side is the camp; its combatants are counted to
                    // scale the wear on the engines.
                    int attackers = mf?.OnSide(BattleSide.Defender).Count() ?? 0;
                    int downed = mf == null ? 0 : mf.OnSide(BattleSide.Defender).Count(c => result.Outcomes.Any(o => o.Id == c.Id && o.Outcome == CombatOutcome.Downed));
                    // With 20 camp combatants and 5 downed, each working engine loses 25% of its
                    // maximum health; 15 downed out of 20 would give 75%, capped at 60%.
                    double wear = attackers == 0 ? 0 : Math.Min(0.6, (double)downed / attackers);
                    int lost = 0;
                    foreach (SiegeEngineState e in siege.Works?.Attackers.Where(e => e.IsOperational) ?? Enumerable.Empty<SiegeEngineState>())
                    {
                        // Health is floored at zero, and each engine that reaches zero is counted
                        // as wrecked for the report.
                        e.Health = Math.Max(0, e.Health - e.MaxHealth * wear);
                        if (e.Health <= 0) lost++;
                    }
                    if (lost > 0) report?.Lines.Add(lost + " siege engine" + (lost == 1 ? " was" : "s were") + " wrecked in the sally.");
                    report?.Lines.Add("The sally was beaten back behind the walls of " + s?.Name + ".");
                }
            }
            else
            {
                // The picket's men go back to the camp, or scatter if the camp is gone.
                if (proxy != null) ReturnToCamp(proxy, besieger, report);
                Party breaker = State.Parties.Get(enc.InitiatorPartyId);
                if (kind == BreakOut)
                {
                    // A winning break-out leaves the breaker at the gates with no settlement and
                    // disengaged for four hours.
                    if (defendersWon && breaker != null && breaker.State == PartyState.Active && s != null)
                    {
                        breaker.CurrentSettlementId = ""; breaker.Position = s.Position;
                        breaker.DisengagedUntilMinute = State.Clock.Minute + SortieDisengageHours * 60;
                        if (breaker.Id == State.PlayerPartyId) State.Player.MenuSettlementId = "";
                        report?.Lines.Add("You broke out of " + s?.Name + ".");
                    }
                    else { BackInside(breaker, s); report?.Lines.Add("You were driven back into " + s?.Name + "."); }
                }
                else if (defendersWon && breaker != null && breaker.State == PartyState.Active && s != null
                         && !State.AreHostile(State.Clans.Get(breaker.ClanId), State.Clans.Get(s.OwnerClanId)))
                {
                    // Only the breaker goes inside; its side's other parties are only moved to the
                    // gates.
                    EnterFreely(breaker, s);
                    // The rest of the breaker's side gathers at the gates.
                    foreach (string pid in enc.AttackerParties.Where(id => id != breaker.Id))
                    { Party m = State.Parties.Get(pid); if (m != null) m.Position = s.Position; }
                    report?.Lines.Add("You fought your way into " + s?.Name + ".");
                }
                else report?.Lines.Add("The besiegers held you off from " + s?.Name + ".");
            }
            State.Touch();
        }

        // A cancelled encounter: the proxies go home, and a sally's or break-out's fighters go back inside.
        internal void Cancel(Encounter enc)
        {
            // Same guard as Complete: only the siege's current sortie is undone.
            SiegeState siege = SiegeOf(enc);
            if (siege == null || siege.SortieEncounterId != enc.Id) return;
            Settlement s = State.Settlements.Get(siege.SettlementId);
            Party proxy = State.Parties.Get(siege.SortiePartyId);
            string kind = siege.Sortie;
            siege.Sortie = siege.SortieEncounterId = siege.SortiePartyId = "";
            if (proxy != null)
            {
                // A sally's proxy returns to the settlement; a picket returns to the camp.
                if (kind == Sally && s != null) ReturnToSettlement(proxy, s, null);
                else ReturnToCamp(proxy, Besieger(siege), null);
            }
            // Sally and break-out fighters go back inside; break-in parties were never inside, so
            // they are left where they stand.
            if (kind == Sally || kind == BreakOut) foreach (string pid in enc.AttackerParties) BackInside(State.Parties.Get(pid), s);
            State.Touch();
        }

        // ---------- the AI: a garrison with a strength edge sallies ----------

        // On the daily tick: a garrison of ten or more whose strength, with the friendly parties inside, outweighs the camp
        // by the sally ratio leads a sally on a coin's toss — unless the player is inside.
        internal void DailyAiSallies()
        {
            // Only sieges in the Ready or Preparing stage are considered, and the list is copied
            // because StartSally changes siege state.
            foreach (SiegeState siege in (State.Sieges ?? new List<SiegeState>())
                     .Where(x => x.Stage == SiegeStage.Ready || x.Stage == SiegeStage.Preparing).ToList())
            {
                Settlement s = State.Settlements.Get(siege.SettlementId);
                // Skips sieges that are not open for a sortie or are not the settlement's current
                // siege.
                if (s == null || OpenSiege(s) != siege) continue;
                Party player = State.PlayerParty;
                // AI sallies never start from a settlement the player is sitting in.
                if (player != null && player.State == PartyState.InSettlement && player.CurrentSettlementId == s.Id) continue; // the player decides on a sally there
                Party besieger = Besieger(siege);
                // Needs a free camp and at least 10 healthy men in the garrison.
                if (besieger == null || besieger.State != PartyState.Active || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id) || s.Garrison.TotalHealthy < 10) continue;
                // The defenders' strength is each healthy man's unit power plus the strength of
                // the parties inside that are hostile to the besieger, leaving out the player.
                double own = s.Garrison.Stacks.Sum(x => x.Healthy * C.UnitPower(x.UnitId))
                           + C.SiegeResidentDefenders(s).Where(p => p.Id != State.PlayerPartyId && State.AreHostile(p, besieger)).Sum(C.PartyStrength);
                double camp = C.SiegesSystem.SiegeBesiegerStrength(siege);
                // With camp strength 200 the defenders need at least 280; a camp with no strength
                // never draws a sally.
                if (camp <= 0 || own < camp * AiSallyStrengthRatio) continue;
                // A null leader makes the proxy lead and the initiator.
                if (State.Random.Get("siege.sally").Chance(AiSallyChance)) StartSally(siege, null);
            }
        }

        // ---------- the keep (the storm's second phase) ----------

        internal TroopRoster KeepGuard(Settlement s)
        {
            TroopRoster roster = new TroopRoster();
            // The share is taken from all defenders counted by SiegeDefenders, but the men come
            // only from the garrison's healthy stacks.
            int garrison = s.Garrison.TotalHealthy;
            int total = C.SiegeDefenders(s);
            int want = Math.Min(KeepGuardMaximum, Math.Max(KeepGuardMinimum, (int)Math.Round(total * KeepGuardShare)));
            // With 60 defenders the guard is round(9) = 9 men, so the garrison needs at least 12;
            // otherwise an empty roster is returned and no keep is held.
            if (garrison < want + 3) return roster;          // not enough left to man a keep as well
            // The highest tiers go first, with an unknown unit counted as tier 1, and ties are
            // broken by unit id.
            foreach (TroopStack st in s.Garrison.Stacks.Where(x => x.Healthy > 0).OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 1).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
            {
                if (want <= 0) break;
                // Subtracts what was actually moved, so a short stack leaves the rest of the need
                // for the next stack.
                want -= MoveHealthy(s.Garrison, roster, st.UnitId, Math.Min(want, st.Healthy));
            }
            return roster;
        }

        // The follow-up battle for a storm whose walls fell: the keep's roster against the besieger and the day's other
        // attackers still at hand and free. If the keep can't be fought for, the defenders are restored and the siege ends.
        internal void StartPendingKeepBattles()
        {
            foreach (SiegeState siege in (State.Sieges ?? new List<SiegeState>()).Where(x => x.KeepPending).ToList())
            {
                // The flag is cleared first so each pending keep is handled only once, whether it
                // is fought or given up.
                siege.KeepPending = false;
                Settlement s = State.Settlements.Get(siege.SettlementId);
                Party attacker = Besieger(siege);
                Clan ownerClan = State.Clans.Get(siege.OwnerClanId);
                Hero leader = attacker == null ? null : State.Heroes.Get(attacker.LeaderHeroId);
                // The keep is fought only if the settlement and owner still match the siege, the
                // besieger is active with a living leader in command and is hostile to the owner,
                // and the keep still has healthy men.
                bool keepOk = s != null && ownerClan != null && attacker != null && attacker.State == PartyState.Active
                    && C.PartyCombatants(attacker) > 0 && leader != null && leader.State == HeroState.Active && leader.PartyId == attacker.Id
                    && s.OwnerClanId == siege.OwnerClanId && State.AreHostile(State.Clans.Get(attacker.ClanId), ownerClan)
                    && siege.KeepTroops.TotalHealthy > 0;
                // Without a keep fight the defenders are restored and the siege is ended.
                if (!keepOk) { C.SiegeBattlesSystem.RestoreSiegeDefenders(siege, false, null); C.EndSiege(siege, "The defenders held the keep."); continue; }

                Party keep = Proxy(s, s.OwnerClanId, s.Name + " keep guard", siege.KeepTroops);
                // The keep's roster now belongs to the proxy, so the siege gets a fresh empty one.
                siege.KeepTroops = new TroopRoster();        // the proxy holds the keep's men now
                State.Parties.Add(keep);
                // Unlike a sortie this is a Siege encounter with stage "keep", linked through
                // SiegeId.
                Encounter enc = new Encounter
                {
                    Id = State.Ids.Allocate("enc"),
                    CreatedAtMinute = State.Clock.Minute,
                    Kind = EncounterKind.Siege, Position = s.Position, SiegeId = siege.Id, SiegeStage = "keep",
                    InitiatorPartyId = attacker.Id, Biome = Nav.TerrainAt(s.Position).Biome,
                };
                enc.AttackerParties.Add(attacker.Id);
                // Earlier attackers rejoin only if they are still free, able to fight, within the
                // battle radius and their clan is hostile to the owner.
                foreach (string pid in siege.KeepAttackerIds)
                {
                    Party p = State.Parties.Get(pid);
                    if (p == null || enc.AttackerParties.Contains(pid) || p.State != PartyState.Active || !string.IsNullOrEmpty(p.EncounterId)
                        || C.MilitaryPartyReserved(p.Id) || C.PartyCombatants(p) == 0 || Vec2.Distance(p.Position, s.Position) > Rules.JoinBattleRadius) continue;
                    Clan clan = State.Clans.Get(p.ClanId);
                    if (clan != null && State.AreHostile(clan, ownerClan)) enc.AttackerParties.Add(pid);
                }
                enc.DefenderParties.Add(keep.Id);
                // The keep's proxy and encounter are recorded on the siege, and KeepStage marks
                // the storm's second phase.
                siege.KeepAttackerIds.Clear();
                siege.KeepPartyId = keep.Id; siege.KeepStage = true; siege.EncounterId = enc.Id;
                State.Encounters.Add(enc);
                Reserve(enc);
                State.AddLog(LogCategory.Battle, "The walls of " + s.Name + " fell; " + keep.Troops.TotalHealthy + " of its defenders hold out in the keep.", s.Id, attacker.Id);
                Involve(enc, "The walls of " + s.Name + " are yours, but " + keep.Troops.TotalHealthy + " defenders hold the keep. Take it, and the place is yours.",
                    enc.Id, s.Id);
                State.Touch();
                // As with the sorties, a battle without the player is resolved at once.
                if (!enc.PlayerInvolved) C.ResolveAiEncounter(enc);
            }
        }
    }
}
