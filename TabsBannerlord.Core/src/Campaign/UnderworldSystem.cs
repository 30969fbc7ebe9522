/*
 * Runs the town underworld: it seeds three gang-held alleys per town, lets the player take an
 * alley by fighting for it, leave a companion to run it for daily takings, and lose it to rivals,
 * and it builds battle plans for prison breaks, alley fights and executions. Each command or scene
 * has a Reason method that returns an empty string when it is allowed; the matching command fails
 * and each Prepare method throws when that string is not empty. Every Prepare method builds both
 * sides as lists of group, unit and hero and hands them to CrimePlan, which stores a mission
 * string on the encounter. After the fight, CompleteCrimeMission reads that mission's prefix and
 * id to apply the result. All state lives in the host Campaign's State, and alley layouts, rival
 * names, gang draws and crowds come from Random seeded by ids, so the same ids give the same
 * draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Town crime: alleys the player's companions run, their fights with rival gangs,
    /// prying a prisoner out of a town's dungeon, and executing a named prisoner. Every
    /// scene here is planned with the normal reinforcement rule. Instance hangs off
    /// <see cref="Campaign"/>.
    /// </summary>
    internal sealed class UnderworldSystem
    {
        /// <summary>
        /// The host campaign; every property below reads state, content, rules or shared name and
        /// unit tables through it.
        /// </summary>
        private readonly Campaign C;
        internal UnderworldSystem(Campaign host) { C = host; }

        /// <summary>
        /// Shared name and unit tables live on Campaign as statics and are only aliased here.
        /// </summary>
        private static string[] AlleyNames => Campaign.AlleyNames;
        private ContentDatabase Content => C.Content;
        private static string[] GangLeaderNames => Campaign.GangLeaderNames;
        private static string[] GangLeaderUnits => Campaign.GangLeaderUnits;
        private static string[] GangNames => Campaign.GangNames;
        private static HashSet<string> OddGuards => Campaign.OddGuards;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;
        private static string[] ThugUnits => Campaign.ThugUnits;
        private static ValueTuple<string, int>[] TownCivilians => Campaign.TownCivilians;

        // ---------------- RULES ----------------

        /// <summary>
        /// Three alleys in every town. Idempotent: a town that already has alleys is left alone.
        /// </summary>
        internal void EnsureAlleys()
        {
            // Towns are visited in ordinal id order, and each town gets its own seed from its id,
            // so a town's alleys do not depend on which other towns exist.
            CrimeState cr = State.Crime;
            foreach (Settlement town in State.Settlements.Where(s => s.Type == SettlementType.Town).OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                // Any existing alley for the town skips it, which makes repeated calls add
                // nothing.
                if (cr.Alleys.Any(a => a.SettlementId == town.Id))
                {
                    continue;
                }
                Random r = new Random(Campaign.StableSeed("alleys:" + town.Id));
                // Shuffles the name table with the seeded Random and keeps the first three, so the
                // three alleys of a town get three different entries from the table; the table
                // must hold at least three names or names[k] fails.
                List<string> names = AlleyNames.OrderBy(_ => r.Next()).Take(3).ToList();
                for (int k = 0; k < 3; k++)
                {
                    // Ids take the form townId#alleyK with K from 0 to 2, and Index keeps their
                    // display order for AlleysOf.
                    AlleyState a = new AlleyState { Id = town.Id + "#alley" + k, SettlementId = town.Id, Index = k, Name = names[k] };
                    NewGang(a, r);
                    cr.Alleys.Add(a);
                }
            }
            // The flag is set even when there are no towns.
            cr.AlleysStarted = true;
        }

        /// <summary>
        /// Hands an alley to a fresh gang: it clears the owner and overseer, so calling it on a
        /// player alley also takes that alley away, and it rolls a gang name, a leader name and a
        /// size of 3 to 5.
        /// </summary>
        internal static void NewGang(AlleyState alley, Random r)
        {
            alley.OwnerClanId = "";
            alley.OverseerHeroId = "";
            alley.GangName = GangNames[r.Next(GangNames.Length)];
            alley.GangLeaderName = GangLeaderNames[r.Next(GangLeaderNames.Length)];
            alley.GangSize = 3 + r.Next(3);
        }

        /// <summary>
        /// Returns a new list ordered by Index, and an empty one for a null settlement or missing
        /// crime state, so callers can modify the result freely.
        /// </summary>
        public List<AlleyState> AlleysOf(Settlement s) => s == null || State.Crime?.Alleys == null
            ? new List<AlleyState>() : State.Crime.Alleys.Where(a => a.SettlementId == s.Id).OrderBy(a => a.Index).ToList();

        public AlleyState Alley(string id) => State.Crime?.Alleys?.FirstOrDefault(a => a.Id == id);

        /// <summary>
        /// An empty owner id marks a gang-held alley, as NewGang sets it, so such an alley never
        /// counts as the player's.
        /// </summary>
        public bool OwnsAlley(AlleyState a) => a != null && a.OwnerClanId.Length > 0 && a.OwnerClanId == State.PlayerClanId;

        /// <summary>What the alley earns its owner a day, by the town's prosperity and the
        /// overseer's level; nothing without an overseer.</summary>
        public long AlleyIncome(AlleyState a)
        {
            // A null alley falls back to an empty id, and that lookup yields no settlement or
            // hero, so the result is 0.
            Settlement s = State.Settlements.Get(a?.SettlementId ?? "");
            Hero h = State.Heroes.Get(a?.OverseerHeroId ?? "");
            if (s == null || h == null)
            {
                return 0L;
            }
            // Base 12 plus one per 250 prosperity, scaled by 1 + level/30. For example, prosperity
            // 5000 and level 15 give (12 + 20) × 1.5 = 48 denars; negative prosperity counts as 0.
            return (long)Math.Round((12.0 + Math.Max(0, s.Prosperity) / 250.0) * (1 + h.Level / 30.0));
        }

        /// <summary>
        /// Compared against a rival gang's strength of 10 to 26 in DailyAlleys. For example, level
        /// 10 with 100 leadership and 60 tactics who can fight gives 8 + 20 + 5 + 3 + 4 = 40, which
        /// always wins, while a level 0 hero with no skills who cannot fight has 8 and always
        /// loses.
        /// </summary>
        internal double OverseerStrength(Hero h) => h == null ? 0 : 8 + h.Level * 2 + h.Skill("leadership") / 20.0 + h.Skill("tactics") / 20.0 + (h.CanFight ? 4 : 0);

        /// <summary>
        /// The overseer must still be an active companion of the player's clan, in no party, and
        /// staying in the alley's own town; AssignOverseer sets up exactly these conditions.
        /// </summary>
        internal bool ValidOverseer(AlleyState a, Hero h) => h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId
                                           && h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.PartyId)
                                           && h.SettlementId == a.SettlementId;

        /// <summary>The night's business of every alley in the kingdom, once per day.</summary>
        internal void DailyAlleys()
        {
            // Gang growth, the challenge roll and gang strength all come from the shared "crime"
            // stream, while the rival's name comes from a seed made from the alley and the day.
            RandomStream r = State.Random.Get("crime");
            long day = State.Clock.Day;
            foreach (AlleyState a in State.Crime.Alleys)
            {
                Settlement s = State.Settlements.Get(a.SettlementId);
                if (s == null)
                {
                    continue;
                }
                if (!OwnsAlley(a))
                {
                    // Another gang: grows its numbers (only the player's own alleys are contestable).
                    if (a.GangSize < 6 && r.Chance(0.15))
                    {
                        a.GangSize++;
                    }
                    continue;
                }
                Hero over = State.Heroes.Get(a.OverseerHeroId);
                // An overseer who no longer qualifies is dropped before income is paid, so nothing
                // is earned that day and the alley is defended as if unmanned.
                if (a.OverseerHeroId.Length > 0 && !ValidOverseer(a, over))
                {
                    a.OverseerHeroId = "";   // wounded, died or wandered off
                    over = null;
                }
                long take = AlleyIncome(a);
                if (take > 0)
                {
                    State.Transact(State.PlayerClan, take, LedgerAccount.Other, "Takings from " + a.Name + " in " + s.Name, false);
                    a.IncomeTotal += take;
                }
                // No challenge before ChallengeDay; after it a rival comes with 3.5% daily chance
                // when someone runs the alley and 12% when nobody does.
                if (day < a.ChallengeDay || !r.Chance(over != null ? 0.035 : 0.12))
                {
                    continue;
                }
                // Seeded by alley id and day, so the rival's name and the gang that replaces the
                // player are the same for a given alley on a given day.
                Random nr = new Random(Campaign.StableSeed("gang:" + a.Id + ":" + day.ToString(CultureInfo.InvariantCulture)));
                string rival = GangNames[nr.Next(GangNames.Length)];
                double gangStrength = 10 + r.NextDouble() * 16;
                // Only a present overseer can hold the alley; without one any challenge takes it.
                if (over != null && OverseerStrength(over) >= gangStrength)
                {
                    // A successful defence gives six quiet days before the next roll.
                    a.ChallengeDay = day + 6;
                    C.GrantSkillExperience(over, "leadership", 30.0, true);
                    State.AddLog(LogCategory.Info, over.Name + " saw " + rival + " off from " + a.Name + " in " + s.Name + ".", over.Id, s.Id);
                }
                else
                {
                    // NewGang clears the player's ownership and overseer, then the rival's name
                    // replaces the one it rolled; its leader and size still come from the same
                    // seeded Random.
                    NewGang(a, nr);
                    a.GangName = rival;
                    // Zero lets the new gang be challenged on any later day, though gang-held
                    // alleys only ever roll for growth.
                    a.ChallengeDay = 0;
                    if (over != null)
                    {
                        over.Health = Math.Min(over.Health, 0.40);   // beaten in the fight that took the alley
                    }
                    // Capitalises the first letter of the rival's name for the start of the
                    // sentence.
                    string msg = rival.Substring(0, 1).ToUpperInvariant() + rival.Substring(1) + " took " + a.Name + " in " + s.Name + " from you" +
                        (over != null ? "; " + over.Name + " was beaten and is recovering there." : ": nobody was running it.");
                    State.AddLog(LogCategory.Warning, msg, s.Id);
                    C.Raise(CampaignEventKind.Warning, msg, false, s.Id);
                }
            }
        }

        // ---------------- COMMANDS ----------------

        /// <summary>Why <paramref name="heroId"/> cannot run <paramref name="alleyId"/> now. Mirrors <see cref="AssignOverseer"/>'s guards.</summary>
        public string AssignOverseerReason(string alleyId, string heroId)
        {
            // A busy player is refused first, before any alley or hero checks.
            CommandResult busy = C.RequireFree();
            if (!busy.Ok)
            {
                return busy.Message;
            }
            AlleyState a = Alley(alleyId);
            if (!OwnsAlley(a))
            {
                return "That alley is not yours.";
            }
            Settlement here = C.CurrentSettlement();
            // The player must be standing in the alley's own town, which matches ValidOverseer's
            // settlement check after assignment.
            if (here == null || here.Id != a.SettlementId)
            {
                return "Go to " + (State.Settlements.Get(a.SettlementId)?.Name ?? "the town") + " to put someone in charge.";
            }
            Hero h = State.Heroes.Get(heroId);
            if (h == null || h.ClanId != State.PlayerClanId || h.Occupation != HeroOccupation.Companion)
            {
                return "Only one of your companions can run an alley.";
            }
            if (h.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, h))
            {
                return h.Name + " must be with your party.";
            }
            // Leading any party that is neither destroyed nor disbanded rules the companion out,
            // even though they travel with the player.
            if (State.Parties.Any(p => p.LeaderHeroId == h.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
            {
                return h.Name + " leads a party.";
            }
            if (a.OverseerHeroId.Length > 0)
            {
                return "Someone already runs " + a.Name + ".";
            }
            return "";
        }

        /// <summary>Leave a companion behind to run an alley you own. They collect its
        /// takings and can lose it in a night to a rival gang.</summary>
        public CommandResult AssignOverseer(string alleyId, string heroId)
        {
            // Repeats every guard, so the lookups below can assume a valid alley and hero.
            string why = AssignOverseerReason(alleyId, heroId);
            if (why.Length > 0)
            {
                return CommandResult.Fail(why);
            }
            AlleyState a = Alley(alleyId);
            Hero h = State.Heroes.Get(heroId);
            // Role assignments are cleared before the hero leaves the party, so they hold no party
            // role while away.
            C.ClearHeroRoleAssignments(h.Id);
            State.PlayerParty.Troops.Heroes.Remove(h.Id);
            h.PartyId = "";
            h.SettlementId = a.SettlementId;
            a.OverseerHeroId = h.Id;
            // Pushes the next possible challenge at least three days out; a later ChallengeDay
            // already set is kept.
            if (a.ChallengeDay < State.Clock.Day + 3)
            {
                a.ChallengeDay = State.Clock.Day + 3;
            }
            State.AddLog(LogCategory.Info, h.Name + " now runs " + a.Name + " in " + State.Settlements.Get(a.SettlementId)?.Name + ".", h.Id, a.SettlementId);
            State.Touch();
            // The quoted rate uses the hero just installed, so it is what DailyAlleys would pay at
            // today's prosperity and level.
            return CommandResult.Success(h.Name + " stays behind to run " + a.Name + ": about " + AlleyIncome(a).ToString() + " denars a day.");
        }

        /// <summary>Why the overseer cannot be recalled to the party right now.</summary>
        public string RecallOverseerReason(string alleyId)
        {
            CommandResult busy = C.RequireFree();
            if (!busy.Ok)
            {
                return busy.Message;
            }
            AlleyState a = Alley(alleyId);
            // Ownership is not checked here, only that someone runs the alley.
            if (a == null || a.OverseerHeroId.Length == 0)
            {
                return "Nobody runs that alley.";
            }
            Settlement here = C.CurrentSettlement();
            return here != null && here.Id == a.SettlementId ? "" : "Go to the town to take them back.";
        }

        public CommandResult RecallOverseer(string alleyId)
        {
            string why = RecallOverseerReason(alleyId);
            if (why.Length > 0)
            {
                return CommandResult.Fail(why);
            }
            AlleyState a = Alley(alleyId);
            Hero h = State.Heroes.Get(a.OverseerHeroId);
            // The slot is cleared first, so the alley is left unmanned even when the hero cannot
            // rejoin.
            a.OverseerHeroId = "";
            // Only a hero who is still active, of the player's clan and outside any party rejoins;
            // otherwise the hero is released from the alley without being moved.
            if (h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId && string.IsNullOrEmpty(h.PartyId))
            {
                C.JoinCompanionToPlayerParty(h);
            }
            State.Touch();
            return CommandResult.Success((h != null ? h.Name : "Your overseer") + " rejoins your party. " + a.Name + " is left to itself.");
        }

        // ---------------- TOWN VISIT SCENES ----------------

        public List<Hero> DungeonPrisonersHere()
        {
            // Villages, hideouts and having no current settlement give an empty list.
            Settlement s = C.CurrentSettlement();
            if (s == null || s.Type == SettlementType.Village || s.Type == SettlementType.Hideout)
            {
                return new List<Hero>();
            }
            // The player is excluded; the player's own clan members come first, then the rest by
            // ordinal name.
            return State.Heroes.Where(h => h.State == HeroState.Captive && h.CaptorSettlementId == s.Id && !h.IsPlayer)
                          .OrderBy(h => h.ClanId == State.PlayerClanId ? 0 : 1).ThenBy(h => h.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>Why you cannot try to pry <paramref name="heroId"/> out of this town's gaol now.</summary>
        public string PrisonBreakReason(string heroId)
        {
            string why = C.TownVisitReason();
            if (why.Length > 0)
            {
                return why;
            }
            Settlement s = C.CurrentSettlement();
            // A settlement the player's clan owns needs no break-out, so it is refused.
            if (s.OwnerClanId == State.PlayerClanId)
            {
                return "These are your own cells: you hold the keys.";
            }
            Hero h = State.Heroes.Get(heroId);
            // The hero must be captive and held by this very settlement, not by a party in it.
            if (h == null || h.State != HeroState.Captive || h.CaptorSettlementId != s.Id)
            {
                return "That prisoner isn't held here.";
            }
            if (!State.PlayerHero.CanFight)
            {
                return "You're too badly hurt for this.";
            }
            return "";
        }

        /// <summary>Why there is no alley here to take.</summary>
        public string AlleyFightReason(string alleyId)
        {
            string why = C.TownVisitReason();
            if (why.Length > 0)
            {
                return why;
            }
            AlleyState a = Alley(alleyId);
            Settlement s = C.CurrentSettlement();
            // The alley must exist and belong to the town the player is in.
            if (a == null || s == null || a.SettlementId != s.Id)
            {
                return "That alley isn't in this town.";
            }
            if (OwnsAlley(a))
            {
                return a.Name + " is already yours.";
            }
            if (!State.PlayerHero.CanFight)
            {
                return "You're too badly hurt to fight.";
            }
            return "";
        }

        // ---------------- SCENE PLANS ----------------

        /// <summary>
        /// Prepare the plan for prying <paramref name="heroId"/> out of this town's gaol.
        /// The shares: you and the prisoner against the gaolers and the town's watch (more
        /// of both where your name here is hot). Deterministic in the encounter.
        /// </summary>
        public BattlePlan PreparePrisonBreak(string heroId)
        {
            // Throws rather than failing, so callers are expected to check PrisonBreakReason
            // first.
            string why = PrisonBreakReason(heroId);
            if (why.Length > 0)
            {
                throw new InvalidOperationException(why);
            }
            Settlement s = C.CurrentSettlement();
            Hero prisoner = State.Heroes.Get(heroId);
            List<ValueTuple<string, UnitDef, Hero>> mine = new List<ValueTuple<string, UnitDef, Hero>>();
            // The town's local unit, used as a fallback for pieces that cannot walk the streets.
            UnitDef towner = C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
            // The prisoner's own piece when it walks the streets, else the town's local.
            UnitDef pLead = Campaign.WalksTheStreets(C.UnitDef(prisoner.UnitId)) ? C.UnitDef(prisoner.UnitId) : towner;
            // The prisoner fights on the player's side, and the Hero reference lets CrimePlan copy
            // their loadout when their own unit is used.
            mine.Add(ValueTuple.Create(TownVisitRoles.Named("visit.prisoner", prisoner.Id), pLead, prisoner));
            UnitDef gaol = CrimeGuardUnit(s);
            // The same guard unit fills both the gaolers and the watch; only their group names
            // differ.
            bool hot = C.CrimeTierWith(s) >= CrimeTier.Wanted;
            // For example, a castle where the player is at least Wanted gets 7 gaolers and 6
            // watchmen. With the hidden local that CrimePlan adds, that is 14 defenders against
            // the player and the prisoner.
            int gaolers = (s.Type == SettlementType.Castle ? 5 : 4) + (hot ? 2 : 0);

            List<ValueTuple<string, UnitDef>> theirs = new List<ValueTuple<string, UnitDef>>();
            for (int i = 0; i < gaolers; i++)
            {
                theirs.Add(ValueTuple.Create("visit.gaolguard", gaol));
            }
            // The town's watch, more of them when your name here is hot.
            for (int i = 0; i < (hot ? 6 : 4); i++)
            {
                theirs.Add(ValueTuple.Create("visit.watch", gaol));
            }
            // The mission "prison:" + prisoner id is what CompleteCrimeMission later cuts back to
            // the id.
            return CrimePlan(s, "prison:" + prisoner.Id, mine, theirs);
        }

        /// <summary>
        /// Prepare the plan for taking <paramref name="alleyId"/>. The shares: you and up to
        /// two of your companions who walk the streets, against the gang that holds the
        /// alley (its leader and at least two of its men). Deterministic in the encounter.
        /// </summary>
        public BattlePlan PrepareAlleyFight(string alleyId)
        {
            string why = AlleyFightReason(alleyId);
            if (why.Length > 0)
            {
                throw new InvalidOperationException(why);
            }
            Settlement s = C.CurrentSettlement();
            AlleyState a = Alley(alleyId);
            Party party = State.PlayerParty;
            List<ValueTuple<string, UnitDef, Hero>> mine = new List<ValueTuple<string, UnitDef, Hero>>();
            // Picks at most two fit, present companions whose units can walk the streets, highest
            // level first and ordinal id on ties; the player is left out because CrimePlan adds
            // them separately.
            foreach (Hero h in party.Troops.Heroes.Select(id => State.Heroes.Get(id)).Where(h => h != null && !h.IsPlayer && h.CanFight && Campaign.IsPresentPartyHero(party, h) && Campaign.WalksTheStreets(C.UnitDef(h.UnitId))).OrderByDescending(h => h.Level).ThenBy(h => h.Id, StringComparer.Ordinal).Take(2))
            {
                mine.Add(ValueTuple.Create(TownVisitRoles.Named("visit.follower", h.Id), C.UnitDef(h.UnitId), h));
            }

            // The gang's pieces: drawn from the thug units that walk the streets, led by the
            // first gang-leader unit that does.
            UnitDef muscle = ThugUnits.Select(C.UnitDef).FirstOrDefault(Campaign.WalksTheStreets) ?? C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
            // Seeded by alley id alone, so the same alley draws the same men every time until its
            // gang size changes.
            Random r = new Random(Campaign.StableSeed("gangfolk:" + a.Id));
            List<UnitDef> drawn = ThugUnits.Select(C.UnitDef).Where(Campaign.WalksTheStreets).ToList();
            if (drawn.Count == 0)
            {
                drawn.Add(muscle);
            }
            UnitDef boss = GangLeaderUnits.Select(C.UnitDef).FirstOrDefault(Campaign.WalksTheStreets) ?? muscle;
            List<ValueTuple<string, UnitDef>> other = new List<ValueTuple<string, UnitDef>> { ValueTuple.Create("visit.gangleader", boss) };
            // At least two men besides the leader. For example, GangSize 5 gives the leader, five
            // men and CrimePlan's hidden local, seven defenders against the player and up to two
            // companions.
            for (int i = 0; i < Math.Max(2, a.GangSize); i++)
            {
                other.Add(ValueTuple.Create("visit.gang", drawn[r.Next(drawn.Count)]));
            }
            // The mission "alley:" + alley id is read back in CompleteCrimeMission by cutting off
            // the prefix.
            return CrimePlan(s, "alley:" + a.Id, mine, other);
        }

        /// <summary>The place's guard: the highest unit of its culture, tier 2 to 4, that
        /// walks the streets, has no special role and is not an odd guard; else the highest
        /// such unit of any tier; else the town's local.</summary>
        internal UnitDef CrimeGuardUnit(Settlement s)
        {
            // Candidates must share the settlement's culture, walk the streets, be infantry and be
            // absent from OddGuards, sorted by tier and then ordinal id.
            List<UnitDef> caste = Content.Units
                .Where(u => u.Culture == s.CultureId && Campaign.WalksTheStreets(u) && u.Role == TroopRole.Infantry && !OddGuards.Contains(u.Id))
                .OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            // Last in that order means the highest tier, ties going to the greatest id. For
            // example, tiers 1, 3 and 5 give the tier 3 unit; with only tier 5 the fallback picks
            // it; with none the town's local is used.
            return caste.Where(u => u.Tier >= 2 && u.Tier <= 4).LastOrDefault()
                ?? caste.LastOrDefault()
                ?? C.TownVisitLocal(s, C.UnitDef(State.PlayerHero.UnitId));
        }

        /// <summary>One plan for every scene in this file: <paramref name="withHero"/> puts
        /// you on your side; without it your side fights without you.</summary>
        internal BattlePlan CrimePlan(Settlement s, string mission, List<ValueTuple<string, UnitDef, Hero>> mine, List<ValueTuple<string, UnitDef>> theirs, bool withHero = true)
        {
            Hero hero = State.PlayerHero;
            UnitDef heroDef = C.UnitDef(hero.UnitId);
            // Every crime scene uses this one fixed map.
            BattleMapDef map = Content.BattleMaps.Get("map.bannerlord_siege_v1");
            // The id joins the settlement and the current minute, and the player always attacks,
            // even when defending a crowd at an execution.
            Encounter e = new Encounter
            {
                Id = "crime." + s.Id + "." + State.Clock.Minute.ToString(CultureInfo.InvariantCulture),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.TownVisit, Biome = "town",
                PlayerInvolved = true, PlayerSide = BattleSide.Attacker,
                Mission = mission, AttemptCounter = 1, ExpectedRevision = State.Revision,
                BattleMapId = map.Id, Phase = EncounterPhase.Preparing
            };
            // Only a single attempt is built, so the attempt id ends in #1.
            e.CurrentAttemptId = e.Id + "#1";
            BattleManifest m = new BattleManifest { EncounterId = e.Id, AttemptId = e.CurrentAttemptId };
            if (withHero)
            {
                // The player is combatant 1 when present; CompleteCrimeMission later reads
                // HeroDown for this piece's fate.
                m.Combatants.Add(new Combatant {
                    Id = 1, Side = BattleSide.Attacker, PartyId = State.PlayerPartyId, UnitId = hero.UnitId,
                    HeroId = hero.Id, Loadout = Campaign.CopyHeroLoadout(hero.Loadout), EquipmentStats = hero.Loadout == null ? null : C.HeroEquipmentStats(hero), Role = heroDef.Role,
                    Tier = heroDef.Tier, Slots = 1, Workload = heroDef.Workload, Group = "visit.hero"
                });
            }
            foreach (ValueTuple<string, UnitDef, Hero> x in mine)
            {
                // Ids run on from the current count, so ids stay consecutive from 1 whether or not
                // the player piece was added.
                m.Combatants.Add(new Combatant
                {
                    Id = m.Combatants.Count + 1, Side = BattleSide.Attacker, PartyId = "", UnitId = x.Item2.Id,
                    HeroId = "", Loadout = x.Item3 != null && x.Item2.Id == x.Item3.UnitId ? Campaign.CopyHeroLoadout(x.Item3.Loadout) : null,
                    Role = x.Item2.Role, Tier = x.Item2.Tier, Slots = 1, Workload = x.Item2.Workload,
                    Group = x.Item1
                });
            }
            int mineN = m.Combatants.Count;
            // Their side: whoever the scene sets against you, plus the town's local, hidden.
            foreach (ValueTuple<string, UnitDef> x in theirs)
            {
                m.Combatants.Add(new Combatant
                {
                    Id = m.Combatants.Count + 1, Side = BattleSide.Defender, PartyId = "", UnitId = x.Item2.Id,
                    HeroId = "", Role = x.Item2.Role, Tier = x.Item2.Tier, Slots = 1, Workload = x.Item2.Workload,
                    Group = x.Item1
                });
            }
            // Every scene also sets one town local against the player in the hidden group, so the
            // defenders always number one more than the scene's own list.
            UnitDef local = C.TownVisitLocal(s, heroDef);
            m.Combatants.Add(new Combatant {
                Id = m.Combatants.Count + 1, Side = BattleSide.Defender, PartyId = "", UnitId = local.Id,
                HeroId = "", Role = local.Role, Tier = local.Tier, Slots = 1, Workload = local.Workload,
                Group = "visit.hidden"
            });
            int theirsN = m.Combatants.Count - mineN;
            // Allowances equal each side's full count and the budget is their sum, so every piece
            // can be on the field at once. For example, a prison break in a town that is not hot
            // gives 2 attackers against 4 + 4 + 1 = 9 defenders, budget 11.
            m.AttackerAllowance = mineN;
            m.DefenderAllowance = theirsN;
            m.Budget = mineN + theirsN;
            e.Manifest = m;
            return new BattlePlan
            {
                Encounter = e, Manifest = m, Budget = mineN + theirsN,
                PlayerSide = BattleSide.Attacker, PlayerSideAllowance = mineN, EnemySideAllowance = theirsN,
                Map = map, MapIsStandIn = false, Config = ReinforcementConfig.FromRules(Rules, mineN + theirsN),
                SuggestedInitial = m.Combatants.Where(c => c.Side == BattleSide.Attacker).Select(c => c.Id).ToList(),
                EnemyInitial = m.Combatants.Where(c => c.Side == BattleSide.Defender).Select(c => c.Id).ToList()
            };
        }

        /// <summary>
        /// Prepare the plan for a named prisoner's execution (see
        /// <see cref="Campaign.ExecuteReason"/>), held in the town or castle you are in, or
        /// the nearest one. Your side is you (or the place's executioner when you cannot
        /// fight) and a crowd of the town's folk with a guard among every five; their side
        /// is the condemned in his own gear.
        /// </summary>
        public BattlePlan PrepareExecutionScene(string heroId, bool inDungeon)
        {
            string why = C.ExecuteReason(heroId, inDungeon);
            if (why.Length > 0)
            {
                throw new InvalidOperationException(why);
            }
            Hero prisoner = State.Heroes.Get(heroId);
            Party party = State.PlayerParty;
            // Always in a town or castle: the one you are in, or the nearest.
            Settlement venue = C.CurrentSettlement();
            // Any settlement that is neither a town nor a castle is replaced by the town or castle
            // nearest to the player party, ordinal id breaking distance ties.
            if (venue == null || venue.Type != SettlementType.Town && venue.Type != SettlementType.Castle)
            {
                venue = State.Settlements.Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                    .OrderBy(s => Vec2.Distance(s.Position, party.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            }
            if (venue == null)
            {
                throw new InvalidOperationException("There is no town or castle to hold it in.");
            }
            Hero hero = State.PlayerHero;
            UnitDef don = C.TownVisitLocal(venue, C.UnitDef(hero.UnitId));

            List<ValueTuple<string, UnitDef, Hero>> mine = new List<ValueTuple<string, UnitDef, Hero>>();
            // When the player cannot fight or their unit cannot walk the streets, the place's
            // guard stands in as executioner, and CrimePlan is called without the player piece.
            if (!hero.CanFight || !Campaign.WalksTheStreets(C.UnitDef(hero.UnitId)))
            {
                mine.Add(ValueTuple.Create("visit.executioner", CrimeGuardUnit(venue), (Hero)null));
            }

            // The civilian folk that can walk the streets; when none can, the town's local stands
            // in for all of them.
            var civilians = TownCivilians.Select(x => C.UnitDef(x.Item1)).Where(Campaign.WalksTheStreets).ToList();
            if (civilians.Count == 0)
            {
                civilians.Add(don);
            }
            // Seeded by venue id, so the same venue always draws the same crowd.
            Random cr = new Random(Campaign.StableSeed("crowd:" + venue.Id));
            for (int i = 0; i < 16; i++)
            {
                // Every fifth of the crowd is one of the place's guards; the rest are its folk.
                mine.Add(ValueTuple.Create("visit.crowd", i % 5 == 4 ? CrimeGuardUnit(venue) : civilians[cr.Next(civilians.Count)], (Hero)null));
            }
            // The condemned is the only scene defender, using their own unit if it can walk the
            // streets and the local otherwise; with the hidden local there are two defenders.
            List<ValueTuple<string, UnitDef>> theirs = new List<ValueTuple<string, UnitDef>> { ValueTuple.Create(TownVisitRoles.Named("visit.condemned", prisoner.Id), Campaign.WalksTheStreets(C.UnitDef(prisoner.UnitId)) ? C.UnitDef(prisoner.UnitId) : don) };
            // The mission carries the prisoner id, dungeon or party, and the venue id;
            // CompleteCrimeMission reads back the first two.
            BattlePlan p = CrimePlan(venue, "execution:" + prisoner.Id + ":" + (inDungeon ? "dungeon" : "party") + ":" + venue.Id, mine, theirs, hero.CanFight && Campaign.WalksTheStreets(C.UnitDef(hero.UnitId)));
            // The condemned carries his own loadout.
            Combatant corpse = p.Manifest.Combatants.FirstOrDefault(c => c.Side == BattleSide.Defender && c.Group.StartsWith("visit.condemned", StringComparison.Ordinal));
            if (corpse != null)
            {
                corpse.Loadout = Campaign.CopyHeroLoadout(prisoner.Loadout);
            }
            return p;
        }

        // ---------------- COMMITTING ----------------

        /// <summary>Score a crime scene by its mission: an execution is carried out; a prison
        /// break adds crime for guards struck down and for the attempt, and frees the
        /// prisoner on success or lands you in the dungeon if you fall; an alley fight takes
        /// the alley on success or costs you part of your purse if you fall.</summary>
        public CommandResult CompleteCrimeMission(string mission, CrimeMissionResult r)
        {
            if (string.IsNullOrEmpty(mission) || r == null)
            {
                return CommandResult.Fail("Nothing happened.");
            }
            if (mission.StartsWith("execution:", StringComparison.Ordinal))
            {
                string[] mp = mission.Split(':');   // "execution:<heroId>:<where>:<venueId>"
                // Execution ignores the result's fields and the current settlement, and is carried
                // out through ExecutePrisoner with the dungeon flag decoded from the third part.
                return mp.Length < 3 ? CommandResult.Fail("Nothing happened.") : C.ExecutePrisoner(mp[1], mp[2] == "dungeon");
            }
            Settlement s = C.CurrentSettlement();
            if (s == null)
            {
                return CommandResult.Fail("You've left the town.");
            }
            // Every crime below is charged to the faction this settlement's crime belongs to.
            string faction = C.CrimeFactionOf(s);

            if (mission.StartsWith("prison:", StringComparison.Ordinal))
            {
                // Cuts off the seven-character "prison:" prefix to get the prisoner id.
                Hero h = State.Heroes.Get(mission.Substring(7));
                if (r.GuardsDowned > 0)
                {
                    // Three crime per guard struck down, charged whatever the outcome: four guards
                    // give 12.
                    C.AddCrime(faction, 3.0 * r.GuardsDowned, r.GuardsDowned + " of the guards struck down in " + s.Name, s.Id);
                }
                // Falling is handled before success, so a downed player never frees the prisoner
                // even when the result also reports success.
                if (r.HeroDown)
                {
                    C.AddCrime(faction, 12.0, "trying to break " + (h?.Name ?? "a prisoner") + " out of " + s.Name, s.Id);
                    CapturePlayerInDungeon(s);
                    return CommandResult.Fail("The guards overpower you. You wake in a cell in " + s.Name + "'s dungeon; your party has scattered.");
                }
                // Success counts only while the hero is still captive in this settlement; the
                // guard crime above plus 25 here means two guards struck down give 31 in all.
                if (r.Success && h != null && h.State == HeroState.Captive && h.CaptorSettlementId == s.Id)
                {
                    C.AddCrime(faction, 25.0, "breaking " + h.Name + " out of " + s.Name, h.Id, s.Id);
                    C.TrainRoguery(60.0);
                    OutcomeCommitter.ReleaseHero(C, h, "broken out of " + s.Name + " by you");
                    string tail;
                    // Checked after ReleaseHero: a released member of the player's clan is taken
                    // out of every party's hero list before joining the player, so they are listed
                    // in one party only.
                    if (h.ClanId == State.PlayerClanId && h.State == HeroState.Active)
                    {
                        foreach (Party p in State.Parties)
                        {
                            p.Troops.Heroes.Remove(h.Id);
                        }
                        C.JoinCompanionToPlayerParty(h);
                        tail = h.Name + " is back with your party.";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(h.ClanId))
                        {
                            // Anyone else makes for home, and their clan, if they have one, gains
                            // 15 relation with the player's clan.
                            C.AdjustClanRelation(State.PlayerClanId, h.ClanId, 15);
                        }
                        tail = h.Name + " thanks you and makes for home. " + (State.Clans.Get(h.ClanId)?.Name ?? "Their clan") + " will not forget it.";
                    }
                    // The disguise is dropped and the party leaves the town before time states are
                    // refreshed.
                    State.Crime.DisguisedSettlementId = "";
                    C.LeaveSettlementInternal(State.PlayerParty);
                    C.UpdatePlayerTimeStates();
                    State.AddLog(LogCategory.Captivity, "You broke " + h.Name + " out of " + s.Name + ".", h.Id, s.Id);
                    State.Touch();
                    return CommandResult.Success("You slip out of " + s.Name + " with " + h.Name + " before the alarm spreads. " + tail);
                }
                // Failing quietly with the alarm up costs 12 crime; in disguise the player is also
                // thrown out of town, otherwise they stay.
                if (r.Alarm)
                {
                    C.AddCrime(faction, 12.0, "trying to break " + (h?.Name ?? "a prisoner") + " out of " + s.Name, s.Id);
                    if (C.InDisguise)
                    {
                        State.Crime.DisguisedSettlementId = "";
                        C.LeaveSettlementInternal(State.PlayerParty);
                        C.UpdatePlayerTimeStates();
                        return CommandResult.Fail("The alarm is up and your disguise with it: you flee " + s.Name + ".");
                    }
                    return CommandResult.Fail("The alarm was raised. " + (h?.Name ?? "The prisoner") + " is still in the cells.");
                }
                // No alarm, no fall and no success leaves everything as it was.
                return CommandResult.Success("You leave the gaol be, for now.");
            }

            if (mission.StartsWith("alley:", StringComparison.Ordinal))
            {
                // Cuts off the six-character "alley:" prefix to get the alley id.
                AlleyState a = Alley(mission.Substring(6));
                if (a == null)
                {
                    return CommandResult.Fail("That alley is gone.");
                }
                if (r.HeroDown)
                {
                    long purse = State.PlayerClan?.Gold ?? 0;
                    // A tenth of the clan's gold, capped at 500 and never negative: 3,000 loses
                    // 300, 8,000 loses 500, and 9 loses nothing, so no transaction is made.
                    long taken = Math.Min(500, Math.Max(0, purse / 10));
                    if (taken > 0)
                    {
                        State.Transact(State.PlayerClan, -taken, LedgerAccount.Other, "Robbed by " + a.GangName + " in " + s.Name, false);
                    }
                    // Health is cut to at most 0.30, never raised.
                    State.PlayerHero.Health = Math.Min(State.PlayerHero.Health, 0.30);
                    State.Touch();
                    return CommandResult.Fail(a.GangName.Substring(0, 1).ToUpperInvariant() + a.GangName.Substring(1) + " beat you senseless and empty your purse" + (taken > 0 ? " (" + taken.ToString("N0") + " denars)" : "") + ".");
                }
                if (r.Success)
                {
                    string was = a.GangName;
                    // The alley changes hands with no overseer, so it earns nothing until
                    // AssignOverseer; the gang's name and size stay on the alley.
                    a.OwnerClanId = State.PlayerClanId;
                    a.OverseerHeroId = "";
                    a.TakenDay = State.Clock.Day;
                    // Five days of grace before a rival can roll for it.
                    a.ChallengeDay = State.Clock.Day + 5;
                    C.TrainRoguery(40.0);
                    State.AddLog(LogCategory.Info, "You took " + a.Name + " in " + s.Name + " from " + was + ".", s.Id);
                    State.Touch();
                    return CommandResult.Success(a.GangLeaderName + " yields. " + a.Name + " is yours: put a companion in charge of it to collect its takings.");
                }
                // Neither fall nor success: the alley stays with its gang.
                return CommandResult.Success("You leave " + a.Name + " to " + a.GangName + ", for now.");
            }

            return CommandResult.Fail("Nothing happened.");
        }

        /// <summary>You went down fighting for a prisoner: you wake in this place's dungeon
        /// and your party is disbanded.</summary>
        internal void CapturePlayerInDungeon(Settlement s)
        {
            Hero h = State.PlayerHero;
            Party p = State.PlayerParty;
            // Disguise and gate markers are cleared before anything else, then the party leaves
            // the town while still marked as inside it.
            State.Crime.DisguisedSettlementId = "";
            State.Crime.GateSettlementId = "";
            if (p != null && p.State == PartyState.InSettlement)
            {
                C.LeaveSettlementInternal(p);
            }
            // The player loses every party and governor role before being taken out of the party.
            C.ClearHeroRoleAssignments(h.Id);
            C.ClearHeroGovernorAssignments(h.Id);
            if (p != null)
            {
                p.Troops.Heroes.Remove(h.Id);
            }
            h.PartyId = "";
            h.SettlementId = "";
            // Captivity is recorded twice, on the hero and on the player record, both naming this
            // settlement as captor and no captor party.
            h.State = HeroState.Captive;
            h.CaptorPartyId = "";
            h.CaptorSettlementId = s.Id;
            h.CaptiveSinceMinute = State.Clock.Minute;
            // The player is added to the settlement's prisoner list only once.
            if (!s.Prisoners.Heroes.Contains(h.Id))
            {
                s.Prisoners.Heroes.Add(h.Id);
            }
            State.Player.Activity = PlayerActivity.Captive;
            State.Player.CaptorPartyId = "";
            State.Player.CaptorSettlementId = s.Id;
            State.Player.CaptiveSinceMinute = State.Clock.Minute;
            // Captivity length uses the lords' maximum from the rules.
            State.Player.CaptivityMaxDays = Rules.LordMaxCaptivityDays;
            // A party that still exists is emptied of troops, prisoners, cargo and food, marked
            // disbanded and given no orders.
            if (p != null && p.State != PartyState.Destroyed)
            {
                p.Troops.Stacks.Clear();
                p.Prisoners.Stacks.Clear();
                p.Cargo.Clear();
                p.Food = 0;
                p.State = PartyState.Disbanded;
                C.ClearOrder(p);
            }
            State.AddLog(LogCategory.Captivity, "You were thrown into the dungeon of " + s.Name + ".", s.Id);
            C.Raise(CampaignEventKind.Captured, "You have been thrown into the dungeon of " + s.Name + ".", true, s.Id);
            // Runs after the party is disbanded, so companions left without a party are handled
            // last.
            C.RecoverSeparatedCompanions();
            State.Touch();
        }
    }
}
