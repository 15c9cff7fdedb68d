using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// A single presentation template.
/// </summary>
public sealed record TemplateEntry(
    string Name,
    string Group,
    [property: JsonPropertyName("design")] TemplateDesign? Design,
    string? File = null);
