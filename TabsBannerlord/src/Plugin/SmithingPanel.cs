/*
 * Draws the town smithy for the campaign UI and turns clicks into campaign commands.
 * DrawSmithyPanel checks that the party is in a town, then either hands the whole area to the
 * anvil or calls DrawSmithy. DrawSmithy picks the smith, draws the tabs and stock, and sends the
 * chosen tab into one scroll view. All view state (selected smith, tab, design parts, order,
 * scroll positions, cached heights, the 3D preview) lives on the CampaignUi host and is only read
 * back through forwarding properties here, so every write goes through Ui. Heights measured while
 * drawing the forge are stored on the host and used to size the scroll content on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The town smithy: the player or a companion forges a weapon from learned parts, refines lower-grade
    /// materials, smelts surplus weapons, and fills crafting orders.
    /// 
    /// Draws for <see cref="CampaignUi"/> and keeps its state there.
    /// </summary>
    sealed class SmithingPanel
    {
        /// <summary>
        /// Host that owns every field this panel reads and writes; set once by the constructor and
        /// never replaced.
        /// </summary>
        readonly CampaignUi Ui;

        internal SmithingPanel(CampaignUi host) => Ui = host;

        /// <summary>
        /// Read-only shortcuts to the host's state. They have no setters, so assignments must go
        /// through Ui.&lt;field&gt;. Array and object results (_smithParts, _weaponPreview) are the
        /// host's own references, so changing their contents changes the host's state.
        /// </summary>
        TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        GUIStyle _eyebrow => Ui._eyebrow;
        GUIStyle _field => Ui._field;
        GUIStyle _heading => Ui._heading;
        GUIStyle _label => Ui._label;
        float _scale => Ui._scale;
        GUIStyle _small => Ui._small;
        bool _smithChooseClass => Ui._smithChooseClass;
        WeaponClass _smithClass => Ui._smithClass;
        float _smithForgeHeight => Ui._smithForgeHeight;
        string _smithHeroId => Ui._smithHeroId;
        string _smithName => Ui._smithName;
        string _smithOrderId => Ui._smithOrderId;
        PartSlot _smithPartSlot => Ui._smithPartSlot;
        string[] _smithParts => Ui._smithParts;
        bool _smithShowLocked => Ui._smithShowLocked;
        string _smithSmeltId => Ui._smithSmeltId;
        float _smithVisibleHeight => Ui._smithVisibleHeight;
        CampaignUi.SmithyTab _smithyTab => Ui._smithyTab;
        WeaponPreview _weaponPreview => Ui._weaponPreview;
        int _weaponPreviewFrame => Ui._weaponPreviewFrame;

                /// <summary>
                /// Disposes the current preview if there is one and clears the host's reference, so
                /// the next DrawSmithWeaponModel call builds a new one.
                /// </summary>
                internal void DisposeWeaponPreview()
                {
                    _weaponPreview?.Dispose();
                    Ui._weaponPreview = null;
                }

                // Frees the model view once the smithy hasn't drawn it for a couple of frames.
                internal void ReleaseIdleWeaponPreview()
                {
                    // DrawSmithWeaponModel stamps _weaponPreviewFrame each time it draws. A gap of
                    // more than two frames means the model view is no longer on screen. For
                    // example, last drawn on frame 100: it is kept through frame 102 and freed on
                    // frame 103.
                    if (_weaponPreview != null && Time.frameCount - _weaponPreviewFrame > 2) DisposeWeaponPreview();
                }

                // Clears the smithy's state: any open anvil is cancelled and the model view freed.
                internal void ResetSmithyView()
                {
                    // The anvil is cancelled before anything else is cleared, so that no
                    // half-finished forging is left pointing at a design or order that is about to
                    // be reset.
                    Ui.CancelAnvil();
                    DisposeWeaponPreview();
                    Ui._smithyTab = CampaignUi.SmithyTab.Forge;
                    // Empty strings mean "nothing chosen". DrawSmithy then falls back to the first
                    // smith, and DrawSmithOrders and DrawSmithSmelt treat an empty id as no
                    // selection.
                    Ui._smithHeroId = Ui._smithName = Ui._smithOrderId = Ui._smithSmeltId = "";
                    // Setting the enums to 0 returns them to their first members.
                    // EnsureSmithDesign then fills in parts for that class the next time the forge
                    // is drawn.
                    Ui._smithClass = 0; Ui._smithPartSlot = 0;
                    // Clears the host's part array in place rather than replacing it, because the
                    // forwarding property has no setter and other code holds the same array.
                    Array.Clear(_smithParts, 0, _smithParts.Length);
                    Ui._smithChooseClass = Ui._smithShowLocked = false;
                    Ui._smithBodyScroll = Ui._smithPartScroll = Ui._smithRecipeScroll = Ui._smithSmeltScroll = Ui._smithOrderScroll = Vector2.zero;
                }

                // -------- the smithy (town centre -> Smithy) --------

                internal void DrawSmithyPanel(float w, float h)
                {
                    // Looks up where the player party currently is. A null party or settlement id
                    // gives a null settlement, which the check below treats like leaving town.
                    var here = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId);
                    // Closes the smithy as soon as the player is no longer inside a town, for
                    // example after leaving the settlement while the panel was open. Nothing is
                    // drawn on that frame.
                    if (C.State.Player.Activity != PlayerActivity.InSettlement || here == null || here.Type != SettlementType.Town)
                    {
                        Ui._smithyOpen = false;
                        return;
                    }
                    Ui.Dim(w, h);
                    var r = Ui.Center(w, h, 1180f, 820f);
                    // While an anvil session is open, it takes the whole centred rectangle. The
                    // tabs and the close button are not drawn, so the session can only end through
                    // the anvil's own controls.
                    if (Ui.AnvilOpen)
                    {
                        Ui.DrawAnvil(r);
                        return;
                    }
                    DrawSmithy(r);
                    // Drawn after DrawSmithy so that it sits on top of the document title area.
                    // Clicking it only clears the open flag; smithy state is left for
                    // ResetSmithyView.
                    if (Ui.IconButton(new Rect(r.xMax - 56f, r.y + 14f, 36f, 36f), UiIcon.Close, "", "Close the smithy and return to " + here.Name + ". [Escape]"))
                        Ui._smithyOpen = false;
                }

                internal void DrawSmithy(Rect r)
                {
                    Ui.Document(r);
                    float x = r.x + 20f, w = r.width - 40f;
                    var here = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId);
                    Ui.DocTitle(new Rect(x + 40f, r.y + 12f, w - 88f, 40f), "Smithy", UiIcon.Anvil);
                    Ui.Hint(new Rect(x + 40f, r.y + 13f, w - 88f, 38f), here?.Name ?? "Town smithy");
                    // A non-empty reason from the campaign blocks the whole smithy. Only the title
                    // and that message are shown.
                    var reason = C.SmithyReason();
                    if (reason.Length > 0) { GUI.Label(new Rect(x, r.y + 74f, w, 60f), reason, _label); return; }
                    var smiths = C.PartySmiths().ToList();
                    // Keeps the previously chosen smith if they are still in the party list,
                    // otherwise falls back to the first one. A null result means nobody in the
                    // party can smith.
                    var smith = smiths.FirstOrDefault(h => h.Id == _smithHeroId) ?? smiths.FirstOrDefault();
                    if (smith == null) { GUI.Label(new Rect(x, r.y + 74f, w, 60f), "None of your party can smith.", _label); return; }
                    // Stores the resolved id before drawing the selector, so the selector's
                    // previous/next arithmetic starts from a smith who is actually in the list.
                    Ui._smithHeroId = smith.Id;
                    DrawSmithSelector(new Rect(x, r.y + 60f, w, 42f), smiths, smith);
                    // The selector may have changed _smithHeroId to a neighbour. Resolving again
                    // here makes the tabs below use the newly chosen smith on this same frame.
                    // First cannot fail, because the id always comes from this list.
                    smith = smiths.First(h => h.Id == _smithHeroId);
                    const float tabGap = 8f;
                    // Four equal tabs with three 8-pixel gaps between them. For example, w = 1140
                    // gives (1140 − 24) / 4 = 279 pixels per tab.
                    float tabW = (w - tabGap * 3) / 4f;
                    var icons = new[] { UiIcon.Sword, UiIcon.Engineering, UiIcon.Retreat, UiIcon.Chronicle };
                    var tips = new[] { "Forge a weapon from learned parts. The finished weapon goes to your party bag.",
                        "Turn hardwood and ore into charcoal and metals. Higher grades need Smithing perks.",
                        "Break down an unequipped weapon for materials and to learn its parts.",
                        "Forge for a customer. Compare the requested stats before delivering." };
                    // Tab i is cast to the SmithyTab enum, so the icons and tips arrays must
                    // follow the enum's member order. Switching tabs scrolls the body back to the
                    // top.
                    for (int i = 0; i < 4; i++)
                        if (Ui.TabButton(new Rect(x + i * (tabW + tabGap), r.y + 112f, tabW, 32f),
                            icons[i], ((CampaignUi.SmithyTab)i).ToString(), tips[i], true, _smithyTab == (CampaignUi.SmithyTab)i))
                        { Ui._smithyTab = (CampaignUi.SmithyTab)i; Ui._smithBodyScroll = Vector2.zero; }
                    // The developer strip takes 42 pixels of height only when the campaign's
                    // developer tools are enabled. Every later vertical position adds developerH.
                    float developerH = Ui.CampaignDevTools ? 42f : 0f;
                    if (developerH > 0f) DrawSmithDeveloperTools(new Rect(x, r.y + 152f, w, 32f), smith);
                    // Fits as many 118-pixel stock cells as the width allows, kept between 3 and
                    // 9. For example, w = 1140 gives 9 columns and w = 300 is raised to 3.
                    int stockColumns = Math.Max(3, Math.Min(9, (int)(w / 118f)));
                    // Rounds the row count up so that a partly filled last row still gets its 44
                    // pixels. For example, 10 materials in 9 columns take 2 rows, which is 88
                    // pixels.
                    float stockH = ((Smithing.AllMaterials.Length + stockColumns - 1) / stockColumns) * 44f;
                    DrawSmithingStock(new Rect(x, r.y + 156f + developerH, w, stockH), stockColumns);
                    float bodyY = r.y + 166f + stockH + developerH;
                    // The body fills the space left between the stock grid and the 52-pixel
                    // footer, but never shrinks below 80 pixels.
                    var body = new Rect(x, bodyY, w, Math.Max(80f, r.yMax - 52f - bodyY));
                    float bodyW = body.width - 20f;
                    bool narrow = bodyW < 800f;
                    // The forge layout appears either on the Forge tab or on the Orders tab once
                    // an order has been opened. Only those cases use the measured forge height.
                    bool hasForge = _smithyTab == CampaignUi.SmithyTab.Forge ||
                        (_smithyTab == CampaignUi.SmithyTab.Orders && _smithOrderId.Length > 0);
                    // Leaves room for the 114-pixel order header that DrawSmithOrders draws above
                    // the forge. That header is only reserved on the Orders tab.
                    float orderH = _smithyTab == CampaignUi.SmithyTab.Orders ? 114f : 0f;
                    // Uses the height the forge measured on the previous frame. Until it has been
                    // measured, the guess is 1166 pixels for the stacked narrow layout and 606
                    // pixels for the side-by-side layout.
                    float forgeH = _smithForgeHeight > 0f ? _smithForgeHeight : (narrow ? 1166f : 606f);
                    float contentH = hasForge ? forgeH + orderH : 430f;
                    // Height actually visible for the forge below any order header. DrawSmithForge
                    // uses it to stretch the design column in the wide layout.
                    Ui._smithVisibleHeight = body.height - orderH;
                    Ui._smithBodyScroll = GUI.BeginScrollView(body, Ui._smithBodyScroll,
                        new Rect(0, 0, bodyW, Math.Max(body.height, contentH)));
                    // Each tab draws in scroll-view coordinates starting at 0,0, using the same
                    // content rectangle that was given to BeginScrollView.
                    Rect all = new Rect(0, 0, bodyW, Math.Max(body.height, contentH));
                    if (_smithyTab == CampaignUi.SmithyTab.Forge) DrawSmithForge(all, smith, null);
                    else if (_smithyTab == CampaignUi.SmithyTab.Refine) DrawSmithRefine(all, smith);
                    else if (_smithyTab == CampaignUi.SmithyTab.Smelt) DrawSmithSmelt(all, smith);
                    else DrawSmithOrders(all, smith, here);
                    GUI.EndScrollView();
                    // The divider and feedback line are drawn outside the scroll view, so command
                    // results stay visible however far the body has scrolled.
                    Ui.Divider(x, r.yMax - 43f, w);
                    Ui.PanelFeedback(new Rect(x, r.yMax - 35f, w, 29f));
                }

                // Developer-only shortcuts, drawn along the top of the smithing screen when the save opted in.
                internal void DrawSmithDeveloperTools(Rect r, Hero smith)
                {
                    Ui.Fill(r, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.14f));
                    Ui.Outline(r, Ui.Brass);
                    GUI.Label(new Rect(r.x + 8f, r.y + 8f, 40f, 18f), "Dev", _eyebrow);
                    Ui.Hint(new Rect(r.x, r.y, 48f, r.height), "Developer tools ([Developer] EnableTools). " +
                        "These shortcuts change this campaign and are saved with it.");
                    int skill = smith.Skill("smithing");
                    // Each entry pairs a button label and hint with the command to run. The skill
                    // lambdas use the value read above for this draw, so each click moves the
                    // skill by 25 from what was shown.
                    var tools = new (string Label, string Tip, Func<CommandResult> Do)[]
                    {
                        ("+10 stock", "Add 10 of every smithing material, hardwood and ore as cargo. Ignores carrying capacity, so a small party may be slowed.",
                            () => C.DeveloperAddSmithingMaterials()),
                        ("Clear stock", "Remove every smithing material from the party, including hardwood and iron ore cargo.",
                            () => C.DeveloperClearSmithingMaterials()),
                        ("-25 skill", $"Lower {smith.Name}'s Smithing by 25 (now {skill}).",
                            () => C.DeveloperSetSmithingSkill(smith.Id, skill - 25)),
                        ("+25 skill", $"Raise {smith.Name}'s Smithing by 25 (now {skill}). Perks unlock every 25 skill.",
                            () => C.DeveloperSetSmithingSkill(smith.Id, skill + 25)),
                        ("Skill 300", $"Set {smith.Name}'s Smithing to the maximum.",
                            () => C.DeveloperSetSmithingSkill(smith.Id, 300)),
                        ("Stamina", $"Restore {smith.Name}'s smithing stamina to full.",
                            () => C.DeveloperRestoreSmithingStamina(smith.Id)),
                        ("All parts", "Learn every part of every weapon class.",
                            () => C.DeveloperLearnAllSmithingParts()),
                        ("New orders", "Replace this town's six crafting orders with new customers.",
                            () => C.DeveloperNewSmithingOrders()),
                    };
                    // Shares the width after the 52-pixel "Dev" label and a 4-pixel right margin
                    // equally among the buttons, with 6-pixel gaps. For 8 buttons, 42 pixels go to
                    // gaps.
                    float bx = r.x + 52f, bw = (r.xMax - 4f - bx - (tools.Length - 1) * 6f) / tools.Length;
                    for (int i = 0; i < tools.Length; i++)
                    {
                        var br = new Rect(bx + i * (bw + 6f), r.y + 3f, bw, r.height - 6f);
                        if (Ui.Button(br, tools[i].Label))
                        {
                            var result = tools[i].Do();
                            Ui.CommandFeedback(result);
                            // The action is matched by its label. A successful order reroll drops
                            // the open order and resets the list scroll, since the old order id no
                            // longer lists here.
                            if (result.Ok && tools[i].Label == "New orders") { Ui._smithOrderId = ""; Ui._smithOrderScroll = Vector2.zero; }
                        }
                        Ui.Hint(br, tools[i].Tip);
                    }
                }

                internal void DrawSmithSelector(Rect r, List<Hero> smiths, Hero smith)
                {
                    // The name column is at most 300 pixels or 44% of the row, whichever is
                    // smaller. The skill meter and the stamina meter share what is left.
                    float nameW = Mathf.Min(300f, r.width * 0.44f);
                    int selected = smiths.IndexOf(smith);
                    // Wraps around the list. With three smiths and the first selected, previous
                    // gives (0 + 3 − 1) % 3 = 2, the last one. Adding Count before taking the
                    // remainder keeps the index from going negative.
                    if (Ui.IconButton(new Rect(r.x, r.y + 3f, 30f, 30f), UiIcon.Back, "", "Previous smith", enabled: smiths.Count > 1))
                        Ui._smithHeroId = smiths[(selected + smiths.Count - 1) % smiths.Count].Id;
                    if (Ui.IconButton(new Rect(r.x + nameW - 30f, r.y + 3f, 30f, 30f), UiIcon.Play, "", "Next smith", enabled: smiths.Count > 1))
                        Ui._smithHeroId = smiths[(selected + 1) % smiths.Count].Id;
                    GUI.Label(new Rect(r.x + 40f, r.y + 6f, nameW - 78f, 30f), smith.Name, _heading);
                    Ui.Hint(new Rect(r.x + 40f, r.y, nameW - 78f, r.height), "You or a companion here. Each has their own skill, perks and stamina.");
                    // The skill readout gets 40% of the width left after the name column. The
                    // stamina readout and its bar take the rest, up to the right edge.
                    float meterW = (r.width - nameW - 20f) * 0.4f;
                    Ui.IconValue(new Rect(r.x + nameW + 12f, r.y + 4f, meterW, 28f), UiIcon.Engineering, smith.Skill("smithing").ToString(),
                        "Smithing skill. Trains by refining, smelting, forging and filling orders.");
                    float staminaX = r.x + nameW + meterW + 16f;
                    float fuelW = r.xMax - staminaX;
                    double stamina = C.SmithingStamina(smith);
                    double capacity = C.SmithingMaxStamina(smith);
                    Ui.IconValue(new Rect(staminaX, r.y, fuelW, 26f), UiIcon.Health, $"{stamina:0} / {capacity:0}",
                        string.Format("Smithing stamina. Rest in a settlement for {0:0} an hour.\nOr switch to a companion who's fresher.",
                            Smithing.StaminaPerHour(smith.Skill("smithing"))));
                    // The bar shows current stamina as a fraction of maximum stamina. SmithMeter
                    // clamps that fraction to the range 0 to 1.
                    SmithMeter(new Rect(staminaX + 28f, r.y + 32f, Math.Max(10f, fuelW - 34f), 4f), stamina / capacity, Ui.Brass);
                }

                internal void DrawSmithingStock(Rect r, int columns)
                {
                    float colW = r.width / columns;
                    for (int i = 0; i < Smithing.AllMaterials.Length; i++)
                    {
                        var mat = Smithing.AllMaterials[i];
                        // Lays the materials out row by row. For example, with 9 columns, material
                        // 10 (index 10) lands in column 1 of the second row, 44 pixels down.
                        var cell = new Rect(r.x + (i % columns) * colW, r.y + (i / columns) * 44f, colW - 6f, 38f);
                        Ui.Surface(cell);
                        GUI.Label(new Rect(cell.x + 7f, cell.y + 3f, cell.width - 14f, 15f), SmithMaterialShort(mat), _eyebrow);
                        GUI.Label(new Rect(cell.x + 7f, cell.y + 18f, cell.width - 14f, 18f),
                            C.MaterialCount(C.State.PlayerParty, mat).ToString(), _small);
                        // The hint's second line depends on where the material comes from: bought
                        // as cargo, burned from hardwood, or gained from refining and smelting.
                        Ui.Hint(cell, Smithing.MaterialName(mat) + " in the party's shared supplies." +
                            (Smithing.IsCargoMaterial(mat) ? "\nCargo: buy " + Smithing.MaterialName(mat).ToLowerInvariant() + " at a town or village market." :
                             mat == SmithingMaterial.Hardwood ? "\nBurn hardwood in Refine to make charcoal." :
                             "\nRefine lower grades or smelt weapons to get it."));
                    }
                }

                internal static string SmithMaterialShort(SmithingMaterial material)
                {
                    // Thamaskene is the only material whose short label is written here directly.
                    // Every other material uses its normal name.
                    return material == SmithingMaterial.Thamaskene ? "Thamaskene" : Smithing.MaterialName(material);
                }

                /// <summary>
                /// Makes the selected design valid for a weapon class. It sets the class, moves the
                /// highlighted slot back to slot 0 if the class does not use it, and fixes all four
                /// part slots. Slots the class does not use are emptied. Slots holding a part of
                /// the wrong class or slot get the first unlocked part for that slot, or an empty
                /// id if none is unlocked. A part that already fits is kept.
                /// </summary>
                internal void EnsureSmithDesign(WeaponClass weaponClass)
                {
                    Ui._smithClass = weaponClass;
                    var def = Smithing.ClassDef(weaponClass);
                    if (!def.Uses(_smithPartSlot)) Ui._smithPartSlot = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        PartSlot slot = (PartSlot)i;
                        if (!def.Uses(slot)) { _smithParts[i] = ""; continue; }
                        var current = Smithing.Part(_smithParts[i]);
                        if (current == null || current.Class != weaponClass || current.Slot != slot)
                            _smithParts[i] = Smithing.PartsFor(weaponClass, slot).FirstOrDefault(p => C.PartUnlocked(p.Id))?.Id ?? "";
                    }
                }

                internal void DrawSmithForge(Rect r, Hero smith, CraftingOrderState order)
                {
                    // A customer order fixes the class, overriding the player's choice. The design
                    // is brought in line with that class before anything is drawn.
                    EnsureSmithDesign(order?.Class ?? _smithClass);
                    bool narrow = r.width < 800f;
                    float designW = narrow ? r.width : r.width * 0.55f - 8f;
                    // Narrow layouts stack the design above the preview at a fixed 510 pixels.
                    // Wide layouts stretch the design to the visible height, at least 380 pixels
                    // and no more than the content height.
                    float designH = narrow ? 510f : Math.Max(380f, Math.Min(r.height, _smithVisibleHeight));
                    var design = new Rect(r.x, r.y, designW, designH);
                    var preview = narrow
                        ? new Rect(r.x, r.y + designH + 16f, r.width, r.height - designH - 16f)
                        : new Rect(design.xMax + 16f, r.y, r.width - designW - 16f, r.height);
                    DrawSmithParts(design, order);
                    float previewH = DrawSmithPreview(preview, smith, order);
                    // Stores the total forge height for DrawSmithy to use on the next frame. When
                    // stacked, it is design plus gap plus preview; otherwise it is the preview's
                    // measured height, at least 380 pixels.
                    Ui._smithForgeHeight = narrow ? designH + 16f + previewH : Math.Max(380f, previewH);
                }

                internal void DrawSmithParts(Rect r, CraftingOrderState order)
                {
                    var def = Smithing.ClassDef(_smithClass);
                    // While an order is being filled the class button is disabled, because the
                    // customer chose the class. It is accented while the class picker is open.
                    if (Ui.IconButton(new Rect(r.x, r.y, r.width, 38f), SmithClassIcon(def), def.Name,
                        order == null ? "Choose what to make." : "This customer requested " + def.Name + ".",
                        enabled: order == null, accent: _smithChooseClass))
                        Ui._smithChooseClass = !_smithChooseClass;
                    // The class picker replaces the slot boxes and part list until a class is
                    // picked. Picking one rebuilds the design, clears the typed name and closes
                    // the picker.
                    if (_smithChooseClass && order == null)
                    {
                        // Three class columns when the design area is at least 420 pixels wide,
                        // otherwise two. Buttons are placed row by row with a 46-pixel row pitch.
                        int classColumns = r.width >= 420f ? 3 : 2;
                        float classW = (r.width - 8f * (classColumns - 1)) / classColumns;
                        for (int i = 0; i < Smithing.Classes.Count; i++)
                        {
                            var cls = Smithing.Classes[i];
                            if (Ui.IconButton(new Rect(r.x + (i % classColumns) * (classW + 8f), r.y + 50f + (i / classColumns) * 46f, classW, 40f), SmithClassIcon(cls), cls.Name, SmithClassTip(cls), true, cls.Class == _smithClass))
                            { EnsureSmithDesign(cls.Class); Ui._smithChooseClass = false; Ui._smithName = ""; Ui._smithPartScroll = Vector2.zero; }
                        }
                        return;
                    }
                    float slotW = (r.width - 8f) / 2f;
                    for (int s = 0; s < def.Slots.Length; s++)
                    {
                        var slot = def.Slots[s];
                        var part = Smithing.Part(_smithParts[(int)slot]);
                        // Slot boxes sit two to a row with a 63-pixel pitch. Four slots end at 49
                        // + 63 + 55 = 167 pixels, which stays above the design list starting at
                        // 181.
                        var box = new Rect(r.x + (s % 2) * (slotW + 8f), r.y + 49f + (s / 2) * 63f, slotW, 55f);
                        Ui.Surface(box);
                        // An invisible button over the whole box selects the slot and scrolls the
                        // part list back to the top. The visible parts of the box are drawn after
                        // it.
                        if (Ui.UiButton(box, GUIContent.none, GUIStyle.none)) { Ui._smithPartSlot = slot; Ui._smithPartScroll = Vector2.zero; }
                        if (_smithPartSlot == slot) Ui.Outline(box, Ui.Brass);
                        Ui.SectionLabel(new Rect(box.x + 10f, box.y + 6f, box.width - 20f, 16f), def.SlotNames[(int)slot]);
                        GUI.Label(new Rect(box.x + 10f, box.y + 25f, box.width - 20f, 26f), part?.Name ?? "Choose a part", _small);
                        Ui.Hint(box, part == null ? "Choose a compatible part." : part.Name + "\n" + SmithPartTip(part));
                    }
                    float designsY = r.y + 181f;
                    Ui.SectionLabel(new Rect(r.x, designsY + 7f, r.width - 150f, 18f), def.SlotNames[(int)_smithPartSlot] + " designs");
                    if (Ui.IconButton(new Rect(r.xMax - 136f, designsY, 136f, 28f), _smithShowLocked ? UiIcon.Chronicle : UiIcon.Dice, _smithShowLocked ? "All parts" : "Learned",
                        "Switch between designs you know and every part.", true, _smithShowLocked))
                    { Ui._smithShowLocked = !_smithShowLocked; Ui._smithPartScroll = Vector2.zero; }
                    // By default the list shows only designs the campaign reports as unlocked. The
                    // toggle shows every part of the class and slot.
                    var choices = Smithing.PartsFor(_smithClass, _smithPartSlot)
                        .Where(p => _smithShowLocked || C.PartUnlocked(p.Id)).ToList();
                    // The list takes the design height minus 260 pixels, leaving room for the slot
                    // boxes above it and the research line at the bottom.
                    var list = new Rect(r.x, designsY + 38f, r.width, r.height - 260f);
                    float listWidth = list.width - 20f;
                    Ui._smithPartScroll = GUI.BeginScrollView(list, Ui._smithPartScroll, new Rect(0, 0, listWidth, Math.Max(list.height, choices.Count * 58f)));
                    if (choices.Count == 0)
                        GUI.Label(new Rect(6f, 10f, listWidth - 12f, 60f), "Forge or smelt this weapon class to learn parts.", _small);
                    for (int i = 0; i < choices.Count; i++)
                    {
                        var part = choices[i];
                        bool learned = C.PartUnlocked(part.Id);
                        bool chosen = part.Id == _smithParts[(int)_smithPartSlot];
                        var row = new Rect(0, i * 58f, listWidth, 51f);
                        Ui.Surface(row);
                        // Clicking a locked row does nothing. Only learned parts can be put into
                        // the design, even while all parts are listed.
                        if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && learned) _smithParts[(int)_smithPartSlot] = part.Id;
                        if (chosen) Ui.Outline(row, Ui.Brass);
                        // Chosen learned part, other learned part and unlearned part each get
                        // their own icon. Unlearned parts are also drawn muted.
                        Ui.Icon(new Rect(8f, row.y + 13f, 22f, 22f), learned ? chosen ? UiIcon.Dice : UiIcon.Divination : UiIcon.Chronicle,
                            learned ? Ui.Brass : Ui.Muted);
                        GUI.Label(new Rect(39f, row.y + 5f, listWidth - 49f, 22f), part.Name, learned ? _label : _small);
                        GUI.Label(new Rect(39f, row.y + 29f, listWidth - 49f, 18f), SmithPartLine(part) + (learned ? "" : "  ·  Unlearned"), _small);
                        Ui.Hint(row, (learned ? "" : "Learn this design by forging or smelting this weapon class.\n") + SmithPartTip(part));
                    }
                    GUI.EndScrollView();
                    int known = Smithing.Parts.Count(p => p.Class == _smithClass && C.PartUnlocked(p.Id));
                    int possible = Smithing.Parts.Count(p => p.Class == _smithClass);
                    // A research need of 0 is treated as the whole class being learned. Otherwise
                    // the footer shows the research points gathered towards the next part.
                    int needed = C.ResearchNeeded(_smithClass);
                    Ui.IconValue(new Rect(r.x, r.yMax - 30f, r.width, 25f), UiIcon.Chronicle,
                        $"{known} / {possible} parts",
                        needed == 0 ? "Every design in this class is learned." :
                        $"Research: {C.ResearchPoints(_smithClass)} / {needed} towards another part. Forge and smelt this class to gain research.",
                        Ui.Muted);
                }

                /// <summary>
                /// Reuses the one-line summary but rewrites the leading "T&lt;tier&gt;" into "Tier
                /// &lt;tier&gt;" and tightens the separators, then adds the part's material cost on
                /// a second line.
                /// </summary>
                internal string SmithPartTip(SmithingPartDef part) => SmithPartLine(part).Replace("T" + part.Tier + "  ·  ", "Tier " + part.Tier + " · ").Replace("  ·  ", " · ") + "\n" + SmithMaterialList(part.Materials);

                /// <summary>
                /// Shields get the shield icon, all ranged families and their ammunition get the
                /// bow icon, and every other family gets the sword icon.
                /// </summary>
                internal static UiIcon SmithClassIcon(WeaponClassDef def) => def.Family == WeaponFamily.Shield ? UiIcon.Shield :
                    def.Family == WeaponFamily.Thrown || def.Family == WeaponFamily.Bow || def.Family == WeaponFamily.Crossbow || def.Family == WeaponFamily.Ammo ? UiIcon.Bow : UiIcon.Sword;

                internal static string SmithClassTip(WeaponClassDef def)
                {
                    switch (def.Family)
                    {
                        case WeaponFamily.Shield: return "Shield: carried in the off hand beside a one-handed or throwing weapon. Raises defence; splinters after enough blows and arrows.";
                        case WeaponFamily.Bow: return "Bow: two-handed, for ranged heroes. Shoots forged arrows if they carry some.";
                        case WeaponFamily.Crossbow: return "Crossbow: two-handed, for ranged heroes. Slow to reload, hits hard; shoots forged bolts.";
                        // Ammunition classes name the weapon they feed: the crossbow class gets
                        // "crossbow" and any other ammunition class gets "bow".
                        case WeaponFamily.Ammo: return def.Name + ": a quiver for a forged " + (def.Class == WeaponClass.Crossbow ? "crossbow" : "bow") + ". Adds damage and accuracy.";
                        default: return def.Name + (def.TwoHanded ? ". Two-handed: leaves no hand for a shield." : def.Thrown ? ". Thrown." : ".");
                    }
                }

                // Each part's own numbers, for picking one design over another.
                internal static string SmithPartLine(SmithingPartDef part)
                {
                    var def = Smithing.ClassDef(part.Class);
                    // Every line starts with the tier prefix, for example "T3  ·  ". SmithPartTip
                    // depends on this exact spacing when it rewrites the prefix.
                    string stamina = "T" + part.Tier + "  ·  ";
                    string weight = part.Weight.ToString("0.##") + " kg";
                    switch (def.Family)
                    {
                        case WeaponFamily.Shield:
                            // Shield parts other than the handle show weight and the hit points
                            // they add, plus a bash multiplier when Blunt is positive. The handle
                            // slot instead shows its size in centimetres.
                            if (part.Slot != PartSlot.Handle)
                                return stamina + weight + "  ·  +" + part.Toughness.ToString("0") + " hp" +
                                    (part.Blunt > 0 ? "  ·  bash ×" + part.Blunt.ToString("0.##") : "");
                            return stamina + part.Length.ToString("0") + "×" + part.Breadth.ToString("0") + " cm  ·  " + weight + "  ·  " + part.Toughness.ToString("0") + " hp";
                        case WeaponFamily.Bow:
                        case WeaponFamily.Crossbow:
                            // For bows and crossbows, the checks run in order: a part with a Cap
                            // shows its span limit, the handle shows length and draw weight, a
                            // part with a Draw value shows its share of the draw as a percentage,
                            // and anything else shows length (only when over 1 cm), weight and
                            // accuracy.
                            if (part.Cap > 0) return stamina + weight + "  ·  spans up to " + part.Cap.ToString("0") + " lb";
                            if (part.Slot == PartSlot.Handle) return stamina + part.Length.ToString("0") + " cm  ·  " + weight + "  ·  " + part.Draw.ToString("0") + " lb draw";
                            if (part.Draw > 0) return stamina + weight + "  ·  " + part.Draw.ToString("0") + "% of the draw" + (part.Accuracy != 0 ? "  ·  accuracy " + part.Accuracy.ToString("+0;-0") : "");
                            return stamina + (part.Length > 1 ? part.Length.ToString("0") + " cm  ·  " : "") + weight +
                                (part.Accuracy != 0 ? "  ·  accuracy " + part.Accuracy.ToString("+0;-0") : "");
                        case WeaponFamily.Ammo:
                            // Ammo shows only its strongest damage type. Ties go to pierce, then
                            // cut. For example, Cut 4, Pierce 4, Blunt 0 gives "+4 pierce", and
                            // Cut 3, Blunt 3 gives "+3 cut".
                            double bonus = Math.Max(part.Cut, Math.Max(part.Pierce, part.Blunt));
                            string kind = part.Pierce >= part.Cut && part.Pierce >= part.Blunt ? "pierce" : part.Cut >= part.Blunt ? "cut" : "blunt";
                            return stamina + (bonus > 0 ? "+" + bonus.ToString("0") + " " + kind + "  ·  " : "") +
                                (part.Accuracy != 0 ? "accuracy " + part.Accuracy.ToString("+0;-0") + "  ·  " : "") + weight;
                        default:
                            return stamina + part.Length.ToString("0.#") + " cm  ·  " + weight;
                    }
                }

                internal float DrawSmithPreview(Rect r, Hero smith, CraftingOrderState order)
                {
                    Ui.Surface(r);
                    float x = r.x + 14f, w = r.width - 28f, y = r.y + 12f;
                    // Asks the campaign for the design's stats, cost, difficulty and forging
                    // numbers for this smith. The last argument marks whether the preview is for
                    // an order delivery.
                    var preview = C.PreviewWeapon(smith.Id, _smithClass, _smithParts, order != null);
                    Ui.SectionLabel(new Rect(x, y, w, 18f), order == null ? "Weapon design" : "Delivery preview"); y += 24f;
                    DrawSmithWeaponModel(new Rect(x, y, w, 150f)); y += 160f;
                    Ui._smithName = GUI.TextField(new Rect(x, y, w, 36f), _smithName, 40, _field);
                    // Shows the suggested name as placeholder text while the field is empty. The
                    // same suggestion is passed to the anvil below when nothing has been typed.
                    if (_smithName.Length == 0) GUI.Label(new Rect(x + 13f, y + 9f, w - 26f, 21f),
                        preview.DefaultName.Length > 0 ? preview.DefaultName : "Weapon name", _small);
                    Ui.Hint(new Rect(x, y, w, 36f), "Name it, or leave it blank for one made up for you."); y += 46f;
                    // Without stats there is nothing to compare, so only the reason is shown. The
                    // height returned still counts the model and name field, so the scroll area is
                    // sized correctly.
                    if (preview.Stats == null)
                    { GUI.Label(new Rect(x, y, w, 60f), preview.Reason, _label); return y + 72f - r.y; }
                    var def = Smithing.ClassDef(_smithClass);
                    var values = Smithing.OrderStatValues(def, preview.Stats);
                    var names = Smithing.OrderStatNames(def);
                    // For an order, the requested stats are converted into the same order of
                    // values as the preview, so index i refers to the same stat in both arrays.
                    var required = order == null ? null : Smithing.OrderStatValues(def, order.Required);
                    int printed = 0;
                    for (int i = 0; i < values.Length; i++)
                    {
                        // Skips a stat when neither the design nor the customer gives it a
                        // positive value. This keeps the grid to stats that matter for this class
                        // and order.
                        if (values[i] <= 0 && (required == null || required[i] <= 0)) continue;
                        float cellW = w / 2f, cx = x + (printed % 2) * cellW, cy = y + (printed / 2) * 38f;
                        GUI.Label(new Rect(cx, cy, cellW - 8f, 17f), names[i], _small);
                        string value = values[i].ToString("0.#") + (required != null && required[i] > 0 ? " / " + required[i].ToString("0.#") : "");
                        GUI.Label(new Rect(cx, cy + 16f, cellW - 8f, 22f), value, _label);
                        Ui.Hint(new Rect(cx, cy, cellW - 8f, 38f), names[i] + (required != null ?
                            ": at common quality / what the customer wants. Quality can change it." :
                            ": preview before quality is rolled."));
                        printed++;
                    }
                    // Rounds the number of printed cells up to whole rows. For example, 5 cells
                    // give 3 rows, which is 114 pixels, plus an 8-pixel gap.
                    y += ((printed + 1) / 2) * 38f + 8f;
                    Ui.IconValue(new Rect(x, y, w / 2f, 25f), UiIcon.Engineering, preview.Difficulty + " / " + smith.Skill("smithing"),
                        "Difficulty / your smith's skill. More skill than difficulty means easier work at the anvil (wider windows, slower marks) and a higher best.");
                    Ui.IconValue(new Rect(x + w / 2f, y, w / 2f, 25f), UiIcon.Health, preview.Stamina.ToString("0.#"), "Stamina used to forge one weapon.");
                    y += 30f;
                    var forging = preview.Forging;
                    Ui.IconValue(new Rect(x, y, w, 24f), UiIcon.Info,
                        "T" + preview.Tier + "  ·  " + preview.Stats.Weight.ToString("0.##") + " kg  ·  Best: " + forging.Ceiling + "  ·  Alone: " + forging.AutoQuality,
                        "Quality comes from the work at the anvil: heat, " + forging.Strikes + " hammer blows and the quench.\n" +
                        "Best: the most " + smith.Name + " can make of this design (skill against difficulty; masterwork needs parts averaging tier 3.5, legendary 4.5).\n" +
                        "Alone: the steady result if you let " + smith.Name + " work without you (never better than Common).\nShown stats use common quality.",
                        Ui.Muted);
                    y += 32f;
                    Ui.SectionLabel(new Rect(x, y, w, 17f), "Materials needed"); y += 23f;
                    foreach (var material in preview.Cost)
                    {
                        int carried = C.MaterialCount(C.State.PlayerParty, material.Key);
                        GUI.Label(new Rect(x, y, w - 76f, 22f), SmithMaterialShort(material.Key), _small);
                        GUI.Label(new Rect(x + w - 74f, y, 74f, 22f), material.Value + " / " + carried, _label);
                        if (carried < material.Value) Ui.Icon(new Rect(x + w - 96f, y + 2f, 17f, 17f), UiIcon.Warning, Ui.Brass);
                        y += 24f;
                    }
                    // Orders get their own check from the campaign, using the order and the chosen
                    // parts. Plain forging uses the preview's reason.
                    string reason = order == null ? preview.Reason : C.OrderReason(smith.Id, order.Id, _smithParts);
                    // Anchored to the bottom of the panel rather than flowing on from the stats.
                    float footerY = Math.Max(y + 8f, r.yMax - 84f);
                    if (order != null)
                    {
                        // Judges the common-quality preview against the order. The line only says
                        // whether that quality meets the request; the real result depends on work
                        // at the anvil.
                        var evaluation = TabsBannerlord.Core.Campaign.Campaign.EvaluateOrder(order, preview.Stats, preview.Value);
                        GUI.Label(new Rect(x, footerY - 27f, w, 23f), evaluation.Success
                            ? "Common quality meets the request" : "Common quality falls short", _small);
                    }
                    // The right-hand "Let them work" button gets at most 170 pixels or 40% of the
                    // width. "Forge at the anvil" takes the rest minus an 8-pixel gap.
                    float allow = Mathf.Min(170f, w * 0.4f);
                    if (Ui.IconButton(new Rect(x, footerY, w - allow - 8f, 36f), UiIcon.Anvil,
                        order == null ? "Forge at the anvil" : "Forge & deliver",
                        (reason.Length > 0 ? reason :
                            (order == null ? "Do it yourself: heat, hammer, quench. Better work, better weapon. It goes in the party bag." :
                             "Do it yourself and hand it over. Poor work, poorer pay.") + "\nNothing is spent until the quench."),
                        enabled: reason.Length == 0, accent: true))
                    {
                        // The name passed to the anvil is chosen in order: the suggested name when
                        // nothing was typed, otherwise the typed name, otherwise the class name.
                        Ui.OpenAnvil(smith, order,
                            preview.DefaultName.Length > 0 && _smithName.Length == 0 ? preview.DefaultName :
                            _smithName.Length > 0 ? _smithName : def.Name, forging);
                    }
                    if (Ui.IconButton(new Rect(x + w - allow, footerY, allow, 36f), UiIcon.Engineering,
                        "Let them work", reason.Length > 0 ? reason :
                        "Leave " + smith.Name + " to forge it alone: a steady " + forging.AutoQuality + " from their skill, at once." +
                            (order != null ? " Delivered immediately." : ""), enabled: reason.Length == 0))
                    {
                        // Forges or delivers at once at the smith's steady quality, with no anvil
                        // session. Plain forging and order completion go to different campaign
                        // commands.
                        var result = order == null ? C.Forge(smith.Id, _smithClass, _smithParts, _smithName)
                            : C.CompleteOrder(smith.Id, order.Id, _smithParts, _smithName);
                        Ui.CommandFeedback(result);
                        // If the order no longer exists after this command, it was filled. The
                        // view goes back to the order list at the top.
                        if (order != null && C.Order(order.Id) == null) { Ui._smithOrderId = ""; Ui._smithBodyScroll = Vector2.zero; }
                    }
                    GUI.Label(new Rect(x, footerY + 43f, w, 38f),
                        reason.Length > 0 ? reason : order == null ? "Added to your bag when forged" : "Payment depends on the finished quality", _small);
                    // Returns the height used relative to the top of the rectangle. This counts
                    // the material list plus the footer block of buttons and caption.
                    // DrawSmithForge stores it for the next frame's layout.
                    return y + 8f + 43f + 38f + 10f - r.y;
                }

                // A turnable model of the finished weapon, beside the design - what the troops carry in battle. Turned by dragging.
                internal void DrawSmithWeaponModel(Rect view)
                {
                    Ui.ViewBackdrop(view);
                    // Records that the preview was drawn this frame, so ReleaseIdleWeaponPreview
                    // keeps it alive while the forge is on screen.
                    Ui._weaponPreviewFrame = Time.frameCount;
                    Ui._weaponPreview ??= new WeaponPreview();
                    var current = Event.current;
                    // Immediate-mode GUI calls this several times per frame for layout and input
                    // events. The model is updated, rendered and blitted only on the Repaint pass.
                    // Render sizes are multiplied by the UI scale so the texture matches screen
                    // pixels.
                    if (current.type == EventType.Repaint)
                    {
                        _weaponPreview.Show(C, _smithClass, _smithParts);
                        _weaponPreview.Render(Mathf.RoundToInt(view.width * _scale), Mathf.RoundToInt(view.height * _scale));
                        if (_weaponPreview.Ready) GUI.DrawTexture(view, _weaponPreview.Texture, ScaleMode.StretchToFill, false);
                    }
                    // While no texture is ready, an error message from the preview takes priority.
                    // Otherwise a muted sword icon stands in for the model.
                    if (!_weaponPreview.Ready)
                    {
                        if (_weaponPreview.Error.Length > 0)
                            GUI.Label(new Rect(view.x + 14f, view.center.y - 20f, view.width - 28f, 40f), _weaponPreview.Error, _small);
                        else Ui.Icon(new Rect(view.center.x - 25f, view.center.y - 25f, 50f, 50f), UiIcon.Sword, Ui.Muted);
                    }
                    if (_weaponPreview.HasModel && Ui.IconButton(new Rect(view.xMax - 34f, view.y + 6f, 28f, 28f), UiIcon.Center, "", "Reset the view."))
                        _weaponPreview.ResetView();
                    // Claims a control id so that dragging keeps working when the mouse leaves the
                    // view. Mouse-down inside the view with a left click takes hot control, drags
                    // rotate the model by 0.6 degrees per pixel (sign flipped), and mouse-up lets
                    // go.
                    int drag = GUIUtility.GetControlID(FocusType.Passive);
                    switch (current.GetTypeForControl(drag))
                    {
                        case EventType.MouseDown:
                            if (current.button == 0 && view.Contains(current.mousePosition) && _weaponPreview.HasModel)
                            { GUIUtility.hotControl = drag; current.Use(); }
                            break;
                        case EventType.MouseDrag:
                            if (GUIUtility.hotControl == drag)
                            { _weaponPreview.Rotate(-current.delta.x * 0.6f, -current.delta.y * 0.6f); current.Use(); }
                            break;
                        case EventType.MouseUp:
                            if (GUIUtility.hotControl == drag) { GUIUtility.hotControl = 0; current.Use(); }
                            break;
                    }
                    Ui.Hint(view, Smithing.ClassDef(_smithClass).Name + " · what your troops will carry in battle.\nDrag to turn it.");
                }

                internal void DrawSmithRefine(Rect r, Hero smith)
                {
                    float rowW = r.width - 20f;
                    Ui._smithRecipeScroll = GUI.BeginScrollView(r, Ui._smithRecipeScroll,
                        new Rect(0, 0, rowW, Math.Max(r.height, Smithing.Recipes.Count * 104f)));
                    for (int i = 0; i < Smithing.Recipes.Count; i++)
                    {
                        // Adjusts each recipe for the smith's perks before showing it. The perk
                        // check passed in is for this smith, so switching smiths can change what a
                        // recipe takes and gives.
                        var recipe = Smithing.EffectiveRecipe(Smithing.Recipes[i], perk => C.HasHeroPerk(smith, perk));
                        var row = new Rect(0, i * 104f, rowW, 96f);
                        Ui.Surface(row);
                        GUI.Label(new Rect(14f, row.y + 9f, rowW - 154f, 25f), recipe.Name, _heading);
                        GUI.Label(new Rect(14f, row.y + 40f, rowW - 160f, 43f), SmithMaterialList(recipe.Inputs) + "  →  " + SmithMaterialList(recipe.Outputs), _small);
                        string reason = C.RefineReason(smith.Id, recipe.Id);
                        if (Ui.IconButton(new Rect(rowW - 130f, row.y + 15f, 116f, 36f), UiIcon.Engineering, "Refine",
                            reason.Length > 0 ? reason : "Make one batch. Costs " + Smithing.RefineStamina(C.HasHeroPerk(smith, "perk.smith.practical_refiner")).ToString("0.#") + " stamina.",
                            enabled: reason.Length == 0))
                            Ui.CommandFeedback(C.Refine(smith.Id, recipe.Id));
                        // A reason starting with "Requires " is shown as "Perk needed" under the
                        // button. Any other reason still shows the stamina cost there, with the
                        // full reason in the hint.
                        GUI.Label(new Rect(rowW - 130f, row.y + 59f, 116f, 22f),
                            reason.StartsWith("Requires ", StringComparison.Ordinal) ? "Perk needed" : Smithing.RefineStamina(C.HasHeroPerk(smith, "perk.smith.practical_refiner")).ToString("0.#") + " stamina", _small);
                        Ui.Hint(row, reason.Length > 0 ? reason : recipe.Name);
                    }
                    GUI.EndScrollView();
                }

                internal void DrawSmithSmelt(Rect r, Hero smith)
                {
                    // Lists party equipment with a positive count that the campaign allows to be
                    // smelted, turned into item details. Entries with no details are dropped.
                    var items = C.State.PlayerParty.Equipment.Where(kv => kv.Value > 0 && C.CanSmelt(kv.Key))
                        .Select(kv => C.ItemInfo(kv.Key)).Where(i => i != null).ToList();
                    if (items.Count == 0)
                    {
                        Ui.Icon(new Rect(r.center.x - 24f, r.y + 30f, 48f, 48f), UiIcon.Sword, Ui.Muted);
                        GUI.Label(new Rect(r.x, r.y + 100f, r.width, 30f), "No spare weapons to smelt", _heading);
                        GUI.Label(new Rect(r.x, r.y + 140f, r.width, 50f), "Buy or loot a weapon or bow, or put a forged item back in the party bag.", _small);
                        return;
                    }
                    // Keeps the selected weapon while it is still listed, otherwise falls back to
                    // the first one. The id is stored before the list buttons can change it.
                    var selected = items.FirstOrDefault(i => i.Id == _smithSmeltId) ?? items[0];
                    Ui._smithSmeltId = selected.Id;
                    bool narrow = r.width < 800f;
                    float listW = narrow ? r.width : r.width * 0.52f;
                    // In the narrow layout the list is at most 240 pixels or 45% of the height,
                    // with the details below it. Side by side, the list takes 52% of the width.
                    var list = new Rect(r.x, r.y, listW, narrow ? Math.Min(240f, r.height * 0.45f) : r.height);
                    float listWidth = list.width - 20f;
                    Ui._smithSmeltScroll = GUI.BeginScrollView(list, Ui._smithSmeltScroll, new Rect(0, 0, listWidth, Math.Max(list.height, items.Count * 67f)));
                    for (int i = 0; i < items.Count; i++)
                    {
                        var item = items[i];
                        var row = new Rect(0, i * 67f, listWidth, 59f);
                        if (Ui.IconButton(row, UiIcon.Sword, item.Name + "  ×" + C.EquipmentCount(C.State.PlayerParty, item.Id),
                            "Select to see what you'd get. Smelting destroys it.", true, item.Id == _smithSmeltId)) Ui._smithSmeltId = item.Id;
                    }
                    GUI.EndScrollView();
                    // Reads the selection again after the list buttons, so a click on this frame
                    // shows in the details. Every id the buttons can set comes from items, so
                    // First succeeds.
                    selected = items.First(i => i.Id == _smithSmeltId);
                    var detail = narrow ? new Rect(r.x, list.yMax + 14f, r.width, r.height - list.height - 14f)
                        : new Rect(list.xMax + 16f, r.y, r.width - list.width - 16f, r.height);
                    Ui.Surface(detail);
                    float x = detail.x + 16f, w = detail.width - 32f, y = detail.y + 15f;
                    GUI.Label(new Rect(x, y, w - 40f, 44f), selected.Name, _heading);
                    Ui.WeaponSheetButton(new Rect(x + w - 32f, y + 6f, 32f, 32f), selected.Id, smith?.Id ?? ""); y += 58f;
                    Ui.SectionLabel(new Rect(x, y, w, 18f), "Recover"); y += 30f;
                    // Shows what smelting one of the selected item gives back, as "+count
                    // material" lines, before anything is destroyed.
                    foreach (var output in C.SmeltingPreview(selected.Id))
                    { GUI.Label(new Rect(x, y, w, 24f), "+" + output.Value + " " + Smithing.MaterialName(output.Key), _label); y += 27f; }
                    y += 8f;
                    Ui.IconValue(new Rect(x, y, w, 24f), UiIcon.Health, Smithing.SmeltStamina(C.HasHeroPerk(smith, "perk.smith.practical_smelter")).ToString("0.#") + "  ·  1 charcoal",
                        "Stamina and fuel to smelt one.", Ui.Muted); y += 38f;
                    string reason = C.SmeltReason(smith.Id, selected.Id);
                    if (Ui.IconButton(new Rect(x, y, w, 38f), UiIcon.Retreat, "Smelt one weapon",
                        reason.Length > 0 ? reason : "Destroy one " + selected.Name + ". You get the materials listed and research for its class.",
                        enabled: reason.Length == 0)) Ui.CommandFeedback(C.Smelt(smith.Id, selected.Id));
                    GUI.Label(new Rect(x, y + 48f, w, 50f), reason.Length > 0 ? reason : "The weapon is gone for good.", _small);
                }

                internal void DrawSmithOrders(Rect r, Hero smith, Settlement town)
                {
                    var active = C.Order(_smithOrderId);
                    // An opened order is only shown while it belongs to this town. An id left over
                    // from another town, or one that no longer resolves, is cleared below and the
                    // list is shown instead.
                    if (active != null && active.SettlementId == town.Id)
                    {
                        if (Ui.IconButton(new Rect(r.x, r.y, 116f, 30f), UiIcon.Back, "Orders", "Return to the customer list.",
                            enabled: true))
                        { Ui._smithOrderId = ""; Ui._smithBodyScroll = Vector2.zero; return; }
                        GUI.Label(new Rect(r.x + 132f, r.y + 3f, r.width - 132f, 28f), active.IssuerName, _heading);
                        Ui.IconValue(new Rect(r.x, r.y + 39f, r.width / 2f, 25f), UiIcon.Engineering, active.Difficulty.ToString(),
                            "Order difficulty. You need at least " + Math.Max(0, active.Difficulty - 50) + " Smithing to fulfil it.");
                        Ui.IconValue(new Rect(r.x + r.width / 2f, r.y + 39f, r.width / 2f, 25f), UiIcon.Gold,
                            active.BaseReward.ToString("N0"), "Pay for meeting the request. Beat it for a bonus; fall short and you get less.");
                        GUI.Label(new Rect(r.x, r.y + 75f, r.width, 30f), "Preview / requested stats · final quality affects payment", _small);
                        // Keeps the class picker closed, because DrawSmithParts would otherwise
                        // hide the slots of a class the customer has already fixed.
                        Ui._smithChooseClass = false;
                        // Starts 114 pixels down, below this order header. This matches the height
                        // DrawSmithy reserves for orders.
                        DrawSmithForge(new Rect(r.x, r.y + 114f, r.width, r.height - 114f), smith, active);
                        return;
                    }
                    Ui._smithOrderId = "";
                    // Shows only valid orders for this town, easiest first.
                    var orders = C.OrdersAt(town.Id).Where(o => o.Valid).OrderBy(o => o.Difficulty).ToList();
                    float listWidth = r.width - 20f;
                    Ui._smithOrderScroll = GUI.BeginScrollView(r, Ui._smithOrderScroll, new Rect(0, 0, listWidth, Math.Max(r.height, orders.Count * 112f)));
                    if (orders.Count == 0) GUI.Label(new Rect(10f, 15f, listWidth - 20f, 65f), "No orders. New customers turn up as the days go by.", _label);
                    for (int i = 0; i < orders.Count; i++)
                    {
                        var order = orders[i];
                        var row = new Rect(0, i * 112f, listWidth, 104f);
                        Ui.Surface(row);
                        GUI.Label(new Rect(14f, row.y + 10f, listWidth - 156f, 25f), Smithing.ClassDef(order.Class).Name, _heading);
                        GUI.Label(new Rect(14f, row.y + 41f, listWidth - 156f, 22f), order.IssuerName, _small);
                        Ui.IconValue(new Rect(14f, row.y + 72f, 125f, 22f), UiIcon.Engineering, order.Difficulty.ToString(), "Order difficulty.", Ui.Muted);
                        Ui.IconValue(new Rect(144f, row.y + 72f, Math.Max(100f, listWidth - 300f), 22f), UiIcon.Gold,
                            order.BaseReward.ToString("N0"), "Pay for meeting the request.", Ui.Muted);
                        if (Ui.IconButton(new Rect(listWidth - 128f, row.y + 27f, 114f, 38f), UiIcon.Sword, "Design",
                            "Look at what they want and design a weapon for them."))
                        { Ui._smithOrderId = order.Id; Ui._smithName = ""; EnsureSmithDesign(order.Class); Ui._smithBodyScroll = Ui._smithPartScroll = Vector2.zero; }
                    }
                    GUI.EndScrollView();
                }

                internal static string SmithMaterialList(IEnumerable<KeyValuePair<SmithingMaterial, int>> materials) =>
                    string.Join(" + ", materials.Select(m => m.Value + " " + Smithing.MaterialName(m.Key).ToLowerInvariant()));

                // A plain meter, with nothing drawn over it.
                internal void SmithMeter(Rect r, double fraction, Color color)
                {
                    Ui.Fill(r, Ui.Edge);
                    // The fill width is the fraction clamped to 0–1, so a value over capacity
                    // draws a full bar and a negative one draws none.
                    Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01((float)fraction), r.height), color);
                }
    }
}
