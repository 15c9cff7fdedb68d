using System.Xml.Linq;

namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>One entry of the animation preset catalog: the behaviour class, the preset id, its subtype, the display name, the option label, the XML template and the attribute list.</summary>
public sealed record AnimationPreset(string Class, int Id, int Subtype, string Name, string Option, XElement? Template, XElement? Attributes)
{
}
