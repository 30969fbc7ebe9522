/*
 * Models a wall-repair quest nested in Campaign, along with plain data types for story-event
 * cards, contact pairs, personality traits and barter. The quest finishes in one of two ways. The
 * player can deliver timber and clay to the town. Otherwise the target hero stays with the
 * player's party inside the town while Hourly counts qualifying hours until the stage becomes
 * "mended". Stage builds the town prompt for the current stage, Choose applies the picked option
 * and ends the quest, and Objectives, Summary and Places report progress from the same QuestState
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// The campaign game model: every command is parsed against state and must pass its
    /// preconditions before it mutates anything. Knowledge is per-character — a command
    /// cannot name a settlement the addressed character has not heard of.
    /// </summary>
    public sealed partial class Campaign
    {
        private sealed partial class MortarQuest : QuestTemplate
        {
            /// <summary>
            /// The same count is used for both goods in the prompt, the delivery check, the
            /// unloading and the objectives, so changing it changes all of them together.
            /// </summary>
            private const int MaterialCount = 4;

            /// <summary>
            /// An hour counts only when all checks pass. A failed check skips that hour but keeps
            /// the hours already earned. With Needed at 24, the 24th qualifying hour sets "mended"
            /// and logs once. Later calls stop at the stage check.
            /// </summary>
            public override void Hourly(Campaign c, QuestState q)
            {
                // Every hour the engineer spends in the town counts; enough of them mend the walls.
                if (q.Stage != "supervise")
                    return;
                Party party = c.State.PlayerParty;
                if (party == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != q.TargetSettlementId)
                    return;
                Hero engineer = c.State.Heroes.Get(q.TargetHeroId);
                if (engineer == null || engineer.PartyId != party.Id || engineer.State != HeroState.Active)
                    return;
                q.Hours++;
                if (q.Hours >= q.Needed)
                {
                    q.Stage = "mended";
                    Campaign.QuestLog(c, q, engineer.Name + " finished supervising the repairs.");
                }
            }

            /// <summary>
            /// Returns null when the context is not at the target settlement, and for any stage
            /// other than "bring" or "mended", such as "supervise".
            /// </summary>
            public override StoryPrompt Stage(Campaign c, QuestState q, QuestContext ctx)
            {
                if (!Campaign.QuestTemplate.At(ctx, q.TargetSettlementId))
                    return null;
                if (q.Stage == "bring")
                {
                    Party party = c.State.PlayerParty;
                    // When enough of both goods is carried, the deliver option gets an empty third
                    // argument. Otherwise it gets a note of the timber and clay currently carried.
                    bool have = c.CargoCount(party, "good.timber") >= MaterialCount
                        && c.CargoCount(party, "good.clay") >= MaterialCount;
                    StoryPrompt prompt = Campaign.QuestTemplate.Prompt(q, q.GiverName, "", "Did you bring the timber and the clay?");
                    prompt.Options.Add(Campaign.QuestTemplate.Option("deliver",
                        "Unload " + MaterialCount + " timber and " + MaterialCount + " clay.", have ? "" : "You carry "
                        + c.CargoCount(party, "good.timber") + " timber and " + c.CargoCount(party, "good.clay") + " clay.",
                        "Reward: " + q.Reward + " denars."));
                    prompt.Options.Add(Campaign.QuestTemplate.Option("close", "Not yet.", "", ""));
                    return prompt;
                }
                if (q.Stage == "mended")
                {
                    StoryPrompt done = Campaign.QuestTemplate.Prompt(q, q.GiverName, "",
                        "Not a goat-sized crack left in it. " + q.TargetName + " knows their trade.");
                    done.Options.Add(Campaign.QuestTemplate.Option("collect", "Good. (" + q.Escrow + " denars)", "", ""));
                    return done;
                }
                return null;
            }

            /// <summary>
            /// "close" returns success and changes nothing. In the "bring" stage, any other option
            /// takes the delivery path. In every other stage, any option other than "close" takes
            /// the engineer path.
            /// </summary>
            public override CommandResult Choose(Campaign c, QuestState q, string option, QuestContext ctx)
            {
                if (option == "close")
                    return CommandResult.Success("");

                Settlement town = c.State.Settlements.Require(q.TargetSettlementId);
                if (q.Stage == "bring")
                {
                    Party party = c.State.PlayerParty;
                    // Cargo is checked again here because it can change between building the
                    // prompt and choosing.
                    if (c.CargoCount(party, "good.timber") < MaterialCount || c.CargoCount(party, "good.clay") < MaterialCount)
                        return CommandResult.Fail("You do not carry enough.");
                    // Unload the materials.
                    foreach (string goodId in new string[] { "good.timber", "good.clay" })
                    {
                        // Both goods need MaterialCount.
                        int need = goodId == "good.timber" ? MaterialCount : MaterialCount;
                        int left = c.CargoCount(party, goodId) - need;
                        // An exact amount removes the cargo entry instead of storing zero. For
                        // example, 6 timber leaves 2 stored, while 4 timber removes the key.
                        if (left == 0)
                            party.Cargo.Remove(goodId);
                        else
                            party.Cargo[goodId] = left;
                    }
                    // Security goes through Clamp100, but prosperity is raised with no cap. For
                    // example, security 97 becomes Clamp100(102).
                    town.Security = Campaign.Clamp100(town.Security + 5);
                    town.Prosperity += 20;
                    c.AdjustNotableRelation(q.GiverNotableId, 8, "you brought building materials");
                    // The reward amount is only named in the returned text. EndQuest receives 0 as
                    // its last argument.
                    c.EndQuest(q, QuestStatus.Succeeded, "You brought timber and clay to mend the walls of " + town.Name + ".", 0);
                    return CommandResult.Success("Reward: " + q.Reward + " denars.");
                }

                // If the engineer no longer exists, only the experience grant is skipped. The
                // security and relation gains of 8 and 10 still apply, and this path does not
                // change prosperity.
                Hero engineer = c.State.Heroes.Get(q.TargetHeroId);
                if (engineer != null)
                    c.GrantSkillExperience(engineer, "engineering", 80, true);
                town.Security = Campaign.Clamp100(town.Security + 8);
                c.AdjustNotableRelation(q.GiverNotableId, 10, "your engineer mended the walls");
                c.EndQuest(q, QuestStatus.Succeeded, q.TargetName + " supervised the repairs of " + town.Name + ".", 0);
                return CommandResult.Success("Reward: " + q.Reward + " denars.");
            }

            public override List<QuestObjective> Objectives(Campaign c, QuestState q)
            {
                // The name is null when the settlement is missing, and it then concatenates as
                // empty text.
                string town = c.State.Settlements.Get(q.TargetSettlementId)?.Name;
                if (q.Stage == "supervise" || q.Stage == "mended")
                    return new List<QuestObjective>
                    {
                        Campaign.QuestTemplate.Goal(q.TargetName + " supervises the repairs: stay in " + town + " ("
                            + Math.Min(q.Hours, q.Needed) + " / " + q.Needed + " hours)", q.Stage == "mended"),
                        Campaign.QuestTemplate.Goal("Report to " + q.GiverName, false)
                    };
                Party party = c.State.PlayerParty;
                return new List<QuestObjective>
                {
                    Campaign.QuestTemplate.Goal("Carry " + MaterialCount + " timber (" + Math.Min(MaterialCount, c.CargoCount(party, "good.timber")) + " aboard) and "
                        + MaterialCount + " clay (" + Math.Min(MaterialCount, c.CargoCount(party, "good.clay")) + " aboard)",
                        c.CargoCount(party, "good.timber") >= MaterialCount && c.CargoCount(party, "good.clay") >= MaterialCount),
                    Campaign.QuestTemplate.Goal("Deliver them to " + town, false)
                };
            }

            public override string Summary(Campaign c, QuestState q) =>
                "The walls of " + c.State.Settlements.Get(q.TargetSettlementId)?.Name + " need mending.";

            /// <summary>
            /// Yields only the target settlement.
            /// </summary>
            public override IEnumerable<string> Places(Campaign c, QuestState q)
            {
                yield return q.TargetSettlementId;
            }
        }

/// <summary>One card: the situation the text must respond to, the fixed paths, and the resolution.</summary>
        internal sealed class StoryEventDefinition
        {
            /// <summary>
            /// The string fields default to empty. Lines, Options and Resolve stay null unless a
            /// card sets them, while Prepare defaults to accepting every draw.
            /// </summary>
            public string Id = "";
            public string Context = "";
            public string Title = "";

            /// <summary>
            /// Optional per-event hook, called once when the situation is drawn. It can pick
            /// concrete parts (which caravan, which road) so the same card still varies, and it
            /// may declare the event void by returning false.
            /// </summary>
            public Func<Campaign, PendingEventState, RandomStream, bool> Prepare = (c, p, r) => true;

            /// <summary>The situation report shown to the player, built from the event's own facts.</summary>
            public Func<Campaign, PendingEventState, List<string>> Lines;
            /// <summary>The fixed repertoire. The closing option is what "do something else" means.</summary>
            public Func<Campaign, PendingEventState, List<StoryOption>> Options;
            /// <summary>The engine's prose for the chosen path. Parameterised text only.</summary>
            public Func<Campaign, PendingEventState, string, RandomStream, string> Resolve;
        }

        /// <summary>
        /// Holds an initiator and a target id with their positions, plus the value T.
        /// </summary>
        internal struct ContactCandidate
        {
            public double T;
            public string Initiator;
            public string Target;
            public Vec2 InitiatorPos;
            public Vec2 TargetPos;
        }

        /// <summary>
        /// Five integer traits. No range is enforced here.
        /// </summary>
        public struct Personality
        {
            public int Honor;
            public int Mercy;
            public int Valor;
            public int Generosity;
            public int Calculating;
        }
    }

    /// <summary>
    /// One line of a barter offer, kept in BarterSession.Offer.
    /// </summary>
    public sealed class BarterItem
    {
        public BarterItemKind Kind;
        public string Id = "";
        public string Name = "";
        public bool FromPlayer;
        public int Count;
        public int Max;

        /// <summary>
        /// The side prefix keeps the same item offered by each side distinct. For example, a player
        /// item with Id "good.clay" gets "p:" + Kind name + ":good.clay", while the other side's
        /// copy starts with "t:".
        /// </summary>
        public string Key => (FromPlayer ? "p:" : "t:") + Kind + ":" + Id;
    }

    /// <summary>
    /// All id and text fields default to empty strings and Offer starts as an empty list, so
    /// readers need no null checks on a new session.
    /// </summary>
    public sealed class BarterSession
    {
        public BarterKind Kind;
        public bool Finished;
        public bool Accepted;
        public string HeroId = "";
        public string ClanId = "";
        public string PartyId = "";
        public string EncounterId = "";
        public string TargetId = "";
        public string Counterparty = "";
        public string Deal = "";
        public List<BarterItem> Offer = new List<BarterItem>();
        public string Result = "";
    }

    public sealed class BarterEvaluation
    {
        public long Balance;
        public long Needed;
        public long DealValue;
        /// <summary>
        /// Never negative. For example, Needed 500 and Balance 320 give 180, while Balance 600
        /// gives 0.
        /// </summary>
        public long Shortfall => Math.Max(0, Needed - Balance);
        public bool Acceptable;
        public string Why = "";
    }
}
