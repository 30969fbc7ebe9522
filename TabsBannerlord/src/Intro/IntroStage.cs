using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// One body on the stage: its model, its height and an optional bake step.
    /// </summary>
    public sealed class IntroBody
    {
        public GameObject Model;
        public float Height;
        public Action Bake;
    }

    /// <summary>
    /// A kingdom shown in the intro: its colour and its seat.
    /// </summary>
    public sealed class IntroKingdom
    {
        public Color Color;
        public Vector2 Seat;
    }

    public sealed class IntroOptions
    {
        public WorldDef World;
        public Color TownBanner = new Color(0.56f, 0.09f, 0.09f);
        public Color PlayerColor = new Color(0.20f, 0.35f, 0.80f);
        public Color EnemyColor = new Color(0.55f, 0.10f, 0.10f);
        public Vector2 StartPoint;
        public SiegeStyle Style;
        public int Fallen = 6;
        public int Attackers = 26;
        public int Defenders = 14;
        public bool Snow;
        public bool Castle;
        /// <summary>
        /// The stage is built far below the world so that it stays out of view of the normal scene.
        /// </summary>
        public Vector3 Offset = new Vector3(0f, -9000f, 0f);
        /// <summary>
        /// The stage goes on this layer, which lets intro cameras and lights select it.
        /// </summary>
        public int Layer = 31;
        public int TownSeed;
        /// <summary>
        /// Returns the body for a role, given an index, a parent transform and a template; it is
        /// supplied by the host.
        /// </summary>
        public Func<IntroRole, int, Transform, GameObject, IntroBody> MakeBody;
        public Shader Shader;
        public Shader MapShader;
        public List<IntroKingdom> Kingdoms = new List<IntroKingdom>();
    }
}
