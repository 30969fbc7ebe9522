/*
 * Developer-only smithy commands: add or clear materials, set a hero's Smithing, restore stamina,
 * unlock every part, and reroll the current town's crafting orders. Each command first calls
 * DeveloperSmithingReason and returns Fail with that reason, changing nothing, when it is
 * non-empty. Each successful command ends in DeveloperDone, which logs the message and touches the
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Gates the forge-side developer commands — nothing in the
    /// campaign's own systems should trust the UI to hide these. Extracted
    /// from <see cref="Campaign" /> behind a host reference.</summary>
    internal sealed class SmithingDeveloperSystem
    {
        /// <summary>
        /// Host campaign supplying state and smithy helpers.
        /// </summary>
        private readonly Campaign C;

        internal SmithingDeveloperSystem(Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;
/// <summary>
/// Checks run in order: developer tools enabled at creation, then the smithy, then the smith check,
/// which runs only when a hero id is given.
/// </summary>
public string DeveloperSmithingReason(string heroId = null)
        {
            if (!State.DeveloperTools)
            {
                return "Developer tools were not enabled when this campaign was created.";
            }

            string reason = C.SmithyReason();
            return reason.Length > 0 ? reason : heroId == null ? "" : C.SmithReason(heroId);
        }

public CommandResult DeveloperAddSmithingMaterials()
        {
            string reason = DeveloperSmithingReason();
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Party party = State.PlayerParty;
            int added = 0;
            foreach (SmithingMaterial material in Smithing.AllMaterials)
            {
                // Cargo materials always receive 10. Others are topped up toward 999, at most 10
                // at a time: holding 995 gives room 4, and 999 or more gives 0, so that material
                // is skipped.
                int room = Smithing.IsCargoMaterial(material) ? 10 : Math.Max(0, Math.Min(10, 999 - C.MaterialCount(party, material)));
                if (room > 0)
                {
                    C.AddMaterial(party, material, room);
                    added += room;
                }
            }

            // The command fails only when no material at all received any room.
            return added == 0 ? CommandResult.Fail("Your party already carries as many smithing materials as it can.") : DeveloperDone("Developer: added " + 10 + " of each smithing material.");
        }

public CommandResult DeveloperClearSmithingMaterials()
        {
            string reason = DeveloperSmithingReason();
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Party party = State.PlayerParty;
            int cleared = 0;
            foreach (SmithingMaterial material in Smithing.AllMaterials)
            {
                int count = C.MaterialCount(party, material);
                if (count > 0)
                {
                    // Clearing is done by adding the negative of the current count.
                    C.AddMaterial(party, material, -count);
                    cleared += count;
                }
            }

            return cleared == 0 ? CommandResult.Fail("Your party carries no smithing materials.") : DeveloperDone("Developer: removed all " + cleared + " smithing materials.");
        }

public CommandResult DeveloperSetSmithingSkill(string heroId, int level)
        {
            string reason = DeveloperSmithingReason(heroId);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Hero hero = State.Heroes.Require(heroId);
            // The level is clamped to 0..300 before comparing, so asking for 500 on a hero already
            // at 300 reports "already has".
            level = Math.Max(0, Math.Min(300, level));
            if (hero.Skill("smithing") == level)
            {
                return CommandResult.Fail(hero.Name + " already has " + level + " Smithing.");
            }

            // Any stored XP and remainders for Smithing are dropped so earlier progress doesn't
            // carry into the new level; ?. tolerates missing dictionaries.
            hero.Skills["smithing"] = level;
            hero.SkillXp?.Remove("smithing");
            hero.SkillXpRemainders?.Remove("smithing");
            return DeveloperDone("Developer: " + hero.Name + "'s Smithing is now " + level + ".", hero.Id);
        }

public CommandResult DeveloperRestoreSmithingStamina(string heroId)
        {
            string reason = DeveloperSmithingReason(heroId);
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Hero hero = State.Heroes.Require(heroId);
            // Full stamina means the hero has no entry; removing the entry restores it, and a
            // missing entry or dictionary means already full.
            if (State.Smithing.Stamina == null || !State.Smithing.Stamina.Remove(hero.Id))
            {
                return CommandResult.Fail(hero.Name + " already has full stamina.");
            }

            return DeveloperDone("Developer: " + hero.Name + "'s stamina is full.", hero.Id);
        }

public CommandResult DeveloperLearnAllSmithingParts()
        {
            string reason = DeveloperSmithingReason();
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            // Add runs for every part, and Count tallies only the ids that were not already
            // unlocked.
            int learned = Smithing.Parts.Count(part => State.Smithing.UnlockedParts.Add(part.Id));
            return learned == 0 ? CommandResult.Fail("Every part is already learned.") : DeveloperDone("Developer: learned " + learned + " smithing parts.");
        }

public CommandResult DeveloperNewSmithingOrders()
        {
            string reason = DeveloperSmithingReason();
            if (reason.Length > 0)
            {
                return CommandResult.Fail(reason);
            }

            Settlement town = C.CurrentSettlement();
            RandomStream stream = State.Random.Get("smithing.orders");
            // All existing orders for this town are removed, then six are attempted from the named
            // "smithing.orders" random stream. CreateOrder can return null, so the message counts
            // the orders actually stored.
            State.Smithing.Orders.RemoveAll(order => order.SettlementId == town.Id);
            for (int i = 0; i < 6; i++)
            {
                CraftingOrderState order = C.CreateOrder(town, i, stream);
                if (order != null)
                {
                    State.Smithing.Orders.Add(order);
                }
            }

            return DeveloperDone("Developer: " + town.Name + " has " + State.Smithing.Orders.Count(order => order.SettlementId == town.Id) + " new crafting orders.", town.Id);
        }
/// <summary>
/// Logs with the hero or town id as a link when one is given, touches the state, and returns
/// success carrying the same message.
/// </summary>
internal CommandResult DeveloperDone(string message, string link = null)
{
            if (link == null)
            {
                State.AddLog(LogCategory.Info, message);
            }
            else
            {
                State.AddLog(LogCategory.Info, message, link);
            }

            State.Touch();
            return CommandResult.Success(message);
}
    }
}
