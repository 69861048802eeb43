/*
 * Defines a positional record for what a blueprint yields, plus five outcome records for seeding,
 * saving, listing, fetching one and fetching several blueprints. Each outcome pairs a Success flag
 * with payload fields and two error strings, all init-only. The static factories build them:
 * Succeeded sets the flag and payload and leaves both error strings null, while Failed sets the
 * flag false, stores the title and optional detail, and leaves the payload null. Because these are
 * records, two outcomes with equal values compare equal, and a with expression can copy one while
 * changing a field.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalnonix.Cms.Opal.Core.Services;

/// <summary>
/// Content type, property values and composition taken from a blueprint, plus the names of skipped properties.
/// </summary>
public record BlueprintSeed(
    string ContentType,
    IReadOnlyDictionary<string, object?> Properties,
    object? Composition,
    IReadOnlyList<string> SkippedProperties);

/// <summary>
/// Outcome of producing a blueprint seed.
/// On failure, <see cref="Seed"/> is <c>null</c> and <see cref="ErrorTitle"/> carries a reason code.
/// </summary>
public record BlueprintSeedResult
{
    /// <summary>
    /// True only from Succeeded, which also fills Seed; Failed leaves it false and Seed null.
    /// </summary>
    public bool Success { get; init; }

    public BlueprintSeed? Seed { get; init; }

    /// <summary>
    /// Reason code of a failed outcome.
    /// </summary>
    public string? ErrorTitle { get; init; }

    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Sets only Success and Seed, so ErrorTitle and ErrorDetail stay null.
    /// </summary>
    public static BlueprintSeedResult Succeeded(BlueprintSeed seed) => new()
    {
        Success = true,
        Seed = seed
    };

    /// <summary>
    /// The detail defaults to null, so Failed("x") yields ErrorTitle "x" with ErrorDetail null.
    /// </summary>
    public static BlueprintSeedResult Failed(string title, string? detail = null) => new()
    {
        Success = false,
        ErrorTitle = title,
        ErrorDetail = detail
    };
}

/// <summary>
/// Outcome of saving a blueprint.
/// On success, carries the key, display name, and content type of the saved blueprint.
/// On failure, carries an <see cref="ErrorTitle"/> reason code.
/// </summary>
public record BlueprintSaveResult
{
    public bool Success { get; init; }

    public string? Key { get; init; }

    public string? DisplayName { get; init; }

    public string? ContentType { get; init; }

    public string? ErrorTitle { get; init; }

    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Takes all three values as non-nullable strings, while Failed leaves Key, DisplayName and
    /// ContentType null.
    /// </summary>
    public static BlueprintSaveResult Succeeded(string key, string displayName, string contentType) => new()
    {
        Success = true,
        Key = key,
        DisplayName = displayName,
        ContentType = contentType
    };

    public static BlueprintSaveResult Failed(string title, string? detail = null) => new()
    {
        Success = false,
        ErrorTitle = title,
        ErrorDetail = detail
    };
}

/// <summary>
/// Outcome of listing blueprints.
/// On success, carries <see cref="Blueprints"/> — the matching summaries.
/// </summary>
public record BlueprintListResult
{
    public bool Success { get; init; }

    public IReadOnlyList<BlueprintSummary>? Blueprints { get; init; }

    public string? ErrorTitle { get; init; }

    public string? ErrorDetail { get; init; }

    /// <summary>
    /// An empty list is accepted and still gives Success true.
    /// </summary>
    public static BlueprintListResult Succeeded(IReadOnlyList<BlueprintSummary> blueprints) => new()
    {
        Success = true,
        Blueprints = blueprints
    };

    public static BlueprintListResult Failed(string title, string? detail = null) => new()
    {
        Success = false,
        ErrorTitle = title,
        ErrorDetail = detail
    };
}

/// <summary>
/// Outcome of fetching a single blueprint.
/// On success, <see cref="Blueprint"/> carries the full envelope.
/// On failure, <see cref="ErrorTitle"/> carries a reason code.
/// </summary>
public record BlueprintGetResult
{
    public bool Success { get; init; }

    public BlueprintDetail? Blueprint { get; init; }

    public string? ErrorTitle { get; init; }

    public string? ErrorDetail { get; init; }

    public static BlueprintGetResult Succeeded(BlueprintDetail blueprint) => new()
    {
        Success = true,
        Blueprint = blueprint
    };

    public static BlueprintGetResult Failed(string title, string? detail = null) => new()
    {
        Success = false,
        ErrorTitle = title,
        ErrorDetail = detail
    };
}

/// <summary>
/// Outcome of fetching several blueprints at once.
/// Keys that could not be resolved are listed in <see cref="NotFound"/>.
/// </summary>
public record BlueprintBatchResult
{
    public bool Success { get; init; }

    public IReadOnlyList<BlueprintDetail>? Blueprints { get; init; }

    /// <summary>
    /// Null after Failed and when Succeeded gets no notFound argument, so a caller looking for
    /// missing keys must handle null as well as an empty list.
    /// </summary>
    public List<string>? NotFound { get; init; }

    public string? ErrorTitle { get; init; }

    public string? ErrorDetail { get; init; }

    /// <summary>
    /// Both lists are stored as passed: two found details with notFound ["k3"] give Success true,
    /// Blueprints of count 2 and NotFound ["k3"].
    /// </summary>
    public static BlueprintBatchResult Succeeded(
        IReadOnlyList<BlueprintDetail> blueprints,
        List<string>? notFound = null) => new()
    {
        Success = true,
        Blueprints = blueprints,
        NotFound = notFound
    };

    /// <summary>
    /// A failed batch leaves both Blueprints and NotFound null, so it carries no partial results.
    /// </summary>
    public static BlueprintBatchResult Failed(string title, string? detail = null) => new()
    {
        Success = false,
        ErrorTitle = title,
        ErrorDetail = detail
    };
}
