/*
 * Tracks the player's criminal standing with each faction and what it costs him at towns. A
 * per-faction rating rises through AddCrime, fades in DailyCrime and maps to a tier that decides
 * whether arriving at a town or castle stops the player at its gate. The gate is remembered as a
 * settlement id in the crime state. Paying the fine or sneaking in clears that id and walks the
 * player inside, and a disguise is kept as another id that DailyDisguise tests each day.
 * EnsureCrimeFields must run on load first, since most members use the crime collections without
 * null checks.
 */
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>
/// Crimes against a faction, the gate guard's fine, and disguise plus sneaking
/// into a town (and the executing of prisoners).
/// Settings: <see cref="CampaignSettings.DisguiseDetection"/>.
/// </summary>
internal sealed class CrimeSystem
{
    /// <summary>
    /// Host campaign: every state read and every world action in this class goes through it.
    /// </summary>
    private readonly Campaign C;
    internal CrimeSystem(Campaign host) { C = host; }

    /// <summary>
    /// Reads the host's state on each access rather than caching it.
    /// </summary>
    private CampaignState State => C.State;

    /// <summary>Allocates the crime state of an older save on load.</summary>
    public void EnsureCrimeFields()
    {
        // Each field is filled only if missing, so a partly populated save keeps whatever data it
        // has.
        if (State.Crime == null)
        {
            State.Crime = new CrimeState();
        }
        var cr = State.Crime;
        if (cr.Rating == null)
        {
            // Ordinal sorted dictionaries give a fixed key order, so daily decay and the crime
            // record list walk factions the same way every run.
            cr.Rating = new System.Collections.Generic.SortedDictionary<string, double>(System.StringComparer.Ordinal);
        }
        if (cr.SneakBarredUntil == null)
        {
            cr.SneakBarredUntil = new System.Collections.Generic.SortedDictionary<string, long>(System.StringComparer.Ordinal);
        }
        if (cr.Alleys == null)
        {
            cr.Alleys = new System.Collections.Generic.List<AlleyState>();
        }
        if (cr.Executed == null)
        {
            cr.Executed = new System.Collections.Generic.List<string>();
        }
        // The empty string stands for "no gate". Other code tests its Length, so null would throw
        // there.
        if (cr.GateSettlementId == null)
        {
            cr.GateSettlementId = "";
        }
        if (cr.DisguisedSettlementId == null)
        {
            // The same empty-string rule applies to the disguise id.
            cr.DisguisedSettlementId = "";
        }
        // Alley setup runs only after the alley list above is guaranteed to exist.
        C.EnsureAlleys();
    }

    /// <summary>How wanted on the faction's books you are.</summary>
    public double CrimeRating(string? faction) =>
        !string.IsNullOrEmpty(faction) && State.Crime?.Rating != null && State.Crime.Rating.TryGetValue(faction!, out var v)
            ? v : 0;

    /// <summary>
    /// Thresholds are inclusive: 29.9 is None, 30 is Wanted, 60 Outlaw, 90 Hunted.
    /// </summary>
    public static CrimeTier CrimeTierOf(double rating) =>
        rating >= 90 ? CrimeTier.Hunted : rating >= 60 ? CrimeTier.Outlaw : rating >= 30 ? CrimeTier.Wanted : CrimeTier.None;

    /// <summary>
    /// Every tier without its own case, None included, reads as "Clean".
    /// </summary>
    public static string CrimeTierName(CrimeTier tier) =>
        tier switch { CrimeTier.Wanted => "Wanted", CrimeTier.Outlaw => "Outlaw", CrimeTier.Hunted => "Hunted", _ => "Clean" };

    public static string CrimeTierEffect(CrimeTier tier) => tier switch
    {
        CrimeTier.Wanted => "Their guards demand a fine at the gates.",
        CrimeTier.Outlaw => "Their gates are shut to you: only a disguise gets you into their towns.",
        CrimeTier.Hunted => "Their lords and soldiers attack you on sight, and their gates are shut.",
        _ => "Nothing held against you.",
    };

    /// <summary>
    /// A null settlement yields an empty faction, which CrimeRating turns into 0.
    /// </summary>
    public string CrimeFactionOf(Settlement? s) => s == null ? "" : State.FactionOf(State.Clans.Get(s.OwnerClanId));

    /// <summary>
    /// Looks up a kingdom first, then a clan, and finally shows the raw id.
    /// </summary>
    public string CrimeFactionName(string faction) =>
        State.Kingdoms.Get(faction)?.Name ?? State.Clans.Get(faction)?.Name ?? faction;

    /// <summary>
    /// Combines the owner's faction, its rating and the tier thresholds into one answer.
    /// </summary>
    public CrimeTier CrimeTierWith(Settlement s) => CrimeTierOf(CrimeRating(CrimeFactionOf(s)));

    /// <summary>The records of your crimes, worst first.</summary>
    public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> CrimeRecords() =>
        (State.Crime?.Rating ?? new System.Collections.Generic.SortedDictionary<string, double>())
        .Where(x => x.Value >= 0.5).OrderByDescending(x => x.Value).ThenBy(x => x.Key, System.StringComparer.Ordinal).ToList();

    // ---- criminal rating -------------------------------------------------

    /// <summary>The lord who rules faction <paramref name="faction"/>: the king's ruling clan, else the faction itself.</summary>
    internal string RulingClanOf(string faction)
    {
        // A faction that is not a kingdom is taken to be a clan id, so that clan prosecutes its
        // own crimes.
        var k = State.Kingdoms.Get(faction);
        return k == null ? faction : k.RulerClanId;
    }

    /// <summary>Adds crime against <paramref name="faction"/>, and worsens your relation
    /// with the clan that rules it.</summary>
    internal void AddCrime(string faction, double amount, string what, params string[] links)
    {
        // Non-positive amounts are ignored, and so is a missing crime state, which means the load
        // fix-up has not run.
        if (string.IsNullOrEmpty(faction) || amount <= 0 || State.Crime == null)
        {
            return;
        }
        // Bandits have no courts; only a kingdom or a lord's faction notices crimes.
        var clan = State.Clans.Get(faction);
        // A bandit clan and the player's own clan never record crimes.
        if (clan != null && (clan.IsBandit || clan.Id == State.PlayerClanId))
        {
            return;
        }
        // Ids that name neither a kingdom nor a clan are dropped, so no rating is kept for unknown
        // factions.
        if (!State.Kingdoms.Contains(faction) && clan == null)
        {
            return;
        }
        var before = CrimeRating(faction);
        // Ratings cap at 150. For example, 140 plus 40 stores 150.
        var after = System.Math.Min(150.0, before + amount);
        if (faction == State.FactionOf(State.PlayerClan))
        {
            // Against his own faction the player tops out at 89, which is Outlaw at worst and
            // never Hunted.
            after = System.Math.Min(after, 89.0);
        }
        State.Crime!.Rating[faction] = after;
        var prosecutor = RulingClanOf(faction);
        if (!string.IsNullOrEmpty(prosecutor) && prosecutor != State.PlayerClanId)
        {
            // Relation loss is the amount divided by 6, rounded up: 6 costs 1 point and 40 costs
            // 7. It goes to the ruling clan, never the player's own.
            C.AdjustClanRelation(State.PlayerClanId, prosecutor, -(int)System.Math.Ceiling(amount / 6.0));
        }

        var name = CrimeFactionName(faction);
        // The faction id is appended to the caller's links, so the log entry and the event both
        // point at it.
        var links2 = new System.Collections.Generic.List<string>(links ?? System.Array.Empty<string>()) { faction };
        State.AddLog(LogCategory.Warning, "Crime against " + name + ": " + what + " (criminal rating " + after.ToString("0") + ").", links2.ToArray());
        var oldTier = CrimeTierOf(before);
        var newTier = CrimeTierOf(after);
        // An event is raised only when the rating crosses into a worse tier. Its flag argument is
        // true only for Outlaw and Hunted.
        if (newTier > oldTier)
        {
            C.Raise(CampaignEventKind.Warning, name + " now holds you " + CrimeTierName(newTier).ToLowerInvariant() +
                ". " + CrimeTierEffect(newTier), newTier >= CrimeTier.Outlaw, links2.ToArray());
        }
        State.Touch();
    }

    /// <summary>Daily: the criminal rating fades, and a botched sneak-in blocks a town a while.</summary>
    internal void DailyCrime()
    {
        var cr = State.Crime;
        if (cr == null)
        {
            return;
        }
        // The keys are copied first because the loop removes or rewrites entries of the same
        // dictionary.
        foreach (var key in new System.Collections.Generic.List<string>(cr.Rating.Keys))
        {
            // Daily fade is 0.6 times (1 + perk), with a negative perk treated as 0. With no perk,
            // a rating of 30 falls to 29.4 and the faction drops from Wanted to clean.
            var v = cr.Rating[key] - 0.6 * (1 + System.Math.Max(0, C.PersonalPerk(State.PlayerHero, PerkEffect.CrimeDecay, null)));
            // Entries are removed once they reach zero, or when their faction no longer exists as
            // a kingdom or clan.
            if (v <= 0 || (!State.Kingdoms.Contains(key) && State.Clans.Get(key) == null))
            {
                cr.Rating.Remove(key);
            }
            else
            {
                cr.Rating[key] = v;
            }
        }
        // Drops sneak bans whose end minute is already past. A ban ending exactly now stays until
        // the next day's pass.
        foreach (var key in new System.Collections.Generic.List<string>(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(cr.SneakBarredUntil, x => x.Value < State.Clock.Minute), x => x.Key)))
        {
            cr.SneakBarredUntil.Remove(key);
        }
        // The disguise check runs after the decay, so it sees today's faded rating.
        DailyDisguise();
        C.DailyAlleys();
    }

    // ---- paying the gate guard's fine ------------------------------------

    /// <summary>What the guards' records say you have to pay.</summary>
    public long CrimeFine(string faction, bool inDisguise)
    {
        // Anything under 0.5 counts as no crime, the same cut-off that CrimeRecords and
        // PayCrimeFineReason use.
        var v = CrimeRating(faction);
        if (v < 0.5)
        {
            return 0;
        }
        // The base is 100 plus 18 per rating point, half again in disguise. Rating 45.3 gives
        // 915.4, which rounds to 920. Math.Round's default sends exact midpoints to the even tens.
        var f = (100.0 + v * 18) * (inDisguise ? 1.5 : 1);
        return (long)(System.Math.Round(f / 10.0) * 10);
    }

    /// <summary>
    /// Returns an empty string when the fine can be paid. Otherwise it returns the first reason
    /// that blocks it, in the order checked.
    /// </summary>
    public string PayCrimeFineReason(Settlement? s)
    {
        var free = C.RequireFree();
        if (!free.Ok)
        {
            return free.Message;
        }
        if (s == null)
        {
            return "You're not at a town or castle.";
        }
        var f = CrimeFactionOf(s);
        if (CrimeRating(f) < 0.5)
        {
            return CrimeFactionName(f) + " holds nothing against you.";
        }
        // Paying works from inside the settlement or while standing at its remembered gate.
        var inside = C.CurrentSettlement() == s;
        var atGate = !inside && CrimeGate() == s;
        if (!inside && !atGate)
        {
            return "Pay at one of their towns or castles.";
        }
        // Outlaws cannot pay at the gate. They must first get inside, which for them means
        // sneaking in disguised.
        if (atGate && CrimeTierWith(s) >= CrimeTier.Outlaw)
        {
            return "The gate guards won't deal with an outlaw. Get inside first.";
        }
        // War with the faction blocks only payment at the gate, not payment from inside.
        if (atGate && State.AtWar(f, State.FactionOf(State.PlayerClan)))
        {
            return "You are at war with " + CrimeFactionName(f) + ".";
        }
        // The disguise surcharge applies only when paying from inside.
        var fine = CrimeFine(f, inside && InDisguise);
        return (State.PlayerClan?.Gold ?? 0L) < fine ? "You need " + fine.ToString("N0") + " denars to pay the fine." : "";
    }

    public CommandResult PayCrimeFine(Settlement? s)
    {
        var r = PayCrimeFineReason(s);
        if (r.Length > 0)
        {
            return CommandResult.Fail(r);
        }
        // The reason check has already proved the settlement non-null, so these values match what
        // it tested.
        var f = CrimeFactionOf(s!);
        var inside = C.CurrentSettlement() == s;
        var fine = CrimeFine(f, inside && InDisguise);
        State.Transact(State.PlayerClan, -fine, LedgerAccount.Other, "Fine for crimes against " + CrimeFactionName(f), false);
        // The whole rating for that faction is wiped. The disguise ends too, since there is
        // nothing left to hide.
        State.Crime!.Rating.Remove(f);
        State.Crime.DisguisedSettlementId = "";
        State.AddLog(LogCategory.Info, "You paid " + fine.ToString("N0") + " denars to " + CrimeFactionName(f) +
            " for your crimes. The slate is clean.", new[] { f, s!.Id });
        var msg = "You pay " + fine.ToString("N0") + " denars. " + CrimeFactionName(f) + " holds nothing more against you.";
        // Paying at the gate also clears the gate and walks the player in.
        if (!inside)
        {
            State.Crime.GateSettlementId = "";
            EnterSettlementAsPlayer(s!);
            msg += " The gates open.";
        }
        State.Touch();
        return CommandResult.Success(msg);
    }

    // ---- gates -----------------------------------------------------------
    //
    // The player stops at a town's gate when he may not go inside or is wanted by
    // its faction. The standing gate then waits for him to pay the guards' fine.

    /// <summary>Is the player, arriving at <paramref name="s"/>, stopped there?</summary>
    internal bool StopAtGate(Party p, Settlement? s)
    {
        // Only the player's party arriving at a town or castle can be stopped.
        if (p.Id != State.PlayerPartyId || s == null || s.Type != SettlementType.Town && s.Type != SettlementType.Castle)
        {
            return false;
        }
        // The player's own settlements never stop him.
        if (s.OwnerClanId == State.PlayerClanId)
        {
            return false;
        }
        // While an assault is under way the gate check is skipped entirely.
        if (C.SiegeForSettlement(s.Id) is { Stage: SiegeStage.Assault })
        {
            return false;
        }
        // Every reason for refusing the gate wins, not only the crime rating: being at
        // war with a town's faction gets you stopped too.
        return !C.CanEnter(p, s) || CrimeTierWith(s) >= CrimeTier.Wanted;
    }

    /// <summary>Stop the player at the gate, for <paramref name="s"/>.</summary>
    internal void StopPlayerAtGate(Party p, Settlement s)
    {
        // The order is cleared and the party placed on the settlement, so CrimeGate's distance and
        // no-order checks accept it afterwards.
        C.ClearOrder(p);
        p.Position = s.Position;
        State.Crime!.GateSettlementId = s.Id;
        C.UpdatePlayerTimeStates();
        // Messages are tried in order: refused entry first, then outlaw, then the fine. This
        // matches the conditions in StopAtGate.
        var what = !C.CanEnter(p, s) ? s.Name + " will not open its gates to you." :
            CrimeTierWith(s) >= CrimeTier.Outlaw ? "The gates of " + s.Name + " are shut to an outlaw." :
            "The guards at the gate of " + s.Name + " know your face: there is a fine to pay.";
        C.Raise(CampaignEventKind.Warning, what, true, s.Id);
        State.Touch();
    }

    /// <summary>The town whose gate the player is standing at, if he has stopped there.</summary>
    public Settlement? CrimeGate()
    {
        var id = State.Crime?.GateSettlementId ?? "";
        if (id.Length == 0)
        {
            return null;
        }
        var s = State.Settlements.Get(id);
        var p = State.PlayerParty;
        // The gate is dropped lazily when any check fails: party not active, it has an order, it
        // is more than 0.6 away, or the player is in an encounter or captive. Reading it can
        // therefore clear the id.
        if (s == null || p == null || p.State != PartyState.Active || p.Order.Kind != OrderKind.None ||
            Vec2.Distance(p.Position, s.Position) > 0.6 ||
            State.Player!.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.Captive)
        {
            State.Crime!.GateSettlementId = "";
            return null;
        }
        return s;
    }

    /// <summary>
    /// Leaving only forgets the gate. The party stays where it stands.
    /// </summary>
    public CommandResult LeaveGate()
    {
        State.Crime!.GateSettlementId = "";
        State.Touch();
        return CommandResult.Success("");
    }

    /// <summary>Walk the player in as a door is opened (or as a disguise gets him in).</summary>
    internal void EnterSettlementAsPlayer(Settlement s)
    {
        // Puts the party, the player's menu and his activity into the settlement together, and
        // clears KeepAccessSettlementId.
        var pp = State.PlayerParty!;
        pp.State = PartyState.InSettlement;
        pp.CurrentSettlementId = s.Id;
        pp.Position = s.Position;
        C.ClearOrder(pp);
        State.Player!.MenuSettlementId = s.Id;
        State.Player.KeepAccessSettlementId = "";
        State.Player.Activity = PlayerActivity.InSettlement;
        C.RefreshContractOffers();
        C.Raise(CampaignEventKind.ArrivedAtSettlement, "Arrived at " + s.Name + ".", true, s.Id);
    }

    // ---- disguise --------------------------------------------------------

    /// <summary>The player is inside a town disguised as a commoner.</summary>
    public bool InDisguise => C.CurrentSettlement() is { } s && State.Crime?.DisguisedSettlementId == s.Id;

    /// <summary>
    /// Callers show this text to refuse actions that would give the disguise away. It is empty when
    /// not disguised.
    /// </summary>
    public string DisguiseBlockReason() =>
        InDisguise
            ? "You're in disguise. Do that and you'll be recognised."
            : "";

    /// <summary>The chance of slipping inside without being made out.</summary>
    public double SneakChance(Settlement s)
    {
        // Example: base 0.78, rating 30 (−0.086), scouting 100 (+0.25) and 50 men (−0.1) give
        // about 0.844. War with the faction takes a further 0.08.
        var hero = State.PlayerHero;
        var men = State.PlayerParty?.Troops.TotalTroops ?? 0;
        var v = 0.78
            - CrimeRating(CrimeFactionOf(s)) / 350.0
            + (hero?.Skill("scouting") ?? 0) / 400.0
            - men / 500.0;
        if (State.AtWar(CrimeFactionOf(s), State.FactionOf(State.PlayerClan)))
        {
            v -= 0.08;
        }
        v += System.Math.Max(0, C.PersonalPerk(hero, PerkEffect.SneakChance, null));
        // The fail chance is scaled by the detection setting: at 2, the chance of 0.844 becomes 1
        // − 0.156 × 2 = 0.688.
        v = 1 - (1 - v) * C.Settings.DisguiseDetection;
        // Clamped to at least 0.15 and at most 0.92, or 0.97 when the detection setting is below
        // 1.
        return System.Math.Max(0.15, System.Math.Min(C.Settings.DisguiseDetection < 1.0 ? 0.97 : 0.92, v));
    }

    public string SneakInReason()
    {
        var free = C.RequireFree();
        if (!free.Ok)
        {
            return free.Message;
        }
        var here = CrimeGate();
        if (here == null)
        {
            return "You are not at a gate.";
        }
        // Only towns can be sneaked into. Castles refuse.
        if (here.Type != SettlementType.Town)
        {
            return "You can't slip into a castle: the gate's the only way in, and it's watched.";
        }
        if (C.IsSettlementBesieged(here))
        {
            return here.Name + " is under siege.";
        }
        // A ban from an earlier failure or recognition holds until its end minute passes.
        if (State.Crime!.SneakBarredUntil.TryGetValue(here.Id, out var until) && until > State.Clock.Minute)
        {
            return "The guards at " + here.Name + " are still watching for you. Try again later.";
        }
        var hero = State.PlayerHero;
        // A missing, inactive or unfit hero cannot try.
        if (hero == null || hero.State != HeroState.Active || !hero.CanFight)
        {
            return "You're in no state to sneak anywhere.";
        }
        return "";
    }

    public CommandResult SneakIn()
    {
        var r = SneakInReason();
        if (r.Length > 0)
        {
            return CommandResult.Fail(r);
        }
        // The reason check confirmed a gate, so this lookup returns the same settlement.
        var here = CrimeGate()!;
        var rs = State.Random.Get("crime");
        // Scouting experience and roguery are granted before the roll, so the player earns them
        // whether he succeeds or fails.
        C.GrantSkillExperience(State.PlayerHero, "scouting", 12, true);
        C.TrainRoguery(20);
        // On failure the town is barred for 720 clock minutes and the gate is forgotten. The
        // player gains 6 crime and loses 0.2 health, never falling below 0.35.
        if (!rs.Chance(SneakChance(here)))
        {
            State.Crime!.SneakBarredUntil[here.Id] = State.Clock.Minute + 720L;
            State.Crime.GateSettlementId = "";
            AddCrime(CrimeFactionOf(here), 6, "caught sneaking into " + here.Name, here.Id);
            var h = State.PlayerHero!;
            h.Health = System.Math.Max(0.35, h.Health - 0.2);
            State.Touch();
            return CommandResult.Fail("A guard sees through your disguise. You are beaten and driven off from " +
                here.Name + ".");
        }
        // On success the gate is swapped for the disguise id before entering, so InDisguise is
        // true at once.
        State.Crime!.GateSettlementId = "";
        State.Crime.DisguisedSettlementId = here.Id;
        EnterSettlementAsPlayer(here);
        State.AddLog(LogCategory.Info, "You slipped into " + here.Name + " in disguise.", here.Id);
        State.Touch();
        return CommandResult.Success("You slip in with a crowd of farmers. Keep your head down: nobody must know you are here.");
    }

    /// <summary>Daily: in your disguise you may be made out.</summary>
    internal void DailyDisguise()
    {
        // DailyCrime returns before calling this if the crime state is missing.
        var cr = State.Crime!;
        if (cr.DisguisedSettlementId.Length == 0)
        {
            return;
        }
        var s = C.CurrentSettlement();
        // Being anywhere other than the disguised town ends the disguise quietly.
        if (s == null || s.Id != cr.DisguisedSettlementId)
        {
            cr.DisguisedSettlementId = "";
            return;
        }
        var rs = State.Random.Get("crime");
        // Example: scouting 150 and rating 60 give 0.1 − 0.1 + 0.04 = 0.04, which is then scaled
        // by the detection setting.
        var v = 0.1
            - (State.PlayerHero?.Skill("scouting") ?? 0) / 1500.0
            + CrimeRating(CrimeFactionOf(s)) / 1500.0;
        v *= C.Settings.DisguiseDetection;
        // A siege always exposes the player. Otherwise the chance never drops below 0.03 times the
        // detection setting.
        if (C.IsSettlementBesieged(s) || rs.Chance(System.Math.Max(0.03 * C.Settings.DisguiseDetection, v)))
        {
            // Made out: thrown out, and not let back into that town for a while.
            cr.DisguisedSettlementId = "";
            C.LeaveSettlementInternal(State.PlayerParty!);
            // Recognition bars the town for 1440 minutes, twice as long as a failed sneak-in.
            cr.SneakBarredUntil[s.Id] = State.Clock.Minute + 1440L;
            // The crime is added after the party has left, using the same settlement's faction.
            AddCrime(CrimeFactionOf(s), 6, "recognised in " + s.Name, s.Id);
            C.UpdatePlayerTimeStates();
            C.Raise(CampaignEventKind.Warning, "You were recognised in " + s.Name + " and had to flee the town.", true, s.Id);
        }
    }

    // ---- executing a prisoner --------------------------------------------

    /// <summary>Empty if <paramref name="heroId"/> can be put to death by the player.</summary>
    public string ExecuteReason(string heroId, bool inDungeon)
    {
        // Shared prisoner checks run first, and their message wins.
        var r = C.NamedPrisonerActionReason(heroId, inDungeon);
        if (r.Length > 0)
        {
            return r;
        }
        var h = State.Heroes.Get(heroId);
        if (h == null || h.State != HeroState.Captive)
        {
            return "That hero isn't your prisoner.";
        }
        if (h.Occupation != HeroOccupation.Lord)
        {
            return "Only lords and ladies are put to death for their crimes.";
        }
        if (h.ClanId == State.PlayerClanId)
        {
            return h.Name + " is of your own clan.";
        }
        if (!C.IsGrown(h))
        {
            return h.Name + " is a child.";
        }
        // Influence is checked only when the execution has a positive cost.
        var cost = C.ExecutionInfluenceCost(State.PlayerClan);
        if (cost > 0 && State.PlayerClan!.Influence < cost)
        {
            return "Trial by Jury: putting a captive to death costs " + cost + " influence.";
        }
        return "";
    }

    /// <summary>
    /// The player has <paramref name="heroId"/> put to death. It worsens his relation with the
    /// victim's clan, the clans of the victim's faction and every honourable or merciful lord,
    /// pleases the cruel, and he carries the criminal rating of it.
    /// </summary>
    public CommandResult ExecutePrisoner(string heroId, bool inDungeon)
    {
        var block = ExecuteReason(heroId, inDungeon);
        if (block.Length > 0)
        {
            return CommandResult.Fail(block);
        }
        var h = State.Heroes.Get(heroId)!;
        var clan = State.Clans.Get(h.ClanId);
        var faction = State.FactionOf(clan);
        // The cost is recomputed and influence is floored at zero.
        var cost = C.ExecutionInfluenceCost(State.PlayerClan);
        if (cost > 0)
        {
            State.PlayerClan!.Influence = System.Math.Max(0, State.PlayerClan.Influence - cost);
        }
        C.HeroDies(h, "by execution");
        // The victim's id is recorded after the death is processed.
        State.Crime!.Executed.Add(h.Id);
        // Every living member of the victim's clan remembers the execution. If the victim has no
        // clan id, no one does.
        foreach (var k in new System.Collections.Generic.List<Hero>(System.Linq.Enumerable.Where(State.Heroes, x => x.ClanId == h.ClanId && x.Id != h.Id && x.State != HeroState.Dead && !string.IsNullOrEmpty(h.ClanId))))
        {
            C.RememberHero(k, "executed_kin", h.Name);
        }
        C.CompanionsReactToExecution(h);
        if (clan != null)
        {
            // The victim's own clan takes the heaviest hit, −60.
            C.AdjustClanRelation(State.PlayerClanId, clan.Id, -60);
        }
        // His faction's clans, and the other lords.
        foreach (var c in new System.Collections.Generic.List<Clan>(System.Linq.Enumerable.Where(State.Clans,
            c => !c.IsBandit && c.Id != State.PlayerClanId && c.Id != clan?.Id && !c.IsEliminated)))
        {
            // Other clans of the victim's faction take −15 whatever their leader's nature.
            if (faction.Length > 0 && State.FactionOf(c) == faction)
            {
                C.AdjustClanRelation(State.PlayerClanId, c.Id, -15);
                continue;
            }
            // A lord who is half-decent is shocked; one who is not is glad of it.
            var lordHero = State.Heroes.Get(c.LeaderHeroId);
            if (lordHero != null)
            {
                // Honour or mercy above zero costs 8 points. A leader with no honour and negative
                // mercy gives +2. Any other leader, or a clan without a leader hero, is unchanged.
                var p = Campaign.PersonalityOf(lordHero);
                if (p.Honor > 0 || p.Mercy > 0)
                {
                    C.AdjustClanRelation(State.PlayerClanId, c.Id, -8);
                }
                else if (p.Mercy < 0)
                {
                    C.AdjustClanRelation(State.PlayerClanId, c.Id, 2);
                }
            }
        }
        // A rating of 40 makes a clean player Wanted, and one already at 20 becomes Outlaw.
        // AddCrime also costs 7 relation with the prosecuting clan, and does nothing for bandit or
        // factionless victims.
        AddCrime(faction, 40, "the execution of " + h.Name, h.Id);
        var msg = "You had " + h.Name + (clan != null ? " of " + clan.Name : "") + " put to death. Word of it will spread.";
        State.AddLog(LogCategory.Politics, msg, h.Id);
        C.Raise(CampaignEventKind.Warning, msg, false, h.Id);
        State.Touch();
        return CommandResult.Success(msg);
    }
}
