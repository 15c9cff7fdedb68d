/*
 * Opens a popup gallery of preset shapes, grouped under headings, and returns the clicked shape
 * through a callback. Show creates a new popup on each call, with one button per entry in Groups.
 * Icon draws each button's preview from the same preset geometry builder used for slide shapes, at
 * 22×18. Clicking a button closes the popup and then passes the preset identifier and its display
 * name to the caller. Because StaysOpen is false, clicking outside the popup closes it without a
 * pick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using M = Zenmetix.App.Modules.Presentation.Model;
using R = Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>PowerPoint benzeri şekil galerisi — gruplu önizleme + tıklanınca ekle, pencerede kalan inline popup.</summary>
public static class ShapeGallery
{
    /// <summary>
    /// The array order sets the order of headings and buttons. Each preset string is used both as
    /// the prst value for the preview geometry and as the first argument of the pick callback.
    /// </summary>
    static readonly (string Group, (string Preset, string Name)[] Items)[] Groups =
    {
        ("Çizgiler", new[] { ("line", "Çizgi"), ("straightConnector1", "Ok"), ("bentConnector3", "Dirsek Bağlayıcı"), ("curvedConnector3", "Eğri Bağlayıcı") }),
        ("Dikdörtgenler", new[] { ("rect", "Dikdörtgen"), ("roundRect", "Yuvarlatılmış Dikdörtgen"), ("snip1Rect", "Tek Köşesi Kesik Dikdörtgen"), ("snip2SameRect", "Aynı Yan Köşeleri Kesik Dikdörtgen"), ("round1Rect", "Tek Köşesi Yuvarlatılmış Dikdörtgen"), ("round2SameRect", "Aynı Yan Köşeleri Yuvarlatılmış Dikdörtgen") }),
        ("Temel Şekiller", new[] { ("ellipse", "Elips"), ("triangle", "İkizkenar Üçgen"), ("rtTriangle", "Dik Üçgen"), ("parallelogram", "Paralelkenar"), ("trapezoid", "Yamuk"), ("diamond", "Elmas"), ("pentagon", "Beşgen"), ("hexagon", "Altıgen"), ("heptagon", "Yedigen"), ("octagon", "Sekizgen"), ("decagon", "Ongen"), ("dodecagon", "Onikigen"), ("pie", "Pasta"), ("chord", "Kiriş"), ("teardrop", "Gözyaşı"), ("frame", "Çerçeve"), ("halfFrame", "Yarım Çerçeve"), ("corner", "L Şekli"), ("diagStripe", "Çapraz Şerit"), ("plus", "Artı"), ("plaque", "Levha"), ("can", "Silindir"), ("cube", "Küp"), ("bevel", "Eğim"), ("donut", "Halka"), ("noSmoking", "Yasak İşareti"), ("blockArc", "Blok Yay"), ("foldedCorner", "Kıvrık Köşe"), ("smileyFace", "Gülen Yüz"), ("heart", "Kalp"), ("lightningBolt", "Şimşek"), ("sun", "Güneş"), ("moon", "Ay"), ("cloud", "Bulut"), ("arc", "Yay"), ("bracketPair", "Çift Köşeli Ayraç"), ("bracePair", "Çift Küme Ayracı") }),
        ("Oklar", new[] { ("rightArrow", "Sağ Ok"), ("leftArrow", "Sol Ok"), ("upArrow", "Yukarı Ok"), ("downArrow", "Aşağı Ok"), ("leftRightArrow", "Sol-Sağ Ok"), ("upDownArrow", "Yukarı-Aşağı Ok"), ("quadArrow", "Dört Yönlü Ok"), ("bentArrow", "Bükülmüş Ok"), ("uturnArrow", "U Dönüşü Ok"), ("curvedRightArrow", "Eğri Sağ Ok"), ("stripedRightArrow", "Çizgili Sağ Ok"), ("notchedRightArrow", "Çentikli Sağ Ok"), ("homePlate", "Beşgen Ok"), ("chevron", "Köşeli Çift Ayraç"), ("rightArrowCallout", "Sağ Ok Belirtme Çizgisi"), ("circularArrow", "Dairesel Ok") }),
        ("Akış Çizelgesi", new[] { ("flowChartProcess", "İşlem"), ("flowChartAlternateProcess", "Diğer İşlem"), ("flowChartDecision", "Karar"), ("flowChartInputOutput", "Veri"), ("flowChartPredefinedProcess", "Önceden Tanımlı İşlem"), ("flowChartDocument", "Belge"), ("flowChartMultidocument", "Çoklu Belge"), ("flowChartTerminator", "Sonlandırıcı"), ("flowChartPreparation", "Hazırlık"), ("flowChartManualInput", "El İle Giriş"), ("flowChartConnector", "Bağlayıcı"), ("flowChartMagneticDisk", "Depolanmış Veri"), ("flowChartDelay", "Gecikme") }),
        ("Yıldızlar ve Başlıklar", new[] { ("star4", "4 Köşeli Yıldız"), ("star5", "5 Köşeli Yıldız"), ("star6", "6 Köşeli Yıldız"), ("star8", "8 Köşeli Yıldız"), ("star12", "12 Köşeli Yıldız"), ("irregularSeal1", "Patlama 1"), ("irregularSeal2", "Patlama 2"), ("ribbon2", "Şerit"), ("wave", "Dalga"), ("doubleWave", "Çift Dalga"), ("horizontalScroll", "Yatay Kaydırma") }),
        ("Belirtme Çizgileri", new[] { ("wedgeRectCallout", "Dikdörtgen Belirtme Çizgisi"), ("wedgeRoundRectCallout", "Yuvarlatılmış Belirtme Çizgisi"), ("wedgeEllipseCallout", "Oval Belirtme Çizgisi"), ("cloudCallout", "Bulut Belirtme Çizgisi"), ("borderCallout1", "Çizgili Belirtme Çizgisi") }),
        ("Denklem Şekilleri", new[] { ("mathPlus", "Artı"), ("mathMinus", "Eksi"), ("mathMultiply", "Çarpı"), ("mathDivide", "Bölü"), ("mathEqual", "Eşittir"), ("mathNotEqual", "Eşit Değildir") }),
    };

    /// <summary>
    /// The popup is not stored anywhere. Each call builds a new one anchored below anchor, and it
    /// is discarded once it closes.
    /// </summary>
    public static void Show(FrameworkElement anchor, Action<string, string> picked)
    {
        var pop = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        // The fixed width sets how many buttons fit on a row. Each button takes 30 + 2 margin = 32
        // units, so 360 / 32 gives 11 buttons before the WrapPanel starts a new row.
        var host = new StackPanel { Margin = new Thickness(8), Width = 360 };
        foreach (var group in Groups)
        {
            host.Children.Add(new TextBlock { Text = group.Group, FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 6, 0, 3) });
            var wrap = new WrapPanel();
            foreach (var (preset, name) in group.Items)
            {
                var btn = new Button
                {
                    Width = 30,
                    Height = 28,
                    Margin = new Thickness(1),
                    Padding = new Thickness(3),
                    ToolTip = name,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Content = Icon(preset),
                };
                // The popup is closed before picked runs, so any work in the callback happens with
                // the gallery already gone.
                btn.Click += (_, _) => { pop.IsOpen = false; picked(preset, name); };
                wrap.Children.Add(btn);
            }
            host.Children.Add(wrap);
        }
        // Long galleries scroll instead of growing past 520 units. AllowsTransparency lets the
        // rounded border corners show without a square background.
        pop.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Ribbon.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new ScrollViewer { Content = host, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        pop.IsOpen = true;
    }

    /// <summary>
    /// Builds a small preview by wrapping the preset name in a prstGeom element and drawing each
    /// resulting path in dim gray on a 22×18 canvas.
    /// </summary>
    static UIElement Icon(string preset)
    {
        var canvas = new Canvas { Width = 22, Height = 18 };
        var draw = preset is "straightConnector1" or "bentConnector3" or "curvedConnector3" ? preset : preset;
        var g = R.ShapeGeometry.Build(new XElement(M.Ooxml.A + "prstGeom", new XAttribute("prst", draw)), 22, 18);
        foreach (var p in g.Paths)
        {
            // Because && binds tighter than ||, a path is left unfilled when it reports Fill
            // "none", when it is open and the preset name contains "Connector", or when the preset
            // is "line". Any other path gets the light blue fill.
            canvas.Children.Add(new Path
            {
                Data = p.Geometry,
                Stroke = Brushes.DimGray,
                StrokeThickness = 1,
                Fill = p.Fill == "none" || p.IsOpen && preset.Contains("Connector") || preset == "line"
                    ? null
                    : Ribbon.Frozen(Color.FromRgb(221, 231, 247)),
            });
        }
        // ok başı küçük üçgen tanıtım simgesi
        if (preset == "straightConnector1")
            canvas.Children.Add(new Path { Data = Geometry.Parse("M 22,18 L 16,17 L 20,13 Z"), Fill = Brushes.DimGray });
        // For straightConnector1, a small filled triangle at the bottom-right corner has already
        // been added to stand for the arrowhead.
        return canvas;
    }
}
