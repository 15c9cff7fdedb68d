/*
 * Lays out one day's calendar events as child elements of a vertical panel. Layout turns events
 * into minute ranges within the day, groups overlapping ones into clusters and gives each event a
 * column, producing Slot records. Callers attach these to children through the Slot attached
 * property. MeasureOverride and ArrangeOverride then size and place each child from its Slot and
 * HourHeight, while children without a Slot fill the whole panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.Calendar;

/// <summary>
/// One day's column: events are absolutely placed by their start time
/// (pixels per minute = hourHeight / 60) and share width side-by-side
/// when they overlap, Google-Calendar style.
/// </summary>
public sealed class DayColumn : Panel
{
    /// <summary>
    /// Because of AffectsParentArrange, setting a child's Slot makes the panel re-arrange.
    /// </summary>
    public static readonly DependencyProperty SlotProperty =
        DependencyProperty.RegisterAttached(
            "Slot",
            typeof(Slot),
            typeof(DayColumn),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public double HourHeight { get; set; } = 48;

    public static void SetSlot(UIElement element, Slot value) => element.SetValue(SlotProperty, value);
    public static Slot GetSlot(UIElement element) => (Slot)element.GetValue(SlotProperty);

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, as inside a horizontal scroller, falls back to 100 so that cell
        // widths stay finite.
        double width = double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width;
        foreach (UIElement child in InternalChildren)
        {
            Slot? slot = GetSlot(child);
            if (slot is null)
            {
                child.Measure(new Size(width, availableSize.Height));
                continue;
            }

            // For example, a width of 300 and Columns 3 give cell 100, so the child is measured 97
            // wide, matching the arranged width.
            double cell = width / slot.Columns;
            child.Measure(new Size(Math.Max(0, cell - 3), Math.Max(0, SlotHeight(slot) - 1)));
        }

        // The desired height always spans 24 hours, for example 24 × 48 = 1152 at the default
        // HourHeight.
        return new Size(width, 24 * HourHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            Slot? slot = GetSlot(child);
            if (slot is null)
            {
                child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                continue;
            }

            double cell = finalSize.Width / slot.Columns;
            // Each child is inset 1 px from the left and top and shrunk by 3 px in width, leaving
            // gaps between neighbours. For example, StartMinute 90 at HourHeight 48 gives y = 90 /
            // 60 × 48 + 1 = 73.
            child.Arrange(new Rect(
                x: slot.Column * cell + 1, y: slot.StartMinute / 60 * HourHeight + 1,
                width: Math.Max(0, cell - 3), height: Math.Max(0, SlotHeight(slot) - 2)));
        }

        return finalSize;
    }

    /// <summary>
    /// A 15-minute event at HourHeight 48 would be 12 px tall, so it is raised to 18.
    /// </summary>
    private double SlotHeight(Slot slot) =>
        Math.Max(18.0, (slot.EndMinute - slot.StartMinute) / 60 * HourHeight);

    /// <summary>
    /// Greedy column assignment: sort by start, drop each event into the
    /// first column whose previous event has already ended; Columns is the
    /// number of columns its whole overlap-cluster needs.
    /// </summary>
    public static List<(CalendarEvent Event, Slot Slot)> Layout(
        IEnumerable<CalendarEvent> events, DateTime day)
    {
        // Ties on start put longer events first, so they take the lower columns.
        List<(CalendarEvent E, double Start, double End)> items = events
            .Select(e =>
            {
                // Events that cross midnight are clipped to the range 0 to 1440 minutes of this
                // day.
                double start = Math.Max(0, (e.Start.LocalDateTime - day.Date).TotalMinutes);
                double end = Math.Min(24 * 60, (e.End.LocalDateTime - day.Date).TotalMinutes);
                return (e: e, start, end: Math.Max(end, start + 15.0));  // tiny events get a visible minimum
            })
            .OrderBy(i => i.start).ThenByDescending(i => i.end)
            .ToList();

        List<(CalendarEvent, Slot)> result = [];

        int index = 0;
        while (index < items.Count)
        {
            // Cluster = run of transitively-overlapping events.
            List<(CalendarEvent E, double Start, double End)> cluster = [items[index]];
            double clusterEnd = items[index].End;
            index++;
            // The comparison is strict, so an event that starts exactly when the cluster ends
            // begins a new cluster.
            while (index < items.Count && items[index].Start < clusterEnd)
            {
                cluster.Add(items[index]);
                clusterEnd = Math.Max(clusterEnd, items[index].End);
                index++;
            }

            List<double> columnEnds = [];
            List<(CalendarEvent, double, double, int)> placed = [];

            foreach ((CalendarEvent E, double Start, double End) item in cluster)
            {
                // A column is reused when its last event ended at or before this start. For
                // example, 9:00–10:00 and 10:00–11:00 share column 0.
                int column = columnEnds.FindIndex(end => end <= item.Start);
                if (column < 0)
                {
                    column = columnEnds.Count;
                    columnEnds.Add(item.End);
                }
                else
                {
                    columnEnds[column] = item.End;
                }

                placed.Add((item.E, item.Start, item.End, column));
            }

            foreach ((CalendarEvent E, double Start, double End, int Column) p in placed)
            {
                // Every event in a cluster gets the cluster's total column count, so all of them
                // share the same width.
                result.Add((p.E, new Slot(p.Start, p.End, Column: p.Column, Columns: columnEnds.Count)));
            }
        }

        return result;
    }

    public sealed record Slot(double StartMinute, double EndMinute, int Column, int Columns);
}
