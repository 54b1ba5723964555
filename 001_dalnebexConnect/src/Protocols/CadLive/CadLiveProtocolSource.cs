/*
 * Reads a live CAD design over a control client and turns its JSON into a CadDesignState.
 * ConnectAsync opens the client, and InspectAsync sends "cad.open", checks the reply's API version
 * and source, and reduces the design to a summary, pinning the first design id it sees.
 * ValidateStructure checks occurrences, bodies and joints. BuildState then maps their string ids
 * to small integer transport ids, using per-kind dictionaries that last for the life of the
 * instance. Pages groups body manifests by estimated encoded size, and _fullRead is set back to
 * true on connect, close and a design mismatch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using dalnebex.Connect.Protocols.SolidCraft;
namespace dalnebex.Connect.Protocols.CadLive;
internal sealed partial class CadLiveProtocolSource : ICadLiveSource, IDisposable
{
    /// <summary>
    /// Upper bound for a page (48 MiB); the constructor rejects any larger limit.
    /// </summary>
    internal const int MaxPageBytes=50331648;
    private readonly CadLiveControlClient _client;
    private readonly int _maxPageBytes;
    private string? _expectedDesign;
    private long? _revision;
    /// <summary>
    /// Source id to transport id maps; numbers start at 1 in first-seen order, leaving 0 free to
    /// mean "no occurrence".
    /// </summary>
    private readonly Dictionary<string,int> _occurrenceIds=new(StringComparer.Ordinal);
    private readonly Dictionary<string,int> _jointIds=new(StringComparer.Ordinal);
    private readonly Dictionary<string,int> _bodyIds=new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by source body id; BuildState indexes it directly, so every body it is given needs an
    /// entry or a KeyNotFoundException follows.
    /// </summary>
    private Dictionary<string,CachedBody> _cache=new(StringComparer.Ordinal);
    private bool _fullRead=true;
    /// <summary>
    /// The page limit must exceed 1024, because Pages charges 1024 bytes of base overhead before
    /// adding any manifest.
    /// </summary>
    public CadLiveProtocolSource(string source,string host,string? token=null,string? expectedDesign=null,Func<int,string>? tokenReader=null,int maxLineBytes=64*1024*1024,int maxPageBytes=MaxPageBytes){Source=source;_expectedDesign=expectedDesign;_client=new CadLiveControlClient(host,token,tokenReader,maxLineBytes);if(maxPageBytes<=1024||maxPageBytes>MaxPageBytes)throw new ArgumentOutOfRangeException(nameof(maxPageBytes));_maxPageBytes=maxPageBytes;}
    public string Source{get;}
    public bool IsConnected=>_client.IsConnected;
    internal CadDesignState? LastGoodState{get;private set;}
    public async Task ConnectAsync(int port,int connectTimeoutMs,int responseTimeoutMs,CancellationToken ct){_fullRead=true;await _client.ConnectAsync(port,connectTimeoutMs,responseTimeoutMs,ct).ConfigureAwait(false);}
    /// <summary>
    /// The reply must report apiVersion exactly 1 and echo this Source, else "cad-live-stale".
    /// Missing properties or wrong value kinds raise the exception types IsShapeError lists, and
    /// those are rethrown as "cad-live-topology-invalid".
    /// </summary>
    public async Task<JsonElement> InspectAsync(CancellationToken ct){var opening=await _client.RequestAsync("cad.open",null,ct).ConfigureAwait(false);try{if(opening.GetProperty("apiVersion").GetInt32()!=1||Text(opening,"source")!=Source)throw Invalid("cad-live-stale");return NormalizeDesign(opening.GetProperty("design"));}catch(Exception ex)when(IsShapeError(ex))
    {throw Invalid("cad-live-topology-invalid");}}
    private JsonElement NormalizeDesign(JsonElement design)
    {
        // designId must be a non-empty string, name may be empty but not null, and revision must
        // read as an Int64.
        var designId=Text(design,"designId");var name=StringValue(design,"name");var revision=design.GetProperty("revision").GetInt64();
        if(revision<0)throw Invalid("cad-live-revision-unavailable");
        // A different design id than the pinned one forces the next read to be full before
        // reporting the design as stale.
        if(_expectedDesign!=null&&!string.Equals(designId,_expectedDesign,StringComparison.Ordinal))
        {_fullRead=true;throw new CadLiveException("cad-live-stale","ESP selected another design document.");}
        // Only the first successful inspection pins the design; later ones must match it.
        _expectedDesign??=designId;
        // path becomes null unless it is present as a JSON string.
        return JsonSerializer.SerializeToElement(new{name,path=design.TryGetProperty("path",out var path)&&path.ValueKind==JsonValueKind.String?path.GetString():null,revision,designId});
    }
    private CadDesignState BuildState(JsonElement design,long revision,JsonElement[] occurrences,JsonElement[] bodies,JsonElement[] joints,Dictionary<string,CachedBody> cache,JsonElement read)
    {
        // Each body key pairs its owner occurrence's transport id with its own transport id as an
        // invariant-culture string. Geometry takes an identity transform and the cached bytes and
        // manifest data.
        var geometry=new List<ScGeometry>();var nodes=new List<ScBody>();foreach(var body in bodies){var sourceId=Text(body,"bodyId");int ownerId=OccurrenceTransportId(OptionalText(body,"occurrenceId"));var key=new ScBodyKey(ownerId,TransportId(_bodyIds,sourceId).ToString(System.Globalization.CultureInfo.InvariantCulture));
            nodes.Add(new ScBody(key,StringValue(body,"name")){SourceId=sourceId});var cached=cache[sourceId];
            geometry.Add(new ScGeometry(key,SolidCraftDesignState.Identity(),cached.Manifest.Sha,cached.Data){Format=cached.Manifest.Format,Color=OptionalText(body,"color"),TooLarge=cached.TooLarge,DeclaredBytes=cached.Manifest.Bytes});}
        var semantic=joints.Select(j=>{var sourceId=Text(j,"jointId");var transportId=TransportId(_jointIds,sourceId);
            var parentId=OccurrenceTransportId(OptionalText(j,"parentOccurrenceId"));
            var childId=OccurrenceTransportId(OptionalText(j,"childOccurrenceId"));
            // The joint's raw JSON is copied with ids rewritten to transport ids, and the source
            // id is kept under sourceJointId; the first joint seen, say "j-a", becomes 1.
            var raw=JsonNode.Parse(j.GetRawText())!.AsObject();raw["jointId"]=transportId;raw["childOccurrenceId"]=childId;raw["parentOccurrenceId"]=parentId;raw["sourceJointId"]=sourceId;
            return new ScJoint(transportId,StringValue(j,"name"),Text(j,"type"),parentId,childId,false,raw){SourceId=sourceId};}).ToList();
        // Occurrences are built with 0 in the third argument and their transform matrix. The
        // read's "manifests" array, if present, is copied into the diagnostics, else an empty
        // array is used.
        return new CadDesignState{Source=Source,DesignId=Text(design,"designId"),Name=StringValue(design,"name"),Path=OptionalText(design,"path"),Revision=revision,
            Occurrences=occurrences.Select(o=>new ScOccurrence(OccurrenceTransportId(Text(o,"occurrenceId")),StringValue(o,"name"),0,OccurrenceTransportId(OptionalText(o,"parentOccurrenceId")),Matrix(o)){SourceId=Text(o,"occurrenceId")}).ToList(),
            Bodies=nodes,Geometry=geometry,Joints=semantic,AmbiguousKeys=Array.Empty<ScBodyKey>(),
            JointDiagnostics=new JsonObject{["cadLiveManifests"]=read.TryGetProperty("manifests",out var manifests)?JsonNode.Parse(manifests.GetRawText()):new JsonArray()}};
    }

    private static void ValidateStructure(JsonElement[] occurrences,JsonElement[] bodies,JsonElement[] joints)
    {
        var occurrenceParents=new Dictionary<string,string?>(StringComparer.Ordinal);
        // Duplicate occurrence ids are rejected, and each transform is checked here through
        // Matrix.
        foreach(var occurrence in occurrences){if(!occurrenceParents.TryAdd(Text(occurrence,"occurrenceId"),OptionalText(occurrence,"parentOccurrenceId")))throw Invalid("cad-live-topology-invalid");Matrix(occurrence);}
        var acyclic=new HashSet<string>(StringComparer.Ordinal);
        // Walks each occurrence up its parent chain; revisiting a node on the same walk means a
        // cycle. For A→B and B→A, starting at A the path grows to {A,B} and then fails to add A.
        // Nodes already proven acyclic end later walks early.
        foreach(var occurrenceId in occurrenceParents.Keys)
        {
            var path=new HashSet<string>(StringComparer.Ordinal);
            string? currentId=occurrenceId;
            while(currentId is not null&&!acyclic.Contains(currentId))
            {if(!path.Add(currentId))throw Invalid("cad-live-topology-invalid");
             // TryGetValue overwrites currentId with the parent id; a root's null parent ends the
             // loop, and a parent id that is not a known occurrence is rejected.
             if(!occurrenceParents.TryGetValue(currentId,out currentId))throw Invalid("cad-live-topology-invalid");}
            acyclic.UnionWith(path);
        }
        var bodyIds=new HashSet<string>(StringComparer.Ordinal);
        foreach(var body in bodies){if(!bodyIds.Add(Text(body,"bodyId")))throw Invalid("cad-live-topology-invalid");
            ValidateReference(body,"occurrenceId",occurrenceParents);}
        var jointIds=new HashSet<string>(StringComparer.Ordinal);
        foreach(var joint in joints){if(!jointIds.Add(Text(joint,"jointId")))throw Invalid("cad-live-topology-invalid");
            ValidateReference(joint,"parentOccurrenceId",occurrenceParents);
            ValidateReference(joint,"childOccurrenceId",occurrenceParents);
            // Only Revolute and Prismatic joints pass; the anchor frame is required and the axis
            // frame is optional.
            var type=Text(joint,"type");if(type is not("Revolute" or "Prismatic"))throw Invalid("cad-live-topology-invalid");
            ValidateFrame(joint.GetProperty("anchor"));
            if(joint.TryGetProperty("axis",out var axis))ValidateFrame(axis);
            // Each limit needs a finite value, and a non-null range must hold exactly two finite
            // numbers.
            foreach(var limit in joint.GetProperty("limits").EnumerateArray()){if(!double.IsFinite(limit.GetProperty("value").GetDouble()))throw Invalid("cad-live-topology-invalid");
                if(limit.TryGetProperty("range",out var range)&&range.ValueKind!=JsonValueKind.Null)
                {var values=range.EnumerateArray().Select(v=>v.GetDouble()).ToArray();
                    if(values.Length!=2||values.Any(v=>!double.IsFinite(v)))throw Invalid("cad-live-topology-invalid");}}}
    }

    private static void ValidateFrame(JsonElement frame)
    {
        // Both center and normal must be arrays of exactly three finite numbers.
        foreach(var name in new[]{"center","normal"})
        {var values=frame.GetProperty(name).EnumerateArray().Select(v=>v.GetDouble()).ToArray();
            if(values.Length!=3||values.Any(v=>!double.IsFinite(v)))throw Invalid("cad-live-topology-invalid");}
    }

    private static void ValidateReference(JsonElement item,string property,Dictionary<string,string?> occurrences)
    {
        // A missing or null reference is allowed; otherwise it must name an occurrence in the map.
        var id=OptionalText(item,property);if(id!=null&&!occurrences.ContainsKey(id))throw Invalid("cad-live-topology-invalid");
    }

    private static double[] Matrix(JsonElement occurrence)
    {
        var values=occurrence.GetProperty("globalTransform").EnumerateArray().Select(v=>v.GetDouble()).ToArray();
        // A transform must be 16 finite numbers.
        if(values.Length!=16||values.Any(v=>!double.IsFinite(v)))throw Invalid("cad-live-topology-invalid");
        return values;
    }
    private IEnumerable<List<Manifest>> Pages(IEnumerable<Manifest> manifests)
    {
        var current=new List<Manifest>();
        // Each page is charged 1024 bytes of overhead before any manifest is added.
        long currentBytes=1024;
        foreach(var manifest in manifests)
        {
            // A 3000-byte manifest with id "b1" costs 4000 (base64) + 4 (the JSON-quoted id) + 128
            // = 4132.
            long cost=Base64Length(manifest.Bytes)+JsonSerializer.SerializeToUtf8Bytes(manifest.Id).Length+128;
            // A page that would overflow is yielded and a new one is started, so manifest order is
            // kept across pages.
            if(current.Count>0&&currentBytes+cost>_maxPageBytes){yield return current;current=new List<Manifest>();currentBytes=1024;}
            // A manifest too big even for an empty page fails here. Since this is a lazy iterator,
            // earlier pages may already have been consumed by then.
            if(currentBytes+cost>_maxPageBytes)throw Invalid("cad-live-frame-too-large");
            current.Add(manifest);currentBytes+=cost;
        }
        if(current.Count>0)yield return current;
    }
    /// <summary>
    /// Base64 length rounds up to whole 4-character groups (10 bytes gives 16), returning
    /// long.MaxValue when the multiplication could overflow.
    /// </summary>
    private static long Base64Length(long bytes)=>bytes<=(long.MaxValue/4*3-2)?(bytes+2)/3*4:long.MaxValue;
    /// <summary>
    /// An unseen id gets Count+1, so ids run 1, 2, 3 in first-seen order and are never reused or
    /// removed.
    /// </summary>
    private static int TransportId(Dictionary<string,int> ids,string id){if(!ids.TryGetValue(id,out var value))ids.Add(id,value=ids.Count+1);return value;}
    private int OccurrenceTransportId(string? id)=>id!=null?TransportId(_occurrenceIds,id):0;
    private static string Text(JsonElement element,string property)
    {var value=element.GetProperty(property).GetString();if(string.IsNullOrEmpty(value))throw Invalid("cad-live-topology-invalid");return value;}
    private static string StringValue(JsonElement element,string property)=>element.GetProperty(property).GetString()??throw Invalid("cad-live-topology-invalid");
    /// <summary>
    /// A missing or null property gives null; a present one must still be a non-empty string.
    /// </summary>
    private static string? OptionalText(JsonElement element,string property)=>element.TryGetProperty(property,out var value)&&value.ValueKind!=JsonValueKind.Null?Text(element,property):null;
    /// <summary>
    /// All validation failures share one outer code and differ only in the detail string.
    /// </summary>
    private static CadLiveException Invalid(string detail)=>new("product-api-invalid-response",detail);
    private static bool IsShapeError(Exception ex)
        =>ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException;
    /// <summary>
    /// After clearing, BuildState needs fresh cache entries for every body it is given.
    /// </summary>
    internal void ClearBodyCache()=>_cache.Clear();
    public void Close(){_client.Close();_fullRead=true;}
    public void Dispose()=>_client.Dispose();
    private sealed record Manifest(string Id,string Sha,string Format,long Bytes);
    /// <summary>
    /// TooLarge and the manifest's Bytes are passed through to geometry as TooLarge and
    /// DeclaredBytes.
    /// </summary>
    private sealed record CachedBody(Manifest Manifest,byte[] Data,bool TooLarge);
}
