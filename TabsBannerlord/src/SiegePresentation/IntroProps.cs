/*
 * Holds the objects, transforms, renderers, materials and measured values of an intro scene in
 * single fields and lists. The lists start empty and are filled from outside, and the class has no
 * behaviour beyond a few default sizes. A small extension scales a 2D profile.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed class IntroProps
{
    public GameObject Root;
    public Transform Hill;
    public Transform Throne, Crown, Sun;
    public readonly List<Transform> Banners = new List<Transform>();
    public readonly List<Renderer> BannerCloths = new List<Renderer>();
    public readonly List<Transform> Flames = new List<Transform>();
    public readonly List<Transform> Embers = new List<Transform>();
    public Transform Mound;
    public float MoundTop;
    public Transform EnemyBanner, PlayerBanner;
    public Transform Steps;
    public Vector3 StepTop;
    public Vector3 StepBottom;
    public float StepRise;
    public float StepRun;
    public int StepCount;
    public Renderer EnemyCloth, PlayerCloth;
    public Transform Sword, Spear, Bow, Shield, Axe;
    public Transform Purse;
    public float CoinRadius = 0.055f, CoinThickness = 0.024f;
    public float EnemyPole = 4.4f;
    public readonly List<Transform> Trebuchets = new List<Transform>();
    public readonly List<Transform> TrebuchetArms = new List<Transform>();
    public readonly List<Transform> Boulders = new List<Transform>();
    public readonly List<Transform> Chunks = new List<Transform>();
    public readonly List<Transform> Splinters = new List<Transform>();
    public Vector3 DrainAt;
    public float DrainHalf, DrainDepth;
    /// <summary>
    /// Starts as an empty array rather than null, so its Length can be read before anything is
    /// assigned.
    /// </summary>
    public float[] DrainSlotXs = new float[0];
    public Transform Coin;
    public Transform Stick;
    public Transform Doorstep, Door, Shutter, Bundle, Bandage;
    public Vector3 DoorHinge, ShutterHinge, WindowCentre;
    public Transform FireSet;
    public float CragTop, HillTop;
    public Transform Alley;
    /// <summary>
    /// Starts empty; the indexer throws KeyNotFoundException for a name that was never added, while
    /// TryGetValue does not.
    /// </summary>
    public readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
}

internal static class IntroShapeExtensions
{
    /// <summary>
    /// Returns a new array with each point multiplied by scale and leaves the input untouched; for
    /// example, (2, 1) scaled by 0.5 gives (1, 0.5). An empty profile gives an empty array.
    /// </summary>
    public static Vector2[] Scaled(this Vector2[] profile, float scale)
    {
        var r = new Vector2[profile.Length];
        for (var i = 0; i < r.Length; i++) r[i] = profile[i] * scale;
        return r;
    }
}
