/*
 * Holds the per-release notes for the update window and works out which of them a player should
 * see. Each Release pairs a version string with its heading and text items. Pending parses
 * lastSeen, falls back to FirstPublic for older saves, and caps everything at the hard-coded
 * current version. It then filters Notes by parsed version and sorts them newest first, so callers
 * get a ready-to-show list or an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Plugin
{
    // The release notes the game shows after an update (what's new), newest
    // first, and the comparison that picks out the notes no save has seen
    // yet. Listing here is what puts a version's notes in the window: a
    // release without an entry stays silent.
    internal static class WhatsNew
    {
        /// <summary>
        /// One entry in the notes list: a version string and its items, read only by Pending and
        /// whatever shows the window.
        /// </summary>
        internal sealed class Release
        {
            /// <summary>
            /// Must parse as a System.Version with at least major and minor parts; an entry whose
            /// version fails to parse is dropped by Pending and never shown.
            /// </summary>
            public string Version;
            /// <summary>
            /// Each item is a heading and its body text, kept in the order written here.
            /// </summary>
            public (string Heading, string Text)[] Items;
        }

        /// <summary>
        /// Kept newest first for reading, though Pending sorts by parsed version itself, so an
        /// entry out of place here still comes out in order.
        /// </summary>
        internal static readonly Release[] Notes = new[]
        {
            new Release
            {
                // Matches the current version in Pending, so this is the only release a brand new
                // player, or one whose save claims a newer version, is shown.
                Version = "0.3.0",
                Items = new[]
                {
                    ("Bannerlord maps in the sandbox",
                     "A BANNERLORD MAPS button on TABS's main menu: pick a castle siege, an open field, the arena, a keep hall, town streets or a castle courtyard, set how it looks with a preview, and play it in TABS's own sandbox with its unit browser and gold. Troops find their way round walls and houses, and a working siege has them climbing the ladders and towers while the ram breaks the gate. No campaign needed."),
                    ("Change your culture",
                     "In any town, open the Locals tab and press Culture: your clan can take up another of the campaign's cultures for a fee that grows with your clan tier."),
                    ("Fiefs take on your culture",
                     "A town or castle you hold slowly becomes up to a quarter your culture over about two months, and you can see it: that share of its new recruits, of the guards and soldiers in its streets and of the militia on its walls are your culture's troops, and a new notable there may be one of yours."),
                    ("Custom units dressed",
                     "Troops from TABS's unit creator (or other mods) no longer go into battle without their clothes and armour when the mod gives them extra health (on easier difficulties, or a hero's levels). Mounted troops were never affected."), ("Bring in a culture",
                     "From the same window, bring a culture into a running campaign: a realm left out when it began (the pirates, say) or a faction from TABS's faction creator or another mod. It gets no towns or lords, but you can take it up."),
                }
            },
            new Release
            {
                Version = "0.2.2",
                Items = new[]
                {
                    ("Custom units fixed",
                     "Troops and heroes from factions made in TABS's unit creator (or added by other mods) now spawn in battle, instead of failing with \"None of your troops could be placed\"."),
                }
            },
            new Release
            {
                Version = "0.2.1",
                Items = new[]
                {
                    ("Tournament scene fixed",
                     "The scene after winning a tournament plays as soon as you press Continue, instead of hanging on a loading screen."),
                }
            },
            new Release
            {
                Version = "0.2.0",
                Items = new[]
                {
                    ("Cut scenes",
                     "A short scene before the keep when you take a town or castle, win a tournament, swear an oath to a ruler or found a kingdom. Tab skips one; Escape → Cut scenes turns them off."),
                    ("Far country",
                     "Field battles and sieges no longer end in empty haze: distant mountains, hills and woods ring the battlefield, with castles, towns and villages on the skyline."),
                    ("Free camera",
                     "Press F on the battle setup screen to fly anywhere and look with the mouse. A cross in the middle picks troops (click) and places them (right-click); F3 orders a move. Hold Alt to bring the pointer back for the formation and order buttons."),

                    ("Fire arrows at night",
                     "Archers loose burning arrows in battles fought in the dark. Only a look; switch them in the Escape menu."),
                    ("Children grow up",
                     "Child heroes are smaller and grow to full size at 18, and grown heroes differ a little in height. Your own character and sizes picked in the wardrobe stay as they are."),
                    ("Better contracts",
                     "Contracts pay about a quarter more, and say plainly which goods they need, where they go and roughly what they cost."),
                    ("Smoother battles",
                     "A rider charging into a crowd no longer slows the game to a crawl, and monsters and siege engines no longer start off the edge of small maps and fall."),
                    ("Delete saves",
                     "From the Load screen: click Delete, then click again to confirm."),
                    ("Take a side",
                     "Come across a village being raided or a town or castle under siege between two others, and your clan can step in: aid the defenders or the attackers from the map. An independent clan goes to war with the other side to do it."),
                    ("Renown you can see",
                     "Every gain says how much and where you stand; a new clan tier, a larger party or another companion place is announced. Renown now sits on the map's top bar and in the battle report."),
                    ("Tribute, rebalanced",
                     "A lord you corner pays from his war chest, not his house's whole treasury, and no party pays twice in a week. The house holds it against you."),
                    ("Companion wishes",
                     "A companion who asked to see a town is pleased as soon as you arrive there with them."),
                    ("The map",
                     "Slightly longer sight range, and a few more bandit parties about."),
                    ("What's new",
                     "This window, after each update, and any time from the What's new button on the start screen."),
                },
            },
        };

        /// <summary>
        /// Baseline for saves with no recorded lastSeen. Because Pending keeps only versions
        /// strictly above the seen one, notes for this release itself would never show to such
        /// saves.
        /// </summary>
        internal const string FirstPublic = "0.1.1";

        /// <summary>
        /// Turns a version string into a comparable System.Version, or null for anything it cannot
        /// read.
        /// </summary>
        static System.Version Parse(string v)
        {
            // Blank input gives null without throwing. A malformed string such as "abc" or a
            // single number like "1" makes the constructor throw, and that also comes back as
            // null, so callers only ever test for null.
            try { return string.IsNullOrWhiteSpace(v) ? null : new System.Version(v.Trim()); } catch (Exception) { return null; }
        }

        // The releases a save has not seen yet, newest first, none of them
        // past the release built from this source. An empty lastSeen is a
        // save made before this window existed: it gets the notes since
        // releases went public, unless it is brand new.
        internal static List<Release> Pending(string lastSeen, bool hasSaves)
        {
            // The release this build counts as current. If it ever failed to parse, the check
            // below would return no notes at all.
            var current = Parse("0.3.0");
            // An unreadable lastSeen counts as missing. For example, "" with hasSaves true becomes
            // 0.1.1, so all four releases show, while "" with no saves leaves seen null.
            var seen = Parse(lastSeen) ?? (hasSaves ? Parse(FirstPublic) : null);
            // A lastSeen above this build, such as "0.4.0" from a newer copy, is treated like a
            // brand new player, so only the current notes show.
            if (current != null && seen != null && seen > current) seen = null;
            // Already seen the current release or later: nothing to show, and an empty list is
            // returned rather than null.
            if (current == null || (seen != null && seen >= current)) return new List<Release>();
            // With seen null only the current release passes. Otherwise everything above seen up
            // to current passes: lastSeen "0.2.0" yields 0.3.0, 0.2.2 and 0.2.1, newest first.
            return (from r in Notes
                    let v = Parse(r.Version)
                    where v != null && v <= current && (seen == null ? v == current : v > seen)
                    orderby v descending
                    select r).ToList();
        }
    }
}
