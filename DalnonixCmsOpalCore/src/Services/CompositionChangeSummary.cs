/*
 * Counts of composition entries that one update added, removed and retained.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public record CompositionChangeSummary(int Added, int Removed, int Retained);
