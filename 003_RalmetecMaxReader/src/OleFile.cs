/*
 * Parses an OLE2 compound file that is held entirely in a byte array. The constructor checks the
 * 512-byte header and builds the FAT, first from the header's DIFAT slots and then from any
 * chained DIFAT sectors. It then reads the directory chain and turns each storage's
 * left/right/child links into a sorted Kids list, starting from the root entry. Open copies a
 * stream out through the FAT, or, for streams under 4096 bytes, through the MiniFAT and
 * ministream. Those two are loaded together on the first small read and kept for later calls.
 */
using System.Buffers.Binary;

namespace Ralmetec.MaxReader;

// Minimal OLE2 compound-file reader (MS-CFB): reads the sector chains, the
// storage tree, and whole streams out of the container.
internal sealed class OleFile
	{
	/// <summary>
	/// Passed as a size to mean "read the whole chain"; ReadChain then sizes the buffer as the FAT
	/// length times the sector size.
	/// </summary>
	private const long UnknownSize = 0x7FFFFFFF;

	/// <summary>
	/// LoadFatSect stops at either marker, and a child SID equal to FreeSect means the entry has no
	/// children.
	/// </summary>
	private const uint EndOfChain = 0xFFFFFFFE;
	private const uint FreeSect = 0xFFFFFFFF;
	/// <summary>
	/// Streams smaller than this are stored in the ministream and read through the MiniFAT.
	/// </summary>
	private const long MiniStreamCutoff = 4096;

	public static readonly byte[] Magic =
		[
			0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1
		];

	/// <summary>
	/// A file shorter than eight bytes returns false instead of throwing.
	/// </summary>
	public static bool IsMaxFile(byte[] file)
		{
		return file.Length >= Magic.Length
			&& file.AsSpan(0, Magic.Length).SequenceEqual(Magic);
		}

	private readonly byte[] _file;
	private readonly int _sectorSize;
	private readonly int _miniSectorSize;
	private readonly uint _firstMiniFatSector;
	private readonly uint _numMiniFatSectors;
	private readonly uint[] _fat;
	private readonly byte[] _directory;
	private readonly OleEntry[] _entries;

	/// <summary>
	/// Both stay null until Open first reads a small stream, and they are filled together there.
	/// </summary>
	private uint[]? _minifat;
	private byte[]? _ministream;

	public OleEntry Root { get; }
	public IReadOnlyList<OleEntry> Entries => _entries;

	public OleFile(byte[] file)
		{
		_file = file;
		if(file.Length < 512) throw new InvalidDataException("file is too small for an OLE2 header");

		ReadOnlySpan<byte> header = new(file, 0, 512);
		// A sector is 1 << shift bytes, so shifts 7 to 16 allow 128 to 65536 bytes (shift 9 gives
		// 512); the mini shift is only bounded above.
		int sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
		int miniSectorShift = BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
		if(sectorShift is < 7 or > 16 || miniSectorShift > 16)
			throw new InvalidDataException("invalid OLE2 sector size");

		uint numFatSectors = BinaryPrimitives.ReadUInt32LittleEndian(header[44..]);
		uint firstDirectorySector = BinaryPrimitives.ReadUInt32LittleEndian(header[48..]);
		_firstMiniFatSector = BinaryPrimitives.ReadUInt32LittleEndian(header[60..]);
		_numMiniFatSectors = BinaryPrimitives.ReadUInt32LittleEndian(header[64..]);
		uint firstDifatSector = BinaryPrimitives.ReadUInt32LittleEndian(header[68..]);
		uint numDifatSectors = BinaryPrimitives.ReadUInt32LittleEndian(header[72..]);

		_sectorSize = 1 << sectorShift;
		_miniSectorSize = 1 << miniSectorShift;
		// Number of sectors after the header sector, counting a partial last one; a 2048-byte file
		// with 512-byte sectors gives 2047 / 512 = 3.
		long maxSect = (file.Length - 1) / _sectorSize;
		long maxFatSect = Math.Max(0, maxSect);

		List<uint> fat = [];
		// The header's 109 DIFAT slots (436 bytes from offset 76) name the first FAT sectors, and
		// each named sector's entries are appended in order.
		LoadFatSect(fat, header.Slice(76, 436), maxFatSect);

		if(numDifatSectors != 0)
			{
			// For 512-byte sectors this is 127 FAT locations per DIFAT sector, because the last
			// four bytes point to the next DIFAT sector.
			int ptrs = _sectorSize / 4 - 1;
			// FAT sectors beyond the header's 109, divided by ptrs and rounded up; 300 FAT sectors
			// give (191 + 126) / 127 = 2 DIFAT sectors.
			long numSectorsInFat = ((long)numFatSectors - 109 + ptrs - 1) / ptrs;  // round up
			uint nextDifat = firstDifatSector;
			HashSet<uint> visited = [];
			// The loop also stops once the FAT already covers every sector in the file.
			for(long i = 0; i < numSectorsInFat && fat.Count < maxFatSect; i++)
				{
				if(!visited.Add(nextDifat)) throw new InvalidDataException("the DIFAT chain loops");
				ReadOnlySpan<byte> sector = GetSect(nextDifat);
				if(sector.Length % 4 != 0) throw new InvalidDataException("truncated DIFAT sector");
				int count = sector.Length / 4;
				LoadFatSect(fat, sector[..(Math.Min(count, ptrs) * 4)], maxFatSect);
				// A DIFAT sector holds sectorSize/4 - 1 FAT locations plus the next-DIFAT chain.
				if(count <= ptrs) throw new InvalidDataException("truncated DIFAT sector");
				nextDifat = BinaryPrimitives.ReadUInt32LittleEndian(sector[(ptrs * 4)..]);
				}
			}
		// FAT entries for sectors past the end of the file are dropped, so fat.Count never exceeds
		// maxSect.
		if(fat.Count > maxSect)
			fat.RemoveRange((int)Math.Max(0, maxSect), fat.Count - (int)Math.Max(0, maxSect));
		_fat = [.. fat];

		// The directory chain's length is unknown; each 128-byte record is one entry, and the
		// integer division drops a trailing partial record.
		_directory = ReadChain(_file, _sectorSize, _sectorSize, _fat, firstDirectorySector, UnknownSize);
		_entries = new OleEntry[_directory.Length / 128];
		if(_entries.Length == 0) throw new InvalidDataException("empty OLE2 directory");
		// Entries stay null in _entries until LoadEntry reaches them through the tree walk from
		// entry 0.
		Root = LoadEntry(0);
		BuildStorageTree(Root, 0);
		}

	/// <summary>
	/// Sector n starts at (n + 1) * sectorSize because the header fills the first slot; past the
	/// file end this returns an empty span, and a last sector cut short by the file end is returned
	/// shortened.
	/// </summary>
	private ReadOnlySpan<byte> GetSect(uint sect)
		{
		long offset = _sectorSize * ((long)sect + 1);
		if(offset >= _file.Length) return default;
		return new ReadOnlySpan<byte>(_file, (int)offset,
			(int)Math.Min(_sectorSize, _file.Length - offset));
		}

	/// <summary>
	/// Each 4-byte value is the number of a FAT sector whose whole contents are appended, up to
	/// limit entries; an end or free marker ends the list.
	/// </summary>
	private void LoadFatSect(List<uint> fat, ReadOnlySpan<byte> sect, long limit)
		{
		for(int p = 0; p + 4 <= sect.Length && fat.Count < limit; p += 4)
			{
			uint loc = BinaryPrimitives.ReadUInt32LittleEndian(sect[p..]);
			if(loc == EndOfChain || loc == FreeSect) break;
			ReadOnlySpan<byte> ss = GetSect(loc);
			if(ss.Length % 4 != 0) throw new InvalidDataException("truncated FAT sector");
			for(int i = 0; i < ss.Length && fat.Count < limit; i += 4)
				fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(ss[i..]));
			}
		}

	// Assembles a stream by following a FAT (or MiniFAT) sector chain.
	private static byte[] ReadChain(byte[] src, long srcOffset, int sectorSize, uint[] fat,
		uint start, long size)
		{
		if(size == UnknownSize) size = (long)fat.Length * sectorSize;
		if(size <= 0) return [];
		// The count is capped at fat.Length + 1, so a cyclic chain still stops; size 1000 with
		// 512-byte sectors reads 2 sectors, and the second copies only 488 bytes.
		long numSectors = Math.Min((size + sectorSize - 1) / sectorSize, fat.Length + 1);
		long allocated = Math.Min(size, numSectors * sectorSize);
		byte[] result = new byte[allocated];
		long pos = 0;
		uint sect = start;
		for(long i = 0; i < numSectors; i++)
			{
			long offset = srcOffset + sectorSize * sect;
			// A sector outside src is skipped, so the result may come out shorter than size.
			if(offset >= 0 && offset < src.Length)
				{
				long count = Math.Min(Math.Min(sectorSize, src.Length - offset), allocated - pos);
				if(count > 0)
					{
					Buffer.BlockCopy(src, (int)offset, result, (int)pos, (int)count);
					pos += count;
					}
				}
			// A next value that is not a valid FAT index, the end marker included, ends the chain.
			if(sect >= (uint)fat.Length) break;
			sect = fat[sect];
			}
		if(pos < result.Length) Array.Resize(ref result, (int)pos);
		return result;
		}

	private void LoadMiniFat()
		{
		// The MiniFAT is itself a sector chain in the big-file sector space.
		long chainLength = _numMiniFatSectors * _sectorSize;
		// Only one MiniFAT entry is kept per mini sector of the root's ministream; a root size of
		// 1000 with 64-byte mini sectors keeps 16.
		long numMiniFatEntries = (Root.Size + _miniSectorSize - 1) / _miniSectorSize;
		byte[] data = ReadChain(_file, _sectorSize, _sectorSize, _fat, _firstMiniFatSector, chainLength);
		if(data.Length % 4 != 0) throw new InvalidDataException("truncated MiniFAT");
		int count = (int)Math.Min(data.Length / 4, Math.Max(0, numMiniFatEntries));
		_minifat = new uint[count];
		for(int i = 0; i < count; i++)
			_minifat[i] = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i * 4));
		}

	private OleEntry LoadEntry(int sid)
		{
		if(_entries[sid] is { } cached) return cached;
		ReadOnlySpan<byte> raw = new(_directory, sid * 128, 128);
		// The length counts bytes including the terminating NUL and is capped at the 64-byte name
		// area.
		int nameLen = BinaryPrimitives.ReadUInt16LittleEndian(raw[64..]);
		if(nameLen > 64) nameLen = 64;
		int nameDataLen = nameLen - 2;  // strip the terminating NUL character
		// A length of 0 or 1 would go negative, so the name instead spans 62 or 63 bytes of the
		// name field.
		if(nameDataLen < 0) nameDataLen += 64;
		OleEntry entry = new()
			{
			Sid = sid,
			Name = System.Text.Encoding.Unicode.GetString(raw[..nameDataLen]),
			EntryType = raw[66],
			SidLeft = BinaryPrimitives.ReadUInt32LittleEndian(raw[68..]),
			SidRight = BinaryPrimitives.ReadUInt32LittleEndian(raw[72..]),
			SidChild = BinaryPrimitives.ReadUInt32LittleEndian(raw[76..]),
			IsectStart = BinaryPrimitives.ReadUInt32LittleEndian(raw[116..])
			};
		uint sizeLo = BinaryPrimitives.ReadUInt32LittleEndian(raw[120..]);
		uint sizeHi = BinaryPrimitives.ReadUInt32LittleEndian(raw[124..]);
		// With 512-byte sectors only the low 32 bits of the size are used; larger sectors add the
		// high word.
		entry.Size = (long)(_sectorSize == 512 ? sizeLo : sizeLo + ((ulong)sizeHi << 32));
		_entries[sid] = entry;
		return entry;
		}

	/// <summary>
	/// Children come out in sibling-tree order and are then sorted by ordinal name; AppendKids
	/// handles the recursion into each child's own children.
	/// </summary>
	private void BuildStorageTree(OleEntry entry, int depth)
		{
		if(entry.SidChild == FreeSect) return;
		AppendKids(entry, entry.SidChild, depth + 1);
		entry.Kids = [.. entry.Kids.OrderBy(k => k.Name, StringComparer.Ordinal)];
		}

	private void AppendKids(OleEntry parent, uint childSid, int depth)
		{
		// The free marker or an out-of-range SID ends a branch.
		if(childSid == FreeSect || childSid >= _entries.Length) return;
		if(depth > 1000) throw new InvalidDataException("OLE2 directory tree is too deep");
		OleEntry child = LoadEntry((int)childSid);
		// Each entry is attached to at most one parent, so an entry reached again through a cycle
		// or a second link is skipped.
		if(child.Used) return;  // circular reference guard
		child.Used = true;
		// Walks in order: left subtree, the entry, right subtree, then the entry's own children.
		AppendKids(parent, child.SidLeft, depth + 1);
		parent.Kids.Add(child);
		AppendKids(parent, child.SidRight, depth + 1);
		BuildStorageTree(child, depth + 1);
		}

	public OleEntry? FindStream(string name)
		{
		// The match is case-insensitive through invariant lowering and covers only the root's
		// direct children; the first match wins.
		string lowerName = name.ToLowerInvariant();
		foreach(OleEntry kid in Root.Kids)
			if(kid.Name.ToLowerInvariant() == lowerName) return kid;
		return null;
		}

	public byte[] Open(OleEntry entry)
		{
		if(entry.Size < MiniStreamCutoff)
			{
			if(_ministream == null)
				{
				LoadMiniFat();
				// The ministream is the root entry's data, read as an ordinary FAT chain and then
				// addressed in mini sectors through the MiniFAT.
				_ministream = ReadChain(_file, _sectorSize, _sectorSize, _fat, Root.IsectStart, Root.Size);
				}
			return ReadChain(_ministream, 0, _miniSectorSize, _minifat!, entry.IsectStart, entry.Size);
			}
		return ReadChain(_file, _sectorSize, _sectorSize, _fat, entry.IsectStart, entry.Size);
		}
	}

/// <summary>
/// One directory entry; BuildStorageTree fills Kids, and Used marks entries already attached to a
/// parent.
/// </summary>
internal sealed class OleEntry
	{
	public int Sid;
	public string Name = "";
	public int EntryType;
	public uint SidLeft;
	public uint SidRight;
	public uint SidChild;
	public uint IsectStart;
	public long Size;
	public List<OleEntry> Kids = [];
	public bool Used;
	}
