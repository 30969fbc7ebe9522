/*
 * Declares three internal UI enums for paper kinds, icons and screens, each numbered implicitly
 * from 0 in declaration order.
 */
namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Charter is 0 and so the default for an unset PaperKind.
    /// </summary>
    internal enum PaperKind
    {
        Charter,
        Ledger,
        Muster,
        Codex,
        Proclamation,
        Missive,
        Note
    }

    /// <summary>
    /// With 103 implicit members valued 0 to 102, inserting one mid-list shifts every later value,
    /// so anything that stored an icon as a number would then read a different icon.
    /// </summary>
    internal enum UiIcon
    {
        Gold,
        Food,
        Party,
        Prisoners,
        Morale,
        Speed,
        Hero,
        Scout,
        Surgeon,
        Quartermaster,
        Leadership,
        Tactics,
        Trade,
        Engineering,
        Diplomacy,
        Town,
        Village,
        Castle,
        Hideout,
        Save,
        Load,
        Play,
        Pause,
        Fast,
        Stop,
        Clock,
        Map,
        Center,
        Plus,
        Minus,
        Close,
        Back,
        Help,
        Chronicle,
        Recruit,
        Upgrade,
        Sword,
        Shield,
        Retreat,
        Health,
        Skull,
        Check,
        Warning,
        Info,
        Crown,
        Flag,
        Bow,
        Horse,
        Monster,
        Siege,
        Ballista,
        Catapult,
        Trebuchet,
        SiegeTower,
        BatteringRam,
        /// <summary>
        /// The eight Formation icons hold values 55 to 62.
        /// </summary>
        FormationLine,
        FormationWall,
        FormationLoose,
        FormationCircle,
        FormationSquare,
        FormationWedge,
        FormationColumn,
        FormationScatter,
        Anvil,
        Outfit,
        Palette,
        Settings,
        Sun,
        Moon,
        Star,
        /// <summary>
        /// The sixteen Good icons run together from 70 to 85, GoodGrain to GoodFur.
        /// </summary>
        GoodGrain,
        GoodFish,
        GoodMeat,
        GoodOlives,
        GoodGrapes,
        GoodDates,
        GoodHides,
        GoodWool,
        GoodFlax,
        GoodCotton,
        GoodClay,
        GoodOre,
        GoodSilver,
        GoodSalt,
        GoodTimber,
        GoodFur,
        Book,
        Bookmark,
        Search,
        Forward,
        Home,
        Family,
        Heart,
        Quest,
        Ruins,
        Ladder,
        GreatAxe,
        Spear,
        Crossbow,
        Javelin,
        Athletics,
        Mask,
        Chat
    }

    /// <summary>
    /// Start is 0, so it is also what an unset UiScreen field holds.
    /// </summary>
    internal enum UiScreen
    {
        Start,
        NewGame,
        Load,
        Map,
        Deployment,
        BattleHud,
        Developer,
        GameSettings,
        Mods
    }
}
