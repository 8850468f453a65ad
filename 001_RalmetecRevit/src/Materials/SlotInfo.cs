/*
 * Serialises the slot record to JSON in the single "Json" string field of an extensible-storage
 * entity on the material, and Read returns null when no schema is registered, no entity exists,
 * the JSON is malformed, or Model is not a bare file name.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Materials;

/// <summary>A catalogue material slot's record of what it was created from,
/// stored on the material.</summary>
internal sealed class SlotInfo
{
    /// <summary>
    /// Read and Write find records only through this fixed GUID, so changing it leaves existing
    /// records unreadable.
    /// </summary>
    private static readonly Guid schemaId = new Guid("5B0C2F9E-6A41-4C7D-9B1E-3F2A8D6C4E11");

    /// <summary>The model and layer the slot was built from.</summary>
    public string? Model { get; set; }
    public string? Layer { get; set; }

    /// <summary>Tile size in inches (<c>TextureRealWorldScaleX</c>/<c>Y</c>, a span, not a
    /// frequency). Revit's default is 12".</summary>
    public double RepeatU { get; set; } = 12;
    public double RepeatV { get; set; } = 12;

    public string? Applied { get; set; }
    public string? Original { get; set; }

    /// <summary>
    /// A stored record whose JSON lacks this key keeps this empty-string default when read, as
    /// RepeatU and RepeatV keep 12.
    /// </summary>
    public string Variant { get; set; } = "";

    /// <summary>
    /// Reuses the registered schema when present and builds it only otherwise; Read calls Lookup
    /// alone, so reading never creates the schema.
    /// </summary>
    private static Schema Schema()
    {
        Schema? existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
        if (existing != null) return existing;
        var schemaBuilder = new SchemaBuilder(schemaId);
        schemaBuilder.SetSchemaName("RalmetecMaterialSlot");
        schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
        schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
        schemaBuilder.AddSimpleField("Json", typeof(string));
        return schemaBuilder.Finish();
    }

    public static SlotInfo? Read(Element material)
    {
        if (material == null) return null;
        Schema? schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
        if (schema == null) return null;
        Entity entity = material.GetEntity(schema);
        if (!entity.IsValid()) return null;
        try
        {
            var value = JsonSerializer.Deserialize<SlotInfo>(entity.Get<string>("Json"));
            // A null Model passes; any other Model that is not a bare file name discards the whole
            // record.
            return value != null && (value.Model == null || Naming.IsFileName(value.Model)) ? value : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Overwrites any entity this schema already stored on the material; the document must be
    /// inside an open transaction.
    /// </summary>
    public void Write(Element material)
    {
        var entity = new Entity(Schema());
        entity.Set("Json", JsonSerializer.Serialize(this));
        material.SetEntity(entity);
    }
}
