/*
 * Adds stream moment marking to the window. At startup it loads saved marks from a JSON file under
 * the store root and registers a global hotkey whose messages go to HotkeyHook. Marking a moment
 * asks the connected streaming app for its stream status and turns it into a time. That time is
 * added to the loaded book, and the whole book is written back.
 */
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
    string MomentPath => Path.Combine(Store.Root,"Momentos","moments.json");
    void InitializeStreamingTools() {
        handStatus=HandDurationSummary; handButtonText=HandLabel;
        // On a read error momentBook is left unassigned here and the reason is shown instead.
        try { momentBook=StreamMomentRules.Load(MomentPath); } catch(Exception error){ feedback.Text="No se pudieron leer las marcas: "+error.Message; }
        // The window handle only exists after SourceInitialized, so the hook and hotkey are
        // registered here; id 710 must match the one released on close.
        SourceInitialized+=(_,_)=>{ var h=new WindowInteropHelper(this).Handle; HwndSource.FromHwnd(h)?.AddHook(HotkeyHook); if(!RegisterHotKey(h,710,0x4003,0x4D)) feedback.Text="El atajo Ctrl + Alt + M está ocupado. Usá Marcar momento."; };
        Closed+=(_,_)=>{handClosing.Cancel(); handNotice?.Close(); UnregisterHotKey(new WindowInteropHelper(this).Handle,710);};
    }
    /// <summary>
    /// Changing provider drops the connection, the chosen source and the password, then fills in
    /// that provider's default port, so the old provider's saved credentials are overwritten.
    /// </summary>
    ComboBox ProviderPicker() { var picker=new ComboBox{ItemsSource=new[]{"OBS Studio","Streamlabs Desktop"},SelectedItem=settings.Provider}; picker.SelectionChanged+=(_,_)=>{ obs?.Dispose(); obs=null; liveHandle=assignedHandle=IntPtr.Zero; CloseLiveFrame(); source.ItemsSource=null; settings.Source=""; settings.Provider=(string)picker.SelectedItem; port.Text=settings.Provider=="OBS Studio"?"4455":"59650"; password.Clear(); remember.IsChecked=false; SaveCredentials(); UpdateConnectionBadge(); }; return picker; }
    async Task MarkMoment() {
        if(obs?.Connected!=true) throw new IOException("Conectá OBS o Streamlabs antes de marcar.");
        var time=StreamMomentRules.FromObs(await obs.Request("GetStreamStatus"), DateTimeOffset.UtcNow);
        // The segment flag is cleared after one use, so only the first mark after it is set opens
        // a new segment.
        momentRun=StreamMomentRules.Add(momentBook,settings.Provider,time,newMomentSegment); newMomentSegment=false;
        StreamMomentRules.Save(MomentPath,momentBook); feedback.Text="Momento guardado · "+StreamMomentRules.Time(time.Milliseconds);
        // The list is rebuilt only while the moments page is showing.
        if(activePage=="Momentos") MomentsPage();
    }
}
