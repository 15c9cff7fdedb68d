namespace Zenmetix.App.Core;

/// <summary>
/// Programdaki modüller. Sıra menü sırası, ana sayfa kartlarının sırası ve dosya açmadaki
/// önceliktir: bir dosyayı açabilen ilk modül onu açar.
/// </summary>
public static class ModuleCatalog
{
    public static IReadOnlyList<IModule> Create() =>
    [
        new Modules.DocumentEditor.DocumentEditorModule(),
        new Modules.Spreadsheet.SpreadsheetModule(),
        new Modules.Presentation.PresentationModule(),
        new Modules.PdfTools.PdfToolsModule(),
        new Modules.TextTools.TextToolsModule(),
        new Modules.TextEditor.TextEditorModule(),
        new Modules.Conversion.ConversionModule(),
        new Modules.ImageProcessing.ImageProcessingModule(),
        new Modules.Database.DatabaseModule(),
        new Modules.Mail.MailModule(),
        new Modules.Chat.ChatModule(),
        new Modules.Assistant.AssistantModule(),
        new Modules.Remote.RemoteModule(),
        new Modules.Remote.FtpModule(),
        new Modules.DataRecovery.DataRecoveryModule(),
        new Modules.PcHealth.PcHealthModule(),
    ];
}
