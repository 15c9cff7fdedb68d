/*
 * A queue entry that can be watched for changes. The module updates Pages, State, Message and
 * OutputPath as the job moves through a run, and bindings see each change. FileName and Folder are
 * derived from the fixed SourcePath.
 */
using System.IO;
using Zenmetix.App.Core;

namespace Zenmetix.App.Modules.Conversion;

/// <summary>One input file queued for conversion and its result.</summary>
public sealed class ConversionJob : ObservableObject
{
    private JobState _state;
    /// <summary>
    /// A dash stays here until a page count is read. Only PDF entries ever get one.
    /// </summary>
    private string _pages = "–";
    private string _message = "Bekliyor";
    private string _outputPath;

    public ConversionJob(string sourcePath) => SourcePath = sourcePath;

    public string SourcePath { get; }
    public string FileName => Path.GetFileName(SourcePath);
    /// <summary>
    /// Falls back to an empty string when the path has no directory part, so callers never get
    /// null.
    /// </summary>
    public string Folder => Path.GetDirectoryName(SourcePath) ?? "";

    public string Pages { get => _pages; set => Set(ref _pages, value); }

    public JobState State
    {
        get => _state;
        // IsDone is computed from State, so its change notice is raised only when Set reports that
        // State really changed.
        set { if (Set(ref _state, value)) OnPropertyChanged(nameof(IsDone)); }
    }

    public string Message { get => _message; set => Set(ref _message, value); }
    public string OutputPath { get => _outputPath; set => Set(ref _outputPath, value); }
    public bool IsDone => State == JobState.Done;
}
