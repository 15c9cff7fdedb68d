using DocumentFormat.OpenXml.Packaging;

namespace Zenmetix.App.Modules.Presentation.Model;

public sealed partial class PptxDocument
{
    /// <summary>Points a slide at another layout, dropping its relationship to the previous one.</summary>
    internal static void RepointSlide(SlidePart slide, SlideLayoutPart target)
    {
        var previous = slide.SlideLayoutPart;
        // Repointing to the current layout is a no-op, so the relationship is never removed and
        // re-added.
        if (ReferenceEquals(previous, target) || target is null) return;
        if (previous is not null) slide.DeletePart(previous);
        slide.AddPart(target);
    }
}
