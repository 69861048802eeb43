/*
 * An immutable pair of an application name and a preview URL.
 */
namespace Dalnonix.Cms.Opal.Core.Services;

public record ContentPreview(string Application, string Url);
