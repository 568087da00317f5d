/*
 * Builds the paged capture library view and the actions that change it: each render rebuilds every
 * row from the current page of FilteredCaptures(), 20 per page, with thumbnail, tags, note,
 * reviewed flag and a menu. Shared state is the captures list, the captureSelected id set,
 * capturePage and capturesReadable. Edits, imports and deletions change that state, persist it
 * with SaveCaptures() and then call RenderCaptures() again so the rows match. ApplyStreamTheme
 * sets up the button look used by these rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

public partial class StreamApp : Window
{
    /// <summary>
    /// Adds only the ids on the current page, using the same 20-entry slice as RenderCaptures. Ids
    /// already selected on other pages stay selected. The re-render then shows the checkboxes as
    /// checked.
    /// </summary>
    private void SelectCapturePage()
    {
        foreach (var entry in FilteredCaptures().Skip(capturePage * 20).Take(20)) captureSelected.Add(entry.Id);
        RenderCaptures();
    }
    /// <summary>
    /// Clears and recreates every row on each call, so row controls never outlive one render.
    /// </summary>
    private void RenderCaptures()
    {
        captureRows.Children.Clear();
        var filtered = FilteredCaptures();
        // Ceiling division: 45 entries give (45+19)/20 = 3 pages. An empty list gives 0, raised to
        // 1 so the label reads "Página 1 de 1".
        int pages = Math.Max(1, (filtered.Count + 19) / 20);
        // Keeps the page valid after the list shrinks. On page index 2 with 41 entries, dropping
        // to 40 gives 2 pages, so the index is clamped to 1.
        capturePage = Math.Clamp(capturePage, 0, pages - 1);
        if (capturePrevious is not null) capturePrevious.IsEnabled = capturePage > 0;
        if (captureNext is not null) captureNext.IsEnabled = capturePage < pages - 1;
        UpdateCaptureSelectionActions();
        captureCount.Text = $"{filtered.Count} archivos · Página {capturePage + 1} de {pages} · {captureSelected.Count} seleccionadas";
        // When the register could not be read, no rows are built after the counter is updated.
        // ImportCaptures and DeleteCaptures also return early in this state.
        if (!capturesReadable) { captureRows.Children.Add(T("El registro no se pudo leer. No se modificará hasta recuperarlo.", 14)); return; }
        // Tells an empty library apart from filters that hide every entry.
        if (filtered.Count == 0) { captureRows.Children.Add(Card(captures.Count == 0 ? "Todavía no hay capturas" : "No hay capturas con estos filtros", "Usá Captura o Mano sobre una mesa, o importá archivos anteriores.", new TextBlock())); return; }
        foreach (var entry in filtered.Skip(capturePage * 20).Take(20))
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var select = new CheckBox
            {
                IsChecked = captureSelected.Contains(entry.Id),
                ToolTip = "Seleccionar captura",
                VerticalAlignment = VerticalAlignment.Center
            };
            // Selection handlers update the set and the counter without a full re-render. The
            // counter reuses the filtered count and pages captured from this render. Handlers are
            // attached after IsChecked is set, so building the row does not fire them.
            select.Checked += (_, _) =>
            {
                captureSelected.Add(entry.Id);
                UpdateCaptureSelectionActions();
                captureCount.Text = $"{filtered.Count} archivos · Página {capturePage + 1} de {pages} · {captureSelected.Count} seleccionadas";
            };
            select.Unchecked += (_, _) =>
            {
                captureSelected.Remove(entry.Id);
                UpdateCaptureSelectionActions();
                captureCount.Text = $"{filtered.Count} archivos · Página {capturePage + 1} de {pages} · {captureSelected.Count} seleccionadas";
            };
            g.Children.Add(select);
            var thumb = new Border { Width = 124, Height = 94, Background = B("#11121A"), CornerRadius = new CornerRadius(7), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, and DecodePixelWidth decodes it
                // at 280 pixels wide instead of full size. Freeze makes the bitmap immutable.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 280;
                // Videos show their separate thumbnail file, and images show the capture file
                // itself.
                bitmap.UriSource = new Uri(entry.IsVideo ? entry.ThumbnailFile : entry.File);
                bitmap.EndInit();
                bitmap.Freeze();
                thumb.Child = new System.Windows.Controls.Image { Source = bitmap, Stretch = Stretch.Uniform };
            }
            catch
            {
                // Any failure, such as a missing file, a bad path or an undecodable image, falls
                // back to a text placeholder instead of aborting the render.
                thumb.Child = new TextBlock { Text = entry.IsVideo ? "▶ VIDEO" : "Imagen no disponible", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(10), Foreground = B("#A99BBB") };
            }
            Grid.SetColumn(thumb, 1); g.Children.Add(thumb);
            var text = new StackPanel(); Grid.SetColumn(text, 2); g.Children.Add(text);
            text.Children.Add(new TextBlock { Text = (entry.IsVideo ? "VIDEO · " : "CAPTURA · ") + entry.Time.ToString("dd/MM/yyyy HH:mm") + " · " + entry.Room, Foreground = B("#B598EA"), FontSize = 11, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Tag = "UserText", Text = entry.Title, ToolTip = entry.Title, Foreground = B("#A99BBB"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 5, 0, 8) });
            var tags = new WrapPanel();
            // One toggle per tag in StudyRules.Tags, highlighted when the entry already has it. A
            // click saves and rebuilds the list.
            foreach (var value in StudyRules.Tags)
            {
                var button = Btn(value, () => { StudyRules.ToggleTag(entry, value); SaveCaptures(); RenderCaptures(); });
                button.MinHeight = 32; button.FontSize = 10; button.Padding = new Thickness(9, 6, 9, 6); button.Margin = new Thickness(0, 0, 5, 5);
                button.Background = B(entry.Tags.Contains(value) ? "#65409A" : "#252032");
                tags.Children.Add(button);
            }
            text.Children.Add(new Expander
            {
                Header = entry.Tags.Length == 0 ? "Etiquetas" : "Etiquetas (" + entry.Tags.Length + ")",
                Content = tags,
                Margin = new Thickness(0, 2, 0, 12)
            });
            var actions = new WrapPanel();
            // Errors from opening or playing are shown in feedback rather than thrown.
            actions.Children.Add(Btn(entry.IsVideo ? "Ver video" : "Abrir captura", () => { try { if (entry.IsVideo) PlayHandVideo(entry); else Open(entry.File); } catch (Exception error) { feedback.Text = error.Message; } }));
            actions.Children.Add(Btn(entry.Note.Length == 0 ? "Agregar nota" : "Editar nota", () => EditCaptureNote(entry)));
            var reviewed = new CheckBox { Content = "Revisada", IsChecked = entry.Reviewed, Margin = new Thickness(8, 0, 16, 8), VerticalAlignment = VerticalAlignment.Center };
            // As with selection, the handlers are attached after the initial IsChecked, so only
            // user clicks save.
            reviewed.Checked += (_, _) => { entry.Reviewed = true; SaveCaptures(); RenderCaptures(); };
            reviewed.Unchecked += (_, _) => { entry.Reviewed = false; SaveCaptures(); RenderCaptures(); };
            actions.Children.Add(reviewed);
            // The button's own action is empty. Clicking opens the context menu anchored to it.
            var more = Btn("Más opciones", () => { });
            var menu = new ContextMenu();
            var folder = new MenuItem { Header = "Abrir carpeta" };
            folder.Click += (_, _) => Open(Path.GetDirectoryName(entry.File)!);
            menu.Items.Add(folder);
            menu.Items.Add(new Separator());
            var delete = new MenuItem { Header = "Borrar" };
            // Single-entry deletion goes through the same confirmation and deletion path as bulk
            // deletion.
            delete.Click += (_, _) => DeleteCaptures([entry.Id]);
            menu.Items.Add(delete);
            more.ContextMenu = menu;
            more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
            actions.Children.Add(more);
            text.Children.Add(actions);
            // The note preview is capped at 55 pixels high. The full text is edited through
            // EditCaptureNote.
            if (entry.Note.Length > 0) text.Children.Add(new TextBlock { Tag = "UserText", Text = entry.Note, TextWrapping = TextWrapping.Wrap, MaxHeight = 55, Foreground = B("#C1B4CE"), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
            captureRows.Children.Add(new Border { Background = RaisedSurface("#252738", "#191C28"), BorderBrush = RaisedSurface("#53465F", "#302B40"), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 12, ShadowDepth = 3, Opacity = .22 }, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(17), Margin = new Thickness(0, 0, 0, 12), Child = g });
        }
    }
    /// <summary>
    /// Modal editor. Saving trims the text and sets Marked. The dialog closes and the list
    /// re-renders only when SaveCaptures() reports success. On failure the dialog stays open, with
    /// the entry already changed in memory.
    /// </summary>
    private void EditCaptureNote(StudyCapture entry)
    {
        var dialog = new Window { Title = "Nota de la captura", Owner = this, Width = 560, Height = 330, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#13101E"), Foreground = Foreground };
        var panel = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Contexto para revisar después", FontSize = 20, Margin = new Thickness(0, 0, 0, 15) });
        var note = new TextBox { Text = entry.Note, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, Height = 145, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(note);
        var save = Btn("Guardar nota", () => { entry.Note = note.Text.Trim(); entry.Marked = true; if (SaveCaptures()) { dialog.Close(); RenderCaptures(); } });
        save.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(save);
        dialog.ShowDialog();
    }
    /// <summary>
    /// Copies the selected PNGs into a Capturas folder under Store.Root and leaves the originals in
    /// place.
    /// </summary>
    private void ImportCaptures()
    {
        if (!capturesReadable) return;
        var dialog = new OpenFileDialog { Title = "Importar capturas anteriores", Filter = "Capturas PNG|*.png", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        int imported = 0; var errors = new List<string>();
        string folder = Path.Combine(Store.Root, "Capturas"); Directory.CreateDirectory(folder);
        foreach (var file in dialog.FileNames)
        {
            // Skips a file already in the library as its stored copy or as its import source,
            // compared ignoring case. Re-importing the same file adds nothing.
            if (captures.Any(c => string.Equals(c.File, file, StringComparison.OrdinalIgnoreCase) || string.Equals(c.SourceFile, file, StringComparison.OrdinalIgnoreCase))) continue;
            // A new GUID in "N" format (32 hex digits, no hyphens) names the copy, so imported
            // files cannot collide by name.
            string target = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            try
            {
                File.Copy(file, target);
                // The title is the source name without extension, and the time is the source's
                // last write time. The room is left as a placeholder.
                captures.Add(new StudyCapture { File = target, SourceFile = file, Title = Path.GetFileNameWithoutExtension(file), Room = "Sin identificar", Time = File.GetLastWriteTime(file) });
                imported++;
            }
            catch (Exception error) { errors.Add("No se pudo importar " + Path.GetFileName(file) + ": " + error.Message); }
        }
        // Resets to the first page and re-renders even if saving fails. The summary, with the
        // errors listed after it, is shown only when the save succeeded.
        bool saved = SaveCaptures(); capturePage = 0; RenderCaptures(); if (saved) feedback.Text = string.Join("\n", errors.Prepend($"{imported} capturas importadas. Los originales se conservaron."));
    }
    private void DeleteCaptures(HashSet<string> ids)
    {
        // Does nothing for an empty set or an unreadable register, and asks for confirmation
        // before touching any file.
        if (ids.Count == 0 || !capturesReadable) return;
        if (StreamMessageBox.Show(this, $"¿Enviar {ids.Count} archivos a la Papelera? También se quitarán sus notas y etiquetas de la biblioteca.", "Borrar capturas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The callback sends each file to the Recycle Bin. UICancelOption.ThrowException turns
            // a cancelled shell dialog into an exception.
            var result = StudyDeletion.Delete(CaptureLedger, captures, ids, file => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException));
            // The library and selection are replaced only from the returned result. A thrown
            // exception leaves both unchanged and only sets feedback.
            captures = result.Remaining;
            foreach (string id in result.RemovedIds) captureSelected.Remove(id);
            feedback.Text = result.Errors.Count > 0 ? string.Join(" · ", result.Errors) : $"{result.RemovedIds.Length} archivos enviados a la Papelera.";
            RenderCaptures();
        }
        catch (Exception error) { feedback.Text = "No se pudieron borrar las capturas: " + error.Message; }
    }
    /// <summary>
    /// A 90-degree angle makes the gradient vertical, from the top colour to the bottom colour. An
    /// invalid colour string throws.
    /// </summary>
    private static LinearGradientBrush RaisedSurface(string top, string bottom) => new((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);


    private void ApplyStreamTheme()
    {
        // Merges the theme first so the implicit Button style it defines can be read below.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/EllaVio;component/Theme.xaml", UriKind.Relative) });
        // The new implicit style is based on the theme's style and overrides only these setters.
        // Reading it before the merge would lose the theme's base.
        var baseStyle = (Style)Resources[typeof(Button)];
        Resources[typeof(Button)] = new Style(typeof(Button), baseStyle)
        {
            Setters =
            {
                new Setter(BackgroundProperty, B("#262334")),
                new Setter(ForegroundProperty, B("#EEE8FA")),
                new Setter(FontSizeProperty, 13.0),
                new Setter(PaddingProperty, new Thickness(15, 11, 15, 11)),
                new Setter(MarginProperty, new Thickness(0, 0, 8, 8)),
                new Setter(MinHeightProperty, 42.0)
            }
        };
    }
}
