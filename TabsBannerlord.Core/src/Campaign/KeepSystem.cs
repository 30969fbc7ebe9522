using System;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Towns and castles have keeps with a guarded gate — your own town or
    /// castle, or a friendly one of your realm, lets you straight in; any
    /// other place asks the captain of the guard for leave, which costs.
    /// </summary>
    internal sealed class KeepSystem
    {
        /// <summary>
        /// Host campaign; state and shared checks go through it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        internal KeepSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        private CampaignState State
        {
            get { return C.State; }
        }

        public static bool HasKeep(Settlement s)
        {
            return s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
        }

        /// <summary>
        /// Why the keep's gate recognises the player without a bribe — your
        /// own town or castle, or a town/castle of your realm — or "" when
        /// it does not.
        /// </summary>
        public string KeepFreeAccessReason(Settlement s)
        {
            // A null settlement gives "" (no free access). A settlement with no keep gives a
            // non-empty text. Callers check HasKeep first, because that text would otherwise read
            // as free access.
            if (s == null) return "";
            if (!HasKeep(s)) return "There is no keep here.";
            Clan mine = State.PlayerClan;
            if (mine == null) return "";
            if (s.OwnerClanId == mine.Id)
            {
                return "This is your clan's " + (s.Type == SettlementType.Town ? "town" : "castle") + ".";
            }
            Clan owner = State.Clans.Get(s.OwnerClanId);
            // A clan with no kingdom never matches, so two clans that both have no kingdom are not
            // treated as the same realm.
            if (owner != null && !string.IsNullOrEmpty(mine.KingdomId) && owner.KingdomId == mine.KingdomId)
            {
                return owner.Name + " is of your realm.";
            }
            return "";
        }

        /// <summary>
        /// Does the player have the keep's run of the place: free access, or
        /// the bribe paid there, and only while still standing in it.
        /// </summary>
        public bool HasKeepAccess(Settlement s)
        {
            if (s == null) return false;
            // Places without a keep count as always open.
            if (!HasKeep(s)) return true;
            // In disguise the player is not cleared by the guard's own
            // paperwork — the bribe is still required.
            if (C.InDisguise && CurrentSettlementId() == s.Id) return false;
            if (KeepFreeAccessReason(s).Length > 0) return true;
            // A paid bribe counts only for the settlement it was paid at, and only while the
            // player is standing there.
            return State.Player.KeepAccessSettlementId == s.Id && CurrentSettlementId() == s.Id;
        }

        private string CurrentSettlementId()
        {
            Settlement current = C.CurrentSettlement();
            return current != null ? current.Id : null;
        }

        /// <summary>Denars to slip the captain of the guard — rounded to 10.</summary>
        public long KeepBribeCost(Settlement s)
        {
            if (s == null) return 0;
            // Example: a town at prosperity 3000 costs 150 + 150 = 300, and a castle at prosperity
            // 1000 costs 100 + 30 = 130. Negative prosperity is treated as 0.
            double prosperity = Math.Max(0.0, s.Prosperity);
            double raw = s.Type == SettlementType.Town
                ? 150.0 + prosperity * 0.05
                : 100.0 + prosperity * 0.03;
            return (long)(Math.Round(raw / 10.0) * 10.0);
        }

        public string KeepBribeReason()
        {
            string disguise = C.DisguiseBlockReason();
            if (disguise.Length > 0) return disguise;
            CommandResult block = C.RequireFree();
            if (!block.Ok) return block.Message;
            Settlement s = C.CurrentSettlement();
            if (s == null || State.Player.Activity != PlayerActivity.InSettlement) return "You're not in a town or castle.";
            if (!HasKeep(s)) return "There is no keep here.";
            if (HasKeepAccess(s)) return "You're already in.";
            if (C.IsSettlementBesieged(s)) return "The keep's shut during the siege.";
            Clan owner = State.Clans.Get(s.OwnerClanId);
            if (owner != null && State.AreHostile(State.PlayerClan, owner)) return "An enemy's guards won't take a bribe.";
            long cost = KeepBribeCost(s);
            if ((State.PlayerClan?.Gold ?? 0) < cost)
            {
                return "You need " + cost.ToString("N0") + " denars to bribe the guards.";
            }
            return "";
        }

        public CommandResult BribeKeepGuards()
        {
            string reason = KeepBribeReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement s = C.CurrentSettlement();
            long cost = KeepBribeCost(s);
            // The gold check in KeepBribeReason runs first, so this debit never exceeds the clan's
            // gold.
            State.Transact(State.PlayerClan, -cost, LedgerAccount.Other, "Bribed the keep guards at " + s.Name, false);
            State.Player.KeepAccessSettlementId = s.Id;
            State.AddLog(LogCategory.Info, "Bribed the guards of " + s.Name + "'s keep (" + cost.ToString("N0") + " denars).", s.Id);
            State.Touch();
            return CommandResult.Success("The guards take your " + cost.ToString("N0") + " denars and let you into the keep.");
        }
    }
}
