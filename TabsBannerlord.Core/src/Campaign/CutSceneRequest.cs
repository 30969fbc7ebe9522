namespace TabsBannerlord.Core.Campaign
{
    public enum CutSceneKind { None, ClanTakingHold, ChampionCrowned, FealtySworn, KingdomFounded }

    /// <summary>A queued ceremony: what happened, where it is staged, who else stands in it, and
    /// the texts shown before and after.</summary>
    public sealed class CutSceneRequest
    {
        public CutSceneKind Kind;
        public string SettlementId = "";
        public string OtherHeroId = "";
        public string Title = "";
        public string Opening = "";
        public string Closing = "";
        public long QueuedMinute;

        /// <summary>The scene's mission id, "ceremony:&lt;kind&gt;:&lt;settlement&gt;".</summary>
        public string Mission => "ceremony:" + Kind + ":" + SettlementId;
    }
}
