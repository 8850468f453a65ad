namespace Ralmetec.MaxReader;

/// <summary>What kind of stream a chunk was read from, which decides how its data reads.</summary>
internal enum ChunkKind
{
    Container,
    /// <summary>A data chunk of the Scene or metadata stream.</summary>
    ByteArray,
    /// <summary>A data chunk of the class directory.</summary>
    ClassId,
    /// <summary>A data chunk of the DLL directory.</summary>
    Directory,
}

/// <summary>The shape of a chunk's data (<see cref="Chunk.DataKind"/>).</summary>
internal enum DataKind
{
    /// <summary>The chunk's own bytes.</summary>
    Bytes,
    /// <summary>The bytes of the buffer the chunk was read from.</summary>
    ParentBytes,
    /// <summary>UTF-16LE text.</summary>
    Str,
    /// <summary>Bytes shown as hex pairs joined by ':'.</summary>
    HexStr,
    U32,
    U16,
    F32,
    /// <summary>Floats with a closing u32.</summary>
    F2510,
    /// <summary>The class directory's (dll index, class id, super class id).</summary>
    ClsTuple,
    /// <summary>A <see cref="MetaDict"/> read from the data.</summary>
    Dict,
    /// <summary>Code data such as a ParamBlock2 id list, stored as plain bytes.</summary>
    Code = Bytes,
}
