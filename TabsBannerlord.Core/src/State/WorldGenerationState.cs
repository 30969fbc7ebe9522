namespace TabsBannerlord.Core.State;

using System.Collections.Generic;
using TabsBannerlord.Core.Content;

/// <summary>One realm of a generated world: its culture, name, capital, market town and biome.</summary>
public sealed class RealmSpec
{
    public string Culture = "";
    public string Name = "";
    public string Capital = "";
    public string MarketTown = "";
    public string Biome = "";
}

/// <summary>
/// How a generated world was made, so a load can build the same world again. Realms is null for
/// the default realms.
/// </summary>
public sealed class WorldGenerationState
{
    public int Version;
    public ulong Seed;
    public List<RealmSpec>? Realms;
}

/// <summary>The custom factions' cultures and troops, saved with the campaign that uses them.</summary>
public sealed class CustomContentState
{
    public List<CultureDef> Cultures = new();
    public List<UnitDef> Units = new();
}
