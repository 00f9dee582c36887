using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core{/// <summary>The derived world's framing — which <em>components</em> each act reaches, and how far beyond.
///
/// Carving (bed + banks) reaches <see cref="CarveReach"/>.  A plan's <em>margin</em> is its shoreline
/// profile's <see cref="ShoreProfile.Margin"/> plus <see cref="WindowSlack"/>, floored at
/// <see cref="CarveReach"/>.  Margins are <strong>per component</strong>: a component is one connected
/// water mass and its margin is the largest of its members'.</summary>
public sealed class DerivationScope {
	/// <summary>The slack each member's reach box is grown by.</summary>
	public const float CellSlack = 8f;
	/// <summary>What one plan's carving reaches: its own trench and banks.  This is the floor of any
	/// margin: a plan whose shore is shallow still interrupts the bed and banks of what neighbours it.</summary>
	public const float CarveReach = 60f;
	/// <summary>The slack added to a shoreline profile's margin.</summary>
	public const float WindowSlack = 3f;
	readonly List<Component> components = new List<Component>();
	readonly Dictionary<Guid, int> componentOf = new Dictionary<Guid, int>();
	readonly ReachGrid grid = new ReachGrid();
	readonly Dictionary<ulong, int> byKey = new Dictionary<ulong, int>();
	public float OceanLevel {
		get;
	}
	/// <summary>Connected groups of waterlogged plans.</summary>
	public IReadOnlyList<Component> Components => components;
	/// <summary>The largest per-component margin.</summary>
	public float MaxMargin {
		get;
		private set;
	}
	/// <summary>The component holding a plan, or <c>-1</c>.</summary>
	public int ComponentOf(Guid plan) =>componentOf.TryGetValue(plan, out var i)?i:-1;
	/// <summary>The component with a given content key, or <c>-1</c>.</summary>
	public int ComponentOfKey(ulong key) =>byKey.TryGetValue(key, out var i)?i:-1;
	DerivationScope(float oceanLevel) =>this.OceanLevel=oceanLevel;
	public static DerivationScope Of(IReadOnlyList<PlanDocument> documents,float oceanLevel,IReadOnlyList<LiquidContact> contacts=null){
		if(documents==null)throw new ArgumentNullException(nameof(documents));
		var scope=new DerivationScope(oceanLevel);
		var byId=new Dictionary<Guid,PlanDocument>();
		// Null entries are skipped, and a repeated PlanId keeps the last document.
		foreach(var d in documents)if(d!=null)byId[d.PlanId]=d;
		contacts=contacts??LiquidContacts.Find(documents,oceanLevel);
		var groups=PlanVolumes.Components(documents);
		var owner=new Dictionary<Guid,int>();
		for(int g=0;g<groups.Count;g++)foreach(var id in groups[g])owner[id]=g;
		var shared=new List<LiquidContact>[groups.Count];
		// A contact goes only to the group holding its Entering plan. A contact whose Entering
		// plan is in no group is dropped.
		foreach(var c in contacts)if(owner.TryGetValue(c.Entering,out var g))(shared[g]??(shared[g]=new List<LiquidContact>())).Add(c);
		for(int g=0;g<groups.Count;g++){
			var members=new List<PlanDocument>(groups[g].Count);
			var boxes=new ReachBox[groups[g].Count];float margin=0;
			for(int i=0;i<groups[g].Count;i++){
				// Every grouped id must name a document passed in, or this indexer throws.
				var d=byId[groups[g][i]];members.Add(d);
				// MarginBound is never below CarveReach, so any non-empty component's margin is at
				// least 60.
				boxes[i]=ReachBox.Of(d).Grown(CellSlack);margin=Math.Max(margin,MarginBound(d));
			}
			// The key depends on order: the same members or contacts in another order give a
			// different key.
			var key=ContentKey(members,(IReadOnlyList<LiquidContact>)shared[g]??Array.Empty<LiquidContact>());
			var c=new Component(g,members,boxes,key,margin);
			// Components with equal keys overwrite each other here, so ComponentOfKey reports the
			// last of them.
			scope.components.Add(c);scope.byKey[key]=g;scope.MaxMargin=Math.Max(scope.MaxMargin,margin);
			foreach(var d in members)scope.componentOf[d.PlanId]=g;
			// One grid entry per (component, member).
			for(int i=0;i<boxes.Length;i++)scope.grid.Insert(g,i,boxes[i]);
		}
		return scope;
	}
	/// <summary>What a component's derivation reads, and so its identity: <para>Every member's
	///  <see cref="PlanDocument.ContentHash"/> and every incident shared point's
	/// <see cref="LiquidContact.Hash"/>, folded in order.</para></summary>
	public static ulong ContentKey(IReadOnlyList<PlanDocument> members,IReadOnlyList<LiquidContact> contacts){
		// These are FNV-1a's 64-bit offset basis and prime, folded over whole 64-bit values rather
		// than bytes. With no members and no contacts the key is the basis itself.
		ulong key=0xCBF29CE484222325UL;
		void Fold(ulong b){key=(key^b)*0x100000001B3UL;}
		foreach(var d in members)Fold(d.ContentHash());
		foreach(var c in contacts)Fold(c.Hash);
		return key;
	}
	/// <summary>A waterlogged plan's margin: its shoreline profile's margin plus slack, floored at
	/// <see cref="CarveReach"/> because the trench and banks reach that far from the bed regardless of
	/// the banks being shallow enough to die short of it.</summary>
	public static float MarginBound(PlanDocument document) {
		var profile=ShoreProfile.Of(1e6f,document.Shore.Clamped());
		return Math.Max(CarveReach,profile.Margin+WindowSlack);
	}
	/// <summary>The distance from a point to the nearest part of a component's footprint.</summary>
	public float Distance(int component,float x,float z){
		float best=float.PositiveInfinity;
		foreach(var b in components[component].Boxes)best=Math.Min(best,DistanceSq(b,x,z));
		// Returns infinity when the component has no parts.
		return (float)Math.Sqrt(best);
	}
	/// <summary>Every component whose footprint comes within <paramref name="radius"/> of the point.</summary>
	public void Near(float x,float z,float radius,ICollection<int> into){
		// Squared distances are compared, so no square root is taken per part.
		float r2=radius*radius;
		grid.Visit(new ReachBox(x-radius,z-radius,x+radius,z+radius),(c,b)=>{
			// A component can be visited once per member and per grid cell, hence the Contains
			// check.
			if(DistanceSq(components[c].Boxes[b],x,z)<=r2&&!into.Contains(c))into.Add(c);
		});
	}
	/// <summary>Every component whose footprint meets the box.</summary>
	public void Meeting(ReachBox box,ICollection<int> into){
		grid.Visit(box,(c,b)=>{if(components[c].Boxes[b].Meets(box)&&!into.Contains(c))into.Add(c);});
	}
	/// <summary>Every component the act's <em>settled</em> form meets: the box grown by 64 metres, then
	/// by the largest margin of any part within carving reach of it.</summary>
	public void Settling(ReachBox box,ICollection<int> into){
		var grown=box.Grown(64f);
		var reach=grown.Grown(CarveReach);
		float margin=CarveReach;
		// Only parts within CarveReach of the 64-metre box can widen the final reach, and the
		// margin never drops below CarveReach. Example: if one such part's member has a margin
		// bound of 90, the query box is the act's box grown by 64 and then by 90.
		grid.Visit(reach,(c,b)=>{if(components[c].Boxes[b].Meets(reach))margin=Math.Max(margin,MarginBound(components[c].Members[b]));});
		Meeting(grown.Grown(margin),into);
	}
	/// <summary>The components a want-set needs, sorted: every one reaching a focus, every already derived
	/// one within the keep margin of a focus, every one an area's settled form meets, and every one holding
	/// a wanted plan.</summary>
	public List<int> Select(DerivationWants wants,Func<ulong,bool> wasDerived){
		if(wants==null)throw new ArgumentNullException(nameof(wants));
		var chosen=new HashSet<int>();
		foreach(var f in wants.Foci)Near(f.X,f.Z,f.Radius,chosen);
		// The keep rule applies only when there is a wasDerived callback and a positive
		// KeepMargin. One focus within reach is enough to keep a component.
		if(wasDerived!=null&&wants.KeepMargin>0)foreach(var c in components)if(!chosen.Contains(c.Index)&&wasDerived(c.Key))
			foreach(var f in wants.Foci)if(Distance(c.Index,f.X,f.Z)<=f.Radius+wants.KeepMargin){chosen.Add(c.Index);break;}
		foreach(var box in wants.Areas)Settling(box,chosen);
		foreach(var id in wants.Plans){int c=ComponentOf(id);if(c>=0)chosen.Add(c);}
		// Sorted so callers see the same order whatever the set's enumeration order.
		var list=new List<int>(chosen);list.Sort();
		return list;
	}
	/// <summary>The ground whose derivation the two scopes disagree about: every part of a component whose
	/// key the other scope lacks, grown by the largest margin.  Walked both ways, so both added and removed
	/// components count.</summary>
	public static List<ReachBox> ChangedAreas(DerivationScope before,DerivationScope after){
		if(before==null)throw new ArgumentNullException(nameof(before));
		if(after==null)throw new ArgumentNullException(nameof(after));
		// This is at least CarveReach even when both scopes are empty and their MaxMargin is 0.
		var grow=Math.Max(CarveReach,Math.Max(before.MaxMargin,after.MaxMargin));
		var areas=new List<ReachBox>();
		// A component whose key both scopes share counts as unchanged and adds no area. Empty
		// parts are skipped.
		foreach(var (from,to)in new[]{(before,after),(after,before)})foreach(var c in from.components)
			if(to.ComponentOfKey(c.Key)<0)foreach(var b in c.Boxes)if(!b.IsEmpty)areas.Add(b.Grown(grow));
		return areas;
	}
	/// <summary>The zones the given areas touch, on the world's 64-metre grid, sorted.  Unbounded and
	/// empty areas are skipped.</summary>
	public static List<ShoreZone> ZonesOf(IEnumerable<ReachBox> areas){
		var zones=new HashSet<ShoreZone>();
		foreach(var box in areas){
			// Infinite bounds would make the zone range unbounded.
			if(box.IsEmpty||float.IsInfinity(box.MinX)||float.IsInfinity(box.MaxX)||float.IsInfinity(box.MinZ)||float.IsInfinity(box.MaxZ))continue;
			// This rounding treats zone k as spanning 64k-32 to 64k+32, with touching edges
			// included. Example: a box from x = 40 to 100 gives zones 1 to 2.
			int x0=(int)Math.Ceiling((box.MinX-32)/64.0),x1=(int)Math.Floor((box.MaxX+32)/64.0);
			int z0=(int)Math.Ceiling((box.MinZ-32)/64.0),z1=(int)Math.Floor((box.MaxZ+32)/64.0);
			for(int z=z0;z<=z1;z++)for(int x=x0;x<=x1;x++)zones.Add(new ShoreZone(x,z));
		}
		var list=new List<ShoreZone>(zones);list.Sort(ShoreWorld.CompareZones);
		return list;
	}
	/// <summary>One zone's 64-metre square, inset one metre on every side.</summary>
	public static ReachBox InteriorOf(ShoreZone zone) =>new ReachBox(zone.MinX+1,zone.MinZ+1,zone.MinX+64-1f,zone.MinZ+64-1f);
	/// <summary>The 64-metre square a zone spans, edge to edge.</summary>
	public static ReachBox BoxOf(ShoreZone zone) =>new ReachBox(zone.MinX,zone.MinZ,zone.MinX+64,zone.MinZ+64);
	static float DistanceSq(ReachBox box,float x,float z){
		// Zero on any axis where the point lies within the box's span.
		float dx=Math.Max(0,Math.Max(box.MinX-x,x-box.MaxX));
		float dz=Math.Max(0,Math.Max(box.MinZ-z,z-box.MaxZ));
		return dx*dx+dz*dz;
	}
	/// <summary>The empty scope — a world with no waterlogged plan.</summary>
	public static DerivationScope Empty {
		// Ocean level 0, no components and MaxMargin 0.
		get;
	} =new DerivationScope(0);
	/// <summary>One connected group of waterlogged plans.</summary>
	public sealed class Component {
		internal Component(int index,List<PlanDocument> members,ReachBox[] boxes,ulong key,float margin){
			this.Index=index;this.Members=members;this.Boxes=boxes;this.Key=key;this.Margin=margin;
			var bounds=ReachBox.Empty;foreach(var b in boxes)bounds=bounds.Union(b);
			this.Bounds=bounds;
		}
		public int Index {
			get;
		}
		public IReadOnlyList<PlanDocument> Members {
			get;
		}
		/// <summary>The parts' own reaches — one per member.</summary>
		public IReadOnlyList<ReachBox> Boxes {
			get;
		}
		public ReachBox Bounds {
			get;
		}
		/// <summary>See <see cref="DerivationScope.ContentKey"/>.</summary>
		public ulong Key {
			get;
		}
		public float Margin {
			get;
		}
	}
}
/// <summary>What one derived world is asked for: foci, changed areas and plans, each expanding to the
/// components they reach.</summary>
public sealed class DerivationWants {
	/// <summary>A point of interest and the radius around it.</summary>
	public readonly struct Focus {
		public Focus(float x,float z,float radius){this.X=x;this.Z=z;this.Radius=radius;}
		public float X {
			get;
		}
		public float Z {
			get;
		}
		public float Radius {
			get;
		}
	}
	public List<Focus> Foci {
		get;
	} =new List<Focus>();
	/// <summary>Extra distance (metres) within which an already derived component is kept.</summary>
	public float KeepMargin {
		get;set;
	}
	/// <summary>Changed ground: every component an area's <em>settled</em> form can meet is required.</summary>
	public List<ReachBox> Areas {
		get;
	} =new List<ReachBox>();
	public List<Guid> Plans {
		get;
	} =new List<Guid>();
}
/// <summary>Bounded parts in a uniform grid, so "which parts could a box meet" is a few cells and the
/// candidate parts.  A part unbounded in x or z, or very large, sits in a side list every lookup scans.</summary>
internal sealed class ReachGrid {
	const float Cell=256f;
	readonly Dictionary<long,List<(int Owner,int Part)>> cells=new Dictionary<long,List<(int,int)>>();
	readonly List<(int Owner,int Part)> everywhere=new List<(int,int)>();
	readonly List<ReachBox> boxes=new List<ReachBox>();
	/// <summary>
	/// Filled in step with cells. Cells feed Visit with (owner, part); indices feed AnyMeets with
	/// positions in boxes.
	/// </summary>
	readonly Dictionary<long,List<int>> indices=new Dictionary<long,List<int>>();
	readonly List<int> everywhereIndices=new List<int>();
	public int Count {
		get;
		private set;
	}
	public void Insert(int owner,int part,ReachBox box){
		// Empty boxes are neither stored nor counted.
		if(box.IsEmpty)return;Count++;
		int local=boxes.Count;boxes.Add(box);
		// Very wide or unbounded parts go to the side list. This keeps every bucketed part to at
		// most 65 cells per axis.
		if(Unbounded(box)||box.MaxX-box.MinX>16384||box.MaxZ-box.MinZ>16384){
			everywhere.Add((owner,part));everywhereIndices.Add(local);return;
		}
		Range(box,out var x0,out var z0,out var x1,out var z1);
		for(int z=z0;z<=z1;z++)for(int x=x0;x<=x1;x++){
			// Packs z into the high 32 bits and x into the low 32. Casting x to uint first keeps a
			// negative x from sign-extending over z. Example: x = -1, z = 0 gives
			// 0x00000000FFFFFFFF.
			long key=((long)z<<32)^(uint)x;
			if(!cells.TryGetValue(key,out var list))cells.Add(key,list=new List<(int,int)>(2));
			list.Add((owner,part));
			if(!indices.TryGetValue(key,out var idx))indices.Add(key,idx=new List<int>(2));
			idx.Add(local);
		}
	}
	/// <summary>Whether any part's own reach meets this box.</summary>
	public bool AnyMeets(ReachBox query){
		foreach(var li in everywhereIndices)if(boxes[li].Meets(query))return true;
		if(query.IsEmpty||indices.Count==0)return false;
		if(Unbounded(query)){
			// An unbounded query scans every stored box, side-list ones included.
			for(int i=0;i<boxes.Count;i++)if(boxes[i].Meets(query))return true;
			return false;
		}
		Range(query,out var x0,out var z0,out var x1,out var z1);
		for(int z=z0;z<=z1;z++)for(int x=x0;x<=x1;x++)
			if(indices.TryGetValue(((long)z<<32)^(uint)x,out var idx))
				foreach(var li in idx)if(boxes[li].Meets(query))return true;
		return false;
	}
	public void Visit(ReachBox query,Action<int,int> visit){
		// Side-list parts are reported for every query, even an empty one, so callers must make
		// the exact test.
		foreach(var p in everywhere)visit(p.Owner,p.Part);
		if(query.IsEmpty||cells.Count==0)return;
		// A part spanning several cells is visited once per cell.
		if(Unbounded(query)){foreach(var list in cells.Values)foreach(var p in list)visit(p.Owner,p.Part);return;}
		Range(query,out var x0,out var z0,out var x1,out var z1);
		for(int z=z0;z<=z1;z++)for(int x=x0;x<=x1;x++)
			if(cells.TryGetValue(((long)z<<32)^(uint)x,out var list))foreach(var p in list)visit(p.Owner,p.Part);
	}
	static bool Unbounded(ReachBox box) =>
		float.IsInfinity(box.MinX)||float.IsInfinity(box.MaxX)||float.IsInfinity(box.MinZ)||float.IsInfinity(box.MaxZ);
	static void Range(ReachBox box,out int x0,out int z0,out int x1,out int z1){
		// Uses Floor rather than truncation, so -1 falls in cell -1, not cell 0.
		x0=(int)Math.Floor(box.MinX/Cell);z0=(int)Math.Floor(box.MinZ/Cell);
		x1=(int)Math.Floor(box.MaxX/Cell);z1=(int)Math.Floor(box.MaxZ/Cell);
	}
}
}
