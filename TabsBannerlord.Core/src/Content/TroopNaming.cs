using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    // A campaign's troop naming: the pattern every troop is named by, and the player's renames of
    // single troops by unit id.
    public sealed class TroopNaming
    {
        public string Pattern = TroopNames.TabsNames;
        public SortedDictionary<string, string> Renames = new SortedDictionary<string, string>(StringComparer.Ordinal);

        // Changes nothing: a plain pattern and no rename that says anything.
        public bool IsPlain => TroopNames.IsPlainPattern(Pattern)
            && (Renames == null || Renames.Values.All(string.IsNullOrWhiteSpace));

        public TroopNaming Copy() => new TroopNaming
        {
            Pattern = Pattern,
            Renames = new SortedDictionary<string, string>(Renames ?? new SortedDictionary<string, string>(), StringComparer.Ordinal)
        };
    }
}
