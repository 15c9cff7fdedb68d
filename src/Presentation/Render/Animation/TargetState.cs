/*
 * Holds the animated properties of one target at a moment, with defaults that mean untouched; null
 * geometry means no override.
 */
using System.Windows;

namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>Momentanzustand eines animierten Shapes; ohne Animation neutral (AP_IMPLEMENTIERUNG §6).</summary>
public sealed class TargetState
{
    public bool Visible = true;
    public double Opacity = 1;
    public double? X, Y, W, H;
    public double ScaleX = 1, ScaleY = 1;
    public double Rotation;
    public double MotionX, MotionY;
    public string? Filter;
    public bool FilterIn = true;
    public double FilterProgress;

    /// <summary>
    /// Opacity at or above 0.999 counts as fully opaque.
    /// </summary>
    public bool IsIdentity =>
        Visible && Opacity >= 0.999 && X is null && Y is null && W is null && H is null
        && Rotation == 0 && ScaleX == 1 && ScaleY == 1 && MotionX == 0 && MotionY == 0 && Filter is null;
}
