/*
 * Holds the fixed names under which the content tools are offered to clients, one string constant
 * per tool. They must stay const because attribute arguments need compile-time constants.
 * ListBlueprintsTool passes ListBlueprints to both its Opal and MCP tool attributes, so one edit
 * renames it on both routes. The tool descriptions name other tools by literal string, such as
 * paas_cms_get_blueprint, so those texts must be changed by hand after any rename.
 */
namespace Dalnonix.Cms.Opal.Tools;

internal static class ToolNames
{
    /// <summary>
    /// Every name uses lowercase snake case with the paas_cms_ prefix.
    /// </summary>
    internal const string GetContentData = "paas_cms_get_content_data";
    internal const string GetContentTypeDetails = "paas_cms_get_content_type_details";
    internal const string UpdateContentItem = "paas_cms_update_content_item";
    internal const string UpdateContentType = "paas_cms_update_content_type";
    internal const string CreateContentType = "paas_cms_create_content_type";
    internal const string DeleteContentType = "paas_cms_delete_content_type";
    internal const string ListContentTypes = "paas_cms_list_content_types";
    internal const string GetContentPreviewUrl = "paas_cms_get_content_preview_url";
    internal const string CreateContentVariation = "paas_cms_create_content_variation";
    internal const string PublishContentItem = "paas_cms_publish_content_item";
    internal const string DeleteContentItem = "paas_cms_delete_content_item";
    internal const string ListPropertyGroups = "paas_cms_list_property_groups";
    internal const string CreatePropertyGroup = "paas_cms_create_property_group";
    internal const string ListDisplayTemplates = "paas_cms_list_display_templates";
    internal const string GetDisplayTemplate = "paas_cms_get_display_template";
    internal const string CreateDisplayTemplate = "paas_cms_create_display_template";
    internal const string UpdateDisplayTemplate = "paas_cms_update_display_template";
    internal const string UploadMedia = "paas_cms_upload_media";
    internal const string ListBlueprints = "paas_cms_list_blueprints";
    internal const string GetBlueprint = "paas_cms_get_blueprint";
    internal const string SaveBlueprint = "paas_cms_save_blueprint";
}
