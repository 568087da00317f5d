/*
 * Decides whether the app may run. Ensure computes this machine's code and verifies the license
 * file against it. If no license file exists at all, it opens a trial instead, and otherwise it
 * falls back to the activation window. Accept keeps the accepted license with a Unix start time
 * and a restarted Stopwatch, and Valid later passes both to StillValid. Trials are also rechecked
 * through IxdezoTrial every 60 UnixNow units. Install verifies a pasted token and stores it
 * through a temporary file. StreamActivationWindow builds its form in code and calls Install from
 * its activate button.
 */
using System.IO;
using System.Diagnostics; using System.Windows;
namespace EllaVio;
public static class StreamLicenseGate
{
    /// <summary>
    /// Set by Ensure; Install and the activation window verify tokens against this value.
    /// </summary>
    public static string Machine { get; private set; } = "";
    public static IxdezoLicenseData? Current { get; private set; }
    /// <summary>
    /// UnixNow value at acceptance; StillValid receives it together with the Stopwatch's elapsed
    /// seconds.
    /// </summary>
    static long started;
    static readonly Stopwatch clock = new();
    /// <summary>
    /// UnixNow value of the last trial recheck; Accept sets it to the start time, so the first
    /// recheck comes 60 units after acceptance.
    /// </summary>
    static long lastTrialCheck;
    /// <summary>
    /// A license counts as a trial only when its Id is exactly "trial".
    /// </summary>
    public static bool IsTrial => Current?.Id == "trial";
    public static bool Active => Current != null;
    static void Accept(IxdezoLicenseData value)
    {
        Current = value; started = IxdezoLicensing.UnixNow(); lastTrialCheck = started; clock.Restart();
    }
    public static bool Ensure()
    {
        string error = "";
        try
        {
            Machine = IxdezoLicensing.MachineCode();
            string path = IxdezoLicensing.DefaultLicensePath();
            if (IxdezoLicensing.VerifyFile(path, Machine, out var data, out error)) { Accept(data); return true; }
            // The trial is tried only when no license file exists; a file that exists but fails
            // verification goes straight to activation with VerifyFile's error.
            if (!File.Exists(path) && IxdezoTrial.Open(Machine, true, out data, out error)) { Accept(data); return true; }
        }
        catch (Exception ex) { error = "No se pudo validar este equipo: " + ex.Message; }
        // The activation window shows whichever error is left, and Ensure's result is whether the
        // user completed activation.
        return Activate(null, error);
    }
    public static bool Activate(Window? owner, string error = "")
    {
        var window = new StreamActivationWindow(Machine, error);
        if (owner != null) window.Owner = owner;
        // ShowDialog returns true only when the window sets DialogResult to true, which happens
        // only after a successful Install.
        return window.ShowDialog() == true;
    }
    public static bool Install(string token, out string error)
    {
        try
        {
            // The token is verified against this machine before anything touches the disk; on
            // failure the error comes from Verify.
            if (!IxdezoLicensing.Verify(token, Machine, out var data, out error)) return false;
            string path = IxdezoLicensing.DefaultLicensePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The trimmed token is written to a ".tmp" file first and then moved over any existing
            // license, so the license path is replaced only after the full write succeeds.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, token.Trim());
            File.Move(temporary, path, true);
            Accept(data);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a returned message; other exceptions propagate, and
            // the window's button handler shows them in its status text.
            error = "No se pudo guardar la licencia: " + ex.Message; return false;
        }
    }
    public static bool Valid(out string error)
    {
        if (Current == null) { error = "Activá una licencia para continuar."; return false; }
        if (!IxdezoLicensing.StillValid(Current, started, clock.Elapsed.TotalSeconds, out error)) return false;
        // Between rechecks only StillValid runs; an open trial that fails returns its error and
        // makes Valid false.
        if (IsTrial && IxdezoLicensing.UnixNow() - lastTrialCheck >= 60)
        {
            lastTrialCheck = IxdezoLicensing.UnixNow();
            if (!IxdezoTrial.Open(Machine, false, out _, out error)) return false;
        }
        return true;
    }
    /// <summary>
    /// Expires &gt; 0 selects the expiring text; with no license at all, Current?.Expires is null,
    /// the comparison is false, and the non-expiring text is returned.
    /// </summary>
    public static string Status => IsTrial
        ? "Prueba gratuita · 72 horas"
        : Current?.Expires > 0 ? "Licencia de Stream · Con vencimiento" : "Licencia de Stream · Sin vencimiento";
}

sealed class StreamActivationWindow : Window
{
    readonly System.Windows.Controls.TextBox token;
    readonly System.Windows.Controls.TextBlock status;
    /// <summary>
    /// Parses a color string such as "#13101E" into a brush through BrushConverter.
    /// </summary>
    static System.Windows.Media.Brush B(string color) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
    public StreamActivationWindow(string machine, string error)
    {
        // MaxLength limits typed input to 16384 characters, in line with the 16 KB cap on loaded
        // files.
        token = new System.Windows.Controls.TextBox { Tag = "license-token", AcceptsReturn = true, Height = 110, TextWrapping = System.Windows.TextWrapping.Wrap, MaxLength = 16384, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        status = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        Title = "Activar Órbita Stream"; Width = 740; Height = 850; MinWidth = 620; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = B("#13101E"); Foreground = B("#ECE8F6"); FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14;
        Resources.MergedDictionaries.Add(new() { Source = new Uri("/EllaVio;component/Theme.xaml", UriKind.Relative) });
        var panel = new System.Windows.Controls.StackPanel { Margin = new(28) };
        // Appends a wrapping text block with a 15-pixel bottom gap to the panel.
        void Text(string text, double size = 14)
        { var blockBlock = new System.Windows.Controls.TextBlock { Text = text, FontSize = size, TextWrapping = System.Windows.TextWrapping.Wrap }; blockBlock.Margin = new(0, 0, 0, 15); panel.Children.Add(blockBlock); }
        var content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }; Content = content;
        Text("Activá Órbita Stream", 28);
        Text("La prueba gratuita dura 72 horas desde el primer inicio de esta versión. Después necesitás una licencia de Stream para este equipo. Las licencias de Órbita original se emiten por separado.");
        Text("1 · Código de esta PC", 18);
        var machineBox = new System.Windows.Controls.TextBox { Text = machine, IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, MinHeight = 64 };
        panel.Children.Add(machineBox);
        // The request panel reports its messages through the same status line used for errors.
        panel.Children.Add(new LicenseRequestPanel(machine, message => status.Text = message));
        Text("2 · Pegá la licencia de Stream", 18);
        panel.Children.Add(token);
        panel.Children.Add(Button("Cargar archivo de licencia", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Licencia Órbita Stream|*.ellavio-license;*.txt" };
            if (dialog.ShowDialog(this) != true) return;
            // Files over 16 KB are rejected by throwing; the button handler catches the exception
            // and shows its message.
            if (new FileInfo(dialog.FileName).Length > 16 * 1024) throw new IOException("Archivo demasiado grande.");
            token.Text = File.ReadAllText(dialog.FileName);
        }));
        status.Text = error; status.Foreground = B("#D3BAF5"); status.Margin = new(0, 12, 0, 16); panel.Children.Add(status);
        var actions = new System.Windows.Controls.WrapPanel();
        // Setting DialogResult closes the dialog and makes Activate return true; a failed install
        // keeps the window open and shows the reason.
        actions.Children.Add(Button("Activar Órbita Stream", () => { if (StreamLicenseGate.Install(token.Text, out var message)) DialogResult = true; else status.Text = message; }));
        // Closing without setting DialogResult makes ShowDialog return false.
        actions.Children.Add(Button("Cerrar", Close));
        panel.Children.Add(actions);
    }
    System.Windows.Controls.Button Button(string text, Action action)
    {
        var button = new System.Windows.Controls.Button { Content = text, Margin = new(0, 0, 10, 12), Padding = new(14, 10, 14, 10), Background = B("#65439B"), Foreground = System.Windows.Media.Brushes.White };
        // Any exception from a button's action is shown in the status line instead of escaping the
        // click handler.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        return button;
    }
}
