/*
 * Builds one menu entry per catalog module and shows either the home view or one module's view in
 * a single content host, while also acting as the host that modules call back into. Modules are
 * initialized in catalog order. A background chain started after the window appears initializes
 * them one per dispatcher pass. Activating a module initializes it and every module before it at
 * once. Both paths and closing share the initialized count, and closing asks only initialized
 * modules whether they may close. Files from startup or from other instances go to the first
 * module that claims them.
 */
using Zenmetix.App.Core;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Zenmetix.App;

public partial class MainWindow : Window, IModuleHost
{
    private readonly IReadOnlyList<IModule> _modules;
    private readonly Dictionary<IModule, System.Windows.Controls.MenuItem> _menuItems = new();
    private readonly Dictionary<IModule, System.Windows.Controls.MenuItem> _ownItems = new();
    /// <summary>
    /// Initialize runs only here, by raising this count, so each module is initialized at most once
    /// and in list order.
    /// </summary>
    private int _initialized;          // [0.._initialized) modülleri hazır
    /// <summary>
    /// Both Loaded and ContentRendered try to start the chain, and this flag lets only the first
    /// one through.
    /// </summary>
    private bool _backgroundInitStarted;
    /// <summary>
    /// A non-null value means full screen is on; it holds what to restore when leaving it.
    /// </summary>
    private (WindowStyle Style, ResizeMode Mode, WindowState State)? _beforeFullScreen;

    public MainWindow()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            AppUpdater.Start();
            VersionText.Text = "Sürüm " + AppUpdater.CurrentVersion;
            ShowNotificationState();

            // Pencere yüklendikten ve ileti kuyruğu boşaldıktan sonra modülleri kurmaya başla.
            Dispatcher.BeginInvoke(InitializeModulesInBackground, System.Windows.Threading.DispatcherPriority.ContextIdle);
        };

        // The update is posted through the dispatcher, so the labels change on the window's thread
        // whichever thread raises Changed.
        NotificationSettings.Changed += (_, _) => Dispatcher.BeginInvoke(ShowNotificationState);

        _modules = ModuleCatalog.Create();
        var groups = new Dictionary<string, System.Windows.Controls.MenuItem>();
        // Each new top-level entry goes right after the previous one, so modules and groups keep
        // catalog order, e.g. indexes 1, 2, 3.
        var at = 1;   // Anasayfa'dan sonra, Yardım'dan önce
        foreach (var module in _modules)
        {
            var item = BuildModuleMenu(module);
            _ownItems[module] = item;

            // Modules with the same group name share one group item, created when that name is
            // first seen. _menuItems maps a module to the item to highlight, while _ownItems keeps
            // the module's own item for badges.
            if (module.MenuGroup is { } group)
            {
                if (!groups.TryGetValue(group, out var groupItem))
                {
                    groupItem = new System.Windows.Controls.MenuItem { Header = group };
                    groups[group] = groupItem;
                    MainMenu.Items.Insert(at++, groupItem);
                }
                groupItem.Items.Add(item);
                _menuItems[module] = groupItem;
            }
            else
            {
                MainMenu.Items.Insert(at++, item);
                _menuItems[module] = item;
            }
        }
        ModuleCards.ItemsSource = _modules;

        ShowHome();

        // Whichever of this handler and the Loaded one runs second finds the flag set and returns.
        ContentRendered += (_, _) => InitializeModulesInBackground();
    }

    // Modülleri tek tek, arka plan önceliğinde kur: aralarda ileti kuyruğu boşalır
    // ve arayüz donmaz.
    private void InitializeModulesInBackground()
    {
        if (_backgroundInitStarted) return;
        _backgroundInitStarted = true;
        Dispatcher.BeginInvoke(Next, System.Windows.Threading.DispatcherPriority.Background);
        return;

        void Next()
        {
            // If activations have already initialized modules ahead of the chain, it stops once
            // the count reaches the end.
            if (_initialized >= _modules.Count) return;
            // The next step is queued before Initialize runs, so an exception in one module does
            // not stop the rest of the chain.
            Dispatcher.BeginInvoke(Next, System.Windows.Threading.DispatcherPriority.Background);
            EnsureInitialized(_modules[_initialized]);
        }
    }

    // Modüller sırayla kurulur; arka plandakilerden önce bir modüle geçildiyse,
    // ondan önceki modüller de o anda kurulur.
    private void EnsureInitialized(IModule module)
    {
        // If the module is not in the list, the target stays -1 and nothing runs. For example,
        // with the count at 1 and the target at 3, modules 1, 2 and 3 are initialized and the
        // count ends at 4.
        var target = -1;
        for (var i = 0; i < _modules.Count; i++)
            if (ReferenceEquals(_modules[i], module)) target = i;

        while (_initialized <= target)
            _modules[_initialized++].Initialize(this);
    }

    private System.Windows.Controls.MenuItem BuildModuleMenu(IModule module)
    {
        var item = new System.Windows.Controls.MenuItem { Header = module.Name };

        // Without a submenu, the item itself activates the module. With one, the item is only a
        // container, and each entry activates the module and then opens its part.
        if (module.SubMenu.Count == 0)
        {
            // Marking the routed Click handled keeps it from bubbling to enclosing menu items.
            item.Click += (_, e) => { Activate(module); e.Handled = true; };
            return item;
        }

        foreach (var sub in module.SubMenu)
        {
            var subItem = new System.Windows.Controls.MenuItem { Header = sub.Header };
            subItem.Click += (_, e) => { Activate(module); sub.Open(); e.Handled = true; };
            item.Items.Add(subItem);
        }
        return item;
    }

    // --- IModuleHost ---
    Window IModuleHost.Window => this;

    void IModuleHost.SetBadge(IModule module, int count)
    {
        // The badge goes on the module's own item, not its group. Zero or less shows the plain
        // name, and 150 shows "Name (99+)".
        if (_ownItems.TryGetValue(module, out var item))
            item.Header = count > 0 ? module.Name + " (" + (count > 99 ? "99+" : count.ToString()) + ")" : module.Name;
    }

    public void SetStatus(string text) => StatusText.Text = text;

    public void SetFullScreen(bool on)
    {
        // Repeating the current mode does nothing, because the saved tuple is checked.
        if (on && _beforeFullScreen is null)
        {
            _beforeFullScreen = (WindowStyle, ResizeMode, WindowState);
            MainMenu.Visibility = MainStatusBar.Visibility = Visibility.Collapsed;
            // Resetting to Normal first makes the final Maximized a real change applied after the
            // style switch, even if the window was already maximized.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else if (!on && _beforeFullScreen is { } saved)
        {
            _beforeFullScreen = null;
            MainMenu.Visibility = MainStatusBar.Visibility = Visibility.Visible;
            // Same ordering as on entry: the saved state is applied last, after style and resize
            // mode are restored.
            WindowState = WindowState.Normal;
            WindowStyle = saved.Style;
            ResizeMode = saved.Mode;
            WindowState = saved.State;
        }
    }

    public void ShowModule(IModule module)
    {
        // A minimized window comes back maximized here, whereas OpenFiles restores it to Normal.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
        Activate(module);
        // Parameterless Window.Activate brings the window forward, unlike the module overload
        // above.
        Activate();
    }

    // --- gezinme ---
    private void ShowHome()
    {
        CrashReporter.CurrentModule = "Anasayfa";
        ContentHost.Content = HomeView;
        // Removes the shortcuts of the previously active module.
        InputBindings.Clear();
        HighlightMenu(HomeMenuItem);
        SetStatus("Hazır");
    }

    private void Activate(IModule module)
    {
        CrashReporter.CurrentModule = module.Name;
        EnsureInitialized(module);
        ContentHost.Content = module.View;

        // The shortcuts are swapped so only the shown module's key bindings are live.
        InputBindings.Clear();
        foreach (var binding in module.Shortcuts)
            InputBindings.Add(binding);

        HighlightMenu(_menuItems[module]);
    }

    private void HighlightMenu(System.Windows.Controls.MenuItem active)
    {
        HomeMenuItem.FontWeight = ReferenceEquals(active, HomeMenuItem) ? FontWeights.SemiBold : FontWeights.Normal;
        // Distinct is needed because several grouped modules map to the same group item. Submenu
        // entries are always reset to Normal.
        foreach (var item in _menuItems.Values.Distinct())
        {
            item.FontWeight = ReferenceEquals(item, active) ? FontWeights.SemiBold : FontWeights.Normal;
            foreach (var sub in item.Items.OfType<System.Windows.Controls.MenuItem>())
                sub.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>
    /// Modules that were never initialized are not asked, because Take limits the check to the
    /// first _initialized entries.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Kurulmuş modüllerden biri kapanmaya izin vermezse pencere açık kalır.
        if (_modules.Take(_initialized).Any(m => !m.CanClose()))
            e.Cancel = true;
        base.OnClosing(e);
    }

    // --- menü olayları ---
    private void Home_Click(object sender, RoutedEventArgs e) => ShowHome();

    private void ModuleCard_Click(object sender, RoutedEventArgs e)
    {
        // The cards are bound to _modules, so each card's DataContext is its module.
        Activate((IModule)((FrameworkElement)sender).DataContext);
    }

    // Bildirimleri kapat/aç.
    private void Notifications_Click(object sender, RoutedEventArgs e)
        => NotificationSettings.Muted = !NotificationSettings.Muted;

    private void ShowNotificationState()
    {
        var muted = NotificationSettings.Muted;
        NotificationsIcon.Text = muted ? "\uE7ED" : "\uEA8F";   // sessiz modu / zil
        NotificationsText.Text = muted ? "Bildirimler kapalı" : "Bildirimler";
        NotificationsText.Foreground = NotificationsIcon.Foreground
            = muted ? Brushes.Firebrick : Brushes.DimGray;
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// App calls this for files given at startup and for files forwarded by other instances.
    /// </summary>
    public void OpenFiles(IReadOnlyList<string> files)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;

        // Activate tek başına pencereyi öne getirmeyebilir; geçici bir Topmost ile
        // öne alınır, sonra eski hale döner.
        Activate();
        Topmost = true;
        Topmost = false;

        OpenFilesInModules(files);
    }

    void IModuleHost.OpenFile(string path) => OpenFilesInModules([path]);

    private void OpenFilesInModules(IReadOnlyList<string> files)
    {
        var skipped = new List<string>();
        foreach (var file in files)
        {
            // Only IFileOpener modules are tried, and the first in catalog order whose CanOpen
            // accepts the file wins. With two files where one is unsupported, the first opens and
            // one message lists the other's name.
            if (_modules.OfType<IFileOpener>().FirstOrDefault(m => m.CanOpen(file)) is not { } opener)
            {
                skipped.Add(Path.GetFileName(file));
                continue;
            }
            // Activation comes first so the module is initialized and its view shown before it
            // receives the file.
            Activate((IModule)opener);
            opener.OpenFile(file);
        }

        if (skipped.Count > 0)
            MessageBox.Show(this, "Zenmetix bu dosyaları açamıyor:\n" + string.Join("\n", skipped),
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // --- dosya ilişkileri ---

    public void AskFileAssociations()
    {
        // The question is marked asked before it is shown, so answering No or closing the box also
        // counts as decided.
        FileAssociations.MarkAsked();
        var result = MessageBox.Show(this,
            "Excel (.xlsx, .csv), Word (.docx, .doc), PowerPoint (.pptx, .ppsx, .potx) ve metin dosyalarına (.txt, .log, .json, .xml, .sql…) çift tıklayınca Zenmetix ile açılsın mı?\n\n"
            + "Evet derseniz Windows'un ayar sayfası açılır. Orada her dosya türünün yanındaki programı \"Zenmetix\" yapın (Windows bu seçimi programların kendisinin yapmasına izin vermiyor). Daha sonra Yardım menüsünden de yapabilirsiniz.",
            "Zenmetix", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes) FileAssociations.OpenDefaultAppsSettings();
    }

    private void FileAssociations_Click(object sender, RoutedEventArgs e)
    {
        // When the app is not installed, only a message is shown and nothing is registered.
        if (!FileAssociations.IsInstalled)
        {
            MessageBox.Show(this, "Bu ayar yalnızca kurulu Zenmetix'da yapılabilir.",
                "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Eklenen veya yinelenen dosya türleri için kayıtları hemen tazele.
        FileAssociations.Register();

        // Windows, bir programın dosya türü ilişkisini kendi kurmasına izin vermez:
        // kullanıcının seçimi Windows'un varsayılan uygulamalar sayfasından yapılır.
        MessageBox.Show(this,
            "Windows'un varsayılan uygulamalar sayfası açılacak. Orada .xlsx, .csv, .docx, .pptx ve istediğiniz metin dosyası türleri (.txt, .log, .json…) için programı \"Zenmetix\" yapın; sonra bu dosyalara çift tıklayınca Zenmetix'da açılır.",
            "Zenmetix", MessageBoxButton.OK, MessageBoxImage.Information);
        FileAssociations.OpenDefaultAppsSettings();
    }
}
