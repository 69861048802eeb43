/*
 * Builds problem-details results for failed requests. Every result carries status 400; the two
 * helpers fix only the title and pass any detail through unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Cms.Opal.Core;

public static class OpalProblem
{
    public static IResult Create(string title, string? detail = null)
    {
        var problemTitle = title;
        return Results.Problem(detail: detail, statusCode: StatusCodes.Status400BadRequest, title: problemTitle);
    }

    public static IResult AuthorizationFailed(string? detail = null)
        => Create("Authorization failed", detail);

    public static IResult AccessDenied(string? detail = null)
        => Create("Access denied", detail);
}
