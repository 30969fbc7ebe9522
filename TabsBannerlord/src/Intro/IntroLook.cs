namespace TabsBannerlord.Intro
{
    // One moment of the prologue: the shot that plays and the grade laid over it
    // (colour wash, multiply, bloom, flash, fade, vignette, rain, grain, letterbox).
    public struct IntroLook
    {
        /// <summary>
        /// default(IntroLook) has Shot 0, every colour and amount at zero, Frozen false and
        /// SceneTime 0.
        /// </summary>
        public int Shot;
        public UnityEngine.Color Wash;
        public float WashAmount;
        public UnityEngine.Color Multiply;
        public float MultiplyAmount;
        public UnityEngine.Color Bloom;
        public float BloomAmount;
        public UnityEngine.Color FlashColor;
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
