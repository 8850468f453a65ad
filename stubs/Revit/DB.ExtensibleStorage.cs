// Stands in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered once per
// session by GUID, and entities holding their field values on an element.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();

        internal Schema(Guid guid) => GUID = guid;

        public Guid GUID { get; }
        public Field GetField(string name) => fields.TryGetValue(name, out var f) ? f : null;

        public static Schema Lookup(Guid guid)
        {
            lock (registered) return registered.TryGetValue(guid, out var s) ? s : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (registered)
            {
                if (registered.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID is registered already.");
                registered[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Field> fields = new List<Field>();

        public SchemaBuilder(Guid guid) => this.guid = guid;

        public SchemaBuilder SetSchemaName(string value) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type type)
        {
            fields.Add(new Field(fieldName, type));
            return new FieldBuilder();
        }

        public Schema Finish()
        {
            var schema = new Schema(guid);
            foreach (var f in fields) schema.fields[f.FieldName] = f;
            return Schema.Register(schema);
        }
    }

    public class FieldBuilder
    {
    }

    /// <summary>The values of one schema's fields on an element.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) => Schema = schema;

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<T>(string name, T value)
        {
            var field = Schema?.GetField(name) ?? throw new Exceptions.ArgumentException("No such field: " + name);
            if (!field.ValueType.IsAssignableFrom(typeof(T))) throw new Exceptions.ArgumentException("The field holds " + field.ValueType.Name);
            values[name] = value;
        }

        public T Get<T>(string name)
        {
            if (Schema?.GetField(name) == null) throw new Exceptions.ArgumentException("No such field: " + name);
            return values.TryGetValue(name, out var v) ? (T)v : default(T);
        }
    }
}
