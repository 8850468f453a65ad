using System.Diagnostics;
using System.IO;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// The bundled tools are framework-dependent .NET programs. When a .NET runtime ships beside
    /// them (the tools folder's "dotnet"), a started tool is pointed at it; otherwise nothing changes
    /// and the tool finds the runtime installed on the computer.
    /// </summary>
    internal static class DotNetRuntime
    {
        public static void Use(ProcessStartInfo info)
        {
            string shipped = Path.Combine(ModelImporter.ToolsDir, "dotnet");
            if (!Directory.Exists(shipped)) return;
            info.Environment["DOTNET_ROOT"] = shipped;
            info.Environment["DOTNET_ROOT(x86)"] = shipped;
        }
    }
}
