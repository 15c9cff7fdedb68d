using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenmetix.App.Modules.Conversion;

public partial class ConversionView : UserControl
{
    public ConversionView()
    {
        InitializeComponent();
        Root.DragOver += Root_DragOver;
        Root.Drop += Root_Drop;
        // Loaded fires each time the view re-enters the visual tree, so the status refreshes
        // whenever the module is shown again.
        Loaded += (_, _) => Activated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when files are dropped on the module.</summary>
    public event EventHandler<string[]> FilesDropped;

    /// <summary>Raised when the module becomes the visible shell content.</summary>
    public event EventHandler Activated;

    /// <summary>Currently selected queue entries.</summary>
    public IReadOnlyList<ConversionJob> SelectedJobs
        => JobList.SelectedItems.Cast<ConversionJob>().ToList();

    /// <summary>The drop's files in the current direction's format, or nothing — the two
    /// conversion directions accept disjoint extensions, so dropping a PDF while Word is
    /// selected accepts nothing instead of queueing files the next step cannot convert.</summary>
    private string[] DroppedFiles(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files
            || DataContext is not ConversionModule module)
        {
            return Array.Empty<string>();
        }
        // The direction is read at drag time, so the filter follows the currently selected mode.
        return files.Where(module.SelectedMode.Accepts).ToArray();
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DroppedFiles(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        // Marked handled so parent elements do not override the effect chosen here.
        e.Handled = true;
    }

    private void Root_Drop(object sender, DragEventArgs e)
    {
        string[] files = DroppedFiles(e);
        // A drop with no acceptable files raises no event.
        if (files.Length > 0)
        {
            FilesDropped?.Invoke(this, files);
        }
    }

    /// <summary>
    /// Button handlers find their job through the row's DataContext, because the click does not
    /// change ListView selection.
    /// </summary>
    private static ConversionJob JobOf(object sender) => (sender as FrameworkElement)?.DataContext as ConversionJob;

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        if (JobOf(sender)?.OutputPath is { } path)
        {
            ConversionModule.OpenFile(path);
        }
    }

    private void ShowOutput_Click(object sender, RoutedEventArgs e)
    {
        if (JobOf(sender)?.OutputPath is { } path)
        {
            ConversionModule.ShowInFolder(path);
        }
    }

    private void JobList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only rows with a finished output react; double-clicking a pending row does nothing.
        if (JobList.SelectedItem is ConversionJob { OutputPath: { } path })
        {
            ConversionModule.OpenFile(path);
        }
    }
}
