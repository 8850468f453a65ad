// Stands in for Silk.NET.Assimp's Assimp class: the calls Ralmetec.Convert makes, passed to
// Debian's native assimp 5.2 (package libassimp5, libassimp.so.5) through DllImport.
using System.Runtime.InteropServices;

namespace Silk.NET.Assimp;

public sealed unsafe class Assimp
{
    private const string Library = "libassimp.so.5";

    private Assimp() { }

    public static Assimp GetApi() => new();

    public Scene* ImportFile(string pFile, uint pFlags) => aiImportFile(pFile, pFlags);

    public Scene* ApplyPostProcessing(Scene* pScene, uint pFlags) => aiApplyPostProcessing(pScene, pFlags);

    public void ReleaseImport(Scene* pScene) => aiReleaseImport(pScene);

    public string GetErrorStringS() => Marshal.PtrToStringUTF8(aiGetErrorString());

    [DllImport(Library)]
    private static extern Scene* aiImportFile([MarshalAs(UnmanagedType.LPUTF8Str)] string pFile, uint pFlags);

    [DllImport(Library)]
    private static extern Scene* aiApplyPostProcessing(Scene* pScene, uint pFlags);

    [DllImport(Library)]
    private static extern void aiReleaseImport(Scene* pScene);

    [DllImport(Library)]
    private static extern nint aiGetErrorString();
}
