/*
 * Draws the diplomacy screens (a pending call to war, peace terms, calling an ally to war) and the
 * realm-armies view with Unity's immediate-mode GUI, through a CampaignUi host. It keeps no state
 * of its own: the private properties only read host fields, and every choice is written back to
 * the host, for example Ui._callEnemy or Ui._peaceTarget. Each draw method lays out rectangles and
 * reads button clicks in the same call. It asks the Campaign C for a quote or a refusal reason
 * first and enables a button only when that check passes. On a click it runs the command and
 * passes the CommandResult to Ui.CommandFeedback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using Vec2 = TabsBannerlord.Core.Common.Vec2;

namespace TabsBannerlord.Plugin;

// The diplomacy and kingdom-armies views, drawn through a CampaignUi host.
internal sealed class PactsPanel
{
    /// <summary>
    /// The host that owns the styles, the selection fields and the drawing helpers; all reads and
    /// writes pass through it.
    /// </summary>
    private readonly CampaignUi Ui;
    internal PactsPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// These properties only read; they have no setters, so every assignment in this class writes
    /// the host field directly.
    /// </summary>
    private Campaign C => Ui.C;
    private string _callAlly => Ui._callAlly; private string _callEnemy => Ui._callEnemy; private long _callPayment => Ui._callPayment;
    private GUIStyle _centeredHeading => Ui._centeredHeading; private GUIStyle _centeredSmall => Ui._centeredSmall;
    private GUIStyle _heading => Ui._heading; private GUIStyle _muted => Ui._muted;
    private string _peaceTarget => Ui._peaceTarget; private bool _realmArmiesView => Ui._realmArmiesView; private GUIStyle _small => Ui._small;

    /// <summary>
    /// Builds a centred copy of the heading style the first time it is asked for and stores it on
    /// the host, so later calls reuse that copy.
    /// </summary>
    internal GUIStyle CenteredHeading => _centeredHeading ?? (Ui._centeredHeading = new GUIStyle(_heading) { alignment = TextAnchor.MiddleCenter });
    internal GUIStyle CenteredSmall => _centeredSmall ?? (Ui._centeredSmall = new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter });
    internal string ArmyMarkerDetail(Party p)
    {
        // When the player's party has merged into an army, the list starts from the army's head so
        // the marker shows the whole army. Any other party is used as given.
        Party head = C.State.PlayerParty == p && C.IsMergedIntoArmy(p) ? C.ArmyHead(p) : p;
        // The head comes first, then the parties merged into it; null entries are dropped.
        List<Party> all = new[] { head }.Concat(C.MergedMembers(head)).Where(x => x != null).ToList();
        // Each party is named by its leader hero, or by the party's own name if no hero is found,
        // followed by its combatant count, as in "Parties: A (40), B (25)".
        return "Parties: " + string.Join(", ", all.Select(x => (C.State.Heroes.Get(x.LeaderHeroId)?.Name ?? x.Name) + " (" + C.PartyCombatants(x) + ")"));
    }
    /// <summary>
    /// Returns a short label for the list and sets tip to a longer explanation.
    /// </summary>
    internal string ArmyDistanceLabel(Party party, out string tip)
    {
        var player = C.State.PlayerParty;
        tip = "";
        // If either party is missing, the label is a dash and tip stays empty.
        if (party == null || player == null) { return "—"; }
        if (C.IsMergedIntoArmy(party) && C.ArmyHead(party)?.Id == player.Id) { tip = "Merged into your army: it marches with you."; return "With you"; }
        // The speed floor of 0.1 keeps the division from being by zero; at that floor a 10 km gap
        // reads as 100 h.
        double d = Vec2.Distance(party.Position, player.Position), speed = Math.Max(0.1, C.ComputeSpeed(party).Speed);
        double hours = d / speed;
        // Example: 30 km at 4 km/h is 7.5 h, shown as "~8 h". 300 km at 2 km/h is 150 h, which is
        // 48 h or more, so it is shown as ceil(6.25) = "~7 days". Under one hour the label is "<1
        // h" with no tilde.
        string eta = hours < 1 ? "<1 h" : hours < 48 ? "~" + Math.Ceiling(hours) + " h" : "~" + Math.Ceiling(hours / 24) + " days";
        // TrimStart drops the tilde so the sentence reads "about 8 h".
        tip = d.ToString("0.0") + " km from your warband; at its " + speed.ToString("0.0") + " km/h about " + eta.TrimStart('~')
            + " to reach you (more if it must go round or stop on the way).";
        // A gap under 0.05 km reads "Here". Under 10 km one decimal is kept, as in "3.4 km · <1
        // h"; otherwise whole km are shown.
        return d < 0.05 ? "Here" : d.ToString(d < 10 ? "0.0" : "0") + " km · " + eta;
    }

    /// <summary>
    /// Bands: 0.35 and up is winning, 0.1 to 0.35 ahead, above −0.1 and below 0.1 even, above −0.35
    /// down to −0.1 behind, and anything lower losing.
    /// </summary>
    internal static string WarBalanceLabel(double advantage) => advantage >= 0.35 ? "winning"
        : advantage >= 0.1 ? "ahead" : advantage > -0.1 ? "even" : advantage > -0.35 ? "behind" : "losing";
    /// <summary>
    /// Looks the id up as a kingdom, then as a clan, and shows the raw id if neither is found.
    /// </summary>
    internal string FactionName(string id) => C.State.Kingdoms.Get(id)?.Name ?? C.State.Clans.Get(id)?.Name ?? id;
    /// <summary>
    /// An empty other lists every agreement of faction and names each partner. A given other keeps
    /// only agreements that involve it and leaves out the partner's name. Entries are joined with "
    /// · ".
    /// </summary>
    internal string PactSummary(string faction, string other) => string.Join("  ·  ", C.AgreementsOf(faction)
        .Where(x => other.Length == 0 || x.A == other || x.B == other).Select(x =>
        {
            string partner = x.A == faction ? x.B : x.A;
            // Days left never go below zero, so an expired agreement shows "0d".
            long until = Math.Max(0, x.EndsDay - C.State.Clock.Day);
            string with = other.Length == 0 ? " with " + FactionName(partner) : "";
            switch (x.Kind)
            {
                case AgreementKind.Alliance: return "Allies" + with + " · " + until + "d";
                case AgreementKind.TradeAgreement: return "Trade" + with + " · " + until + "d";
                // Any kind besides alliance and trade is shown as tribute; the payer id decides
                // the direction.
                default:
                    bool ourTribute = x.PayerFactionId == faction;
                    // Example with no other: "You pay 50/day to X · 12d". With other given, the
                    // "to X" part is dropped.
                    return (ourTribute ? "You pay " : "They pay ") + x.DailyAmount + "/day" + (other.Length == 0 ? (ourTribute ? " to " : " from ") + FactionName(partner) : "") + " · " + until + "d";
            }
        }));

    // One war you are called into, with buttons to join it or refuse.
    internal void DrawPendingCall(Rect r, CallToWarRequest call)
    {
        // Draws the card background with a one-pixel rubric outline.
        Ui.Surface(r, true); Ui.Outline(r, Ui.Rubric, 1);
        string text = FactionName(call.CallerFactionId) + " calls you to war against " + FactionName(call.EnemyFactionId)
            + (call.Payment > 0 ? " · offers " + call.Payment.ToString("N0") : "") + " · " + Math.Max(0, call.ExpiresDay - C.State.Clock.Day) + "d to answer";
        // The line shown is trimmed to 70 characters; the tooltip holds the full text and what
        // each answer does.
        Ui.IconValue(new Rect(r.x + 14, r.y + 12, r.width - 420, 28), UiIcon.Flag, CampaignUi.Trim(text, 70), text + "\n"
            + "Accepting declares war on them at once and takes the payment. Refusing (or letting it lapse) cools your ally's friendship.", null);
        // An empty reason means the answer is allowed. The same string is used as the tooltip and
        // as the enabled flag.
        string why = C.AnswerCallToWarReason(call.Id, true);
        if (Ui.IconButton(new Rect(r.xMax - 396, r.y + 8, 190, 36), UiIcon.Sword, "Join the war", why.Length > 0 ? why : "Declare war on " + FactionName(call.EnemyFactionId) + ".", why.Length == 0)) { Ui.CommandFeedback(C.AnswerCallToWar(call.Id, true)); }
        string no = C.AnswerCallToWarReason(call.Id, false);
        if (Ui.IconButton(new Rect(r.xMax - 198, r.y + 8, 184, 36), UiIcon.Close, "Refuse", no.Length > 0 ? no : "Stay out of it. " + FactionName(call.CallerFactionId) + " will think less of you.", no.Length == 0)) { Ui.CommandFeedback(C.AnswerCallToWar(call.Id, false)); }
    }

    /// <summary>
    /// Draws the offers for the faction in the host's _peaceTarget.
    /// </summary>
    internal void DrawPeaceNegotiation(Rect r)
    {
        string target = _peaceTarget;
        string faction = C.State.FactionOf(C.State.PlayerClan);
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Diplomacy, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), "Peace with " + FactionName(target), _heading);
        double advantage = C.WarAdvantage(faction, target);
        // The format shows a sign on non-zero values, as in "+0.25" or "-0.40", and a bare "0" at
        // zero.
        Ui.IconValue(new Rect(r.x + 4, r.y + 40, r.width - 8, 28), UiIcon.Sword, "The war stands " + WarBalanceLabel(advantage) + " for you (" + advantage.ToString("+0.00;-0.00;0") + ")",
            "From −1 (losing badly) to +1 (winning): the strength of each side's warbands and garrisons, and the forts each has taken from the other in this war. "
            + "The longer the war and the more fronts they fight on, the readier they are for peace.", Ui.Muted);
        List<PeaceOffer> opts = C.PeaceOffers(target);
        string[] labels = { "White peace", "Pay tribute", "Demand tribute" };
        for (int i = 0; i < opts.Count; i++)
        {
            PeaceOffer o = opts[i];
            // Rows are 62 px apart and 54 px tall, starting 80 px below the top.
            float y = r.y + 80 + i * 62;
            Ui.Surface(new Rect(r.x, y, r.width - 8, 54), false);
            // Tribute totals multiply the daily amount by the days: 40 a day for 20 days shows
            // "800 in all".
            string terms = o.Kind == PeaceTermKind.WhitePeace ? "End the war as it stands; a " + 7 + "-day truce."
                : o.Kind == PeaceTermKind.PayTribute ? "You pay " + o.DailyTribute + " denars a day for " + o.Days + " days (" + (o.DailyTribute * o.Days).ToString("N0") + " in all)."
                : "They pay you " + o.DailyTribute + " denars a day for " + o.Days + " days (" + (o.DailyTribute * o.Days).ToString("N0") + " in all).";
            GUI.Label(new Rect(r.x + 14, y + 4, 300, 24), labels[i], _heading);
            GUI.Label(new Rect(r.x + 14, y + 28, 520, 22), terms, _small);
            // Three states: if the offer cannot be made, a warning with its reason; if it would be
            // accepted, a check; if it would be refused, a cross with why.
            Ui.IconValue(new Rect(r.x + 560, y + 13, r.width - 790, 28), o.Ok ? (o.Accepted ? UiIcon.Check : UiIcon.Close) : UiIcon.Warning,
                CampaignUi.Trim(o.Ok ? (o.Accepted ? "They would accept" : "They would refuse") : o.Reason, 40), o.Ok ? o.Why : o.Reason, o.Accepted ? null : Ui.Muted);
            // Propose is enabled only when the offer is both possible and would be accepted.
            if (Ui.IconButton(new Rect(r.xMax - 222, y + 9, 206, 36), UiIcon.Diplomacy, "Propose", !o.Ok ? o.Reason : (o.Accepted ? "Make peace on these terms now." : "They would refuse: " + o.Why), o.Ok && o.Accepted))
            {
                CommandResult done = C.NegotiatePeace(target, o.Kind);
                Ui.CommandFeedback(done);
                // Clearing the target after a successful peace closes this screen.
                if (done.Ok) { Ui._peaceTarget = ""; }
            }
        }
        // The quote is requested again on every draw, so the price follows the current state.
        TradeQuote buy = C.QuoteKingdomPeace(target);
        // The "buy peace" row sits right after the last offer row.
        float yQuick = r.y + 80 + opts.Count * 62;
        Ui.Surface(new Rect(r.x, yQuick, r.width - 8, 54), false);
        GUI.Label(new Rect(r.x + 14, yQuick + 4, 300, 24), "Buy peace now", _heading);
        GUI.Label(new Rect(r.x + 14, yQuick + 28, 520, 22), "Pay " + buy.Total.ToString("N0") + " denars at once to their ruler; a truce. Always accepted.", _small);
        if (Ui.IconButton(new Rect(r.xMax - 222, yQuick + 9, 206, 36), UiIcon.Gold, "Review", buy.Ok ? "Review the payment and truce." : buy.Reason, buy.Ok))
        {
            // The target is cleared first, then the host's peace action is started for the same
            // target, so the payment is reviewed there rather than here.
            Ui._peaceTarget = ""; Ui.BeginRealmAction(CampaignUi.RealmAction.Peace, target);
        }
        // Go back only clears the target; nothing is sent.
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Back to the realms. [Escape]")) { Ui._peaceTarget = ""; }
    }

    internal void DrawCallToWar(Rect r)
    {
        // Draws the screen for calling the ally in the host's _callAlly.
        string ally = _callAlly;
        string faction = C.State.FactionOf(C.State.PlayerClan);
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Flag, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), "Call " + FactionName(ally) + " to war", _heading);
        // The nations you are at war with.
        List<string> enemies = C.State.Stances
            .Where(s => s.Stance == Stance.War && (s.A == faction || s.B == faction))
            .Select(s => s.A == faction ? s.B : s.A).Distinct()
            .Where(e => C.State.Kingdoms.Get(e)?.IsEliminated == false || C.State.Clans.Get(e) != null)
            .OrderBy((string e) => FactionName(e)).ToList();
        // If nothing is picked, or the picked faction is no longer an enemy, the first enemy by
        // name is picked instead, or "" when there is none.
        if (_callEnemy.Length == 0 || !enemies.Contains(_callEnemy)) { Ui._callEnemy = enemies.FirstOrDefault() ?? ""; }
        GUI.Label(new Rect(r.x + 4, r.y + 44, 200, 24), "Against", _muted);
        // Only the first four enemies in name order get a button.
        for (int i = 0; i < enemies.Count && i < 4; i++)
        {
            if (Ui.IconButton(new Rect(r.x + 4 + i * 266, r.y + 72, 254, 34), UiIcon.Sword, CampaignUi.Trim(FactionName(enemies[i]), 24), FactionName(enemies[i]), true, _callEnemy == enemies[i])) { Ui._callEnemy = enemies[i]; }
        }
        GUI.Label(new Rect(r.x + 4, r.y + 122, 200, 24), "Payment", _muted);
        // The fixed payment choices; the selected one is highlighted through _callPayment.
        long[] payments = { 0, 500, 1500, 3000 };
        for (int i = 0; i < payments.Length; i++)
        {
            if (Ui.IconButton(new Rect(r.x + 4 + i * 178, r.y + 150, 166, 34), UiIcon.Gold, payments[i] == 0 ? "Nothing" : payments[i].ToString("N0"), "Offer " + payments[i] + " denars from your clan treasury, paid only if they accept.", true, _callPayment == payments[i])) { Ui._callPayment = payments[i]; }
        }
        // Without an enemy no quote is requested; a PactQuote carrying only a reason is shown
        // instead.
        PactQuote quote = _callEnemy.Length > 0 ? C.QuoteCallToWar(ally, _callEnemy, _callPayment) : new PactQuote { Reason = "You have no war to call them into." };
        Ui.IconValue(new Rect(r.x + 4, r.y + 204, r.width - 8, 28), quote.Ok ? (quote.Accepted ? UiIcon.Check : UiIcon.Close) : UiIcon.Warning,
            CampaignUi.Trim(quote.Ok ? (quote.Accepted ? "They would answer the call: " : "They would refuse: ") + quote.Why : quote.Reason, 99), quote.Ok ? quote.Why : quote.Reason, quote.Accepted ? null : Ui.Muted);
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Back to the realms. [Escape]")) { Ui._callAlly = ""; }
        // Unlike Propose on the peace screen, this button needs only quote.Ok, so a call can be
        // sent even when the ally is expected to refuse.
        if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42), UiIcon.Flag, "Send the call", quote.Ok ? "Ask them now. They answer at once; the payment leaves your treasury only if they join." : quote.Reason, quote.Ok))
        {
            CommandResult done = C.CallAllyToWar(ally, _callEnemy, _callPayment);
            Ui.CommandFeedback(done);
            // A successful call clears the ally and closes the screen.
            if (done.Ok) { Ui._callAlly = ""; }
        }
    }

    // Switch between your own warband and the armies the realm's lords have gathered.
    internal Rect DrawArmyViewSwitch(Rect r)
    {
        // The final argument marks the tab that is currently active.
        if (Ui.TabButton(new Rect(r.x, r.y, 220, 32), UiIcon.Flag, "Your army", "Gather your companions and kingdom warbands under your command.", true, !_realmArmiesView)) { Ui._realmArmiesView = false; }
        // Counts AI armies of the player's kingdom for the tab's "(n)" suffix.
        int inProgress = C.AiArmies.Count(a => a.KingdomId == C.State.PlayerClan?.KingdomId);
        if (Ui.TabButton(new Rect(r.x + 232, r.y, 260, 32), UiIcon.Crown, "Realm armies" + (inProgress > 0 ? " (" + inProgress + ")" : ""),
            "Armies gathered by your realm's lords. A vassal or mercenary may march with one.", true, _realmArmiesView)) { Ui._realmArmiesView = true; }
        // Returns the area under the 44 px tab strip for the chosen view to draw into.
        return new Rect(r.x, r.y + 44, r.width, r.height - 44);
    }

    internal void DrawRealmArmies(Rect r)
    {
        // A clan with no kingdom gives "", which matches no army and leads to the empty message.
        string kingdom = C.State.PlayerClan?.KingdomId ?? "";
        List<AiArmy> armies = C.AiArmies.Where(a => a.KingdomId == kingdom).ToList();
        float w = r.width - 24;
        if (armies.Count == 0)
        {
            Ui.Surface(new Rect(r.x, r.y, w, 120), false);
            Ui.Icon(new Rect(r.x + w / 2 - 16, r.y + 18, 32, 32), UiIcon.Flag, Ui.Muted);
            GUI.Label(new Rect(r.x + 20, r.y + 58, w - 40, 30), kingdom.Length == 0 ? "You serve no realm" : "No army is gathered in your realm", CenteredHeading);
            GUI.Label(new Rect(r.x + 20, r.y + 88, w - 40, 22), "In wartime a realm's marshal gathers lords into an army every few days.", CenteredSmall);
            return;
        }
        Party player = C.State.PlayerParty;
        // At most three army cards are drawn, 136 px apart.
        for (int i = 0; i < armies.Count && i < 3; i++)
        {
            AiArmy army = armies[i];
            float y = r.y + i * 136;
            Party leader = C.State.Parties.Get(army.LeaderPartyId);
            Hero head = C.State.Heroes.Get(army.LeaderHeroId);
            Ui.Surface(new Rect(r.x, y, w, 124), false);
            // A brass outline marks the army the player has joined.
            if (army.PlayerJoined) { Ui.Outline(new Rect(r.x, y, w, 124), Ui.Brass); }
            Ui.IconValue(new Rect(r.x + 14, y + 10, 520, 30), UiIcon.Crown, "Army of " + (head?.Name ?? "a marshal"), "The marshal leads; the others follow and fight in each other's battles.", null);
            Ui.IconValue(new Rect(r.x + 560, y + 12, 200, 26), UiIcon.Leadership, army.Cohesion.ToString("0") + "% cohesion", "Falls 4 a day; at zero the army breaks up. Your joining restores 10.", Ui.Muted);
            Ui.IconValue(new Rect(r.x + 770, y + 12, w - 786, 26), UiIcon.Shield, C.AiArmyStrength(army).ToString("0") + " strength", "Strength of the marshal and the lords near them.", Ui.Muted);
            // Member ids that resolve to no party are skipped; each lord is named by hero, falling
            // back to the party name.
            string lords = string.Join(", ", army.MemberPartyIds.Select(id => C.State.Parties.Get(id)).Where(p => p != null).Select(p => C.State.Heroes.Get(p.LeaderHeroId)?.Name ?? p.Name));
            Ui.IconValue(new Rect(r.x + 14, y + 48, w - 28, 26), UiIcon.Party, CampaignUi.Trim(lords.Length > 0 ? lords : "No other lords", 100), lords, Ui.Muted);
            // The status line prefers the leader's current AI task, then the target settlement,
            // then "Gathering".
            string task = leader?.Ai?.Task ?? "";
            Settlement target = C.State.Settlements.Get(army.TargetSettlementId);
            Ui.IconValue(new Rect(r.x + 14, y + 82, 520, 28), UiIcon.Map, CampaignUi.Trim(task.Length > 0 ? task : target != null ? "Bound for " + target.Name : "Gathering", 52), "What the marshal is doing now.", Ui.Muted);
            if (army.PlayerJoined)
            {
                if (Ui.IconButton(new Rect(r.x + w - 236, y + 78, 220, 36), UiIcon.Back, "Leave the army", "Your warband is your own again."))
                {
                    Ui.CommandFeedback(C.LeaveAiArmy());
                }
            }
            else
            {
                // An empty reason enables "March with them"; otherwise that reason becomes the
                // tooltip.
                string why = C.JoinAiArmyReason(army.Id);
                if (Ui.IconButton(new Rect(r.x + w - 236, y + 78, 220, 36), UiIcon.Flag, "March with them", why.Length > 0 ? why : "Your warband follows the marshal, joins the army's battles and earns " + 0.5 + " influence a day. You can leave at any time.", why.Length == 0))
                {
                    Ui.CommandFeedback(C.JoinAiArmy(army.Id));
                }
                // "Ride to them" appears only when the join reason starts with "Ride to" and both
                // parties exist. It sets the player's party to follow the leader.
                if (leader != null && player != null && why.StartsWith("Ride to", StringComparison.Ordinal) && Ui.IconButton(new Rect(r.x + w - 466, y + 78, 220, 36), UiIcon.Map, "Ride to them", "Set course for the marshal's army."))
                {
                    Ui.CommandFeedback(C.FollowParty(leader.Id));
                }
            }
        }
    }
}
