/*
 * Draws the campaign's trade and treasury window with Unity's immediate-mode GUI: a five-tab panel
 * for the market and cargo, workshops, contracts, the clan ledger and caravans. The panel keeps
 * only style and quote caches of its own. Open flags, the selected tab, scroll positions, the
 * trade quantity and the shopping list all live on the CampaignUi passed to the constructor; they
 * are read through forwarding properties and written through Ui. OpenEconomy prepares that state,
 * then DrawEconomy runs on every GUI pass and hands one tab to its drawer. Most action buttons ask
 * Campaign for a reason string, are enabled only when it is empty, and on a click pass the
 * matching command's CommandResult to Ui.CommandFeedback.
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
    internal sealed partial class EconomyPanel
    {
        /// <summary>
        /// The CampaignUi that owns every flag and scroll position this panel reads and writes.
        /// </summary>
        private readonly CampaignUi Ui;
        /// <summary>
        /// Fixed row and group-header heights, used both to size the scroll content and to step y
        /// while drawing, so the two stay in step.
        /// </summary>
        const float TradeRowHeight = 26f;
        const float TradeGroupHeight = 22f;
        internal EconomyPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// Read-only shortcuts into CampaignUi state, so changes are written through Ui directly.
        /// _shoppingList hands back the host's own dictionary, so Clear and indexer writes made
        /// through it change the host's list.
        /// </summary>
        Campaign C { get { return Ui.C; } }
        int _contractView { get { return Ui._contractView; } }
        int _economyTab { get { return Ui._economyTab; } }
        GUIStyle _eyebrow { get { return Ui._eyebrow; } }
        GUIStyle _heading { get { return Ui._heading; } }
        GUIStyle _label { get { return Ui._label; } }
        SortedDictionary<string, int> _shoppingList { get { return Ui._shoppingList; } }
        bool _shoppingReview { get { return Ui._shoppingReview; } }
        string _shoppingSettlementId { get { return Ui._shoppingSettlementId; } }
        GUIStyle _small { get { return Ui._small; } }
        int _tradeQuantity { get { return Ui._tradeQuantity; } }

        /// <summary>
        /// Restores the closed, first-tab state: tab 0, Active contracts, a quantity of one and
        /// every economy scroll back to the top, then resets the caravan view as well.
        /// </summary>
        internal void ResetEconomyView()
        {
            Ui._economyOpen = false; Ui._economyTab = 0; Ui._contractView = 0; Ui._tradeQuantity = 1;
            // One chained assignment zeroes all five scroll positions.
            Ui._shopScroll = Ui._bagScroll = Ui._workshopScroll = Ui._contractScroll = Ui._ledgerScroll = Vector2.zero;
            Ui.ResetCaravanView();
        }

        /// <summary>
        /// Opens the window on the requested tab, closes the other campaign panels and clears any
        /// panel feedback left from earlier.
        /// </summary>
        internal void OpenEconomy(int tab = 0)
        {
            if (C == null) return;
            Ui._economyOpen = true;
            // Five tabs exist, so indexes are held to 0..4; a request for 7 opens tab 4, Caravans.
            Ui._economyTab = Mathf.Clamp(tab, 0, 4);
            Ui._partyOpen = Ui._charactersOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._realmOpen = false;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
            // Contract offers are refreshed only while the player is not in an encounter, a battle
            // or a siege; in those states the earlier offers are kept.
            if (C.State.Player.Activity != PlayerActivity.InEncounter
                && C.State.Player.Activity != PlayerActivity.InBattle
                && C.State.Player.Activity != PlayerActivity.Besieging)
                C.RefreshContractOffers();
            // Opening straight on Contracts shows the Active list when at least one contract is
            // active, and otherwise the Local offers.
            if (tab == 2) Ui._contractView = C.State.Contracts.Any(contract => contract.Status == ContractStatus.Active) ? 0 : 1;
        }

        /// <summary>
        /// Runs on every GUI pass while the window is open. It draws the frame, the gold, cargo and
        /// location header and the tab strip, then one tab's content, the feedback strip and the
        /// close button.
        /// </summary>
        internal void DrawEconomy(float w, float h)
        {
            Party party = C.State.PlayerParty;
            Clan clan = C.State.PlayerClan;
            // Without a player party or clan there is nothing to show, so the window closes itself
            // instead of drawing.
            if (party == null || clan == null) { Ui._economyOpen = false; return; }
            Ui.Dim(w, h);
            // A fixed 1180 by 770 sheet; the child rectangles below are offsets inside it.
            Rect r = Ui.Center(w, h, 1180f, 770f);
            Ui.Document(r, PaperKind.Ledger);
            Ui.DocTitle(new Rect(r.x + 70f, r.y + 20f, 600f, 40f), "Trade and treasury", UiIcon.Trade);
            Ui.IconValue(new Rect(r.x + 24f, r.y + 76f, 222f, 32f), UiIcon.Gold, clan.Gold.ToString("N0"), "Your clan treasury.");
            // Cargo is shown as weight over capacity with at most one decimal, for example "48.5 /
            // 120".
            Ui.IconValue(new Rect(r.x + 266f, r.y + 76f, 290f, 32f), UiIcon.Quartermaster, string.Format("{0:0.#} / {1:0.#}", C.CargoWeight(party), C.CargoCapacity(party)), "Cargo weight / carrying capacity. Food goods count towards it; provisions weigh nothing.");
            Settlement cs = C.State.Settlements.Get(party.CurrentSettlementId);
            // The settlement name appears only while the party is inside a settlement that
            // resolves; otherwise the text reads "On the road".
            Ui.IconValue(new Rect(r.x + 580f, r.y + 76f, 568f, 32f), UiIcon.Town, party.State == PartyState.InSettlement && cs != null ? cs.Name : "On the road", "Trading and contracts need a friendly settlement.");

            var tabs = new[] { "Market & cargo", "Workshops", "Contracts", "Ledger", "Caravans" };
            UiIcon[] icons = { UiIcon.Trade, UiIcon.Engineering, UiIcon.Chronicle, UiIcon.Gold, UiIcon.Horse };
            // Tabs sit 226 apart and are 220 wide. The index of the clicked button becomes
            // _economyTab, so the order of tabs and icons must match the dispatch below.
            for (int i = 0; i < tabs.Length; ++i)
                if (Ui.TabButton(new Rect(r.x + 24f + i * 226, r.y + 124f, 220f, 38f), icons[i], tabs[i], tabs[i], true, _economyTab == i)) Ui._economyTab = i;

            // The content area spans 180 to 646 on the sheet, just above the feedback strip at
            // 654.
            Rect content = new Rect(r.x + 24f, r.y + 180f, 1132f, 466f);
            // Tab 4, and any value above 3, falls through to the caravan view.
            if (_economyTab == 0) DrawEconomyMarket(content, party, cs);
            else if (_economyTab == 1) DrawEconomyWorkshops(content);
            else if (_economyTab == 2) DrawEconomyContracts(content);
            else if (_economyTab == 3) DrawEconomyLedger(content);
            else Ui.DrawEconomyCaravans(content);
            Ui.PanelFeedback(new Rect(r.x + 24f, r.y + 654f, 1132f, 26f));

            Ui.PanelFooter(r);
            // Closing only clears the open flag. Tab, quantity and shopping list stay as they are
            // until ResetEconomyView runs.
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 190f, 44f), UiIcon.Back, "Campaign", "Close trade and treasury. [I / Escape]")) Ui._economyOpen = false;
        }

        /// <summary>
        /// The market tab: a food summary and quantity picker, then either the shopping review or
        /// the shop list and bag list side by side, with the shopping bar at the bottom while the
        /// list has entries.
        /// </summary>
        internal void DrawEconomyMarket(Rect r, Party party, Settlement settlement)
        {
            // Prices, stock and the outfitter count only when the party is inside a settlement
            // that resolves.
            bool local = party.State == PartyState.InSettlement && settlement != null;
            // Days of food are supply divided by daily need, for example 30 over 6 giving "5.0
            // days". The text is left out when need is zero, so it never divides by zero.
            double food = C.DailyFoodNeed(party);
            Ui.IconValue(new Rect(r.x + 8f, r.y + 4f, 520f, 28f), UiIcon.Food,
                Campaign.Provisions(party).ToString("0.#") + " provisions + " + C.EdibleCargoTotal(party)
                    + " food goods" + (food > 0.0 ? " · " + (C.FoodSupply(party) / food).ToString("0.0") + " days" : ""),
                "Your party's food. " + C.FoodSupplyBreakdown(party)
                    + (food > 0.0 ? " Your party eats " + food.ToString("0.#") + " a day." : ""));
            // The 1, 5 and 10 buttons set the shared quantity that every buy, sell, drop and list
            // arrow uses; the selected one is drawn highlighted.
            int[] quantities = { 1, 5, 10 };
            for (int i = 0; i < quantities.Length; ++i)
                if (Ui.Button(new Rect(r.xMax - 238f + i * 82, r.y, 74f, 34f), quantities[i].ToString(), true, _tradeQuantity == quantities[i])) Ui._tradeQuantity = quantities[i];
            Ui.Icon(new Rect(r.xMax - 278f, r.y + 4f, 26f, 26f), UiIcon.Party, Ui.Muted,
                "How many at a time, for goods and the outfitter's items alike. The Value column is the price of one; the buy and sell arrows show the whole amount.");
            int skill = C.PlayerTradeSkill();
            Ui.Icon(new Rect(r.xMax - 314f, r.y + 4f, 26f, 26f), UiIcon.Trade, skill > 0 ? Ui.Brass : Ui.Muted,
                "Trade " + skill.ToString() + ": you buy at " + Campaign.TradeRate(true, skill, C.PlayerHaggle()).ToString("P1")
                    + " and sell at " + Campaign.TradeRate(false, skill, C.PlayerHaggle()).ToString("P1")
                    + " of each good's market value (110% and 80% untrained; 102% and 92% at 300; trading perks move both your way).\n"
                    + "Selling goods for more than you paid teaches Trade.");
            // The shopping list belongs to one market, keyed by settlement id, or the empty string
            // when on the road. Entering another town or leaving town empties the list and leaves
            // review mode.
            string marketKey = local ? settlement.Id : "";
            if (_shoppingSettlementId != marketKey) { _shoppingList.Clear(); Ui._shoppingReview = false; Ui._shoppingSettlementId = marketKey; }
            // Review mode can't outlive the list it reviews.
            if (_shoppingList.Count == 0) Ui._shoppingReview = false;
            // A non-empty list takes a 58-pixel strip, the 50-pixel bar plus an 8-pixel gap, from
            // the bottom of the tables.
            float list = _shoppingList.Count > 0 ? 58f : 0f;
            if (list > 0f) DrawShoppingBar(new Rect(r.x, r.yMax - 50f, r.width, 50f));
            Rect table = new Rect(r.x, r.y + 42f, r.width, r.height - 42f - list);
            // Review replaces both trade lists for this pass.
            if (_shoppingReview) { DrawShoppingReview(table); return; }
            // The two lists split the width with a 14-pixel gutter. With a 1132 width each side is
            // 559.
            float half = (table.width - 14f) / 2f;
            DrawTradeList(new Rect(table.x, table.y, half, table.height), true, party, settlement, local);
            DrawTradeList(new Rect(table.xMax - half, table.y, half, table.height), false, party, settlement, local);
        }

        /// <summary>
        /// Row and header styles derived from the host's label and eyebrow styles, built once in
        /// EnsureTradeStyles.
        /// </summary>
        GUIStyle _rowBase, _row, _rowRight, _rowHead, _rowHeadRight;
        /// <summary>
        /// Equipment quotes are cached for one frame, keyed "b:" or "s:" plus the item id, with an
        /// ordinal comparer.
        /// </summary>
        int _quoteFrame = -1;
        readonly Dictionary<string, EquipmentTradeQuote> _quotes = new Dictionary<string, EquipmentTradeQuote>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the row styles on first use and again whenever the host's _label becomes a
        /// different style object; otherwise the cached styles are reused.
        /// </summary>
        void EnsureTradeStyles()
        {
            if (ReferenceEquals(_rowBase, _label) && _row != null) return;
            _rowBase = _label;
            // Rows clip long names rather than wrap, so every row keeps its fixed 26-pixel height.
            _row = new GUIStyle(_label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, fontSize = 14 };
            _rowRight = new GUIStyle(_row) { alignment = TextAnchor.MiddleRight };
            _rowHead = new GUIStyle(_eyebrow) { alignment = TextAnchor.MiddleLeft };
            _rowHeadRight = new GUIStyle(_rowHead) { alignment = TextAnchor.MiddleRight };
        }

        /// <summary>
        /// Returns a buy or sell quote for one unit of an outfitter item. Campaign is asked at most
        /// once per id and direction per frame, even though Unity calls OnGUI several times in a
        /// frame and the lists ask for the same item more than once.
        /// </summary>
        EquipmentTradeQuote EquipmentQuote(string id, bool buying)
        {
            // When a new frame starts, every quote from the last frame is thrown away, so a price
            // never lags by more than one frame.
            if (_quoteFrame != Time.frameCount) { _quotes.Clear(); _quoteFrame = Time.frameCount; }
            string key = (buying ? "b:" : "s:") + id;
            EquipmentTradeQuote q;
            if (!_quotes.TryGetValue(key, out q)) _quotes[key] = q = C.QuoteEquipmentTrade(id, buying);
            return q;
        }

        /// <summary>
        /// Picks a row icon from the item kind. Forged weapons show a shield when they go in the
        /// shield slot, and other weapons show a bow when their role is ranged.
        /// </summary>
        UiIcon ItemIcon(OwnedItemInfo item)
        {
            switch (item.Kind)
            {
                case OwnedItemKind.Clothing: return UiIcon.Outfit;
                case OwnedItemKind.Outfit: return UiIcon.Outfit;
                case OwnedItemKind.Shield: return UiIcon.Shield;
                case OwnedItemKind.Material: return UiIcon.Anvil;
                case OwnedItemKind.CraftedWeapon:
                    return C.EquipmentSlotOf(item.Id) == EquipmentSlot.Shield ? UiIcon.Shield : UiIcon.Anvil;
                default:
                    return C.WeaponRole(item.Id) == TroopRole.Ranged ? UiIcon.Bow : UiIcon.Sword;
            }
        }

        /// <summary>
        /// Maps an item kind to its index in TradeGroups. Goods use 0 to 2, so items start at 3.
        /// Any kind not listed, materials included, lands in 8, "Smithing stock".
        /// </summary>
        static int ItemGroup(OwnedItemInfo item)
        {
            switch (item.Kind)
            {
                case OwnedItemKind.WeaponKit: return 3;
                case OwnedItemKind.Shield: return 4;
                case OwnedItemKind.Outfit: return 5;
                case OwnedItemKind.Clothing: return 6;
                case OwnedItemKind.CraftedWeapon: return 7;
                default: return 8;
            }
        }

        /// <summary>
        /// One line of a trade list, built fresh on every draw from a trade good or an outfitter
        /// item. Group is both the sort key and the TradeGroups heading index.
        /// </summary>
        class TradeRow
        {
            public string Id;
            public string Name;
            public string Tip;
            public TradeGoodDef Good;          // non-null for a normal good, else an outfitter's item
            public OwnedItemInfo Item;
            public int Count;
            public int Group;
            /// <summary>
            /// Price of one unit, or 0 when nothing is quoted; the row then shows a dash.
            /// </summary>
            public long Value;
            public double Weight;
            public UiIcon Icon;
        }

        /// <summary>
        /// Headings in sort order. The indexes used by TradeRows and ItemGroup point into this
        /// array, so reordering it changes both the headings and the order of rows.
        /// </summary>
        static readonly string[] TradeGroups = { "Food goods", "Raw materials", "Workshop goods", "Weapons", "Shields", "Outfits", "Clothing", "Forged weapons", "Smithing stock" };

        /// <summary>
        /// Builds one side's rows: trade goods first, then outfitter items. The shop side reads
        /// market stock and the town's outfitter; the bag side reads cargo and party equipment.
        /// Goods and items whose count is zero or below are skipped.
        /// </summary>
        List<TradeRow> TradeRows(bool shop, Party party, Settlement settlement, bool local)
        {
            var rows = new List<TradeRow>();
            int skill = C.PlayerTradeSkill();
            foreach (TradeGoodDef good in TradeGoods.All)
            {
                // Off a settlement the shop count is zero for every good, so the shop list comes
                // out empty and shows the hint to trade in a friendly settlement.
                int count = shop ? (local ? C.MarketStock(settlement, good.Id) : 0) : C.CargoCount(party, good.Id);
                if (count <= 0) continue;
                int stock = local ? C.MarketStock(settlement, good.Id) : 0;
                // The stock passed to the price is the current stock when buying and one more when
                // selling. With 12 in stock, buying is priced at 12 and selling at 13. Off a
                // settlement the value is 0.
                long value = local ? C.CommodityPrice(settlement, good.Id, shop, shop ? stock : stock + 1, skill, C.PlayerHaggle()) : 0L;
                rows.Add(new TradeRow { Id = good.Id, Name = good.Name, Good = good, Count = count, Value = value,
                    Weight = good.Weight,
                    Icon = EconomyGoodIcon(good.Id), Group = good.Category == GoodCategory.Food ? 0 : good.Category == GoodCategory.Raw ? 1 : 2,
                    Tip = good.Name + "\nWeight " + good.Weight.ToString("0.#") + " each · " + C.CargoCount(party, good.Id) + " in your cargo"
                        + (local ? " · " + stock + " in stock here" : "")
                        + (local ? "\n" + (shop ? "Buy" : "Sell") + " price now: " + value.ToString("N0") + " each (it moves as stock changes)." : "")
                        + (good.Category == GoodCategory.Food ? "\nFood: your party eats it once its provisions run out." : "") });
            }
            // The bag side falls back to an empty dictionary when the party has no equipment. The
            // shop side lists outfitter stock only in a town, so villages and castles offer goods
            // but no items.
            SortedDictionary<string, int> items = !shop
                ? (party.Equipment ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
                : (local && settlement.Type == SettlementType.Town ? settlement.Market?.EquipmentStock : null) ?? new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var entry in items)
            {
                if (entry.Value <= 0) continue;
                OwnedItemInfo item = C.ItemInfo(entry.Key);
                // Ids that ItemInfo can't resolve are left out rather than drawn blank.
                if (item == null) continue;
                // The shop shows the item's list price, while the bag shows the one-unit sale
                // quote taken from the per-frame cache.
                long price = shop ? item.Price : EquipmentSalePrice(item);
                rows.Add(new TradeRow { Id = item.Id, Name = item.Name, Item = item, Count = entry.Value, Value = price, Weight = item.Weight, Icon = ItemIcon(item),
                    Group = ItemGroup(item),
                    Tip = item.Name + "\n" + TradeGroups[ItemGroup(item)] + " · weight " + item.Weight.ToString("0.#") + " each · " + C.EquipmentCount(party, item.Id) + " in your bag"
                        + (local && settlement.Type == SettlementType.Town ? " · " + C.EquipmentStock(settlement, item.Id) + " at the outfitter" : "")
                        + (item.Kind == OwnedItemKind.CraftedWeapon ? "\nForged · tier " + item.Crafted.Tier + " · " + Smithing.ClassDef(item.Crafted.Class).Name + EquipmentPanel.ForgedSummary(item.Crafted) : "")
                        + (item.Kind == OwnedItemKind.Outfit || item.Kind == OwnedItemKind.Clothing ? "\nLooks only: no stat changes." : "")
                        + (item.Kind == OwnedItemKind.Material ? "\nSmithing stock, for the smithy. A town's outfitter buys it at half its value (" + item.Price.ToString("N0") + ")." : "\nEquip it from a hero's equipment (Characters, H).") });
            }
            return rows;
        }

        /// <summary>
        /// One-unit sale price, taken from the cached quote for this frame.
        /// </summary>
        long EquipmentSalePrice(OwnedItemInfo item) { return EquipmentQuote(item.Id, false).Total; }

        /// <summary>
        /// One side of the market: the settlement's stock (shop) or the party's cargo and bag,
        /// under the TradeGroups headings, in its own scroll view. The shop side leaves out the
        /// weight column to make room for its list and buy buttons.
        /// </summary>
        void DrawTradeList(Rect r, bool shop, Party party, Settlement settlement, bool local)
        {
            // Column positions are worked out right to left from the value column. For a 559-wide
            // shop side, w is 541, value is at 381, count at 323 and names at 36. On the bag side
            // the value is at 437, weight at 375, count at 317 and names at 72, leaving room for
            // the sell arrow and the icon.
            EnsureTradeStyles();
            Ui.Surface(r);
            // Sorting by group, then by name with an ordinal comparer, keeps each group's rows
            // together, so the loop draws each heading once.
            List<TradeRow> rows = TradeRows(shop, party, settlement, local).OrderBy(row => row.Group).ThenBy(row => row.Name, StringComparer.Ordinal).ToList();
            float w = r.width - 18f;
            float valueW = 72f, valueX = w - (shop ? 88f : 32f) - valueW;
            float weightW = shop ? 0f : 56f, weightX = valueX - weightW - (shop ? 0f : 6f);
            float countW = 52f, countX = weightX - countW - 6f;
            float nameX = shop ? 36f : 72f;
            GUI.Label(new Rect(r.x + nameX, r.y + 4f, countX - nameX, 22f), shop ? "For sale here" : "Your cargo and bag", _rowHead);
            GUI.Label(new Rect(r.x + countX, r.y + 4f, countW, 22f), shop ? "Stock" : "Count", _rowHeadRight);
            if (weightW > 0f) GUI.Label(new Rect(r.x + weightX, r.y + 4f, weightW, 22f), "Weight", _rowHeadRight);
            GUI.Label(new Rect(r.x + valueX, r.y + 4f, valueW, 22f), "Value", _rowHeadRight);
            Rect view = new Rect(r.x, r.y + 30f, r.width, r.height - 30f);
            // With no rows the empty message names the cause: no stock here, not in a settlement,
            // or an empty bag.
            if (rows.Count == 0)
            {
                GUI.Label(new Rect(view.x + nameX, view.y + 8f, view.width - nameX - 8f, 26f),
                    shop ? (local ? "The market has nothing for sale." : "Trade in a friendly settlement.") : "Your cargo and bag are empty.", _small);
                return;
            }
            // Content height is one header per distinct group plus one row per entry. Three groups
            // and ten rows give 3 × 22 + 10 × 26 = 326.
            float height = rows.Select(row => row.Group).Distinct().Count() * TradeGroupHeight + rows.Count * TradeRowHeight;
            // Each side scrolls on its own, and its position is written back to the host so it
            // survives to the next pass.
            Vector2 scroll = GUI.BeginScrollView(view, shop ? Ui._shopScroll : Ui._bagScroll, new Rect(0f, 0f, w, Math.Max(view.height, height)));
            if (shop) Ui._shopScroll = scroll; else Ui._bagScroll = scroll;
            float y = 0f; int group = -1;
            for (int i = 0; i < rows.Count; ++i)
            {
                // A heading is drawn whenever the group index changes, which the sort guarantees
                // happens once per group.
                if (rows[i].Group != group)
                {
                    group = rows[i].Group;
                    GUI.Label(new Rect(8f, y, w - 16f, TradeGroupHeight), TradeGroups[group], _rowHead);
                    y += TradeGroupHeight;
                }
                // Odd rows get the faint stripe.
                DrawTradeRow(new Rect(0f, y, w, TradeRowHeight), rows[i], shop, local, nameX, countX, countW, weightX, weightW, valueX, valueW, i % 2 == 1);
                y += TradeRowHeight;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one row. The bag side gets a sell arrow and a discard button; the shop side gets a
        /// list button for goods and a buy arrow. Each arrow acts on the chosen quantity, capped at
        /// the row's count.
        /// </summary>
        void DrawTradeRow(Rect r, TradeRow row, bool shop, bool local, float nameX, float countX, float countW, float weightX, float weightW, float valueX, float valueW, bool shade)
        {
            // A thin zebra stripe makes a long price list readable.
            if (shade) Ui.Fill(r, new Color(Ui.Paper.r, Ui.Paper.g, Ui.Paper.b, 0.06f));
            // How many each arrow moves.
            int q = _tradeQuantity;
            if (shop) Ui.Icon(new Rect(r.x + 8f, r.y + 2f, 20f, 20f), row.Icon, Ui.Brass);
            else
            {
                string reason; long total;
                // Goods are quoted for the whole amount at once; an equipment quote covers one
                // unit, so it is multiplied by the number sold. With a quantity of 10 and 3 held,
                // 3 are sold.
                if (row.Good != null) { var quote = C.QuoteTrade(row.Id, Math.Min(q, row.Count), false); reason = quote.Reason; total = quote.Total; }
                else { var quote = EquipmentQuote(row.Id, false); reason = quote.Reason; total = quote.Total * Math.Min(q, row.Count); }
                int would = Math.Min(q, row.Count);
                // The arrow is enabled only when the quote has no reason. The tooltip then shows
                // the amount and total, and otherwise shows the reason.
                if (Ui.IconButton(new Rect(r.x + 4f, r.y, 34f, r.height), UiIcon.Back, "",
                        reason.Length == 0 ? "Sell " + would + " " + row.Name + " for " + total.ToString("N0") + " denars." : reason, reason.Length == 0))
                    Ui.CommandFeedback(row.Good != null ? C.TradeGoods(row.Id, would, false) : TradeEquipment(row, would, false));
                Ui.Icon(new Rect(r.x + 46f, r.y + 2f, 20f, 20f), row.Icon, Ui.Brass);
            }
            GUI.Label(new Rect(r.x + nameX, r.y, countX - nameX - 6f, r.height), row.Name, _row);
            GUI.Label(new Rect(r.x + countX, r.y, countW, r.height), row.Count.ToString("N0"), _rowRight);
            if (weightW > 0f) GUI.Label(new Rect(r.x + weightX, r.y, weightW, r.height), (row.Weight * row.Count).ToString("0.#"), _rowRight);
            // A dash stands in for the value off a settlement and for a zero price.
            GUI.Label(new Rect(r.x + valueX, r.y, valueW, r.height), local && row.Value > 0 ? row.Value.ToString("N0") : "—", _rowRight);
            // The tooltip area covers the name through the value column, leaving the buttons
            // clear.
            Ui.Hint(new Rect(r.x + nameX, r.y, valueX + valueW - nameX, r.height), row.Tip);
            // Start of the action column, just right of the value column.
            float ax = r.x + valueX + valueW + 6f;
            if (shop)
            {
                // Adding to the list is a stock fact, not a cargo one, so it doesn't care about weight.
                if (row.Good != null)
                {
                    // How many of this good are already listed, or 0 when it isn't listed yet.
                    _shoppingList.TryGetValue(row.Id, out int on);
                    // The list may never ask for more than the market holds. With 12 in stock and
                    // 10 listed, a quantity of 5 makes 15 and disables the button, while a
                    // quantity of 1 still fits.
                    bool fits = local && on + q <= row.Count;
                    if (Ui.IconButton(new Rect(ax, r.y, 42f, r.height), UiIcon.Chronicle, on > 0 ? on.ToString() : "",
                            fits ? "Add " + q + " " + row.Name + " to your shopping list" + (on > 0 ? " (" + on + " on it now)." : ".")
                                + "\nIt adds up the cost and buys the lot in one go."
                                : "The market does not have that many " + row.Name + ".", fits, on > 0))
                        _shoppingList[row.Id] = on + q;
                }
                // Equipment rows have no list button, but the column still moves on so every buy
                // arrow lines up.
                ax += 46f;
                int want = Math.Min(q, row.Count);
                string reason; long price;
                if (row.Good != null) { var quote = C.QuoteTrade(row.Id, want, true); reason = quote.Reason; price = quote.Total; }
                else { var quote = EquipmentQuote(row.Id, true); string written = HeroEquipmentBlueprints.AvailabilityReason(C, row.Id); reason = !string.IsNullOrEmpty(written) ? written : quote.Reason; price = quote.Total * want; }
                if (Ui.IconButton(new Rect(ax, r.y, 34f, r.height), UiIcon.Play, "",
                        reason.Length == 0 ? "Buy " + want + " " + row.Name + " for " + price.ToString("N0") + " denars." + (row.Good != null ? "" : " It goes in the party bag.") : reason, reason.Length == 0))
                {
                    Ui.CommandFeedback(row.Good != null ? C.TradeGoods(row.Id, want, true) : TradeEquipment(row, want, true));
                }
            }
            else
            {
                // The discard button removes up to the chosen quantity without payment, and its
                // tooltip states how many.
                int won = Math.Min(q, row.Count);
                string r0 = row.Good != null ? C.CargoDropReason(row.Id, won) : C.EquipmentDropReason(row.Id, won);
                // Forged weapons get an extra warning that they can't be recovered.
                string loss = row.Item?.Kind == OwnedItemKind.CraftedWeapon ? " It's gone for good." : "";
                if (Ui.IconButton(new Rect(ax, r.y, 24f, r.height), UiIcon.Close, "",
                        r0.Length == 0 ? "Throw away " + won + " " + row.Name + ". Nobody pays you for it." + loss : r0, r0.Length == 0))
                {
                    Ui.CommandFeedback(row.Good != null ? C.DropCargo(row.Id, won) : C.DropEquipment(row.Id, won));
                    // Counts changed, so cached equipment quotes are dropped for the rest of this
                    // frame.
                    _quotes.Clear();
                }
            }
        }

        /// <summary>
        /// Trades equipment one unit per Campaign call, stopping at the first failure. Each unit's
        /// price is quoted just before its trade and added to the total, so the total follows the
        /// price as it moves unit by unit.
        /// </summary>
        CommandResult TradeEquipment(TradeRow row, int count, bool buying)
        {
            int done = 0; long spent = 0; CommandResult last = null;
            for (int i = 0; i < count; ++i)
            {
                long preview = C.QuoteEquipmentTrade(row.Id, buying).Total;
                last = C.TradeEquipment(row.Id, buying);
                if (!last.Ok) break;
                done++; spent += preview;
            }
            _quotes.Clear();
            // If nothing went through, the failing result is returned, or a generic failure when
            // count was zero.
            if (done == 0) return last ?? CommandResult.Fail("Nothing to trade.");
            // A single unit keeps Campaign's own message.
            if (done == 1) return last;
            // Several units are summed into one message; if the loop stopped early, the failure's
            // message is appended. Asking for 5 with the third failing reports "Bought 2 …" plus
            // that reason.
            return CommandResult.Success((buying ? "Bought " : "Sold ") + done + " " + row.Name + " for " + spent.ToString("N0") + " denars." + (done < count ? " " + last.Message : ""));
        }

        // The shopping list's bar and review, drawn into the market panel's footer strip.
        // Nothing is charged until Buy all, so the denars stay where the shopper can see them.
        internal void DrawShoppingBar(Rect r)
        {
            // The list is quoted afresh on every draw, so the total and weight follow market stock
            // as it changes.
            ShoppingQuote quote = C.QuoteShoppingList(_shoppingList);
            Ui.Surface(r, true);
            // Units is the sum of all listed quantities, while the goods count comes from the
            // quote's lines.
            int units = _shoppingList.Values.Sum();
            Ui.IconValue(new Rect(r.x + 12f, r.y + 11f, 410f, 28f), UiIcon.Chronicle,
                "Shopping list · " + quote.Lines.Count + " good" + (quote.Lines.Count == 1 ? "" : "s") + ", " + units + " unit" + (units == 1 ? "" : "s"),
                "Goods you've added with List. Review to see prices and change amounts.");
            // The total is drawn in brass while the quote is affordable and in plain paper colour
            // otherwise.
            Ui.IconValue(new Rect(r.x + 430f, r.y + 11f, 120f, 28f), UiIcon.Gold, quote.Total.ToString("N0"),
                "What the whole list costs right now.", quote.Ok ? Ui.Brass : Ui.Paper);
            Ui.IconValue(new Rect(r.x + 558f, r.y + 11f, 96f, 28f), UiIcon.Quartermaster, quote.Weight.ToString("0.#"),
                "Weight the list adds to your cargo.", Ui.Muted);
            // The same button toggles between the review and the two trade lists, its label and
            // icon following the current mode.
            if (Ui.IconButton(new Rect(r.xMax - 470f, r.y + 5f, 150f, 40f), _shoppingReview ? UiIcon.Back : UiIcon.Feather,
                    _shoppingReview ? "Goods" : "Review", _shoppingReview ? "Back to the market's goods." : "See each good on the list, its price and the total.", true, _shoppingReview))
                Ui._shoppingReview = !_shoppingReview;
            if (Ui.IconButton(new Rect(r.xMax - 312f, r.y + 5f, 104f, 40f), UiIcon.Close, "Clear", "Empty the shopping list. Nothing is bought.", true))
            {
                _shoppingList.Clear();
                Ui._shoppingReview = false;
            }
            // Buy all is enabled only when the whole quote is valid, and its tooltip shows the
            // quote's reason otherwise.
            if (Ui.IconButton(new Rect(r.xMax - 200f, r.y + 5f, 196f, 40f), UiIcon.Check, "Buy all",
                    quote.Ok ? "Buy everything on the list for " + quote.Total.ToString("N0") + " denars." : quote.Reason, quote.Ok, true))
            {
                CommandResult done = C.BuyShoppingList(_shoppingList);
                Ui.CommandFeedback(done);
                // The list is kept after a failed purchase, so the shopper can adjust it and try
                // again.
                if (done.Ok) { _shoppingList.Clear(); Ui._shoppingReview = false; }
            }
        }

        // Each good on the list as its own line with its running total and price, and the way
        // the shopper can change an amount before paying for any of it.
        internal void DrawShoppingReview(Rect view)
        {
            // Lines come from this pass's quote, so a plus or minus click changes the list at
            // once, and the row shows it when quoted again on the next pass.
            ShoppingQuote quote = C.QuoteShoppingList(_shoppingList);
            const float RowH = 64f;
            float w = view.width - 24f;
            // Content height is a 34-pixel header plus 64 per line, but never less than the view.
            Ui._shoppingScroll = GUI.BeginScrollView(view, Ui._shoppingScroll, new Rect(0f, 0f, w, Math.Max(view.height, 34f + quote.Lines.Count * RowH)));
            GUI.Label(new Rect(58f, 4f, 220f, 24f), "Good", _eyebrow);
            GUI.Label(new Rect(300f, 4f, 200f, 24f), "Quantity", _eyebrow);
            GUI.Label(new Rect(560f, 4f, 150f, 24f), "Each (average)", _eyebrow);
            GUI.Label(new Rect(730f, 4f, 150f, 24f), "Cost", _eyebrow);
            GUI.Label(new Rect(890f, 4f, 120f, 24f), "Weight", _eyebrow);
            float y = 34f;
            foreach (ShoppingLine line in quote.Lines)
            {
                Ui.Surface(new Rect(0f, y, w, 56f));
                Ui.Icon(new Rect(14f, y + 14f, 28f, 28f), EconomyGoodIcon(line.GoodId), Ui.Brass);
                GUI.Label(new Rect(58f, y + 6f, 236f, 26f), line.Name, _heading);
                // A line's reason is shown under its name in small text.
                if (line.Reason.Length > 0) GUI.Label(new Rect(58f, y + 30f, 480f, 22f), line.Reason, _small);
                // Quantity: plus stops at what the market has left.
                if (Ui.IconButton(new Rect(300f, y + 10f, 40f, 36f), UiIcon.Minus, "", "One fewer " + line.Name + ".", true))
                {
                    // Minus on a single unit removes the good entirely rather than leaving a zero
                    // entry.
                    if (line.Count <= 1) _shoppingList.Remove(line.GoodId); else _shoppingList[line.GoodId] = line.Count - 1;
                }
                GUI.Label(new Rect(348f, y + 10f, 70f, 36f), line.Count.ToString(), _heading);
                // Plus checks against the stock of the settlement the list is keyed to, one unit
                // at a time.
                bool fits = line.Count + 1 <= C.MarketStock(C.State.Settlements.Get(_shoppingSettlementId), line.GoodId);
                if (Ui.IconButton(new Rect(420f, y + 10f, 40f, 36f), UiIcon.Plus, "",
                        fits ? "One more " + line.Name + "." : "The market has no more.", fits))
                    _shoppingList[line.GoodId] = line.Count + 1;
                Ui.IconValue(new Rect(560f, y + 14f, 160f, 28f), UiIcon.Gold, line.AveragePrice.ToString("N0"),
                    "Average price per unit. It climbs as the market runs low.", Ui.Muted);
                Ui.IconValue(new Rect(730f, y + 14f, 150f, 28f), UiIcon.Gold, line.Total.ToString("N0"),
                    "Cost of " + line.Count + " " + line.Name + ".");
                Ui.IconValue(new Rect(890f, y + 14f, 110f, 28f), UiIcon.Quartermaster, line.Weight.ToString("0.#"),
                    "Weight of this line.", Ui.Muted);
                if (Ui.IconButton(new Rect(w - 52f, y + 10f, 40f, 36f), UiIcon.Close, "", "Take " + line.Name + " off the list.", true))
                    _shoppingList.Remove(line.GoodId);
                y += RowH;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Picks an icon for a good id. A few ids get their own icon, any other food good gets the
        /// food icon, and everything else the trade icon. A null id is looked up as the empty
        /// string.
        /// </summary>
        internal static UiIcon EconomyGoodIcon(string goodId)
        {
            if (goodId == "good.tools") return UiIcon.Engineering;
            if (goodId == "good.timber") return UiIcon.Village;
            if (goodId == "good.ore") return UiIcon.Siege;
            if (goodId == "good.wool") return UiIcon.Quartermaster;
            if (goodId == "good.cloth") return UiIcon.Flag;
            TradeGoodDef good = TradeGoods.Get(goodId ?? "");
            if (goodId == "good.horses") return UiIcon.Horse;
            if (goodId == "good.silver" || goodId == "good.jewelry") return UiIcon.Crown;
            if (goodId == "good.hides" || goodId == "good.leather" || goodId == "good.fur") return UiIcon.Shield;
            if (good != null && good.Category == GoodCategory.Food) return UiIcon.Food;
            return UiIcon.Trade;
        }

        /// <summary>
        /// The workshops tab: a two-column catalogue of every workshop type with its price and buy
        /// button, then one card for each workshop the player's clan owns, sorted by settlement and
        /// id.
        /// </summary>
        internal void DrawEconomyWorkshops(Rect r)
        {
            var owned = C.State.Workshops.Where(workshop => workshop.OwnerClanId == C.State.PlayerClanId).OrderBy(workshop => workshop.SettlementId).ThenBy(workshop => workshop.Id).ToList();
            var types = WorkshopTypes.All.ToList();
            float width = r.width - 24f;
            // Catalogue height comes from integer division, rounded up by one row for an odd
            // count. Five types give (5 + 1) / 2 = 3 rows, so 3 × 98 + 12 = 306.
            float storeH = (types.Count + 1) / 2 * 98 + 12;
            // Owned cards are 138 high, and at least one card's height is reserved so the empty
            // message fits.
            Ui._workshopScroll = GUI.BeginScrollView(r, Ui._workshopScroll, new Rect(0f, 0f, width, Math.Max(r.height, storeH + Math.Max(1, owned.Count) * 138)));
            for (int i = 0; i < types.Count; ++i)
            {
                WorkshopTypeDef type = types[i];
                float columnWidth = (width - 12f) / 2f;
                // Even indexes go in the left column and odd in the right, two types to each
                // 98-pixel row.
                float x = (i % 2) * (columnWidth + 12f); float y = (i / 2) * 98f;
                Ui.Surface(new Rect(x, y, columnWidth, 88f));
                Ui.Icon(new Rect(x + 12f, y + 14f, 30f, 30f), EconomyGoodIcon(type.OutputGoodId), Ui.Brass, type.Description);
                GUI.Label(new Rect(x + 54f, y + 10f, columnWidth - 250f, 28f), type.Name, _heading);
                GUI.Label(new Rect(x + 54f, y + 50f, columnWidth - 250f, 24f), new GUIContent(CampaignUi.Trim(type.Description, 46), type.Description), _small);
                Ui.IconValue(new Rect(x + columnWidth - 188f, y + 4f, 174f, 22f), UiIcon.Gold, type.Cost.ToString("N0"), "Price, including 200 denars of starting capital. " + type.Description);
                // Buying acts on the current town; the button is enabled only when the reason
                // string is empty.
                string limit = C.BuyWorkshopReason(type.Id);
                if (Ui.IconButton(new Rect(x + columnWidth - 188f, y + 34f, 174f, 42f), UiIcon.Plus, "Buy", limit.Length > 0 ? limit : "Buy this workshop in the current town. " + type.Description, limit.Length == 0))
                    Ui.CommandFeedback(C.BuyWorkshop(type.Id));
            }

            if (owned.Count == 0)
            {
                Ui.Icon(new Rect(width / 2f - 28f, storeH + 20f, 56f, 56f), UiIcon.Engineering, Ui.Muted);
                GUI.Label(new Rect(width / 2f - 180f, storeH + 92f, 500f, 34f), "No workshops owned", _heading);
            }
            for (int i = 0; i < owned.Count; ++i)
            {
                WorkshopState workshop = owned[i];
                WorkshopTypeDef type = WorkshopTypes.Get(workshop.TypeId);
                Settlement town = C.State.Settlements.Get(workshop.SettlementId);
                // Its town changed hands or turned hostile; it can be rechartered from here.
                bool seized = town == null || town.OwnerClanId != workshop.SettlementOwnerClanId
                    || C.State.AreHostile(C.State.PlayerClan, C.State.Clans.Get(town.OwnerClanId));
                float y = storeH + i * 138f;
                Ui.Surface(new Rect(0f, y, width, 128f));
                Ui.Icon(new Rect(12f, y + 12f, 30f, 30f), UiIcon.Engineering, Ui.Brass, type?.Description ?? workshop.TypeId);
                string header = (type?.Name ?? "Workshop") + " · " + (town?.Name ?? "Unknown town");
                GUI.Label(new Rect(56f, y + 10f, 612f, 28f), new GUIContent(CampaignUi.Trim(header, 50), header), _heading);
                if (Ui.IconButton(new Rect(690f, y + 8f, 36f, 34f), UiIcon.Center, "", "Find this workshop's town on the map.", Ui.CanFocusEconomyTarget(workshop.SettlementId)))
                    Ui.FocusEconomyTarget(workshop.SettlementId);
                // The status icon shows suspended, running or paused, and the text shows
                // "Suspended" in place of the workshop's own status while it is suspended.
                Ui.IconValue(new Rect(742f, y + 10f, 350f, 28f), seized ? UiIcon.Banned : workshop.Enabled ? UiIcon.Play : UiIcon.PlayDisabled,
                    seized ? "Suspended" : workshop.Status, "How production went last. To pause or manage it, go to its town.",
                    workshop.Enabled && !seized ? Ui.Paper : Ui.Muted);
                Ui.IconValue(new Rect(16f, y + 49f, 262f, 26f), UiIcon.Quartermaster, workshop.Capital.ToString("N0"), "Capital. Spent on local materials and running costs.");
                Ui.IconValue(new Rect(310f, y + 49f, 284f, 26f), UiIcon.Clock, EconomySigned(workshop.LastProfit), "Profit yesterday. It stays in the workshop's capital.");
                Ui.IconValue(new Rect(630f, y + 49f, 330f, 26f), UiIcon.Gold, EconomySigned(workshop.TotalProfit), "Lifetime net operating profit.");
                if (seized)
                {
                    string reopen = C.RecharterWorkshopReason(workshop.Id);
                    string giveUp = C.AbandonWorkshopReason(workshop.Id);
                    // A suspended workshop offers only recharter and abandon. The label and
                    // tooltip state a 250-denar fee.
                    if (Ui.IconButton(new Rect(14f, y + 84f, 320f, 34f), UiIcon.Check, "Recharter · " + 250L.ToString("N0"),
                            reopen.Length > 0 ? reopen : "Pay the town's merchants " + 250L.ToString("N0") + " denars to reopen under its new owner. It keeps its capital.", reopen.Length == 0))
                        Ui.CommandFeedback(C.RecharterWorkshop(workshop.Id));
                    // The abandon tooltip always states the capital lost, with any blocking reason
                    // added above it.
                    string writeOff = "Walk away for good: the business and all " + workshop.Capital.ToString("N0") + " denars of capital are lost.";
                    if (Ui.IconButton(new Rect(348f, y + 84f, 242f, 34f), UiIcon.Close, "Abandon",
                            giveUp.Length > 0 ? giveUp + "\n" + writeOff : writeOff, giveUp.Length == 0, false))
                        Ui.CommandFeedback(C.AbandonWorkshop(workshop.Id));
                }
                else
                {
                    // Reasons are asked with the same amounts the buttons use, 100 for funding and
                    // withdrawing, so each enabled state matches what a click sends.
                    string toggleHint = C.WorkshopActionReason(workshop.Id, workshop.Enabled ? "disable" : "enable", 0);
                    string fundHint = C.WorkshopActionReason(workshop.Id, "fund", 100);
                    string withdrawHint = C.WorkshopActionReason(workshop.Id, "withdraw", 100);
                    string sellHint = C.WorkshopActionReason(workshop.Id, "sell", 0);
                    if (Ui.IconButton(new Rect(14f, y + 84f, 208f, 34f), workshop.Enabled ? UiIcon.PlayDisabled : UiIcon.Play, workshop.Enabled ? "Pause" : "Resume", toggleHint.Length > 0 ? toggleHint : "Toggle daily production.", toggleHint.Length == 0))
                        Ui.CommandFeedback(C.SetWorkshopEnabled(workshop.Id, !workshop.Enabled));
                    if (Ui.IconButton(new Rect(234f, y + 84f, 242f, 34f), UiIcon.Plus, "Fund 100", fundHint.Length > 0 ? fundHint : "Put 100 denars into the workshop.", fundHint.Length == 0))
                        Ui.CommandFeedback(C.FundWorkshop(workshop.Id, 100));
                    if (Ui.IconButton(new Rect(488f, y + 84f, 242f, 34f), UiIcon.Gold, "Withdraw 100", withdrawHint.Length > 0 ? withdrawHint : "Take 100 denars out of the workshop.", withdrawHint.Length == 0))
                        Ui.CommandFeedback(C.WithdrawWorkshop(workshop.Id, 100));
                    if (Ui.IconButton(new Rect(742f, y + 84f, 350f, 34f), UiIcon.Trade, "Sell", sellHint.Length > 0 ? sellHint : "Sell for 750 denars, plus whatever capital is left.", sellHint.Length == 0))
                        Ui.CommandFeedback(C.SellWorkshop(workshop.Id));
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The contracts tab has three lists, Active, Local offers and History, and one card per
        /// contract with its reward, time, destination, progress and the action that fits its
        /// status.
        /// </summary>
        internal void DrawEconomyContracts(Rect r)
        {
            // Active contracts sort by deadline, soonest first.
            var active = C.State.Contracts.Where(contract => contract.Status == ContractStatus.Active).OrderBy(contract => contract.DeadlineMinute).ToList();
            var local = C.CurrentContractOffers().ToList();
            // Contracts that ran out or were dropped, kept so it's clear what became of an offer.
            var history = C.State.Contracts
                .Where(contract => contract.WasAccepted && contract.Status != ContractStatus.Active && contract.Status != ContractStatus.Offered)
                .OrderByDescending(contract => contract.DeadlineMinute).Take(30).ToList();
            // Switching lists also scrolls back to the top.
            if (Ui.TabButton(new Rect(r.x, r.y, 220f, 36f), UiIcon.Flag, "Active · " + active.Count, "Your accepted contracts.", true, _contractView == 0)) { Ui._contractView = 0; Ui._contractScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 234f, r.y, 220f, 36f), UiIcon.Town, "Local · " + local.Count, "Work on offer here.", true, _contractView == 1)) { Ui._contractView = 1; Ui._contractScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 468f, r.y, 180f, 36f), UiIcon.Chronicle, "History", "Recent contracts: done, failed and dropped.", true, _contractView == 2)) { Ui._contractView = 2; Ui._contractScroll = Vector2.zero; }
            // Any view other than 0 or 1 shows the history.
            var rows = _contractView == 0 ? active : _contractView == 1 ? local : history;
            const float Row = 120f;
            Rect view = new Rect(r.x, r.y + 50f, r.width, r.height - 50f);
            float width = r.width - 24f;
            // Cards are 120 apart; 110 of that is the card and the rest the gap.
            Ui._contractScroll = GUI.BeginScrollView(view, Ui._contractScroll, new Rect(0f, 0f, width, Math.Max(view.height, rows.Count * Row)));
            if (rows.Count == 0) EconomyEmpty(width, _contractView == 1 ? UiIcon.Den : UiIcon.Chronicle, _contractView == 0 ? "No active contracts" : _contractView == 1 ? "No local contracts" : "No completed contracts yet");
            for (int i = 0; i < rows.Count; ++i)
            {
                ContractState contract = rows[i]; float y = i * Row;
                Ui.Surface(new Rect(0f, y, width, 110f));
                bool cargo = Campaign.IsCargoContract(contract);
                TradeGoodDef good = TradeGoods.All.FirstOrDefault(item => item.Id == contract.GoodId);
                // The quest's title line: the kind of work, how much, and of what.
                string task = cargo
                    ? (contract.Kind == ContractKind.SettlementSupply ? "Local · " : "") + contract.Quantity + " " + (good != null ? good.Name : "goods") + " → " + (C.State.Settlements.Get(contract.TargetSettlementId)?.Name ?? "destination")
                    : "Bounty · " + (C.State.Parties.Get(contract.TargetPartyId)?.Name ?? "Bandit party");
                Ui.Icon(new Rect(14f, y + 13f, 30f, 30f), cargo ? EconomyGoodIcon(contract.GoodId) : UiIcon.Kingdom, Ui.Brass, contract.Description);
                GUI.Label(new Rect(58f, y + 10f, 722f, 28f), new GUIContent(CampaignUi.Trim(task, 66), contract.Description), _heading);
                // Map focus goes to the destination for cargo. For a bounty it goes to the issuing
                // settlement once progress is above zero, and to the target party before that.
                string focusId = cargo ? contract.TargetSettlementId : contract.Progress > 0 ? contract.IssuerSettlementId : contract.TargetPartyId;
                // Opens the map centred on the target.
                if (Ui.IconButton(new Rect(798f, y + 9f, 36f, 34f), UiIcon.Center, "", "Show it on the map. Moving targets show where they were last seen.", Ui.CanFocusEconomyTarget(focusId)))
                    Ui.FocusEconomyTarget(focusId);
                string issuer = C.State.Settlements.Get(contract.IssuerSettlementId)?.Name ?? "Unknown settlement";
                NotableState who = C.State.Notables.FirstOrDefault(x => x.Id == contract.IssuerNotableId);
                string effect = who == null ? "" : "\n" + who.Name + ": +5 trust on completion; -2 if abandoned or expired.";
                // A supply run to another settlement also names the trust gained with that
                // settlement's notable, when one exists.
                if (who != null && contract.Kind == ContractKind.SettlementSupply && contract.TargetSettlementId != contract.IssuerSettlementId)
                {
                    NotableState buyer = C.SettlementNotable(contract.TargetSettlementId);
                    if (buyer != null) effect += "\n" + buyer.Name + ": +5 trust for receiving these supplies.";
                }
                Ui.IconValue(new Rect(16f, y + 50f, 252f, 27f), UiIcon.Gold, contract.Reward.ToString("N0"), "Paid when you finish. Given out in " + issuer + "." + effect);
                // Time left never drops below zero. 48 hours or more shows rounded-up days, so 50
                // hours reads "3d"; less shows rounded-up hours, so 47.2 reads "48h". Finished
                // contracts show their status instead.
                double hoursLeft = Math.Max(0.0, (contract.DeadlineMinute - C.State.Clock.Minute) / 60.0);
                string time = contract.Status == ContractStatus.Active || contract.Status == ContractStatus.Offered
                    ? (hoursLeft >= 48.0 ? Math.Ceiling(hoursLeft / 24.0) + "d" : Math.Ceiling(hoursLeft) + "h")
                    : contract.Status.ToString();
                Ui.IconValue(new Rect(278f, y + 50f, 216f, 27f), UiIcon.Clock, time,
                    (contract.Status == ContractStatus.Offered ? "Offer expires: " : "Deadline: ") + EconomyDate(contract.DeadlineMinute)
                        + (contract.Status == ContractStatus.Offered ? "\nYou get seven days from accepting." : ""));
                string where = cargo ? C.State.Settlements.Get(contract.TargetSettlementId)?.Name ?? "Destination" : issuer;
                Ui.IconValue(new Rect(502f, y + 50f, 334f, 27f), UiIcon.Town, where,
                    cargo ? "Bring the goods here before the deadline." : "Beat the named party, then claim the bounty here.");
                if (contract.Status == ContractStatus.Active)
                {
                    // Active cargo shows carried over needed; an active bounty shows whether the
                    // target is beaten yet.
                    Ui.IconValue(new Rect(58f, y + 82f, 730f, 22f), cargo ? UiIcon.Quartermaster : contract.Progress > 0 ? UiIcon.Gold : UiIcon.Kingdom,
                        cargo ? C.CargoCount(C.State.PlayerParty, contract.GoodId) + " / " + contract.Quantity : contract.Progress > 0 ? "Return for reward" : "Target undefeated",
                        cargo ? "Carried / needed. Bring it all to the destination." : contract.Description, contract.Progress > 0 ? Ui.Brass : Ui.Muted);
                }
                else
                {
                    Ui.IconValue(new Rect(58f, y + 82f, 730f, 22f), UiIcon.Town, issuer, contract.Description, Ui.Muted);
                }
                if (contract.Status == ContractStatus.Offered)
                {
                    string accept = C.ContractAcceptReason(contract.Id);
                    if (Ui.IconButton(new Rect(870f, y + 34f, 222f, 42f), UiIcon.Check, "Accept", accept.Length > 0 ? accept : contract.Description, accept.Length == 0))
                    {
                        // Accepting switches to the Active list at the top, where the new contract
                        // appears.
                        Ui.CommandFeedback(C.AcceptContract(contract.Id));
                        Ui._contractView = 0; Ui._contractScroll = Vector2.zero;
                    }
                }
                else if (contract.Status == ContractStatus.Active)
                {
                    string complete = C.ContractCompleteReason(contract.Id);
                    string abandon = C.ContractAbandonReason(contract.Id);
                    if (Ui.IconButton(new Rect(852f, y + 34f, 182f, 42f), cargo ? UiIcon.Handout : UiIcon.Reward, cargo ? "Deliver" : "Claim", complete.Length > 0 ? complete : "Hand it in and get paid.", complete.Length == 0))
                        Ui.CommandFeedback(C.CompleteContract(contract.Id));
                    string quitHint = "Close without a reward." + (who == null ? "" : " Dropping it costs 2 trust; no penalty if it falls through on its own.");
                    if (Ui.IconButton(new Rect(1048f, y + 34f, 44f, 42f), UiIcon.Close, "", abandon.Length > 0 ? abandon : quitHint, abandon.Length == 0))
                        Ui.CommandFeedback(C.AbandonContract(contract.Id));
                }
                else
                {
                    // Finished contracts get a status icon in place of buttons, brass for
                    // completed and muted otherwise.
                    Ui.Icon(new Rect(980f, y + 40f, 32f, 32f), contract.Status == ContractStatus.Completed ? UiIcon.Reward : UiIcon.Chronicle, contract.Status == ContractStatus.Completed ? Ui.Brass : Ui.Muted, contract.Status.ToString());
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The ledger tab lists the player clan's entries, newest first, one 54-pixel row each.
        /// </summary>
        internal void DrawEconomyLedger(Rect r)
        {
            // Reversing before Take keeps the last 60 entries in the ledger's order, shown latest
            // first.
            var rows = C.State.Ledger.Where(entry => entry.ClanId == C.State.PlayerClanId).Reverse().Take(60).ToList();
            float width = r.width - 24f;
            Ui._ledgerScroll = GUI.BeginScrollView(r, Ui._ledgerScroll, new Rect(0f, 0f, width, Math.Max(r.height, rows.Count * 54f)));
            if (rows.Count == 0) EconomyEmpty(width, UiIcon.Gold, "No transactions yet");
            for (int i = 0; i < rows.Count; ++i)
            {
                LedgerEntry entry = rows[i]; float y = i * 54f;
                Ui.Surface(new Rect(0f, y, width, 48f));
                Ui.IconValue(new Rect(12f, y + 11f, 174f, 26f), UiIcon.Clock, EconomyDate(entry.Minute), "When it happened");
                GUI.Label(new Rect(204f, y + 12f, 226f, 25f), EconomyAccountName(entry.Account), _label);
                GUI.Label(new Rect(446f, y + 12f, 438f, 25f), new GUIContent(CampaignUi.Trim(entry.Reason, 52), entry.Reason), _small);
                Ui.IconValue(new Rect(width - 184f, y + 11f, 168f, 26f), UiIcon.Gold, EconomySigned(entry.Amount), entry.Reason, entry.Amount < 0 ? Ui.Muted : Ui.Brass);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Minutes count from the start of day 1, with 1440 to a day. Minute 2000 reads "D2 ·
        /// 09:20".
        /// </summary>
        internal static string EconomyDate(long minute) { return string.Format("D{0} · {1:00}:{2:00}", minute / 1440L + 1L, minute % 1440L / 60L, minute % 60L); }
        /// <summary>
        /// Positive values get a plus sign and negative ones keep their own minus; zero has no
        /// sign. For example 1500 reads "+1,500" in a culture that groups with commas.
        /// </summary>
        internal static string EconomySigned(long value) { return (value > 0 ? "+" : "") + value.ToString("N0"); }
        /// <summary>
        /// Puts a space before each capital letter after the first, so an account member named
        /// AbcDef would read "Abc Def".
        /// </summary>
        internal static string EconomyAccountName(LedgerAccount account) { return string.Concat(account.ToString().Select((letter, index) => index > 0 && char.IsUpper(letter) ? " " + letter : letter.ToString())); }
        /// <summary>
        /// Centres an icon and a heading at fixed heights near the top of a scroll view's content.
        /// </summary>
        internal void EconomyEmpty(float width, UiIcon icon, string text) { Ui.Icon(new Rect(width / 2f - 28f, 110f, 56f, 56f), icon, Ui.Muted); GUI.Label(new Rect(width / 2f - 240f, 192f, 480f, 36f), text, _heading); }

    }
}
