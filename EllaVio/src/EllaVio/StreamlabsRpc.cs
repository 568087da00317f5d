/*
 * Speaks JSON-RPC 2.0 to Streamlabs Desktop over a local WebSocket, by default inside SockJS
 * framing. Connect opens the socket, waits for the "o" open frame and authenticates with a token.
 * Call retries busy errors for read-only method names, and CallOnce does one send-and-wait
 * exchange under a semaphore. Incoming frames are split into JSON objects and queued; responses
 * are matched by id. A result marked as a promise is resolved by a later event carrying the same
 * resourceId. Timeouts and socket errors dispose the connection.
 */
using System.IO;
using System.Net.WebSockets; using System.Text; using System.Text.Json;

namespace EllaVio;

/// <summary>Authenticated local connection to Streamlabs Desktop.</summary>
public sealed class StreamlabsRpc : IDisposable
{
    /// <summary>Socket URL used by Streamlabs Desktop.</summary>
    public static Uri Endpoint(int port) => new($"ws://127.0.0.1:{port}/api/000/{Guid.NewGuid():N}/websocket");
    readonly WebSocket socket;
    /// <summary>
    /// Allows one exchange at a time, because every call reads from the same socket and shared
    /// queue.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Parsed messages not yet consumed; one SockJS frame can carry several.
    /// </summary>
    readonly Queue<JsonElement> incoming = new();
    bool authenticated;
    long nextId;
    /// <summary>
    /// Base wait for busy retries; attempt n waits n+1 times this, so 400, 800, 1200 and 1600 ms.
    /// </summary>
    internal int RetryDelayMilliseconds { get; set; } = 400;
    public Action<string>? Progress { get; set; }
    public bool Connected => authenticated && socket.State == WebSocketState.Open;

    public StreamlabsRpc() : this(new ClientWebSocket()) { }
    /// <summary>
    /// With framed false, raw JSON is sent and received with no SockJS open frame or array wrapper.
    /// </summary>
    internal StreamlabsRpc(WebSocket transport, bool framed = true) { socket = transport; sockJs = framed; }
    readonly bool sockJs;

    /// <summary>
    /// Joins fragments until EndOfMessage, refuses anything over 8 MiB or not text, and decodes the
    /// bytes as UTF-8.
    /// </summary>
    async Task<string> ReadFrame(CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Streamlabs cerró la conexión.");
            if (result.MessageType != WebSocketMessageType.Text) throw new IOException("Respuesta de Streamlabs no válida.");
            bytes.Write(buffer, 0, result.Count);
            if (bytes.Length > 8 * 1024 * 1024) throw new IOException("Respuesta de Streamlabs demasiado grande.");
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
    async Task<JsonElement> Read(CancellationToken token)
    {
        while (incoming.Count == 0)
        {
            string text = (await ReadFrame(token).ConfigureAwait(false)).Trim();
            // In SockJS, "h" is a heartbeat and "o" the open frame; neither carries a message.
            if (text is "h" or "o") continue;
            if (text.StartsWith('c')) throw new IOException("Streamlabs cerró la conexión de control remoto.");
            // An "a" frame is a JSON array of strings; dropping the "a" leaves the array, and each
            // string may hold several messages.
            if (text.StartsWith("a[")) { using var batch = JsonDocument.Parse(text[1..]); foreach (var messageText in batch.RootElement.EnumerateArray()) EnqueueMessages(messageText.GetString() ?? ""); continue; }
            EnqueueMessages(text);
        }
        return incoming.Dequeue();
    }

    void EnqueueMessages(string text)
    {
        // Example: "{\"id\":1}\n{\"id\":2}" queues two objects; Clone keeps each element valid
        // after its document is disposed.
        foreach (var messageText in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            using var document = JsonDocument.Parse(messageText);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new IOException("El puerto no corresponde a la API de Streamlabs Desktop.");
            incoming.Enqueue(document.RootElement.Clone());
        }
    }
    public async Task Connect(int port, string token)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new IOException("Pegá el API token de Ajustes → Mobile → Conexiones de terceros de Streamlabs Desktop.");
        if (port is < 1 or > 65535) throw new IOException("Ingresá un puerto válido para Streamlabs.");
        // This 8-second limit covers only connecting and the open frame; the auth call gets its
        // own limit in CallOnce.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            // Only a ClientWebSocket is connected here; any other WebSocket is used as passed in.
            if (socket is ClientWebSocket client)
                await client.ConnectAsync(Endpoint(port), timeout.Token).ConfigureAwait(false);
            Progress?.Invoke("socket");
            if (sockJs) { var open = await ReadFrame(timeout.Token).ConfigureAwait(false); if (open != "o") throw new IOException("El puerto no corresponde a Streamlabs Desktop."); }
            // Authentication succeeds only when the result is the JSON literal true.
            var result = await Call("TcpServerService", "auth", token.Trim()).ConfigureAwait(false);
            if (result.ValueKind != JsonValueKind.True) throw new IOException("Streamlabs no aceptó el token.");
            authenticated = true; Progress?.Invoke("authenticated");
        }
        catch (OperationCanceledException)
        {
            // Dispose aborts the socket, and since the field is readonly, a failed Connect leaves
            // the instance unusable.
            Dispose(); throw new IOException("Streamlabs no respondió. Activá Conexiones de terceros en Ajustes → Mobile de Streamlabs y revisá el puerto.");
        }
        catch { Dispose(); throw; }
    }
    public async Task<JsonElement> Call(string resource, string method, params object[] args)
    {
        // Only these names are retried; a busy error is rethrown after the fifth try, and other
        // methods fail on their first busy error.
        bool read = method is "auth" or "getSources" or "getSettings" or "activeScene" or "getModel" or "getNodes" or "getItems" or "getScene" or "getPropertiesFormData";
        for (int attempt = 0; ; attempt++)
            try { return await CallOnce(resource, method, args).ConfigureAwait(false); }
            catch (StreamlabsBusyException) when (read && attempt < 4)
            { Progress?.Invoke("busy"); await Task.Delay(RetryDelayMilliseconds * (attempt + 1)).ConfigureAwait(false); }
    }

    async Task<JsonElement> CallOnce(string resource, string method, object?[] args)
    {
        // No cancellation here, so a caller waits until the current exchange releases the gate.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket.State != WebSocketState.Open) throw new IOException("Streamlabs está desconectado.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var id = ++nextId;
            // Example for auth:
            // {"jsonrpc":"2.0","id":1,"method":"auth","params":{"resource":"TcpServerService","args":["…"]}}.
            var invocation = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = new { resource, args } });
            // A SockJS client sends a JSON array of strings, so the invocation is wrapped as a
            // one-element string array.
            var bytes = sockJs
                ? JsonSerializer.SerializeToUtf8Bytes(new[] { invocation })
                : Encoding.UTF8.GetBytes(invocation);
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout.Token).ConfigureAwait(false);
            // Set to the resourceId once the response says the result will arrive later as a
            // promise event.
            string promise = "";
            // Promise events that arrive before their response, keyed by resourceId and capped at
            // 32 entries.
            var early = new Dictionary<string, JsonElement>();
            while (true)
            {
                var message = await Read(timeout.Token).ConfigureAwait(false);
                // An error with no id, a null id or this request's id is taken as this call's
                // failure; errors for other ids are skipped.
                if (message.TryGetProperty("error", out var error) &&
                    (!message.TryGetProperty("id", out var errorId) || errorId.ValueKind == JsonValueKind.Null || errorId.ToString() == id.ToString()))
                {
                    string text = error.TryGetProperty("message", out var errorMessage) ? errorMessage.GetString() ?? "" : "";
                    // A busy server is recognised only by this message text and turned into the
                    // exception Call retries on.
                    if (text.Contains("API server is busy", StringComparison.OrdinalIgnoreCase)) throw new StreamlabsBusyException();
                    throw new IOException(method == "auth"
                        ? "Streamlabs rechazó el token. Copialo nuevamente desde Ajustes → Mobile → Conexiones de terceros."
                        : $"Streamlabs rechazó la operación {method}. {text.Split('\n')[0]}");
                }
                if (message.TryGetProperty("id", out var messageId) && messageId.ToString() == id.ToString())
                {
                    var result = message.TryGetProperty("result", out var r)
                        ? r
                        : JsonSerializer.SerializeToElement<object?>(null);
                    if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("emitter", out var emitter)
                        && emitter.GetString() == "PROMISE")
                    {
                        promise = result.GetProperty("resourceId").GetString()!;
                        // The promise event may already have arrived; otherwise reading continues
                        // until it does.
                        if (!early.TryGetValue(promise, out var already)) continue;
                        return PromiseValue(already);
                    }
                    return result.Clone();
                }
                // Promise events for other resourceIds are kept for later, and any other unmatched
                // message is dropped.
                if (message.TryGetProperty("result", out var promiseEvent) && promiseEvent.ValueKind == JsonValueKind.Object && promiseEvent.TryGetProperty("emitter", out var promiseEmitter)
                    && promiseEmitter.GetString() == "PROMISE")
                {
                    string resourceId = promiseEvent.GetProperty("resourceId").GetString()!;
                    if (resourceId == promise) return PromiseValue(promiseEvent);
                    if (early.Count < 32) early[resourceId] = promiseEvent.Clone();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A timeout closes the whole connection, so later calls fail with the disconnected
            // error until a new instance connects.
            Dispose();
            throw new IOException("Streamlabs no respondió a tiempo. Volvé a conectar.");
        }
        catch (WebSocketException)
        {
            Dispose();
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A rejected promise throws; otherwise its "data" is returned, or JSON null when absent.
    /// </summary>
    static JsonElement PromiseValue(JsonElement message)
    {
        if (message.TryGetProperty("isRejected", out var rejected) && rejected.ValueKind == JsonValueKind.True)
            throw new IOException("Streamlabs no pudo completar la operación solicitada.");
        return message.TryGetProperty("data", out var data) ? data.Clone()
            : JsonSerializer.SerializeToElement<object?>(null);
    }
    public void Dispose()
    {
        // Clearing this makes Connected false even before the socket state changes.
        authenticated = false;
        socket.Abort();
        socket.Dispose();
    }
}

/// <summary>
/// Derives from IOException, so callers that catch IOException also get the busy case.
/// </summary>
public sealed class StreamlabsBusyException : IOException
{
    public StreamlabsBusyException()
        : base("Streamlabs está ocupado. Cerrá sus ventanas de Ajustes y de Propiedades de fuentes, y esperá a que termine de cargar. Órbita volverá a buscar las fuentes automáticamente.") { }
}
