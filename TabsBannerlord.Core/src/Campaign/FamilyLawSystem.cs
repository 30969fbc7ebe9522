using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>
/// Clan inheritance when a line runs out, and having done with a spouse. What becomes of a
/// clan's men, fiefs, members and money when there is no one left to lead it, and how to cut
/// yourself loose, are law.
/// </summary>
internal sealed class FamilyLawSystem
{
    private readonly Campaign Host;

    internal FamilyLawSystem(Campaign host)
    {
        Host = host;
    }

    private CampaignState State => Host.State;

    private bool LivingClan(Clan? clan) =>
        clan is not null && !clan.IsBandit && !clan.IsEliminated;

    private bool AiClan(Clan? clan) =>
        LivingClan(clan) && clan!.Id != State.PlayerClanId;

    /// <summary>
    /// A clan's line has ended when it has no grown, living, <i>noble</i> member left, free or
    /// captive.
    /// </summary>
    internal bool LineEnded(Clan? clan) =>
        AiClan(clan) && !State.Heroes.Any(h =>
            h.ClanId == clan!.Id && h.State != HeroState.Dead && Host.IsGrown(h) && Host.IsNoble(h)
            && (h.State == HeroState.Active || h.State == HeroState.Captive));

    /// <summary>A clan ruling a kingdom that still stands.</summary>
    internal bool RulesAKingdom(Clan clan) =>
        State.Kingdoms.Any(k => !k.IsEliminated && k.RulerClanId == clan.Id);

    /// <summary>The hero the line closes on: the leader, else the most recently dead of its lords.</summary>
    internal Hero? LastOfLine(Clan clan)
    {
        Hero? ruler = State.Heroes.Get(clan.LeaderHeroId);
        // The leader counts only while still in this clan; a leader who has moved elsewhere falls
        // back to the most recently dead lord, ties broken by id.
        if (ruler is not null && ruler.ClanId == clan.Id) return ruler;
        return State.Heroes
            .Where(h => h.ClanId == clan.Id && h.State == HeroState.Dead && (Host.IsNoble(h) || h.Occupation == HeroOccupation.Lord))
            .OrderByDescending(h => h.DeathDay).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>How close <paramref name="h"/> is to the line that has ended.</summary>
    internal int KinRank(Hero? last, Clan clan, Hero h)
    {
        if (last is not null)
        {
            if (h.FatherId == last.Id || h.MotherId == last.Id) return 0; // a child
            // A former spouse ranks as a widow only while the tie ended without divorce; a
            // divorced partner falls through to the later ranks.
            if (h.Id == last.SpouseId || (last.FormerSpouseIds?.Contains(h.Id) == true && last.DivorcedIds?.Contains(h.Id) != true)) return 1; // a widow
            if (Host.SiblingsOf(last).Any(x => x.Id == h.Id)) return 2; // a brother or sister
            if (last.FatherId == h.Id || last.MotherId == h.Id) return 3; // a parent
            if (Host.ParentsOf(h).Any(p => p.FatherId == last.Id || p.MotherId == last.Id)) return 4; // a grandchild
            if (Host.ParentsOf(h).Any(p => Host.SiblingsOf(last).Any(x => x.Id == p.Id))) return 5; // a nephew or niece
        }
        // Rank 6 needs no last hero: a parent in or born to the clan, or the hero's own birth
        // clan, is enough. Anyone else gets -1 and is never an heir.
        if (Host.ParentsOf(h).Any(p => p.ClanId == clan.Id || p.BirthClanId == clan.Id) || h.BirthClanId == clan.Id)
            return 6; // of the clan's blood still
        return -1;
    }

    /// <summary>Who a dead line falls to: the nearest grown, living, noble kin in another living clan.</summary>
    public Hero? ClanHeir(Clan clan)
    {
        if (!AiClan(clan)) return null;
        Hero? last = LastOfLine(clan);
        // Heirs come only from other living clans, so the inheritance always moves the clan's
        // holdings away from the clan being eliminated.
        return State.Heroes.Where(h => h.State != HeroState.Dead && h.ClanId != clan.Id && Host.IsGrown(h)
                && (Host.IsNoble(h) || h.IsPlayer) && LivingClan(State.Clans.Get(h.ClanId)))
            .Select(x => new { Hero = x, Rank = KinRank(last, clan, x) })
            .Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank).ThenBy(x => !x.Hero.IsPlayer ? 1 : 0) // on a tie the player comes first
            .ThenByDescending(x => Host.HeroAge(x.Hero)).ThenBy(x => x.Hero.Id, StringComparer.Ordinal)
            .Select(x => x.Hero).FirstOrDefault();
    }

    /// <summary>
    /// Inheritance where a line ends. A clan that rules a kingdom is skipped here; that is the
    /// kingdom's crisis, not silently dissolved.
    /// </summary>
    internal void InheritExtinctClans()
    {
        // The list is copied and sorted by id so clans eliminated during the loop do not disturb
        // the enumeration and inheritance runs in the same order each time.
        foreach (Clan clan in State.Clans.Where(AiClan).OrderBy(c => c.Id, StringComparer.Ordinal).ToList())
        {
            // A kingdom's ruling clan is left alone even when its line has ended, so no kingdom
            // loses its ruler here.
            if (!LineEnded(clan) || RulesAKingdom(clan)) continue;
            Hero? heir = ClanHeir(clan);
            if (heir is not null) Inherit(clan, State.Clans.Require(heir.ClanId), heir);
        }
    }

    /// <summary>
    /// A clan's line having ended, its fiefs, caravans, money and living members pass to the clan
    /// of <paramref name="heir"/>, its nearest kin, and the clan is eliminated.
    /// </summary>
    internal void Inherit(Clan clan, Clan to, Hero heir)
    {
        Hero? last = LastOfLine(clan);
        bool toPlayer = to.Id == State.PlayerClanId;
        // Clan caravans pass to the heir's clan unless that is the player's; other caravans hand their
        // gold to the heir's clan and disband, and lords' warbands disband.
        foreach (Party p in State.Parties.Where(p =>
                p.ClanId == clan.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded
                && string.IsNullOrEmpty(p.EncounterId) && p.State != PartyState.Engaged).ToList())
        {
            CaravanState? caravan = Host.CaravanFor(p);
            // A clan caravan keeps running under the heir's clan, but never passes to the player's
            // clan; there it falls to the branch below, paying out its gold and disbanding.
            if (caravan is { ClanCaravan: true } && !toPlayer)
            {
                caravan.OwnerClanId = to.Id;
                p.ClanId = to.Id;
                p.Name = to.Name + " caravan";
                continue;
            }
            if (caravan is not null)
            {
                // The caravan's gold is credited before its purse is zeroed and the party
                // destroyed, so the money reaches the heir's clan rather than vanishing with the
                // party.
                if (p.Gold > 0) State.Transact(to, p.Gold, LedgerAccount.Trade, "Inherited from " + p.Name);
                p.Gold = 0;
                p.Cargo.Clear();
                p.Troops.Stacks.Clear();
                caravan.Status = "Disbanded";
                caravan.CargoCosts.Clear();
                OutcomeCommitter.DestroyParty(Host, p, "its clan's line ended");
            }
            else if (p.Kind == PartyKind.Lord)
            {
                // A lord's own warband.
                Host.DisbandLordParty(p, "the line of " + clan.Name + " ended");
            }
        }
        List<Settlement> fiefs = State.Settlements.Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout)
            .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        foreach (Settlement s in fiefs) Host.ChangeSettlementOwner(s, to.Id);
        // A negative balance is not passed on; the heir's clan takes only a positive treasury, and
        // the dead clan is debited the same amount so the two entries cancel.
        long gold = Math.Max(0L, clan.Gold);
        if (gold > 0) { State.Transact(clan, -gold, LedgerAccount.Other, "Inheritance passed to " + to.Name); State.Transact(to, gold, LedgerAccount.Other, "Inheritance from " + clan.Name); }
        // Every living member still in the clan goes to the heir's clan.
        var displaced = State.Heroes.Where(h => h.ClanId == clan.Id && h.State != HeroState.Dead)
            .OrderBy(h => h.Id, StringComparer.Ordinal).ToList();
        foreach (Hero b in displaced) Host.MoveHeroToClan(b, to);
        clan.IsEliminated = true;
        // The leader is cleared once the clan is eliminated, since its remaining members now
        // belong to the heir's clan.
        clan.LeaderHeroId = "";
        // A line dies with its clan as a diplomatic actor; its independent ties do not outlive it.
        Host.ClearClanIndependentDiplomacy(clan.Id);
        string what = (fiefs.Count > 0 ? string.Join(", ", fiefs.Select(s => s.Name)) : "no fiefs")
                      + (gold > 0 ? " and " + gold.ToString("N0") + " denars" : "")
                      + (displaced.Count > 0 ? "; " + displaced.Count + (displaced.Count == 1 ? " child goes" : " children go") + " with them as wards" : "");
        string text = "The line of " + clan.Name + " has ended" + (last is not null ? " with " + last.Name : "") + ". "
                      + heir.Name + (toPlayer && heir.IsPlayer ? ", you, " : " of " + to.Name + ", ")
                      + "the nearest kin, inherits " + what + ".";
        State.AddLog(toPlayer ? LogCategory.Info : LogCategory.Politics, text, [clan.Id, to.Id, heir.Id]);
        if (toPlayer)
            Host.Raise(CampaignEventKind.Family, (heir.IsPlayer ? "You inherit" : to.Name + " inherits") + " from " + clan.Name + ": " + what + ".", true, [clan.Id, heir.Id]);
        // Fief owners and clans have changed, so diplomacy is recomputed once after everything has
        // moved.
        Host.OnDiplomacyChanged();
        State.Touch();
    }

    /// <summary>
    /// Where a spouse goes when it is over: back home if their birth clan will take them, else to
    /// a clan of a parent or sibling, failing that the one with fewest mouths of its own to feed,
    /// of their own culture where there is one.
    /// </summary>
    internal Clan? DivorceDestination(Hero? spouse)
    {
        if (spouse is null) return null;
        Clan? origin = State.Clans.Get(spouse.BirthClanId ?? "");
        // The birth clan wins whenever it is a living AI clan; the player's own clan never
        // qualifies, since AiClan excludes it.
        if (AiClan(origin)) return origin;
        foreach (Hero p in Host.ParentsOf(spouse))
        {
            Clan? pc = State.Clans.Get(p.ClanId);
            if (AiClan(pc)) return pc;
        }
        foreach (Hero sib in Host.SiblingsOf(spouse).OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            Clan? sc = State.Clans.Get(sib.ClanId);
            if (AiClan(sc)) return sc;
        }
        List<Clan> living = State.Clans.Where(AiClan).ToList();
        List<Clan> same = living.Where(c => c.CultureId == spouse.CultureId).ToList();
        // Culture is only a filter when some clan shares it; otherwise every living AI clan
        // competes, the one with fewest living members winning, ties broken by id.
        return (same.Count > 0 ? same : living).OrderBy(c => Host.LivingClanMembers(c).Count)
            .ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault();
    }

    /// <summary>
    /// Why the player cannot put their spouse away just now, or the empty string.
    /// </summary>
    public string DivorceReason()
    {
        Hero? me = State.PlayerHero;
        if (me is null || me.State != HeroState.Active) return "You are not free to do that.";
        if (Host.AwaitingHeir || Host.LineEnded) return "Choose your heir first.";
        PlayerActivity act = State.Player.Activity;
        if (act == PlayerActivity.Captive) return "You are a prisoner.";
        if (act == PlayerActivity.InBattle || act == PlayerActivity.InEncounter) return "Finish the encounter first.";
        Hero? partner = Host.SpouseOf(me);
        if (partner is null) return "You are not married.";
        if (partner.ClanId != State.PlayerClanId) return partner.Name + " is not of your clan.";
        if (partner.State != HeroState.Active) return partner.Name + " must be free first.";
        if (me.ChildDueDay >= 0 || partner.ChildDueDay >= 0) return "Wait until the child is born.";
        if (Host.GovernorAssignedSettlement(partner.Id) is not null) return "Recall " + partner.Name + " from governing first.";
        if (State.Parties.Any(p => p.LeaderHeroId == partner.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
            return partner.Name + " leads a party of their own: bring them back first.";
        if (Host.HeroBusy(partner)) return partner.Name + " is busy.";
        // This check runs last and makes Divorce's use of the destination non-null; a divorce with
        // nowhere for the spouse to go is refused.
        if (DivorceDestination(partner) is null) return "There is nowhere for " + partner.Name + " to go.";
        return "";
    }

    /// <summary>
    /// Ends the player's marriage. The spouse returns to their birth clan (or the nearest living
    /// clan of their blood), whose relation with the player's clan falls. Children stay with the
    /// player. The spouse's courtships are cleared.
    /// </summary>
    public CommandResult Divorce()
    {
        string why = DivorceReason();
        // All preconditions live in DivorceReason, so the null-forgiving lookups below hold only
        // because this guard passed.
        if (why.Length > 0) return CommandResult.Fail(why);

        Hero me = State.PlayerHero!;
        Hero partner = Host.SpouseOf(me)!;
        Clan home = DivorceDestination(partner)!;

        me.SpouseId = "";
        partner.SpouseId = "";
        (me.FormerSpouseIds ??= []).Add(partner.Id);
        (partner.FormerSpouseIds ??= []).Add(me.Id);
        (me.DivorcedIds ??= []).Add(partner.Id);
        (partner.DivorcedIds ??= []).Add(me.Id);
        // Courtships involving the partner are dropped on either side before the move to the new
        // clan.
        State.Families?.Courtships?.RemoveAll(c => c.HeroId == partner.Id || c.SuitorId == partner.Id);

        Host.MoveHeroToClan(partner, home);
        // The relation penalty falls on the clan the spouse returns to, e.g. a relation of 10
        // becomes -10.
        Host.AdjustClanRelation(State.PlayerClanId, home.Id, -20);
        string text = "You and " + partner.Name + " are divorced. " + partner.Name + " returns to "
            + home.Name + "; your children stay with you.";
        State.AddLog(LogCategory.Info, text, [me.Id, partner.Id, home.Id]);
        Host.Raise(CampaignEventKind.Family, text, false, [me.Id, partner.Id]);
        State.Touch();
        return CommandResult.Success(text);
    }
}
