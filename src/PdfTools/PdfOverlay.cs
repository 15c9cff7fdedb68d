using System.Windows;

namespace Zenmetix.App.Modules.PdfTools
{
    /// <summary>
    /// Something drawn over a page, stored as a fraction of the page so it survives re-rendering
    /// at any size.
    /// </summary>
    public abstract record PdfOverlay(Rect Box);
}
