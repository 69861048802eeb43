/*
 * Models one content read as a record made only through two factories: a success carries the data
 * dictionary and no error text, while a failure carries only error text.
 */
using System.Collections.Generic;

namespace Dalnonix.Cms.Opal.Core.Services;

public record ContentGetResult
{
    public bool Success { get; init; }
    public Dictionary<string, object>? Data { get; init; }
    public string? ErrorTitle { get; init; }
    public string? ErrorDetail { get; init; }

    public static ContentGetResult Succeeded(Dictionary<string, object> data)
        => new() { Success = true, Data = data };

    public static ContentGetResult Failed(string title, string? detail = null)
        => new() { Success = false, ErrorTitle = title, ErrorDetail = detail };
}
