/*
 * Main window of a streaming assistant that joins saved settings, the OBS WebSocket connection,
 * detected poker-table windows and OCR imports. The constructor loads or rebuilds the settings,
 * copies the overlay assets into the store folder, builds the UI and starts the timers and
 * monitors. User actions go through Btn, which shows any exception in the feedback text. Async
 * work goes through Run/ExecuteQueued, which share operationGate and the busy flag with
 * PollBroadcast, so only one OBS operation runs at a time. ShowObsWindow points the chosen OBS
 * window-capture input at a table window and records its handle, identity and process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class StreamApp : Window
{
    List<StudyCapture> captures = new List<StudyCapture>();
    bool capturesReadable = true;
    /// <summary>
    /// Capture filters start at the labels that select every kind, tag and review state; an empty
    /// search matches everything.
    /// </summary>
    string captureKind = "Todos";
    string captureTag = "Todas";
    string captureReview = "Todas";
    string captureSearch = "";
    readonly HashSet<string> captureSelected = new HashSet<string>();
    readonly StackPanel captureRows = new StackPanel();
    readonly TextBlock captureCount = new TextBlock();
    /// <summary>
    /// Holds the buttons of the navigation shell keyed by page, for use when activePage changes.
    /// </summary>
    readonly Dictionary<string, Button> navButtons = new Dictionary<string, Button>();
    readonly TextBlock connectionBadge = new TextBlock { FontSize = 12 };
    readonly TextBlock breadcrumb = new TextBlock
    {
        FontSize = 10,
        Foreground = B("#90839F")
    };
    string activePage = "";
    readonly MosaicCaptureTitles focusCaptureTitles = new MosaicCaptureTitles();
    readonly Dictionary<string, StreamMosaicSettings> focusStores =
        new Dictionary<string, StreamMosaicSettings>();
    readonly List<FocusBinding> focusBindings = new List<FocusBinding>();
    readonly ComboBox focusCount = new ComboBox
    {
        ItemsSource = new[] { 2, 3, 4, 5, 6 },
        SelectedItem = 4,
        Width = 95
    };
    /// <summary>
    /// Six choice boxes, one for each position up to the largest value focusCount offers.
    /// </summary>
    readonly ComboBox[] focusChoices = Enumerable.Range(0, 6).Select(_ => new ComboBox
    {
        MinWidth = 230,
        MaxDropDownHeight = 300
    }).ToArray();
    readonly TextBox[] focusArea = Enumerable.Range(0, 5).Select(_ => new TextBox
    {
        Width = 95
    }).ToArray();
    string focusProvider = "";
    string setupProofProvider = "";
    string setupProofSource = "";
    string setupProofScene = "";
    string setupProofMode = "";
    string handButtonText = "Mano 120s";
    string handPhase = "ready";
    string lastHandSource = "";
    readonly CancellationTokenSource handClosing = new CancellationTokenSource();
    string handStatus = "120 segundos anteriores + 10 segundos de reacción";
    /// <summary>
    /// Single-slot gate, so only one video import runs at a time.
    /// </summary>
    readonly SemaphoreSlim videoImportGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Allows at most two thumbnail jobs at once.
    /// </summary>
    readonly SemaphoreSlim videoThumbnailGate = new SemaphoreSlim(2, 2);
    internal Settings settings;
    ObsConnection obs;
    bool busy;
    /// <summary>
    /// Shared by ExecuteQueued and PollBroadcast: queued user operations wait for it, while the
    /// poll gives up at once if it is taken.
    /// </summary>
    readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
    readonly StackPanel body = new StackPanel { Margin = new Thickness(28, 24, 28, 28) };
    readonly TextBlock feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(28, 10, 28, 16) };
    readonly TextBox port = new TextBox { Text = "4455", Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
    readonly PasswordBox password = new PasswordBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly CheckBox remember = new CheckBox { Content = "Recordar contraseña en esta PC", Margin = new Thickness(0, 12, 0, 12) };
    readonly ComboBox source = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly ComboBox windows = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly TextBox filter = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly StackPanel rows = new StackPanel();
    readonly DataGrid grid = new DataGrid
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        MinHeight = 240,
        MaxHeight = 560,
        SelectionMode = DataGridSelectionMode.Single
    };
    readonly List<RowFields> scheduleEditors = new List<RowFields>();
    readonly StackPanel tournamentRows = new StackPanel();
    readonly WrapPanel scheduleCounts = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
    List<RowFields> importEditors = new List<RowFields>();
    readonly Grid soundPanel = new Grid { Visibility = Visibility.Collapsed };
    readonly WrapPanel soundPads = new WrapPanel();
    readonly TextBlock soundMessage = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10, 0, 12)
    };
    readonly TextBox soundSearch = new TextBox { Width = 280, Margin = new Thickness(0, 0, 12, 10), ToolTip = "Buscar por nombre" };
    readonly Dictionary<string, System.Windows.Media.MediaPlayer> soundPlayers =
        new Dictionary<string, System.Windows.Media.MediaPlayer>();
    readonly Dictionary<int, string> soundHotkeys = new Dictionary<int, string>();
    readonly Dictionary<string, string> soundKeyIssues = new Dictionary<string, string>();
    readonly Dictionary<string, TextBlock> soundPlayLabels =
        new Dictionary<string, TextBlock>();
    readonly DispatcherTimer soundSaveTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(700)
    };
    SoundBook soundBook = new SoundBook();
    /// <summary>
    /// Keys are hotkey ids; the modifier and key codes are kept exactly as given.
    /// </summary>
    readonly Dictionary<int, ShortcutBinding> registeredShortcuts =
        new Dictionary<int, ShortcutBinding>
        {
            [710] = new ShortcutBinding { Modifiers = 0x0003, Key = 0x4D },
            [999] = new ShortcutBinding { Modifiers = 0x0007, Key = 0x20 }
        };
    StreamMomentBook momentBook = new StreamMomentBook();
    readonly DispatcherTimer licenseTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// ContextIdle priority lets the language timer tick only after pending input and rendering
    /// work.
    /// </summary>
    readonly DispatcherTimer languageTimer = new DispatcherTimer(DispatcherPriority.ContextIdle)
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };
    readonly Dictionary<IntPtr, TableBadge> tableBadges = new Dictionary<IntPtr, TableBadge>();
    readonly DispatcherTimer tableTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    readonly DispatcherTimer obsCheckTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    IntPtr liveHandle, assignedHandle;
    uint assignedPid;
    string assignedIdentity = "";
    List<StreamWindow> detectedTables = new List<StreamWindow>();
    /// <summary>
    /// MinValue is earlier than any real time, so the first comparison against the clock finds a
    /// scan due.
    /// </summary>
    DateTime nextScan = DateTime.MinValue;
    public StreamApp()
    {
        Icon = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/ellavio.ico"));
        Title = "Órbita Stream · estudio de transmisión · 07nov-r13";
        Width = 1200; Height = 860; MinWidth = 900; MinHeight = 650;
        Background = B("#13101E"); Foreground = B("#ECE8F6"); FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14;
        // Captured before loading so GuidedSetupRules can tell a first run from an existing
        // install; it is reset to false when the file cannot be read.
        var initialSettingsExisted = File.Exists(Store.FilePath);
        try { settings = Store.Load(); }
        catch
        {
            // The unreadable file is copied aside with a timestamp suffix before defaults replace
            // it, so the user's data is not lost on the next Save.
            if (File.Exists(Store.FilePath)) File.Copy(Store.FilePath, Store.FilePath + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            settings = new Settings();
            initialSettingsExisted = false;
            feedback.Text = "Se conservó una copia de la configuración ilegible antes de empezar de nuevo.";
        }
        StreamLanguage.Set(settings.Language);
        Directory.CreateDirectory(Store.Root);
        // Overwrites the overlay and symbol files in the store folder on every start so they match
        // the files shipped beside the executable.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "overlay.html"), Path.Combine(Store.Root, "overlay.html"), true);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "overlay.html"), Store.OverlayPath, true);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ixdezo-symbol.png"),
            Path.Combine(Store.Root, "ixdezo-symbol.png"), true);
        Store.Export(settings);
        if (GuidedSetupRules.Initialize(settings, initialSettingsExisted)) Save();
        ApplyStreamTheme();
        port.Text = settings.Port.ToString();
        remember.IsChecked = settings.Remember;
        // The password is decrypted only when remembering is on and a secret is stored; a failed
        // decrypt leaves the box empty and asks the user to type it again.
        if (settings.Remember && settings.Secret.Length > 0)
        {
            try { password.Password = Vault.Decrypt(settings.Secret); }
            catch { feedback.Text = "No se pudo recuperar la contraseña. Volvé a escribirla y guardarla."; }
        }
        // A new source invalidates the setup proof and the current assignment, so the live frame
        // and recorded window are cleared before the choice is saved.
        source.SelectionChanged += delegate
        {
            InvalidateSetupProof();
            liveHandle = assignedHandle = IntPtr.Zero; assignedIdentity = ""; CloseLiveFrame();
            settings.Source = source.SelectedItem as string ?? settings.Source; Save();
        };
        remember.Unchecked += delegate { settings.Remember = false; settings.Secret = ""; Save(); };
        BuildShell();
        InitializeStreamingTools();
        InitializeSoundboard();
        // Closing saves the schedule grid and the credentials first; any failure cancels the close
        // so unsaved edits are not dropped.
        Closing += delegate (object _, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (scheduleEditors.Count > 0) SaveGrid();
                if (!SaveCredentials()) e.Cancel = true;
            }
            catch (Exception ex) { feedback.Text = ex.Message; e.Cancel = true; }
        };
        Closed += delegate { StopTableOverlays(); obs?.Dispose(); focusCaptureTitles.Dispose(); };
        InitializeLicenseMonitor(); OpenInitialPage();
        InitializeStreamLanguage();
        // Snapshot and verification runs skip the live table overlays.
        if (!Environment.GetCommandLineArgs().Any(a => a == "--snapshot" || a == "--verify-design" || a == "--verify-manual")) StartTableOverlays();
    }
    TextBlock T(string text, double size = 14)
    { return new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) }; }
    Button Btn(string label, Action action)
    {
        var b = new Button { Content = label };
        // Primary-action labels get the accent background; every other button keeps the default
        // style.
        if (new[] { "Conectar OBS", "Mostrar en OBS", "Guardar cambios", "Subir imagen", "Importar filas reconocidas" }.Contains(label)) b.Background = B("#8054E6");
        // Exceptions from the action are shown in the feedback text instead of escaping the click
        // handler.
        b.Click += delegate { try { action(); } catch (Exception ex) { feedback.Text = ex.Message; } };
        return b;
    }
    void Save() { Store.Save(settings); }
    /// <summary>
    /// Returns false when saving fails so the Closing handler can cancel. The secret is cleared
    /// unless remembering is on and a password was typed. An invalid port, such as "0" or "70000",
    /// keeps the previously saved port.
    /// </summary>
    bool SaveCredentials()
    {
        try
        {
            settings.Remember = remember.IsChecked == true;
            settings.Secret = settings.Remember && password.Password.Length > 0 ? Vault.Encrypt(password.Password) : "";
            int p; if (int.TryParse(port.Text, out p) && p > 0 && p < 65536) settings.Port = p;
            settings.Source = source.SelectedItem as string ?? settings.Source;
            Save(); return true;
        }
        catch (Exception ex) { feedback.Text = "No se pudo guardar: " + ex.Message; return false; }
    }
    /// <summary>
    /// A WPF element can have only one parent panel, so this removes it from its current panel
    /// before it is placed elsewhere.
    /// </summary>
    void Detach(UIElement e) { if (VisualTreeHelper.GetParent(e) is System.Windows.Controls.Panel p) p.Children.Remove(e); }
    void FilterChanged(object s, TextChangedEventArgs e) { RefreshWindows(); }
    /// <summary>
    /// Rebuilds the window list from the title filter (an empty filter lists every window, sorted
    /// by title) and reselects the previous window by handle; if that window is gone, nothing stays
    /// selected.
    /// </summary>
    void RefreshWindows()
    {
        var selected = (windows.SelectedItem as StreamWindow)?.Handle;
        windows.ItemsSource = Native.Windows()
            .Where(w => w.Title.Contains(filter.Text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(w => w.Title).ToList();
        windows.SelectedItem = windows.Items.Cast<StreamWindow>().FirstOrDefault(w => w.Handle == selected);
    }
    async void Run(Func<Task> task) { await ExecuteQueued(task); }
    /// <summary>
    /// Waits its turn on operationGate, so operations run one after another. Returns false when the
    /// task threw, after showing its message. The finally block always releases the gate and
    /// refreshes the connection badge.
    /// </summary>
    async Task<bool> ExecuteQueued(Func<Task> task)
    {
        await operationGate.WaitAsync();
        busy = true;
        try { await task(); return true; }
        catch (Exception ex) { feedback.Text = ex.Message; return false; }
        finally { busy = false; operationGate.Release(); UpdateConnectionBadge(); }
    }
    async Task PollBroadcast()
    {
        // Wait(0) does not block: if a user operation holds the gate, this poll is skipped and the
        // next tick tries again.
        if (obs?.Connected != true || !operationGate.Wait(0)) return;
        busy = true;
        try
        {
            await CheckFocusTables(false);
            await RefreshLiveTable();
        }
        catch (Exception ex) { liveHandle = IntPtr.Zero; CloseLiveFrame(); feedback.Text = "OBS: " + ex.Message; }
        finally { busy = false; operationGate.Release(); UpdateConnectionBadge(); }
    }
    async Task Connect()
    {
        ClearFocusRuntime();
        // Rejects ports outside 1–65535 before any old connection is disposed.
        int p; if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535) throw new Exception("Ingresá un puerto válido.");
        obs?.Dispose();
        // The connection class depends on settings.Provider; every other provider value uses
        // ObsConnection.
        obs = settings.Provider == "Streamlabs Desktop"
            ? new StreamlabsConnection()
            : new ObsConnection();
        try
        {
            await obs.Connect(p, password.Password);
            var inputs = await obs.Request("GetInputList", new { inputKind = "window_capture" });
            // Lists window-capture inputs by name, leaving out the ones MosaicRules treats as
            // mosaic sources.
            source.ItemsSource = inputs.GetProperty("inputs").EnumerateArray().Select(x => x.GetProperty("inputName").GetString()).Where(name => !MosaicRules.IsSource(name)).ToList();
            source.SelectedItem = settings.Source;
            // The saved source is restored when it still exists; otherwise a lone input is chosen
            // automatically.
            if (source.SelectedIndex < 0 && source.Items.Count == 1) source.SelectedIndex = 0;
            SaveCredentials(); feedback.Text = "OBS conectado. Elegí la fuente y una mesa.";
        }
        catch { obs.Dispose(); obs = null; throw; }
    }
    async Task ShowObs()
    {
        var win = windows.SelectedItem as StreamWindow; if (win == null) throw new Exception("Elegí una mesa.");
        await ShowObsWindow(win);
    }
    async Task ShowObsWindow(StreamWindow win)
    {
        // When a focus mosaic is running, the window is promoted inside it instead of being
        // assigned to the single source.
        if (await RecoverFocusMosaic(false)) { await PromoteFocusWindow(win); return; }
        if (obs?.Connected != true) throw new Exception("Primero conectá OBS.");
        if (!Native.IsWindow(win.Handle)) throw new Exception("Elegí una ventana abierta.");
        if (Native.IsIconic(win.Handle)) throw new Exception("Restaurá la mesa antes de mostrarla.");
        var name = source.SelectedItem as string ?? throw new Exception("Elegí una fuente de OBS.");
        var props = await obs.Request("GetInputPropertiesListPropertyItems", new { inputName = name, propertyName = "window" });
        var identity = Native.ObsIdentity(win);
        // Keeps only enabled, string-valued OBS window entries equal to this window's identity,
        // ignoring case. Zero matches means OBS does not list the window; two or more would make
        // the choice ambiguous.
        var matches = props.GetProperty("propertyItems").EnumerateArray().Where(x =>
            x.TryGetProperty("itemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True &&
            x.GetProperty("itemValue").ValueKind == JsonValueKind.String &&
            (x.GetProperty("itemValue").GetString() ?? "").Equals(identity, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count != 1) throw new Exception("OBS no puede identificar esa ventana de forma única. Actualizá la lista de ventanas en OBS.");
        await ObsFixedArea.Apply(obs, name);
        // Checked again after the awaited OBS call, because the window may have closed or changed
        // identity in the meantime.
        if (!Native.IsWindow(win.Handle) || Native.ObsIdentity(win) != identity) throw new Exception("La mesa cambió. Volvé a intentar.");
        await obs.Request("SetInputSettings", new
        {
            inputName = name,
            inputSettings = new { window = matches[0].GetProperty("itemValue").GetString(), method = 0, cursor = 2 },
            overlay = true
        });
        // The handle, identity and process id are recorded so later code can tell whether the
        // captured table is still the same window.
        assignedHandle = win.Handle; assignedIdentity = identity; Native.GetWindowThreadProcessId(win.Handle, out assignedPid);
        SaveCredentials(); await RefreshLiveTable(); feedback.Text = "Ventana asignada a OBS: " + win.Title;
    }
    async Task Capture()
    {
        var win = windows.SelectedItem as StreamWindow; if (win == null) throw new Exception("Elegí una mesa.");
        await CaptureTable(win);
    }
    static void Open(string path) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    async Task ImportImage(string path, bool finalTable = false)
    {
        feedback.Text = "Leyendo imagen con OCR de Windows…";
        // Runs a bundled PowerShell OCR script without a window and reads its JSON from standard
        // output as UTF-8.
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        foreach (var a in new[] {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
            Path.Combine(AppContext.BaseDirectory, finalTable ? "final-table-ocr.ps1" : "image-ocr.ps1"),
            "-ImagePath", path }.Concat(finalTable ? new[] { "-Room", "FinalTable" } : Array.Empty<string>())) info.ArgumentList.Add(a);
        using var proc = Process.Start(info)!;
        // Both streams are read at once, so the script cannot stall on a full pipe while the code
        // waits for it to exit.
        var outputTask = proc.StandardOutput.ReadToEndAsync(); var errorTask = proc.StandardError.ReadToEndAsync();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds the process and its children are killed and the user is asked for a
        // smaller image.
        try { await proc.WaitForExitAsync(deadline.Token); } catch { proc.Kill(true); throw new Exception("La lectura tardó demasiado. Probá una imagen más pequeña."); }
        var output = await outputTask; var error = await errorTask;
        if (proc.ExitCode != 0) throw new Exception("No se pudo leer la imagen. " + error);
        using var json = JsonDocument.Parse(output);
        if (finalTable)
        {
            OpenFinalTable(FinalTableOcr(json.RootElement));
            return;
        }
        var text = Store.OcrText(json.RootElement);
        // Clone gives the dialog an element independent of the JsonDocument, which is disposed
        // when this method returns.
        BuildImportDialog(text, path, json.RootElement.Clone()).ShowDialog();
    }
    void ReviewImport(string text) { BuildImportDialog(text, null).ShowDialog(); }
    /// <summary>
    /// Formats with at most two decimals and a dot on every locale: 12.50 gives "12.5", 3 gives
    /// "3", 1.456 gives "1.46".
    /// </summary>
    static string Amount(decimal value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
