// Stands in for Silk.NET.Assimp's structs: assimp 5.2's C structs (aiScene, aiNode, aiMesh, aiFace,
// aiMaterial, aiMaterialProperty, aiTexture, aiMetadata, aiMetadataEntry, aiString) laid out at the
// offsets Debian's headers give, with only the fields Ralmetec.Convert reads.
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace Silk.NET.Assimp;

[StructLayout(LayoutKind.Explicit, Size = 1028)]
public unsafe struct AssimpString
{
    [FieldOffset(0)] public uint Length;
    [FieldOffset(4)] public fixed byte Data[1024];

    public string AsString
    {
        get
        {
            fixed (byte* data = Data)
                return Encoding.UTF8.GetString(data, (int)Math.Min(Length, 1024u));
        }
    }
}

[StructLayout(LayoutKind.Explicit, Size = 1168)]
public unsafe struct Scene
{
    [FieldOffset(8)] public Node* MRootNode;
    [FieldOffset(16)] public uint MNumMeshes;
    [FieldOffset(24)] public Mesh** MMeshes;
    [FieldOffset(32)] public uint MNumMaterials;
    [FieldOffset(40)] public Material** MMaterials;
    [FieldOffset(64)] public uint MNumTextures;
    [FieldOffset(72)] public Texture** MTextures;
    [FieldOffset(112)] public Metadata* MMetaData;
}

[StructLayout(LayoutKind.Explicit, Size = 1144)]
public unsafe struct Node
{
    [FieldOffset(1104)] public uint MNumChildren;
    [FieldOffset(1112)] public Node** MChildren;
    [FieldOffset(1120)] public uint MNumMeshes;
    [FieldOffset(1128)] public uint* MMeshes;
}

[StructLayout(LayoutKind.Explicit, Size = 1320)]
public unsafe struct Mesh
{
    [FieldOffset(0)] public uint MPrimitiveTypes;
    [FieldOffset(4)] public uint MNumVertices;
    [FieldOffset(8)] public uint MNumFaces;
    [FieldOffset(16)] public Vector3* MVertices;
    [FieldOffset(24)] public Vector3* MNormals;
    [FieldOffset(112)] public MTextureCoords MTextureCoords;
    [FieldOffset(208)] public Face* MFaces;
    [FieldOffset(232)] public uint MMaterialIndex;
}

// The eight texture coordinate sets of aiMesh; only the first is read.
[StructLayout(LayoutKind.Explicit, Size = 64)]
public unsafe struct MTextureCoords
{
    [FieldOffset(0)] public Vector3* Element0;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct Face
{
    [FieldOffset(0)] public uint MNumIndices;
    [FieldOffset(8)] public uint* MIndices;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct Material
{
    [FieldOffset(0)] public MaterialProperty** MProperties;
    [FieldOffset(8)] public uint MNumProperties;
}

[StructLayout(LayoutKind.Explicit, Size = 1056)]
public unsafe struct MaterialProperty
{
    [FieldOffset(0)] public AssimpString MKey;
    [FieldOffset(1028)] public uint MSemantic;
    [FieldOffset(1032)] public uint MIndex;
    [FieldOffset(1036)] public uint MDataLength;
    [FieldOffset(1040)] public PropertyTypeInfo MType;
    [FieldOffset(1048)] public byte* MData;
}

// An embedded texture: compressed file bytes when MHeight is 0 (MWidth is then their length),
// else MWidth x MHeight texels of b, g, r, a bytes.
[StructLayout(LayoutKind.Explicit, Size = 1064)]
public unsafe struct Texture
{
    [FieldOffset(0)] public uint MWidth;
    [FieldOffset(4)] public uint MHeight;
    [FieldOffset(8)] public fixed byte AchFormatHint[9];
    [FieldOffset(24)] public byte* PcData;
    [FieldOffset(32)] public AssimpString MFilename;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
public unsafe struct Metadata
{
    [FieldOffset(0)] public uint MNumProperties;
    [FieldOffset(8)] public AssimpString* MKeys;
    [FieldOffset(16)] public MetadataEntry* MValues;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct MetadataEntry
{
    [FieldOffset(0)] public MetadataType MType;
    [FieldOffset(8)] public void* MData;
}
