/*
 * Carries one perk effect, its scope, numeric value and target identifier.
 */
namespace TabsBannerlord.Core.Content
{
    /// One typed perk modifier.
    public sealed class PerkMod
    {
        public PerkEffect Effect;
        public PerkScope Scope;
        public double Value;
        public string Target = "";
    }
}
