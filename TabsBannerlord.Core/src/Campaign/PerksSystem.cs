using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Split out of the monolith. Perks are skill-gated hero effects for the hero himself, party roles, the clan leader
    // and settlement governors.
    internal sealed class PerksSystem
    {
        private readonly Campaign C;
        internal PerksSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;
        private static readonly PartyRole[] Roles = (PartyRole[])Enum.GetValues(typeof(PartyRole));

        // A perk counts only if the hero has it, meets its skill requirement, and holds no other perk of the same group.
        internal static bool IsActive(Hero hero, HeroPerkDef perk)
        {
            if (hero?.Perks == null || perk == null || !hero.Perks.Contains(perk.Id)) return false;
            if (hero.Skill(perk.Skill) < perk.RequiredSkill) return false;
            // Counts every perk the hero holds in this group, including this one. Holding two
            // perks of one group switches both off.
            int inGroup = 0;
            foreach (string id in hero.Perks)
            {
                HeroPerkDef other = HeroPerks.Get(id);
                if (other != null && other.Group == perk.Group) inGroup++;
            }
            return inGroup == 1;
        }

        // Sum of a hero's active perk modifiers for an effect and scope. A modifier with a target applies only when that
        // target is asked for; an empty target applies to every target.
        internal static double HeroValue(Hero hero, PerkEffect effect, PerkScope scope, string target = null)
        {
            if (hero?.Perks == null || hero.Perks.Count == 0) return 0;
            if (hero.State == HeroState.Dead) return 0;
            double sum = 0;
            foreach (string id in hero.Perks)
            {
                HeroPerkDef perk = HeroPerks.Get(id);
                if (perk == null || perk.Mods.Count == 0) continue;
                bool active = false;
                bool asked = false;
                foreach (PerkMod m in perk.Mods)
                {
                    if (m.Effect != effect || m.Scope != scope) continue;
                    // A targeted modifier counts only when exactly its target is asked for. A null
                    // target skips every targeted modifier and keeps only untargeted ones.
                    if (m.Target.Length > 0 && target != null && m.Target != target) continue;
                    if (m.Target.Length > 0 && target == null) continue;
                    // IsActive is evaluated at most once per perk, and only when some modifier
                    // matches.
                    if (!asked) { active = IsActive(hero, perk); asked = true; }
                    if (active) sum += m.Value;
                }
            }
            return sum;
        }
        public double PersonalPerk(Hero hero, PerkEffect effect, string target = null) =>
            HeroValue(hero, effect, PerkScope.Personal, target);
        public static PerkScope RoleScope(PartyRole role)
        {
            switch (role)
            {
                case PartyRole.Scout: return PerkScope.Scout;
                case PartyRole.Surgeon: return PerkScope.Surgeon;
                case PartyRole.Engineer: return PerkScope.Engineer;
                default: return PerkScope.Quartermaster;
            }
        }
        // Only the player clan's parties: the present leader's perks plus each role holder's.
        public double PartyPerk(Party party, PerkEffect effect, string target = null)
        {
            // Parties outside the player clan never get perk bonuses.
            if (party == null || string.IsNullOrEmpty(party.ClanId) || party.ClanId != State.PlayerClanId) return 0;
            if (party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return 0;
            double sum = 0;
            Hero leader = State.Heroes.Get(party.LeaderHeroId ?? "");
            // The leader's Leader-scope perks count only while he can fight and is present with
            // the party. Role holders are not checked this way here.
            if (leader != null && leader.CanFight && Campaign.IsPresentPartyHero(party, leader))
                sum += HeroValue(leader, effect, PerkScope.Leader, target);
            foreach (PartyRole role in Roles)
            {
                Hero holder = C.RoleHolder(party, role);
                if (holder != null) sum += HeroValue(holder, effect, RoleScope(role), target);
            }
            return sum;
        }

        // The player clan leader's perks in the clan-leader scope.
        public double ClanPerk(Clan clan, PerkEffect effect)
        {
            if (clan == null || clan.Id != State.PlayerClanId) return 0;
            Hero leader = State.Heroes.Get(clan.LeaderHeroId ?? "");
            return leader == null || leader.State == HeroState.Dead
                ? 0
                : HeroValue(leader, effect, PerkScope.ClanLeader);
        }

        // Player-owned settlements: the clan leader's perks plus a stationed governor's.
        public double SettlementPerk(Settlement settlement, PerkEffect effect)
        {
            if (settlement == null || string.IsNullOrEmpty(settlement.OwnerClanId) || settlement.OwnerClanId != State.PlayerClanId) return 0;
            double sum = ClanPerk(State.Clans.Get(settlement.OwnerClanId), effect);
            Hero governor = C.SettlementGovernor(settlement);
            if (governor != null && C.IsStationedGovernor(settlement, governor))
                sum += HeroValue(governor, effect, PerkScope.Governor);
            return sum;
        }
        public string CombatantWeaponSkill(Combatant c)
        {
            if (c == null || !c.IsHero) return "";
            Hero hero = State.Heroes.Get(c.HeroId);
            return hero == null ? "" : C.MainWeaponSkill(hero);
        }
        public double TroopHealthMultiplier(Combatant c)
        {
            // A negative Id returns 1, so those combatants get no troop health bonus.
            if (c == null || c.IsHero || c.Id < 0) return 1;
            Party party = State.Parties.Get(c.PartyId ?? "");
            return 1.0 + Math.Max(0, PartyPerk(party, PerkEffect.TroopHealth, c.Role.ToString()));
        }
        // Troops use their party's damage perks; a hero gets up to 0.15 from his main weapon skill (capped at 300) plus
        // his own damage perks.
        public double DamageMultiplier(Combatant c)
        {
            if (c == null) return 1;
            if (!c.IsHero)
            {
                Party p = State.Parties.Get(c.PartyId ?? "");
                return 1.0 + Math.Max(0, PartyPerk(p, PerkEffect.TroopDamage, c.Role.ToString()));
            }
            Hero hero = State.Heroes.Get(c.HeroId);
            if (hero == null) return 1;
            string skill = C.MainWeaponSkill(hero);
            // Skill is clamped to [0,300], so the weapon bonus tops out at +0.15. Skill 150 gives
            // +0.075.
            double level = Math.Max(0, Math.Min(300, hero.Skill(skill)));
            return 1.0 + (level / 300.0) * 0.15 + Math.Max(0, PersonalPerk(hero, PerkEffect.HeroDamage, skill));
        }

        public double DamageTakenMultiplier(Combatant c)
        {
            if (c == null || !c.IsHero) return 1;
            Hero hero = State.Heroes.Get(c.HeroId);
            // The perk reduction is floored so heroes always take at least 40% of damage.
            return Math.Max(0.4, 1.0 - Math.Max(0, PersonalPerk(hero, PerkEffect.HeroDamageTaken)));
        }
    }
}
