/*
 * Builds the tournament grid page for the current session and keeps its editable rows in
 * scheduleEditors. Actions that change a tournament first call SaveGrid, which reads every row
 * back and throws on the first invalid one, so typed edits are stored or the action stops before
 * anything changes. RefreshGrid then rebuilds the summary pills and the rows from settings. Each
 * row's status button moves a tournament between Por abrir, Jugando, Cobré and Afuera, and Cobré
 * goes through the result dialog that sets cash and place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

public partial class StreamApp : Window
{
    void SchedulePage()
    {
        BeginWorkspacePage("Grilla de torneos", "Tus torneos de la sesión.", "Cargá la grilla, marcá cada torneo al empezar y al terminar. La vista para OBS se actualiza con cada cambio guardado.");
        string? PickImage(string title) { var dialog = new OpenFileDialog { Title = title, Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp" }; return dialog.ShowDialog(this) == true ? dialog.FileName : null; }
        var load = new StackPanel();
        var add = new WrapPanel();
        // Saving before adding keeps unsaved edits in the existing rows when RefreshGrid rebuilds
        // them.
        add.Children.Add(Btn("Agregar torneo", () => { SaveGrid(); settings.Tournaments.Add(new Tournament { SessionId = settings.CurrentSessionId }); Save(); RefreshGrid(); }));
        add.Children.Add(Btn("Subir imagen", () => { var path = PickImage("Subir imagen de la grilla"); if (path != null) Run(() => ImportImage(path)); }));
        load.Children.Add(add);
        var paste = new TextBox { AcceptsReturn = true, Height = 90, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = "Pegá la grilla copiada de la sala o de una planilla" };
        load.Children.Add(Field("PEGAR TEXTO DE LA GRILLA", paste));
        load.Children.Add(Btn("Importar filas reconocidas", () => { if (string.IsNullOrWhiteSpace(paste.Text)) throw new Exception("Pegá primero el texto de la grilla."); ReviewImport(paste.Text); }));
        body.Children.Add(Card("Cargar torneos", "Agregá filas a mano, pegá el texto de la sala o subí una captura de la grilla. Antes de agregarlos vas a poder revisarlos.", load));
        Detach(scheduleCounts); body.Children.Add(scheduleCounts);
        Detach(tournamentRows);
        body.Children.Add(Card("Grilla de la sesión", "Pulsá el estado para avanzar: Por abrir → Jugando → Cobré o Afuera. El botón $ permite corregir el cobro y el puesto.", tournamentRows));
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Guardar cambios", () => { SaveGrid(); RefreshGrid(); feedback.Text = "Grilla guardada. La vista para OBS ya muestra los cambios."; }));
        actions.Children.Add(Btn("Vista para OBS", OpenStreamPreview));
        actions.Children.Add(Btn("Borrar toda la grilla", RequestClearTournamentGrid));
        body.Children.Add(actions);
        var final = new WrapPanel();
        final.Children.Add(Btn("Cargar premios a mano", () => OpenFinalTable()));
        final.Children.Add(Btn("Premios desde imagen", () => { var path = PickImage("Imagen de los premios de la mesa final"); if (path != null) Run(() => ImportImage(path, true)); }));
        body.Children.Add(Card("Mesa final", "Los premios y bounties se muestran en la alternancia del stream.", final));
        RefreshGrid();
    }

    void RefreshGrid()
    {
        scheduleEditors.Clear(); tournamentRows.Children.Clear(); scheduleCounts.Children.Clear();
        // Only tournaments of the current session are counted and listed.
        var session = settings.Tournaments.Where(t => t.SessionId == settings.CurrentSessionId).ToList();
        var summary = SessionSummary.Calculate(settings);
        (string, string, string)[] counts = [("JUGANDO", session.Count(t => t.Status == "Jugando").ToString(), StatusColor("Jugando")), ("POR ABRIR", session.Count(t => t.Status == "Por abrir").ToString(), StatusColor("Por abrir")),
            ("COBRADOS", session.Count(t => t.Status == "Cobré").ToString(), StatusColor("Cobré")), ("AFUERA", session.Count(t => t.Status == "Afuera").ToString(), StatusColor("Afuera")),
            ("INVERTIDO", Dollars(summary.Invested), "#3A3150"), ("ITM", summary.Itm == null ? "—" : $"{summary.Itm:0.0}%", "#3A3150"),
            (summary.Partial ? "ROI PARCIAL" : "ROI", summary.Roi == null ? "—" : $"{(summary.Roi >= 0 ? "+" : "")}{summary.Roi:0.0}%", "#3A3150"), (summary.Partial ? "NETO PARCIAL" : "NETO", (summary.Net >= 0 ? "+" : "") + Dollars(summary.Net), summary.Net >= 0 ? "#1F6B45" : "#7A3442")];
        // The pills show a count per status, then invested, ITM, ROI and net from SessionSummary.
        // ROI and net carry a sign, so a ROI of 12.34 shows as +12.3%. A null ITM or ROI shows a
        // dash, the labels say PARCIAL when the summary is Partial, and net is green from zero up.
        foreach (var (label, value, color) in counts)
        {
            var pill = new StackPanel();
            pill.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("#D9CFEA") });
            pill.Children.Add(new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            scheduleCounts.Children.Add(new Border { Background = B(color), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 8), MinWidth = 90, Child = pill });
        }
        // An empty session shows a hint and leaves scheduleEditors empty, so SaveGrid has nothing
        // to read.
        if (session.Count == 0) { tournamentRows.Children.Add(T("Todavía no hay torneos en esta sesión. Agregá uno, pegá la grilla de la sala o subí una imagen.", 13)); return; }
        // Rows are ordered by StateRank, then Date, then the time string. Because ReadRow stores
        // times as HH:mm, 09:05 sorts before 18:30.
        foreach (var t in session.OrderBy(t => StateRank(t.Status)).ThenBy(t => t.Date).ThenBy(t => t.Time))
        {
            var fields = CreateRowFields(t); scheduleEditors.Add(fields);
            tournamentRows.Children.Add(new Border { Child = RowInputs(fields, true), Background = B("#221C30"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) });
        }
    }

    void SaveGrid()
    {
        // Every row is read before any tournament is changed, so one bad row leaves all of them
        // untouched and the exception reaches the caller.
        var rows = scheduleEditors.Select(ImportDialog.ReadRow).ToList();
        foreach (var (item, time, name, buyIn) in rows) { item.Time = time; item.Name = name; item.BuyIn = buyIn; }
        Save();
    }

    /// <summary>
    /// When the tournament's ImportWarning mentions buy-in, the buy-in box starts empty instead of
    /// showing the stored amount.
    /// </summary>
    RowFields CreateRowFields(Tournament t) => new RowFields
    {
        Item = t,
        Time = new TextBox { Text = t.Time, ToolTip = "Hora · 18:30 · puede quedar vacía", Margin = new Thickness(0, 0, 8, 0) },
        Name = new TextBox { Text = t.Name, ToolTip = "Nombre del torneo", Margin = new Thickness(0, 0, 8, 0) },
        BuyIn = new TextBox { Text = t.ImportWarning.Contains("buy-in") ? "" : Amount(t.BuyIn), ToolTip = "Buy-in en USD · 11 · 21,60 · 1.250", Margin = new Thickness(0, 0, 8, 0) }
    };

    UIElement RowInputs(RowFields fields, bool full)
    {
        var row = new Grid();
        // A width of -1 means a star column and -2 an auto column. The full row is 80, star, 100,
        // 170 for status, then auto for actions.
        foreach (var width in full ? new[] { 80, -1, 100, 170, -2 } : new[] { 80, -1, 110 })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = width == -1 ? new GridLength(1, GridUnitType.Star) : width == -2 ? GridLength.Auto : new GridLength(width) });
        UIElement[] cells = [fields.Time, fields.Name, fields.BuyIn];
        // Detach moves boxes that already sit in another panel into this grid.
        for (int i = 0; i < cells.Length; i++) { Detach(cells[i]); Grid.SetColumn(cells[i], i); row.Children.Add(cells[i]); }
        if (!full) return row;
        var t = fields.Item;
        // Saves typed edits before applying the new status, and Cobré opens the result dialog
        // instead. Other states reset cash and place. StartedAt is cleared for Por abrir and
        // otherwise kept or set to now, and FinishedAt is set only for Afuera.
        void Change(string status)
        {
            SaveGrid();
            if (status == "Cobré") { EditTournamentResult(t); return; }
            t.Status = status; t.StartedAt = status == "Por abrir" ? null : t.StartedAt ?? DateTime.Now; t.FinishedAt = status == "Afuera" ? DateTime.Now : null; t.Cash = 0; t.Place = 0;
            Save(); RefreshGrid();
        }
        // Por abrir can only go to Jugando, which the button does without a menu. Jugando offers
        // Cobré, Afuera or a return to Por abrir, and any other state offers only a return to
        // Jugando.
        var next = t.Status switch { "Por abrir" => new[] { "Jugando" }, "Jugando" => new[] { "Cobré", "Afuera", "Por abrir" }, _ => new[] { "Jugando" } };
        var state = Btn(StatusText(t), () => { });
        state.Background = B(StatusColor(t.Status)); state.Foreground = Brushes.White; state.Margin = new Thickness(0, 0, 8, 0); state.ToolTip = "Cambiar estado";
        var menu = new ContextMenu(); state.ContextMenu = menu;
        foreach (var status in next)
        {
            var item = new MenuItem { Header = status == "Jugando" && t.Status != "Por abrir" ? "Volver a Jugando" : status == "Por abrir" ? "Volver a Por abrir" : status };
            item.Click += (_, _) => { try { Change(status); } catch (Exception ex) { feedback.Text = ex.Message; } };
            menu.Items.Add(item);
        }
        state.Click += (_, _) => { if (t.Status != "Por abrir") { menu.PlacementTarget = state; menu.IsOpen = true; } else try { Change("Jugando"); } catch (Exception ex) { feedback.Text = ex.Message; } };
        Grid.SetColumn(state, 3); row.Children.Add(state);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The $ button appears only on finished tournaments.
        if (t.Status is "Cobré" or "Afuera") { var cash = Btn("$", () => { SaveGrid(); EditTournamentResult(t); }); cash.ToolTip = "Corregir el cobro y el puesto"; actions.Children.Add(cash); }
        var details = Btn("Detalles", () => { SaveGrid(); EditTournamentDetails(t); }); details.ToolTip = "Fecha y entradas, incluidas las recompras"; actions.Children.Add(details);
        var delete = Btn("✕", () =>
        {
            if (StreamMessageBox.Show(this, $"¿Borrar «{t.Name}» de la grilla?", "Torneos", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The row leaves scheduleEditors before saving, so its own boxes are not checked. If
            // another row fails, this row is put back and the exception rethrown, and the
            // tournament stays.
            scheduleEditors.Remove(fields);
            try { SaveGrid(); } catch { scheduleEditors.Add(fields); throw; }
            settings.Tournaments.Remove(t); Save(); RefreshGrid();
        });
        delete.ToolTip = "Borrar torneo"; actions.Children.Add(delete);
        Grid.SetColumn(actions, 4); row.Children.Add(actions);
        return row;
    }

    void EditTournamentResult(Tournament item)
    {
        var dialog = Dialog("Cobro y puesto", 440, 420);
        var panel = new StackPanel { Margin = new Thickness(24) }; dialog.Content = panel;
        panel.Children.Add(UserText(item.Name, 18));
        var cash = new TextBox { Text = item.Cash > 0 ? Amount(item.Cash) : "" };
        var place = new TextBox { Text = item.Place > 0 ? item.Place.ToString() : "" };
        panel.Children.Add(Field("COBRO · USD", cash));
        panel.Children.Add(Field("PUESTO · OPCIONAL", place));
        panel.Children.Add(T("Si no cobraste, dejá el cobro vacío: el torneo queda como Afuera.", 12));
        var error = new TextBlock { Foreground = B("#FF9EA9"), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        panel.Children.Add(Btn("Guardar resultado", () =>
        {
            decimal won = 0;
            // An empty cash box means 0 and an empty place box means 0. The error shows when cash
            // was typed but not parsed, or when place falls outside 0–100000.
            if (cash.Text.Trim().Length > 0 && !ScheduleImport.Money(cash.Text, out won) || !IntInRange(place.Text.Trim().Length == 0 ? "0" : place.Text.Trim(), 0, 100000, out int at)) { error.Text = "Revisá el cobro y el puesto."; return; }
            // Any positive cash gives Cobré and anything else gives Afuera: an empty cash box with
            // place 57 shows Afuera · 57°.
            item.Cash = won; item.Place = at; item.Status = won > 0 ? "Cobré" : "Afuera";
            // Existing start and finish times are kept, and only missing ones get the current
            // time.
            item.StartedAt ??= DateTime.Now; item.FinishedAt ??= DateTime.Now;
            Save(); RefreshGrid(); dialog.Close();
        }));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Cash 150 and place 3 show as Cobré, the Dollars text for 150, then · 3°. A place of 0 omits
    /// the position.
    /// </summary>
    string StatusText(Tournament t) => t.Status switch
    {
        "Cobré" => "Cobré " + Dollars(t.Cash) + (t.Place > 0 ? $" · {t.Place}°" : ""),
        "Afuera" => t.Place > 0 ? $"Afuera · {t.Place}°" : "Afuera",
        _ => t.Status
    };

    /// <summary>
    /// Por abrir and any unlisted status share the last colour.
    /// </summary>
    string StatusColor(string status) => status switch { "Jugando" => "#1F9D57", "Cobré" => "#B7871B", "Afuera" => "#7A3442", _ => "#4A3F63" };
}
