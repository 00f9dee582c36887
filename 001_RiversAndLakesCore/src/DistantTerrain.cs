using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core{/// <summary>The distant terrain's carving — the shared rules for combining a zone's raw heights with
/// its LOD detail, sampling cell centres, and building a LOD tile's per-vertex deltas.
///
/// A height is <c>raw + delta</c> when a zone has LOD detail, else the raw the terrain wrote.  A zone is
/// 64 × 64 cells, 65 × 65 vertices.</summary>
public static class DistantTerrain {
	/// <summary>One zone's edge, in cells.</summary>
	public const int Cells=64;
	/// <summary>The widest host window.  An odd width keeps a cell at the centre.</summary>
	public const int MaxWindow=33;
	/// <summary>Combine a zone's raw heights with its LOD detail (raw + delta), or pass the raw
	/// through when there is no delta for the zone.</summary>
	public static float[] Heights(float[] raw,float[] delta){
		if(raw==null)throw new ArgumentNullException(nameof(raw));
		// 4225 is 65 × 65.
		if(raw.Length!=4225)throw new ArgumentException("not a zone's 65 × 65 vertices",nameof(raw));
		if(delta!=null&&delta.Length!=4225)throw new ArgumentException("not a zone's 65 × 65 vertices",nameof(delta));
		var heights=new float[4225];
		for(int i=0;i<heights.Length;i++)heights[i]=delta==null?raw[i]:raw[i]+delta[i];
		return heights;
	}
	/// <summary>The height at every cell's centre, interpolated bilinearly from its four corners.</summary>
	public static float[] CellCentres(float[] heights){
		if(heights==null)throw new ArgumentNullException(nameof(heights));
		if(heights.Length!=4225)throw new ArgumentException("not a zone's 65 × 65 vertices",nameof(heights));
		var centres=new float[Cells*Cells];
		for(int z=0;z<Cells;z++)for(int x=0;x<Cells;x++){
			float c00=heights[z*65+x],c10=heights[z*65+x+1],c01=heights[(z+1)*65+x],c11=heights[(z+1)*65+x+1];
			float midZ0=c00+(c10-c00)*0.5f,midZ1=c01+(c11-c01)*0.5f;
			// Equals the mean of the four corners. Example: corners 0, 2, 4, 6 give 3.
			centres[z*Cells+x]=midZ0+(midZ1-midZ0)*0.5f;
		}
		return centres;
	}
	/// <summary>World coordinate of one vertex in a square window centred on the camera.</summary>
	public static float VertexCoordinate(float centre,int width,float scale,int index)=>(float)(centre+width*scale*-0.5f+(double)index*scale);
	/// <summary>One LOD tile's per-vertex delta: the deepest zone delta within reach of each vertex, or,
	/// where none within reach is negative, the delta at the nearest whole-metre vertex.  Vertices over
	/// zones without detail stay zero; <c>null</c> when no vertex has a non-zero delta.</summary>
	public static float[] LodDeltas(float centreX,float centreZ,int width,float scale,Func<ShoreZone,float[]> zoneDelta){
		if(zoneDelta==null)throw new ArgumentNullException(nameof(zoneDelta));
		if(width<=0)throw new ArgumentOutOfRangeException(nameof(width));
		if(!(scale>0))throw new ArgumentOutOfRangeException(nameof(scale));
		var verts=width+1;
		var deltas=new Dictionary<ShoreZone,float[]>();
		// Caches per zone, null results included, so zoneDelta runs at most once per zone.
		float[] DeltaOf(ShoreZone zone){
			if(!deltas.TryGetValue(zone,out var d)){
				d=zoneDelta(zone);
				if(d!=null&&d.Length!=4225)throw new ArgumentException($"zone {zone}'s delta is not 65 × 65",nameof(zoneDelta));
				deltas.Add(zone,d);
			}
			return d;
		}
		float At(int ax,int ay){
			var zone=new ShoreZone(ZoneOf(ax),ZoneOf(ay));
			var d=DeltaOf(zone);
			return d==null?0:d[(ay-zone.MinZ)*65+(ax-zone.MinX)];
		}
		// Half the vertex spacing, capped at 16 metres: each tile vertex looks at whole-metre
		// vertices this far around it. Example: scale 8 gives ±4 metres.
		float reach=Math.Min(scale*0.5f,16f);
		float[] tile=null;
		for(int ay=0;ay<verts;ay++){
			float fz=VertexCoordinate(centreZ,width,scale,ay);
			// This range can be empty (a0 > a1) when reach is under half a metre. The vertex then
			// takes the nearest whole-metre delta.
			int a0=(int)Math.Ceiling(fz-reach),a1=(int)Math.Floor(fz+reach);
			for(int ax=0;ax<verts;ax++){
				float fx=VertexCoordinate(centreX,width,scale,ax);
				int b0=(int)Math.Ceiling(fx-reach),b1=(int)Math.Floor(fx+reach);
				float deepest=0;bool any=false;
				for(int tz=ZoneOf(a0);tz<=ZoneOf(a1);tz++)for(int tx=ZoneOf(b0);tx<=ZoneOf(b1);tx++){
					var zone=new ShoreZone(tx,tz);
					var d=DeltaOf(zone);if(d==null)continue;
					// Set by any zone with detail in range, even when its window holds no vertex.
					any=true;
					// Capped at index 63, so column and row 64 are never read. Each whole-metre
					// vertex comes from the zone ZoneOf assigns it.
					int x0=Math.Max(b0,zone.MinX)-zone.MinX,x1=Math.Min(b1,zone.MinX+Cells-1)-zone.MinX;
					int w0=Math.Max(a0,zone.MinZ)-zone.MinZ,w1=Math.Min(a1,zone.MinZ+Cells-1)-zone.MinZ;
					for(int w=w0;w<=w1;w++){
						int o=w*65;
						for(int x=x0;x<=x1;x++){
							float e=d[o+x];
							if(e<deepest)deepest=e;
						}
					}
				}
				if(!any)continue;
				// A negative delta wins. Otherwise the delta at the nearest whole-metre vertex is
				// used, with halves rounding up, and it may be positive.
				float value=deepest<0?deepest:At((int)Math.Floor(fx+0.5f),(int)Math.Floor(fz+0.5f));
				if(value!=0){
					tile=tile??new float[verts*verts];
					tile[ay*verts+ax]=value;
				}
			}
		}
		return tile;}
/// <summary>
/// Zone k holds whole-metre vertices 64k-32 to 64k+31. Example: 31 is in zone 0, 32 in zone 1, and
/// -33 in zone -1.
/// </summary>
static int ZoneOf(int v)=>FloorDiv(v+32,Cells);
static int FloorDiv(int value,int divisor){
	int q=value/divisor;
	// C# division truncates toward zero, so the quotient steps down when the signs differ and
	// there is a remainder. Example: -1/64 is 0, giving -1.
	return value%divisor==0||(value<0)==(divisor<0)?q:q-1;}
}
}
