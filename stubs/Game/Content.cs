// Stand-in for the game's content and scenes: its content database (factions, units, maps), the
// scene manager that builds the main menu and loads a battle map, and the scene's settings objects
// (map bounds, team divider, cameras, the settings menu). The unit roster below is the stand-in
// game's own: names, ids and costs of the units the campaign's content pack asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase _instance;
        private readonly List<UnitBlueprint> _userUnits = new List<UnitBlueprint>();
        private readonly UnitEditorColorPalette _palette = new UnitEditorColorPalette
        {
            Colors = Enumerable.Range(0, 12).Select(i => new ColorPaletteData(Color.HSVToRGB(i / 12f, 0.7f, 0.8f))).ToArray()
        };
        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public static ContentDatabase Instance() => _instance ??= new ContentDatabase();

        public IEnumerable<Faction> GetAllFactions() => LandfallContentDatabase.GetFactions();
        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => LandfallContentDatabase.GetUnitBlueprints().Concat(_userUnits);
        public IEnumerable<UnitBlueprint> GetUserUnitBlueprints() => _userUnits;
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => GetAllUnitBlueprints().FirstOrDefault(u => u.Entity.GUID == id);
        public IEnumerable<GameObject> GetAllCharacterProps() => LandfallContentDatabase.GetCharacterProps();
        public GameObject GetCharacterProp(DatabaseID id) => GetAllCharacterProps().FirstOrDefault(p => p.GetComponent<CharacterItem>()?.Entity.GUID == id);
        public IEnumerable<CharacterItem> GetEditorVisibleCharacterItemsOfType(UnitRig.GearType gearType)
            => GetAllCharacterProps().Select(p => p.GetComponent<CharacterItem>()).Where(i => i != null && i.GearT == gearType);
        public IEnumerable<SpecialAbility> GetEditorVisibleSpecialAbilities() => LandfallContentDatabase.GetSpecialAbilities();
        public IEnumerable<VoiceBundle> GetAllVoiceBundles() => Enumerable.Empty<VoiceBundle>();
        public UnitEditorColorPalette GetUnitEditorColorPalette() => _palette;
    }
}

/// <summary>The game's own content: its factions with their units, and its battle maps.</summary>
public class LandfallContentDatabase
{
    // faction | id number | unit name | cost | kind (M melee, R ranged)
    private const string Roster =
        "Tribal|501 Clubber 70 M|502 Protector 150 M|503 Spear Thrower 150 R;" +
        "Farmer|701 Halfling 70 M|702 Farmer 70 M|703 Potion Seller 150 R;" +
        "Medieval|601 Peasant 70 M|602 Bard 70 M|603 Squire 150 M|604 Archer 150 R|605 Healer 150 M|606 Knight 250 M;" +
        "Ancient|1101 Shield Bearer 70 M|1102 Hoplite 150 M;" +
        "Viking|101 Headbutter 70 M|102 Brawler 150 M|103 Ice Archer 150 R|104 Berserker 250 M;" +
        "Dynasty|401 Monk 70 M|402 Samurai 250 M;" +
        "Renaissance|1001 Fencer 70 M|1002 Painter 70 M|1003 Halberd 150 M;" +
        "Pirate|901 Flintlock 70 R|902 Captain 250 M;" +
        "Spooky|201 Skeleton Warrior 70 M|202 Skeleton Archer 150 R;" +
        "Wild West|1201 Miner 70 M|1202 Gunslinger 150 R;" +
        "Legacy|1301 Pikeman 150 M;" +
        "Good|301 Light Guard 70 M|302 Paladin 150 M;" +
        "Evil|801 Darkling 70 M|802 Reaver 150 M;" +
        "Secret|1401 Chu Ko Nu 250 R|1402 Executioner 500 M";
    private static readonly string[] MapNames = { "00_Simulation_Day", "01_Simulation_Night" };
    // The unit editor's clothing, two pieces for each gear slot in GearType order (Head .. Feet), and its special abilities.
    private const string Clothing = "Hood|Helmet;Scarf|Amulet;Pauldrons|Cape;Tunic|Mail Shirt;Sleeves|Arm Guards;Bracers|Cuffs;Gloves|Gauntlets;"
        + "Belt|Sash;Trousers|Greaves;Boots|Sandals";
    private const string Abilities = "Dodge|Leap|Shield Bash|Battle Cry|Block|Charge";

    private List<Faction> _factions;
    private List<GameObject> _props;
    private List<SpecialAbility> _abilities;
    private List<MapAsset> _maps;

    public string GetVersion() => "stand-in 1.0";
    public IEnumerable<Faction> GetFactions()
    {
        if (_factions != null) return _factions;
        _factions = Roster.Split(';').Select(BuildFaction).ToList();
        GetCharacterProps();
        return _factions;
    }
    public IEnumerable<UnitBlueprint> GetUnitBlueprints() => GetFactions().SelectMany(f => f.Units);

    /// <summary>Clothing props with their colour slots; each unit wears a hood or helmet, a tunic or mail and boots or sandals.</summary>
    public List<GameObject> GetCharacterProps()
    {
        if (_props != null) return _props;
        _props = Clothing.Split(';').SelectMany((pair, slot) => pair.Split('|').Select((name, k) =>
            Item<CharacterItem>(name, 3000 + slot * 10 + k, (UnitRig.GearType)slot).gameObject)).ToList();
        foreach (UnitBlueprint unit in GetUnitBlueprints())
        {
            int pick = unit.Entity.GUID.m_ID % 2;
            unit.m_props = new[] { 0, 3, 9 }.Select(slot => _props[slot * 2 + pick]).ToArray();
            unit.m_propData = unit.m_props.Select(p => p.GetComponent<CharacterItem>().PropData).ToArray();
        }
        return _props;
    }

    public List<SpecialAbility> GetSpecialAbilities() =>
        _abilities ??= Abilities.Split('|').Select((name, i) => Item<SpecialAbility>(name, 3500 + i, UnitRig.GearType.Skins)).ToList();

    /// <summary>An editor item kept inactive out of the scene's way: a small box with two default colours.</summary>
    private static T Item<T>(string name, int id, UnitRig.GearType gear) where T : CharacterItem
    {
        var prop = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prop.name = name;
        prop.SetActive(false);
        prop.transform.localScale = new Vector3(0.3f, 0.2f, 0.3f);
        UnityEngine.Object.DontDestroyOnLoad(prop);
        var item = prop.AddComponent<T>();
        item.Entity.GUID = new DatabaseID(-1, id);
        item.Entity.Name = name.ToUpperInvariant().Replace(' ', '_');
        item.DisplayName = name;
        item.GearT = gear;
        item.DefaultColors = new[] { 0.1f, 0.6f }.Select(h => new CharacterItem.MaterialSlot
        {
            m_material = new Material(Shader.Find("Standard")) { color = Color.HSVToRGB((id % 7) / 7f, h + 0.2f, 0.7f) }
        }).ToArray();
        return item;
    }
    public IEnumerable<MapAsset> GetMapAssetsOrdered() => _maps ??= MapNames.Select(n =>
    {
        var map = new MapAsset();
        map.name = n; map.MapName = n.Substring(3).Replace('_', ' ');
        return map;
    }).ToList();

    private static Faction BuildFaction(string line, int index)
    {
        string[] parts = line.Split('|');
        var faction = new Faction();
        faction.name = parts[0];
        faction.Entity.Name = "FACTION_" + parts[0].ToUpperInvariant().Replace(' ', '_');
        faction.Entity.GUID = new DatabaseID(-1, index + 1);
        faction.m_FactionColor = Color.HSVToRGB(index / 14f, 0.6f, 0.8f);
        faction.IsSecret = parts[0] == "Secret" || parts[0] == "Legacy";
        faction.m_displayFaction = true;
        faction.Units = parts.Skip(1).Select(BuildUnit).ToArray();
        return faction;
    }

    /// <summary>A unit from its roster entry: health and damage grow with its cost; archers shoot from 25 m.</summary>
    private static UnitBlueprint BuildUnit(string entry)
    {
        string[] words = entry.Split(' ');
        int id = int.Parse(words[0]), cost = int.Parse(words[words.Length - 2]);
        bool ranged = words[words.Length - 1] == "R";
        string name = string.Join(" ", words, 1, words.Length - 3);
        var unit = new UnitBlueprint();
        unit.name = name; unit.Name = "UNIT_" + name.ToUpperInvariant().Replace(' ', '_');
        unit.Entity.GUID = new DatabaseID(-1, id);
        unit.UnitCost = cost; unit.health = 50f + cost / 2f;
        unit.RightWeapon = Prefab(ranged ? "Bow" : "Sword", 10f + cost / 10f, ranged);
        unit.UnitBase = Body;
        return unit;
    }

    private static GameObject _body;
    /// <summary>
    /// The standard human body every unit is built on, kept under an inactive holder out of the
    /// scene's way: its Unit (human rig), and a rig with the team colour and a 1.8 m capsule mesh for its body.
    /// </summary>
    private static GameObject Body
    {
        get
        {
            if (_body != null) return _body;
            var holder = new GameObject("Unit bases");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _body = new GameObject("Humanoid_1");
            _body.transform.SetParent(holder.transform, false);
            _body.AddComponent<Unit>();
            var rig = new GameObject("Rig");
            rig.transform.SetParent(_body.transform, false);
            rig.AddComponent<UnitRig>();
            rig.AddComponent<TeamColor>();
            var figure = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            figure.name = "Body";
            figure.transform.SetParent(rig.transform, false);
            figure.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            figure.transform.localScale = new Vector3(0.5f, 0.9f, 0.3f);
            return _body;
        }
    }

    /// <summary>A weapon prefab, kept inactive out of the scene's way: a sword, or a bow with its arrow.</summary>
    private static GameObject Prefab(string name, float damage, bool ranged)
    {
        var weapon = new GameObject(name);
        weapon.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(weapon);
        if (ranged)
        {
            var launcher = weapon.AddComponent<Weapon>();
            launcher.maxRange = 25f; launcher.internalCooldown = 2f;
            var arrow = new GameObject("Arrow");
            arrow.SetActive(false);
            arrow.transform.SetParent(weapon.transform, false);
            arrow.AddComponent<ProjectileHit>().damage = damage;
            weapon.AddComponent<RangeWeapon>().SetProjectile(arrow);
        }
        else
        {
            weapon.AddComponent<MeleeWeapon>();
            weapon.AddComponent<CollisionWeapon>().damage = damage;
        }
        return weapon;
    }
}

public class Faction : ScriptableObject
{
    public DatabaseEntity Entity { get; } = new DatabaseEntity();
    public UnitBlueprint[] Units = new UnitBlueprint[0];
    public Color m_FactionColor;
    public bool m_displayFaction;
    public bool IsCustom, IsModFaction, IsSecret;
}

public class ColorPaletteData
{
    [SerializeField] private Color m_color;
    public ColorPaletteData(Color color) { m_color = color; }
}

public class UnitEditorColorPalette : ScriptableObject
{
    public ColorPaletteData[] Colors = new ColorPaletteData[0];
    public ColorPaletteData[] TeamColors = new ColorPaletteData[0];
}

/// <summary>
/// Which scene is up. LoadMainMenu builds the main menu; LoadMap builds a battle map with the
/// game mode chosen through the GameModeService, in placement.
/// </summary>
public class TABSSceneManager
{
    public const string MainMenuScene = "MainMenu";
    private static readonly List<GameObject> SceneRoots = new List<GameObject>();
    private static string _scene = "";
    public static bool IsLoading { get; private set; }
    public static bool IsInMainMenuScene() => _scene == MainMenuScene;
    public static bool IsInGameScene() => _scene.Length > 0 && _scene != MainMenuScene;

    /// <summary>
    /// The main menu: Canvas/TitleSafe/SafeSpace/Main/Group holds the menu buttons (CAMPAIGN,
    /// SANDBOX, SETTINGS), and the game's settings menu waits under its interface state manager.
    /// </summary>
    public static void LoadMainMenu()
    {
        Open(MainMenuScene);
        if (MusicHandler.Instance == null) Make("MusicHandler", new[] { typeof(AudioSource), typeof(MusicHandler) });
        var canvas = Root("Canvas", typeof(RectTransform), typeof(Canvas));
        Transform group = canvas.transform;
        foreach (string level in new[] { "TitleSafe", "SafeSpace", "Main", "Group" }) group = Child(group, level, typeof(RectTransform)).transform;
        group.gameObject.AddComponent<MainMenuButtons>();
        MenuButton(group, "CampaignButton", "CAMPAIGN", null);
        MenuButton(group, "SandboxButton", "SANDBOX", () => LoadMap(DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssetsOrdered().First()));
        var states = Root("UIStateManager").AddComponent<UIStateManager.InterfaceStateManager>();
        var settings = Child(states.transform, "Settings").AddComponent<SettingsHandler>();
        settings.gameObject.SetActive(false);
        MenuButton(group, "SettingsButton", "SETTINGS", () => states.OpenUIComponent(settings, true));
        Root("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        Root("Main Camera").AddComponent<Camera>().gameObject.tag = "MainCamera";
    }

    /// <summary>
    /// A battle map: flat ground (a 400 m box whose top is at y = 0), its map and team-divider
    /// settings, the placement camera, and the game mode in placement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadMap(MapAsset map, bool playMusic = true)
    {
        IsLoading = true;
        Open(map.name);
        if (Unity.Entities.World.AllWorlds.Count == 0) new Unity.Entities.World("Default World").CreateManager<Landfall.TABS.AI.Systems.CalculateNavPathSystem>();
        var ground = Root("Ground");
        ground.transform.position = new Vector3(0f, -1f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
        MapSettings.Instance = Root("MapSettings").AddComponent<MapSettings>();
        SceneSettings.Instance = Root("SceneSettings").AddComponent<SceneSettings>();
        var camera = Root("Main Camera");
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 30f, -60f);
        camera.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -30f, 60f));
        camera.AddComponent<Camera>();
        camera.AddComponent<CameraMovement>();
        camera.AddComponent<CameraMovementCollision>();
        camera.AddComponent<MouseLook>();
        camera.AddComponent<CameraAbilityPossess>();
        camera.AddComponent<SandboxPlacementCamera>();
        var service = ServiceLocator.GetService<GameModeService>();
        service.CurrentGameMode = (BaseGameMode)Root("GameMode").AddComponent(service.NextGameMode);
        IsLoading = false;
    }

    /// <summary>Closes the scene that is up (its objects go) and opens the named one.</summary>
    private static void Open(string scene)
    {
        foreach (var root in SceneRoots) if (root != null) UnityEngine.Object.Destroy(root);
        SceneRoots.Clear();
        ServiceLocator.GetService<GameModeService>().CurrentGameMode = null;
        MapSettings.Instance = null; SceneSettings.Instance = null;
        _scene = scene;
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
    }

    private static GameObject Root(string name, params Type[] components)
    {
        var go = Make(name, components);
        SceneRoots.Add(go);
        return go;
    }

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var go = Make(name, components);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Make(string name, Type[] components)
    {
        var go = new GameObject(name);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static void MenuButton(Transform group, string name, string label, UnityEngine.Events.UnityAction click)
    {
        var button = Child(group, name, typeof(RectTransform)).AddComponent<UnityEngine.UI.Button>();
        if (click != null) button.onClick.AddListener(click);
        var text = Child(button.transform, "Text", typeof(RectTransform));
        text.AddComponent<TMPro.TextMeshProUGUI>().text = label;
        text.AddComponent<LocalizeText>().LocaleID = label;
    }
}

public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance;
    private readonly List<UnityEngine.UI.Button> _navigation = new List<UnityEngine.UI.Button>();
    private void Awake() { Instance = this; }
    /// <summary>Keyboard navigation runs through the active buttons in their sibling order.</summary>
    private void RebuildNavigation()
    {
        _navigation.Clear();
        _navigation.AddRange(GetComponentsInChildren<UnityEngine.UI.Button>().OrderBy(b => b.transform.GetSiblingIndex()));
    }
}

/// <summary>Plays the game's music; it stays from scene to scene.</summary>
public class MusicHandler : MonoBehaviour
{
    public static MusicHandler Instance;
    private void Awake() { Instance = this; }
}

public class LocalizeText : MonoBehaviour
{
    public string LocaleID;
    public bool Localized = true;
}

public class MapSettings : MonoBehaviour
{
    public static MapSettings Instance;
    public static float KillHeight = -50f;
    public Vector3 m_mapCenter;
    public float m_mapRadius = 190f;
    public float mapRadiusYMultiplier = 1f;
    public float setKillHeight = -50f;
}

public class TeamEdge
{
    public enum EdgeType { Line, Circle }
}

/// <summary>The divider between the teams' ground: a line through offset turned m_Rotation degrees about y.</summary>
public class SceneSettings : MonoBehaviour
{
    public struct TeamRequestReslut
    {
        public bool CanPlace;
        public Team Team;
    }

    public static SceneSettings Instance;
    public TeamEdge.EdgeType m_EdgeType;
    public float m_Rotation = 90f;
    public bool m_TeamIsSwapped;
    public bool m_UseNewPlacementSystem = true;
    [SerializeField] private Vector3 offset;

    private Vector3 Along => Quaternion.Euler(0f, m_Rotation, 0f) * Vector3.forward;
    private Vector3 Across => Quaternion.Euler(0f, m_Rotation, 0f) * Vector3.right;

    /// <summary>The divider's two ends, a kilometre either side of its centre.</summary>
    public Vector3[] GetLinePoints() => new[] { offset - Along * 1000f, offset + Along * 1000f };

    /// <summary>The team whose side of the divider a point is on, facing away from the divider.</summary>
    public static TeamRequestReslut GetTeamTerritory(Vector3 position, ref Quaternion rotation)
    {
        var settings = Instance;
        if (settings == null) return new TeamRequestReslut();
        Vector3 from = position - settings.offset;
        float side = Vector3.Dot(from, settings.Across);
        var map = MapSettings.Instance;
        bool onMap = map == null || new Vector2(position.x - map.m_mapCenter.x, position.z - map.m_mapCenter.z).magnitude <= map.m_mapRadius;
        rotation = Quaternion.LookRotation(side > 0f ? -settings.Across : settings.Across);
        return new TeamRequestReslut { CanPlace = onMap && Mathf.Abs(side) > 0.5f, Team = (side > 0f) == settings.m_TeamIsSwapped ? Team.Red : Team.Blue };
    }
}

public class CameraMovement : MonoBehaviour
{
    [SerializeField] private Vector3 m_mapCenter;
    [SerializeField] private float m_mapRadius = 190f;
    [SerializeField] private float m_mapRadiusSqr = 190f * 190f;
    [SerializeField] private float mapRadiusYMultiplier = 1f;
    public Vector3 Velocity { get; set; }
    public void ApplyVelocityRaw(Vector3 velocity) { Velocity += velocity; }

    /// <summary>Drifts by its velocity, slowing down, and stays inside the map's bounds.</summary>
    private void LateUpdate()
    {
        if (Velocity.sqrMagnitude < 0.0001f) return;
        Vector3 next = transform.position + Velocity * Time.unscaledDeltaTime;
        Vector3 off = next - m_mapCenter;
        off.y /= Mathf.Max(0.01f, mapRadiusYMultiplier);
        if (off.sqrMagnitude > m_mapRadiusSqr) next = m_mapCenter + off.normalized * m_mapRadius;
        transform.position = next;
        Velocity *= 0.9f;
    }
}

public class CameraMovementCollision : MonoBehaviour
{
    [SerializeField] private Vector3 lastPos;
    private void LateUpdate() { lastPos = transform.position; }
}

public class MouseLook : MonoBehaviour
{
    public Quaternion Rotation { get; private set; }
    public void SetRotationToCurrent() { Rotation = transform.rotation; }
}

public enum UIState { CLOSED, OPENED }

public class SettingsHandler : MonoBehaviour
{
    public UIState State { get; internal set; }
    public bool IsPopupOpen() => false;
    public void OkGoBack() { State = UIState.CLOSED; gameObject.SetActive(false); }
}

namespace GamepadUI.StateManager.Core
{
    public class UIStateManager
    {
        /// <summary>Opens the game's menus (the settings handler among them) over the current screen.</summary>
        public class InterfaceStateManager : MonoBehaviour
        {
            public object UnitPage;
            public T GetUIComponent<T>() where T : Component => GetComponentInChildren<T>(true);
            public bool OpenUIComponent(object component, bool closeOthers)
            {
                if (!(component is SettingsHandler settings)) return false;
                settings.gameObject.SetActive(true);
                settings.State = UIState.OPENED;
                return true;
            }
        }
    }
}

namespace Stitcher
{
    public class TransformCatalog
    {
        public enum RigType { Human, Biped, Horse, Smooth }
    }
}

namespace TFBGames
{
    /// <summary>Which pool a spawned unit is taken from and returned to.</summary>
    public struct UnitPoolInfo { }
}
