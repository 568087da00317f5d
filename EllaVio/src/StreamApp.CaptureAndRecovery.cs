/*
 * Takes a PNG screenshot of a chosen table window, and rebuilds the live focus mosaic state from
 * what OBS shows in the current scene. CaptureTable brings the table to the front and hides
 * overlays while it copies that screen region. Its finally block then hands focus back and shows
 * the overlays again. RecoverFocusMosaic reads the enabled scene items and then does one of two
 * things. It either confirms the mosaic that is already live, or it finds the single saved profile
 * that fits the scene. In the second case it maps each source to exactly one distinct table window
 * before it replaces the bindings and saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

public partial class StreamApp : Window
{
    private async Task CaptureTable(StreamWindow win)
    {
        // Closed or minimized windows are rejected because copying the screen would grab whatever
        // lies on top.
        if (!Native.IsWindow(win.Handle) || Native.IsIconic(win.Handle))
            throw new Exception("Elegí una mesa abierta y restaurada.");
        var previous = Native.GetForegroundWindow();
        // The capturing flag is set and overlays are hidden so they stay out of the image; the
        // finally block undoes both even when an exception is thrown.
        capturing = true;
        HideTableOverlays();
        try
        {
            Native.SetForegroundWindow(win.Handle);
            // The pause gives the window time to come forward and repaint before the focus check.
            await Task.Delay(350);
            if (Native.GetForegroundWindow() != win.Handle)
                throw new Exception("Activá la mesa y volvé a capturar.");
            var bounds = Native.Bounds(win.Handle);
            // Edges become a size, for example Left 100 and Right 900 give Width 800.
            var area = new Rectangle(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
            // The rectangle must sit inside the virtual screen, which covers all monitors, so the
            // copy reads only real screen pixels.
            if (area.Width < 1 || area.Height < 1 || !System.Windows.Forms.SystemInformation.VirtualScreen.Contains(area))
                throw new Exception("La mesa debe estar completamente dentro de la pantalla.");
            var folder = Path.Combine(Store.Root, "Capturas");
            Directory.CreateDirectory(folder);
            // A timestamp down to milliseconds keeps captures taken in the same second from
            // overwriting each other.
            var file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
            using (var bitmap = new Bitmap(area.Width, area.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
                }
                bitmap.Save(file, ImageFormat.Png);
                RegisterCapture(file, win);
                feedback.Text = "Captura guardada: " + file;
            }
        }
        finally
        {
            capturing = false;
            Native.SetForegroundWindow(previous);
            SyncTableOverlays();
        }
    }

    private async Task<bool> RecoverFocusMosaic(bool includeHidden)
    {
        // Tells whether a source name belongs to one of the profile's Count slots.
        static bool Owns(StreamMosaicProfile p, string source) =>
            Enumerable.Range(0, p.Count).Any(i => p.Source(i) == source);

        RequireFocusConnection();
        var driver = new MosaicDriver(obs);
        var scene = await driver.Current();
        var items = await driver.SceneItems(scene);
        // Holds the names of enabled items in the current scene that MosaicRules accepts as mosaic
        // sources.
        var visible = items
            .Where(x => x.TryGetProperty("sceneItemEnabled", out var enabled) && enabled.ValueKind == JsonValueKind.True)
            .Select(x => x.GetProperty("sourceName").GetString()!)
            .Where(MosaicRules.IsSource)
            .ToHashSet();

        // When the live profile already targets this scene, it only has to be validated and
        // resynced, not rebuilt.
        if (FocusActive && focusLiveProfile.TargetScene == scene && visible.Count > 0)
        {
            if (visible.Any(s => !Owns(focusLiveProfile, s)))
                throw new IOException("Hay capturas de otro mosaico visibles. Pulsá Preparar / actualizar para dejar una sola distribución.");
            if (!Enumerable.Range(0, focusLiveProfile.Count).Any(i => visible.Contains(focusLiveProfile.Source(i))))
                throw new IOException("Las capturas del mosaico no están visibles. Pulsá Preparar / actualizar y Mostrar mosaico para recuperarlas.");
            await SyncFocusSourceBindings(false);
            await driver.HideIndividual(focusLiveProfile);
            return true;
        }

        // With nothing visible and hidden profiles excluded, there is nothing to recover.
        if (visible.Count == 0 && !includeHidden)
            return false;

        var profiles = FocusSettings().Profiles
            .Where(new MosaicSceneFilter { owner = this, visible = visible, scene = scene, includeHidden = includeHidden }.MatchesScene)
            .ToArray();
        // Exactly one saved profile must match, and that profile must own every visible source.
        if (profiles.Length != 1 || visible.Any(s => !Owns(profiles[0], s)))
            throw new IOException("Hay capturas de mosaico visibles que no coinciden con esta configuración. Prepará nuevamente antes de cambiar de mesa.");

        var profile = profiles[0];
        // Each per-slot array must have exactly Count entries, or the indexing below could go out
        // of range.
        if (profile.Windows.Length != profile.Count || profile.SourceWidths.Length != profile.Count
            || profile.SourceHeights.Length != profile.Count || profile.LastCells.Length != profile.Count)
            throw new IOException("Prepará nuevamente el mosaico para recuperar su control.");

        var tables = Native.Windows().Where(Native.IsPokerTable).ToArray();
        var bindings = new List<FocusBinding>();
        var windows = new string[profile.Count];
        for (var i = 0; i < profile.Count; i++)
        {
            var input = await obs.Request("GetInputSettings", new { inputName = profile.Source(i) });
            if (input.GetProperty("inputKind").GetString() != "window_capture")
                throw new IOException("Una fuente del mosaico ya no es una captura de ventana.");
            // A missing window setting becomes an empty string, which still has to match exactly
            // one table.
            windows[i] = input.GetProperty("inputSettings").GetProperty("window").GetString() ?? "";
            var matches = MatchFocusWindow(tables, windows[i]);
            if (matches.Length != 1)
                throw new IOException("No se pudo identificar la ventana actual de la captura " + (i + 1).ToString() + ". Pulsá Preparar / actualizar.");
            Native.GetWindowThreadProcessId(matches[0].Handle, out var pid);
            bindings.Add(new FocusBinding
            {
                Table = matches[0],
                Pid = pid,
                Hidden = Native.IsIconic(matches[0].Handle) || visible.Count > 0 && !visible.Contains(profile.Source(i))
            });
        }

        // With two slots on the same handle, the distinct count drops below Count.
        if (bindings.Select(b => b.Table.Handle).Distinct().Count() != profile.Count)
            throw new IOException("Dos capturas muestran la misma ventana. Elegí mesas diferentes y pulsá Preparar / actualizar.");

        await driver.ReadLayout(profile);
        profile.Windows = windows;
        profile.Showing = visible.Count > 0;
        focusBindings.Clear();
        focusBindings.AddRange(bindings);
        focusLiveProfile = profile;
        focusConnection = obs;
        focusProvider = settings.Provider;
        // The handler is detached so that setting the count in code does not trigger
        // FocusCountChanged.
        focusCount.SelectionChanged -= FocusCountChanged;
        focusCount.SelectedItem = profile.Count;
        focusCount.SelectionChanged += FocusCountChanged;
        if (profile.Showing)
            await driver.HideIndividual(profile);
        SaveFocus();
        return true;
    }
}
