// Stands in for Revit's API (Autodesk.Revit.DB family editing): a family document's parameters and
// types, each type keeping its values; formulas and associations are recorded, not evaluated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FamilyParameter
    {
        internal FamilyParameter(Definition definition) => Definition = definition;
        public Definition Definition { get; }
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public string Formula { get; internal set; }
        public IList<Parameter> AssociatedParameters { get; } = new List<Parameter>();
    }

    public class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> values = new Dictionary<FamilyParameter, object>();
        internal FamilyType(string name) => Name = name;
        public string Name { get; }
        public int? AsInteger(FamilyParameter p) => values.TryGetValue(p, out var v) && v is int i ? i : (int?)null;
        public ElementId AsElementId(FamilyParameter p) => values.TryGetValue(p, out var v) ? v as ElementId : null;
    }

    public class FamilyTypeSet : IEnumerable
    {
        private readonly List<FamilyType> types;
        internal FamilyTypeSet(List<FamilyType> types) => this.types = types;
        public IEnumerator GetEnumerator() => types.GetEnumerator();
    }

    public class FamilyManager
    {
        private readonly Document document;
        private readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> types = new List<FamilyType>();

        internal FamilyManager(Document document) => this.document = document;

        public FamilyType CurrentType { get; set; }
        public FamilyTypeSet Types => new FamilyTypeSet(types);

        public FamilyType NewType(string name)
        {
            document.Modified("make a family type");
            if (types.Any(t => t.Name == name)) throw new Exceptions.ArgumentException("A type of that name exists.");
            var type = new FamilyType(name);
            types.Add(type);
            return CurrentType = type;
        }

        public FamilyParameter AddParameter(ExternalDefinition definition, ForgeTypeId group, bool instance) => Add(definition);

        public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool instance) =>
            Add(new InternalDefinition(name, spec));

        private FamilyParameter Add(Definition definition)
        {
            document.Modified("add a family parameter");
            if (parameters.Any(p => p.Definition.Name == definition.Name)) throw new Exceptions.ArgumentException("A parameter of that name exists.");
            var parameter = new FamilyParameter(definition);
            parameters.Add(parameter);
            return parameter;
        }

        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public FamilyParameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.GUID == guid);

        private void Value(FamilyParameter p, object v)
        {
            document.Modified("set a family parameter");
            if (CurrentType == null) throw new Exceptions.InvalidOperationException("The family has no current type.");
            CurrentType.values[p] = v;
        }

        public void Set(FamilyParameter p, int v) => Value(p, v);
        public void Set(FamilyParameter p, double v) => Value(p, v);
        public void Set(FamilyParameter p, ElementId v) => Value(p, v);
        public void SetFormula(FamilyParameter p, string formula) { document.Modified("set a formula"); p.Formula = formula; }

        public void AssociateElementParameterToFamilyParameter(Parameter element, FamilyParameter family)
        {
            document.Modified("associate a parameter");
            if (element == null) throw new Exceptions.ArgumentNullException("element");
            family.AssociatedParameters.Add(element);
        }
    }

    public abstract class BaseImportOptions
    {
        public ImportPlacement Placement { get; set; }
        public bool ThisViewOnly { get; set; }
    }

    public enum ImportPlacement { Origin }

    public class OBJImportOptions : BaseImportOptions
    {
        public ForgeTypeId DefaultLengthUnit { get; private set; }
        public void SetDefaultLengthUnit(ForgeTypeId unit) => DefaultLengthUnit = unit;
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class DuplicateTypeNamesHandlerArgs { }

    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public class CopyPasteOptions
    {
        private IDuplicateTypeNamesHandler handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler value) => handler = value;
    }

    public static class ElementTransformUtils
    {
        /// <summary>Copies the elements from one document to another as new elements.</summary>
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document destination, Transform transform, CopyPasteOptions options)
        {
            destination.Modified("copy elements");
            var copies = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = source.GetElement(id) ?? throw new Exceptions.ArgumentException("No element " + id);
                copies.Add(destination.Add((Element)Activator.CreateInstance(e.GetType())).Id);
                destination.GetElement(copies[copies.Count - 1]).Name = e.Name;
            }
            return copies;
        }

        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation) => document.Modified("move elements");
    }
}
