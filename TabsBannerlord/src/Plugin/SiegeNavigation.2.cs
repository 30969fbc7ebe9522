/*
 * Builds two A* navmesh graphs for a siege arena and swaps them into the scene's pathfinder, then
 * answers route, walkability and height queries against them. Create runs Prepare in a fixed
 * order: it finds or creates an AstarPath and a Seeker, snapshots and removes the existing graphs,
 * and builds meshes from rectangular patches cut around obstacles. It then scans, buckets triangle
 * nodes by link id, checks sample routes, sets the initial link states and points every
 * CalculateNavPathSystem at the new graphs through reflection. SetLink toggles the walkability of
 * the nodes in a link bucket. Dispose restores the saved graphs and native references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Entities;
namespace TabsBannerlord.Plugin;
/// <summary>
/// Graph index 0 always serves ordinary units and graph 1 large units; path masks and the link
/// buckets both depend on that order.
/// </summary>
internal sealed class SiegeNavigation:IDisposable{
private readonly Vector3 _origin;private readonly SiegeNavLayout _layout;
/// <summary>
/// Private fields of the ECS path system, reached by reflection; Prepare refuses to run if any of
/// the four is missing.
/// </summary>
private static readonly FieldInfo NativePath=AccessTools.Field(typeof(CalculateNavPathSystem),"m_pathObject");
private static readonly FieldInfo NativeSeeker=AccessTools.Field(typeof(CalculateNavPathSystem),"m_seeker");
private static readonly FieldInfo NativeHasMesh=AccessTools.Field(typeof(CalculateNavPathSystem),"m_hasNavmesh");
private static readonly FieldInfo NativeHasLargeMesh=AccessTools.Field(typeof(CalculateNavPathSystem),"m_hasLargeUnitNavmesh");
/// <summary>
/// Link ids group nodes that open or close together; Static nodes never toggle. Ladder i maps to
/// 10+i. A tower side below zero maps to +0 and any other side to +1, so side -1 gives link 20 and
/// footprint 30, and side 1 gives 21 and 31.
/// </summary>
internal static class Links{public const int Static=0,Gate=1,Ladder=10,TowerLink=20,TowerFootprint=30;public static int LadderOf(int index)=>Ladder+index;public static int TowerLinkOf(int side)=>TowerLink+(side>=0?1:0);public static int TowerFootprintOf(int side)=>TowerFootprint+(side>=0?1:0);}
private enum Level{Ground,Walk,Stair,Ladder,TowerShaft,TowerDeck}
/// <summary>
/// Area is in arena-local x/z. Param is read only by TowerShaft, as the z where its ramp starts.
/// </summary>
private struct Patch{public SiegeRect Area;public Level Level;public float Param;public int Link;}
/// <summary>
/// BuildMesh throws when a generated mesh has more vertices than this.
/// </summary>
internal const int MaxTileVertices=0xfff;
public bool GateOpen=>IsOpen(Links.Gate);
/// <summary>
/// Ladder and tower-shaft nodes carry this tag. TryRoute passes enabledTags -3, which clears bit 1,
/// to keep those nodes out of a route; -1 allows every tag.
/// </summary>
public const uint ClimbTag=1;
/// <summary>
/// The _original* fields hold what the scene already had, so Dispose can restore it. The _owned*
/// objects and _addedFunnel were created here and are destroyed on Dispose. _linkNodes holds one
/// dictionary per graph, mapping link id to nodes. A link with no entry in _linkOpen counts as
/// open.
/// </summary>
private AstarPath _path;private Seeker _seeker;private AstarPath _originalPath;private Seeker _originalSeeker;private GameObject _ownedPathRoot,_ownedSeekerRoot;private FunnelModifier _addedFunnel;private byte[]_originalGraphs;private NavMeshGraph[]_graphs;private bool _disposed,_graphsReplaced;private readonly List<Mesh>_meshes=new();private readonly Dictionary<int,bool>_linkOpen=new();private readonly Dictionary<int,List<GraphNode>>[]_linkNodes={new(),new()};public string Report{get;private set;}="";public List<string>RouteWarnings{get;private set;}=new();
private SiegeNavigation(Vector3 origin,SiegeNavLayout layout){_origin=origin;_layout=layout;}
/// <summary>
/// A null layout becomes a default one. If Prepare throws partway, Dispose undoes whatever was
/// already replaced before the exception is rethrown.
/// </summary>
public static SiegeNavigation Create(Vector3 origin,SiegeNavLayout layout){if(!Finite(origin.x)||!Finite(origin.y)||!Finite(origin.z))throw new ArgumentException("Invalid siege arena origin.",nameof(origin));var a=new SiegeNavigation(origin,layout??new());try{a.Prepare();return a;}catch{a.Dispose();throw;}}
/// <summary>
/// All reflection lookups are checked before anything in the scene is changed.
/// </summary>
private void Prepare(){if(NativePath==null||NativeSeeker==null||NativeHasMesh==null||NativeHasLargeMesh==null)throw new InvalidOperationException("The installed TABS pathfinding API is not supported.");
_originalPath=UnityEngine.Object.FindObjectOfType<AstarPath>();_originalSeeker=UnityEngine.Object.FindObjectOfType<Seeker>();_path=_originalPath;_seeker=_originalSeeker;
// The object stays inactive while the component is added, so scanOnStartup can be switched off
// before Unity wakes the component.
if(_path==null){_ownedPathRoot=new GameObject("Bannerlord siege pathfinding");_ownedPathRoot.SetActive(false);_path=_ownedPathRoot.AddComponent<AstarPath>();_path.scanOnStartup=false;_ownedPathRoot.SetActive(true);}
if(_seeker==null){_ownedSeekerRoot=new GameObject("Bannerlord siege path modifiers");_seeker=_ownedSeekerRoot.AddComponent<Seeker>();}
if(_seeker.GetComponent<FunnelModifier>()==null)_addedFunnel=_seeker.gameObject.AddComponent<FunnelModifier>();
// The snapshot is taken only when a pathfinder already existed, and it includes nodes so Dispose
// can deserialize it as-is.
if(_originalPath!=null)_originalGraphs=_path.data.SerializeGraphs(new Pathfinding.Serialization.SerializeSettings{nodes=true});
if(_path.data.graphs!=null)foreach(var g in _path.data.graphs.Where(g=>g!=null).ToArray()){_graphsReplaced=true;_path.data.RemoveGraph(g);}
// Set even when there were no graphs to remove, so Dispose always treats the graph set as replaced
// from here on.
_graphsReplaced=true;
// The two graph indices must be exactly 0 and 1, because queries build their mask as 1<<index.
_graphs=new[]{(NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph)),(NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph))};
if(_graphs[0]==null||_graphs[1]==null||_graphs[0].graphIndex!=0||_graphs[1].graphIndex!=1)throw new InvalidOperationException("Could not allocate both native siege navigation graphs.");
_graphs[0].name="Bannerlord siege — ordinary units";_graphs[1].name="Bannerlord siege — large units";
var tags=new int[2][];
// Ordinary units get clearance 1. Large units get clearance 3 and large=true, which leaves only
// the ground patch. The offset makes mesh coordinates arena-local.
for(int index=0;index<2;index++){var graph=_graphs[index];graph.offset=_origin;graph.rotation=Vector3.zero;graph.scale=1;graph.enableNavmeshCutting=false;graph.sourceMesh=BuildMesh(index==0?1f:3f,index==1,out tags[index]);}
_path.Scan(_graphs);
if(_graphs.Any(g=>g.CountNodes()==0))throw new InvalidOperationException("Siege navigation produced no walkable nodes.");
// Nodes exist only after the scan, so link classification must follow it.
for(int index=0;index<2;index++)ClassifyNodes(index,tags[index]);
// Runs before any link is recorded, so the route checks see every node walkable, with the gate
// open and all ladders and towers usable.
ValidateRoutes();
// Initial state: gate closed and ladders down. Towers start undocked, so their deck links are
// closed and their ground footprints open.
SetLink(Links.Gate,false);
for(int ladder=0;ladder<SiegeLayout.LadderXs.Length;ladder++)SetLink(Links.LadderOf(ladder),false);
foreach(int side in new[]{-1,1}){SetLink(Links.TowerLinkOf(side),false);SetLink(Links.TowerFootprintOf(side),true);}
RefreshNativeSystems();
// The ladder and tower counts come from the ordinary graph only, using the id ranges 10–19 and
// 20–29.
Report=$"Siege paths: {_graphs[0].CountNodes()} ordinary / {_graphs[1].CountNodes()} large nodes; {_linkNodes[0].Count(kv=>kv.Key>=Links.Ladder&&kv.Key<Links.TowerLink)} ladder and {_linkNodes[0].Count(kv=>kv.Key>=Links.TowerLink&&kv.Key<Links.TowerFootprint)} tower links."+(RouteWarnings.Count==0?" Route checks passed.":" Route warnings: "+RouteWarnings.Count+" (see log).");}
/// <summary>
/// The mesh is kept in _meshes so Dispose can destroy it.
/// </summary>
private Mesh BuildMesh(float clearance,bool large,out int[] tags){BuildWalkableSurface(clearance,large,_layout,out var v,out var i,out tags);if(v.Length>MaxTileVertices)throw new InvalidOperationException("Siege navigation mesh has "+v.Length+" vertices; the native limit is "+MaxTileVertices+".");var mesh=new Mesh{name="Bannerlord siege walkable surface "+clearance};if(v.Length>65000)mesh.indexFormat=IndexFormat.UInt32;_meshes.Add(mesh);mesh.vertices=v;mesh.triangles=i;mesh.RecalculateBounds();return mesh;}
/// <summary>
/// Rounds each axis to a 0.05 grid and packs the three offset values into one long. Example: (1, 8,
/// -2) gives x 100020, y 10160 and z 99960, so the key is 100020·10¹⁰ + 10160·10⁶ + 99960.
/// BuildWalkableSurface uses the key to share vertices.
/// </summary>
private static long CentroidKey(Vector3 local)=>((long)Mathf.RoundToInt(local.x*20)+100000)*10000000000L+((long)Mathf.RoundToInt(local.y*20)+10000)*1000000L+(Mathf.RoundToInt(local.z*20)+100000);
/// <summary>
/// Uses the same patches and clearance as the mesh build, so each triangle's centroid lands back in
/// the patch that produced it.
/// </summary>
private void ClassifyNodes(int graphIndex,int[] tags){float clearance=graphIndex==0?1f:3f;var patches=Patches(clearance,graphIndex==1,_layout).ToList();var lists=_linkNodes[graphIndex];_graphs[graphIndex].GetNodes(node=>{if(node is not MeshNode mesh||mesh.GetVertexCount()!=3)return;Vector3 local=((Vector3)mesh.GetVertex(0)+(Vector3)mesh.GetVertex(1)+(Vector3)mesh.GetVertex(2))/3f-_origin;int link=LinkAt(patches,local,clearance,_layout,out var level);
if(level==Level.Ladder||level==Level.TowerShaft)node.Tag=ClimbTag;
if(link==Links.Static)return;if(!lists.TryGetValue(link,out var list))lists[link]=list=new();list.Add(node);});}
private static int LinkAt(List<Patch>patches,Vector3 local,float clearance,SiegeNavLayout layout)=>LinkAt(patches,local,clearance,layout,out _);
/// <summary>
/// The first matching patch in yield order wins, and the ground patch is always first. Ground only
/// matches below local y 0.35, where it defers to GroundLink. Ladder and shaft ramps accept a 2.5
/// height gap, other patches 0.35. A point that matches nothing is Static.
/// </summary>
private static int LinkAt(List<Patch>patches,Vector3 local,float clearance,SiegeNavLayout layout,out Level level){level=Level.Ground;foreach(var patch in patches){if(!patch.Area.Contains(local.x,local.z))continue;float tolerance=patch.Level==Level.Ladder||patch.Level==Level.TowerShaft?2.5f:0.35f;if(Math.Abs(Height(patch,local.x,local.z)-local.y)>tolerance)continue;if(patch.Level==Level.Ground){if(local.y>=0.35f)continue;return GroundLink(local.x,local.z,clearance,layout);}level=patch.Level;return patch.Link;}return Links.Static;}
public bool IsOpen(int link)=>!_linkOpen.TryGetValue(link,out bool open)||open;
/// <summary>
/// The new state is recorded even when no nodes carry the link, because IsWalkable and
/// SurfaceHeight read _linkOpen directly. Setting a link to its current state does nothing. Nodes
/// are gathered from both graphs.
/// </summary>
public void SetLink(int link,bool open){if(_disposed)throw new ObjectDisposedException(nameof(SiegeNavigation));if(_linkOpen.TryGetValue(link,out bool current)&&current==open)return;_linkOpen[link]=open;var nodes=new List<GraphNode>();foreach(var lists in _linkNodes)if(lists.TryGetValue(link,out var graphNodes))nodes.AddRange(graphNodes);if(nodes.Count==0)return;
// Walkability changes go through a work item. The flush applies it at once, so queries made right
// after this call see the new state.
_path.AddWorkItem(()=>{foreach(var node in nodes)if(!node.Destroyed)node.Walkable=open;});
_path.FlushWorkItems();}
public void SetGateOpen(bool open)=>SetLink(Links.Gate,open);
public void SetLadderRaised(int index,bool raised)=>SetLink(Links.LadderOf(index),raised);
/// <summary>
/// A docked tower opens its deck and shaft and closes the ground it stands on. Undocking does the
/// reverse.
/// </summary>
public void SetTowerDocked(int side,bool docked){SetLink(Links.TowerLinkOf(side),docked);SetLink(Links.TowerFootprintOf(side),!docked);}
/// <summary>
/// Points every path system at the graphs here, reporting both a normal and a large mesh.
/// </summary>
public void RefreshNativeSystems(){if(_disposed||_path==null||_seeker==null)return;SetNativeReferences(_path,_seeker,true,true,false);}
/// <summary>
/// Both endpoints are snapped to the nearest patch surface first, so the heights compared below are
/// surface heights.
/// </summary>
public bool TryWaypoint(Vector3 from,Vector3 goal,bool large,out Vector3 waypoint){waypoint=from;if(_disposed||_path==null||_graphs==null||!Finite(from.x)||!Finite(from.z)||!Finite(goal.x)||!Finite(goal.z))return false;from.y=SurfaceHeight(from);goal.y=SurfaceHeight(goal);int index=large?1:0;
// Goes straight to the goal when the heights differ by under 1.2, both points lie on the same side
// of ground level, and the graph's linecast finds nothing in the way.
if(Math.Abs(from.y-goal.y)<1.2f&&(Math.Abs(from.y-_origin.y)<.1f)==(Math.Abs(goal.y-_origin.y)<.1f)&&!_graphs[index].Linecast(from,goal)){waypoint=goal;return true;}
// From above 1.5 it first tries a route with no climb nodes. If that fails, it continues only when
// the nearest walkable node is a climb node, so a unit on the wall-walk descends only from a
// ladder or shaft.
if(from.y-_origin.y>1.5f){if(TryRoute(from,goal,index,-3,out waypoint))return true;var bottom=_path.GetNearest(from,new NNConstraint{graphMask=1<<index,constrainWalkability=true,walkable=true}).node;if(bottom==null||bottom.Tag!=ClimbTag)return false;}return TryRoute(from,goal,index,-1,out waypoint);}
/// <summary>
/// Runs a blocking path query, funnels it through the Seeker and picks the farthest straight-line
/// corner. For a path [from, A, B, C] it starts with A, moves to B if B is within 0.6 height of the
/// start and the linecast to it is clear, then tests C the same way, stopping at the first failure.
/// Claim and Release bracket the pooled path even on early return.
/// </summary>
private bool TryRoute(Vector3 from,Vector3 goal,int index,int tags,out Vector3 waypoint){waypoint=from;var path=ABPath.Construct(from,goal);path.Claim(this);try{path.nnConstraint=new NNConstraint{graphMask=1<<index,constrainWalkability=true,walkable=true};path.enabledTags=tags;AstarPath.StartPath(path,false);AstarPath.BlockUntilCalculated(path);if(path.error||path.CompleteState!=PathCompleteState.Complete)return false;_seeker.PostProcess(path);if(path.vectorPath==null||path.vectorPath.Count==0)return false;waypoint=path.vectorPath.Count>1?path.vectorPath[1]:path.vectorPath[0];for(int node=2;node<path.vectorPath.Count;node++){if(Math.Abs(path.vectorPath[node].y-from.y)>.6f||_graphs[index].Linecast(from,path.vectorPath[node]))break;waypoint=path.vectorPath[node];}return true;}finally{path.Release(this,false);}}
public bool Reachable(Vector3 from,Vector3 goal,bool large)=>Reachable(from,goal,large,out _);
/// <summary>
/// A route counts only if it ends on the end node and its end point lies within 3 units of the goal
/// (squared distance below 9). Tags are not restricted. On failure, detail records the state for
/// the route warnings.
/// </summary>
private bool Reachable(Vector3 from,Vector3 goal,bool large,out string detail){detail="";if(_disposed||_graphs==null){detail="navigation disposed";return false;}var path=ABPath.Construct(from,goal);path.Claim(this);try{path.nnConstraint=new NNConstraint{graphMask=1<<(large?1:0),constrainWalkability=true,walkable=true};AstarPath.StartPath(path,false);AstarPath.BlockUntilCalculated(path);bool ok=!path.error&&path.CompleteState==PathCompleteState.Complete&&path.path!=null&&path.path.Count>0&&path.path[path.path.Count-1]==path.endNode&&(path.endPoint-goal).sqrMagnitude<9f;if(!ok)detail="error="+path.error+" state="+path.CompleteState+" nodes="+(path.path?.Count??0)+" end="+(path.endPoint-_origin)+" goal="+(goal-_origin)+" log="+path.errorLog;return ok;}finally{path.Release(this,false);}}
public bool IsWalkable(Vector3 world,float clearance=1)
{
    Vector3 local=world-_origin;
    if(!Finite(local.x)||!Finite(local.y)||!Finite(local.z)||!Finite(clearance)||clearance<0)return false;
    // Clearance of 2.5 or more checks only the ground patch, matching the large graph. Among open
    // patches within 2 height of the point, the closest one decides; on a tie the earlier patch
    // wins. Ground also requires that no obstacle covers the point.
    float best=float.MaxValue;bool result=false;foreach(var patch in Patches(Math.Max(clearance,.01f),clearance>=2.5f,_layout)){if(!patch.Area.Contains(local.x,local.z))continue;int link=patch.Level==Level.Ground?GroundLink(local.x,local.z,Math.Max(clearance,.01f),_layout):patch.Link;if(link!=Links.Static&&!IsOpen(link))continue;float h=Height(patch,local.x,local.z),delta=Math.Abs(local.y-h);if(delta>2||delta>=best)continue;best=delta;result=patch.Level!=Level.Ground||!Blocked(local.x,local.z,clearance,_layout);}return result;
}
public float SurfaceHeight(Vector3 world)
{
    // Returns the patch height nearest the point's own y. Closed elevated links are skipped, but
    // ground is always considered. Example: a point at local y 7 over the wall-walk gets 8, not 0.
    // Outside all patches the result is the origin height.
    Vector3 local=world-_origin;float best=0,bestDistance=float.MaxValue;foreach(var patch in Patches(.01f,false,_layout)){if(!patch.Area.Contains(local.x,local.z))continue;if(patch.Link!=Links.Static&&patch.Level!=Level.Ground&&!IsOpen(patch.Link))continue;float h=Height(patch,local.x,local.z);if(Math.Abs(local.y-h)>=bestDistance)continue;bestDistance=Math.Abs(local.y-h);best=h;}return _origin.y+best;
}
public bool IsFlatDeploymentGround(Vector3 world,float radius)=>FlatDeploymentGround(world.x-_origin.x,world.z-_origin.z,radius,_layout);
/// <summary>
/// Ground is unfit for deployment wherever it falls within radius of an engine lane.
/// </summary>
internal static bool FlatDeploymentGround(float x,float z,float radius,SiegeNavLayout layout){if(!Finite(x)||!Finite(z)||!Finite(radius)||radius<0)return false;foreach(var lane in EngineLanes(layout))if(lane.Expanded(radius).Contains(x,z))return false;return true;}
internal static IEnumerable<SiegeRect>EngineLanes(SiegeNavLayout layout){
    // The central approach lane. Each built tower adds its own lane, 3.5 each side of its centre
    // plus a 1.5 margin.
    yield return new SiegeRect(-3.4f,3.4f,-73.7f,-4f);
    foreach(int side in new[]{-1,1})if(layout.HasTower(side)){float x=SiegeLayout.TowerLaneX(side);yield return new SiegeRect(x-3.5f-1.5f,x+3.5f+1.5f,-71,-4f);}
}
/// <summary>
/// Heights are arena-local. Walls and tower decks stand 8 units high.
/// </summary>
private static float Height(Patch patch,float x,float z){switch(patch.Level){
case Level.Ground: return 0;
case Level.Walk: case Level.TowerDeck: return 8;
case Level.Stair: return SiegeLayout.StairHeight(z);
// The ladder ramp climbs from 0 at z -5.7 to 8 at z -2.5. At z -4.1 the height is 8·0.5 = 4.
case Level.Ladder: return z<-2.5f?8*Mathf.Clamp01((z+5.7f)/3.2f):8;
// The shaft climbs from Param over 2.8 units. With Param at -11.75, it reaches 8 at -8.95, where
// the deck begins.
case Level.TowerShaft: return 8*Mathf.Clamp01((z-patch.Param)/2.8f);default:return 0;}}

private static IEnumerable<Patch>Patches(float clearance,bool large,SiegeNavLayout layout){
// The ground patch is yielded first, which LinkAt and the grid build rely on. The arena bounds are
// inset by clearance.
float inset=clearance;yield return new Patch{Area=new SiegeRect(-82+inset,82-inset,-96f+inset,88-inset),Level=Level.Ground};
if(large){yield break;}
// Wall-walk patches lie between z -1 and 1.9, trimmed 1.2 from each span end.
foreach(var span in SiegeLayout.CurtainSpans(layout.LeftBreach,layout.RightBreach))yield return new Patch{Area=new SiegeRect(span.x+1.2f,span.y-1.2f,-1,1.9f),Level=Level.Walk};
foreach(float stairX in SiegeLayout.StairXs)yield return new Patch{Area=new SiegeRect(stairX-1.9f+.9f,stairX+1.9f-.9f,1.9f,20.5f),Level=Level.Stair};
for(int index=0;index<SiegeLayout.LadderXs.Length;index++)yield return new Patch{Area=new SiegeRect(SiegeLayout.LadderXs[index]-.6f,SiegeLayout.LadderXs[index]+.6f,-5.7f,-1),Level=Level.Ladder,Link=Links.LadderOf(index)};
// The shaft and deck share the tower's link, so both open and close with docking.
foreach(int side in new[]{-1,1}){if(!layout.HasTower(side))continue;float x=SiegeLayout.TowerLaneX(side);float rear=-9.75f;yield return new Patch{Area=new SiegeRect(x-1.2f,x+1.2f,rear-2,rear+.8f),Level=Level.TowerShaft,Param=rear-2,Link=Links.TowerLinkOf(side)};yield return new Patch{Area=new SiegeRect(x-2.4f,x+2.4f,rear+.8f,-1),Level=Level.TowerDeck,Link=Links.TowerLinkOf(side)};}
}
private static bool Blocked(float x,float z,float clearance,SiegeNavLayout layout){foreach(var rect in GroundObstacles(clearance,layout))if(rect.Contains(x,z))return true;return false;}
private static IEnumerable<SiegeRect> GroundObstacles(float clearance,SiegeNavLayout layout)
{
    foreach(var footprint in SiegeLayout.FortressObstacles(true,layout.LeftBreach,layout.RightBreach))yield return footprint.Expanded(clearance);
    // The stair footprint is expanded by clearance on three sides but not past its MaxZ edge.
    foreach(float stairX in SiegeLayout.StairXs){var stair=SiegeLayout.StairRect(stairX);yield return new SiegeRect(stair.MinX-clearance,stair.MaxX+clearance,stair.MinZ-clearance,stair.MaxZ);}
    foreach(var footprint in SiegeLayout.Buildings(layout.Style)){var rect=footprint.Rect;yield return rect.Expanded(clearance);}
}
/// <summary>
/// The gate is checked before the tower footprints. A tower footprint runs from z -9.75 to -2.75
/// plus clearance.
/// </summary>
private static int GroundLink(float x,float z,float clearance,SiegeNavLayout layout){if(SiegeLayout.GateLeaf.Expanded(clearance).Contains(x,z))return Links.Gate;foreach(int side in new[]{-1,1}){if(!layout.HasTower(side))continue;float lane=SiegeLayout.TowerLaneX(side);if(new SiegeRect(lane-3.5f-clearance,lane+3.5f+clearance,-9.75f,-2.75f+clearance).Contains(x,z))return Links.TowerFootprintOf(side);}return Links.Static;}

internal static void BuildWalkableSurface(float clearance,bool large,SiegeNavLayout layout,out Vector3[]vertices,out int[]indices,out int[]triangleLinks)
{
    // Clearance must be finite and in (0, 6].
    if(!Finite(clearance)||clearance<=0||clearance>6)throw new ArgumentOutOfRangeException(nameof(clearance));layout??=new();
    var patches=Patches(clearance,large,layout).ToList();var obstacles=GroundObstacles(clearance,layout).ToList();
    var cutX=new List<float>();var cutZ=new List<float>();
    // Every patch, obstacle and link boundary becomes a grid line, so each cell lies wholly inside
    // or outside each of them.
    foreach(var patch in patches){cutX.Add(patch.Area.MinX);cutX.Add(patch.Area.MaxX);cutZ.Add(patch.Area.MinZ);cutZ.Add(patch.Area.MaxZ);}
    foreach(var obstacle in obstacles){cutX.Add(obstacle.MinX);cutX.Add(obstacle.MaxX);cutZ.Add(obstacle.MinZ);cutZ.Add(obstacle.MaxZ);}
    var gate=SiegeLayout.GateLeaf.Expanded(clearance);cutX.Add(gate.MinX);cutX.Add(gate.MaxX);cutZ.Add(gate.MinZ);cutZ.Add(gate.MaxZ);
    // Footprint cuts are added for both sides whether or not a tower stands there.
    foreach(int side in new[]{-1,1}){float lane=SiegeLayout.TowerLaneX(side);cutX.Add(lane-3.5f-clearance);cutX.Add(lane+3.5f+clearance);cutZ.Add(-9.75f);cutZ.Add(-2.75f+clearance);}
    // z -2.5 is where the ladder ramp reaches full height and where the blockers below end.
    cutZ.Add(-2.5f);cutZ.Add(2.5f);
    var xEdges=Cuts(-82+clearance,82-clearance,cutX);var zEdges=Cuts(-96f+clearance,88-clearance,cutZ);
    // Removes ground under ladders and shafts up to z -2.5, so that area is not meshed at both
    // ground and ramp height. The large graph has no ramps, so it needs no blockers.
    var blockers=large?new List<SiegeRect>():patches.Where(p=>p.Level==Level.Ladder||p.Level==Level.TowerShaft).Select(p=>new SiegeRect(p.Area.MinX,p.Area.MaxX,p.Area.MinZ,Math.Min(p.Area.MaxZ,-2.5f))).ToList();
    var patchGrids=new int[patches.Count][,];
    // Each cell stores link+1, so 0 means the cell is not part of the patch. Cells are tested at
    // their centre.
    for(int patchIndex=0;patchIndex<patches.Count;patchIndex++){var patch=patches[patchIndex];var grid=patchGrids[patchIndex]=new int[zEdges.Count-1,xEdges.Count-1];
        for(int z=0;z+1<zEdges.Count;z++)for(int x=0;x+1<xEdges.Count;x++){float cx=(xEdges[x]+xEdges[x+1])*.5f,cz=(zEdges[z]+zEdges[z+1])*.5f;if(!patch.Area.Contains(cx,cz))continue;if(patch.Level==Level.Ground&&(obstacles.Any(o=>o.Contains(cx,cz))||blockers.Any(b=>b.Contains(cx,cz))))continue;int link=patch.Level==Level.Ground?GroundLink(cx,cz,clearance,layout):patch.Link;grid[z,x]=link+1;}}
    var traversals=new List<(int patch,int link,int x0,int x1,int z0,int z1)>();
    // Merges equal-valued cells greedily into rectangles. Stair, ladder and shaft patches merge
    // only along x, so every z cut keeps its own vertices at the true height of a non-linear ramp.
    for(int patchIndex=0;patchIndex<patches.Count;patchIndex++){var grid=patchGrids[patchIndex];bool connect=patches[patchIndex].Level is Level.Stair or Level.Ladder or Level.TowerShaft;var used=new bool[zEdges.Count-1,xEdges.Count-1];
        for(int z=0;z+1<zEdges.Count;z++)for(int x=0;x+1<xEdges.Count;x++){int tag=grid[z,x];if(tag==0||used[z,x])continue;int x1=x;while(x1+1<xEdges.Count-1&&grid[z,x1+1]==tag&&!used[z,x1+1])x1++;int z1=z;
            while(!connect&&z1+1<zEdges.Count-1){bool same=true;for(int xx=x;xx<=x1&&same;xx++)same=grid[z1+1,xx]==tag&&!used[z1+1,xx];if(!same)break;z1++;}
            // x1 and z1 are stored as edge indices, one past the last cell.
            for(int zz=z;zz<=z1;zz++)for(int xx=x;xx<=x1;xx++)used[zz,xx]=true;traversals.Add((patchIndex,tag-1,x,x1+1,z,z1+1));}}
    var vertexIndex=new Dictionary<long,int>();var vertexList=new List<Vector3>();
    // Equal keys reuse one vertex, so neighbouring rectangles share corners and the scan can
    // connect them.
    int Vertex(Vector3 v){long key=CentroidKey(v);if(!vertexIndex.TryGetValue(key,out int index)){index=vertexList.Count;vertexIndex[key]=index;vertexList.Add(v);}return index;}
    var tris=new List<int>();var triangleLinkIndices=new List<int>();var xSamples=new Dictionary<int,List<Vector3>>();var zSamples=new Dictionary<int,List<Vector3>>();
    // Files every rectangle corner under its x edge and z edge, so a neighbour's corner lying on a
    // side can be inserted into it.
    foreach(var traversal in traversals){foreach(int xi in new[]{traversal.x0,traversal.x1})foreach(int zi in new[]{traversal.z0,traversal.z1}){var v=new Vector3(xEdges[xi],Height(patches[traversal.patch],xEdges[xi],zEdges[zi]),zEdges[zi]);if(!xSamples.TryGetValue(xi,out var xs))xSamples[xi]=xs=new();if(!zSamples.TryGetValue(zi,out var zs))zSamples[zi]=zs=new();xs.Add(v);zs.Add(v);}}
    foreach(var traversal in traversals){var patch=patches[traversal.patch];float x0=xEdges[traversal.x0],x1=xEdges[traversal.x1],z0=zEdges[traversal.z0],z1=zEdges[traversal.z1];
        // flat rejects samples from other patches at a different height on the same grid line,
        // such as ground corners under a wall-walk.
        Vector3 at(float x,float z)=>new(x,Height(patch,x,z),z);bool flat(Vector3 v)=>Math.Abs(v.y-Height(patch,v.x,v.z))<.02f;
        // Walks the perimeter in one direction: along z0, up x1, back along z1, down x0.
        var boundary=new List<Vector3>{at(x0,z0)};boundary.AddRange(zSamples[traversal.z0].Where(v=>v.x>x0+.01f&&v.x<x1-.01f&&flat(v)).OrderBy(v=>v.x));
        boundary.Add(at(x1,z0));boundary.AddRange(xSamples[traversal.x1].Where(v=>v.z>z0+.01f&&v.z<z1-.01f&&flat(v)).OrderBy(v=>v.z));
        boundary.Add(at(x1,z1));boundary.AddRange(zSamples[traversal.z1].Where(v=>v.x>x0+.01f&&v.x<x1-.01f&&flat(v)).OrderByDescending(v=>v.x));
        boundary.Add(at(x0,z1));boundary.AddRange(xSamples[traversal.x0].Where(v=>v.z>z0+.01f&&v.z<z1-.01f&&flat(v)).OrderByDescending(v=>v.z));
        // Collapses consecutive duplicates where a sample coincides with a corner.
        var cycle=new List<int>();foreach(var raw in boundary){int index=Vertex(raw);if(cycle.Count==0||cycle[cycle.Count-1]!=index)cycle.Add(index);}
        if(cycle.Count>1&&cycle[0]==cycle[cycle.Count-1])cycle.RemoveAt(cycle.Count-1);
        // A bare rectangle becomes two triangles. Each triangle also pushes its link id, keeping
        // triangleLinks aligned one per triangle.
        if(cycle.Count==4){tris.Add(cycle[0]);tris.Add(cycle[3]);tris.Add(cycle[1]);triangleLinkIndices.Add(traversal.link);tris.Add(cycle[1]);tris.Add(cycle[3]);tris.Add(cycle[2]);triangleLinkIndices.Add(traversal.link);continue;}
        // A side with inserted points is fanned from a centre vertex, one triangle per boundary
        // edge. Five boundary vertices give five triangles.
        int centre=Vertex(at((x0+x1)*.5f,(z0+z1)*.5f));for(int index=0;index<cycle.Count;index++){tris.Add(centre);tris.Add(cycle[(index+1)%cycle.Count]);tris.Add(cycle[index]);triangleLinkIndices.Add(traversal.link);}}
    vertices=vertexList.ToArray();indices=tris.ToArray();triangleLinks=triangleLinkIndices.ToArray();
}
/// <summary>
/// Keeps both bounds and rounds interior edges to 3 decimals, dropping those within 0.01 of a
/// bound. It then drops any edge within 0.05 of the last kept one, except max. Example: 1.00, 1.03,
/// 1.10 keep 1.00 and 1.10.
/// </summary>
private static List<float>Cuts(float min,float max,IEnumerable<float>edges){var result=new SortedSet<float>{min,max};foreach(float edge in edges)if(edge>min+.01f&&edge<max-.01f)result.Add((float)Math.Round(edge,3));var simplified=new List<float>();foreach(float edge in result){if(simplified.Count==0||edge-simplified[simplified.Count-1]>.05f||edge==max)simplified.Add(edge);}return simplified;}
/// <summary>
/// Checks field (z -60) to courtyard (z 40) for both graphs, then each wall-walk midpoint at height
/// 8 for ordinary units. Failures become warnings only.
/// </summary>
private void ValidateRoutes(){var warnings=new List<string>();var field=_origin+new Vector3(0,0,-60);var courtyard=_origin+new Vector3(0,0,40);for(int large=0;large<2;large++){if(!Reachable(field,courtyard,large==1,out string courtyardDetail))warnings.Add("field to courtyard ("+(large==0?"ordinary":"large")+"): "+courtyardDetail);}
    foreach(var span in SiegeLayout.CurtainSpans(_layout.LeftBreach,_layout.RightBreach)){var wall=_origin+new Vector3((span.x+span.y)*.5f,8,.4f);if(!Reachable(courtyard,wall,false,out string wallDetail))warnings.Add("courtyard to wall-walk x="+span.x+": "+wallDetail);if(!Reachable(field,wall,false,out string fielded))warnings.Add("field to wall-walk x="+span.x+": "+fielded);}
    RouteWarnings=warnings;foreach(string warning in warnings)Debug.LogWarning("[Bannerlord siege] Route check: "+warning);
}
/// <summary>
/// Applies to every created ECS world. With ownedOnly, a system is changed only if it still points
/// at this pathfinder.
/// </summary>
private void SetNativeReferences(AstarPath path,Seeker seeker,bool hasMesh,bool hasLarge,bool ownedOnly){foreach(var world in World.AllWorlds)if(world.IsCreated)if(world.GetExistingManager<CalculateNavPathSystem>() is{} system&&(!ownedOnly||NativePath.GetValue(system)==(object)_path)){NativePath.SetValue(system,path);NativeSeeker.SetValue(system,seeker);NativeHasMesh.SetValue(system,hasMesh);NativeHasLargeMesh.SetValue(system,hasLarge);}}
public void Dispose(){if(_disposed)return;_disposed=true;
// Restores only while this pathfinder is still the active one. Pending work items are flushed
// first. The saved graphs are reloaded, or all graphs are removed when there was nothing to save.
try{if(_path!=null&&AstarPath.active==_path&&_graphsReplaced){_path.FlushWorkItems();if(_originalPath!=null&&_originalGraphs!=null)_path.data.DeserializeGraphs(_originalGraphs);else if(_path.data.graphs!=null)foreach(var graph in _path.data.graphs.Where(g=>g!=null).ToArray())_path.data.RemoveGraph(graph);}
// The large mesh is reported only when the original pathfinder had more than one graph.
if(NativePath!=null&&NativeSeeker!=null&&NativeHasMesh!=null&&NativeHasLargeMesh!=null)SetNativeReferences(_originalPath,_originalSeeker,_originalPath!=null,_originalPath!=null&&_originalPath.data.graphs!=null&&_originalPath.data.graphs.Length>1,true);}
catch(Exception exception){Debug.LogError("[Bannerlord siege] Navigation restoration failed: "+exception);}finally{if(_addedFunnel!=null){_addedFunnel.enabled=false;UnityEngine.Object.Destroy(_addedFunnel);}if(_ownedSeekerRoot!=null)UnityEngine.Object.Destroy(_ownedSeekerRoot);if(_ownedPathRoot!=null)UnityEngine.Object.Destroy(_ownedPathRoot);foreach(var mesh in _meshes)if(mesh!=null)UnityEngine.Object.Destroy(mesh);_meshes.Clear();foreach(var lists in _linkNodes)lists.Clear();_graphs=null;}}
private static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}
