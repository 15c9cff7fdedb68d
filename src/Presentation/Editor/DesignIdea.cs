using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// PowerPoint'in "Tasarım Fikirleri" galerisindeki bir fikir: adı ve slayta uyguladığı düzen.
/// </summary>
public sealed record DesignIdea(string Name, Action<XElement> Apply);
