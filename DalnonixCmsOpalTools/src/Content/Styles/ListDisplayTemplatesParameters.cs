/*
 * An empty argument type, because the list tool takes no inputs.
 */
namespace Dalnonix.Cms.Opal.Tools.Content.Styles;

internal class ListDisplayTemplatesParameters
{
}
