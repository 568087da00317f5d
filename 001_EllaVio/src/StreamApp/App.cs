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
    internal void VerifyFinalTable() {
        static void Click(DependencyObject parent, string text) => Decendents(parent).OfType<Button>().First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        static void Snapshot(Window window, string file) {
            window.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(AppContext.BaseDirectory, file));
            encoder.Save(stream);
        }
        var report = Path.Combine(AppContext.BaseDirectory, "final-table-validation.txt");
        File.WriteAllText(report, "");
        var expected = new[] { 1724.40m, 1723.64m, 1369.60m, 1088.28m, 864.74m, 687.12m, 545.98m, 433.84m, 344.72m };
        using var capture = JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "work", "ft-ocr-check-v2.json")));
        var ocr = FinalTableOcr(capture.RootElement);
        var parsed = ParseFinalTable(ocr);
        void Check(bool ok, string protects) { File.AppendAllText(report, (ok ? "PASS " : "FAIL ") + protects + Environment.NewLine); if (!ok) throw new Exception(protects); }
        Check(parsed.Select(p => p.Prize).SequenceEqual(expected) && parsed.All(p => p.Bounty == "Recompensa"), "original screenshot fixture: all nine prizes and bounties");
        using var runtimeCapture = JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.CurrentDirectory, "work", "ft-ocr-runtime.json")));
        var runtimeParsed = ParseFinalTable(FinalTableOcr(runtimeCapture.RootElement));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "final-table-runtime-ocr.txt"), FinalTableOcr(runtimeCapture.RootElement));
        Check(runtimeParsed.Select(p => p.Prize).SequenceEqual(expected), "fresh Windows OCR matches all nine expected prize amounts");
        var regular = new Dictionary<string, object>();
        foreach (var line in capture.RootElement.EnumerateObject()) if (line.Value.ValueKind == JsonValueKind.Array) regular[line.Name] = line.Value.EnumerateArray().Where(w => !w.GetProperty("Text").GetString()!.Contains("Recompensa") && w.GetProperty("Text").GetString() != "+").ToArray();
        var regularParsed = ParseFinalTable(FinalTableOcr(JsonSerializer.SerializeToElement(regular)));
        Check(regularParsed.Count == 9 && regularParsed.All(p => p.Bounty == ""), "regular tournament has no invented bounty");
        Check(ScheduleImport.Money("$1,724.40", out var usDecimal) && usDecimal == 1724.40m && ScheduleImport.Money("1.724,40", out usDecimal) && usDecimal == 1724.40m && ScheduleImport.Money("1,050", out usDecimal) && usDecimal == 1050m, "prizes accept decimal and thousands separators");
        Check(ParseFinalTable("1 ?\n2 $100.00")[0].Prize == 0, "unreadable OCR amount stays empty for review");

        settings.Tournaments.Add(new() { Name = "Torneo de prueba", SessionId = settings.CurrentSessionId, Status = "Cobré", BuyIn = 10, Cash = 42 });
        Save();
        string saved = JsonSerializer.Serialize(SessionSummary.Calculate(settings)), savedTournaments = JsonSerializer.Serialize(settings.Tournaments);
        var editor = BuildFinalTableEditor(ocr);
        editor.Show(); editor.UpdateLayout();
        var controls = Decendents(editor).ToList();
        ((TextBox)controls.First(e => e.Tag as string == "ft-name")).Text = "Bounty Hunters · Mesa final";
        var prizeBoxes = controls.OfType<TextBox>().Where(e => (e.Tag as string)?.StartsWith("ft-prize-") == true).ToArray();
        prizeBoxes[0].Text = "";
        Click(editor, "Guardar premios FT");
        Check(editor.IsVisible && settings.FinalTablePrizes.Count == 0, "empty prize prevents saving");
        prizeBoxes[0].Text = "1.724,40";
        Snapshot(editor, "final-table-editor-preview.png");
        Click(editor, "Guardar premios FT");
        Check(!editor.IsVisible && settings.FinalTableEnabled && settings.OverlayAlternate && settings.FinalTablePrizes.Count == 9, "review Save enables FT and alternation");
        var reloaded = Store.Load();
        Check(reloaded.FinalTableName == "Bounty Hunters · Mesa final" && reloaded.FinalTableRemaining == 9 && reloaded.FinalTableSession == reloaded.CurrentSessionId && reloaded.FinalTablePrizes.Select(p => p.Prize).SequenceEqual(expected), "name, prizes, remaining players and session survive reload");
        Check(JsonSerializer.Serialize(SessionSummary.Calculate(settings)) == saved && JsonSerializer.Serialize(settings.Tournaments) == savedTournaments, "FT prizes never change tournament results or session summary");
        Check(OverlayCycle.Phase(settings, 0) == 0 && OverlayCycle.Phase(settings, 9.999) == 0 && OverlayCycle.Phase(settings, 10) == 1 && OverlayCycle.Phase(settings, 19.999) == 1 && OverlayCycle.Phase(settings, 20) == 2 && OverlayCycle.Phase(settings, 29.999) == 2 && OverlayCycle.Phase(settings, 30) == 0, "summary, grid, FT cycle boundaries including ten FT seconds");
        var preview = BuildStreamPreview();
        preview.Show(); Click(preview, "Ver mesa final");
        preview.UpdateLayout();
        Check(Decendents(preview).OfType<TextBlock>().Any(IsNumberFlick) && Decendents(preview).OfType<TextBlock>().Any(t => t.Text.Contains("1,724.40")), "FT preview shows tournament and real amounts");

        var regularEditor = BuildFinalTableEditor(null);
        regularEditor.Show();
        var regularControls = Decendents(regularEditor).ToList();
        ((CheckBox)regularControls.First(e => e.Tag as string == "ft-ko")).IsChecked = false;
        ((ComboBox)regularControls.First(e => e.Tag as string == "ft-remaining")).SelectedItem = 3;
        Click(regularEditor, "Guardar premios FT");
        Check(settings.FinalTableRemaining == 3 && Store.Load().FinalTablePrizes.All(p => p.Bounty == ""), "regular mode removes bounties and persists remaining count");

        var eliminated = BuildFinalTablePreview();
        Check(Decendents(eliminated).OfType<TextBlock>().Count(t => t.Text == "ELIMINADO") == 6 && Decendents(eliminated).OfType<TextBlock>().Count(t => t.Text == "PREMIO ASEGURADO") == 1, "eliminated positions dim and secured prize is identified");

        Click(preview, "Ver mesa final"); Snapshot(preview, "final-table-stream-preview.png"); preview.Close();
        SchedulePage(); Snapshot(this, "final-table-schedule-preview.png");
        var json = File.ReadAllText(Path.Combine(Store.Root, "overlay-data.js")).TrimStart('\uFEFF');
        using var browser = JsonDocument.Parse(json[("window.STREAM_DATA=".Length)..].TrimEnd(';'));
        Check(browser.RootElement.GetProperty("finalTable").GetProperty("enabled").GetBoolean() && browser.RootElement.GetProperty("finalTable").GetProperty("prizes").GetArrayLength() == 9 && !browser.RootElement.TryGetProperty("Secret", out _), "browser export has FT data and excludes credentials");
        var oldSession = settings.CurrentSessionId; settings.CurrentSessionId = "next-session"; Save();
        Check(OverlayCycle.Phase(settings, 20) == 0 && !Decendents(BuildSessionPreview(2)).OfType<TextBlock>().Any(IsNumberFlick), "old-session FT hidden from rotation and preview");
        Check(File.ReadAllText(Path.Combine(Store.Root, "overlay-data.js")).Contains("\"enabled\":false"), "old-session FT disabled in browser export");
        settings.CurrentSessionId = oldSession; settings.FinalTableEnabled = false; Save();
        Check(OverlayCycle.Phase(settings, 20) == 0, "disabled FT preserves original two-panel cycle");
    }

    string FocusPath => Path.Combine(Store.Root, settings.Provider == "Streamlabs Desktop" ? "mosaico-foco-streamlabs.json" : "mosaico-foco-obs.json");
    StreamMosaicSettings FocusSettings() { if (!focusStores.TryGetValue(settings.Provider, out var store)) { store = MosaicRules.Load(FocusPath); focusStores[settings.Provider] = store; } return store; }
    StreamMosaicProfile FocusProfile() { int count = focusCount.SelectedItem is int selected ? selected : 4; var file = FocusSettings(); var profile = file.Profiles.FirstOrDefault(x => x.Count == count) ?? new StreamMosaicProfile { Count = count, Gap = 8 }; if (!file.Profiles.Contains(profile)) file.Profiles.Add(profile); return profile; }
    void SaveFocus() => MosaicRules.Save(FocusPath, FocusSettings());
    bool FocusActive => focusLiveProfile?.Showing == true && ReferenceEquals(obs, focusConnection) && focusProvider == settings.Provider;
    void ClearFocusRuntime() { focusBindings.Clear(); focusLiveProfile = null; focusConnection = null; }
    static StreamWindow[] MatchFocusWindow(StreamWindow[] candidates, string identity) {
        var exact = candidates.Where(t => string.Equals(Native.ObsIdentity(t), identity, StringComparison.OrdinalIgnoreCase)).ToArray();
        return exact.Length != 0 ? exact : candidates.Where(t => string.Equals(NormalizeIdentity(Native.ObsIdentity(t)), NormalizeIdentity(identity), StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    async Task SyncFocusSourceBindings(bool prepared = false)
    {
        if (!FocusActive && !prepared || focusLiveProfile is null) return;
        var profile = focusLiveProfile; var identities = new string[profile.Count]; var bindings = focusBindings.ToArray(); bool changed = false; var candidates = Native.Windows().Where(Native.IsPokerTable).ToArray();
        for (int position = 0; position < profile.Count; position++)
        {
            var input = await obs.Request("GetInputSettings", new { inputName = profile.Source(position) });
            if (input.GetProperty("inputKind").GetString() != "window_capture") throw new IOException("La fuente del mosaico cambió. Prepará nuevamente.");
            identities[position] = input.GetProperty("inputSettings").GetProperty("window").GetString() ?? ""; if (identities[position] == profile.Windows[position]) continue;
            var match = MatchFocusWindow(candidates, identities[position]); if (match.Length != 1) throw new IOException("La captura editada en OBS no identifica una mesa abierta. Pulsá Preparar / actualizar.");
            Native.GetWindowThreadProcessId(match[0].Handle, out uint pid); bindings[position] = new() { Table = match[0], Pid = pid, Hidden = focusBindings[position].Hidden }; changed = true;
        }
        if (!changed) return;
        if (bindings.Select(b => b.Table.Handle).Distinct().Count() != profile.Count) throw new IOException("Hay capturas repetidas en OBS. Seleccioná ventanas distintas o pulsá Preparar / actualizar.");
        focusBindings.Clear(); focusBindings.AddRange(bindings); profile.Windows = identities; SaveFocus();
    }
    async Task CopyFocusDiagnostic()
    {
        var log = new StringBuilder(); log.AppendLine("EllaVio - intercambio de mesas - 07nov revision 3"); log.AppendLine("Mensaje: " + feedback.Text);
        log.AppendLine("Aplicacion: " + Environment.ProcessPath); log.AppendLine("Proveedor: " + settings.Provider); log.AppendLine("Captura individual: " + (source.SelectedItem as string ?? settings.Source));
        log.AppendLine("Conectado: " + (obs?.Connected ?? false));
        foreach (var table in Native.Windows().Where(Native.IsPokerTable)) log.AppendLine("Ventana: " + Native.ObsIdentity(table) + " | HWND=" + table.Handle.ToInt64().ToString("X"));
        log.AppendLine("Configuracion: " + JsonSerializer.Serialize(FocusSettings()));
        if (obs?.Connected == true) try { var driver = new MosaicDriver(obs); var scene = await driver.Current(); log.AppendLine("Escena: " + scene);
            foreach (var item in await driver.SceneItems(scene)) { var name = item.GetProperty("sourceName").GetString() ?? ""; if (!MosaicRules.IsSource(name) && name != (source.SelectedItem as string ?? settings.Source)) continue;
                log.AppendLine("Lugar: " + item.GetRawText()); log.AppendLine("Captura: " + (await obs.Request("GetInputSettings", new { inputName = name })).GetRawText()); } } catch (Exception error) { log.AppendLine("Error: " + error.Message); }
        var diagnostic = Path.Combine(Store.Root, "diagnostico-mesas.txt"); Directory.CreateDirectory(Store.Root); File.WriteAllText(diagnostic, log.ToString()); Clipboard.SetText(log.ToString()); feedback.Text = "Diagnóstico copiado. También se guardó en " + diagnostic;
    }
    void RunFocus(Func<Task> task) => Run(async () => { body.IsEnabled = false; try { await task(); } finally { body.IsEnabled = true; } });
}
