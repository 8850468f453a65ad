using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Materials
{
    /// <summary>
    /// What was imported for a family, recorded on the family document where the mapping belongs.
    /// </summary>
    internal sealed class FamilyLayers
    {
        public string Model { get; set; }
        public string Source { get; set; }
        public bool Clean { get; set; }

        /// <summary>slot name → file that was imported here.</summary>
        public Dictionary<string, string> Layers { get; set; } = new Dictionary<string, string>();

        public string Library { get; set; }
        public double Height { get; set; }
        public double BaseHeight { get; set; }

        /// <summary>
        /// Stored data is found by this GUID, so changing it orphans everything already written.
        /// </summary>
        private static readonly Guid schemaId = new Guid("C3F1A7D4-2E58-4B9A-8D16-7A0E5B2C9F43");

        /// <summary>
        /// Registered once per session; later calls reuse the registered schema.
        /// </summary>
        private static Schema Schema()
        {
            var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
            if (existing != null) return existing;

            var b = new SchemaBuilder(schemaId);
            b.SetSchemaName("RalmetecModelFamily");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            // Everything rides in one JSON string, so adding properties to this class needs no
            // schema change.
            b.AddSimpleField("Json", typeof(string));
            return b.Finish();
        }

        public static FamilyLayers Read(Family family)
        {
            if (family == null) return null;
            // Lookup rather than Schema(), so reading never registers the schema. Null means
            // nothing was recorded.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
            if (schema == null) return null;

            var entity = family.GetEntity(schema);
            if (!entity.IsValid()) return null;

            try
            {
                // A JSON null gives null here. Only malformed JSON is caught; other exceptions
                // propagate.
                var layers = System.Text.Json.JsonSerializer.Deserialize<FamilyLayers>(entity.Get<string>("Json"));
                // The payload is untrusted and Model is used as a file name,
                // so it is held to a bare file name.
                if (layers == null || (layers.Model != null && !Naming.IsFileName(layers.Model))) return null;
                // An explicit null in the payload overrides the initializer, so callers can rely
                // on a dictionary.
                layers.Layers ??= new Dictionary<string, string>();
                return layers;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        public void Write(Family family)
        {
            // Replaces any earlier record on the family. Like any document change, it needs an
            // open transaction.
            var entity = new Entity(Schema());
            entity.Set("Json", System.Text.Json.JsonSerializer.Serialize(this));
            family.SetEntity(entity);
        }
    }

    /// <summary>
    /// What the mapping touched on a materials document, and the file it points at,
    /// so a model can be removed, and a family re-pointed at other files.
    /// </summary>
    internal sealed class SlotInfo
    {
        public string Model { get; set; }
        public string Layer { get; set; }
        public string Original { get; set; }
        public string Applied { get; set; }
        /// <summary>
        /// Defaults apply when the payload omits these, and they match CreatePrism's 12-inch
        /// tiling.
        /// </summary>
        public double RepeatU { get; set; } = 12.0;
        public double RepeatV { get; set; } = 12.0;

        /// <summary>The rotated sheet this mapping prepared, so it can be freed.</summary>
        public string Variant { get; set; } = "";

        private static readonly Guid schemaId = new Guid("5B0C2F9E-6A41-4C7D-9B1E-3F2A8D6C4E11");

        private static Schema Schema()
        {
            var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
            if (existing != null) return existing;

            var b = new SchemaBuilder(schemaId);
            b.SetSchemaName("RalmetecMaterialSlot");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Json", typeof(string));
            return b.Finish();
        }

        /// <summary>What this document has recorded on a material, if it was ours.</summary>
        public static SlotInfo Read(Element material)
        {
            if (material == null) return null;
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaId);
            if (schema == null) return null;

            var entity = material.GetEntity(schema);
            if (!entity.IsValid()) return null;

            try
            {
                // Fields missing from older payloads keep their initializers; an explicit null
                // Variant stays null.
                var slot = System.Text.Json.JsonSerializer.Deserialize<SlotInfo>(entity.Get<string>("Json"));
                // The payload is untrusted and Model is used as a file name,
                // so it is held to a bare file name.
                if (slot == null || (slot.Model != null && !Naming.IsFileName(slot.Model))) return null;
                return slot;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        public void Write(Element material)
        {
            var entity = new Entity(Schema());
            entity.Set("Json", System.Text.Json.JsonSerializer.Serialize(this));
            // Overwrites whatever this schema held on the material before.
            material.SetEntity(entity);
        }
    }
}
