namespace TabsBannerlord.Core.Common;

// An object identified by a stable string id.
public interface IEntity
{
    /// <summary>
    /// The id is expected to stay the same for the object's lifetime.
    /// </summary>
    string Id { get; }
}
