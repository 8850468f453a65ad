using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Materials;

/// <summary>A family's layer map — the source model plus, for each compound layer, which
/// real-world constituent is assigned to each of the family's own material parameters. The
/// family's parameter names are not standardised, so the assignment is recorded once, when
/// the family is classified as a whole.</summary>
internal sealed class FamilyLayers
{
    /// <summary>
    /// This id ties stored records to the schema; changing it orphans every record already written.
    /// </summary>
    private static readonly Guid schemaId = new Guid("C3F1A7D4-2E58-4B9A-8D16-7A0E5B2C9F43");

    /// <summary>The source model file name.</summary>
    public string? Model { get; set; }
    public string? Source { get; set; }
    public bool Clean { get; set; }
    public string? Library { get; set; }                      // model-palette library (else catalogue)
    /// <summary>Family height in inches.</summary>
    public double Height { get; set; }
    public double BaseHeight { get; set; }                    // above the level
    /// <summary>Material parameter name → constituent.</summary>
    public Dictionary<string, string> Layers { get; set; } = new();

    private static Schema Schema()
    {
        // A schema is registered once per session, so an existing one is reused rather than
        // rebuilt under the same id.
        Schema? existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
        if (existing != null) return existing;
        var schemaBuilder = new SchemaBuilder(schemaId);
        schemaBuilder.SetSchemaName("RalmetecModelFamily");
        schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
        schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
        // The whole record is one JSON string, so adding properties needs no schema change.
        schemaBuilder.AddSimpleField("Json", typeof(string));
        return schemaBuilder.Finish();
    }

    public static FamilyLayers? Read(Family family)
    {
        if (family == null) return null;
        Schema? schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
        // With no schema registered, no family can carry a record yet.
        if (schema == null) return null;
        Entity entity = family.GetEntity(schema);
        if (!entity.IsValid()) return null;
        try
        {
            var value = JsonSerializer.Deserialize<FamilyLayers>(entity.Get<string>("Json"));
            // A model reference must be a bare file name — it is resolved against the
            // bundle directory, so anything smuggling a path through is dropped.
            if (value == null || (value.Model != null && !Naming.IsFileName(value.Model))) return null;
            // Stored JSON may hold a null map; readers can then index Layers without a null check.
            value.Layers ??= new();
            return value;
        }
        catch (JsonException) { return null; }
    }

    public void Write(Family family)
    {
        // SetEntity replaces any earlier record under this schema, so a write overwrites rather
        // than merges.
        var entity = new Entity(Schema());
        entity.Set("Json", JsonSerializer.Serialize(this));
        family.SetEntity(entity);
    }
}
