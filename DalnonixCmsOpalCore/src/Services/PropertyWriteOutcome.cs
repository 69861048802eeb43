namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Outcome of a property write.
/// </summary>
public enum PropertyWriteOutcome
{
    /// <summary>
    /// The property was written.
    /// </summary>
    Written,

    /// <summary>
    /// The property was not persisted.
    /// </summary>
    NotPersisted,

    /// <summary>
    /// Whether the property was written could not be verified.
    /// </summary>
    Unverified,
}
