using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>One colour theme, complete: the colours text is drawn in and the textures its controls
    /// draw with.</summary>
    internal sealed class InkTone
    {
        public string Name;
        public Color Text, Muted, Accent, Ground, Line, Rubric, Good, Bad, HoverText;
        public Texture2D Button, ButtonHover, ButtonActive, ButtonOn, ButtonOnHover, ButtonOnActive;
        public Texture2D Field, FieldFocus, Box, Panel, Bar, Track, Thumb, Tab, TabOn;
    }
}
