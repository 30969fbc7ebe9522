/*
 * Draws the realm diplomacy grid and the kingdom-founding form with Unity immediate-mode GUI. It
 * routes the player's war, peace, secession and founding choices through a confirmation step
 * before any campaign command runs. DiplomacyPanel keeps no state of its own: it reads the host
 * CampaignUi's fields through forwarding properties and writes every change straight back to the
 * host. A button calls BeginRealmAction, which records the target, faction, ruler and cost. While
 * that action is set, DrawRealmDiplomacy shows DrawRealmActionConfirmation instead of the grid.
 * The confirmation re-checks the reason and, for peace, the live quote before it runs the command.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using static UnityEngine.GUI;

namespace TabsBannerlord.Plugin;

internal sealed class DiplomacyPanel
{
    /// <summary>
    /// The host that owns every piece of view state used below. The properties that follow only
    /// read its current values, so any assignment has to go through Ui.
    /// </summary>
    private readonly CampaignUi Ui;
    internal DiplomacyPanel(CampaignUi host) => Ui = host;
    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    private string _callAlly => Ui._callAlly;
    private string _peaceTarget => Ui._peaceTarget;
    private string _realmActionFaction => Ui._realmActionFaction;
    private string _realmActionRuler => Ui._realmActionRuler;
    private string _realmActionTarget => Ui._realmActionTarget;
    private string _realmKingdomName => Ui._realmKingdomName;
    private GUIStyle _field => Ui._field;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _muted => Ui._muted;
    private long _realmActionCost => Ui._realmActionCost;
    private bool _realmFoundingOpen => Ui._realmFoundingOpen;
    private bool _realmLeaveConfirmation => Ui._realmLeaveConfirmation;
    private CampaignUi.RealmAction _realmAction => Ui._realmAction;

    /// <summary>
    /// Clears the pending action, the peace and call-to-war targets, the founding form and its
    /// name, and the diplomacy scroll position, so the diplomacy view reopens on the plain kingdom
    /// grid.
    /// </summary>
    internal void ResetRealmDiplomacyView() { ClearRealmAction(); Ui._peaceTarget = Ui._callAlly = Ui._callEnemy = ""; Ui._realmFoundingOpen = false; Ui._realmKingdomName = ""; Ui._realmDiplomacyScroll = Vector2.zero; }
    /// <summary>
    /// Switching tabs also drops the army review, the leave confirmation and the council view, so
    /// no dialog from the previous tab is still open on the new one.
    /// </summary>
    internal void SelectRealmTab(int tab) { Ui._realmTab = tab; Ui._kingdomArmyReview = null; Ui._realmLeaveConfirmation = false; ResetRealmDiplomacyView(); Ui.ResetCouncilView(); }
    internal void ClearRealmAction() { Ui._realmAction = CampaignUi.RealmAction.None; Ui._realmActionTarget = Ui._realmActionFaction = Ui._realmActionRuler = ""; Ui._realmActionCost = 0; }
    /// <summary>
    /// Closes only the topmost open layer on each call, in this order, and returns true; it returns
    /// false when nothing was open. For example, with the founding form open and a Found action
    /// pending, a first call clears the action and returns to the form, and a second call closes
    /// the form.
    /// </summary>
    internal bool DismissRealmConfirmation()
    {
        if (Ui.DismissKingdomArmyConfirmation()) return true;
        if (Ui.DismissCouncilConfirmation()) return true;
        if (_realmAction != CampaignUi.RealmAction.None) { ClearRealmAction(); return true; }
        // The peace and call-to-war targets are cleared together, along with the call's chosen
        // enemy.
        if (_peaceTarget.Length > 0 || _callAlly.Length > 0) { Ui._peaceTarget = Ui._callAlly = Ui._callEnemy = ""; return true; }
        if (_realmFoundingOpen) { Ui._realmFoundingOpen = false; return true; }
        if (_realmLeaveConfirmation) { Ui._realmLeaveConfirmation = false; return true; }
        return false;
    }

    /// <summary>
    /// Records the action before anything is paid so the confirmation screen can compare it later.
    /// A null target becomes "". Found records a cost of 1000, Peace records the current quote
    /// total, and War and Secede record 0.
    /// </summary>
    internal void BeginRealmAction(CampaignUi.RealmAction action, string target)
    {
        Ui._realmAction = action; Ui._realmActionTarget = target ?? "";
        // The faction is captured here so the confirmation can refuse if the player's allegiance
        // changes before confirming.
        Ui._realmActionFaction = C.State.FactionOf(C.State.PlayerClan);
        // The receiving ruler's id is kept so that a change of ruler before a peace payment can be
        // detected.
        Ui._realmActionRuler = C.ServiceRuler(target)?.Id ?? "";
        Ui._realmActionCost = action switch { CampaignUi.RealmAction.Found => 1000, CampaignUi.RealmAction.Peace => C.QuoteKingdomPeace(target).Total, _ => 0 };
    }

    /// <summary>
    /// Renders the founding form. The figures shown here are literals; the 1000 matches the cost
    /// BeginRealmAction records for Found.
    /// </summary>
    internal void DrawRealmFounding(Rect r)
    {
        Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), UiIcon.Crown, Ui.Brass);
        Label(new Rect(r.x + 46f, r.y, r.width - 58f, 30f), "Found a kingdom", _heading);
        Label(new Rect(r.x + 4f, r.y + 44f, 180f, 24f), "Kingdom name", _muted);
        // Gives the name text field a control name so GUI focus can find it.
        SetNextControlName("RealmKingdomName");
        // Input is capped at 40 characters, and a null name is shown as empty.
        Ui._realmKingdomName = TextField(new Rect(r.x + 4f, r.y + 76f, 548f, 42f), _realmKingdomName ?? "", 40, _field);
        Ui.IconValue(new Rect(r.x + 592f, r.y + 79f, 232f, 30f), UiIcon.Gold, 1000.ToString("N0"), "Founding cost, paid once from your treasury.");
        Ui.IconValue(new Rect(r.x + 856f, r.y + 79f, 256f, 30f), UiIcon.Leadership, 200.ToString(), "Renown needed. It isn't spent.");
        var holdings = C.ServiceHoldings().ToList();
        // The tooltip lists the name of every holding that is kept, one per line, beneath the
        // summary sentence.
        Ui.IconValue(new Rect(r.x + 4f, r.y + 140f, 548f, 28f), UiIcon.Castle, holdings.Count + " holdings retained", "You keep your holdings, garrisons, dungeons, governors and projects.\n" + string.Join("\n", holdings.Select(s => s.Name)));
        Ui.IconValue(new Rect(r.x + 592f, r.y + 140f, 520f, 28f), UiIcon.Crown, "Your clan rules", "You become the ruling clan. A ruler can't leave their kingdom or serve another.");
        Ui.IconValue(new Rect(r.x + 4f, r.y + 183f, r.width - 8f, 28f), UiIcon.Sword, "Wars & truces carry over", "Your wars and truces come with you. Founding won't end a war or get you out of a truce.", Ui.Muted);
        // An empty reason means founding is allowed. Any other text disables the review button and
        // is shown trimmed to 99 characters, with the full text as tooltip.
        var founding = C.FoundKingdomReason(_realmKingdomName);
        if (founding.Length > 0)
            Ui.IconValue(new Rect(r.x + 4f, r.y + 228f, r.width - 8f, 28f), UiIcon.Info, CampaignUi.Trim(founding, 99), founding, Ui.Muted);
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back, "Kingdoms", "Return to the kingdom list."))
            Ui._realmFoundingOpen = false;
        // The name is trimmed before it is stored, so the confirmation checks the same string that
        // FoundKingdom later receives.
        if (Ui.IconButton(new Rect(r.xMax - 324f, r.yMax - 42f, 324f, 42f), UiIcon.Crown, "Review founding", founding.Length > 0 ? founding : "Check the name, cost and charter before founding.", founding.Length == 0))
            BeginRealmAction(CampaignUi.RealmAction.Found, _realmKingdomName.Trim()); // name then shown for confirmation
    }

    /// <summary>
    /// Open dialogs take precedence over the grid: first the pending action confirmation, then
    /// peace negotiation, then call to war. The grid is drawn only when none of them is open.
    /// </summary>
    internal void DrawRealmDiplomacy(Rect r)
    {
        if (_realmAction != CampaignUi.RealmAction.None) { DrawRealmActionConfirmation(r); return; }
        if (_peaceTarget.Length > 0) { Ui.DrawPeaceNegotiation(r); return; }
        if (_callAlly.Length > 0) { Ui.DrawCallToWar(r); return; }
        var faction = C.State.FactionOf(C.State.PlayerClan);
        var realm = C.State.Kingdoms.Get(faction);
        // Without a kingdom record, the player speaks for themselves only when their faction is
        // their own clan id. With a record, they speak only if their clan is the ruling clan.
        bool ruler = realm == null ? faction == C.State.PlayerClanId : realm.RulerClanId == C.State.PlayerClanId;
        // A council member who is not the ruler gets a council button, so the header narrows by
        // 260 to make room.
        bool member = !ruler && realm != null && C.CouncilMembers(realm.Id).Any(clan => clan.Id == C.State.PlayerClanId);
        Ui.IconValue(new Rect(r.x, r.y, r.width - (member ? 260 : 0), 28f), ruler ? UiIcon.Crown : UiIcon.Underline, ruler ? "Speaking for " + CampaignUi.Trim(realm?.Name ?? C.State.PlayerClan.Name, 65) : "Your ruler directs diplomacy", ruler ? "War and peace apply to every clan in your faction. Independent clans speak for themselves." : "Your ruler does the talking. Full council members can propose war or peace and vote; mercenaries just follow their kingdom.", Ui.Muted);
        if (member && Ui.IconButton(new Rect(r.xMax - 248f, r.y - 2f, 248f, 32f), UiIcon.Chronicle, "Council proposals", "Propose and vote on your kingdom's war and peace agreements."))
        {
            // The council tab is assigned after SelectRealmTab has run its council-view reset. The
            // return skips the rest of this frame's drawing.
            SelectRealmTab(4);
            Ui._councilTab = 4;
            return;
        }
        float top = 42f;
        var pending = C.PendingCallsTo(faction);
        // Only the first pending call is shown, and it pushes the grid down by 62.
        if (pending.Count > 0) { Ui.DrawPendingCall(new Rect(r.x, r.y + top, r.width - 24f, 52f), pending[0]); top += 62f; }
        var viewport = new Rect(r.x, r.y + top, r.width, r.height - top);
        // Non-eliminated kingdoms, including the player's own, are sorted by name and then id, so
        // the order stays stable when names repeat.
        var rulers = C.State.Kingdoms.Where(k => !k.IsEliminated).OrderBy(k => k.Name).ThenBy(k => k.Id).ToList();
        // Two columns with a 14 px gap; 24 px of width is left for the scrollbar.
        float inner = r.width - 24f, column = (inner - 14f) / 2f;
        // The content height is the number of rows times 208, with rows = (count + 1) / 2. For
        // example, 5 kingdoms make 3 rows, so 624 px, unless the viewport is taller.
        Ui._realmDiplomacyScroll = BeginScrollView(viewport, Ui._realmDiplomacyScroll, new Rect(0f, 0f, inner, Math.Max(viewport.height, ((rulers.Count + 1) / 2) * 208f)));
        if (rulers.Count == 0) Ui.EconomyEmpty(inner, UiIcon.Diplomacy, "No active kingdoms");
        for (int index = 0; index < rulers.Count; index++)
        {
            var other = rulers[index];
            var clan = C.ServiceRuler(other.Id);
            var hero = C.State.Heroes.Get(clan?.LeaderHeroId ?? "");
            bool own = other.Id == faction, war = C.State.AtWar(faction, other.Id), ally = C.Allied(faction, other.Id);
            long remaining = C.TruceDaysRemaining(faction, other.Id);
            // Positions are relative to the scroll content. For example, index 3 lands in column 1
            // of row 1, at x = column + 14 and y = 208.
            float x = (index % 2) * (column + 14f), y = (index / 2) * 208f;
            Ui.Surface(new Rect(x, y, column, 196f), false);
            if (own || ally) Ui.Outline(new Rect(x, y, column, 196f), Ui.Brass);
            // The icon follows a priority: own kingdom, then war, then ally, then the plain
            // diplomacy icon. Only the tooltip tells a truce apart from peace.
            Ui.Icon(new Rect(x + 14f, y + 14f, 30f, 30f), own ? UiIcon.Crown : war ? UiIcon.Sword : ally ? UiIcon.Flag : UiIcon.Diplomacy, CampaignUi.Hex(other.Color), own ? "Your kingdom" : war ? "At war" : ally ? "Your ally" : remaining > 0 ? "Protected by a truce" : "At peace");
            Ui.LabelLink(new Rect(x + 56f, y + 10f, column - 72f, 30f), new GUIContent(CampaignUi.Trim(other.Name, 34), other.Name), _heading, other.Name, NameLinksPanel.KingdomLink(other.Id));
            // Shows the ruler hero, falls back to the ruling clan, and finally to "No ruler". The
            // link goes to the hero when one exists, otherwise to the clan.
            Ui.IconValueLink(new Rect(x + 16f, y + 49f, column - 32f, 25f), UiIcon.Warlord, CampaignUi.Trim(hero?.Name ?? clan?.Name ?? "No ruler", 42), "Ruler: " + (hero?.Name ?? "Unavailable") + "\nRuling clan: " + (clan?.Name ?? "Unavailable"), Ui.Muted, hero?.Name ?? clan?.Name ?? "", hero != null ? NameLinksPanel.HeroLink(hero.Id) : NameLinksPanel.ClanLink(clan?.Id));
            var stance = C.State.FindStance(faction, other.Id);
            // Elapsed minutes since the stance began, divided by 1440 and rounded down, never
            // below 0; with no stance the result is 0. For example, 4000 minutes gives 2 days.
            long heldDays = Math.Max(0L, (C.State.Clock.Minute - (stance?.SinceMinute ?? C.State.Clock.Minute)) / 1440L);
            string stateText = own ? "Your kingdom" : war ? "War · " + heldDays + " days · " + CampaignUi.WarBalanceLabel(C.WarAdvantage(faction, other.Id)) : remaining > 0 ? "Truce · " + remaining + " days" : "At peace";
            string stateTooltip = own ? "Your clan shares this kingdom's diplomacy." : war ? $"War has lasted {heldDays} full days. The balance weighs strength in the field and in forts, and the forts each side has taken in this war. It decides what peace they'll accept." : remaining > 0 ? $"Neither side can declare war until the truce runs out. {remaining} campaign days remain." : "No war, no truce.";
            Ui.IconValue(new Rect(x + 16f, y + 81f, column - 32f, 25f), remaining > 0 ? UiIcon.Clock : war ? UiIcon.Sword : UiIcon.Diplomacy, CampaignUi.Trim(stateText, 52), stateTooltip, Ui.Muted);
            // The player's own card passes an empty id as the other party.
            string pacts = own ? Ui.PactSummary(faction, "") : Ui.PactSummary(faction, other.Id);
            Ui.IconValue(new Rect(x + 16f, y + 112f, column - 32f, 25f), UiIcon.Shield, CampaignUi.Trim(pacts.Length > 0 ? pacts : "No agreements", 56), pacts.Length > 0 ? pacts : "No alliance, trade agreement or tribute.", pacts.Length > 0 ? null : Ui.Muted);
            // The own card has no buttons. The three buttons share column - 28 with two 8 px gaps,
            // so each is (column - 44) / 3 wide.
            if (!own)
            {
                float buttonY = y + 148f, width = (column - 28f - 16f) / 3f;
                if (war)
                {
                    // At war, a single full-width button is shown. It is disabled whenever the
                    // first peace offer carries a reason.
                    var offers = C.PeaceOffers(other.Id);
                    string reason = offers.Count > 0 ? offers[0].Reason : "";
                    if (Ui.IconButton(new Rect(x + 14f, buttonY, column - 28f, 34f), UiIcon.Diplomacy, "Negotiate peace", reason.Length > 0 ? reason : "See the terms they would accept: white peace, paying or demanding tribute, or a payment now.", reason.Length == 0)) Ui._peaceTarget = other.Id;
                }
                else
                {
                    // Not at war, the card shows War, then either Call to war or Alliance, then
                    // Trade. War goes through the confirmation step; the other two do not.
                    string reason = C.DeclareKingdomWarReason(other.Id);
                    if (Ui.IconButton(new Rect(x + 14f, buttonY, width, 34f), UiIcon.Sword, "War", reason.Length > 0 ? reason : "Review a declaration against every clan in " + other.Name + ".", reason.Length == 0)) BeginRealmAction(CampaignUi.RealmAction.War, other.Id);
                    if (ally)
                    {
                        // True when the player's faction is at war with anyone. Opening a call
                        // clears the chosen enemy and starts the payment at 500.
                        bool fighting = C.State.Stances.Any(st => st.Stance == Core.State.Stance.War && (st.A == faction || st.B == faction));
                        if (Ui.IconButton(new Rect(x + 22f + width, buttonY, width, 34f), UiIcon.Flag, "Call to war", fighting ? $"Ask {other.Name} to join one of your wars, for a payment you choose." : "You have no war to call them into.", fighting)) { Ui._callAlly = other.Id; Ui._callEnemy = ""; Ui._callPayment = 500; }
                    }
                    else
                    {
                        var alliance = C.QuoteAlliance(other.Id);
                        // Ok enables the button and Accepted picks the wording. A click sends the
                        // proposal immediately and reports the result, with no confirmation
                        // screen.
                        if (Ui.IconButton(new Rect(x + 22f + width, buttonY, width, 34f), UiIcon.Flag, "Alliance", alliance.Ok ? (alliance.Accepted ? "They would accept: " : "They would refuse: ") + alliance.Why + $"\nAn alliance lasts {84} days: your warbands fight side by side, neither may make war on the other and each may call the other into its wars." : alliance.Reason, alliance.Ok)) Ui.CommandFeedback(C.ProposeAlliance(other.Id));
                    }
                    var trade = C.QuoteTradeAgreement(other.Id);
                    if (Ui.IconButton(new Rect(x + 30f + 2f * width, buttonY, width, 34f), UiIcon.Gold, "Trade", trade.Ok ? (trade.Accepted ? "They would accept: " : "They would refuse: ") + trade.Why + $"\nA trade agreement lasts {84} days: every town of both realms gains {0.2:0.0} prosperity a day." : trade.Reason, trade.Ok)) Ui.CommandFeedback(C.ProposeTradeAgreement(other.Id));
                }
            }
        }
        // Matches BeginScrollView. Every early return in this method happens before the scroll
        // view begins, so the pair stays balanced.
        EndScrollView();
    }

    /// <summary>
    /// Rebuilt every frame from the recorded action, so the reason and the peace terms are always
    /// checked against the current campaign state.
    /// </summary>
    internal void DrawRealmActionConfirmation(Rect r)
    {
        var action = _realmAction;
        // For Found the target is the new kingdom's name; for every other action it is a kingdom
        // id.
        var realmName = action == CampaignUi.RealmAction.Found ? _realmActionTarget : C.State.Kingdoms.Get(_realmActionTarget)?.Name ?? "Unavailable kingdom";
        var ruler = C.ServiceRuler(_realmActionTarget);
        var title = action switch { CampaignUi.RealmAction.Found => "Found " + realmName, CampaignUi.RealmAction.Secede => "Secede from " + realmName, CampaignUi.RealmAction.Peace => "Peace with " + realmName, _ => "War with " + realmName };
        var icon = action == CampaignUi.RealmAction.Found ? UiIcon.Crown : action == CampaignUi.RealmAction.Peace ? UiIcon.Shield : UiIcon.Sword;
        Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), icon, Ui.Brass);
        Label(new Rect(r.x + 46f, r.y, r.width - 58f, 34f), new GUIContent(CampaignUi.Trim(title, 83), title), _heading);
        string reason = action == CampaignUi.RealmAction.Found ? C.FoundKingdomReason(_realmActionTarget) : action == CampaignUi.RealmAction.Secede ? C.SecedeKingdomReason() : action == CampaignUi.RealmAction.War ? C.DeclareKingdomWarReason(_realmActionTarget) : C.QuoteKingdomPeace(_realmActionTarget).Reason;
        // Only Peace re-quotes the cost; the other actions show the recorded value.
        var currentCost = action == CampaignUi.RealmAction.Found || action == CampaignUi.RealmAction.Secede || action == CampaignUi.RealmAction.War ? _realmActionCost : C.QuoteKingdomPeace(_realmActionTarget).Total;
        // These checks override any other reason and block confirmation once the faction, or for
        // secession the served kingdom, no longer matches what was recorded.
        if (_realmActionFaction != C.State.FactionOf(C.State.PlayerClan)) reason = "Your allegiance changed. Go back and check again.";
        if (action == CampaignUi.RealmAction.Secede && C.State.ClanService.KingdomId != _realmActionTarget) reason = "Your kingdom changed. Go back and check again.";
        // Only peace can change terms: the live cost or the receiving ruler differs from the
        // record. For example, recorded 1200 and live 1500 makes this true, and the button reads
        // "Review new terms".
        bool changed = action == CampaignUi.RealmAction.Peace && (currentCost != _realmActionCost || (ruler?.Id ?? "") != _realmActionRuler);
        if (action == CampaignUi.RealmAction.Found)
        {
            RealmConfirmationFact(r, 58f, UiIcon.Gold, 1000.ToString("N0") + " founding cost", "Paid from your treasury. You keep your renown.");
            RealmConfirmationFact(r, 102f, UiIcon.Crown, C.State.PlayerClan.Name + " becomes the ruling clan", "Your clan rules " + realmName + ". A ruler can't leave their kingdom or serve another.");
            RealmConfirmationFact(r, 146f, UiIcon.Castle, "Holdings, wars & truces retained", "Nothing is added or taken away. Your wars and truces become the new kingdom's.");
        }
        else if (action == CampaignUi.RealmAction.Secede)
        {
            RealmConfirmationFact(r, 58f, UiIcon.Castle, C.ServiceHoldings().Count() + " holdings retained", "Your fiefs, garrisons, dungeons, governors and projects stay yours.");
            RealmConfirmationFact(r, 102f, UiIcon.Sword, "War with every clan in " + realmName, "You go independent, and to war with your old kingdom. Its parties and settlements turn hostile.");
            RealmConfirmationFact(r, 146f, UiIcon.Diplomacy, "All kingdom influence forfeited", "You lose your influence. Breaking away doesn't make you a kingdom; founding one is separate.");
        }
        else if (action == CampaignUi.RealmAction.War)
        {
            RealmConfirmationFact(r, 58f, UiIcon.Sword, "Every clan in " + realmName + " becomes hostile", "Against every clan, party and settlement of that kingdom.");
            RealmConfirmationFact(r, 102f, UiIcon.Flag, "Your whole faction goes to war", "Your own parties go too. If you rule a kingdom, every clan in it does.");
            RealmConfirmationFact(r, 146f, UiIcon.Gold, "No declaration fee", "War is free. Peace has to be paid for.");
        }
        else
        {
            RealmConfirmationFact(r, 58f, UiIcon.Coin, currentCost.ToString("N0") + " to " + (ruler?.Name ?? "the ruling clan"), "Paid at once from your treasury to their ruler's.");
            RealmConfirmationFact(r, 102f, UiIcon.Clock, 7 + "-day truce", "Peace for every clan. Neither side can declare war during the truce.");
            RealmConfirmationFact(r, 146f, UiIcon.Shield, "End war for every clan on both sides", "No more fighting or raids between them. Everyone keeps their land, prisoners and troops; ransoms are a separate deal.");
        }
        // A blocking reason takes the warning row ahead of the changed-terms notice.
        if (reason.Length > 0) RealmConfirmationFact(r, 202f, UiIcon.Warning, reason, reason);
        else if (changed) RealmConfirmationFact(r, 202f, UiIcon.Warning, "Terms changed · review the current payment", "The price or the clan receiving it changed. Check again before you confirm.");
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back, "Go back", "Change nothing. [Escape]")) ClearRealmAction();
        string actionLabel = changed ? "Review new terms" : action == CampaignUi.RealmAction.Peace ? "Pay & make peace" : action == CampaignUi.RealmAction.Secede ? "Keep fiefs & secede" : action == CampaignUi.RealmAction.Found ? "Found kingdom" : "Declare war";
        if (Ui.IconButton(new Rect(r.xMax - 404f, r.yMax - 42f, 404f, 42f), icon, actionLabel, reason.Length > 0 ? reason : changed ? "Take these terms to the next step. Nothing is paid yet." : "Confirm " + title + ".", reason.Length == 0))
        {
            // The first click on changed terms only adopts them as the new record, without paying;
            // a second click then runs the command.
            if (changed) { Ui._realmActionCost = currentCost; Ui._realmActionRuler = ruler?.Id ?? ""; return; }
            var result = action == CampaignUi.RealmAction.War ? C.DeclareKingdomWar(_realmActionTarget) : action == CampaignUi.RealmAction.Secede ? C.SecedeKingdom() : action == CampaignUi.RealmAction.Found ? C.FoundKingdom(_realmActionTarget) : C.MakeKingdomPeace(_realmActionTarget);
            Ui.CommandFeedback(result);
            // Only on success is everything cleared and both scrolls reset. On failure the
            // confirmation stays open beside the feedback.
            if (result.Ok) { ClearRealmAction(); Ui._realmLeaveConfirmation = Ui._realmFoundingOpen = false; Ui._realmKingdomName = ""; Ui._realmScroll = Ui._realmDiplomacyScroll = Vector2.zero; }
        }
    }

    /// <summary>
    /// Draws one fact row at a fixed offset from the top, trimmed to 99 characters with the full
    /// text as tooltip.
    /// </summary>
    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon, string text, string tooltip) => Ui.IconValue(new Rect(r.x + 4f, r.y + y, r.width - 8f, 30f), icon, CampaignUi.Trim(text, 99), tooltip, Ui.Muted);
}
