using System;
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Plugin {
// The banner widget: the coloured field, its emblem, and the three colour bars beneath it.
// The emblem cache and the texture list belong to CampaignUi and are read straight off the host.
internal sealed class CharacterBannerPanel {
	static readonly string[] BarNames = { "Hue", "Saturation", "Brightness" };

	readonly CampaignUi Ui;
	readonly Vector3[] _hsv = new Vector3[2];
	readonly string[] _hsvOf = new string[2];
	readonly Texture2D[] _barTextures = new Texture2D[6];
	readonly Vector3[] _barDrawn = new Vector3[6];
	List<Texture2D> _uiTextures { get { return Ui._uiTextures; } }
	Dictionary<string, Texture2D> _bannerEmblems { get { return Ui._bannerEmblems; } }

	internal CharacterBannerPanel(CampaignUi host) { Ui = host; }

	// A whole banner: the field and its emblem.
	internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor = "")
	{
		Color emblem;
		var field = DrawBannerField(r, color, emblemColor, out emblem);
		DrawCreationEmblem(field, symbol, emblem);
	}

	// One banner field: the colour, the outline, and the central device area. Returns that
	// area; the caller adds the emblem.
	internal Rect DrawBannerField(Rect r, string color, string emblemColor, out Color emblem, float alpha = 1f)
	{
		var field = CampaignUi.Hex(color);
		emblem = CharacterCreation.IsBannerColor(emblemColor) ? CampaignUi.Hex(emblemColor) : AutomaticEmblem(field);
		field.a *= alpha; emblem.a *= alpha;
		Ui.Fill(r, field);
		// Outline width scales with the banner, one pixel per 100 wide, held between 1 and 2; a
		// 150-wide banner gets 1.5.
		Ui.Outline(r, new Color(CampaignUi.Night.r, CampaignUi.Night.g, CampaignUi.Night.b, .75f * alpha), Math.Min(2f, Math.Max(1f, r.width / 100f)));
		// The emblem area is a centred square, 70% of the shorter side, so a 200×100 banner gets a
		// 70×70 area.
		var side = Math.Min(r.width, r.height) * .7f;
		return new Rect(r.center.x - side / 2f, r.center.y - side / 2f, side, side);
	}

	// Dark ink on a light field, a light tone on a dark one.
	internal static Color AutomaticEmblem(Color field)
	{
		// Rec. 709 luma weights; a pure yellow field gives about 0.93, above 0.55, so the emblem
		// is drawn dark.
		var lum = .2126f * field.r + .7152f * field.g + .0722f * field.b;
		return lum >= .55f ? CampaignUi.Night : CampaignUi.Daylight;
	}

	// The three colour bars, in Hue, Saturation, Brightness order.
	// Returns the new colour while a bar is being dragged, null otherwise; slot
	// addresses the primary (0) or secondary (1) colour so the drag is not lost.
	internal string DrawColourBars(Rect r, int slot, string hex, Color shown)
	{
		// With no colour set, the key is built from the colour actually shown, so the cached HSV
		// follows the automatic emblem colour until the player picks one.
		var key = string.IsNullOrEmpty(hex) ? "auto:" + ColorUtility.ToHtmlStringRGB(shown) : hex;
		// The HSV triple is cached per slot instead of recomputed from the hex each frame, because
		// hue is lost when saturation or brightness reaches zero; otherwise dragging those to zero
		// would throw the hue handle back to the start.
		if (_hsvOf[slot] != key) {
			float hue, sat, val;
			Color.RGBToHSV(shown, out hue, out sat, out val);
			_hsv[slot] = new Vector3(hue, sat, val);
			_hsvOf[slot] = key;
		}
		var value = _hsv[slot];
		var changed = false;
		var row = r.height / 3f;
		var e = Event.current;
		for (var i = 0; i < 3; i++) {
			var rr = new Rect(r.x, r.y + i * row, r.width, row);
			GUI.Label(new Rect(rr.x, rr.y, 100, row), BarNames[i], Ui._small);
			var bar = new Rect(rr.x + 106, rr.y + 4, rr.width - 114, row - 8);
			// Each slot owns three texture entries: slot 1's brightness bar uses index 5, matching
			// the six-entry arrays.
			GUI.DrawTexture(bar, BarTexture(slot * 3 + i, i, value), ScaleMode.StretchToFill, false);
			Ui.Outline(bar, Ui.Edge, 1f);
			var x = bar.x + bar.width * Mathf.Clamp01(value[i]);
			Ui.Fill(new Rect(x - 4, bar.y - 3, 8, bar.height + 6), CampaignUi.Night);
			Ui.Fill(new Rect(x - 2, bar.y - 1, 4, bar.height + 2), Ui.Paper);
			Ui.Hint(new Rect(rr.x, rr.y, rr.width, row), $"{BarNames[i]}: drag along the bar.");
			// Once pressed, a bar keeps the drag however far the pointer travels.
			var id = GUIUtility.GetControlID(FocusType.Passive);
			// The hit area reaches 6 pixels past each end and spans the whole row, so the handle
			// at 0 or 1 can still be grabbed.
			var pressed = e.GetTypeForControl(id) == EventType.MouseDown
				&& e.button == 0 && new Rect(bar.x - 6, rr.y, bar.width + 12, row).Contains(e.mousePosition);
			// Taking hotControl here makes later drag and release events reach this bar even when
			// the pointer leaves its rectangle.
			if (pressed) GUIUtility.hotControl = id;
			if (pressed || (e.GetTypeForControl(id) == EventType.MouseDrag && GUIUtility.hotControl == id)) {
				// Pointer position maps linearly onto 0..1 across the bar and is clamped, so
				// dragging past either end pins the value. Math.Max keeps a zero-width bar from
				// dividing by zero.
				value[i] = Mathf.Clamp01((e.mousePosition.x - bar.x) / Math.Max(1f, bar.width));
				changed = true; e.Use();
			} else if (e.GetTypeForControl(id) == EventType.MouseUp && GUIUtility.hotControl == id) {
				GUIUtility.hotControl = 0; e.Use();
			}
		}
		if (!changed) return null;
		var next = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(value.x, value.y, value.z)).ToLowerInvariant();
		// The cache key becomes the returned hex, so when the caller passes it back next frame the
		// stored HSV, hue included, is kept.
		_hsv[slot] = value; _hsvOf[slot] = next;
		return next;
	}

	// One bar's texture, one row high: the full hue spectrum for hue, a ramp over
	// saturation at the shown hue and brightness, and a ramp over brightness at the shown
	// hue and saturation. Rebuilt only when the shown colour moves.
	Texture2D BarTexture(int index, int part, Vector3 hsv)
	{
		// Only the components the texture depends on are kept: hue's spectrum never changes, so
		// its key is always zero and it is drawn once.
		var shown = part == 1 ? new Vector3(hsv.x, 0f, hsv.z)
			: part == 0 ? Vector3.zero : new Vector3(hsv.x, hsv.y, 0f);
		var texture = _barTextures[index];
		// The 1e-6 squared tolerance skips rebuilding on float noise; a rebuild rewrites 64 pixels
		// and uploads them.
		if (texture != null && (_barDrawn[index] - shown).sqrMagnitude < 1e-6f) return texture;
		if (texture == null) {
			texture = new Texture2D(64, 1, TextureFormat.RGBA32, false) {
				name = "Bannerlord.ColourBar." + index, hideFlags = HideFlags.HideAndDontSave,
				filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
			};
			_uiTextures.Add(texture);
			_barTextures[index] = texture;
		}
		var pixels = new Color32[64];
		for (var i = 0; i < 64; i++) {
			var p = i / 63f;
			pixels[i] = (Color32)(part == 1 ? Color.HSVToRGB(shown.x, p, shown.z)
				: part == 0 ? Color.HSVToRGB(p, 1f, 1f) : Color.HSVToRGB(shown.x, shown.y, p));
		}
		texture.SetPixels32(pixels); texture.Apply(false, false);
		_barDrawn[index] = shown;
		return texture;
	}

	// A clan banner: the field, then the emblem rasterized when the rasterizer knows it,
	// otherwise a sigil icon.
	internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor = "", float alpha = 1f)
	{
		// The rook glyph is drawn as the tower emblem.
		if (symbol == "♜") symbol = "tower";
		Color emblem;
		var field = DrawBannerField(r, color, emblemColor, out emblem, alpha);
		if (BannerEmblemRasterizer.CanDraw(symbol)) DrawCreationEmblem(field, symbol, emblem);
		else Ui.Icon(field, symbol == "☠" ? UiIcon.SigilDead : UiIcon.SigilWarrior, emblem);
	}

	internal static string CreationEmblemName(string symbol)
	{
		switch (symbol) {
		case "★": return "Star";
		case "◆": return "Diamond";
		case "▲": return "Triangle";
		case "●": return "Circle";
		case "✚": return "Cross";
		case "☾": return "Crescent";
		case "■": return "Square";
		case "✦": return "Four-point star";
		case "crown": return "Crown";
		case "shield": return "Shield";
		case "sword": return "Sword";
		case "axe": return "Axe";
		case "spear": return "Spear";
		case "arrow": return "Arrow";
		case "tower": return "Tower";
		case "mountain": return "Mountain";
		case "pine": return "Pine";
		case "leaf": return "Leaf";
		case "flame": return "Flame";
		case "sun": return "Sun";
		case "anchor": return "Anchor";
		case "hourglass": return "Hourglass";
		case "lightning": return "Lightning";
		case "trident": return "Trident";
		default: return "Banner";
		}
	}

	// An emblem's texture, rasterized once and cached: white pixels whose alpha is the
	// rasterized coverage, so drawing it tinted gives the emblem in any colour.
	internal Texture2D CreationEmblemTexture(string symbol)
	{
		// Symbols are canonicalised before the lookup so variant spellings share one cached
		// texture.
		symbol = BannerEmblemRasterizer.CanonicalSymbol(symbol);
		Texture2D texture;
		if (_bannerEmblems.TryGetValue(symbol, out texture)) return texture;
		var size = 256;
		var luma = BannerEmblemRasterizer.Rasterize(symbol, 256);
		var pixels = new Color32[luma.Length];
		for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, luma[i]);
		texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
			name = "Bannerlord.Emblem." + Array.IndexOf(BannerEmblemRasterizer.Symbols, symbol), hideFlags = HideFlags.HideAndDontSave,
			filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
		};
		_uiTextures.Add(texture);
		// The second argument makes the texture unreadable from script after upload, so its pixels
		// cannot be rewritten later.
		texture.SetPixels32(pixels); texture.Apply(false, true);
		_bannerEmblems.Add(symbol, texture);
		return texture;
	}

	internal void DrawCreationEmblem(Rect r, string symbol, Color color)
	{
		var old = GUI.color;
		try {
			// Tinting multiplies with the current GUI colour so an enclosing fade still applies;
			// the finally restores it even if drawing throws.
			GUI.color = color * old;
			GUI.DrawTexture(r, CreationEmblemTexture(symbol), ScaleMode.ScaleToFit, true);
		} finally { GUI.color = old; }
	}
}
}
