namespace Zenmetix.App.Modules.Presentation.Model;

/// <summary>
/// Chart data: category names and named series of values; a missing value
/// is null.
/// </summary>
public sealed class ChartTable
{
    public List<string> Categories { get; } = [];

    public List<(string Name, List<double?> Values)> Series { get; } = [];

    /// <summary>
    /// Placeholder data for a new chart: four categories and three series of four values each, with
    /// no missing values.
    /// </summary>
    public static ChartTable Sample() => new()
    {
        Categories = { "Kategori 1", "Kategori 2", "Kategori 3", "Kategori 4" },
        Series =
        {
            ("Seri 1", [4.3, 2.5, 3.5, 4.5]),
            ("Seri 2", [2.4, 4.4, 1.8, 2.8]),
            ("Seri 3", [2.0, 2.0, 3.0, 5.0])
        }
    };
}
