using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Zenmetix.App.Modules.Presentation.Model;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Seçim bölmesi: slayttaki şekiller (en üstteki başta); tıklayınca seçer, göz düğmesi gizler/gösterir, ad yerinde değiştirilir.</summary>
public static class SelectionPane
{
    private static Window? _open;

    public static void Show(PresentationView owner, SlideEditor editor)
    {
        _open?.Close();
        var list = new StackPanel { Margin = new Thickness(8) };
        var window = new Window
        {
            Title = "Seçim", Width = 300, Height = 420, Owner = Window.GetWindow(owner), ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        _open = window;

        void Fill()
        {
            list.Children.Clear();
            if (editor.Slide is not { } slide || owner.Active?.Document is not { } doc) return;
            var shapes = Ooxml.Drawables(ShapeOps.Tree(doc.SlideRoot(slide))).Reverse().ToList();
            if (shapes.Count == 0)
                list.Children.Add(new TextBlock { Text = "Bu slaytta şekil yok.", Foreground = Ribbon.Muted });
            foreach (var shape in shapes)
            {
                var nv = ShapeOps.NonVisual(shape);
                bool hidden = Ooxml.AttrBool(nv, "hidden") == true;
                bool selected = editor.Selection.Contains(shape);
                var name = new TextBox
                {
                    Text = ShapeOps.Name(shape), BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent, Foreground = hidden ? Ribbon.Muted : Brushes.Black,
                };
                void Rename()
                {
                    var text = name.Text.Trim();
                    if (text.Length == 0 || text == ShapeOps.Name(shape)) return;
                    editor.Edit("Yeniden adlandır", () => nv.SetAttributeValue("name", text));
                }
                name.LostKeyboardFocus += (_, _) => Rename();
                name.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Rename(); };
                name.GotKeyboardFocus += (_, _) => editor.Select([shape]);
                var eye = new Button
                {
                    Content = hidden ? "\uED1A" : "\uE7B3", FontFamily = Ribbon.Icons, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(6, 2, 6, 2), ToolTip = hidden ? "Göster" : "Gizle", Focusable = false,
                };
                eye.Click += (_, _) =>
                {
                    editor.Edit(hidden ? "Göster" : "Gizle", () => nv.SetAttributeValue("hidden", hidden ? null : "1"));
                    Fill();
                };
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                DockPanel.SetDock(eye, Dock.Right);
                row.Children.Add(eye);
                row.Children.Add(name);
                list.Children.Add(new Border
                {
                    Child = row, Padding = new Thickness(4, 1, 2, 1),
                    Background = selected ? Ribbon.Frozen(Color.FromRgb(0xF6, 0xD8, 0xCF)) : Brushes.Transparent,
                });
            }
        }

        EventHandler refill = (_, _) => { if (!window.IsKeyboardFocusWithin) Fill(); };
        editor.SelectionChanged += refill;
        window.Closed += (_, _) => { editor.SelectionChanged -= refill; if (ReferenceEquals(_open, window)) _open = null; };
        Fill();
        window.Show();
    }
}
