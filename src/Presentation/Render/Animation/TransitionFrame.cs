using System.Windows.Media;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>
/// One interpolated state of a slide transition: where each slide is drawn and how.
/// </summary>
public sealed class TransitionFrame
{
    /// <summary>Current slide snapshot placement.</summary>
    public Transform? OldTransform;

    /// <summary>Incoming slide snapshot placement.</summary>
    public Transform? NewTransform;

    /// <summary>Current-slide clip region.</summary>
    public Geometry? OldClip;

    /// <summary>Incoming-slide clip region.</summary>
    public Geometry? NewClip;

    /// <summary>Whether the current slide draws above the incoming one while they overlap.</summary>
    public bool OldOnTop;

    /// <summary>Skip drawing the current slide.</summary>
    public bool HideOld;

    /// <summary>Skip drawing the incoming slide.</summary>
    public bool HideNew;

    /// <summary>Per-slide opacity, <c>[0,1]</c>.</summary>
    public double OldOpacity = 1, NewOpacity = 1;

    /// <summary>Overlay colour.</summary>
    public Color Overlay = Colors.Black;

    /// <summary>Opacity of <see cref="Overlay"/>, <c>[0,1]</c>.</summary>
    public double OverlayOpacity;
}
