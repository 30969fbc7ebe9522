/*
 * Checks a whole campaign state against its invariants and returns one readable message per broken
 * rule; an empty list means every rule held. Check is the entry point: it gathers the world check,
 * a long run of area validators and this class's own economy and settlement checks, then does its
 * own cross-checks of parties, settlements, heroes, encounters and the player. Heroes are first
 * recorded in a local map of every roster that lists them, and that map must be complete before
 * the hero loop reads it. CheckEconomyState and CheckSettlementState can also be called alone, and
 * passing false for checkContent skips their lookups into the static content tables.
 * CountAllTroops totals troops per unit id for conservation checks and keeps no state between
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Every method is static and builds its own result list on each call. Nothing is shared
    /// between calls, so the checks can run on any state at any time without setup.
    /// </summary>
    public static class InvariantChecker
    {
        /// <summary>Invariants that must hold at all times.</summary>
        public static List<string> Check(Campaign.Campaign campaign)
        {
            // Every check below reads this state; the campaign object is used only for its content
            // tables and navigation grid.
            CampaignState s = campaign.State;
            // Each failed rule adds a message here instead of throwing, so one pass reports every
            // problem it finds.
            List<string> bad = new List<string>();

            // The world check returns a single string, and only a nonempty one counts as an error
            // message.
            string worldError = World.ProceduralWorld.StateError(s);
            if (worldError.Length > 0)
            {
                bad.Add(worldError);
            }

            // Each validator returns its own list of messages. They are appended in this fixed
            // order, so the output is grouped by area in the order the calls are written.
            bad.AddRange(CharacterCreationValidation.Check(s));
            bad.AddRange(HeroDevelopmentValidation.Check(s));
            // Equipment is the only validator here that also gets the campaign's content tables.
            bad.AddRange(EquipmentValidation.Check(s, campaign.Content));
            bad.AddRange(SmithingValidation.Check(s));
            bad.AddRange(HorseValidation.Check(s));
            // Both local checks run with checkContent left at its default of true, so trade goods,
            // workshop types, village products and projects are looked up.
            bad.AddRange(CheckEconomyState(s));
            bad.AddRange(CheckSettlementState(s));
            bad.AddRange(RealmValidation.Check(s));
            bad.AddRange(DiplomacyValidation.Check(s));
            bad.AddRange(SiegeValidation.Check(s));
            bad.AddRange(PoliticsValidation.Check(s));
            bad.AddRange(ClanAllegianceValidation.Check(s));
            bad.AddRange(RaidValidation.Check(s));
            bad.AddRange(MilitaryPartyValidation.Check(s));
            bad.AddRange(ClanArmyValidation.Check(s));
            bad.AddRange(NamedCustodyValidation.Check(s));
            bad.AddRange(RescueValidation.Check(s));
            bad.AddRange(TournamentValidation.Check(s));
            bad.AddRange(ScoutingValidation.Check(s));
            bad.AddRange(FamilyValidation.Check(s));
            bad.AddRange(RebellionValidation.Check(s));
            bad.AddRange(QuestValidation.Check(s));
            bad.AddRange(HideoutValidation.Check(s));
            foreach (Clan c in s.Clans)
            {
                // Zero gold is allowed; only a balance below zero is reported.
                if (c.Gold < 0)
                {
                    bad.Add("clan " + c.Id + " has negative gold " + c.Gold);
                }
            }

            // Every place in which each hero is listed.
            Dictionary<string, List<string>> heroLocations = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
            // Records one listing of a hero under a label such as "party p1". A hero recorded more
            // than once ends up with a list longer than one and is reported after the party and
            // settlement loops.
            void Place(string hero, string where)
            {
                if (!heroLocations.TryGetValue(hero, out List<string> places))
                {
                    heroLocations[hero] = places = new List<string>();
                }
                places.Add(where);
            }

            foreach (Party p in s.Parties)
            {
                // The party's troop and prisoner rosters validate themselves, using the shared
                // message list and a label that names the party.
                p.Troops.Validate("party " + p.Id, bad);
                p.Prisoners.Validate("party " + p.Id + " prisoners", bad);
                // The small tolerance absorbs floating rounding: -0.0000005 food passes, while
                // -0.00001 is reported.
                if (p.Food < -1e-6)
                {
                    bad.Add("party " + p.Id + " has negative food");
                }
                if (p.Gold < 0)
                {
                    bad.Add("party " + p.Id + " has negative gold");
                }
                // Each role must point at a distinct, active and free hero of this party.
                if (p.RoleAssignments != null)
                {
                    // Tracks heroes already given a role in this party. The second role that
                    // points at the same hero makes Add return false and adds one message.
                    HashSet<string> assignedHeroes = new HashSet<string>(System.StringComparer.Ordinal);
                    foreach (System.Collections.Generic.KeyValuePair<PartyRole, string> assignment in p.RoleAssignments)
                    {
                        string where = "party " + p.Id + " role " + assignment.Key;
                        // IsDefined catches role numbers that are not members of the enum, such as
                        // an integer loaded from a save.
                        if (!System.Enum.IsDefined(typeof(PartyRole), assignment.Key))
                        {
                            bad.Add(where + " is unknown");
                        }
                        if (!assignedHeroes.Add(assignment.Value))
                        {
                            bad.Add("party " + p.Id + " assigns hero " + assignment.Value + " to several roles");
                        }
                        // An unknown id gives null, which is reported, and the remaining role
                        // checks need a hero, so they are skipped.
                        Hero assigned = s.Heroes.Get(assignment.Value);
                        if (assigned == null)
                        {
                            bad.Add(where + " has no valid hero");
                        }
                        else
                        {
                            // The hero must be active, point back at this party, appear in its
                            // troop roster and have neither a captor party nor a captor
                            // settlement. Any one failure adds a single message.
                            if (assigned.State != HeroState.Active || assigned.PartyId != p.Id ||
                                !p.Troops.Heroes.Contains(assigned.Id) || !string.IsNullOrEmpty(assigned.CaptorPartyId) ||
                                !string.IsNullOrEmpty(assigned.CaptorSettlementId))
                            {
                                bad.Add(where + " is assigned to an absent or captive hero " + assigned.Id);
                            }
                            // The assigned hero shares the party's clan; in the player party only
                            // the player or a companion may hold a role.
                            if (assigned.ClanId != p.ClanId ||
                                (p.Id == s.PlayerPartyId && assigned.Id != s.PlayerHeroId &&
                                 assigned.Occupation != HeroOccupation.Companion))
                            {
                                bad.Add(where + " is assigned to a hero outside the party's ownership " + assigned.Id);
                            }
                            // Once a party is destroyed or disbanded, no role may remain assigned
                            // to it.
                            if (p.State == PartyState.Destroyed || p.State == PartyState.Disbanded)
                            {
                                bad.Add(where + " remains assigned after the party ended");
                            }
                        }
                    }
                }
                // A destroyed party skips every later party check, including hero placement. Its
                // heroes are therefore never recorded as placed, and only the message below
                // reports them.
                if (p.State == PartyState.Destroyed)
                {
                    // A destroyed party must list no heroes.
                    if (p.Troops.Heroes.Count > 0)
                    {
                        bad.Add("destroyed party " + p.Id + " still lists heroes");
                    }
                    continue;
                }
                // Villager parties are exempt from needing a known clan.
                if (!s.Clans.Contains(p.ClanId) && p.Kind != PartyKind.Villager)
                {
                    bad.Add("party " + p.Id + " has unknown clan " + p.ClanId);
                }
                // Position is checked against the navigation grid only outside settlements, since
                // a party inside one is not tested for terrain.
                if (!campaign.Nav.IsPassable(p.Position) && p.State != PartyState.InSettlement)
                {
                    bad.Add("party " + p.Id + " is on impassable terrain at " + p.Position);
                }
                // A party in a settlement must name a settlement that exists, and an engaged party
                // must name an encounter that exists.
                if (p.State == PartyState.InSettlement && !s.Settlements.Contains(p.CurrentSettlementId))
                {
                    bad.Add("party " + p.Id + " is in unknown settlement");
                }
                if (p.State == PartyState.Engaged && !s.Encounters.Contains(p.EncounterId))
                {
                    bad.Add("party " + p.Id + " engaged in missing encounter " + p.EncounterId);
                }
                // Each listed hero is recorded as placed before it is checked, so even unknown ids
                // count toward the several-places check.
                foreach (string heroId in p.Troops.Heroes)
                {
                    Place(heroId, "party " + p.Id);
                    Hero h = s.Heroes.Get(heroId);
                    if (h == null)
                    {
                        bad.Add("party " + p.Id + " lists unknown hero " + heroId);
                    }
                    else if (h.PartyId != p.Id || h.State != HeroState.Active)
                    {
                        bad.Add("party " + p.Id + " lists hero " + heroId + " without an active party backreference");
                    }
                }
                // Prisoner heroes are only recorded here. Whether their captive state matches is
                // checked in the hero loop, through the "prisoner" prefix of this label.
                foreach (string prisonerId in p.Prisoners.Heroes)
                {
                    Place(prisonerId, "prisoner of " + p.Id);
                }
            }
            foreach (Settlement t in s.Settlements)
            {
                // Garrisons and settlement prisoners are validated like party rosters, each under
                // its own label.
                t.Garrison.Validate("garrison " + t.Id, bad);
                t.Prisoners.Validate("prisoners " + t.Id, bad);
                // Hideouts are exempt from needing a known owner clan.
                if (t.Type != Content.SettlementType.Hideout && !s.Clans.Contains(t.OwnerClanId))
                {
                    bad.Add("settlement " + t.Id + " has invalid owner " + t.OwnerClanId);
                }
                foreach (string heroId in t.Prisoners.Heroes)
                {
                    Place(heroId, "prisoner at " + t.Id);
                }
            }

            // A hero may be listed in at most one place.
            foreach (System.Collections.Generic.KeyValuePair<string, List<string>> kv in System.Linq.Enumerable.Where(heroLocations,
                k => k.Value.Count > 1))
            {
                // Lists every place for the hero, for example "hero h1 is in several places: party
                // p1, prisoner at s2".
                bad.Add("hero " + kv.Key + " is in several places: " + string.Join(", ", kv.Value));
            }
            // This loop depends on heroLocations holding every party and settlement listing, so it
            // has to run after both loops above.
            foreach (Hero h in s.Heroes)
            {
                // A hero listed nowhere leaves places null, and each check below handles that
                // case.
                heroLocations.TryGetValue(h.Id, out List<string> places);
                if (h.State == HeroState.Captive)
                {
                    // A captive needs at least one listing whose label starts with "prisoner",
                    // which covers both "prisoner of" a party and "prisoner at" a settlement. A
                    // captive found only in a party's troops fails this check.
                    if (places == null || !System.Linq.Enumerable.Any(places,
                        x => x.StartsWith("prisoner", System.StringComparison.Ordinal)))
                    {
                        bad.Add("captive hero " + h.Id + " has no captor record");
                    }
                }
                else if (h.State == HeroState.Active && !string.IsNullOrEmpty(h.PartyId))
                {
                    // This is the reverse of the party-side check: an active hero that names a
                    // party must be listed by that party, and a missing party counts as not
                    // listing them.
                    Party p = s.Parties.Get(h.PartyId);
                    if (p == null || !p.Troops.Heroes.Contains(h.Id))
                    {
                        bad.Add("hero " + h.Id + " points at party " + h.PartyId + " which does not list them");
                    }
                }
                // A dead hero may not appear in any recorded listing. A dead hero still kept by a
                // destroyed party is not recorded, so it is reported only as the destroyed party
                // still listing heroes.
                if (h.State == HeroState.Dead && places != null)
                {
                    bad.Add("dead hero " + h.Id + " is still listed in " + string.Join(", ", places));
                }
                // Health lies between 0 and 1, with a small margin above 1 for rounding, so
                // 1.00005 passes and 1.001 is reported.
                if (h.Health < 0 || h.Health > 1.0001)
                {
                    bad.Add("hero " + h.Id + " has invalid health " + h.Health);
                }
                if (h.Occupation == HeroOccupation.Companion)
                {
                    // A companion without a clan is allowed; only a clan id that is set but
                    // unknown is reported.
                    if (!string.IsNullOrEmpty(h.ClanId) && !s.Clans.Contains(h.ClanId))
                    {
                        bad.Add("companion " + h.Id + " has unknown clan " + h.ClanId);
                    }
                    // Placement is asserted only for active companions.
                    if (h.State == HeroState.Active)
                    {
                        if (string.IsNullOrEmpty(h.PartyId))
                        {
                            // A clanless wanderer may be walking to a town; every other waiting
                            // companion must sit in a valid settlement.
                            WandererPlan plan = null;
                            // This is true only for a clanless companion with no settlement whose
                            // wanderer plan exists and is travelling. Because the && conditions
                            // short-circuit, plan is always assigned whenever this is true, so the
                            // next line can read it.
                            bool localMerchant = string.IsNullOrEmpty(h.ClanId) && string.IsNullOrEmpty(h.SettlementId) &&
                                s.Wanderers?.Plans != null && s.Wanderers.Plans.TryGetValue(h.Id, out plan) && plan.Travelling;
                            // A travelling wanderer is checked against its destination, and every
                            // other waiting companion against its own settlement. A clanless
                            // companion with neither a settlement nor a travelling plan therefore
                            // fails the second branch.
                            if (localMerchant && !s.Settlements.Contains(plan.DestinationId))
                            {
                                bad.Add("wanderer " + h.Id + " is walking to unknown town " + plan.DestinationId);
                            }
                            else if (!localMerchant && !s.Settlements.Contains(h.SettlementId))
                            {
                                bad.Add("waiting companion " + h.Id + " has no valid settlement");
                            }
                        }
                        else
                        {
                            // A missing party skips the two checks that need it. The earlier
                            // backreference check has already reported that case for this active
                            // hero.
                            Party p = s.Parties.Get(h.PartyId);
                            if (p != null && (string.IsNullOrEmpty(h.ClanId) || h.ClanId != p.ClanId))
                            {
                                bad.Add("companion " + h.Id + " does not belong to party " + p.Id + "'s clan");
                            }
                            if (p != null && (p.State == PartyState.Destroyed || p.State == PartyState.Disbanded))
                            {
                                bad.Add("companion " + h.Id + " remains in an ended party " + p.Id);
                            }
                            // A companion in a party may not also name a settlement, because that
                            // would place it as both travelling and waiting.
                            if (!string.IsNullOrEmpty(h.SettlementId))
                            {
                                bad.Add("companion " + h.Id + " is both travelling and waiting in a settlement");
                            }
                        }
                        // An active companion must have both captor fields empty, whether it waits
                        // in a settlement or travels with a party.
                        if (!string.IsNullOrEmpty(h.CaptorPartyId) || !string.IsNullOrEmpty(h.CaptorSettlementId))
                        {
                            bad.Add("active companion " + h.Id + " still has a captor");
                        }
                    }
                }
            }
            foreach (Battle.Encounter e in s.Encounters)
            {
                // The rule runs one way only: an id in the committed set must be in the Committed
                // phase, but an encounter in that phase need not be in the set.
                if (s.CommittedEncounters.Contains(e.Id) && e.Phase != Battle.EncounterPhase.Committed)
                {
                    bad.Add("encounter " + e.Id + " committed in phase " + e.Phase);
                }
            }
            if (s.PlayerParty == null)
            {
                bad.Add("player party missing");
            }
            // The player's activity and the hero's state are compared in both directions so that a
            // mismatch either way is reported. A missing player hero counts as not captive here
            // through the null-conditional.
            if (s.Player.Activity == PlayerActivity.Captive)
            {
                if (s.PlayerHero?.State != HeroState.Captive)
                {
                    bad.Add("player marked captive but hero is not");
                }
            }
            // A missing player hero gives null here, so this check adds nothing in that case.
            if (s.PlayerHero?.State == HeroState.Captive &&
                s.Player.Activity != PlayerActivity.Captive)
            {
                bad.Add("player hero captive but activity is " + s.Player.Activity);
            }
            return bad;
        }

        /// Checks saved trade state (party cargo, markets, workshops, contracts and caravans)
        /// for negative, impossible or unknown values.
        public static List<string> CheckEconomyState(CampaignState state, bool checkContent = true)
        {
            // A fresh list is built on each call, so this check can run alone as well as from
            // Check.
            List<string> bad = new List<string>();
            // Known goods are rebuilt from the trade goods table on every call and compared by
            // exact ordinal id.
            HashSet<string> knownGoods = new HashSet<string>(Content.TradeGoods.All.Select(x => x.Id),
                System.StringComparer.Ordinal);

            // Cargo must be nonnegative, of known goods, and empty once the party has ended.
            foreach (Party p in state.Parties)
            {
                // An ended party may keep equipment entries whose count is zero; only a positive
                // count is reported.
                if (p.State == PartyState.Destroyed || p.State == PartyState.Disbanded)
                {
                    if (p.Equipment?.Any(item => item.Value > 0) == true)
                    {
                        bad.Add("ended party " + p.Id + " still carries equipment");
                    }
                }
                if (p.Cargo != null)
                {
                    // Each cargo entry is tested on its own, so one good can add up to three
                    // messages: negative, unknown and still carried after the party ended.
                    foreach (var item in p.Cargo)
                    {
                        if (item.Value < 0)
                        {
                            bad.Add("party " + p.Id + " has negative cargo " + item.Key);
                        }
                        // With checkContent false, only the unknown-good lookups are skipped;
                        // negative amounts and ended-party cargo are still reported.
                        if (checkContent && !knownGoods.Contains(item.Key))
                        {
                            bad.Add("party " + p.Id + " has unknown trade good " + item.Key);
                        }
                        if (item.Value > 0 && (p.State == PartyState.Destroyed ||
                            p.State == PartyState.Disbanded))
                        {
                            bad.Add("ended party " + p.Id + " still carries cargo " + item.Key);
                        }
                    }
                }
            }
            foreach (Settlement location in state.Settlements)
            {
                MarketState market = location.Market;
                // A settlement without a market has no trade state to check.
                if (market == null)
                {
                    continue;
                }
                if (market.Gold < 0)
                {
                    bad.Add("market " + location.Id + " has negative gold");
                }
                // -1 is the lowest accepted production day; anything smaller is reported.
                if (market.LastDay < -1)
                {
                    bad.Add("market " + location.Id + " has invalid last production day");
                }
                if (market.Stock != null)
                {
                    foreach (var item in market.Stock)
                    {
                        // Stock per good must lie in 0 to 500 inclusive, so 500 passes and 501 is
                        // reported.
                        if (item.Value < 0 || item.Value > 500)
                        {
                            bad.Add("market " + location.Id + " has invalid stock for " + item.Key);
                        }
                        if (checkContent && !knownGoods.Contains(item.Key))
                        {
                            bad.Add("market " + location.Id + " has unknown trade good " + item.Key);
                        }
                    }
                }
            }
            // Workshops need unique ids, nonnegative money, a valid production day and a known type.
            HashSet<string> workshopIds = new HashSet<string>(System.StringComparer.Ordinal);
            // A null list is treated as empty, while a null entry is reported and skipped because
            // no later test can read it.
            foreach (var workshop in state.Workshops ?? new List<WorkshopState>())
            {
                if (workshop == null)
                {
                    bad.Add("workshop list has a null entry");
                    continue;
                }
                // A missing id and a repeated id share one message. The first workshop with an id
                // is accepted, and each later one with the same id is reported.
                if (string.IsNullOrEmpty(workshop.Id) || !workshopIds.Add(workshop.Id))
                {
                    bad.Add("workshop has missing or duplicate id " + workshop.Id);
                }
                if (workshop.Capital < 0 || workshop.PurchasePrice < 0)
                {
                    bad.Add("workshop " + workshop.Id + " has negative capital or purchase price");
                }
                if (workshop.LastDay < -1)
                {
                    bad.Add("workshop " + workshop.Id + " has invalid last production day");
                }
                // The type lookup returns null for an unknown type id, and that null is what gets
                // reported.
                if (checkContent && Content.WorkshopTypes.Get(workshop.TypeId) == null)
                {
                    bad.Add("workshop " + workshop.Id + " has unknown type " + workshop.TypeId);
                }
            }

            // Contracts need unique ids, a known kind and status, nonnegative amounts and,
            // for goods contracts, a known trade good.
            HashSet<string> contractIds = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var contract in state.Contracts ?? new List<ContractState>())
            {
                if (contract == null)
                {
                    bad.Add("contract list has a null entry");
                    continue;
                }
                if (string.IsNullOrEmpty(contract.Id) || !contractIds.Add(contract.Id))
                {
                    bad.Add("contract has missing or duplicate id " + contract.Id);
                }
                // Kind and status are each checked for membership in their enum, and either
                // failure gives the same single message.
                if (!System.Enum.IsDefined(typeof(ContractKind), contract.Kind) ||
                    !System.Enum.IsDefined(typeof(ContractStatus), contract.Status))
                {
                    bad.Add("contract " + contract.Id + " has an unknown kind or status");
                }
                if (contract.Reward < 0 || contract.Escrow < 0)
                {
                    bad.Add("contract " + contract.Id + " has negative reward or escrow");
                }
                if (contract.Quantity < 0 || contract.Progress < 0)
                {
                    bad.Add("contract " + contract.Id + " has negative quantity or progress");
                }
                // A trade good is required only for Delivery and SettlementSupply contracts; other
                // kinds may name any good or none.
                if ((contract.Kind == ContractKind.Delivery ||
                     contract.Kind == ContractKind.SettlementSupply) && checkContent &&
                    !knownGoods.Contains(contract.GoodId))
                {
                    bad.Add("contract " + contract.Id + " has unknown trade good " + contract.GoodId);
                }
            }

            // Caravan records need unique ids and parties, sane timing and known cargo; active
            // caravans need a matching live party, ended ones an emptied, ended party.
            HashSet<string> caravanIds = new HashSet<string>(System.StringComparer.Ordinal);
            // A party can back at most one caravan record, so the second record that names the
            // same party is reported.
            HashSet<string> caravanPartyIds = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var c in state.Caravans ?? new List<CaravanState>())
            {
                if (c == null)
                {
                    bad.Add("caravan list has a null entry");
                    continue;
                }
                if (string.IsNullOrEmpty(c.Id) || !caravanIds.Add(c.Id))
                {
                    bad.Add("caravan has missing or duplicate id " + c.Id);
                }
                if (string.IsNullOrEmpty(c.PartyId) || !caravanPartyIds.Add(c.PartyId))
                {
                    bad.Add("caravan has missing or duplicate party " + c.PartyId);
                }

                // A caravan needs a nonempty status, a last arrival minute of at least -1 and a
                // start minute of at least 0.
                if (string.IsNullOrEmpty(c.Status) || c.LastArrivalMinute < -1 ||
                    c.StartedMinute < 0)
                {
                    bad.Add("caravan " + c.Id + " has bad start/end data");
                }
                if (c.CargoCosts != null)
                {
                    foreach (var item in c.CargoCosts)
                    {
                        if (item.Value < 0)
                        {
                            bad.Add("caravan " + c.Id + " has negative cargo cost");
                        }
                        if (checkContent && !knownGoods.Contains(item.Key))
                        {
                            bad.Add("caravan " + c.Id + " has unknown trade good " + item.Key);
                        }
                    }
                }
                // The party may be null here. Every branch below either tests it first or only
                // reaches it after the live-party test has passed.
                Party p = state.Parties.Get(c.PartyId);
                // Active caravans split three ways: merchant records first, then clan caravans,
                // and every other active record is treated as companion-led.
                if (c.IsActive)
                {
                    if (!state.Clans.Contains(c.OwnerClanId))
                    {
                        bad.Add("caravan " + c.Id + " has no valid owner");
                    }
                    // The party must exist, be a caravan, belong to the owner clan and not have
                    // ended. If any of these fails, the kind-specific checks below are skipped.
                    if (p == null || p.Kind != PartyKind.Caravan ||
                        p.ClanId != c.OwnerClanId || p.State == PartyState.Destroyed ||
                        p.State == PartyState.Disbanded)
                    {
                        bad.Add("caravan " + c.Id + " has no valid active party");
                    }
                    else if (c.Merchant)
                    {
                        // Town merchant caravan: a valid home town, no hero aboard and
                        // non-negative operating capital.
                        Settlement home = state.Settlements.Get(c.HomeSettlementId);
                        // A merchant caravan's home town must exist and match the town its party
                        // names.
                        if (home == null || p.MerchantTownId != home.Id)
                        {
                            bad.Add("merchant caravan " + c.Id + " has no valid home town");
                        }
                        if (!string.IsNullOrEmpty(p.LeaderHeroId) || p.Troops.Heroes.Count > 0)
                        {
                            bad.Add("merchant caravan " + c.Id + " has a hero aboard");
                        }
                        if (p.Gold < 0)
                        {
                            bad.Add("caravan " + c.Id + " has negative operating capital");
                        }
                    }
                    else if (c.ClanCaravan)
                    {
                        // Clan caravans may not belong to the player's clan, and they need a known
                        // home settlement.
                        if (c.OwnerClanId == state.PlayerClanId)
                        {
                            bad.Add("clan caravan " + c.Id + " belongs to the player");
                        }
                        if (!state.Settlements.Contains(c.HomeSettlementId))
                        {
                            bad.Add("clan caravan " + c.Id + " has no valid home town");
                        }
                        // Clan caravans carry no heroes.
                        if (!string.IsNullOrEmpty(p.LeaderHeroId) || p.Troops.Heroes.Count > 0)
                        {
                            bad.Add("clan caravan " + c.Id + " has a hero aboard");
                        }
                        if (!string.IsNullOrEmpty(p.MerchantTownId) || c.Merchant)
                        {
                            bad.Add("clan caravan " + c.Id + " is marked as a town merchants' caravan");
                        }
                        if (p.Gold < 0)
                        {
                            bad.Add("caravan " + c.Id + " has negative operating capital");
                        }
                    }
                    else
                    {
                        // Companion-led caravans need a valid travelling commander.
                        Hero commander = state.Heroes.Get(p.LeaderHeroId);
                        // A companion-led caravan needs a leader who is an active companion of the
                        // owner clan, points back at this party and is listed in its troops.
                        if (commander == null || commander.Occupation != HeroOccupation.Companion ||
                            commander.State != HeroState.Active ||
                            commander.ClanId != c.OwnerClanId || commander.PartyId != p.Id ||
                            !p.Troops.Heroes.Contains(commander.Id))
                        {
                            bad.Add("caravan " + c.Id + " has no valid travelling commander");
                        }
                        if (p.Gold < 0)
                        {
                            bad.Add("caravan " + c.Id + " has negative operating capital");
                        }
                        if (!string.IsNullOrEmpty(p.MerchantTownId))
                        {
                            bad.Add("caravan " + c.Id + " is marked as a town merchants' caravan");
                        }
                    }
                }
                else if (p != null)
                {
                    // An ended caravan whose party still exists must have zero gold, no positive
                    // cargo or equipment, and a party that is destroyed or disbanded.
                    if (p.Gold != 0 || p.Cargo?.Values.Any(x => x > 0) == true || p.Equipment?.Values.Any(x => x > 0) == true ||
                        (p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                    {
                        bad.Add("ended caravan " + c.Id + " still has a party or money");
                    }
                }
            }
            // This is the reverse check: every live party that names a merchant town must be a
            // caravan.
            foreach (Party p in state.Parties.Where(p =>
                !string.IsNullOrEmpty(p.MerchantTownId) &&
                p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
            {
                // That party must also have exactly one active merchant record. Zero records or
                // two of them both add the same message.
                if (p.Kind != PartyKind.Caravan || (state.Caravans ?? new List<CaravanState>()).Count(
                    c => c != null && c.Merchant && c.IsActive && c.PartyId == p.Id) != 1)
                {
                    bad.Add("party " + p.Id + " is marked as a merchant caravan without one active merchant record");
                }
            }
            return bad;
        }

        /// Checks saved notables, settlement statistics, recruits, settlement management and
        /// the notables that issue open contracts.
        public static List<string> CheckSettlementState(CampaignState state, bool checkContent = true)
        {
            List<string> bad = new List<string>();
            // Notables are indexed by id, keeping only the first of any duplicates. The recruit
            // and contract checks below look providers up here, so this loop must run first.
            Dictionary<string, NotableState> notables = new Dictionary<string, NotableState>(System.StringComparer.Ordinal);
            // Holds the settlement ids that already have a living notable.
            HashSet<string> aliveProviders = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (NotableState first in state.Notables ?? new List<NotableState>())
            {
                if (first == null)
                {
                    bad.Add("notable list has a null entry");
                    continue;
                }
                if (string.IsNullOrEmpty(first.Id) || notables.ContainsKey(first.Id))
                {
                    bad.Add("notable has missing or duplicate id " + first.Id);
                }
                else
                {
                    notables.Add(first.Id, first);
                }
                // A notable must sit in a settlement that exists and is not a hideout.
                Settlement location = state.Settlements.Get(first.SettlementId);
                if (location == null || location.Type == Content.SettlementType.Hideout)
                {
                    bad.Add("notable " + first.Id + " has no valid settlement");
                }
                if (!state.Clans.Contains(first.OwnerClanId))
                {
                    bad.Add("notable " + first.Id + " has no valid owner");
                }
                // The relation with the player lies within -100..100.
                if (first.PlayerRelation < -100 ||
                    first.PlayerRelation > 100)
                {
                    bad.Add("notable " + first.Id + " has invalid relation");
                }
                // Generation may not be negative, and a notable may not name itself as its own
                // predecessor.
                if (first.Generation < 0 || first.PredecessorId == first.Id)
                {
                    bad.Add("notable " + first.Id + " has invalid succession data");
                }
                // The recruit refill day must lie between -1 and the current clock day.
                if (first.LastRecruitRefillDay < -1 || first.LastRecruitRefillDay > state.Clock.Day)
                {
                    bad.Add("notable " + first.Id + " has invalid recruit refill day");
                }
                // A settlement may have at most one living notable. The second living one found
                // there is reported.
                if (first.IsAlive && !aliveProviders.Add(first.SettlementId))
                {
                    bad.Add("settlement " + first.SettlementId + " has several living recruitment providers");
                }
            }
            foreach (Settlement location in state.Settlements)
            {
                // NaN fails both range comparisons, so it is tested by name. Security, like
                // loyalty below, must lie in 0 to 100 inclusive.
                if (double.IsNaN(location.Security) || double.IsInfinity(location.Security) ||
                    location.Security < 0 || location.Security > 100)
                {
                    bad.Add("settlement " + location.Id + " has invalid security");
                }
                if (double.IsNaN(location.Loyalty) || double.IsInfinity(location.Loyalty) ||
                    location.Loyalty < 0 || location.Loyalty > 100)
                {
                    bad.Add("settlement " + location.Id + " has invalid loyalty");
                }
                // Prosperity has a lower bound of zero but no upper bound.
                if (double.IsNaN(location.Prosperity) || double.IsInfinity(location.Prosperity) ||
                    location.Prosperity < 0)
                {
                    bad.Add("settlement " + location.Id + " has invalid prosperity");
                }
                // Food stock is finite and nonnegative, and zero while food is held in the market;
                // the part of a food unit lies between 0 and 1.
                if (double.IsNaN(location.FoodStock) || double.IsInfinity(location.FoodStock) ||
                    location.FoodStock < -1e-6 ||
                    (location.FoodInMarket && System.Math.Abs(location.FoodStock) > 1e-6))
                {
                    bad.Add("settlement " + location.Id + " has invalid food stores");
                }
                // The part of a food unit may lie slightly outside 0 to 1 by a rounding margin, so
                // 1.0000005 passes.
                if (double.IsNaN(location.FoodPart) || double.IsInfinity(location.FoodPart) ||
                    location.FoodPart < -1e-6 || location.FoodPart > 1.000001)
                {
                    bad.Add("settlement " + location.Id + " has an invalid part of a food unit");
                }
                // The statistics day must lie between -1 and today, and starving days may not be
                // negative.
                if (location.StatsDay < -1 || location.StatsDay > state.Clock.Day ||
                    location.StarvingDays < 0)
                {
                    bad.Add("settlement " + location.Id + " has an invalid daily statistics record");
                }
                // Only towns and castles have walls (level 0 to 3); only villages have a product.
                bool legacyStage = location.Type == Content.SettlementType.Town ||
                    location.Type == Content.SettlementType.Castle;
                // Walls range from 0 to 3. Any settlement other than a town or castle must have
                // level 0.
                if (location.WallLevel < 0 || location.WallLevel > 3 ||
                    (!legacyStage && location.WallLevel != 0))
                {
                    bad.Add("settlement " + location.Id + " has an invalid wall level");
                }
                // A settlement with an empty product passes. A set product is valid only on a
                // village and, when content is checked, only if it is a known village product.
                if (!string.IsNullOrEmpty(location.Product) &&
                    (location.Type != Content.SettlementType.Village ||
                     (checkContent && Content.VillageProducts.Get(location.Product) == null)))
                {
                    bad.Add("settlement " + location.Id + " has an invalid village product " + location.Product);
                }
                // Null recruit slots are skipped without a message, unlike null notables.
                foreach (RecruitSlot recruit in location.Recruits ?? new List<RecruitSlot>())
                {
                    if (recruit == null)
                    {
                        continue;
                    }
                    if (recruit.RequiredRelation < -100 ||
                        recruit.RequiredRelation > 100)
                    {
                        bad.Add("settlement " + location.Id + " has invalid recruit relation requirement");
                    }
                    // A named provider must be a known notable in this same settlement, and a
                    // duplicated notable id resolves to its first entry.
                    if (!string.IsNullOrEmpty(recruit.ProviderId) &&
                        (!notables.TryGetValue(recruit.ProviderId, out NotableState provider) || provider.SettlementId != location.Id))
                    {
                        bad.Add("settlement " + location.Id + " has invalid recruit provider " + recruit.ProviderId);
                    }
                }
                // Management: tax policy, buildings, projects, budgets and garrison orders.
                SettlementManagementState management = location.Management;
                // Settlements without a management record skip every management check.
                if (management != null)
                {
                    if (!System.Enum.IsDefined(typeof(TaxPolicy), management.Policy))
                    {
                        bad.Add("settlement " + location.Id + " has unknown tax policy");
                    }
                    // Granary and watchtower levels each lie in 0 to 3.
                    if (management.GranaryLevel < 0 || management.GranaryLevel > 3 ||
                        management.WatchtowerLevel < 0 || management.WatchtowerLevel > 3)
                    {
                        bad.Add("settlement " + location.Id + " has invalid building level");
                    }
                    if (management.LastDay < -1 || management.LastDay > state.Clock.Day)
                    {
                        bad.Add("settlement " + location.Id + " has invalid management day");
                    }
                    // A set owner, or any initialized record outside a hideout, must name a known clan.
                    if ((!string.IsNullOrEmpty(management.OwnerClanId) ||
                         (management.Initialized &&
                          location.Type != Content.SettlementType.Hideout)) &&
                        !state.Clans.Contains(management.OwnerClanId))
                    {
                        bad.Add("settlement " + location.Id + " has invalid management owner");
                    }
                    // This is the same town-or-castle test that is used for walls.
                    bool urban = location.Type == Content.SettlementType.Town ||
                        location.Type == Content.SettlementType.Castle;
                    // Only towns and castles may hold buildings or a tax policy other than normal.
                    if (!urban && (management.GranaryLevel != 0 ||
                        management.WatchtowerLevel != 0 || management.Policy != TaxPolicy.Balanced))
                    {
                        bad.Add("settlement " + location.Id + " cannot hold buildings or a tax policy");
                    }
                    // Castles may hold a watchtower, but only towns may have a granary level above
                    // zero.
                    if (location.Type != Content.SettlementType.Town &&
                        management.GranaryLevel != 0)
                    {
                        bad.Add("settlement " + location.Id + " cannot hold a granary");
                    }
                    // With no active project, the remaining days must be 0 and no clan may be
                    // funding it.
                    if (string.IsNullOrEmpty(management.ProjectId))
                    {
                        if (management.ProjectRemainingDays != 0 ||
                            !string.IsNullOrEmpty(management.ProjectOwnerClanId))
                        {
                            bad.Add("settlement " + location.Id + " has project data without an active project");
                        }
                    }
                    else
                    {
                        if (checkContent &&
                            !Campaign.Campaign.IsSettlementProject(management.ProjectId))
                        {
                            bad.Add("settlement " + location.Id + " has unknown settlement project " +
                                management.ProjectId);
                        }
                        // Projects are limited to towns and castles, and "project.granary" is
                        // limited to towns.
                        if (!urban || (management.ProjectId == "project.granary" &&
                            location.Type != Content.SettlementType.Town))
                        {
                            bad.Add("settlement " + location.Id + " cannot build this project");
                        }
                        // Remaining days run from 1 up to the project's full length. A project
                        // that has reached 0 days while still set is reported.
                        if (management.ProjectRemainingDays < 1 ||
                            management.ProjectRemainingDays >
                            Campaign.Campaign.ProjectDays(management.ProjectId))
                        {
                            bad.Add("settlement " + location.Id + " has invalid project progress");
                        }
                        if (!state.Clans.Contains(management.ProjectOwnerClanId))
                        {
                            bad.Add("settlement " + location.Id + " has invalid project funding owner");
                        }
                    }
                    // A null queue counts as empty. A queue may hold at most 3 projects and must
                    // be empty outside towns and castles.
                    List<string> queue = management.ProjectQueue ?? new List<string>();
                    if (queue.Count > 3 || (queue.Count > 0 && !urban) || (checkContent &&
                        queue.Any(id => !Campaign.Campaign.IsSettlementProject(id))))
                    {
                        bad.Add("settlement " + location.Id + " has an invalid build queue");
                    }
                    // Budgets may not be negative. Auto-recruiting with a wage limit of 0 also
                    // needs a positive orders target, and missing orders count as target 0, so
                    // auto-recruit with limit 0 and no orders is reported.
                    if (management.GarrisonWageLimit < 0 || management.GovernorBudget < 0 ||
                        management.GovernorSpentToday < 0 ||
                        (management.GarrisonAutoRecruit && management.GarrisonWageLimit == 0 &&
                         (management.GarrisonOrders?.Target ?? 0) <= 0))
                    {
                        bad.Add("settlement " + location.Id + " has invalid budgets");
                    }
                    // Garrison orders need a nonnegative target, a tier cap of 0 to 6 and upgrade paths.
                    if (management.GarrisonOrders != null)
                    {
                        // Garrison orders need a target of at least 0, a tier cap from 0 to 6 and
                        // a non-null list of upgrade paths.
                        if (management.GarrisonOrders.Target < 0 ||
                            management.GarrisonOrders.TierCap < 0 ||
                            management.GarrisonOrders.TierCap > 6 ||
                            management.GarrisonOrders.UpgradePaths == null)
                        {
                            bad.Add("settlement " + location.Id + " has invalid garrison orders");
                        }
                    }
                    // Hardship must lie in 0 to 100 and stay 0 outside towns. NaN is tested by
                    // name because it fails both comparisons.
                    if (double.IsNaN(management.Hardship) || management.Hardship < 0 ||
                        management.Hardship > 100 ||
                        (location.Type != Content.SettlementType.Town &&
                         management.Hardship != 0))
                    {
                        bad.Add("settlement " + location.Id + " has invalid hardship");
                    }
                }
            }
            // Only offered or active contracts need a live issuer; all others are skipped.
            foreach (ContractState contract in state.Contracts ?? new List<ContractState>())
            {
                if (contract == null || (contract.Status != ContractStatus.Offered &&
                    contract.Status != ContractStatus.Active))
                {
                    continue;
                }
                // A contract without an issuer is reported only if it is a SettlementSupply
                // contract.
                if (string.IsNullOrEmpty(contract.IssuerNotableId))
                {
                    if (contract.Kind == ContractKind.SettlementSupply)
                    {
                        bad.Add("contract " + contract.Id + " has no settlement issue provider");
                    }
                    continue;
                }
                // The issuer must be a known notable whose settlement matches the settlement the
                // contract names.
                if (!notables.TryGetValue(contract.IssuerNotableId, out NotableState provider) ||
                    provider.SettlementId != contract.IssuerSettlementId)
                {
                    bad.Add("contract " + contract.Id + " has invalid notable provider " +
                        contract.IssuerNotableId);
                }
            }
            return bad;
        }

        /// <summary>Total number of each troop type anywhere, for conservation checks.</summary>
        public static Dictionary<string, int> CountAllTroops(CampaignState s)
        {
            // Totals are keyed by unit id with ordinal comparison, and a new key starts at zero.
            Dictionary<string, int> total = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Adds each stack's total to the running count for its unit. TryGetValue leaves the
            // count at 0 for a unit not seen before.
            void Add(TroopRoster r)
            {
                foreach (TroopStack t in r.Stacks)
                {
                    total.TryGetValue(t.UnitId, out int cur);
                    total[t.UnitId] = cur + t.Total;
                }
            }
            // Destroyed parties are left out of the count, while disbanded parties are still
            // counted.
            foreach (Party p in s.Parties)
            {
                if (p.State != PartyState.Destroyed)
                {
                    Add(p.Troops);
                    Add(p.Prisoners);
                }
            }
            // Every settlement's garrison and prisoners are counted, whatever its type.
            foreach (Settlement t in s.Settlements)
            {
                Add(t.Garrison);
                Add(t.Prisoners);
            }
            // Troops in the player's last report are counted too, whenever that report and its
            // rescued roster exist.
            if (s.Player?.LastReport?.RescuedTroops != null)
            {
                Add(s.Player.LastReport.RescuedTroops);
            }
            return total;
        }
    }
}
