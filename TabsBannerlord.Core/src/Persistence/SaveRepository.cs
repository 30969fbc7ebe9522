/*
 * Reconciles a loaded CampaignState with the units and cultures the ContentDatabase actually
 * holds. It also declares the header, snapshot, slot-info, load-result and write-result records
 * used around it. Repairable checks whether a list of missing-content entries covers only unit and
 * culture references. Repair then rewrites those references in place across kingdoms, clans,
 * settlements, notables, heroes, parties, the player's last report, encounters and tournaments.
 * Each owner's culture is repaired before its units, so the unit substitutes chosen afterwards
 * follow the corrected culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Persistence
{
    /// <summary>
    /// Repairs campaign references to units and cultures that are no longer loaded.
    /// </summary>
    public static class SaveContentRepair
    {
        /// <summary>
        /// Returns true only when every entry begins with "unit " or "culture " (ordinal,
        /// case-sensitive). Any other kind of entry makes the save unrepairable, and an empty
        /// sequence returns true.
        /// </summary>
        public static bool Repairable(IEnumerable<string> missing)
        {
            foreach (var m in missing)
                if (!m.StartsWith("unit ", StringComparison.Ordinal)
                    && !m.StartsWith("culture ", StringComparison.Ordinal)) return false;
            return true;
        }

        // Points unit and culture ids that are no longer loaded at loaded substitutes
        // and returns a summary of what changed, or an empty string.
        public static string Repair(CampaignState s, ContentDatabase content)
        {
            // These counters feed the closing summary. cultures counts each replaced culture
            // reference, including character-creation ones; troops sums the Total of each roster
            // stack whose unit id changed.
            int cultures = 0, troops = 0;
            // The fallback is the first loaded culture, or an empty id when no culture is loaded.
            string fallback = content.Cultures.Count > 0 ? content.Cultures[0].Id : "";
            // The first loaded culture among the nearer candidates, otherwise the fallback.
            Func<string, string[], string> culture = (id, nearer) =>
            {
                // Empty ids and loaded ids pass through unchanged and are not counted.
                if (string.IsNullOrEmpty(id) || content.Cultures.Contains(id)) return id;
                cultures++;
                var near = System.Linq.Enumerable.FirstOrDefault(nearer,
                    c => !string.IsNullOrEmpty(c) && content.Cultures.Contains(c));
                return near ?? fallback;
            };
            // Gives the clan's culture only if the clan exists and that culture is loaded. An
            // unknown clan or an unloaded clan culture both yield the fallback.
            Func<string, string> clanCulture = clanId =>
            {
                var clan = s.Clans.Get(clanId ?? "");
                return clan != null && content.Cultures.Contains(clan.CultureId) ? clan.CultureId : fallback;
            };
            // A loaded id passes through. Otherwise the named culture, or the fallback culture
            // when it is not found, supplies its hero unit for heroes if that is loaded, or else
            // its basic troop. If the substitute is not loaded either, the first loaded unit is
            // taken; with no units loaded at all, the original id is kept.
            Func<string, string, bool, string> unit = (id, cultureId, hero) =>
            {
                if (string.IsNullOrEmpty(id) || content.Units.Contains(id)) return id;
                var def = content.Cultures.Get(cultureId ?? "") ?? content.Cultures.Get(fallback);
                string sub = hero && content.Units.Contains(def?.HeroUnit ?? "")
                    ? def.HeroUnit : def?.BasicTroop ?? "";
                if (!content.Units.Contains(sub))
                    return content.Units.Count > 0 ? content.Units[0].Id : id;
                return sub;
            };
            // Returns the same instance when every unit is still loaded, otherwise a copy
            // whose unloaded units are replaced by the culture's own and whose heroes all stay.
            Func<TroopRoster, string, TroopRoster> roster = (r, cultureId) =>
            {
                // A null roster, or one whose every stack is loaded, is returned as-is, so
                // unchanged rosters keep their identity and cost no copy.
                if (r == null || System.Linq.Enumerable.All(r.Stacks, st => content.Units.Contains(st.UnitId))) return r;
                var copy = new TroopRoster();
                // Heroes are copied unchanged; only stacks go through unit substitution.
                copy.Heroes.AddRange(r.Heroes);
                foreach (var st in r.Stacks)
                {
                    var id = unit(st.UnitId, cultureId, false);
                    if (id != st.UnitId) troops += st.Total;
                    copy.Add(id, st.Healthy, st.Wounded, st.Xp);
                    // PrisonerRecruitment is carried over by finding the stack again after Add and
                    // keeping the larger of its current value and the source stack's value.
                    var stack = copy.Find(id);
                    if (stack != null) stack.PrisonerRecruitment = Math.Max(stack.PrisonerRecruitment, st.PrisonerRecruitment);
                }
                return copy;
            };

            // Order matters here. Kingdoms are offered their ruler clan's culture, clans their
            // kingdom's already-repaired culture, settlements their owner clan's, notables their
            // settlement's, and heroes their clan's. Every candidate is checked against loaded
            // content before it is used.
            foreach (var k in s.Kingdoms)
                k.CultureId = culture(k.CultureId, new[] { clanCulture(k.RulerClanId) });
            foreach (var c in s.Clans)
                c.CultureId = culture(c.CultureId, new[] { s.Kingdoms.Get(c.KingdomId ?? "")?.CultureId });
            foreach (var st in s.Settlements)
            {
                st.CultureId = culture(st.CultureId, new[] { clanCulture(st.OwnerClanId) });
                // Garrison, prisoners and recruit slots all use the settlement culture repaired on
                // the line above.
                st.Garrison = roster(st.Garrison, st.CultureId);
                st.Prisoners = roster(st.Prisoners, st.CultureId);
                foreach (var slot in st.Recruits ?? new List<RecruitSlot>())
                    if (slot != null) slot.UnitId = unit(slot.UnitId, st.CultureId, false);
            }
            foreach (var n in s.Notables ?? new List<NotableState>())
                if (n != null) n.CultureId = culture(n.CultureId, new[] { s.Settlements.Get(n.SettlementId ?? "")?.CultureId });
            int heroes = 0;
            foreach (var h in s.Heroes)
            {
                h.CultureId = culture(h.CultureId, new[] { clanCulture(h.ClanId) });
                // Lords and the player are offered their culture's hero unit; every other hero
                // gets the basic troop.
                var repaired = unit(h.UnitId, h.CultureId, h.Occupation == HeroOccupation.Lord || h.IsPlayer);
                // Only a change to the hero's own unit counts toward the heroes total; archetype
                // replacements below are not counted.
                if (repaired != h.UnitId) { heroes++; h.UnitId = repaired; }
                if (h.Creation != null)
                {
                    // The creation culture's only candidate is the hero's just-repaired culture.
                    h.Creation.CultureId = culture(h.Creation.CultureId, new[] { h.CultureId });
                    h.Creation.ArchetypeId = unit(h.Creation.ArchetypeId, h.CultureId, true);
                }
            }
            foreach (var p in s.Parties)
            {
                // Both rosters of a party follow its clan's culture, or the fallback when the clan
                // is unknown or its culture is not loaded.
                var party_culture = clanCulture(p.ClanId);
                p.Troops = roster(p.Troops, party_culture);
                p.Prisoners = roster(p.Prisoners, party_culture);
            }
            if (s.Player?.LastReport?.RescuedTroops != null)
                s.Player.LastReport.RescuedTroops = roster(s.Player.LastReport.RescuedTroops, clanCulture(s.PlayerClanId));
            // Encounter combatants fall back to the default culture's troops.
            foreach (var e in s.Encounters)
                foreach (var fighter in e?.Manifest?.Combatants ?? new List<Combatant>())
                    if (fighter != null) fighter.UnitId = unit(fighter.UnitId, fallback, false);
            // Tournament fighters take the culture of the hosting town.
            foreach (var t in s.Tournaments?.Active ?? new List<TournamentState>())
            {
                var sub_field = t?.Run?.Fighters ?? new List<TournamentFighterState>();
                foreach (var f in sub_field)
                    if (f != null && !string.IsNullOrEmpty(f.UnitId))
                        f.UnitId = unit(f.UnitId, s.Settlements.Get(t.TownId ?? "")?.CultureId, false);
            }

            // With troops 12, heroes 1 and cultures 2 the result is "12 troops and 1 hero of their
            // units now serve as their culture's own; 2 cultures were swapped for ones that are
            // loaded". With nothing replaced, the result is an empty string.
            var notices = new List<string>();
            if (troops > 0) notices.Add(troops + " troops");
            if (heroes > 0) notices.Add(heroes + (heroes == 1 ? " hero" : " heroes"));
            var units_note = notices.Count == 0 ? ""
                : string.Join(" and ", notices.ToArray()) + " of their units now serve as their culture's own";
            var cultures_note = cultures == 0 ? ""
                : cultures + " cultures were swapped for ones that are loaded";
            return string.Join("; ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                new[] { units_note, cultures_note }, x => x.Length > 0)));
        }
    }
    /// <summary>
    /// Header fields describing a save, including a content manifest and a checksum string.
    /// </summary>
    public sealed class SaveHeader
    {
        public int SchemaVersion;
        public string CampaignId = "";
        public string Slot = "";
        public long Generation;
        public long Revision;
        public string SavedAtUtc = "";
        public SaveKind Kind;
        public string Description = "";
        // Campaign date in minutes at write time.
        public long CampaignMinute;
        public string PlayerName = "";
        public bool Ironman;
        public ContentManifest Content = new ContentManifest();
        public string Checksum = "";
    }

    /// <summary>
    /// Pairs a header with the save body held as a string.
    /// </summary>
    public sealed class SaveSnapshot
    {
        public SaveHeader Header;
        public string Body = "";
    }

    public sealed class SaveInfo
    {
        public string Slot = "";
        public SaveHeader Header;
        public bool Readable;
        public string Problem = "";
        public string Path = "";
    }

    // Outcome of reading one slot file. Notices are player-facing statements
    // of what the load did.
    public sealed class LoadResult
    {
        public bool Success;
        public CampaignState State;
        public SaveHeader Header;
        public bool RecoveredFromBackup;
        public bool Migrated;
        public string Error = "";
        public List<string> Notices = new List<string>();
        public List<string> MissingContent = new List<string>();
    }

    public sealed class WriteResult
    {
        public bool Success;
        public bool Stale;
        public long Generation;
        public string Error = "";
        public string Path = "";
    }
}
