/*
 * Builds the starting-place page of character creation. It resolves the chosen scenario's world,
 * either authored content or a world generated from the seed on a thread-pool worker, and paints
 * it into a cached texture. It then marks and lists the world's places under the realm that holds
 * each, and draws the seed, battle budget, difficulty and rule controls beside a summary of the
 * chosen start. The panel keeps no state of its own: the properties below read host fields, and
 * every write goes through Ui, so the host owns the selection, the caches and the generation
 * flags. DrawCreationStartPage calls CreationWorld first, then the map, the place list and the
 * summary, and clicks from the map or the list land in ChooseCreationPlace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Character creation's starting-place page: the scenario picker, the generated world
    // behind it, the place list, the world seed, the battle-population budget, the
    // difficulty and rules, and the starting place itself.
    internal sealed class CreationStartPanel
    {
        /// <summary>
        /// The host that owns every value this panel reads or changes; the panel is only a view
        /// over it.
        /// </summary>
        readonly CampaignUi Ui;

        internal CreationStartPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// The read-only properties below mirror host fields of the same name; they have no
        /// setters, so every assignment in this class is written as Ui.field = value.
        /// </summary>
        int _creationAge { get { return Ui._creationAge; } }

        Texture2D _creationMapTexture { get { return Ui._creationMapTexture; } }

        WorldDef _creationMapWorld { get { return Ui._creationMapWorld; } }

        Dictionary<string, string> _creationOwners { get { return Ui._creationOwners; } }

        string _creationOwnersScenario { get { return Ui._creationOwnersScenario; } }

        string _creationPlace { get { return Ui._creationPlace; } }

        int _creationScenario { get { return Ui._creationScenario; } }

        WorldDef _creationWorld { get { return Ui._creationWorld; } }

        string _creationWorldError { get { return Ui._creationWorldError; } }

        string _creationWorldKey { get { return Ui._creationWorldKey; } }

        /// <summary>
        /// Shared between the UI thread and the worker queued in CreationWorld; the result, its
        /// key, the error text and the running flag are touched only while holding it.
        /// </summary>
        object _creationWorldLock { get { return Ui._creationWorldLock; } }

        WorldDef _creationWorldResult { get { return Ui._creationWorldResult; } }

        string _creationWorldResultKey { get { return Ui._creationWorldResultKey; } }

        /// <summary>
        /// True while a generation job is queued or running, which keeps the number of queued jobs
        /// to one.
        /// </summary>
        bool _creationWorldRunning { get { return Ui._creationWorldRunning; } }

        GUIStyle _field { get { return Ui._field; } }

        GUIStyle _heading { get { return Ui._heading; } }

        GUIStyle _label { get { return Ui._label; } }

        GUIStyle _mapLabel { get { return Ui._mapLabel; } }

        GUIStyle _mapTag { get { return Ui._mapTag; } }

        bool _newBirths { get { return Ui._newBirths; } }

        int _newBudget { get { return Ui._newBudget; } }

        bool _newDeveloperTools { get { return Ui._newDeveloperTools; } }

        bool _newIronman { get { return Ui._newIronman; } }

        bool _newLordsMarry { get { return Ui._newLordsMarry; } }

        bool _newOldAgeDeaths { get { return Ui._newOldAgeDeaths; } }

        bool _newPeopleAge { get { return Ui._newPeopleAge; } }

        bool _newRandomEvents { get { return Ui._newRandomEvents; } }

        bool _newRebellions { get { return Ui._newRebellions; } }

        string _newSeed { get { return Ui._newSeed; } }

        BannerlordPlugin _p { get { return Ui._p; } }

        UiSkin _skin { get { return Ui._skin; } }

        GUIStyle _small { get { return Ui._small; } }

        // The seed for a new world, read from the seed field.
        internal ulong CreationSeed()
        {
            ulong seed;

            // Digits parse directly, so "42" gives seed 42; any phrase that ulong.TryParse rejects
            // is hashed instead, and so is a negative number, which doesn't fit a ulong. A null
            // field hashes the literal "seed", so a seed always results.
            return ulong.TryParse(_newSeed, out seed) ? seed : StableHash.Fnv1a64(_newSeed ?? "seed");
        }

        // The world behind the starting-place page: the scenario's authored world, or this
        // seed's generated one. Generation is slow, so it runs on a thread and keeps a
        // finished world while the seed and the site choices are unchanged.
        internal WorldDef CreationWorld(ScenarioDef scenario, out bool loading)
        {
            ulong seed;
            List<RealmSpec> realms;
            string key;

            loading = false;
            // Only this world id is generated. Any other id is looked up in content, and a missing
            // id returns null with loading still false.
            if (scenario.World != "world.continent")
            {
                return Ui._p.Content.Worlds.ContainsKey(scenario.World) ? Ui._p.Content.World(scenario.World) : null;
            }

            seed = CreationSeed();
            realms = Ui.CreationRealmPlan()?.Realms;
            // The cache key joins the world id, the seed and the planned realm cultures in order,
            // for example "world.continent|42|" when there is no realm plan. Changing the seed or
            // the realm plan changes the key and forces a new world.
            key = scenario.World + "|" + seed + "|" + (realms == null ? "" : string.Join(",", realms.Select(r => r.Culture).ToArray()));
            // Fast path without the lock: the world already adopted for this exact key.
            if (_creationWorldKey == key && _creationWorld != null) return _creationWorld;
            lock (_creationWorldLock)
            {
                // The worker finished for the current key, so its world is adopted into the
                // display fields. A result stored under an older key fails this check and is left
                // alone.
                if (_creationWorldResult != null && _creationWorldResultKey == key)
                {
                    Ui._creationWorld = _creationWorldResult;
                    Ui._creationWorldKey = key;
                    return _creationWorld;
                }
                // While a job for an older key is still running, none is queued; once it ends, the
                // key mismatch above queues a new job on a later call.
                if (!_creationWorldRunning)
                {
                    Ui._creationWorldRunning = true;
                    // The closure captures seed, realms and key as they were at queue time, so the
                    // stored result is labelled with the key it was actually built for.
                    ThreadPool.QueueUserWorkItem(delegate(object _)
                    {
                        WorldDef generated = null;
                        string failure = "";

                        // A throw leaves generated null and keeps the message, which
                        // DrawCreationMap shows in place of the map.
                        try { generated = realms == null ? ProceduralWorld.Generate(seed) : ProceduralWorld.Generate(seed, realms); }
                        catch (Exception error) { failure = error.Message; }
                        lock (_creationWorldLock)
                        {
                            Ui._creationWorldResult = generated;
                            Ui._creationWorldResultKey = key;
                            Ui._creationWorldError = failure;
                            Ui._creationWorldRunning = false;
                        }
                    });
                }
            }
            // Until the new world is ready, the previously adopted world stays on screen if its Id
            // matches the scenario's world id; otherwise the map shows nothing.
            loading = true;
            return _creationWorld != null && _creationWorld.Id == scenario.World ? _creationWorld : null;
        }

        /// <summary>
        /// Base colour per terrain; every type without a case, Plains among them, falls to the
        /// default green.
        /// </summary>
        internal static Color32 TerrainColour(TerrainType type)
        {
            switch (type)
            {
                case TerrainType.Forest: return new Color32(52, 92, 50, 255);
                case TerrainType.Hills: return new Color32(118, 124, 76, 255);
                case TerrainType.Mountains: return new Color32(112, 104, 96, 255);
                case TerrainType.Water: return new Color32(38, 66, 92, 255);
                case TerrainType.Swamp: return new Color32(58, 98, 128, 255);
                case TerrainType.Snow: return new Color32(84, 120, 136, 255);
                case TerrainType.Desert: return new Color32(156, 136, 96, 255);
                case TerrainType.Beach: return new Color32(140, 118, 84, 255);
                default: return new Color32(98, 132, 72, 255);
            }
        }

        // The world grid painted as one pixel per cell, cached per world.
        internal Texture2D CreationMapTexture(WorldDef world)
        {
            Dictionary<char, TerrainType> terrains;
            Color32[] pixels;

            // The cache holds one texture, for the last world passed in. A different world
            // destroys the old texture first, since a Unity texture's native memory is freed only
            // by Destroy.
            if (_creationMapWorld == world && _creationMapTexture != null) return _creationMapTexture;
            if (_creationMapTexture != null) UnityEngine.Object.Destroy(_creationMapTexture);
            Ui._creationMapTexture = null;
            Ui._creationMapWorld = world;
            if (world == null || world.Rows == null || world.Rows.Count == 0 || world.Rows[0].Length == 0) return null;

            // Width comes from the first row. A shorter row's missing cells are painted as Plains,
            // and characters past that width are ignored.
            int width = world.Rows[0].Length;
            int height = world.Rows.Count;
            terrains = new Dictionary<char, TerrainType>();
            // Terrain is keyed by the first character of its symbol; when two definitions share
            // that character, the later one wins.
            foreach (TerrainDef terrain in world.Terrain == null ? new List<TerrainDef>() : world.Terrain)
                if (!string.IsNullOrEmpty(terrain.Symbol)) terrains[terrain.Symbol[0]] = terrain.Type;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                string row = world.Rows[y];

                for (int x = 0; x < width; x++)
                {
                    TerrainType type = x < row.Length && terrains.TryGetValue(row[x], out TerrainType value) ? value : TerrainType.Plains;
                    Color32 colour = TerrainColour(type);
                    // A position hash gives per-cell speckle. The top bits are shifted down and
                    // masked to 0..7, then 3 is subtracted, giving -3..4 and a channel shift of
                    // -9..+12. For example, x=0, y=0 hashes to 0, so the variation is -3 and each
                    // channel drops by 9. Water gets no speckle.
                    int variation = type == TerrainType.Water ? 0 : (int)((((uint)(x * 73856093u ^ y * 19349663u)) >> 27) & 7u) - 3;

                    // Rows are flipped because a texture's first pixel row is its bottom, while
                    // world row 0 should appear at the top of the map.
                    pixels[(height - 1 - y) * width + x] = new Color32(
                        (byte)Mathf.Clamp(colour.r + variation * 3, 0, 255),
                        (byte)Mathf.Clamp(colour.g + variation * 3, 0, 255),
                        (byte)Mathf.Clamp(colour.b + variation * 3, 0, 255), 255);
                }
            }
            // HideAndDontSave keeps the texture out of saving and scene unloading, so the Destroy
            // call above is the only thing that frees it. Point filtering keeps each cell a hard
            // square when the texture is stretched.
            Ui._creationMapTexture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Bannerlord creator map", hideFlags = HideFlags.HideAndDontSave };
            _creationMapTexture.filterMode = FilterMode.Point;
            _creationMapTexture.wrapMode = TextureWrapMode.Clamp;
            _creationMapTexture.SetPixels32(pixels);
            _creationMapTexture.Apply(false);
            return _creationMapTexture;
        }

        // Who rules a place: the realms that start settled it, and bound places follow their
        // home; empty when nobody holds it.
        internal string CreationOwner(ScenarioDef scenario, LocationDef place, WorldDef world)
        {
            string owner;

            // The owner table is rebuilt only when the scenario id changes; repeated calls for the
            // same scenario reuse it.
            if (_creationOwnersScenario != scenario.Id)
            {
                Ui._creationOwnersScenario = scenario.Id;
                _creationOwners.Clear();
                // Bandit clans are skipped. Each settlement a clan starts with maps to its
                // kingdom's name, or to the clan's own name when no kingdom id matches. A
                // settlement listed by two clans keeps the later clan's owner.
                foreach (ClanStartDef clan in scenario.Clans.Where(c => !c.IsBandit))
                {
                    KingdomStartDef kingdom = scenario.Kingdoms.FirstOrDefault(k => k.Id == clan.Kingdom);

                    foreach (string settlement in clan.Settlements) _creationOwners[settlement] = kingdom?.Name ?? clan.Name;
                }
            }
            // Lookup order: the place itself, then the place it is bound to (one level only),
            // otherwise "". A village bound to a castle held by some kingdom therefore reports
            // that kingdom.
            return _creationOwners.TryGetValue(place.Id, out owner) ? owner : !string.IsNullOrEmpty(place.BoundTo) && _creationOwners.TryGetValue(place.BoundTo, out owner) ? owner : "";
        }

        /// <summary>
        /// Castles and towns have their own icons; villages, hideouts and any other type share the
        /// village icon.
        /// </summary>
        internal static UiIcon PlaceIcon(SettlementType type)
        {
            switch (type)
            {
                case SettlementType.Castle: return UiIcon.Castle;
                case SettlementType.Town: return UiIcon.Town;
                default: return UiIcon.Village;
            }
        }

        internal static string PlaceKind(SettlementType type)
        {
            switch (type)
            {
                case SettlementType.Castle: return "Castle";
                case SettlementType.Town: return "Town";
                default: return "Village";
            }
        }

        // Where in the world the new campaign begins: the generated world behind the choices,
        // its places listed under the realm that holds each, and the chosen place's summary.
        internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios, ScenarioDef scenario, PlayerStartDef start)
        {
            bool loading;
            WorldDef world = CreationWorld(scenario, out loading);
            List<LocationDef> places = world == null ? new List<LocationDef>() : world.Locations.ToList();
            string chosenId;
            LocationDef chosen;

            // A chosen place that isn't in the loaded world, for example after the seed changed,
            // is dropped. This is skipped while loading, so the choice survives until the new
            // world arrives.
            if (_creationPlace.Length > 0 && world != null && !loading && places.All(l => l.Id != _creationPlace)) Ui._creationPlace = "";
            // With no explicit choice, the scenario start's own location is shown as chosen.
            chosenId = _creationPlace.Length > 0 ? _creationPlace : start.StartLocation;
            chosen = places.FirstOrDefault(l => l.Id == chosenId);
            // The map keeps the grid's aspect ratio inside a 765 by 380 box. A 100 by 50 grid
            // gives a ratio of 0.5, a height of min(380, 382.5) = 380 and a width of min(765, 760)
            // = 760. A 200 by 50 grid gives a height of 191.25 and a width of 765.
            float fitWidth = 765f, fitHeight = 380f;
            if (world != null && world.Rows != null && world.Rows.Count > 0 && world.Rows[0].Length > 0)
            {
                float ratio = world.Rows.Count * 1f / world.Rows[0].Length;

                fitHeight = Math.Min(380f, fitWidth * ratio);
                fitWidth = Math.Min(765f, fitHeight / ratio);
            }
            Rect map = new Rect(left.x, left.y, fitWidth, fitHeight);
            DrawCreationMap(map, scenario, world, places, chosen, loading);
            // The place list takes the width left to the right of the map, after a 16-pixel gap.
            Rect parts = new Rect(map.xMax + 16f, left.y, left.xMax - map.xMax - 16f, fitHeight);
            DrawCreationPlaceList(parts, scenarios, scenario, world, places, chosen);

            // The controls start at least 380 pixels down, so they stay in place when a wide world
            // makes the map shorter.
            float y = left.y + Math.Max(fitHeight, 380f) + 14f;
            Ui.SectionLabel(new Rect(left.x, y, 300f, 20f), "World seed");
            Ui.SectionLabel(new Rect(left.x + 320f, y, 320f, 20f), "Battle population");
            Ui.SectionLabel(new Rect(left.x + 650f, y, left.width - 650f, 20f), "Difficulty · change it any time");
            // Seed text is capped at 32 characters, and any text is accepted because CreationSeed
            // hashes non-numbers.
            Ui._newSeed = GUI.TextField(new Rect(left.x, y + 30f, 300f, 40f), _newSeed ?? "", 32, _field);
            Ui.Hint(new Rect(left.x, y + 30f, 300f, 40f), "Any number or phrase. Same choices and seed, same world. The map shows it.");
            // Only these three budgets are offered; a stored budget outside them leaves no button
            // highlighted.
            int[] budgets = { 100, 120, 150 };

            for (int i = 0; i < budgets.Length; i++)
            {
                if (Ui.Button(new Rect(left.x + 320f + i * 104f, y + 30f, 96f, 40f), budgets[i].ToString(), true, budgets[i] == _newBudget)) Ui._newBudget = budgets[i];
            }
            Ui.Hint(new Rect(left.x + 320f, y + 30f, 312f, 40f), "Most troops on the field at once, both sides together. The rest come as reinforcements.");
            // Sized for four buttons with three 8-pixel gaps in the width right of column 650.
            float difficultyWidth = (left.width - 650f - 24f) / 4f;

            for (int i = 0; i < Difficulty.Presets.Length; i++)
            {
                Rect rect = new Rect(left.x + 650f + i * (difficultyWidth + 8f), y + 30f, difficultyWidth, 40f);
                if (Ui.Button(rect, Difficulty.Presets[i], true, Difficulty.Presets[i] == Ui._newDifficulty)) Ui._newDifficulty = Difficulty.Presets[i];
                Ui.Hint(rect, Difficulty.Describe(Difficulty.Presets[i]) + "\nEach setting can be changed later from the Escape menu.");
            }
            y += 84f;
            Ui.SectionLabel(new Rect(left.x, y, left.width, 20f), "Family rules · fixed once the campaign begins");
            (string, bool, string)[] rules = {
                ("People grow older", _newPeopleAge, "Everyone ages and children grow up. Off: ages stand still."),
                ("Deaths of old age", _newOldAgeDeaths, "From about 50, people may die of old age (you too: then you choose an heir)."),
                ("Children are born", _newBirths, "Married couples have children."),
                ("Lords and ladies marry", _newLordsMarry, "Other clans' lords and ladies marry among themselves. Your own courting works either way.")
            };
            // Sizes the n rule buttons so that they and n-1 gaps of 12 pixels fill the row
            // exactly.
            float ruleWidth = (left.width - 12f * (rules.Length - 1)) / rules.Length;

            for (int i = 0; i < rules.Length; i++)
            {
                (string label, bool value, string purpose) = rules[i];

                // The tuple holds a copy of each flag, so the index picks which host field to flip
                // when a button is clicked.
                if (Ui.IconButton(new Rect(left.x + i * (ruleWidth + 12f), y + 28f, ruleWidth, 38f), value ? UiIcon.Take : UiIcon.Block, label, purpose + (value ? " (On)" : " (Off)") + "\nFixed once you start.", true, value))
                {
                    if (i == 0) Ui._newPeopleAge = !value;
                    else if (i == 1) Ui._newOldAgeDeaths = !value;
                    else if (i == 2) Ui._newBirths = !value;
                    else Ui._newLordsMarry = !value;
                }
            }
            y += 76f;
            Ui.SectionLabel(new Rect(left.x, y, left.width, 20f), "Campaign rules · fixed once the campaign begins");
            // Five equal slots with four 12-pixel gaps, hence the 48 subtracted.
            float campaignRuleWidth = (left.width - 48f) / 5f;
            // The local function reads y when it is called, after the 76-pixel advance, so every
            // rule button sits on this row.
            Rect CampaignRule(int index) { return new Rect(left.x + index * (campaignRuleWidth + 12f), y + 28f, campaignRuleWidth, 38f); }

            if (Ui.IconButton(CampaignRule(0), _newRebellions ? UiIcon.Take : UiIcon.Block, "Rebellions", "Towns and castles kept disloyal for a week may rise and form a rebel clan (yours included)." + (_newRebellions ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newRebellions)) Ui._newRebellions = !_newRebellions;
            if (Ui.IconButton(CampaignRule(1), _newRandomEvents ? UiIcon.Take : UiIcon.Block, "Random events", "About once a fortnight something happens on the road, in camp, in a settlement or after a battle, and you choose what to do." + (_newRandomEvents ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newRandomEvents)) Ui._newRandomEvents = !_newRandomEvents;
            if (Ui.IconButton(CampaignRule(2), Ui._newAiGarrisons ? UiIcon.Take : UiIcon.Block, "Lords' garrisons", "Other lords' towns and castles drill their garrisons, promote them and take in their prisoners, as yours can. Their garrisons grow stronger and harder to take." + (Ui._newAiGarrisons ? " (On)" : " (Off)") + "\nFixed once you start.", true, Ui._newAiGarrisons)) Ui._newAiGarrisons = !Ui._newAiGarrisons;
            if (Ui.IconButton(CampaignRule(3), _newIronman ? UiIcon.Take : UiIcon.Block, "Ironman", "One save for the whole campaign, written automatically (each day, when an encounter begins, before and after battles, on leaving). No manual saves and no going back to an earlier one; a battle cut short by quitting or a crash must still be settled when you return." + (_newIronman ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newIronman)) Ui._newIronman = !_newIronman;
            if (Ui.IconButton(CampaignRule(4), _newDeveloperTools ? UiIcon.Take : UiIcon.Block, "Developer tools", "Allow the developer tools (F8, the journal's and smithy's developer buttons, the AI inspector) in this campaign: add money, skills or troops, skip time, start events and so on." + (_newDeveloperTools ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newDeveloperTools)) Ui._newDeveloperTools = !_newDeveloperTools;
            // The summary goes in the side rect and reuses the world and chosen place resolved
            // above.
            DrawCreationStartSummary(side, scenario, start, world, chosen);
        }

        // The world's terrain and regions, its places by the kind's icon, ringed by the
        // culture's colour; hovering one names it.
        internal void DrawCreationMap(Rect map, ScenarioDef scenario, WorldDef world, List<LocationDef> places, LocationDef chosen, bool loading)
        {
            Ui.ViewBackdrop(map);
            Texture2D mapTexture = world == null ? null : CreationMapTexture(world);
            if (mapTexture != null) GUI.DrawTexture(map, mapTexture, ScaleMode.StretchToFill, false);
            // Without a world the map shows only a message: the last generation error if there was
            // one, otherwise the generating notice.
            if (world == null)
            {
                GUI.Label(new Rect(map.x + 20f, map.center.y - 20f, map.width - 40f, 40f),
                    _creationWorldError.Length > 0 ? "The world could not be generated: " + _creationWorldError : "Generating this seed's world…", _mapLabel);
                return;
            }
            // World size is cells times CellSize, and place scales location coordinates into the
            // map rect. With CellSize 10 and 100 columns, a place at X 250 sits a quarter of the
            // way across.
            float worldWidth = world.Rows[0].Length * (float)world.CellSize;
            float worldHeight = world.Rows.Count * (float)world.CellSize;
            Func<LocationDef, Vector2> place = l => new Vector2(map.x + (float)(l.X / worldWidth) * map.width, map.y + (float)(l.Y / worldHeight) * map.height);
            Color tint = GUI.color;

            // Region names are drawn at 70% of the current alpha, and the tint is restored right
            // after.
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * 0.7f);
            foreach (WorldRegionDef region in world.Regions ?? new List<WorldRegionDef>())
            {
                Vector2 centre = new Vector2(map.x + (float)(region.X / worldWidth) * map.width, map.y + (float)(region.Y / worldHeight) * map.height);

                GUI.Label(new Rect(centre.x - 70f, centre.y - 34f, 140f, 16f), region.Name ?? "", _mapLabel);
            }
            GUI.color = tint;
            Event current = Event.current;
            LocationDef hovered = null;
            // The hover radius is 12 pixels, compared squared. The place nearest the mouse within
            // it wins, and only while the mouse is inside the map.
            float nearest = 12f * 12f;

            foreach (LocationDef candidate in places)
            {
                float distance = (place(candidate) - current.mousePosition).sqrMagnitude;

                if (map.Contains(current.mousePosition) && distance < nearest) { nearest = distance; hovered = candidate; }
            }
            foreach (LocationDef location in places)
            {
                Vector2 at = place(location);
                CultureDef culture = Ui._p.Content.Cultures.Get(location.Culture);
                Color mark = culture == null ? CampaignUi.Daylight : Ui.CachedHex(culture.Color);

                // Hideouts are small dark squares filled with the culture colour; other places get
                // a ringed icon, with towns drawn larger than the rest.
                if (location.Type == SettlementType.Hideout)
                {
                    Ui.Fill(new Rect(at.x - 3f, at.y - 3f, 6f, 6f), CampaignUi.Night);
                    Ui.Fill(new Rect(at.x - 2f, at.y - 2f, 4f, 4f), mark);
                }
                else
                {
                    float size = location.Type == SettlementType.Town ? 18f : 15f;

                    Ui._skin.Token(new Rect(at.x - size / 2f - 3f, at.y - size / 2f - 3f, size + 6f, size + 6f), mark);
                    Ui.Icon(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), PlaceIcon(location.Type), new Nullable<Color>(mark));
                }
            }
            // The chosen place gets a gold ring and a name tag under it.
            if (chosen != null)
            {
                Vector2 at = place(chosen);

                _skin.Ring(new Rect(at.x - 15f, at.y - 15f, 30f, 30f), UiSkin.GoldLeaf);
                GUI.Label(new Rect(at.x - 70f, at.y + 14f, 140f, 24f), chosen.Name, _mapTag);
            }
            // The hover ring and hint are left off the chosen place, which is already marked.
            if (hovered != null && hovered != chosen)
            {
                Vector2 at = place(hovered);
                string owner = CreationOwner(scenario, hovered, world);

                _skin.Ring(new Rect(at.x - 13f, at.y - 13f, 26f, 26f), CampaignUi.Daylight);
                Ui.Hint(new Rect(at.x - 12f, at.y - 12f, 24f, 24f), hovered.Name + "\n" + PlaceKind(hovered.Type) + (owner.Length > 0 ? " · " + owner : "") + "\nSelect to set out from here.");
            }
            if (loading) GUI.Label(new Rect(map.x + 10f, map.yMax - 28f, map.width - 20f, 22f), "Generating this seed's world…", _mapLabel);
            // A left click on a hovered place chooses it. Use consumes the event so later controls
            // in this frame ignore that click.
            if (current.type == EventType.MouseDown && current.button == 0 && hovered != null)
            {
                ChooseCreationPlace(hovered.Id);
                current.Use();
            }
        }

        // Set out from a place; choosing the start's own place clears the choice back to
        // the default start.
        internal void ChooseCreationPlace(string id)
        {
            // The scenario is fetched again by the stored index, so this works the same from the
            // map and from the list.
            ScenarioDef scenario = Ui.CreationScenarios().ElementAtOrDefault(_creationScenario);
            PlayerStartDef start = scenario == null ? null : Ui.CreationStart(scenario);

            // Choosing the start's own location stores "", which keeps the choice following the
            // default start; a null id also becomes "".
            Ui._creationPlace = start != null && start.StartLocation == id ? "" : id ?? "";
        }

        // The scenario switch above the places of the chosen world, grouped by the realm
        // holding each, the chosen one highlighted.
        internal void DrawCreationPlaceList(Rect r, List<ScenarioDef> scenarios, ScenarioDef scenario, WorldDef world, List<LocationDef> places, LocationDef chosen)
        {
            float y = r.y;

            // The arrows wrap around. With 3 scenarios, "previous" from index 0 gives (0 + 3 - 1)
            // % 3 = 2. Switching scenarios clears the chosen place.
            if (scenarios.Count > 1)
            {
                if (Ui.IconButton(new Rect(r.x, y, 32f, 28f), UiIcon.Back, "", "Previous scenario", true)) { Ui._creationScenario = (_creationScenario + scenarios.Count - 1) % scenarios.Count; Ui._creationPlace = ""; }
                GUI.Label(new Rect(r.x + 38f, y + 3f, r.width - 76f, 24f), scenario.Name, _small);
                Ui.Hint(new Rect(r.x + 38f, y, r.width - 76f, 28f), scenario.Name + "\n" + scenario.Description);
                if (Ui.IconButton(new Rect(r.xMax - 32f, y, 32f, 28f), UiIcon.Play, "", "Next scenario", true)) { Ui._creationScenario = (_creationScenario + 1) % scenarios.Count; Ui._creationPlace = ""; }
                y += 38f;
            }
            Ui.SectionLabel(new Rect(r.x, y, r.width, 18f), "Places by realm");
            y += 24f;
            // Places are grouped by owner. The unclaimed group (empty key) sorts last, and the
            // others sort by name in ordinal order.
            List<IGrouping<string, LocationDef>> groups = places.GroupBy(place => CreationOwner(scenario, place, world)).OrderBy(group => group.Key.Length == 0 ? 1 : 0).ThenBy(group => group.Key, StringComparer.Ordinal).ToList();
            // Row count is one header per group plus one row per place.
            int rows = groups.Sum(group => 1 + group.Count());
            Rect listRect = new Rect(r.x, y, r.width, r.yMax - y);
            // 18 pixels are kept clear for the vertical scrollbar.
            float contentWidth = listRect.width - 18f;

            // Content height is 26 pixels per row plus 6 per group, but never less than the view.
            // Two groups of 3 and 4 places give 9 rows, so 234 + 12 = 246 pixels.
            Ui._creationPlaceScroll = GUI.BeginScrollView(listRect, Ui._creationPlaceScroll, new Rect(0f, 0f, contentWidth, Math.Max(listRect.height, rows * 26f + groups.Count * 6)));
            float rowY = 0f;
            foreach (IGrouping<string, LocationDef> group in groups)
            {
                Ui.SectionLabel(new Rect(0f, rowY + 4f, contentWidth, 18f), group.Key.Length == 0 ? "Unclaimed" : group.Key);
                rowY += 26f;
                // Within a group, towns come first, then castles, then every other type, each run
                // sorted by name.
                foreach (LocationDef candidate in group.OrderBy(p => p.Type == SettlementType.Town ? 0 : p.Type == SettlementType.Castle ? 1 : 2).ThenBy(p => p.Name, StringComparer.Ordinal))
                {
                    Rect row = new Rect(0f, rowY, contentWidth, 24f);
                    bool picked = chosen != null && chosen.Id == candidate.Id;

                    if (picked) Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.18f));
                    // An invisible button covers the row; clicking the row already picked does
                    // nothing.
                    if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !picked) ChooseCreationPlace(candidate.Id);
                    Ui.Icon(new Rect(4f, rowY + 3f, 18f, 18f), PlaceIcon(candidate.Type), new Nullable<Color>(picked ? Ui.Brass : Ui.Muted));
                    GUI.Label(new Rect(28f, rowY + 2f, contentWidth - 32f, 22f), candidate.Name, picked ? _label : _small);
                    Ui.Hint(row, candidate.Name + "\n" + PlaceKind(candidate.Type) + (group.Key.Length > 0 ? " · " + group.Key : ""));
                    rowY += 26f;
                }
                rowY += 6f;
            }
            GUI.EndScrollView();
        }

        // The chosen place beside the map: its kind, culture and owner, a way back to the
        // default start, and the warband the start brings.
        internal void DrawCreationStartSummary(Rect r, ScenarioDef scenario, PlayerStartDef start, WorldDef world, LocationDef chosen)
        {
            Ui.Surface(r, false);
            float x = r.x + 18f, w = r.width - 36f, y = r.y + 14f;

            Ui.SectionLabel(new Rect(x, y, w, 18f), "Starting place");
            y += 26f;
            Ui.Icon(new Rect(x, y + 4f, 32f, 32f), chosen == null ? UiIcon.Map : PlaceIcon(chosen.Type), new Nullable<Color>(Ui.Brass));
            GUI.Label(new Rect(x + 44f, y, w - 44f, 30f), chosen?.Name ?? "Choose a place", _heading);
            string owner = chosen == null || world == null ? "" : CreationOwner(scenario, chosen, world);
            CultureDef culture = chosen == null ? null : Ui._p.Content.Cultures.Get(chosen.Culture);
            GUI.Label(new Rect(x + 44f, y + 30f, w - 44f, 22f), chosen == null ? "" : PlaceKind(chosen.Type) + (culture != null ? " · " + culture.Name : "") + (owner.Length > 0 ? " · " + owner : ""), _small);
            y += 60f;
            GUI.Label(new Rect(x, y, w, 40f), "Pick any town, castle or village on the map. You start there as your own clan, sworn to nobody.", _small);
            y += 46f;
            {
                // True when a place other than the start's default is chosen, and passed into the
                // button below.
                bool defaultPlace = _creationPlace.Length > 0;
                // The start's own location is looked up in the whole world, so the button can name
                // it even when another place is chosen.
                LocationDef own = world == null ? null : world.Locations.FirstOrDefault(l => l.Id == start.StartLocation);

                if (Ui.IconButton(new Rect(x, y, w, 34f), UiIcon.Village, own == null ? "Default start" : "Back to " + own.Name, "Set out from your start's own village" + (own == null ? "." : ", " + own.Name + "."), defaultPlace, false))
                {
                    Ui._creationPlace = "";
                }
            }
            y += 48f;
            Ui.Divider(x, y, w);
            y += 12f;
            Ui.SectionLabel(new Rect(x, y, w, 18f), "Your warband");
            y += 26f;
            StartingAgeDef age = CharacterCreation.StartingAge(_creationAge);
            // Starting gold is the start's gold plus what the chosen age brings; for example, 1000
            // plus 200 shows 1,200.
            long startGold = start.Gold + (age == null ? 0L : age.Gold);
            float halfWidth = (w - 10f) / 2f;

            Ui.IconStatCard(new Rect(x, y, halfWidth, 76f), UiIcon.Gold, startGold.ToString("N0"), "Denars", "Your start's " + start.Gold.ToString("N0") + " denars" + (age != null && age.Gold > 0 ? " plus " + age.Gold.ToString("N0") + " saved by age " + age.Age + "." : "."));
            Ui.IconStatCard(new Rect(x + halfWidth + 10f, y, halfWidth, 76f), UiIcon.Food, start.Food.ToString("0.#"), "Food");
            y += 86f;
            // The troop total sums every roster entry, while the list below shows only the first
            // three entries.
            Ui.IconStatCard(new Rect(x, y, halfWidth, 76f), UiIcon.Party, start.Troops.Sum(troop => troop.Count).ToString(), "Troops", "Your character fights alongside these troops.");
            Ui.IconStatCard(new Rect(x + halfWidth + 10f, y, halfWidth, 76f), UiIcon.Crown, start.Renown.ToString("0"), "Renown");
            y += 88f;
            foreach (RosterEntryDef troop in start.Troops.Take(3))
            {
                UnitDef unit = Ui._p.Content.Units.Get(troop.Unit);

                Ui.IconValue(new Rect(x, y, w, 24f), CampaignUi.CreationUnitIcon(unit), troop.Count + "  " + (unit?.Name ?? troop.Unit), unit == null ? null : unit.Notes, null);
                y += 28f;
            }
            // The independence line sits near the bottom of the panel, but never above the last
            // troop row: it uses whichever of y + 4 and yMax - 40 is lower on screen.
            Ui.IconValue(new Rect(x, Math.Max(y + 4f, r.yMax - 40f), w, 26f), UiIcon.Flag, "Independent · at peace with every realm", "Your own clan, sworn to no kingdom. Later you can serve a realm, become a vassal or found a kingdom of your own.");
        }
    }
}
