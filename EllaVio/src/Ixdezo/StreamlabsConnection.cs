/*
 * Translates OBS-style requests into Streamlabs remote calls made through a StreamlabsRpc
 * transport. Request and MosaicRequest switch on the request type, find sources and scenes by name
 * via getSources, getNodes and the scenes model, call methods on the resource ids Streamlabs
 * returns, and reshape the answers into OBS-shaped JSON. Reassigning a window capture can keep its
 * on-screen size: PrepareArea stores a pending Area snapshot, the next SetInputSettings takes it,
 * confirms the new window and then rescales the scene item through RestoreArea. The areas
 * dictionary carries the intended size across repeated swaps. Name lookups need exactly one match
 * and otherwise throw IOException.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Ixdezo;

public sealed class StreamlabsConnection : ObsConnection
{
    /// <summary>
    /// Carries every Streamlabs call; this object owns it and disposes it in Dispose.
    /// </summary>
    private readonly StreamlabsRpc rpc;
    /// <summary>
    /// Set only as a side effect of SourceActive, which reads the transitions model; the mosaic
    /// checks read studio mode themselves without updating this property.
    /// </summary>
    public bool StudioMode { get; private set; }
    /// <summary>
    /// Written by PrepareArea, cleared by ClearPreparedArea, and taken and cleared at the very
    /// start of SetInputSettings, so one snapshot serves at most one settings call, even a failing
    /// one.
    /// </summary>
    private Area? pendingArea;
    /// <summary>
    /// Keyed by scene-item resource id; holds the Area with its intended size plus the transform
    /// text read back after RestoreArea rescaled the item. PrepareArea compares that text with the
    /// item's current transform to tell whether the item was left untouched since.
    /// </summary>
    private readonly Dictionary<string, (Area Area, string Transform)> areas = [];
    /// <summary>
    /// Forwards straight to the transport's Progress callback, so setting it here replaces the
    /// transport's handler.
    /// </summary>
    public Action<string>? ConnectionProgress { get => rpc.Progress; set => rpc.Progress = value; }
    /// <summary>
    /// The public constructor builds its own transport; the internal one lets a caller supply one.
    /// </summary>
    public StreamlabsConnection() : this(new()) { }
    internal StreamlabsConnection(StreamlabsRpc transport) { rpc = transport; }
    public void ClearPreparedArea() => pendingArea = null;
    public override bool Connected => rpc.Connected;
    public override Task Connect(int port, string token) => rpc.Connect(port, token);
    /// <summary>
    /// Disposes the transport before the base class.
    /// </summary>
    public override void Dispose() { rpc.Dispose(); base.Dispose(); }
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Yields "" for a non-object, a missing property or a non-string value, so callers test Length
    /// == 0 to detect absence and never get null.
    /// </summary>
    private static string Str(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
    /// <summary>
    /// True only for an explicit JSON false; a missing or true property gives false, so an item
    /// without "visible" counts as visible.
    /// </summary>
    private static bool False(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.False;
    /// <summary>
    /// Missing or non-numeric values give the fallback; scale reads pass 1 so a missing scale
    /// leaves sizes unchanged.
    /// </summary>
    private static double Num(JsonElement value, string name, double fallback = 0) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number) ? number : fallback;
    /// <summary>
    /// Prefers the source's resourceId; otherwise builds one from its sourceId, e.g. sourceId "abc"
    /// gives Source["abc"].
    /// </summary>
    private static string Resource(JsonElement source)
    {
        var resource = Str(source, "resourceId");
        return resource.Length == 0 ? "Source" + JsonSerializer.Serialize(new[] { Str(source, "sourceId") }) : resource;
    }
    /// <summary>
    /// Fails unless the reply is a JSON array; Clone detaches each element from the reply's
    /// document so the array stays usable on its own.
    /// </summary>
    private async Task<JsonElement[]> Sources()
    {
        var result = await rpc.Call("SourcesService", "getSources");
        if (result.ValueKind != JsonValueKind.Array) throw new IOException("Streamlabs no devolvió la lista de fuentes.");
        return result.EnumerateArray().Select(x => x.Clone()).ToArray();
    }
    /// <summary>
    /// Exact, case-sensitive name match; zero matches and duplicate names throw with different
    /// messages.
    /// </summary>
    private async Task<JsonElement> Source(string name)
    {
        var found = (await Sources()).Where(x => Str(x, "name") == name).ToArray();
        if (found.Length != 1) throw new IOException(found.Length == 0 ? "La fuente ya no existe en Streamlabs. Volvé a buscar fuentes." : "Hay fuentes con el mismo nombre en Streamlabs. Asignales nombres diferentes.");
        return found[0];
    }
    /// <summary>
    /// Anything but a JSON object (no open scene) throws.
    /// </summary>
    private async Task<JsonElement> ActiveScene()
    {
        var scene = await rpc.Call("ScenesService", "activeScene");
        return scene.ValueKind == JsonValueKind.Object ? scene : throw new IOException("Abrí una escena en Streamlabs.");
    }
    /// <summary>
    /// Same fallback as Resource but with the "Scene" prefix and the scene's id, e.g. id "s1" gives
    /// Scene["s1"].
    /// </summary>
    private static string SceneResource(JsonElement scene)
    {
        var resource = Str(scene, "resourceId");
        return resource.Length == 0 ? "Scene" + JsonSerializer.Serialize(new[] { Str(scene, "id") }) : resource;
    }
    /// <summary>
    /// Enumerates the getNodes reply as an array and clones each node like Sources does.
    /// </summary>
    private async Task<JsonElement[]> Nodes(JsonElement scene) => (await rpc.Call(SceneResource(scene), "getNodes")).EnumerateArray().Select(x => x.Clone()).ToArray();
    /// <summary>
    /// An item is hidden when visible or streamVisible is explicitly false or its display is
    /// "vertical". It then climbs parentId links, matching parents by id or sceneItemId; each
    /// parent must match exactly once and not be marked invisible (ancestors are checked only for
    /// visible). The chain set ends cycles by answering false. Example: item with parentId "g1",
    /// and g1 has no parentId, gives true when g1 is visible.
    /// </summary>
    private static bool Visible(JsonElement item, JsonElement[] nodes)
    {
        if (False(item, "visible") || False(item, "streamVisible") || Str(item, "display") == "vertical") return false;
        var parent = Str(item, "parentId");
        var chain = new HashSet<string>();
        while (parent.Length > 0)
        {
            if (!chain.Add(parent)) return false;
            var found = nodes.Where(n => Str(n, "id") == parent || Str(n, "sceneItemId") == parent).ToArray();
            if (found.Length != 1 || False(found[0], "visible")) return false;
            parent = Str(found[0], "parentId");
        }
        return true;
    }
    /// <summary>
    /// Answers false at once in studio mode. Otherwise it does a depth-first search from the active
    /// scene through visible nodes: a node with the target's sourceId gives true, and a node whose
    /// source has type "scene" is fetched and searched in turn.
    /// </summary>
    private async Task<bool> SourceActive(JsonElement source)
    {
        var model = await rpc.Call("TransitionsService", "getModel");
        StudioMode = model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True;
        if (StudioMode) return false;
        var all = await Sources();
        var visited = new HashSet<string>();
        async Task<bool> Find(JsonElement scene, int depth)
        {
            // Scenes are tracked by id so each is searched once, and nesting deeper than 16 levels
            // is cut off.
            if (depth > 16 || !visited.Add(Str(scene, "id"))) return false;
            var nodes = await Nodes(scene);
            foreach (var node in nodes)
                if (Visible(node, nodes))
                {
                    if (Str(node, "sourceId") == Str(source, "sourceId")) return true;
                    var child = all.FirstOrDefault(x => Str(x, "sourceId") == Str(node, "sourceId") && Str(x, "type") == "scene");
                    // FirstOrDefault on the struct yields a default JsonElement whose kind is
                    // Undefined, meaning this node is not a nested scene.
                    if (child.ValueKind == JsonValueKind.Undefined) continue;
                    var childScene = await rpc.Call("ScenesService", "getScene", Str(child, "sourceId"));
                    if (childScene.ValueKind == JsonValueKind.Object && await Find(childScene, depth + 1)) return true;
                }
            return false;
        }
        return await Find(await ActiveScene(), 0);
    }
    /// <summary>
    /// Searches arrays and objects recursively for an object named "window" and reads its option
    /// list from "options" or "metadata.options". Each object option with a string value becomes an
    /// itemValue/itemName/itemEnabled entry; it is disabled when flagged disabled or when its value
    /// is empty. The children of a matched node are not searched further. The result is wrapped as
    /// propertyItems, the shape that GetInputPropertiesListPropertyItems returns and that
    /// ObsExactRouting.Choices receives.
    /// </summary>
    internal static JsonElement WindowProperties(JsonElement properties)
    {
        var found = new List<object>();
        void Walk(JsonElement node, ref List<object> found)
        {
            if (node.ValueKind == JsonValueKind.Array) { foreach (var item in node.EnumerateArray()) Walk(item, ref found); return; }
            if (node.ValueKind != JsonValueKind.Object) return;
            if (Str(node, "name") == "window")
            {
                JsonElement list = default; if (node.TryGetProperty("options", out var options)) list = options; else if (node.TryGetProperty("metadata", out var metadata) && metadata.TryGetProperty("options", out var nested)) list = nested;
                if (list.ValueKind == JsonValueKind.Array) foreach (var item in list.EnumerateArray()) if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String) { bool disabled = item.TryGetProperty("disabled", out var flag) && flag.ValueKind == JsonValueKind.True; found.Add(new { itemValue = value.GetString(), itemName = Str(item, "description"), itemEnabled = !disabled && value.GetString()!.Length > 0 }); }
                return;
            }
            foreach (var child in node.EnumerateObject()) Walk(child.Value, ref found);
        }
        Walk(properties, ref found);
        return Json(new { propertyItems = found });
    }
    /// <summary>
    /// Serializes data to JSON, with a missing payload becoming an empty object so every Str lookup
    /// returns ""; request types not handled here go on to MosaicRequest.
    /// </summary>
    public override async Task<JsonElement> Request(string type, object? data = null)
    {
        var d = Json(data ?? new { });
        var input = Str(d, "inputName");
        switch (type)
        {
            case "GetStreamStatus":
            {
                // The reported duration comes from StreamMomentRules given the streaming model and
                // the current UTC time; active and reconnecting are fixed values.
                var moment = StreamMomentRules.FromStreamlabs(await rpc.Call("StreamingService", "getModel"), DateTimeOffset.UtcNow);
                return Json(new { outputActive = true, outputReconnecting = false, outputDuration = moment.Milliseconds });
            }
            case "GetInputList":
            {
                // An empty inputKind returns every source.
                var filter = Str(d, "inputKind");
                return Json(new { inputs = (await Sources()).Where(x => filter.Length == 0 || Str(x, "type") == filter).Select(x => new { inputName = Str(x, "name"), inputKind = Str(x, "type") }) });
            }
            case "GetInputSettings":
            {
                var source = await Source(input);
                var kind = Str(source, "type");
                var settings = await rpc.Call(Resource(source), "getSettings");
                return Json(new { inputKind = kind, inputSettings = settings });
            }
            case "GetInputPropertiesListPropertyItems":
                // Only the "window" list property is served; any other name throws.
                if (Str(d, "propertyName") != "window") throw new IOException("Propiedad de Streamlabs no compatible.");
                return WindowProperties(await rpc.Call(Resource(await Source(input)), "getPropertiesFormData"));
            case "GetSourceActive":
                // Reads sourceName rather than inputName.
                return Json(new { videoActive = await SourceActive(await Source(Str(d, "sourceName"))) });
            case "SetInputSettings":
            {
                // The snapshot is taken before any lookup, so it is discarded even if this call
                // then fails.
                var area = pendingArea; pendingArea = null;
                var source = await Source(input);
                // Browser sources get the current settings merged with the incoming keys, incoming
                // values winning, and the full merged set written back.
                if (Str(source, "type") == "browser_source")
                {
                    var current = await rpc.Call(Resource(source), "getSettings");
                    var merged = current.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone());
                    foreach (var item in d.GetProperty("inputSettings").EnumerateObject()) merged[item.Name] = item.Value.Clone();
                    await rpc.Call(Resource(source), "updateSettings", merged);
                    return Json(new { });
                }
                if (Str(source, "type") != "window_capture") throw new IOException("Elegí una fuente Captura de ventana de Streamlabs.");
                var settings = d.GetProperty("inputSettings");
                var identity = Str(settings, "window");
                // If ObsExactRouting.Choices reports more than one option for the requested window
                // identity, the update is refused before anything is written.
                if (ObsExactRouting.Choices(WindowProperties(await rpc.Call(Resource(source), "getPropertiesFormData")), identity) > 1) throw new IOException("Streamlabs no encuentra una única ventana para esa mesa.");
                // The snapshot must refer to the same sourceId the name resolves to now, otherwise
                // the rescale would target the wrong capture.
                if (area is not null && area.SourceId != Str(source, "sourceId")) throw new IOException("La fuente cambió durante la selección. Volvé a intentar.");
                var currentSettings = await rpc.Call(Resource(source), "getSettings");
                // Starts from the full current settings so keys other than window and priority
                // keep their values.
                var payload = currentSettings.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.Clone());
                payload["window"] = identity;
                payload["priority"] = 1;
                await rpc.Call(Resource(source), "updateSettings", payload);
                var confirmed = false;
                // Polls up to 4 times at 150 ms intervals (about 600 ms) until the reported window
                // matches case-insensitively; without a match it throws and no rescale happens.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    await Task.Delay(150);
                    var recheck = await rpc.Call(Resource(source), "getSettings");
                    if (string.Equals(Str(recheck, "window"), identity, StringComparison.OrdinalIgnoreCase)) { confirmed = true; break; }
                }
                if (!confirmed) throw new IOException("Streamlabs conservó la ventana anterior. Cerrá las propiedades de la captura y verificá que no haya otra herramienta cambiando esa fuente. Volvé a intentar.");
                // Rescaling runs only after the new window is confirmed.
                if (area is not null) await RestoreArea(source, area);
                return Json(new { });
            }
            case "PressInputPropertiesButton":
            {
                var source = await Source(input);
                // Only the refreshnocache button on a browser source is supported.
                if (Str(source, "type") != "browser_source" || Str(d, "propertyName") != "refreshnocache") throw new IOException("Solo se puede actualizar la fuente Navegador de la grilla.");
                await rpc.Call(Resource(source), "refresh");
                return Json(new { });
            }
            default:
                // Passes the original data object, not the serialized copy.
                return await MosaicRequest(type, data);
        }
    }
    /// <summary>
    /// Snapshot of one scene item: visible width and height after crop and absolute scale, the
    /// scale signs so flips survive rescaling, the raw transform text, and CheckActive, which is
    /// true when the snapshot came from the active scene and so asks RestoreArea to check that
    /// scene is still active.
    /// </summary>
    private sealed record Area(string SourceId, string SceneId, string ItemResource, double Width, double Height, double SignX, double SignY, string Transform, bool CheckActive = true);
    /// <summary>
    /// Clears any earlier snapshot first so a failure leaves none. The source must appear exactly
    /// once directly in the scene's node list, and the item must have a resourceId.
    /// </summary>
    public async Task PrepareArea(string name, string? sceneName = null)
    {
        pendingArea = null;
        var source = await Source(name);
        var scene = sceneName is null ? await ActiveScene() : await MosaicScene(sceneName);
        var matches = (await Nodes(scene)).Where(n => Str(n, "sourceId") == Str(source, "sourceId")).ToArray();
        if (matches.Length != 1) throw new IOException("Para mantener el tamaño, colocá una única captura dedicada directamente en la escena actual de Streamlabs.");
        var item = matches[0];
        var transform = item.GetProperty("transform");
        var scale = transform.GetProperty("scale");
        var crop = transform.GetProperty("crop");
        // Example: a 1920x1080 source cropped 100 left and 20 right with scale x -0.5 gives width
        // (1920-120)*0.5 = 900 and SignX -1.
        var width = Num(source, "width") - Num(crop, "left") - Num(crop, "right");
        var height = Num(source, "height") - Num(crop, "top") - Num(crop, "bottom");
        var scaleX = Num(scale, "x", 1);
        var scaleY = Num(scale, "y", 1);
        width *= Math.Abs(scaleX);
        height *= Math.Abs(scaleY);
        // NaN, infinite, sub-pixel or sizes over 90000 are rejected.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1 || width > 90000 || height > 90000) throw new IOException("Elegí una ventana y ajustá su tamaño en Streamlabs antes de mantener el área.");
        var resource = Str(item, "resourceId");
        if (resource.Length == 0) throw new IOException("Streamlabs no identificó el elemento de la escena.");
        var prepared = new Area(Str(source, "sourceId"), Str(scene, "id"), resource, width, height, Math.Sign(scaleX), Math.Sign(scaleY), transform.GetRawText(), sceneName is null);
        // An unchanged transform means the item still has the scale RestoreArea set, so the stored
        // intended size is reused instead of a size derived from the current window's dimensions.
        if (areas.TryGetValue(resource, out var saved) && saved.Transform == prepared.Transform) prepared = prepared with { Width = saved.Area.Width, Height = saved.Area.Height };
        pendingArea = prepared;
    }
    /// <summary>
    /// Waits 250 ms, then reads the source's current pixel size and fits the item back into the
    /// snapshot's box.
    /// </summary>
    private async Task RestoreArea(JsonElement source, Area area)
    {
        await Task.Delay(250);
        var model = await rpc.Call(Resource(source), "getModel");
        if (area.CheckActive)
        {
            var scene = await ActiveScene();
            if (Str(scene, "id") != area.SceneId) throw new IOException("La mesa fue asignada, pero cambiaste de escena. Revisá su tamaño en Streamlabs.");
        }
        var item = await rpc.Call(area.ItemResource, "getModel");
        // A transform that differs from the snapshot leaves the item as it is and reports that
        // through an IOException.
        if (item.GetProperty("transform").GetRawText() != area.Transform) throw new IOException("La mesa fue asignada. El tamaño se conserva como lo acabás de ajustar en Streamlabs.");
        var crop = item.GetProperty("transform").GetProperty("crop");
        var currentWidth = Num(model, "width") - Num(crop, "left") - Num(crop, "right");
        var currentHeight = Num(model, "height") - Num(crop, "top") - Num(crop, "bottom");
        if (currentWidth < 1 || currentHeight < 1) throw new IOException("La mesa fue asignada, pero Streamlabs todavía no informa su tamaño. Revisá la fuente.");
        // Taking the smaller ratio keeps the aspect ratio and stays inside the box. Example: a
        // 900x500 box with a new 1800x900 cropped window gives min(0.5, 0.556) = 0.5, so the
        // result is 900x450.
        var factor = Math.Min(area.Width / currentWidth, area.Height / currentHeight);
        if (!double.IsFinite(factor) || factor <= 0) throw new IOException("Streamlabs no informó un tamaño válido.");
        // Only scale is sent; the stored signs reapply any flip.
        await rpc.Call(area.ItemResource, "setTransform", new { scale = new { x = area.SignX * factor, y = area.SignY * factor } });
        var saved = await rpc.Call(area.ItemResource, "getModel");
        // Stores the transform as read back after the change, because PrepareArea compares against
        // that text later.
        areas[area.ItemResource] = (area, saved.GetProperty("transform").GetRawText());
    }
    /// <summary>
    /// Takes every value of the scenes object from the scenes model; anything else throws.
    /// </summary>
    private async Task<JsonElement[]> MosaicScenes()
    {
        var model = await rpc.Call("ScenesService", "getModel");
        if (!model.TryGetProperty("scenes", out var scenes) || scenes.ValueKind != JsonValueKind.Object) throw new IOException("Streamlabs no devolvió sus escenas.");
        return scenes.EnumerateObject().Select(x => x.Value.Clone()).ToArray();
    }
    private async Task<JsonElement> MosaicScene(string name)
    {
        var found = (await MosaicScenes()).Where(x => Str(x, "name") == name).ToArray();
        if (found.Length != 1) throw new IOException("La escena del mosaico falta o tiene un nombre repetido.");
        return found[0];
    }
    /// <summary>
    /// ToString makes the id comparison work whether sceneItemId arrives as a number or a string; a
    /// node matches by id or sceneItemId and must have a resourceId.
    /// </summary>
    private async Task<JsonElement> MosaicItem(JsonElement d)
    {
        var scene = await MosaicScene(Str(d, "sceneName"));
        var itemId = d.GetProperty("sceneItemId").ToString();
        var matches = (await Nodes(scene)).Where(x => Str(x, "id") == itemId || Str(x, "sceneItemId") == itemId).ToArray();
        if (matches.Length != 1 || Str(matches[0], "resourceId").Length == 0) throw new IOException("Streamlabs no identificó el lugar del mosaico.");
        return matches[0];
    }

    internal async Task ReleaseMosaicPreparationLock(string name)
    {
        // Only names accepted by MosaicRules.IsSource are handled; the source's force-hidden flag
        // is then cleared.
        if (!MosaicRules.IsSource(name)) throw new IOException("La fuente no pertenece al mosaico.");
        await rpc.Call(Resource(await Source(name)), "setForceHidden", false);
    }

    internal async Task CheckMosaicOutput()
    {
        var model = await rpc.Call("TransitionsService", "getModel");
        if (model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True) throw new IOException("Desactivá Modo estudio en Streamlabs para mostrar el mosaico en la salida actual.");
    }

    /// <summary>
    /// Single throws InvalidOperationException, not IOException, when either name is missing or
    /// repeated. Each source must then appear exactly once among the scene's nodes before
    /// placeBefore gets the two node ids.
    /// </summary>
    internal async Task PlaceMosaicAbove(string sceneName, string sourceName, string anchorName)
    {
        var scene = await MosaicScene(sceneName);
        var sources = await Sources();
        var source = sources.Single(s => Str(s, "name") == sourceName);
        var anchor = sources.Single(s => Str(s, "name") == anchorName);
        var nodes = await Nodes(scene);
        var item = nodes.Where(n => Str(n, "sourceId") == Str(source, "sourceId")).ToArray();
        var before = nodes.Where(n => Str(n, "sourceId") == Str(anchor, "sourceId")).ToArray();
        if (item.Length != 1 || before.Length != 1) throw new IOException("No se pudo ubicar el mosaico junto a la captura individual.");
        await rpc.Call(SceneResource(scene), "placeBefore", Str(item[0], "id"), Str(before[0], "id"));
    }
    internal async Task<JsonElement> MosaicRequest(string type, object? data)
    {
        var d = Json(data ?? new { });
        switch (type)
        {
            case "GetVideoSettings":
            {
                var model = await rpc.Call("VideoSettingsService", "getModel");
                // Uses the horizontal sub-model when Streamlabs provides one.
                if (model.TryGetProperty("horizontal", out var horizontal)) model = horizontal;
                return Json(new { baseWidth = Num(model, "baseWidth"), baseHeight = Num(model, "baseHeight") });
            }
            case "GetSceneList":
            {
                var scenes = await MosaicScenes();
                return Json(new { scenes = scenes.Select(x => new { sceneName = Str(x, "name") }) });
            }
            case "CreateScene":
                // The new scene is not made active.
                await rpc.Call("ScenesService", "createScene", Str(d, "sceneName"), new { makeActive = false });
                return Json(new { });
            case "GetCurrentProgramScene":
            {
                var scene = await ActiveScene();
                return Json(new { currentProgramSceneName = Str(scene, "name") });
            }
            case "SetCurrentProgramScene":
            {
                var model = await rpc.Call("TransitionsService", "getModel");
                // Studio mode is refused before the scene is looked up, and a JSON false from
                // makeSceneActive counts as failure.
                if (model.TryGetProperty("studioMode", out var studio) && studio.ValueKind == JsonValueKind.True) throw new IOException("Streamlabs está en Modo estudio. Seleccioná el mosaico manualmente en la salida o desactivá ese modo para alternar desde Órbita.");
                var scene = await MosaicScene(Str(d, "sceneName"));
                var result = await rpc.Call("ScenesService", "makeSceneActive", Str(scene, "id"));
                if (result.ValueKind == JsonValueKind.False) throw new IOException("Streamlabs no pudo activar esa escena.");
                return Json(new { });
            }
            // Creates a window-capture source and keeps it force-hidden while it is added, then
            // hides the new item and lifts force-hidden, so the item ends up in the scene but
            // invisible. A throw after addSource leaves force-hidden set, which
            // ReleaseMosaicPreparationLock can clear.
            case "CreateInput":
            {
                var scene = await MosaicScene(Str(d, "sceneName"));
                var newSource = await rpc.Call("SourcesService", "createSource", Str(d, "inputName"), "window_capture", d.GetProperty("inputSettings"));
                await rpc.Call(Resource(newSource), "setForceHidden", true);
                var item = await rpc.Call(SceneResource(scene), "addSource", Str(newSource, "sourceId"), new { select = false });
                if (Str(item, "resourceId").Length == 0) throw new IOException("Streamlabs no confirmó la captura del mosaico.");
                await rpc.Call(Str(item, "resourceId"), "setVisibility", false);
                await rpc.Call(Resource(newSource), "setForceHidden", false);
                return Json(new { });
            }
            // Same sequence as CreateInput but for an existing source found by name.
            case "CreateSceneItem":
            {
                var scene = await MosaicScene(Str(d, "sceneName"));
                var source = await Source(Str(d, "sourceName"));
                await rpc.Call(Resource(source), "setForceHidden", true);
                var item = await rpc.Call(SceneResource(scene), "addSource", Str(source, "sourceId"), new { select = false });
                if (Str(item, "resourceId").Length == 0) throw new IOException("Streamlabs no confirmó la captura del mosaico.");
                await rpc.Call(Str(item, "resourceId"), "setVisibility", false);
                await rpc.Call(Resource(source), "setForceHidden", false);
                return Json(new { });
            }
            case "GetSceneItemTransform":
            {
                var item = await MosaicItem(d);
                var source = await Source(Str(item, "name"));
                var model = await rpc.Call(Resource(source), "getModel");
                var transform = item.GetProperty("transform");
                var crop = transform.GetProperty("crop");
                var scale = transform.GetProperty("scale");
                var position = transform.GetProperty("position");
                // Width and height follow the PrepareArea formula; bounds type and alignment are
                // fixed, because Streamlabs transforms carry no bounds.
                return Json(new
                {
                    sceneItemTransform = new
                    {
                        sourceWidth = Num(model, "width"),
                        sourceHeight = Num(model, "height"),
                        width = (Num(model, "width") - Num(crop, "left") - Num(crop, "right")) * Math.Abs(Num(scale, "x", 1)),
                        height = (Num(model, "height") - Num(crop, "top") - Num(crop, "bottom")) * Math.Abs(Num(scale, "y", 1)),
                        positionX = Num(position, "x"),
                        positionY = Num(position, "y"),
                        scaleX = Num(scale, "x", 1),
                        scaleY = Num(scale, "y", 1),
                        boundsType = "OBS_BOUNDS_NONE",
                        boundsAlignment = 5,
                        rotation = Num(transform, "rotation")
                    }
                });
            }
            case "GetSceneItemList":
            {
                var sources = await Sources();
                var scene = await MosaicScene(Str(d, "sceneName"));
                var nodes = await Nodes(scene);
                return Json(new
                {
                    sceneItems = nodes.Select((n, index) => new
                    {
                        sceneItemIndex = nodes.Length - index - 1,
                        sourceName = sources.Where(x => Str(x, "sourceId") == Str(n, "sourceId")).Select(x => Str(x, "name")).FirstOrDefault() ?? "",
                        sceneItemId = Str(n, "id"),
                        sceneItemEnabled = !False(n, "visible")
                    })
                });
            }
            case "SetSceneItemEnabled":
            {
                var item = await MosaicItem(d);
                // The sceneItemEnabled JSON value is passed through unchanged.
                await rpc.Call(Str(item, "resourceId"), "setVisibility", d.GetProperty("sceneItemEnabled"));
                return Json(new { });
            }
            // Fits the source into the requested bounds box, centred, clearing crop and rotation.
            // The source size comes from the source model or, when that is not positive, from the
            // size hints; without either it throws.
            case "SetSceneItemTransform":
            {
                var item = await MosaicItem(d);
                var source = await Source(Str(item, "name"));
                var model = await rpc.Call(Resource(source), "getModel");

                var t = d.GetProperty("sceneItemTransform");
                var sourceWidth = Num(model, "width");
                var sourceHeight = Num(model, "height");
                if (sourceWidth <= 0 || sourceHeight <= 0)
                {
                    sourceWidth = Num(t, "sourceWidthHint");
                    sourceHeight = Num(t, "sourceHeightHint");
                }
                if (sourceWidth <= 0 || sourceHeight <= 0) throw new IOException("No se pudo medir la ventana de esa mesa.");

                var boundsWidth = Num(t, "boundsWidth");
                var boundsHeight = Num(t, "boundsHeight");
                // Example: a 640x360 box at (0,0) with a 1280x1024 source gives factor min(0.5,
                // 0.3516) = 0.3516, a 450x360 image, x = (640-450)/2 = 95 and y = 0.
                var factor = Math.Min(boundsWidth / sourceWidth, boundsHeight / sourceHeight);
                var x = Num(t, "positionX") + (boundsWidth - sourceWidth * factor) / 2;
                var y = Num(t, "positionY") + (boundsHeight - sourceHeight * factor) / 2;
                await rpc.Call(Str(item, "resourceId"), "setTransform", new { position = new { x, y }, scale = new { x = factor, y = factor }, crop = new { left = 0, right = 0, top = 0, bottom = 0 }, rotation = 0 });
                return Json(new { });
            }
            // Any request type not listed here throws.
            default: throw new IOException("Operación de mosaico no compatible.");
        }
    }
}
