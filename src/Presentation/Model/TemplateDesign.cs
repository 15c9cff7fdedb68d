/*
 * Holds a template's visual design as JSON data, mapping colors and both fonts to explicit
 * snake_case keys.
 */
using System.Text.Json.Serialization;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Either font name may be null, so a design can omit it.
/// </summary>
public sealed record TemplateDesign(
    string Id,
    string Name,
    string Description,
    [property: JsonPropertyName("colors")] string[] Colors,
    [property: JsonPropertyName("font_major")] string? MajorFont,
    [property: JsonPropertyName("font_minor")] string? MinorFont,
    bool Dark,
    string Style);
