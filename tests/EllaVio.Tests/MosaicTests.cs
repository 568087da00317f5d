/*
 * Tests the mosaic layout rules, saved mosaic settings and MosaicDriver. The driver runs against
 * two fake WebSocket servers: one speaks the OBS websocket 5 request protocol, the other speaks
 * Streamlabs JSON-RPC inside SockJS frames. Each fake answers synchronously: SendAsync parses the
 * outgoing message and queues the reply, and the next ReceiveAsync dequeues it. This means a
 * request is always answered before the client reads. The fakes record visibility, transforms and
 * input settings so assertions can inspect what the driver sent.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public class MosaicTests
{
    /// <summary>
    /// Four window values, handed to the mosaic captures in this order.
    /// </summary>
    static readonly string[] Tables = { "A:Cls:poker.exe", "B:Cls:poker.exe", "C:Cls:poker.exe", "D:Cls:poker.exe" };
    static JsonObject Node(object value) => JsonSerializer.SerializeToNode(value)!.AsObject();

    [Fact]
    public void RulesPlaceCellsInTheAreaAndThePromotedSlotInTheLargeCell()
    {
        var p = new StreamMosaicProfile { Count = 4, X = 100, Y = 50, Width = 1200, Height = 800, Gap = 10 };
        var cells = MosaicRules.Cells(p, 1920, 1080);
        // Every cell must lie inside the 1200x800 area that starts at (100,50), with a thousandth
        // of slack for rounding.
        Assert.All(cells, c => Assert.True(c.X >= 100 && c.Y >= 50 && c.X + c.Width <= 1300.001 && c.Y + c.Height <= 850.001, c.ToString()));
        // Cell 0 is the largest cell.
        Assert.Equal(cells[0], cells.MaxBy(c => c.Width * c.Height));
        Assert.Equal(4, cells.Distinct().Count());
        p.Order = new[] { 2, 0, 1, 3 };
        // Order [2,0,1,3] puts slot 2 first, so source 2 takes the large cell that index 0 held
        // before.
        Assert.Equal(cells[0], MosaicRules.Cells(p, 1920, 1080)[2]);
        p.Order = new[] { 2, 2, 1, 3 };
        // An order with a repeated index is ignored, and the default layout comes back.
        Assert.Equal(cells, MosaicRules.Cells(p, 1920, 1080));
        // Refused cases: 7 captures, an area running past 1920, a 100x100 area, a gap over 200,
        // and six cells in 200x200 with a 50 gap.
        foreach (var refused in new[] { new StreamMosaicProfile { Count = 7 }, new StreamMosaicProfile { X = 1000, Width = 1000 }, new StreamMosaicProfile { Width = 100, Height = 100 },
            new StreamMosaicProfile { Gap = 201 }, new StreamMosaicProfile { Count = 6, Width = 200, Height = 200, Gap = 50 } })
            Assert.Throws<IOException>(() => MosaicRules.Cells(refused, 1920, 1080));
    }

    [Fact]
    public void SettingsOfLayoutOneAreResetOnLoad()
    {
        var path = Path.Combine(Path.GetTempPath(), "mosaic-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var prepared = new StreamMosaicProfile { Count = 3, Gap = 8, Prepared = true, Showing = true, TargetScene = "Juego" };
            File.WriteAllText(path, JsonSerializer.Serialize(new { LayoutVersion = 1, Profiles = new[] { prepared } }));
            var old = MosaicRules.Load(path);
            // A layout-1 file loads as version 2, with gap, prepared, showing and target scene
            // cleared.
            Assert.Equal((2, 0, false, false, ""), (old.LayoutVersion, old.Profiles[0].Gap, old.Profiles[0].Prepared, old.Profiles[0].Showing, old.Profiles[0].TargetScene));
            MosaicRules.Save(path, new StreamMosaicSettings { Profiles = { prepared } });
            // After Save, the reset does not happen on the next load, so Prepared survives.
            Assert.True(MosaicRules.Load(path).Profiles[0].Prepared);
        }
        finally { File.Delete(path); File.Delete(path + ".previous"); }
    }

    /// <summary>
    /// Reads a scene item's position and bounds from the fake as a mosaic cell.
    /// </summary>
    static MosaicCell At(ObsDouble obs, string name)
    {
        var t = obs.Get(name).T;
        return new((double)t["positionX"]!, (double)t["positionY"]!, (double)t["boundsWidth"]!, (double)t["boundsHeight"]!);
    }

    [Fact]
    public async Task DriverPreparesShowsPromotesAndReturnsInObs()
    {
        var obs = new ObsDouble(); var p = new StreamMosaicProfile { Count = 4 }; var driver = new MosaicDriver(new ObsConnection(obs));
        // Prepare creates one hidden capture per table in the current scene and lays them out over
        // the Mesa item's area.
        await driver.Prepare(p, Tables, "Mesa", () => { });
        // The expected cells come from Mesa's own position 100,50 and its 1600x900 bounds on the
        // 1920x1080 canvas.
        var cells = MosaicRules.Cells(new StreamMosaicProfile { Count = 4, X = 100, Y = 50, Width = 1600, Height = 900 }, 1920, 1080);
        for (int i = 0; i < 4; i++)
        {
            Assert.False(obs.Get(p.Source(i)).On);
            Assert.Equal(Tables[i], (string)obs.Inputs[p.Source(i)]["inputSettings"]!["window"]!);
            Assert.Equal(cells[i], At(obs, p.Source(i)));
        }
        // After Prepare, Mesa is still visible, the profile is prepared, and nothing is showing
        // yet.
        Assert.True(obs.Get("Mesa").On && p.Prepared && !p.Showing);

        await driver.Show(p);
        Assert.All(Enumerable.Range(0, 4), i => Assert.True(obs.Get(p.Source(i)).On));
        // Show turns every capture on and hides Mesa.
        Assert.False(obs.Get("Mesa").On);

        await driver.Promote(p, 2, () => { });
        // Promote(2) swaps the cells of sources 0 and 2 and records 2 first in Order.
        Assert.Equal((cells[0], cells[2], 2), (At(obs, p.Source(2)), At(obs, p.Source(0)), p.Order[0]));

        await driver.Return(p);
        // Return restores Mesa, hides the captures, and keeps the profile prepared.
        Assert.True(obs.Get("Mesa").On && p.Prepared && !p.Showing);
        Assert.All(Enumerable.Range(0, 4), i => Assert.False(obs.Get(p.Source(i)).On));

        var other = new ObsDouble(); var q = new StreamMosaicProfile { Count = 2 };
        // The callback switches the program scene while Prepare runs.
        var error = await Assert.ThrowsAsync<IOException>(() => new MosaicDriver(new ObsConnection(other)).Prepare(q, Tables[..2], "Mesa", () => other.Scene = "Otra"));
        Assert.Contains("Cambiaste de escena", error.Message);
        // After the scene switch, the profile stays unprepared and no input is created: Mesa is
        // still the only one.
        Assert.Equal((false, 1), (q.Prepared, other.Inputs.Count));
    }

    [Fact]
    public async Task StreamlabsAnswersReachTheDriverAndSetASecondTable()
    {
        var p = new StreamMosaicProfile { Count = 2, TargetScene = "Juego" };
        var socket = new SlobsDouble(p); var slobs = new StreamlabsConnection(new StreamlabsRpc(socket));
        // Connect succeeds because the fake answers "auth" with true.
        await slobs.Connect(59650, "token");
        var driver = new MosaicDriver(slobs);
        Assert.Equal("Juego", await driver.Current());
        // ReadLayout reads back the two placed nodes, whose source is 1600x900 according to
        // getModel. Source 1 at (100,50) with scale 1 is the large cell, so Order lists it first.
        // Source 0 at scale 0.25 becomes 400x225.
        await driver.ReadLayout(p);
        Assert.Equal(new[] { 1, 0 }, p.Order);
        Assert.Equal(new[] { new MosaicCell(100, 800, 400, 225), new MosaicCell(100, 50, 1600, 900) }, p.LastCells);

        // Lists the windows offered for Mesa; picking the second one and updating the settings
        // changes the window stored in the fake.
        var choices = await slobs.Request("GetInputPropertiesListPropertyItems", new { inputName = "Mesa", propertyName = "window" });
        var second = choices.GetProperty("propertyItems")[1].GetProperty("itemValue").GetString();
        await slobs.Request("SetInputSettings", new { inputName = "Mesa", inputSettings = new { window = second }, overlay = true });
        Assert.Equal(Tables[1], (string)socket.Settings["window"]!);
    }

    /// <summary>
    /// Base for both fakes: subclasses put a reply into the queue with Reply from inside Answer,
    /// and State always reports Open.
    /// </summary>
    abstract class SocketDouble : WebSocket
    {
        /// <summary>
        /// Replies waiting for ReceiveAsync, in the order the requests were sent.
        /// </summary>
        readonly Queue<byte[]> replies = new();
        protected void Reply(string text) => replies.Enqueue(Encoding.UTF8.GetBytes(text));
        protected abstract void Answer(JsonNode message);
        /// <summary>
        /// Each outgoing message must arrive in a single frame; it is parsed and answered at once.
        /// </summary>
        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token) { Answer(JsonNode.Parse(buffer.AsSpan())!); return Task.CompletedTask; }
        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            // Each reply is returned as one complete text message, so it must fit the receive
            // buffer.
            var reply = replies.Dequeue(); reply.CopyTo(buffer.Array!, buffer.Offset);
            return Task.FromResult(new WebSocketReceiveResult(reply.Length, WebSocketMessageType.Text, true));
        }
        public override WebSocketState State => WebSocketState.Open;
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string CloseStatusDescription => null!;
        public override string SubProtocol => null!;
        public override void Abort() { }
        public override void Dispose() { }
        public override Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken token) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken token) => Task.CompletedTask;
    }

    // OBS websocket 5: one scene whose items keep visibility and transform; inputs keep their settings.
    sealed class ObsDouble : SocketDouble
    {
        /// <summary>
        /// T holds the transform in the shape OBS returns; Id is the scene item id.
        /// </summary>
        public sealed class Item { public string Name = ""; public int Id; public bool On; public JsonObject T = new(); }
        public string Scene = "Juego";
        public readonly List<Item> Items = new();
        public readonly Dictionary<string, JsonObject> Inputs = new();
        public ObsDouble()
        {
            // Mesa sits at (100,50) with 1600x900 scale-inner bounds over a 1280x720 source.
            Items.Add(new Item { Name = "Mesa", Id = 1, On = true, T = Node(new { positionX = 100, positionY = 50, alignment = 5, boundsType = "OBS_BOUNDS_SCALE_INNER", boundsWidth = 1600, boundsHeight = 900, sourceWidth = 1280, sourceHeight = 720 }) });
            Inputs["Mesa"] = Node(new { inputKind = "window_capture", inputSettings = new { window = "Mesa:Cls:poker.exe", priority = 1 } });
        }
        public Item Get(string name) => Items.Single(i => i.Name == name);
        protected override void Answer(JsonNode message)
        {
            // inputName and sceneItemId are read up front. Cases that need an item fail when the
            // id is missing.
            var d = message["d"]!; var data = d["requestData"]!; var name = (string)data["inputName"];
            var item = data["sceneItemId"] is JsonNode id ? Items.Single(i => i.Id == (int)id) : null;
            JsonNode answer = new JsonObject();
            switch ((string)d["requestType"])
            {
                case "GetCurrentProgramScene": answer = Node(new { currentProgramSceneName = Scene }); break;
                case "GetVideoSettings": answer = Node(new { baseWidth = 1920, baseHeight = 1080 }); break;
                // Items are listed in insertion order, and that position also serves as the scene
                // item index.
                case "GetSceneItemList": answer = Node(new { sceneItems = Items.Select((i, n) => new { sourceName = i.Name, sceneItemId = i.Id, sceneItemEnabled = i.On, sceneItemIndex = n }) }); break;
                case "GetSceneItemTransform": answer = new JsonObject { ["sceneItemTransform"] = item!.T.DeepClone() }; break;
                // Only the keys that are sent get merged into the stored transform.
                case "SetSceneItemTransform": foreach (var x in data["sceneItemTransform"]!.AsObject()) item!.T[x.Key] = x.Value?.DeepClone(); break;
                case "SetSceneItemEnabled": item!.On = (bool)data["sceneItemEnabled"]!; break;
                // Index changes are accepted but not recorded.
                case "SetSceneItemIndex": break;
                case "GetInputList": answer = Node(new { inputs = Inputs.Select(x => new { inputName = x.Key, inputKind = (string)x.Value["inputKind"] }) }); break;
                case "GetInputSettings": answer = Inputs[name].DeepClone(); break;
                case "SetInputSettings": foreach (var x in data["inputSettings"]!.AsObject()) Inputs[name]["inputSettings"]![x.Key] = x.Value?.DeepClone(); break;
                case "CreateInput":
                    Inputs[name] = new JsonObject { ["inputKind"] = (string)data["inputKind"], ["inputSettings"] = data["inputSettings"]!.DeepClone() };
                    // New items get the id Count+1 and a 1600x1200 source size. The id is unique
                    // because items are never removed.
                    Items.Add(new Item { Name = name, Id = Items.Count + 1, On = (bool)data["sceneItemEnabled"]!, T = Node(new { sourceWidth = 1600, sourceHeight = 1200 }) }); break;
                case "GetInputPropertiesListPropertyItems":
                    // Offers each distinct window that some input currently uses.
                    answer = Node(new { propertyItems = Inputs.Values.Select(x => (string)x["inputSettings"]!["window"]).Distinct().Select(w => new { itemName = w, itemEnabled = true, itemValue = w }) }); break;
                default: throw new InvalidOperationException("Petición no prevista: " + d["requestType"]);
            }
            // Opcode 7 carries the request response, and it echoes the requestId so the client can
            // match the reply to its request.
            Reply("{\"op\":7,\"d\":{\"requestId\":\"" + d["requestId"] + "\",\"requestStatus\":{\"result\":true,\"code\":100},\"responseData\":" + answer.ToJsonString() + "}}");
        }
    }

    // Streamlabs Desktop behind SockJS: "o", then a["<json-rpc>"] frames; one scene with two mosaic captures and the table capture "Mesa".
    sealed class SlobsDouble : SocketDouble
    {
        /// <summary>
        /// Mesa's current window; updateSettings replaces the whole object.
        /// </summary>
        public JsonNode Settings = Node(new { window = Tables[0] });
        readonly StreamMosaicProfile profile;
        /// <summary>
        /// A SockJS connection opens with an "o" frame, which is queued before any call.
        /// </summary>
        public SlobsDouble(StreamMosaicProfile p) { profile = p; Reply("o"); }
        /// <summary>
        /// Builds a scene node with a uniform scale, no crop and no rotation.
        /// </summary>
        static object Placed(string id, string source, string name, double x, double y, double scale) => new { id, sourceId = source, name, resourceId = "Item:" + id, visible = true,
            transform = new { position = new { x, y }, scale = new { x = scale, y = scale }, crop = new { left = 0, right = 0, top = 0, bottom = 0 }, rotation = 0 } };
        protected override void Answer(JsonNode frame)
        {
            // A SockJS client frame is an array of JSON strings, and each string is one RPC call.
            foreach (var text in frame.AsArray())
            {
                var call = JsonNode.Parse((string)text!)!; var scene = new { id = "s1", name = "Juego", resourceId = "Scene:s1" };
                // Dispatches on the method and resource pair; pairs not listed throw.
                object result = ((string)call["method"], (string)call["params"]!["resource"]) switch
                {
                    ("auth", _) => true,
                    ("activeScene", _) => scene,
                    ("getModel", "ScenesService") => new { scenes = new { s1 = scene } },
                    ("getModel", _) => new { width = 1600, height = 900 },
                    ("getNodes", "Scene:s1") => new[] { Placed("na", "a", profile.Source(0), 100, 800, .25), Placed("nb", "b", profile.Source(1), 100, 50, 1) },
                    ("getSources", _) => new[] { ("a", profile.Source(0)), ("b", profile.Source(1)), ("m", "Mesa") }.Select(s => new { sourceId = s.Item1, name = s.Item2, type = "window_capture", resourceId = "Source:" + s.Item1 }),
                    ("getSettings", "Source:m") => Settings,
                    ("getPropertiesFormData", "Source:m") => new[] { new { name = "window", options = Tables[..2].Select(w => new { value = w, description = w }) } },
                    ("updateSettings", "Source:m") => Settings = call["params"]!["args"]![0]!.DeepClone(),
                    _ => throw new InvalidOperationException("Llamada no prevista: " + text)
                };
                // Each result goes back in its own "a" frame, which wraps one serialised JSON-RPC
                // response carrying the call's id.
                Reply("a" + JsonSerializer.Serialize(new[] { JsonSerializer.Serialize(new { jsonrpc = "2.0", id = (long)call["id"]!, result }) }));
            }
        }
    }
}
