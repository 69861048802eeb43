// Stand-in for the CMS host's visual-builder styles (EPiServer.VisualBuilder display templates):
// templates with their settings and choices, kept in memory by their repository.
using EPiServer.DataAbstraction;

namespace EPiServer.VisualBuilder;

public class DisplaySettingChoice
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
}

public class DisplaySetting
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public List<DisplaySettingChoice> Choices { get; set; } = new();
}

public class DisplayTemplate
{
    public string Key { get; set; } = "";
    public string? Name { get; set; }
    public string? NodeType { get; set; }
    public ContentTypeBase? BaseType { get; set; }
    public int? ContentTypeID { get; set; }
    public bool IsDefault { get; set; }
    public List<DisplaySetting> Settings { get; set; } = new();

    public DisplayTemplate CreateWritableClone()
    {
        var clone = (DisplayTemplate)MemberwiseClone();
        clone.Settings = Settings.Select(s => new DisplaySetting
        {
            Key = s.Key,
            Name = s.Name,
            Choices = s.Choices.Select(c => new DisplaySettingChoice { Key = c.Key, Name = c.Name }).ToList()
        }).ToList();
        return clone;
    }
}

public interface IDisplayTemplateRepository
{
    IEnumerable<DisplayTemplate> List();
    DisplayTemplate? Load(string key);
    void Save(DisplayTemplate template);
}

/// <summary>Display templates by key, compared without regard to case.</summary>
public class DisplayTemplateRepository : IDisplayTemplateRepository
{
    private readonly Dictionary<string, DisplayTemplate> _templates = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<DisplayTemplate> List()
    {
        lock (_templates) return _templates.Values.Select(t => t.CreateWritableClone()).ToList();
    }

    public DisplayTemplate? Load(string key)
    {
        lock (_templates) return _templates.TryGetValue(key, out var template) ? template.CreateWritableClone() : null;
    }

    public void Save(DisplayTemplate template)
    {
        lock (_templates) _templates[template.Key] = template.CreateWritableClone();
    }
}
