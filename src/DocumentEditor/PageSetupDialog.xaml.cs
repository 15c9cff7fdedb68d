/*
 * Edits page size, orientation and the four margins, showing the margins in centimetres. The
 * constructor picks the listed paper closest to the current page, whichever way it is turned, and
 * converts the margins to centimetre text. Ok_Click parses and range-checks the four boxes and
 * applies the orientation. It then rejects margins that leave less than 3 cm of text area.
 * PageSize and Margins are set only when the dialog closes with true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.DocumentEditor;

/// <summary>Sayfa düzeni penceresi: kâğıt boyutu, yön ve kenar boşlukları (santimetre olarak).</summary>
public partial class PageSetupDialog : Window
{
    /// <summary>Kullanıcının kenar boşluklarındaki "." da "," gibi kabul edilir (TR klavyesi için).</summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// pageSize and margins are in the same units as DocumentDefaults' Px values, and they are
    /// converted to and from cm with PxToCm and CmToPx.
    /// </summary>
    public PageSetupDialog(Size pageSize, Thickness margins)
    {
        InitializeComponent();

        PaperBox.ItemsSource = DocumentDefaults.PaperSizes;
        // Comparing the short and long sides makes the match independent of orientation, so a
        // landscape page still finds its paper. The paper with the smallest total difference wins,
        // and ties go to the earlier entry.
        var shortSide = Math.Min(pageSize.Width, pageSize.Height);
        var longSide = Math.Max(pageSize.Width, pageSize.Height);
        PaperBox.SelectedItem = DocumentDefaults.PaperSizes
            .OrderBy(p => Math.Abs(p.WidthPx - shortSide) + Math.Abs(p.HeightPx - longSide))
            .First();

        // A square page counts as portrait.
        LandscapeButton.IsChecked = pageSize.Width > pageSize.Height;
        TopBox.Text = Cm(margins.Top);
        BottomBox.Text = Cm(margins.Bottom);
        LeftBox.Text = Cm(margins.Left);
        RightBox.Text = Cm(margins.Right);
    }

    /// <summary>Onaylanırsa seçilen sayfa boyutu (nokta cinsinden DIP).</summary>
    public Size PageSize { get; private set; }

    /// <summary>Onaylanırsa seçilen kenar boşlukları (soldan, üstten, sağdan, alttan; nokta).</summary>
    public Thickness Margins { get; private set; }

    /// <summary>
    /// It rounds to 2 decimals and formats with the Turkish culture, so the decimal separator is a
    /// comma.
    /// </summary>
    private static string Cm(double px) => Math.Round(DocumentDefaults.PxToCm(px), 2).ToString(Turkish);

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        // The margin in centimetres comes from the button's Tag and is copied as text into all
        // four boxes.
        var cm = (string)((FrameworkElement)sender).Tag;
        LeftBox.Text = RightBox.Text = TopBox.Text = BottomBox.Text = cm;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With no paper selected, OK does nothing and the dialog stays open.
        if (PaperBox.SelectedItem is not PaperSize paper) return;

        // The order left, top, right, bottom matches the Thickness constructor used below.
        TextBox[] boxes = [LeftBox, TopBox, RightBox, BottomBox];
        var cms = new double[4];
        for (var i = 0; i < 4; i++)
        {
            // In tr-TR '.' is the group separator, so it is replaced with ','. Then "2.5" and
            // "2,5" both parse as 2.5. Empty text, or a value outside 0 to 10 cm, is rejected.
            if (!double.TryParse(boxes[i].Text.Replace('.', ','), NumberStyles.Float, Turkish, out cms[i])
                || cms[i] < 0 || cms[i] > 10)
            {
                MessageBox.Show(this, "Kenar boşlukları 0 ile 10 cm arasında bir sayı olmalıdır.",
                    "Geçersiz değer", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Only the first bad box is reported and focused. The boxes after it are not
                // checked.
                boxes[i].Focus();
                return;
            }
        }

        // For landscape the stored width and height are swapped.
        var size = LandscapeButton.IsChecked == true
            ? new Size(paper.HeightPx, paper.WidthPx)
            : new Size(paper.WidthPx, paper.HeightPx);

        var margins = new Thickness(
            DocumentDefaults.CmToPx(cms[0]), DocumentDefaults.CmToPx(cms[1]),
            DocumentDefaults.CmToPx(cms[2]), DocumentDefaults.CmToPx(cms[3]));

        // At least 3 cm must remain for text in each direction. Example: on a 21 cm wide page,
        // margins of 9 cm on each side leave 3 cm and pass, while 9.5 cm each leaves 2 cm and
        // fails.
        if (size.Width - margins.Left - margins.Right < DocumentDefaults.CmToPx(3) ||
            size.Height - margins.Top - margins.Bottom < DocumentDefaults.CmToPx(3))
        {
            MessageBox.Show(this, "Kenar boşlukları bu kağıt için çok büyük; metne yer kalmıyor.",
                "Geçersiz değer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The properties are set before DialogResult, because setting it closes the window and the
        // caller then reads them.
        PageSize = size;
        Margins = margins;
        DialogResult = true;
    }
}
