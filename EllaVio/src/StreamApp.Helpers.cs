/*
 * Nested helper classes that hold the state and event handlers behind several StreamApp windows
 * and dialogs. Each keeps a reference back to the owning StreamApp and calls into it to parse,
 * save, refresh, capture or play. Handlers are instance methods, so the values they need travel in
 * fields set up before the handlers are wired. The import dialog fills owner.importEditors, and
 * its confirm step later reads that list. The overlay preview loop is driven by a timer and by
 * user actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

public partial class StreamApp : Window
{
  private sealed partial class ImportDialog
  {
    /// <summary>
    /// Rebuilds the preview from the current input text and keeps one RowFields editor per parsed
    /// tournament in owner.importEditors, which ConfirmImport later reads back.
    /// </summary>
    internal void ShowImportedRows()
    {
      // Both are cleared so that repeated calls replace the editors and visuals instead of adding
      // to them.
      owner.importEditors.Clear(); preview.Children.Clear();
      foreach (var t in Store.Parse(input.Text))
      {
        var f=owner.CreateRowFields(t); owner.importEditors.Add(f);
        var box=new StackPanel(); box.Children.Add(owner.RowInputs(f,false));
        if(t.ImportWarning.Length>0)box.Children.Add(new TextBlock{Text=t.ImportWarning,Foreground=B("#D3AF6F"),FontSize=11,Margin=new Thickness(0,6,0,0)});
        preview.Children.Add(new Border{Child=box,Padding=new Thickness(10),Background=B("#221C30"),CornerRadius=new CornerRadius(10),Margin=new Thickness(0,0,0,8)});
      }
      // With zero rows, confirming is disabled and the advanced section is expanded so the
      // recognized text can be checked.
      count.Text=owner.importEditors.Count==0?"No se encontraron filas de torneos. Revisá el texto reconocido abajo.":$"{owner.importEditors.Count} torneos encontrados · Revisá nombre y buy-in. La hora puede quedar vacía.";
      owner.importConfirm.Content=$"Agregar {owner.importEditors.Count} torneos";owner.importConfirm.IsEnabled=owner.importEditors.Count>0;
      if(owner.importEditors.Count==0)advanced.IsExpanded=true;
    }
    /// <summary>
    /// Lets the user choose column bounds on the imported image and rebuilds the rows from words in
    /// those columns. A null choice means nothing was picked, and nothing changes.
    /// </summary>
    internal void ApplyImageColumns()
    {
      var columns=owner.ChooseImportColumns(imagePath);
      if(columns==null)return;
      var text=ScheduleImport.ReadColumns(imageWords.Value,columns,ReadImageWidth(imagePath));
      // An empty result leaves the existing input text and rows as they were.
      if(string.IsNullOrWhiteSpace(text)){count.Text="No se encontraron filas en las columnas elegidas. Revisá los límites.";return;}
      input.Text=text;
      ShowImportedRows();
    }
    /// <summary>
    /// Any exception from saving or reading a row is shown in the count label, and the dialog stays
    /// open.
    /// </summary>
    internal void ConfirmImport(object sender, RoutedEventArgs args)
    {
      try
      {
        owner.SaveGrid();
        // All rows are read into a list before settings is touched, so an exception from ReadRow
        // leaves settings.Tournaments unchanged.
        var rows=owner.importEditors.Select(ReadRow).ToList();
        // Each row is moved into the current session, and its warning is cleared so it is not
        // stored with the tournament.
        foreach(var row in rows){row.Item.Time=row.Time;row.Item.Name=row.Name;row.Item.BuyIn=row.BuyIn;row.Item.SessionId=owner.settings.CurrentSessionId;row.Item.ImportWarning="";}
        owner.settings.Tournaments.AddRange(rows.Select(r=>r.Item));
        owner.Save();owner.RefreshGrid();dialog.Close();
        owner.feedback.Text=$"Se agregaron {rows.Count} torneos a la sesión.";
      }
      catch(Exception e){count.Text=e.Message;}
    }
  }
  /// <summary>
  /// Identifies a playing clip by its Id; Matches compares only that Id.
  /// </summary>
  private sealed class SoundClipPlayback
  {
    public string id;
    public StreamApp owner;
    public SoundClip clip;
    internal bool Matches(SoundClip c) => c.Id==id;
  }
  /// <summary>
  /// Cleans up after one MediaPlayer when playback ends or fails.
  /// </summary>
  private sealed class SoundPlayerCleanup
  {
    public MediaPlayer player;
    public SoundClipPlayback sound;
    internal void Finish()
    {
      // The player is unregistered only if it is still the one stored for this id. A newer player
      // started for the same clip stays registered and keeps its label.
      if(sound.owner.soundPlayers.TryGetValue(sound.id,out var current)&&ReferenceEquals(current,player))
      {
        sound.owner.soundPlayers.Remove(sound.id);
        // The label returns to any stored key issue for the clip, or to "Listo".
        if(sound.owner.soundPlayLabels.TryGetValue(sound.id,out var label))label.Text=sound.owner.soundKeyIssues.GetValueOrDefault(sound.id,"Listo");
      }
      // Runs whether or not the player was still registered.
      player.Close();
    }
    internal void OnEnded(object sender, EventArgs args) => Finish();
    internal void OnFailed(object sender, ExceptionEventArgs e)
    {
      Finish();
      sound.owner.soundMessage.Text="No se pudo reproducir «"+sound.clip.Name+"»: "+e.ErrorException.Message;
    }
  }
  /// <summary>
  /// Each action closes the guide window before opening the next view. Closing also clears
  /// owner.streamlabsRecordingGuide.
  /// </summary>
  private sealed class RecordingGuide
  {
    public StackPanel content;
    public StreamApp owner;
    public Window window;
    internal void AddCard(string title, string text) => content.Children.Add(owner.Card(title,"",owner.T(text,13)));
    internal void ImportHands(){window.Close();owner.ImportHandVideos();}
    internal void OpenHands(){window.Close();owner.OpenHandVideos();}
    internal void UseObs(){window.Close();owner.ShowObsHandGuide();}
    internal void OnClosed(object sender, EventArgs args) => owner.streamlabsRecordingGuide=null;
  }
  /// <summary>
  /// Drives the overlay preview: it picks the current rotation phase, rebuilds the preview only
  /// when data or phase changes, and scrolls the grid panel over time.
  /// </summary>
  private sealed class OverlayPreviewLoop
  {
    public StreamApp owner;
    public string signature;
    public Stopwatch clock;
    public int oldPhase;
    public int? forcedPhase;
    public string dataKey;
    public StackPanel host;
    public ScrollViewer scroll;
    public TextBox summaryTime;
    public TextBox gridTime;
    public TextBlock notice;
    public CheckBox alternate;
    public DispatcherTimer timer;
    internal void CopyOverlayPath()
    {
      Clipboard.SetText(Store.OverlayPath);
      owner.feedback.Text="Ruta copiada. En OBS agregá Fuente Navegador → Archivo local.";
    }
    internal void Refresh()
    {
      var settings=owner.settings;
      // This signature covers the settings that affect rotation. When it changes, the clock
      // restarts at zero, and oldPhase is set to -2 so the next comparison sees a change unless
      // Phase returns -2.
      string current=$"{settings.OverlayAlternate}:{settings.OverlaySummarySeconds}:{settings.OverlayGridSeconds}:{settings.CurrentSessionId}:{settings.FinalTableEnabled}:{settings.FinalTableSession}";
      if(signature!=current){signature=current;clock.Restart();oldPhase=-2;}
      int phase=forcedPhase??OverlayCycle.Phase(settings,clock.Elapsed.TotalSeconds);
      // Includes the clock as HH:mm, so the preview is rebuilt at least once a minute as well as
      // on data changes.
      string key=JsonSerializer.Serialize(new{settings.Tournaments,settings.FinalTablePrizes,settings.FinalTableName,settings.FinalTableRemaining,Clock=DateTime.Now.ToString("HH:mm")});
      if(dataKey!=key||phase!=oldPhase)
      {
        dataKey=key;
        host.Children.Clear();host.Children.Add(owner.BuildSessionPreview(phase));
        scroll.ScrollToTop();
        oldPhase=phase;
      }
      // In phase 1 the grid scrolls in step with GridProgress; for example, a progress of 0.5 with
      // ScrollableHeight 400 gives offset 200.
      if(phase==1)scroll.ScrollToVerticalOffset(scroll.ScrollableHeight*OverlayCycle.GridProgress(settings,clock.Elapsed.TotalSeconds));
      scroll.VerticalScrollBarVisibility=phase<0?ScrollBarVisibility.Auto:ScrollBarVisibility.Hidden;
    }
    internal void Apply()
    {
      // Both fields must parse as whole numbers from 1 to 600. Values such as "0" or "abc" stop
      // the apply, and nothing is saved.
      if(!int.TryParse(summaryTime.Text,out int summarySeconds)||summarySeconds<1||summarySeconds>600||!int.TryParse(gridTime.Text,out int gridSeconds)||gridSeconds<1||gridSeconds>600)
      {
        notice.Text="Ingresá entre 1 y 600 segundos para cada panel y pulsá Aplicar.";notice.Foreground=B("#FFADAD");return;
      }
      owner.settings.OverlayAlternate=alternate.IsChecked==true;owner.settings.OverlaySummarySeconds=summarySeconds;owner.settings.OverlayGridSeconds=gridSeconds;
      owner.Save();
      notice.Text="Guardado. En OBS usá la nueva ruta o Actualizar vista en OBS.";notice.Foreground=B("#7BD9B4");
      // If the durations changed, the new signature makes Refresh restart the clock.
      Refresh();
    }
    internal void OnApplyClick(object sender, RoutedEventArgs args) => Apply();
    /// <summary>
    /// Toggling alternate also runs the full Apply, so the toggle is not saved while a duration
    /// field is invalid.
    /// </summary>
    internal void OnAlternateClick(object sender, RoutedEventArgs args) => Apply();
    internal void OpenFinalTable() => owner.OpenFinalTable(null);
    /// <summary>
    /// Forced phase 2 overrides the computed phase until ResumeRotation clears it and restarts the
    /// clock.
    /// </summary>
    internal void ShowFinalPhase(){forcedPhase=2;Refresh();}
    internal void ResumeRotation(){forcedPhase=null;clock.Restart();Refresh();}
    internal void RefreshObs() => owner.Run(owner.RefreshObsOverlay);
    internal void OnTick(object sender, EventArgs args) => Refresh();
    internal void OnClosed(object sender, EventArgs args) => timer.Stop();
  }
  private sealed class BadgeSweep
  {
    public HashSet<nint> active;
    public StreamApp owner;
    /// <summary>
    /// A badge is stale when its handle is no longer in the active set or the window no longer
    /// exists.
    /// </summary>
    internal bool IsStale(nint handle) => !active.Contains(handle)||!Native.IsWindow(handle);
  }
  private sealed class BadgeCommands
  {
    public nint handle;
    public TableBadge badge;
    public BadgeSweep sweep;
    internal void CaptureTable() => sweep.owner.Run(CaptureTableAsync);
    internal Task CaptureTableAsync() => sweep.owner.CaptureTable(badge.Table);
    internal void ShowTable() => sweep.owner.QueueTableShow(badge,false);
    internal void SaveTableHand()
    {
      // With Streamlabs Desktop as provider, the recording guide is shown instead of saving the
      // hand.
      if(sweep.owner.settings.Provider=="Streamlabs Desktop"){sweep.owner.ShowStreamlabsRecordingGuide();return;}
      sweep.owner.SaveHand(badge.Table);
    }
    internal void ShowTableOnly() => sweep.owner.QueueTableShow(badge,true);
    internal void OnDrag(object sender, MouseButtonEventArgs e)
    {
      badge.Dragging=true;
      // DragMove returns after the mouse is released. The offset is then stored in
      // device-independent units: for example, a table Left of 1920 px at a scale of 1.5 is 1280,
      // so a badge at Left 1300 gets OffsetX 20. Dragging is reset in finally, and the
      // InvalidOperationException that DragMove throws when the left button is not pressed is
      // ignored.
      try{badge.Window.DragMove();Native.Rect current=Native.Bounds(handle);DpiScale currentDpi=VisualTreeHelper.GetDpi(badge.Window);badge.OffsetX=badge.Window.Left-current.Left/currentDpi.DpiScaleX;badge.OffsetY=badge.Window.Top-current.Top/currentDpi.DpiScaleY;}catch (InvalidOperationException){}finally{badge.Dragging=false;}
      e.Handled=true;
    }
  }
  private sealed class LiveTableCommands
  {
    public StreamApp owner;
    public Image preview;
    public TextBlock message;
    internal void ShowMain() => owner.Run(ShowMainAsync);
    internal async Task ShowMainAsync()
    {
      // The focus connection is required before the live table is refreshed and only the main
      // table is shown.
      owner.RequireFocusConnection();await owner.RefreshLiveTable();await owner.ShowOnlyMain();
      // The tables page is rebuilt only when it is the active page.
      if (owner.activePage=="Mesas del stream") owner.TablesWorkspacePage();
    }
    internal void OpenMosaic() => owner.Run(owner.OpenMosaicMode);
    internal void ShowProgram() => owner.Run(ShowProgramAsync);
    internal async Task ShowProgramAsync()
    {
      // A null preview leads to the Streamlabs message, and the current image is kept.
      owner.RequireFocusConnection();var program = await owner.ReadProgramPreview();
      if (program is not null) {
        preview.Source=program;
        message.Text = "Salida Programa · la imagen que sale al aire";
      } else
      {
        message.Text = "Revisá la salida al aire en Streamlabs. La vista previa local está disponible para OBS Studio.";
      }
    }
    internal void CaptureLive() => owner.Run(CaptureLiveAsync);
    internal async Task CaptureLiveAsync()
    {
      await owner.RefreshLiveTable();
      // The window under the live handle is used first, then the selected list item; if neither
      // exists, the capture is stopped with an IOException.
      var focus = Native.Windows().FirstOrDefault(IsLive)
          ?? owner.windows.SelectedItem as StreamWindow
          ?? throw new IOException("Mostrá una mesa antes de capturar su imagen.");
      await owner.CaptureTable(focus);
    }
    internal bool IsLive(StreamWindow t) => t.Handle==owner.liveHandle;
    internal void SaveHand()
    {
      if(owner.settings.Provider=="Streamlabs Desktop")
      {owner.ShowStreamlabsRecordingGuide();return;}
      owner.SaveHand(null);
    }
  }
  private sealed class DesignValidation
  {
    public string output;
    public StreamApp owner;
    public Tournament edited;
    public int recycled;
    /// <summary>
    /// Throws on the first failing check, so the report lists only the checks that passed before
    /// it.
    /// </summary>
    internal void Check(bool ok, string label)
    {
      if(!ok)throw new Exception(label);
      File.AppendAllText(Path.Combine(output,"design-validation.txt"),"PASS "+label+Environment.NewLine);
    }
    internal void SaveScreenshot(string name)
    {
      owner.UpdateLayout();
      // Renders the whole window at 96 dpi, using its current size with the fractional part
      // dropped.
      var bitmap=new RenderTargetBitmap((int)owner.ActualWidth,(int)owner.ActualHeight,96,96,PixelFormats.Pbgra32);
      bitmap.Render(owner);
      var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
      using (var file=File.Create(Path.Combine(output,name+".png")))encoder.Save(file);
    }
    internal bool IsEditedRow(RowFields e) => ReferenceEquals(e.Item,edited);
    internal bool IsEditedTournament(Tournament t) => t.Id==edited.Id;
    internal bool MatchesEdited(Tournament t) => t.Id==edited.Id;
    internal void CaptureColumnPicker()
    {
      // First throws if no window with this title is open.
      var picker=Application.Current.Windows.Cast<Window>().First(w=>w.Title=="Elegir columnas de la grilla");
      picker.UpdateLayout();
      var bitmap=new RenderTargetBitmap((int)picker.ActualWidth,(int)picker.ActualHeight,96,96,PixelFormats.Pbgra32);
      bitmap.Render(picker);
      var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
      using (var file=File.Create(Path.Combine(output,"stream-column-picker.png")))encoder.Save(file);
      // After the capture, it presses "Aplicar columnas" by raising the Click event directly.
      Descendants(picker).OfType<Button>().First(b=>b.Content as string=="Aplicar columnas").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }
    /// <summary>
    /// Both callbacks ignore the name and increment the same counter.
    /// </summary>
    internal void CountRecycled(string name) => recycled++;
    internal void CountReleased(string name) => recycled++;
  }
  private sealed class FinalTableValidation
  {
    public string report;
    public StreamApp owner;
    /// <summary>
    /// Same pattern as DesignValidation.Check, but it appends to the report path as given.
    /// </summary>
    internal void Check(bool value, string name)
    {
      if(!value)throw new Exception(name);
      File.AppendAllText(report,"PASS "+name+Environment.NewLine);
    }
    internal bool IsFinalTableName(TextBlock t) => t.Text==owner.settings.FinalTableName;
    internal bool ShowsFinalTableName(TextBlock t) => t.Text==owner.settings.FinalTableName;
  }
  private sealed class MosaicSceneFilter
  {
    public StreamApp owner;
    public HashSet<string> visible;
    public string scene;
    public bool includeHidden;
    public StreamMosaicProfile[] profiles;
    /// <summary>
    /// True when name is not a source in any slot of the focus live profile.
    /// </summary>
    internal bool NotInFocusProfile(string name) => !Enumerable.Range(0,owner.focusLiveProfile.Count).Any(i=>owner.focusLiveProfile.Source(i)==name);
    internal bool IsVisibleSlot(int i) => visible.Contains(owner.focusLiveProfile.Source(i));
    /// <summary>
    /// A profile must be prepared and aimed at this scene. It then matches if any of its sources is
    /// visible, or, when includeHidden is set, if its slot count equals the selected focus count;
    /// for example, a selection of 6 matches only 6-slot profiles, and a non-integer selection
    /// counts as 4.
    /// </summary>
    internal bool MatchesScene(StreamMosaicProfile p)
    {
      if(!p.Prepared||p.TargetScene!=scene)return false;
      if(Enumerable.Range(0,p.Count).Any(i=>visible.Contains(p.Source(i))))return true;
      if(!includeHidden)return false;
      return p.Count==(owner.focusCount.SelectedItem is int selected?selected:4);
    }
    /// <summary>
    /// Same test as NotInFocusProfile, applied to the first profile in the array.
    /// </summary>
    internal bool NotInFirstProfile(string name) => !Enumerable.Range(0,profiles[0].Count).Any(i=>profiles[0].Source(i)==name);
  }
}
