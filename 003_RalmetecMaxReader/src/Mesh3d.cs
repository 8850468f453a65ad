/*
 * Variable-length index groups are stored flat: IndexLists appends each group's values to Idx and
 * records where it starts in Start. Mesh3d.SetPoints copies every group of Points into Faces and
 * the matching PointGroups entry into Mats, so Points and PointGroups must be assigned first.
 */
using System;
using System.Collections.Generic;

namespace Ralmetec.MaxReader;

/// <summary>
/// A growable array of ints: <c>A</c> holds the items, the first <c>Count</c> of them in use.
/// </summary>
internal sealed class IntList
{
    public void Add(int v)
    {
        // A starts at 16 slots, so doubling always adds room.
        if (Count == A.Length) Array.Resize(ref A, A.Length * 2);
        A[Count++] = v;
    }
    /// <summary>
    /// Takes the first n items; n must not exceed A.Length.
    /// </summary>
    public int[] Copy(int n) { var r = new int[n]; Array.Copy(A, r, n); return r; }

    public int Count;
    public int[] A = new int[16];
}

internal sealed class IndexLists
{
    public void Add(ReadOnlySpan<byte> longs)
    {
        Start.Add(Idx.Count);
        for (int i = 0; i < longs.Length; i += 4) Idx.Add((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(longs[i..]));
    }
    public int Count => Start.Count;
    public readonly IntList Idx = new(), Start = new();
}

internal sealed class Mesh3d
{
    public void SetPoints()
    {
        for (int p = 0; p < Points.Count; p++)
        {
            int from = Points.Start.A[p];
            // A group ends where the next starts, and the last runs to Idx.Count: Start [0,3] with
            // 7 items gives 0..3 and 3..7.
            int to = p + 1 < Points.Count ? Points.Start.A[p + 1] : Points.Idx.Count;
            Mats.Add(PointGroups.A[p]);
            Faces.Start.Add(Faces.Idx.Count);
            for (int i = from; i < to; i++) Faces.Idx.Add(Points.Idx.A[i]);
        }
    }
    public float[] Verts = System.Array.Empty<float>();
    public IndexLists Faces = new();
    public IndexLists Points = null!;
    public IntList Mats = new();
    public IntList PointGroups = null!;
    public readonly List<long> Maps = [];
    public readonly List<float[]> Coords = [];
    public readonly List<IndexLists> UvIds = [];
}
