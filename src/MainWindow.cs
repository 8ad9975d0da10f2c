/*
 * Builds the whole window in code and keeps every screen in sync with a small set of shared
 * fields. These fields are the settings record `cfg`, the airport list `items`, the selected
 * `current` airport and its `install`, the loaded `session`, and the `busy`, `scanning` and
 * `loading` flags. Start reads the saved list, scans the configured folders, then picks an
 * airport. Open and Load build a session on a background thread, and choosing options changes only
 * that session until ApplyAsync writes it to disk and reloads. No panel updates itself: after
 * changing any shared field, call Paint or the matching Render method, because each one rebuilds
 * its panel from the fields. A second setup screen chooses the folders that are scanned, and
 * overlays for questions and the about box sit on top of either screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Evtevik {
/// <summary>
/// Wraps a plain WPF Window instead of deriving from it, so callers reach the window through the
/// Window field. All other methods must run on that window's dispatcher thread.
/// </summary>
public sealed class MainWindow
{
    public readonly Window Window;
    /// <summary>
    /// The root holds only `layer`. Child 0 of `layer` is the current screen. Any further children
    /// are modal overlays, which is why Keys, Closing and CloseOverlay test `layer.Children.Count
    /// &gt; 1`.
    /// </summary>
    private readonly Grid root = new Grid();
    private readonly Grid layer = new Grid();
    private readonly List<Product> catalog;
    private readonly AirportStore store;
    private readonly AppSettings settings;
    /// <summary>
    /// Read again in Start and replaced wholesale there. Theme, seen badges, list order and folders
    /// are all saved by writing this one object back through `settings.Save`.
    /// </summary>
    private AppSettingsData cfg;
    /// <summary>
    /// Paint and every Render method check this. The Render methods do nothing unless it is "main",
    /// so a background task finishing while setup is open cannot draw into a detached main screen.
    /// </summary>
    private string screen = "main";            // main | setup
    private List<AirportItem> items = new List<AirportItem>();
    private AirportItem current;
    /// <summary>
    /// The installation that the session belongs to. Async work compares against it by reference
    /// after each await, to tell whether the user has moved on.
    /// </summary>
    private InstallItem install;
    private ConfigSession session;
    /// <summary>
    /// Holds the message from a failed Build. Below shows it in place of the options as long as
    /// `session` is null.
    /// </summary>
    private string sessionError;
    /// <summary>
    /// `loading` covers reading one installation, and `scanning` covers any folder scan. `busy`
    /// covers writing files; it disables presets, options, undo, dragging and switching, and it
    /// blocks closing the window.
    /// </summary>
    private bool loading, scanning, busy;
    private string query = "";
    private string libraryError;
    private List<string> scanNotes = new List<string>();
    /// <summary>
    /// The one-shot status message shown in the footer until the next user action clears it.
    /// `toastSuccess` picks the check icon or the warning icon.
    /// </summary>
    private string toast = "";
    private bool toastSuccess;
    private Border sidebarHost, heroHost, bodyHost, footerHost, sidebarFootHost;
    private Border footerBar;
    private StackPanel heroText;
    private ScrollViewer bodyScroll;
    private FrameworkElement heroPanel, optionsPanel;
    private TextBox search;
    private StackPanel list;
    private bool closingConfirmed;
    /// <summary>
    /// The simulator years (for example "2020") whose process was found on the last check.
    /// CheckSimulators replaces the set only when it differs.
    /// </summary>
    private HashSet<string> running = new HashSet<string>();
    private readonly DispatcherTimer simTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Set while a FitHero call is waiting on the dispatcher, so a burst of size events produces a
    /// single fit.
    /// </summary>
    private bool fitQueued;

    // Footer height, used to draw the footer rule across the whole window width.
    private const double FooterHeight = 64;

    /// <summary>
    /// The profiles are copied into a list once, because Build and the list rows search them
    /// repeatedly. A null store or settings object is replaced by a default instance, and the
    /// palette is applied before any element is created so the first brushes already match the
    /// theme.
    /// </summary>
    public MainWindow(IEnumerable<Product> profiles, AirportStore storage = null, AppSettings appSettings = null)
    {
        catalog = profiles.ToList();
        store = storage ?? new AirportStore(null);
        settings = appSettings ?? new AppSettings(null);
        cfg = settings.Read();
        Pal.Apply(WantDark());
        // Each size is clamped to the work area. On a work area of 1366 by 728, the width stays
        // 1280 (less than 1326) and the height becomes 688 (728 minus 40), and the minimums shrink
        // in the same way.
        Window = new Window
        {
            Title = "Evtevik Configurator",
            Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40),
            Height = Math.Min(820, SystemParameters.WorkArea.Height - 40),
            MinWidth = Math.Min(1000, SystemParameters.WorkArea.Width - 24),
            MinHeight = Math.Min(660, SystemParameters.WorkArea.Height - 24),
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = UI.AppIcon(),
            UseLayoutRounding = true, SnapsToDevicePixels = true,
            FontFamily = Pal.Sans,
            FontSize = 15
        };
        TextOptions.SetTextFormattingMode(Window, TextFormattingMode.Display);
        root.Children.Add(layer);
        Window.Content = root;
        WindowFrame.Install(Window, root);
        // The title bar can only be themed once the native window handle exists, hence
        // SourceInitialized rather than the constructor.
        Window.SourceInitialized += (a, b) => Pal.TitleBar(Window);
        Window.PreviewKeyDown += Keys;
        Window.Closing += Closing;
        // SystemEvents is static and keeps its handlers reachable, so the handler is removed on
        // close together with the polling timer.
        Window.Closed += (s, e) => { simTimer.Stop(); SystemEvents.UserPreferenceChanged -= PreferenceChanged; };
        SystemEvents.UserPreferenceChanged += PreferenceChanged;
        simTimer.Tick += (a, b) => CheckSimulators();
        // Start waits for Loaded so that a setup screen or dialog it opens appears in a window
        // that is already on screen.
        Window.Loaded += (s, e) => Start();
        Paint();
    }

    /// <summary>
    /// A saved "dark" always wins and a saved "light" always loses. Any other value, including a
    /// missing settings record, follows the system setting.
    /// </summary>
    private bool WantDark()
    {
        string saved = cfg?.Theme ?? "";
        return saved == "dark" || (saved != "light" && Pal.SystemDark());
    }

    /// <summary>
    /// Flips whatever palette is active now. The choice is saved as an explicit "dark" or "light",
    /// so from then on WantDark ignores the system setting. A failed save is ignored and the switch
    /// still holds for this session.
    /// </summary>
    private void ToggleTheme()
    {
        bool dark = !Pal.Dark;
        if (cfg != null)
        {
            cfg.Theme = dark ? "dark" : "light";
            try { settings.Save(cfg); } catch { }
        }
        Pal.Apply(dark);
        Pal.TitleBar(Window);
        Paint();
    }

    /// <summary>
    /// SystemEvents calls back on a thread other than the UI thread, so the work is posted to the
    /// window's dispatcher. The window repaints only when the wanted theme or the high-contrast
    /// state differs from the palette in use, because this event also fires for unrelated
    /// preference changes.
    /// </summary>
    private void PreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        Window.Dispatcher.BeginInvoke(new Action(() =>
        {
            bool dark = WantDark();
            if (dark != Pal.Dark || SystemParameters.HighContrast != Pal.HighContrast)
            {
                Pal.Apply(dark);
                Pal.TitleBar(Window);
                Paint();
            }
        }));
    }

    /// <summary>
    /// Discards everything in the layer, overlays included, and builds the current screen from
    /// scratch. Any element reference kept from before a Paint points at a detached element
    /// afterwards.
    /// </summary>
    private void Paint()
    {
        Look.ToolTips();
        Window.Background = Pal.Surface1;
        Window.Foreground = Pal.Ink1;
        layer.Children.Clear();
        layer.Children.Add(screen == "setup" ? SetupScreen() : MainScreen());
        WindowFrame.Refresh(Window, root);
    }

    // ----------------------------------------------------------- lifecycle

    private async void Start()
    {
        // Simulators are checked before anything else so the first footer already knows which ones
        // are running. The saved list is shown before the scan so the window is not empty while it
        // runs. On first start, setup opens instead of the scan, and FinishSetup later performs
        // the equivalent steps.
        CheckSimulators();
        simTimer.Start();
        cfg = settings.Read();
        LoadItems();
        if (!cfg.SetupDone)
        {
            OpenSetup();
            return;
        }
        await ScanAsync();
        SelectFirst();
    }

    private void LoadItems()
    {
        try
        {
            libraryError = null;
            // The settings may be null here, so seen and order are passed as possibly null.
            // Grouping is given Directory.Exists and the marketplace test as delegates to flag
            // missing and marketplace installations, then Arrange applies the saved order.
            items = LibraryModel.Arrange(LibraryModel.Group(store.Read().Airports,
                Directory.Exists, Marketplace2020.IsMarketplace, cfg?.Seen), cfg?.Order);
        }
        catch (Exception ex)
        {
            // Any failure leaves an empty list with a message that RenderList shows at the top of
            // the sidebar. The window keeps working, and a later scan or setup can recover.
            libraryError = "Your saved airport list could not be read. " + ex.Message;
            items = new List<AirportItem>();
        }
    }

    // Looks for Evtevik airports in every set folder and updates the list. This
    // runs on startup, so the list reflects what is on the PC.
    private async Task ScanAsync()
    {
        // A second call while a scan is running returns at once. The sidebar is redrawn first so
        // it can show "Scanning folders…" during the await.
        if (scanning) return;
        scanning = true;
        RenderSidebar();
        try
        {
            // The folder list is copied on the UI thread before Task.Run, so the background scan
            // never enumerates the settings object while the UI could replace it.
            List<SimFolder> folders = cfg.Folders.ToList();
            ScanResult result = await Task.Run(() => LibraryScan.Run(catalog, folders));
            // Notes and missing folders are merged into one message list. A failed scan replaces
            // them with a single message but still falls through to LoadItems, so the saved list
            // is always shown again afterwards.
            scanNotes = result.Notes.Concat(result.MissingFolders.Select(f => "Folder not found: " + f)).ToList();
            if (result.Found.Count > 0) store.Add(result.Found);
        }
        catch (Exception ex)
        {
            scanNotes = new List<string> { "The scan could not finish. " + ex.Message };
        }
        finally { scanning = false; }
        LoadItems();
        RenderSidebar();
    }

    // Airports discovered for the first time are marked "New". Opening one marks
    // it as seen, so the badge disappears afterwards.
    private void MarkSeen(AirportItem a)
    {
        // Returns without saving when there is no airport, no settings, or the code is already
        // recorded. Repeated opens therefore do not rewrite the settings file.
        if (a == null || cfg == null || cfg.Seen.Contains(a.Icao)) return;
        cfg.Seen.Add(a.Icao);
        try { settings.Save(cfg); } catch { }
    }

    private void SelectFirst()
    {
        // Prefers the airport that is already selected (matched by code, since `items` holds new
        // objects after LoadItems), then the first airport with at least one installation still on
        // disk, then simply the first. An empty list clears the selection and paints the empty
        // state.
        AirportItem a = current == null ? null : items.FirstOrDefault(x => x.Icao == current.Icao);
        a = a ?? items.FirstOrDefault(x => !x.AllMissing) ?? items.FirstOrDefault();
        if (a == null) { current = null; install = null; session = null; Paint(); return; }
        // Keep the installation that was selected before when possible, so a scan
        // that finds a second installation does not switch the airport away.
        InstallItem i = install == null ? null : a.Installs.FirstOrDefault(x => AirportStore.Same(x.Entry.Root, install.Entry.Root));
        // Matching is by root folder through AirportStore.Same, because the InstallItem objects
        // are recreated on every reload.
        Open(a, i ?? a.Installs.FirstOrDefault(x => !x.Missing) ?? a.Installs.First());
    }

    // Which simulators are running. Checked every two seconds so the
    // footer reacts when MSFS is launched or closed.
    private static HashSet<string> RunningSimulators()
    {
        // Any failure while listing processes is swallowed and yields an empty set, which the rest
        // of the window treats as "nothing running".
        var running = new HashSet<string>();
        try
        {
            if (Process.GetProcessesByName("FlightSimulator").Length > 0) running.Add("2020");
            if (Process.GetProcessesByName("FlightSimulator2024").Length > 0) running.Add("2024");
        }
        catch { }
        return running;
    }

    private void CheckSimulators()
    {
        // Called once at start and then every two seconds. When the set is unchanged it returns
        // without drawing. On the setup screen it only records the new set, and the main screen
        // picks it up on its next Paint.
        var now = RunningSimulators();
        if (now.SetEquals(running)) return;
        running = now;
        if (screen == "main") { RenderHero(); RenderFooter(); }
    }

    private bool OwnSimRunning()
    {
        // Only the simulator of the selected installation blocks applying. Running MSFS 2024 does
        // not stop changes to a 2020 installation.
        return install != null && running.Contains(install.Year);
    }

    private string RunningText()
    {
        // With no installation selected, every running simulator is listed in sorted order, for
        // example "MSFS 2020 and MSFS 2024". With an installation, the text names only its year.
        if (install == null) return string.Join(" and ", running.OrderBy(x => x).Select(y => "MSFS " + y));
        return "MSFS " + install.Year;
    }

    // ------------------------------------------------------------ choosing

    private void Open(AirportItem a, InstallItem i)
    {
        // The previous session, error and toast are cleared before anything else, so the new
        // airport never shows the old airport's state while its files are read.
        current = a;
        install = i;
        session = null;
        sessionError = null;
        toast = "";
        MarkSeen(a);
        a.IsNew = false;
        // A missing folder or no installation skips reading and paints straight away. Below then
        // shows the folder-not-found notice or nothing.
        if (i == null || i.Missing) { loading = false; Paint(); return; }
        Load(i);
    }

    /// <summary>
    /// Can be called again while an earlier call is still running. Every step after the await
    /// checks that `install` is still this installation, and a result for an installation the user
    /// has left is dropped.
    /// </summary>
    private async void Load(InstallItem i, string successMessage = null)
    {
        loading = true;
        Paint();
        AirportEntry entry = i.Entry;
        try
        {
            // Only the entry and the marketplace flag cross to the background thread. Build
            // touches no UI element.
            ConfigSession s = await Task.Run(() => Build(entry, i.Marketplace));
            Snapshot.Demo(entry.Icao, s);
            if (install != i) return;        // the user went elsewhere meanwhile
            session = s;
            sessionError = null;
            if (successMessage != null) { toast = successMessage; toastSuccess = true; }
        }
        catch (Exception ex)
        {
            if (install != i) return;
            session = null;
            sessionError = ex.Message;
        }
        finally { if (install == i) loading = false; }
        if (install == i) Paint();
    }

    // Reading the files: parsing XML and walking the folder is comparatively
    // slow, so this runs on a background thread.
    private ConfigSession Build(AirportEntry entry, bool marketplace)
    {
        // A product matches on its exact key. A product without a package version also matches any
        // entry whose profile starts with its package id, code and simulator joined by "|", so one
        // versionless profile accepts entries recorded with any version. SingleOrDefault throws
        // when two products match, and Load turns that into the error notice.
        Product p = catalog.SingleOrDefault(x => AirportCatalog.Key(x) == entry.Profile
            || (string.IsNullOrEmpty(x.PackageVersion)
                && entry.Profile.StartsWith(x.PackageId + "|" + x.Icao + "|" + x.Simulator + "|", StringComparison.Ordinal)));
        if (p == null) throw new Exception("This airport needs a newer Evtevik Configurator.");

        // Marketplace installations are read through their own reader and skip the profile binding
        // below.
        if (marketplace)
        {
            MarketplaceState state = Marketplace2020.Read(entry.Root);
            return new MarketplaceSession(entry.Root, state, Marketplace2020.HasAnimation(entry.Root));
        }

        BoundProfile b = Profiles.Bind(p, entry.Root);
        // An entry that recorded a simulator must still find the same simulator in the folder. An
        // empty recorded simulator accepts whatever is detected.
        if (entry.Simulator != "" && b.DetectedSimulator != entry.Simulator)
            throw new Exception("This folder now contains a different simulator version. Locate the correct folder again.");
        // Writes the freshly bound entry back to the store. A failure here is ignored because the
        // session can still be built.
        try { store.Add(new[] { AirportCatalog.Entry(p, b) }); } catch { }

        // When an earlier transaction did not finish, the package files are not read at all. The
        // session is built with no scan and reports that recovery is needed.
        bool pending = Transaction.Pending(b.Root);
        Scan scan = pending ? null : Package.Read(b.Product, b.Root, true);
        return new NormalSession(b.Product, b.Root, b.DetectedSimulator, b.UnavailableGroups, scan, pending);
    }

    // --------------------------------------------------------------- main

    private UIElement MainScreen()
    {
        // Two rows: the main area takes the remaining height and the footer band takes its own
        // fixed height.
        var g = new Grid { RowDefinitions = { new RowDefinition() } };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var main = new Grid();
        // The 288-pixel sidebar width is repeated in the footer row and on the setup screen, so
        // the sidebar, its footer and the dividing line stay aligned.
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(288) });
        main.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(main);

        sidebarHost = new Border();
        main.Children.Add(sidebarHost);

        // Hero and options form one continuous panel. The footer is a separate
        // band. It has no background image and its border is drawn across the
        // whole window by a rule below, so the shell behind both columns carries
        // one uninterrupted horizontal line.
        var body = new DockPanel();
        Grid.SetColumn(body, 1);
        main.Children.Add(body);

        var footRow = new Grid();
        footRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(288) });
        footRow.ColumnDefinitions.Add(new ColumnDefinition());
        sidebarFootHost = new Border();
        footRow.Children.Add(sidebarFootHost);
        footerHost = new Border();
        Grid.SetColumn(footerHost, 1);
        footRow.Children.Add(footerHost);

        footerBar = new Border
        {
            Background = Pal.Surface0,
            BorderBrush = Pal.Line1,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = FooterHeight,
            Child = footRow
        };
        Grid.SetRow(footerBar, 1);
        g.Children.Add(footerBar);

        bodyScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        // The top and bottom padding here are subtracted again in FitHero. Changing them changes
        // the fitted hero height.
        bodyHost = new Border { Padding = new Thickness(24, 40, 24, 16) };
        bodyScroll.Content = bodyHost;
        // Both a resize and a change of viewport height request a fit. Scroll events that only
        // move the content are ignored.
        bodyScroll.SizeChanged += (s, e) => QueueFit();
        bodyScroll.ScrollChanged += (s, e) => { if (e.ViewportHeightChange != 0) QueueFit(); };
        body.Children.Add(bodyScroll);

        // The three Render methods fill the hosts created above and must run after them, since
        // each returns early while its host is null.
        RenderSidebar();
        RenderBody();
        RenderFooter();
        return g;
    }

    /// <summary>
    /// Handles requests by name. "about", "reset" and "close" are special names. Any other name is
    /// looked up among the session's presets, ignoring case, and applied as the footer's preset
    /// buttons do. An unknown name or a missing session does nothing.
    /// </summary>
    internal void SnapshotPreset(string name)
    {
        if (name == "about") { ShowAbout(); return; }
        if (name == "reset") { ResetMarketplace(); return; }
        if (name == "close")
        {
            Ask("Close without applying?", "Your changes to " + current?.Icao + " are not applied yet. The simulator keeps the settings it has now.",
                new[]
                {
                    new KeyValuePair<string, Action>("Close without applying", () => { }),
                    new KeyValuePair<string, Action>("Keep editing", () => { })
                });
            return;
        }
        PresetModel p = session?.Presets.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (p == null) return;
        toast = "";
        session.ApplyPreset(p);
        RenderBody();
        RenderFooter();
        RenderSidebar();
    }

    /// <summary>
    /// Reports the hero-fitting sizes in invariant culture, so the decimal point does not depend on
    /// the user's locale. A panel that does not exist yet reports -1.
    /// </summary>
    internal string LayoutInfo()
    {
        return string.Format(CultureInfo.InvariantCulture, "viewport={0:0.0} extent={1:0.0} hero={2:0.0}/{3:0.0} options={4:0.0} body={5:0.0}",
            bodyScroll?.ViewportHeight ?? -1, bodyScroll?.ExtentHeight ?? -1,
            heroPanel?.Height ?? -1, heroPanel?.ActualHeight ?? -1, optionsPanel?.ActualHeight ?? -1, bodyHost?.ActualHeight ?? -1);
    }

    private void QueueFit()
    {
        if (fitQueued || Window == null) return;
        fitQueued = true;
        // Loaded priority runs after the layout pass, so FitHero reads ActualHeight values that
        // already reflect the change which queued it.
        Window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { fitQueued = false; FitHero(); }));
    }

    /// <summary>
    /// Gives the hero whatever the viewport leaves after the padding, the gap and the options. For
    /// example, a 700-pixel viewport minus 40 and 16 of padding, 12 of gap and 400 of options
    /// leaves 232. The result is clamped between 120 and 380.
    /// </summary>
    private void FitHero()
    {
        if (heroPanel == null || bodyScroll == null) return;
        double optionsHeight = optionsPanel == null ? 0 : optionsPanel.ActualHeight;
        const double GapBetweenHeroAndOptions = 12; // The top margin of the options below the hero.
        double available = bodyScroll.ViewportHeight - bodyHost.Padding.Top - bodyHost.Padding.Bottom - GapBetweenHeroAndOptions - optionsHeight;
        heroPanel.Height = Math.Max(120, Math.Min(380, Math.Floor(available)));
        if (heroText != null)
        {
            // A hero shorter than 180 pixels gets a smaller bottom margin for its text, matching
            // what RenderHero chooses on its first build.
            heroText.Margin = new Thickness(24, 0, 24, heroPanel.Height < 180 ? 14 : 26);
        }
    }

    private void RenderSidebar()
    {
        if (sidebarHost == null || screen != "main") return;
        var panel = new DockPanel { Background = Pal.Surface0 };

        Grid brand = Brand();
        DockPanel.SetDock(brand, Dock.Top);
        panel.Children.Add(brand);

        TextBlock placeholder;
        // The search box is rebuilt together with the sidebar, so it is refilled from `query` and
        // the placeholder is shown only while the query is empty.
        search = Look.Search(out Border searchBox, out placeholder);
        search.Text = query;
        placeholder.Visibility = query == "" ? Visibility.Visible : Visibility.Collapsed;
        // Typing redraws only the list, not the whole sidebar, so the text box and its keyboard
        // focus survive each keystroke.
        search.TextChanged += (s, e) =>
        {
            query = search.Text;
            placeholder.Visibility = query == "" ? Visibility.Visible : Visibility.Collapsed;
            RenderList(list);
        };
        searchBox.Margin = new Thickness(16, 0, 16, 10);
        DockPanel.SetDock(searchBox, Dock.Top);
        panel.Children.Add(searchBox);

        var header = new Grid { Margin = new Thickness(20, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int count = items.Count;
        // While scanning, the count is replaced by a progress text, because `items` still holds
        // the list from before the scan.
        header.Children.Add(Look.Text(
            scanning ? "Scanning folders…" : count + (count == 1 ? " airport found" : " airports found"),
            13, Pal.Ink2, false));

        Button folders = Look.Button(Look.IconLabel("\uE713", "Simulators", Pal.Ink1, 13), () => OpenSetup(), "quiet", true);
        folders.ToolTip = "Change the simulator folders that are scanned at start-up";
        AutomationProperties.SetName(folders, "Simulators");
        Grid.SetColumn(folders, 1);
        header.Children.Add(folders);

        Button about = Look.Button(Look.Icon("\uE946", 14, Pal.Ink2), () => ShowAbout(), "quiet", true);
        about.Padding = new Thickness(10, 0, 10, 0);
        about.ToolTip = "About and licences";
        AutomationProperties.SetName(about, "About");
        Grid.SetColumn(about, 2);
        header.Children.Add(about);

        // The count and the two buttons go into the left cell of the footer band, not into the
        // sidebar panel itself.
        if (sidebarFootHost != null) sidebarFootHost.Child = header;

        // Assigned before RenderList and before any TextChanged can fire, since both the handler
        // and the drag code work on this field.
        list = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        panel.Children.Add(scroll);
        RenderList(list);

        sidebarHost.Child = new Border
        {
            BorderBrush = Pal.Line1,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = panel
        };
    }

    /// <summary>
    /// Order of output: the load error (if any), then either the empty-state guide, or a no-match
    /// line followed by the rows that match. The empty state returns early and only appears when a
    /// scan is not running, so an ongoing first scan shows an empty list instead of "No airports
    /// yet".
    /// </summary>
    private void RenderList(StackPanel host)
    {
        host.Children.Clear();
        if (libraryError != null)
        {
            TextBlock warning = Look.Wrap(libraryError, 13, Pal.Danger);
            warning.Margin = new Thickness(12, 8, 12, 8);
            host.Children.Add(warning);
        }
        List<AirportItem> shown = LibraryModel.Filter(items, query);
        if (items.Count == 0 && !scanning)
        {
            var empty = new StackPanel { Margin = new Thickness(12, 16, 12, 0) };
            empty.Children.Add(Look.Text("No Evtevik airports yet", 17, Pal.Ink1, true));
            TextBlock hint = Look.Wrap("None were found in your simulator folders. Check the folders, or add the folder where an airport is installed.", 13, Pal.Ink2);
            hint.Margin = new Thickness(0, 6, 0, 12);
            empty.Children.Add(hint);
            Button check = Look.Button("Check simulator folders", () => OpenSetup(), "ghost", true);
            check.HorizontalAlignment = HorizontalAlignment.Left;
            empty.Children.Add(check);
            host.Children.Add(empty);
            return;
        }
        if (shown.Count == 0)
        {
            TextBlock none = Look.Wrap("No airport matches “" + query.Trim() + "”." , 13, Pal.Ink2);
            none.Margin = new Thickness(12, 8, 12, 8);
            host.Children.Add(none);
        }
        foreach (AirportItem a in shown) host.Children.Add(ListRow(a));
    }

    /// <summary>
    /// Builds one row from the item and the current selection. The `selected` value is fixed when
    /// the row is built, so a change of selection needs a new RenderList to restyle the rows.
    /// </summary>
    private FrameworkElement ListRow(AirportItem a)
    {
        bool selected = current != null && current.Icao == a.Icao;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Product p = catalog.FirstOrDefault(x => x.Icao == a.Icao);
        FrameworkElement thumb = Look.Thumb(a.Icao, p == null ? null : p.BackgroundJpeg, 56, 40, 6);
        thumb.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(thumb);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Only the selected airport has a session, so only its row can show the unapplied-changes
        // dot.
        bool changed = selected && session != null && session.CanUndo && session.HasChanges;
        var changedDot = Look.Dot(Pal.Changed, 7);
        changedDot.Margin = new Thickness(6, 0, 0, 0);
        changedDot.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        changedDot.ToolTip = "Changes not applied";
        text.Children.Add(Look.Row(Look.Text(a.Icao, 16, Pal.Ink1, true), changedDot));
        // A row with any missing installation shows the folder-not-found line in place of the
        // airport name.
        InstallItem missing = a.Installs.FirstOrDefault(i => i.Missing);
        if (missing != null) text.Children.Add(Look.Text("Folder not found · MSFS " + missing.Year, 12, Pal.Danger, false));
        else text.Children.Add(Look.Text(a.Name, 13, Pal.Ink2, false));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var versions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // The "New" tag replaces the version badges until the airport is first opened and the list
        // is redrawn.
        if (a.IsNew) versions.Children.Add(Look.Tag("New", Pal.OnPrimary, Pal.Primary));
        else foreach (string v in a.Years) versions.Children.Add(Look.Version(v, true));
        Grid.SetColumn(versions, 2);
        grid.Children.Add(versions);

        var row = new Border
        {
            Child = grid,
            Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 2),
            CornerRadius = new CornerRadius(10),
            Background = selected ? Pal.Selected : Brushes.Transparent,
            BorderBrush = selected ? Pal.Focus : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, Focusable = true, FocusVisualStyle = null,
            Tag = a.Icao
        };
        AutomationProperties.SetName(row, a.Icao + " " + a.Name);
        KeyboardNavigation.SetIsTabStop(row, true);
        row.MouseEnter += (s, e) => { if (!selected) row.Background = Pal.Surface2; };
        row.MouseLeave += (s, e) => { if (!selected) row.Background = Brushes.Transparent; };
        row.GotKeyboardFocus += (s, e) => row.BorderBrush = Pal.Focus;
        row.LostKeyboardFocus += (s, e) => row.BorderBrush = selected ? Pal.Focus : Brushes.Transparent;
        // A release that ends a drag also arrives here as a click. Dragged consumes the flag set
        // by the drop, so the drop does not select the airport.
        row.MouseLeftButtonUp += (s, e) => { if (!Dragged(row)) Switch(a, null); };
        row.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return || e.Key == Key.Space) { Switch(a, null); e.Handled = true; return; }
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                // While Alt is held, WPF reports arrow keys as system keys, so the direction is
                // read from SystemKey and not from Key.
                if (e.SystemKey == Key.Up || e.SystemKey == Key.Down)
                {
                    // Moving rows only makes sense over the whole list.
                    if (query.Trim() == "") { MoveItem(a, e.SystemKey == Key.Up ? -1 : 1); e.Handled = true; }
                }
            }
        };
        Draggable(row, a);
        return row;
    }

    // ------------------------------------------------ reordering the list

    private Border dragRow;
    /// <summary>
    /// Drag state is kept on the window because only one row can be dragged at a time. `dragRow` is
    /// non-null from mouse down until release, and `dragMoved` becomes true once the pointer passes
    /// the threshold.
    /// </summary>
    private AirportItem dragItem;
    private Point dragStart;
    private double dragShift;       // how far the lifted row has moved from its place
    private bool dragMoved, dragJustEnded;

    /// <summary>
    /// One-shot: returns whether a drag just ended and clears the flag, so only the first click
    /// after a drop is swallowed.
    /// </summary>
    private bool Dragged(Border row)
    {
        bool was = dragJustEnded;
        dragJustEnded = false;
        return was;
    }

    // Rows can be reordered with the mouse or with Alt+Up/Alt+Down.
    private void Draggable(Border row, AirportItem a)
    {
        row.PreviewMouseLeftButtonDown += (s, e) =>
        {
            // Reset on every press, so a flag left over from a drop whose click never arrived
            // cannot swallow a later, real click.
            dragJustEnded = false;
            // Reordering always works on the whole list, so it is disabled while
            // the list is filtered.
            if (busy || query.Trim() != "" || items.Count < 2) return;
            // Recording the row does not start a drag yet. The move handler waits for the pointer
            // to travel far enough, so an ordinary click stays a click.
            dragRow = row;
            dragItem = a;
            dragStart = e.GetPosition(list);
            dragShift = 0;
            dragMoved = false;
        };
        row.PreviewMouseMove += (s, e) =>
        {
            if (!ReferenceEquals(dragRow, row) || e.LeftButton != MouseButtonState.Pressed) return;
            Point now = e.GetPosition(list);
            if (!dragMoved)
            {
                // The threshold is twice the system's minimum vertical drag distance, which keeps
                // slightly shaky clicks from lifting the row.
                if (Math.Abs(now.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
                dragMoved = true;
                // Capturing the mouse keeps move and release events on this row even when the
                // pointer leaves it or the list.
                row.CaptureMouse();
                // Lift the row out of the flow so it can sit above the others
                // without changing the scroll height while it is dragged.
                Panel.SetZIndex(row, 10);
                row.RenderTransformOrigin = new Point(0.5, 0.5);
                row.RenderTransform = new TransformGroup
                {
                    Children = { new ScaleTransform(1.02, 1.02), new TranslateTransform() }
                };
                row.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = Pal.Dark ? 0.55 : 0.22, Direction = 270 };
                row.Background = Pal.Selected;
                row.Cursor = Cursors.SizeNS;
            }

            // `delta` is the pointer's offset from the row's current slot. `dragShift` records how
            // far that slot has moved through earlier swaps. For example, with 56-pixel rows and a
            // 2-pixel gap (travel 58), moving down 30 exceeds half of 56. The row then swaps with
            // the one below, `dragShift` becomes 58, and the row is drawn at -28 in its new slot,
            // which is still under the pointer.
            double delta = now.Y - dragStart.Y - dragShift;
            int index = list.Children.IndexOf(row);
            // Swap with a neighbour once the row has crossed half of it.
            if (delta > 0 && index < list.Children.Count - 1)
            {
                var below = list.Children[index + 1] as FrameworkElement;
                double travel = below == null ? 0 : below.ActualHeight + below.Margin.Bottom;
                // Only neighbours with a string Tag are real rows. Notices in the same panel are
                // never swapped.
                if (below != null && below.Tag is string && delta > below.ActualHeight / 2)
                {
                    list.Children.RemoveAt(index + 1);
                    list.Children.Insert(index, below);
                    dragShift += travel;
                    // The neighbour jumps to its new slot in the panel, and Slide starts it from
                    // its old position so it appears to glide past the dragged row.
                    Slide(below, travel);
                    delta -= travel;
                }
            }
            else if (delta < 0 && index > 0)
            {
                var above = list.Children[index - 1] as FrameworkElement;
                double travel = above == null ? 0 : above.ActualHeight + above.Margin.Bottom;
                if (above != null && above.Tag is string && -delta > above.ActualHeight / 2)
                {
                    list.Children.RemoveAt(index - 1);
                    list.Children.Insert(index, above);
                    dragShift -= travel;
                    Slide(above, -travel);
                    delta += travel;
                }
            }

            var group = row.RenderTransform as TransformGroup;
            if (group != null)
            {
                var move = group.Children[1] as TranslateTransform;
                if (move != null) move.Y = delta;
            }
            // Handled so the scroll viewer and the row's other handlers do not also react to the
            // drag.
            e.Handled = true;
        };
        row.PreviewMouseLeftButtonUp += (s, e) =>
        {
            if (!ReferenceEquals(dragRow, row)) return;
            bool moved = dragMoved;
            dragRow = null;
            dragMoved = false;
            // A release without movement clears the drag state and leaves the row's own click
            // handler to select the airport.
            if (!moved) return; // A plain click: let the row select the airport.
            // Releasing capture also raises LostMouseCapture. `dragRow` is already null here, so
            // that handler does nothing for a normal drop.
            row.ReleaseMouseCapture();
            dragJustEnded = true;   // Swallow the click the release would otherwise turn into a selection.

            // Let the row settle into its place, then drop the visual effects.
            TransformGroup group = row.RenderTransform as TransformGroup;
            if (group != null)
            {
                var move = group.Children[1] as TranslateTransform;
                if (move != null)
                {
                    var settle = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    settle.Completed += (x, y) =>
                    {
                        // After the settle animation, the background is chosen from the live
                        // selection and hover state, because the row still carries the fill it was
                        // given when lifted.
                        row.Background = current != null && current.Icao == a.Icao ? Pal.Selected
                            : (row.IsMouseOver ? Pal.Surface2 : Brushes.Transparent);
                        row.RenderTransform = Transform.Identity;
                        row.Effect = null;
                        Panel.SetZIndex(row, 0);
                    };
                    move.BeginAnimation(TranslateTransform.YProperty, settle);
                }
            }
            row.Cursor = Cursors.Hand;

            // The new order is read from the row Tags as they now stand in the panel. This is the
            // full order, because dragging is only allowed while the list is unfiltered.
            List<string> order = list.Children.OfType<FrameworkElement>()
                .Select(f => f.Tag as string).Where(t => t != null).ToList();
            SaveOrder(order);
        };
        // Handles capture lost by other means during a drag, such as the window losing focus. The
        // row drops its effects at once, without animation, and the order shown at that moment is
        // saved.
        row.LostMouseCapture += (s, e) =>
        {
            if (ReferenceEquals(dragRow, row) && dragMoved)
            {
                dragRow = null;
                dragMoved = false;
                row.RenderTransform = Transform.Identity;
                row.Effect = null;
                Panel.SetZIndex(row, 0);
                // The order currently shown in the list is where the row was dropped.
                SaveOrder(list.Children.OfType<FrameworkElement>().Select(f => f.Tag as string).Where(t => t != null).ToList());
            }
        };
    }

    /// <summary>
    /// Replaces any transform the element had and animates its vertical offset from `from` back to
    /// zero over 150 ms. A positive value starts below the new slot, a negative one above it.
    /// </summary>
    private static void Slide(FrameworkElement e, double from)
    {
        var move = new TranslateTransform(0, from);
        e.RenderTransform = move;
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Moves an airport one place by rebuilding the order of codes. For example, [A, B, C] with C
    /// moved up (index 2, target 1) becomes [A, C, B]. A move past either end, or an airport not in
    /// the list, does nothing.
    /// </summary>
    private void MoveItem(AirportItem a, int step)
    {
        int index = items.IndexOf(a);
        int target = index + step;
        if (index < 0 || target < 0 || target >= items.Count) return;
        var order = items.Select(x => x.Icao).ToList();
        order.RemoveAt(index);
        order.Insert(target, a.Icao);
        SaveOrder(order);
        RenderList(list);
        // Keep keyboard focus on the moved row. RenderList recreated the visuals,
        // so the caller's element was discarded.
        list.Children.OfType<FrameworkElement>().FirstOrDefault(f => (string)f.Tag == a.Icao)?.Focus();
    }

    private void SaveOrder(List<string> order)
    {
        // The list is reordered in memory even when there are no settings to save. A failed save
        // is ignored, so the order holds until the next restart.
        items = LibraryModel.Arrange(items, order);
        if (cfg == null) return;
        cfg.Order = order;
        try { settings.Save(cfg); } catch { }
    }

    // An airport or an installation can be chosen. With an airport and no
    // installation, the first available installation of it is used. Leftover
    // unsaved changes stop the switch until the user decides.
    private void Switch(AirportItem a, InstallItem i)
    {
        // Every selection change goes through here, except Open calls made by reloads and
        // SelectFirst. `busy` blocks switching while files are being written.
        if (busy) return;
        // Without an installation, choosing the airport already shown keeps its current
        // installation. Another airport gets its first installation found on disk, or its first
        // one if all are missing.
        i = i ?? (current != null && current.Icao == a.Icao && install != null
            ? install
            : a.Installs.FirstOrDefault(x => !x.Missing) ?? a.Installs.First());
        // Choosing exactly what is already open does nothing, so the session and its undo history
        // survive.
        if (current != null && current.Icao == a.Icao && ReferenceEquals(install, i)) return;
        // Unapplied changes stop the switch and ask first. "Apply and continue" opens the target
        // only when the apply succeeded, so a failed apply leaves the user on the changed airport.
        if (session != null && session.CanUndo && session.HasChanges)
        {
            string label = current.Icao + " · " + install.Label;
            Ask("Apply your changes first?", "You changed " + string.Join(", ", session.ChangedNames()) + " for " + label + ". Apply them before you leave, or discard them.",
                new[]
                {
                    new KeyValuePair<string, Action>("Stay", () => { }),
                    new KeyValuePair<string, Action>("Discard", () => { session.Discard(); Open(a, i); }),
                    new KeyValuePair<string, Action>("Apply and continue", async () => { if (await ApplyAsync()) Open(a, i); })
                });
            return;
        }
        Open(a, i);
    }

    private void RenderBody()
    {
        if (bodyHost == null || screen != "main") return;
        var grid = new Grid();
        // Two rows sized to their content: the hero, then the options or notice. FitHero adjusts
        // the hero height afterwards.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        heroHost = new Border();
        // heroHost must exist before RenderHero runs, because RenderHero returns at once while it
        // is null.
        grid.Children.Add(heroHost);
        RenderHero();

        FrameworkElement below = Below();
        below.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(below, 1);
        grid.Children.Add(below);
        // Kept as `optionsPanel` so FitHero can subtract its height and RestoreFocus can search
        // inside it for the previously focused element.
        optionsPanel = below;
        below.SizeChanged += (s, e) => QueueFit();
        bodyHost.Child = grid;
    }

    private void RenderHero()
    {
        if (heroHost == null || screen != "main") return;
        // Fixed height: no aspect ratio, so enlarging the window grows the hero
        // without changing the space left for the options below it.
        var hero = new Grid { Height = heroPanel == null ? 260 : (heroPanel.ActualHeight > 0 ? heroPanel.Height : 260), Background = new LinearGradientBrush(((SolidColorBrush)Pal.BrandBlue).Color, ((SolidColorBrush)Pal.BrandNavy).Color, 35), ClipToBounds = true };
        heroPanel = hero;
        Look.Round(hero, 14);
        heroHost.Child = hero;

        // With no airport, the hero shows the product name and a scanning or waiting line, and
        // returns before the artwork, installation and simulator parts.
        if (current == null)
        {
            var note = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 24, 26) };
            note.Children.Add(Look.Text("Evtevik Configurator", 44, Pal.OnBrand, true));
            note.Children.Add(Look.Wrap(scanning ? "Looking for your Evtevik airports…" : "Your Evtevik airports appear here once they are found in your simulator folders.", 14, Pal.OnScrimMuted));
            hero.Children.Add(note);
            hero.Children.Add(Bar());
            return;
        }

        Product p = catalog.FirstOrDefault(x => x.Icao == current.Icao);
        // Looks up artwork by the airport code, using the product's background image if there is a
        // product for the code.
        BitmapImage art = Look.Picture("art/" + current.Icao + "-hero.jpg", p == null ? null : p.BackgroundJpeg, 1600);
        if (art != null) hero.Children.Add(new Image { Source = art, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Center });

        // The gradient runs from the bottom (offset 0) to the top (offset 1). It is strongest at
        // the bottom behind the text, clear around two thirds up and light again at the top edge.
        var shade = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0xE1, 0x08, 0x0C, 0x14), 0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0x99, 0x08, 0x0C, 0x14), 0.32));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x08, 0x0C, 0x14), 0.68));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0x4D, 0x08, 0x0C, 0x14), 1));
        // Not hit-testable, so clicks reach the buttons underneath the shading.
        hero.Children.Add(new Rectangle { Fill = shade, IsHitTestVisible = false });

        hero.Children.Add(Bar());

        var t = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(24, 0, 24, hero.Height < 180 ? 14 : 26) };
        heroText = t;
        var icao = Look.Text(current.Icao, 64, Pal.OnBrand, true);
        icao.LineHeight = 58;
        icao.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        t.Children.Add(icao);
        var title = Look.Text((current.Name ?? "").ToUpperInvariant(), 24, Pal.OnBrand, true);
        title.Margin = new Thickness(0, 2, 0, 0);
        t.Children.Add(title);
        if (install != null)
        {
            // The "SCENERY V…" prefix appears only when the entry recorded a version. The
            // installation source is shown in capitals either way.
            TextBlock source = Look.Text((string.IsNullOrEmpty(install.Entry.Version) ? "" : "SCENERY V" + install.Entry.Version + " · ") + install.Source.ToUpperInvariant(), 12, Pal.OnScrimMuted, false);
            source.Margin = new Thickness(10, 0, 0, 0);
            StackPanel meta = Look.Row(Look.Version(install.Year, false), source);
            meta.Margin = new Thickness(0, 8, 0, 0);
            t.Children.Add(meta);
        }
        hero.Children.Add(t);

        // The installation switch: only shown when this airport has more than one.
        if (current.Installs.Count > 1) hero.Children.Add(InstallSwitch());

        // The simulator badge is shown only for an installation present on disk. Its dot colour
        // and its text both follow the `running` set, which CheckSimulators keeps current.
        if (install != null && !install.Missing)
        {
            bool simRunning = running.Contains(install.Year);
            // The artwork behind it is light in places, so the label needs the
            // same plate as the installation switch to stay readable.
            Border simBadge = Look.Pill(new Border
            {
                Background = Pal.Scrim,
                Padding = new Thickness(14, 0, 14, 0), Height = 32,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 24, 26),
            });
            Ellipse dot = Look.Dot(simRunning
                ? new SolidColorBrush(Color.FromRgb(0xE8, 0xA9, 0x64))
                : new SolidColorBrush(Color.FromRgb(0x6C, 0xC3, 0x98)), 8);
            dot.Margin = new Thickness(0, 0, 8, 0);
            simBadge.Child = Look.Row(dot, Look.Text(
                simRunning ? "MSFS " + install.Year + " is running" : "MSFS " + install.Year + " closed · ready",
                13, Pal.OnBrand, false));
            simBadge.ToolTip = simRunning
                ? "Close the simulator before applying changes. Start it again afterwards to load them."
                : "Changes can be applied now. Start the simulator afterwards to load them.";
            hero.Children.Add(simBadge);
        }
    }

    /// <summary>
    /// A 6-pixel strip in three equal columns, one per brand brush, anchored to the bottom of the
    /// hero. It is not hit-testable, so it never takes clicks meant for the hero.
    /// </summary>
    private static UIElement Bar()
    {
        var paths = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        Brush[] colors = { Pal.BrandNavy, Pal.BrandBlue, Pal.BrandSky };
        for (int i = 0; i < 3; i++)
        {
            paths.ColumnDefinitions.Add(new ColumnDefinition());
            var r = new Rectangle { Fill = colors[i] };
            Grid.SetColumn(r, i);
            paths.Children.Add(r);
        }
        return paths;
    }

    /// <summary>
    /// Builds one button per installation of the current airport. Each button goes through Switch,
    /// so unapplied changes are asked about before switching installations.
    /// </summary>
    private UIElement InstallSwitch()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (InstallItem i in current.Installs)
        {
            InstallItem target = i;
            bool selected = ReferenceEquals(install, i);
            var dot = Look.Dot(Pal.SimFill(i.Year), 8);
            dot.Stroke = Pal.SimColor(i.Year);
            dot.StrokeThickness = 2;
            dot.Margin = new Thickness(0, 0, 7, 0);
            var year = Look.Text("MSFS " + i.Year, 15, selected ? Pal.BrandNavy : Pal.OnBrand, true);
            var source = Look.Text(" " + i.Source, 13, selected ? Pal.BrandNavy : Pal.OnScrimMuted, false);
            UIElement label = Look.Row(dot, year, source);
            if (i.Missing)
            {
                TextBlock warning = Look.Icon("\uE7BA", 12, selected ? Pal.Danger : new SolidColorBrush(Color.FromRgb(0xF9, 0x70, 0x66)));
                warning.Margin = new Thickness(7, 0, 0, 0);
                label = Look.Row(dot, year, source, warning);
            }
            Button b = Look.Button(label, () => Switch(current, target), "quiet", true);
            b.Background = selected ? Pal.OnBrand : Brushes.Transparent;
            // The selected button puts its light fill back when the pointer leaves, so it stays
            // marked after hovering.
            if (selected) b.MouseLeave += (s, e) => b.Background = Pal.OnBrand;
            // The tooltip combines the text from LibraryModel.Distinct with the folder path, and
            // adds a warning when the folder is missing.
            b.ToolTip = LibraryModel.Distinct(current, i) + (i.Missing ? " · folder not found" : "") + "\n" + i.Entry.Root;
            AutomationProperties.SetName(b, LibraryModel.Distinct(current, i));
            row.Children.Add(b);
        }
        return Look.Pill(new Border
        {
            Background = Pal.Scrim,
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 16, 0), Child = row
        });
    }

    /// <summary>
    /// Chooses what goes under the hero. The checks run in order and the first match wins: no
    /// airport, missing folder, loading, marketplace read error, other read error, interrupted
    /// change, and finally the options.
    /// </summary>
    private FrameworkElement Below()
    {
        if (current == null)
            return Notice(scanning ? "Scanning your simulator folders…" : "No airport selected",
                scanning ? "This takes a moment the first time." : "Choose an airport on the left, or check your simulator folders.",
                null, false);
        if (install != null && install.Missing)
            return Notice("Folder not found",
                "The " + install.Label + " installation is no longer at\n" + install.Entry.Root + "\nIt may have been moved or uninstalled.",
                new[]
                {
                    Look.Button("Locate folder…", () => Locate(install), "primary"),
                    Look.Button("Remove from list", () => RemoveInstall(install), "ghost")
                });
        if (loading) return Notice("Reading airport files…", "Checking the installed scenery and its current configuration.", null);
        // A marketplace installation that has a companion and still failed to read gets an offer
        // to reset to Default. Any other read error offers to try again or locate the folder.
        if (sessionError != null && install != null && install.Marketplace && Marketplace2020.HasCompanion(install.Entry.Root))
            return Notice("The settings of " + current?.Icao + " cannot be read",
                "They were changed outside Evtevik Configurator. Reset to Default to start again from the default settings.",
                new[] { Look.Button("Reset to Default", ResetMarketplace, "primary"), Look.Button("Try again", () => Load(install), "ghost") }, true);
        if (sessionError != null)
            return Notice("This installation cannot be configured right now", sessionError,
                new[] { Look.Button("Try again", () => Load(install), "primary"), Look.Button("Locate folder…", () => Locate(install), "ghost") }, true);

        var normal = session as NormalSession;
        // An interrupted change takes priority over the options, so nothing can be chosen until
        // the previous files are restored.
        if (normal != null && normal.RecoveryNeeded)
            return Notice("An interrupted change needs attention",
                "A previous change did not finish. Close Microsoft Flight Simulator, then restore the previous files to continue.",
                new[] { Look.Button("Restore previous files", Recover, "primary") }, true);

        // An empty grid covers the short gap after a Load has finished with neither a session nor
        // an error.
        if (session == null) return new Grid();
        return Options();
    }

    private FrameworkElement Notice(string title, string text, Button[] buttons, bool warning = false)
    {
        var panel = new StackPanel();
        StackPanel head = Look.Row(warning ? Look.Icon("\uE7BA", 16, Pal.Changed) : null, Look.Text(title, 22, Pal.Ink1, true));
        // The cast to TextBlock is made only in the warning case, where the first child of the row
        // is the warning icon.
        if (warning) ((TextBlock)head.Children[0]).Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(head);
        TextBlock body = Look.Wrap(text, 14, Pal.Ink2);
        body.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(body);
        if (buttons != null)
        {
            StackPanel bar = Look.Row(buttons);
            bar.Margin = new Thickness(0, 16, 0, 0);
            // Each button gets a right-hand gap after being placed in the row, so the buttons are
            // spaced evenly.
            foreach (Button b in buttons) b.Margin = new Thickness(0, 0, 10, 0);
            panel.Children.Add(bar);
        }
        Border card = Look.Card(panel, 14);
        card.Padding = new Thickness(24, 20, 24, 22);
        return card;
    }

    // --------------------------------------------------------- options UI

    private FrameworkElement Options()
    {
        // Two equal columns. Wide sections span both of them.
        var grid = new Grid();
        // Three columns: two equal card columns with a 12-pixel gap column between them. Cards go
        // into column `col * 2`, which is either 0 or 2.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // `row` and `col` track the next free cell. Rows are added only when a card first needs
        // them, so every row is sized to its tallest card.
        int row = 0, col = 0;
        var stack = new StackPanel();
        foreach (OptionModel o in session.Options)
        {
            // Tracing [A narrow, B wide, C narrow, D narrow]: A takes row 0 on the left. B finds
            // the right half free, moves to row 1 and spans all three columns, which sends the
            // next card to row 2. C then takes row 2 on the left and D row 2 on the right.
            if (o.Wide && col == 1) { row++; col = 0; } // Never split a full-width section across the two columns.
            if (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border card = OptionCard(o);
            card.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(card, row);
            Grid.SetColumn(card, col * 2);
            if (o.Wide) { Grid.SetColumnSpan(card, 3); row++; col = 0; }
            else if (col == 0) col = 1;
            else { col = 0; row++; }
            grid.Children.Add(card);
        }
        stack.Children.Add(grid);
        return stack;
    }

    // The people DENSITY slider lives on the People card, but it is configuration
    // of a different group. The slider updates the card's changed-dot directly.
    private Ellipse peopleDot;

    private Border OptionCard(OptionModel o)
    {
        bool isPeople = o.Id == "people";
        // With a people rule and a partial interior, the People choices are drawn but cannot be
        // changed.
        bool lockedByPartial = isPeople && session.HasPeopleRule && session.PartialInterior;
        session.Selected.TryGetValue(o.Id, out string sel);

        var card = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        TextBlock title = Look.Text(o.Name, 17, Pal.Ink1, true);
        // Changed, not applied. The dot sits right after the title.
        var dot = Look.Dot(Pal.Changed, 8);
        dot.Margin = new Thickness(8, 0, 0, 0);
        // The dot marks a difference from the applied settings, so it never shows before anything
        // has been applied. On the People card a changed density also counts.
        bool show = session.Saved != null && o.Available
            && (session.Changed(o.Id) || (isPeople && session.HasDensity && session.Changed("density")));
        dot.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        dot.ToolTip = "Changed, not applied";
        if (isPeople) peopleDot = dot;
        StackPanel nameRow = Look.Row(title, dot);
        nameRow.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(nameRow, Dock.Left);
        head.Children.Add(nameRow);
        OptionChoice chosen = o.Choices.FirstOrDefault(c => c.Id == sel);
        string desctext = o.Description;
        Brush descbrush = Pal.Ink2;
        string descicon = null;
        // Only one description is shown, in this order: the reason the option is unavailable, the
        // partial-interior lock, a warning attached to the selected choice, and finally an
        // "Applied now" hint. The hint is used only when the option has no description of its own
        // and the choice differs from what is applied.
        if (!o.Available) desctext = o.UnavailableReason;
        else if (lockedByPartial) { desctext = "Off while the terminal interior is partial."; descicon = "\uE946"; }
        else if (chosen != null && !string.IsNullOrWhiteSpace(chosen.Warning)) { desctext = chosen.Warning; descbrush = Pal.Changed; descicon = "\uE7BA"; }
        else if (string.IsNullOrWhiteSpace(desctext) && session.Saved != null && session.Saved.TryGetValue(o.Id, out string appliedNow) && appliedNow != sel)
            desctext = "Applied now: " + ConfigSession.ChoiceName(o, appliedNow);
        TextBlock desc = Look.Text(desctext, 12.5, descbrush, false);
        // The description is a single line that may be cut short, so the full text is also given
        // as a tooltip.
        desc.ToolTip = desctext;
        if (descicon != null)
        {
            TextBlock badge = Look.Icon(descicon, 12, descbrush);
            badge.Margin = new Thickness(0, 0, 6, 0);
            head.Children.Add(Look.Row(badge, desc));
        }
        else head.Children.Add(desc);
        card.Children.Add(head);

        // The group name combines the option id with the installation root's hash in hex, so each
        // option on each installation gets its own name.
        string group = "opt-" + o.Id + "-" + (install?.Entry.Root ?? "").GetHashCode().ToString("x");
        // The choices are disabled while the option is unavailable, locked or being applied. A
        // pick goes through Choose, which redraws the body.
        card.Children.Add(Look.Segmented(group, o.Choices, sel, o.Available && !lockedByPartial && !busy, id => Choose(o.Id, id)));

        // The density row is added only when the session has a density. It is disabled when People
        // is set to "people-off".
        if (isPeople && session.HasDensity)
            card.Children.Add(DensityRow(o.Available && !busy && session.Selected["people"] != "people-off"));

        var c = Look.Card(card, 14);
        // Unavailable options stay visible but faded, with their reason shown in place of the
        // description.
        c.Opacity = o.Available ? 1 : 0.6;
        c.VerticalAlignment = VerticalAlignment.Stretch;
        return c;
    }

    private UIElement DensityRow(bool enabled)
    {
        var row = new Grid { Margin = new Thickness(4, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });

        TextBlock label = Look.Text("Density", 13, Pal.Ink2, false);
        label.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(label);

        TextBlock value = Look.Text(session.Density + "%", 13, Pal.Ink1, false);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(value, 2);
        row.Children.Add(value);

        // Snaps to whole percentages between 0 and 100. The arrow keys step by 1 and page keys by
        // 10.
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = session.Density,
            TickFrequency = 1, IsSnapToTickEnabled = true,
            SmallChange = 1, LargeChange = 10,
            IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Pal.Primary
        };
        Look.StyleSlider(slider);
        AutomationProperties.SetName(slider, "People density");
        slider.ToolTip = "Share of the airport's people that are shown";
        // Updates the session and the text in place without calling RenderBody. Redrawing the body
        // would replace the slider and end the drag. Only the People card's dot and the footer are
        // refreshed.
        slider.ValueChanged += (s, e) =>
        {
            // Rounded before use, although snapping already keeps the value whole.
            int v = (int)Math.Round(e.NewValue);
            value.Text = v + "%";
            session.SetDensity(v);
            toast = "";
            if (peopleDot != null)
                peopleDot.Visibility = session.Saved != null && (session.Changed("people") || session.Changed("density"))
                    ? Visibility.Visible : Visibility.Collapsed;
            RenderFooter();
        };
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Applies one choice to the session and redraws everything that shows its effects. The sidebar
    /// is included because its changed-dot depends on the session.
    /// </summary>
    private void Choose(string group, string id)
    {
        if (session == null || busy) return;
        toast = "";
        session.Choose(group, id);
        // The Tag of the focused element is read before the redraw, because the redraw destroys
        // that element.
        string keep = (Keyboard.FocusedElement as FrameworkElement)?.Tag as string;
        RenderBody();
        RenderFooter();
        RenderSidebar();
        RestoreFocus(keep);
    }

    /// <summary>
    /// Refocuses the new element with the same Tag once the rebuilt panel exists. Input priority
    /// runs after layout priorities, so the search finds the new elements.
    /// </summary>
    private void RestoreFocus(string tag)
    {
        if (tag == null || optionsPanel == null) return;
        Window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Find(optionsPanel, tag)?.Focus()));
    }

    /// <summary>
    /// Depth-first search through the visual tree that returns the first element whose Tag is the
    /// given string. Returns null when nothing matches.
    /// </summary>
    private static FrameworkElement Find(DependencyObject node, string tag)
    {
        var e = node as FrameworkElement;
        if (e != null && e.Tag as string == tag) return e;
        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
        {
            FrameworkElement hit = Find(VisualTreeHelper.GetChild(node, i), tag);
            if (hit != null) return hit;
        }
        return null;
    }

    // footer

    private void RenderFooter()
    {
        // Rebuilds the footer's action area from the session. The band behind it is tinted while
        // there are unapplied changes and nothing is being written.
        if (footerHost == null || screen != "main") return;
        bool chromeVisible = session != null && session.HasChanges && !busy;

        var stack = new DockPanel { LastChildFill = true };

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Presets are offered only when there is a session, nothing is being written and no
        // interrupted change is waiting to be restored.
        bool presetsAllowed = session != null && !busy && !(session is NormalSession ns && ns.RecoveryNeeded);
        TextBlock presetsLabel = null;
        if (session != null)
        {
            TextBlock pl = Look.Text("PRESETS", 12, Pal.Ink2, true);
            pl.Margin = new Thickness(0, 0, 12, 0);
            left.Children.Add(pl);
            presetsLabel = pl;
            foreach (PresetModel p in session.Presets)
            {
                PresetModel preset = p;
                // A preset is marked active when it matches the applied settings, not the current
                // choices, so the check means "this is what is applied".
                bool active = session.PresetMatches(preset, session.Saved);
                var content = new Grid();
                FrameworkElement check = Look.IconLabel("\uE73E", preset.Name, Pal.Success, 13);
                // The marked and plain labels share one grid cell and switch with Hidden rather
                // than Collapsed. The button is therefore always as wide as its wider label and
                // does not jump when the mark changes.
                check.Visibility = active ? Visibility.Visible : Visibility.Hidden;
                TextBlock plainText = Look.Text(preset.Name, 13, Pal.Ink1, false);
                plainText.HorizontalAlignment = HorizontalAlignment.Center;
                plainText.VerticalAlignment = VerticalAlignment.Center;
                plainText.Visibility = active ? Visibility.Hidden : Visibility.Visible;
                content.Children.Add(check);
                content.Children.Add(plainText);
                Button b = Look.Button(content, () =>
                {
                    toast = "";
                    session.ApplyPreset(preset);
                    RenderBody();
                    RenderFooter();
                    RenderSidebar();
                }, "ghost", true);
                // Preset buttons are shown in every state and disabled, not removed, so the footer
                // layout does not shift while applying.
                b.ToolTip = preset.Description + (active ? "\nMatches the applied settings." : "");
                b.Margin = new Thickness(0, 0, 8, 0);
                b.IsEnabled = presetsAllowed;
                AutomationProperties.SetName(b, preset.Name);
                left.Children.Add(b);
            }
        }
        DockPanel.SetDock(left, Dock.Left);
        stack.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(right, Dock.Right);
        bool undoAllowed = session != null && session.CanUndo && !busy;
        StackPanel undoLabel = Look.IconLabel("\uE7A7", "Undo", Pal.Ink1, 13);
        Button undo = Look.Button(undoLabel, () =>
        {
            if (session == null || !session.CanUndo || busy) return;
            session.Undo();
            toast = "";
            RenderBody();
            RenderFooter();
            RenderSidebar();
        }, "quiet", true);
        undo.ToolTip = "Undo the last change (Ctrl+Z)";
        undo.Margin = new Thickness(0, 0, 8, 0);
        // Hidden rather than collapsed for the same reason. It is also removed from the tab order
        // while unavailable.
        undo.Visibility = undoAllowed ? Visibility.Visible : Visibility.Hidden;
        undo.IsTabStop = undoAllowed;
        right.Children.Add(undo);

        StackPanel applyContent = Look.Row(Look.Text(busy ? "Applying…" : "Apply changes", 15, Pal.OnPrimary, false), KeyHint("Ctrl S"));
        Button apply = Look.Button(applyContent, Apply, "primary");
        apply.MinWidth = 170;
        // CanApply supplies the tooltip as well as the enabled state, so a disabled button
        // explains itself. The default text is used only when there is no reason.
        apply.IsEnabled = CanApply(out string reason);
        apply.ToolTip = reason ?? "Save these settings to the airport files";
        AutomationProperties.SetName(apply, "Apply changes");
        right.Children.Add(apply);
        stack.Children.Add(right);

        // Added last so the docking panel's last child fills the middle between presets and
        // actions.
        stack.Children.Add(Status());

        // Offer space for the label and the status; drop names when narrow.
        stack.VerticalAlignment = VerticalAlignment.Center;
        // Below 760 pixels of footer width, the "PRESETS" label and the word "Undo" are dropped.
        // The icon keeps the undo button usable, with its right margin removed.
        stack.SizeChanged += (s, e) =>
        {
            bool narrow = stack.ActualWidth < 760;
            if (presetsLabel != null) presetsLabel.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            if (undoLabel != null && undoLabel.Children.Count == 2)
            {
                undoLabel.Children[1].Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
                ((FrameworkElement)undoLabel.Children[0]).Margin = new Thickness(0, 0, narrow ? 0 : 7, 0);
            }
        };
        footerHost.Child = new Border { Padding = new Thickness(24, 0, 24, 0), Child = stack };
        // The border belongs to the whole footer band, so it sits under the
        // sidebar footer as well as the actions. Changes tint the whole band.
        if (footerBar != null) footerBar.Background = chromeVisible ? Pal.ChangedFill : Pal.Surface0;
    }

    /// <summary>
    /// Compares the applied settings with the current choices.
    /// </summary>
    private static bool Same(ConfigSession s) { return ConfigSession.Same(s.Saved, s.Selected); }

    private static UIElement KeyHint(string text)
    {
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x6E, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 0), Height = 20,
            Margin = new Thickness(10, 0, 0, 0), Opacity = 0.85,
            Child = Look.Text(text, 11, Pal.OnPrimary, false)
        };
    }

    /// <summary>
    /// Checks in order and returns the first reason that stops an apply. No session or a running
    /// write return false without a reason, which keeps ApplyAsync from showing a message in those
    /// cases. After that come recovery, the product's permission, session errors, the running
    /// simulator and "nothing to apply".
    /// </summary>
    private bool CanApply(out string why)
    {
        why = null;
        if (session == null || busy) return false;
        if (session is NormalSession ns)
        {
            if (ns.RecoveryNeeded) { why = "Restore the interrupted change first."; return false; }
            if (!ns.CanApplyProduct) { why = "This airport profile is not enabled for changes."; return false; }
        }
        List<string> errors = session.Errors();
        if (errors.Count > 0) { why = errors[0]; return false; }
        if (OwnSimRunning()) { why = "Close " + RunningText() + " before applying changes."; return false; }
        if (!session.HasChanges) { why = "Nothing to apply: these settings are already applied."; return false; }
        return true;
    }

    /// <summary>
    /// Builds the centre status line. `text` is the short, strong part and `more` is the lighter
    /// remainder.
    /// </summary>
    private UIElement Status()
    {
        var line = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16, 0, 16, 0) };
        if (session == null) return line;

        string year = install?.Year ?? "";
        Brush main = Pal.Ink1, detail = Pal.Ink2;
        string icon = null;
        Brush iconBrush = null;
        string text, more;

        List<string> errors = session.Errors();
        // One state is shown, checked in order: writing, the first session error, the toast, a
        // session message, changes blocked by a running simulator, changes waiting, and up to
        // date.
        if (busy) { text = "Applying…"; more = " please keep the configurator open"; }
        else if (errors.Count > 0) { icon = "\uE7BA"; iconBrush = Pal.Changed; text = errors[0]; more = ""; }
        else if (!string.IsNullOrEmpty(toast)) { icon = toastSuccess ? "\uE73E" : "\uE7BA"; iconBrush = toastSuccess ? Pal.Success : Pal.Changed; text = toast; more = ""; }
        else if (!string.IsNullOrEmpty(session.Message))
        {
            icon = session.MessageIsWarning ? "\uE7BA" : "\uE946";
            iconBrush = session.MessageIsWarning ? Pal.Changed : Pal.Ink2;
            string msg = session.Message;
            // A message is split at its first ". ". For example, "Files differ. Check them."
            // becomes "Files differ" followed by " · Check them.". A message without that
            // separator is shown whole, without its trailing period.
            int cut = msg.IndexOf(". ", StringComparison.Ordinal);
            text = cut > 0 ? msg.Substring(0, cut) : msg.TrimEnd('.');
            more = cut > 0 ? " · " + msg.Substring(cut + 2) : "";
        }
        else if (session.HasChanges && OwnSimRunning()) { icon = "\uE7BA"; iconBrush = Pal.Changed; text = "Close " + RunningText(); more = " to apply your changes"; }
        else if (session.HasChanges)
        {
            // Before anything has been applied, every shown choice counts as new, so a count would
            // mean nothing. The line says "Not applied yet" instead.
            List<string> changed = session.ChangedNames();
            // Nothing has been applied yet: the changes are shown, the files are not.
            if (session.Saved == null) { text = "Not applied yet"; more = " · apply to use the settings shown"; }
            else { text = changed.Count + (changed.Count == 1 ? " change" : " changes"); more = " · " + string.Join(", ", changed); }
            Ellipse mark = Look.Dot(Pal.Changed, 8);
            mark.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(mark, Dock.Left);
            line.Children.Add(mark);
        }
        else { icon = "\uE73E"; iconBrush = Pal.Success; text = "Up to date"; more = " · this is what MSFS " + year + " loads"; }

        if (icon != null)
        {
            TextBlock statusIcon = Look.Icon(icon, 13, iconBrush);
            statusIcon.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(statusIcon, Dock.Left);
            line.Children.Add(statusIcon);
        }
        TextBlock first = Look.Text(text, 13, main, false);
        // The first part is capped at 360 pixels, and `second` fills what is left. On a narrow
        // footer the detail is squeezed first.
        first.MaxWidth = 360;
        DockPanel.SetDock(first, Dock.Left);
        line.Children.Add(first);
        TextBlock second = Look.Text(more, 13, detail, false);
        second.MinWidth = 0;
        line.Children.Add(second);
        line.ToolTip = text + more;   // the line is ellipsised when narrow
        return line;
    }

    // apply

    private async void Apply() { await ApplyAsync(); }

    /// <summary>
    /// Returns whether the files were written. Switch relies on that to decide whether to continue
    /// after "Apply and continue".
    /// </summary>
    private async Task<bool> ApplyAsync()
    {
        // When applying is not possible, the reason becomes a failure toast. With a null reason
        // (no session or already busy) the call returns quietly.
        if (!CanApply(out string why)) { if (why != null && session != null) { toast = why; toastSuccess = false; RenderFooter(); } return false; }
        // The session, the installation and a copy of the choices are captured before any await.
        // The background write then works on a fixed set of choices, and later steps can see
        // whether the user moved to another installation.
        ConfigSession s = session;
        InstallItem target = install;
        var chosen = new Dictionary<string, string>(s.Selected);
        // `busy` is set and the body and footer redrawn before the write, which disables every
        // control that could change the session during it.
        busy = true;
        toast = "";
        RenderBody();
        RenderFooter();
        try
        {
            if (s is NormalSession ns)
                await Task.Run(() =>
                {
                    // The transaction is disposed when Apply returns or throws. An interrupted
                    // write is found later through Transaction.Pending.
                    using (var tx = new Transaction(ns.Product, ns.Root)) tx.Apply(chosen);
                });
            else if (s is MarketplaceSession ms)
            {
                // Setting a product back to its Default is not the same as never
                // having touched it. Applying the defaults as real settings would
                // mean that the configurator no longer follows what ships with the
                // airport, so it returns to that state instead.
                bool toDefault = ConfigSession.Same(chosen, MarketplaceSession.Defaults);
                // Choices equal to the defaults send no options at all, which returns the product
                // to its untouched state. Any other choice is converted into explicit options.
                MarketplaceOptions options = toDefault ? null : MarketplaceSession.ToOptions(chosen);
                await Task.Run(() => Marketplace2020.Apply(ms.Root, options, false));
                busy = false;
                // After success the installation is read again from disk, so the applied settings
                // become the new saved state. This happens only if the same installation is still
                // selected.
                if (ReferenceEquals(install, target)) Load(target, toDefault
                    ? "Default settings applied · start MSFS " + target.Year + " to fly with it"
                    : "Applied · start MSFS " + target.Year + " to fly with it");
                return true;
            }
            busy = false;
            if (ReferenceEquals(install, target)) Load(target, "Applied · start MSFS " + target.Year + " to fly with it");
            return true;
        }
        catch (Exception ex)
        {
            busy = false;
            toast = "Not applied. " + ex.Message;
            toastSuccess = false;
            // When a normal apply fails and leaves a pending transaction, the installation is
            // reloaded so Below shows the restore notice. Otherwise only the body and footer are
            // redrawn with the error toast.
            if (ReferenceEquals(install, target) && s is NormalSession && Transaction.Pending(s.Root)) Load(target);
            else { RenderBody(); RenderFooter(); }
            return false;
        }
    }

    /// <summary>
    /// Rolls back an unfinished transaction. It refuses while busy and while the installation's own
    /// simulator is running, and reloads on success so the options appear again.
    /// </summary>
    private async void Recover()
    {
        ConfigSession s = session;
        var ns = s as NormalSession;
        if (ns == null || busy) return;
        if (OwnSimRunning()) { toast = "Close " + RunningText() + " before restoring files."; toastSuccess = false; RenderFooter(); return; }
        InstallItem target = install;
        busy = true;
        RenderFooter();
        try
        {
            await Task.Run(() => { using (var tx = new Transaction(ns.Product, ns.Root)) tx.Restore(); });
            busy = false;
            // Reloads the installation captured before the await. Unlike ApplyAsync, this does not
            // check that it is still selected.
            Load(target, "Previous files restored");
        }
        catch (Exception ex)
        {
            busy = false;
            toast = "Could not restore. " + ex.Message;
            toastSuccess = false;
            RenderFooter();
        }
    }

    // Resets a Marketplace airport to its Default settings after asking.
    private void ResetMarketplace()
    {
        // Does nothing while busy, without an installation, or for a non-marketplace installation.
        // A running simulator is reported as a toast before anything is asked.
        if (busy || install == null || !install.Marketplace) return;
        if (OwnSimRunning()) { toast = "Close " + RunningText() + " before resetting."; toastSuccess = false; RenderFooter(); return; }
        InstallItem target = install;
        Ask("Reset to Default?", current?.Icao + " goes back to its Default settings. You can change them again afterwards.",
            new[]
            {
                new KeyValuePair<string, Action>("Cancel", () => { }),
                new KeyValuePair<string, Action>("Reset to Default", async () =>
                {
                    busy = true; RenderFooter();
                    try
                    {
                        // Runs in the background after confirmation. `busy` is set only once the
                        // user has chosen Reset, so cancelling changes nothing.
                        await Task.Run(() => Marketplace2020.Reset(target.Entry.Root, false));
                        busy = false;
                        if (ReferenceEquals(install, target))
                            Load(target, "Default settings restored · start MSFS " + target.Year + " to fly with it");
                    }
                    catch (Exception ex)
                    {
                        busy = false;
                        toast = "Not reset. " + ex.Message;
                        toastSuccess = false;
                        RenderFooter();
                    }
                })
            });
    }

    // ------------------------------------------------- the airport list

    private async void Locate(InstallItem i)
    {
        if (busy || i == null) return;
        // The folder picker starts in the parent of the old root when that folder still exists,
        // and otherwise with no start folder.
        string start = Directory.Exists(System.IO.Path.GetDirectoryName(i.Entry.Root) ?? "") ? System.IO.Path.GetDirectoryName(i.Entry.Root) : "";
        string folder = UI.PickFolder("Select the " + i.Label + " folder of " + current?.Icao + ", or the folder that contains it", start);
        if (folder == null) return;
        try
        {
            string sim = i.Simulator;
            Discovery found = await Task.Run(() => AirportCatalog.Find(catalog, folder, sim));
            // Keeps only entries for the same profile and, when the installation recorded a
            // simulator, the same simulator. Exactly one match is needed. None, or several (for
            // example when a whole Community folder holds two copies), shows a message and changes
            // nothing.
            List<AirportEntry> same = found.Airports.Where(a => a.Profile == i.Entry.Profile
                && (i.Simulator == "" || a.Simulator == i.Simulator)).ToList();
            if (same.Count != 1)
            {
                toast = same.Count == 0
                    ? "This folder does not contain " + current?.Icao + " for MSFS " + i.Year + ". " + string.Join(" ", found.Notes.Take(2))
                    : "Several installations were found. Select the airport folder itself.";
                toastSuccess = false;
                RenderFooter();
                Notify(toast);
                return;
            }
            // The found entry is added with the old root passed alongside. The list is then
            // reloaded and the matching installation found again by its new root.
            store.Add(same, i.Entry.Root);
            LoadItems();
            install = null;
            AirportItem match = items.FirstOrDefault(x => x.Icao == current.Icao);
            InstallItem picked = match == null ? null : match.Installs.FirstOrDefault(x => AirportStore.Same(x.Entry.Root, same[0].Root));
            RenderSidebar();
            // The relocated installation opens only when it can be found again after the reload.
            // Otherwise only the sidebar is redrawn.
            if (match != null && picked != null) Open(match, picked);
        }
        catch (Exception ex) { Notify("This folder cannot be used. " + ex.Message); }
    }

    /// <summary>
    /// Removes only the saved entry after confirmation. The selection is cleared first so
    /// SelectFirst does not try to keep the removed installation and picks the first available
    /// airport.
    /// </summary>
    private void RemoveInstall(InstallItem i)
    {
        Ask("Remove from the list?", i.Label + " of " + current?.Icao + " is removed from this list. No files are deleted. It comes back if a scan finds it again.",
            new[]
            {
                new KeyValuePair<string, Action>("Cancel", () => { }),
                new KeyValuePair<string, Action>("Remove", () => {
                    try { store.Remove(i.Entry.Root); } catch (Exception e) { Notify(e.Message); return; }
                    LoadItems();
                    install = null; current = null; session = null;
                    SelectFirst();
                })
            });
    }

    // keys

    private void Keys(object sender, KeyEventArgs e)
    {
        // While an overlay is open, Escape closes it and every other shortcut is ignored. This
        // also stops keys from acting on the screen behind a dialog.
        if (layer.Children.Count > 1 && e.Key == Key.Escape)
        {
            CloseOverlay();
            e.Handled = true;
            return;
        }
        if (layer.Children.Count > 1 || screen != "main") return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Ctrl+F focuses the search box and selects its text, so typing replaces the old query.
        if (ctrl && e.Key == Key.F) { search?.Focus(); search?.SelectAll(); e.Handled = true; return; }
        // Ctrl+S goes through Apply, so a blocked apply still shows its reason as a toast.
        if (ctrl && e.Key == Key.S) { Apply(); e.Handled = true; return; }
        // Ctrl+Z takes back one choice at a time and redraws the same three panels as the Undo
        // button.
        if (ctrl && e.Key == Key.Z && session != null && session.CanUndo && !busy)
        {
            session.Undo();
            toast = "";
            RenderBody(); RenderFooter(); RenderSidebar();
            e.Handled = true;
            return;
        }
        // In the search box, Escape clears the search text.
        if (e.Key == Key.Escape && search != null && search.IsKeyboardFocusWithin && query != "")
        {
            search.Text = "";
            e.Handled = true;
            return;
        }
        // Escape discards unsaved settings as a whole, not one step at a time.
        // Undo stays for the individual steps.
        if (e.Key == Key.Escape && session != null && session.Saved != null && !Same(session) && !busy)
        {
            // The search box keeps Escape for itself.
            if (search != null && search.IsKeyboardFocusWithin) return;
            // Escape discards all unapplied choices at once. It only acts when something has been
            // applied before and the choices differ from it.
            session.Discard();
            toast = "";
            RenderBody(); RenderFooter(); RenderSidebar();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            // From the search box or from a focused row of the list.
            if (search == null || !search.IsKeyboardFocusWithin)
            {
                // Outside the search box, arrow keys move the selection only when a list row (a
                // Border with a string Tag) has focus. Arrows inside the options keep their usual
                // meaning.
                var focused = Keyboard.FocusedElement as Border;
                if (focused == null || !(focused.Tag is string)) return;
            }
            List<AirportItem> shown = LibraryModel.Filter(items, query);
            if (shown.Count == 0) return;
            int at = current == null ? -1 : shown.FindIndex(x => x.Icao == current.Icao);
            // The target index is clamped to the filtered list. With no current airport in the
            // filter, `at` is -1, so both Down and Up go to the first row (Up clamps -2 to 0).
            int target = Math.Max(0, Math.Min(shown.Count - 1, at + (e.Key == Key.Down ? 1 : -1)));
            // Move the selection in step with the filtered list.
            if (target != at) Switch(shown[target], null);
            e.Handled = true;
        }
    }

    // The X button, taskbar close and Alt+F4 all funnel through this method, so
    // one check guards every exit.
    private void Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused outright while files are being written, because an interrupted write
        // would need recovery.
        if (busy)
        {
            e.Cancel = true;
            Notify("Please wait until the files are changed.");
            return;
        }
        // Unapplied changes cancel the first close and ask. Choosing "Close without applying" sets
        // `closingConfirmed` and closes again, and this time the check lets the close through.
        if (!closingConfirmed && session != null && session.CanUndo && session.HasChanges)
        {
            e.Cancel = true;
            // If a dialog is already open, the close is still cancelled but no second question is
            // stacked on top.
            if (layer.Children.Count > 1) return;
            Ask("Close without applying?", "Your changes to " + current?.Icao + " are not applied yet. The simulator keeps the settings it has now.",
                new[]
                {
                    new KeyValuePair<string, Action>("Close without applying", () => { closingConfirmed = true; Window.Close(); }),
                    new KeyValuePair<string, Action>("Keep editing", () => { })
                });
        }
    }

    // modal pieces

    private void ShowAbout()
    {
        // Any other overlay is closed first, so the about box is always the only one.
        CloseOverlay();
        var back = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x96, 0x0A, 0x12, 0x20)) };
        Border card = Look.Card(null, 14);
        card.Width = 520;
        card.Padding = new Thickness(28, 24, 28, 24);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;

        // Declared first so the licences view, which is defined before it, can call it for its
        // Back button. The two views take turns filling the same card.
        System.Action showInfo = null;

        System.Action showLicenses = () =>
        {
            // The licence view's height follows the window but stays between 240 and 520 pixels.
            // An 820-pixel window would give 660, which is capped to 520.
            var licences = new DockPanel { Height = Math.Max(240, Math.Min(520, Window.ActualHeight - 160)) };
            TextBlock header = Look.Text("Third-party licenses", 22, Pal.Ink1, true);
            header.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(header, Dock.Top);
            licences.Children.Add(header);
            Button backButton = Look.Button("Back", () => showInfo(), "primary");
            backButton.MinWidth = 100;
            backButton.HorizontalAlignment = HorizontalAlignment.Right;
            // In its own band at the very bottom, under the scroller rather than
            // flush against it at the bottom right.
            backButton.Margin = new Thickness(0, 16, 0, 0);
            DockPanel.SetDock(backButton, Dock.Bottom);
            licences.Children.Add(backButton);
            TextBlock notices = Look.Wrap(UI.LicenseText(), 12, Pal.Ink2);
            licences.Children.Add(new ScrollViewer { Content = notices, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
            card.Child = licences;
            // Focus moves to the visible Back or Close button each time the view changes, so Enter
            // and the keyboard act inside the overlay.
            backButton.Focus();
        };

        showInfo = () =>
        {
            var panel = new StackPanel();
            var logo = new Image { Source = Look.Logo(Pal.Ink1), Height = 28, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(logo);
            panel.Children.Add(Look.Text(
                "Evtevik Configurator",
                26, Pal.Ink1, true));
            // Shows three parts of the assembly version: major, minor and build.
            TextBlock version = Look.Text("Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 13, Pal.Ink2, false);
            version.Margin = new Thickness(0, 2, 0, 14);
            panel.Children.Add(version);
            panel.Children.Add(Look.Wrap("Configure your Evtevik airports for Microsoft Flight Simulator.", 14, Pal.Ink1));
            TextBlock copyright = Look.Text("© 2026 Evtevik. All rights reserved.", 12, Pal.Ink2, false);
            copyright.Margin = new Thickness(0, 6, 0, 22);
            panel.Children.Add(copyright);
            var buttons = new DockPanel();
            Button close = Look.Button("Close", () => CloseOverlay(), "primary");
            close.MinWidth = 100;
            DockPanel.SetDock(close, Dock.Right);
            buttons.Children.Add(close);
            Button licences = Look.Button("Third-party licenses", () => showLicenses(), "quiet");
            licences.HorizontalAlignment = HorizontalAlignment.Left;
            buttons.Children.Add(licences);
            panel.Children.Add(buttons);
            card.Child = panel;
            close.Focus();
        };

        showInfo();

        back.Children.Add(card);
        layer.Children.Add(back);
    }

    /// <summary>
    /// Shows a modal question. Each button closes the overlay before running its action, so an
    /// action may open another overlay or close the window.
    /// </summary>
    private void Ask(string title, string text, KeyValuePair<string, System.Action>[] actions)
    {
        var back = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x96, 0x0A, 0x12, 0x20)) };
        var panel = new StackPanel();
        panel.Children.Add(Look.Text(title, 22, Pal.Ink1, true));
        TextBlock body = Look.Wrap(text, 14, Pal.Ink2);
        body.Margin = new Thickness(0, 8, 0, 18);
        panel.Children.Add(body);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button first = null;
        for (int i = 0; i < actions.Length; i++)
        {
            KeyValuePair<string, Action> a = actions[i];
            // The last action is the primary button and the first is quiet, with any others in
            // between as ghosts. Callers therefore put the safe choice first and the main action
            // last.
            bool primary = i == actions.Length - 1;
            Button b = Look.Button(a.Key, () => { CloseOverlay(); a.Value(); },
                primary ? "primary" : (i == 0 ? "quiet" : "ghost"));
            b.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(b);
            first = b;
        }
        panel.Children.Add(bar);
        Border card = Look.Card(panel, 14);
        card.Width = 460;
        card.Padding = new Thickness(24);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        back.Children.Add(card);
        layer.Children.Add(back);
        // The variable ends up holding the last button made, so keyboard focus lands on the
        // primary action.
        first?.Focus();
    }

    /// <summary>
    /// Removes every child above index 0, which leaves the screen in place and clears any number of
    /// stacked overlays.
    /// </summary>
    private void CloseOverlay()
    {
        while (layer.Children.Count > 1) layer.Children.RemoveAt(layer.Children.Count - 1);
    }

    /// <summary>
    /// A one-button message in the same overlay, so Escape or OK closes it.
    /// </summary>
    private void Notify(string text) { Ask("Evtevik Configurator", text, new[] { new KeyValuePair<string, Action>("OK", () => { }) }); }

    // setup

    // Opens setup for a returning user; asks first about leftover changes.
    private void OpenSetup()
    {
        // Does nothing while files are being written. Unapplied changes must be discarded before
        // setup opens, since FinishSetup reloads the list and drops the session.
        if (busy) return;
        if (session != null && session.CanUndo && session.HasChanges)
        {
            Ask("Apply your changes first?", "Changing simulator folders closes the settings of " + current?.Icao + ".",
                new[]
                {
                    new KeyValuePair<string, Action>("Stay", () => { }),
                    new KeyValuePair<string, Action>("Discard and continue", () => { session.Discard(); GoSetup(); })
                });
            return;
        }
        GoSetup();
    }

    // One checkable folder. `Custom` marks the ones added with "Add folder…".
    private sealed class SetupFolder
    {
        public string Simulator;
        public string Label;
        public string Path;
        public bool Checked;
        public bool Custom;
        public bool NotUsed;
    }

    private List<SetupFolder> setupFolders;
    /// <summary>
    /// Null means no scan since the folder choice last changed. It decides between the "Scan" and
    /// "Open configurator" buttons and marks how far the steps have progressed.
    /// </summary>
    private ScanResult setupResult;

    // Setup starts from the folders known so far: defaults plus whatever was
    // detected. Every folder has a checkbox; none is forced in.
    private void GoSetup()
    {
        // Rebuilds the setup list from the known locations and the saved folders each time setup
        // opens. Ticks made in an earlier visit without finishing are not kept.
        setupResult = null;
        setupFolders = new List<SetupFolder>();
        foreach (string sim in new[] { "MSFS2020", "MSFS2024" })
        {
            List<CommunityLocation> locations;
            try { locations = CommunityPaths.For(sim); } catch { locations = new List<CommunityLocation>(); }
            foreach (CommunityLocation k in locations)
            {
                // A location reported twice for the same simulator is listed once. Paths are
                // compared with AirportStore.Same.
                if (setupFolders.Any(x => x.Simulator == sim && AirportStore.Same(x.Path, k.Path))) continue;
                bool savedChoice = cfg.Folders.Any(f => f.Simulator == sim && AirportStore.Same(f.Path, k.Path));
                // A location the user never chose is hidden when it is marked not used or does not
                // exist. A saved choice is always shown, so a missing folder can still be
                // unticked.
                if (!savedChoice && (k.NotUsed || !Directory.Exists(k.Path))) continue;
                setupFolders.Add(new SetupFolder
                {
                    Simulator = sim,
                    Label = k.Label.Replace(" · detected location", "").Replace(" · default location", ""),
                    Path = k.Path,
                    NotUsed = k.NotUsed,
                    Checked = cfg.SetupDone ? savedChoice : (Directory.Exists(k.Path) && !k.NotUsed)
                });
            }

            // Saved folders that match no known location were added by the user. They are appended
            // as custom and ticked.
            foreach (SimFolder f in cfg.Folders.Where(f => f.Simulator == sim))
            {
                if (setupFolders.Any(x => x.Simulator == sim && AirportStore.Same(x.Path, f.Path))) continue;
                setupFolders.Add(new SetupFolder { Simulator = sim, Label = "Added by you", Path = f.Path, Checked = true, Custom = true });
            }
        }
        screen = "setup";
        Paint();
    }

    private UIElement SetupScreen()
    {
        Grid g = new Grid { RowDefinitions = { new RowDefinition() } };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(288) });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(top);

        DockPanel side = new DockPanel { Background = Pal.Surface0 };
        Grid brand = Brand();
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);
        side.Children.Add(Steps());
        top.Children.Add(new Border { BorderBrush = Pal.Line1, BorderThickness = new Thickness(0, 0, 1, 0), Child = side });

        StackPanel panel = new StackPanel { MaxWidth = 960, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The title depends on whether setup has been done. The list of simulator cards is the
        // same either way.
        panel.Children.Add(Look.Text(cfg.SetupDone ? "Simulator folders" : "Where are your simulators?", 32, Pal.Ink1, true));
        TextBlock intro = Look.Wrap("Tick the folders your simulators load.", 15, Pal.Ink2);
        intro.Margin = new Thickness(0, 4, 0, 16);
        panel.Children.Add(intro);

        if (setupResult != null)
        {
            var results = (FrameworkElement)Results();
            results.Margin = new Thickness(0, 0, 0, 16);
            panel.Children.Add(results);
        }

        var card2020 = (FrameworkElement)SimCard("MSFS2020");
        card2020.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(card2020);
        panel.Children.Add(SimCard("MSFS2024"));

        ScrollViewer scroll = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(32, 40, 32, 20), Child = panel },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        Grid.SetColumn(scroll, 1);
        top.Children.Add(scroll);

        Grid bottom = new Grid();
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(288) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        // The count of all ticked folders across both simulators. It also enables the scan button,
        // since scanning nothing is refused.
        int total = setupFolders.Count(f => f.Checked);
        TextBlock selection = Look.Text(total + (total == 1 ? " folder selected" : " folders selected"), 13, Pal.Ink2, false);
        selection.Margin = new Thickness(20, 0, 12, 0);
        selection.VerticalAlignment = VerticalAlignment.Center;
        bottom.Children.Add(selection);

        Grid acts = new Grid { Margin = new Thickness(32, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
        acts.ColumnDefinitions.Add(new ColumnDefinition());
        acts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The status while a scan runs.
        TextBlock scanStatus = Look.Text(scanning ? "Looking for Evtevik airports…" : "", 13, Pal.Ink2, false);
        scanStatus.VerticalAlignment = VerticalAlignment.Center;
        acts.Children.Add(scanStatus);

        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // Cancel is offered only to returning users before a scan. After a scan the only ways
        // forward are to scan again or to finish setup.
        if (cfg.SetupDone && setupResult == null)
        {
            Button cancel = Look.Button("Cancel", () => { screen = "main"; Paint(); }, "quiet");
            cancel.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(cancel);
        }
        if (setupResult == null)
        {
            Button scan = Look.Button(scanning ? "Scanning…" : "Scan folders", () => ScanSetup(), "primary");
            scan.IsEnabled = !scanning && total > 0;
            scan.MinWidth = 150;
            buttons.Children.Add(scan);
        }
        else
        {
            Button again = Look.Button("Scan again", () => ScanSetup(), "ghost");
            again.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(again);
            Button open = Look.Button("Open configurator", () => FinishSetup(), "primary");
            open.MinWidth = 170;
            buttons.Children.Add(open);
        }
        Grid.SetColumn(buttons, 1);
        acts.Children.Add(buttons);
        Grid.SetColumn(acts, 1);
        bottom.Children.Add(acts);

        Border bottomBar = new Border
        {
            Background = Pal.Surface0,
            BorderBrush = Pal.Line1,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = FooterHeight,
            Child = bottom
        };
        Grid.SetRow(bottomBar, 1);
        g.Children.Add(bottomBar);
        return g;
    }

    /// <summary>
    /// The top band of the sidebar, shared by the main and setup screens. The theme switch calls
    /// ToggleTheme, which repaints the whole window.
    /// </summary>
    private Grid Brand()
    {
        // Logo, tagline and the theme switch in one band.
        Grid band = new Grid { Margin = new Thickness(20, 18, 16, 16) };
        // An explicit height stops the wide logo artwork from stretching the
        // band and pushing the selector out of sight.
        Image logo = new Image { Source = Look.Logo(Pal.Ink1), Height = 24, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
        AutomationProperties.SetName(logo, "Evtevik");
        Border divider = new Border { Width = 1, Height = 20, Background = Pal.Line2, Margin = new Thickness(10, 0, 10, 0) };
        band.Children.Add(Look.Row(logo, divider, Look.Text("Configurator", 16, Pal.Ink2, true)));
        Button theme = Look.ThemeSwitch(Pal.Dark, () => ToggleTheme());
        theme.HorizontalAlignment = HorizontalAlignment.Right;
        band.Children.Add(theme);
        return band;
    }

    // Describes the three setup steps. While scanning is still in progress the
    // current step is "Scan".
    private UIElement Steps()
    {
        // The active step is "Scan" while scanning, "Choose folders" before a result and
        // "Configure" after one. For example, with a result present both earlier steps show a
        // check and step three is current.
        int active = scanning ? 1 : (setupResult == null ? 0 : 2);
        string[][] items = { new[] { "Choose folders", "" }, new[] { "Scan", "" }, new[] { "Configure", "" } };
        StackPanel stack = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
        // Returning users see "SETTINGS" and first-time users "FIRST START" above the steps.
        stack.Children.Add(Look.Text(cfg.SetupDone ? "SETTINGS" : "FIRST START", 13, Pal.Focus, true));
        for (int i = 0; i < items.Length; i++)
        {
            bool done = i < active, current = i == active;
            Border bubble = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = (current || done) ? Pal.Primary : Brushes.Transparent,
                BorderBrush = (current || done) ? Pal.Primary : Pal.Line2, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
                Child = done ? Look.Icon("\uE73E", 12, Pal.OnPrimary) : Look.Text((i + 1).ToString(), 13, current ? Pal.OnPrimary : Pal.Ink2, false)
            };
            ((FrameworkElement)bubble.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)bubble.Child).VerticalAlignment = VerticalAlignment.Center;
            StackPanel text = new StackPanel();
            TextBlock title = Look.Text(items[i][0], 17, current ? Pal.Ink1 : Pal.Ink2, true);
            title.VerticalAlignment = VerticalAlignment.Center;   // in the band, not hanging off its bottom edge
            // The step content is shorter than the bubble, so centre it beside
            // the number instead of letting it ride up above the circle.
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Children.Add(title);
            DockPanel row = new DockPanel { Margin = new Thickness(0, 14, 0, 0), Opacity = (current || done) ? 1 : 0.75 };
            DockPanel.SetDock(bubble, Dock.Left);
            row.Children.Add(bubble);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    private UIElement SimCard(string sim)
    {
        // Drops the first four characters, so "MSFS2020" becomes "2020" for the badge.
        string year = sim.Substring(4);   // "2020" / "2024"
        StackPanel card = new StackPanel();
        DockPanel titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        Border badge = Look.Version(year, false, true);
        badge.VerticalAlignment = VerticalAlignment.Center;
        // Only the 2020 Official folder can hold a Marketplace installation the
        // configurator manages. Community folders work for both simulators.
        badge.ToolTip = sim == "MSFS2020" ? "Marketplace airports in the matching Official folder are found automatically." : "Community installations only. MSFS 2024 Marketplace airports are not supported yet.";
        DockPanel.SetDock(badge, Dock.Left);
        titleRow.Children.Add(badge);
        // The button sits on the right of the title row.
        Button add = Look.Button(Look.IconLabel("\uE710", "Add folder…", Pal.Ink1, 13), () => AddFolder(sim), "ghost", true);
        add.IsEnabled = !scanning;
        add.ToolTip = "A Community folder in another place, or the folder of one airport";
        DockPanel.SetDock(add, Dock.Right);
        titleRow.Children.Add(add);
        TextBlock count = Look.Text(setupFolders.Count(f => f.Simulator == sim && f.Checked) + " selected", 13, Pal.Ink2, false);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(12, 0, 0, 0);
        titleRow.Children.Add(count);
        card.Children.Add(titleRow);

        if (!setupFolders.Any(x => x.Simulator == sim))
        {
            TextBlock none = Look.Wrap("Not found on this PC. If it is installed elsewhere, add its Community folder.", 13, Pal.Ink2);
            none.Margin = new Thickness(0, 4, 0, 2);
            card.Children.Add(none);
        }
        foreach (SetupFolder folder in setupFolders.Where(f => f.Simulator == sim))
        {
            bool exists = Directory.Exists(folder.Path);
            // A folder can be ticked when it exists, and unticked even when it is gone. Nothing
            // can be changed while a scan runs.
            CheckBox cb = Look.Check(folder.Checked, (exists || folder.Checked) && !scanning);
            cb.VerticalAlignment = VerticalAlignment.Top;
            // The row keeps a 10px padding each side, so this sets the gap the way
            // padding does elsewhere, and the checkbox starts in line with the
            // badge above it rather than with the far edge.
            cb.Margin = new Thickness(0, 1, 12, 0);
            AutomationProperties.SetName(cb, folder.Label + " " + folder.Path);
            // Any tick change discards the last scan result and repaints, so the results never
            // describe a different folder choice.
            cb.Checked += (s, e) => { folder.Checked = true; setupResult = null; Paint(); };
            cb.Unchecked += (s, e) => { folder.Checked = false; setupResult = null; Paint(); };
            StackPanel content = new StackPanel();
            DockPanel line = new DockPanel();
            if (!exists)
            {
                TextBlock gone = Look.Text("Folder not found", 12, Pal.Danger, false);
                DockPanel.SetDock(gone, Dock.Right);
                line.Children.Add(gone);
            }
            line.Children.Add(Look.Text(folder.Label, 14, Pal.Ink1, false));
            content.Children.Add(line);
            TextBlock path = Look.Text(folder.Path, 12, Pal.Ink2, false);
            path.ToolTip = folder.Path;
            content.Children.Add(path);
            DockPanel row = new DockPanel();
            DockPanel.SetDock(cb, Dock.Left);
            row.Children.Add(cb);
            row.Children.Add(content);
            // The face is what gets the hover fill: putting Background on the
            // row panel itself leaves the checkbox outside the band, which read
            // as sticking out past the left edge.
            Border rowFace = new Border
            {
                Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(-10, 0, -10, 0),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent, Opacity = exists ? 1 : 0.6,
                Child = row
            };
            if (cb.IsEnabled)
            {
                rowFace.Cursor = Cursors.Hand;
                rowFace.MouseEnter += (s, e) => rowFace.Background = Pal.Surface2;
                rowFace.MouseLeave += (s, e) => rowFace.Background = Brushes.Transparent;
                // Clicking the name or the path toggles the checkbox.
                content.MouseLeftButtonUp += (s, e) => { cb.IsChecked = !(cb.IsChecked ?? false); };
                content.Background = Brushes.Transparent;
            }
            card.Children.Add(rowFace);
        }
        Border c = Look.Card(card, 14);
        c.Padding = new Thickness(20, 14, 20, 14);
        return c;
    }

    // Adds a folder the scan should look in. Starts in the first existing
    // folder of the same simulator.
    private void AddFolder(string sim)
    {
        // Starts the picker in the first existing folder listed for this simulator, or with no
        // start folder.
        string start = setupFolders.Where(f => f.Simulator == sim && Directory.Exists(f.Path)).Select(f => f.Path).FirstOrDefault() ?? "";
        string folder = UI.PickFolder("Select a Community folder or the folder of an Evtevik airport (" + sim.Replace("MSFS", "MSFS ") + ")", start);
        if (folder == null) return;
        // A folder already listed for the same simulator is not added twice. Either way the scan
        // result is cleared and the screen repainted.
        if (!setupFolders.Any(x => x.Simulator == sim && AirportStore.Same(x.Path, folder)))
            setupFolders.Add(new SetupFolder { Simulator = sim, Label = "Added by you", Path = folder, Checked = true, Custom = true });

        setupResult = null;
        Paint();
    }

    private async void ScanSetup()
    {
        if (scanning) return;
        // Only the ticked folders are scanned, copied into new objects before the background work.
        // A failed scan still produces a result holding the error as its note, so the screen moves
        // on to showing it.
        var folders = setupFolders.Where(f => f.Checked).Select(f => new SimFolder { Simulator = f.Simulator, Path = f.Path }).ToList();
        scanning = true;
        setupResult = null;
        Paint();
        try { setupResult = await Task.Run(() => LibraryScan.Run(catalog, folders)); }
        catch (Exception e) { setupResult = new ScanResult(); setupResult.Notes.Add(e.Message); }
        scanning = false;
        Paint();
    }

    private UIElement Results()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
        // Airports are counted by distinct code and installations by entry. Two copies of one
        // airport show as "Found 1 airport · 2 installations".
        int airportCount = setupResult.Found.Select(a => a.Icao).Distinct().Count();
        panel.Children.Add(Look.Text(
            setupResult.Found.Count == 0 ? "No Evtevik airports found in these folders"
            : ("Found " + airportCount + (airportCount == 1 ? " airport" : " airports")
                + " · " + setupResult.Found.Count + (setupResult.Found.Count == 1 ? " installation" : " installations")),
            20, Pal.Ink1, true));

        var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (AirportEntry a in setupResult.Found.OrderBy(x => x.Icao).ThenBy(x => x.Simulator))
        {
            // Entries recorded as "MSFS2024" are labelled 2024. Every other simulator value is
            // labelled 2020.
            string year = a.Simulator == "MSFS2024" ? "2024" : "2020";
            string kind = LibraryModel.Kind(a.Root);
            var chip = new Border
            {
                Background = Pal.Surface0, BorderBrush = Pal.Line1, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8),
                Child = Look.Row(Look.Version(year, false), Look.Text("  " + a.Icao + " · " + kind, 13, Pal.Ink1, false))
            };
            chip.ToolTip = a.Root;
            // Each entry is an installation; the version badge tells two copies
            // of the same airport apart.
            wrap.Children.Add(Look.Pill(chip));
        }
        panel.Children.Add(wrap);

        // At most six notes and missing-folder lines are shown, so a long list cannot push the
        // folder cards out of view.
        foreach (string note in setupResult.Notes.Concat(setupResult.MissingFolders.Select(f => "Folder not found: " + f)).Take(6))
        {
            TextBlock t = Look.Wrap(note, 12.5, Pal.Ink2);
            t.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(t);
        }
        return panel;
    }

    private void FinishSetup()
    {
        // Saves exactly the ticked folders and marks setup as done. A failed save is reported but
        // does not stop the switch to the main screen.
        cfg.Folders = setupFolders.Where(f => f.Checked).Select(f => new SimFolder { Simulator = f.Simulator, Path = f.Path }).ToList();
        cfg.SetupDone = true;
        try
        {
            if (setupResult != null && setupResult.Found.Count > 0) store.Add(setupResult.Found);
            settings.Save(cfg);
        }
        catch (Exception e) { Notify("Your folders could not be saved. " + e.Message); }
        // The notes from this scan carry over to the main screen, and a missing result leaves no
        // notes.
        scanNotes = setupResult == null ? new List<string>() : new List<string>(setupResult.Notes);
        LoadItems();
        screen = "main";
        // The previous installation is cleared so SelectFirst cannot hold on to one that may no
        // longer be in the list after the folder change.
        install = null;
        SelectFirst();
    }
}
}
