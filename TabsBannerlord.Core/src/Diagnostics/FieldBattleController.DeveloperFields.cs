using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>A developer field battle setup: the site and both sides.</summary>
    public sealed class DeveloperFieldSetup
    {
        /// <summary>A deep copy, so editing the copy never changes what was left.</summary>
        public DeveloperFieldSetup Copy()
        {
            // Defend is a bool, so it is copied by value; the site and both sides get their own
            // copies.
            return new DeveloperFieldSetup
            {
                Defend = Defend,
                Site = Site.Copy(),
                Player = Player.Copy(),
                Enemy = Enemy.Copy(),
            };
        }

        /// <summary>The chosen site.</summary>
        public FieldSite Site = new FieldSite
        {
            Seed = 1,
            Relief = 0.3,
            Trees = 0.35,
            Rocks = 0.2,
            Road = true,
            Hill = true,
            HillSide = 1,
        };

        /// <summary>The page's player side.</summary>
        public DeveloperSiegeSide Player = new DeveloperSiegeSide();

        /// <summary>The page's enemy side.</summary>
        public DeveloperSiegeSide Enemy = new DeveloperSiegeSide();

        /// <summary>Whether the player defends the field.</summary>
        public bool Defend;
    }
}
