/*
 * Builds and runs the feature that saves the last stretch of the broadcast as a video through the
 * OBS replay buffer. It provides the duration editor, buffer start and check, clip saving and the
 * floating notice window. HandReplay is built with a request delegate bound to the current
 * connection, so a reconnect or shutdown aborts any OBS call still in flight. The handPending and
 * handBufferBusy flags stop a new video operation from starting while one is running. All status
 * text goes through HandStatus, which updates every visible label, the notice and the table
 * buttons, and appends to the diagnostic log.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

public partial class StreamApp : Window {
    /// <summary>
    /// Inclusive range check after an integer parse. For 15–600, "600" passes and "601" fails, and
    /// text like "abc" fails at the parse. When the number is out of range the out value still
    /// holds it, but the result is false.
    /// </summary>
    static bool IntInRange(string text, int min, int max, out int value) => int.TryParse(text, out value) && value >= min && value <= max;
    /// <summary>
    /// Both text boxes start from the saved settings. When allowObsApply is false, the hint text
    /// switches to the Streamlabs wording and the OBS apply button is left out.
    /// </summary>
    UIElement HandDurationControls(bool allowObsApply = true) {
        var panel = new StackPanel();

        var row = new WrapPanel();
        var before = new TextBox { Text = settings.HandBeforeSeconds.ToString(), Width = 125 };
        var reaction = new TextBox { Text = settings.HandReactionSeconds.ToString(), Width = 125 };
        var beforeField = (FrameworkElement)Field("ANTES DEL CLIC · SEGUNDOS (15–600)", before); beforeField.Margin = new Thickness(0, 0, 20, 12);
        row.Children.Add(beforeField);
        row.Children.Add(Field("REACCIÓN · SEGUNDOS (0–60)", reaction));
        panel.Children.Add(row);

        before.Style = (Style)Resources[typeof(TextBox)];
        reaction.Style = (Style)Resources[typeof(TextBox)];
        TextBlock summary = T(HandDurationSummary, 13);
        panel.Children.Add(summary);
        // Either field's edit checks both fields together, so settings change only when the pair
        // is valid. The change stays in memory here; nothing is written to disk until Save runs
        // from the save button or from ApplyHandDuration.
        before.TextChanged += (_, _) => {
            if (!IntInRange(before.Text, 15, 600, out int candidateBefore) || !IntInRange(reaction.Text, 0, 60, out int candidateReaction)) { summary.Text = "Ingresá valores enteros válidos antes de aplicar."; return; }
            settings.HandBeforeSeconds = candidateBefore;
            settings.HandReactionSeconds = candidateReaction;
            summary.Text = HandDurationSummary;
            feedback.Text = "Duración preparada. Aplicala en OBS para conservarla.";
        };
        // Same as the handler above, so editing either box revalidates the pair.
        reaction.TextChanged += (_, _) => {
            if (!IntInRange(before.Text, 15, 600, out int candidateBefore) || !IntInRange(reaction.Text, 0, 60, out int candidateReaction)) { summary.Text = "Ingresá valores enteros válidos antes de aplicar."; return; }
            settings.HandBeforeSeconds = candidateBefore;
            settings.HandReactionSeconds = candidateReaction;
            summary.Text = HandDurationSummary;
            feedback.Text = "Duración preparada. Aplicala en OBS para conservarla.";
        };
        panel.Children.Add(T(allowObsApply
            ? "Aplicar duración en OBS guarda la suma y reinicia solo el búfer si hace falta. Al reiniciarlo se pierde el historial anterior y hay que volver a acumular el tiempo elegido. La transmisión y la grabación normal continúan."
            : "En Streamlabs estos valores son una referencia: configurá la suma manualmente en su búfer. El clip automático de la botonera solo está integrado con OBS Studio.", 12));

        var actions = new WrapPanel();
        actions.Children.Add(Btn("Guardar en Stream", () => {
            // Each field is checked separately so the message names the bad one. For example, 30
            // and 10 are saved and the message reports 40 seconds.
            if (!IntInRange(before.Text, 15, 600, out int nextBefore)) { feedback.Text = "El tiempo anterior debe ser un número entero de 15 a 600 segundos."; return; }
            if (!IntInRange(reaction.Text, 0, 60, out int nextReaction)) { feedback.Text = "La reacción debe ser un número entero de 0 a 60 segundos."; return; }
            settings.HandBeforeSeconds = nextBefore;
            settings.HandReactionSeconds = nextReaction;
            Save();
            feedback.Text = "Duración guardada. El botón y los atajos usan " + (nextBefore + nextReaction).ToString() + " segundos.";
        }));
        // Settings are not written here. ApplyHandDuration stores them only after OBS accepts the
        // new duration.
        if (allowObsApply) actions.Children.Add(Btn("Aplicar duración en OBS", () => {
            if (!IntInRange(before.Text, 15, 600, out int nextBefore)) { feedback.Text = "El tiempo anterior debe ser un número entero de 15 a 600 segundos."; return; }
            if (!IntInRange(reaction.Text, 0, 60, out int nextReaction)) { feedback.Text = "La reacción debe ser un número entero de 0 a 60 segundos."; return; }
            ApplyHandDuration(nextBefore, nextReaction);
        }));
        StyleHandButtons(actions);
        panel.Children.Add(actions);
        return panel;
    }

    /// <summary>
    /// Because this is async void, every failure must be caught inside; the catch block turns any
    /// exception into an error status. It refuses to start while a save or another buffer operation
    /// is running.
    /// </summary>
    async void ApplyHandDuration(int before, int after) {
        if (handPending || handBufferBusy) {
            feedback.Text = "Esperá que termine la operación de video.";
            return;
        }
        handBufferBusy = true;
        HandStatus("Aplicando duración en OBS…", "Aplicando…", "pending");
        ShowHandNotice();
        try {
            // A Streamlabs connection is rejected even when connected, because only OBS Studio's
            // replay buffer is driven here.
            if (obs?.Connected != true || obs is StreamlabsConnection) throw new IOException("Conectá OBS Studio para aplicar el tiempo.");
            ObsConnection current = obs;
            // The delegate captures the connection in use at the start. Each request checks that
            // obs is still that same object and still connected, so a reconnect partway through
            // fails the operation instead of sending the rest to a new session.
            var service = new HandReplay(async (type, data) => {
                if (!ReferenceEquals(obs, current) || !current.Connected) throw new IOException("Cambió la conexión con OBS. Volvé a aplicar el tiempo.");
                HandLog("Duración " + type);
                return await current.Request(type, data);
            }, null, null, before, after);
            // The returned flag reports whether the buffer had to restart, which only changes the
            // status wording.
            bool restarted = await service.ApplyDuration();
            // Local settings follow OBS only after ApplyDuration succeeds, so a failed request
            // leaves the stored durations as they were.
            settings.HandBeforeSeconds = before;
            settings.HandReactionSeconds = after;
            // The save error is rewrapped because OBS already runs the new duration; the message
            // tells the user that only the local preference was not stored.
            try { Save(); } catch (Exception ex) { throw new IOException("OBS ya usa la nueva duración, pero no se pudo guardar la preferencia en Stream: " + ex.Message, ex); }
            // A positive result means the restarted buffer has not yet gathered the chosen
            // history, and the wait is reported in seconds.
            int waiting = await service.SecondsUntilReady();
            HandStatus(
                "Duración aplicada: " + HandDurationSummary + ". " + (restarted ? "Se reinició solo el búfer. " : "") +
                (waiting > 0 ? "Faltan " + waiting + " segundos de historial." : "Búfer listo."),
                HandLabel, "ready");
            ShowHandNotice();
            if (activePage == "Momentos") MomentsPage();
        } catch (Exception ex) {
            HandStatus("No se pudo completar la configuración: " + ex.Message, "Error · ver", "error");
            ShowHandNotice();
        } finally {
            handBufferBusy = false;
            // Calling HandStatus again with the current text recomputes the table buttons' enabled
            // state now that the busy flag is cleared. This is skipped once the app is closing.
            if (!handClosing.IsCancellationRequested) HandStatus(handStatus);
        }
    }

    /// <summary>
    /// Each line is a round-trip ("O") timestamp followed by the text. All errors are swallowed so
    /// diagnostics can never break a video operation.
    /// </summary>
    void HandLog(string value) {
        try {
            Directory.CreateDirectory(Store.Root);
            File.AppendAllText(Path.Combine(Store.Root, "diagnostico-manos.txt"), DateTimeOffset.Now.ToString("O") + " " + value + Environment.NewLine);
        } catch { }
    }
    /// <summary>
    /// Only direct Button children are restyled; nested panels are not walked.
    /// </summary>
    void StyleHandButtons(Panel panel) {
        foreach (UIElement elem in panel.Children) if (elem is Button b) {
            b.Style = (Style)Resources[typeof(Button)]; b.Foreground = B("#ECE8F6"); b.Background = B("#292336");
            b.FontSize = 11; b.Height = 34; b.MinHeight = 34; b.Padding = new Thickness(9, 5, 9, 5); b.Margin = new Thickness(0, 8, 6, 0);
        }
    }
    /// <summary>
    /// The window is built once and reused; later calls only refresh its text and border. Its
    /// Closed handler clears the fields so the next call builds a new one. Nothing is shown once
    /// the app is closing.
    /// </summary>
    void ShowHandNotice() {
        if (handClosing.IsCancellationRequested) return;
        if (handNotice == null) {
            // The width of 440 and the offset of 458 place the window 18 pixels from the right
            // edge of the work area and 20 below its top. ShowActivated is false, so it does not
            // take focus from the game.
            Rect work = SystemParameters.WorkArea;
            handNotice = new Window {
                Title = "Órbita Stream · Video de mano", Width = 440, Height = 220, Left = work.Right - 458, Top = work.Top + 20,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
                Topmost = true, AllowsTransparency = true, Background = Brushes.Transparent
            };
            var container = new DockPanel { Margin = new Thickness(16) };
            handNoticeBorder = new Border { Background = B("#191D28"), BorderBrush = B("#B598EA"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Child = container };
            handNotice.Content = handNoticeBorder;
            var buttons = new WrapPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            container.Children.Add(buttons);
            buttons.Children.Add(Btn("Ver videos", () => {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Show(); Activate();
                OpenHandVideos();
            }));
            // Copies the current status followed by the whole diagnostic log, or a placeholder
            // line when the log file does not exist.
            buttons.Children.Add(Btn("Copiar detalle", () => Clipboard.SetText(handStatus + Environment.NewLine + (File.Exists(Path.Combine(Store.Root, "diagnostico-manos.txt")) ? File.ReadAllText(Path.Combine(Store.Root, "diagnostico-manos.txt")) : "Sin registro de diagnóstico"))));
            buttons.Children.Add(Btn("Guía OBS", () => ShowHandGuide()));
            buttons.Children.Add(Btn("Cerrar aviso", handNotice.Close));
            StyleHandButtons(buttons);
            handNoticeText = new TextBlock { Text = handStatus, Foreground = B("#ECE8F6"), TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
            container.Children.Add(new ScrollViewer { Content = handNoticeText, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            AttachOverlay(handNotice, nint.Zero, false);
            // Clearing these references is what lets RefreshHandNotice skip updates and lets
            // ShowHandNotice rebuild the window.
            handNotice.Closed += (_, _) => { handNotice = null; handNoticeText = null; handNoticeBorder = null; };
            handNotice.Show();
        }
        RefreshHandNotice();
    }
    /// <summary>
    /// The border colour follows the phase: green for "ok", red for "error", purple for anything
    /// else, including pending and ready.
    /// </summary>
    void RefreshHandNotice() {
        if (handNoticeText != null) handNoticeText.Text = handStatus;
        if (handNoticeBorder != null) handNoticeBorder.BorderBrush = B(handPhase == "ok" ? "#55E6BD" : handPhase == "error" ? "#FF7D90" : "#B598EA");
    }
    string HandClipPath => Path.Combine(Store.Root, "Momentos", "videos-manos.json");
    /// <summary>
    /// Used by saving and buffer preparation; it takes the durations from the current settings.
    /// Each request also fails once handClosing is cancelled. Requests are logged at start, on
    /// success with elapsed milliseconds and the raw JSON reply, and on error. Errors are rethrown
    /// prefixed with the request type.
    /// </summary>
    HandReplay HandService() {
        if (obs?.Connected != true || obs is StreamlabsConnection) throw new IOException("Guardá esta mano requiere OBS Studio conectado.");
        var connection = obs;
        return new HandReplay(async (type, data) => {
            if (handClosing.IsCancellationRequested || !ReferenceEquals(obs, connection) || !connection.Connected)
                throw new IOException("Cambió o se cerró la conexión con OBS. La mano pendiente fue cancelada.");
            var watch = Stopwatch.StartNew();
            HandLog("Inicio " + type);
            try {
                var result = await connection.Request(type, data);
                HandLog("OK " + type + " " + watch.ElapsedMilliseconds + " ms " + result.GetRawText());
                return result;
            } catch (Exception ex) {
                HandLog("ERROR " + type + " " + ex.Message);
                throw new IOException("OBS · " + type + ": " + ex.Message, ex);
            }
        }, null, null, settings.HandBeforeSeconds, settings.HandReactionSeconds);
    }
    /// <summary>
    /// A missing file, or JSON that deserializes to null, yields an empty list. A malformed file
    /// throws to the caller.
    /// </summary>
    List<HandClip> HandClips() => File.Exists(HandClipPath) ? JsonSerializer.Deserialize<List<HandClip>>(File.ReadAllText(HandClipPath)) ?? new() : new();
    /// <summary>
    /// A null button or phase keeps the previous value, so callers can pass only a message. Every
    /// call also reapplies the table buttons' enabled state from the two busy flags.
    /// </summary>
    void HandStatus(string value, string button = null, string phase = null) {
        handStatus = value;
        if (button != null) handButtonText = button;
        if (phase != null) handPhase = phase;
        if (handStatusLabel != null) handStatusLabel.Text = value;
        feedback.Text = value;
        if (handGuideStatus != null) handGuideStatus.Text = value;
        HandLog("Estado " + handPhase + " " + value);
        RefreshHandNotice();
        foreach (var item in tableBadges.Values) if (item.HandButton != null) {
            item.HandButton.IsEnabled = !handPending && !handBufferBusy;
            item.HandButton.Content = handButtonText;
            // Table button colours follow the phase: green for "ok", red for "error", dark
            // otherwise.
            item.HandButton.Background = B(handPhase == "ok" ? "#197E68" : handPhase == "error" ? "#853647" : "#292336");
            item.HandButton.ToolTip = value;
        }
    }
    /// <summary>
    /// Async void, so every outcome is handled in the catch blocks. The table, when given, only
    /// supplies the title stored with the clip and passed to registration.
    /// </summary>
    async void SaveHand(StreamWindow table = null) {
        if (handPending || handBufferBusy) {
            feedback.Text = "Esperá a que termine la operación de video pendiente.";
            return;
        }
        handPending = true;
        HandStatus("Preparando video de la salida al aire…", "Preparando…", "pending");
        ShowHandNotice();
        try {
            var service = HandService();
            // The callback gets the remaining reaction seconds while OBS keeps recording after the
            // click, and 0 once it is waiting for the saved file. Cancelling handClosing aborts
            // the wait.
            string original = await service.Save(seconds => HandStatus(seconds > 0
                    ? "Incluyendo tu reacción: " + seconds + " s. Después se guardará en Capturas."
                    : "OBS está guardando el video. Esperando confirmación del archivo…",
                seconds > 0 ? "Reacción " + seconds + "s" : "Guardando…"),
                handClosing.Token);
            lastHandSource = original;
            // The clip list is written to a .tmp file and then moved over the real file, so an
            // interrupted write never leaves a half-written list. A failure here is only logged
            // and does not stop the video from being added to Capturas.
            try {
                var clips = HandClips(); clips.Add(new HandClip { Path = original, Table = table?.Title ?? "Salida al aire" });
                Directory.CreateDirectory(Path.GetDirectoryName(HandClipPath));
                string temporary = HandClipPath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(clips)); File.Move(temporary, HandClipPath, true);
            } catch (Exception ex) { HandLog("Referencia OBS: " + ex.Message); }
            HandStatus("OBS confirmó el video. Incorporando a Capturas…", "Biblioteca…");
            try {
                // If registration fails, the status still gives the path OBS wrote, so the file
                // can be found by hand.
                var item = await RegisterHandVideo(original, table, true);
                HandStatus("VIDEO GUARDADO en Capturas > Videos.\n" + item.File, "Guardado ✓", "ok");
            } catch (Exception ex) {
                HandStatus("OBS guardó el video en " + original + ". No se pudo incorporar a Capturas: " + ex.Message, "Revisar video", "error");
            }
            ShowHandNotice();
        } catch (OperationCanceledException) {
            if (!handClosing.IsCancellationRequested) {
                HandStatus("Guardado cancelado.", "Cancelado", "error");
                ShowHandNotice();
            }
        } catch (Exception ex) {
            if (!handClosing.IsCancellationRequested) {
                HandStatus("NO SE CONFIRMÓ EL VIDEO.\n" + ex.Message, "Error · ver", "error");
                ShowHandNotice();
            }
        } finally {
            // Clearing handPending before the final HandStatus re-enables the table buttons. The
            // Momentos page is rebuilt only when visible, and a rebuild error is appended to the
            // feedback text instead of being thrown.
            handPending = false;
            if (!handClosing.IsCancellationRequested) {
                HandStatus(handStatus);
                if (activePage == "Momentos") {
                    try { MomentsPage(); } catch (Exception ex) { feedback.Text = handStatus + " | Lista: " + ex.Message; }
                }
            }
        }
    }

    /// <summary>
    /// When start is false it only asks how many seconds of history are still missing. If another
    /// operation is busy it returns without any message, unlike the save and apply paths.
    /// </summary>
    async void PrepareHandBuffer(bool start = true) {
        if (handPending || handBufferBusy) return;
        handBufferBusy = true;
        HandStatus(start ? "Comprobando el perfil de OBS e iniciando el búfer…" : "Consultando el estado del búfer…", start ? "Iniciando…" : "Consultando…", "pending");
        ShowHandNotice();
        try {
            var service = HandService();
            if (start) await service.Prepare();
            // A result of 0 means the buffer already holds the chosen seconds before the click.
            int waiting = await service.SecondsUntilReady();
            HandStatus(waiting == 0
                ? "Búfer listo: " + settings.HandBeforeSeconds + " segundos anteriores + " + settings.HandReactionSeconds + " de reacción."
                : "Búfer acumulando video. Faltan " + waiting + " segundos para disponer de los " + settings.HandBeforeSeconds + " anteriores.", HandLabel, "ready");
            ShowHandNotice();
        } catch (Exception ex) {
            HandStatus("Búfer no disponible. " + ex.Message, "Error · ver", "error");
            ShowHandNotice();
        } finally {
            handBufferBusy = false;
            if (!handClosing.IsCancellationRequested) HandStatus(handStatus);
        }
    }
    /// <summary>
    /// The Streamlabs provider gets its own panel and returns early. Otherwise the card is built
    /// fresh and appended to the page body.
    /// </summary>
    void HandControls() {
        if (settings.Provider == "Streamlabs Desktop") { StreamlabsHandControls(); return; }
        var panel = new StackPanel(); panel.Children.Add(T("Guardá esta mano", 20));
        var guideButton = Btn("Configurar videos de manos · paso a paso", ShowHandGuide); guideButton.Background = B("#65409A"); panel.Children.Add(guideButton);
        panel.Children.Add(HandDurationControls());
        panel.Children.Add(T(HandDurationSummary + ". Guarda la salida Programa de OBS, con las mesas, cámara y overlays que salen al aire. Los paneles de control y la vista previa no forman parte de esa salida, salvo que tu propia escena los muestre con una captura de pantalla. El video aparece en Capturas > Videos.", 12));
        panel.Children.Add(T("Habilitá Búfer de repetición una vez en OBS. Elegí los tiempos arriba y usá Aplicar duración en OBS. Si reinicia el búfer se borra el historial y hay que esperar nuevamente el tiempo anterior elegido.", 12));
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Iniciar búfer OBS", () => PrepareHandBuffer(true)));
        actions.Children.Add(Btn("Comprobar búfer", () => PrepareHandBuffer(false)));
        // The label shows only the seconds before the click, and the enabled state is a snapshot
        // taken when the page is built. HandStatus updates the table buttons, not this one.
        var save = Btn("Guardá esta mano · " + settings.HandBeforeSeconds + " s", () => SaveHand()); save.IsEnabled = !handPending && !handBufferBusy; actions.Children.Add(save);
        panel.Children.Add(actions);
        handStatusLabel = T(handStatus, 12);
        panel.Children.Add(handStatusLabel);
        panel.Children.Add(Btn("Ver videos en Capturas", OpenHandVideos));
        panel.Children.Add(Btn("Recuperar videos anteriores de OBS", () => RecoverHandVideos()));
        body.Children.Add(Card("Videos de manos", "Salida al aire · biblioteca de Capturas", panel));
    }
    /// <summary>
    /// Picks the guide that matches the configured provider.
    /// </summary>
    void ShowHandGuide() { if (settings.Provider == "Streamlabs Desktop") ShowStreamlabsRecordingGuide(); else ShowObsHandGuide(); }

}
