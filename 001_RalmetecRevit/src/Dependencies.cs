/*
 * Registers, as soon as the module loads, an assembly resolver that finds missing assemblies as
 * DLL files beside this add-in's own file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Ralmetec.Revit;

internal static class Dependencies
{
    private static string? folder;

    [ModuleInitializer]
    internal static void Start()
    {
        string assembly = typeof(Dependencies).Assembly.Location;
        // With no file location there is no folder to search, so no resolver is added.
        if (string.IsNullOrEmpty(assembly)) return;

        folder = Path.GetDirectoryName(assembly);
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
    }

    private static Assembly? Resolve(object? sender, ResolveEventArgs args)
    {
        try
        {
            string name = new AssemblyName(args.Name).Name ?? "";

            // Assemblies named Ralmetec.Revit are not resolved here and are left to normal
            // loading.
            if (name.StartsWith("Ralmetec.Revit", StringComparison.OrdinalIgnoreCase)) return null;

            string candidate = Path.Combine(folder!, name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
        catch (Exception) { return null; }
    }
}
