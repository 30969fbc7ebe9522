/*
 * Holds the fixed data the plugin's menus read: colours, icon lists, tables of battle and
 * deployment orders with key, button width and hint, siege routes, formations, creation pages,
 * sandbox map kinds and the IconArt stroke catalogue. No method is declared here, and every field
 * but SiegeBarRect is static readonly. Several tables are matched by position, so their lengths
 * and order must change together. In IconArt, Plus is "4,12 20,12;12,4 12,20": two chains, a line
 * from (4,12) to (20,12) and one from (12,4) to (12,20). Gold's "@12,12,8" is a circle of radius 8
 * about (12,12). A key listed twice makes the dictionary initialiser's Add throw while the type
 * initialises.
 */
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The plugin's own menus: the fixed data for the order bars, formations, character creation
    /// pages, map groups and the stroke art of every icon.
    /// </summary>
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Colours sharing the Anvil prefix. Like every colour in this file, they use Unity's
        /// three-argument Color constructor, which leaves alpha at 1, so each is fully opaque.
        /// AnvilDark (0.12, 0.09, 0.07) and AnvilLight (1.00, 0.97, 0.90) sit near the two ends of
        /// the brightness range.
        /// </summary>
        static readonly Color AnvilDark = new Color(0.12f, 0.09f, 0.07f);
        /// <summary>
        /// Full red with blue as the lowest channel at 0.90, so this light tone leans slightly warm
        /// rather than being pure white.
        /// </summary>
        static readonly Color AnvilLight = new Color(1.00f, 0.97f, 0.90f);
        /// <summary>
        /// AnvilMiss is the only Anvil colour whose red is far above both other channels: 0.70
        /// against 0.20 and 0.15.
        /// </summary>
        static readonly Color AnvilMiss = new Color(0.70f, 0.20f, 0.15f);
        /// <summary>
        /// AnvilGold is (1.00, 0.78, 0.25). HereGold further down is close to it but not equal, so
        /// changing one leaves the other as it was.
        /// </summary>
        static readonly Color AnvilGold = new Color(1.00f, 0.78f, 0.25f);

        /// <summary>
        /// Six group icons for the deployment screen, in group order: Sword, Bow, Horse, Surgeon,
        /// Monster, Siege. Anything that picks an icon by group index needs one entry per group. An
        /// index past five is outside the array and throws IndexOutOfRangeException.
        /// </summary>
        static readonly UiIcon[] DeploymentGroupIcons =
        {
            UiIcon.Sword, UiIcon.Bow, UiIcon.Horse, UiIcon.Surgeon, UiIcon.Monster, UiIcon.Siege,
        };

        /// <summary>
        /// Same six icons in the same order as DeploymentGroupIcons, but held in a separate array.
        /// Editing one leaves the other unchanged, so the battle and deployment bars can drift
        /// apart unless both are changed.
        /// </summary>
        static readonly UiIcon[] BattleGroupIcons =
        {
            UiIcon.Sword, UiIcon.Bow, UiIcon.Horse, UiIcon.Surgeon, UiIcon.Monster, UiIcon.Siege,
        };

        // What each order on the battle bar means, with its key and the width of its button.
        static readonly (GroupOrder Order, UiIcon Icon, string Key, float Width, string Hint)[]
            BattleMovementOrders =
        {
            (GroupOrder.Hold, UiIcon.Shield, "F1", 114f,
                "Hold: stand where they are, in formation, and fight whoever reaches them."),
            (GroupOrder.Native, UiIcon.Sword, "F2", 124f,
                "Attack: plain TABS combat AI. In a siege they crew engines, climb and storm on their "
                + "own, within their siege orders."),
            (GroupOrder.Move, UiIcon.Flag, "F3", 118f,
                "Move: point at clear ground and press F3, or click this and then click the ground. "
                + "They march there in formation."),
            (GroupOrder.Retreat, UiIcon.Retreat, "F4", 128f,
                "Retreat: withdraw the selected groups from the field."),
            (GroupOrder.Charge, UiIcon.Fast, "F5", 128f,
                "Charge: everyone, archers included, runs at the nearest enemy and fights hand to "
                + "hand. In a siege they storm at once and the archers leave their line."),
            (GroupOrder.Advance, UiIcon.Forward, "F6", 139f,
                "Advance: step " + PartyFigureForget.ToString("0")
                + " m towards the enemy, keeping formation. Press again to go further."),
            (GroupOrder.FallBack, UiIcon.Back, "F7", 141f,
                "Fall back: step " + PartyFigureForget.ToString("0")
                + " m away from the enemy, keeping formation, and face them."),
            (GroupOrder.Follow, UiIcon.Hero, "F8", 126f,
                "Follow: keep formation behind your hero (or the soldier you are controlling) wherever "
                + "they go."),
            (GroupOrder.Face, UiIcon.Scout, "F11", 116f,
                "Face: point at the ground and press F11, or click this then the ground. They stay put "
                + "facing that way, and turn on anyone who comes close."),
        };

        // The same for a siege aimed at one part of the walls.
        static readonly (SiegeRoutes Route, UiIcon Icon, string Word, float Width, string Hint)[]
            BattleSiegeRoutes =
        {
            (SiegeRoutes.Ram, UiIcon.BatteringRam, "Ram", 84f,
                "Ram: crew the ram (or, without one, batter the gate by hand)."),
            (SiegeRoutes.LeftTower, UiIcon.SiegeTower, "Left", 80f,
                "Left siege tower (as seen from your camp): push it to the wall and storm across its "
                + "bridge."),
            (SiegeRoutes.RightTower, UiIcon.SiegeTower, "Right", 90f,
                "Right siege tower (as seen from your camp): push it to the wall and storm across its "
                + "bridge."),
            (SiegeRoutes.Ladders, UiIcon.Ladder, "Ladders", 106f,
                "Ladders: raise and climb the scaling ladders."),
            (SiegeRoutes.Breaches, UiIcon.Ruins, "Breach", 98f,
                "Breaches: storm through broken walls."),
            (SiegeRoutes.Gate, UiIcon.Castle, "Gate", 84f,
                "Gate: storm through the gate once it is broken."),
        };

        // How character creation's pages read on their tabs.
        static readonly string[] CreationPages =
            { "Realms", "Identity", "Life story", "Looks", "Banner", "Start" };

        /// <summary>
        /// Matched by index with CreationPages. Page 0, "Realms", takes Crown; page 2, "Life
        /// story", takes Chronicle; the last page, "Start", takes Map. Both arrays hold six
        /// entries, so adding a page means adding to both at the same position.
        /// </summary>
        static readonly UiIcon[] CreationPageIcons =
        {
            UiIcon.Crown, UiIcon.Hero, UiIcon.Chronicle, UiIcon.Outfit, UiIcon.Flag, UiIcon.Map,
        };

        // The party kinds a character can field, in roll order.
        static readonly PartyRole[] CharacterRoles =
            { PartyRole.MainParty, PartyRole.EscortParty, PartyRole.CaravanParty, PartyRole.GarrisonParty };

        // The lighting's colours at night, dusk and dawn, and the deepest night shade.
        static readonly Color NightLight = new Color(0.36f, 0.42f, 0.64f);
        /// <summary>
        /// Dusk and dawn share full red and differ only in green and blue. Dusk is (1.00, 0.84,
        /// 0.70) and dawn is (1.00, 0.90, 0.80), so dawn is the paler of the two by 0.06 green and
        /// 0.10 blue.
        /// </summary>
        static readonly Color DuskGlow = new Color(1.00f, 0.84f, 0.70f);
        static readonly Color DawnGlow = new Color(1.00f, 0.90f, 0.80f);
        /// <summary>
        /// NightShade is far darker than NightLight. Its largest channel, blue at 0.06, is below
        /// NightLight's smallest, red at 0.36.
        /// </summary>
        static readonly Color NightShade = new Color(0.01f, 0.02f, 0.06f);

        /// <summary>
        /// The first of four parallel formation tables, together with DeploymentFormationIcons,
        /// DeploymentFormationNames and DeploymentFormationHints. Each holds eight entries, and
        /// index i in one belongs with index i in the others. Enum names and shown names differ:
        /// index 0, DeploymentFormation.Round, is drawn with FormationLine and called "Line", and
        /// index 1, Regular, is called "Shield wall".
        /// </summary>
        static readonly DeploymentFormation[] DeploymentFormations =
        {
            DeploymentFormation.Round, DeploymentFormation.Regular, DeploymentFormation.Loose,
            DeploymentFormation.Circle, DeploymentFormation.Square, DeploymentFormation.Wedge,
            DeploymentFormation.Column, DeploymentFormation.Scatter,
        };

        /// <summary>
        /// Icons for the formations above, by index. In IconArt, all of these except FormationWall
        /// are drawn only as circles of radius 1.3. FormationLine, for example, is two rows of four
        /// dots at y 8 and y 16, while FormationWall adds three shield outlines above its six dots.
        /// </summary>
        static readonly UiIcon[] DeploymentFormationIcons =
        {
            UiIcon.FormationLine, UiIcon.FormationWall, UiIcon.FormationLoose, UiIcon.FormationCircle,
            UiIcon.FormationSquare, UiIcon.FormationWedge, UiIcon.FormationColumn, UiIcon.FormationScatter,
        };

        /// <summary>
        /// Shown names, by index. Reordering this array alone would put one formation's name on
        /// another, while its icon and hint stay where they were. Index 7, "Scatter", pairs with
        /// the hint saying the spread comes out the same every time it is applied.
        /// </summary>
        static readonly string[] DeploymentFormationNames =
        {
            "Line", "Shield wall", "Loose", "Circle", "Square", "Wedge", "Column", "Scatter",
        };

        // What each formation does, one hint per formation above.
        static readonly string[] DeploymentFormationHints =
        {
            "Ranks facing the enemy. Frontage sets how many to a rank.",
            "Tight-packed ranks.",
            "Ranks with wider gaps.",
            "A ring facing out. Spacing sets its size.",
            "A hollow square facing out. Spacing sets its size.",
            "A wedge, point to the enemy. Spacing sets its size.",
            "A narrow column. Frontage sets the number of files.",
            "A loose, uneven spread facing the enemy. Same shape every time you apply it.",
        };

        // The orders that can be queued on the deployment screen, with their keys and widths.
        static readonly (GroupOrder Order, UiIcon Icon, string Key, float Width, string Hint)[]
            DeploymentQueueOrders =
        {
            (GroupOrder.Hold, UiIcon.Shield, "F1", 86f,
                "Queue Hold at the selected troops' final starting positions."),
            (GroupOrder.Native, UiIcon.Sword, "F2", 96f,
                "Queue Attack: plain TABS AI from the start (in a siege: crew the engines and storm, "
                + "within the siege orders)."),
            (GroupOrder.Move, UiIcon.Flag, "F3", 90f,
                "Pick ground for them to march to once the battle starts (F3 at the cursor, or click "
                + "this then the ground)."),
            (GroupOrder.Retreat, UiIcon.Retreat, "F4", 100f,
                "Queue a retreat for the selected troops at the start. Reserves aren't affected."),
            (GroupOrder.Charge, UiIcon.Fast, "F5", 100f,
                "Queue a charge: from the start every selected soldier, archers too, runs at the "
                + "nearest enemy."),
            (GroupOrder.Follow, UiIcon.Hero, "F8", 98f,
                "Queue Follow: they keep formation behind your hero."),
        };

        // The gold and light colours of a place marker.
        static readonly Color HereGold = new Color(1.00f, 0.80f, 0.32f);
        /// <summary>
        /// HereLight keeps full red like HereGold but raises green from 0.80 to 0.95 and blue from
        /// 0.32 to 0.78, making it the paler of the marker's two colours.
        /// </summary>
        static readonly Color HereLight = new Color(1.00f, 0.95f, 0.78f);

        /// <summary>
        /// The artillery kinds offered, in this order: Ballista, Catapult, Trebuchet. These are
        /// SiegeEngineKind values, a different enum from the UiIcon entries of the same names in
        /// IconArt.
        /// </summary>
        static readonly SiegeEngineKind[] SiegeArtilleryChoices =
        {
            SiegeEngineKind.Ballista, SiegeEngineKind.Catapult, SiegeEngineKind.Trebuchet,
        };

        /// <summary>
        /// Night is near black with a warm cast, (0.075, 0.05, 0.03), red highest. Daylight, (0.93,
        /// 0.89, 0.79), is its light counterpart, again with red highest and blue lowest.
        /// </summary>
        static readonly Color Night = new Color(0.075f, 0.05f, 0.03f);
        static readonly Color Daylight = new Color(0.93f, 0.89f, 0.79f);
        /// <summary>
        /// WarRed is the third strong red in this file and is close to, but not equal to,
        /// AnvilMiss: (0.90, 0.26, 0.20) against (0.70, 0.20, 0.15).
        /// </summary>
        static readonly Color WarRed = new Color(0.90f, 0.26f, 0.20f);

        /// <summary>
        /// Ten icons by slot index. Speed fills both index 8 and index 9, so those two slots look
        /// alike. Crown at index 0 and Hero at index 1 repeat the first two creation page icons.
        /// </summary>
        static readonly UiIcon[] SlotIcons =
        {
            UiIcon.Crown, UiIcon.Hero, UiIcon.Shield, UiIcon.Outfit, UiIcon.Sword,
            UiIcon.Clock, UiIcon.Recruit, UiIcon.Gold, UiIcon.Speed, UiIcon.Speed,
        };

        /// <summary>
        /// Seven resource icons in a fixed order: Gold, Food, Party, Prisoners, Morale, Speed,
        /// Crown. Speed is also the icon of the last two slots above, so the same glyph appears in
        /// both lists.
        /// </summary>
        static readonly UiIcon[] ResourceIcons =
        {
            UiIcon.Gold, UiIcon.Food, UiIcon.Party, UiIcon.Prisoners,
            UiIcon.Morale, UiIcon.Speed, UiIcon.Crown,
        };

        // The catalogue: logical icons drawn as strokes on a 24 by 24 grid. Chains separate with ';';
        // a chain is a line through its "x,y" points, and '@' marks a circle given as centre then radius.
        static readonly System.Collections.Generic.Dictionary<UiIcon, string> IconArt =
            new System.Collections.Generic.Dictionary<UiIcon, string>
        {
            { UiIcon.Gold, "@12,12,8;8,9 16,9;8,15 16,15;12,7 12,17" },
            { UiIcon.Family, "@8,6,2.6;3,21 3,15 5,11 11,11 13,15 13,21;@17,11,2;14,21 14,17 15,15 19,15 20,17 20,21" },
            { UiIcon.Quest, "5,4 17,4 19,6 19,20 7,20 5,18 5,4;5,18 7,16 9,18 7,20;9,8 16,8;9,11 16,11;9,14 14,14" },
            { UiIcon.GreatAxe, "5,22 16,3;13,6 18,2 22,7 21,12 16,11 13,6" },
            { UiIcon.Spear, "3,21 17,7;17,7 15,5 21,3 19,9 17,7;5,17 7,19" },
            { UiIcon.Crossbow, "4,20 18,6;9,3 14,4 20,10 21,15;9,3 21,15;18,6 21,3" },
            { UiIcon.Javelin, "5,19 19,5;19,5 14,6 18,10 19,5;2,14 6,14;5,22 9,18" },
            { UiIcon.Athletics, "@15,4,2;14,7 11,13 13,17 11,22;11,13 7,16;13,8 18,10 20,8;13,8 9,9 6,7;13,17 18,19 19,22" },
            { UiIcon.Mask, "3,9 7,7 12,8 17,7 21,9 20,13 16,15 12,13 8,15 4,13 3,9;7,10 10,10;14,10 17,10" },
            { UiIcon.Chat, "4,5 20,5 20,15 11,15 7,19 7,15 4,15 4,5;8,9 16,9;8,12 13,12" },
            { UiIcon.Ladder, "6,22 10,2;14,22 18,2;6.8,18 14.8,18;7.6,14 15.6,14;8.4,10 16.4,10;9.2,6 17.2,6" },
            { UiIcon.Ruins, "2,21 22,21;4,21 4,10 7,8 7,21;10,21 10,14 13,13 13,21;16,21 16,6 19,6 19,21;16,6 17.5,4 19,6;7,8 9,10" },
            { UiIcon.Heart, "12,20 4,12 3,8 5,5 8,4 11,6 12,8 13,6 16,4 19,5 21,8 20,12 12,20" },
            { UiIcon.Food, "8,21 16,3;10,16 5,13 5,9 10,12;12,12 8,8 9,4 13,8;12,14 18,14 20,10 14,10;14,8 19,7 20,3 16,4" },
            { UiIcon.Party, "@12,6,2.6;@5,9,2;@19,9,2;7,21 7,15 9,12 15,12 17,15 17,21;2,19 2,15 4,13 6,13;22,19 22,15 20,13 18,13" },
            { UiIcon.Prisoners, "9,14 5,14 2,11 2,7 5,4 9,4 12,7 12,10;15,10 19,10 22,13 22,17 19,20 15,20 12,17 12,14;8,9 16,15" },
            { UiIcon.Morale, "@12,12,9;8,8 8,10;16,8 16,10;7,14 9,17 12,18 15,17 17,14" },
            { UiIcon.Speed, "9,3 15,3 14,12 21,16 21,20 8,20 6,17 9,3;2,8 6,8;1,12 5,12;2,16 4,16" },
            { UiIcon.Hero, "@12,7,3;5,21 5,17 8,13 16,13 19,17 19,21;9,15 12,19 15,15" },
            { UiIcon.Scout, "2,12 6,7 12,5 18,7 22,12 18,17 12,19 6,17 2,12;@12,12,3" },
            { UiIcon.Surgeon, "9,3 15,3 15,9 21,9 21,15 15,15 15,21 9,21 9,15 3,15 3,9 9,9 9,3" },
            { UiIcon.Quartermaster, "8,3 16,3 14,7 18,10 21,18 19,21 5,21 3,18 6,10 10,7 8,3;9,7 15,7;9,15 15,15;12,12 12,18" },
            { UiIcon.Leadership, "4,18 3,6 8,11 12,3 16,11 21,6 20,18 4,18;5,21 19,21" },
            { UiIcon.Tactics, "3,3 9,3 9,9 3,9 3,3;15,15 21,15 21,21 15,21 15,15;5,20 5,14 18,5;13,5 18,5 18,10" },
            { UiIcon.Trade, "3,8 20,8;16,4 20,8 16,12;21,16 4,16;8,12 4,16 8,20" },
            { UiIcon.Engineering, "4,4 7,3 10,6 9,10 20,19 19,21 8,12 4,11 2,8;4,4 5,8 8,8" },
            { UiIcon.Diplomacy, "3,5 21,5 21,16 13,16 7,21 7,16 3,16 3,5;7,9 17,9;7,12 14,12" },
            { UiIcon.Town, "3,21 3,8 8,8 8,3 16,3 16,8 21,8 21,21 3,21;9,21 9,15 15,15 15,21;11,7 13,7;6,11 6,13;18,11 18,13" },
            { UiIcon.Village, "2,11 12,3 22,11;5,10 5,21 19,21 19,10;10,21 10,15 14,15 14,21" },
            { UiIcon.Castle, "3,21 3,4 7,4 7,8 10,8 10,4 14,4 14,8 17,8 17,4 21,4 21,21 3,21;9,21 9,16 12,13 15,16 15,21" },
            { UiIcon.Hideout, "2,21 6,10 11,3 16,7 22,21 2,21;8,21 9,15 12,12 15,15 16,21" },
            { UiIcon.Save, "4,3 17,3 21,7 21,21 3,21 3,3 4,3;8,3 8,10 16,10 16,3;7,21 7,15 17,15 17,21" },
            { UiIcon.Load, "3,8 3,21 21,21 21,8;12,2 12,15;7,10 12,15 17,10" },
            { UiIcon.Play, "7,3 21,12 7,21 7,3" },
            { UiIcon.Pause, "6,3 9,3 9,21 6,21 6,3;15,3 18,3 18,21 15,21 15,3" },
            { UiIcon.Fast, "3,4 12,12 3,20 3,4;13,4 22,12 13,20 13,4" },
            { UiIcon.Stop, "5,5 19,5 19,19 5,19 5,5" },
            { UiIcon.Clock, "@12,12,9;12,6 12,12 17,15" },
            { UiIcon.Map, "2,5 8,2 16,5 22,2 22,19 16,22 8,19 2,22 2,5;8,2 8,19;16,5 16,22" },
            { UiIcon.Center, "@12,12,6;12,1 12,5;12,19 12,23;1,12 5,12;19,12 23,12;@12,12,1" },
            { UiIcon.Plus, "4,12 20,12;12,4 12,20" },
            { UiIcon.Minus, "4,12 20,12" },
            { UiIcon.Close, "5,5 19,19;19,5 5,19" },
            { UiIcon.Back, "11,4 3,12 11,20;3,12 22,12" },
            { UiIcon.Help, "@12,12,9;8,8 9,6 13,5 16,7 16,10 12,13 12,14;12,18 12,18.2" },
            { UiIcon.Chronicle, "3,3 9,3 12,5 15,3 21,3 21,20 15,20 12,22 9,20 3,20 3,3;12,5 12,22;6,8 9,8;15,8 18,8;6,12 9,12;15,12 18,12" },
            { UiIcon.Recruit, "@9,6,3;3,21 3,17 6,12 12,12 15,16;18,10 18,20;13,15 23,15" },
            { UiIcon.Upgrade, "5,11 12,4 19,11;12,4 12,21;5,19 5,21 19,21 19,19" },
            { UiIcon.Sword, "5,19 19,5 21,3 21,8 8,21;6,13 13,20;3,21 6,18" },
            { UiIcon.Shield, "3,4 12,2 21,4 20,13 17,18 12,22 7,18 4,13 3,4;12,6 12,17" },
            { UiIcon.Retreat, "11,5 4,12 11,19;4,12 21,12;21,5 21,19" },
            { UiIcon.Health, "12,21 3,12 2,8 4,4 8,3 12,7 16,3 20,4 22,8 21,12 12,21" },
            { UiIcon.Skull, "7,17 4,13 3,8 6,3 12,2 18,3 21,8 20,13 17,17 17,21 7,21 7,17;@8,10,2;@16,10,2;11,16 12,14 13,16;10,18 10,21;14,18 14,21" },
            { UiIcon.Check, "3,12 9,18 21,5" },
            { UiIcon.Warning, "12,2 23,21 1,21 12,2;12,8 12,14;12,18 12,18.2" },
            { UiIcon.Info, "@12,12,9;12,7 12,7.2;10,11 12,11 12,18;9,18 15,18" },
            { UiIcon.Crown, "3,6 8,11 12,3 16,11 21,6 19,19 5,19 3,6;6,22 18,22" },
            { UiIcon.Flag, "5,22 5,2 19,2 17,7 19,12 5,12" },
            { UiIcon.Bow, "6,2 13,5 17,12 13,19 6,22;6,2 6,22;3,12 22,12;18,8 22,12 18,16" },
            { UiIcon.Horse, "5,21 6,15 11,10 9,7 12,3 14,6 18,6 22,11 20,14 16,12 15,16 17,21 5,21;16,9 16,9.2" },
            { UiIcon.Monster, "5,9 2,3 9,6 15,6 22,3 19,9 20,16 16,21 8,21 4,16 5,9;8,11 10,12;16,11 14,12;8,17 10,19 12,17 14,19 16,17" },
            { UiIcon.Siege, "3,18 21,18;8,18 11,8 15,18;6,4 19,15;3,3 6,3 6,6 3,6 3,3;@6,21,2;@18,21,2;19,15 22,10" },
            { UiIcon.Ballista, "4,18 20,18;8,18 10,12 15,12 17,18;3,5 7,10 17,10 21,5;3,5 12,13 21,5;12,15 12,2;9,5 12,2 15,5;@6,21,2;@18,21,2" },
            { UiIcon.Catapult, "3,18 21,18;8,18 11,10 15,18;11,13 18,5;16,3 20,3 21,6 18,8 16,6 16,3;@6,21,2;@18,21,2;4,15 7,15" },
            { UiIcon.Trebuchet, "3,19 21,19;6,19 12,8 18,19;4,5 19,12;4,5 4,10 8,10 8,7;19,12 22,6 20,4;@6,22,1;@18,22,1" },
            { UiIcon.SiegeTower, "4,19 4,3 8,3 8,6 11,6 11,3 15,3 15,6 18,6 18,3 21,3 21,19 4,19;4,10 21,10;4,15 21,15;9,19 9,10;16,19 16,10;@7,22,1;@18,22,1" },
            { UiIcon.BatteringRam, "3,11 7,4 17,4 21,11 3,11;5,11 5,19 19,19 19,11;7,15 22,15;20,13 22,15 20,17;@7,22,1;@17,22,1" },
            { UiIcon.FormationLine, "@3,8,1.3;@9,8,1.3;@15,8,1.3;@21,8,1.3;@3,16,1.3;@9,16,1.3;@15,16,1.3;@21,16,1.3" },
            { UiIcon.FormationWall, "3,3 7,3 7,8 5,10 3,8 3,3;10,3 14,3 14,8 12,10 10,8 10,3;17,3 21,3 21,8 19,10 17,8 17,3;@5,14,1.3;@12,14,1.3;@19,14,1.3;@5,20,1.3;@12,20,1.3;@19,20,1.3" },
            { UiIcon.FormationLoose, "@3,3,1.3;@12,3,1.3;@21,3,1.3;@3,12,1.3;@12,12,1.3;@21,12,1.3;@3,21,1.3;@12,21,1.3;@21,21,1.3" },
            { UiIcon.FormationCircle, "@12,3,1.3;@18.4,5.6,1.3;@21,12,1.3;@18.4,18.4,1.3;@12,21,1.3;@5.6,18.4,1.3;@3,12,1.3;@5.6,5.6,1.3" },
            { UiIcon.FormationSquare, "@3,3,1.3;@12,3,1.3;@21,3,1.3;@3,12,1.3;@21,12,1.3;@3,21,1.3;@12,21,1.3;@21,21,1.3" },
            { UiIcon.FormationWedge, "@12,3,1.3;@8,9,1.3;@16,9,1.3;@4,15,1.3;@12,15,1.3;@20,15,1.3;@2,21,1.3;@8.5,21,1.3;@15.5,21,1.3;@22,21,1.3" },
            { UiIcon.FormationColumn, "@8,3,1.3;@16,3,1.3;@8,9,1.3;@16,9,1.3;@8,15,1.3;@16,15,1.3;@8,21,1.3;@16,21,1.3" },
            { UiIcon.FormationScatter, "@3,5,1.3;@11,3,1.3;@20,6,1.3;@7,12,1.3;@17,14,1.3;@3,21,1.3;@12,19,1.3;@21,22,1.3" },
            { UiIcon.Anvil, "2,9 17,9 22,10 17,12 15,12 15,15 18,18 18,20 6,20 6,18 9,15 9,12 5,12 2,9;4,22 20,22;8,3 12,7;11,2 13,4" },
            { UiIcon.Outfit, "8,3 12,6 16,3 21,7 18,11 17,10 17,21 7,21 7,10 6,11 3,7 8,3;12,6 12,10;7,15 17,15" },
            { UiIcon.Settings, "@12,12,3;@12,12,7;12,2 12,5;12,19 12,22;2,12 5,12;19,12 22,12;5,5 7,7;17,17 19,19;19,5 17,7;7,17 5,19" },
            { UiIcon.Palette, "12,3 6,4 2,9 2,15 6,20 11,21 13,18 12,15 15,14 20,15 22,11 20,6 16,3 12,3;@7,10,1.5;@12,7,1.5;@17,9,1.5;@7,15,1.5" },
            { UiIcon.Sun, "@12,12,4.5;12,2 12,5;12,19 12,22;2,12 5,12;19,12 22,12;4.9,4.9 7,7;17,17 19.1,19.1;4.9,19.1 7,17;17,7 19.1,4.9" },
            { UiIcon.Moon, "16.5,4.2 13.6,3.1 10.4,3.1 7.5,4.2 5.1,6.2 3.5,8.9 3,12 3.5,15.1 5.1,17.8 7.5,19.8 10.4,20.9 13.6,20.9 16.5,19.8 13.5,18.1 11.5,15.3 10.8,12 11.5,8.7 13.5,5.9 16.5,4.2;@19,6,.8;@21,11,.6" },
            { UiIcon.Star, "12,2.5 14.8,8.9 21.5,9.4 16.4,13.9 18,20.6 12,17 6,20.6 7.6,13.9 2.5,9.4 9.2,8.9 12,2.5" },
            { UiIcon.GoodGrain, "12,22 12,3;12,8 8.5,5;12,8 15.5,5;12,12 8.5,9;12,12 15.5,9;12,16 8.5,13;12,16 15.5,13" },
            { UiIcon.GoodFish, "2,12 6,8.5 11,7.5 16,9 19,12 16,15 11,16.5 6,15.5 2,12;19,12 23,8 23,16 19,12;@6.5,11,.6" },
            { UiIcon.GoodMeat, "4,10 5.5,5.5 10,3 14.5,4.5 16,9 14,13 9,15 5.5,13.5 4,10;13.5,13 18.5,18;@20,16.5,1.8;@16.5,20,1.8" },
            { UiIcon.GoodOlives, "12,2 12,7 8,10.5;12,7 16,10.5;12,4.5 16.5,2.5 19,5 14,6.5 12,4.5;7,11 9.5,12.5 10.5,16 9,19.5 6.5,20.5 4,19 3.5,15.5 4.5,12.5 7,11;17,11 19.5,12.5 20.5,16 19,19.5 16.5,20.5 14,19 13.5,15.5 14.5,12.5 17,11" },
            { UiIcon.GoodGrapes, "@8,9.5,2.4;@12.5,9.5,2.4;@17,9.5,2.4;@10.2,13.8,2.4;@14.8,13.8,2.4;@12.5,18,2.4;12.5,7 12.5,3 15,2;12.5,4 18,3.5 16,6" },
            { UiIcon.GoodDates, "12,22 11.5,16 12,10;12,10 7,8 3.5,11;12,10 9,4.5 5,4;12,10 12,3;12,10 15,4.5 19,4;12,10 17,8 20.5,11;@10,13,1.1;@14,13,1.1" },
            { UiIcon.GoodHides, "7,8 17,8 16,15 14,20 10,20 8,15 7,8;7,8 3,4;17,8 21,4;@10.5,17,.6;@13.5,17,.6;@9.5,11,.5;@14.5,11,.5" },
            { UiIcon.GoodWool, "17.00,13.00 17.30,13.42 17.49,13.87 17.53,14.33 17.40,14.78 17.10,15.18 16.65,15.51 16.09,15.77 15.48,15.96 15.32,16.41 15.06,16.85 14.68,17.22 14.17,17.50 13.58,17.67 12.93,17.72 12.27,17.66 11.63,17.53 11.09,17.81 10.50,18.02 9.87,18.13 9.22,18.12 8.62,17.98 8.07,17.72 7.62,17.38 7.25,16.98 6.59,16.96 5.94,16.85 5.35,16.64 4.87,16.34 4.54,15.96 4.35,15.51 4.32,15.04 4.39,14.57 3.91,14.25 3.51,13.87 3.25,13.45 3.16,13.00 3.25,12.55 3.51,12.13 3.91,11.75 4.39,11.43 4.32,10.96 4.35,10.49 4.54,10.04 4.87,9.66 5.35,9.36 5.94,9.15 6.59,9.04 7.25,9.02 7.62,8.62 8.07,8.28 8.62,8.02 9.22,7.88 9.87,7.87 10.50,7.98 11.09,8.19 11.63,8.47 12.27,8.34 12.93,8.28 13.58,8.33 14.17,8.50 14.68,8.78 15.06,9.15 15.32,9.59 15.48,10.04 16.09,10.23 16.65,10.49 17.10,10.82 17.40,11.22 17.53,11.67 17.49,12.13 17.30,12.58 17.00,13.00;17.5,10 20,9 22,11 21,13.5 18,13.5;7,18.5 7,22;14,18.5 14,22" },
            { UiIcon.GoodFlax, "12,22 12,9;12,22 7,11;12,22 17,11;@12,6.5,2.3;@6,8.5,2.3;@18,8.5,2.3" },
            { UiIcon.GoodCotton, "@8.5,10,3.2;@15.5,10,3.2;@12,6,3.2;6,13.5 9,16.5 12,14.5 15,16.5 18,13.5;12,15 12,22" },
            { UiIcon.GoodClay, "3,20 21,20 21,15 3,15 3,20;6,15 6,10 18,10 18,15;12,10 12,15;9,10 9,5 15,5 15,10;9,15 9,20;15,15 15,20" },
            { UiIcon.GoodOre, "5,21 15,9;8.5,4 12.5,5.5 15,9 17.5,12.5 19.5,16.5;14,22 15,19 18,17.5 21,19.5 21.5,22 14,22" },
            { UiIcon.GoodSilver, "4,18 20,18 16.5,12 7.5,12 4,18;7.5,12 9,8 15,8 16.5,12;19,3 19,7;17,5 21,5" },
            { UiIcon.GoodSalt, "3,20 21,20 17,13 12,9 7,13 3,20;@9,16,.6;@14,16.5,.6;@12,13,.6;@17,17.5,.6" },
            { UiIcon.GoodTimber, "@7.5,16.5,3.5;@16.5,16.5,3.5;@12,9,3.5;@7.5,16.5,1;@16.5,16.5,1;@12,9,1" },
            { UiIcon.GoodFur, "12,3 14,6 15,9 20,7 18,11 18,15 21,19 16,18 13,21 12,19 11,21 8,18 3,19 6,15 6,11 4,7 9,9 10,6 12,3" },
            { UiIcon.Book, "6,3 19,3 19,18 7,18 5,20 5,4 6,3;5,20 7,22 19,22 19,18;9,7 15,7;9,10 15,10;9,13 13,13" },
            { UiIcon.Bookmark, "7,3 17,3 17,21 12,16 7,21 7,3" },
            { UiIcon.Search, "@10,10,6.5;14.8,14.8 21,21" },
            { UiIcon.Forward, "13,4 21,12 13,20;21,12 2,12" },
            { UiIcon.Home, "2,12 12,3 22,12;5,10 5,21 19,21 19,10;10,21 10,15 14,15 14,21" },
        };

        // The order the map groups are listed in.
        static readonly string[] MapGroupOrder = { "Bannerlord", "TABS", "Simulation", "Mods" };

        /// <summary>
        /// The siege bar's rectangle. Unity's Rect takes x, y, width and height, so the bar starts
        /// at x = PartyFigureForget, y = 80 and spans 460 by 48. It is the only field here without
        /// readonly, so other code can replace it. PartyFigureForget also supplies the metres in
        /// the Advance and Fall back hints; it is turned into text with no decimals when those
        /// strings are built, so one value drives both.
        /// </summary>
        static Rect SiegeBarRect = new Rect(PartyFigureForget, 80f, 460f, 48f);

        // What each sandbox map brings when picked.
        static readonly (SandboxMapKind Kind, UiIcon Icon, string What)[] SandboxKinds =
        {
            (SandboxMapKind.Siege, UiIcon.Siege, "A walled castle with its gatehouse, keep and town "
                + "behind, siege towers, ram and ladders before it."),
            (SandboxMapKind.Field, UiIcon.Map, "Open country: hills, woods, a river, a village or "
                + "ruins, ringed by the far country."),
            (SandboxMapKind.Arena, UiIcon.Crown, "The tournament arena, its stands full."),
            (SandboxMapKind.Town, UiIcon.Town, "A walled town's streets, square and market."),
            (SandboxMapKind.Castle, UiIcon.Castle, "A castle's courtyard inside its walls."),
        };

        // Health bar colours: green is sound, red is damaged.
        static readonly Color SiegeSoundHealth = new Color(0.48f, 0.69f, 0.56f);
        /// <summary>
        /// SiegeSoundHealth has green as its top channel at 0.69, and SiegeDamagedHealth has red at
        /// 0.78. Both keep every channel well inside 0 to 1 and, through the three-argument
        /// constructor, are fully opaque.
        /// </summary>
        static readonly Color SiegeDamagedHealth = new Color(0.78f, 0.38f, 0.29f);
    }
}
