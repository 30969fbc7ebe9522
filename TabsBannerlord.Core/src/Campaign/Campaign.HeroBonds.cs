using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // ---- How heroes feel about one another ----------------------------------
    //
    // Every lord you have dealt with keeps a *memory* of you. Captured them,
    // ransomed them, let them live, beat them in battle, fought beside them,
    // gifted them. Remarks quote that memory back at the player later.

    /// <summary>
    /// What lords remember of the player, and what the player's companions think of him.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The file is split by concern. This partial holds the shared logic: recording a memory
    /// (<see cref="RememberHero"/>, <see cref="RememberBattle"/>), the remarks it produces, and the
    /// date bookkeeping the rules below all share.
    /// <c>HeroBonds.Gifts</c> (gifts and favours) and <c>.Spars</c> are the player's own deeds;
    /// <c>.Companions</c> is where your <i>companions'</i> opinions live.
    /// </para>
    /// <para>
    /// Nothing here changes <c>HeroState</c>. <see cref="RememberHero"/> is just the bookkeeping
    /// that puts the memory into <c>HeroBondsState.Memories</c> so the rest of the game can act on it.
    /// </para>
    /// </remarks>
    internal sealed partial class HeroBondsSystem
    {
        readonly TabsBannerlord.Core.Campaign.Campaign C;

        internal HeroBondsSystem(TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        ContentDatabase Content => C.Content;
        static Dictionary<string, string[][]> DeedRemarks => TabsBannerlord.Core.Campaign.Campaign.DeedRemarks;
        CampaignState State => C.State;
        internal HeroBondsState Bonds => State.HeroBonds ?? (State.HeroBonds = new HeroBondsState());

        // ---- Heroes' memories --------------------------------------------

        /// <summary>
        /// Records that <paramref name="h"/> has something to remember about the player.
        /// No-op for the player, the dead, the clanless, and lords of the player's own clan
        /// (they serve you, they do not measure you).
        /// </summary>
        public void RememberHero(Hero h, string kind, string detail = "")
        {
            // Clanless heroes and heroes of the player's own clan are skipped, so neither ever
            // gains a memory and later remarks about them stay empty.
            if (h == null || h.IsPlayer || h.State == HeroState.Dead || string.IsNullOrEmpty(h.ClanId)
                || h.ClanId == State.PlayerClanId) return;
            List<HeroMemoryState> list;
            // A key may map to a null list, so one is created in that case as well as when the key
            // is missing.
            if (!Bonds.Memories.TryGetValue(h.Id, out list) || list == null)
                Bonds.Memories[h.Id] = list = new List<HeroMemoryState>();
            list.Add(new HeroMemoryState { Kind = kind, Day = State.Clock.Day, Detail = detail ?? "" });
            while (list.Count > 6) list.RemoveAt(0);     // oldest fades
            // Marks the state changed. Every path here that writes to Bonds ends the same way.
            State.Touch();
        }

        public IReadOnlyList<HeroMemoryState> MemoriesOf(string heroId)
        {
            List<HeroMemoryState> list;
            // Reads State.HeroBonds directly rather than through Bonds, so a query never creates
            // the bonds state. An unknown or null id returns a new empty list.
            return (heroId != null && State.HeroBonds?.Memories != null
                    && State.HeroBonds.Memories.TryGetValue(heroId, out list) && list != null)
                ? (IReadOnlyList<HeroMemoryState>)list
                : new List<HeroMemoryState>();
        }

        /// <summary>
        /// Battlefield memories after a decided encounter the player took part in, for the side
        /// leaders given.
        /// </summary>
        internal void RememberBattle(Battle.Encounter enc,
            List<(string partyId, BattleSide side, string heroId)> leaders, bool playerWon, bool decided)
        {
            // Undecided encounters, and those the player was not in, leave no memory and no change
            // in clan relation.
            if (enc == null || !enc.PlayerInvolved || !decided) return;
            // Each allied clan gains the +2 relation only once per battle, however many of its
            // leaders fought.
            var clansMet = new HashSet<string>(StringComparer.Ordinal);
            // The name of the first enemy party with a non-empty name becomes the "fought_beside"
            // detail. If there is none, "the enemy" is used.
            string foe = leaders.Where(l => l.side != enc.PlayerSide).Select(l => State.Parties.Get(l.partyId)?.Name ?? "")
                .Where(n => n.Length > 0).FirstOrDefault() ?? "the enemy";
            foreach (var l in leaders)
            {
                BattleSide side = l.side;
                string heroId = l.heroId;
                Hero h = State.Heroes.Get(heroId ?? "");
                // This check repeats part of RememberHero's, but it also keeps the relation bonus
                // away from the player's own clan.
                if (h == null || h.IsPlayer || h.ClanId == State.PlayerClanId) continue;
                if (side == enc.PlayerSide)
                {
                    // An allied leader remembers nothing from a loss. Only enemy leaders remember
                    // both outcomes.
                    if (playerWon)
                    {
                        RememberHero(h, "fought_beside", foe);
                        if (clansMet.Add(h.ClanId)) C.AdjustClanRelation(State.PlayerClanId, h.ClanId, 2);
                    }
                }
                else RememberHero(h, playerWon ? "defeated" : "beat_you", SettlementNear(enc));
            }
        }

        internal string SettlementNear(Battle.Encounter enc)
        {
            Party pp = State.PlayerParty;
            // Hideouts are excluded, so the "near X" text always names a settlement that can be
            // visited. It returns "" if there is no player party or no settlements.
            return pp == null ? "" : State.Settlements.Where(s => s.Type != SettlementType.Hideout)
                .OrderBy(s => Vec2.Distance(s.Position, pp.Position)).FirstOrDefault()?.Name ?? "";
        }

        // ---- Remarks -------------------------------------------------------

        /// <summary>" near Zoltan" when the place is known, otherwise nothing.</summary>
        internal static string At(string place) => string.IsNullOrEmpty(place) ? "" : " near " + place;

        /// <summary>The most telling recent memory as a remark. Empty where they say nothing.</summary>
        internal string MemoryRemark(Hero h, System.Random r)
        {
            // Only memories from the last 365 days count. One from exactly 365 days ago still
            // counts.
            var recent = MemoriesOf(h.Id).Where(x => State.Clock.Day - x.Day <= 365).ToList();
            if (recent.Count == 0) return "";
            // Priority is executed kin first, then the latest capture or release, and only then
            // the newest memory of any kind. So a later gift never hides an execution.
            HeroMemoryState m = recent.LastOrDefault(x => x.Kind == "executed_kin")
                             ?? recent.LastOrDefault(x => x.Kind == "captured" || x.Kind == "released")
                             ?? recent[recent.Count - 1];
            TabsBannerlord.Core.Campaign.Campaign.Personality personalityOf = TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(h);
            string detail = m.Detail ?? "";
            // Kinds with no case here, and any new ones, give "", the same as no memory at all.
            switch (m.Kind)
            {
                case "executed_kin": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You put " + detail + " to death. I have not forgotten, and I never will.", "My kin " + detail + " died by your order. Do not think I forgive it." });
                case "captured":
                    // Honor decides the tone of a capture, and Valor (below) decides the tone of a
                    // defeat.
                    return personalityOf.Honor > 0
                        ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You held me prisoner once. You kept me fairly; I grant you that.", "I was your captive once. An honest captor, at least." })
                        : TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You took me prisoner. I have not forgotten the chains.", "The last time we met, I was in your irons." });
                case "released": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You let me go when you could have asked a ransom. I remember that.", "I owe you my freedom. That is not a small thing." });
                case "ransomed": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "My family paid you well for my freedom. I hope it was worth it.", "I cost my house a fortune in ransom, thanks to you." });
                case "defeated":
                    return personalityOf.Valor > 0
                        ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You beat me fairly" + At(detail) + ". Next time will be different.", "That was a fine fight" + At(detail) + ". I lost, but it was a fine fight." })
                        : TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Fortune favoured you" + At(detail) + ".", "You had the better of me" + At(detail) + ". Do not expect it again." });
                case "beat_you": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Last time we met" + At(detail) + ", you were running. Have you recovered?", "You fought well" + At(detail) + ", for the losing side." });
                case "fought_beside": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "We stood together against " + (detail.Length > 0 ? detail : "our enemies") + ". That counts for something.",
                    "I have not forgotten how you fought beside me against " + (detail.Length > 0 ? detail : "them") + "." });
                case "gift": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Your gift was most welcome.", "I still have your gift. A generous thought." });
                case "spar_won": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "You owe me a rematch, and I mean to collect.", "My arm still remembers our bout." });
                case "spar_lost": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Ready to lose to me again?", "Have you been practising since our bout?" });
                case "lesson": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Have you been practising what I showed you?", "How goes the training?" });
                case "favour": return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "I hope my help served you well.", "Remember who helped you, when the time comes." });
                default: return "";
            }
        }

        /// <summary>A remark on the renown of the player's clan, or nothing for a middling one.</summary>
        internal string RenownRemark(System.Random r)
        {
            // Tiers 1 and 2 are treated as middling and give no remark. Tier 0 or below means
            // unknown.
            int tier = TabsBannerlord.Core.Campaign.Campaign.ClanTier(State.PlayerClan);
            if (tier >= 5) return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Your name is spoken in every hall in the land.", "Even the kings watch what you do now." });
            if (tier >= 3) return TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "Your house's name is rising, I hear.", "They speak of your company in the taverns." });
            return tier <= 0 ? TabsBannerlord.Core.Campaign.Campaign.Pick(r, new[] { "I confess I had not heard of you before.", "Your name is new to me." }) : "";
        }

        /// <summary>What a lord says when asked his opinion of you: relation in his own words, his
        /// last few memories of you, and a remark on your renown.</summary>
        internal List<string> OpinionLines(Hero h, System.Random r)
        {
            var lines = new List<string>();
            int rel = C.HeroRelation(h);
            // Relation bands: -30 or less is distrust, -29 to -11 doubt, -10 to 10 neutral, 11 to
            // 40 warm, and above 40 friend.
            lines.Add(rel <= -30 ? "Honestly? I do not trust you." : rel < -10 ? "I have my doubts about you."
                : rel <= 10 ? "I hardly know you yet." : rel <= 40 ? "I think well of you." : "You are a true friend to my house.");
            // Takes the newest three memories, newest first, with no age limit, unlike
            // MemoryRemark. Unknown kinds add no line.
            foreach (var m in MemoriesOf(h.Id).Reverse().Take(3))
            {
                string detail = m.Detail ?? "";
                switch (m.Kind)
                {
                    case "executed_kin": lines.Add("You executed " + detail + "."); break;
                    case "captured": lines.Add("You took me prisoner."); break;
                    case "released": lines.Add("You set me free without a ransom."); break;
                    case "ransomed": lines.Add("You ransomed me back to my family."); break;
                    case "defeated": lines.Add("You defeated me in battle" + At(detail) + "."); break;
                    case "beat_you": lines.Add("I defeated you in battle" + At(detail) + "."); break;
                    case "fought_beside": lines.Add("We fought side by side against " + (detail.Length > 0 ? detail : "a common enemy") + "."); break;
                    case "gift": lines.Add("You gave me a gift."); break;
                    case "spar_won": lines.Add("You beat me in a friendly bout."); break;
                    case "spar_lost": lines.Add("I beat you in a friendly bout."); break;
                    case "lesson": lines.Add("I taught you a thing or two."); break;
                    case "favour": lines.Add("I did you a favour."); break;
                }
            }
            string renown = RenownRemark(r);
            if (renown.Length > 0) lines.Add(renown);
            return lines;
        }

        /// <summary>Days since <paramref name="id"/>'s stamp in <paramref name="days"/>, or <see cref="long.MaxValue"/> if never.</summary>
        internal static long DaySince(SortedDictionary<string, long> days, string id, long today)
            => days != null && days.TryGetValue(id, out long d) ? today - d : long.MaxValue;
    }
}
