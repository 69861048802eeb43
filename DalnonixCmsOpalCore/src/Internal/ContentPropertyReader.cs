/*
 * Flattens a CMS property collection into a dictionary of plain values, nested dictionaries and
 * lists for JSON output. ReadProperties walks each property and hands list-valued properties to
 * ReadListValues; each reader calls the other for blocks, passing a depth that grows by one per
 * block level. That depth is capped by MaxBlockNestingDepth, so blocks nested too deep are
 * dropped. IsSeedable is a separate check that nothing here calls.
 */
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.SpecializedProperties;
using EPiServer.VisualBuilder;

namespace Dalnonix.Cms.Opal.Core.Internal;

/// <summary>
/// Shared reader for flattening CMS property-bag values into JSON-friendly dictionaries.
/// </summary>
internal static class ContentPropertyReader
{
    /// <summary>
    /// Maximum block-nesting depth to read.
    /// </summary>
    public const int MaxBlockNestingDepth = 10;

    /// <summary>
    /// Reads the given property collection into a dictionary, recursing into block properties
    /// up to <see cref="MaxBlockNestingDepth"/>. Metadata properties are skipped.
    /// </summary>
    /// <param name="properties">The content property collection to read.</param>
    /// <param name="depth">Current nesting depth.</param>
    public static Dictionary<string, object?> ReadProperties(PropertyDataCollection properties, int depth = 0)
    {
        var dict = new Dictionary<string, object?>();

        foreach (var prop in properties)
        {
            // Metadata and composition storage get no key at all, unlike null values below.
            if (prop.IsMetaData || IsCompositionCarrier(prop))
                continue;

            // A null value still gets a key, so the output shows the property exists but is empty.
            if (prop.Value is null)
            {
                dict[prop.Name] = null;
                continue;
            }

            switch (prop.Value)
            {
                // These types are stored as they are, since a JSON serializer writes them
                // directly.
                case string or bool or int or long or double or float or decimal
                    or DateTime or Guid:
                    dict[prop.Name] = prop.Value;
                    break;

                case BlockData block:
                    // Starting at depth 0, a block is read at depth 1, and so on up to depth 9; a
                    // block found at depth 9 would need depth 10, so it gets no key at all.
                    if (depth + 1 < MaxBlockNestingDepth)
                    {
                        var blockProps = ReadProperties(block.Property, depth + 1);
                        // A block that yields no readable properties is left out rather than
                        // stored as an empty dictionary.
                        if (blockProps.Count > 0)
                            dict[prop.Name] = blockProps;
                    }

                    break;

                default:
                    // List properties pass the current depth unchanged because the list is not a
                    // block level; only the blocks inside it add one. Any other type is stored as
                    // its ToString text.
                    if (prop is PropertyList or PropertyCollection)
                        dict[prop.Name] = ReadListValues(prop.Value, depth);
                    else
                        dict[prop.Name] = prop.Value.ToString();
                    break;
            }
        }

        return dict;
    }

    /// <summary>
    /// True if a property is composition storage that is not read: visual-builder layouts and the
    /// content area named "UnstructuredData".
    /// </summary>
    internal static bool IsCompositionCarrier(PropertyData property)
        => property is PropertyLayout
           || (property is PropertyContentArea && string.Equals(property.Name, "UnstructuredData", StringComparison.Ordinal));

    /// <summary>
    /// True if a property can be seeded. Content references, content reference lists and
    /// reference maps cannot; a block is seedable when all of its properties are.
    /// </summary>
    internal static bool IsSeedable(PropertyData property) => property switch
    {
        PropertyContentReference => false,
        PropertyContentReferenceList => false,
        IReferenceMap => false,
        _ => property.Value is not BlockData block
             || block.Property.All(IsSeedable),
    };

    /// <summary>
    /// Reads item values from a list-valued property. The value is enumerated through the
    /// non-generic <see cref="System.Collections.IEnumerable"/>, so <c>null</c> items are kept.
    /// </summary>
    public static List<object?> ReadListValues(object? value, int depth = 0)
    {
        var list = new List<object?>();

        // A value that cannot be enumerated gives an empty list rather than an error.
        if (value is not System.Collections.IEnumerable enumerable)
            return list;

        foreach (var item in enumerable)
        {
            switch (item)
            {
                case null:
                    list.Add(null);
                    break;

                case string or bool or int or long or double or float or decimal
                    or DateTime or Guid:
                    list.Add(item);
                    break;

                // Link items become a dictionary with the keys url, text, title and target.
                case LinkItem link:
                    list.Add(new Dictionary<string, object?>
                    {
                        ["url"] = link.Href,
                        ["text"] = link.Text,
                        ["title"] = link.Title,
                        ["target"] = link.Target,
                    });
                    break;

                case BlockData blockData:
                    // A block past the depth cap is skipped without a placeholder, so the output
                    // list has fewer items than the source and later positions move up.
                    if (depth + 1 < MaxBlockNestingDepth)
                        list.Add(ReadProperties(blockData.Property, depth + 1));
                    break;

                default:
                    list.Add(item.ToString());
                    break;
            }
        }

        return list;
    }
}
