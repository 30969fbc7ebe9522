/*
 * Checks every hero's character-creation record in a campaign and returns one readable error per
 * broken rule, so a single pass reports all problems instead of the first. Check walks the heroes,
 * confirms the record belongs to a player hero, then branches: records with life stages go to
 * CheckLifeStages, and the others must name a known background, training and trait. Both paths
 * then check culture, archetype and banner choices. CheckLifeStages stops early once the story or
 * age is bad, because its later checks depend on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// The rules save validation enforces for a character's origin.
    /// </summary>
    public static class CharacterCreationValidation
    {
        /// <summary>Every problem with these characters' origins.</summary>
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            // A null state or hero list is treated as having nothing to check and yields an empty
            // list.
            if (state?.Heroes == null) return errors;
            foreach (Hero hero in state.Heroes)
            {
                CharacterCreationState origin = hero?.Creation;
                if (origin == null)
                {
                    // A hero without a creation record passes unless it still holds origin focus,
                    // which only a record could have granted.
                    if (hero != null && hero.OriginFocus != 0)
                        errors.Add("hero development " + hero.Id + " has creation focus without a character origin");
                    continue;
                }
                string label = "character origin " + hero.Id;
                // Passes either the current player hero (matching id, IsPlayer, Player occupation)
                // or a dead former player (Player occupation but not IsPlayer and not the current
                // id); any other owner is an error.
                if (!(hero.State == HeroState.Dead && !hero.IsPlayer && hero.Occupation == HeroOccupation.Player
                        && hero.Id != state.PlayerHeroId)
                    && (hero.Id != state.PlayerHeroId || !hero.IsPlayer || hero.Occupation != HeroOccupation.Player))
                    errors.Add(label + " belongs to a non-player hero");

                if (origin.HasLifeStages)
                {
                    CheckLifeStages(state, hero, origin, label, errors);
                }
                else
                {
                    // The three ids are looked up in the CharacterCreation catalogs by exact
                    // match.
                    if (!CharacterCreation.Backgrounds.Any(x => x.Id == origin.BackgroundId))
                        errors.Add(label + " has an unknown background");
                    if (!CharacterCreation.Trainings.Any(x => x.Id == origin.TrainingId))
                        errors.Add(label + " has an unknown training");
                    if (!CharacterCreation.Traits.Any(x => x.Id == origin.TraitId))
                        errors.Add(label + " has an unknown trait");
                    // Creation focus comes from a character's life story, alone, and only exists if they have one.
                    if (hero.OriginFocus != 0)
                        errors.Add(label + " has creation focus without life stages");
                }
                if (string.IsNullOrWhiteSpace(origin.CultureId)) errors.Add(label + " has no culture");
                if (string.IsNullOrWhiteSpace(origin.ArchetypeId)) errors.Add(label + " has no archetype");
                if (!CharacterCreation.IsBannerColor(origin.BannerColor))
                    errors.Add(label + " has an unknown banner color");
                if (!CharacterCreation.IsEmblemColor(origin.BannerEmblemColor))
                    errors.Add(label + " has an unknown emblem color");
                if (!CharacterCreation.BannerSymbols.Contains(origin.BannerSymbol))
                    errors.Add(label + " has an unknown banner symbol");
            }
            return errors;
        }

        private static void CheckLifeStages(
            CampaignState state, Hero hero, CharacterCreationState origin, string label, List<string> errors)
        {
            // A character's story stands on its own: life stages take the place of a background.
            if (!string.IsNullOrEmpty(origin.BackgroundId) || !string.IsNullOrEmpty(origin.TrainingId)
                || !string.IsNullOrEmpty(origin.TraitId))
                errors.Add(label + " records both life stages and a background");
            // A non-empty reason string means the life stages are invalid; returning skips the age
            // and focus checks, which would only add noise on a broken story.
            if (CharacterCreation.LifeStagesReason(origin.LifeStages).Length > 0)
            {
                errors.Add(label + " has an invalid life story");
                return;
            }
            // A null StartingAge means the age is unknown, and the focus amounts below are derived
            // from it, so checking stops here too.
            if (CharacterCreation.StartingAge(origin.Age) == null)
            {
                errors.Add(label + " has an unknown starting age");
                return;
            }
            if (CharacterCreation.FocusReason(origin.LifeStages, origin.Age, origin.Focus).Length > 0)
                errors.Add(label + " has invalid creation focus");
            // The hero's stored focus must equal exactly what the chosen age grants.
            if (hero.OriginFocus != CharacterCreation.OriginFocus(origin.Age))
                errors.Add(label + " has a different amount of creation focus than its life story gives");
            // Null means no start was recorded, while an empty string skips the lookup below and
            // is accepted.
            if (origin.StartSettlementId == null) { errors.Add(label + " has no starting place"); return; }
            if (origin.StartSettlementId.Length > 0)
            {
                Settlement place = state.Settlements?.Get(origin.StartSettlementId);
                // The settlement must exist and must not be a hideout.
                if (place == null || place.Type == SettlementType.Hideout)
                    errors.Add(label + " began in an unknown place");
            }
        }
    }
}
