using System.Windows;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Sayfanın üzerine yerleştirilen görsel (ör. imza, kaşe, logo).</summary>
public sealed record ImageOverlay(byte[] Image, Rect Box) : PdfOverlay(Box);
