namespace TabsBannerlord.Plugin
{
    /// <summary>Layout spacing steps, in reference-canvas pixels.</summary>
    internal static class Tokens
    {
        internal static class Space
        {
            internal const float md = 16f;
            internal const float xl = 32f;
        }
    }
}
