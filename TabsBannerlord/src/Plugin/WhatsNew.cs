/*
 * Decides which release notes a player has not yet seen and hands them back newest first. The
 * notes are fixed data in Notes, and each Release is a version string with title-and-text pairs.
 * Pending takes the last version the player was recorded as seeing, plus whether any saves exist,
 * and parses both that record and every entry's Version through Parse. It compares them with the
 * current version written as a literal inside Pending and filters Notes down to what is newer than
 * the record. Nothing is stored here between calls, and no call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // What changed recently, in the game's own words: shown once after each
    // update. A new release goes at the top of Notes; a player who has saves
    // but no record of a seen release is shown everything added since the
    // first public release.
    internal static class WhatsNew
    {
        /// <summary>
        /// One release's notes. Pending reads Version to decide whether the entry is shown and
        /// never looks inside Items.
        /// </summary>
        internal sealed class Release
        {
            /// <summary>
            /// Must be a string System.Version accepts, such as "0.2.1". An entry whose Version
            /// fails to parse is silently left out by Pending. Keep three parts throughout: "1.0"
            /// parses with no build number and compares below "1.0.0", so the two would not be
            /// treated as equal.
            /// </summary>
            public string Version;
            /// <summary>
            /// Each pair is a heading and its body text, kept in the order written; Pending passes
            /// the array through untouched. Text may hold line breaks and dash-led lines, as the
            /// 1.0.0 and 0.3.0 entries do.
            /// </summary>
            public (string Title, string Text)[] Items;
        }

        // Newest first. The releases before 0.1.1 were the pre-public
        // development builds, which players never used.
        internal const string FirstPublic = "0.1.1";

        /// <summary>
        /// Pending sorts the result by parsed version itself, so this order does not change what it
        /// returns except among entries with equal versions. An entry whose version is above the
        /// literal Pending treats as current is filtered out. A new release therefore only shows
        /// once that literal is raised to match.
        /// </summary>
        internal static readonly Release[] Notes =
        {
            new Release
            {
                // Matches the current version in Pending, so this is the single entry a player
                // with no usable record and no saves is shown.
                Version = "1.0.0",
                Items = new[]
                {
                    ("Version 1.0", "The first full release: TABS: Bannerlord is out of early development. Here is everything new since 0.3.0."),
                    ("World settings", "The advanced settings have a fourth page, World: AI aggression (peaceful, normal or aggressive lords and realms: how readily they attack, raid, besiege and go to war), economy pace (how fast prosperity and hearths change and how much villages produce), bandits (few, normal or many), world age (younger or older lords at the start) and the calendar (count days, or years from a starting year of your choice). Normal is the game as it was."),
                    ("Feasts in the keep", "In a town or castle of yours, the Keep tab can host a feast: lords nearby (your realm's first, then your friends) are invited, and those who accept ride in to spend three days at your tables, starting two days later. Every day you're there, each guest's clan warms to yours; courting goes better at a feast and can be tried every day. It costs denars up front and food from the stores each day, and ends early if the food runs out. Lords hold feasts of their own now and then and invite you when you're nearby and on good terms: be there while it's on. Walk into the keep during a feast and the guests are at the tables."),
                    ("Prosperity that matters", "Every town, castle and village is now poor, modest, prosperous or rich by its prosperity (hearths, for villages), shown on its Stats tab. A richer town or castle has more building slots for its granary, watchtower and walls (a town 2, 4, 6 or 8 levels, a castle 1, 2, 4 or 5), and every place finds recruits sooner and better ones as it grows richer (poorer, slower and worse). Caravans selling in a town's market now make it prosper too, so safe villages and roads pay. Everywhere starts modest, so nothing changes until a place grows or declines, and nothing built is pulled down if it gets poorer."),
                    ("Village raid battles", "Raiding a village with militia now starts with a fight: its militia turn out with armed villagers beside them, among the village's houses, while the roofs catch fire one after another. Beat them and the raid begins; lose or pull back and it's over. Villagers who fall cost the village hearths. Close to a village of your realm when raiders come, you fight for it (or stand aside and leave it to the militia), and lords' raids are fought out the same way. You no longer need more men than the defenders to try."),
                    ("Hero names in the advanced settings", "A Hero names page holds each culture's men's and women's names and its houses' surnames. Change them and that culture's lords, their families, wanderers and scouts are named from your lists, each house taking a surname of its own while there are enough."),
                    ("Every lord has a name of their own", "Lords whose culture ran out of names, or had only stand-ins (\"Hollowfolk Warden\"), now get a first name of their culture and their house's surname."),
                    ("Advanced settings for a new campaign", "An Advanced settings button in the character creator opens pages that are fixed once the campaign begins. Battle maps: switch maps, or whole groups of them, on or off. Troop names: a naming style for every troop type (TABS names, culture first, Bannerlord ranks, grade first, or a pattern of your own), and your own name for any troop. The names apply only to that campaign."),
                    ("More of TABS's maps", "Field battles, ambushes and hideout raids can be fought on 16 more of TABS's own maps, each where the ground suits it, and its simulation arenas can be switched on in the advanced settings. Every fitting map now comes up as often as the others; before, only about half of them were ever picked."),
                    ("A smoother way back from battle", "Instead of stuttering for several seconds after a battle (worst after the arena), the campaign shows a \"Back to the campaign\" card while TABS loads at full speed."),
                    ("Fire arrows as chosen", "Switching fire arrows off for a new campaign now sticks."),
                    ("Everything in TABS's style", "Nearly all the old dark, textured models are now in TABS's plain, chunky style, at the same size and in the same place, so climbing, seats and paths work as before:\n- Props: barrels, wells, crates, hay, log piles, handcarts, campfires, statues and crops are TABS's own models, read from your copy of TABS (drawn as before if they can't be).\n- Keep halls: feast tables, wainscot, wall shields, a dresser, a flagstone floor, carpets and a new throne.\n- Stone castles and towns: flagstone streets, courtyards and wall-walks, a solid gate arch, and real slate and tile roofs on towers, keep turrets, houses, smithies and stables, snowy in winter.\n- Timber: the log fort, the timber arena, northern walls and gatehouses, smithies, stables and camp barricades, built of chunky logs, sharpened stakes, boards and thatch.\n- Sieges: the castle gate and ram, trebuchets, catapults, ballistas and siege towers.\n- Markets: the town stalls and the castle courtyard's stall, with striped awnings and wares on the counter.\n- Arena: the guards in the royal box are real TABS soldiers of the town's culture.\n- Outdoors: the same chunky trees and painted grass everywhere, and on an open field TABS's own river water and humpbacked stone bridge."),
                    ("Gaps and clipping fixed", "Castle battlements and palisades close their back corners, the timber fort's palisade reaches the tower by its gate, the arena's sand runs under its gatehouses, courtyard stores stand clear of the houses, archery targets have backs, the arena statues' spears clear the gatehouses, ruins beside a river keep all their walls, and nothing flickers in the log fort's gateway."),
                    ("Smarter sieges", "On the castle siege maps:\n- Archers who can't see their target past the walls or a house walk on until they can, instead of standing still all battle.\n- The garrison makes for the nearest breach instead of the rear gate.\n- Ladders and siege towers are only climbed upward, and cost more when crowded, so they no longer jam.\n- Troops go through the open middle of a breach, not round the rubble at one end.\n- You can place units on top of other units (a steampunk mod's vehicles, say), as on every other map."),
                    ("Better paths in towns and keeps", "- Troops outside the walls go round to the gate, and troops in a keep hall find the door.\n- No more sticking behind the lantern posts, or stalemates in the gap beside the keep.\n- Ranged troops walk round a house, wall or rock in their way instead of shooting into it, on the field, town and keep maps and in the campaign's battles there."),
                    ("Night visibility", "A slider in the Escape menu (and on the Bannerlord maps screen once Dusk or Night is picked) lightens dark battles: a stronger moon, lighter shadows and brighter torches."),
                    ("Hide the import button", "Put away the Import TABS unit button in the Unit Creator with its x or F8 (the key can be changed in the config)."),
                    ("Battlefields from map files", "The castle siege and arena battlefields are now map files made in Jack, loaded instead of built for every battle. They look the same."),
                },
            },
            new Release
            {
                Version = "0.3.0",
                Items = new[]
                {
                    ("Bannerlord maps in the sandbox", "A BANNERLORD MAPS button on TABS's main menu: pick a castle siege, an open field, the arena, a keep hall, town streets or a castle courtyard, set how it looks with a preview, and play it in TABS's own sandbox with its unit browser and gold. Troops find their way round walls and houses, and a working siege has them climbing the ladders and towers while the ram breaks the gate. No campaign needed."),
                    ("Change your culture", "In any town, open the Locals tab and press Culture: your clan can take up another of the campaign's cultures for a fee that grows with your clan tier."),
                    ("Fiefs take on your culture", "A town or castle you hold slowly becomes up to a quarter your culture over about two months, and you can see it: that share of its new recruits, of the guards and soldiers in its streets and of the militia on its walls are your culture's troops, and a new notable there may be one of yours."),
                    ("Custom units dressed", "Troops from TABS's unit creator (or other mods) no longer go into battle without their clothes and armour when the mod gives them extra health (on easier difficulties, or a hero's levels). Mounted troops were never affected."),
                    ("Bring in a culture", "From the same window, bring a culture into a running campaign: a realm left out when it began (the pirates, say) or a faction from TABS's faction creator or another mod. It gets no towns or lords, but you can take it up."),
                },
            },
            new Release
            {
                Version = "0.2.2",
                Items = new[]
                {
                    ("Custom units fixed", "Troops and heroes from factions made in TABS's unit creator (or added by other mods) now spawn in battle, instead of failing with \"None of your troops could be placed\"."),
                },
            },
            new Release
            {
                Version = "0.2.1",
                Items = new[]
                {
                    ("Tournament scene fixed", "The scene after winning a tournament plays as soon as you press Continue, instead of hanging on a loading screen."),
                },
            },
            new Release
            {
                Version = "0.2.0",
                Items = new[]
                {
                    ("Cut scenes", "A short scene before the keep when you take a town or castle, win a tournament, swear an oath to a ruler or found a kingdom. Tab skips one; Escape → Cut scenes turns them off."),
                    ("Far country", "Field battles and sieges no longer end in empty haze: distant mountains, hills and woods ring the battlefield, with castles, towns and villages on the skyline."),
                    ("Free camera", "Press F on the battle setup screen to fly anywhere and look with the mouse. A cross in the middle picks troops (click) and places them (right-click); F3 orders a move. Hold Alt to bring the pointer back for the formation and order buttons."),
                    ("Fire arrows at night", "Archers loose burning arrows in battles fought in the dark. Only a look; switch them in the Escape menu."),
                    ("Children grow up", "Child heroes are smaller and grow to full size at 18, and grown heroes differ a little in height. Your own character and sizes picked in the wardrobe stay as they are."),
                    ("Better contracts", "Contracts pay about a quarter more, and say plainly which goods they need, where they go and roughly what they cost."),
                    ("Smoother battles", "A rider charging into a crowd no longer slows the game to a crawl, and monsters and siege engines no longer start off the edge of small maps and fall."),
                    ("Delete saves", "From the Load screen: click Delete, then click again to confirm."),
                    ("Take a side", "Come across a village being raided or a town or castle under siege between two others, and your clan can step in: aid the defenders or the attackers from the map. An independent clan goes to war with the other side to do it."),
                    ("Renown you can see", "Every gain says how much and where you stand; a new clan tier, a larger party or another companion place is announced. Renown now sits on the map's top bar and in the battle report."),
                    ("Tribute, rebalanced", "A lord you corner pays from his war chest, not his house's whole treasury, and no party pays twice in a week. The house holds it against you."),
                    ("Companion wishes", "A companion who asked to see a town is pleased as soon as you arrive there with them."),
                    ("The map", "Slightly longer sight range, and a few more bandit parties about."),
                    ("What's new", "This window, after each update, and any time from the What's new button on the start screen."),
                },
            },
        };

        /// <summary>
        /// Turns a version string into a System.Version, or null when the string cannot be used.
        /// For example " 0.2.1 " gives 0.2.1, while "", null or "v1" give null.
        /// </summary>
        private static Version Parse(string v)
        {
            // The Version constructor throws on malformed, negative or too-large parts. Catching
            // every exception means a bad stored record or a bad Notes entry never stops the
            // caller.
            try
            {
                // Whitespace-only input returns null before the constructor is reached, and Trim
                // lets a record saved with stray spaces still parse.
                return string.IsNullOrWhiteSpace(v) ? null : new Version(v.Trim());
            }
            catch (Exception)
            {
                // Callers read null as no usable version. For lastSeen that means the hasSaves
                // fallback below, and for a Notes entry it means the entry is skipped.
                return null;
            }
        }

        // The releases not yet seen, newest first. A new player sees only the
        // current release; a record from a newer build counts as none.
        internal static List<Release> Pending(string lastSeen, bool hasSaves)
        {
            // Only this literal sets what counts as the current release; the Notes array does not.
            // The null check below only matters if the literal were made unparseable.
            Version current = Parse("1.0.0");
            // With no readable record, a player who already has saves is treated as having seen
            // FirstPublic. That player is then shown every release after 0.1.1: 1.0.0, 0.3.0,
            // 0.2.2, 0.2.1 and 0.2.0. Without saves, seen stays null and the player is treated as
            // new.
            Version seen = Parse(lastSeen) ?? (hasSaves ? Parse(FirstPublic) : null);
            // A record newer than this build, such as "1.2.0" left by a later version, is dropped
            // here. This happens after the saves fallback, so such a player sees only the current
            // release, whatever hasSaves says.
            if (current != null && seen != null && seen > current) seen = null;
            // Returns an empty list once the current release has been seen. For example, lastSeen
            // "1.0.0" gives nothing to show, and so does a current version that fails to parse.
            if (current == null || (seen != null && seen >= current)) return new List<Release>();
            // Each call builds a new list, so the caller may change or keep it without touching
            // Notes.
            return Notes
                .Where(r =>
                {
                    // Parsed again on every call; Notes is small and Pending does not cache the
                    // versions.
                    Version version = Parse(r.Version);
                    // Also drops entries above current, so notes written ahead of the build stay
                    // hidden.
                    if (version == null || version > current) return false;
                    // A new player gets exactly the current release; anyone else gets every
                    // release strictly newer than the one they saw. For example, lastSeen "0.2.1"
                    // yields 1.0.0, 0.3.0 and 0.2.2 after the descending sort, while 0.2.1 and
                    // 0.2.0 are excluded.
                    return seen == null ? version == current : version > seen;
                })
                .OrderByDescending(r => Parse(r.Version))
                .ToList();
        }
    }
}
