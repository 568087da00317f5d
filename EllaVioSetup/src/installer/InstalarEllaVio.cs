/*
 * Installs a desktop app from a zip embedded in this executable into the user's local Programs
 * folder, adds desktop and Start menu shortcuts, then launches it. With --validate-payload, Main
 * checks the archive and launch settings and writes a report without showing any window. Otherwise
 * a button runs the install. Both paths use Payload and LaunchInfo.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

class Program
{
    /// <summary>
    /// Runs through the shell with the exe's own folder as working directory, so files it opens by
    /// relative path resolve beside it; validation mode checks these exact settings.
    /// </summary>
    static ProcessStartInfo LaunchInfo(string exe) =>
        new(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! };

    /// <summary>
    /// Each call opens a fresh stream, which the ZipArchive wrapping it disposes.
    /// </summary>
    static Stream Payload()
    {
        return typeof(Program).Assembly.GetManifestResourceStream("EllaVioSetup.payload.zip")!;
    }

    [STAThread]
    static void Main(string[] args)
    {
        if (Array.IndexOf(args, "--validate-payload") >= 0)
        {
            using var zip = new ZipArchive(Payload());
            // Name equals FullName only for root-level entries: "lib/a.dll" has Name "a.dll" and
            // is rejected, so only flat files without ".." pass, matching the install rule.
            foreach (var entry in zip.Entries)
                if (entry.Name != entry.FullName || entry.Name.Contains("..")) throw new("Invalid payload");
            var launch = LaunchInfo(Path.Combine(Path.GetTempPath(), "EllaVio setup test", "EllaVio.exe"));
            if (!launch.UseShellExecute ||
                launch.WorkingDirectory != Path.GetDirectoryName(launch.FileName) ||
                launch.Arguments.Length != 0) throw new("Invalid automatic launch configuration");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "stream-installer-validation.txt"),
                $"PASS separate Stream payload; {zip.Entries.Count} files; automatic launch points to installed executable with correct working directory and no arguments");
            return;
        }
        Application.EnableVisualStyles();
        var form = new Form { Text = "Instalar Órbita Stream", Width = 580, Height = 290, StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(20,17,32), ForeColor = System.Drawing.Color.White,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            Font = new System.Drawing.Font("Segoe UI", 11), MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog };
        form.Controls.Add(new Label { Text = "Órbita Stream", Font = new("Segoe UI", 23, System.Drawing.FontStyle.Bold), Bounds = new(24, 20, 500, 50) });
        form.Controls.Add(new Label { Text = "Prueba gratuita de 72 horas. Después requiere licencia de Stream.\nSe instala por separado y conserva tus datos de Stream.", Bounds = new(24, 85, 500, 65) });
        var button = new Button { Text = "Instalar Órbita Stream", Bounds = new(24, 165, 300, 48) };
        button.Click += (_, _) =>
        {
            try
            {
                var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EllaVio");
                // The first process named EllaVio aborts the install before any file is touched;
                // the outer catch shows the message.
                foreach (var running in Process.GetProcessesByName("EllaVio"))
                {
                    running.Dispose();
                    throw new("Cerrá Órbita Stream antes de instalar.");
                }
                Directory.CreateDirectory(target);
                using var zip = new ZipArchive(Payload());
                foreach (var entry in zip.Entries)
                {
                    if (entry.Name != entry.FullName || entry.Name.Contains("..")) throw new("Archivo inválido.");
                    // Overwrite is on, so a reinstall replaces same-named files and leaves other
                    // files in the folder.
                    entry.ExtractToFile(Path.Combine(target, entry.Name), true);
                }
                var exe = Path.Combine(target, "EllaVio.exe");
                // WScript.Shell is reached late-bound through dynamic; each shortcut uses the
                // exe's folder and its first icon.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    dynamic link = shell.CreateShortcut(Path.Combine(folder, "Órbita Stream.lnk"));
                    link.TargetPath = exe; link.WorkingDirectory = target; link.IconLocation = exe + ",0"; link.Save();
                }
                // The launch has its own try, so a failure here is reported as
                // installed-but-not-opened rather than as a failed install.
                form.Close();
                try { Process.Start(LaunchInfo(exe)); }
                catch (Exception ex) { MessageBox.Show("Órbita Stream se instaló, pero no se pudo abrir automáticamente. Usá el acceso directo del escritorio. " + ex.Message, "Instalación completa"); }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "No se pudo instalar"); }
        };
        form.Controls.Add(button);
        Application.Run(form);
    }
}
