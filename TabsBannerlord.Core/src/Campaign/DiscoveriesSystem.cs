/*
 * Scatters discoverable sites across the campaign map, lets the player's scouts spot them hour by
 * hour, and turns exploring a site into an ambush or a reward. PlaceDiscoverySites seeds the sites
 * from the campaign seed, HourlyDiscoveries marks nearby ones found, SitePrompt builds the menu of
 * choices and ExploreSite checks the chosen option against that menu before spending time and
 * rolling ExploreOutcome. Sites that carry a QuestId or LegendPlace are handed to the host
 * campaign's quest and legend handlers instead. All state lives in the host's CampaignState; this
 * class keeps only the host reference.
 */
using System; using System.Collections.Generic; using System.Linq; using TabsBannerlord.Core.Common; using TabsBannerlord.Core.State; using TabsBannerlord.Core.Content; using TabsBannerlord.Core.World;
namespace TabsBannerlord.Core.Campaign {
internal sealed class DiscoveriesSystem { // sites & discoveries - found on the map, then explored
    private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
    internal DiscoveriesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
    NavGrid Nav { get { return C.Nav; } }
    static string[][] SiteNames { get { return global::TabsBannerlord.Core.Campaign.Campaign.SiteNames; } }
    static string[] SiteSights { get { return global::TabsBannerlord.Core.Campaign.Campaign.SiteSights; } }
    CampaignState State { get { return C.State; } } // the game state
    internal void PlaceDiscoverySites() { // scatter the world's discoverable sites across wild country
        var sites = State.Quests.Sites;
        // Any site without a QuestId counts as an already placed discovery, so placement only runs
        // while every existing site belongs to a quest.
        if (sites.Any(s => string.IsNullOrEmpty(s.QuestId))) return; // already placed
        var places = State.Settlements.Where(s => s.Type != SettlementType.Hideout).ToList(); if (places.Count == 0 || Nav == null) return; // the map must exist
        var rng = new RandomStream("discoveries.place", State.Random.Seed);
        // About one site per eight settlements, held between 4 and 18: 20 settlements give 4, 100
        // give 12, 200 give 18.
        int hopeful = Math.Max(4, Math.Min(18, places.Count / 8));
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Minimum spacing between sites, never below 10: a 300 by 200 world with 12 sites gives
        // sqrt(60000 / 36), about 40.8.
        double gap = Math.Max(10, Math.Sqrt(Nav.WorldWidth * Nav.WorldHeight / (hopeful * 3.0)));
        // Points stay one unit inside the world edges, and after hopeful * 200 tries the loop
        // stops even if fewer sites were made.
        for (int made = 0, tries = 0; made < hopeful && tries < hopeful * 200; tries++) { var p = new Vec2(1 + rng.NextDouble() * (Nav.WorldWidth - 2), 1 + rng.NextDouble() * (Nav.WorldHeight - 2));
            if (!Nav.IsPassable(p)) continue;
            // Ties in distance are broken by settlement Id, so the same point always picks the
            // same region.
            var near = places.OrderBy(s => Vec2.Distance(s.Position, p)).ThenBy(s => s.Id, StringComparer.Ordinal).First();
            double away = Vec2.Distance(near.Position, p);
            // A site must lie at least 4 units from its nearest settlement and within 1.5 gaps of
            // it (about 61 units for the example gap).
            if (away < 4 || away > gap * 1.5) continue;
            if (!Nav.SameComponent(p, near.Position)) continue;
            // This compares against quest sites and sites added earlier in this loop alike.
            if (sites.Any(s => Vec2.Distance(s.Position, p) < gap)) continue; // keep sites apart
            // The kind is drawn as a row index into SiteNames, and SiteSights is later indexed by
            // the same kind, so both tables follow SiteKind's order.
            var kind = (SiteKind)rng.Range(0, SiteNames.Length);
            var names = SiteNames[(int)kind].Where(x => !used.Contains(x)).ToList();
            // Once a kind's names are all used, the first name of that kind is reused with the
            // nearest settlement's name appended.
            string name = names.Count > 0 ? names[rng.Range(0, names.Count)] : SiteNames[(int)kind][0] + " near " + near.Name;
            used.Add(name);
            // Ids run site.1, site.2, … in placement order, formatted with the invariant culture.
            sites.Add(new DiscoverySite { Id = "site." + (++made).ToString(System.Globalization.CultureInfo.InvariantCulture), Kind = kind, Name = Campaign.Cap(name), Position = p, RegionSettlementId = near.Id });
        }
    }
    public static string SiteKindName(SiteKind kind) { // display name of a site kind
        // Any kind not matched above is shown as Tower.
        switch (kind) { case SiteKind.Ruins: return "Ruins"; case SiteKind.Battlefield: return "Old battlefield"; case SiteKind.Shrine: return "Shrine"; case SiteKind.Wreck: return "Wreck"; case SiteKind.Cave: return "Cave"; case SiteKind.Camp: return "Abandoned camp"; case SiteKind.Barrow: return "Barrow"; default: return "Tower"; } }
    public List<DiscoverySite> KnownSites() { // found sites; quest sites only while their quest keeps them live
        // A missing quest store yields an empty list rather than an error.
        return (State.Quests?.Sites ?? new List<DiscoverySite>()).Where(s => s.Found && (string.IsNullOrEmpty(s.QuestId) || QuestSiteLive(s))).OrderBy(s => s.Id, StringComparer.Ordinal).ToList(); }
    /// <summary>
    /// A quest site stays live while its quest is active and stays live for good once explored; a
    /// missing quest makes it dead.
    /// </summary>
    internal bool QuestSiteLive(DiscoverySite s) { var q = C.Quest(s.QuestId); return q != null && (q.Status == QuestStatus.Active || s.Explored); }
    public DiscoverySite Site(string id) { return State.Quests?.Sites?.FirstOrDefault(s => s.Id == id); }
    internal DiscoverySite SiteHere() { // the site the player's party is standing at, if any
        var p = State.PlayerParty; if (p == null || p.State != PartyState.Active || State.Quests?.Sites == null) return null;
        // Only found, live sites within 1.6 units count; the nearest wins, with Id breaking ties.
        return State.Quests.Sites.Where(s => s.Found && Vec2.Distance(s.Position, p.Position) <= 1.6 && (string.IsNullOrEmpty(s.QuestId) || QuestSiteLive(s))).OrderBy(s => Vec2.Distance(s.Position, p.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault(); }
    public string SiteHereId { get { return SiteHere()?.Id ?? ""; } }
    internal void HourlyDiscoveries() { // the party's cleverest scout spots sites as it rides; they stay found
        var party = State.PlayerParty; if (party == null || party.State != PartyState.Active || State.Player.Activity == PlayerActivity.Captive) return;
        // Only unfound sites with no quest are candidates, so quest sites are never spotted this
        // way.
        var seen = State.Quests.Sites.Where(s => !s.Found && string.IsNullOrEmpty(s.QuestId)).ToList(); if (seen.Count == 0) return;
        // Reach is 60% of sight range but at least 2, so a sight range of 10 gives 6; skill is the
        // better of the player's and the party scout's.
        double reach = Math.Max(2, C.SightRange(party) * 0.6); int skill = Math.Max(C.Skill("scouting"), C.RoleSkill(party, PartyRole.Scout));
        foreach (var s in seen.Where(x => Vec2.Distance(x.Position, party.Position) <= reach).OrderBy(x => x.Id, StringComparer.Ordinal)) {
            // Each site in reach rolls separately every hour, so one missed now can still be
            // spotted later; skill 90 gives 0.6, and 180 or more reaches the 0.9 cap.
            if (!State.Random.Get("discoveries").Chance(Math.Min(0.9, 0.3 + skill / 300.0))) continue; // scouting decides whether they are seen on the way past
            s.Found = true; s.FoundMinute = State.Clock.Minute;
            C.GrantSkillExperience(State.PlayerHero, "scouting", 15, true);
            string told = "Your scouts found " + s.Name + " (" + SiteKindName(s.Kind).ToLowerInvariant() + "). It is marked on your map.";
            State.AddLog(LogCategory.Travel, told, s.RegionSettlementId);
            C.Raise(CampaignEventKind.Info, told, false, "site:" + s.Id);
            State.Touch();
        }
    }
    internal int BestScout() { return Math.Max(C.Skill("scouting"), C.RoleSkill(State.PlayerParty, PartyRole.Scout)); }
    public StoryPrompt SitePrompt(string siteId) {
        // Unknown or unfound ids give null, which ExploreSite reports as nothing to explore.
        var s = Site(siteId); if (s == null || !s.Found) return null;
        // The legend check comes first, so a site with both a legend place and a quest gets the
        // legend prompt.
        if (!string.IsNullOrEmpty(s.LegendPlace)) return C.LegendSitePrompt(s); // a legend place has its own prompt
        if (!string.IsNullOrEmpty(s.QuestId)) { // ordinary quest site: quest options while here
            var q = C.Quest(s.QuestId);
            // Quest options appear only while the quest is active and the party stands at this
            // very site; otherwise there is no prompt.
            if (q != null && q.Status == QuestStatus.Active && SiteHere()?.Id == s.Id) return C.QuestPrompt(q.Id, ""); // the site's own quest text, there
            return null;
        }
        var prompt = new StoryPrompt { Kind = "site", SubjectId = s.Id, Title = s.Name, SpeakerRole = SiteKindName(s.Kind) };
        // An explored site replays its stored outcome and offers only leaving.
        if (s.Explored) { prompt.Lines.Add("You have been here before. " + s.Outcome); prompt.Options.Add(new StoryOption { Id = "leave", Text = "Move on." }); return prompt; }
        prompt.Lines.Add(SiteSights[(int)s.Kind]);
        // Away from the site the reason is to travel there; at the site it is whatever the
        // campaign gives as the reason quest actions are blocked.
        string busy = SiteHere()?.Id == s.Id ? "" : "Travel to " + s.Name + " first.", wait = busy.Length > 0 ? busy : C.QuestActionReason();
        prompt.Options.Add(new StoryOption { Id = "search", Text = "Search it carefully. (6 hours)", Reason = wait, Hint = "Your party waits here while you search." });
        // Sending scouts also needs a best Scouting of 30, but that reason shows only when nothing
        // else blocks.
        prompt.Options.Add(new StoryOption { Id = "scouts", Text = "Send scouts in first. (3 hours)", Reason = wait.Length > 0 ? wait : (BestScout() < 30 ? "You need someone with 30 Scouting (you or your scout)." : ""), Hint = "Quicker and safer; Scouting finds more." });
        prompt.Options.Add(new StoryOption { Id = "leave", Text = "Leave it be." });
        return prompt; }
    /// <summary>
    /// The prompt is rebuilt here so the chosen option is checked against the party's current
    /// position and conditions.
    /// </summary>
    public CommandResult ExploreSite(string siteId, string option) { var s = Site(siteId); var prompt = SitePrompt(siteId);
        if (s == null || prompt == null) return CommandResult.Fail("There is nothing to explore here.");
        if (!string.IsNullOrEmpty(s.QuestId)) return C.ChooseQuestOption(s.QuestId, option, ""); // the point belongs to its quest now
        if (!string.IsNullOrEmpty(s.LegendPlace)) return C.ChooseLegendSite(s, prompt, option); // legend places handle their own choices
        var choice = prompt.Options.FirstOrDefault(x => x.Id == option); if (choice == null) return CommandResult.Fail("That choice is not open.");
        // Leaving succeeds at once and spends no time.
        if (!choice.Enabled) return CommandResult.Fail(choice.Reason); if (option == "leave") return CommandResult.Success("");
        // Time is spent before anything is rolled; if waiting fails, its result is returned and
        // the site stays unexplored.
        bool scouts = option == "scouts"; var waited = C.Wait(scouts ? 3 : 6); if (!waited.Ok) return waited;
        // The outcome stream is keyed by site Id and campaign seed rather than the shared random
        // state.
        var rng = new RandomStream("site|" + s.Id, State.Random.Seed); string told = ExploreOutcome(s, scouts, rng);
        // The stored Outcome is what SitePrompt shows on later visits.
        s.Explored = true; s.ExploredMinute = State.Clock.Minute; s.Outcome = told;
        State.AddLog(LogCategory.Travel, s.Name + ": " + told, s.RegionSettlementId); State.Touch();
        return CommandResult.Success(told);
    }
    internal string ExploreOutcome(DiscoverySite s, bool scouts, RandomStream rng) {
        var party = State.PlayerParty; int scout = BestScout();
        double ambush = scouts ? 0.06 : 0.18; // scouts go in first and bring backup
        // Experience is granted before any roll, so an ambush still pays it.
        C.GrantSkillExperience(State.PlayerHero, "scouting", scouts ? 40 : 25, true);
        if (rng.Chance(ambush)) { // something nasty in there
            string[] them = { "Tomb robbers", "Wreckers", "Cave trolls (bandits in big hats)", "Squatters", "Grave wardens" };
            var foe = C.SpawnQuestBand(s.Position, them[rng.Range(0, them.Length)] + " of " + s.Name, rng.Range(7, 12), null, rng);
            // If no band spawns, the code falls through to the reward rolls; a spawned band is
            // moved near the party and set to act this minute.
            if (foe != null) { foe.Position = C.QuestSpotNear(party.Position, 0.6, 1.2, rng); foe.NextThinkMinute = State.Clock.Minute;
                C.Raise(CampaignEventKind.Warning, foe.Name + " burst out of " + s.Name + "!", true, foe.Id);
                return "An ambush! " + foe.Name + " were waiting."; } }
        // Scouting shifts the roll down, for example skill 100 takes 0.1 off. The cut-offs below
        // are tested in turn: under 0.08 a sword, at martial sites under 0.2 recruits, under 0.45
        // coins, under 0.65 goods, under 0.9 knowledge, else nothing.
        double roll = rng.NextDouble() - scout / 1000.0; // better scouts pick better odds
        var region = State.Settlements.Get(s.RegionSettlementId);
        bool martialSite = s.Kind == SiteKind.Battlefield || s.Kind == SiteKind.Camp || s.Kind == SiteKind.Barrow || s.Kind == SiteKind.Tower;
        if (roll < 0.08) { // a named sword, worth remembering
            string[] swords = { "the Rusty Wonder", "Old Faithful", "the Ancestor's Edge", "the Stonebiter", "the Lucky Blade" };
            string what = C.GiveRelicWeapon(swords[rng.Range(0, swords.Length)], rng); State.PlayerClan.Renown += 3;
            return "Wrapped in oilcloth in the deepest corner: " + what + ". It is in your bag."; }
        if (martialSite && roll < 0.2) { // a fighter who stayed on
            // With no region the culture id is empty; the soldier lookup with true is tried first,
            // then with false.
            var who = C.CultureSoldier(region?.CultureId ?? "", 5, true) ?? C.CultureSoldier(region?.CultureId ?? "", 5, false);
            int got = who == null ? 0 : C.JoinPlayer(who.Id, rng.Range(2, 4));
            // If nobody joins, the same roll is still under 0.45, so the party finds coins
            // instead.
            if (got > 0) return got + " " + who.Name + (got == 1 ? "" : "s") + " living rough among the ruins ask to join you. They do.";
        }
        if (roll < 0.45) { // a buried purse
            // For example 150 + a draw of 200 + scout 60 gives 410 before Round10.
            long coins = Campaign.Round10(150 + rng.Range(0, 350) + scout);
            State.Transact(State.PlayerClan, coins, LedgerAccount.Discovery, "Found at " + s.Name, false);
            return "A buried pot of old coins: " + coins + " denars."; }
        if (roll < 0.65) { // a forgotten cache of trade goods
            string[] goods = { "good.silver", "good.ore", "good.velvet", "good.jewelry", "good.wine" };
            var good = TradeGoods.Get(goods[rng.Range(0, goods.Length)]) ?? TradeGoods.Get("good.silver");
            // Amount is cut to what free cargo weight allows, with good weight floored at 0.1 to
            // avoid dividing by zero; 20 free weight at 5 per unit leaves room for 4.
            int amount = rng.Range(2, 6); int room = (int)Math.Floor((C.CargoCapacity(party) - C.CargoWeight(party)) / Math.Max(0.1, good.Weight)); amount = Math.Min(amount, room);
            if (amount <= 0) return "A cache of " + good.Name.ToLowerInvariant() + ", but you have no room to carry any.";
            party.Cargo[good.Id] = C.CargoCount(party, good.Id) + amount;
            return "A forgotten cache: " + amount + " " + good.Name.ToLowerInvariant() + ". It is in your cargo."; }
        if (roll < 0.9) { // something worth knowing
            // Battlefields teach tactics, towers and ruins engineering, shrines medicine, and
            // every other kind scouting.
            string topic = s.Kind == SiteKind.Battlefield ? "tactics" : (s.Kind == SiteKind.Tower || s.Kind == SiteKind.Ruins) ? "engineering" : s.Kind == SiteKind.Shrine ? "medicine" : "scouting";
            C.GrantSkillExperience(State.PlayerHero, topic, 100, true); State.PlayerClan.Renown += 2;
            string[] s1 = { "Old carvings tell of a great battle; you learn much from them.", "Scratched notes on the walls, by someone who knew their trade.", "A faded mural of a siege, in loving detail.", "A hermit's journal, mostly about soup, partly about war." };
            return s1[rng.Range(0, s1.Length)] + " (" + Campaign.Cap(topic) + " experience, renown +2)"; }
        return "Dust, cobwebs and an angry badger. Nothing else.";
    }
}
}
