/*
 * Persists settings as indented JSON under the local application data folder and republishes
 * overlay data as a script file on every save, writing each through a temporary file that then
 * replaces the target. Loading and saving both fill in missing session ids, so stored tournaments
 * are always grouped by session. MosaicCaptureTitles appends an identifying suffix to tracked
 * window titles and checks each window by owner process id, process start time and class name. A
 * window-event hook queues handles that go away, which are dropped on the next call, and
 * RestoreAll or Dispose puts the original titles back.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

public static class Store
{
    /// <summary>
    /// OverlayPath and FilePath are computed on each access, so assigning Root moves both.
    /// </summary>
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EllaVio");
    public static string OverlayPath => Path.Combine(Root, "overlay-stream-v2.html");
    public static string FilePath => Path.Combine(Root, "stream.json");
    public static Settings Load()
    {
        // A missing file or a JSON null gives default Settings, while malformed JSON throws out of
        // Load.
        var settings = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
            : new Settings();
        NormalizeSessions(settings);
        return settings;
    }
    public static void NormalizeSessions(Settings value)
    {
        // A blank id is replaced by a new 32-character hex GUID.
        if (string.IsNullOrWhiteSpace(value.CurrentSessionId)) value.CurrentSessionId = Guid.NewGuid().ToString("N");
        // Only tournaments with a null or empty SessionId are assigned: one dated on the same
        // calendar day as SessionStarted joins the current session, and any other gets "history-"
        // plus its own yyyy-MM-dd date, so tournaments from one past day share an id.
        foreach (var tournament in value.Tournaments)
            if (string.IsNullOrEmpty(tournament.SessionId))
                tournament.SessionId = tournament.Date.Date == value.SessionStarted.Date
                    ? value.CurrentSessionId
                    : "history-" + tournament.Date.ToString("yyyy-MM-dd");
    }
    public static void Save(Settings settings)
    {
        // Normalizing before serializing makes the file carry the filled-in ids.
        NormalizeSessions(settings);
        Directory.CreateDirectory(Root);
        // The temp file is moved over stream.json with overwrite, so an interrupted write leaves
        // the previous file in place rather than a truncated one.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, true);
        Export(settings);
    }
    public static void Export(Settings settings)
    {
        Directory.CreateDirectory(Root);
        var temp = Path.Combine(Root, "overlay-data.js.tmp");
        // These property names become the JSON keys that the overlay reads from
        // window.STREAM_DATA.
        var data = new
        {
            clock = DateTime.Now.ToString("HH:mm"),
            sessionId = settings.CurrentSessionId,
            sessionStarted = settings.SessionStarted,
            finalTable = new
            {
                show = settings.FinalTableEnabled && settings.FinalTableSession == settings.CurrentSessionId && settings.FinalTablePrizes.Count > 0,
                name = settings.FinalTableName,
                players = settings.FinalTableRemaining > 0 ? settings.FinalTableRemaining : settings.FinalTablePrizes.Count,
                prizes = settings.FinalTablePrizes
            },
            alternate = new { on = settings.OverlayAlternate, summary = OverlayCycle.Seconds(settings.OverlaySummarySeconds), grid = OverlayCycle.Seconds(settings.OverlayGridSeconds) },
            summary = SessionSummary.Calculate(settings),
            tournaments = settings.Tournaments
        };
        File.WriteAllText(temp, "window.STREAM_DATA=" + JsonSerializer.Serialize(data) + ";", Encoding.UTF8);
        File.Move(temp, Path.Combine(Root, "overlay-data.js"), true);
    }
    public static string OcrText(JsonElement words) => ScheduleImport.OcrText(words);
    public static List<Tournament> Parse(string text) => ScheduleImport.Parse(text);
}

public sealed class MosaicCaptureTitles : IDisposable
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int GetWindowText(IntPtr h,System.Text.StringBuilder text,int max);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int GetClassName(IntPtr h,System.Text.StringBuilder text,int max);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] private static extern IntPtr SendMessageTimeout(IntPtr h,uint message,IntPtr wParam,string value,uint flags,uint timeout,out IntPtr result);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint first,uint last,IntPtr module,WinEvent callback,uint process,uint thread,uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr h);
    /// <summary>
    /// Pid, Start and Kind identify the window so a reused handle is not mistaken for it, Original
    /// is the title without the suffix, and Applied is the title last written.
    /// </summary>
    private sealed class Entry { public uint Pid; public long Start; public string Kind="", Original="", Applied="", Suffix=""; }
    /// <summary>
    /// The random eight-character token keeps suffixes from different instances distinct.
    /// </summary>
    private readonly Dictionary<IntPtr,Entry> entries=new(); private readonly string token=Guid.NewGuid().ToString("N")[..8];
    private delegate void WinEvent(IntPtr hook,uint ev,IntPtr window,int obj,int child,uint thread,uint time);
    /// <summary>
    /// The hook callback only enqueues, and Drain applies removals at the start of the next public
    /// call.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<IntPtr> destroyed=new();
    /// <summary>
    /// The delegate is kept in a field so it stays reachable while native code holds it.
    /// </summary>
    private WinEvent? callback; private IntPtr hook;
    /// <summary>
    /// Matches the suffix only at the end of the title, e.g. " · Órbita Stream 3f9a0c12-1A2B".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tag=new(" · Órbita Stream [0-9a-f]{8}-[0-9A-F]+$",System.Text.RegularExpressions.RegexOptions.Compiled|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public static bool HasTag(string title)=>Tag.IsMatch(title);
    public static string Title(IntPtr h)
    {
        var text=new System.Text.StringBuilder(2048); GetWindowText(h,text,text.Capacity); return text.ToString();
    }
    private static string Kind(IntPtr h)
    {
        var text=new System.Text.StringBuilder(512); GetClassName(h,text,text.Capacity); return text.ToString();
    }
    private static long Start(uint pid)
    {
        using var process=Process.GetProcessById((int)pid);return process.StartTime.ToUniversalTime().Ticks;
    }
    private static void Write(IntPtr h,string title)
    {
        // Throws when the send fails or times out after 400 ms, when the result is zero, or when
        // the title read back differs.
        if(SendMessageTimeout(h,0x000C,IntPtr.Zero,title,0x0002|0x0020,400,out var result)==IntPtr.Zero||result==IntPtr.Zero||Title(h)!=title)
            throw new System.IO.IOException("El cliente de póker no permitió identificar esta ventana. Abrí El cliente de póker y Órbita Stream con el mismo nivel de permisos y volvé a intentar.");
    }
    private void Drain()
    {while(destroyed.TryDequeue(out var h))entries.Remove(h);}
    private bool Alive(IntPtr h,Entry e)
    {
        // Start throws if the process has exited, and that counts as not alive.
        if(!IsWindow(h))return false; GetWindowThreadProcessId(h,out var pid);try{return pid==e.Pid&&Start(pid)==e.Start&&Kind(h)==e.Kind;}catch{return false;}
    }
    public bool Contains(IntPtr h){Drain();return entries.ContainsKey(h);}
    public void Ensure(IntPtr h)
    {
        Drain();
        // Titles ending in this shorter pattern return without being tracked or changed.
        if(System.Text.RegularExpressions.Regex.IsMatch(Title(h)," · Órbita [0-9a-f]{8}-[0-9A-F]+$"))return;
        if(!IsWindow(h))throw new System.IO.IOException("La mesa ya no existe.");
        if(!entries.TryGetValue(h,out var e)){
            GetWindowThreadProcessId(h,out var pid);
            var title=Title(h); if(title.Length==0)throw new System.IO.IOException("La mesa no tiene título.");
            var tag=Tag.Match(title);
            // A title that already carries a tag keeps that suffix; otherwise the suffix is the
            // token plus the handle in hex, e.g. handle 0x1A2B gives " · Órbita Stream
            // <token>-1A2B".
            e=new Entry{Pid=pid,Start=Start(pid),Kind=Kind(h),Original=tag.Success?title[..tag.Index]:title,Suffix=tag.Success?tag.Value:" · Órbita Stream "+token+"-"+h.ToInt64().ToString("X")};
            entries.Add(h,e);
            // The hook is installed once, when the first window is tracked.
            if(hook==IntPtr.Zero)
            {
                callback=(_,_,window,obj,child,_,_)=>{if(obj==0&&child==0)destroyed.Enqueue(window);};
                hook=SetWinEventHook(0x8001,0x8001,IntPtr.Zero,callback,0,0,0);
            }
        }
        // Identity is checked for existing entries too, and a mismatched entry is dropped before
        // throwing.
        if(!Alive(h,e)){entries.Remove(h);throw new System.IO.IOException("La ventana de El cliente de póker cambió. Actualizá las mesas.");}
        var current=Title(h);
        // The unchanged applied title needs no rewrite.
        if(current==e.Applied&&current.Length>0)return;
        if(current.Length==0)throw new System.IO.IOException("El cliente de póker no informa el título de la mesa.");
        // If the client changed the title, Original is rebuilt from the current text without any
        // tag, and the suffix is then reapplied.
        e.Original=Tag.Replace(current,"");e.Applied=e.Original+e.Suffix;Write(h,e.Applied);
    }
    public void Sync()
    {
        Drain(); Exception failed=null;
        // The snapshot allows removals during the loop; dead windows are dropped silently and only
        // the first error is rethrown after every entry has been tried.
        foreach(var item in entries.ToArray())
        {
            if(!Alive(item.Key,item.Value)){entries.Remove(item.Key);continue;}
            try{Ensure(item.Key);}catch(Exception ex){failed??=ex;}
        }
        if(failed!=null)throw failed;
    }
    internal void RestoreAll()
    {
        Exception failed=null;
        foreach(var item in entries.ToArray())
            try{if(Alive(item.Key,item.Value)&&Title(item.Key)==item.Value.Applied)
                Write(item.Key,item.Value.Original);}catch(Exception ex){failed??=ex;}
        entries.Clear();
        if(failed!=null)throw failed;
    }
    public void Dispose()
    {
        // Errors are swallowed here, so disposal always unhooks and clears the entries.
        foreach(var item in entries.ToArray())try{
            if(Alive(item.Key,item.Value)&&Title(item.Key)==item.Value.Applied)Write(item.Key,item.Value.Original);
        }catch{}
        if(hook!=IntPtr.Zero)UnhookWinEvent(hook);hook=IntPtr.Zero;entries.Clear();
    }
}
