/*
 * Shows a SlideShow full-window on black through an unmuted ShowSurface and routes the presenter's
 * input to it: keys go to HandleKey, the wheel goes forward on scroll-down and back otherwise,
 * right click opens the show's menu, and left clicks reach the surface before they advance. Each
 * Changed event redraws from show.Frame().
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zenmetix.App.Modules.Presentation.Render;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>
/// The audience's screen, with the presenter's keyboard, clicks and wheel, a cursor that hides
/// when idle, and the show's context menu.
/// </summary>
internal sealed class AudienceWindow : Window
{
    private readonly ShowSurface _surface;
    private readonly DispatcherTimer _hideCursor = new() { Interval = TimeSpan.FromSeconds(3) };

    public AudienceWindow(SlideShow show)
    {
        Title = "Zenmetix - Slayt gösterisi";
        Background = Brushes.Black;

        _surface = new(show, false);
        Content = _surface;
        show.Changed += () => _surface.Show(show.Frame());
        KeyDown += (_, e) => e.Handled = show.HandleKey(e);
        MouseLeftButtonUp += (_, e) =>
        {
            // Ink tools and the laser use the left button themselves, so their clicks must not
            // advance; in kiosk mode a click that hits nothing does not advance either.
            if (_surface.Drawing || show.Pointer == ShowPointer.Laser) return;
            if (!_surface.HandleClick(e.GetPosition(_surface)) && !show.Kiosk) show.Advance();
        };
        MouseRightButtonUp += (_, _) => { ContextMenu = show.Menu(); ContextMenu.IsOpen = true; };
        MouseWheel += (_, e) => { if (e.Delta < 0) show.Advance(); else show.Back(); };
        MouseMove += (_, _) =>
        {
            if (show.Pointer == ShowPointer.None) Cursor = null;
            // Restarting on each move hides the cursor only after three idle seconds, and only
            // when no pointer tool is chosen.
            _hideCursor.Stop(); _hideCursor.Start();
        };
        _hideCursor.Tick += (_, _) => { _hideCursor.Stop(); if (show.Pointer == ShowPointer.None) Cursor = Cursors.None; };
        Loaded += (_, _) => _surface.Show(show.Frame());
        Closed += (_, _) => _surface.Close();
    }
}
