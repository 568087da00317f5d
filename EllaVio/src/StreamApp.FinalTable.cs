/*
 * Turns OCR word lists from a final-table prize screenshot into numbered text lines, parses such
 * lines into place, prize and bounty records, and offers a dialog to edit and save them along with
 * a styled preview of the saved table. FinalTableOcr emits lines in the same "place amount +
 * bounty" shape that ParseFinalTable reads. BuildFinalTableEditor fills its rows from either
 * imported text or the saved settings. Saving writes prizes, name, remaining count and flags into
 * settings, which FinalTableRemaining and BuildFinalTablePreview then read to mark places as
 * eliminated, secured or still in play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

public partial class StreamApp : Window {
    /// <summary>
    /// Builds one text line per prize row found in the OCR document, top to bottom, in the format
    /// ParseFinalTable expects.
    /// </summary>
    internal static string FinalTableOcr(System.Text.Json.JsonElement document) {
        // Each pass holds one key's word list, with Y taken as the word's vertical centre (top
        // plus half height) so words of different heights on one row line up.
        var passes = new List<List<(string Text, double X, double Y)>>();
        // Keys are read in this order, and the prize search below stops at the first pass giving a
        // valid amount, so earlier keys take priority.
        foreach (var key in new[] { "goldRows", "goldWords", "rowWords", "words", "enhancedWords" })
            if (document.TryGetProperty(key, out var rows))
                passes.Add(rows.EnumerateArray().Select(w => (w.GetProperty("Text").GetString() ?? "",
                    w.GetProperty("X").GetDouble(),
                    w.GetProperty("Y").GetDouble() + w.GetProperty("Height").GetDouble() / 2)).ToList());
        var moneyWords = passes.SelectMany(p => p).Where(w => w.Text.Contains("Recompensa", StringComparison.OrdinalIgnoreCase) || w.Text.StartsWith("$")).OrderBy(w => w.Y).ToList();
        var rowsY = new List<double>();
        // Words are sorted by Y, so the first word of each cluster becomes its row anchor; a later
        // word starts a new row only if no anchor lies within 9 units, e.g. Y 100, 104, 130 gives
        // rows 100 and 130.
        foreach (var w in moneyWords) if (!rowsY.Any(c => Math.Abs(c - w.Y) < 9)) rowsY.Add(w.Y);
        var prizeLines = new List<string>();
        foreach (var y in rowsY) {
            decimal? prize = null;
            foreach (var pass in passes) {
                // Within one pass, the words on this row sorted left to right.
                var words = pass.Where(w => Math.Abs(w.Y - y) < 9).OrderBy(w => w.X).ToList();
                var at = words.FindIndex(w => w.Text.StartsWith("$") || w.Text == "SI");
                if (at >= 0) {
                    // Tokens are joined without spaces, so a split "$1" and "234.56" become
                    // "$1234.56"; joining stops at "+" or a Recompensa word so bounty text is not
                    // read as part of the prize.
                    var amountText = string.Concat(words.Skip(at).TakeWhile(
                        w => w.Text != "+" && !w.Text.Contains("Recompensa", StringComparison.OrdinalIgnoreCase)).Select(w => w.Text));
                    // "SI" is rewritten to "$1", and a "p" between a digit and three digits
                    // followed by "." or "," becomes a comma, e.g. "$1p500.00" becomes
                    // "$1,500.00".
                    amountText = System.Text.RegularExpressions.Regex.Replace(
                        amountText.Replace("SI", "$1"), @"(?<=\d)p(?=\d{3}[.,])", ",");
                    if (ScheduleImport.Money(amountText, out var amount) && amount > 0) { prize = amount; break; }
                }
            }
            // The place number is the row's position from the top, not a value read from the
            // image; the bounty flag checks words from every pass at this Y, giving e.g. "1
            // 1500.00 + Recompensa" or "2 ? " when no pass yields an amount.
            prizeLines.Add((prizeLines.Count + 1) + " " +
                (prize?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "?") + (
                    passes.SelectMany(p => p).Any(w => Math.Abs(w.Y - y) < 9
                        && System.Text.RegularExpressions.Regex.IsMatch(w.Text, "Recompensa|Bounty", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        ? " + Recompensa" : ""));
        }
        return string.Join("\n", prizeLines);
    }
    /// <summary>
    /// Reads "place amount [+ bounty]" lines and returns at most one prize per place from 1 to 10,
    /// ordered by place.
    /// </summary>
    internal static List<FinalTablePrize> ParseFinalTable(string text) {
        var found = new List<FinalTablePrize>();
        foreach (var line in text.Split('\n')) {
            // Place is one or two digits; the amount is digits and commas with two decimals, or
            // "?", optionally after "$"; anything after "+" becomes the bounty text.
            var match = System.Text.RegularExpressions.Regex.Match(line,
                @"^\s*(\d{1,2})\s+\$?\s*([\d,]+\.\d{2}|\?)(?:\s*\+\s*(.*))?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            int place = int.Parse(match.Groups[1].Value);
            // Out-of-range places are dropped, and for a duplicate place the first line wins.
            if (place < 1 || place > 10 || found.Any(p => p.Place == place)) continue;
            // A "?" amount fails to parse and leaves the prize at 0, which the editor shows as an
            // empty field; en-US rules accept comma thousands such as "1,500.00".
            decimal.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var prize);
            found.Add(new FinalTablePrize { Place = place, Prize = prize, Bounty = match.Groups[3].Value.Trim() });
        }
        return found.OrderBy(p => p.Place).ToList();
    }
    /// <summary>
    /// A stored value of zero or less means every prize place is still in play; otherwise it is
    /// capped at the prize count, e.g. 12 with 9 prizes gives 9.
    /// </summary>
    private int FinalTableRemaining() =>
        settings.FinalTableRemaining <= 0 ? settings.FinalTablePrizes.Count : Math.Min(settings.FinalTableRemaining, settings.FinalTablePrizes.Count);
    private void OpenFinalTable(string? imported = null) {
        BuildFinalTableEditor(imported).ShowDialog();
    }
    internal Window BuildFinalTableEditor(string? imported = null) {
        // Saved prizes are copied into new records for the editor rows.
        var prizes = imported == null
            ? settings.FinalTablePrizes.Select(p => new FinalTablePrize { Place = p.Place, Prize = p.Prize, Bounty = p.Bounty }).ToList()
            : ParseFinalTable(imported);
        if (imported != null && prizes.Count == 0) StreamMessageBox.Show("No se reconocieron premios. Podés completarlos manualmente. Revisá que la imagen incluya puesto e importe.", "Premios FT");
        // With nothing imported or saved, nine empty places are offered for manual entry.
        if (prizes.Count == 0) prizes = Enumerable.Range(1, 9).Select(i => new FinalTablePrize { Place = i }).ToList();
        var window = Dialog("Mesa final · premios y bounties", 650, 760);
        var panel = new StackPanel { Margin = new Thickness(22) };
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var name = new TextBox { Tag = "ft-name", Text = settings.FinalTableName, Padding = new Thickness(10) };
        panel.Children.Add(Field("Nombre del torneo", name));
        var enabled = new CheckBox { Tag = "ft-enabled", Content = "Mostrar mesa final en la alternancia del stream",
            IsChecked = imported != null || settings.FinalTableEnabled, Margin = new Thickness(0, 8, 0, 16) };
        panel.Children.Add(enabled);
        var ko = new CheckBox { Content = "Torneo KO / con bounties", Tag = "ft-ko",
            IsChecked = prizes.Any(p => !string.IsNullOrWhiteSpace(p.Bounty)), Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(ko);
        var remaining = new ComboBox { Tag = "ft-remaining",
            ItemsSource = Enumerable.Range(1, prizes.Count).Reverse().ToList(),
            SelectedItem = imported == null ? Math.Clamp(FinalTableRemaining(), 1, prizes.Count) : prizes.Count,
            Padding = new Thickness(8) };
        panel.Children.Add(Field("Jugadores que siguen en juego", remaining));
        panel.Children.Add(T("Premios en USD. El OCR puede confundir dígitos: compará cada importe con la captura; Un campo vacío indica que no se pudo leer; completalo antes de guardar. Bounty: escribí un importe o un texto como «Recompensa». Revisá todos los valores antes de guardar.", 12));
        var editors = new List<(FinalTablePrize Prize, TextBox Money, TextBox Bounty)>();
        foreach (var p in prizes) {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(T(p.Place + "°", 14));
            // A zero prize, such as an unread "?", shows as empty so the user must type it before
            // saving.
            var money = new TextBox { Tag = "ft-prize-" + p.Place, Text = p.Prize > 0 ? p.Prize.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "", Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(money, 1);
            grid.Children.Add(money);
            var bounty = new TextBox { IsEnabled = ko.IsChecked == true, Text = p.Bounty, Padding = new Thickness(8), ToolTip = "Bounty / recompensa" };
            Grid.SetColumn(bounty, 2);
            grid.Children.Add(bounty);
            panel.Children.Add(grid);
            editors.Add((p, money, bounty));
        }
        // These handlers enable or disable every row's bounty box together.
        ko.Checked += (_, _) => { foreach (var editor in editors) editor.Bounty.IsEnabled = true; };
        ko.Unchecked += (_, _) => { foreach (var editor in editors) editor.Bounty.IsEnabled = false; };
        var error = T("", 12); panel.Children.Add(error);
        panel.Children.Add(Btn("Guardar premios FT", () => {
            var saved = new List<FinalTablePrize>();
            foreach (var editor in editors) {
                // Validation stops at the first invalid or non-positive prize and writes nothing
                // to settings.
                if (!ScheduleImport.Money(editor.Money.Text.Trim(), out var prize) || prize <= 0) {
                    error.Text = "Revisá el premio del puesto " + editor.Prize.Place + ". Completá un premio mayor a cero."; return;
                }
                saved.Add(new FinalTablePrize { Place = editor.Prize.Place, Prize = prize, Bounty = ko.IsChecked == true ? editor.Bounty.Text.Trim() : "" });
            }
            // The tournament name is required only when the table is shown in the stream rotation.
            if (enabled.IsChecked == true && string.IsNullOrWhiteSpace(name.Text)) { error.Text = "Escribí el nombre del torneo."; return; }
            // The cast relies on the combo holding the int items from its ItemsSource.
            settings.FinalTableRemaining = (int)remaining.SelectedItem!;
            settings.FinalTableName = name.Text.Trim();
            settings.FinalTablePrizes = saved;
            settings.FinalTableEnabled = enabled.IsChecked == true;
            settings.FinalTableSession = settings.CurrentSessionId;
            // Enabling the table also turns on overlay alternation so it appears in the rotation.
            if (settings.FinalTableEnabled) settings.OverlayAlternate = true;
            Save();
            feedback.Text = "Premios FT guardados. La vista de OBS se actualiza automáticamente.";
            // The schedule page is rebuilt after closing so it reflects the new settings.
            window.Close(); SchedulePage();
        }));
        return window;
    }
    /// <summary>
    /// Draws the saved table from settings, dimming places below the remaining count and
    /// highlighting the last place still in play.
    /// </summary>
    private UIElement BuildFinalTablePreview() {
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = "MESA FINAL                           ÓRBITA STREAM", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = B("#BDA2F5"), Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = settings.FinalTableName, FontSize = 28, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var remainingCount = FinalTableRemaining();
        panel.Children.Add(T(remainingCount + " EN JUEGO   ·   " + settings.FinalTablePrizes.Count + " PUESTOS PREMIADOS", 12));
        foreach (var row in settings.FinalTablePrizes.OrderBy(p => p.Place)) {
            // With 5 remaining, places 6 and below are eliminated and place 5 is shown as the
            // secured prize.
            bool eliminated = row.Place > remainingCount;
            var grid = new DockPanel();
            var money = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // The prize column is docked right and added before the place panel, which fills the
            // remaining width as the last child.
            DockPanel.SetDock(money, Dock.Right);
            money.Children.Add(new TextBlock {
                Text = Dollars(row.Prize), FontSize = 25, FontWeight = FontWeights.Bold, Foreground = B(eliminated ? "#8C859C" : "#F4CF7A") });
            if (!string.IsNullOrWhiteSpace(row.Bounty))
                money.Children.Add(new TextBlock { Text = "+ " + row.Bounty, FontSize = 12, Foreground = B("#BDA2F5"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
            grid.Children.Add(money);
            var place = new StackPanel();
            place.Children.Add(new TextBlock { Text = row.Place + "°", FontSize = 23, FontWeight = FontWeights.Bold });
            // Only the place equal to the remaining count is labelled as secured; lower-numbered
            // places stay "EN JUEGO".
            place.Children.Add(new TextBlock { Text = eliminated ? "ELIMINADO" : row.Place == remainingCount ? "PREMIO ASEGURADO" : "EN JUEGO", FontSize = 10, Foreground = B("#A89ABF") });
            grid.Children.Add(place);
            panel.Children.Add(new Border {
                Opacity = eliminated ? .45 : 1, Background = B(eliminated ? "#24212D" : "#201A30"),
                BorderBrush = B(row.Place == remainingCount ? "#9568EC" : "#352943"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 11, 18, 11), Margin = new Thickness(0, 0, 0, 7), Child = grid });
        }
        return new Border { Background = B("#100E19"), BorderBrush = B("#4B356D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(22), Child = panel };
    }
}
