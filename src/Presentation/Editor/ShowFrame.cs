using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using Zenmetix.App.Modules.Presentation.Model;
using Zenmetix.App.Modules.Presentation.Render.Animation;
using MediaColor = System.Windows.Media.Color;

namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>The complete state needed to show a slide.</summary>
/// <param name="Index">The 0-based slide to show.</param>
/// <param name="Slide">Its part and 1-based number.</param>
/// <param name="Completed">How many leading clicks are complete for it.</param>
/// <param name="Playing">The click group playing now, if any.</param>
/// <param name="Time">The time played so far, seconds.</param>
/// <param name="FromIndex">The slide being left for a transition, if any.</param>
/// <param name="Transition">The transition, when there's one.</param>
/// <param name="TransitionProgress">How far through the transition, 0–1.</param>
/// <param name="Interactive">The active clickable shapes, for hit-testing.</param>
/// <param name="AtEnd">The presentation is fully played out.</param>
/// <param name="Blank">Whether and how the screen is blanked.</param>
public sealed record ShowFrame(
    int Index,
    (SlidePart Part, int Number) Slide,
    int Completed,
    int? Playing,
    double Time,
    int? FromIndex,
    SlideTransition? Transition,
    double TransitionProgress,
    IReadOnlyList<(ClickGroup Group, double BoundsInches)> Interactive,
    bool AtEnd,
    MediaColor? Blank);
