/*
 * Manages legend recruiters placed at discovery sites. The first normalization creates the
 * containers and places one site for each legend place near a settlement of that legend's culture.
 * A daily pass restocks hireable units every 14 days. A site visit builds a story prompt, and
 * ChooseLegendSite resolves the chosen option by charging gold and adding the unit to the player
 * party. Unique legends join once, tracked in the Joined set, while non-unique ones draw on the
 * site's stock. Placement and restocking use random streams seeded from the campaign seed, so the
 * same seed gives the same results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    // Named legends met at discoverable sites: place generation, site kinds, the story prompt,
    // hiring/recruiting legends, and their quest template.
    internal sealed class LegendsSystem
    {
        private readonly TabsBannerlord.Core.Campaign.Campaign C;

        internal LegendsSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        private NavGrid Nav => C.Nav;
        private CampaignState State => C.State;

        /// <summary>
        /// Picks the site kind from keywords in the place name, tested in order: "cave tower" is a
        /// Tower because tower is checked first, and a name with no keyword becomes Ruins.
        /// </summary>
        internal static SiteKind LegendSiteKind(string place)
        {
            string P = place.ToLowerInvariant();
            if (P.Contains("tower")) return SiteKind.Tower;
            if (P.Contains("cave") || P.Contains("hollow")) return SiteKind.Cave;
            if (P.Contains("barrow") || P.Contains("crypt")) return SiteKind.Barrow;
            if (P.Contains("camp") || P.Contains("field") || P.Contains("valley") || P.Contains("lodge") || P.Contains("hut")) return SiteKind.Camp;
            if (P.Contains("stones") || P.Contains("shrine") || P.Contains("temple") || P.Contains("grove") || P.Contains("dojo") || P.Contains("pavilion")) return SiteKind.Shrine;
            return SiteKind.Ruins;
        }

        // DiscoverySite additions normalize here: the containers default to null.
        public void EnsureLegendFields()
        {
            if (State.Legends == null) State.Legends = new LegendsState();
            if (State.Legends.Joined == null) State.Legends.Joined = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
            // Site normalization and placement run only once quests have started.
            if (State.Quests == null || !State.Quests.Started) return;
            bool Changed = false;
            // A missing stock dictionary becomes an empty ordinal one, so later lookups and the
            // restock pass never see null.
            foreach (var S in global::System.Linq.Enumerable.Where(State.Quests.Sites, x => x != null && x.Stock == null)) { S.Stock = new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal); Changed = true; }
            foreach (var S in global::System.Linq.Enumerable.Where(State.Quests.Sites, x => x != null && x.LegendPlace == null)) { S.LegendPlace = "" ; Changed = true; }
            // SitesPlaced is set before placing, so placement runs at most once, even when it
            // places nothing.
            if (!State.Legends.SitesPlaced) { State.Legends.SitesPlaced = true; PlaceLegendSites(); Changed = true; }
            if (Changed) State.Touch();
        }

        // Legend places go near settlements, spaced away from the other sites.
        internal void PlaceLegendSites()
        {
            // With no navigation grid, no site is placed.
            if (Nav == null) return;
            List<TabsBannerlord.Core.State.DiscoverySite> Sites = State.Quests.Sites;
            // Non-hideout settlements are sorted by id so that random picks by index repeat for
            // the same seed.
            List<Settlement> Towns = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Where(State.Settlements, s => s.Type != SettlementType.Hideout), s => s.Id, global::System.StringComparer.Ordinal));
            if (Towns.Count == 0) return;
            var Rs = new RandomStream("legends.place", State.Random.Seed);
            int Ordinal = 0;
            foreach (string Place in Legends.Places)
            {
                // First throws unless every place has a site-route legend.
                var Def = global::System.Linq.Enumerable.First(Legends.All, l => l.Route == LegendRoute.Site && l.Place == Place);
                // Settlements of the legend's own culture are preferred; an empty culture or no
                // match falls back to all the towns.
                var Near = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(Towns, s => Def.Culture.Length > 0 && s.CultureId == Def.Culture)); // unit clusters where they're from
                if (Near.Count == 0) Near = Towns;
                Vec2? Spot = null;
                // Up to 400 tries, each picking a settlement and a point 5 to 17 units away from
                // it at a random angle.
                for (int Tries = 0; Tries < 400 && !Spot.HasValue; Tries++)
                {
                    var T = Near[Rs.Range(0, Near.Count)];
                    double A = Rs.NextDouble() * System.Math.PI * 2d, Distance = 5d + Rs.NextDouble() * 12d;
                    var At = new Vec2(T.Position.X + System.Math.Cos(A) * Distance, T.Position.Y + System.Math.Sin(A) * Distance);
                    // Rejects points within 1 unit of the map edge, on impassable ground, or
                    // outside the settlement's navigation component.
                    if (At.X < 1d || At.Y < 1d || At.X > Nav.WorldWidth - 1d || At.Y > Nav.WorldHeight - 1d || !Nav.IsPassable(At) || !Nav.SameComponent(At, T.Position)) continue;
                    // Keeps a point at least 3.5 units from every settlement, hideouts included.
                    if (global::System.Linq.Enumerable.Any(State.Settlements, s => Vec2.Distance(s.Position, At) < 3.5)) continue;
                    // The first 250 tries need 6 units of clearance from every existing site;
                    // later tries accept 3.
                    if (global::System.Linq.Enumerable.Any(Sites, s => Vec2.Distance(s.Position, At) < (Tries < 250 ? 6 : 3))) continue; // spread before packing
                    Spot = At;
                }
                // A place with no valid point after 400 tries gets no site.
                if (!Spot.HasValue) continue;
                // The region is the nearest non-hideout settlement to the chosen point, with the
                // id breaking ties.
                var Town = global::System.Linq.Enumerable.First(global::System.Linq.Enumerable.ThenBy(global::System.Linq.Enumerable.OrderBy(Towns, s => Vec2.Distance(s.Position, Spot.Value)), s => s.Id, global::System.StringComparer.Ordinal));
                // Ordinal counts only the sites actually placed, so ids run site.legend.1,
                // site.legend.2 and so on, and a skipped place uses no number.
                var Site = new DiscoverySite { Id = "site.legend." + System.Threading.Interlocked.Increment(ref Ordinal).ToString(CultureInfo.InvariantCulture), Kind = LegendSiteKind(Place), Name = Campaign.Cap(Place), Position = Spot.Value, RegionSettlementId = Town.Id, LegendPlace = Place };
                // Each non-unique legend starts with 2 or 3 in stock, since Range's upper bound is
                // exclusive, as its use as a list index above shows.
                foreach (var Legend in global::System.Linq.Enumerable.Where(LegendsAt(Place), l => !l.Unique)) Site.Stock[Legend.Unit] = 2 + Rs.Range(0, 2);
                // A site with an empty stock keeps its default NextStockDay; the daily pass skips
                // such sites anyway because it needs a non-empty stock.
                if (Site.Stock.Count > 0) Site.NextStockDay = State.Clock.Day + 14L;
                Sites.Add(Site);
            }
        }

        // One place, one site, however many they share it with; the prompt and the summary both
        // list whoever's there.
        internal static System.Collections.Generic.IEnumerable<LegendDef> LegendsAt(string place)
        {
            return global::System.Linq.Enumerable.Where(Legends.All, l => l.Route == LegendRoute.Site && l.Place == place);
        }

        internal void DailyLegendSites()
        {
            if (State.Quests?.Sites == null) return;
            // Only legend sites with stock entries and a non-negative next restock day are
            // considered.
            foreach (var Site in global::System.Linq.Enumerable.Where(State.Quests.Sites, x => x != null && !string.IsNullOrEmpty(x.LegendPlace) && x.Stock != null && x.Stock.Count > 0 && x.NextStockDay >= 0L))
            {
                if (State.Clock.Day < Site.NextStockDay) continue;
                // The stream is keyed by site and day, so a restock repeats exactly for the same
                // seed.
                var Rs = new RandomStream("legends.stock|" + Site.Id + "|" + State.Clock.Day.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
                // The keys are copied to a list first, so the dictionary is not enumerated while
                // it is written. Each unit gains 1 or 2, capped at 3: for example, 2 becomes 3
                // either way.
                foreach (string Unit in global::System.Linq.Enumerable.ToList(Site.Stock.Keys)) Site.Stock[Unit] = global::System.Math.Min(3, Site.Stock[Unit] + 1 + Rs.Range(0, 2));
                Site.NextStockDay = State.Clock.Day + 14L;
                State.Touch();
            }
        }

        // Prompt for a site visit that carries a legend. Unique characters just state their price;
        // the others are offered as hires.
        internal StoryPrompt LegendSitePrompt(DiscoverySite Site)
        {
            var Legends = global::System.Linq.Enumerable.ToList(LegendsAt(Site.LegendPlace));
            if (Legends.Count == 0) return null;
            // Unless the player is at this site, every option is blocked with a travel message; at
            // the site, the general quest action reason applies.
            string Away = C.SiteHere()?.Id == Site.Id ? C.QuestActionReason() : "Travel to " + Site.Name + " first.";
            var P = new StoryPrompt { Kind = "site", SubjectId = Site.Id, Title = Site.Name, SpeakerRole = Campaign.SiteKindName(Site.Kind) };
            // Only the first legend's story is shown, even when several legends share the place.
            P.Lines.Add(Legends[0].Story);
            var PlayerClan = State.PlayerClan;
            int Tier = global::TabsBannerlord.Core.Campaign.Campaign.ClanTier(PlayerClan);
            // A lone unique legend gets the join prompt; when legends share a place, the hire list
            // below is used, and unique legends are left out of it.
            if (Legends.Count == 1 && Legends[0].Unique)
            {
                var L = Legends[0];
                var U = this.C.UnitDef(L.Unit);
                // An unknown unit yields no prompt at all.
                if (U == null) return null;
                if (State.Legends.Joined.Contains(L.Unit)) { P.Lines.Add("The place is quiet now: " + U.Name + " travels with you."); P.Options.Add(new StoryOption { Id = "leave", Text = "Move on." }); return P; }
                long Cost = U.RecruitCost;
                // Checked in order: absence, then clan tier, then gold; only the first reason that
                // applies is shown.
                string Reason = Away.Length > 0 ? Away : Tier < L.MinClanTier ? U.Name + " will not follow a clan below tier " + L.MinClanTier.ToString() + " (yours is " + Tier.ToString() + ")." : PlayerClan.Gold < Cost ? "You need " + Cost.ToString("N0") + " denars." : "";
                P.Options.Add(new StoryOption { Id = "join", Text = "Ask " + U.Name + " to join you. (" + Cost.ToString("N0") + " denars)", Reason = Reason, Hint = "A legend: once a campaign. Wage " + U.DailyWage.ToString("0.#", CultureInfo.InvariantCulture) + " a day." });
                P.Options.Add(new StoryOption { Id = "leave", Text = "Leave them be." });
                return P;
            }
            P.Lines.Add(global::System.Linq.Enumerable.Sum(Site.Stock.Values) == 0 ? "Nobody here is looking for work just now; come back after day " + (Site.NextStockDay + 1L).ToString() + "." : "Some of them would follow you, for a price. More come every two weeks.");
            var Party = State.PlayerParty;
            // Room is the party limit minus troops and heroes; with no party there is no room.
            int Room = Party == null ? 0 : this.C.PartySizeLimit(Party) - Party.Troops.TotalTroops - Party.Troops.Heroes.Count;
            foreach (var L in global::System.Linq.Enumerable.Where(Legends, x => !x.Unique))
            {
                var U = this.C.UnitDef(L.Unit);
                if (U == null) continue;
                int Count = Site.Stock.TryGetValue(L.Unit, out int S) ? S : 0;
                // Checked in order: absence, then stock, then party room, then gold.
                string Reason = Away.Length > 0 ? Away : Count <= 0 ? "None left until day " + (Site.NextStockDay + 1L).ToString() + "." : Room <= 0 ? "Your party is full." : PlayerClan.Gold < U.RecruitCost ? "You need " + U.RecruitCost.ToString("N0") + " denars." : "";
                P.Options.Add(new StoryOption { Id = "hire:" + L.Unit, Text = "Hire a " + U.Name + ". (" + U.RecruitCost.ToString("N0") + " denars · " + Count.ToString() + " here)", Reason = Reason, Hint = "Tier " + U.Tier.ToString() + " " + U.Role.ToString().ToLowerInvariant() + ", wage " + U.DailyWage.ToString("0.#", CultureInfo.InvariantCulture) + " a day." });
            }
            P.Options.Add(new StoryOption { Id = "leave", Text = "Move on." });
            return P;
        }

        internal CommandResult ChooseLegendSite(DiscoverySite Site, StoryPrompt Prompt, string Option)
        {
            // The choice must be one the given prompt offered, and its Enabled flag decides
            // whether it goes ahead, with its Reason as the failure message.
            var Choice = global::System.Linq.Enumerable.FirstOrDefault(Prompt.Options, x => x.Id == Option);
            if (Choice == null) return CommandResult.Fail("That choice is not open.");
            if (!Choice.Enabled) return CommandResult.Fail(Choice.Reason);
            if (Option == "leave") return CommandResult.Success("");
            var Party = State.PlayerParty;
            // Join takes the first legend at the place; the join option appears only when a single
            // unique legend holds the place.
            string Unit = Option == "join" ? global::System.Linq.Enumerable.First(LegendsAt(Site.LegendPlace)).Unit : Option.StartsWith("hire:", System.StringComparison.Ordinal) ? Option.Substring(5) : "";
            var U = C.UnitDef(Unit);
            if (U == null) return CommandResult.Fail("Nobody here by that name.");
            // Affordability, tier and stock were settled when the prompt built this option's
            // reason; here the recruit cost is simply charged.
            State.Transact(State.PlayerClan, 0 - U.RecruitCost, LedgerAccount.Recruitment, (Option == "join" ? "Won over " : "Hired ") + U.Name + " at " + Site.Name);
            Party.Troops.Add(U.Id, 1, 0, 0);
            string Report;
            // Recording the unit in Joined closes the place to further joins and turns both the
            // prompt and the summary to "travels with you"; it also grants 5 renown.
            if (Option == "join") { State.Legends.Joined.Add(U.Id); State.PlayerClan.Renown += 5d; Report = U.Name + " joins your party."; }
            else { Site.Stock[U.Id] = global::System.Math.Max(0, (Site.Stock.TryGetValue(U.Id, out int S) ? S : 0) - 1); Report = "A " + U.Name + " joins your party."; }
            // The first recruitment marks the site explored and keeps that first time.
            if (!Site.Explored) { Site.Explored = true; Site.ExploredMinute = State.Clock.Minute; }
            Site.Outcome = Report;
            State.AddLog(LogCategory.Recruitment, Site.Name + ": " + Report, Site.RegionSettlementId);
            State.Touch();
            return CommandResult.Success(Report);
        }

        public string LegendSiteSummary(string siteId)
        {
            var S = C.Site(siteId);
            // An unknown site or a site with no legend gives an empty summary.
            if (S == null || string.IsNullOrEmpty(S.LegendPlace)) return "";
            var Legends = global::System.Linq.Enumerable.ToList(LegendsAt(S.LegendPlace));
            if (Legends.Count == 1 && Legends[0].Unique)
            {
                var U = C.UnitDef(Legends[0].Unit);
                return U == null ? "" : State.Legends.Joined.Contains(U.Id) ? U.Name + " travels with you." : U.Name + " lives here (clan tier " + Legends[0].MinClanTier.ToString() + ", " + U.RecruitCost.ToString("N0") + " denars).";
            }
            // Lists every legend at the place with its stock, shown as 0 when the stock has no
            // entry, for example "For hire: Name ×2 · restocks day 15."
            return "For hire: " + string.Join(", ", global::System.Linq.Enumerable.Select(Legends, l => (C.UnitDef(l.Unit)?.Name ?? l.Unit) + " ×" + (S.Stock.TryGetValue(l.Unit, out int N) ? N : 0).ToString())) + " · restocks day " + (S.NextStockDay + 1L).ToString() + ".";
        }

        internal static System.Collections.Generic.IEnumerable<Campaign.QuestTemplate> LegendQuestTemplates()
        {
            // Each quest-route legend becomes a LegendQuest template; site placement only looks at
            // site-route legends, so these get no site.
            return global::System.Linq.Enumerable.Select(global::System.Linq.Enumerable.Where(Legends.All, l => l.Route == LegendRoute.Quest), l => (Campaign.QuestTemplate)new Campaign.LegendQuest(l));
        }
    }
}
