/*
 * Turns parametric primitives (box, plane, sphere, torus, cylinder, cone) into polygon scene
 * objects. Each Create method takes the object's first reference chunk and reads its float
 * parameters through ReadParams, or the sphere's own fallback. It generates a mesh with Builder,
 * names it and applies the material in NewPrimitive, then applies the node matrix in Finish. Box
 * and cylinder become an empty object when they have no reference; missing data elsewhere throws
 * PyError.
 */
using System.Buffers.Binary;

namespace Ralmetec.MaxReader;

// Geometric primitives. Primitives are stored as parametric data; we
// regenerate equivalent polygon meshes.
internal static class Primitives
	{
	private static T At<T>(IReadOnlyList<T> list, int i)
		{
		// Comparing as unsigned makes a negative i fail the same check as one past the end.
		if((uint)i >= (uint)list.Count) throw new PyError("IndexError: list index out of range");
		return list[i];
		}

	private static double LastFloat(Chunk v)
		{
		// The float is read from the last four bytes of the chunk's data.
		ReadOnlySpan<byte> d = Py.Bytes(v);
		return Py.Float(d, d.Length - 4);
		}

	private static double SubFloat(Chunk v)
		{
		// The float comes from offset 0 of the first child with id 256 and throws when no such
		// child exists.
		return Py.Float(Py.Bytes(v.GetFirst(256) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'data'")), 0);
		}

	// Raw little-endian float at offset 15 of the chunk data.
	private static double BoxData(Chunk v)
		{
		ReadOnlySpan<byte> d = Py.Bytes(v);
		if(d.Length < 19) throw new PyError("struct.error: unpack_from requires a buffer of at least 19 bytes");
		return BinaryPrimitives.ReadSingleLittleEndian(d[15..]);
		}

	// Parameter reading with an old-style/new-style fallback chain.
	private static double[] ReadParams(Chunk[] values, int count)  // values = Children of param chunk
		{
		double[] p = new double[count];
		// Three layouts are tried. If values[1] is longer than 11, parameter i is the trailing
		// float of values[1 + i]. Otherwise it is the 256 sub-chunk of values[2 + i]. Any
		// exception there rereads every parameter from offset 15 of values[1 + i].
		if(Py.Len(At(values, 1)) > 11)
			{
			for(int i = 0; i < count; i++) p[i] = LastFloat(At(values, 1 + i));
			return p;
			}
		try
			{
			for(int i = 0; i < count; i++) p[i] = SubFloat(At(values, 2 + i));
			}
		catch(Exception)
			{
			for(int i = 0; i < count; i++) p[i] = BoxData(At(values, 1 + i));
			}
		return p;
		}

	// --- scene object builders ---

	private static SceneObject NewPrimitive(string blenderName, Chunk node, MeshData mesh, Chunk? mat)
		{
		SceneObject obj = ImportedScene.Add(blenderName, mesh);
		Chunk? nameChunk = node.GetFirst(2402);
		// The default name passed to Add stays unless the node has a 2402 name chunk.
		if(nameChunk != null) ImportedScene.Rename(obj, MaxScene.NameOf(nameChunk));
		Materials.AdjustMaterial(obj, mat);
		return obj;
		}

	private static SceneObject NewEmpty(Chunk node, string display)
		{
		// Unlike NewPrimitive, an empty object requires the name chunk and throws without it.
		SceneObject obj = ImportedScene.Add(MaxScene.NameOf(node.GetFirst(2402) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'data'")), null);
		obj.EmptyDisplay = display;
		return obj;
		}

	// Shared tail: apply the node matrix as a world transform.
	private static List<SceneObject> Finish(SceneObject obj, Chunk? mtx)
		{
		// The node matrix is multiplied onto the left of the object's current world transform.
		ImportedScene.SetWorld(obj, Importer.CreateMatrix(mtx) * obj.World);
		return [obj];
		}

	public static List<SceneObject> CreateBox(Chunk node, Chunk box, Chunk? mat, Chunk? mtx)
		{
		List<Chunk> refs = MaxScene.GetReferences(box);
		SceneObject obj;
		if(refs.Count > 0)
			{
			double[] p = ReadParams((refs[0] ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children, 3);
			double len = p[0], width = p[1], height = p[2];
			// Only the height is made positive; Cube gets width on x, length on y and this height
			// on z.
			double H = height < 0 ? -height : height;
			obj = NewPrimitive("Cube", node, Cube(width, len, H), mat);
			}
		else
			obj = NewEmpty(node, "CUBE");
		return Finish(obj, mtx);
		}

	public static List<SceneObject> CreatePlane(Chunk node, Chunk plane, Chunk? mat, Chunk? mtx)
		{
		double[] p = ReadParams((At(MaxScene.GetReferences(plane), 0) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children, 2);
		double length = p[0], width = p[1];
		return Finish(NewPrimitive("Plane", node, Plane(width, length), mat), mtx);
		}

	public static List<SceneObject> CreateSphere(Chunk node, Chunk sphere, Chunk? mat, Chunk? mtx)
		{
		Chunk[] c = (At(MaxScene.GetReferences(sphere), 0) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children;
		double radius;
		// Same layout test as ReadParams, but the 256 sub-chunk is looked for in c[2] and then
		// c[3], and a failed read falls back to offset 15 of c[1].
		if(Py.Len(At(c, 1)) > 11)
			{
			radius = LastFloat(c[1]);
			}
		else
			{
			Chunk? ch = At(c, 2).GetFirst(256) ?? At(c, 3).GetFirst(256);
			try
				{
				radius = Py.Float(Py.Bytes(ch ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'data'")), 0);
				}
			catch(Exception)
				{
				radius = BoxData(c[1]);
				}
			}
		// A negative radius is clamped to 0, which collapses every vertex onto the origin.
		return Finish(NewPrimitive("Sphere", node, UvSphere(Math.Max(radius, 0), 32, 16), mat), mtx);
		}

	public static List<SceneObject> CreateTorus(Chunk node, Chunk torus, Chunk? mat, Chunk? mtx)
		{
		double[] p = ReadParams((At(MaxScene.GetReferences(torus), 0) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children, 2);
		// p[0] is the major radius and p[1] the minor radius, on a 48 by 12 grid.
		return Finish(NewPrimitive("Torus", node, Torus(p[0], p[1], 48, 12), mat), mtx);
		}

	public static List<SceneObject> CreateCylinder(Chunk node, Chunk cylinder, Chunk? mat, Chunk? mtx)
		{
		List<Chunk> refs = MaxScene.GetReferences(cylinder);
		SceneObject obj;
		if(refs.Count > 0)
			{
			double[] p = ReadParams((refs[0] ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children, 2);
			// Both ends get the same absolute radius, so Cone produces a closed 32-sided cylinder.
			double radius = Math.Abs(p[0]), height = Math.Abs(p[1]);
			obj = NewPrimitive("Cylinder", node, Cone(radius, radius, height, 32), mat);
			}
		else
			obj = NewEmpty(node, "PLAIN_AXES");
		return Finish(obj, mtx);
		}

	public static List<SceneObject> CreateCone(Chunk node, Chunk cone, Chunk? mat, Chunk? mtx)
		{
		double[] p = ReadParams((At(MaxScene.GetReferences(cone), 0) ?? throw new PyError("AttributeError: 'NoneType' object has no attribute 'children'")).Children, 3);
		double height = Math.Abs(p[2]);
		// Radii are clamped at 0, and a zero radius turns that end into a single apex vertex.
		return Finish(NewPrimitive("Cone", node, Cone(Math.Max(p[0], 0), Math.Max(p[1], 0), height, 32), mat), mtx);
		}

	// --- mesh generators ---

	private sealed class Builder
		{
		public readonly List<float> Pos = [];
		/// <summary>
		/// A face spans Corners[Start[f]] up to Corners[Start[f + 1]]; Build appends the final end
		/// marker.
		/// </summary>
		public readonly List<int> Start = [];    // N+1 face boundaries
		public readonly List<int> Corners = [];
		public readonly List<float> Uv = [];     // 2 per corner

		public int Vert(double x, double y, double z)
			{
			Pos.Add((float)x); Pos.Add((float)y); Pos.Add((float)z);
			return Pos.Count / 3 - 1;
			}

		/// <summary>
		/// uv must hold two numbers per corner, in the same order as verts.
		/// </summary>
		public void Face(int[] verts, double[] uv)
			{
			Start.Add(Corners.Count);
			Corners.AddRange(verts);
			foreach(double u in uv) Uv.Add((float)u);
			}

		public MeshData Build()
			{
			Start.Add(Corners.Count);
			return new MeshData
				{
				Positions = [.. Pos],
				FaceStart = [.. Start],
				Corners = [.. Corners],
				Uv = [.. Uv],
				CornerUv = Enumerable.Range(0, Corners.Count).ToArray()
				};
			}
		}

	private static MeshData Cube(double w, double l, double h)
		{
		Builder b = new();
		// Corners of a cube from -1 to 1, halved and scaled, so the box is centred on the origin.
		int[,] v = { { -1, -1, -1 }, { -1, -1, 1 }, { -1, 1, -1 }, { -1, 1, 1 },
			{ 1, -1, -1 }, { 1, -1, 1 }, { 1, 1, -1 }, { 1, 1, 1 } };
		for(int i = 0; i < 8; i++) b.Vert(v[i, 0] * 0.5 * w, v[i, 1] * 0.5 * l, v[i, 2] * 0.5 * h);
		int[][] faces =
			[
			[0, 1, 3, 2], [2, 3, 7, 6], [6, 7, 5, 4],
			[4, 5, 1, 0], [2, 6, 4, 0], [7, 3, 1, 5]
			];
		// UVs walk a 0.25-step cross pattern over the texture square.
		double u = 0.375, V = 0;
		// Each face's quad starts at (u, V) and steps right, up, then left. The first four faces
		// stack in the u = 0.375 column at V = 0, 0.25, 0.5 and 0.75. The fifth moves to (0.125,
		// 0.5) and the sixth to (0.625, 0.5).
		foreach(int[] f in faces)
			{
			double[] uv = new double[8];
			for(int i = 0; i < 4; i++)
				{
				uv[2 * i] = u; uv[2 * i + 1] = V;
				switch(i)
					{
					case 0: u += 0.25; break;
					case 1: V += 0.25; break;
					case 2: u -= 0.25; break;
					case 3: V -= 0.25; break;
					}
				}
			b.Face(f, uv);
			if(V >= 0.75 && u > 0.125) { u = 0.125; V = 0.5; }
			else if(u <= 0.125) { u = 0.625; V = 0.5; }
			else V += 0.25;
			}
		return b.Build();
		}

	private static MeshData Plane(double w, double l)
		{
		Builder b = new();
		// Listed so that face [0, 1, 3, 2] goes counterclockwise as seen from +z.
		b.Vert(-0.5 * w, -0.5 * l, 0);
		b.Vert(0.5 * w, -0.5 * l, 0);
		b.Vert(-0.5 * w, 0.5 * l, 0);
		b.Vert(0.5 * w, 0.5 * l, 0);
		b.Face([0, 1, 3, 2], [0, 0, 1, 0, 1, 1, 0, 1]);
		return b.Build();
		}

	private static MeshData UvSphere(double r, int segs, int rings)
		{
		Builder b = new();
		// This pole sits at +r and the last one at -r, with rings - 1 rings of segs vertices
		// between them; 32 by 16 gives 2 + 15 * 32 = 482 vertices.
		int bottom = b.Vert(0, 0, r);
		int[,] grid = new int[rings - 1, segs];
		for(int ring = 1; ring < rings; ring++)
			{
			double phi = Math.PI * ring / rings;
			for(int s = 0; s < segs; s++)
				{
				double th = 2 * Math.PI * s / segs;
				grid[ring - 1, s] = b.Vert(r * Math.Sin(phi) * Math.Sin(th), r * Math.Sin(phi) * Math.Cos(th), r * Math.Cos(phi));
				}
			}
		int top = b.Vert(0, 0, -r);
		// Triangle fan to the first ring, quads between neighbouring rings, then a fan from the
		// last ring to the other pole.
		for(int s = 0; s < segs; s++)
			{
			int s_ = (s + 1) % segs;
			double us = (double)s / segs, us_ = (double)(s + 1) / segs, uc = (s + 0.5) / segs;
			double vc = 1.0 - 1.0 / rings;
			b.Face([bottom, grid[0, s_], grid[0, s]], [uc, 1, us_, vc, us, vc]);
			}
		for(int ring = 0; ring < rings - 2; ring++)
			for(int s = 0; s < segs; s++)
				{
				int s_ = (s + 1) % segs;
				double us = (double)s / segs, us_ = (double)(s + 1) / segs;
				double v1 = 1 - (ring + 1.0) / rings, v2 = 1 - (ring + 2.0) / rings;
				b.Face([grid[ring, s], grid[ring, s_], grid[ring + 1, s_], grid[ring + 1, s]],
					[us, v1, us_, v1, us_, v2, us, v2]);
				}
		for(int s = 0; s < segs; s++)
			{
			int s_ = (s + 1) % segs;
			double us = (double)s / segs, us_ = (double)(s + 1) / segs, uc = (s + 0.5) / segs;
			double vc = 1.0 / rings;
			b.Face([top, grid[rings - 2, s], grid[rings - 2, s_]], [uc, 0, us, vc, us_, vc]);
			}
		return b.Build();
		}

	private static MeshData Cone(double r1, double r2, double depth, int segs)
		{
		Builder b = new();
		// The mesh is centred on z = 0; a non-positive radius puts one apex vertex at that end
		// instead of a ring.
		double z1 = -depth / 2, z2 = depth / 2;
		int[] t1 = new int[segs], t2 = new int[segs];
		int c1 = -1, c2 = -1;
		if(r1 > 0)
			for(int i = 0; i < segs; i++)
				{
				double th = 2 * Math.PI * i / segs;
				t1[i] = b.Vert(-r1 * Math.Sin(th), r1 * Math.Cos(th), z1);
				}
		else c1 = b.Vert(0, 0, z1);
		if(r2 > 0)
			for(int i = 0; i < segs; i++)
				{
				double th = 2 * Math.PI * i / segs;
				t2[i] = b.Vert(-r2 * Math.Sin(th), r2 * Math.Cos(th), z2);
				}
		else c2 = b.Vert(0, 0, z2);
		// With both radii non-positive only the two apex vertices exist and no faces are made.
		if(r1 <= 0 && r2 <= 0) return b.Build();

		for(int s = 0; s < segs; s++)
			{
			int s_ = (s + 1) % segs;
			double us = (double)s / segs, us_ = (double)(s + 1) / segs, uc = (s + 0.5) / segs;
			// Side faces use the upper half of the texture (V 0.5 to 1), and a triangle replaces
			// the quad at an apex end.
			if(r1 > 0 && r2 > 0)
				b.Face([t1[s], t1[s_], t2[s_], t2[s]], [us, 0.5, us_, 0.5, us_, 1, us, 1]);
			else if(r2 <= 0)
				b.Face([t1[s], t1[s_], c2], [us, 0.5, us_, 0.5, uc, 1]);
			else
				b.Face([c1, t2[s_], t2[s]], [uc, 0.5, us_, 1, us, 1]);
			}
		// The caps map to circles of radius 0.24 centred at (0.25, 0.25) for the top and (0.75,
		// 0.25) for the bottom in the texture's lower half.
		if(r2 > 0)  // top cap
			{
			int[] idx = t2;
			double[] tex = new double[2 * segs];
			for(int s = 0; s < segs; s++)
				{
				double th = 2 * Math.PI * s / segs;
				tex[2 * s] = 0.25 - 0.24 * Math.Sin(th);
				tex[2 * s + 1] = 0.25 + 0.24 * Math.Cos(th);
				}
			b.Face(idx, tex);
			}
		if(r1 > 0)  // bottom cap, reversed order
			{
			int[] idx = new int[segs];
			double[] tex = new double[2 * segs];
			for(int s = 0; s < segs; s++)
				{
				// The bottom ring is walked backwards so that cap winds opposite to the top one.
				int src = segs - 1 - s;
				double th = 2 * Math.PI * src / segs;
				idx[s] = t1[src];
				tex[2 * s] = 0.75 - 0.24 * Math.Sin(th);
				tex[2 * s + 1] = 0.25 + 0.24 * Math.Cos(th);
				}
			b.Face(idx, tex);
			}
		return b.Build();
		}

	private static MeshData Torus(double majorRad, double minorRad, int majorSeg, int minorSeg)
		{
		Builder b = new();
		// Vertex index iv equals maj * minorSeg + min, and each quad joins the next minor step and
		// the next major ring, wrapped modulo n.
		int n = majorSeg * minorSeg;
		List<int[]> faces = [];
		int iv = 0;
		for(int maj = 0; maj < majorSeg; maj++)
			{
			double u = 2 * Math.PI * maj / majorSeg;
			double cu = Math.Cos(u), su = Math.Sin(u);
			for(int min = 0; min < minorSeg; min++)
				{
				double v = 2 * Math.PI * min / minorSeg;
				double mr = majorRad + Math.Cos(v) * minorRad;
				b.Vert(cu * mr, su * mr, Math.Sin(v) * minorRad);
				int i1, i2, i3;
				if(min + 1 == minorSeg)
					{
					// At the last minor step the neighbour wraps to the ring's first vertex; for
					// 48 by 12 at iv 575 this gives i1 564, i2 11 and i3 0.
					i1 = maj * minorSeg;  i2 = iv + minorSeg;  i3 = i1 + minorSeg;
					}
				else
					{
					i1 = iv + 1;  i2 = iv + minorSeg;  i3 = i2 + 1;
					}
				if(i1 >= n) i1 -= n;
				if(i2 >= n) i2 -= n;
				if(i3 >= n) i3 -= n;
				faces.Add([iv, i2, i3, i1]);
				iv++;
				}
			}
		double fw = 1.0 / majorSeg, fh = 1.0 / minorSeg;
		// Each face gets a tile of fw by fh; once a coordinate passes endw or endh it has 1
		// subtracted, so the grid wraps around the texture.
		double startw = 0.5 + 0.5 % fw, starth = 0.5 + 0.5 % fh;
		double endw = 1.0 - fw / 2, endh = 1.0 - fh / 2;
		int vi = 0;
		double tw = startw, w2 = tw + fw;
		for(int maj = 0; maj < majorSeg; maj++)
			{
			double th = starth, h2 = th + fh;
			for(int min = 0; min < minorSeg; min++)
				{
				b.Face(faces[vi], [tw, th, w2, th, w2, h2, tw, h2]);
				th = h2 > endh ? h2 - 1 : h2;
				h2 = th + fh;
				vi++;
				}
			tw = w2 > endw ? w2 - 1 : w2;
			w2 = tw + fw;
			}
		return b.Build();
		}
	}
