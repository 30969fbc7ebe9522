/*
 * Tracks unrest in towns and castles, turns eligible ones into new rebel clans, and settles each
 * open revolt. A daily sweep in DailyRebellions adjusts every fortified settlement's unrest. When
 * RebellionRiskReason returns an empty string, it rolls for a rising, which StartRebellion carries
 * out. It then passes each record still Holding to AdvanceRebellion, which ends it by joining, by
 * recognition or through CrushRebellion. The state lives in State.Rebellions and on the
 * settlements, and the sweep does nothing until EnsureRebellionFields has set Initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Rebellions: disloyal towns and castles rise in revolt.
    ///
    /// Unrest accumulates in any town or castle whose loyalty sits under 25 and is worked down
    /// once loyalty recovers. When unrest reaches 7, nobody keeps order there, there is no siege
    /// and the garrison is weaker than the militia, there is a chance a day that it rises: its
    /// militia becomes a rising clan that takes the settlement and the villages bound to it, and
    /// is at war with the kingdom it broke from.
    ///
    /// A standing rebellion then resolves, once a day: it is crushed when it holds no town or
    /// castle and has no siege; after thirty days it swears to the nearest other kingdom of its
    /// culture; after sixty days the old kingdom, still at war with it, makes peace and
    /// recognises it.
    /// </summary>
    internal sealed class RebellionsSystem
    {
        /// <summary>
        /// The owning campaign; state, settings and helpers such as LawAt, ChangeSettlementOwner
        /// and Raise are all reached through it.
        /// </summary>
        private readonly Campaign C;

        internal RebellionsSystem(Campaign host)
        {
            C = host;
        }

        private ContentDatabase Content { get { return C.Content; } }

        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Creates or repairs the rebellion state so the rest of the class can rely on a Records
        /// list and finite, non-negative unrest; a second call changes nothing, and State.Touch
        /// runs only when something was fixed.
        /// </summary>
        public void EnsureRebellionFields()
        {
            bool changed = false;
            if (State.Rebellions == null)
            {
                State.Rebellions = new RebellionState();
                changed = true;
            }
            RebellionState Rebellions = State.Rebellions;
            if (Rebellions.Records == null) { Rebellions.Records = new List<RebellionRecord>(); changed = true; }
            if (!Rebellions.Initialized)
            {
                Rebellions.Initialized = true;
                // Starting LastDay at today means the first sweep that does any work is the next
                // day's, because DailyRebellions returns early while LastDay is not behind the
                // clock.
                Rebellions.LastDay = State.Clock.Day;
                changed = true;
            }
            foreach (Settlement Town in State.Settlements)
            {
                // NaN, either infinity and negative values all reset to zero; NaN needs its own
                // test because every comparison with it is false.
                if (double.IsNaN(Town.Unrest) || double.IsInfinity(Town.Unrest) || Town.Unrest < 0)
                {
                    Town.Unrest = 0;
                    changed = true;
                }
            }
            if (changed)
            {
                State.Touch();
            }
        }

        // ------------------------------------------------------------------
        // Queries and the developer lever.
        // ------------------------------------------------------------------

        public bool RebellionsEnabled { get { return C.Settings.Rebellions; } }

        /// <summary>
        /// Only the last check in RebellionRiskReason reads this setting, so turning it off stops
        /// new risings while AdvanceRebellion keeps resolving revolts already Holding.
        /// </summary>
        public CommandResult SetRebellionsEnabled(bool on)
        {
            C.Settings.Rebellions = on;
            State.AddLog(LogCategory.Info, "Rebellions: " + (on ? "on." : "off."));
            State.Touch();
            return CommandResult.Success(on ? "Rebellions are on: disloyal towns and castles may rise."
                : "Rebellions are off: no town or castle will rise (those already in revolt carry on).");
        }

        /// <summary>Towns and castles hold militia and unrest; villages submit to the place they are bound to.</summary>
        internal static bool Fortified(Settlement s)
        {
            return s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
        }

        /// <summary>Unrest gained a day while loyalty is low; Bailiffs halve it.</summary>
        public double UnrestRate(Settlement s)
        {
            // Example: without Bailiffs, unrest climbs from 0 to 7 in seven low-loyalty days; with
            // Bailiffs it takes fourteen.
            return C.LawAt(s, KingdomLaw.Bailiffs) ? 0.5d : 1d;
        }

        public RebellionRecord RebellionOf(string clanId)
        {
            RebellionState Rebellions = State.Rebellions;
            List<RebellionRecord> Records = Rebellions == null ? null : Rebellions.Records;
            // Returns the first record for the clan whatever its Outcome, so IsRebelClan stays
            // true for crushed, recognised and joined rebels too.
            return Records == null ? null : Records.FirstOrDefault(r => r.ClanId == clanId);
        }

        public bool IsRebelClan(string clanId)
        {
            return RebellionOf(clanId) != null;
        }

        /// <summary>Why a settlement will or will not rise tomorrow; empty means it might.</summary>
        public string RebellionRiskReason(Settlement s)
        {
            // The tests run in a fixed order and the first one that fails gives the answer; only
            // when every test passes is the empty string returned, which DailyRebellions treats as
            // eligible.
            if (!Fortified(s))
            {
                return "Only towns and castles rise.";
            }
            Clan Owner = State.Clans.Get(s.OwnerClanId);
            if (Owner == null || Owner.IsBandit || Owner.IsEliminated)
            {
                return "Nobody holds it.";
            }
            if (s.Loyalty >= 25)
            {
                return "Loyal enough (" + 25.0.ToString("0") + " or more).";
            }
            if (s.Unrest < 7)
            {
                return "Unrest is building (" + s.Unrest.ToString("0.#") + " of " + (7.0).ToString("0") + " days).";
            }
            if (C.SiegeForSettlement(s.Id) != null)
            {
                return "Under siege.";
            }
            if (OrderKeptBy(s) != null)
            {
                return OrderKeptBy(s).Name + " keeps order there.";
            }
            // Healthy garrison troops must be strictly fewer than the militia: a garrison of 40
            // against a militia of 40 blocks a rising, while 39 against 40 does not.
            if (s.Garrison.TotalHealthy >= s.Militia)
            {
                return "The garrison (" + s.Garrison.TotalHealthy.ToString() + ") is a match for the militia ("
                    + s.Militia.ToString() + ").";
            }
            if (!C.Settings.Rebellions)
            {
                return "Rebellions are off in this campaign.";
            }
            return "";
        }

        internal Party OrderKeptBy(Settlement s)
        {
            // Order is kept by a party sitting inside the settlement: the player's party whatever
            // its side, or a lord or caravan whose faction matches the owner clan's faction. The
            // first match is returned.
            string Faction = State.FactionOf(State.Clans.Get(s.OwnerClanId));
            return State.Parties.FirstOrDefault(p => p.State == PartyState.InSettlement
                && p.CurrentSettlementId == s.Id
                && (p.Id == State.PlayerPartyId
                    || ((p.Kind == PartyKind.Lord || p.Kind == PartyKind.Caravan) && State.FactionOfParty(p) == Faction)));
        }

        // ------------------------------------------------------------------
        // The daily sweep: unrest, risings, and the fate of open revolts.
        // ------------------------------------------------------------------

        internal void DailyRebellions()
        {
            RebellionState Rebellions = State.Rebellions;
            // Stops a second sweep on the same day and any sweep before EnsureRebellionFields has
            // initialized the state.
            if (Rebellions == null || !Rebellions.Initialized || Rebellions.LastDay >= State.Clock.Day)
            {
                return;
            }
            Rebellions.LastDay = State.Clock.Day;
            State.Touch();
            RandomStream Rng = State.Random.Get("rebellions");
            // Settlements are visited in ordinal id order from a list fixed before the loop, so a
            // given random stream makes the same settlements rise in the same order.
            foreach (Settlement S in State.Settlements.Where(Fortified).OrderBy(s => s.Id, StringComparer.Ordinal).ToList())
            {
                if (S.Loyalty < 25)
                {
                    // Unrest is capped at 30, so even after a long disloyal spell, recovery never
                    // takes more than 15 days.
                    S.Unrest = Math.Min(30, S.Unrest + UnrestRate(S));
                }
                else
                {
                    // Example: from the cap of 30, unrest is 8 after eleven loyal days and 6,
                    // below the threshold of 7, after twelve.
                    S.Unrest = Math.Max(0, S.Unrest - 2);
                }
                // The && chain short-circuits, so a random number is drawn only for settlements
                // that pass every test and whose owner's faction is not reserved; each of those
                // rises with chance 0.35 that day.
                if (RebellionRiskReason(S).Length == 0 && !C.DiplomacyFactionReserved(State.FactionOf(State.Clans.Get(S.OwnerClanId))) && Rng.Chance(0.35))
                {
                    StartRebellion(S, Rng);
                }
            }
            // Risings from this same sweep are already Holding and are advanced today with zero
            // days elapsed; the list is copied because AdvanceRebellion changes Outcome, which the
            // filter reads.
            foreach (RebellionRecord Record in Rebellions.Records.Where(x => x.Outcome == RebellionOutcome.Holding).ToList())
            {
                AdvanceRebellion(Record);
            }
        }

        /// <summary>
        /// The settlement rises: a new clan of its culture is founded with a leader and a few
        /// kin, its garrison is replaced by militia turned rebel, and it takes the settlement and
        /// the villages its old owner held there. A lord party forms from the best of the new
        /// garrison. The kingdom it broke from is at war with it.
        /// </summary>
        internal RebellionRecord StartRebellion(Settlement s, RandomStream rng)
        {
            // Require fits here because both callers have already checked that an owner clan
            // exists.
            Clan Owner = State.Clans.Require(s.OwnerClanId);
            string OldFaction = State.FactionOf(Owner);
            // The settlement's culture wins over the owner's; if neither resolves, CultureId falls
            // back to the owner's id and the colour and symbol fall back to fixed defaults.
            CultureDef Culture = Content.Cultures.Get(s.CultureId) ?? Content.Cultures.Get(Owner.CultureId);
            string CultureId = Culture?.Id ?? Owner.CultureId;
            string ClanId;
            // Ids are allocated again until one is free among both clan ids and kingdom ids.
            do { ClanId = State.Ids.Allocate("clan.rebels"); }
            while (State.Clans.Contains(ClanId) || State.Kingdoms.Contains(ClanId));
            // Starting gold is 1500 plus prosperity floored at zero: a town of prosperity 3000
            // gives 4500, and a negative prosperity gives 1500.
            Clan RebelClan = new Clan
            {
                Id = ClanId,
                Name = RebelClanName(s, Culture),
                CultureId = CultureId,
                KingdomId = "",
                Gold = 1500 + (long)Math.Max(0, s.Prosperity),
                Renown = 50,
                Influence = 0,
                Color = Culture?.Color ?? "#7a2b2b",
                Symbol = Culture?.Symbol ?? "✊"
            };
            State.Clans.Add(RebelClan);
            // Names already worn by any hero, passed to NewKin for the leader and for each
            // follower.
            HashSet<string> TakenNames = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
            if (State.Families != null && State.Families.ClanSurnames != null)
            {
                State.Families.ClanSurnames[RebelClan.Id] = Wanderers.Surname(CultureId, StableHash.Fnv1a64("rebel surname|" + RebelClan.Id));
            }
            // The leader is male with chance 0.7, gets an age from rng.Range(28, 46), and is set
            // to level 8 before becoming clan leader.
            Hero Leader = C.NewKin(RebelClan, rng.Chance(0.7) ? HeroSex.Male : HeroSex.Female, rng.Range(28, 46), s, rng, TakenNames, true, CultureId);
            Leader.Level = 8;
            RebelClan.LeaderHeroId = Leader.Id;
            int Followers = rng.Range(1, 3);
            for (int i = 0; i < Followers; i++)
            {
                C.NewKin(RebelClan, rng.Chance(0.6) ? HeroSex.Male : HeroSex.Female, rng.Range(19, 40), s, rng, TakenNames, true, CultureId);
            }
            // The old garrison's size is kept only for the closing message; the stacks are then
            // emptied.
            int GarrisonStake = s.Garrison.TotalTroops;
            s.Garrison.Stacks.Clear();
            // Example: a militia of 40 gives 24 draws and leaves 16 militia; a militia of 10 is
            // raised to 12 rising men, giving Math.Round(7.2) = 7 draws and leaving 3 militia.
            int RisingMen = Math.Max(12, s.Militia);
            List<WeightedUnit> Recruits = Culture?.TownRecruits ?? new List<WeightedUnit>();
            int RebelGarrison = (int)Math.Round(RisingMen * 0.6d);
            for (int i = 0; i < RebelGarrison; i++)
            {
                // Each draw picks a weighted town recruit, or the culture's basic troop when there
                // are no recruits; an id with no UnitDef is dropped, so the garrison can end up
                // smaller than RebelGarrison.
                int Index = Recruits.Count == 0 ? -1 : rng.PickWeighted(Recruits.Select(w => w.Weight).ToList());
                string UnitId = Index >= 0 ? Recruits[Index].Unit : (Culture == null ? null : Culture.BasicTroop);
                if (!string.IsNullOrEmpty(UnitId) && C.UnitDef(UnitId) != null)
                {
                    s.Garrison.Add(UnitId, 1, 0, 0);
                }
            }
            s.Militia = Math.Max(0, s.Militia - RebelGarrison);
            // Only villages bound to this settlement and held by the same old owner go with it;
            // villages bound here but owned by other clans stay where they are.
            List<Settlement> Seized = State.Settlements.Where(x => x.Id == s.Id
                || (x.Type == SettlementType.Village && x.BoundTo == s.Id && x.OwnerClanId == Owner.Id)).ToList();
            foreach (Settlement Place in Seized)
            {
                C.ChangeSettlementOwner(Place, RebelClan.Id);
            }
            // Loyalty 65 is above 25, so the rebels' new holding starts well clear of rising
            // again.
            s.Loyalty = 65;
            s.Security = Math.Max(30, s.Security);
            s.Unrest = 0;
            Party Home = C.CreateLordParty(Leader, s);
            // The party takes the highest-tier stacks first (ties by unit id; unknown units count
            // as tier 1), and each take is capped so the garrison keeps RebelGarrison / 2 healthy
            // men by integer division. Example: with 24 men and top stacks of 5 and 10, it takes
            // 5, then min(10, 19 - 12) = 7, then stops.
            foreach (TroopStack Stack in s.Garrison.Stacks.OrderByDescending(x => { UnitDef d = C.UnitDef(x.UnitId); return d == null ? 1 : d.Tier; }).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
            {
                int Take = Math.Min(Stack.Healthy, Math.Max(0, s.Garrison.TotalHealthy - RebelGarrison / 2));
                if (Take <= 0)
                {
                    break;
                }
                s.Garrison.RemoveHealthy(Stack.UnitId, Take);
                Home.Troops.Add(Stack.UnitId, Take, 0, 0);
            }
            // If fewer than three combatants came across, eight of the culture's basic troops are
            // added.
            if (C.PartyCombatants(Home) < 3 && !string.IsNullOrEmpty(Culture == null ? null : Culture.BasicTroop))
            {
                Home.Troops.Add(Culture.BasicTroop, 8, 0, 0);
            }
            // At war with the kingdom it broke from; its former lord and that kingdom's ruler
            // think the worse of it.
            State.SetStance(RebelClan.Id, OldFaction, Stance.War);
            C.AdjustClanRelation(RebelClan.Id, Owner.Id, -50);
            // The ruler is looked up only when the old faction is a kingdom; the extra -30 is
            // skipped when that ruler is the former owner, who has already taken -50.
            Clan Ruler = State.Kingdoms.Get(OldFaction) == null ? null : C.ServiceRuler(OldFaction);
            if (Ruler != null && Ruler.Id != Owner.Id)
            {
                C.AdjustClanRelation(RebelClan.Id, Ruler.Id, -30);
            }
            RebellionRecord Record = new RebellionRecord
            {
                Id = State.Ids.Allocate("rebellion"),
                ClanId = RebelClan.Id,
                SettlementId = s.Id,
                FormerOwnerClanId = Owner.Id,
                FormerFactionId = OldFaction,
                RoseDay = State.Clock.Day,
                Outcome = RebellionOutcome.Holding
            };
            State.Rebellions.Records.Add(Record);
            string Message = s.Name + " has risen against " + Owner.Name + "! " + Leader.Name + " leads "
                + RebelClan.Name + ", who now hold " + s.Name
                + (Seized.Count > 1 ? " and its villages" : "") + " and are at war with "
                + C.DiplomacyFactionName(OldFaction) + "."
                + (GarrisonStake > 0 ? " The garrison of " + GarrisonStake.ToString() + " was cut down." : "");
            State.AddLog(LogCategory.Politics, Message, s.Id, RebelClan.Id, Owner.Id);
            // The event is a Warning rather than Info when the player's clan or the player's
            // faction lost the settlement.
            bool PlayersRealm = Owner.Id == State.PlayerClanId || OldFaction == State.FactionOf(State.PlayerClan);
            C.Raise(PlayersRealm ? CampaignEventKind.Warning : CampaignEventKind.Info, Message, Owner.Id == State.PlayerClanId, s.Id, RebelClan.Id);
            C.OnDiplomacyChanged();
            State.Touch();
            return Record;
        }

        /// <summary>A clan name that the world does not already carry.</summary>
        internal string RebelClanName(Settlement s, CultureDef culture)
        {
            // Tries "X Rebels", then "X Rebels 2", "X Rebels 3" and so on, until no clan carries
            // that exact name.
            string Name = s.Name + " Rebels";
            int Extra = 2;
            while (State.Clans.Any(c => c.Name == Name))
            {
                Name = s.Name + " Rebels " + Extra;
                Extra++;
            }
            return Name;
        }

        /// <summary>A standing rebellion's fate: joined, recognised, or crushed.</summary>
        internal void AdvanceRebellion(RebellionRecord record)
        {
            // A missing or eliminated clan closes the record as Crushed without running
            // CrushRebellion.
            Clan Rebel = State.Clans.Get(record.ClanId);
            if (Rebel == null || Rebel.IsEliminated)
            {
                EndRebellion(record, RebellionOutcome.Crushed, "");
                return;
            }
            if (!string.IsNullOrEmpty(Rebel.KingdomId))
            {
                // Already sworn to a kingdom.
                EndRebellion(record, RebellionOutcome.JoinedKingdom, Rebel.KingdomId);
                return;
            }
            // Wait while either side is bound up in diplomacy.
            if (C.DiplomacyFactionReserved(Rebel.Id) || C.DiplomacyFactionReserved(record.FormerFactionId))
            {
                return;
            }
            // The revolt survives while the clan holds a town or castle or has a holding under a
            // siege that has not ended; losing both sends it to CrushRebellion.
            bool Holds = State.Settlements.Any(s => Fortified(s) && s.OwnerClanId == Rebel.Id);
            bool Sieged = SiegeForClan(Rebel.Id) != null;
            if (!Holds && !Sieged)
            {
                CrushRebellion(record, Rebel);
                return;
            }
            // Days since the rising. The 30- and 60-day tests run on every later day, so a join
            // that finds no kingdom is tried again each day.
            long RebelDays = (State.Clock.Day - record.RoseDay);
            // After a month: the nearest other kingdom of the same culture with a living ruler
            // takes it in.
            if (RebelDays >= 30)
            {
                // Home is the rebels' first fortified holding by ordinal id; it is null when they
                // hold no town or castle.
                Settlement Home = State.Settlements.Where(s => Fortified(s) && s.OwnerClanId == Rebel.Id).OrderBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
                // Candidates must share the rebels' culture, differ from the old faction, not be
                // ruled by the player's clan, have a living ruler and not be reserved. They are
                // ranked by the shortest distance from Home to any of their towns or castles, a
                // kingdom with none ranking at double.MaxValue, then by id; with no Home every
                // distance is 0 and id alone decides.
                Kingdom Joined = State.Kingdoms.Where(k => !k.IsEliminated && k.CultureId == Rebel.CultureId
                        && k.Id != record.FormerFactionId && k.RulerClanId != State.PlayerClanId
                        && C.LivingDiplomacyRuler(k.Id) != null && !C.DiplomacyFactionReserved(k.Id))
                    .OrderBy(k => Home == null ? (double)0
                        : State.Settlements.Where(s => Fortified(s) && State.Clans.Get(s.OwnerClanId)?.KingdomId == k.Id)
                            .Select(s => Vec2.Distance(s.Position, Home.Position)).DefaultIfEmpty(double.MaxValue).Min())
                    .ThenBy(k => k.Id, StringComparer.Ordinal).FirstOrDefault();
                if (Joined != null)
                {
                    // The clan's independent diplomacy is cleared before it takes the kingdom's
                    // id; the message then says whether that kingdom is itself at war with the old
                    // faction.
                    C.ClearClanIndependentDiplomacy(Rebel.Id);
                    Rebel.KingdomId = Joined.Id;
                    Rebel.Influence = 0;
                    C.RecordClanAllegiance(Rebel, "", Joined.RulerClanId, ClanAllegianceChange.Swore, 0);
                    C.AdjustClanRelation(Rebel.Id, Joined.RulerClanId, 20);
                    string JoinMessage = Rebel.Name + " of " + (Home == null ? "the rebellion" : Home.Name)
                        + " swore fealty to " + Joined.Name + ", bringing " + (Home == null ? "their holdings" : Home.Name)
                        + " into the realm" + (State.AtWar(Joined.Id, record.FormerFactionId) ? ", already at war with " + C.DiplomacyFactionName(record.FormerFactionId) + "." : ".");
                    State.AddLog(LogCategory.Politics, JoinMessage, Rebel.Id, Joined.Id);
                    C.Raise(CampaignEventKind.Info, JoinMessage, false, Rebel.Id, Joined.Id);
                    EndRebellion(record, RebellionOutcome.JoinedKingdom, Joined.Id);
                    C.OnDiplomacyChanged();
                    return;
                }
            }
            // Two months on its own and still at war with the old kingdom: it makes peace and
            // is recognised.
            if (RebelDays >= 60 && record.FormerFactionId != State.FactionOf(State.PlayerClan) && State.AtWar(Rebel.Id, record.FormerFactionId))
            {
                // Peace is set and a truce added between the clan and its old faction, and the
                // record closes as Recognised with no kingdom.
                State.SetStance(Rebel.Id, record.FormerFactionId, Stance.Peace);
                C.AddDiplomacyTruce(Rebel.Id, record.FormerFactionId, "", "", 0);
                string PeaceMessage = C.DiplomacyFactionName(record.FormerFactionId) + " recognised " + Rebel.Name
                    + " after " + RebelDays.ToString() + " days of rebellion; they are at peace.";
                State.AddLog(LogCategory.Politics, PeaceMessage, Rebel.Id, record.FormerFactionId);
                EndRebellion(record, RebellionOutcome.Recognised, "");
                C.OnDiplomacyChanged();
            }
        }

        internal SiegeState SiegeForClan(string clanId)
        {
            // Finds the first siege not yet Ended whose settlement is now owned by the clan; a
            // siege whose settlement id no longer resolves never matches.
            return State.Sieges.FirstOrDefault(s => s.Stage != SiegeStage.Ended
                && State.Settlements.Get(s.SettlementId)?.OwnerClanId == clanId);
        }

        internal void EndRebellion(RebellionRecord record, RebellionOutcome outcome, string kingdomId)
        {
            // Closing a record takes it out of the daily Holding filter; a null kingdom id is
            // stored as an empty string.
            record.Outcome = outcome;
            record.EndedDay = State.Clock.Day;
            record.KingdomId = kingdomId ?? "";
            State.Touch();
        }

        /// <summary>The rebellion is crushed: its villages go back, its lords' parties disband, its kin go into exile and the clan is no more.</summary>
        internal void CrushRebellion(RebellionRecord record, Clan clan)
        {
            // Each non-fortified holding goes to the owner of the place it is bound to. If that
            // owner is missing, eliminated, a bandit clan or the rebels themselves, it goes to the
            // former owner instead. If the former owner also fails those tests, the village keeps
            // its rebel owner.
            foreach (Settlement Place in State.Settlements.Where(s => s.OwnerClanId == clan.Id && !Fortified(s)).ToList())
            {
                Settlement Stronghold = State.Settlements.Get(Place.BoundTo);
                Clan Recipient = State.Clans.Get(Stronghold?.OwnerClanId ?? "");
                if (Recipient == null || Recipient.IsEliminated || Recipient.IsBandit || Recipient.Id == clan.Id)
                {
                    Recipient = State.Clans.Get(record.FormerOwnerClanId);
                }
                if (Recipient != null && !Recipient.IsEliminated && !Recipient.IsBandit)
                {
                    C.ChangeSettlementOwner(Place, Recipient.Id);
                }
            }
            // Only lord parties that are not destroyed or disbanded and not in an encounter are
            // disbanded; a party in an encounter is left as it is.
            foreach (Party S in State.Parties.Where(p => p.ClanId == clan.Id && p.Kind == PartyKind.Lord && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded && string.IsNullOrEmpty(p.EncounterId)).ToList())
            {
                C.DisbandLordParty(S, "the rebellion was crushed");
            }
            // Active and inactive kin die in exile before the clan is marked eliminated.
            foreach (Hero Kin in State.Heroes.Where(h => h.ClanId == clan.Id && (h.State == HeroState.Active || h.State == HeroState.Inactive)).ToList())
            {
                C.HeroDies(Kin, "in exile");
            }
            clan.IsEliminated = true;
            C.ClearClanIndependentDiplomacy(clan.Id);
            // The message names the settlement that rose, or the clan when that settlement id no
            // longer resolves.
            string Message = "The rebellion of " + (State.Settlements.Get(record.SettlementId)?.Name ?? clan.Name)
                + " has been crushed; " + clan.Name + " are no more. Their surviving lords fled into exile.";
            State.AddLog(LogCategory.Politics, Message, clan.Id, record.SettlementId);
            C.Raise(CampaignEventKind.Info, Message, false, record.SettlementId);
            EndRebellion(record, RebellionOutcome.Crushed, "");
            C.OnDiplomacyChanged();
        }

        public CommandResult DeveloperStartRebellion(string settlementId)
        {
            // Any non-empty reason from DeveloperCampaignReason refuses the command.
            string Gate = C.DeveloperCampaignReason();
            if (Gate.Length > 0)
            {
                return CommandResult.Fail(Gate);
            }
            // Unlike the daily sweep, this skips the loyalty, unrest, garrison, order-keeping and
            // enabled checks; it still refuses a siege, the player's party inside, or a reserved
            // owner faction.
            Settlement S = State.Settlements.Get(settlementId);
            if (!Fortified(S))
            {
                return CommandResult.Fail("Choose a town or castle.");
            }
            Clan Owner = State.Clans.Get(S.OwnerClanId);
            if (Owner == null || Owner.IsBandit || Owner.IsEliminated)
            {
                return CommandResult.Fail("Nobody holds " + S.Name + ".");
            }
            if (C.SiegeForSettlement(S.Id) != null)
            {
                return CommandResult.Fail(S.Name + " is under siege.");
            }
            if (State.PlayerParty?.CurrentSettlementId == S.Id && State.PlayerParty.State == PartyState.InSettlement)
            {
                return CommandResult.Fail("Leave " + S.Name + " first.");
            }
            if (C.DiplomacyFactionReserved(State.FactionOf(Owner)))
            {
                return CommandResult.Fail("Wait for " + Owner.Name + "'s battles to finish.");
            }
            // Initializes the state when needed so that StartRebellion has a Records list to add
            // to.
            if (State.Rebellions == null || !State.Rebellions.Initialized)
            {
                EnsureRebellionFields();
            }
            RebellionRecord Record = StartRebellion(S, State.Random.Get("rebellions"));
            return CommandResult.Success("Developer: " + S.Name + " rose; " + State.Clans.Get(Record.ClanId).Name + " hold it.");
        }
    }
}
