/*
 * Convert divides by 100 and ConvertBack multiplies by 100, so 50 binds as 0.5. Both cast value to
 * double, so the bound value must be a boxed double.
 */
using System.Globalization;
using System.Windows.Data;

namespace Zenmetix.App.Modules.ImageProcessing;

/// <summary>0-100 araligindaki yuzde degerini 0-1 araligina cevirir.</summary>
public sealed class PercentConverter : IValueConverter
{
    public static readonly PercentConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (double)value / 100.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (double)value * 100.0;
    }
}
