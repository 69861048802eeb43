// Stand-in for the Opal tool SDK (Dalnonix.Opal.Tools), which no registry serves here. It keeps
// only what the tools call: the tool and authorization attributes, the call context, the service
// registration, and the HTTP endpoints (GET /discovery and one POST /tools/{name} per tool) that
// bind the parameters class and fill the context from the request.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Opal.Tools;

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalToolAttribute : Attribute
{
    public string? Name { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalAuthorizationAttribute(string? provider = null, string? scopeBundle = null, bool isRequired = false) : Attribute
{
    public string? Provider { get; } = provider;
    public string? ScopeBundle { get; } = scopeBundle;
    public bool IsRequired { get; } = isRequired;
}

/// <summary>The "auth" part of a call: the provider and its credentials.</summary>
public sealed class OpalAuthorizationData
{
    public string? Provider { get; set; }
    public Dictionary<string, string> Credentials { get; set; } = new();
}

public sealed class OpalToolContext
{
    public OpalAuthorizationData? AuthorizationData { get; init; }
    public CancellationToken CancellationToken { get; init; }
}

public sealed class OpalToolServiceBuilder
{
    internal List<Type> ToolTypes { get; } = new();

    public OpalToolServiceBuilder AddOpalTool<T>() where T : class
    {
        ToolTypes.Add(typeof(T));
        return this;
    }

    internal IEnumerable<(string Name, Type Type, MethodInfo Method)> Tools() =>
        ToolTypes.SelectMany(t => t.GetMethods().Select(m => (t, m, a: m.GetCustomAttribute<OpalToolAttribute>())))
            .Where(x => x.a is not null)
            .Select(x => (x.a!.Name ?? x.m.Name, x.t, x.m));
}

public static class OpalToolServiceExtensions
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static OpalToolServiceBuilder AddOpalToolService(this IServiceCollection services)
    {
        var builder = new OpalToolServiceBuilder();
        services.AddSingleton(builder);
        return builder;
    }

    /// <summary>Maps GET /discovery and POST /tools/{name} for every registered tool.</summary>
    public static IEndpointRouteBuilder MapOpalTools(this IEndpointRouteBuilder endpoints)
    {
        var tools = endpoints.ServiceProvider.GetRequiredService<OpalToolServiceBuilder>().Tools().ToList();
        endpoints.MapGet("/discovery", () => Results.Json(new
        {
            functions = tools.Select(t => new
            {
                name = t.Name,
                description = t.Method.GetCustomAttribute<DescriptionAttribute>()?.Description,
                parameters = t.Method.GetParameters()[0].ParameterType.GetProperties().Select(p => new
                {
                    name = JsonNamingPolicy.CamelCase.ConvertName(p.Name),
                    type = p.PropertyType.Name,
                    description = p.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    required = p.GetCustomAttribute<RequiredAttribute>() is not null
                }),
                endpoint = "/tools/" + t.Name,
                http_method = "POST",
                auth_requirements = t.Method.GetCustomAttributes<OpalAuthorizationAttribute>()
                    .Select(a => new { provider = a.Provider, scope_bundle = a.ScopeBundle, required = a.IsRequired })
            })
        }));
        foreach (var tool in tools)
        {
            endpoints.MapPost("/tools/" + tool.Name, (HttpContext http) => Invoke(http, tool.Type, tool.Method));
        }
        return endpoints;
    }

    private static async Task Invoke(HttpContext http, Type toolType, MethodInfo method)
    {
        using var body = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted);
        var root = body.RootElement;
        var parameterType = method.GetParameters()[0].ParameterType;
        object? parameters;
        try
        {
            parameters = root.TryGetProperty("parameters", out var p)
                ? p.Deserialize(parameterType, JsonOptions)
                : Activator.CreateInstance(parameterType);
        }
        catch (JsonException ex)
        {
            await Results.Problem(ex.Message, statusCode: 400, title: "Invalid parameters").ExecuteAsync(http);
            return;
        }

        var errors = new List<ValidationResult>();
        if (parameters is null || !Validator.TryValidateObject(parameters, new ValidationContext(parameters), errors, true))
        {
            await Results.Problem(string.Join(" ", errors.Select(e => e.ErrorMessage)), statusCode: 400, title: "Invalid parameters").ExecuteAsync(http);
            return;
        }

        var context = new OpalToolContext
        {
            AuthorizationData = root.TryGetProperty("auth", out var auth) ? auth.Deserialize<OpalAuthorizationData>(JsonOptions) : null,
            CancellationToken = http.RequestAborted
        };
        var tool = ActivatorUtilities.CreateInstance(http.RequestServices, toolType);
        var result = await (Task<object>)method.Invoke(tool, [parameters, context])!;
        await (result as IResult ?? Results.Json(result)).ExecuteAsync(http);
    }
}
