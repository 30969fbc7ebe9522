/*
 * Builds the campaign UI's IMGUI styles, recolours them between a dark wood tone and a paper tone,
 * and draws the shared chrome that screens are made of. InitializeTheme creates every style on the
 * host from the wood tone and makes a private copy of the engine skin with themed scrollbars.
 * RegisterStyles then reads the host's GUIStyle fields and records, for each style state, which
 * palette colour and texture slot it currently matches. SetTone rewrites only those recorded slots
 * from another InkTone, so switching tone rebuilds nothing. Document and Board switch tone as they
 * draw and set _onPaper and _docKind, which decide how the later helpers in the same frame look.
 * All state lives on the host, and Dispose releases it.
 */
namespace TabsBannerlord.Plugin {
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using UnityEngine;

    /// <summary>
    ///     The house paper chrome. <see cref="CampaignUi" /> owns every style; this class owns the construction,
    ///     the tone switch, and the presentation composites that turn them into a document.
    /// </summary>
    internal sealed class ThemePanel {
        /// <summary>
        /// The host that owns every style, texture and flag; this class keeps no state of its own
        /// beyond this reference.
        /// </summary>
        private readonly CampaignUi Ui;

        internal ThemePanel(CampaignUi host) => Ui = host;

        /// <summary>
        /// The members below are read-only shortcuts to the host's fields, so replacing an object,
        /// as InitializeTheme does, has to assign through Ui.
        /// </summary>
        private Core.Campaign.Campaign C => Ui.C;
        private Dictionary<string, Texture2D> _bannerEmblems => Ui._bannerEmblems;
        private GUIStyle _box => Ui._box;
        private GUIStyle _button => Ui._button;
        private PaperKind _docKind => Ui._docKind;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private HashSet<GUIStyle> _fixedStyles => Ui._fixedStyles;
        private GUISkin _guiSkin => Ui._guiSkin;
        private Dictionary<UiIcon, Texture2D> _icons => Ui._icons;
        private GUIStyle _italic => Ui._italic;
        private GUIStyle _label => Ui._label;
        private GUIStyle _mapEnemyTag => Ui._mapEnemyTag;
        private MapHeroFigure _mapHero => Ui._mapHero;
        private GUIStyle _mapLabel => Ui._mapLabel;
        private GUIStyle _mapTag => Ui._mapTag;
        private CampaignMapView _mapView => Ui._mapView;
        private bool _onPaper => Ui._onPaper;
        private BannerlordPlugin _p => Ui._p;
        private GUIStyle _panel => Ui._panel;
        private HashSet<GUIStyle> _registeredStyles => Ui._registeredStyles;
        private UiSkin _skin => Ui._skin;
        private GUIStyle _small => Ui._small;
        private FieldInfo[] _styleFields => Ui._styleFields;
        private List<CampaignUi.StyleRole> _styleRoles => Ui._styleRoles;
        private GUIStyle _title => Ui._title;
        private GUIStyle _toast => Ui._toast;
        private GUIStyle _toastText => Ui._toastText;
        private InkTone _tone => Ui._tone;
        private GUIStyle _tooltipStyle => Ui._tooltipStyle;
        private List<Texture2D> _uiTextures => Ui._uiTextures;

        // The current tone's inks under their palette names.
        internal Color Paper => _tone != null ? _tone.Text : UiSkin.Bone;                // body ink
        /// <summary>
        /// Each fallback is used only while no tone is set, which is before InitializeTheme runs or
        /// after Dispose clears the tone.
        /// </summary>
        internal Color Muted => _tone != null ? _tone.Muted : UiSkin.AgedBone;           // secondary ink
        internal Color Brass => _tone != null ? _tone.Accent : UiSkin.GoldLeaf;          // secondary carving
        internal Color Ink => _tone != null ? _tone.Ground : UiSkin.Walnut0;             // control fill
        /// <summary>
        /// Unlike its neighbours, Edge falls back to a literal brown rather than a UiSkin colour.
        /// </summary>
        internal Color Edge => _tone != null ? _tone.Line : new Color(0.36f, 0.26f, 0.16f); // frame line
        internal Color Rubric => _tone != null ? _tone.Rubric : UiSkin.Vermilion;        // primary accent
        internal Color Gain => _tone != null ? _tone.Good : UiSkin.Verdigris;            // favourable
        internal Color Loss => _tone != null ? _tone.Bad : UiSkin.Vermilion;              // unfavourable

        // ------------------------------------------------------------ styles

        internal void InitializeTheme() {
            string vault = "";
            // A null PluginDir becomes "", so Combine yields just "ui". If Combine throws, the
            // empty path still lets UiSkin be built.
            try {
                vault = System.IO.Path.Combine(_p.PluginDir ?? "", "ui");
            } catch {
                vault = "";
            }
            // Replaces the host's skin, so every later _skin read in this method sees the new
            // object.
            Ui._skin = new UiSkin(vault);
            // A non-empty LetteringError only logs a warning and initialisation carries on,
            // because Title and TitleSize fall back to the title style when the display face
            // cannot set a text.
            if (_skin.LetteringError.Length > 0)
                UnityEngine.Debug.LogWarning(
                    $"[ui] Display lettering unavailable ({_skin.LetteringError}); titles use the book face.");

            // Every style is built from the wood tone. The tone is stored before RegisterStyles
            // runs at the end, so the registered colours and textures are matched against wood
            // roles and RegisterStyles does not return early on a null tone.
            InkTone ink = _skin.Wood;                     // the board first
            Ui._tone = ink;
            Ui._onPaper = false;
            Font font = _skin.Body;
            Ui._box = new GUIStyle(GUI.skin.box) {
                border = new RectOffset(6, 6, 6, 6),
                normal = { background = ink.Box },
            };
            // Copying _box carries over its 6-pixel border, so the panel only changes its texture
            // and padding.
            Ui._panel = new GUIStyle(_box) {
                normal = { background = ink.Panel },
                padding = new RectOffset(16, 16, 12, 12)
            };
            Ui._bar = new GUIStyle(_box) { normal = { background = ink.Bar } };
            // _label is the parent of most text styles. Letter runs before they are copied, so
            // each copy starts with body ink on all eight states until it is re-inked.
            Ui._label = new GUIStyle(GUI.skin.label) {
                font = font, fontSize = 15, wordWrap = true,
                padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Overflow
            };
            Letter(_label, ink.Text);
            Ui._title = new GUIStyle(_label) { fontSize = 28, fontStyle = FontStyle.Bold };
            Ui._heading = new GUIStyle(_label) { fontSize = 18, fontStyle = FontStyle.Bold };
            Ui._small = new GUIStyle(_label) { fontSize = 13 };
            // Styles copied from _small after this line inherit the muted ink. _mapLabel, _mapTag
            // and _mapEnemyTag re-ink themselves with their own calls.
            Letter(_small, ink.Muted);
            Ui._battleFeedLabel = new GUIStyle(_small) { clipping = TextClipping.Clip };
            Ui._muted = new GUIStyle(_small) { fontSize = 14 };
            Ui._italic = new GUIStyle(_small) { fontSize = 15, fontStyle = FontStyle.Italic };
            Ui._eyebrow = new GUIStyle(_small) {
                fontSize = 14, fontStyle = FontStyle.Italic, wordWrap = false,
                clipping = TextClipping.Clip
            };
            Letter(_eyebrow, ink.Rubric);
            // Copying _title makes the value style bold and body-inked at 23 points.
            Ui._value = new GUIStyle(_title) { fontSize = 23 };
            Ui._tabText = new GUIStyle(_label) {
                alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Clip
            };
            // The off states use the plain button textures with body ink. The on states, used by
            // toggles, use the On textures with ground ink, which gives the selected look.
            Ui._button = new GUIStyle(GUI.skin.button) {
                font = font,
                fontSize = 15,
                wordWrap = true,
                border = new RectOffset(10, 10, 10, 10),
                padding = new RectOffset(12, 12, 4, 4),
                normal = { background = ink.Button, textColor = ink.Text },
                hover = { background = ink.ButtonHover, textColor = ink.HoverText },
                active = { background = ink.ButtonActive, textColor = ink.Text },
                focused = { background = ink.Button, textColor = ink.HoverText },
                onNormal = { background = ink.ButtonOn, textColor = ink.Ground },
                onHover = { background = ink.ButtonOnHover, textColor = ink.Ground },
                onActive = { background = ink.ButtonOnActive, textColor = ink.Ground },
                onFocused = { background = ink.ButtonOn, textColor = ink.Ground }
            };
            // The accent button shows its off states with the On textures and ground ink, so it
            // always looks selected. Its on states are inherited unchanged from _button.
            Ui._accentButton = new GUIStyle(_button) {
                fontStyle = FontStyle.Bold,
                border = new RectOffset(6, 6, 6, 6),
                normal = { background = ink.ButtonOn, textColor = ink.Ground },
                hover = { background = ink.ButtonOnHover, textColor = ink.Ground },
                active = { background = ink.ButtonOnActive, textColor = ink.Ground },
                focused = { background = ink.ButtonOn, textColor = ink.Ground }
            };
            Ui._field = new GUIStyle(GUI.skin.textField) {
                font = font, fontSize = 16,
                padding = new RectOffset(12, 12, 8, 8),
                border = new RectOffset(4, 4, 4, 4),
                normal = { background = ink.Field, textColor = ink.Text },
                hover = { background = ink.Field, textColor = ink.Text },
                active = { background = ink.FieldFocus, textColor = ink.Text },
                focused = { background = ink.FieldFocus, textColor = ink.HoverText }
            };
            // Map ribbons are not registered with the tone system: they stay put when the board
            // switches to paper.
            Ui._mapLabel = new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            // Bone is a fixed constant rather than tone ink, and the style is added to
            // _fixedStyles below, so a tone switch never recolours it.
            Letter(_mapLabel, UiSkin.Bone);
            Ui._mapTag = new GUIStyle(_mapLabel) {
                fontStyle = FontStyle.Bold,
                padding = new RectOffset(16, 16, 0, 4),
                border = new RectOffset(18, 18, 6, 6),
                clipping = TextClipping.Overflow
            };
            // The friendly tag's ribbon is built once from note-paper tone and iron-gall ink, so
            // it does not follow the board tone.
            _mapTag.normal.background = _skin.RibbonTexture(UiSkin.PaperTone(PaperKind.Note), UiSkin.IronGall);
            Letter(_mapTag, UiSkin.IronGall);
            // The enemy tag starts as a copy of _mapTag, keeping its padding and border, and then
            // swaps in a red ribbon and a pale ink.
            Ui._mapEnemyTag = new GUIStyle(_mapTag);
            _mapEnemyTag.normal.background = _skin.RibbonTexture(
                new Color(0.60f, 0.15f, 0.10f), new Color(0.18f, 0.03f, 0.02f));
            Letter(_mapEnemyTag, new Color(1f, 0.9f, 0.8f));
            // Starting from GUIStyle.none gives the toast container no background or text settings
            // of its own.
            Ui._toast = new GUIStyle(GUIStyle.none);
            Ui._toastText = new GUIStyle(_label) {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(36, 30, 6, 6)
            };
            Letter(_toastText, UiSkin.IronGall);
            Ui._tooltipStyle = new GUIStyle(_label) {
                fontSize = 14,
                padding = new RectOffset(16, 16, 12, 12),
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow
            };
            Letter(_tooltipStyle, UiSkin.IronGall);
            // The scrollbar track and thumb take their textures from the wood tone here. SetTone
            // can recolour them later because RegisterStyles registers them.
            BuildGuiSkin(ink, font);
            // A re-initialisation re-collects the switchable styles from scratch.
            _styleRoles.Clear();
            _registeredStyles.Clear();
            Ui._styleFields = null;
            _fixedStyles.Clear();
            // The fixed styles are listed before RegisterStyles so Register skips them. Otherwise
            // any state whose ink happened to equal a palette colour would be repainted on the
            // next tone switch.
            _fixedStyles.Add(_mapLabel);
            _fixedStyles.Add(_mapTag);
            _fixedStyles.Add(_mapEnemyTag);
            _fixedStyles.Add(_toast);
            _fixedStyles.Add(_toastText);
            _fixedStyles.Add(_tooltipStyle);
            RegisterStyles();
        }

        /// <summary>Sets one label colour on every state of a style.</summary>
        internal static void Letter(GUIStyle s, Color c) {
            // All eight states are set, including the on states that toggled controls draw with.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = c;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = c;
        }

        /// <summary>
        /// Builds a private copy of the active engine skin with the body font and slim themed
        /// scrollbars. Any previous copy is destroyed first so repeated initialisation does not
        /// leak skins.
        /// </summary>
        internal void BuildGuiSkin(InkTone t, Font font) {
            // Collapses a scrollbar arrow button to zero size, with no texture and no margin, so
            // the track runs the full length.
            void Hide(GUIStyle s) {
                s.fixedWidth = 0f;
                s.fixedHeight = 0f;
                s.normal.background = null;
                s.margin = new RectOffset(0, 0, 0, 0);
            }
            if (_guiSkin != null) Object.Destroy(_guiSkin);
            Ui._guiSkin = Object.Instantiate(GUI.skin);
            // HideAndDontSave keeps the copy out of the hierarchy and out of saved data.
            _guiSkin.hideFlags = HideFlags.HideAndDontSave;
            if (font != null) _guiSkin.font = font;
            // These styles take the font only when it is non-null; otherwise they keep the copied
            // skin's fonts.
            foreach (GUIStyle s in new[] { _guiSkin.label, _guiSkin.button, _guiSkin.textField,
                         _guiSkin.textArea, _guiSkin.box, _guiSkin.toggle })
                if (font != null) s.font = font;
            // A track is 12 pixels thick across its axis: fixed width when vertical, fixed height
            // when horizontal.
            void Scroll(GUIStyle s, bool vertical) {
                s.normal.background = t.Track;
                s.border = new RectOffset(4, 4, 4, 4);
                s.padding = new RectOffset();
                if (vertical) s.fixedWidth = 12; else s.fixedHeight = 12;
            }
            void Thumb(GUIStyle s, bool vertical) {
                s.normal.background = s.hover.background = s.active.background = t.Thumb;
                s.border = new RectOffset(5, 5, 5, 5);
                if (vertical) s.fixedWidth = 12; else s.fixedHeight = 12;
            }
            Scroll(_guiSkin.verticalScrollbar, true);
            Thumb(_guiSkin.verticalScrollbarThumb, true);
            Scroll(_guiSkin.horizontalScrollbar, false);
            Thumb(_guiSkin.horizontalScrollbarThumb, false);
            Hide(_guiSkin.verticalScrollbarUpButton);
            Hide(_guiSkin.verticalScrollbarDownButton);
            Hide(_guiSkin.horizontalScrollbarLeftButton);
            Hide(_guiSkin.horizontalScrollbarRightButton);
            // The caret and selection colours are fixed constants and are not part of the tone
            // switch.
            _guiSkin.settings.cursorColor = UiSkin.GoldLeaf;  // letter-ink caret
            _guiSkin.settings.selectionColor = new Color(0.83f, 0.65f, 0.29f, 0.35f);
        }

        /// <summary>Which state of a style a role belongs to; the order is the engine's own.</summary>
        internal static GUIStyleState StateOf(GUIStyle s, int i) => i switch {
            0 => s.normal, 1 => s.hover, 2 => s.active, 3 => s.focused,
            4 => s.onNormal, 5 => s.onHover, 6 => s.onActive, _ => s.onFocused
        };

        /// <summary>
        /// Maps colour roles 0–8 to palette inks. Register scans exactly these nine, and any index
        /// above 7 yields HoverText. For example, a state inked with the wood Rubric is recorded as
        /// role 5, and a switch to paper writes the paper Rubric.
        /// </summary>
        internal static Color ColourOf(InkTone t, int role) => role switch {
            0 => t.Text, 1 => t.Muted, 2 => t.Accent, 3 => t.Ground, 4 => t.Line,
            5 => t.Rubric, 6 => t.Good, 7 => t.Bad, _ => t.HoverText
        };

        /// <summary>
        /// Maps texture roles 0–14 to palette textures. Register scans all fifteen, and any index
        /// above 13 yields TabOn.
        /// </summary>
        internal static Texture2D TextureOf(InkTone t, int role) => role switch {
            0 => t.Button, 1 => t.ButtonHover, 2 => t.ButtonActive, 3 => t.ButtonOn,
            4 => t.ButtonOnHover, 5 => t.ButtonOnActive, 6 => t.Field, 7 => t.FieldFocus,
            8 => t.Box, 9 => t.Panel, 10 => t.Bar, 11 => t.Track, 12 => t.Thumb,
            13 => t.Tab, _ => t.TabOn
        };

        // ------------------------------------------------------- tone switch

        internal static bool Near(Color a, Color b)
            => Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f
               && Mathf.Abs(a.b - b.b) < 0.004f && Mathf.Abs(a.a - b.a) < 0.004f;

        /// <summary>
        ///     Adds every style the constructors just built to the switchable set. Call once InitializeTheme has
        ///     the palette and has built the GUISkin.
        /// </summary>
        internal void RegisterStyles() {
            // Without a tone there is no palette to match against, so nothing is recorded.
            if (_tone == null) return;
            // The reflection result is cached and reused until InitializeTheme sets it back to
            // null.
            if (_styleFields == null) {
                var found = new List<FieldInfo>();
                // Only instance fields whose declared type is exactly GUIStyle are collected, both
                // public and non-public.
                foreach (FieldInfo f in typeof(CampaignUi).GetFields(
                             BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (f.FieldType == typeof(GUIStyle)) found.Add(f);
                Ui._styleFields = found.ToArray();  // once
            }
            // Each field's current object is read at the time of the call. Null fields, fixed
            // styles and styles already seen are all skipped by Register.
            foreach (FieldInfo f in _styleFields) Register(f.GetValue(Ui) as GUIStyle);
            // The scrollbar styles live on the skin copy rather than in host fields, so they are
            // added by hand.
            if (_guiSkin != null) {
                Register(_guiSkin.verticalScrollbar);
                Register(_guiSkin.verticalScrollbarThumb);
                Register(_guiSkin.horizontalScrollbar);
                Register(_guiSkin.horizontalScrollbarThumb);
            }
        }

        internal void Register(GUIStyle s) {
            // HashSet.Add returns false for a style already registered, so each style object is
            // scanned once per registration cycle. Fixed and null styles are never scanned.
            if (s == null || _fixedStyles.Contains(s) || !_registeredStyles.Add(s)) return;
            for (int i = 0; i < 8; i++) {
                GUIStyleState st = StateOf(s, i);
                int c = -1;
                int b = -1;
                // Colours match within 0.004 per channel. The scan stops at the first hit, so when
                // two palette entries coincide, the lower role index wins.
                for (int r = 0; r < 9 && c < 0; r++) if (Near(st.textColor, ColourOf(_tone, r))) c = r;
                Texture2D tex = st.background;
                if (tex != null)
                    for (int r = 0; r < 15 && b < 0; r++) if (tex == TextureOf(_tone, r)) b = r;
                // A state that matches neither a colour nor a texture is not recorded, and SetTone
                // leaves it as it is.
                if (c >= 0 || b >= 0) _styleRoles.Add(new CampaignUi.StyleRole { Style = s, State = i, Colour = c, Texture = b });
            }
        }

        /// <summary>Writes a tone onto every switchable style.</summary>
        internal void SetTone(InkTone t) {
            // A null tone, or the tone already in force, costs nothing.
            if (t == null || ReferenceEquals(t, _tone)) return;
            // Registering before the switch matches any style created since the last call against
            // the tone its colours came from. Doing it after the assignment would compare those
            // styles with the wrong palette.
            RegisterStyles();
            Ui._tone = t;
            // Paper is recognised by reference to the skin's Paper object; every other tone counts
            // as wood.
            Ui._onPaper = ReferenceEquals(t, _skin.Paper);
            foreach (CampaignUi.StyleRole r in _styleRoles) {
                GUIStyleState st = StateOf(r.Style, r.State);
                // A role of -1 means that part of the state was not matched and is left untouched.
                if (r.Colour >= 0) st.textColor = ColourOf(t, r.Colour);
                if (r.Texture >= 0) st.background = TextureOf(t, r.Texture);
            }
        }

        /// <summary>
        /// Both shortcuts do nothing when no skin exists, as before initialisation or after
        /// Dispose.
        /// </summary>
        internal void OnWood() { if (_skin != null) SetTone(_skin.Wood); }
        internal void OnPaper() { if (_skin != null) SetTone(_skin.Paper); }

        // ---------------------------------------------------- presentation

        /// <summary>A page or slate, stamped so the document can be told from what it is not.</summary>
        internal void Document(Rect r, PaperKind kind, Color? ribbon = null) {
            // The tone switch and _docKind must be set before anything on the page is drawn,
            // because Surface, Divider, Illuminated and PanelHeading all read them.
            OnPaper();
            Ui._docKind = kind;
            // Without an explicit ribbon colour, the player clan's colour is used, or Lapis when
            // no clan is known.
            _skin.Document(r, kind, ribbon ?? PlayerClanColour());
        }

        /// <summary>The realm's own colour, for the seals and ribbons it commands.</summary>
        internal Color PlayerClanColour()
            => C?.State?.PlayerClan is { } pc ? Ui.CachedHex(pc.Color) : UiSkin.Lapis;

        /// <summary>Dark wood carved into a frame.</summary>
        internal void Board(Rect r, bool brackets = true) {
            // _docKind is not reset here. This is harmless because every reader of _docKind checks
            // _onPaper first.
            OnWood();
            _skin.Board(r, brackets, 1f);
        }

        /// <summary>
        /// Every card, cell and picker: a panel or box on paper; on wood a carved board when
        /// elevated, a recess otherwise.
        /// </summary>
        internal void Surface(Rect r, bool elevated = false) {
            // On wood, an elevated surface is a carved board whose brackets appear only when its
            // shorter side is at least 40 pixels; a 120×30 card gets none.
            if (!_onPaper && elevated) { _skin.Board(r, brackets: Mathf.Min(r.width, r.height) >= 40f); return; }
            // On wood, a surface that is not elevated is drawn as a recess.
            if (!_onPaper) { _skin.Recess(r); return; }
            // On paper, the panel or box style is drawn, and its textures follow the current tone.
            GUI.Box(r, GUIContent.none, elevated ? _panel : _box);
        }

        /// <summary>A rule: the dark line followed by its highlight.</summary>
        internal void Divider(float x, float y, float width) {
            // On paper the rule is a 6-pixel strip drawn from 2.5 pixels above y, in Edge ink at
            // 75% alpha.
            if (_onPaper) {
                _skin.Rule(new Rect(x, y - 2.5f, width, 6),
                    new Color(Edge.r, Edge.g, Edge.b, 0.75f), false);
                return;
            }
            // On wood the rule is a 1-pixel dark line with a faint warm highlight directly below
            // it.
            Ui.Fill(new Rect(x, y, width, 1f), new Color(0f, 0f, 0f, 0.55f));
            Ui.Fill(new Rect(x, y + 1f, width, 1f), new Color(1f, 0.85f, 0.6f, 0.10f));
        }

        /// <summary>A single stroke round a rectangle.</summary>
        internal void Outline(Rect r, Color color, float weight) {
            // All four strokes are drawn inside r, so the outline never grows the rectangle, and
            // the corners are painted twice.
            Ui.Fill(new Rect(r.x, r.y, r.width, weight), color);
            Ui.Fill(new Rect(r.x, r.yMax - weight, r.width, weight), color);
            Ui.Fill(new Rect(r.x, r.y, weight, r.height), color);
            Ui.Fill(new Rect(r.xMax - weight, r.y, weight, r.height), color);
        }

        /// <summary>
        /// Text written all in capitals, set in sentence case; anything holding a lower-case letter
        /// stands as written.
        /// </summary>
        internal static string Calm(string text) {
            // Null becomes "", and an empty string is returned as it is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            bool caps = false;
            // The first lower-case letter ends the scan and keeps the text. `caps` only records
            // that some letter was seen.
            foreach (char c in text) if (char.IsLetter(c)) { caps = true; if (char.IsLower(c)) return text; }
            // Text with no letters at all, such as "12/40", is returned unchanged.
            if (!caps) return text;
            // Everything is lowered and only the first character is raised. "ARMY STRENGTH"
            // becomes "Army strength", while "Army" was already returned above.
            string t = text.ToLowerInvariant();
            return char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        internal void SectionLabel(Rect r, string text)
        {
            // The ornament is at most 20 pixels: a band 20 high gets 20, and a band 12 high gets
            // 16. It sits 2 pixels left of the band and is centred vertically, and the text
            // follows it in a 20-pixel-high label.
            float glyph = Mathf.Min(20f, r.height + 4f);
            _skin.HederaAt(new Rect(r.x - 2f, r.y + (r.height - glyph) / 2f, glyph, glyph),
                Rubric);
            GUI.Label(new Rect(r.x + glyph + 2f, r.y + (r.height - 20f) / 2f,
                r.width - glyph - 2f, 20f), Calm(text), _eyebrow);
        }

        /// <summary>Whether the document carries an illuminated initial, and in what ink.</summary>
        internal bool Illuminated(out Color ground)
        {
            // The out colour is Lapis even when the result is false.
            ground = UiSkin.Lapis;
            // Wood is never illuminated, whatever _docKind was left from the last document.
            if (!_onPaper) return false;
            switch (_docKind)
            {
                case PaperKind.Charter:  ground = UiSkin.Lapis;    return true;
                case PaperKind.Muster:   ground = UiSkin.Vermilion; return true;
                case PaperKind.Proclamation: ground = UiSkin.Vermilion; return true;
                case PaperKind.Codex:    ground = UiSkin.Lapis;    return true;
                default:                 return false;
            }
        }

        /// <summary>
        /// The size a title is set at in the band given to it, shrunk to fit its width; false where the
        /// display face cannot set the text within the band.
        /// </summary>
        internal bool TitleSize(Rect r, string text, out float size)
        {
            text = text ?? "";
            // The starting size tracks the band height, clamped to 18–46: a 40-pixel band gives
            // 40.8.
            size = Mathf.Clamp(r.height * 1.02f, 18f, 46f);
            // Returns false when there is no skin, when the display face cannot set the text, or
            // when the text is multi-line. The size is still assigned in each of these cases.
            if (_skin == null || !_skin.CanTitle(text) || text.IndexOf('\n') >= 0) return false;
            float advance = _skin.Gothic.Measure(text, size);
            // Shrinks in proportion to the width, but never below 62% of the start size. At 40.8
            // points with a 600-pixel advance in a 300-pixel band, the proportional 20.4 loses to
            // the floor of 25.3.
            if (advance > r.width && advance > 0f)
                size = Mathf.Max(size * 0.62f, size * r.width / advance);
            // The final measure, with a 1-pixel tolerance, decides whether the display face is
            // used. It fails when the 62% floor still overflows.
            return _skin.Gothic.Measure(text, size) <= r.width + 1f;
        }

        internal void DocTitle(Rect r, string title, UiIcon? icon = null, string tooltip = null,
            float lead = 48f)
        {
            title = title ?? "";
            Color ink;
            // A versal needs a positive lead, a title of at least two characters starting with a
            // letter, an illuminated document, and a versal face that has the upper-case glyph.
            bool versal = lead > 0f && title.Length > 1 && char.IsLetter(title[0])
                && Illuminated(out ink)
                && _skin.Versal != null && _skin.Versal.Has(char.ToUpperInvariant(title[0]));
            string rest = title;
            if (versal)
            {
                // Called again because `ink` is not definitely assigned after the short-circuited
                // condition above.
                Illuminated(out ink);
                // The initial is a square of min(lead − 2, height + 12), placed in the lead space
                // to the left of r. With a lead of 58 and a 40-pixel band it is 52 pixels.
                float g = Mathf.Min(lead - 2f, r.height + 12f);
                Rect glyph = new Rect(r.x - lead, r.y + (r.height - g) / 2f, g, g);
                _skin.Initial(glyph, title[0], ink);
                rest = title.Substring(1);
                // The remaining text starts 3 pixels after the initial, and its width grows by the
                // same shift, so the right edge stays put. With a lead of 58 and an initial of 52,
                // x moves 3 pixels left.
                r = new Rect(r.x - lead + g + 3f, r.y, r.width + lead - g - 3f, r.height);
            }
            else if (icon.HasValue && lead > 0f)
            {
                // Without a versal, an icon of up to 32 pixels is drawn in the lead space, in
                // Brass ink. A lead of 48 gives min(32, 36) = 32.
                float g = Mathf.Min(32f, lead - 12f);
                Ui.Icon(new Rect(r.x - lead + 2, r.y + (r.height - g) / 2f, g, g), icon.Value, Brass);
            }
            Title(r, rest, versal);
            // The hint covers the text rectangle, including any widening done for a versal.
            if (!string.IsNullOrEmpty(tooltip)) Ui.Hint(r, tooltip);
        }

        /// <summary>
        /// A document's title, set in the display face where it fits the band it is given, otherwise
        /// drawn with the title style. On wood the lettering carries a shadow.
        /// </summary>
        internal void Title(Rect r, string text, bool tight = false)
        {
            text = text ?? "";
            float size;
            if (TitleSize(r, text, out size))
            {
                // The lettering is shadowed only on wood. On paper null is passed, so no shadow is
                // drawn.
                Color shadow = _onPaper ? new Color(0, 0, 0, 0) : new Color(0, 0, 0, 0.75f);
                _skin.Title(r, text, size, Paper,
                    _title.alignment == TextAnchor.MiddleCenter ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft,
                    _onPaper ? (Color?)null : shadow);
                return;
            }
            // This fallback draws with the _title style's font and colours instead of the display
            // face.
            GUI.Label(r, text, _title);
        }

        /// <summary>
        /// Where a string of this style actually lands: the left edge, the width it occupies, the top of
        /// the text and its baseline. Titles set in the display face are measured as <see cref="Title"/>
        /// sets them; everything else follows the engine's own label layout.
        /// </summary>
        internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width,
            out float top, out float baseline)
        {
            text = text ?? "";
            float titleSize;
            // Only the _title object itself, compared by reference, is measured with the display
            // face, and only when TitleSize says it fits.
            if (style == _title && TitleSize(r, text, out titleSize))
            {
                // Scales the face's em units to pixels at the chosen size.
                float scale = titleSize / _skin.Gothic.Em;
                width = _skin.Gothic.Measure(text, titleSize);
                x = _title.alignment == TextAnchor.MiddleCenter ? r.x + (r.width - width) / 2f : r.x;
                // Centres the cap height in the band. A 40-pixel band with a scaled cap height of
                // 20 puts the baseline 30 pixels down.
                baseline = r.y + (r.height + _skin.Gothic.CapHeight * scale) / 2f;
                // The top sits 12% of the point size above the cap line.
                top = baseline - _skin.Gothic.CapHeight * scale - titleSize * 0.12f;
                return;
            }
            GUIContent content = new GUIContent(text);
            // The width and height are both clipped to the rectangle, so the extent never exceeds
            // r.
            width = Mathf.Min(r.width, style.CalcSize(content).x);
            float height = Mathf.Min(r.height, style.CalcHeight(content, r.width));
            TextAnchor a = style.alignment;
            bool vcenter = a == TextAnchor.MiddleLeft || a == TextAnchor.MiddleCenter || a == TextAnchor.MiddleRight;
            bool vlow = a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight;
            // The anchor picks the vertical position: centred for Middle anchors, bottom-aligned
            // for Lower anchors, and top otherwise.
            top = vcenter ? r.y + (r.height - height) / 2f : vlow ? r.yMax - height : r.y;
            bool hcenter = a == TextAnchor.UpperCenter || a == TextAnchor.MiddleCenter || a == TextAnchor.LowerCenter;
            bool hright = a == TextAnchor.UpperRight || a == TextAnchor.MiddleRight || a == TextAnchor.LowerRight;
            x = hcenter ? r.x + (r.width - width) / 2f : hright ? r.xMax - width : r.x;
            // A font size of 0 means the style uses its font's default size, which is estimated
            // here as 15.
            int fs = style.fontSize > 0 ? style.fontSize : 15;
            // The baseline is estimated as the top plus the top padding, plus one line of 1.25 ×
            // font size capped by the content height, minus 0.22 × font size. For fs 15, top 100,
            // no padding and height 20, this gives 100 + 18.75 − 3.3 = 115.45.
            baseline = top + style.padding.top + Mathf.Min(height - style.padding.vertical, fs * 1.25f) - fs * 0.22f;
        }

        /// <summary>The two-line head every stat panel opens with: a rubric, the title, an italic line.</summary>
        internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle = null)
        {
            // Ledger pages indent the heading 6 pixels further and close it with a double red
            // rule.
            bool ledger = _onPaper && _docKind == PaperKind.Ledger;
            float ox = r.x + (ledger ? 34 : 28);
            if (!string.IsNullOrEmpty(eyebrow)) SectionLabel(new Rect(ox, r.y + 16, r.width - 60, 20), eyebrow);
            // A 58-pixel lead is reserved only when the document is illuminated. The title
            // rectangle moves right by that amount so that DocTitle's initial lands back at ox.
            float lead = Illuminated(out _) ? 58f : 0f;
            DocTitle(new Rect(ox + lead, r.y + 40, r.width - 80 - lead, 40), title, lead: lead);
            // The subtitle sits below the title band, at 88 pixels from the top.
            if (!string.IsNullOrEmpty(subtitle)) GUI.Label(new Rect(ox, r.y + 88, r.width - 60, 34), subtitle, _italic);
            if (ledger)
            {
                // The two 1-pixel rules are 3 pixels apart and inset 22 pixels from the left.
                Ui.Fill(new Rect(r.x + 22, r.y + 120, r.width - 36, 1), new Color(UiSkin.Vermilion.r, UiSkin.Vermilion.g, UiSkin.Vermilion.b, 0.6f));
                Ui.Fill(new Rect(r.x + 22, r.y + 123, r.width - 36, 1), new Color(UiSkin.Vermilion.r, UiSkin.Vermilion.g, UiSkin.Vermilion.b, 0.6f));
            }
        }



        /// <summary>The rule that closes a panel.</summary>
        internal void PanelFooter(Rect r)
        {
            // Charter, Proclamation and Codex pages pass `through` to the rule; other paper
            // documents do not.
            bool tight = _onPaper && (_docKind == PaperKind.Charter || _docKind == PaperKind.Proclamation || _docKind == PaperKind.Codex);
            // On paper the rule sits 88 pixels above the bottom; on wood the divider sits 84
            // pixels above it.
            if (_onPaper)
                _skin.Rule(new Rect(r.x + 24, r.yMax - 88, r.width - 48, 8f),
                    new Color(Brass.r, Brass.g, Brass.b, 0.7f), through: tight);
            else Divider(r.x + 24, r.yMax - 84, r.width - 48);
        }

        /// <summary>
        /// A figure on a card with an icon picked from its label; the label, in sentence case, names it and,
        /// with any detail, becomes its hint.
        /// </summary>
        internal void StatCard(Rect r, string label, string value, string detail = null) {
            // Matching works on the upper-cased label, and the first test that matches wins.
            // "ENEMY PRISONERS" gets the warning icon because PRISONER is tested before ENEMY. A
            // label matching none of the tests gets the party icon.
            string up = label.ToUpperInvariant();
            var icon = up.Contains("TREASURY") || up.Contains("WAGES") || up.Contains("LOOT") ? UiIcon.Treasury :
                up.Contains("FOOD") || up.Contains("SUPPLIES") ? UiIcon.Food :
                up.Contains("FALLEN") ? UiIcon.HeadArmor :
                up.Contains("WOUND") || up.Contains("HEALTH") ? UiIcon.Heal :
                up.Contains("PRISONER") ? UiIcon.Warning :
                up.Contains("RECRUIT") || up.Contains("VOLUNTEER") ? UiIcon.Recruit :
                up.Contains("VICTORY") ? UiIcon.Win :
                up.Contains("GARRISON") ? UiIcon.Villages :
                up.Contains("ENEMY") ? UiIcon.Enemy :
                up.Contains("MORALE") ? UiIcon.Info :
                up.Contains("SPEED") ? UiIcon.Move : UiIcon.Party;
            // Title-cases the label and then strips prefixes: "YOUR TREASURY" becomes "Your
            // Treasury" and then "Treasury". Calm leaves the result alone because it now holds
            // lower-case letters.
            string name = System.Globalization.CultureInfo.InvariantCulture.TextInfo
                .ToTitleCase(label.ToLowerInvariant())
                .Replace("Your Treasury", "Treasury").Replace("Your Party", "Party").Replace("Available ", "");
            // The hint shows the original label, followed by the detail on its own line when there
            // is one.
            Ui.IconStatCard(r, icon, value, Calm(name),
                label + (string.IsNullOrEmpty(detail) ? "" : "\n" + detail));
        }

        /// <summary>A viewport's ground: night under it, then the inner shadow the whole UI shares.</summary>
        internal void ViewBackdrop(Rect view) {
            // The night fill goes down first so the recess shadow darkens it. On paper, two
            // 1-pixel outlines, 3 and 1 pixels outside the view, frame it in gold and umber.
            Ui.Fill(view, CampaignUi.Night);
            _skin.Recess(view);
            if (_onPaper)
            {
                Outline(new Rect(view.x - 3, view.y - 3, view.width + 6, view.height + 6),
                    new Color(UiSkin.GoldShadow.r, UiSkin.GoldShadow.g, UiSkin.GoldShadow.b, 0.8f), 1);
                Outline(new Rect(view.x - 1, view.y - 1, view.width + 2, view.height + 2),
                    new Color(UiSkin.Umber.r, UiSkin.Umber.g, UiSkin.Umber.b, 0.9f), 1);
            }
        }

        internal void DrawTooltip(float w, float h) {
            // Draws only during Repaint and only when a control earlier in the frame has set
            // GUI.tooltip.
            if (string.IsNullOrEmpty(GUI.tooltip) || Event.current.type != EventType.Repaint) return;
            float width = 360f;
            // The width is fixed at 360. The height is measured at 4 pixels narrower than that,
            // plus 8.
            float height = _tooltipStyle.CalcHeight(new GUIContent(GUI.tooltip), width - 4) + 8;
            Vector2 m = Event.current.mousePosition;
            // The box is placed 16 pixels right of and 24 pixels below the cursor, and clamped to
            // keep a 12-pixel margin inside the w × h area.
            Rect r = new Rect(Mathf.Clamp(m.x + 16, 12, w - width - 12),
                              Mathf.Clamp(m.y + 24, 12, h - height - 12), width, height);
            // The drawing order is shadow, paper sheet, inner frame, and the text last so it lies
            // on top.
            _skin.Shadow(r, 8f, 0.5f, new Vector2(2f, 5f));
            _skin.Sheet(r, PaperKind.Note, 7);
            UiSkin.Frame(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10),
                new Color(UiSkin.IronGall.r, UiSkin.IronGall.g, UiSkin.IronGall.b, 0.30f), 1f);
            GUI.Label(r, GUI.tooltip, _tooltipStyle);
        }

        public void Dispose() {
            // Destroys every texture on the host's list, then clears the lists so no destroyed
            // texture stays reachable.
            foreach (Texture2D t in _uiTextures)
                if (t != null) Object.Destroy(t);
            _uiTextures.Clear(); _icons.Clear(); _bannerEmblems.Clear();
            // With the skin and tone cleared, the palette properties fall back to their constants,
            // and RegisterStyles records nothing until InitializeTheme runs again.
            if (_guiSkin != null) Object.Destroy(_guiSkin);
            Ui._guiSkin = null;
            _skin?.Dispose();
            Ui._skin = null;
            Ui._tone = null;
            _styleRoles.Clear();
            _registeredStyles.Clear();
            if (_mapView != null) _mapView.Dispose();
            Ui.DisposeHeroPreview();
            Ui._menuBackdrop?.Dispose();
            Ui._menuBackdrop = null;
            Ui.DisposeEncyclopediaPreview();
            Ui.DisposeTalkPreview();
            Ui.DisposeWeaponPreview();
            _mapHero?.Dispose();
            Ui._mapHero = null;
            Ui.DisposePartyFigures();
            // The shared light is static, so it is released here in addition to the host's own map
            // hero.
            MapHeroFigure.DisposeSharedLight();
            Ui._mapView = null;
        }
    }
}
