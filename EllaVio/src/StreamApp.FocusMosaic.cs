/*
 * Manages a mosaic of captured poker-table windows in OBS or Streamlabs Desktop, with settings
 * stored in a per-provider JSON file under Store.Root and cached in focusStores after the first
 * load. Profiles in that file are keyed by table count. SyncFocusSourceBindings reads each mosaic
 * source's window capture from the connected provider and, when one was edited there, rebinds that
 * position to the matching open table and saves the new identities. CopyFocusDiagnostic collects
 * windows, settings and scene items into a report saved to disk and put on the clipboard.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public partial class StreamApp : Window
{

    string FocusPath => Path.Combine(Store.Root, settings.Provider == "Streamlabs Desktop" ? "mosaico-foco-streamlabs.json" : "mosaico-foco-obs.json");
    /// <summary>
    /// Each provider's file is loaded once. Switching provider reads and caches the other file.
    /// </summary>
    StreamMosaicSettings FocusSettings() { if (!focusStores.TryGetValue(settings.Provider, out var store)) { store = MosaicRules.Load(FocusPath); focusStores[settings.Provider] = store; } return store; }
    /// <summary>
    /// With no selected count, 4 is used. A missing profile is created with gap 8 and added to the
    /// cached file, so a later SaveFocus persists it, but nothing is saved here.
    /// </summary>
    StreamMosaicProfile FocusProfile() { int count = focusCount.SelectedItem is int selected ? selected : 4; var file = FocusSettings(); var profile = file.Profiles.FirstOrDefault(x => x.Count == count) ?? new StreamMosaicProfile { Count = count, Gap = 8 }; if (!file.Profiles.Contains(profile)) file.Profiles.Add(profile); return profile; }
    void SaveFocus() => MosaicRules.Save(FocusPath, FocusSettings());
    /// <summary>
    /// Requires the same connection object that started the mosaic and an unchanged provider, so
    /// reconnecting or switching provider deactivates it.
    /// </summary>
    bool FocusActive => focusLiveProfile?.Showing == true && ReferenceEquals(obs, focusConnection) && focusProvider == settings.Provider;
    void ClearFocusRuntime() { focusBindings.Clear(); focusLiveProfile = null; focusConnection = null; }
    static StreamWindow[] MatchFocusWindow(StreamWindow[] candidates, string identity) {
        var exact = candidates.Where(t => string.Equals(Native.ObsIdentity(t), identity, StringComparison.OrdinalIgnoreCase)).ToArray();
        // An exact identity match, ignoring case, wins. Otherwise both sides are reduced by
        // VisibleTableTitle, which can match several windows.
        return exact.Length != 0 ? exact : candidates.Where(t => string.Equals(VisibleTableTitle(Native.ObsIdentity(t)), VisibleTableTitle(identity), StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    async Task SyncFocusSourceBindings(bool prepared = false)
    {
        // && binds before ||, so prepared only bypasses FocusActive. A null live profile always
        // returns.
        if (!FocusActive && !prepared || focusLiveProfile is null) return;
        // Bindings are edited on a copy, so a throw partway through leaves focusBindings
        // unchanged.
        var profile = focusLiveProfile; var identities = new string[profile.Count]; var bindings = focusBindings.ToArray(); bool changed = false; var candidates = Native.Windows().Where(Native.IsPokerTable).ToArray();
        for (int position = 0; position < profile.Count; position++)
        {
            var input = await obs.Request("GetInputSettings", new { inputName = profile.Source(position) });
            if (input.GetProperty("inputKind").GetString() != "window_capture") throw new IOException("La fuente del mosaico cambió. Prepará nuevamente.");
            // identities keeps every position's current capture, so positions that are not rebound
            // still save their identity.
            identities[position] = input.GetProperty("inputSettings").GetProperty("window").GetString() ?? ""; if (identities[position] == profile.Windows[position]) continue;
            var match = MatchFocusWindow(candidates, identities[position]); if (match.Length != 1) throw new IOException("La captura editada en OBS no identifica una mesa abierta. Pulsá Preparar / actualizar.");
            // Hidden is carried over from the existing binding at the same position.
            Native.GetWindowThreadProcessId(match[0].Handle, out uint pid); bindings[position] = new() { Table = match[0], Pid = pid, Hidden = focusBindings[position].Hidden }; changed = true;
        }
        if (!changed) return;
        // Two positions bound to one window give fewer distinct handles than positions. For
        // example, 4 positions with 3 handles throws.
        if (bindings.Select(b => b.Table.Handle).Distinct().Count() != profile.Count) throw new IOException("Hay capturas repetidas en OBS. Seleccioná ventanas distintas o pulsá Preparar / actualizar.");
        // Changes are committed only after every check has passed.
        focusBindings.Clear(); focusBindings.AddRange(bindings); profile.Windows = identities; SaveFocus();
    }
    async Task CopyFocusDiagnostic()
    {
        var log = new StringBuilder(); log.AppendLine("EllaVio - intercambio de mesas - 07nov revision 3"); log.AppendLine("Mensaje: " + feedback.Text);
        log.AppendLine("Aplicacion: " + Environment.ProcessPath); log.AppendLine("Proveedor: " + settings.Provider); log.AppendLine("Captura individual: " + (source.SelectedItem as string ?? settings.Source));
        log.AppendLine("Conectado: " + (obs?.Connected ?? false));
        foreach (var table in Native.Windows().Where(Native.IsPokerTable)) log.AppendLine("Ventana: " + Native.ObsIdentity(table) + " | HWND=" + table.Handle.ToInt64().ToString("X"));
        log.AppendLine("Configuracion: " + JsonSerializer.Serialize(FocusSettings()));
        // Provider errors go into the report instead of being thrown, so the file and clipboard
        // are still written.
        if (obs?.Connected == true) try { var driver = new MosaicDriver(obs); var scene = await driver.Current(); log.AppendLine("Escena: " + scene);
            // Only mosaic sources and the selected single capture are logged.
            foreach (var item in await driver.SceneItems(scene)) { var name = item.GetProperty("sourceName").GetString() ?? ""; if (!MosaicRules.IsSource(name) && name != (source.SelectedItem as string ?? settings.Source)) continue;
                log.AppendLine("Lugar: " + item.GetRawText()); log.AppendLine("Captura: " + (await obs.Request("GetInputSettings", new { inputName = name })).GetRawText()); } } catch (Exception error) { log.AppendLine("Error: " + error.Message); }
        var diagnostic = Path.Combine(Store.Root, "diagnostico-mesas.txt"); Directory.CreateDirectory(Store.Root); File.WriteAllText(diagnostic, log.ToString()); Clipboard.SetText(log.ToString()); feedback.Text = "Diagnóstico copiado. También se guardó en " + diagnostic;
    }
    /// <summary>
    /// Body is re-enabled in finally, even when the task throws.
    /// </summary>
    void RunFocus(Func<Task> task) => Run(async () => { body.IsEnabled = false; try { await task(); } finally { body.IsEnabled = true; } });
}
