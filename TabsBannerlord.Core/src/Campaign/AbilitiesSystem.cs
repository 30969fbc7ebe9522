/*
 * Keeps the campaign's ability definitions and each hero's learned and battle-active ability ids.
 * Definitions sit in State.Abilities.Known, keyed by id. A hero's learned ids are in
 * Hero.Abilities and their battle-active ids in Loadout.Abilities, with at most five active at
 * once. Turning an ability on or off runs AbilityHeroReason, then AbilityToggleReason, then
 * SetAbilityActive: each reason method returns an empty string when nothing blocks the change, and
 * SetAbilityActive changes state only after that. Methods that change state call State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Special abilities. Each hero keeps a personal list of what they know (Hero.Abilities)
    /// and the abilities they can use in battle (Loadout.Abilities, set in the Wardrobe).
    /// </summary>
    internal sealed class AbilitiesSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        internal AbilitiesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Creates any missing containers so later code can use them without null checks.
        /// State.Touch runs only when something was created, so a state that is already complete is
        /// not marked changed. Known is an ordinal SortedDictionary, so definitions enumerate in
        /// ordinal id order.
        /// </summary>
        public void EnsureAbilityFields()
        {
            bool changed = false;
            if (State.Abilities == null) { State.Abilities = new AbilitiesState(); changed = true; }
            if (State.Abilities.Known == null) { State.Abilities.Known = new SortedDictionary<string, AbilityDef>(StringComparer.Ordinal); changed = true; }
            foreach (Hero hero in State.Heroes)
            {
                if (hero.Abilities == null) { hero.Abilities = new List<string>(); changed = true; }
                // Heroes with no Loadout are left without one here; LearnAbility and
                // SetAbilityActive create it when they need it.
                if (hero.Loadout != null && hero.Loadout.Abilities == null) { hero.Loadout.Abilities = new List<string>(); changed = true; }
            }
            if (changed) State.Touch();
        }

        public AbilityDef Ability(string id)
        {
            AbilityDef ability;
            // A null id or missing containers give null rather than an exception.
            return id != null && State.Abilities != null && State.Abilities.Known != null && State.Abilities.Known.TryGetValue(id, out ability) ? ability : null;
        }

        public IEnumerable<AbilityDef> KnownAbilities
        {
            get { IEnumerable<AbilityDef> known = State.Abilities == null ? null : State.Abilities.Known == null ? null : State.Abilities.Known.Values; return known ?? Enumerable.Empty<AbilityDef>(); }
        }

        public string AbilityName(string id) { AbilityDef ability = Ability(id); return ability == null ? "Unknown ability" : ability.Name; }

        /// <summary>
        /// Adds ability data. They are world data, not a
        /// character's learning, so importing never changes what anyone knows.
        /// </summary>
        public int ImportAbilities(IEnumerable<AbilityDef> abilities)
        {
            EnsureAbilityFields();
            int added = 0;
            // Null entries are skipped and the rest are sorted by ordinal id. OrderBy is stable,
            // so when two entries share an id the earlier one in the input is added and the later
            // one hits ContainsKey and is skipped.
            foreach (AbilityDef incoming in (abilities ?? Enumerable.Empty<AbilityDef>()).Where(a => a != null).OrderBy(a => a.Id, StringComparer.Ordinal))
            {
                // Existing definitions are never overwritten, and ids rejected by
                // Tournaments.IsAbilityId are ignored.
                if (!Tournaments.IsAbilityId(incoming.Id) || State.Abilities.Known.ContainsKey(incoming.Id)) continue;
                // A blank name falls back to the id without its first eight characters, the length
                // of "ability.". For example, "ability.fireball" gives "fireball".
                string name = string.IsNullOrWhiteSpace(incoming.Name) ? incoming.Id.Substring("ability.".Length) : incoming.Name.Trim();
                // Only Id and the trimmed Name are copied into a new AbilityDef; other data on the
                // incoming object is not kept.
                State.Abilities.Known[incoming.Id] = new AbilityDef { Id = incoming.Id, Name = name };
                added++;
            }
            if (added > 0) State.Touch();
            // Runs even when nothing was added.
            C.EnsureTournaments();
            return added;
        }

        public bool HeroKnowsAbility(Hero hero, string abilityId) { return hero != null && hero.Abilities != null && hero.Abilities.Contains(abilityId); }

        public bool AbilityActive(Hero hero, string abilityId) { return hero != null && hero.Loadout != null && hero.Loadout.Abilities != null && hero.Loadout.Abilities.Contains(abilityId); }

        public int ActiveAbilityCount(Hero hero) { return hero != null && hero.Loadout != null && hero.Loadout.Abilities != null ? hero.Loadout.Abilities.Count : 0; }

        public void LearnAbility(Hero hero, string abilityId)
        {
            // Unknown ability ids are ignored without an error, and learning the same ability
            // twice does nothing.
            if (hero == null || Ability(abilityId) == null) return;
            if (hero.Abilities == null) hero.Abilities = new List<string>();
            if (hero.Abilities.Contains(abilityId)) return;
            hero.Abilities.Add(abilityId);
            // A newly learned ability is switched on only if the archetype supports the wardrobe
            // and fewer than five are active. A hero with five active keeps the sixth learned but
            // off until one is switched off.
            if (Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId)) && ActiveAbilityCount(hero) < 5)
            {
                if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
                if (hero.Loadout.Abilities == null) hero.Loadout.Abilities = new List<string>();
                hero.Loadout.Abilities.Add(abilityId);
            }
            // Early returns above skip Touch, so nothing is marked changed when nothing changed.
            State.Touch();
        }

        /// <summary>
        /// Why the player's hero cannot manage an ability right now. Empty when there is no
        /// reason.
        /// </summary>
        public string AbilityHeroReason(string heroId)
        {
            // EntityTable.Add rejects empty ids, so a null heroId mapped to "" finds no hero and
            // fails the first check.
            Hero hero = State.Heroes.Get(heroId ?? "");
            // The checks run in a fixed order, and the player sees only the first failing reason.
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero))) return "Pick yourself or a companion.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || State.Player.Activity == PlayerActivity.InBattle) return "Deal with the encounter first.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "They have to be in your party for that.";
            if (!Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId))) return "This archetype can't use special abilities.";
            return "";
        }

        public string AbilityToggleReason(string heroId, string abilityId, bool on)
        {
            string reason = AbilityHeroReason(heroId);
            if (reason.Length > 0) return reason;
            // Require cannot throw here, because AbilityHeroReason already returned an empty
            // string, which means the hero was found.
            Hero hero = State.Heroes.Require(heroId);
            if (Ability(abilityId) == null) return "Unknown ability.";
            if (!HeroKnowsAbility(hero, abilityId)) return hero.Name + " has not learned " + AbilityName(abilityId) + ".";
            bool active = AbilityActive(hero, abilityId);
            if (on && active) return AbilityName(abilityId) + " is already on.";
            if (!on && !active) return AbilityName(abilityId) + " is already off.";
            // The same cap of five that LearnAbility uses for automatic activation.
            if (on && ActiveAbilityCount(hero) >= 5) return "A hero can use at most " + 5 + " abilities at once. Switch one off first.";
            return "";
        }

        public CommandResult SetAbilityActive(string heroId, string abilityId, bool on)
        {
            string reason = AbilityToggleReason(heroId, abilityId, on);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            if (hero.Loadout == null) hero.Loadout = new HeroEquipmentState();
            if (hero.Loadout.Abilities == null) hero.Loadout.Abilities = new List<string>();
            // Add does not check for duplicates; the "already on" check in AbilityToggleReason
            // keeps an id from being listed twice.
            if (on) hero.Loadout.Abilities.Add(abilityId);
            else hero.Loadout.Abilities.Remove(abilityId);
            string message = hero.Name + (on ? " will use " : " will no longer use ") + AbilityName(abilityId) + " in battle.";
            // The log entry carries the hero id along with the message.
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
