// Stands in for Silk.NET.Assimp's enums: the values of assimp 5.2's C enums that Ralmetec.Convert uses.
namespace Silk.NET.Assimp;

[Flags]
public enum PostProcessSteps : uint
{
    JoinIdenticalVertices = 0x2,
    Triangulate = 0x8,
    GenerateSmoothNormals = 0x40,
    PreTransformVertices = 0x100,
    ValidateDataStructure = 0x400,
    SortByPrimitiveType = 0x8000,
}

[Flags]
public enum PrimitiveType : uint
{
    Triangle = 0x4,
}

public enum PropertyTypeInfo : uint
{
    Float = 1,
    Double = 2,
    String = 3,
}

public enum TextureType
{
    Diffuse = 1,
    Normals = 6,
    BaseColor = 12,
    NormalCamera = 13,
}

public enum MetadataType
{
    Bool = 0,
    Int32 = 1,
    Uint64 = 2,
    Float = 3,
    Double = 4,
    Aistring = 5,
    Aivector3D = 6,
}
