/*
 * Gives a newly created player hero starting clothes and a body size. CreationClothing limits the
 * choice to known pieces of tier 3 or lower for the culture. ApplyCreationLooks checks each
 * requested slot against that set, keeps the valid entries, and counts the rest as dropped. Looks
 * can only be applied while the character is newly created.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    using Content;

    /// <summary>The clothes characters are created wearing.</summary>
    internal sealed class CreationLooksSystem
    {
        private readonly Campaign C;
        internal CreationLooksSystem(Campaign host) { C = host; }

        private ContentDatabase Content { get { return C.Content; } }
        private CampaignState State { get { return C.State; } }

        public System.Collections.Generic.SortedSet<string> CreationClothing(string cultureId)
        {
            // Starts from the culture's clothing plus any unit pieces in the wardrobe state.
            var pieces = CharacterCreation.CultureClothing(Content, State.Wardrobe?.UnitPieces, cultureId);
            // Unknown piece ids are removed too, because a null piece fails the lookup test before
            // Tier is read.
            pieces.RemoveWhere(id => C.ClothingPiece(id) == null || C.ClothingPiece(id).Tier > 3);
            return pieces;
        }

        public CommandResult ApplyCreationLooks(HeroEquipmentState looks)
        {
            // No looks means nothing changes and the command still succeeds with an empty message.
            if (looks == null) return CommandResult.Success("");
            Hero hero = State.PlayerHero;
            if (hero?.Creation == null) return CommandResult.Fail("Only a created character can choose their looks.");
            // Allowed only at the creation moment: clock minute 480, no loadout yet, and the party
            // inside a settlement.
            if (State.Clock.Minute != 480 || hero.Loadout != null
                || State.PlayerParty?.State != PartyState.InSettlement)
                return CommandResult.Fail("Looks are chosen when the character is created.");
            if (!Campaign.SupportsWardrobe(C.UnitDef(hero.UnitId)))
                return CommandResult.Fail("This archetype can't change clothes.");
            var pieces = CreationClothing(hero.CultureId);
            var clothing = new System.Collections.Generic.SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
            int dropped = 0;
            foreach (var kv in looks.Clothing ?? new System.Collections.Generic.SortedDictionary<string, WornClothingState>(StringComparer.Ordinal))
            {
                ClothingSlot slot;
                WornClothingState worn = kv.Value;
                if (worn == null || !Wardrobe.TryParseSlotKey(kv.Key, out slot)) { dropped++; continue; }
                if (worn.Bare)
                {
                    // A bare slot must carry no piece or colours; otherwise the entry is dropped
                    // rather than guessed.
                    if (!string.IsNullOrEmpty(worn.PieceId) || (worn.Colors?.Count ?? 0) > 0) { dropped++; continue; }
                    clothing[kv.Key] = new WornClothingState { Bare = true };
                    continue;
                }
                ClothingPieceDef piece = C.ClothingPiece(worn.PieceId);
                var colors = Wardrobe.NormalizeColors(worn.Colors);
                // A piece must exist, fit the slot it is keyed under, be offered to this culture,
                // and use no more colours than it has channels. Each colour must lie between -1
                // and 255.
                if (piece == null || piece.Slot != slot || !pieces.Contains(piece.Id) || colors.Count > piece.ColorChannels
                    || colors.Any(c => c < -1 || c > 255))
                { dropped++; continue; }
                clothing[kv.Key] = new WornClothingState { PieceId = piece.Id, Colors = colors };
            }
            // An invalid size falls back to 1.0, the default size.
            double size = Wardrobe.ValidSize(looks.Size) ? Wardrobe.RoundSize(looks.Size) : 1.0;
            var equipment = new HeroEquipmentState { Clothing = clothing, Size = size };
            // A loadout is stored only when it differs from the defaults.
            if (equipment.HasOverrides) hero.Loadout = equipment;
            State.Touch();
            string summary = clothing.Count == 0 && Math.Abs(size - 1.0) < 1e-9
                ? "" : hero.Name + " is dressed as you chose.";
            // Trim removes the leading space when nothing else was said, e.g. two dropped pieces
            // give "2 chosen pieces are not available in this game and were left out."
            if (dropped > 0) summary = (summary + " " + dropped + " chosen piece" + (dropped == 1 ? " is" : "s are")
                + " not available in this game and " + (dropped == 1 ? "was" : "were") + " left out.").Trim();
            if (dropped > 0) State.AddLog(LogCategory.Info, summary, hero.Id);
            return CommandResult.Success(summary);
        }
    }
}
