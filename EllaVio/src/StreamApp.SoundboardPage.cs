/*
 * Builds and runs the window's soundboard page, along with a tournament-details editor and the
 * layout for the import review dialog. BuildSoundboard loads the clip library once and wires the
 * page controls. Each change to the clip list then saves the library, re-registers global hotkeys
 * and re-renders the pads, in that order. Playback keeps one MediaPlayer per clip id in
 * soundPlayers. soundPlayLabels maps the same ids to status text blocks that are rebuilt on every
 * render. A failed library load sets soundReadFailed, which turns saving, importing, moving and
 * hotkey registration into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Media = System.Windows.Media;

public partial class StreamApp : Window {
    /// <summary>
    /// Shows a modal editor for one tournament's date and total entries. Invalid input writes a
    /// message into the error block and keeps the dialog open. A valid save changes the item in
    /// place, persists it, refreshes the grid and closes the dialog.
    /// </summary>
    void EditTournamentDetails(Tournament item) {
        var dialog = Dialog("Detalles del torneo", 470, 540);
        var panel = new StackPanel { Margin = new Thickness(24) }; dialog.Content = panel;
        panel.Children.Add(UserText(item.Name, 18));
        var date = new TextBox { Text = item.Date.ToString("yyyy-MM-dd") };
        var entries = new TextBox { Text = item.Entries.ToString() };
        panel.Children.Add(Field("FECHA · AAAA-MM-DD", date));
        panel.Children.Add(Field("ENTRADAS TOTALES · INCLUYE RECOMPRAS", entries));
        panel.Children.Add(T("El buy-in y el horario se editan directamente en la fila. El botón $ permite corregir el cobro y el puesto.", 12));
        var error = new TextBlock { Foreground = B("#FF9EA9"), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        panel.Children.Add(Btn("Guardar detalles", () => {
            // Both values are checked before anything is assigned, so bad input leaves the item
            // unchanged. The date must match the exact pattern, so a single-digit month fails.
            // Entries must parse as an integer of at least 1, so 0 or text is rejected.
            if (!DateTime.TryParseExact(date.Text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate) || !int.TryParse(entries.Text, out var enteredEntries) || enteredEntries < 1) { error.Text = "Revisá la fecha y la cantidad de entradas."; return; }
            item.Date = parsedDate;
            item.Entries = enteredEntries;
            Save(); RefreshGrid(); dialog.Close();
        }));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Lays out the review dialog and passes its controls to an ImportDialog, which does the
    /// detection and the import. The window is returned without being shown; showing it is up to
    /// the caller.
    /// </summary>
    internal Window BuildImportDialog(string text, string? imagePath = null, JsonElement? imageWords = null) {
        var dialog = Dialog("Revisar torneos reconocidos", 900, 680);
        var shell = new DockPanel { Margin = new Thickness(24) };
        dialog.Content = shell;
        var top = new StackPanel(); top.Children.Add(T("Revisá los torneos antes de agregarlos", 22));
    var count = new TextBlock { Foreground = B("#C4AFDF"), Margin = new Thickness(0, 0, 0, 14) };
        top.Children.Add(count);
        DockPanel.SetDock(top, Dock.Top); shell.Children.Add(top);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); shell.Children.Add(bottom);
        var input = new TextBox { Text = text, AcceptsReturn = true, Height = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap };
        var advanced = new Expander { Header = "Corregir el texto reconocido", Foreground = B("#B9A3D0"), Margin = new Thickness(0, 12, 0, 8) };
        var advancedStack = new StackPanel(); advancedStack.Children.Add(input); advanced.Content = advancedStack;
        bottom.Children.Add(advanced);
        // importConfirm gets an empty action at first. The real handler is attached further down,
        // once the ImportDialog instance exists.
        importConfirm = Btn("Agregar torneos", () => { }); importConfirm.Background = B("#8054E6"); bottom.Children.Add(importConfirm);
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroller is added last so the DockPanel's last-child fill gives it the space left
        // between the top and bottom panels.
        var preview = new StackPanel(); scroller.Content = preview; shell.Children.Add(scroller);
        var review = new ImportDialog { owner = this, input = input, preview = preview, count = count, advanced = advanced, dialog = dialog, imagePath = imagePath, imageWords = imageWords };
        // The column-selection button appears only when both the image path and the recognised
        // words were supplied.
        if (imagePath != null && imageWords != null) top.Children.Add(Btn("Elegir columnas / formato de otra sala", review.ApplyImageColumns));
    advancedStack.Children.Add(Btn("Volver a detectar torneos", review.ShowImportedRows));
        importConfirm.Click += review.ConfirmImport;
        // Fills the preview before the dialog is returned, so it opens already populated.
        review.ShowImportedRows();
        return dialog;
    }

    /// <summary>
    /// Meant to run once. The save-timer Tick handler and the other event handlers are attached
    /// here, so running it again would stack duplicate handlers.
    /// </summary>
    void BuildSoundboard() {
        soundLibrary = new(Path.Combine(Store.Root, "Sonidos"));
        try { soundBook = soundLibrary.Load(); }
        catch (Exception ex) { soundReadFailed = true; soundMessage.Text = "No se pudo cargar la biblioteca. Se conserva el archivo original. " + ex.Message; }
        var panel = new StackPanel { Margin = new Thickness(0, 8, 16, 16) };
        this.soundPanel.Children.Add(panel);
        var actions = new WrapPanel();
        actions.Children.Add(SoundButton("Agregar audios", ImportSounds, true));
        var stop = Btn("Detener todos", StopAllSounds); stop.ToolTip = "Ctrl + Alt + Shift + Espacio"; actions.Children.Add(stop);
        // Restores the last deleted clip. The insert index is capped at the current count, so if
        // the list has shrunk (for example, removed at 5 and now only 3 clips), the clip goes at
        // the end.
        actions.Children.Add(Btn("Deshacer última eliminación", () => {
            if (soundUndo == null) return;
            soundBook.Clips.Insert(Math.Min(soundUndoIndex, soundBook.Clips.Count), soundUndo); soundUndo = null;
            SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
        }));
        panel.Children.Add(actions);
        var control = new StackPanel();
        control.Children.Add(SoundText("CONTROL DE SONIDOS", 11, "#AD9AC8", true));
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = soundBook.Master * 100, Width = 220, Margin = new Thickness(10, 0, 15, 10) };
        var value = SoundText($"{volume.Value:0} %", 13);
        row.Children.Add(SoundText("Volumen general", 13));
        row.Children.Add(volume); row.Children.Add(value);
        // Master is stored as 0–1, the slider as 0–100. Restarting the timer on every change
        // debounces saving, so a drag writes the library once after it stops, while the volume of
        // live players updates right away.
        volume.ValueChanged += (_, _) => { soundBook.Master = volume.Value / 100; value.Text = $"{volume.Value:0} %"; ApplySoundVolumes(); soundSaveTimer.Stop(); soundSaveTimer.Start(); };
        var overlap = new CheckBox { Content = "Permitir sonidos simultáneos", IsChecked = soundBook.Overlap, Foreground = B("#EDEAF5"), Margin = new Thickness(20, 0, 0, 10) };
        // Turning overlap off stops everything now playing, so no more than one sound plays from
        // then on.
        overlap.Checked += (_, _) => { soundBook.Overlap = true; SaveSoundBook(); }; overlap.Unchecked += (_, _) => { soundBook.Overlap = false; StopAllSounds(); SaveSoundBook(); };
        row.Children.Add(overlap); control.Children.Add(row); panel.Children.Add(SoundBox(control));
        var tips = new Expander { Header = "Cómo hacer que se escuchen en OBS / Streamlabs", Foreground = B("#C5AFE4"), Margin = new Thickness(0, 16, 0, 12) };
        tips.Content = new TextBlock { Text = "Los sonidos se reproducen por la salida de audio predeterminada de Windows. Si tu escena captura Audio del escritorio de esa salida, también se escucharán en el stream. Si usás captura de audio por aplicación, agregá Órbita Stream como fuente de audio de aplicación cuando esté reproduciendo un sonido. Usá una sola ruta para evitar eco. Probá con una grabación corta y verificá el mezclador: estar conectado por WebSocket no envía audio por sí solo.\n\nPodés importar varios MP3 o WAV propios juntos con Agregar audios. La reproducción es local y no necesita Internet.", TextWrapping = TextWrapping.Wrap, Foreground = B("#A9A1BA"), Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(tips);
        panel.Children.Add(soundMessage);
        var search = new WrapPanel();
        search.Children.Add(SoundText("Buscar", 12, "#EDEAF5"));
        soundSearch.Margin = new Thickness(12, 0, 0, 14); search.Children.Add(soundSearch);
        soundSearch.TextChanged += (_, _) => RenderSoundPads();
        var order = new CheckBox { Content = "Ordenar botones", Foreground = B("#EDEAF5"), Margin = new Thickness(18, 8, 0, 10), ToolTip = "Mostrá los controles para cambiar de lugar los audios. El orden se guarda automáticamente." };
        order.Checked += (_, _) => { soundOrdering = true; RenderSoundPads(); }; order.Unchecked += (_, _) => { soundOrdering = false; RenderSoundPads(); };
        search.Children.Add(order);
        panel.Children.Add(search);
        panel.Children.Add(soundPads);
        // The tick stops the timer first so each debounced save happens once rather than
        // repeating.
        soundSaveTimer.Tick += (_, _) => { soundSaveTimer.Stop(); SaveSoundBook(); };
        RenderSoundPads();
    }

    /// <summary>
    /// Pending schedule edits are saved before the body is cleared. soundPanel is detached first
    /// because a WPF element can have only one parent.
    /// </summary>
    void ShowSoundboard() {
        if (scheduleEditors.Count > 0) SaveGrid();
        SelectNav("Sonidos"); body.Children.Clear(); PageHeading("Sonidos para el stream.", "Una reacción, en el momento justo.");
        Detach(soundPanel); soundPanel.Visibility = Visibility.Visible;
        body.Children.Add(soundPanel); RenderSoundPads();
    }

    /// <summary>
    /// Only collapses the panel; players keep playing and hotkeys stay registered.
    /// </summary>
    void HideSoundboard() => soundPanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Rebuilds every card from scratch. soundPlayLabels is cleared too, so only clips that pass
    /// the filter have labels, and PlaySound and StopSound update a label only when one exists.
    /// </summary>
    void RenderSoundPads() {
        soundPads.Children.Clear();
        soundPlayLabels.Clear();
        // The match uses es-AR rules and ignores case and accents, so "cancion" finds "Canción".
        // An empty search matches every clip.
        foreach (var clip in soundBook.Clips.Where(c => CultureInfo.GetCultureInfo("es-AR").CompareInfo.IndexOf(c.Name, soundSearch.Text.Trim(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)) {
            var card = new StackPanel();
            if (soundOrdering) {
                // The index comes from the full list, not the filtered one, so the move buttons
                // and the "Lugar" text stay correct while a search is active.
                int index = soundBook.Clips.IndexOf(clip);
                var controls = new WrapPanel();
                foreach (var (label, destination, help) in new[] {
                    ("«", 0, "Poner primero"), ("←", index - 1, "Mover un lugar antes"),
                    ("→", index + 1, "Mover un lugar después"), ("»", soundBook.Clips.Count - 1, "Poner último")
                }) {
                    var b = Btn(label, () => MoveSound(clip, destination));
                    b.ToolTip = help; AutomationProperties.SetName(b, help); b.FontSize = 17; b.Padding = new(10, 2, 10, 2); b.MinHeight = 30; b.Margin = new(0, 0, 6, 6);
                    // A button is disabled when its target is out of range or equals the current
                    // place. For the first clip (index 0), « targets 0 and ← targets −1, so both
                    // are disabled.
                    b.IsEnabled = destination >= 0 && destination < soundBook.Clips.Count && destination != index;
                    controls.Children.Add(b);
                }
                card.Children.Add(SoundText($"Lugar {index + 1} de {soundBook.Clips.Count}", 11, "#C5AFE4"));
                card.Children.Add(controls);
            }
            var play = Btn("", () => PlaySound(clip.Id));
            play.Margin = new Thickness(0, 0, 0, 10); play.Padding = new(12); play.MinHeight = 104; play.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            play.Background = B(clip.Color);
            var inner = new StackPanel();
            var title = SoundText("▶  " + clip.Name, 16, "#FFFFFF", true);
            title.Tag = "UserText"; title.TextWrapping = TextWrapping.Wrap; inner.Children.Add(title);
            var key = SoundText(ShortcutText(clip.Shortcut), 10, "#F0E8FF");
            key.Margin = new Thickness(0, 10, 0, 0); inner.Children.Add(key);
            play.Content = inner; card.Children.Add(play);
            var actions = new WrapPanel();
            var edit = Btn("Editar", () => EditSound(clip)); edit.FontSize = 12; edit.MinHeight = 32; edit.Padding = new(12, 5, 12, 5); actions.Children.Add(edit);
            card.Children.Add(actions);
            // A hotkey problem takes priority over the playing state, which in turn takes priority
            // over "Listo".
            var state = SoundText(soundKeyIssues.GetValueOrDefault(clip.Id, soundPlayers.ContainsKey(clip.Id) ? "Reproduciendo…" : "Listo"), 11, "#B6A8C9");
            state.TextWrapping = TextWrapping.Wrap; card.Children.Add(state); soundPlayLabels[clip.Id] = state;
            var border = SoundBox(card); border.Width = 250; border.Padding = new(14); border.Margin = new(0, 0, 14, 14); border.BorderBrush = B(clip.Color);
            soundPads.Children.Add(border);
        }
    }

    /// <summary>
    /// Removing and then inserting at destination leaves the clip at exactly that final index. With
    /// A,B,C, moving A to 2 gives B,C and then B,C,A.
    /// </summary>
    void MoveSound(SoundClip clip, int destination) {
        int origin = soundBook.Clips.IndexOf(clip);
        if (soundReadFailed || origin < 0) return;
        // Since origin was found, the list is non-empty and Count − 1 is at least 0.
        destination = Math.Clamp(destination, 0, soundBook.Clips.Count - 1);
        if (origin == destination) return;
        soundBook.Clips.RemoveAt(origin); soundBook.Clips.Insert(destination, clip);
        // Hotkeys must be re-registered because their ids are 1000 plus the clip's list index, and
        // reordering changes that mapping.
        SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
    }

    /// <summary>
    /// Skipped after a failed load so an unread library file is not overwritten with an empty or
    /// partial book.
    /// </summary>
    void SaveSoundBook() {
        if (soundReadFailed) return;
        try { soundLibrary!.Save(soundBook); }
        catch (Exception ex) { soundMessage.Text = "No se pudo guardar la biblioteca: " + ex.Message; }
    }

    /// <summary>
    /// Opens the URL in the default handler only for https on the one host checked; any other URL
    /// is ignored silently.
    /// </summary>
    void OpenSoundSite(string url) {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "www.myinstants.com") {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { soundMessage.Text = ex.Message; }
        }
    }

    void PlaySound(string id) {
        var clip = soundBook.Clips.FirstOrDefault(c => c.Id == id); if (clip == null) return;
        try {
            string path = soundLibrary!.AudioPath(clip.File);
            if (!File.Exists(path)) throw new IOException("No se encontró el archivo. Usá Editar → Reemplazar audio.");
            // Without overlap every sound stops. With overlap only this clip's own player stops,
            // so triggering the same clip again restarts it.
            if (!soundBook.Overlap) StopAllSounds(); else StopSound(id);
            // The cap is checked after stopping, so restarting a clip that is already playing
            // never counts against the eight.
            if (soundPlayers.Count >= 8) throw new IOException("Ya hay ocho sonidos reproduciéndose. Detenelos antes de agregar otro.");
            var player = new MediaPlayer(); soundPlayers[id] = player;
            // The master and clip volumes multiply, and the result is clamped to MediaPlayer's 0–1
            // range: 0.8 × 1.5 = 1.2 becomes 1.
            player.Volume = Math.Clamp(soundBook.Master * clip.Volume, 0, 1);
            // On end or failure the player is removed and closed, which frees its slot under the
            // cap and resets the label.
            player.MediaEnded += (_, _) => { StopSound(id); soundMessage.Text = ""; };
            player.MediaFailed += (_, e) => { StopSound(id); soundMessage.Text = "No se pudo reproducir: " + e.ErrorException?.Message; };
            player.Open(new Uri(path)); player.Play();
            if (soundPlayLabels.TryGetValue(id, out var state)) state.Text = "Reproduciendo…";
        } catch (Exception ex) { soundMessage.Text = ex.Message; }
    }

    /// <summary>
    /// Safe to call for an id that isn't playing. The label falls back to any hotkey issue, or else
    /// "Listo".
    /// </summary>
    void StopSound(string id) {
        if (soundPlayers.Remove(id, out var player)) { player.Stop(); player.Close(); }
        if (soundPlayLabels.TryGetValue(id, out var state)) state.Text = soundKeyIssues.GetValueOrDefault(id, "Listo");
    }

    /// <summary>
    /// Takes a snapshot of the keys because StopSound removes entries from soundPlayers during the
    /// loop.
    /// </summary>
    void StopAllSounds() { foreach (var id in soundPlayers.Keys.ToArray()) StopSound(id); }
    /// <summary>
    /// Reapplies the current master volume to players already running; players whose clip no longer
    /// exists are left alone.
    /// </summary>
    void ApplySoundVolumes() { foreach (var pair in soundPlayers) { var clip = soundBook.Clips.FirstOrDefault(c => c.Id == pair.Key); if (clip != null) pair.Value.Volume = Math.Clamp(soundBook.Master * clip.Volume, 0, 1); } }

    /// <summary>
    /// Each selected file is handled on its own. A failure is recorded with the file name and the
    /// loop moves on to the next file.
    /// </summary>
    void ImportSounds() {
        if (soundReadFailed) return;
        var dialog = new OpenFileDialog { Filter = "Audios MP3 o WAV|*.mp3;*.wav", Multiselect = true, Title = "Agregar audios a Órbita Stream" };
        if (dialog.ShowDialog(this) != true) return;
        int imported = 0, duplicate = 0; var errors = new List<string>();
        foreach (var source in dialog.FileNames) {
            try {
                // The limit is checked per file, so a large batch adds clips up to 200 and the
                // remaining files are reported as errors.
                if (soundBook.Clips.Count >= 200) throw new IOException("La biblioteca admite hasta 200 sonidos.");
                var copied = soundLibrary!.CopyAudio(source);
                // A file counts as a duplicate when the hash returned by CopyAudio matches an
                // existing clip's hash; duplicates are counted, not added.
                if (soundBook.Clips.Any(c => c.Hash == copied.Item2)) { duplicate++; continue; }
                // The name is the file name with underscores turned into spaces, and the colour
                // cycles through the palette by the current clip count.
                soundBook.Clips.Add(new SoundClip { Name = Path.GetFileNameWithoutExtension(source).Replace('_', ' ').Trim(), File = copied.Item1, Hash = copied.Item2, Color = SoundLibrary.Colors[soundBook.Clips.Count % SoundLibrary.Colors.Length] });
                imported++;
            } catch (Exception ex) { errors.Add(Path.GetFileName(source) + ": " + ex.Message); }
        }
        // Saving, hotkey registration and rendering happen once for the whole batch, not once per
        // file.
        SaveSoundBook(); RegisterSoundHotkeys(); RenderSoundPads();
        soundMessage.Text = $"{imported} audios agregados · {duplicate} repetidos" + (errors.Count > 0 ? "\n" + string.Join("\n", errors) : "");
    }

    void UnregisterSoundHotkeys() { foreach (var id in soundHotkeys.Keys.ToArray()) UnregisterHotKey(hwnd, id); soundHotkeys.Clear(); }
    /// <summary>
    /// Needs a window handle. Every hotkey is registered again from scratch and the previous issues
    /// are cleared.
    /// </summary>
    void RegisterSoundHotkeys() {
        if (hwnd == IntPtr.Zero || soundReadFailed) return;
        UnregisterSoundHotkeys(); soundKeyIssues.Clear();
        // Id 999 is Ctrl+Alt+Shift+Space: 7 combines Alt (1), Control (2) and Shift (4), 0x4000 is
        // no-repeat and 0x20 is the Space key.
        if (RegisterHotKey(hwnd, 999, 7 | 0x4000, 0x20)) soundHotkeys[999] = "stop-all"; else soundMessage.Text = "El atajo para Detener todos está ocupado. Usá el botón.";
        for (int i = 0; i < soundBook.Clips.Count; i++) {
            // A Key of 0 means the clip has no shortcut.
            var clip = soundBook.Clips[i]; if (clip.Shortcut.Key == 0) continue;
            // A shortcut that matches one of the app's own registered shortcuts is never
            // registered and is reported as taken.
            bool appShortcut = registeredShortcuts.Values.Any(s => s.Key == clip.Shortcut.Key && s.Modifiers == clip.Shortcut.Modifiers);
            // Clip hotkey ids are 1000 plus the list index. A last Win32 error of 5 (access
            // denied) gets its own message; any other failure is reported as a busy shortcut.
            if (appShortcut || !RegisterHotKey(hwnd, 1000 + i, clip.Shortcut.Modifiers | 0x4000, clip.Shortcut.Key))
                soundKeyIssues[clip.Id] = !appShortcut && Marshal.GetLastWin32Error() == 5 ? "Windows bloqueó el atajo · Usá el botón" : "Atajo ocupado · Cambialo en Editar";
            else soundHotkeys[1000 + i] = clip.Id;
        }
        // Re-renders only while the page is shown, so new hotkey issues appear on the cards.
        if (activePage == "Sonidos") RenderSoundPads();
    }
}
