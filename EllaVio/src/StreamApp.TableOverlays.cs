/*
 * Keeps a floating button bar over each detected table window and a highlighted frame around the
 * table currently shown live, and also builds some workspace pages and handles clearing the
 * tournament grid. SyncTableOverlays reconciles the tableBadges dictionary with detectedTables,
 * creating bars once per handle and then only repositioning, relabeling or hiding them.
 * RefreshLiveTable works out liveHandle, either from the mosaic's principal slot or by matching
 * the OBS window-capture source against open windows. Both methods normally finish with
 * UpdateStripHighlights and SyncLiveFrame, so button colors and the live frame follow liveHandle.
 * Page builders start with BeginWorkspacePage, which saves pending grid edits before the body is
 * cleared.
 */
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using System.Windows;
using System.Windows.Controls;      

public partial class StreamApp : Window
{
    void SyncTableOverlays()
    {
        // Nothing is created or moved once shutdown has begun.
        if (stopping) return;
        var active = detectedTables.Select(t => t.Handle).ToHashSet();
        var sweep = new BadgeSweep { active = active, owner = this };
        // The keys are copied with ToArray before the loop, because removing entries from the
        // dictionary while enumerating it directly would throw.
        foreach (var gone in tableBadges.Keys.Where(sweep.IsStale).ToArray()) { tableBadges[gone].Window.Close(); tableBadges.Remove(gone); }
        foreach (var table in detectedTables!)
        {
            var h = table.Handle;
            // A handle that no longer names a window is skipped, and its existing bar is left as
            // it is.
            if (!Native.IsWindow(h)) continue;
            // The bar and its controls are built only the first time a handle is seen; later
            // passes reuse the stored badge.
            if (!tableBadges.TryGetValue(h, out var badge))
            {
                badge = new TableBadge { Table = table, Window = Overlay() };
                badge.Window.AllowsTransparency = false;
                badge.Window.Background = B("#171923");
                tableBadges[h] = badge;
                var commands = new BadgeCommands { handle = h, badge = badge, sweep = sweep };
                var tray = new Grid();
                // There are five columns: grip 18, capture 74, show (takes the remaining width),
                // hand 86 and solo 76.
                tray.ColumnDefinitions.Add(new() { Width = new(18) }); tray.ColumnDefinitions.Add(new() { Width = new(74) });
                tray.ColumnDefinitions.Add(new()); tray.ColumnDefinitions.Add(new() { Width = new(86) }); tray.ColumnDefinitions.Add(new() { Width = new(76) });
                var grip = new TextBlock { Text = "⋮", Foreground = B("#B59CDD"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Cursor = System.Windows.Input.Cursors.SizeAll, ToolTip = "Arrastrá para mover la botonera" };
                tray.Children.Add(grip);
                var shot = TableButton("Captura", commands.CaptureTable); shot.ToolTip = "Guardar captura de esta mesa"; Grid.SetColumn(shot, 1); tray.Children.Add(shot);
                var show = TableButton("Mostrar Mesa", commands.ShowTable); show.Margin = new(4, 0, 0, 0); Grid.SetColumn(show, 2); tray.Children.Add(show);
                // The button references are kept on the badge so that UpdateStripHighlights,
                // QueueTableShow and the provider switch below can relabel them later.
                badge.ObsButton = show;
                var hand = TableButton(HandLabel, commands.SaveTableHand); hand.IsEnabled = !handPending; hand.ToolTip = HandDurationSummary;
                Grid.SetColumn(hand, 3); tray.Children.Add(hand);
                badge.HandButton = hand;
                var solo = TableButton("Solo mesa", commands.ShowTableOnly); solo.ToolTip = "Mostrar solo esta mesa y ocultar las miniaturas; conserva su acomodo"; Grid.SetColumn(solo, 4); tray.Children.Add(solo);
                badge.SoloButton = solo;
                badge.Window.Content = new Border { Background = B("#171923"), CornerRadius = new(9), BorderBrush = B("#544268"), BorderThickness = new(1), Padding = new(3), Child = tray };
                AttachOverlay(badge.Window, h, false);
                // Only the grip starts a drag; the buttons keep their normal click behavior.
                grip.MouseLeftButtonDown += commands.OnDrag;
            }
            // The table is refreshed on every pass so the commands act on the latest detected data
            // for this handle.
            badge.Table = table;
            if (badge.HandButton is not null)
            {
                // For the Streamlabs provider the hand button becomes a guide button. Otherwise
                // the hand label is restored only when the button still shows the guide text, so
                // any other label currently on it is left alone.
                if (settings.Provider == "Streamlabs Desktop")
                {
                    badge.HandButton.Content = "Guía video";
                    badge.HandButton.IsEnabled = true;
                    badge.HandButton.ToolTip = "Configurar grabaciones y replays de Streamlabs";
                }
                else if ((string?)badge.HandButton.Content == "Guía video")
                {
                    badge.HandButton.Content = HandLabel;
                    badge.HandButton.IsEnabled = !handPending && !handBufferBusy;
                    badge.HandButton.ToolTip = HandDurationSummary;
                }
            }
            // The bar is hidden but kept in the dictionary when buttons are turned off, during
            // capture, or when the table is invisible or minimized, so it can reappear without
            // being rebuilt.
            if (!settings.TableButtons || capturing || !Native.IsWindowVisible(h) || Native.IsIconic(h)) { badge.Window.Hide(); continue; }
            var r = Native.Bounds(h);
            var dpi = VisualTreeHelper.GetDpi(badge.Window);
            // Bounds are in device pixels and WPF positions use DPI-scaled units. For example, a
            // table 1920 px wide at a scale of 1.5 gives visibleW 1280.
            double visibleW = (r.Right - r.Left) / dpi.DpiScaleX, visibleH = (r.Bottom - r.Top) / dpi.DpiScaleY;
            if (visibleW < 1 || visibleH < 1) { badge.Window.Hide(); continue; }
            // The bar is 366 units wide on tables narrower than 620 units, and 386 units
            // otherwise.
            badge.Window.Width = visibleW < 620 ? 366 : 386;
            // The setting is treated as a percentage clamped to 20–100; a stored 5 gives an
            // opacity of 0.2.
            badge.Window.Opacity = Math.Clamp(settings.TableBarOpacity, 20, 100) / 100.0;
            // Position is not updated while the user is dragging, so the sync does not fight the
            // drag.
            if (!badge.Dragging)
            {
                // With no saved offset, the bar sits right-aligned with a 12-unit margin, and it
                // is always clamped inside the table. Example: visibleW 1000 and width 386 give a
                // default of 602 within a range of 0–614, and a saved offset of 700 becomes 614.
                badge.Window.Left = r.Left / dpi.DpiScaleX + Math.Clamp(badge.OffsetX ?? Math.Max(0, visibleW - badge.Window.Width - 12), 0, Math.Max(0, visibleW - badge.Window.Width));
                // The default vertical offset is 32, clamped so the bar's bottom stays within the
                // table height.
                badge.Window.Top = r.Top / dpi.DpiScaleY + Math.Clamp(badge.OffsetY ?? 32, 0, Math.Max(0, visibleH - badge.Window.Height));
            }
            // EnsureHandle creates the native window before its first Show so the affinity can be
            // set. If that call fails, the bar stays hidden instead of being shown.
            if (!SetWindowDisplayAffinity(new System.Windows.Interop.WindowInteropHelper(badge.Window).EnsureHandle(), 0x11)) { badge.Window.Hide(); continue; }
            if (!badge.Window.IsVisible) badge.Window.Show();
        }
        UpdateStripHighlights();
        SyncLiveFrame();
    }
    /// <summary>
    /// Clears the previous error and disables both show buttons while the queued OBS change runs;
    /// single chooses ShowOnlyTable instead of ShowObsWindow. ShowError is set only after the first
    /// highlight refresh, so a second refresh is needed to show "Revisar OBS" and put the error
    /// text in the tooltip.
    /// </summary>
    async void QueueTableShow(TableBadge badge, bool single = false)
    {
        badge.ShowError = "";
        badge.ObsButton!.IsEnabled = false;
        badge.ObsButton.Content = "Cambiando…";
        if (badge.SoloButton is not null) badge.SoloButton.IsEnabled = false;
        var ok = await ExecuteQueued(() => single ? ShowOnlyTable(badge.Table) : ShowObsWindow(badge.Table));
        badge.ObsButton.IsEnabled = true;
        if (badge.SoloButton is not null) badge.SoloButton.IsEnabled = true;
        UpdateStripHighlights();
        if (!ok) { badge.ShowError = feedback.Text; UpdateStripHighlights(); }
    }
    /// <summary>
    /// A bar counts as selected only when its handle is liveHandle and OBS is connected. The label
    /// is rewritten only on enabled buttons, so "Cambiando…" stays visible while a show is pending.
    /// An error message takes priority over the selected tooltip.
    /// </summary>
    void UpdateStripHighlights()
    {
        foreach (var pair in tableBadges)
        {
            bool selected = pair.Key == liveHandle && obs?.Connected == true;
            if (pair.Value.ObsButton!.IsEnabled) pair.Value.ObsButton.Content = pair.Value.ShowError.Length > 0 ? "Revisar OBS" : "Mostrar Mesa";
            pair.Value.ObsButton.Background = B(selected ? "#197E68" : "#292336");
            pair.Value.ObsButton.ToolTip = pair.Value.ShowError.Length > 0 ? pair.Value.ShowError :
                selected ? "Esta mesa está asignada a la fuente activa de OBS" : "Mostrar esta mesa en OBS sin cambiar de escena";
            if (pair.Value.Window.Content is Border border) { border.BorderBrush = B(selected ? "#55E6BD" : "#544268"); border.BorderThickness = new(selected ? 2 : 1); }
        }
    }
    /// <summary>
    /// Bars are hidden but stay in tableBadges; the live frame is closed outright.
    /// </summary>
    void HideTableOverlays() { foreach (var badge in tableBadges.Values) badge.Window.Hide(); CloseLiveFrame(); }
    async Task RefreshLiveTable()
    {
        // Resetting first means every path that finds no match leaves no table marked live.
        liveHandle = 0;
        if (FocusActive && focusLiveProfile is not null)
        {
            // In mosaic focus mode, the first slot in the profile's order is the principal. Its
            // table becomes live only if the index is in range, the binding is not hidden, and the
            // window still exists and is not minimized. OBS is not queried on this path.
            int principal = MosaicRules.Order(focusLiveProfile)[0];
            if (principal < focusBindings.Count && !focusBindings[principal].Hidden && Native.IsWindow(focusBindings[principal].Table.Handle) && !Native.IsIconic(focusBindings[principal].Table.Handle)) liveHandle = focusBindings[principal].Table.Handle;
            UpdateStripHighlights();
            SyncLiveFrame();
            return;
        }
        // The selected source name falls back to the saved one. The connection is copied into a
        // local so the awaited requests below keep using the same instance.
        var connection = obs; var input = source.SelectedItem as string ?? settings.Source;
        // This path closes the frame but does not refresh the highlights.
        if (connection?.Connected != true || input.Length == 0) { CloseLiveFrame(); return; }
        var configured = await connection.Request("GetInputSettings", new { inputName = input });
        // A source that is not a window capture raises an exception to the caller instead of
        // clearing the state quietly.
        if (configured.GetProperty("inputKind").GetString() != "window_capture") throw new InvalidOperationException("Elegí una fuente Captura de ventana.");
        string identity = configured.GetProperty("inputSettings").TryGetProperty("window", out var wp) ? wp.GetString() ?? "" : "";
        var active = await connection.Request("GetSourceActive", new { sourceName = input });
        if (active.TryGetProperty("videoActive", out var activeProperty) && activeProperty.ValueKind == JsonValueKind.True)
        {
            // With --verify-design, only the detected tables are searched instead of every window.
            // A window whose identity lookup throws is counted as a non-match.
            var matches = (Environment.GetCommandLineArgs().Contains("--verify-design") ? detectedTables! : Native.Windows())
                .Where(table => { try { return Native.ObsIdentity(table).Equals(identity, StringComparison.OrdinalIgnoreCase); } catch { return false; } }).ToList();
            // Only a single unique match is accepted; two or more matches leave liveHandle at 0.
            // With no match, the remembered assigned window is used if its identity, process id
            // and identity suffix all still agree.
            if (matches.Count == 1) liveHandle = matches[0].Handle;
            else if (matches.Count == 0 && assignedHandle != 0 && assignedIdentity == identity && Native.IsWindow(assignedHandle))
            {
                Native.GetWindowThreadProcessId(assignedHandle, out uint pid);
                // The suffix runs from the first ':' onward. If there is no ':', the range throws
                // and is swallowed, so liveHandle stays 0.
                try { var suffix = assignedIdentity[assignedIdentity.IndexOf(':')..]; if (pid == assignedPid && Native.ObsIdentity(new StreamWindow(assignedHandle, "")).EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) liveHandle = assignedHandle; } catch { }
            }
        }
        UpdateStripHighlights(); SyncLiveFrame();
    }
    /// <summary>
    /// Resetting framedTable forces the next SyncLiveFrame to rebuild the frame.
    /// </summary>
    void CloseLiveFrame() { liveFrame?.Close(); liveFrame = null; framedTable = 0; }
    void SyncLiveFrame()
    {
        var table = liveHandle;
        // Any of these conditions removes the frame, so it never stays around a hidden, minimized
        // or closed table, or while OBS is disconnected.
        if (stopping || capturing || obs?.Connected != true || table == 0 || !Native.IsWindow(table) || !Native.IsWindowVisible(table) || Native.IsIconic(table)) { CloseLiveFrame(); return; }
        // The frame window is rebuilt only when the live handle changes; otherwise it is just
        // moved.
        if (liveFrame is null || framedTable != table)
        {
            CloseLiveFrame();
            framedTable = table;
            liveFrame = Overlay();
            // Hit testing is off on both the window and its grid, so the frame does not take WPF
            // mouse input.
            liveFrame.IsHitTestVisible = false;
            var frame = new Grid { IsHitTestVisible = false };
            frame.Children.Add(new Border { BorderBrush = B("#4AFFB9"), BorderThickness = new(5), CornerRadius = new(7), Background = System.Windows.Media.Brushes.Transparent });
            var badge = new Border { Background = B("#4AFFB9"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new(0, 0, 10, 10), Margin = new(16, 0, 0, 0) };
            badge.Child = new TextBlock { Text = "● Mesa en vivo", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B("#071B13"), Margin = new(12, 5, 12, 5) };
            frame.Children.Add(badge);
            liveFrame.Content = frame;
            AttachOverlay(liveFrame, table, true); liveFrame.Show();
        }
        var r = Native.Bounds(table);
        // A collapsed or inverted rectangle closes the frame instead of sizing it to zero.
        if (r.Right <= r.Left || r.Bottom <= r.Top) { CloseLiveFrame(); return; }
        // SetWindowPos takes device pixels, so the raw bounds are used without the DPI division
        // applied to the bars.
        SetWindowPos(new System.Windows.Interop.WindowInteropHelper(liveFrame).Handle, 0, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, 0x14);
    }

    void RequestClearTournamentGrid()
    {
        // Only tournaments in the current session are counted and removed.
        int count = settings.Tournaments.Count(t => t.SessionId == settings.CurrentSessionId);
        if (count == 0) { feedback.Text = "La grilla ya está vacía."; return; }
        // The default button is No; anything except Yes cancels.
        if (StreamMessageBox.Show(this, $"¿Borrar los {count} torneos de la grilla actual?\n\nTambién se quitarán sus resultados y la mesa final de esta sesión. El historial de otras sesiones se conserva. Se guardará una copia de respaldo.",
            "Borrar toda la grilla", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        string backup = ClearTournamentGrid();
        SchedulePage();
        feedback.Text = "Grilla vaciada. Respaldo guardado en: " + backup;
    }

    /// <summary>
    /// A full settings backup is written before anything changes, so if the backup fails nothing is
    /// modified. The file name combines a millisecond timestamp with a GUID so quick repeat clears
    /// never collide. If Save throws, every changed field is restored and the exception is
    /// rethrown; the backup file remains.
    /// </summary>
    string ClearTournamentGrid()
    {
        var previous = settings.Tournaments; var previousPrizes = settings.FinalTablePrizes;
        bool oldFinal = settings.FinalTableEnabled; string oldName = settings.FinalTableName; string oldSession = settings.FinalTableSession; int oldRemaining = settings.FinalTableRemaining;
        bool finalForCurrent = oldSession == settings.CurrentSessionId;
        string dir = Path.Combine(Store.Root, "Respaldos"), backup = Path.Combine(dir, $"grilla-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json");
        Directory.CreateDirectory(dir);
        File.WriteAllText(backup, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        try
        {
            settings.Tournaments = settings.Tournaments.Where(t => t.SessionId != settings.CurrentSessionId).ToList();
            // The final-table data is reset only when it belongs to the current session.
            if (finalForCurrent) { settings.FinalTableEnabled = false; settings.FinalTableName = ""; settings.FinalTableSession = ""; settings.FinalTableRemaining = 0; settings.FinalTablePrizes = []; }
            Save();
        }
        catch { settings.Tournaments = previous; settings.FinalTableEnabled = oldFinal; settings.FinalTableName = oldName; settings.FinalTableSession = oldSession; settings.FinalTableRemaining = oldRemaining; settings.FinalTablePrizes = previousPrizes; throw; }
        // Clearing the editors after a successful save stops a later BeginWorkspacePage from
        // calling SaveGrid with editors for the removed tournaments.
        scheduleEditors.Clear();
        return backup;
    }

    /// <summary>
    /// Maps a sub-page to the navigation entry it belongs under; for example, "Momentos" maps to
    /// "Capturas". Unknown names map to themselves.
    /// </summary>
    string ParentNavigation(string name) => name is "Mesas y OBS" or "Mesa principal" or "Fondos para stream" ? "Mesas del stream" : name is "Grilla de torneos" ? "Torneos" : name is "Momentos" ? "Capturas" : name is "Licencia" ? "Ajustes" : name is "Configuración guiada" ? "Inicio" : name;
    string NavigationLabel(string name) => name == "Capturas" ? "Capturas y videos" : name == "Manual de uso" ? "Ayuda" : name;

    /// <summary>
    /// The guided setup opens at startup only while it is in progress and not paused.
    /// </summary>
    void OpenInitialPage() { if (settings.GuidedSetup.InProgress && !settings.GuidedSetup.Paused) GuidedSetupPage(); else HomePage(); }

    void BeginWorkspacePage(string name, string title, string text)
    {
        // Pending grid edits are saved before body is cleared, because clearing discards the
        // editor controls.
        if (scheduleEditors.Count > 0) SaveGrid();
        SelectNav(name); body.Children.Clear(); PageHeading(title, text);
    }

    void HomePage()
    {
        BeginWorkspacePage("Inicio", "Tu estudio, listo para jugar.", "Tus mesas, torneos y momentos, en un solo lugar.");
        if (settings.GuidedSetup.InProgress)
        {
            var resume = new StackPanel();
            // Step is zero-based, so a Step of 0 is shown as "paso 1 de 3".
            resume.Children.Add(T($"Tu recorrido quedó en el paso {settings.GuidedSetup.Step + 1} de 3. Conservamos lo que ya elegiste.", 13));
            resume.Children.Add(Btn("Retomar configuración guiada", ResumeGuidedSetup));
            body.Children.Add(Card("Terminá cuando quieras", "Podés seguir usando Stream mientras tanto.", resume));
        }
        var status = new StackPanel();
        status.Children.Add(T(obs?.Connected == true ? "● " + settings.Provider + " conectado" : "○ Programa de transmisión sin conectar", 16));
        status.Children.Add(T(obs?.Connected == true ? "Elegí cómo querés mostrar las mesas o revisá tu vista actual." :
            "Podés usar OBS Studio o Streamlabs Desktop. Elegí el programa con el que transmitís y conectalo a Stream.", 13));
        var actions = new WrapPanel();
        // The label and target are chosen from the connection state at the moment the page is
        // built.
        actions.Children.Add(Btn(obs?.Connected == true ? "Ir a mis mesas" : "Conectar mi programa", obs?.Connected == true ? new Action(TablesWorkspacePage) : new Action(ObsPage)));
        actions.Children.Add(Btn("Capturas y videos", CapturesPage));
        status.Children.Add(actions);
        body.Children.Add(Card("Tu sesión", "", status));

        var shortcuts = new WrapPanel();
        shortcuts.Children.Add(Btn("🏆 Torneos y premios", SchedulePage));
        shortcuts.Children.Add(Btn("🔊 Sonidos", ShowSoundboard));
        shortcuts.Children.Add(Btn("🎬 Videos de manos", MomentsPage));
        body.Children.Add(Card("Accesos rápidos", "Abrí la función que necesitás durante la sesión.", shortcuts));
    }

    void TablesWorkspacePage()
    {
        BeginWorkspacePage("Mesas del stream", "Mesas del stream",
            "Mostrá una sola mesa o recuperá el mosaico. Tu cámara y overlays conservan sus posiciones.");
        // The command object receives the preview image and message below so its handlers can
        // update them.
        var live = new LiveTableCommands { owner = this };
        var modes = new WrapPanel();
        modes.Children.Add(Btn("Una sola mesa", live.ShowMain));
        modes.Children.Add(Btn("Principal y miniaturas", live.OpenMosaic));
        modes.Children.Add(Btn("Elegir mesa individual", ObsPage));
        body.Children.Add(modes);
        body.Children.Add(T(obs?.Connected == true ?
            (FocusActive ? "Mosaico activo · Mostrar Mesa intercambia la principal y su miniatura." : "Conectado · Podés mostrar una mesa o recuperar una distribución preparada.") : "Conectá " + settings.Provider + " para mostrar tus mesas.", 13));

        System.Windows.Controls.Image preview = new() { MaxHeight = 330, Stretch = Stretch.Uniform, Margin = new(0, 0, 0, 18) };
        var message = T("Actualizá la vista para ver la salida Programa de OBS. En Streamlabs comprobala en su ventana de transmisión.", 13);
        var stack = new StackPanel();
        stack.Children.Add(message); stack.Children.Add(preview);
        live.preview = preview; live.message = message;
        // A null result (the Streamlabs connection) is turned into an exception, so the catch
        // shows the hint text. Any failure clears the old image.
        async Task ReloadPreview()
        {
            message.Text = "Cargando la vista del stream…";
            try { preview.Source = await ReadProgramPreview() ?? throw new InvalidOperationException("Actualizá la ventana del programa y probá de nuevo."); message.Text = "Vista tomada de: " + settings.Provider; }
            catch (Exception error) { preview.Source = null; message.Text = error.Message; }
        }
        var reload = Btn("Actualizar vista del stream", () => _ = ReloadPreview()); reload.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; reload.Margin = new(0, 0, 0, 0);
        stack.Children.Add(reload);
        body.Children.Add(Card("Vista del stream", "La imagen real de tu programa; no es una grabación de sus controles.", stack));

        var captures = new WrapPanel();
        captures.Children.Add(Btn("Capturar imagen", live.CaptureLive));
        // The label takes HandBeforeSeconds from the settings when the page is built.
        captures.Children.Add(Btn("Guardar últimos " + settings.HandBeforeSeconds + " s", live.SaveHand));
        captures.Children.Add(Btn("Configurar videos", MomentsPage));
        body.Children.Add(captures);
    }

    /// <summary>
    /// Profile preference order: the one currently showing, then one whose Count matches the combo
    /// box (4 if no int is selected), then the guided-setup mosaic count, then any prepared
    /// profile. The combo is set to the chosen profile's Count before ShowFocus runs.
    /// </summary>
    async Task ShowSavedMosaic()
    {
        RequireFocusConnection();
        var prepared = FocusSettings().Profiles.Where(p => p.Prepared).ToArray();
        var profile = prepared.FirstOrDefault(p => p.Showing) ?? prepared.FirstOrDefault(p => p.Count == (focusCount.SelectedItem is int c ? c : 4)) ?? prepared.FirstOrDefault(p => p.Count == settings.GuidedSetup.MosaicCount) ?? prepared.FirstOrDefault();
        if (profile is null) throw new IOException("Primero elegí las mesas desde Elegir mesas del mosaico. Preparar una distribución nueva puede cambiar su acomodo.");
        focusCount.SelectedItem = profile.Count; await ShowFocus();
    }

    /// <summary>
    /// Returns null for a Streamlabs connection. Otherwise it asks OBS for an 800-wide PNG of the
    /// current scene. The imageData is a data URI, so only the base64 text after the first comma is
    /// decoded. OnLoad caching reads the whole stream before the using disposes it, and Freeze
    /// makes the image usable from other threads.
    /// </summary>
    async Task<System.Windows.Media.Imaging.BitmapSource?> ReadProgramPreview()
    {
        RequireFocusConnection(); if (obs is StreamlabsConnection) return null;
        var c = obs!; string scene = await new MosaicDriver(c).Current(); var shot = await c.Request("GetSourceScreenshot", new { sourceName = scene, imageFormat = "png", imageWidth = 800 });
        string data = shot.GetProperty("imageData").GetString() ?? ""; int comma = data.IndexOf(',');
        if (comma < 0) throw new IOException("OBS no devolvió una imagen de la escena.");
        using MemoryStream ms = new(Convert.FromBase64String(data[(comma + 1)..]));
        System.Windows.Media.Imaging.BitmapImage image = new(); image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = ms; image.EndInit(); image.Freeze(); return image;
    }
}
