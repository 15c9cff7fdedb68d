using Zenmetix.App.Core;
using System.Windows;
using System.Windows.Markup;

namespace Zenmetix.App;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Yakalanmamış arka plan hataları: süreç çökmeden de kayda geçsin.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) CrashReporter.Record(ex);
        };
    }

    public bool IsPrimary { get; init; }
    public IReadOnlyList<string> StartupFiles { get; init; } = [];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // When App.xaml sets a StartupUri, WPF opens that window itself, so the manual startup
        // below is skipped.
        if (StartupUri is not null) return;

        // With OnExplicitShutdown, the process stays alive while the update check runs and no
        // window exists yet.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A true result means the update path has taken over, so this instance exits without
        // showing a window.
        if (await AppUpdater.UpdateOnStartupAsync())
        {
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // The shutdown mode is switched only after the main window is shown, so closing it ends
        // the process.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // Uygulama kapalıyken çift tıklanan dosyalar: pencere göründükten sonra aç.
        if (StartupFiles.Count > 0)
            window.Dispatcher.BeginInvoke(() => window.OpenFiles(StartupFiles),
                System.Windows.Threading.DispatcherPriority.Background);

        // Birincil örnek diğer örneklerden gelen açma isteklerini de pencereye iletir:
        // yeni bir Zenmetix penceresi açılmak yerine aynısı öne gelir.
        if (IsPrimary)
            SingleInstance.Deliver(files => window.Dispatcher.BeginInvoke(() => window.OpenFiles(files),
                System.Windows.Threading.DispatcherPriority.Background));

        // Henüz karar verilmediyse, pencere oturduktan sonra ilişkilerin kurulmasını sor.
        if (FileAssociations.ShouldAsk)
            window.Dispatcher.BeginInvoke(window.AskFileAssociations,
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // Önceki oturumda gönderilemeyen hata raporu varsa, arka planda yeniden dene.
        CrashReporter.SendLater();
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Tüm uygulamayı çökertmek yerine hatayı kaydet, kullanıcıyı uyarıp çalışmaya devam et.
        CrashReporter.Record(e.Exception);
        System.Windows.MessageBox.Show(e.Exception.Message, "Beklenmeyen hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        // Marking the exception handled keeps the dispatcher running; without it, WPF would
        // terminate the process after the message box.
        e.Handled = true;
    }
}
