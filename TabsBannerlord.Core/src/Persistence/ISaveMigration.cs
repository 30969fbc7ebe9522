namespace TabsBannerlord.Core.Persistence;

using System.Collections.Generic;
using TabsBannerlord.Core.Serialization;

/// <summary>
/// Upgrades one save body by exactly one version.
/// </summary>
public interface ISaveMigration
{
    /// <summary>The one version this step accepts as input.</summary>
    int FromVersion { get; }
    /// <summary>
    /// Rewrites <paramref name="body"/> in place to the next version, adding
    /// any notices to <paramref name="notices"/>.
    /// </summary>
    void Migrate(JsonObject body, List<string> notices);
}
