using System.Windows;

namespace Zenmetix.App.Modules.PdfTools;

/// <summary>Sayfanın üzerine yerleştirilen öğe (görsel veya metin). Box, sayfa DisplaySize'ına göre gösterim birimindedir.</summary>
public abstract record PdfOverlay(Rect Box);
