/*
 * Holds the arena build settings: a siege style, a snow flag and a banner colour that defaults to
 * dark red.
 */
using UnityEngine;
using TabsBannerlord.Core;
using static TabsBannerlord.SiegePresentation.ArenaLayout;

namespace TabsBannerlord.SiegePresentation
{
    public sealed class ArenaBuildOptions
    {
        public SiegeStyle Style;
        public bool Snow;
        public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
    }
}
