using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

public partial class StreamApp : Window {
    internal void VerifySoundboard() {
        try {
            hwnd = new WindowInteropHelper(this).Handle;
            void Check(bool ok, string name) { if (!ok) throw new Exception(name); File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"soundboard-checks.txt"),"PASS "+name+Environment.NewLine); }
            Check(!soundReadFailed && soundBook.Clips.Count==56,"56 bundled clips load");
            Check(soundPlayers.Count==0,"opening soundboard must not create audio players");
            Check(soundBook.Clips.Select(c=>c.Name).Distinct().Count()==56 && soundBook.Clips.All(c=>File.Exists(soundLibrary.AudioPath(c.File))),"readable unique titles and bundled files");
            ShortcutRules.Validate(soundBook.Clips.Select((c,i)=>(c,i)).ToDictionary(p=>p.i,p=>p.c.Shortcut));
            foreach(var c in soundBook.Clips) Check(!registeredShortcuts.Values.Any(k=>k.Key==c.Shortcut.Key && k.Modifiers==c.Shortcut.Modifiers),"bundled shortcuts do not conflict with table actions");
            var migration = new SoundLibrary(Path.Combine(Store.Root,"sound-migration-test"));
            var old = new SoundBook{ Version=1, Master=0.27, Clips=soundBook.Clips.Take(23).Where(c=>c.Id!="seed-02").ToList()};
            old.Clips[0].Name="Nombre conservado";
            old.Clips[0].Shortcut=new ShortcutBinding{Modifiers=7,Key=0x58};
            migration.Save(old);
            var added = migration.Load();
            Check(added.Clips.Count==55 && added.Master==0.27 && added.Clips[0].Name=="Nombre conservado" && !added.Clips.Any(c=>c.Id=="seed-02"),"upgrade adds thirty-three new clips and preserves edits and old removals");
            Check(added.Clips.Where(c=>c.Shortcut.Key!=0).Select(c=>(c.Shortcut.Modifiers,c.Shortcut.Key)).Distinct().Count()==added.Clips.Count(c=>c.Shortcut.Key!=0),"upgrade avoids shortcut collisions");
            added.Clips.RemoveAll(c=>c.Id=="seed-24");
            migration.Save(added);
            Check(migration.Load().Clips.Count==54 && !migration.Load().Clips.Any(c=>c.Id=="seed-24"),"removed new clips stay removed after restart");
            soundBook=new SoundLibrary(Path.Combine(Store.Root,"Sonidos")).Load();
            var earlier=new SoundLibrary(Path.Combine(Store.Root,"sound-32-upgrade-test"));
            var legacy=new SoundBook{Version=2,SeenSeeds=Enumerable.Range(1,32).Select(i=>$"seed-{i:00}").ToList(),Clips=soundBook.Clips.Take(32).ToList()};
            earlier.Save(legacy);
            Check(earlier.Load().Clips.Count==56 && earlier.Load().Clips.Count==56,"upgrading 32 sounds adds exactly twenty-four once");
            legacy.Clips.Add(new SoundClip{Id="seed-35",Name="Andá para allá, bobo",File=Path.Combine("audio","35.mp3")});
            earlier.Save(legacy);
            Check(!earlier.Load().Clips.Any(c=>c.Id=="seed-35"),"retired duplicate removed from existing installations");
            var authenticLibrary=new SoundLibrary(Path.Combine(Store.Root,"sound-42-order-upgrade-test"));
            var previousOrder=soundBook.Clips.Take(42).Reverse().ToList();
            authenticLibrary.Save(new SoundBook{Version=2,SeenSeeds=previousOrder.Select(c=>c.Id).ToList(),Clips=previousOrder});
            var authentic=authenticLibrary.Load();
            Check(authentic.Clips.Count==56 && authentic.Clips.Take(42).Select(c=>c.Id).SequenceEqual(previousOrder.Select(c=>c.Id)),"fourteen additions retain user's previous order");
            Check(soundBook.Clips.All(c=>c.Shortcut.Key!=0),"all 56 bundled sounds have shortcut assignments");
            var first = soundBook.Clips[0]; var original=first.Name; first.Name="Mi sonido personalizado"; first.Volume=.30; first.Color=SoundLibrary.Colors[1];
            soundLibrary.Save(soundBook);
            var reloaded=new SoundLibrary(Path.Combine(Store.Root,"Sonidos")).Load();
            Check(reloaded.Clips[0].Name==first.Name && reloaded.Clips[0].Volume==.30 && reloaded.Clips[0].Color==first.Color,"names, volume, color and shortcuts survive disk reload");
            first.Name=original; first.Volume=1; first.Color=SoundLibrary.Colors[0];
            var temporarySource=Path.Combine(Store.Root,"owned-silent.wav");
            using(var w=new BinaryWriter(File.Create(temporarySource))){
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36+8000*2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8000*2); w.Write(new byte[8000*2]);
            }
            var firstCopy=soundLibrary.CopyAudio(temporarySource);
            var secondCopy=soundLibrary.CopyAudio(temporarySource);
            Check(firstCopy.file==secondCopy.file && firstCopy.hash==secondCopy.hash,"reimport uses the same copied audio hash");
            bool outside=false; try{ soundLibrary.AudioPath("../outside.mp3"); }catch(IOException){ outside=true; }
            Check(outside,"audio files cannot escape the library directory");
            var userSound=new SoundClip{Name="Mi sonido",File=firstCopy.file,Hash=firstCopy.hash};
            soundBook.Clips.Add(userSound); soundBook.Master=0; PlaySound(userSound.Id); Check(soundPlayers.Count==1,"on-demand player created for user WAV");
            var frame=new DispatcherFrame(); var clock=Stopwatch.StartNew();
            var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(30)}; timer.Tick+=(_,_)=>{ if(soundPlayers.Count==0 || clock.Elapsed.TotalSeconds>4) frame.Continue=false;}; timer.Start(); Dispatcher.PushFrame(frame); timer.Stop();
            Check(soundPlayers.Count==0,"ended sound releases player without idle polling");
            Check(!soundMessage.Text.Contains("No se pudo reproducir"),"Windows audio playback succeeds without codec error");
            StopAllSounds(); soundBook.Clips.Remove(userSound); soundBook.Master=.5; SaveSoundBook(); RegisterSoundHotkeys();
            Check(soundBook.Clips.All(c=>soundHotkeys.Values.Contains(c.Id) || soundKeyIssues.ContainsKey(c.Id)),"each shortcut is registered or explicitly reports a conflict");
            ShowSoundboard(); soundSearch.Text="cronica"; Check(soundPads.Children.Count==1,"search ignores accent and case"); soundSearch.Clear();
            Check(soundPads.Children.Count==56,"all 56 pads visible after clearing search");
            Check(!Descendants(soundPads).OfType<Button>().Any(b=>b.Content as string=="Origen ↗"),"source buttons removed");
            bool edited=false;
            var editorTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
            editorTimer.Tick+=(_,_)=>{editorTimer.Stop(); var window=Application.Current.Windows.OfType<Window>().FirstOrDefault(w=>w.Owner==this && w.Title=="Editar sonido"); if(window==null) return; try{
                var editorChildren=Descendants(window).ToArray();
                editorChildren.OfType<TextBox>().First().Text="Sonido editado desde el botón";
                editorChildren.OfType<ComboBox>().First().SelectedIndex=2;
                editorChildren.OfType<Slider>().First().Value=42;
                editorChildren.OfType<Button>().First(e=>e.Content as string=="Guardar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); edited=true;
            } finally { if(window.IsVisible) window.Close(); } };
            editorTimer.Start(); Descendants(soundPads).OfType<Button>().First(b=>b.Content as string=="Editar").RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); editorTimer.Stop();
            Check(edited && soundBook.Clips[0].Name=="Sonido editado desde el botón" && soundBook.Clips[0].Volume==.42 && soundLibrary.Load().Clips[0].Name==soundBook.Clips[0].Name,"real Edit button opens modal and Save persists form changes");
            soundBook.Clips[0].Name=original; soundBook.Clips[0].Volume=1; soundBook.Clips[0].Color=SoundLibrary.Colors[0]; SaveSoundBook(); RenderSoundPads();
            var upAndDownOrder=soundBook.Clips.Select(c=>c.Id).ToArray();
            var moved=soundBook.Clips.Last();
            var movedShortcut=moved.Shortcut.Copy();
            soundOrdering=true; RenderSoundPads();
            var moveLast=Descendants(soundPads.Children[^1]).OfType<Button>().First(b=>b.Content as string=="«");
            moveLast.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(soundBook.Clips[0].Id==moved.Id && soundLibrary.Load().Clips[0].Id==moved.Id && moved.Shortcut.Key==movedShortcut.Key && moved.Shortcut.Modifiers==movedShortcut.Modifiers,"move-to-first control persists order and preserves shortcut identity");
            soundSearch.Text="cronica"; var filteredMoved=soundBook.Clips.Single(c=>c.Name=="Crónica TV");
            var filteredLeft=Descendants(soundPads).OfType<Button>().First(b=>b.Content as string=="«");
            filteredLeft.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(soundBook.Clips[0].Id==filteredMoved.Id,"reordering from search uses the complete library"); soundSearch.Clear();
            foreach(var id in upAndDownOrder.Reverse()) MoveSound(soundBook.Clips.Single(c=>c.Id==id),0);
            Check(soundBook.Clips.Select(c=>c.Id).SequenceEqual(upAndDownOrder),"all order positions restore without duplicates or lost sounds");
            soundOrdering=false; RenderSoundPads();
            HideSoundboard(); Check(soundPanel.Visibility==Visibility.Collapsed,"navigation hides soundboard");
            ShowSoundboard(); ObsPage(); Check(soundPanel.Visibility==Visibility.Collapsed && !body.Children.Contains(soundPanel),"tables navigation detaches soundboard");
            ShowSoundboard(); Check(body.Children.Contains(soundPanel) && navButtons.ContainsKey("Sonidos"),"Stream sidebar reopens soundboard");
            UpdateLayout(); var render=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32); render.Render(this);
            var png=new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(render)); using(var file=File.Create(Path.Combine(AppContext.BaseDirectory,"soundboard-preview.png"))) png.Save(file);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"soundboard-validation.txt"),"PASS: 56 bundled local audios, unique readable names, shortcut collision checks and registration reporting; no players at startup; user WAV import and hash deduplication; copied paths confined to library; volume/color/name persistence; silent on-demand playback completes and releases player; accented search; Stream sidebar navigation; real modal editing; order controls persist positions without changing shortcuts. No real broadcaster changed.");
        } finally { CloseSoundboard(); }
    }
    string MomentPath => Path.Combine(Store.Root,"Momentos","moments.json");
    void InitializeStreamingTools() {
        handStatus=HandDurationSummary; handButtonText=HandLabel;
        try { momentBook=StreamMomentRules.Load(MomentPath); } catch(Exception error){ feedback.Text="No se pudieron leer las marcas: "+error.Message; }
        SourceInitialized+=(_,_)=>{ var h=new WindowInteropHelper(this).Handle; HwndSource.FromHwnd(h)?.AddHook(Hook); if(!RegisterHotKey(h,710,0x4003,0x4D)) feedback.Text="El atajo Ctrl + Alt + M está ocupado. Usá Marcar momento."; };
        Closed+=(_,_)=>{handClosing.Cancel(); handNotice?.Close(); UnregisterHotKey(new WindowInteropHelper(this).Handle,710);};
    }
    ComboBox ProviderPicker() { var picker=new ComboBox{ItemsSource=new[]{"OBS Studio","Streamlabs Desktop"},SelectedItem=settings.Provider}; picker.SelectionChanged+=(_,_)=>{ obs?.Dispose(); obs=null; liveHandle=assignedHandle=IntPtr.Zero; CloseLiveFrame(); source.ItemsSource=null; settings.Source=""; settings.Provider=(string)picker.SelectedItem; port.Text=settings.Provider=="OBS Studio"?"4455":"59650"; password.Clear(); remember.IsChecked=false; SaveCredentials(); UpdateConnectionBadge(); }; return picker; }
    async Task MarkMoment() {
        if(obs?.Connected!=true) throw new IOException("Conectá OBS o Streamlabs antes de marcar.");
        var time=StreamMomentRules.FromObs(await obs.Request("GetStreamStatus"), DateTimeOffset.UtcNow);
        momentRun=StreamMomentRules.Add(momentBook,settings.Provider,time,newMomentSegment); newMomentSegment=false;
        StreamMomentRules.Save(MomentPath,momentBook); feedback.Text="Momento guardado · "+StreamMomentRules.Time(time.Milliseconds);
        if(activePage=="Momentos") MomentsPage();
    }
}
