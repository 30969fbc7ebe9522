using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Village-product rendering broken out of <see cref="CampaignUi"/>. Holds a back-reference to the host
    /// view and reaches shared members by delegation (<c>C</c> forwards to <c>Ui.C</c>); the helpers reference them
    /// unqualified exactly as they did in the monolith.</summary>
    internal sealed class VillageProductsPanel
    {
        private readonly CampaignUi Ui;
        internal VillageProductsPanel(CampaignUi host) { Ui = host; }

        // Shared members delegated to the host so the moved helper bodies read unchanged.
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        private bool _mapPointerOverUi => Ui._mapPointerOverUi;

        /// <summary>
        /// The badge sits 3 px right of the marker's edge and is vertically centred on pos: for a
        /// markerSize of 12 it starts at pos.x + 9.
        /// </summary>
        internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
        {
            string good = C.PrimaryVillageGood(village);
            Rect badge = new Rect(pos.x + markerSize / 2 + 3, pos.y - 10, 20, 20);
            Ui.Fill(badge, Ui.Ink);
            // No hover while the pointer is over other UI; the note stays null unless hovered.
            bool hover = !_mapPointerOverUi && badge.Contains(Event.current.mousePosition);
            string note = hover
                ? village.Name + " · " + (C.VillageProduct(village)?.Name ?? "Village") + "\nProduces " + (TradeGoods.Get(good)?.Name ?? "goods") + "."
                : null;
            // The 16 px icon is inset 2 px on each side of the 20 px badge.
            Ui.Icon(new Rect(badge.x + 2, badge.y + 2, 16, 16), VillageProductIcon(good), VillageProductTint(good), note);
        }

        /// <summary>
        /// Unknown or empty ids fall back to the trade icon; horses use the general horse icon.
        /// </summary>
        internal static UiIcon VillageProductIcon(string goodId) => goodId switch
        {
            "good.grain"  => UiIcon.GoodGrain,
            "good.fish"   => UiIcon.GoodFish,
            "good.meat"   => UiIcon.GoodMeat,
            "good.olives" => UiIcon.GoodOlives,
            "good.grapes" => UiIcon.GoodGrapes,
            "good.dates"  => UiIcon.GoodDates,
            "good.hides"  => UiIcon.GoodHides,
            "good.wool"   => UiIcon.GoodWool,
            "good.horses" => UiIcon.Horse,
            "good.flax"   => UiIcon.GoodFlax,
            "good.cotton" => UiIcon.GoodCotton,
            "good.clay"   => UiIcon.GoodClay,
            "good.ore"    => UiIcon.GoodOre,
            "good.silver" => UiIcon.GoodSilver,
            "good.salt"   => UiIcon.GoodSalt,
            "good.timber" => UiIcon.GoodTimber,
            "good.fur"    => UiIcon.GoodFur,
            _             => UiIcon.Trade,
        };

        /// <summary>
        /// Ids match those in VillageProductIcon; anything else takes CampaignUi.Daylight.
        /// </summary>
        internal static Color VillageProductTint(string goodId) => goodId switch
        {
            // Warm yellow for grain, sea blue for fish, red earth for meat and clay, green for olives,
            // purple for grapes, orange for dates, tan for hides, near white for wool, brown for horses,
            // blue for flax, white for cotton.
            "good.grain"  => C32(222, 184,  92),
            "good.fish"   => C32(120, 182, 222),
            "good.meat"   => C32(216, 112, 102),
            "good.olives" => C32(156, 176,  84),
            "good.grapes" => C32(176, 132, 214),
            "good.dates"  => C32(214, 150,  82),
            "good.hides"  => C32(200, 164, 120),
            "good.wool"   => C32(238, 234, 222),
            "good.horses" => C32(204, 140,  96),
            "good.flax"   => C32(134, 164, 234),
            "good.cotton" => C32(246, 246, 246),
            "good.clay"   => C32(208, 116,  84),
            "good.ore"    => C32(164, 174, 186),
            "good.silver" => C32(214, 220, 232),
            "good.salt"   => C32(226, 236, 242),
            "good.timber" => C32(182, 140,  92),
            "good.fur"    => C32(172, 146, 120),
            _             => CampaignUi.Daylight,
        };

        /// <summary>
        /// Always opaque; each byte becomes byte/255 as a Color, so 222 is about 0.87.
        /// </summary>
        internal static Color C32(byte r, byte g, byte b) => new Color32(r, g, b, 255);
    }
}
