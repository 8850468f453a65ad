/*
 * Holds the add-in's flags and an anonymous id in one in-memory object, read from the JSON file
 * when the class is first used. Each setter changes that object and then writes the whole object
 * back to the file. A read or write failure is logged rather than thrown, so callers always get a
 * value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Ralmetec.Revit;

// The addin's settings, kept in a JSON file in the log folder.
static class Settings
{
    static readonly string file = Path.Combine(Log.Dir, "settings.json");

    /// <summary>
    /// Static initialisers run in textual order, so file is already set when Load runs; moving this
    /// line above it would make Load read a null path.
    /// </summary>
    static Values values = Load();

    public static bool CleanDrawings { get => values.CleanDrawings; set { values.CleanDrawings = value; Save(); } }

    public static bool SendReports { get => values.SendReports; set { values.SendReports = value; Save(); } }

    public static bool LiveView { get => values.LiveView; set { values.LiveView = value; Save(); } }

    // Twelve random bytes once, kept thereafter.
    public static string AnonId
    {
        get
        {
            if (string.IsNullOrEmpty(values.AnonId))
            {
                // The id is saved at once, so later reads and later sessions return the same
                // value.
                values.AnonId = NetFramework.ToHexString(NetFramework.GetBytes(12)).ToLowerInvariant();
                Save();
            }
            return values.AnonId;
        }
    }

    static Values Load()
    {
        // A file that deserialises to null also falls back to defaults. Defaults reach the file
        // only when a setter or AnonId saves.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<Values>(File.ReadAllText(file)) ?? new() : new(); }
        catch (Exception e) { Log.Error("settings unreadable, using defaults", e); return new(); }
    }

    static void Save()
    {
        try
        {
            // If the write fails, the in-memory value has already changed while the file keeps the
            // old one.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Error("settings not saved", e); }
    }

    sealed class Values
    {
        public string AnonId { get; set; }
        /// <summary>
        /// The flags default to on when the file or a key is missing.
        /// </summary>
        public bool CleanDrawings { get; set; } = true;
        public bool SendReports { get; set; } = true;
        public bool LiveView { get; set; } = true;
    }
}
