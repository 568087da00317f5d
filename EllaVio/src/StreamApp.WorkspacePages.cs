/*
 * Builds two workspace pages for Stream: settings and help. It also adds per-workspace navigation
 * and handles the main window's lifecycle and hotkey events. A dialog factory and a language timer
 * keep text translated. Small holder classes carry table focus, clips, schedule rows, translated
 * text and table badges. Static logical-tree walkers let code find, click and snapshot elements in
 * a window. Pages are built by calling BeginWorkspacePage and then appending cards to body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Forms=System.Windows.Forms;
using Drawing=System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button=System.Windows.Controls.Button;
using TextBox=System.Windows.Controls.TextBox;
using Panel=System.Windows.Controls.Panel;
using Orientation=System.Windows.Controls.Orientation;
using Size=System.Windows.Size;
using MouseButtonEventArgs=System.Windows.Input.MouseButtonEventArgs;
using ProcessStartInfo=System.Diagnostics.ProcessStartInfo;
using Rectangle=System.Windows.Shapes.Rectangle;
using System.Collections;
using System.Text.RegularExpressions;

public partial class StreamApp:Window{
 void AppSettingsPage(){
  BeginWorkspacePage("Ajustes","Ajustes de Stream","La configuración que usás cada tanto, fuera del menú de trabajo.");
  body.Children.Add(BuildStreamLanguageSettings());
  // The status line depends on setup state. A completed and migrated setup reports that the old
  // configuration was kept. A completed setup reports that the tour is done. Anything else invites
  // the user to resume.
  var setup=new StackPanel();setup.Children.Add(T(settings.GuidedSetup.Completed?settings.GuidedSetup.Migrated?"Tu configuración anterior se conservó al actualizar.":"Ya completaste el recorrido inicial.":"Podés retomar el recorrido desde donde lo dejaste.",13));
  // The resume button is added only while the guided setup is in progress. The restart button is
  // always offered.
  var actions=new WrapPanel();if(settings.GuidedSetup.InProgress)actions.Children.Add(Btn("Retomar recorrido",ResumeGuidedSetup));
  actions.Children.Add(Btn("Volver a configurar mi stream",StartGuidedSetup));setup.Children.Add(actions);
  setup.Children.Add(T("Repetir el recorrido no borra datos, contraseñas ni el acomodo de las mesas. Si elegís preparar otra distribución, se te avisa antes de cambiarla.",12));
  body.Children.Add(Card("Configuración guiada","Aparece una sola vez al empezar. Después la abrís desde acá.",setup));
  var area=new WrapPanel();area.Children.Add(Btn("Conexión OBS / Streamlabs",ObsPage));
  area.Children.Add(Btn("Duración de videos",MomentsPage));
  area.Children.Add(Btn("Prueba y licencia",LicensePage));
  body.Children.Add(Card("Conexión, videos y licencia","",area));
 }

 void HelpWorkspacePage(){
  BeginWorkspacePage("Manual de uso","¿En qué necesitás ayuda?","Abrí la guía de la función que estás usando.");
  var help=new WrapPanel();
  // A single button picks its target at build time: resume while a setup is in progress, otherwise
  // start a new one.
  help.Children.Add(Btn("Configuración guiada",settings.GuidedSetup.InProgress?new Action(ResumeGuidedSetup):new Action(StartGuidedSetup)));
  help.Children.Add(Btn("Videos de manos · paso a paso",ShowHandGuide));
  help.Children.Add(Btn("Grabaciones en Streamlabs",ShowStreamlabsRecordingGuide));
  help.Children.Add(Btn("Manual completo online",OpenOnlineManual));
  body.Children.Add(Card("Guías y ayuda","Las guías locales se abren dentro de Stream.",help));
 }

 void AddWorkspaceNavigation(){
  // Only the "Mesas del stream" and "Capturas" workspaces get extra buttons.
  var workspace=ParentNavigation(activePage);
  var navigation=new WrapPanel();
  if(workspace=="Mesas del stream"){navigation.Children.Add(Btn("Vista y modos",TablesWorkspacePage));navigation.Children.Add(Btn("Conexión",ObsPage));navigation.Children.Add(Btn("Elegir mesas del mosaico",FocusPage));navigation.Children.Add(Btn("Fondos",BackgroundsPage));}
  if(workspace=="Capturas"){navigation.Children.Add(Btn("Biblioteca",CapturesPage));navigation.Children.Add(Btn("Videos y marcas",MomentsPage));}
  // The row is added only when it holds buttons, so other workspaces get no empty margin.
  if(navigation.Children.Count>0){navigation.Margin=new Thickness(0,0,0,12);body.Children.Add(navigation);}
  // The reminder shows while setup runs unpaused, on any page except the setup page and Inicio.
  // Step is zero-based, so Step 0 shows "paso 1 de 3".
  if(settings.GuidedSetup.InProgress&&!settings.GuidedSetup.Paused&&activePage is not("Configuración guiada" or "Inicio")){
   var resume=new WrapPanel();resume.Children.Add(T("Configuración en curso · paso "+(settings.GuidedSetup.Step+1)+" de 3",12));
   resume.Children.Add(Btn("Volver al recorrido",GuidedSetupPage));body.Children.Add(resume);}
 }

 /// <summary>
 /// A new source clears the setup proof, both window handles and the assigned identity, and closes
 /// the live frame before saving. A non-string selection keeps the previous Source.
 /// </summary>
 void SourceSelectionChanged(object a,SelectionChangedEventArgs b){InvalidateSetupProof();liveHandle=assignedHandle=nint.Zero;assignedIdentity="";CloseLiveFrame();settings.Source=source.SelectedItem as string??settings.Source;Save();}
 void ForgetCredentials(object a,RoutedEventArgs b){settings.Remember=false;settings.Secret="";Save();}
 /// <summary>
 /// The grid is saved only when schedule editors exist. If credentials fail to save, or any step
 /// throws, closing is cancelled. When something throws, its message is also shown in feedback.
 /// </summary>
 void ClosingWindow(object a,CancelEventArgs e){try{if(scheduleEditors.Count>0)SaveGrid();if(!SaveCredentials())e.Cancel=true;}catch(Exception x){feedback.Text=x.Message;e.Cancel=true;}}
 /// <summary>
 /// obs may be null, so it is disposed conditionally.
 /// </summary>
 void ClosedWindow(object a,EventArgs b){StopTableOverlays();obs?.Dispose();focusCaptureTitles.Dispose();}
 /// <summary>
 /// Only this message and parameter pair marks a moment through Run and is flagged handled. The
 /// hook returns 0 for every message.
 /// </summary>
 nint HotkeyHook(nint hwnd,int msg,nint wp,nint lp,ref bool handled){if(msg==786&&wp.ToInt32()==710){Run(MarkMoment);handled=true;}return 0;}
 /// <summary>
 /// BackgroundIds and BackgroundNames are parallel arrays: the same index pairs an id with its
 /// display name.
 /// </summary>
 static readonly string[]BackgroundIds=["collage","art-deco","tropical","industrial","futurista","orbital","minimalista","clasico"];
 static readonly string[]BackgroundNames=["Collage de papel","Art déco esmeralda","Tropical","Industrial","Futurista Órbita","Orbital violeta","Minimalista grafito","Órbita clásico"];
 void PresentationLoaded(object a,RoutedEventArgs b)=>TranslateStreamPresentation();
 /// <summary>
 /// The dialog is owned by and centered on this window and shares its Resources and font. It is
 /// translated once loaded, and the caller shows it.
 /// </summary>
 Window Dialog(string title,double width,double height){var window=new Window{Owner=this,Title=title,Width=width,Height=height,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=B("#13101E"),Foreground=B("#ECE8F6"),FontFamily=FontFamily,FontSize=13,Resources=Resources};window.Loaded+=PresentationLoaded;return window;}
 /// <summary>
 /// Retranslates on every tick unless the language is "es", the language of the literal strings.
 /// </summary>
 void LanguageTimerTick(object a,EventArgs b){if(StreamLanguage.Code!="es")TranslateStreamPresentation();}
 void StopLanguageTimer(object a,EventArgs b)=>languageTimer.Stop();
 /// <summary>
 /// Sorting by this rank puts "Jugando" first, then "Por abrir" and "Cobré", and any other state
 /// last.
 /// </summary>
 internal static int StateRank(string state)=>state switch{"Jugando"=>0,"Por abrir"=>1,"Cobré"=>2,_=>3};
 sealed class FocusBinding{public StreamWindow Table;public uint Pid;public bool Hidden,Retired;}
 sealed class HandClip{public string Path{get;set;}="";public string Table{get;set;}="";public DateTimeOffset SavedUtc{get;set;}=DateTimeOffset.UtcNow;}
 sealed class RowFields{public Tournament Item;public TextBox Time,Name,BuyIn;}
 /// <summary>
 /// Keyed weakly by element, so entries disappear once an element is collected. Each one maps keys
 /// to original and shown text.
 /// </summary>
 static readonly ConditionalWeakTable<DependencyObject,Dictionary<string,PresentedText>>languageRecords=new();
 sealed class PresentedText{public string Original="";public string Shown="";}
 sealed class TableBadge{
  public Window Window;public StreamWindow Table;public Button ObsButton,HandButton,SoloButton;
  public bool Dragging;public double?OffsetX,OffsetY;public string ShowError="";
 }
 /// <summary>
 /// Depth-first over the logical tree, excluding parent itself. It recurses through
 /// non-FrameworkElement children but yields only FrameworkElements.
 /// </summary>
 internal static IEnumerable<FrameworkElement>Descendants(DependencyObject parent){
  foreach(var item in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>()){
   if(item is FrameworkElement found)yield return found;
   foreach(var element in Descendants(item))yield return element;}
 }
 /// <summary>
 /// Pre-order over the logical tree, starting with value itself and yielding every
 /// DependencyObject.
 /// </summary>
 internal static IEnumerable<DependencyObject>Flatten(DependencyObject value){
  yield return value;
  foreach(var child in LogicalTreeHelper.GetChildren(value).OfType<DependencyObject>())foreach(var item in Flatten(child))yield return item;
 }
 /// <summary>
 /// Same traversal as Descendants.
 /// </summary>
 internal static IEnumerable<FrameworkElement>QualifiedVisuals(DependencyObject parent){
  foreach(var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>()){
   if(child is FrameworkElement element)yield return element;
   foreach(var item in QualifiedVisuals(child))yield return item;}
 }
 /// <summary>
 /// Matches only buttons whose Content is exactly this string. It throws if none matches and raises
 /// Click with no real input.
 /// </summary>
 internal static void ClickButton(DependencyObject parent,string text)=>QualifiedVisuals(parent).OfType<Button>().First(b=>b.Content as string==text).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
 /// <summary>
 /// UpdateLayout runs first so ActualWidth and ActualHeight are current. Both sizes are truncated
 /// to whole pixels at 96 dpi. The PNG goes to the app's base directory, replacing any same-named
 /// file.
 /// </summary>
 internal static void CaptureWindow(Window window,string file){
  window.UpdateLayout();var map=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
  map.Render(window);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(map));
  using var stream=File.Create(Path.Combine(AppContext.BaseDirectory,file));encoder.Save(stream);
 }
 /// <summary>
 /// Strips the suffix only when a colon follows it. For example, "Mesa 1 · Órbita Stream
 /// 0a1b2c3d-FF: x" becomes "Mesa 1: x".
 /// </summary>
 internal static string VisibleTableTitle(string value)=>Regex.Replace(value," · Órbita Stream [0-9a-f]{8}-[0-9A-F]+(?=:)","");
}
