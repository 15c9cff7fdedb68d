using Zenmetix.App.Modules.DocumentEditor;

namespace Zenmetix.Tests;

/// <summary>
/// The document editor's rules that run without WPF: the recent-documents list under the
/// documents root, and the choice of auto-recovery leftovers after a crash. Both read
/// ZENMETIX_DOCUMENTS_ROOT, which points at a temp folder for the whole class (AutoRecovery reads
/// it once).
/// </summary>
public class DocumentEditorTests
{
    private static readonly string Root = Directory.CreateTempSubdirectory().FullName;

    static DocumentEditorTests() => Environment.SetEnvironmentVariable("ZENMETIX_DOCUMENTS_ROOT", Root);

    private static string NewFile(string name)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void RecentDocumentsKeepTenExistingFilesMostRecentFirst()
    {
        Assert.Equal(Root, DocumentPaths.Root);
        var files = Enumerable.Range(1, 12).Select(i => NewFile($"belge{i}.docx")).ToList();
        foreach (var file in files)
            RecentDocuments.Add(file);
        Assert.True(File.Exists(Path.Combine(Root, "son-belgeler.txt")));

        // At most ten, newest first.
        Assert.Equal(files.AsEnumerable().Reverse().Take(10), RecentDocuments.List());

        // Opening an old one again moves it to the top instead of listing it twice, ignoring case.
        var folder = Path.GetDirectoryName(files[5])!;
        var upper = Path.Combine(folder, "BELGE6.DOCX");
        File.WriteAllText(upper, "x");
        RecentDocuments.Add(upper);
        Assert.Equal(upper, RecentDocuments.List()[0]);
        Assert.DoesNotContain(files[5], RecentDocuments.List());

        // Files that were deleted drop out; Remove takes one off the list.
        File.Delete(files[11]);
        RecentDocuments.Remove(files[10]);
        var list = RecentDocuments.List();
        Assert.DoesNotContain(files[11], list);
        Assert.DoesNotContain(files[10], list);
        Assert.Equal(upper, list[0]);
    }

    [Fact]
    public void TheEditorTakesOverWordAndRtfFilesButNotPlainText()
    {
        var module = new DocumentEditorModule();
        Assert.True(module.CanOpen(@"C:\belgeler\Rapor.DOCX"));
        Assert.True(module.CanOpen("makro.docm"));
        Assert.True(module.CanOpen("eski.doc"));
        Assert.True(module.CanOpen("metin.rtf"));
        // .txt opens only through the editor's own Open dialog; the shell does not hand it here.
        Assert.False(module.CanOpen("notlar.txt"));
        Assert.False(module.CanOpen("belge.pdf"));
    }

    [Fact]
    public void RecoveryOffersOnlyCompleteSnapshotsOfEndedRuns()
    {
        var folder = Path.Combine(Root, "Kurtarma");
        Directory.CreateDirectory(folder);
        string Record(string id, string name, int processId, bool withDocument)
        {
            File.WriteAllText(Path.Combine(folder, id + ".json"),
                $$"""{"Name":"{{name}}","Path":null,"Time":"2026-12-01T10:30:00","ProcessId":{{processId}}}""");
            var docx = Path.Combine(folder, id + ".docx");
            if (withDocument)
                File.WriteAllBytes(docx, [0x50, 0x4B]);
            return docx;
        }

        // A run that has ended (no such process) left a complete pair: offered.
        var ended = Record("a1", "Rapor", int.MaxValue, withDocument: true);
        // The record was written but its document never landed: not offered.
        Record("b2", "Yarım", int.MaxValue, withDocument: false);
        // A broken record is skipped rather than failing the whole scan.
        File.WriteAllText(Path.Combine(folder, "c3.json"), "{bozuk");
        File.WriteAllBytes(Path.Combine(folder, "c3.docx"), [0x50, 0x4B]);

        var leftovers = AutoRecovery.Leftovers();
        var only = Assert.Single(leftovers);
        Assert.Equal("Rapor", only.Name);
        Assert.Equal(ended, only.Docx);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), only.Time);

        // Deciding on it removes the document and its record.
        AutoRecovery.DeleteLeftover(only.Docx);
        Assert.False(File.Exists(ended));
        Assert.False(File.Exists(Path.ChangeExtension(ended, ".json")));
        Assert.Empty(AutoRecovery.Leftovers());
    }
}
