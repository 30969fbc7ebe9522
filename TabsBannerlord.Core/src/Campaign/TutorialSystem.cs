/*
 * Runs the tutorial from a fixed catalogue of chapters and steps, built once, plus one
 * TutorialState kept on the campaign state. StartTutorial picks the chapters, and Begin opens each
 * step. Begin resets the step's clock, marks and signals, then lets the step's Mark record the
 * baseline values its Check later compares against. TutorialSignal collects named events while a
 * step is open. UpdateTutorial, called repeatedly, first records that Check has passed and only on
 * a later call moves on through TutorialNext. At a chapter's end NextChapter marks it done and
 * opens the next chosen chapter not yet done, or ends the tutorial; View and CurrentStep only read
 * the state, apart from filling in missing collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // A guided introduction to the game. The whole of it is steps: each says what to do, and
    // watches a few ordinary facts about the campaign (where the party is, how much is carried,
    // which screens are open) to see for itself when the step has been done. There are no scene
    // cards and no countdowns; do the thing and the card moves on, or press Skip.
    //
    // The player chooses which parts to take, on the start screen, and comes back to the rest
    // later from the map; the next part moves on by itself when the one in hand is finished.
    //
    // State: the TutorialState record (chapter, step, the marks a step remembers, and the
    // signals the campaign raises: Campaign.Signal("party"), Campaign.Signal("economy")
    // and so on). Stepping and completion run in the dispatch; the map card is read-only.
    internal sealed class TutorialSystem
    {
        /// <summary>
        /// The campaign that every step's Check, Mark and Target is handed; all tutorial state is
        /// reached through it.
        /// </summary>
        private readonly Campaign C;

        internal TutorialSystem(Campaign host) { C = host; }

        /// <summary>
        /// Read through on each use, so it follows whatever state object the campaign holds at the
        /// time.
        /// </summary>
        private CampaignState State => C.State;

        // ---- the chapters ---------------------------------------------------------------

        public static readonly IReadOnlyList<TutorialChapterDef> Chapters = BuildChapters();

        /// <summary>
        /// Linear search over the catalogue. It gives null for an id not in it, including "" after
        /// the tutorial has ended, and the callers below treat null as no valid position.
        /// </summary>
        public static TutorialChapterDef Chapter(string id) => Chapters.FirstOrDefault(c => c.Id == id);

        // the chapter ids, in the order they are offered on the start screen
        public const string Basics = "basics";
        public const string Battle = "battle";
        public const string Siege = "siege";
        public const string Kingdom = "kingdom";
        public const string Arena = "arena";
        /// <summary>
        /// Also the mark key in the horse-buying step, which stores the clan's horse count under
        /// this id.
        /// </summary>
        public const string Horses = "horses";
        public const string Smithing = "smithing";
        public const string Trade = "trade";
        public const string Clan = "clan";
        /// <summary>
        /// Also the mark key for the quest count in the "take" step.
        /// </summary>
        public const string Quests = "quests";
        public const string Family = "family";

        /// <summary>
        /// A step with no Check never completes on its own, because StepComplete returns false for
        /// it, so only Next, Back or Skip leave it. Mark runs once when the step begins, to note
        /// the baseline its Check compares against. Target gives a settlement id for Show on map,
        /// with "" meaning none. Practice carries a chapter id through to the view and is set only
        /// on the two practice steps.
        /// </summary>
        private static TutorialStepDef S(string id, string title, string text, string hint = "",
            Func<Campaign, TutorialState, bool> check = null,
            Action<Campaign, TutorialState> mark = null,
            Func<Campaign, string> target = null,
            string practice = "") =>
            new TutorialStepDef { Id = id, Title = title, Text = text, Hint = hint, Check = check, Mark = mark, Target = target, Practice = practice };

        // has any of these game signals been seen (the campaign raises them: Campaign.Signal("party")...)
        private static bool Signal(TutorialState t, params string[] names) =>
            names.Any(n => t.Signals.Contains(n));

        // a value the step noted when it began; 0 if none
        private static double M(TutorialState t, string key) => t.Marks.TryGetValue(key, out double v) ? v : 0;

        /// <summary>
        /// Null when the campaign has no player party; the checks below guard against that, and a
        /// Check that throws anyway only counts as not done.
        /// </summary>
        private static Party Me(Campaign c) => c.State.PlayerParty;

        /// <summary>
        /// Gives a settlement only while the party is inside one; while travelling it is null, so
        /// Here(c)?.Type is null and the town check fails.
        /// </summary>
        private static Settlement Here(Campaign c) =>
            Me(c)?.State == PartyState.InSettlement ? c.State.Settlements.Get(Me(c).CurrentSettlementId) : null;

        // the nearest town not hostile to the player's clan, optionally one that passes a filter
        private static string NearestTown(Campaign c, Func<Settlement, bool> where = null)
        {
            Party p = Me(c);
            // Without a party there is nothing to measure from, so there is no target.
            if (p == null)
            {
                return "";
            }
            Clan mine = c.State.PlayerClan;
            // Keeps towns whose owner clan is not hostile to the player's clan and that pass the
            // optional filter, then takes the closest. Ties in distance fall to the
            // ordinal-smaller id, so two towns both 12 away with ids "b" and "a" give "a" every
            // time. No match gives "".
            return c.State.Settlements
                .Where(s => s.Type == SettlementType.Town
                    && !c.State.AreHostile(mine, c.State.Clans.Get(s.OwnerClanId))
                    && (where == null || where(s)))
                .OrderBy(s => Vec2.Distance(p.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal)
                .Select(s => s.Id)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Sum of the party's cargo values: entries of 3 and 2 give 5. No party or no cargo gives
        /// 0.
        /// </summary>
        private static int Cargo(Campaign c) => Me(c)?.Cargo?.Values.Sum() ?? 0;

        /// <summary>
        /// The order of this list is the order chapters are offered in, and the order StartTutorial
        /// sorts the player's choice into.
        /// </summary>
        private static List<TutorialChapterDef> BuildChapters()
        {
            var list = new List<TutorialChapterDef>();

            // ---- the basics ---- everything starts here
            list.Add(new TutorialChapterDef
            {
                Id = Basics,
                Name = "The basics",
                Icon = "Map",
                Summary = "Travelling, time, towns, recruiting, food, your party and saving.",
                Steps =
                {
                    S("welcome", "Welcome",
                      "You lead a small warband and a clan of your own. Everything happens on this map: travel, trade, recruit, and fight when parties meet. This card shows what to try next. Do each thing and it moves on by itself, or press Skip. Minimise it with −, and change the parts you chose with Parts.", "",
                      null, null, null, ""),
                    S("travel", "Travel",
                      "Right-click somewhere on the map to travel there; right-click a settlement to go in, or a party to go after it. Double right-click goes at fast speed. Wheel zooms, middle-drag or WASD pans, Q and E rotate, C centres on you.", "Right-click the map.",
                      (c, t) =>
                      {
                          // Done once the party is more than 0.5 from where the step began, or is
                          // travelling right now. Starting at (10,10), reaching (10.4,10.3) is
                          // exactly 0.5 away and not enough; (10.4,10.4) is about 0.57 away and
                          // completes the step.
                          Party p = Me(c);
                          // If there was no party when the Mark ran, the Mark threw before writing
                          // x and y and Begin swallowed that. M then gives 0, so the start point
                          // is taken as (0,0).
                          return p != null && (Vec2.Distance(p.Position, new Vec2(M(t, "x"), M(t, "y"))) > 0.5
                              || c.State.Player.Activity == PlayerActivity.Travelling);
                      },
                      (c, t) => { t.Marks["x"] = Me(c).Position.X; t.Marks["y"] = Me(c).Position.Y; }),
                    S("time", "Time",
                      "Time only moves while you let it: 1 is normal speed, 2 fast and Space pauses or resumes. Standing still, your party waits where it is. Menus pause it. Days pass, food is eaten and wages are paid at dawn.", "Press 1 or 2 and let a few hours pass.",
                      (c, t) => c.State.Clock.Minute - t.StepStartMinute >= 180),
                    S("town", "Visit a town",
                      "Towns have markets, taverns, an arena and a smithy. Right-click one to go in; its menu opens when you arrive. Show on map points you to the nearest friendly town.", "Go into a town.",
                      (c, t) => Here(c)?.Type == SettlementType.Town,
                      target: c => NearestTown(c)),
                    S("recruit", "Recruit soldiers",
                      "The Recruit tab lists volunteers from the town and its villages. Hire a few: they cost a fee and a daily wage, and better volunteers come with better relations with the notables.", "Recruit at least one soldier.",
                      (c, t) => (Me(c)?.Troops.TotalTroops ?? 0) > M(t, "troops"),
                      (c, t) => t.Marks["troops"] = Me(c)?.Troops.TotalTroops ?? 0),
                    S("food", "Buy food",
                      "Your party eats every day. Buy grain or other food at the market (Trade, I) before you run low; hungry soldiers lose morale and desert.", "Buy some food.",
                      (c, t) => c.FoodSupply(Me(c)) > M(t, "food") + 0.5,
                      (c, t) => t.Marks["food"] = c.FoodSupply(Me(c))),
                    S("party", "Your party",
                      "P opens your party: troops, their upgrades, prisoners and the roles your companions take (scout, surgeon, quartermaster, engineer).", "Press P.",
                      (c, t) => Signal(t, "party")),
                    S("characters", "Characters and gear",
                      "H opens your characters: skills, levels, equipment and companions. Pick a slot, then a weapon to compare it; the (i) button beside any weapon shows its full stats.", "Press H.",
                      (c, t) => Signal(t, "characters")),
                    S("journal", "Journal and encyclopedia",
                      "L opens the journal (quests, places you've found, events); N the encyclopedia, with every settlement, lord, clan, kingdom and troop, and a page for each of the game's ideas.", "Press L or N.",
                      (c, t) => Signal(t, "journal", "encyclopedia")),
                    S("save", "Saving",
                      "The game saves itself each day and before battles. Esc opens Save and Load for your own saves, and the game settings.", "Press Esc.",
                      (c, t) => Signal(t, "save")),
                },
            });

            // ---- battles ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Battle,
                Name = "Battles",
                Icon = "Sword",
                Summary = "Deploying, giving orders and fighting, with a practice battle.",
                Steps =
                {
                    S("encounter", "When parties meet",
                      "Go after a party (right-click it) or be caught by one, and you meet. You can fight, talk, or try to leave. Fighting opens the battle in TABS: first you deploy, then it plays out with TABS's physics.", "",
                      null, null, null, ""),
                    S("deploy", "Deploying",
                      "Choose who fights first, then Position troops. Click a troop or press 1–6 for its group (infantry, ranged, cavalry, support, monsters, siege), 0 for all. Pick a formation (line, shield wall, wedge…), set frontage and spacing, right-click to move them and Q/E to turn them. F1–F8 queue starting orders. Begin battle (Enter) starts it.", "",
                      null, null, null, ""),
                    S("orders", "Orders in battle",
                      "The orders panel (bottom left) commands the selected groups: Hold F1, Attack F2, Move F3, Retreat F4, Charge F5, Advance F6, Fall back F7, Follow F8, Face F11. Formation and fire orders are there too. Backspace retreats everyone; T is slow motion. You can take over any of your soldiers the usual TABS way.", "",
                      null, null, null, ""),
                    S("practice", "A practice battle",
                      "Try it: twenty of the Wardens against twenty Viking raiders, on a field of their own. Nothing in your campaign changes, and you come back here when it's over.", "Press Practice fight (or Skip).",
                      (c, t) => Signal(t, "practice-battle"),
                      practice: TutorialSystem.Battle),
                    S("after", "After a battle",
                      "Win and you take prisoners and loot; the wounded recover with time (a good surgeon helps). Lose and you may be taken prisoner yourself. Your heroes are only knocked out, unless you turned on deaths in battle.", "",
                      null, null, null, ""),
                },
            });

            // ---- sieges ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Siege,
                Name = "Sieges",
                Icon = "Siege",
                Summary = "Besieging castles and towns, siege engines, assaults and defence.",
                Steps =
                {
                    S("start", "Laying siege",
                      "You can only besiege a castle or town of someone you are at war with. Take a party (or an army) to it and choose to besiege it: you make camp outside. The defenders live on their food; you on yours.", "",
                      null, null, null, ""),
                    S("camp", "The siege camp",
                      "In camp your engineer builds rams, siege towers, ladders and artillery, which take days. Artillery wears the walls down. When you are ready, assault; or wait and let hunger do the work.", "",
                      null, null, null, ""),
                    S("assault", "The assault",
                      "In the assault you deploy at the camp. Siege orders on the orders panel choose which way each group goes in: the ram, either tower, the ladders, breaches or the gate. Charge means storm now. Hold the gate or the walls' top and the place is yours.", "",
                      null, null, null, ""),
                    S("practice", "A practice siege",
                      "Try storming a fortress: the Wardens attack walls held by Viking raiders. Nothing in your campaign changes, and you come back here when it's over.", "Press Practice siege (or Skip).",
                      (c, t) => Signal(t, "practice-siege"),
                      practice: Siege),
                    S("defend", "Defending",
                      "When your own town or castle is besieged, garrison and militia defend it, and you can break in to help or attack the camp from outside. Walls (built in the Manage tab) make each section stronger.", "",
                      null, null, null, ""),
                },
            });

            // ---- kingdoms ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Kingdom,
                Name = "Joining a kingdom",
                Icon = "Crown",
                Summary = "Kingdoms, mercenary service, vassalage and your own realm.",
                Steps =
                {
                    S("realm", "Clans and kingdoms",
                      "You start as an independent clan. K opens your clan and the kingdoms: their wars, their lords and how they feel about you.", "Press K.",
                      (c, t) => Signal(t, "realm")),
                    S("mercenary", "Serving for pay",
                      "A kingdom will hire a landless clan as mercenaries. Talk to a lord of that kingdom (meet their party, or find them in a town or castle) and offer your service, or sign at their town. You are paid each day and share their wars.", "Become a mercenary or vassal of a kingdom (or Skip).",
                      (c, t) => c.State.ClanService?.Kind == ClanServiceKind.Mercenary || c.State.ClanService?.Kind == ClanServiceKind.Vassal
                          || !string.IsNullOrEmpty(c.State.PlayerClan?.KingdomId)),
                    S("vassal", "Vassal and fiefs",
                      "With " + 100 + " renown you can swear fealty as a vassal. Vassals vote in the council and can be given towns and castles, which pay taxes and have to be governed: the Manage tab sets policies, building and budgets.", "",
                      null, null, null, ""),
                    S("own", "A kingdom of your own",
                      "An independent clan with " + 200 + " renown and " + 1000L + " denars can found a kingdom of its own (K). Other clans may join you; you make war and peace, and the council votes on policies.", "",
                      null, null, null, ""),
                },
            });

            // ---- the arena ---- tournaments, and prizes of their own
            list.Add(new TutorialChapterDef
            {
                Id = Arena,
                Name = "The arena",
                Icon = "Flag",
                Summary = "Tournaments, betting and prizes.",
                Steps =
                {
                    S("find", "Finding a tournament",
                      "Towns hold tournaments from time to time; people in taverns tell you where. Show on map points you to the nearest one.", "Go to a town holding a tournament.",
                      (c, t) => Here(c) != null && c.TournamentAt(Here(c).Id) != null,
                      target: c => NearestTown(c, s => c.TournamentAt(s.Id) != null)),
                    S("enter", "Entering",
                      "In the town, Arena opens the tournament: the prize, who is fighting and the rounds. Enter it to fight in the first round; your companions can enter too.", "Open the arena.",
                      (c, t) => Signal(t, "arena")),
                    S("fight", "Fighting",
                      "Each round is a small TABS battle in the arena. Win and you go on; lose and you are out, unhurt. You can bet on yourself before each round.", "Fight a round (or Skip).",
                      (c, t) => c.State.Tournaments?.Active?.Any(x => x.Run?.Fighters?.Any(f => f.Kind == TournamentFighterKind.Player) == true) == true
                          || (c.State.Tournaments?.Wins != null
                              && c.State.Tournaments.Wins.TryGetValue(c.State.PlayerHero?.Id ?? "", out int wins)
                              && wins > M(t, "wins")),
                      (c, t) => t.Marks["wins"] = c.State.Tournaments?.Wins != null && c.State.Tournaments.Wins.TryGetValue(c.State.PlayerHero?.Id ?? "", out int w) ? w : 0),
                    S("prizes", "Prizes",
                      "The winner takes the prize: a fine weapon, a horse, or a special ability for a hero (switch abilities on in their Abilities tab). Wins raise your renown.", "",
                      null, null, null, ""),
                },
            });

            // ---- horses ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Horses,
                Name = "Horses",
                Icon = "Horse",
                Summary = "Buying horses, riding them, and breeding.",
                Steps =
                {
                    S("stable", "The stable",
                      "J opens the stable: your clan's horses, who rides which, and horses for sale where you are.", "Press J.",
                      (c, t) => Signal(t, "stable")),
                    S("buy", "Buying a horse",
                      "Every town sells horses, and so do ranch villages (cheapest). Look at speed, manoeuvre, charge and temperament: a difficult horse needs a better rider.", "Buy a horse (or Skip).",
                      (c, t) => c.ClanHorses().Count() > M(t, Horses),
                      (c, t) => t.Marks[Horses] = c.ClanHorses().Count(),
                      target: c => NearestTown(c)),
                    S("ride", "Riding",
                      "Give a horse to a hero in the stable. They ride it on the map (your party moves faster with mounts for everyone) and into field battles. Horses tire, can be hurt or killed, and grow fond of their riders.", "Put your hero on a horse (or Skip).",
                      (c, t) => c.HeroRides(c.State.PlayerHero)),
                    S("stud", "Studs and breeding",
                      "Buy a stud farm at a horse-ranch village. Horses can be kept there instead of in your herd, and a mare and a stallion there can be bred: the foal takes after both.", "",
                      null, null, null, ""),
                },
            });

            // ---- smithing ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Smithing,
                Name = "Smithing",
                Icon = "Anvil",
                Summary = "Refining, forging your own weapons, orders and smelting.",
                Steps =
                {
                    S("smithy", "The smithy",
                      "Every town has a smithy (Smithy in the town menu). Your heroes work there; each job costs stamina, which comes back with rest.", "Open a smithy.",
                      (c, t) => Signal(t, "smithy"),
                      target: c => NearestTown(c)),
                    S("refine", "Materials",
                      "Refine hardwood into charcoal and iron ore into iron, or smelt weapons you don't want for their metal. Better metal makes better parts.", "",
                      null, null, null, ""),
                    S("forge", "Forging",
                      "Choose a weapon type, then a part for each slot: blade, guard, grip and pommel (or head, shaft…). The stats show as you choose. Forging is a short game at the anvil: keep the heat up, strike on the mark, quench at the right moment.", "Forge a weapon (or Skip).",
                      (c, t) => (c.State.Smithing?.Weapons?.Count ?? 0) > M(t, "weapons"),
                      (c, t) => t.Marks["weapons"] = c.State.Smithing?.Weapons?.Count ?? 0),
                    S("equip", "Using it",
                      "Forged weapons go into your party's bag. Equip one in the characters screen (H), and its (i) button shows its stats. Smiths' orders in each town pay for weapons made to measure.", "",
                      null, null, null, ""),
                },
            });

            // ---- trade ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Trade,
                Name = "Trade and caravans",
                Icon = "Trade",
                Summary = "Buying cheap, selling dear, workshops and caravans.",
                Steps =
                {
                    S("market", "Markets",
                      "I opens trade and your treasury. Each town's prices follow what it makes and what it lacks: goods are cheap where they are made.", "Press I.",
                      (c, t) => Signal(t, "economy")),
                    S("buy", "Buying goods",
                      "Buy goods your party can carry (weight shows in the trade screen) where they are cheap.", "Buy some goods (or Skip).",
                      (c, t) => Cargo(c) > M(t, "cargo"),
                      (c, t) => t.Marks["cargo"] = Cargo(c)),
                    S("sell", "Selling",
                      "Sell them where they are scarce. The trade screen shows what you paid and what you would make.", "",
                      null, null, null, ""),
                    S("caravans", "Workshops and caravans",
                      "With money to spare, buy a workshop in a town, or fit out a caravan led by a companion to trade for you. Both earn while you are elsewhere, and both can be lost.", "",
                      null, null, null, ""),
                },
            });

            // ---- your clan ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Clan,
                Name = "Your clan",
                Icon = "Party",
                Summary = "Companions, their roles and parties, fiefs and governors.",
                Steps =
                {
                    S("companion", "Companions",
                      "Wanderers in taverns will join you for a fee and a wage. They fight beside you, take party roles, and can lead parties and caravans of their own.", "Hire a companion (or Skip).",
                      (c, t) => c.State.Heroes.Count(h => h.ClanId == c.State.PlayerClanId && h.Occupation == HeroOccupation.Companion && !h.IsFamily) > M(t, "companions"),
                      (c, t) => t.Marks["companions"] = c.State.Heroes.Count(h => h.ClanId == c.State.PlayerClanId && h.Occupation == HeroOccupation.Companion && !h.IsFamily),
                      target: c => NearestTown(c)),
                    S("roles", "Roles and parties",
                      "In the party screen give companions roles: a scout sees further, a surgeon heals, a quartermaster stretches food, an engineer builds siege engines. Companions can also lead their own warbands (K → clan).", "",
                      null, null, null, ""),
                    S("fiefs", "Fiefs",
                      "Your towns and castles have a Manage tab: tax policy, projects and a build queue, garrison and governor budgets, and the town's hardship. Appoint a companion as governor to run it while you're away.", "",
                      null, null, null, ""),
                    S("garrisons", "Garrisons",
                      "The Garrison tab of a town or castle gives its garrison standing orders: daily drill, promotions (with a path for each troop and a tier cap), a size to recruit up to, and taking in the dungeon's prisoners once they come round. From there you can send soldiers to another of your garrisons, or send out guards to patrol, guard a village, escort a caravan or follow you into battle.", "",
                      null, null, null, ""),
                },
            });

            // ---- quests ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Quests,
                Name = "Quests",
                Icon = "Quest",
                Summary = "Finding work, doing it or sending a companion.",
                Steps =
                {
                    S("ask", "Asking for work",
                      "In a settlement the Locals tab lists its notables; ask about their troubles. Lords answer \"Have you any work for me?\", and strangers in taverns have work of their own.", "Open a settlement's Locals tab (or Skip).",
                      (c, t) => Signal(t, "locals")),
                    S("take", "Taking a quest",
                      "Each trouble has two or three ways to deal with it, and some can be handed to a companion with a few soldiers.", "Take a quest (or Skip).",
                      (c, t) => c.ActiveQuests.Count() > M(t, Quests),
                      (c, t) => t.Marks[Quests] = c.ActiveQuests.Count()),
                    S("journal", "Following it",
                      "The journal (L) lists your quests, with what to do next and where. Track one to see it on the map.", "Press L.",
                      (c, t) => Signal(t, "journal")),
                },
            });

            // ---- family ----
            list.Add(new TutorialChapterDef
            {
                Id = TutorialSystem.Family,
                Name = "Family",
                Icon = "Family",
                Summary = "Marriage, children and heirs.",
                Steps =
                {
                    S("screen", "Your family",
                      "F opens your family: your spouse, children, heir and courtships, and the family rules.", "Press F.",
                      (c, t) => Signal(t, "family")),
                    S("courtship", "Courtship",
                      "In towns and castles the Nobles (or Keep) tab lists lords and ladies staying there. Talk with an unmarried one; " + 3 + " good conversations win their favour. Then propose: their clan's leader has to agree, and a marriage gift is due.", "",
                      null, null, null, ""),
                    S("heirs", "Children and heirs",
                      "Children grow up at home and come of age at " + 18 + ". If you die, you carry on as an heir from your clan; the family rules (F) say who comes first.", "",
                      null, null, null, ""),
                },
            });

            // Step ids are unique only within a chapter: "practice", "journal" and "buy" each
            // appear in two chapters. The state therefore keeps a chapter id and a step index, not
            // a step id.
            return list;
        }

        // ---- stepping ------------------------------------------------------

        private TutorialState T
        {
            // Every read of the tutorial goes through here, so a state that was never created, or
            // was loaded without some collections, is filled in first. Nothing after this checks
            // those collections for null. Marks and Signals compare ordinally, so keys are
            // case-sensitive, and creating the state here does not call Touch.
            get
            {
                State.Tutorial ??= new TutorialState();
                TutorialState t = State.Tutorial;
                t.Chapters ??= new List<string>();
                t.Done ??= new List<string>();
                t.Marks ??= new SortedDictionary<string, double>(StringComparer.Ordinal);
                t.Signals ??= new SortedSet<string>(StringComparer.Ordinal);
                return t;
            }
        }

        public void EnsureTutorialFields()
        {
            TutorialState t = T;
            if (t.Active)
            {
                // Repairs a saved position that no longer points at a step: an unknown chapter id,
                // or a step past the end. With "trade" (four steps, indexes 0 to 3) saved at step
                // 4, the tutorial is switched off rather than left showing no card. Touch is
                // called only when something changed.
                if (Chapter(t.Chapter) == null || t.Step < 0 || t.Step >= Chapter(t.Chapter).Steps.Count)
                {
                    t.Active = false;
                    State.Touch();
                }
            }
        }

        // The player picks the parts they want to play, on the start screen, and comes back
        // to the rest later from the map; the next part begins when the one in hand is done.
        public CommandResult StartTutorial(IEnumerable<string> chapters)
        {
            // Drops duplicates and unknown ids and puts the rest in catalogue order, whatever
            // order they came in: ["trade", "basics", "trade", "x"] becomes ["basics", "trade"]. A
            // null list counts as empty.
            List<string> ids = (chapters ?? Enumerable.Empty<string>()).Distinct()
                .Where(id => Chapter(id) != null)
                .OrderBy(id => Chapters.ToList().FindIndex(c => c.Id == id))
                .ToList();
            if (ids.Count == 0)
            {
                // Nothing in the state is changed when the choice is empty or holds only unknown
                // ids.
                return CommandResult.Fail("Choose at least one part.");
            }
            TutorialState t = T;
            t.Chapters = ids;
            // Chosen chapters lose their done mark so they can be played again, because
            // NextChapter passes over any chapter still marked done. Chapters not chosen keep
            // theirs.
            t.Done.RemoveAll(ids.Contains);
            t.Active = true;
            t.Minimised = false;
            // The first chosen chapter is begun at its first step, even if it was done before.
            Begin(ids[0], 0);
            State.Touch();
            // The message lists chapter names in the sorted order, not the order they were passed
            // in.
            return CommandResult.Success("Tutorial: " + string.Join(", ", ids.Select(id => Chapter(id).Name).ToArray()) + ".");
        }

        public void StopTutorial()
        {
            // Only Active is cleared; Chapter, Step and Done are kept. View then reports Finished
            // if any chapter had been completed or skipped.
            T.Active = false;
            State.Touch();
        }

        /// <summary>
        /// Records the minute the step began, which the basics "time" step measures 180 minutes
        /// from. It sets the done minute to -1 and empties Marks and Signals, so nothing seen
        /// during an earlier step can complete this one. Begin does not call Touch; its callers do.
        /// </summary>
        private void Begin(string chapter, int step)
        {
            TutorialState t = T;
            t.Chapter = chapter;
            t.Step = step;
            t.StepStartMinute = State.Clock.Minute;
            t.StepDoneMinute = -1;
            t.Marks.Clear();
            t.Signals.Clear();
            TutorialChapterDef c = Chapter(chapter);
            TutorialStepDef s = c?.Steps.ElementAtOrDefault(step);
            // Mark runs after the clearing, so it writes into empty marks. If it throws, anything
            // it wrote before throwing stays, and missing keys read as 0 through M.
            try { s?.Mark?.Invoke(C, t); } catch (Exception) { /* a Mark that can't run is skipped */ }
        }

        /// <summary>
        /// Advances within the chapter. From the last step, or from a chapter id the catalogue does
        /// not have, it goes to NextChapter, which marks the chapter done. It does nothing while
        /// the tutorial is off.
        /// </summary>
        public void TutorialNext()
        {
            TutorialState t = T;
            if (!t.Active)
            {
                return;
            }
            TutorialChapterDef c = Chapter(t.Chapter);
            if (c != null && t.Step + 1 < c.Steps.Count)
            {
                Begin(t.Chapter, t.Step + 1);
                State.Touch();
                return;
            }
            NextChapter();
        }

        public void TutorialBack()
        {
            TutorialState t = T;
            if (!t.Active)
            {
                return;
            }
            // Within a chapter, Back moves one step and reopens it through Begin, so that step's
            // signals are cleared and its Mark takes a fresh baseline.
            if (t.Step > 0)
            {
                Begin(t.Chapter, t.Step - 1);
                State.Touch();
                return;
            }
            // From step 0, Back goes to the last step of the previous chosen chapter. On the first
            // chosen chapter, or one not in the list, it does nothing. With chosen [basics,
            // trade], Back from trade's step 0 reopens basics, which is still in Done. Trade was
            // never marked, so finishing basics again opens trade.
            int i = t.Chapters.IndexOf(t.Chapter);
            if (i > 0)
            {
                TutorialChapterDef c = Chapter(t.Chapters[i - 1]);
                Begin(c.Id, c.Steps.Count - 1);
                State.Touch();
            }
        }

        /// <summary>
        /// Skipping counts as finishing: the chapter goes into Done just as if its last step had
        /// been passed.
        /// </summary>
        public void SkipTutorialChapter() => NextChapter();

        private void NextChapter()
        {
            TutorialState t = T;
            // The Contains check keeps Done free of duplicates when a chapter is finished a second
            // time, for example after Back.
            if (!t.Done.Contains(t.Chapter))
            {
                t.Done.Add(t.Chapter);
            }
            int i = t.Chapters.IndexOf(t.Chapter);
            // Searches only the chosen chapters after the current one and passes over any already
            // done. With chosen [basics, battle, trade] and battle done earlier, finishing basics
            // opens trade; finishing trade leaves nothing and ends the tutorial. An id missing
            // from the list gives index -1, so the search starts at the front.
            string next = t.Chapters.Skip(i + 1).FirstOrDefault(id => !t.Done.Contains(id));
            if (next == null)
            {
                // With no chapter left, the tutorial is off and its position is cleared, while
                // Done keeps every finished chapter for View's Finished flag.
                t.Active = false;
                t.Chapter = "";
                t.Step = 0;
            }
            else
            {
                Begin(next, 0);
            }
            State.Touch();
        }

        public void SetTutorialMinimised(bool minimised)
        {
            // Only the card's display state changes; the step, its marks and its signals stay as
            // they are.
            T.Minimised = minimised;
            State.Touch();
        }

        public void TutorialSignal(string name)
        {
            TutorialState t = T;
            // A signal counts only for the step that is open when it is raised: signals are
            // ignored while the tutorial is off and are cleared by Begin. Pressing P during the
            // "food" step adds "party", but that is cleared when the "party" step begins, so P has
            // to be pressed again there. A repeated signal changes nothing and does not call
            // Touch.
            if (!t.Active || string.IsNullOrEmpty(name) || t.Signals.Contains(name))
            {
                return;
            }
            t.Signals.Add(name);
            State.Touch();
        }

        public TutorialStepDef CurrentStep
        {
            get
            {
                // Gives null when the tutorial is off, when the chapter id is unknown, or when
                // Step falls outside the chapter, since ElementAtOrDefault returns null instead of
                // throwing on a bad index.
                TutorialState t = T;
                if (!t.Active)
                {
                    return null;
                }
                TutorialChapterDef c = Chapter(t.Chapter);
                return c?.Steps.ElementAtOrDefault(t.Step);
            }
        }

        public bool StepComplete()
        {
            TutorialStepDef s = CurrentStep;
            // Steps without a Check are never complete here, so only Next or Skip passes them.
            if (s == null || s.Check == null)
            {
                return false;
            }
            // A Check that throws counts as not done, so a missing piece of state holds the step
            // open instead of breaking the update.
            try { return s.Check(C, T); }
            catch (Exception) { return false; }
        }

        // called from the dispatch after each receipt: completes the step the player is on,
        // and moves on at the next update after that
        public bool UpdateTutorial()
        {
            TutorialState t = T;
            if (!t.Active)
            {
                return false;
            }
            // Works in two phases so the card can show the step as done before it changes. Across
            // three calls: Check false gives false; then Check true records StepDoneMinute and
            // gives true; then the next call runs TutorialNext and gives true. The return is true
            // whenever the state changed.
            if (t.StepDoneMinute < 0)
            {
                if (!StepComplete())
                {
                    return false;
                }
                t.StepDoneMinute = State.Clock.Minute;
                State.Touch();
                return true;
            }
            // Check is not run again here, so a step marked done moves on even if its condition no
            // longer holds.
            TutorialNext();
            return true;
        }

        public TutorialView View()
        {
            TutorialState t = T;
            // Finished means the tutorial is off and at least one chapter was done or skipped; it
            // is also true after StopTutorial.
            var v = new TutorialView { Active = t.Active, Minimised = t.Minimised, Finished = !t.Active && t.Done.Count > 0 };
            TutorialChapterDef c = t.Active ? Chapter(t.Chapter) : null;
            TutorialStepDef s = CurrentStep;
            // When the tutorial is off, or its position finds no step, only the three flags are
            // filled in.
            if (c == null || s == null)
            {
                return v;
            }
            v.ChapterId = c.Id;
            v.ChapterName = c.Name;
            // Position within the player's chosen chapters, counting from 1; a chapter not in that
            // list gives 0.
            v.ChapterNumber = t.Chapters.IndexOf(c.Id) + 1;
            v.ChapterCount = t.Chapters.Count;
            // Step is zero-based in the state and one-based on the card: the third step shows as
            // 3.
            v.StepNumber = t.Step + 1;
            v.StepCount = c.Steps.Count;
            v.Title = s.Title;
            v.Text = s.Text;
            v.Hint = s.Hint;
            v.Manual = s.Manual;
            // True in the window between UpdateTutorial recording completion and the next update
            // moving on.
            v.Done = t.StepDoneMinute >= 0;
            v.Practice = s.Practice;
            // Target is worked out again on every view, from the party's current position. A
            // Target that throws, or none at all, gives "".
            try { v.TargetId = s.Target?.Invoke(C) ?? ""; } catch (Exception) { v.TargetId = ""; }
            return v;
        }
    }
}
