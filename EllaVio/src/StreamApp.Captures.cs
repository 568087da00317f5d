/*
 * Keeps the capture ledger captures.json under Store.Root, and builds the Capturas page that
 * lists, filters and pages captured images and videos. LoadCaptures reads the ledger once and
 * refuses it if it is unreadable, has null entries or tags, or repeats an Id. It then adds any PNG
 * in Capturas or supported video in Videos that the ledger lacks. capturesReadable gates saving:
 * SaveCaptures, RegisterCapture and the delete button all stop when the ledger could not be read,
 * so a damaged file is kept as found. The page's filter controls store their values in fields,
 * reset the page and rerender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class StreamApp : Window
    {
    /// <summary>
    /// This flag is set before reading, so the ledger is read at most once even when that read
    /// fails.
    /// </summary>
    bool capturesLoaded;
    /// <summary>
    /// This is the zero-based page of the filtered list, and every filter change resets it to 0.
    /// </summary>
    int capturePage;
    /// <summary>
    /// When true, FilteredCaptures passes settings.CurrentSessionId to StudyRules.Matches;
    /// otherwise it passes an empty session id.
    /// </summary>
    bool captureSession;
    Button? capturePrevious;
    Button? captureNext;
    Button? captureDelete;
    Border? passwordInputFrame;
    StreamMosaicProfile? focusLiveProfile;
    ObsConnection? focusConnection;
    bool focusLoading;
    Button? setupFinishButton;
    ObsConnection? setupProofConnection;
    nint setupProofWindow;
    uint setupProofPid;
    bool setupMosaicRebuildRequested;
    Window? handNotice;
    TextBlock? handNoticeText;
    Border? handNoticeBorder;
    bool handPending;
    bool handBufferBusy;
    TextBlock? handStatusLabel;
    Window? handGuideWindow;
    TextBlock? handGuideStatus;
    bool committingRows;
    Button? importConfirm;
    SoundLibrary soundLibrary;
    bool soundReadFailed;
    bool soundOrdering;
    SoundClip? soundUndo;
    int soundUndoIndex;
    nint hwnd;
    StreamMomentRun? momentRun;
    bool newMomentSegment;
    Window? streamlabsRecordingGuide;
    bool licenseExpired;
    Window? streamPreview;
    Window? liveFrame;
    nint framedTable;
    bool capturing;
    bool stopping;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint h, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint h, int index);
    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int width, int height, uint flags);

    string CaptureLedger => Path.Combine(Store.Root, "captures.json");

    void LoadCaptures() {
        if (capturesLoaded) {
            return;
        }
        capturesLoaded=true;
        try {
            if (File.Exists(CaptureLedger)) {
                // A JSON null becomes an IOException and is handled like any other unreadable
                // ledger. When the file is missing, captures keeps its current contents.
                captures=JsonSerializer.Deserialize<List<StudyCapture>>(File.ReadAllText(CaptureLedger)) ?? throw new IOException("Registro vacío");
            }
            // A null entry, a null Tags list or a repeated Id marks the ledger invalid, and the
            // catch leaves the file untouched instead of repairing it.
            if (captures.Any(c => c==null||c.Tags==null)||captures.GroupBy(c => c.Id).Any(g => g.Count()>1)) {
                throw new IOException("Registro inválido");
            }
        }
        catch (Exception ex) {
            // With this flag false, SaveCaptures returns false and RegisterCapture throws. The
            // folder scan below is skipped as well.
            capturesReadable=false;
            feedback.Text="No se pudo leer el registro de capturas. Se conservó sin modificar: "+ex.Message;
            return;
        }
        var imageFolder=Path.Combine(Store.Root, "Capturas");
        Directory.CreateDirectory(imageFolder);
        var added=false;
        // Known files are matched by full path, ignoring case. A new PNG gets the placeholder room
        // Sin identificar and its last write time.
        foreach (var file in Directory.GetFiles(imageFolder, "*.png")) {
            if (!captures.Any(c => string.Equals(c.File, file, StringComparison.OrdinalIgnoreCase))) {
                captures.Add(new StudyCapture { File=file, Title=Path.GetFileNameWithoutExtension(file), Room="Sin identificar", Time=File.GetLastWriteTime(file) });
                added=true;
            }
        }
        var videoFolder=Path.Combine(Store.Root, "Videos");
        Directory.CreateDirectory(videoFolder);
        // Only extensions accepted by VideoLibrary.Supported are added, so the .tmp files that
        // Import writes during a copy stay out. GetFiles is not recursive, so the Miniaturas
        // subfolder is not scanned.
        foreach (var file in Directory.GetFiles(videoFolder).Where(VideoLibrary.Supported)) {
            if (!captures.Any(c => string.Equals(c.File, file, StringComparison.OrdinalIgnoreCase))) {
                captures.Add(new StudyCapture { File=file, MediaKind="video", Title=Path.GetFileNameWithoutExtension(file), Room="Programa de OBS", Time=File.GetLastWriteTime(file) });
                added=true;
            }
        }
        // The ledger is written only when something was added, so opening the page does not
        // rewrite an unchanged file.
        if (added) {
            SaveCaptures();
        }
    }
    bool SaveCaptures() {
        if (!capturesReadable) {
            return false;
        }
        try {
            StudyRules.Save(CaptureLedger, captures);
            return true;
        }
        catch (Exception ex) {
            feedback.Text="No se pudo guardar el registro: "+ex.Message;
            return false;
        }
    }
    /// <summary>
    /// This runs after the image file already exists, which is why both failures say the image was
    /// kept. Here the capture is looked up by exact, case-sensitive path, unlike the
    /// case-insensitive match in LoadCaptures. A found entry has its time, title and session
    /// refreshed.
    /// </summary>
    void RegisterCapture(string file, StreamWindow table) {
        LoadCaptures();
        if (!capturesReadable) {
            throw new IOException("La imagen se guardó, pero el registro necesita revisión.");
        }
        var capture=captures.FirstOrDefault(c => c.File==file);
        if (capture is null) {
            capture=new StudyCapture { File=file };
            captures.Add(capture);
        }
        capture.Time=DateTimeOffset.Now;
        capture.Title=table.Title;
        capture.SessionId=settings.CurrentSessionId;
        // The room comes from the lowercased result of Native.PathFor for the window handle plus
        // the window title. The first match in order wins: a string containing both pokerstars and
        // natural8 gives PokerStars.
        var origin=(Native.PathFor(table.Handle)+" "+table.Title).ToLowerInvariant();
        capture.Room=origin.Contains("pokerstars") ? "PokerStars"
            : origin.Contains("coin") ? "CoinPoker"
            : origin.Contains("natural8") ? "Natural8"
            : origin.Contains("ggnet")||origin.Contains("ggpoker") ? "GG"
            : origin.Contains("ignition") ? "Ignition"
            : origin.Contains("kkpoker") ? "KKPoker"
            : origin.Contains("bcpoker") ? "BCPoker"
            : "Sin identificar";
        if (!SaveCaptures()) {
            throw new IOException("La imagen se guardó, pero no se pudo guardar su contexto.");
        }
        // The list is rerendered only while the Capturas page is open.
        if (activePage=="Capturas") {
            RenderCaptures();
        }
    }
    void CapturesPage() {
        static ComboBox Choice(string[] values, string selected, double width) => new() { ItemsSource=values, SelectedItem=selected, Width=width };
        // Pending tournament grid edits are saved first. If a row is invalid, SaveGrid throws and
        // the page switch stops there.
        if (scheduleEditors.Count>0) {
            SaveGrid();
        }
        SelectNav("Capturas");
        body.Children.Clear();
        LoadCaptures();
        PageHeading("Del juego al aprendizaje.", "Tus capturas y videos, con contexto.");
        var filters=new WrapPanel();
        // Each filter control starts from its stored field, so the chosen filters survive leaving
        // and returning to the page.
        var kind=Choice(new[] { "Todos", "Capturas", "Videos" }, captureKind, 130);
        var tag=Choice(new[] { "Todas" }.Concat(StudyRules.Tags).ToArray(), captureTag, 145);
        var review=Choice(new[] { "Todas", "Pendientes", "Revisadas", "Marcadas" }, captureReview, 145);
        var search=new TextBox { Text=captureSearch, Width=210 };
        var session=new CheckBox { Content="Solo esta sesión", IsChecked=captureSession, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(10, 16, 0, 0) };
        foreach (var (label, control) in new (string, UIElement)[] { ("Tipo", kind), ("Etiqueta", tag), ("Estado de revisión", review), ("Buscar sala, torneo o nota", search) }) {
            var field=Field(label, control);
            ((FrameworkElement)field).Margin=new Thickness(0, 0, 12, 12);
            filters.Children.Add(field);
        }
        filters.Children.Add(session);
        // Each handler stores the new value, returns to page 0 and rerenders, so a narrower result
        // starts from its first page.
        kind.SelectionChanged+=(_, _) => { captureKind=(string)kind.SelectedItem; capturePage=0; RenderCaptures(); };
        tag.SelectionChanged+=(_, _) => { captureTag=(string)tag.SelectedItem; capturePage=0; RenderCaptures(); };
        review.SelectionChanged+=(_, _) => { captureReview=(string)review.SelectedItem; capturePage=0; RenderCaptures(); };
        search.TextChanged+=(_, _) => { captureSearch=search.Text; capturePage=0; RenderCaptures(); };
        session.Checked+=(_, _) => { captureSession=true; capturePage=0; RenderCaptures(); };
        session.Unchecked+=(_, _) => { captureSession=false; capturePage=0; RenderCaptures(); };
        var actions=new WrapPanel();
        actions.Children.Add(Btn("Importar capturas anteriores", ImportCaptures));
        actions.Children.Add(Btn("Importar videos", ImportHandVideos));
        actions.Children.Add(Btn("Recuperar videos de OBS", RecoverHandVideos));
        // The button's own action is empty. The Click handler added below opens the folder menu
        // under the button.
        var folders=Btn("Carpetas", () => { });
        var folderMenu=new ContextMenu();
        foreach (var (header, folder) in new[] { ("Capturas", "Capturas"), ("Videos", "Videos") }) {
            var item=new MenuItem { Header=header };
            item.Click+=(_, _) => Open(Path.Combine(Store.Root, folder));
            folderMenu.Items.Add(item);
        }
        folders.ContextMenu=folderMenu;
        folders.Click+=(_, _) => { folderMenu.PlacementTarget=folders; folderMenu.IsOpen=true; };
        actions.Children.Add(folders);
        var card=new StackPanel();
        card.Children.Add(T("Agregar archivos", 13));
        card.Children.Add(actions);
        card.Children.Add(new Border { Height=1, Background=B("#40364E"), Margin=new Thickness(0, 6, 0, 12) });
        card.Children.Add(T("Buscar y filtrar", 13));
        card.Children.Add(filters);
        body.Children.Add(new Border { Background=B("#1C1928"), BorderBrush=B("#40364E"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12), Padding=new Thickness(16), Margin=new Thickness(0, 0, 0, 16), Child=card });
        var selection=new WrapPanel();
        selection.Children.Add(Btn("Seleccionar página", SelectCapturePage));
        selection.Children.Add(Btn("Quitar selección", () => { captureSelected.Clear(); RenderCaptures(); }));
        var deleteButton=Btn("Borrar seleccionadas", () => DeleteCaptures(captureSelected));
        deleteButton.Margin=new Thickness(16, 0, 0, 8);
        // The delete button is kept in a field so UpdateCaptureSelectionActions can enable it once
        // something is selected.
        captureDelete=deleteButton;
        selection.Children.Add(deleteButton);
        body.Children.Add(new Expander { Header="Seleccionar archivos", Content=selection, Margin=new Thickness(0, 0, 0, 12) });
        var pager=new DockPanel { LastChildFill=true, Margin=new Thickness(0, 0, 0, 12) };
        var paging=new WrapPanel();
        // Anterior stops at page 0.
        capturePrevious=Btn("Anterior", () => { capturePage=Math.Max(0, capturePage-1); RenderCaptures(); });
        captureNext=Btn("Siguiente", () => { capturePage++; RenderCaptures(); });
        paging.Children.Add(capturePrevious);
        paging.Children.Add(captureNext);
        DockPanel.SetDock(paging, Dock.Right);
        pager.Children.Add(paging);
        captureCount.Margin=new Thickness(0, 0, 16, 8);
        captureCount.FontSize=12;
        captureCount.VerticalAlignment=VerticalAlignment.Center;
        captureCount.Foreground=B("#C4B5D9");
        // captureCount and captureRows are reused across visits. Detach takes them out of their
        // previous parent, because WPF refuses an element that already has one.
        Detach(captureCount);
        pager.Children.Add(captureCount);
        body.Children.Add(pager);
        Detach(captureRows);
        body.Children.Add(captureRows);
        RenderCaptures();
    }
    void UpdateCaptureSelectionActions() {
        if (captureDelete is not null) {
            // Deleting needs both a readable ledger and at least one selected item.
            captureDelete.IsEnabled=capturesReadable&&captureSelected.Count>0;
        }
    }
    List<StudyCapture> FilteredCaptures() {
        // For the kind filter, Videos keeps IsVideo items and Capturas keeps the rest. Tag, review
        // state, search text and the optional session go to StudyRules.Matches. Results come
        // newest first by Time.
        return captures
            .Where(c => (captureKind=="Todos"||(captureKind=="Videos"&&c.IsVideo||captureKind=="Capturas"&&!c.IsVideo))
                &&StudyRules.Matches(c, captureTag, captureReview, captureSearch, captureSession ? settings.CurrentSessionId : ""))
            .OrderByDescending(c => c.Time)
            .ToList();
    }
    }
