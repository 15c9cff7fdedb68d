/*
 * Hosts the mail, calendar and meeting views in one content area beside a left rail of three
 * toggle buttons. Each rail button calls the matching Show method, which swaps the hosted view,
 * sets the checked state of all three buttons and raises SectionChanged. The buttons must exist
 * before the rail is built, and the constructor ends by showing mail, so a view is always hosted.
 */
namespace Zenmetix.App.Modules.Mail;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

// Posta, takvim ve toplantı görünümleri arasında sol şerit üzerinden geçiş yapan kabuk.
public sealed class MailShell : UserControl
{
    /// <summary>
    /// The host itself is not focusable, so focus can go to the hosted view.
    /// </summary>
    private readonly ContentControl _content = new() { Focusable = false };
    private readonly ToggleButton _mailButton;
    private readonly ToggleButton _calendarButton;
    private readonly ToggleButton _meetingButton;

    public MailShell(MailView mail, Zenmetix.App.Modules.Calendar.CalendarView calendar, Meeting.MeetingView meeting)
    {
        Mail = mail;
        Calendar = calendar;
        Meeting = meeting;

        // The buttons are created in a different order from how they appear; the StackPanel in the
        // rail fixes the top-to-bottom order as mail, calendar, meeting.
        _meetingButton = RailButton("\uE714", "Toplantı", "Görüntülü toplantı (Ctrl+3)", ShowMeeting);
        _mailButton = RailButton("\uE715", "Posta", "Posta (Ctrl+1)", ShowMail);
        _calendarButton = RailButton("\uE787", "Takvim", "Takvim (Ctrl+2)", ShowCalendar);

        Border rail = new()
        {
            Width = 64,
            Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new StackPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Children = { _mailButton, _calendarButton, _meetingButton },
            },
        };
        // The rail is docked left, and _content, as the DockPanel's last child, fills the
        // remaining space.
        DockPanel.SetDock(rail, Dock.Left);

        Content = new DockPanel
        {
            Children =
            {
                rail,
                _content,
            },
        };

        // This needs all three buttons, because Show sets each one's IsChecked. It raises
        // SectionChanged before any outside handler can be attached.
        ShowMail();
    }

    public MailView Mail { get; }
    public Zenmetix.App.Modules.Calendar.CalendarView Calendar { get; }
    public Meeting.MeetingView Meeting { get; }
    /// <summary>
    /// These compare references to the hosted view, so they only report true for the exact
    /// instances passed to the constructor.
    /// </summary>
    public bool IsCalendarShown => ReferenceEquals(_content.Content, Calendar);
    public bool IsMailShown => ReferenceEquals(_content.Content, Mail);
    public event EventHandler? SectionChanged;

    public void ShowMail() => Show(Mail, _mailButton);
    public void ShowCalendar() => Show(Calendar, _calendarButton);
    public void ShowMeeting() => Show(Meeting, _meetingButton);

    /// <summary>
    /// All three IsChecked values are set every time. A click on the already-checked button first
    /// toggles it off by itself, and this puts it back to checked, so exactly one button stays
    /// checked.
    /// </summary>
    private void Show(FrameworkElement view, ToggleButton button)
    {
        _content.Content = view;
        _mailButton.IsChecked = ReferenceEquals(button, _mailButton);
        _calendarButton.IsChecked = ReferenceEquals(button, _calendarButton);
        _meetingButton.IsChecked = ReferenceEquals(button, _meetingButton);
        SectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private static ToggleButton RailButton(string glyph, string text, string tip, Action click)
    {
        ToggleButton button = new()
        {
            ToolTip = tip,
            Focusable = false,
            Cursor = Cursors.Hand,
            Margin = new Thickness(6, 2, 6, 2),
            Padding = new Thickness(0, 8, 0, 6),
            Template = RailTemplate(),
        };
        button.Content = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 20,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                },
            },
        };
        // Click is raised after the ToggleButton has toggled itself, so Show's IsChecked values
        // are the ones that last.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Builds a new template for each call, with a Border named "Bg" that the trigger setters
    /// target by name. The Border's Padding is template-bound to the button's Padding. Its
    /// inherited TextElement.Foreground colours both TextBlocks of the button content.
    /// </summary>
    private static ControlTemplate RailTemplate()
    {
        FrameworkElementFactory border = new(typeof(Border), "Bg");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(ToggleButton.PaddingProperty));
        border.SetValue(TextElement.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        ControlTemplate template = new(typeof(ToggleButton)) { VisualTree = border };
        template.Triggers.Add(new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true,
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xE4)),
                    "Bg"),
            },
        });
        // This trigger comes after the mouse-over trigger, and both set the same Background. When
        // a checked button is hovered, this later trigger wins, so the checked colour stays.
        template.Triggers.Add(new Trigger
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true,
            Setters =
            {
                new Setter(
                    Border.BackgroundProperty,
                    new SolidColorBrush(Color.FromRgb(0xDC, 0xE8, 0xF7)),
                    "Bg"),
                new Setter(
                    TextElement.ForegroundProperty,
                    new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0)),
                    "Bg"),
            },
        });
        return template;
    }
}
