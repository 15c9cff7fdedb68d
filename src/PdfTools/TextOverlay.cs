using System.Windows;
using System.Windows.Media;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Sayfanın üzerine yerleştirilen metin; yazı boyutu ve rengiyle birlikte.</summary>
public sealed record TextOverlay(string Text, Rect Box, double FontSize, Color Color) : PdfOverlay(Box);
