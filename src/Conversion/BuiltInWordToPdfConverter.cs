using System.Windows.Documents;
using Zenmetix.App.Documents;

namespace Zenmetix.App.Modules.Conversion;

/// <summary>
/// Built-in Word → PDF converter. Loads the document with the app's own reader and
/// writes it out with the app's PDF exporter.
/// </summary>
public sealed class BuiltInWordToPdfConverter : IFileConverter
{
    public string Convert(string inputPath, string outputPath, CancellationToken cancellation)
    {
        // Checked before loading so a job cancelled while queued never opens its source file.
        cancellation.ThrowIfCancellationRequested();

        FlowDocument document = PlainFormats.Load(inputPath);
        // Checked again between load and export, the two slow steps, since neither takes the token
        // itself.
        cancellation.ThrowIfCancellationRequested();

        PdfExporter.Export(document, outputPath);
        // Null means no note, so the caller shows its default completion message.
        return null;
    }

    public void Dispose() { }
}
