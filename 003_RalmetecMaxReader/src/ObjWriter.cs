/*
 * Writes meshes to one OBJ file plus a sibling MTL file. For each mesh it maps face material slots
 * to shared MTL entries, bakes the pivot into local positions, and writes world-space positions,
 * UVs and normals. It then writes the faces grouped by material. Vertex and UV offsets accumulate
 * across meshes because OBJ indices are file-wide. MTL entries are collected during the OBJ pass
 * and written after the OBJ file closes, so the MTL file holds only materials that some face uses,
 * and the summary counters are updated per mesh and per entry.
 */
namespace Ralmetec.MaxReader;


/// <summary>The Wavefront OBJ/MTL exporter.
/// Vertex positions are raw 3ds Max units, Z up, no axis remapping, no smoothing groups.</summary>
internal static class ObjWriter
{
    private sealed class MtlEntry
    {
        public string Name = "";
        /// <summary>
        /// A null Source makes the MTL block use the default grey and no alpha or texture.
        /// </summary>
        public SceneMaterial? Source;          // null for the neutral placeholder
    }

    /// <summary>Sanitise a name for OBJ/MTL identifiers: whitespace and control characters become
    /// underscores (keeps names token-safe).</summary>
    private static string Safe(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
            sb.Append(char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c);
        // Each offending character is replaced one for one; an empty name becomes a single
        // underscore.
        return sb.Length > 0 ? sb.ToString() : "_";
    }

    public static void Write(string objPath, List<SceneObject> meshes, Summary summary)
    {
        string objFull = Path.GetFullPath(objPath);
        // The MTL file sits beside the OBJ with the same base name, and mtllib names it by file
        // name only, so the reference is relative to the OBJ.
        string mtlFull = Path.ChangeExtension(objFull, ".mtl");
        string mtlName = Path.GetFileName(mtlFull);

        // ---- the MTL entries --------------------------------------------------------
        // Distinct materials keep their OWN name; a scene sharing one material across many meshes
        // still yields one MTL entry.
        var entries = new List<MtlEntry>();
        // Reference equality means that two distinct SceneMaterial objects with identical contents
        // still get separate entries.
        var byMaterial = new Dictionary<SceneMaterial, MtlEntry>(ReferenceEqualityComparer.Instance);
        var usedNames = new HashSet<string>(StringComparer.Ordinal);

        MtlEntry Entry(SceneMaterial? source, string name)
        {
            // Materials are keyed by reference, so one shared SceneMaterial gives one MTL entry
            // whatever its name.
            if (source != null && byMaterial.TryGetValue(source, out var existing)) return existing;
            // two materials sharing a name must not merge into one MTL newmtl block —
            // sanitise, then suffix colliding names
            string baseName = Safe(name);
            string candidate = baseName;
            // Add fails on a collision, so suffixes count up from 2. For example, two materials
            // both named "Red Paint" become Red_Paint and Red_Paint_2, and collisions with the
            // implicit mesh-named entries are caught the same way.
            for (int n = 2; !usedNames.Add(candidate); n++)
                candidate = $"{baseName}_{n}";
            var e = new MtlEntry { Name = candidate, Source = source };
            entries.Add(e);
            if (source != null) byMaterial[source] = e;
            return e;
        }

        using (var os = new Utf8Out(objFull))
        {

            os.Text("# Ralmetec.MaxReader (port of io_scene_max 1.9.2), raw 3ds Max units, Z up\n");
            os.Text("mtllib " + mtlName + "\n");

            // These hold the 0-based positions of this mesh's first v and vt lines within the
            // whole file.
            int vBase = 0;   // 0-based global vertex index accumulator
            int vtBase = 0;

            foreach (var mesh in meshes)
            {
                var m = mesh.Mesh;
                string meshName = Safe(mesh.Name);

                int faceCount = m.FaceCount;

                // material array per mesh. A mesh with neither a multi material nor slots gets ONE
                // entry lazily created from its name.
                var meshOrder = new List<MtlEntry>();
                var entryRank = new Dictionary<MtlEntry, int>(ReferenceEqualityComparer.Instance);
                // Maps each distinct slot to its rank so every slot is resolved once per mesh;
                // without FaceMat every face uses slot 0.
                var slotRank = new Dictionary<int, int>();
                var faceToMeshEntry = new int[faceCount];
                MtlEntry? implicitEntry = null;

                for (int f = 0; f < faceCount; f++)
                {
                    int slot = m.FaceMat != null ? m.FaceMat[f] : 0;
                    if (!slotRank.TryGetValue(slot, out int rank))
                    {
                        MtlEntry src;
                        if (mesh.Multi != null)
                        {
                            // Resolve always returns a material, using a placeholder when
                            // unresolved, so every face gets an entry.
                            var resolved = mesh.Multi.Resolve(slot);
                            src = Entry(resolved, resolved.Name);
                        }
                        else if (mesh.Slots.Count > 0)
                        {
                            // Out-of-range slots are clamped, for example slot 7 with 3 slots uses
                            // the last slot and a negative slot uses the first.
                            var resolved = mesh.Slots[Math.Clamp(slot, 0, mesh.Slots.Count - 1)];
                            src = Entry(resolved, resolved.Name);
                        }
                        else
                        {
                            // There is at most one implicit entry per mesh, named after the mesh
                            // and without a Source.
                            implicitEntry ??= Entry(null, mesh.Name);
                            src = implicitEntry;
                        }
                        // Different slots that resolve to the same entry share a rank. For
                        // example, FaceMat [3, 1, 3] with two distinct materials gives ranks 0, 1,
                        // 0.
                        if (!entryRank.TryGetValue(src, out rank))
                        {
                            rank = meshOrder.Count;
                            meshOrder.Add(src);
                            entryRank[src] = rank;
                        }
                        slotRank[slot] = rank;
                    }
                    faceToMeshEntry[f] = rank;
                }

                // ---- vertices -- object-local positions, pivot baked in ---------
                Mat4 objWorld = ImportedScene.Evaluated(mesh);          // world
                var pivot = mesh.Pivot ?? Mat4.Identity();
                int nv = m.Positions.Length / 3;
                double[] objLocal = new double[nv * 3];               // local space, pivot-corrected
                for (int k = 0; k < nv; k++)
                {
                    double lx = m.Positions[3*k], ly = m.Positions[3*k + 1], lz = m.Positions[3*k + 2];
                    for (int r = 0; r < 3; r++)
                        objLocal[3*k + r] = (float)(pivot[r,0]*lx + pivot[r,1]*ly + pivot[r,2]*lz + pivot[r,3]);
                }

                // vertex normals in local space
                double[] objNormals = VertexNormals(objLocal, m);

                os.Text($"o {meshName}\ng {meshName}\n");

                // v lines — world positions
                for (int k = 0; k < nv; k++)
                {
                    double lx = objLocal[3*k], ly = objLocal[3*k+1], lz = objLocal[3*k+2];
                    // Treats the local point as a column vector with the translation in column 3
                    // of the object matrix.
                    double wx = objWorld[0,0]*lx + objWorld[0,1]*ly + objWorld[0,2]*lz + objWorld[0,3];
                    double wy = objWorld[1,0]*lx + objWorld[1,1]*ly + objWorld[1,2]*lz + objWorld[1,3];
                    double wz = objWorld[2,0]*lx + objWorld[2,1]*ly + objWorld[2,2]*lz + objWorld[2,3];
                    os.Text("v "); os.Float((float)wx); os.Byte(0x20);
                    os.Float((float)wy); os.Byte(0x20); os.Float((float)wz); os.Byte(0x0A);
                }

                // vt lines
                bool hasUv = m.Uv != null && m.CornerUv != null;
                // UVs are written only when both the UV and corner-UV arrays exist; otherwise face
                // corners come out as v//vn.
                if (hasUv)
                {
                    for (int k = 0; k < m.Uv.Length; k += 2)
                    {
                        os.Text("vt "); os.Float(m.Uv[k]); os.Byte(0x20);
                        os.Float(m.Uv[k + 1]); os.Byte(0x0A);
                    }
                }

                // vn lines — rotate local normals to world via inverse-transpose of object matrix
                Mat4 normalMat = objWorld.Inverse();
                for (int k = 0; k < nv; k++)
                {
                    double ln_x = objNormals[3*k], ln_y = objNormals[3*k+1], ln_z = objNormals[3*k+2];
                    // Indexing [j,i] reads the transpose of the inverse, which keeps normals
                    // perpendicular under non-uniform scale.
                    double wx = normalMat[0,0]*ln_x + normalMat[1,0]*ln_y + normalMat[2,0]*ln_z;
                    double wy = normalMat[0,1]*ln_x + normalMat[1,1]*ln_y + normalMat[2,1]*ln_z;
                    double wz = normalMat[0,2]*ln_x + normalMat[1,2]*ln_y + normalMat[2,2]*ln_z;
                    double len = Math.Sqrt(wx*wx + wy*wy + wz*wz);
                    // A normal that collapses to zero length is written as +Z so that each vn line
                    // stays valid.
                    if (len > 0) { wx /= len; wy /= len; wz /= len;
                    } else { wx = 0; wy = 0; wz = 1; }
                    os.Text("vn "); os.Float((float)wx); os.Byte(0x20);
                    os.Float((float)wy); os.Byte(0x20); os.Float((float)wz); os.Byte(0x0A);
                }

                // face reversal — negative determinant of the object matrix's 3x3 part
                bool invert = objWorld.Det3() < 0;

                // face groups — group faces by usemtl preserving face order; corners are
                // reversed when the object matrix mirrors
                int entryCount = meshOrder.Count;
                var groupStart = new int[entryCount + 1];
                // Counting sort by rank: count the faces per rank, prefix-sum the counts into
                // start offsets, then place faces stably. For example, ranks [1, 0, 1, 0] give
                // counts [0, 2, 2], offsets [0, 2, 4] and order [1, 3, 0, 2].
                for (int f = 0; f < faceCount; f++) groupStart[faceToMeshEntry[f] + 1]++;
                for (int e = 0; e < entryCount; e++) groupStart[e + 1] += groupStart[e];
                var order = new int[faceCount];
                for (int f = 0; f < faceCount; f++) order[groupStart[faceToMeshEntry[f]]++] = f;

                int lastEntry = -1;
                foreach (int f in order)
                {
                    // Because faces are sorted by rank, usemtl is written once per entry used by
                    // this mesh.
                    if (faceToMeshEntry[f] != lastEntry)
                    {
                        lastEntry = faceToMeshEntry[f];
                        os.Text($"usemtl {meshOrder[lastEntry].Name}\n");
                    }
                    os.Byte(0x66);  // 'f'
                    // FaceStart holds offsets into Corners, so face f spans FaceStart[f] up to
                    // FaceStart[f+1]; mirrored objects read the corners backwards to keep the
                    // outward winding.
                    int cs = m.FaceStart[f], ce = m.FaceStart[f + 1];
                    int n = ce - cs;
                    for (int ci = 0; ci < n; ci++)
                    {
                        int cidx = invert ? ce - 1 - ci : cs + ci;
                        // The vn index equals the v index because each vertex has exactly one
                        // normal. For example, with 8 vertices from earlier meshes, corner vertex
                        // 0 becomes 9.
                        int vi = vBase + m.Corners[cidx] + 1;  // 1-based OBJ indices
                        os.Byte(0x20);
                        os.Int(vi);
                        os.Byte(0x2F);
                        if (hasUv) os.Int(vtBase + m.CornerUv![cidx] + 1);
                        os.Byte(0x2F);
                        os.Int(vi);
                    }
                    os.Byte(0x0A);
                }

                // Advancing the offsets only after the faces are written lets the next mesh's
                // indices start past this mesh's lines.
                vBase += nv;
                if (hasUv) vtBase += m.Uv!.Length / 2;
                summary.Meshes++;
                summary.Triangles += m.Triangles;
            }
        }

        // ---- the MTL file -------------------------------------------------------------------------
        using var mo = new Utf8Out(mtlFull);

        mo.Text("# Ralmetec.MaxReader (port of io_scene_max 1.9.2)\n");

        foreach (var e in entries)
        {
            var mat = e.Source;
            // Placeholder entries get a neutral grey of 0.8 for each channel.
            double[] c = mat?.BaseColor ?? new[] { 0.8, 0.8, 0.8 };

            mo.Text($"\nnewmtl {e.Name}\n");
            // Values use the invariant culture with at most six decimals, so the output does not
            // depend on the locale.
            mo.Text(FormattableString.Invariant($"Kd {c[0]:0.######} {c[1]:0.######} {c[2]:0.######}\n"));
            if (mat != null && mat.AlphaKnown) mo.Text(FormattableString.Invariant($"d {mat.Alpha:0.######}\n"));
            if (mat?.MapKd != null) mo.Text("map_Kd " + mat.MapKd + "\n");
            summary.Materials.Add(e.Name);
        }
    }

    /// <summary>Angle-weighted vertex normals in local space; vertices no face uses take their
    /// normalised position.</summary>
    private static double[] VertexNormals(double[] p, MeshData m)
    {
        int nv = p.Length / 3;
        var vn = new double[nv * 3];

        for (int f = 0; f < m.FaceCount; f++)
        {
            int s = m.FaceStart[f], e = m.FaceStart[f + 1]; int c = e - s;
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < c; i++)
            {
                int a = m.Corners[s + i], b = m.Corners[s + (i + 1) % c];
                double ax = p[3*a], ay = p[3*a+1], az = p[3*a+2];
                double bx = p[3*b], by = p[3*b+1], bz = p[3*b+2];
                // Newell's method sums edge terms to give a polygon normal that works for
                // non-planar and concave faces; faces whose normal has zero length are skipped.
                nx += (ay - by) * (az + bz);
                ny += (az - bz) * (ax + bx);
                nz += (ax - bx) * (ay + by);
            }
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len == 0) continue;
            nx /= len; ny /= len; nz /= len;
            for (int i = 0; i < c; i++)
            {
                int a = m.Corners[s + i];
                int prev = m.Corners[s + (i + c - 1) % c], next = m.Corners[s + (i + 1) % c];
                double ex = p[3 * prev] - p[3 * a], ey = p[3 * prev + 1] - p[3 * a + 1], ez = p[3 * prev + 2] - p[3 * a + 2];
                double fx = p[3 * next] - p[3 * a], fy = p[3 * next + 1] - p[3 * a + 1], fz = p[3 * next + 2] - p[3 * a + 2];
                double el = Math.Sqrt(ex * ex + ey * ey + ez * ez), fl = Math.Sqrt(fx * fx + fy * fy + fz * fz);
                // A zero-length edge gives a dot of 0, which counts as a right angle, π/2.
                double dot = el > 0 && fl > 0 ? (ex * fx + ey * fy + ez * fz) / (el * fl) : 0;
                double ang = Math.Acos(Math.Clamp(dot, -1.0, 1.0));
                // Each corner adds the unit face normal weighted by its interior angle in radians,
                // so a square's corner adds about 1.571 times the normal.
                vn[3*a] += nx * ang; vn[3*a+1] += ny * ang; vn[3*a+2] += nz * ang;
            }
        }

        var used = new bool[nv];
        foreach (int pi in m.Corners) used[pi] = true;
        for (int i = 0; i < nv; i++)
        {
            // Vertices that no face references take their normalised position as the normal; a
            // vertex at the origin keeps a zero vector.
            double x = used[i] ? vn[3*i] : p[3*i], y = used[i] ? vn[3*i+1] : p[3*i+1], z = used[i] ? vn[3*i+2] : p[3*i+2];
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len > 0) { vn[3 * i] = x / len; vn[3 * i + 1] = y / len; vn[3 * i + 2] = z / len; }
        }
        return vn;
    }
}
