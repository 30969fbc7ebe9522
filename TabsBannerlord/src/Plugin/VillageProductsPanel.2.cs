/*
 * Puts a product badge beside each village on the campaign map. A village's primary good id picks
 * an icon and a tint, and unknown ids fall back to the trade icon and the host's Daylight colour.
 * DrawVillageProduct draws a small dark square beside the marker with that tinted icon. The
 * campaign state and the drawing helpers both come from the CampaignUi passed to the constructor.
 */
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

// Each village marker in the campaign panel shows what that village yields, with a tooltip on hover.

// Campaign map markers

internal sealed class VillageProductsPanel
{
  private readonly CampaignUi Ui;
  internal VillageProductsPanel(CampaignUi host) => Ui = host;

  private Campaign C => Ui.C;
  /// <summary>
  /// Mirrors the host's flag so badge hover is ignored while the pointer is over other UI.
  /// </summary>
  private bool _mapPointerOverUi => Ui._mapPointerOverUi;

  /// <summary>
  /// Ids not listed here, including null, fall to the trade icon.
  /// </summary>
  internal static UiIcon VillageProductIcon(string goodId) => goodId switch
  {
    "good.grain" => UiIcon.GoodGrain,
    "good.fish" => UiIcon.GoodFish,
    "good.meat" => UiIcon.GoodMeat,
    "good.olives" => UiIcon.GoodOlives,
    "good.grapes" => UiIcon.GoodGrapes,
    "good.dates" => UiIcon.GoodDates,
    "good.hides" => UiIcon.GoodHides,
    "good.wool" => UiIcon.GoodWool,
    "good.horses" => UiIcon.Horse,
    "good.flax" => UiIcon.GoodFlax,
    "good.cotton" => UiIcon.GoodCotton,
    "good.clay" => UiIcon.GoodClay,
    "good.ore" => UiIcon.GoodOre,
    "good.silver" => UiIcon.GoodSilver,
    "good.salt" => UiIcon.GoodSalt,
    "good.timber" => UiIcon.GoodTimber,
    "good.fur" => UiIcon.GoodFur,
    _ => UiIcon.Trade,
  };

  internal static Color VillageProductTint(string goodId) => goodId switch
  {
    "good.grain" => C32(222, 184, 92),
    "good.fish" => C32(120, 182, 222),
    "good.meat" => C32(216, 112, 102),
    "good.olives" => C32(156, 176, 84),
    "good.grapes" => C32(176, 132, 214),
    "good.dates" => C32(214, 150, 82),
    "good.hides" => C32(200, 164, 120),
    "good.wool" => C32(238, 234, 222),
    "good.horses" => C32(204, 140, 96),
    "good.flax" => C32(134, 164, 234),
    "good.cotton" => C32(246, 246, 246),
    "good.clay" => C32(208, 116, 84),
    "good.ore" => C32(164, 174, 186),
    "good.silver" => C32(214, 220, 232),
    "good.salt" => C32(226, 236, 242),
    "good.timber" => C32(182, 140, 92),
    "good.fur" => C32(172, 146, 120),
    _ => CampaignUi.Daylight,
  };

  /// <summary>
  /// Channels are 0–255 and alpha is fully opaque; the Color32 converts implicitly to a 0–1 Color.
  /// </summary>
  internal static Color C32(byte r, byte g, byte b) => new Color32(r, g, b, 255);

  internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
  {
    string good = C.PrimaryVillageGood(village);
    // The 20×20 badge starts 3 px past half the marker size from pos.x and is vertically centred
    // on pos.y (pos.y − 10 to pos.y + 10).
    var badgeRect = new Rect(pos.x + markerSize / 2 + 3, pos.y - 10, 20, 20);
    Ui.Fill(badgeRect, Ui.Ink);
    // The pointer test uses the current IMGUI event's mouse position, so this must run inside
    // OnGUI drawing.
    bool pointerOverBadge = !_mapPointerOverUi &&
      badgeRect.Contains(UnityEngine.Event.current.mousePosition);
    // A null tooltip means none is shown; missing names fall back to "Village" and "goods".
    string tooltip = pointerOverBadge
      ? $"{village.Name} · {C.VillageProduct(village)?.Name ?? "Village"}\nProduces {TradeGoods.Get(good)?.Name ?? "goods"}."
      : null;
    Ui.Icon(new Rect(badgeRect.x + 2, badgeRect.y + 2, 16, 16),
      VillageProductIcon(good), VillageProductTint(good), tooltip);
  }
}
