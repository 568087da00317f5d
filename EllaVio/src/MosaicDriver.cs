/*
 * Drives a scene-capture mosaic over an ObsConnection: it creates or rebinds window-capture
 * inputs, measures them, packs them into cells around an anchor "individual" source, and toggles
 * which of the two is visible. Prepare must succeed before Show, Promote or RestoreSlot, and it
 * writes its results into the StreamMosaicProfile, which those methods then read as shared state.
 * Most multi-step operations call the caller's validate callback and re-check the current program
 * scene between steps. Rebind, Promote and ShowIndividual try to undo partial changes when a step
 * throws, then rethrow.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class MosaicDriver{
 /// <summary>
 /// Transform fields copied when one slot's transform is rebuilt or restored; read-only fields such
 /// as sourceWidth, width and height are left out of the patch.
 /// </summary>
 static readonly string[] EditableTransform=new[]{"positionX","positionY","rotation","scaleX","scaleY","alignment","boundsType","boundsAlignment","boundsWidth","boundsHeight","cropTop","cropBottom","cropLeft","cropRight"};
 readonly ObsConnection connection;
 public MosaicDriver(ObsConnection connection){this.connection=connection;}
 /// <summary>
 /// Streamlabs connections get their own request path; every other connection sends the OBS request
 /// type and payload unchanged.
 /// </summary>
 Task<JsonElement> Ask(string type,object? data=null){return connection is StreamlabsConnection slobs?slobs.MosaicRequest(type,data):connection.Request(type,data);}
 /// <summary>
 /// Missing properties read as "", so callers compare against expected strings instead of checking
 /// for presence.
 /// </summary>
 static string S(JsonElement x,string key){return x.TryGetProperty(key,out var v)?v.ToString():"";}
 /// <summary>
 /// Returns the fallback when the key is absent or not a number, e.g. alignment defaults to 5 in
 /// Prepare and scale defaults to 1.
 /// </summary>
 static double N(JsonElement x,string key,double fallback=0){return x.TryGetProperty(key,out var v)&&v.TryGetDouble(out var n)?n:fallback;}
 object Id(string value){return connection is StreamlabsConnection?value:int.Parse(value,CultureInfo.InvariantCulture);}
 public async Task<string[]> Scenes(){var r=await Ask("GetSceneList");return r.GetProperty("scenes").EnumerateArray().Select(x=>x.GetProperty("sceneName").GetString()!).ToArray();}
 public async Task<string> Current(){var r=await Ask("GetCurrentProgramScene");return r.GetProperty("currentProgramSceneName").GetString()!;}
 /// <summary>
 /// Each item is cloned so the elements stay valid after the response document goes away.
 /// </summary>
 async Task<JsonElement[]> Items(string scene){var r=await Ask("GetSceneItemList",new{sceneName=scene});return r.GetProperty("sceneItems").EnumerateArray().Select(x=>x.Clone()).ToArray();}
 public Task<JsonElement[]> SceneItems(string scene){return Items(scene);}
 /// <summary>
 /// Hides the anchor only if it is currently enabled, and records that it was visible and its item
 /// id so Return can turn it back on.
 /// </summary>
 public async Task HideIndividual(StreamMosaicProfile p){var x=One(await Items(p.TargetScene),p.Individual);if(x.TryGetProperty("sceneItemEnabled",out var v)&&v.ValueKind==JsonValueKind.True){p.IndividualWasVisible=true;p.IndividualItem=S(x,"sceneItemId");await SetVisible(p.TargetScene,x,false);}}
 /// <summary>
 /// Uses bounds size when a bounds type other than none is set, otherwise the plain size. The
 /// largest cell becomes the main slot and the others follow in top-to-bottom, then left-to-right
 /// order. Example: areas 600x400, 300x200 at (0,500) and 300x200 at (0,0) give Order {0,2,1}.
 /// </summary>
 public async Task ReadLayout(StreamMosaicProfile p){var items=await Items(p.TargetScene);var cells=new MosaicCell[p.Count];for(int i=0;i<p.Count;i++){var t=await Transform(p.TargetScene,One(items,p.Source(i)));bool bounds=S(t,"boundsType")!="OBS_BOUNDS_NONE"&&S(t,"boundsType").Length>0;double w=N(t,bounds?"boundsWidth":"width"),h=N(t,bounds?"boundsHeight":"height");if(w<=0||h<=0)throw new IOException("No se pudo leer el tamaño de una captura. Prepará nuevamente.");cells[i]=new MosaicCell(N(t,"positionX"),N(t,"positionY"),w,h);}int main=Enumerable.Range(0,p.Count).OrderByDescending(i=>cells[i].Width*cells[i].Height).First();p.Order=new[]{main}.Concat(Enumerable.Range(0,p.Count).Where(i=>i!=main).OrderBy(i=>cells[i].Y).ThenBy(i=>cells[i].X)).ToArray();p.LastCells=cells;}
 /// <summary>
 /// Requires exactly one scene item with that source name; zero or duplicates throw, so later ids
 /// are unambiguous.
 /// </summary>
 static JsonElement One(JsonElement[] items,string name){var match=items.Where(x=>S(x,"sourceName")==name).ToArray();if(match.Length!=1)throw new IOException("La captura "+name+" debe aparecer una sola vez directamente en esta escena para ubicar el mosaico junto a ella.");return match[0];}
 async Task SetVisible(string scene,JsonElement item,bool visible){await Ask("SetSceneItemEnabled",new{sceneName=scene,sceneItemId=item.GetProperty("sceneItemId").Clone(),sceneItemEnabled=visible});}
 async Task<JsonElement> Transform(string scene,JsonElement item){var r=await Ask("GetSceneItemTransform",new{sceneName=scene,sceneItemId=item.GetProperty("sceneItemId").Clone()});return r.GetProperty("sceneItemTransform");}
 async Task VerifyWindow(string name,string identity){
  // Reads the input back so the window setting is checked as stored, not as requested.
  var saved=await connection.Request("GetInputSettings",new{inputName=name});
  if(S(saved,"inputKind")!="window_capture"||S(saved.GetProperty("inputSettings"),"window")!=identity)
   throw new IOException("No se confirmó la captura "+name+".");
  // Streamlabs stops after the kind and window check; the window-list and priority checks below
  // apply to other connections only.
  if(connection is StreamlabsConnection){return;}
  var choices=await connection.Request("GetInputPropertiesListPropertyItems",new{inputName=name,propertyName="window"});
  // Two conditions must both hold: ObsExactRouting reports exactly one match, and exactly one
  // enabled list item has a value whose text before the first ':' equals the identity's text
  // before ':', compared case-insensitively.
  if(ObsExactRouting.Choices(choices,identity)!=1||choices.GetProperty("propertyItems").EnumerateArray().Count(x=>x.TryGetProperty("itemEnabled",out var enabled)&&enabled.ValueKind==JsonValueKind.True&&x.TryGetProperty("itemValue",out var value)&&value.ValueKind==JsonValueKind.String&&string.Equals((value.GetString()??"").Split(':')[0],identity.Split(':')[0],StringComparison.OrdinalIgnoreCase))!=1)
   throw new IOException("OBS no identifica de forma única la ventana de "+name+". Actualizá las mesas y prepará nuevamente.");
  saved=saved.GetProperty("inputSettings");
  // The stored priority must read back as 1, the value every SetInputSettings here writes.
  if(!saved.TryGetProperty("priority",out var priority)||priority.GetInt32()!=1)
   throw new IOException("OBS no conservó la coincidencia exacta para "+name+".");
 }
 public async Task Prepare(StreamMosaicProfile p,string[] identities,string individual,System.Action validate,System.Func<int,(double width,double height)>? nativeSize=null){
 // Slots need one non-empty identity each, with no case-insensitive duplicates.
 if(identities.Length!=p.Count||identities.Any(string.IsNullOrEmpty)||identities.Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=identities.Length)throw new IOException("Elegí una mesa diferente para cada lugar.");
 // On non-Streamlabs connections the part before the first ':' must also differ per slot, matching
 // the prefix test in VerifyWindow.
 if(connection is not StreamlabsConnection && identities.Select(x=>x.Split(':')[0]).Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=identities.Length)
  throw new IOException("Las mesas comparten título. Actualizá la identificación y prepará nuevamente.");
 // The individual capture cannot be one of the mosaic's own source names.
 if(MosaicRules.IsSource(individual))throw new IOException("Elegí la captura individual de mesas en Preferencias → Streaming.");
 var scene=await Current();
 var items=await Items(scene);var anchor=One(items,individual);
 var anchorTransform=await Transform(scene,anchor);
 var video=await Ask("GetVideoSettings");
 int canvasWidth=video.GetProperty("baseWidth").GetInt32(),canvasHeight=video.GetProperty("baseHeight").GetInt32();
 // Working copy of the layout geometry, so filling in a default area does not change the profile's
 // stored X, Y, Width and Height.
 var area=new StreamMosaicProfile{Count=p.Count,Order=MosaicRules.Order(p),Columns=p.Columns,Gap=p.Gap,X=p.X,Y=p.Y,Width=p.Width,Height=p.Height};
 // An all-zero area means "place the mosaic where the anchor is", so the area is derived from the
 // anchor's transform.
 if(p.Width==0&&p.Height==0&&p.X==0&&p.Y==0){
  bool bounds=S(anchorTransform,"boundsType")!="OBS_BOUNDS_NONE"&&S(anchorTransform,"boundsType").Length>0;
  double aw=N(anchorTransform,bounds?"boundsWidth":"width"),
   ah=N(anchorTransform,bounds?"boundsHeight":"height");
   // Alignment is read as OBS bit flags: 1 left, 2 right, 4 top, 8 bottom, none set meaning
   // centered. The default 5 is top-left.
   int alignment=(int)N(anchorTransform,"alignment",5);
   double ax=N(anchorTransform,"positionX"),ay=N(anchorTransform,"positionY");
   // Converts the anchor's aligned position to its top-left corner. Example: centered alignment 0,
   // positionX 960 and width 640 give ax = 960 - 320 = 640.
   ax-=(alignment&1)!=0?0:(alignment&2)!=0?aw:aw/2;
   ay-=(alignment&4)!=0?0:(alignment&8)!=0?ah:ah/2;
 // Negative corners are clamped to 0 before rounding.
 area.X=(int)Math.Round(Math.Max(0,ax));area.Y=(int)Math.Round(Math.Max(0,ay));int edge=64;
  // An anchor smaller than 64 px on either side is replaced by the first window's native size,
  // scaled down to fit the canvas from the area's corner.
  if(aw<edge||ah<edge){
   if(nativeSize is not null){
   var fitted=nativeSize(0);
   // The scale never exceeds 1. Example: canvas 1920 wide, area.X 1600, native width 800 gives
   // 320/800 = 0.4 when the height ratio is larger.
   double scale=System.Math.Min(1,System.Math.Min((canvasWidth-area.X)/fitted.width,(canvasHeight-area.Y)/fitted.height));
   aw=fitted.width*scale;ah=fitted.height*scale;
   }
  }
  area.Width=(int)Math.Round(aw);area.Height=(int)Math.Round(ah);
 }
 MosaicRules.Cells(area,canvasWidth,canvasHeight);
 validate();
 // Checks the names up front: an existing input with a mosaic source name must be unique and a
 // window capture, otherwise it is not reused.
 var inputs=await connection.Request("GetInputList");
 for(int i=0;i<p.Count;i++){
  var conflicts=inputs.GetProperty("inputs").EnumerateArray().Where(x=>S(x,"inputName")==p.Source(i)).ToArray();
  if(conflicts.Length>1||(conflicts.Length==1&&S(conflicts[0],"inputKind")!="window_capture"))throw new IOException("Conflicto con una captura propia del mosaico.");
 }
 // Hides mosaic-named items in the scene whose names are not among this profile's slot sources.
 foreach(var item in items.Where(item=>MosaicRules.IsSource(S(item,"sourceName")) && !Enumerable.Range(0,p.Count).Any(i=>p.Source(i)==S(item,"sourceName"))))
  await SetVisible(scene,item,false);
 // keepVisible is captured before Return clears Showing, so a mosaic that was showing in this
 // scene is shown again at the end.
 bool keepVisible=p.Showing&&p.TargetScene==scene;if(p.Showing)await Return(p);
 double[] ratios=new double[p.Count],sourceWidths=new double[p.Count],sourceHeights=new double[p.Count];
 bool provisionalSizes=false;
 for(int i=0;i<p.Count;i++){
  validate();
  // Each slot re-checks the program scene, because items are created and edited in the scene read
  // at the start.
  if(await Current()!=scene)throw new IOException("Cambiaste de escena mientras se preparaba el mosaico.");
  string name=p.Source(i);
  var list=await connection.Request("GetInputList");
  // New inputs start disabled in the scene. An existing input that is missing from this scene only
  // gets a new, disabled scene item.
  if(!list.GetProperty("inputs").EnumerateArray().Any(x=>S(x,"inputName")==name))
   await Ask("CreateInput",new{sceneName=scene,inputName=name,inputKind="window_capture",inputSettings=new{window=identities[i],priority=1,method=2,cursor=false,client_area=false,compatibility=false},sceneItemEnabled=false});
  else if(!(await Items(scene)).Any(x=>S(x,"sourceName")==name))await Ask("CreateSceneItem",new{sceneName=scene,sourceName=name,sceneItemEnabled=false});
  var sceneItem=One(await Items(scene),name);await SetVisible(scene,sceneItem,false);
  // On Streamlabs the slot's preparation lock is released before the input settings are rewritten.
  if(connection is StreamlabsConnection prepareSlobs)await prepareSlobs.ReleaseMosaicPreparationLock(name);
  await connection.Request("SetInputSettings",new{inputName=name,inputSettings=new{window=identities[i],priority=1,method=2,cursor=false},overlay=true});
  await VerifyWindow(name,identities[i]);
  // Native size comes from sourceWidth/sourceHeight when available. Otherwise it is the displayed
  // size divided by the absolute scale, with the scale floored at 0.0001. Example: width 960 at
  // scaleX 0.5 gives 1920.
  var transform=await Transform(scene,sceneItem);double nw=N(transform,"sourceWidth"),nh=N(transform,"sourceHeight");
  if(nw<=0||nh<=0)
  {nw=N(transform,"width")/Math.Max(0.0001,Math.Abs(N(transform,"scaleX",1)));nh=N(transform,"height")/Math.Max(0.0001,Math.Abs(N(transform,"scaleY",1)));}
  // As a last resort the caller's nativeSize measurement is used, and the layout is marked
  // provisional so RefreshDimensions can re-pack it later.
  if((nw<=0||nh<=0)&&nativeSize is not null){validate();var measured=nativeSize(i);nw=measured.width;nh=measured.height;provisionalSizes=true;}
  if(!double.IsFinite(nw)||!double.IsFinite(nh)||nw<=0||nh<=0) throw new IOException("No se pudo medir la ventana de la mesa. Debe estar abierta y no minimizada.");
  sourceWidths[i]=nw;sourceHeights[i]=nh;ratios[i]=nw/nh;
 }
 // Cells are packed from each window's aspect ratio, and cells[i] belongs to slot i.
 var cells=MosaicRules.Packed(area,canvasWidth,canvasHeight,ratios);
 for(int i=0;i<p.Count;i++){
  validate();
  var item=One(await Items(scene),p.Source(i));
  await Place(scene,item,cells[i],sourceWidths[i],sourceHeights[i]);
 // The anchor is fetched again for each slot, because moving the previous item changes the
 // indices. Each source is put directly above the anchor.
 anchor=One(await Items(scene),individual);
 var index=(int)N(anchor,"sceneItemIndex");
 if(connection is StreamlabsConnection moveSlobs)await moveSlobs.PlaceMosaicAbove(scene,p.Source(i),individual);
 else await Ask("SetSceneItemIndex",new{sceneName=scene,sceneItemId=item.GetProperty("sceneItemId").Clone(),sceneItemIndex=index+1});
 }
 // An area dimension of 0 is stored as the rest of the canvas from the area's corner.
 p.TargetScene=scene;p.Individual=individual;p.CanvasWidth=canvasWidth;p.CanvasHeight=canvasHeight;p.Windows=identities.ToArray();p.LastCells=cells;p.ProvisionalSizes=provisionalSizes;p.SourceWidths=sourceWidths;p.SourceHeights=sourceHeights;p.PreparedArea=new MosaicCell(area.X,area.Y,area.Width==0?canvasWidth-area.X:area.Width,area.Height==0?canvasHeight-area.Y:area.Height);p.Prepared=true;p.Showing=false;if(keepVisible)await Show(p);
 }
 public async Task Rebind(StreamMosaicProfile p,string[] identities,System.Action validate){
 // Does nothing on an unprepared profile, because there are no sources to rebind.
 if(!p.Prepared)return;
 if(await Current()!=p.TargetScene)throw new IOException("Elegí la escena donde preparaste este mosaico antes de actualizar las mesas.");
 if(identities.Length!=p.Count||identities.Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=p.Count)
  throw new IOException("Elegí mesas diferentes para todos los lugares.");
 var items=await Items(p.TargetScene);
 var sources=Enumerable.Range(0,p.Count).Select(i=>One(items,p.Source(i))).ToArray();
 // Snapshots every slot's current settings before anything changes, so the catch block can put
 // them back.
 var saved=new JsonElement[p.Count];
 for(int i=0;i<p.Count;i++){
  var settings=await connection.Request("GetInputSettings",new{inputName=p.Source(i)});
  if(S(settings,"inputKind")!="window_capture")throw new IOException("Una fuente del mosaico ya no es una captura de ventana.");
  saved[i]=settings.GetProperty("inputSettings").Clone();
 }
 // Remembers each item's visibility, so captures are hidden while they are retargeted and return
 // to that state afterwards.
 var visibility=sources.Select(n=>n.GetProperty("sceneItemEnabled").GetBoolean()).ToArray();
 validate();
 try{
 for(int i=0;i<p.Count;i++){
  if(!visibility[i])continue;
  await SetVisible(p.TargetScene,sources[i],false);
 }
 for(int i=0;i<p.Count;i++){
  validate();if(await Current()!=p.TargetScene)throw new IOException("Cambiaste de escena mientras se actualizaban las mesas.");
  if(connection is StreamlabsConnection rebindSlobs)await rebindSlobs.ReleaseMosaicPreparationLock(p.Source(i));
  await connection.Request("SetInputSettings",new{inputName=p.Source(i),inputSettings=new{window=identities[i],priority=1,method=2,cursor=false},overlay=true});
 }
 // Verification runs after all slots have been rewritten, so any mismatch rolls back every slot,
 // not only the failing one.
 for(int i=0;i<p.Count;i++){
  await VerifyWindow(p.Source(i),identities[i]);
 }
 validate();if(await Current()!=p.TargetScene)throw new IOException("Cambiaste de escena mientras se actualizaban las mesas.");
 for(int i=0;i<p.Count;i++)await SetVisible(p.TargetScene,sources[i],visibility[i]);
 }catch{
  for(int i=0;i<p.Count;i++){
   bool restored=false;
   // A slot is made visible again only if its old settings were restored and it was visible
   // before. Restore errors are swallowed so every slot gets a try, and the original exception is
   // rethrown.
   try{await connection.Request("SetInputSettings",new{inputName=p.Source(i),inputSettings=saved[i],overlay=true});restored=true;}catch{}
   try{await SetVisible(p.TargetScene,sources[i],restored&&visibility[i]);}catch{}}
  throw;
 }
 // New identities count as real window bindings, so any provisional sizing flag is cleared.
 p.Windows=identities.ToArray();p.ProvisionalSizes=false;
 }
 /// <summary>
 /// Puts the item's top-left corner at the cell and fits it inside the cell with scale-inner
 /// bounds. Rotation, scale and crop are reset so earlier edits do not distort it. Streamlabs also
 /// receives the measured source size as hints.
 /// </summary>
 async Task Place(string scene,JsonElement item,MosaicCell cell,double sw,double sh){var patch=new Dictionary<string,object?>{["positionX"]=cell.X,["positionY"]=cell.Y,["alignment"]=5,["boundsType"]="OBS_BOUNDS_SCALE_INNER",["boundsWidth"]=cell.Width,["boundsHeight"]=cell.Height,["boundsAlignment"]=0,["rotation"]=0,["scaleX"]=1,["scaleY"]=1,["cropTop"]=0,["cropBottom"]=0,["cropLeft"]=0,["cropRight"]=0};if(connection is StreamlabsConnection slobs){patch["sourceWidthHint"]=sw;patch["sourceHeightHint"]=sh;}await Ask("SetSceneItemTransform",new{sceneName=scene,sceneItemId=item.GetProperty("sceneItemId").Clone(),sceneItemTransform=patch});}
 /// <summary>
 /// Accepts the placement when bounds type matches and position and bounds are each within 0.75 px
 /// of the cell. It is skipped on Streamlabs.
 /// </summary>
 async Task ConfirmPlacement(string scene,JsonElement item,MosaicCell cell){if(connection is StreamlabsConnection)return;var t=await Transform(scene,item);bool ok=S(t,"boundsType")=="OBS_BOUNDS_SCALE_INNER"&&Math.Abs(N(t,"positionX")-cell.X)<=.75&&Math.Abs(N(t,"positionY")-cell.Y)<=.75&&Math.Abs(N(t,"boundsWidth")-cell.Width)<=.75&&Math.Abs(N(t,"boundsHeight")-cell.Height)<=.75;if(!ok)throw new IOException("OBS no confirmó el intercambio de posiciones. No se guardó el cambio de principal.");}
 /// <summary>
 /// Re-packs the prepared area using the real source sizes now reported, after provisional
 /// measurements. Returns false without changing anything if the mosaic is not showing, sizes are
 /// not provisional, the scene differs, a source is not unique, or any size is still unknown.
 /// </summary>
 public async Task<bool> RefreshDimensions(StreamMosaicProfile p){if(!p.Showing||!p.ProvisionalSizes||await Current()!=p.TargetScene)return false;var items=await Items(p.TargetScene);var widths=new double[p.Count];var heights=new double[p.Count];for(int i=0;i<p.Count;i++){var named=items.Where(x=>S(x,"sourceName")==p.Source(i)).ToArray();if(named.Length!=1)return false;var t=await Transform(p.TargetScene,named[0]);widths[i]=N(t,"sourceWidth");heights[i]=N(t,"sourceHeight");if(widths[i]<=0||heights[i]<=0)return false;}var old=p.PreparedArea;var geometry=new StreamMosaicProfile{Count=p.Count,Order=MosaicRules.Order(p),Columns=p.Columns,Gap=p.Gap,X=(int)old.X,Y=(int)old.Y,Width=(int)old.Width,Height=(int)old.Height};var cells=MosaicRules.Packed(geometry,p.CanvasWidth,p.CanvasHeight,widths.Select((w,i)=>w/heights[i]).ToArray());for(int i=0;i<p.Count;i++)await Place(p.TargetScene,One(items,p.Source(i)),cells[i],widths[i],heights[i]);p.LastCells=cells;p.SourceWidths=widths;p.SourceHeights=heights;p.ProvisionalSizes=false;return true;}
 /// <summary>
 /// Requires a prepared profile in the current scene. Every slot's window binding must still match
 /// what Prepare stored before anything is made visible.
 /// </summary>
 public async Task Show(StreamMosaicProfile p){if(!p.Prepared||p.TargetScene.Length==0||await Current()!=p.TargetScene)throw new IOException("Prepará el mosaico en la escena que estás usando.");if(connection is StreamlabsConnection slobs)await slobs.CheckMosaicOutput();var items=await Items(p.TargetScene);var anchor=One(items,p.Individual);
 foreach(int i in Enumerable.Range(0,p.Count)){One(items,p.Source(i));await VerifyWindow(p.Source(i),p.Windows[i]);var saved=await connection.Request("GetInputSettings",new{inputName=p.Source(i)});if(S(saved,"inputKind")!="window_capture"||S(saved.GetProperty("inputSettings"),"window")!=p.Windows[i])throw new IOException("Una captura del mosaico fue modificada. Prepará nuevamente antes de mostrarla.");}
 // Anchor visibility and id are recorded only on the first show, so a repeated Show does not
 // record the already-hidden anchor as never visible.
 if(!p.Showing){p.IndividualWasVisible=anchor.TryGetProperty("sceneItemEnabled",out var v)&&v.ValueKind==JsonValueKind.True;p.IndividualItem=S(anchor,"sceneItemId");}p.Showing=true;
 foreach(int i in Enumerable.Range(0,p.Count))await SetVisible(p.TargetScene,One(items,p.Source(i)),true);
 if(p.IndividualWasVisible)await SetVisible(p.TargetScene,anchor,false);
 p.Showing=true;
 // Provisional sizes get up to three refresh attempts 100 ms apart, since captures may not report
 // their size as soon as they appear.
 if(p.ProvisionalSizes)for(int i=0;i<3;i++){if(await RefreshDimensions(p))break;await Task.Delay(100);}
 }
 /// <summary>
 /// Hides each slot source found exactly once. It re-enables the anchor only when the mosaic was
 /// showing, the anchor was visible then, and the same item id is still present.
 /// </summary>
 public async Task Return(StreamMosaicProfile p){if(p.TargetScene.Length==0)return;var items=await Items(p.TargetScene);foreach(int i in Enumerable.Range(0,p.Count)){var named=items.Where(x=>S(x,"sourceName")==p.Source(i)).ToArray();if(named.Length==1)await SetVisible(p.TargetScene,named[0],false);}if(p.Showing&&p.IndividualWasVisible){var named=items.Where(x=>S(x,"sourceName")==p.Individual&&S(x,"sceneItemId")==p.IndividualItem).ToArray();if(named.Length==1)await SetVisible(p.TargetScene,named[0],true);}p.Showing=false;}
 public async Task ShowIndividual(string scene,string individual){if(await Current()!=scene)throw new IOException("Cambiaste de escena. Volvé a intentar.");var items=await Items(scene);var anchor=One(items,individual);var changed=items.Where(item=>MosaicRules.IsSource(S(item,"sourceName"))||S(item,"sourceName")==individual).ToArray();
 // On failure each changed item is set back to the enabled state from the list read at the start,
 // ignoring errors, and the exception is rethrown.
 try{foreach(var item in changed.Where(item=>MosaicRules.IsSource(S(item,"sourceName"))))await SetVisible(scene,item,false);await SetVisible(scene,anchor,true);}catch{foreach(var item in changed){try{await SetVisible(scene,item,item.GetProperty("sceneItemEnabled").ValueKind==JsonValueKind.True);}catch{}}throw;}}
 /// <summary>
 /// A slot whose source is missing or duplicated is silently skipped.
 /// </summary>
 public async Task Hide(StreamMosaicProfile p,int slot){if(p.TargetScene.Length==0)return;var named=(await Items(p.TargetScene)).Where(x=>S(x,"sourceName")==p.Source(slot)).ToArray();if(named.Length==1)await SetVisible(p.TargetScene,named[0],false);}
 /// <summary>
 /// Re-shows one slot after its window binding is checked against the identity stored at
 /// preparation.
 /// </summary>
 public async Task RestoreSlot(StreamMosaicProfile p,int slot){if(slot<0||slot>=p.Count||!p.Showing)throw new IOException("El mosaico no está activo.");var items=await Items(p.TargetScene);var item=One(items,p.Source(slot));var saved=await connection.Request("GetInputSettings",new{inputName=p.Source(slot)});if(S(saved.GetProperty("inputSettings"),"window")!=p.Windows[slot])throw new IOException("La captura cambió fuera de Stream. Prepará nuevamente.");await SetVisible(p.TargetScene,item,true);}
 /// <summary>
 /// Same bounds-versus-plain size rule as ReadLayout, applied to a live transform.
 /// </summary>
 static MosaicCell LiveCell(JsonElement t){bool bounds=S(t,"boundsType").Length>0&&S(t,"boundsType")!="OBS_BOUNDS_NONE";return new MosaicCell(N(t,"positionX"),N(t,"positionY"),N(t,bounds?"boundsWidth":"width"),N(t,bounds?"boundsHeight":"height"));}
 /// <summary>
 /// Builds the patch that puts the incoming capture into the destination's spot: it copies the
 /// destination's editable fields and, without bounds, rescales so the incoming source fills the
 /// same displayed size.
 /// </summary>
 static JsonElement SlotTransform(JsonElement destination,JsonElement incoming){var d=destination.EnumerateObject().Where(x=>EditableTransform.Contains(x.Name)).ToDictionary(x=>x.Name,x=>(object?)x.Value.Clone());
  // Both sizes use the destination's crops. Example: destination 1920 wide at scaleX 0.5, with no
  // crop, shows 960 px; an incoming 1280-wide source gets scaleX 0.5*1920/1280 = 0.75, which also
  // shows 960 px.
  if(S(destination,"boundsType")=="OBS_BOUNDS_NONE"){double dw=N(destination,"sourceWidth")-N(destination,"cropLeft")-N(destination,"cropRight"),dh=N(destination,"sourceHeight")-N(destination,"cropTop")-N(destination,"cropBottom");double sw=N(incoming,"sourceWidth")-N(destination,"cropLeft")-N(destination,"cropRight"),sh=N(incoming,"sourceHeight")-N(destination,"cropTop")-N(destination,"cropBottom");if(dw<=0||dh<=0||sw<=0||sh<=0)throw new IOException("No se pudo medir el espacio de una mesa. Revisá su recorte en OBS.");d["scaleX"]=N(destination,"scaleX",1)*dw/sw;d["scaleY"]=N(destination,"scaleY",1)*dh/sh;}
  return JsonSerializer.SerializeToElement(d);}
 /// <summary>
 /// With confirm set, every patched field is read back. Scale fields must match within 0.0001,
 /// other numbers within 0.75, and non-numbers by text; an absent field also throws.
 /// </summary>
 async Task ApplyTransform(string scene,JsonElement item,JsonElement patch,bool confirm){await Ask("SetSceneItemTransform",new{sceneName=scene,sceneItemId=item.GetProperty("sceneItemId").Clone(),sceneItemTransform=patch});if(!confirm)return;var t=await Transform(scene,item);foreach(var p in patch.EnumerateObject()){if(!t.TryGetProperty(p.Name,out var actual))throw new IOException("OBS no confirmó la posición de la captura.");bool same=p.Value.ValueKind==JsonValueKind.Number?Math.Abs(p.Value.GetDouble()-actual.GetDouble())<(p.Name.StartsWith("scale",StringComparison.Ordinal)?.0001:.75):p.Value.ToString()==actual.ToString();if(!same)throw new IOException("OBS no confirmó el intercambio. Se restaura la distribución anterior.");}}
 public async Task Promote(StreamMosaicProfile p,int slot,System.Action validate){if(!p.Prepared||!p.Showing||slot<0||slot>=p.Count||await Current()!=p.TargetScene)throw new IOException("Mostrá el mosaico preparado en la escena actual.");if(connection is StreamlabsConnection promoteSlobs)await promoteSlobs.CheckMosaicOutput();
 // The new order swaps the promoted slot with the current main slot; promoting the main slot
 // returns early.
 var promoteOrder=MosaicRules.Order(p).ToArray();
 int promoteIndex=Array.IndexOf(promoteOrder,slot);
 if(promoteIndex==0)return;
 int oldMain=promoteOrder[0];
 (promoteOrder[0],promoteOrder[promoteIndex])=(slot,oldMain);
 validate();
 var promotedItems=await Items(p.TargetScene);
 // Only the two slots being swapped are checked for a unique item and an unchanged window binding.
 foreach(int checkSlot in new[]{oldMain,slot})
 {
  One(promotedItems,p.Source(checkSlot));
  await VerifyWindow(p.Source(checkSlot),p.Windows[checkSlot]);
 }
 var promotedSaved=new JsonElement[p.Count];
 var promotedCells=new MosaicCell[p.Count];
 for(int i=0;i<p.Count;i++)
 {
  // Each slot's live transform is cloned. It is used to build the swapped patches and, if they
  // fail, to restore the exact previous layout.
  promotedSaved[i]=(await Transform(p.TargetScene,One(promotedItems,p.Source(i)))).Clone();
  promotedCells[i]=LiveCell(promotedSaved[i]);
 }
 // On Streamlabs the layout stored at preparation is used instead of live transforms.
 if(connection is StreamlabsConnection)
  promotedCells=p.LastCells.ToArray();
 // A copy of the cells before the swap is kept for the Streamlabs rollback.
 var originalCells=promotedCells.ToArray();
 (promotedCells[oldMain],promotedCells[slot])=(promotedCells[slot],promotedCells[oldMain]);

 var slotTransform=new Dictionary<int,JsonElement>();
 if(connection is not StreamlabsConnection)
 {
  // Each slot receives the other's transform adjusted to its own source size, so the two captures
  // trade places without changing how large each spot appears.
  slotTransform[oldMain]=SlotTransform(promotedSaved[slot],promotedSaved[oldMain]);
  slotTransform[slot]=SlotTransform(promotedSaved[oldMain],promotedSaved[slot]);
 }
 try{
  foreach(int targetSlot in new[]{oldMain,slot})
  {
   // The scene is re-checked before each of the two writes, so a scene change part-way through
   // triggers the rollback.
   validate();if(await Current()!=p.TargetScene)throw new IOException("Cambiaste de escena durante el intercambio.");
   if(connection is StreamlabsConnection)
    await Place(p.TargetScene,One(promotedItems,p.Source(targetSlot)),promotedCells[targetSlot],p.SourceWidths[targetSlot],p.SourceHeights[targetSlot]);
   else
    await ApplyTransform(p.TargetScene,One(promotedItems,p.Source(targetSlot)),slotTransform[targetSlot],true);
  }
 }catch{
  // Restore the complete visible arrangement before surfacing the failure.
  bool restored=true;
  // Both slots are restored even if only one was changed, using the editable fields from the
  // snapshot.
  foreach(int restoreSlot in new[]{oldMain,slot})
  {
   try{
    if(connection is StreamlabsConnection)
     await Place(p.TargetScene,One(promotedItems,p.Source(restoreSlot)),originalCells[restoreSlot],p.SourceWidths[restoreSlot],p.SourceHeights[restoreSlot]);
    else
     await ApplyTransform(p.TargetScene,One(promotedItems,p.Source(restoreSlot)),JsonSerializer.SerializeToElement(promotedSaved[restoreSlot].EnumerateObject().Where(x=>EditableTransform.Contains(x.Name)).ToDictionary(x=>x.Name,x=>(object?)x.Value.Clone())),true);
   }catch{restored=false;}
  }
  // If the rollback also fails, the profile is marked unprepared and both slots are hidden, since
  // their layout can no longer be trusted.
  if(!restored)
  {
   p.Prepared=false;
   foreach(int hideSlot in new[]{oldMain,slot})
    try{await Hide(p,hideSlot);}catch{}
  }
  throw;
 }
 // The new order and cells are saved only after both transforms were applied and confirmed.
 p.Order=promoteOrder;p.LastCells=promotedCells;p.ProvisionalSizes=false;
 }
}
