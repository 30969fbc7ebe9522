/*
 * Keeps much of the campaign's outward surface in one partial class. Most members pass calls
 * straight to subsystem objects for economy, village recovery, military budgets, governors, party
 * food, story events, quest delegation and siege sorties. Culture handling is written here and
 * works on two settlement fields, MixedCultureId and MixedCultureShare. Daily drift moves that
 * share in player-owned towns and castles toward the player clan's culture, and recruits,
 * defenders and new notables read the share to decide how often the mixed culture appears. The
 * usable cultures come from settlements, kingdoms, non-bandit clans and the campaign's added list,
 * filtered to those with troops; adding a culture extends that list, and changing the player
 * culture charges the clan and re-aims the drift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        public long CommodityPrice(Settlement s, string goodId, bool buying, int stock, int tradeSkill = 0, double haggle = 0)
        {
            // Passes the price query unchanged to EconomySystem, including the optional trade
            // skill and haggle values. Every trading, cargo and market member down to
            // VillageTradeArrival forwards the same way and adds no checks of its own.
            return EconomySystem.CommodityPrice(s, goodId, buying, stock, tradeSkill, haggle);
        }

        internal string CargoCommandReason()
        {
            return EconomySystem.CargoCommandReason();
        }

        public string MarketAccessReason()
        {
            return EconomySystem.MarketAccessReason();
        }

        public TradeQuote QuoteTrade(string goodId, int count, bool buying)
        {
            return EconomySystem.QuoteTrade(goodId, count, buying);
        }

        public CommandResult TradeGoods(string goodId, int count, bool buying)
        {
            return EconomySystem.TradeGoods(goodId, count, buying);
        }

        public ShoppingQuote QuoteShoppingList(IEnumerable<KeyValuePair<string, int>> list)
        {
            return EconomySystem.QuoteShoppingList(list);
        }

        public CommandResult BuyShoppingList(IEnumerable<KeyValuePair<string, int>> list)
        {
            return EconomySystem.BuyShoppingList(list);
        }

        public string CargoDropReason(string goodId, int count)
        {
            return EconomySystem.CargoDropReason(goodId, count);
        }

        public CommandResult DropCargo(string goodId, int count)
        {
            return EconomySystem.DropCargo(goodId, count);
        }

        public void DailyMarkets()
        {
            EconomySystem.DailyMarkets();
        }

        public void VillageTradeArrival(Party p, Settlement s)
        {
            EconomySystem.VillageTradeArrival(p, s);
        }

        public void EnsureVillageRecoveryFields()
        {
            // Village recovery members forward to VillageRecoverySystem without extra checks. The
            // output and tax factors, day counts and raid records are all handled there.
            VillageRecoverySystem.EnsureVillageRecoveryFields();
        }

        public double VillageOutputFactor(Settlement settlement)
        {
            return VillageRecoverySystem.VillageOutputFactor(settlement);
        }

        public double VillageTaxFactor(Settlement settlement)
        {
            return VillageRecoverySystem.VillageTaxFactor(settlement);
        }

        public int VillageRecoveryDays(Settlement settlement)
        {
            return VillageRecoverySystem.VillageRecoveryDays(settlement);
        }

        public string VillageRecruitmentReason(Settlement settlement)
        {
            return VillageRecoverySystem.VillageRecruitmentReason(settlement);
        }

        public int VillageProductionAmount(Settlement settlement, string goodId, int baseUnits)
        {
            return VillageRecoverySystem.VillageProductionAmount(settlement, goodId, baseUnits);
        }

        public void RecordPlayerVillageRaid(Settlement settlement)
        {
            VillageRecoverySystem.RecordPlayerVillageRaid(settlement);
        }

        public void ApplyVillageRaidDamage(Settlement settlement, bool playerRaid)
        {
            VillageRecoverySystem.ApplyVillageRaidDamage(settlement, playerRaid);
        }

        public void DailyVillageRecovery()
        {
            VillageRecoverySystem.DailyVillageRecovery();
        }

        public string VillageRecoveryAidReason()
        {
            return VillageRecoverySystem.VillageRecoveryAidReason();
        }

        public CommandResult AidVillageRecovery()
        {
            return VillageRecoverySystem.AidVillageRecovery();
        }

        internal string MilitaryBudgetPartyReason(MilitaryPartyState record, Party party)
        {
            // Military budget members hand their arguments to MilitaryBudgetsSystem exactly as
            // given. This layer does no checking of the budget values.
            return MilitaryBudgetsSystem.MilitaryBudgetPartyReason(record, party);
        }

        public string MilitaryPartyBudgetReason(string id, bool autoRecruit, int target, long recruitBudget, long foodBudget, long wageLimit, long reserve)
        {
            return MilitaryBudgetsSystem.MilitaryPartyBudgetReason(id, autoRecruit, target, recruitBudget, foodBudget, wageLimit, reserve);
        }

        public CommandResult SetMilitaryPartyBudget(string id, bool autoRecruit, int target, long recruitBudget, long foodBudget, long wageLimit, long reserve)
        {
            return MilitaryBudgetsSystem.SetMilitaryPartyBudget(id, autoRecruit, target, recruitBudget, foodBudget, wageLimit, reserve);
        }

        public long MilitaryRecruitBudgetRemaining(MilitaryPartyState record)
        {
            return MilitaryBudgetsSystem.MilitaryRecruitBudgetRemaining(record);
        }

        public long MilitaryFoodBudgetRemaining(MilitaryPartyState record)
        {
            return MilitaryBudgetsSystem.MilitaryFoodBudgetRemaining(record);
        }

        internal long MilitaryAvailableTreasury(MilitaryPartyState record, Clan clan)
        {
            return MilitaryBudgetsSystem.MilitaryAvailableTreasury(record, clan);
        }

        internal long MilitaryFoodPurchaseBudget(MilitaryPartyState record, Clan clan, Settlement settlement)
        {
            return MilitaryBudgetsSystem.MilitaryFoodPurchaseBudget(record, clan, settlement);
        }

        internal void BeginMilitarySpending(MilitaryPartyState record)
        {
            MilitaryBudgetsSystem.BeginMilitarySpending(record);
        }

        internal string MilitaryRecruitmentBaseReason(MilitaryPartyState record, Party party)
        {
            return MilitaryBudgetsSystem.MilitaryRecruitmentBaseReason(record, party);
        }

        internal int MilitaryRecruitCandidate(MilitaryPartyState record, Party party, Settlement settlement)
        {
            return MilitaryBudgetsSystem.MilitaryRecruitCandidate(record, party, settlement);
        }

        public string MilitaryRecruitmentStatus(string id)
        {
            return MilitaryBudgetsSystem.MilitaryRecruitmentStatus(id);
        }

        internal void RecruitMilitaryParty(Party party, Settlement settlement)
        {
            MilitaryBudgetsSystem.RecruitMilitaryParty(party, settlement);
        }

        /// <summary>How much of a settlement's land moves toward or away from
        /// its mixed culture per campaign day.</summary>
        public static double CultureShareStep { get { return 1.0 / 240; } }

        /// <summary>Which culture a settlement's land changes toward, or "" when
        /// nothing changes: only towns and castles the player clan owns, toward
        /// that clan's culture.</summary>
        public string CultureDriftTarget(Settlement s)
        {
            // Only towns and castles can drift. A null settlement, a village or a hideout gets "",
            // which callers treat as having no target.
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return "";
            // A missing owner id is looked up as "" rather than null. An unknown owner, or any
            // clan other than the player's, yields no target, so fiefs of other clans never drift.
            var owner = State.Clans.Get(s.OwnerClanId ?? "");
            if (owner == null || owner.Id != State.PlayerClanId) return "";
            var target = owner.CultureId ?? "";
            // No drift happens when the clan has no culture, when its culture already matches the
            // settlement's own, or when the id is absent from the loaded content.
            if (target.Length == 0 || target == s.CultureId || !Content.Cultures.Contains(target)) return "";
            return target;
        }

        /// <summary>Culture drift, once a campaign day.</summary>
        internal void DailyCultureDrift()
        {
            // Each town or castle moves one step a day, 1/240. At that rate a share climbs from 0
            // to its 0.25 cap in 60 days and falls back to 0 in the same time.
            var step = CultureShareStep;
            foreach (var s in State.Settlements)
            {
                if (s.Type != SettlementType.Town && s.Type != SettlementType.Castle) continue;
                var target = CultureDriftTarget(s);
                var mixedId = s.MixedCultureId ?? "";
                // Growth happens only when the stored mixed culture already equals the target. A
                // settlement holding a different mixed culture must first decay to zero before it
                // can switch.
                if (target.Length > 0 && mixedId == target)
                {
                    // The share is capped at 0.25. After 59 days it is about 0.2458, day 60
                    // reaches 0.25, and later days stay there.
                    s.MixedCultureShare = Math.Min(0.25, s.MixedCultureShare + step);
                }
                else if (s.MixedCultureShare > 1e-9)
                {
                    // Any other mixed culture loses one step a day, including one left after the
                    // player changes culture or stops owning the fief. Math.Max keeps the share
                    // from going negative.
                    s.MixedCultureShare = Math.Max(0, s.MixedCultureShare - step);
                }
                else
                {
                    // The 1e-9 tolerance treats floating-point residue as empty. Only then is the
                    // id replaced by the current target, which may be "". A new culture therefore
                    // starts growing the following day from a share of 0.
                    s.MixedCultureShare = 0;
                    s.MixedCultureId = target;
                }
            }
        }

        /// <summary>The culture of one recruit: the mixed culture with its share
        /// as the chance, else the settlement's own.</summary>
        internal CultureDef RecruitCulture(Settlement s, RandomStream rng)
        {
            // This is the fallback to the settlement's own culture. The result can be null when
            // that culture id is not in content.
            var own = Content.Cultures.Get(s.CultureId ?? "");
            // Villages never use the mixed culture here. The check also needs a mixed id to be set
            // with a positive share.
            if (s.Type != SettlementType.Village && !string.IsNullOrEmpty(s.MixedCultureId) && s.MixedCultureShare > 0)
            {
                var mixed = Content.Cultures.Get(s.MixedCultureId);
                // A mixed culture without town recruits is skipped before any random draw is made.
                // Otherwise a draw below the share picks it, so a share of 0.2 gives about one
                // recruit in five; how many values are taken from rng therefore varies by
                // settlement.
                if (mixed != null && mixed.TownRecruits != null && mixed.TownRecruits.Count > 0
                    && rng.NextDouble() < s.MixedCultureShare)
                {
                    return mixed;
                }
            }
            return own;
        }

        /// <summary>The share of a settlement's mixed culture, capped at a
        /// quarter, with that culture; 0 and null when there is none.</summary>
        public double MixedCultureShare(Settlement s, out CultureDef mixed)
        {
            // The out value is set to null first so that every early return leaves it defined.
            mixed = null;
            // Any of these counts as no mixing: a village, a hideout, an unset mixed id, a mixed
            // id equal to the settlement's own culture, or a non-positive share.
            if (s == null || s.Type == SettlementType.Village || s.Type == SettlementType.Hideout
                || string.IsNullOrEmpty(s.MixedCultureId) || s.MixedCultureId == s.CultureId
                || s.MixedCultureShare <= 0) return 0;
            mixed = Content.Cultures.Get(s.MixedCultureId);
            // An id missing from content returns 0 with mixed left null. Callers rely on a
            // positive share meaning mixed is non-null. The 0.25 cap applies even if the stored
            // field is higher.
            return mixed != null ? Math.Min(0.25, s.MixedCultureShare) : 0;
        }

        /// <summary>The defenders' line of a settlement: its own culture's line
        /// blended with its mixed culture's line by share.</summary>
        internal List<WeightedUnit> DefenderLine(Settlement s)
        {
            // The settlement's own line is the base result. It is returned as is whenever no
            // blending applies, including for a null settlement.
            var own = DefenderTroops.Line(Content, s != null ? s.CultureId : null);
            var share = MixedCultureShare(s, out var mixed);
            if (share <= 0) return own;
            var other = DefenderTroops.Line(Content, mixed.Id);
            // If either line is empty there is no blend, and the non-empty line is returned alone.
            if (other.Count == 0) return own;
            if (own.Count == 0) return other;
            // Negative weights count as zero. If either side totals nothing, the own line stands.
            var ownTotal = own.Sum(w => Math.Max(0.0, w.Weight));
            var otherTotal = other.Sum(w => Math.Max(0.0, w.Weight));
            if (ownTotal <= 0 || otherTotal <= 0) return own;
            // Each side is normalised to sum to 1, then scaled by (1 - share) and by share, so the
            // result sums to 1. For own A:3, B:1, other C:2 and share 0.2, A becomes 0.6, B 0.2
            // and C 0.2. Fresh WeightedUnit objects are built, so the additions below never alter
            // the lists returned by DefenderTroops.Line.
            var mixedLine = own.Select(w => new WeightedUnit { Unit = w.Unit, Weight = Math.Max(0.0, w.Weight) / ownTotal * (1 - share) }).ToList();
            foreach (var w in other)
            {
                var units = Math.Max(0.0, w.Weight) / otherTotal * share;
                // A unit that is already in the merged list from the own line gets the other
                // portion added to its first entry. Only units not yet listed get a new entry.
                var existing = mixedLine.FirstOrDefault(x => x.Unit == w.Unit);
                if (existing != null) existing.Weight += units;
                else mixedLine.Add(new WeightedUnit { Unit = w.Unit, Weight = units });
            }
            return mixedLine;
        }

        /// <summary>The culture a new notable is born into: the inherited one or
        /// the settlement's own, or, by a hash of the notable's id with the share
        /// as the chance, the settlement's mixed culture.</summary>
        internal string NewNotableCulture(Settlement s, string inherited, string notableId)
        {
            // An inherited culture wins over the settlement's. Because ?? binds tighter than ?:,
            // the ?? applies only to the settlement branch, and own is never null.
            var own = !string.IsNullOrEmpty(inherited) ? inherited : (s != null ? s.CultureId : null) ?? "";
            var share = MixedCultureShare(s, out var mixed);
            if (share <= 0) return own;
            // A 32-bit FNV-1a hash of the notable id makes the choice deterministic. The same id
            // always gets the same culture, with no draw from a random stream.
            uint h = 2166136261;
            var idText = notableId ?? "";
            for (int i = 0; i < idText.Length; i++) h = unchecked((h ^ (uint)idText[i]) * 16777619u);
            // The hash is reduced to 0–9999, divided by ProsperityCeiling and compared with the
            // share. When it falls below, the notable takes the mixed culture, even if an
            // inherited culture was given.
            return h % 10000u / ProsperityCeiling < share ? mixed.Id : own;
        }

        /// <summary>How a culture shows in prose: its name, its id when it is
        /// unknown, or "none" when there is no culture at all.</summary>
        public string CultureName(string id)
        {
            // A known id shows its content name. An unknown id shows itself, and a null or empty
            // id shows "none".
            return Content.Cultures.Get(id ?? "")?.Name ?? (string.IsNullOrEmpty(id) ? "none" : id);
        }

        /// <summary>A settlement's culture for display: its culture, plus the
        /// mixed culture once its share reaches half a percent.</summary>
        public string SettlementCultureText(Settlement s)
        {
            // This reads the raw stored share, without the 0.25 cap or the settlement-type checks
            // of MixedCultureShare. s must not be null.
            var text = CultureName(s.CultureId);
            // Shares under 0.005 are hidden, so after the first day of drift (1/240 ≈ 0.0042)
            // nothing shows. The percentage uses Math.Round's default round-half-to-even, so 0.125
            // displays as 12%.
            if (!string.IsNullOrEmpty(s.MixedCultureId) && s.MixedCultureShare >= 0.005)
            {
                text += ", " + Math.Round(s.MixedCultureShare * 100) + "% " + CultureName(s.MixedCultureId);
            }
            return text;
        }

        /// <summary>The cultures present in this campaign: every non-hideout
        /// settlement, kingdom, non-bandit clan and added culture that actually
        /// has troops, in name order.</summary>
        public List<string> CampaignCultureIds()
        {
            // The ordinal sorted set removes duplicates across the sources. Its ordering is
            // replaced by the name ordering at the end.
            var ids = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var s in State.Settlements)
            {
                // Hideout cultures are left out, as are bandit clans below. Their cultures appear
                // only if some other source also uses them.
                if (s.Type != SettlementType.Hideout) ids.Add(s.CultureId ?? "");
            }
            foreach (var k in State.Kingdoms) ids.Add(k.CultureId ?? "");
            foreach (var c in State.Clans)
            {
                if (!c.IsBandit) ids.Add(c.CultureId ?? "");
            }
            // A null added list is treated as empty, and null entries become "", which the filter
            // drops.
            foreach (var id in State.AddedCultureIds ?? new List<string>()) ids.Add(id ?? "");
            // Kept ids must be non-empty, present in content and have troops. Sorting is by
            // display name ignoring case, then by id, so two cultures with the same name still
            // come out in a fixed order.
            return ids.Where(id => id.Length > 0 && Content.Cultures.Contains(id) && HasTroops(id))
                .OrderBy(id => CultureName(id), StringComparer.OrdinalIgnoreCase)
                .ThenBy(id => id, StringComparer.Ordinal)
                .ToList();
        }

        private bool HasTroops(string cultureId)
        {
            var culture = Content.Cultures.Get(cultureId);
            // A culture counts as having troops when either its town or its village recruit list
            // is non-empty. A missing list counts as empty.
            return culture != null && ((culture.TownRecruits?.Count ?? 0) > 0 || (culture.VillageRecruits?.Count ?? 0) > 0);
        }

        /// <summary>Built-in cultures left out of this campaign, alphabetical,
        /// that can be added.</summary>
        public List<string> AddableBuiltInCultures()
        {
            // Cultures already in the campaign are excluded, so an id added once is not offered
            // again.
            var have = new HashSet<string>(CampaignCultureIds(), StringComparer.Ordinal);
            // Candidates come from ProceduralWorld.Cultures and must exist in content with troops.
            // There is no id tie-breaker, and LINQ's stable sort keeps that list's order for equal
            // names.
            return ProceduralWorld.Cultures
                .Where(id => !have.Contains(id) && Content.Cultures.Contains(id) && HasTroops(id))
                .OrderBy(id => CultureName(id), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>What a clan pays to take up another culture: 5,000 flat
        /// plus a fixed amount per clan tier.</summary>
        public long CultureChangeCost()
        {
            // The per-tier amount and the tier come from CultureChangePerTier and ClanTier of the
            // player clan. The reason check and ChangePlayerCulture each call this, so both see
            // the same price when nothing changes between the calls.
            return 5000 + CultureChangePerTier * ClanTier(State.PlayerClan);
        }

        /// <summary>Why the player clan cannot take up a culture, or "".</summary>
        public string CultureChangeReason(string cultureId)
        {
            var clan = State.PlayerClan;
            // Checks run in a fixed order, and the first failure is the message returned: clan,
            // being in a town, not in an encounter, culture in the campaign, not already held,
            // then gold.
            if (clan == null) return "No clan.";
            var here = State.Settlements.Get(State.PlayerParty?.CurrentSettlementId ?? "");
            // Only towns qualify. Castles, villages and being outside any settlement are all
            // refused.
            if (here == null || here.Type != SettlementType.Town) return "Only in a town.";
            if (State.Player.Activity == PlayerActivity.InEncounter) return "Not during an encounter.";
            // Availability is judged by CampaignCultureIds, so a culture without troops or missing
            // from content can never be taken up.
            if (string.IsNullOrEmpty(cultureId) || !CampaignCultureIds().Contains(cultureId)) return "That culture isn't in this campaign.";
            if (clan.CultureId == cultureId) return "Your clan is already " + CultureName(cultureId) + ".";
            var cost = CultureChangeCost();
            // Gold is compared with the full cost. Both amounts are shown with N0 group separators
            // in the current format culture.
            if (clan.Gold < cost) return "It costs " + cost.ToString("N0") + " denars; your clan has " + clan.Gold.ToString("N0") + ".";
            return "";
        }

        public CommandResult ChangePlayerCulture(string cultureId)
        {
            // The reason check is repeated here, so direct callers cannot skip it. The lines below
            // rely on it having confirmed that a player clan exists.
            var reason = CultureChangeReason(cultureId);
            if (reason.Length > 0) return CommandResult.Fail(reason);

            var clan = State.PlayerClan;
            // The old name must be read before CultureId is overwritten; otherwise the message
            // would name the new culture twice.
            var oldName = CultureName(clan.CultureId);
            var cost = CultureChangeCost();
            // The cost is charged as a negative amount through State.Transact on the Other ledger
            // account.
            State.Transact(clan, -cost, LedgerAccount.Other, "Took up the " + CultureName(cultureId) + " culture", false);
            clan.CultureId = cultureId;
            var hero = State.PlayerHero;
            // The player hero follows the clan, and the kingdom follows only when the player clan
            // rules it. Settlements are not changed directly: DailyCultureDrift reads the new clan
            // culture through CultureDriftTarget and shifts their mixed share over the following
            // days.
            if (hero != null) hero.CultureId = cultureId;
            var kingdom = State.Kingdoms.Get(clan.KingdomId ?? "");
            if (kingdom != null && kingdom.RulerClanId == clan.Id) kingdom.CultureId = cultureId;

            var text = "Your clan has taken up the " + CultureName(cultureId) + " culture, leaving the " + oldName + " ways behind ("
                + cost.ToString("N0") + " denars). Your towns and castles will slowly take on part of it, up to a quarter, and some of their recruits will be " + CultureName(cultureId) + ".";
            // The same message goes to the politics log and out as an Info event tied to the clan.
            State.AddLog(LogCategory.Politics, text, clan.Id);
            Raise(CampaignEventKind.Info, text, false, clan.Id);
            return CommandResult.Success(text);
        }

        public CommandResult AddBuiltInCulture(string cultureId)
        {
            // Only ids returned by AddableBuiltInCultures pass. That also rules out null and any
            // id already present in the campaign.
            if (!AddableBuiltInCultures().Contains(cultureId ?? ""))
            {
                return CommandResult.Fail("That culture can't be added.");
            }
            // A null added list is created on first use. Because the check above excludes ids
            // already in the campaign, the same id is not added twice.
            State.AddedCultureIds = State.AddedCultureIds ?? new List<string>();
            State.AddedCultureIds.Add(cultureId);
            var text = "The " + CultureName(cultureId) + " culture is now known in this land. Your clan can take it up in any town.";
            State.AddLog(LogCategory.Info, text);
            return CommandResult.Success(text);
        }

        /// <summary>Why a player-authored culture cannot be enabled, or "".</summary>
        public string AddCustomCultureReason(CustomFactionDef faction)
        {
            // The checks run in order: a null faction, then the faction's own validity via
            // CustomFactions.Reason, then whether its culture id is already in the campaign.
            if (faction == null) return "No faction.";
            var reason = CustomFactions.Reason(faction);
            if (reason.Length > 0) return reason;
            var cultureId = CustomFactions.CultureId(faction);
            return CampaignCultureIds().Contains(cultureId) ? "Already in this campaign." : "";
        }

        /// <summary>Turn a saved custom culture on for this campaign, storing and
        /// registering its culture and units.</summary>
        public CommandResult AddCustomCulture(CustomFactionDef faction)
        {
            var reason = AddCustomCultureReason(faction);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            CultureDef culture;
            List<UnitDef> units;
            // Build produces the culture and units to store. The reason check above has already
            // rejected an invalid faction.
            CustomFactions.Build(faction, out culture, out units);
            State.CustomContent = State.CustomContent ?? new CustomContentState();
            // Any stored culture or unit with the same id is removed before adding. Re-adding a
            // faction therefore replaces its entries in CustomContent instead of duplicating them.
            State.CustomContent.Cultures.RemoveAll(c => c != null && c.Id == culture.Id);
            State.CustomContent.Cultures.Add(culture);
            var ids = new HashSet<string>(units.Select(u => u.Id), StringComparer.Ordinal);
            State.CustomContent.Units.RemoveAll(u => u != null && ids.Contains(u.Id));
            State.CustomContent.Units.AddRange(units);
            // Registration comes after the store is updated, so Content sees the new culture and
            // units. CampaignCultureIds then needs them for its Contains and HasTroops checks.
            CustomFactions.Register(Content, State.CustomContent, false);
            State.AddedCultureIds = State.AddedCultureIds ?? new List<string>();
            // Unlike the built-in path, this one checks membership before adding the id.
            if (!State.AddedCultureIds.Contains(culture.Id)) State.AddedCultureIds.Add(culture.Id);
            var text = "The " + culture.Name + " culture is now known in this land. Your clan can take it up in any town.";
            State.AddLog(LogCategory.Info, text);
            return CommandResult.Success(text);
        }

        public Settlement GovernorAssignedSettlement(string heroId)
        {
            // Governor members forward to GovernorsSystem unchanged. Assignment, recall, wage and
            // cleanup rules are all handled there.
            return GovernorsSystem.GovernorAssignedSettlement(heroId);
        }

        public Hero SettlementGovernor(Settlement settlement)
        {
            return GovernorsSystem.SettlementGovernor(settlement);
        }

        public IEnumerable<Hero> GovernorCandidates()
        {
            return GovernorsSystem.GovernorCandidates();
        }

        internal bool IsStationedGovernor(Settlement settlement, Hero hero)
        {
            return GovernorsSystem.IsStationedGovernor(settlement, hero);
        }

        public bool GovernorActive(Settlement settlement)
        {
            return GovernorsSystem.GovernorActive(settlement);
        }

        public double GovernorTaxFactor(Settlement settlement)
        {
            return GovernorsSystem.GovernorTaxFactor(settlement);
        }

        public double GovernorLoyaltyBonus(Settlement settlement)
        {
            return GovernorsSystem.GovernorLoyaltyBonus(settlement);
        }

        public double GovernorDailyWages(Settlement settlement)
        {
            return GovernorsSystem.GovernorDailyWages(settlement);
        }

        public string GovernorAssignmentReason(string heroId)
        {
            return GovernorsSystem.GovernorAssignmentReason(heroId);
        }

        public CommandResult AssignGovernor(string heroId)
        {
            return GovernorsSystem.AssignGovernor(heroId);
        }

        public string GovernorRecallReason()
        {
            return GovernorsSystem.GovernorRecallReason();
        }

        public CommandResult RecallGovernor()
        {
            return GovernorsSystem.RecallGovernor();
        }

        public void ClearHeroGovernorAssignments(string heroId)
        {
            GovernorsSystem.ClearHeroGovernorAssignments(heroId);
        }

        public void ReleaseSettlementGovernor(Settlement settlement, string reason)
        {
            GovernorsSystem.ReleaseSettlementGovernor(settlement, reason);
        }

        public void CleanupGovernors()
        {
            GovernorsSystem.CleanupGovernors();
        }

        public void DailyGovernors()
        {
            GovernorsSystem.DailyGovernors();
        }

        public bool EatsCargoFood(Party p)
        {
            // Party food members forward to PartyFoodSystem. Provisions is static and forwards the
            // same way.
            return PartyFoodSystem.EatsCargoFood(p);
        }

        public int EdibleCargoTotal(Party p)
        {
            return PartyFoodSystem.EdibleCargoTotal(p);
        }

        public static double Provisions(Party p)
        {
            return PartyFoodSystem.Provisions(p);
        }

        public double FoodSupply(Party p)
        {
            return PartyFoodSystem.FoodSupply(p);
        }

        internal double TakeFood(Party p, double amount)
        {
            return PartyFoodSystem.TakeFood(p, amount);
        }

        public string FoodSupplyBreakdown(Party p)
        {
            return PartyFoodSystem.FoodSupplyBreakdown(p);
        }

        public void EnsureStoryEventFields()
        {
            // Story event members forward to StoryEventsSystem, including the small static and
            // instance helpers down to FriendlyLordClan.
            StoryEventsSystem.EnsureStoryEventFields();
        }

        public bool RandomEventsEnabled
        {
            get { return StoryEventsSystem.RandomEventsEnabled; }
        }

        public CommandResult SetRandomEventsEnabled(bool on)
        {
            return StoryEventsSystem.SetRandomEventsEnabled(on);
        }

        public bool EventPending
        {
            get { return StoryEventsSystem.EventPending; }
        }

        internal void HourlyStoryEvents()
        {
            StoryEventsSystem.HourlyStoryEvents();
        }

        public CommandResult DeveloperStartEvent(string eventId = "")
        {
            return StoryEventsSystem.DeveloperStartEvent(eventId);
        }

        public static string StoryEventContext(string id)
        {
            return StoryEventsSystem.StoryEventContext(id);
        }

        public StoryPrompt PendingEventPrompt()
        {
            return StoryEventsSystem.PendingEventPrompt();
        }

        public CommandResult ChooseEventOption(string optionId)
        {
            return StoryEventsSystem.ChooseEventOption(optionId);
        }

        public static IEnumerable<string> StoryEventIds
        {
            get { return StoryEventsSystem.StoryEventIds; }
        }

        internal static StoryOption Opt(string id, string text, string reason = "", string hint = "")
        {
            return StoryEventsSystem.Opt(id, text, reason, hint);
        }

        internal static List<string> L(params string[] lines)
        {
            return StoryEventsSystem.L(lines);
        }

        internal void AddMorale(double delta)
        {
            StoryEventsSystem.AddMorale(delta);
        }

        internal string WoundOne(RandomStream rng)
        {
            return StoryEventsSystem.WoundOne(rng);
        }

        internal Settlement NearestPlace(SettlementType? type, double within)
        {
            return StoryEventsSystem.NearestPlace(type, within);
        }

        internal Settlement EventPlace(PendingEventState p)
        {
            return StoryEventsSystem.EventPlace(p);
        }

        internal string Gold(long n)
        {
            return StoryEventsSystem.Gold(n);
        }

        internal string CantAfford(long n)
        {
            return StoryEventsSystem.CantAfford(n);
        }

        internal bool PayPlace(Settlement s, long amount, string reason)
        {
            return StoryEventsSystem.PayPlace(s, amount, reason);
        }

        internal double Chance(double baseChance, string skill, double per)
        {
            return StoryEventsSystem.Chance(baseChance, skill, per);
        }

        internal static string Pct(double chance)
        {
            return StoryEventsSystem.Pct(chance);
        }

        internal Clan FriendlyLordClan()
        {
            return StoryEventsSystem.FriendlyLordClan();
        }

        internal QuestDelegationSystem QuestDelegationSystem
        {
            // The subsystem is created on first access and reused afterwards, holding this
            // campaign instance.
            get { return _questDelegationSystem ?? (_questDelegationSystem = new QuestDelegationSystem(this)); }
        }

        public QuestState DelegatedQuestOf(string heroId)
        {
            return QuestDelegationSystem.DelegatedQuestOf(heroId);
        }

        public static bool IsDelegatedQuest(QuestState q)
        {
            // This member is static and has no instance, so the name resolves to the
            // QuestDelegationSystem type and its static IsDelegated.
            return QuestDelegationSystem.IsDelegated(q);
        }

        internal SiegeSortiesSystem SiegeSortiesSystem
        {
            // This subsystem is created lazily, the same way as the quest delegation subsystem.
            get { return _siegeSortiesSystem ?? (_siegeSortiesSystem = new SiegeSortiesSystem(this)); }
        }

        public string SallyReason()
        {
            // Sally, break-out and break-in members forward to SiegeSortiesSystem. Each command
            // has a matching reason query.
            return SiegeSortiesSystem.SallyReason();
        }

        public CommandResult SallyOut()
        {
            return SiegeSortiesSystem.SallyOut();
        }

        public string BreakOutReason()
        {
            return SiegeSortiesSystem.BreakOutReason();
        }

        public CommandResult BreakOutOfSettlement()
        {
            return SiegeSortiesSystem.BreakOutOfSettlement();
        }

        public string BreakInReason(string settlementId)
        {
            return SiegeSortiesSystem.BreakInReason(settlementId);
        }

        public CommandResult BreakIntoSettlement(string settlementId)
        {
            return SiegeSortiesSystem.BreakIntoSettlement(settlementId);
        }

        public bool BesiegedAgainst(Party p, Settlement s)
        {
            // Forwards to ShutOut with the same party and settlement.
            return SiegeSortiesSystem.ShutOut(p, s);
        }
    }
}
