/*
 * Carries one intro look as plain fields: colour layers with strengths, screen effects, rain, a
 * shot number, a freeze flag and a scene time.
 */
using UnityEngine;
using TabsBannerlord.Core.Content;
using BLColor = TabsBannerlord.Core.Color;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// Being a struct, each assignment copies every field.
    /// </summary>
    public struct IntroLook
    {
        public int Shot;
        public Color Wash;
        public float WashAmount;
        public Color Multiply;
        public float MultiplyAmount;
        public Color Bloom;
        public float BloomAmount;
        public Color FlashColor;
        public float Flash;
        public float Fade;
        public float Vignette;
        public float Rain;
        public float RainSpeed;
        public float Grain;
        public float Letterbox;
        public float TitleAlpha;
        public bool Frozen;
        public float SceneTime;
    }
}
