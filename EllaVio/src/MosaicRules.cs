/*
 * Lays out several desktop windows as one large cell above a row of thumbnails, keeps those
 * layouts as JSON profiles, picks visible windows that look like poker tables, and drives OBS over
 * its WebSocket protocol. MosaicRules turns a StreamMosaicProfile into canvas cells, and it loads
 * and saves StreamMosaicSettings with a temporary file and a ".previous" backup. Native wraps
 * Win32 calls to list windows, read their bounds and process paths, and build the
 * title:class:executable key that ObsWindowKey encodes. ObsConnection.Connect must succeed before
 * Request, and a semaphore lets one request at a time send and then read its own reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class StreamMosaicProfile
{
    /// <summary>
    /// Generated in "N" format, so 32 hex digits; Scene and Source slice the first 12 characters,
    /// and Load rejects tokens that do not parse in this format.
    /// </summary>
    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    public int Count { get; set; } = 4;
    public int Columns { get; set; } = 2;
    /// <summary>
    /// Used only when it is a permutation of 0..Count-1; otherwise MosaicRules.Order falls back to
    /// the identity order.
    /// </summary>
    public int[] Order { get; set; } = Array.Empty<int>();
    public int CanvasWidth { get; set; } = 1920;
    public int CanvasHeight { get; set; } = 1080;
    public int Gap { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// Width and Height of zero mean "reach the canvas edge from X/Y" in MosaicRules.Cells.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public string[] Windows { get; set; } = Array.Empty<string>();
    public double[] SourceWidths { get; set; } = Array.Empty<double>();
    public double[] SourceHeights { get; set; } = Array.Empty<double>();
    public MosaicCell PreparedArea { get; set; } = new(0, 0, 0, 0);
    public bool Prepared { get; set; }
    public bool ProvisionalSizes { get; set; }
    public string TargetScene { get; set; } = "";
    public string Individual { get; set; } = "";
    public string IndividualItem { get; set; } = "";
    public bool Showing { get; set; }
    public bool IndividualWasVisible { get; set; }
    public MosaicCell[] LastCells { get; set; } = Array.Empty<MosaicCell>();
    /// <summary>
    /// An explicit TargetScene wins; otherwise the name is built from Count and the token prefix,
    /// so each profile gets a distinct generated scene.
    /// </summary>
    public string Scene => TargetScene.Length > 0 ? TargetScene : "Órbita Stream · Foco " + Count + " [" + Token[..12] + "]";
    /// <summary>
    /// The slot is zero-based but shown one-based; the prefix is the one MosaicRules.IsSource
    /// checks.
    /// </summary>
    public string Source(int slot) => "Órbita Stream Foco [" + Token[..12] + "] · Mesa " + (slot + 1);
}
public sealed class StreamMosaicSettings
{
    /// <summary>
    /// Load sets this to 2 after resetting profiles from files that lack the property or hold a
    /// lower value.
    /// </summary>
    public int LayoutVersion { get; set; } = 2;
    public string PreviousScene { get; set; } = ""; public List<StreamMosaicProfile> Profiles { get; set; } = new();
}
public sealed record MosaicCell(double X, double Y, double Width, double Height);
public static class MosaicRules
{
    /// <summary>
    /// Ordinal prefix match, so only names produced by StreamMosaicProfile.Source are recognised.
    /// </summary>
    public static bool IsSource(string name) => name.StartsWith("Órbita Stream Foco [", StringComparison.Ordinal);

    /// <summary>
    /// Returns the stored order only when it has exactly Count distinct entries, all in 0..Count-1.
    /// For example, with Count 3, [2,0,1] is kept, while [2,0,2] fails the Distinct check and a
    /// null Order fails the first test; both give [0,1,2].
    /// </summary>
    public static int[] Order(StreamMosaicProfile p)
    {
        bool valid = p.Order != null && p.Order.Length == p.Count && p.Order.Distinct().Count() == p.Count &&
            p.Order.All(i => i >= 0 && i < p.Count);
        return valid ? p.Order! : Enumerable.Range(0, p.Count).ToArray();
    }
    public static MosaicCell[] Cells(StreamMosaicProfile p, int width, int height)
    {
        // Accepts 2–6 slots, a canvas from 64 to 16384 on each side, a gap of 0–200 and a
        // non-negative origin; anything else throws IOException.
        if (p.Count is < 2 or > 6 || width < 64 || height < 64 || width > 16384 || height > 16384 || p.Gap is < 0 or > 200 || p.X < 0 || p.Y < 0)
            throw new IOException("Revisá cantidad, separación y tamaño del lienzo.");
        // A zero size stretches the area to the right or bottom canvas edge; an explicit size must
        // still fit inside the canvas.
        int selectedWidth = p.Width == 0 ? width - p.X : p.Width;
        int selectedHeight = p.Height == 0 ? height - p.Y : p.Height;
        if (selectedWidth < 128 || selectedHeight < 128 || p.X + selectedWidth > width || p.Y + selectedHeight > height)
            throw new IOException("El área debe entrar en el lienzo y medir al menos 128 × 128.");

        // One hero cell spans the full width, and the remaining Count-1 slots share a single
        // thumbnail row beneath it.
        int cols = p.Count - 1;
        // The hero takes 76% of the height left after one gap. For a 1920×1080 area, gap 10 and
        // Count 4: main = 1070 × .76 = 813.2, rowHeight = 256.8, and thumb = (1920 − 2×10) / 3 ≈
        // 633.3.
        double main = (selectedHeight - p.Gap) * .76;
        double rowHeight = selectedHeight - p.Gap - main;
        double thumb = (selectedWidth - (cols - 1) * p.Gap) / (double)cols;
        // Thumbnails narrower than 32 or rows shorter than 24 are rejected rather than drawn
        // degenerate.
        if (thumb < 32 || rowHeight < 24) throw new IOException("El área es muy pequeña para estas miniaturas.");
        var hero = new MosaicCell(p.X, p.Y, selectedWidth, main);
        var sorted = new List<MosaicCell> { hero };
        for (int i = 0; i < cols; i++)
            sorted.Add(new MosaicCell(p.X + i * (thumb + p.Gap), p.Y + main + p.Gap, thumb, rowHeight));
        var cells = new MosaicCell[p.Count];
        var order = Order(p);
        // Slot order[i] receives the i-th layout cell, so order[0] gets the hero. With order
        // [2,0,1], slot 2 is the hero, slot 0 the first thumbnail and slot 1 the second.
        for (int i = 0; i < p.Count; i++) cells[order[i]] = sorted[i];
        return cells;
    }
    /// <summary>
    /// Throws unless there is exactly one finite, positive aspect per slot; when they pass, the
    /// result is the same as Cells.
    /// </summary>
    public static MosaicCell[] Packed(StreamMosaicProfile p, int width, int height, double[] aspects)
    {
        if (aspects.Length != p.Count || aspects.Any(a => !double.IsFinite(a) || a <= 0)) throw new IOException("No se pudo medir cada mesa.");
        return Cells(p, width, height);
    }

    public static StreamMosaicSettings Load(string path)
    {
        // A missing file yields defaults: layout version 2 and no profiles.
        if (!File.Exists(path)) return new StreamMosaicSettings();
        // A file holding the JSON literal null deserializes to null and is reported as empty.
        var settings = JsonSerializer.Deserialize<StreamMosaicSettings>(File.ReadAllText(path)) ?? throw new IOException("Configuración vacía.");
        // Rejects null profiles, tokens that are not 32-hex-digit GUIDs, counts outside 2–6, and
        // two profiles with the same Count, so there is at most one profile per count.
        if (settings.Profiles == null || settings.Profiles.Any(p => p == null || !Guid.TryParseExact(p.Token, "N", out _) || p.Count is < 2 or > 6) ||
            settings.Profiles.GroupBy(p => p.Count).Any(g => g.Count() > 1)) throw new IOException("Configuración de mosaico inválida.");
        // The raw text is parsed again because the deserialized object already defaults
        // LayoutVersion to 2, which hides whether the file actually contained it.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty("LayoutVersion", out var version) || version.GetInt32() < 2)
        {
            // Profiles from an older layout lose their gap, prepared flag, target scene and
            // showing flag, so they start unprepared and use the generated scene name.
            foreach (var p in settings.Profiles)
            {
                p.Gap = 0;
                p.Prepared = false;
                p.TargetScene = "";
                p.Showing = false;
            }
            settings.LayoutVersion = 2;
        }
        return settings;
    }
    public static void Save(string path, StreamMosaicSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file first means a failed serialization or write leaves the current
        // file untouched.
        string temporary = path + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // The existing file is copied to ".previous" before the move replaces it, keeping one
            // prior version.
            if (File.Exists(path)) File.Copy(path, path + ".previous", true);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
/// <summary>
/// ToString returns only the title, so lists that display these records show the window title.
/// </summary>
public record StreamWindow(IntPtr Handle, string Title) { public override string ToString() => Title; }

public static class Native
{
    public delegate bool EnumProc(IntPtr h, IntPtr p);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attribute, ref int value, int size);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr p);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out Rect r);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int a, out Rect r, int n);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetClassName(IntPtr h, System.Text.StringBuilder name, int max);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder name, ref int length);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    public struct Rect { public int Left, Top, Right, Bottom; }
    public static void DarkCaption(IntPtr h) { int v = 1; DwmSetWindowAttribute(h, 20, ref v, 4); int caption = 0x1d1410; DwmSetWindowAttribute(h, 35, ref caption, 4); }
    public static List<StreamWindow> Windows()
    {
        var result = new List<StreamWindow>();
        // Keeps visible windows with a non-empty title that does not start with "Órbita Stream",
        // which excludes the app's own windows; titles are read into a 2048-char buffer, and
        // returning true continues enumeration.
        EnumWindows((h, p) => { var t = new System.Text.StringBuilder(2048); GetWindowText(h, t, t.Capacity); if (IsWindowVisible(h) && t.Length > 0 && !t.ToString().StartsWith("Órbita Stream")) result.Add(new StreamWindow(h, t.ToString())); return true; }, IntPtr.Zero);
        return result;
    }
    /// <summary>
    /// Asks DWM for the rectangle first and falls back to GetWindowRect when that call returns a
    /// non-zero result.
    /// </summary>
    public static Rect Bounds(IntPtr h) { if (DwmGetWindowAttribute(h, 9, out var r, 16) != 0) GetWindowRect(h, out r); return r; }
    /// <summary>
    /// Returns an empty string when the process cannot be opened or its image name cannot be
    /// queried; the handle is closed on every path after a successful open.
    /// </summary>
    public static string PathFor(IntPtr h)
    {
        GetWindowThreadProcessId(h, out uint pid);
        var process = OpenProcess(0x1000, false, pid);
        if (process == IntPtr.Zero) return "";
        try { var value = new System.Text.StringBuilder(4096); int size = value.Capacity; return QueryFullProcessImageName(process, 0, value, ref size) ? value.ToString() : ""; }
        finally { CloseHandle(process); }
    }
    /// <summary>
    /// Builds the key from the current class name, title and executable file name (without
    /// directory), throwing when any of them comes back empty.
    /// </summary>
    public static string ObsIdentity(StreamWindow table)
    {
        var windowClass = new System.Text.StringBuilder(512);
        var windowTitle = new System.Text.StringBuilder(2048);
        GetClassName(table.Handle, windowClass, windowClass.Capacity);
        GetWindowText(table.Handle, windowTitle, windowTitle.Capacity);
        string executable = Path.GetFileName(PathFor(table.Handle));
        if (executable.Length == 0 || windowClass.Length == 0 || windowTitle.Length == 0)
            throw new InvalidOperationException("No se pudo identificar esta mesa para OBS.");
        return ObsWindowKey.Create(windowTitle.ToString(), windowClass.ToString(), executable);
    }
    /// <summary>
    /// Filters in order: reject browser executables, require a known client name in the executable
    /// or title, reject lobby, leaderboard and other non-table sections, strip dates, and apply one
    /// client-specific tournament rule. Only then does it look for table details. For example, a
    /// title "Table 12 NLH" from pokerstars.exe passes the client check and matches "Table 12".
    /// </summary>
    public static bool IsPokerTableTitle(string title, string executable)
    {
        bool Match(string pattern) => System.Text.RegularExpressions.Regex.IsMatch(title, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Los navegadores pueden nombrar pestañas como los sitios de poker. El ejecutable es
        // la prueba: nunca una web abierta es una sesión de poker.
        if (System.Text.RegularExpressions.Regex.IsMatch(executable, @"(?:^|[\\/])(?:chrome|msedge|firefox|brave|opera|vivaldi)\.exe$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;

        // The executable and title are searched together, so a client name in either one
        // qualifies.
        bool knownClient = System.Text.RegularExpressions.Regex.IsMatch(executable + " " + title,
            "ggpoker|ggnet|natural8|pokerstars|coin.?poker|\\bacr\\b|acr.?poker|americas.?cardroom|winning.?poker|888.?poker|pacific.?poker|champion.?poker|bc[ _-]*poker|kk[ _-]*poker|ignition|wpt.?global|party.?poker|ipoker|chico|betonline|tiger.?gaming",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!knownClient) return false;

        // Leader boards and every visible non-table section of the clients are never streamed.
        if (Match(@"^\s*(?:(?:GG(?:\s*Poker)?|Natural8)\s*[-:|]?\s*)?(?:leader\s*boards?|rankings?|clasificaci[oó]n|tabla\s+de\s+(?:clasificaci[oó]n|posiciones))\b|^\s*\d{4}[/.-]\d{1,2}[/.-]\d{1,2}\s*$"))
            return false;
        if (Match(@"lobb(?:y|ies)|vestibulo|cashier|cajero|login|log in|settings|configura|updat|history|historial|hand replayer|reproductor|tournament info|informaci[oó]n.*torneo|\bchat\b"))
            return false;

        // Dates inside titles are not table information.
        title = System.Text.RegularExpressions.Regex.Replace(title, @"\b\d{4}/\d{1,2}/\d{1,2}\b", "");
        // For executables matching "bc poker", titles that mention a tournament but carry no table
        // number are not tables.
        if (System.Text.RegularExpressions.Regex.IsMatch(executable, @"bc[ _-]*poker", System.Text.RegularExpressions.RegexOptions.IgnoreCase) &&
            Match(@"\b(?:tournament|torneo)\b") && !Match(@"\b(?:table|mesa)\s*[:#-]?\s*\d")) return false;

        // Any one signal suffices: a table/mesa number, a blinds or stakes label followed by two
        // amounts, a bare "a/b" amount pair, or a game abbreviation or name alongside a currency
        // sign. Dates were stripped above so a yyyy/m/d string cannot pass as an amount pair.
        return Match(@"\b(?:table|mesa)\s*[:#-]?\s*\d") ||
            Match(@"\b(?:ciegas|blinds|stakes|limites|limits)\s*:?\s*(?:\$|€|£)?\d[\d.,]*\s*[|/–-]\s*(?:\$|€|£)?\d" ) ||
            Match(@"\b\d[\d.,]*\s*/\s*(?:\$|€|£)?\d[\d.,]*\b") ||
            Match(@"\b(?:NLH|PLO[456]?|NLHE)\b.*(?:\$|€)|(?:\$|€).*\b(?:hold.?em|omaha)\b");
    }
    /// <summary>
    /// Passes the full image path; the browser test accepts either a bare name or one preceded by a
    /// path separator.
    /// </summary>
    public static bool IsPokerTable(StreamWindow table) => IsPokerTableTitle(table.Title, PathFor(table.Handle));
}

public class ObsConnection : IDisposable
{
    readonly System.Net.WebSockets.WebSocket socket;
    public ObsConnection() : this(new System.Net.WebSockets.ClientWebSocket()) { }
    /// <summary>
    /// Any already-open WebSocket can be supplied; Connect then skips dialling and only runs the
    /// handshake.
    /// </summary>
    public ObsConnection(System.Net.WebSockets.WebSocket transport) => socket = transport;
    public virtual bool Connected => socket.State == System.Net.WebSockets.WebSocketState.Open;
    /// <summary>
    /// Base64 of SHA-256 over password+salt, then Base64 of SHA-256 over that secret plus the
    /// challenge, both as UTF-8.
    /// </summary>
    public static string Authentication(string password, string salt, string challenge)
    {
        string secret = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret + challenge)));
    }
    async Task Send(object payload, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, token);
    }
    /// <summary>
    /// Accumulates frames until EndOfMessage, throws on a Close frame or when a message passes 4
    /// MiB, and clones the root so it stays valid after the document is disposed.
    /// </summary>
    async Task<JsonElement> Read(CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) throw new IOException("OBS cerró la conexión.");
            bytes.Write(buffer, 0, result.Count);
            if (bytes.Length > 4 * 1024 * 1024) throw new IOException("Respuesta de OBS demasiado grande.");
        } while (!result.EndOfMessage);
        using var document = JsonDocument.Parse(bytes.ToArray());
        return document.RootElement.Clone();
    }
    public virtual async Task Connect(int port, string password)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
        if (socket is System.Net.WebSockets.ClientWebSocket connecting) await connecting.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), timeout.Token);
        else if (!Connected) throw new IOException("Transporte no conectado.");
        JsonElement hello = await Read(timeout.Token);
        if (hello.GetProperty("op").GetInt32() != 0) throw new IOException("Se necesita OBS WebSocket 5.");
        var identify = new Dictionary<string, object?> { ["rpcVersion"] = 1, ["eventSubscriptions"] = 0 };
        // The authentication string is added only when the hello carries an authentication block.
        if (hello.GetProperty("d").TryGetProperty("authentication", out var authentication)) identify["authentication"] =
            Authentication(password, authentication.GetProperty("salt").GetString()!, authentication.GetProperty("challenge").GetString()!);
        await Send(new { op = 1, d = identify }, timeout.Token);
        JsonElement result = await Read(timeout.Token);
        if (result.GetProperty("op").GetInt32() != 2) throw new IOException("OBS no aceptó la conexión. Revisá la contraseña.");
    }
    /// <summary>
    /// Keeps concurrent callers from interleaving sends and from reading each other's replies.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    public virtual async Task<JsonElement> Request(string type, object? data = null)
    {
        await gate.WaitAsync();
        try
        {
            if (!Connected) throw new IOException("OBS está desconectado.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            string id = Guid.NewGuid().ToString("N");
            await Send(new { op = 6, d = new { requestType = type, requestId = id, requestData = data ?? new { } } }, timeout.Token);
            JsonElement response;
            // Discards every message that is not an op 7 response with this request's id, until
            // the timeout expires.
            while (true)
            {
                response = await Read(timeout.Token);
                if (response.GetProperty("op").GetInt32() == 7 && response.GetProperty("d").GetProperty("requestId").GetString() == id) break;
            }
            var status = response.GetProperty("d").GetProperty("requestStatus");
            // A failed request status becomes InvalidOperationException, carrying OBS's comment
            // when one is present.
            if (!status.GetProperty("result").GetBoolean()) throw new InvalidOperationException(
                status.TryGetProperty("comment", out var message) ? message.GetString() : "OBS rechazó la operación.");
            // A response without responseData comes back as an empty JSON object, so callers
            // always get an element.
            return response.GetProperty("d").TryGetProperty("responseData", out var responseData) ? responseData.Clone() : JsonSerializer.SerializeToElement(new { });
        }
        catch (OperationCanceledException) { socket.Abort(); throw new IOException("OBS no respondió a tiempo."); }
        catch (System.Net.WebSockets.WebSocketException) { socket.Abort(); throw; }
        finally { gate.Release(); }
    }
    public virtual void Dispose() { socket.Abort(); socket.Dispose(); }
}

public static class ObsWindowKey
{
    /// <summary>
    /// '#' is replaced before ':' so the "#3A" produced by the second step is not re-encoded;
    /// "a:b#c" becomes "a#3Ab#22c".
    /// </summary>
    public static string Encode(string value) => value.Replace("#", "#22").Replace(":", "#3A");
    public static string Create(string title, string type, string executable)
        => Encode(title) + ":" + Encode(type) + ":" + Encode(executable);
}
public static class ObsExactRouting
{
    /// <summary>
    /// Counts enabled items whose value equals the identity, ignoring case; throws if propertyItems
    /// or an item field is missing.
    /// </summary>
    public static int Choices(JsonElement properties, string identity)
        => properties.GetProperty("propertyItems").EnumerateArray()
            .Count(x => x.GetProperty("itemEnabled").GetBoolean() &&
                string.Equals(x.GetProperty("itemValue").GetString(), identity, StringComparison.OrdinalIgnoreCase));
}
