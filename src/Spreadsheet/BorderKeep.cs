using ClosedXML.Excel;

namespace Zenmetix.App.Modules.Spreadsheet;

/// <summary>Kenarlık menüsü: seçilen kenarlara çizgi biçimini ve rengini birlikte verir; diğer kenarlar olduğu gibi kalır.</summary>
public static class BorderKeep
{
    public static IXLBorder SetAllKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
        => border.SetOutsideKeep(color, style).SetInsideKeep(color, style);

    public static IXLBorder SetOutsideKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.OutsideBorder = style;
        border.OutsideBorderColor = color;
        return border;
    }

    public static IXLBorder SetInsideKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.InsideBorder = style;
        border.InsideBorderColor = color;
        return border;
    }

    public static IXLBorder SetTopBorderKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.TopBorder = style;
        border.TopBorderColor = color;
        return border;
    }

    public static IXLBorder SetBottomBorderKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.BottomBorder = style;
        border.BottomBorderColor = color;
        return border;
    }

    public static IXLBorder SetLeftBorderKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.LeftBorder = style;
        border.LeftBorderColor = color;
        return border;
    }

    public static IXLBorder SetRightBorderKeep(this IXLBorder border, XLColor color, XLBorderStyleValues style)
    {
        border.RightBorder = style;
        border.RightBorderColor = color;
        return border;
    }
}
