/*
 * Holds one property's write outcome; Reason is optional and defaults to null.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public record PropertyWriteResult(string Name, PropertyWriteOutcome Outcome, string? Reason = null);
