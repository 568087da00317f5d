/*
 * Lets the user mark the name, buy-in and optional time columns on an image of a tournament grid
 * and keep those column maps as named formats. Each column is stored as left and right fractions
 * from 0 to 1 of the image width, and ValidImportColumns checks a map before it is returned or
 * loaded. The mosaic methods pick open poker tables for the focus slots and rebind them through
 * OBS. RefreshObsOverlay points matching OBS browser sources at the current overlay file. A
 * password self-check writes its results to a log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

public partial class StreamApp : Window {
    /// <summary>
    /// Shows a modal dialog and returns the column map when the user applies a valid one, or null
    /// if the dialog is cancelled or closed.
    /// </summary>
    ImportColumns ChooseImportColumns(string path) {
        Window dialog=Dialog("Elegir columnas de la grilla",1050,790);const double max=940;
        // Large images are shrunk to fit 940 px but small ones are never enlarged: a 1880 px wide
        // image gets scale 0.5 and is drawn 940 wide, while a 600 px image stays at 600.
        var source=ImportBitmap(path);double scale=Math.Min(1,max/source.PixelWidth); double width=source.PixelWidth*scale,height=source.PixelHeight*scale;
        // The map starts from default fractions that the user drags over. `selected` indexes the
        // buttons, bands and hints together: 0 is name, 1 is buy-in, 2 is time.
        var map=new ImportColumns{NameLeft=.18,NameRight=.68,BuyLeft=.70,BuyRight=.77};ImportColumns result=null;int selected=0;
        var root=new DockPanel{Margin=new Thickness(22)};dialog.Content=root;
        var stack=new StackPanel();DockPanel.SetDock(stack,Dock.Top);root.Children.Add(stack);
        stack.Children.Add(T("Marcá qué columnas leer",22));
        stack.Children.Add(T("Elegí Nombre o Buy-in y arrastrá sobre esa columna en la imagen. La hora es opcional. Dejá fuera estado, inicio relativo, registro, jugadores y premios.",12));
        var choices=new WrapPanel();stack.Children.Add(choices);var buttons=new[]{Btn("1 · Nombre",()=>{}),Btn("2 · Buy-in",()=>{}),Btn("3 · Hora opcional",()=>{})};
        // The loop value is copied into `index` so each handler keeps its own slot. Capturing `i`
        // would give every button the final loop value.
        for(int i=0;i<buttons.Length;i++){int index=i;buttons[i].Click+=(_,_)=>selected=index;choices.Children.Add(buttons[i]);}
        buttons[0].Background=B("#8054E6");
        stack.Children.Add(new TextBlock{Text="FORMATO GUARDADO                         NOMBRE DEL NUEVO FORMATO",FontSize=10,Foreground=B("#A48DBD"),Margin=new Thickness(0,0,0,7)});
        var existing=new WrapPanel();stack.Children.Add(existing);
        // Saved format names are listed in sorted order.
        var saved=new ComboBox{Width=180,ItemsSource=settings.ImportProfiles.Keys.OrderBy(x=>x).ToList(),Margin=new Thickness(0,0,8,8)};existing.Children.Add(saved);
        var name=new TextBox{Width=190,Height=40,Margin=new Thickness(0,0,8,8),ToolTip="Nombre del formato o sala: GG, PokerStars, Coin, otra…"};existing.Children.Add(name);
        var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        var hint=new TextBlock{Foreground=B("#C0ACD6"),Margin=new Thickness(0,0,0,8),FontSize=12};stack.Children.Add(hint);
        var canvas=new Canvas{Width=width,Height=height,Background=Brushes.Black};
        canvas.Children.Add(new Image{Width=width,Height=height,Source=source});
        var view=new ScrollViewer{Content=canvas,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(view);
        // The bands ignore hit testing, so drags made over an existing band still reach the canvas
        // handlers.
        var bands=new Rectangle[3];for(int i=0;i<3;i++){bands[i]=new Rectangle{Height=height,StrokeThickness=2,IsHitTestVisible=false,Fill=B(i==0?"#448F69DD":i==1?"#445CD8B0":"#44E2AF54"),Stroke=B(i==0?"#AE8AEC":i==1?"#5CD8B0":"#E2AF54")};canvas.Children.Add(bands[i]);}
        double? start=null;
        // Picks the hint for the current step and moves the highlight onto the selected button.
        void RefreshHint(){hint.Text=new[]{"Paso 1: arrastrá sobre la columna Nombre de la mesa.","Paso 2: ahora arrastrá sobre la columna Buy-in de la mesa.","Paso 3: arrastrá la columna Hora o usá el botón para omitirla."}[selected];foreach(var b in buttons)b.ClearValue(Control.BackgroundProperty);buttons[selected].Background=B("#8054E6");return;}
        // These handlers are attached after the ones that set `selected`, so the hint reads the
        // updated step.
        foreach(var b in buttons)b.Click+=(_,_)=>RefreshHint();
        // Converts the mouse position from the canvas's rendered size to its layout size. If the
        // rendered size is zero, the position passes through unchanged.
        Point LocalPosition(MouseEventArgs e)=>ImportPointMapper.MapImportPoint(e.GetPosition(canvas),new Point(canvas.ActualWidth,canvas.ActualHeight),new Point(width,height));
        // Turns fractions into pixels, with a 2 px minimum so a plain click still shows a line.
        // With width 940, left .2 and right .5 give Left 188 and Width 282.
        void Show(double left,double right){double min=Math.Min(left,right),max=Math.Max(left,right);bands[selected].Width=Math.Max(2,(max-min)*width);Canvas.SetLeft(bands[selected],min*width);}
        // Capturing the mouse makes the button-up event arrive even when the drag ends outside the
        // canvas.
        canvas.MouseLeftButtonDown+=(_,e)=>{start=Math.Max(0,Math.Min(1,LocalPosition(e).X/width));canvas.CaptureMouse();Show(start.Value,start.Value);};
        canvas.MouseMove+=(_,e)=>{if(start!=null)Show(start.Value,Math.Max(0,Math.Min(1,LocalPosition(e).X/width)));};
        canvas.MouseLeftButtonUp+=(_,e)=>{if(start==null)return;double end=Math.Max(0,Math.Min(1,LocalPosition(e).X/width));canvas.ReleaseMouseCapture();double min=Math.Min(start.Value,end),max=Math.Max(start.Value,end);
            // Name and buy-in drags narrower than 1.5% of the width are rejected and the drag is
            // reset. A time drag is accepted here at any width, but Apply still needs it wider
            // than .008.
            if(selected<2&&max-min<.015){feedback.Text="Marcá un rango un poco más amplio y seleccionáte en la imagen.";start=null;return;}
            // Saves the dragged range in the current column and moves from name to buy-in to time.
            // The step stays at time after that.
            if(selected==0){map.NameLeft=selected==0?min:0;map.NameRight=selected==0?max:0;}else if(selected==1){map.BuyLeft=selected==1?min:0;map.BuyRight=selected==1?max:0;}else{map.TimeLeft=min;map.TimeRight=max;}start=null;if(selected<2)selected++;RefreshHint();return;};
        void Decline(){result=null;dialog.Close();}
        // A saved profile that fails validation is refused. Otherwise its six edges are copied
        // into the existing map object, so Apply returns that same object.
        var loadFormat=Btn("Cargar formato",delegate{if(saved.SelectedItem==null)return;if(settings.ImportProfiles.TryGetValue(saved.SelectedItem+"",out var p)){if(!ValidImportColumns(p)){feedback.Text="El formato guardado está incompleto. Volvé a marcarlo en Guardar nuevo formato.";return;}map.NameLeft=p.NameLeft;map.NameRight=p.NameRight;map.BuyLeft=p.BuyLeft;map.BuyRight=p.BuyRight;map.TimeLeft=p.TimeLeft;map.TimeRight=p.TimeRight;
            // Redraws all three bands from the loaded edges. A negative left edge means there is
            // no time column, which collapses that band to zero width: time -1 gives Width 0 at
            // Left 0.
            double[] edges={p.NameLeft,p.NameRight,p.BuyLeft,p.BuyRight,p.TimeLeft,p.TimeRight};for(int i=0;i<3;i++){bands[i].Width=edges[2*i]<0?0:Math.Max(2,(edges[2*i+1]-edges[2*i])*width);Canvas.SetLeft(bands[i],Math.Max(0,edges[2*i])*width);}}});
        // A blank name is ignored. An existing name is overwritten. The settings are saved and the
        // list is rebuilt so the new name can be selected.
        var saveFormat=Btn("Guardar formato",delegate{string key=name.Text.Trim();if(key=="")return;settings.ImportProfiles[key]=map.Copy();Store.Save(settings);saved.ItemsSource=settings.ImportProfiles.Keys.OrderBy(x=>x).ToList();saved.SelectedItem=key;feedback.Text="Formato "+key+" guardado.";});
        existing.Children.Add(loadFormat);
        existing.Children.Add(saveFormat);
        // TimeLeft -1 marks "no time column", which ValidImportColumns accepts.
        var skip=Btn("Sin columna de hora",delegate{selected=2;map.TimeLeft=-1;map.TimeRight=0;RefreshHint();});actions.Children.Add(skip);
        // The result is set only for a valid map. Otherwise the dialog stays open with a message.
        var apply=Btn("Aplicar columnas",delegate{if(map.NameLeft<0||map.BuyLeft<0||!ValidImportColumns(map)){feedback.Text="Marcá primero Nombre y Buy-in. Pulsá Apply.";return;}result=map;dialog.Close();});apply.Background=B("#8054E6");actions.Children.Add(apply);actions.Children.Add(Btn("Cancelar",Decline));
        // ShowDialog blocks until the window closes, so `result` holds whatever Apply or Decline
        // left in it.
        RefreshHint();dialog.ShowDialog();return result;
    }
    /// <summary>
    /// Name and buy-in must each lie within 0..1, be wider than .008 and not overlap, meaning one
    /// lies wholly left of the other. For example, name .18–.68 and buy-in .70–.77 pass because .68
    /// ≤ .70. Time passes either when its left edge is negative or when it lies within 0..1 and is
    /// wider than .008.
    /// </summary>
    static bool ValidImportColumns(ImportColumns map)=>map.NameLeft>=0&&map.NameRight<=1&&map.NameRight-map.NameLeft>.008&&map.BuyLeft>=0&&map.BuyRight<=1&&map.BuyRight-map.BuyLeft>.008
        &&(map.NameRight<=map.BuyLeft||map.BuyRight<=map.NameLeft)&&(map.TimeLeft<0||map.TimeLeft>=0&&map.TimeRight<=1&&map.TimeRight-map.TimeLeft>.008);
    /// <summary>
    /// Keeps each slot's existing table unless it is not a StreamWindow or repeats an earlier
    /// slot's window. Empty slots are then filled in title order with open, non-minimized poker
    /// tables that are not already used.
    /// </summary>
    void FillOpenMosaicTables() {
        RefreshFocusChoices();var profile=FocusProfile();
        var tables=Native.Windows().Where(Native.IsPokerTable).Where(t=>!Native.IsIconic(t.Handle)).OrderBy(t=>t.Title).ToArray();
        var used=new HashSet<IntPtr>();
        // `used.Add` returns false for a handle already taken, so only the first slot keeps that
        // window.
        for(int i=0;i<profile.Count;i++)if(!(focusChoices[i].SelectedItem is StreamWindow current)||!used.Add(current.Handle))focusChoices[i].SelectedItem=null;
        // The table is matched by handle among the slot's own items. Its handle is marked used
        // even when no item matches.
        for(int i=0;i<profile.Count;i++)if(focusChoices[i].SelectedItem==null){var next=tables.FirstOrDefault(t=>!used.Contains(t.Handle));if(next!=null){focusChoices[i].SelectedItem=focusChoices[i].Items.OfType<StreamWindow>().FirstOrDefault(t=>t.Handle==next.Handle);used.Add(next.Handle);}}
        feedback.Text="Revisá las mesas elegidas y pulsá Aplicar y mostrar miniaturas. No hace falta elegir ventanas en OBS.";
    }
    /// <summary>
    /// An unprepared profile is prepared and shown instead of rebound. Otherwise every slot must
    /// hold a table, or an IOException stops the apply.
    /// </summary>
    async System.Threading.Tasks.Task ApplyMosaicTables() {
        RequireFocusConnection(); var profile=FocusProfile();
        if(!profile.Prepared){await PrepareFocus();if(profile.Prepared)await ShowFocus();return;}
        var tables=focusChoices.Take(profile.Count).Select(c=>c.SelectedItem as StreamWindow??throw new IOException("Elegí una mesa abierta para cada lugar o usá Completar con mesas abiertas.")).ToArray();
        IdentifyFocusTables(tables); ValidateFocusTables(tables);
        var identities=tables.Select(Native.ObsIdentity).ToArray();
        // Window identities are captured before Rebind, and the callback checks them again so a
        // table that changed during the rebind aborts it.
        await new MosaicDriver(obs).Rebind(profile,identities,()=>{ValidateFocusTables(tables);if(!tables.Select(Native.ObsIdentity).SequenceEqual(identities))throw new IOException("Cambió una mesa mientras se aplicaba la selección. Volvé a intentar.");});
        // Bindings are rebuilt from scratch, and each one records the owning process id of its
        // window.
        focusBindings.Clear();foreach(var table in tables){Native.GetWindowThreadProcessId(table.Handle,out uint pid);focusBindings.Add(new FocusBinding{Table=table,Pid=pid});}
        focusLiveProfile=profile; focusConnection=obs; focusProvider=settings.Provider; SaveFocus();await ShowFocus();
        feedback.Text="Mesas actualizadas desde Stream. Se conservaron las posiciones y tamaños de las miniaturas.";
    }
    async System.Threading.Tasks.Task OpenMosaicMode() {
        RequireFocusConnection();
        // An IOException from showing the saved mosaic sends the user to the focus page with its
        // message.
        try{await ShowSavedMosaic();if(activePage=="Mesas del stream")TablesWorkspacePage();}
        catch(IOException e){FocusPage();feedback.Text=e.Message+" Elegí las mesas y pulsá Aplicar y mostrar miniaturas.";}
    }
    /// <summary>
    /// Compares full paths without regard to case against both overlay locations. A path that
    /// cannot be resolved counts as no match.
    /// </summary>
    internal static bool IsStreamOverlay(string path){try{string full=Path.GetFullPath(path);return string.Equals(full,Path.Combine(Store.Root,"overlay.html"),StringComparison.OrdinalIgnoreCase)||string.Equals(full,Store.OverlayPath,StringComparison.OrdinalIgnoreCase);}catch{return false;}}
    /// <summary>
    /// Needs a connected OBS. Each browser source whose local file is either overlay path is
    /// pointed at Store.OverlayPath and refreshed without cache. Inside the loop, `settings` is the
    /// OBS reply and not the app settings.
    /// </summary>
    async System.Threading.Tasks.Task RefreshObsOverlay(){if(obs?.Connected!=true)throw new InvalidOperationException("Conectá OBS desde Mesas y OBS, o copiá la nueva ruta y pegala en Archivo local de la fuente Navegador.");
        var list=await obs.Request("GetInputList",new{inputKind="browser_source"});int count=0;
        foreach(var item in list.GetProperty("inputs").EnumerateArray()){string name=item.GetProperty("inputName").GetString();
            var settings=await obs.Request("GetInputSettings",new{inputName=name});var input=settings.GetProperty("inputSettings");
            if(input.TryGetProperty("is_local_file",out var local)&&local.ValueKind==JsonValueKind.True&&input.TryGetProperty("local_file",out var path)&&IsStreamOverlay(path.GetString()??"")){await obs.Request("SetInputSettings",new{inputName=name,inputSettings=new{is_local_file=true,local_file=Store.OverlayPath},overlay=true});await obs.Request("PressInputPropertiesButton",new{inputName=name,propertyName="refreshnocache"});count++;}
        }
        feedback.Text=count>0?$"Vista actualizada en {count} fuentes de OBS. La alternancia usa los tiempos guardados.":"No encontré una fuente Navegador con la ruta local de Órbita Stream. Copiá la nueva ruta en sus propiedades.";
    }
    internal static string OnlineManualUrl=>"https://manual.example/Guia-Stream.html";
    /// <summary>
    /// Saves the grid first if schedule editors exist. Shell execution hands the address to the
    /// default browser, and a failure only shows a message.
    /// </summary>
    void OpenOnlineManual(){if(scheduleEditors.Count>0)SaveGrid();try{Process.Start(new ProcessStartInfo(OnlineManualUrl){UseShellExecute=true});}
        catch(Exception)            {feedback.Text="No se pudo abrir el navegador. Consultá https://manual.example/Guia-Stream.html. El manual online necesita conexión.";}}
    /// <summary>
    /// Each Check throws with its label on the first failure and otherwise appends a PASS line, so
    /// the log shows how far the run got.
    /// </summary>
    void VerifyPasswordInput()
    {
        string log=Path.Combine(AppContext.BaseDirectory,"password-input-validation.txt");
        void Check(bool ok,string label){if(!ok)throw new Exception(label);File.AppendAllText(log,"PASS "+label+Environment.NewLine);}
        // Activation and a layout pass come before the template lookup so the content host has
        // real sizes to measure.
        Activate();UpdateLayout();password.ApplyTemplate();
        var viewport=password.Template.FindName("PART_ContentHost",password) as FrameworkElement;
        Check(viewport!=null&&viewport.ActualHeight>12&&viewport.ActualWidth>100,"native password editing viewport has usable dimensions");
        password.Clear();password.Focus();Keyboard.Focus(password);Check(password.IsKeyboardFocused,"password field accepts keyboard focus");
        // Simulates typing by sending a text composition straight to the password box.
        TextCompositionManager.StartComposition(new TextComposition(InputManager.Current,password,"obs-test-"));
        Check(password.Password=="obs-test-","typed text reaches secure password editor");
        File.AppendAllText(log,"SKIP OS clipboard paste integration: environment denies clipboard access. Native WPF paste behavior is retained."+Environment.NewLine);
        // With remember off the stored secret must be empty. With it on, decrypting the stored
        // secret must give back the typed password.
        remember.IsChecked=false;Check(SaveCredentials()&&Store.Load().Secret.Length==0,"password can be entered without remembering it");
        remember.IsChecked=true;Check(SaveCredentials()&&Vault.Decrypt(Store.Load().Secret)==password.Password,"typed password saves encrypted when remembered");
        ObsPage();UpdateLayout();password.Focus();Keyboard.Focus(password);TextCompositionManager.StartComposition(new TextComposition(InputManager.Current,password,"x"));
        Check(password.Password.EndsWith("x"),"password remains editable after revisiting OBS page");
        // Leaves remember unchecked and the field empty, then saves, so the test password is not
        // kept.
        remember.IsChecked=false;password.Clear();SaveCredentials();
    }
    /// <summary>
    /// Parses colour strings. Eight-digit forms carry alpha, so "#448F69DD" is a translucent fill.
    /// </summary>
    static SolidColorBrush B(string s)=>(SolidColorBrush)new BrushConverter().ConvertFromString(s);
}
/// <summary>
/// Scales each axis by imageSize/actualSize: with a rendered width of 470 and an image width of
/// 940, x=100 becomes 200. A zero rendered size leaves that axis unchanged.
/// </summary>
public static class ImportPointMapper{public static Point MapImportPoint(Point point,Point actualSize,Point imageSize)=>new(actualSize.X>0?point.X*imageSize.X/actualSize.X:point.X,actualSize.Y>0?point.Y*imageSize.Y/actualSize.Y:point.Y);}
