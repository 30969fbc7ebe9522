/*
 * Checks and carries out the two player commands that change who rules whom: founding a kingdom
 * while independent, and seceding from a kingdom as a vassal. Each command first calls its Reason
 * method, which returns an empty string when the command is allowed or the message for the first
 * blocking condition. Both Reason methods start with the shared court check. Founding charges
 * gold, adds the kingdom, moves the clan's independent diplomacy onto it and makes the player its
 * ruler. Seceding makes the clan independent and sets war with the old kingdom.
 */
using System;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Founding a kingdom, and breaking away from one as a vassal.
    internal sealed class KingdomsSystem
    {
        /// <summary>
        /// Host campaign; every state read and helper call in this class goes through it.
        /// </summary>
        private readonly TabsBannerlord.Core.Campaign.Campaign C;

        internal KingdomsSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;

        // Shared by founding and seceding: the two commands that change who rules whom rather than
        // who owns what.
        internal string KingdomCourtReason()
        {
            // The cargo check runs first, so its message takes precedence over every court check
            // below.
            string Packed = C.CargoCommandReason(); if (Packed.Length > 0) return Packed;
            Clan F = State.PlayerClan;
            Hero Leader = State.PlayerHero;
            Party Party = State.PlayerParty;
            if (F.IsEliminated || F.IsBandit) return "Your clan can't hold court.";
            // The leader must be able to fight, belong to the player clan, head that clan and also
            // lead the player party; failing any of these blocks the command.
            if (Leader == null || !Leader.CanFight || Leader.ClanId != F.Id || F.LeaderHeroId != Leader.Id || Party.LeaderHeroId != Leader.Id) return "Your clan leader has to be fit and free to lead.";
            // Blocks while the player has a pending encounter, the party is in an encounter, or
            // diplomacy has reserved the player's faction.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(Party.EncounterId) || C.DiplomacyFactionReserved(State.FactionOf(F))) return "Wait for the fighting involving your warbands to finish.";
            Settlement Here = C.CurrentSettlement();
            // The 0.01 distance tolerance means the party must sit at the settlement's own
            // position, not merely be marked as inside it. Any settlement other than a town or
            // castle fails the type check.
            if (Here == null || Party.State != PartyState.InSettlement || Here.OwnerClanId != F.Id || Here.Type != SettlementType.Town && Here.Type != SettlementType.Castle || Vec2.Distance(Party.Position, Here.Position) > 0.01) return "Hold court from a town or castle of your own.";
            return "";
        }

        public string FoundKingdomReason(string name)
        {
            string Reason = KingdomCourtReason();
            if (Reason.Length > 0) return Reason;
            ClanServiceState S = State.ClanService;
            // Both the service record and the clan must show no kingdom, and the service must be
            // initialized as independent.
            if (S == null || !S.Initialized || S.Kind != ClanServiceKind.Independent || !string.IsNullOrEmpty(S.KingdomId) || !string.IsNullOrEmpty(State.PlayerClan.KingdomId)) return "You have to be independent to found a kingdom.";
            if (State.Diplomacy == null || !State.Diplomacy.Initialized || State.Diplomacy.Truces == null) return "Diplomacy is unavailable.";
            // A null name becomes empty, so it fails the length check below instead of throwing.
            string Trimmed = name == null ? "" : name.Trim();
            // The length is measured after trimming: for example, "  Ab  " trims to 2 characters
            // and is rejected.
            if (Trimmed.Length < 3 || Trimmed.Length > 40 || global::System.Linq.Enumerable.Any(Trimmed, ch => char.IsControl(ch) || ch == '<' || ch == '>')) return "Pick a name 3 to 40 characters long, plain text only.";
            // Names are compared trimmed and case-insensitively against kingdoms that are not
            // eliminated, so an eliminated kingdom's name can be reused.
            if (global::System.Linq.Enumerable.Any(State.Kingdoms, k => !k.IsEliminated && string.Equals(k.Name == null ? "" : k.Name.Trim(), Trimmed, global::System.StringComparison.OrdinalIgnoreCase))) return "A kingdom already goes by that name.";
            // NaN or infinite renown is rejected before the 200 threshold is compared.
            if (double.IsNaN(State.PlayerClan.Renown) || double.IsInfinity(State.PlayerClan.Renown) || State.PlayerClan.Renown < 200d) return "Earn " + 200.ToString() + " renown before founding a kingdom.";
            if (State.PlayerClan.Gold < 1000L) return "Founding a kingdom costs " + 1000L.ToString() + " denars.";
            // The other side of each stance has to be free too, and a truce can sit between two
            // clans with no stance record at all.
            foreach (StanceRecord Stance in global::System.Linq.Enumerable.Where(State.Stances, s => s.A == State.PlayerClanId || s.B == State.PlayerClanId))
                if (C.DiplomacyFactionReserved(Stance.A == State.PlayerClanId ? Stance.B : Stance.A)) return "Wait for the other side's fights to finish.";
            foreach (DiplomaticTruce Truce in global::System.Linq.Enumerable.Where(State.Diplomacy.Truces, t => t.A == State.PlayerClanId || t.B == State.PlayerClanId))
                if (C.DiplomacyFactionReserved(Truce.A == State.PlayerClanId ? Truce.B : Truce.A)) return "Wait for the other side's fights to finish.";
            return "";
        }

        public CommandResult FoundKingdom(string name)
        {
            string Blocked = FoundKingdomReason(name);
            if (Blocked.Length > 0) return CommandResult.Fail(Blocked);
            var F = State.PlayerClan;
            string Id;
            // Keeps allocating until the id clashes with neither an existing kingdom id nor a clan
            // id.
            do { Id = State.Ids.Allocate("kingdom"); } while (State.Kingdoms.Contains(Id) || State.Clans.Contains(Id));
            // The name is non-null here because the reason check has already rejected null, and it
            // is trimmed the same way it was checked.
            var Realm = new Kingdom { Id = Id, Name = name.Trim(), CultureId = F.CultureId, RulerClanId = F.Id, Color = F.Color, Symbol = F.Symbol };
            // The 1000 charged here matches the amount checked in FoundKingdomReason; the two must
            // change together.
            State.Transact(F, 0 - 1000L, LedgerAccount.Other, "Founded kingdom: " + Realm.Name);
            State.Kingdoms.Add(Realm);
            C.MigrateIndependentDiplomacy(F.Id, Realm.Id);
            F.KingdomId = Realm.Id;
            var Service = State.ClanService;
            Service.Kind = ClanServiceKind.Ruler;
            Service.KingdomId = Realm.Id;
            Service.StartedDay = State.Clock.Day;
            // -1 leaves the ruler's service with no end day.
            Service.EndsDay = -1;
            Service.LastPaidDay = State.Clock.Day;
            Service.LastPayment = 0;
            State.AddLog(LogCategory.Politics, F.Name + " founded " + Realm.Name + ". Its wars and truces carry on.", Realm.Id, F.Id);
            C.OnDiplomacyChanged();
            C.TrainDiplomacy(100d);
            C.CutScenesSystem.OnKingdomFounded(Realm);
            State.Touch();
            return CommandResult.Success(Realm.Name + " founded. You rule it; your wars and truces carry on.");
        }

        public string SecedeKingdomReason()
        {
            string Reason = KingdomCourtReason();
            if (Reason.Length > 0) return Reason;
            var S = State.ClanService;
            // The service must be an initialized vassal record whose kingdom matches the clan's
            // own KingdomId.
            if (S == null || !S.Initialized || S.Kind != ClanServiceKind.Vassal || string.IsNullOrEmpty(S.KingdomId) || State.PlayerClan.KingdomId != S.KingdomId) return "Only a landed vassal can break away and keep its fiefs.";
            var Lord = C.ServiceRuler(S.KingdomId);
            // Rejects when the kingdom has no ruler or the player's clan is already its ruler.
            if (Lord == null || Lord.Id == State.PlayerClanId) return "There's no ruler to break away from.";
            if (C.DiplomacyFactionReserved(S.KingdomId) || C.DiplomacyFactionReserved(State.PlayerClanId)) return "Wait for the fighting involving your warbands to finish.";
            return "";
        }

        public CommandResult SecedeKingdom()
        {
            string Blocked = SecedeKingdomReason();
            if (Blocked.Length > 0) return CommandResult.Fail(Blocked);
            // The kingdom id is read before BecomeIndependent, so the war stance and the log entry
            // can still name the old kingdom.
            string Old = State.ClanService.KingdomId;
            C.BecomeIndependent();
            State.SetStance(State.PlayerClanId, Old, Stance.War);
            State.AddLog(LogCategory.Politics, State.PlayerClan.Name + " seceded from " + State.Kingdoms.Require(Old).Name + ", kept its fiefs and went to war with its old kingdom. Its influence there is gone.", State.PlayerClanId, Old);
            C.OnDiplomacyChanged(); // attitudes against the old realm are now hostile
            State.Touch();
            return CommandResult.Success("Independent. You keep your fiefs, and your old kingdom is at war with you.");
        }
    }
}
