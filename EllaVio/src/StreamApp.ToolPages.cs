/*
 * Builds several tool pages of the main window by clearing the shared body panel and refilling it,
 * and adds a licence watchdog. Each page first flushes open schedule editors through SaveGrid and
 * then highlights its navigation entry. The moments page edits the shared momentBook and the
 * selected momentRun, saving every change through StreamMomentRules.Save and often rebuilding
 * itself to show the result. The backgrounds page reads embedded PNG resources, the recording
 * guide is a single reusable child window, and the licence monitor polls a timer that saves, stops
 * audio and overlays, and closes the window once validation fails.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Text.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;
public partial class StreamApp:Window{
void MomentsPage(){
// Pending schedule edits are saved before body.Children.Clear removes the editors; every page in
// this file starts with the same guard.
if(scheduleEditors.Count>0)SaveGrid();
SelectNav("Momentos");body.Children.Clear();PageHeading("Momentos del stream","Guardá esta mano crea un video desde el búfer de OBS. Marcar momento, con Ctrl + Alt + M, conserva tiempos y notas de una transmisión activa.");
// The segment button only sets newMomentSegment and a hint text; nothing is saved at this point.
HandControls();var controls=new WrapPanel();controls.Children.Add(Btn("Marcar momento",()=>Run(MarkMoment)));controls.Children.Add(Btn("Separar próximo tramo",()=>{newMomentSegment=true;feedback.Text="La próxima marca abrirá otro tramo.";}));body.Children.Add(controls);
// Runs are listed newest first, and a null momentRun falls back to the last run. SelectedItem is
// assigned before the handler is attached, so the initial selection does not trigger a rebuild,
// while a user choice rebuilds the whole page, including this ComboBox.
var runs=new ComboBox{ItemsSource=momentBook.Runs.AsEnumerable().Reverse().ToList(),Margin=new(0,12,0,12)};momentRun??=momentBook.Runs.LastOrDefault();runs.SelectedItem=momentRun;runs.SelectionChanged+=(_,_)=>{momentRun=runs.SelectedItem as StreamMomentRun;MomentsPage();};body.Children.Add(runs);
// Bad input throws and leaves BeforeSeconds unchanged: "700" or "abc" fail, while "30" is stored
// and the whole book is saved.
var before=new TextBox{Text=momentBook.BeforeSeconds.ToString()};body.Children.Add(Field("ANTICIPACIÓN PARA NUEVAS MARCAS (0–600 SEGUNDOS)",before));body.Children.Add(Btn("Guardar anticipación",()=>{if(!int.TryParse(before.Text,out int seconds)||seconds is<0 or>600)throw new IOException("Ingresá entre 0 y 600 segundos.");momentBook.BeforeSeconds=seconds;StreamMomentRules.Save(MomentPath,momentBook);}));
// With no run, the page ends after the shared settings. The run is copied to a local so every
// closure below keeps the run on screen even if momentRun changes. The value is widened to long
// before Math.Abs because Math.Abs(int.MinValue) would overflow; -90 passes, 90000 fails.
if(momentRun==null)return;var run=momentRun;var offset=new TextBox{Text=run.OffsetSeconds.ToString()};body.Children.Add(Field("DESFASE DEL VIDEO EN SEGUNDOS (+ / −)",offset));body.Children.Add(Btn("Aplicar desfase",()=>{if(!int.TryParse(offset.Text,out int seconds)||Math.Abs((long)seconds)>86_400)throw new IOException("Desfase inválido.");run.OffsetSeconds=seconds;StreamMomentRules.Save(MomentPath,momentBook);MomentsPage();}));
// Only the displayed run is exported; a cancelled dialog writes nothing.
body.Children.Add(Btn("Exportar marcas",()=>{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Texto|*.txt",FileName="Momentos-stream.txt"};if(dialog.ShowDialog(this)==true)File.WriteAllText(dialog.FileName,StreamMomentRules.Export(run));}));
body.Children.Add(T("Si el video recorta el inicio o hubo reconexiones, comprobá una marca y ajustá el desfase de ese tramo. La hora original se conserva.",12));
// Marks are shown newest first without reordering the stored list.
foreach(var mark in run.Moments.AsEnumerable().Reverse()){
// Both times come from StreamMomentRules using the run and the mark, so a change to the run's
// offset shows up here after the rebuild.
var content=new StackPanel();content.Children.Add(T("Video "+StreamMomentRules.Time(StreamMomentRules.Video(run,mark))+" · Revisar desde "+StreamMomentRules.Time(StreamMomentRules.Review(run,mark)),14));
// The note is written back and the whole book saved when focus leaves the box; the page is not
// rebuilt, so typing is not interrupted.
var note=new TextBox{Text=mark.Note,ToolTip="Nota opcional"};note.LostKeyboardFocus+=(_,_)=>{mark.Note=note.Text;StreamMomentRules.Save(MomentPath,momentBook);};content.Children.Add(note);
// Deletion removes this exact mark object only after a Yes answer, then saves and rebuilds the
// list.
var actions=new WrapPanel();actions.Children.Add(Btn("Copiar tiempo",()=>Clipboard.SetText(StreamMomentRules.Time(StreamMomentRules.Video(run,mark)))));actions.Children.Add(Btn("Eliminar",()=>{if(StreamMessageBox.Show(this,"¿Eliminar esta marca?","Momentos",MessageBoxButton.YesNo)==MessageBoxResult.Yes){run.Moments.Remove(mark);StreamMomentRules.Save(MomentPath,momentBook);MomentsPage();}}));content.Children.Add(actions);
// The "Original" header formats mark.Milliseconds directly, so offset changes never alter it.
body.Children.Add(Card("Marca","Original "+StreamMomentRules.Time(mark.Milliseconds),content));}
}
/// <summary>
/// The resource name is built from the id; a missing resource throws IOException. The stream is
/// copied into a new array that the caller owns.
/// </summary>
static byte[] BackgroundBytes(string id){using var s=typeof(StreamApp).Assembly.GetManifestResourceStream("EllaVio.OverlayAssets."+id+".png")??throw new IOException("Falta el diseño "+id);using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
/// <summary>
/// OnLoad makes EndInit read the whole stream, so disposing the MemoryStream on return is harmless.
/// Freeze makes the bitmap read-only and shareable across threads. Every call decodes a new bitmap.
/// </summary>
static BitmapImage BackgroundBitmap(string id){using var s=new MemoryStream(BackgroundBytes(id));var b=new BitmapImage();b.BeginInit();b.CacheOption=BitmapCacheOption.OnLoad;b.StreamSource=s;b.EndInit();b.Freeze();return b;}
void BackgroundsPage(){
if(scheduleEditors.Count>0)SaveGrid();
SelectNav("Fondos para stream");body.Children.Clear();
PageHeading("Fondos para tu stream","Los 8 diseños originales, en PNG con transparencia. Exportá el diseño y agregalo como fuente Imagen en OBS o Streamlabs, por encima de la mesa, cámara y grilla. Ajustá cada fuente a las aberturas conservando sus proporciones.");
var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=2};body.Children.Add(grid);
// BackgroundIds and BackgroundNames are paired by index, so the names array must be at least as
// long as the ids.
for(int i=0;i<BackgroundIds.Length;i++){var id=BackgroundIds[i];var name=BackgroundNames[i];
// id and name are fresh locals on each pass, so each card's buttons capture their own design.
var content=new StackPanel();content.Children.Add(new Border{Background=B("#333344"),Child=new Image{Source=BackgroundBitmap(id),Stretch=Stretch.Uniform}});content.Children.Add(T("PNG transparente · 1672 × 941",12));
// The preview window is non-modal and decodes the image again on each click.
content.Children.Add(Btn("Ver en grande",()=>new Window{Owner=this,Title=name,Width=1100,Height=720,Background=B("#333344"),Content=new Image{Source=BackgroundBitmap(id),Stretch=Stretch.Uniform}}.Show()));
// The saved file is the embedded resource's raw bytes, not a re-encoded bitmap, which keeps the
// original transparency.
content.Children.Add(Btn("Guardar PNG",()=>{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="PNG transparente|*.png",FileName="Overlay - "+name+".png"};if(dialog.ShowDialog(this)==true){File.WriteAllBytes(dialog.FileName,BackgroundBytes(id));feedback.Text="PNG guardado con su transparencia original.";}}));
grid.Children.Add(Card(name,"",content));}
}
/// <summary>
/// Appends a card to body without clearing it, so it adds to whatever page is being built.
/// </summary>
void StreamlabsHandControls(){
var content=new StackPanel();content.Children.Add(T("Grabaciones con Streamlabs Desktop",20));content.Children.Add(T("La grabación y los replays se guardan desde Streamlabs. En esta versión, el clip automático con reacción y el ajuste remoto del búfer están integrados con OBS Studio. Podés importar los videos de Streamlabs a Capturas y revisarlos igual que los demás.",13));content.Children.Add(Btn("Configurar Streamlabs · paso a paso",ShowStreamlabsRecordingGuide));content.Children.Add(Btn("Importar videos de Streamlabs",()=>ImportHandVideos()));content.Children.Add(Btn("Ver videos en Capturas",OpenHandVideos));
body.Children.Add(Card("Videos de Streamlabs","Guía local · grabación y replay manual · biblioteca compartida",content));
}
void ShowStreamlabsRecordingGuide(){
// Only one guide window exists at a time; while it is open, a second request just brings it
// forward.
if(streamlabsRecordingGuide?.IsVisible==true){streamlabsRecordingGuide.Activate();return;}
var window=new Window{Owner=this,Title="Configurar grabaciones · Streamlabs Desktop",Width=850,Height=780,MinWidth=650,MinHeight=540,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=B("#13101E"),Foreground=B("#ECE8F6"),FontFamily=FontFamily,FontSize=13};streamlabsRecordingGuide=window;var content=new StackPanel{Margin=new(24)};window.Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
// Local helper that appends a title and its text to the guide's panel.
void Step(string title,string text){content.Children.Add(T(title,16));content.Children.Add(T(text,13));}
content.Children.Add(T("Grabá y revisá tus manos con Streamlabs",24));content.Children.Add(T("La configuración se realiza en Streamlabs. Stream permite importar y revisar los videos; su botón de clip automático está integrado por ahora con OBS Studio.",14));
Step("1. Elegí dónde guardar","En Streamlabs Desktop abrí Ajustes → Salida y buscá Grabación. Elegí la ruta o carpeta de grabación, el formato y la calidad. Revisá las pistas de audio para incluir tu micrófono y el sonido deseado. Aplicá los cambios.");
Step("2. Para grabar una sesión completa","Usá el botón de grabación de Streamlabs para empezar y detener el video. Antes de jugar, hacé una prueba corta y abrí el archivo de la carpeta elegida para comprobar imagen y audio.");
content.Children.Add(Card("3. Para guardar solo los últimos instantes","Estos tiempos son una referencia para configurarlos manualmente en Streamlabs.",HandDurationControls(false)));
Step("4. Activá el búfer de repetición","En Ajustes → Salida habilitá Replay Buffer / Búfer de repetición y configurá el tiempo máximo con la suma anterior + reacción. Por ejemplo: 120 + 10 = 130 segundos. Aplicá los cambios. En Atajos configurá Guardar repetición / Save Replay con una combinación libre.");
Step("5. Inicialo antes de jugar y guardá la mano","En Streamlabs pulsá Start Replay Buffer / Iniciar búfer de repetición antes de jugar. Dejá acumular el historial elegido. Para incluir tu reacción, esperá los segundos adicionales elegidos después de la mano y recién entonces usá Guardar repetición en Streamlabs. Esta espera y el guardado son manuales en Streamlabs; la botonera de Stream abre esta guía.");
Step("6. Confirmá que graba lo mismo que emitís","Si usás Grabación selectiva, revisá la visibilidad de cada fuente: las mesas, cámara y overlays deseados deben estar visibles tanto en la emisión como en la grabación. Con esa función es posible grabar una composición distinta a la que ve el público. Verificá con un video corto.");
Step("7. Incorporalo a la biblioteca de Stream","Buscá el archivo en la ruta de grabación configurada en Streamlabs. En Stream → Capturas → Importar videos seleccioná el archivo. Se crea una copia en la biblioteca: podés reproducirlo, agregar notas y etiquetas y marcarlo como revisado. El original de Streamlabs se conserva.");
var actions=new WrapPanel();actions.Children.Add(Btn("Importar videos a Capturas",()=>ImportHandVideos()));actions.Children.Add(Btn("Ver videos",OpenHandVideos));actions.Children.Add(Btn("Ver guía de OBS Studio",ShowObsHandGuide));StyleHandButtons(actions);content.Children.Add(actions);
var help=new StackPanel();help.Children.Add(T("Si no se guarda: comprobá que el búfer esté iniciado, que el atajo no esté ocupado y que la carpeta tenga espacio. Si el video es corto, dejá acumular historial y revisá el límite de memoria. Para no olvidarte del inicio podés activar en Streamlabs el inicio automático del búfer al transmitir.",13));
var links=new WrapPanel();
// UseShellExecute lets the shell open the URL in the default browser; without it the address would
// be started as an executable and fail.
links.Children.Add(Btn("Guía oficial de replays",()=>Process.Start(new ProcessStartInfo("https://support.streamlabs.com/hc/en-us/articles/360044252953-Instant-Replays-in-Streamlabs-Desktop"){UseShellExecute=true})));
links.Children.Add(Btn("Grabación y audio · guía oficial",()=>Process.Start(new ProcessStartInfo("https://streamlabs.com/content-hub/post/streamlabs-desktop-recording-functionality"){UseShellExecute=true})));StyleHandButtons(links);help.Children.Add(links);
content.Children.Add(new Expander{Header="Ayuda y documentación oficial",Foreground=B("#CBB9ED"),Content=help,Margin=new(0,16,0,16)});
// Clearing the field on close lets the next request build a fresh window.
window.Closed+=(_,_)=>streamlabsRecordingGuide=null;window.Show();
}
void InitializeLicenseMonitor(){
// When the gate is inactive, nothing is wired and the timer never starts.
if(!StreamLicenseGate.Active)return;
licenseTimer.Tick+=(_,_)=>{
// A valid licence ends the tick without any action.
if(StreamLicenseGate.Valid(out var message))return;
// The flag is set and the timer stopped before any UI appears, so a tick arriving while the
// message box is open cannot run the shutdown again.
licenseExpired=true;licenseTimer.Stop();
// Save failures are swallowed so the shutdown still proceeds.
try{if(scheduleEditors.Count>0)SaveGrid();}catch{}
StopAllSounds();StopTableOverlays();obs?.Dispose();
StreamMessageBox.Show(this,message+"\nTus datos se conservan. Volvé a abrir Stream para activar una licencia.","Activar Órbita Stream");
Close();};
Loaded+=(_,_)=>licenseTimer.Start();
// Closing handlers run in subscription order, so this only clears a cancel set by handlers
// attached earlier.
Closing+=(_,e)=>{if(licenseExpired)e.Cancel=false;};
Closed+=(_,_)=>licenseTimer.Stop();
}
void LicensePage(){
if(scheduleEditors.Count>0)SaveGrid();
SelectNav("Licencia");body.Children.Clear();
PageHeading("Licencia de Órbita Stream",StreamLicenseGate.Status);
// Expires holds Unix seconds. A null Current or a value of 0 hides the date; otherwise it is shown
// in local time.
if(StreamLicenseGate.Current?.Expires>0)
body.Children.Add(T("Vence el "+DateTimeOffset.FromUnixTimeSeconds(StreamLicenseGate.Current.Expires).ToLocalTime().ToString("dd/MM/yyyy HH:mm"),14));
body.Children.Add(T("Código de esta PC",14));body.Children.Add(new TextBox{Text=StreamLicenseGate.Machine,IsReadOnly=true,TextWrapping=TextWrapping.Wrap});
// The request panel gets the machine code and reports its messages through the shared feedback
// text.
body.Children.Add(new LicenseRequestPanel(StreamLicenseGate.Machine,message=>feedback.Text=message));
// The page is rebuilt only when Activate reports success, so the new status appears.
body.Children.Add(Btn("Activar o renovar licencia de Stream",()=>{if(StreamLicenseGate.Activate(this,""))LicensePage();}));
body.Children.Add(T("La licencia está vinculada a esta PC. La prueba dura 72 horas corridas y no se reinicia al actualizar o reinstalar la aplicación. Después del vencimiento se requiere una licencia válida de Stream; los datos se conservan.",13));
}
/// <summary>
/// Works like T but sets Tag to "UserText", so other code can pick these blocks out.
/// </summary>
TextBlock UserText(string value,double size=14){var text=T(value,size);text.Tag="UserText";return text;}
}
