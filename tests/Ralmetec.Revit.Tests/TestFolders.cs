using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Ralmetec.Revit.Tests;

/// <summary>Points the add-in's per-user folder (Log.Dir) at a fresh folder before any test runs.</summary>
internal static class TestFolders
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "ralmetec-revit-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Start()
    {
        Directory.CreateDirectory(Home);
        // Mono takes LocalApplicationData from XDG_DATA_HOME when it is set.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }
}
