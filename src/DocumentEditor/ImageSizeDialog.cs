/*
 * A WPF dialog for editing an image's width and height in centimetres, converting from pixels on
 * entry and back to pixels on confirm through DocumentDefaults. While the ratio checkbox is
 * ticked, editing either box rewrites the other through Sync, using the shared _syncing flag so
 * that rewrite does not trigger another one. The original-size button fills both boxes with the
 * flag raised. Validate is handed to DialogParts.Buttons and, on success, stores the pixel size in
 * Result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>
/// Resmin fiziksel boyutu — genişlik/yükseklik santimetre cinsinden.
/// </summary>
public sealed class ImageSizeDialog : Window
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private readonly TextBox _width;
    private readonly TextBox _height;
    private readonly CheckBox _ratio;
    private readonly double _aspect;
    private bool _syncing;

    public ImageSizeDialog(double widthPx, double heightPx, double naturalWidthPx,
        double naturalHeightPx)
    {
        _width = new TextBox { Width = 80, Padding = new Thickness(3) };
        _height = new TextBox { Width = 80, Padding = new Thickness(3) };
        _ratio = new CheckBox { Content = "En-boy oranını koru", IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
        DialogParts.Setup(this, "Resim boyutu", 320);

        // The ratio comes from the current size, not the natural size: 400×200 px gives 2. A zero
        // or negative height falls back to 1.
        _aspect = heightPx > 0 ? widthPx / heightPx : 1;
        _width.Text = Cm(widthPx);
        _height.Text = Cm(heightPx);

        // Width drives height as width / ratio; with a ratio of 2, typing 10 sets the height to 5.
        _width.TextChanged += (_, _) => Sync(_width, _height, w => w / _aspect);
        _height.TextChanged += (_, _) => Sync(_height, _width, h => h * _aspect);

        var natural = new Button
        {
            Content = "Özgün boyut",
            Padding = new Thickness(10, 2, 10, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        natural.Click += (_, _) =>
        {
            // With the flag raised, Sync ignores both text changes, so the natural proportions are
            // kept even if they differ from _aspect.
            _syncing = true;
            _width.Text = Cm(naturalWidthPx);
            _height.Text = Cm(naturalHeightPx);
            _syncing = false;
        };

        FrameworkElement Row(string label, TextBox box)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = label, Width = 90, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box);
            row.Children.Add(new TextBlock
            {
                Text = "cm",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray
            });
            return row;
        }

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                Row("Genişlik", _width), Row("Yükseklik", _height), _ratio, natural,
                DialogParts.Buttons(this, Validate)
            }
        };
        Loaded += (_, _) =>
        {
            _width.Focus();
            _width.SelectAll();
        };
    }

    /// <summary>
    /// Rounds to two decimals and formats with the Turkish culture, which uses a comma separator
    /// and drops trailing zeros: 2.50 becomes "2,5".
    /// </summary>
    private static string Cm(double px) => Math.Round(DocumentDefaults.PxToCm(px), 2).ToString("0.##", Turkish);

    /// <summary>
    /// Dots become commas so "2.5" and "2,5" both parse. Only values strictly between 0.05 and 200
    /// are returned; anything else gives null.
    /// </summary>
    private static double? Parse(TextBox box) =>
        double.TryParse(box.Text.Replace('.', ','), System.Globalization.NumberStyles.Float, Turkish, out var v) && v is > 0.05 and < 200
            ? v
            : null;

    private void Sync(TextBox changed, TextBox other, Func<double, double> convert)
    {
        // Half-typed or out-of-range input leaves the other box unchanged.
        if (_syncing || _ratio.IsChecked != true || Parse(changed) is not { } v)
        {
            return;
        }
        // Setting other.Text raises that box's TextChanged; the flag makes that nested Sync return
        // at once.
        _syncing = true;
        other.Text = Math.Round(convert(v), 2).ToString("0.##", Turkish);
        _syncing = false;
    }

    public Size Result { get; private set; }

    private bool Validate()
    {
        if (Parse(_width) is not { } w || Parse(_height) is not { } h)
        {
            MessageBox.Show(this, "Genişlik ve yükseklik 0,1 ile 200 cm arasında bir sayı olmalı.",
                "Resim boyutu", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Result keeps its default 0×0 size unless this line is reached.
        Result = new Size(DocumentDefaults.CmToPx(w), DocumentDefaults.CmToPx(h));
        return true;
    }
}
