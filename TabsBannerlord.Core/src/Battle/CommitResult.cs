/*
 * Result of committing a battle: success and duplicate flags, error text, and the produced report.
 */
namespace TabsBannerlord.Core.Battle
{
    /// <summary>Outcome of committing a battle.</summary>
    public sealed class CommitResult
    {
        public bool Success;
        public bool Duplicate;
        public string Error = "";
        public BattleReport Report;
    }
}
