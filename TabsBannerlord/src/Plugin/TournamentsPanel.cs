/*
 * Draws the town arena panel and the in-battle tournament HUD, reading all state from the campaign
 * and writing only UI flags held on the CampaignUi host. DrawTournamentPanel runs each frame and
 * picks one view: a running tournament's bracket and match controls, an unseen result, the
 * leaderboard, or the offer for the current town. Buttons call campaign commands (join, bet,
 * withdraw, skip) and pass their CommandResult to the host's feedback line. Launching a match goes
 * through the plugin, after which DrawTournamentHud draws over the battle until the player
 * returns. Fighter id 1 stands for the player throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin;

// The arena (TABS tournaments) and the tournament HUD that runs during a
// battle. Cross-region calls go through the Ui host, which owns the shared
// drawing helpers.
internal sealed class TournamentsPanel
{
    /// <summary>
    /// Host that owns the shared styles, colours, drawing helpers and the tournament UI flags this
    /// panel reads and sets.
    /// </summary>
    private readonly CampaignUi Ui;

    internal TournamentsPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// Forwarding properties read the host's current values on each access, so they follow changes
    /// the host makes between frames.
    /// </summary>
    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _eyebrow => Ui._eyebrow;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _label => Ui._label;
    private GUIStyle _muted => Ui._muted;
    private BannerlordPlugin _p => Ui._p;
    private GUIStyle _small => Ui._small;
    /// <summary>
    /// Read-only here; the methods below write the flag through Ui directly.
    /// </summary>
    private bool _tournamentOpen => Ui._tournamentOpen;
    private bool _tournamentWithdrawConfirm => Ui._tournamentWithdrawConfirm;

    /// <summary>
    /// Set by the Leaderboard button and cleared by Back or CloseTournament; only consulted when no
    /// run and no unseen result take priority.
    /// </summary>
    private bool _leaderboard;
    /// <summary>
    /// Scroll offset of the heard-tournaments list, kept across frames so the list does not jump
    /// back to the top.
    /// </summary>
    private Vector2 _heardScroll;
    /// <summary>
    /// The panel stays open while the player is in a tournament or a finished one's result is still
    /// unseen, even if the open flag was never set. A null campaign keeps it closed.
    /// </summary>
    internal bool TournamentPanelOpen => C != null && (_tournamentOpen || C.PlayerTournament != null ||
        (C.State.Tournaments?.LastResult is { } last && !last.Seen));

    /// <summary>
    /// Resets the withdrawal confirmation, scroll position and any leftover feedback so each
    /// opening starts clean.
    /// </summary>
    internal void OpenTournament()
    {
        Ui._tournamentOpen = true;
        Ui._tournamentWithdrawConfirm = false;
        Ui._tournamentScroll = Vector2.zero;
        Ui._panelFeedback = "";
        Ui._panelFeedbackUntil = 0f;
    }

    /// <summary>
    /// Marking the result seen is what lets TournamentPanelOpen turn false once a result has been
    /// shown; without it the result view would reappear on the next frame.
    /// </summary>
    internal void CloseTournament()
    {
        _leaderboard = false;
        Ui._tournamentOpen = false;
        Ui._tournamentWithdrawConfirm = false;
        C?.MarkTournamentResultSeen();
    }

    /// <summary>
    /// Rounds up to whole days: exactly one day of minutes gives 1 and reads "today", one minute
    /// more gives 2 and reads "in 2 days". Zero or negative minutes clamp to 0 and also read
    /// "today".
    /// </summary>
    internal static string Days(long minutes)
    {
        long days = Math.Max(0, (minutes + DayNight.MinutesPerDay - 1) / DayNight.MinutesPerDay);
        return days > 1 ? $"in {days} days" : "today";
    }

    /// <summary>
    /// Weapon prizes and any kind not listed fall through to the sword icon.
    /// </summary>
    internal UiIcon PrizeIcon(TournamentPrizeState prize) => prize.Kind switch
    {
        TournamentPrizeKind.Horse => UiIcon.Horse,
        TournamentPrizeKind.Ability => UiIcon.Upgrade,
        _ => UiIcon.Sword
    };

    /// <summary>
    /// Builds the one-line prize description shown on the offer card and in the heard-list hover
    /// hint.
    /// </summary>
    internal string PrizeDetail(TournamentPrizeState prize)
    {
        switch (prize.Kind)
        {
            case TournamentPrizeKind.Weapon:
            {
                // For weapons the class definition decides the wording: thrown classes are
                // described as ranged, all others as melee.
                CraftedWeaponState w = prize.Weapon;
                WeaponClassDef cls = Smithing.ClassDef(w.Class);
                return $"A forged {cls.Name.ToLowerInvariant()} · tier {w.Tier} · worth {prize.Value:N0} denars. " +
                       (cls.Thrown ? "Ranged heroes can wield it." : "Melee heroes can wield it.");
            }
            case TournamentPrizeKind.Horse:
            {
                // Age is measured against the campaign's current day, and the herd training level
                // derived from experience indexes the training-name table.
                HorseState h = prize.Horse;
                int level = Horses.TrainingLevel(h.Experience);
                return $"A {Horses.AgeYears(h, C.State.Clock.Day):0}-year-old {Campaign.HorseQuality(h).ToLowerInvariant()} {C.BreedName(h)} ({Horses.TrainingNames[level].ToLowerInvariant()}) · worth {prize.Value:N0} denars. It joins your herd.";
            }
            // Ability prizes and any other kind reach this text.
            default:
                return "A special ability from the TABS unit creator. The winner learns it and can switch it on in the Gear tab.";
        }
    }

    internal void DrawTournamentPanel(float w, float h)
    {
        // Name-prompt input is handled before the panel draws, and the prompt itself is drawn last
        // so it paints over the panel.
        Ui.HandleNamePromptInput(w, h);
        Ui.Dim(w, h);
        Rect r = Ui.Center(w, h, 1180, 780);
        Ui.Document(r, PaperKind.Proclamation, UiSkin.Vermilion);
        TournamentResultState result = C.State.Tournaments?.LastResult;
        TournamentState play = C.PlayerTournament;
        // Precedence: a running tournament, then an unseen result, then the leaderboard, then the
        // offer. A result waits until the run is gone, and the leaderboard flag is ignored while
        // either is present.
        if (play is not null)
        {
            DrawTournamentRun(r, play);
        }
        else if (result is not null && !result.Seen)
        {
            DrawTournamentResult(r, result);
        }
        else if (_leaderboard)
        {
            DrawLeaderboard(r);
        }
        else
        {
            DrawTournamentOffer(r);
        }

        Ui.DrawNamePrompt(w, h);
    }

    /// <summary>"<player> &amp; <name>" for a team, with a hero fighter's name
    /// clickable into the encyclopedia.</summary>
    internal void DrawFighterNames(TournamentRunState run, IEnumerable<int> ids, Rect r, GUIStyle style)
    {
        // Names are laid out left to right, each placed right after the previous one using its
        // measured width.
        float x = r.x;
        bool first = true;
        foreach (int id in ids)
        {
            // The " & " joiner goes before every name but the first.
            if (!first)
            {
                float joinWidth = style.CalcSize(new GUIContent(" & ")).x;
                GUI.Label(new Rect(x, r.y, joinWidth, r.height), " & ", style);
                x += joinWidth;
            }
            first = false;
            TournamentFighterState fighter = C.TournamentFighter(run, id);
            // Id 1 is the player and always reads "You"; an unknown fighter shows "?".
            string label = id == 1 ? "You" : fighter?.Name ?? "?";
            // Each name is clipped to the room left in the rect; once nothing is left the
            // remaining names are skipped.
            float width = Math.Min(r.xMax - x, style.CalcSize(new GUIContent(label)).x + 2f);
            if (width <= 0)
            {
                return;
            }

            Rect nameRect = new(x, r.y, width, r.height);
            // Only non-player fighters tied to an existing hero get a clickable encyclopedia link;
            // the rest are plain labels.
            if (id != 1 && FighterHero(fighter) != null)
            {
                Ui.EncyclopediaName(nameRect, label, style, fighter.HeroId);
            }
            else
            {
                GUI.Label(nameRect, label, style);
            }
            x += width;
        }
    }

    /// <summary>
    /// Returns null when the fighter is null or has no hero id, otherwise whatever the hero store
    /// holds for that id.
    /// </summary>
    internal Hero FighterHero(TournamentFighterState fighter) =>
        string.IsNullOrEmpty(fighter?.HeroId) ? null : C.State.Heroes.Get(fighter.HeroId);

    internal void DrawTournamentOffer(Rect r)
    {
        Party player = C.State.PlayerParty;
        // An empty id is looked up when the party is missing or not in a settlement, so town comes
        // back null and the view shows the quiet arena.
        Settlement town = C.State.Settlements.Get(player?.CurrentSettlementId ?? "");
        TournamentState tournament = town == null ? null : C.TournamentAt(town.Id);
        Ui.PanelHeading(r, $"Arena{(town == null ? "" : $" · {town.Name}")}",
            tournament == null ? $"No tournament in {town?.Name ?? "this town"}" : $"The {town.Name} tournament",
            tournament != null
                ? "Sixteen fighters: three rounds of two against two, then a one-on-one final. You fight every match yourself, in control of your hero. Nobody is killed or wounded."
                : "The arena is quiet.");

        float px = r.x + 24, py = r.y + 132, pw = r.width - 48;
        if (tournament != null)
        {
            Rect card = new(px, py, 640, 150);
            Ui.Surface(card);
            Ui.Icon(new Rect(card.x + 16, card.y + 18, 36, 36), PrizeIcon(tournament.Prize), Ui.Brass);
            Ui.SectionLabel(new Rect(card.x + 66, card.y + 12, 400, 18), "Prize");
            GUI.Label(new Rect(card.x + 66, card.y + 32, card.width - 82, 30), Capitalise(tournament.Prize.Name), _heading);
            GUI.Label(new Rect(card.x + 66, card.y + 66, card.width - 82, 50), PrizeDetail(tournament.Prize), _small);
            Ui.IconValue(new Rect(card.x + 66, card.y + 116, 260, 26), UiIcon.Clock,
                $"Held {Days(tournament.EndMinute - C.State.Clock.Minute)}", "If you haven't entered by then, they hold it without you.", Ui.Muted);
            Ui.IconValue(new Rect(card.x + 340, card.y + 116, 280, 26), UiIcon.Crown,
                "+3 renown to the winner", "Winning also raises your clan's renown.", Ui.Muted);

            (int entered, int lords) = C.TournamentEntrantPreview(town.Id);
            // The entrants box takes the width to the right of the 640-wide prize card plus a
            // 16-pixel gap.
            Rect entrants = new(px + 656, py, pw - 656, 150);
            Ui.Surface(entrants);
            Ui.SectionLabel(new Rect(entrants.x + 16, entrants.y + 12, entrants.width - 32, 18), "Entrants");
            // Sixteen places minus the player leaves fifteen for others: with 2 companions and 3
            // lords, 10 local fighters are listed.
            int locals = 15 - entered - lords;
            GUI.Label(new Rect(entrants.x + 16, entrants.y + 34, entrants.width - 32, 110),
                $"You" + (entered > 0 ? $"\n{entered} of your companion{(entered == 1 ? "" : "s")}" : "") +
                (lords > 0 ? $"\n{lords} lord{(lords == 1 ? "" : "s")} staying in {town.Name}" : "") +
                $"\n{locals} local fighter{(locals == 1 ? "" : "s")}", _label);

            // An empty reason means the player may join; any other text disables the button,
            // becomes its tooltip and is also shown beside it.
            string joinReason = C.TournamentJoinReason(town.Id);
            if (Ui.IconButton(new Rect(px, py + 166, 320, 46), UiIcon.Sword, "Enter the tournament",
                    joinReason.Length == 0 ? "Sign up. You stay in " + town.Name + " until you win, lose or withdraw." : joinReason, joinReason.Length == 0, true))
            {
                CommandResult result = C.JoinTournament(town.Id);
                Ui.CommandFeedback(result);
            }

            if (joinReason.Length > 0)
            {
                GUI.Label(new Rect(px + 336, py + 176, pw - 336, 30), joinReason, _small);
            }

            // Moves the heard list below the 150-high card, the 46-high button and their gaps;
            // without a tournament the list starts right under the heading.
            py += 232;
        }

        // The list's height stops 100 pixels above the bottom to leave room for the feedback line
        // and footer buttons.
        DrawHeardTournaments(new Rect(px, py, pw, r.yMax - 100 - py), town);

        Ui.PanelFeedback(new Rect(px, r.yMax - 92, pw, 24));
        Ui.PanelFooter(r);
        if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 210, 44), UiIcon.Crown, "Leaderboard", "Who has won the most tournaments."))
        {
            _leaderboard = true;
        }

        if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Close, "Close", "Back to the town."))
        {
            CloseTournament();
        }
    }

    internal void DrawLeaderboard(Rect r)
    {
        Settlement here = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId ?? "");
        Ui.PanelHeading(r, $"Arena{(here == null ? "" : $" · {here.Name}")}", "Tournament leaderboard",
            "Tournament wins across the realms. Lords and wanderers bring their record with them; yours starts at none.");
        List<KeyValuePair<Hero, int>> board = C.TournamentLeaderboard();
        string you = C.State.PlayerHeroId;
        // FindIndex gives -1 when the player has no entry on the board.
        int yourRank = board.FindIndex(e => e.Key.Id == you);

        float x = r.x + 24, y = r.y + 132, width = r.width - 48;
        GUI.Label(new Rect(x + 12, y, 60, 22), "Rank", _eyebrow);
        GUI.Label(new Rect(x + 80, y, 400, 22), "Name", _eyebrow);
        GUI.Label(new Rect(x + 500, y, 360, 22), "Clan", _eyebrow);
        GUI.Label(new Rect(x + width - 112, y, 100, 22), "Wins", _eyebrow);
        y += 26;

        // Local row drawer shares x, y and width with the method and moves y down 30 pixels per
        // row, so rows must be drawn in order.
        void Row(int rank, Hero hero, int wins)
        {
            Rect row = new(x, y, width, 27);
            bool mine = hero.Id == you;
            Ui.Surface(row, mine);
            if (mine)
            {
                Ui.Outline(row, Ui.Brass);
            }

            // Rank 0 marks an unranked row and shows a dash instead of a number.
            GUI.Label(new Rect(row.x + 12, row.y + 2, 60, 24), rank > 0 ? $"{rank}." : "—", _label);
            if (mine)
            {
                GUI.Label(new Rect(row.x + 80, row.y + 2, 400, 24), $"You ({hero.Name})", _label);
            }
            else
            {
                // The link is only as wide as the measured name, capped at 400, so the rest of the
                // name column is not clickable.
                Ui.EncyclopediaName(new Rect(row.x + 80, row.y + 2, Math.Min(400, _label.CalcSize(new GUIContent(hero.Name)).x + 2), 24),
                    hero.Name, _label, hero.Id);
            }

            GUI.Label(new Rect(row.x + 500, row.y + 2, 360, 24), C.State.Clans.Get(hero.ClanId)?.Name ?? "", _small);
            GUI.Label(new Rect(row.x + width - 112, row.y + 2, 100, 24), wins.ToString(), _heading);
            y += 30;
        }

        // Only the top fifteen entries are listed.
        for (int i = 0; i < Math.Min(15, board.Count); i++)
        {
            Row(i + 1, board[i].Key, board[i].Value);
        }

        // When the player is off the board or below fifteenth, their own row is added after an
        // 8-pixel gap: rank 21 shows "21." with that entry's wins, and an absent player shows "—"
        // with 0 wins.
        if (yourRank < 0 || yourRank >= 15)
        {
            y += 8;
            Hero hero = C.State.PlayerHero;
            if (hero != null)
            {
                Row(yourRank < 0 ? 0 : yourRank + 1, hero, yourRank < 0 ? 0 : board[yourRank].Value);
            }
        }

        Ui.PanelFeedback(new Rect(x, r.yMax - 92, width, 24));
        Ui.PanelFooter(r);
        if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 210, 44), UiIcon.Back, "Arena", "Back to the arena."))
        {
            _leaderboard = false;
        }

        if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Close, "Close", "Back to the town."))
        {
            CloseTournament();
        }
    }

    /// <summary>Tournaments the player knows of and can take part in on
    /// arrival.</summary>
    internal void DrawHeardTournaments(Rect r, Settlement here)
    {
        // Takes a snapshot list so the count used for sizing and the rows drawn agree within this
        // frame.
        List<TournamentState> heard = C.HeardTournaments.ToList();
        Ui.SectionLabel(new Rect(r.x, r.y, r.width, 18), "Tournaments you have heard of");
        // Returning before BeginScrollView means no scroll view is left open on the empty path.
        if (heard.Count == 0)
        {
            GUI.Label(new Rect(r.x, r.y + 26, r.width, 44), "None yet. Ask people for news: when someone mentions a tournament, it is kept here until it's held.", _small);
            return;
        }

        Rect viewport = new(r.x, r.y + 26, r.width, r.height - 26);
        // Rows are 36 pixels apart; when they overflow the viewport, 18 pixels are taken off the
        // content width for the vertical scrollbar, e.g. 10 rows make 360 pixels, more than a
        // 300-high viewport.
        float contentWidth = r.width - (heard.Count * 36 > viewport.height ? 18 : 0);
        _heardScroll = GUI.BeginScrollView(viewport, _heardScroll,
            new Rect(0, 0, contentWidth, Math.Max(viewport.height, heard.Count * 36f)));
        for (int i = 0; i < heard.Count; i++)
        {
            TournamentState tournament = heard[i];
            Settlement town = C.State.Settlements.Get(tournament.TownId);
            // Row coordinates are relative to the scroll view's content, not the panel.
            Rect row = new(0, i * 36, contentWidth, 32);
            Ui.Surface(row);
            Ui.Icon(new Rect(row.x + 10, row.y + 5, 22, 22), PrizeIcon(tournament.Prize), Ui.Brass);
            // Falls back to the raw town id when the settlement is unknown, and marks the
            // tournament being held where the player stands.
            string where = (town?.Name ?? tournament.TownId) + (here?.Id == tournament.TownId ? " (here)" : "");
            GUI.Label(new Rect(row.x + 42, row.y + 3, 250, 28), where, _label);
            GUI.Label(new Rect(row.x + 300, row.y + 3, row.width - 560, 28), Capitalise(tournament.Prize?.Name ?? ""), _small);
            // The hint covers the prize column and repeats the full name with its detail, since
            // the label may be cut short.
            Ui.Hint(new Rect(row.x + 300, row.y, row.width - 560, row.height),
                tournament.Prize == null ? "" : $"{Capitalise(tournament.Prize.Name)}\n{PrizeDetail(tournament.Prize)}");
            Ui.IconValue(new Rect(row.xMax - 250, row.y + 3, 240, 26), UiIcon.Clock,
                Left(tournament.EndMinute - C.State.Clock.Minute), "Time left before it's held" + (town == null ? "" : $" in {town.Name}") + ". Be there and enter before then.", Ui.Muted);
        }

        GUI.EndScrollView();
    }

    /// <summary>
    /// Splits the remaining minutes into whole days and hours, assuming 60 minutes an hour; zero or
    /// negative time reads "Being held now".
    /// </summary>
    internal static string Left(long minutes)
    {
        if (minutes <= 0)
        {
            return "Being held now";
        }

        long days = minutes / DayNight.MinutesPerDay;
        long hours = minutes % DayNight.MinutesPerDay / 60;
        if (days == 0)
        {
            // Under a day only hours are shown, with at least 1.
            return $"{Math.Max(1, hours)} {(hours == 1 ? "hour" : "hours")} left";
        }

        // From three days on, or when the hours are zero, only days are shown: 1 day 5 hours reads
        // "1 day 5 hours left", 4 days 5 hours reads "4 days left".
        return days >= 3 || hours == 0
            ? $"{days} {(days == 1 ? "day" : "days")} left"
            : $"{days} {(days == 1 ? "day" : "days")} {hours} {(hours == 1 ? "hour" : "hours")} left";
    }

    /// <summary>
    /// Uppercases only the first character with invariant rules; null or empty gives an empty
    /// string.
    /// </summary>
    internal static string Capitalise(string text) => string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);

    internal void DrawTournamentRun(Rect r, TournamentState t)
    {
        TournamentRunState run = t.Run;
        Settlement town = C.State.Settlements.Get(t.TownId);
        // Clamps the round index to the final so the round-name table is not indexed past its end.
        int round = Math.Min(run.Round, Tournaments.Rounds - 1);
        Ui.PanelHeading(r, $"Tournament · {town?.Name}", Tournaments.RoundNames[round], $"Prize: {t.Prize.Name}");

        // Bracket columns ------------------------------------------------------------
        float px = r.x + 24f, py = r.y + 132f;
        const float colWidth = 176f;
        for (int column = 0; column < Tournaments.Rounds; column++)
        {
            // Each bracket column is 176 wide with an 8-pixel gap, so all rounds fit left of the
            // side panel at x + 760.
            float x = px + (column * (colWidth + 8));
            Ui.SectionLabel(new Rect(x, py, colWidth, 18), Tournaments.RoundNames[column]);
            List<TournamentMatchState> matches = run.Matches.Where(m => m.Round == column).ToList();
            if (matches.Count == 0)
            {
                GUI.Label(new Rect(x, py + 26, colWidth, 22), "Not drawn yet", _muted);
                continue;
            }

            // Row height comes from the first match's team sizes: two against two gives 24 + 20 ×
            // 4 = 104 pixels. Later matches in the same round use that height too.
            float rowHeight = 24 + (20 * (matches[0].TeamA.Count + matches[0].TeamB.Count));
            for (int m = 0; m < matches.Count; m++)
            {
                TournamentMatchState match = matches[m];
                Rect matchRect = new(x, py + 24 + (m * (rowHeight + 10)), colWidth, rowHeight);
                Ui.Surface(matchRect);
                // Matches the player is in get a brass outline.
                if (match.TeamA.Contains(1) || match.TeamB.Contains(1))
                {
                    Ui.Outline(matchRect, Ui.Brass, 1f);
                }

                float rowY = matchRect.y + 4;
                // Winner 0 means team A won and 1 means team B won; any other value leaves both
                // teams unmarked as not yet decided.
                DrawTeam(run, match.TeamA, match.Winner == 0, match.Winner == 1, matchRect.x + 8, ref rowY, colWidth - 16);
                GUI.Label(new Rect(matchRect.x + 8, rowY, colWidth - 16, 16), "vs", _eyebrow);
                rowY += 16;
                DrawTeam(run, match.TeamB, match.Winner == 1, match.Winner == 0, matchRect.x + 8, ref rowY, colWidth - 16);
            }
        }

        Rect panel = new(r.x + 760, py, r.width - 784, r.yMax - 100 - py);
        Ui.Surface(panel);
        float yy = panel.y + 12, pw = panel.width - 32, px2 = panel.x + 16;
        TournamentFighterState hero = C.TournamentFighter(run, 1);
        TournamentMatchState match2 = C.PlayerMatch(run);

        Ui.SectionLabel(new Rect(px2, yy, pw, 18), "Your match");
        yy += 24;
        // The side panel shows one of three states: the stands view, an out-of-tournament note, or
        // the player's match with bets and the fight button.
        if (run.Spectating)
        {
            DrawTournamentStands(run, px2, yy, pw);
        }
        else if (hero == null || hero.Eliminated || match2 == null)
        {
            GUI.Label(new Rect(px2, yy, pw, 50), "You are out of the tournament.", _label);
        }
        else
        {
            bool youAreA = match2.TeamA.Contains(1);
            // The player's side is whichever team contains id 1.
            List<int> ourTeam = youAreA ? match2.TeamA : match2.TeamB;
            List<int> theirTeam = youAreA ? match2.TeamB : match2.TeamA;
            DrawFighterNames(run, ourTeam, new Rect(px2, yy, pw, 24), _heading);
            yy += 26;
            // The player's own unit is left out of our team's unit list, while every opponent's
            // unit is shown.
            GUI.Label(new Rect(px2, yy, pw, 22), string.Join(" & ", ourTeam.Where(id => id != 1).Select(id => FighterUnit(run, id))), _small);
            yy += 24;
            GUI.Label(new Rect(px2, yy, pw, 20), "against", _eyebrow);
            yy += 20;
            DrawFighterNames(run, theirTeam, new Rect(px2, yy, pw, 24), _heading);
            yy += 26;
            GUI.Label(new Rect(px2, yy, pw, 22), string.Join(" & ", theirTeam.Select(id => FighterUnit(run, id))), _small);
            yy += 32;
            Ui.Divider(px2, yy, pw);
            yy += 10;

            Ui.SectionLabel(new Rect(px2, yy, pw, 18), "Bets on winning the tournament");
            yy += 24;
            // Odds use the invariant culture so the decimal separator is always a point.
            Ui.IconValue(new Rect(px2, yy, pw, 24), UiIcon.Gold, $"{run.Odds.ToString("0.0", CultureInfo.InvariantCulture)} to 1", "Odds on you winning the whole tournament, from your chances against the fighters still in. They shorten as you go through.");
            yy += 28;
            Ui.IconValue(new Rect(px2, yy, pw, 24), UiIcon.Gold, $"This round {run.BetThisRound} / 150", "Up to 150 denars a round, as in Bannerlord. Bets are paid only if you win the tournament.");
            yy += 28;
            Ui.IconValue(new Rect(px2, yy, pw, 24), UiIcon.Crown, $"Staked {run.BetTotal:N0} · paid if you win {run.BetPayout:N0}", "Lose any match before the final and every bet is lost.");
            yy += 32;

            // Room left under the 150-denar cap per round.
            long betRoom = 150 - run.BetThisRound;
            float buttonWidth = (pw - 16) / 3;
            // The third button stakes whatever room is left.
            long[] amounts = { 25, 50, betRoom };
            string[] ids = { "Bet 25", "Bet 50", $"Bet {Math.Max(0, betRoom)}" };
            for (int i = 0; i < 3; i++)
            {
                // Every stake is clamped to the room left: with 120 already bet the room is 30, so
                // the buttons stake 25, 30 and 30, and each tooltip states the clamped amount.
                long amount = Math.Min(amounts[i], Math.Max(0, betRoom));
                // The campaign's reason string decides whether each bet button is enabled; an
                // empty string allows it.
                string why = C.TournamentBetReason(amount);
                if (Ui.IconButton(new Rect(px2 + (i * (buttonWidth + 8)), yy, buttonWidth, 36), UiIcon.Gold, ids[i],
                        why.Length == 0 ? $"Stake {amount} denars at {run.Odds.ToString("0.0", CultureInfo.InvariantCulture)} to 1." : why, why.Length == 0))
                {
                    Ui.CommandFeedback(C.PlaceTournamentBet(amount));
                }
            }

            yy += 50;
            string fightReason = C.TournamentFightReason();
            if (Ui.IconButton(new Rect(px2, yy, pw, 48), UiIcon.Sword, "Fight your match",
                    fightReason.Length == 0 ? "Into the arena. You play your hero the whole match with normal TABS controls; abilities are on TABS's ability key. The match ends when one team is down." : fightReason,
                    fightReason.Length == 0, true))
            {
                // Clears any pending withdrawal confirmation so it does not carry over after the
                // match.
                Ui._tournamentWithdrawConfirm = false;
                // A failed launch is reported only when the plugin left a notice.
                if (!_p.LaunchTournamentMatch() && !string.IsNullOrEmpty(_p.Notice))
                {
                    Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                }

                // Returns at once after launching, so the footer and withdraw controls are not
                // drawn this frame.
                return;
            }
        }

        // Falls back to the plugin's notice for the feedback line when there is nothing else to
        // show.
        Ui.PanelFeedback(new Rect(r.x + 24, r.yMax - 92, r.width - 48, 24), _p.Notice ?? "");
        Ui.PanelFooter(r);
        string withdrawReason = C.TournamentWithdrawReason();
        // A spectator leaves with a single click, since the tournament is already lost and there
        // is nothing to forfeit.
        if (run.Spectating)
        {
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 260, 44), UiIcon.Retreat, "Leave the stands",
                    withdrawReason.Length > 0 ? withdrawReason : "Stop watching. The rest of the tournament is decided at once and you see who won.", withdrawReason.Length == 0))
            {
                Ui.CommandFeedback(C.WithdrawFromTournament());
            }

            return;
        }

        // While taking part, withdrawal takes two clicks: the first arms the confirmation and
        // relabels the button, the second withdraws.
        if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 260, 44), UiIcon.Retreat, _tournamentWithdrawConfirm ? "Confirm withdrawal" : "Withdraw",
                withdrawReason.Length > 0 ? withdrawReason : "Leave the tournament. The rest is decided without you and your bets are lost.", withdrawReason.Length == 0, _tournamentWithdrawConfirm))
        {
            if (!_tournamentWithdrawConfirm)
            {
                Ui._tournamentWithdrawConfirm = true;
            }
            else
            {
                Ui._tournamentWithdrawConfirm = false;
                Ui.CommandFeedback(C.WithdrawFromTournament());
            }
        }
    }

    internal void DrawTournamentStands(TournamentRunState run, float px, float py, float pw)
    {
        GUI.Label(new Rect(px, py, pw, 44), "You are out, but you can watch the rest of the tournament from the stands.", _label);
        py += 52;
        // Null means no match is ready to watch in the current round.
        TournamentMatchState next = C.NextSpectatorMatch(run);
        if (next == null)
        {
            GUI.Label(new Rect(px, py, pw, 24), "Waiting for the next round.", _muted);
            return;
        }

        Ui.SectionLabel(new Rect(px, py, pw, 18), "Next match");
        py += 24;
        DrawFighterNames(run, next.TeamA, new Rect(px, py, pw, 24), _heading);
        py += 26;
        GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", next.TeamA.Select(id => FighterUnit(run, id))), _small);
        py += 24;
        GUI.Label(new Rect(px, py, pw, 20), "against", _eyebrow);
        py += 20;
        DrawFighterNames(run, next.TeamB, new Rect(px, py, pw, 24), _heading);
        py += 26;
        GUI.Label(new Rect(px, py, pw, 22), string.Join(" & ", next.TeamB.Select(id => FighterUnit(run, id))), _small);
        py += 36;
        string watchReason = C.TournamentWatchReason();
        if (Ui.IconButton(new Rect(px, py, pw, 48), UiIcon.Play, "Watch this match",
                watchReason.Length == 0 ? "Watch from the arena. You can't control anyone, but the camera's free." : watchReason, watchReason.Length == 0, true))
        {
            // Same launch path as fighting; the battle runs as a spectated match and only a
            // non-empty notice is reported on failure.
            if (!_p.LaunchTournamentMatch() && !string.IsNullOrEmpty(_p.Notice))
            {
                Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
            }

            // Returns so the skip button is not drawn in the frame that launched the match.
            return;
        }

        py += 56;
        if (Ui.IconButton(new Rect(px, py, pw, 40), UiIcon.Fast, "Skip this match", "Decide this match at once, without watching it."))
        {
            Ui.CommandFeedback(C.SkipSpectatorMatch());
        }
    }

    /// <summary>
    /// Returns an empty string for an unknown fighter; otherwise the unit's display name, or its
    /// raw id when no unit definition is found, tagged for lords and companions.
    /// </summary>
    internal string FighterUnit(TournamentRunState run, int id)
    {
        TournamentFighterState f = C.TournamentFighter(run, id);
        if (f == null)
        {
            return "";
        }

        string unitName = C.UnitDef(f.UnitId)?.Name ?? f.UnitId;
        return f.Kind == TournamentFighterKind.Lord ? $"{unitName} (lord)" :
            f.Kind == TournamentFighterKind.Companion ? $"{unitName} (companion)" : unitName;
    }

    internal void DrawTeam(TournamentRunState run, List<int> team, bool won, bool lost, float x, ref float y, float width)
    {
        foreach (int id in team)
        {
            TournamentFighterState f = C.TournamentFighter(run, id);
            bool isYou = id == 1;
            // The saved colour is restored before each hint so the tint does not spill into later
            // drawing.
            Color saved = GUI.color;
            // The player is always brass; a fighter on the losing team is muted; everyone else
            // uses the paper colour.
            GUI.color = isYou ? Ui.Brass : (lost ? Ui.Muted : Ui.Paper);
            string label = isYou ? "You" : f?.Name ?? "?";
            // A hero link is only as wide as the name, and the hint fills the rest of the row;
            // other fighters get one label and a hint over the whole row.
            if (!isYou && FighterHero(f) != null)
            {
                float labelWidth = Math.Min(width, _small.CalcSize(new GUIContent(label)).x + 2);
                Ui.EncyclopediaName(new Rect(x, y, labelWidth, 20), label, _small, f.HeroId);
                GUI.color = saved;
                Ui.Hint(new Rect(x + labelWidth, y, Math.Max(0, width - labelWidth), 20), $"{f.Name} · {FighterUnit(run, id)}");
            }
            else
            {
                GUI.Label(new Rect(x, y, width, 20), label, _small);
                GUI.color = saved;
                Ui.Hint(new Rect(x, y, width, 20), $"{f?.Name} · {FighterUnit(run, id)}");
            }

            // Advances the caller's y by 20 per fighter through ref, so the "vs" line and the
            // second team follow below.
            y += 20;
        }
    }

    internal void DrawTournamentResult(Rect r, TournamentResultState result)
    {
        Ui.PanelHeading(r, $"Tournament · {result.TownName}",
            result.PlayerWon ? $"You are the champion of {result.TownName}!" : $"{result.WinnerName} won the tournament",
            $"Prize: {result.PrizeName}");

        float x = r.x + 24, y = r.y + 136, width = r.width - 48;
        // Three equal cards with two 16-pixel gaps fill the width.
        float cardWidth = (width - 32) / 3;
        // Renown is shown only when the player's clan won; otherwise a dash.
        Ui.IconStatCard(new Rect(x, y, cardWidth, 86), UiIcon.Crown, result.ClanWon ? $"+{result.Renown:0}" : "—", "Renown", "A tournament win raises the winner's clan renown.");
        Ui.IconStatCard(new Rect(x + cardWidth + 16, y, cardWidth, 86), UiIcon.Gold, result.BetTotal.ToString("N0"), "Staked", "Denars you bet on yourself.");
        Ui.IconStatCard(new Rect(x + (2 * (cardWidth + 16)), y, cardWidth, 86), UiIcon.Gold, result.BetPaid.ToString("N0"), "Bets paid", "Winnings from your bets.");
        y += 106;

        foreach (string line in result.Lines)
        {
            // Each result line gets a 32-pixel row; a long list is not scrolled or clipped.
            GUI.Label(new Rect(x, y, width, 30), line, _label);
            y += 32;
        }

        if (result.ClanWon)
        {
            y += 8;
            // Ability prizes are told apart by their name's prefix, compared ordinally, to choose
            // which screen to point to.
            GUI.Label(new Rect(x, y, width, 48),
                result.PrizeName.StartsWith("the special ability", StringComparison.Ordinal)
                    ? "Switch abilities on or off in H → Your heroes → Gear → Abilities."
                    : "Find the prize in your party's bag (H → Gear) or your herd (J).",
                _muted);
        }

        Ui.PanelFooter(r);
        if (Ui.IconButton(new Rect(r.xMax - 234, r.yMax - 64, 210, 44), UiIcon.Check, "Continue", "Back to the town.", enabled: true, accent: true))
        {
            CloseTournament();
        }
    }

    internal void DrawTournamentHud(BattleSession b, float w, float h)
    {
        // Once the battle reaches its results phase, only the feed and a summary with the Continue
        // button are drawn, and the live HUD below is skipped.
        if (b.Phase == BattlePhase.Results)
        {
            Ui.DrawBattleFeed(b, w, h);
            Rect accountRect = new(w / 2 - 380, h - 260, 760, 120);
            Ui.Document(accountRect, PaperKind.Note);
            GUI.Label(new Rect(accountRect.x + 20, accountRect.y + 12, 720, 60), b.TournamentSummary, _label);
            if (Ui.IconButton(new Rect(accountRect.x + 250, accountRect.y + 70, 260, 40), UiIcon.Map, "Continue (Tab)", "Back to the tournament.", enabled: true, accent: true))
            {
                _p.ReturnFromBattle();
            }

            return;
        }

        // The opposing side is simply the other of attacker and defender.
        BattleSide mine = b.Plan.PlayerSide, theirs = mine == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
        bool spectating = b.IsSpectatedMatch;

        Rect bar = new(w / 2 - 520, 8, 1040, 56);
        Ui.Board(bar);
        TournamentState hudTournament = C.PlayerTournament;
        // Uses the same clamped round index as the bracket; falls back to a generic title when no
        // player tournament is running.
        string round = hudTournament == null ? "Tournament" : Tournaments.RoundNames[Math.Min(hudTournament.Run.Round, Tournaments.Rounds - 1)];
        GUI.Label(new Rect(bar.x + 12, bar.y + 4, 220, 22), round, _eyebrow);
        DrawHudTeam(b.TournamentFighters(mine), new Rect(bar.x + 12, bar.y + 26, 500, 26));
        GUI.Label(new Rect(bar.x + 520, bar.y + 4, 120, 22), spectating ? "Against" : "Opponents", _eyebrow);
        DrawHudTeam(b.TournamentFighters(theirs), new Rect(bar.x + 520, bar.y + 26, 508, 26));

        Rect hint = new(10, h - 64, 760, 54);
        Ui.Board(hint);
        // The hint picks between spectating, the player's hero being down, and normal play.
        GUI.Label(new Rect(hint.x + 12, hint.y + 6, 736, 44),
            spectating
                ? "You are watching from the stands. Move the camera freely; the winners go through to the next round."
                : b.TournamentHeroDown
                    ? "You are down. Watch the rest of the match: if your team wins, you go through."
                    : "You play your hero with normal TABS controls; abilities are on TABS's ability key. No switching to another fighter.",
            _small);
        // The battle feed is drawn before the stalemate panel so the panel sits on top of it.
        Ui.DrawBattleFeed(b, w, h);

        // The stalemate choice is drawn only while the battle says one is pending; each button
        // hands the decision back to the battle session.
        if (b.StalemateChoicePending)
        {
            Rect panel = Ui.Center(w, h, 640, 170);
            Ui.Document(panel, PaperKind.Note);
            GUI.Label(new Rect(panel.x + 20, panel.y + 14, 600, 70), "The fighting has stalled.", _label);
            if (Ui.IconButton(new Rect(panel.x + 20, panel.y + 104, 280, 44), UiIcon.Play, "Keep fighting", "Continue the match."))
            {
                b.KeepWaiting();
            }

            // The same button either yields the player's team or, when spectating, lets the judges
            // decide by fighters still standing.
            if (Ui.IconButton(new Rect(panel.x + 340, panel.y + 104, 280, 44), UiIcon.Flag,
                    spectating ? "Let the judges decide" : "Yield the match",
                    spectating ? "The team with more fighters standing wins." : "Your team concedes this match.", enabled: true, accent: true))
            {
                b.YieldTournamentMatch();
            }
        }
    }

    internal void DrawHudTeam(IEnumerable<(string Name, bool Up, bool Player)> team, Rect r)
    {
        float x = r.x;
        foreach ((string name, bool up, bool player) in team)
        {
            Color saved = GUI.color;
            // Standing fighters are brass for the player and paper for others; any fighter who is
            // down is muted.
            GUI.color = up ? (player ? Ui.Brass : Ui.Paper) : Ui.Muted;
            string text = (player ? "You" : name) + (up ? "" : " (down)");
            // Each entry is its measured width plus 18 pixels, clipped to the space left; once no
            // space is left the remaining fighters are not drawn.
            float width = Math.Min(r.xMax - x, _small.CalcSize(new GUIContent(text)).x + 18);
            if (width <= 0)
            {
                return;
            }

            GUI.Label(new Rect(x, r.y, width, r.height), text, _small);
            GUI.color = saved;
            // Entries are laid out left to right with a 6-pixel gap between them.
            x += width + 6;
        }
    }
}
