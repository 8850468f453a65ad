// Stands in for Revit's API (Autodesk.Revit.DB): a plain model of the elements, documents and
// values the add-in uses. Members keep and give back what is set; creating an element gives it a
// fresh ElementId; nothing models Revit's geometry engine or its regeneration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Elements take their ids from one counter and a document keeps them in a dictionary by id.
    /// Changes that go through Document.Modified throw unless a transaction is open, while Add and
    /// plain property setters skip that check. Import, family loading and saving only check that a
    /// file exists or write one; they read nothing from it.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) => Value = id;
        public ElementId(int id) => Value = id;
        public ElementId(BuiltInCategory category) => Value = (long)category;
        public ElementId(BuiltInParameter parameter) => Value = (long)parameter;

        public long Value { get; }

        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class APIObject : IDisposable
    {
        public virtual bool IsValidObject => true;
        public virtual void Dispose() { }
    }

    /// <summary>Anything a document holds.</summary>
    public class Element : APIObject
    {
        /// <summary>
        /// The counter is static, so ids are unique across all documents and keep rising for the
        /// life of the process, whereas Revit numbers elements per document.
        /// </summary>
        private static long next = 100000;
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal bool deleted;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public bool Pinned { get; set; }
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public override bool IsValidObject => !deleted;
        /// <summary>The geometry this element shows, as set by whoever made it.</summary>
        public GeometryElement Geometry { get; set; } = new GeometryElement();

        internal static ElementId NewId() => new ElementId(System.Threading.Interlocked.Increment(ref next));

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>
        /// A missing built-in parameter is made on demand as an integer parameter named after the
        /// enum, so this never gives null. Revit gives null when the element has no such parameter.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameter) =>
            parameters.FirstOrDefault(p => p.BuiltIn == parameter) ?? AddParameter(parameter.ToString(), SpecTypeId.Int.Integer, parameter);

        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.GUID == guid);

        /// <summary>Adds a parameter to this element (a stand-in helper, not Revit's).</summary>
        public Parameter AddParameter(string name, ForgeTypeId type, BuiltInParameter builtIn = BuiltInParameter.INVALID, bool instance = true)
        {
            var parameter = new Parameter(this, new InternalDefinition(name, type), builtIn) { IsShared = false };
            parameters.Add(parameter);
            return parameter;
        }

        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>
        /// The reference is ignored and the first geometry object is given, whereas Revit gives the
        /// object the reference points to.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => Geometry.FirstOrDefault();
        /// <summary>The element's extent, as set by whoever made it; null when it has none.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity entity)
        {
            Document?.Modified("store data on an element");
            entities[entity.Schema.GUID] = entity;
        }
        public bool DeleteEntity(Schema schema) => entities.Remove(schema.GUID);

        public virtual void ChangeTypeId(ElementId typeId) => TypeId = typeId;
        public bool IsHidden(View view) => view?.hidden.Contains(Id) == true;

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
        public static ChangeType GetChangeTypeElementAddition() => ChangeType.Addition;
        public static ChangeType GetChangeTypeParameter(ElementId parameter) => ChangeType.Parameter;
    }

    public sealed class ChangeType
    {
        internal static readonly ChangeType Any = new ChangeType(), Addition = new ChangeType(),
            Parameter = new ChangeType();
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    /// <summary>Revit's categories, with the ids the add-in compares.</summary>
    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> known = new Dictionary<BuiltInCategory, Category>();

        public Category(BuiltInCategory builtIn, string name = null)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            Name = name ?? builtIn.ToString().Replace("OST_", "");
        }

        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;

        public static Category GetCategory(Document document, BuiltInCategory builtIn)
        {
            lock (known)
            {
                // All documents share one Category object per built-in value, any enum value is
                // accepted, and the document argument is ignored.
                if (!known.TryGetValue(builtIn, out var c)) known[builtIn] = c = new Category(builtIn);
                return c;
            }
        }

        public static Category GetCategory(Document document, ElementId id) => GetCategory(document, (BuiltInCategory)id.Value);
    }

    public enum CategoryType { Model }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    /// <summary>A project or family document: the elements it holds, in memory.</summary>
    public class Document : APIObject
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        internal Transaction open;
        internal bool closed;

        public Document(ApplicationServices.Application application = null, bool family = false)
        {
            Application = application ?? new ApplicationServices.Application();
            IsFamilyDocument = family;
            FamilyCreate = new Creation.FamilyItemFactory(this);
            if (family)
            {
                FamilyManager = new FamilyManager(this);
                OwnerFamily = new Family { Name = "Family" };
                OwnerFamily.Document = this;
            }
            Application.documents.Add(this);
        }

        public ApplicationServices.Application Application { get; }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsLinked { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsModifiable => open != null && open.GetStatus() == TransactionStatus.Started;
        public override bool IsValidObject => !closed;
        public FamilyManager FamilyManager { get; }
        public Family OwnerFamily { get; }
        public Creation.FamilyItemFactory FamilyCreate { get; }
        public View ActiveView { get; set; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public Settings Settings => settings ?? (settings = new Settings(this));
        private Settings settings;

        /// <summary>Refuses a change made outside a transaction, as Revit does.</summary>
        internal void Modified(string what)
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException($"Cannot {what}: no transaction is open.");
            IsModified = true;
        }

        /// <summary>Puts an element in this document, giving it a fresh id (a stand-in helper).</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = Element.NewId();
            element.Document = this;
            elements[element.Id] = element;
            return element;
        }

        public Element GetElement(ElementId id) => elements.TryGetValue(id ?? throw new Exceptions.ArgumentNullException("id"), out var e) ? e : null;
        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        internal IEnumerable<Element> Elements => elements.Values;

        public ICollection<ElementId> Delete(ElementId id) => Delete(new[] { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            // Nulls and ids not in the document are skipped. Only the given ids come back, since
            // no dependent elements are deleted with them as they are in Revit.
            Modified("delete elements");
            var gone = new List<ElementId>();
            foreach (var id in ids)
                if (id != null && elements.TryGetValue(id, out var e))
                {
                    e.deleted = true;
                    elements.Remove(id);
                    gone.Add(id);
                }
            return gone;
        }

        /// <summary>Brings a CAD or mesh file in as an import instance.</summary>
        public ElementId Import(string file, BaseImportOptions options, View view)
        {
            Modified("import a file");
            if (!File.Exists(file)) throw new Exceptions.ArgumentException("The file does not exist: " + file);
            return Add(new ImportInstance { Name = Path.GetFileName(file) }).Id;
        }

        public bool LoadFamily(string path, IFamilyLoadOptions options, out Family family)
        {
            Modified("load a family");
            return Load(path, options, out family);
        }

        /// <summary>Loads a family file: a family of that name is replaced, else one is made with a type.</summary>
        private bool Load(string path, IFamilyLoadOptions options, out Family family)
        {
            family = null;
            if (!File.Exists(path)) return false;
            string name = Path.GetFileNameWithoutExtension(path);
            var existing = elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                if (options != null && !options.OnFamilyFound(true, out _)) return false;
                family = existing;
                return true;
            }
            // Nothing is read from the file. The family takes the file's name and the Entourage
            // category and gets one type of the same name, whatever the file holds.
            family = Add(new Family { Name = name, FamilyCategory = Category.GetCategory(this, BuiltInCategory.OST_Entourage) });
            Add(new FamilySymbol { Name = name, Family = family, FamilyName = name });
            return true;
        }

        /// <summary>Loads this family document into a project, which needs no transaction open there.</summary>
        public Family LoadFamily(Document project, IFamilyLoadOptions options)
        {
            if (string.IsNullOrEmpty(PathName)) throw new Exceptions.ArgumentException("The family document has not been saved.");
            return project.Load(PathName, options, out var family) ? family : null;
        }

        public Document EditFamily(Family family)
        {
            if (open != null && open.GetStatus() == TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("A family cannot be edited while a transaction is open.");
            // The new family document holds only its owner family's name and category. None of the
            // family's elements or types are carried over, whereas Revit opens the family's
            // contents.
            var doc = new Document(Application, true) { Title = family.Name + ".rfa" };
            doc.OwnerFamily.Name = family.Name;
            doc.OwnerFamily.FamilyCategory = family.FamilyCategory;
            return doc;
        }

        /// <summary>
        /// The save flag is ignored and nothing is written; the document is only marked closed and
        /// dropped from the application's list.
        /// </summary>
        public bool Close(bool save = true)
        {
            closed = true;
            Application.documents.Remove(this);
            return true;
        }


        public void SaveAs(string path, SaveAsOptions options = null)
        {
            if (File.Exists(path) && options?.OverwriteExistingFile != true)
                throw new Exceptions.InvalidOperationException("The file already exists: " + path);
            // Only a line of text is written, not a family file. Since Load reads nothing from
            // files, such a file still loads back by its name.
            File.WriteAllText(path, "stand-in family " + Title);
            PathName = path;
            Title = Path.GetFileName(path);
        }

    }

    public class Settings
    {
        internal Settings(Document document) => Categories = new Categories(document);
        public Categories Categories { get; }
    }

    /// <summary>The categories a document knows, looked up by their built-in id.</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Document document;
        internal Categories(Document document) => this.document = document;
        public Category get_Item(BuiltInCategory category) => Category.GetCategory(document, category);
        /// <summary>
        /// Every BuiltInCategory value except INVALID is listed, each through GetCategory, not only
        /// the categories the document holds as in Revit.
        /// </summary>
        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID)
                .Select(c => Category.GetCategory(document, c)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    /// <summary>A shared or project parameter's binding to categories.</summary>
    public class BindingMap : IEnumerable
    {
        private readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();
        public bool Insert(Definition definition, Binding binding, ForgeTypeId group)
        {
            // Bindings are keyed by definition name and the group is ignored, so a second
            // definition with the same name is refused even when its GUID differs.
            if (bindings.ContainsKey(definition.Name)) return false;
            bindings[definition.Name] = binding;
            return true;
        }
        public Binding this[Definition definition] => bindings.TryGetValue(definition.Name, out var b) ? b : null;
        public IEnumerator GetEnumerator() => bindings.Values.GetEnumerator();
    }

    public abstract class Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public class InstanceBinding : Binding
    {
        public InstanceBinding(CategorySet categories) => Categories = categories;
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public bool Insert(Category category) { if (items.Contains(category)) return false; items.Add(category); return true; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A parameter's definition: its name and kind.</summary>
    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId type)
        {
            Name = name;
            DataType = type;
        }
        public string Name { get; }
        public ForgeTypeId DataType { get; }
    }

    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ForgeTypeId type) : base(name, type) { }
    }

    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, ForgeTypeId type, Guid guid) : base(name, type) => GUID = guid;
        public Guid GUID { get; }
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type)
        {
            Name = name;
            Type = type;
        }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
    }

    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
        public string Filename { get; set; } = "";
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        public DefinitionGroup Create(string name)
        {
            var g = new DefinitionGroup();
            groups.Add(g);
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> items = new List<Definition>();
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (items.Any(d => d.Name == options.Name)) throw new Exceptions.ArgumentException("A definition of that name exists.");
            var d = new ExternalDefinition(options.Name, options.Type, options.GUID) { Visible = options.Visible, Description = options.Description };
            items.Add(d);
            return d;
        }
        public IEnumerator<Definition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SharedParameterElement : Element
    {
        public Guid GuidValue { get; set; }
        /// <summary>
        /// The definition is always of text type, whatever the parameter was made with.
        /// </summary>
        public InternalDefinition GetDefinition() => new InternalDefinition(Name, SpecTypeId.String.Text);
        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    /// <summary>A value on an element, kept as given.</summary>
    public class Parameter : APIObject
    {
        private object value;

        public Parameter(Element element, Definition definition, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Element = element;
            Definition = definition;
            BuiltIn = builtIn;
            // A built-in parameter's id is its number, as Revit gives it.
            Id = builtIn == BuiltInParameter.INVALID ? Element.NewId() : new ElementId(builtIn);
            StorageType = StorageOf(definition.DataType);
        }

        internal BuiltInParameter BuiltIn { get; }
        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public StorageType StorageType { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public bool HasValue => value != null;

        private static StorageType StorageOf(ForgeTypeId type)
        {
            if (type == null) return StorageType.String;
            if (type == SpecTypeId.Int.Integer || type == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            if (type == SpecTypeId.String.Text) return StorageType.String;
            if (type == SpecTypeId.Reference.Material || type.TypeId.StartsWith("autodesk.spec.reference")) return StorageType.ElementId;
            return StorageType.Double;
        }

        public double AsDouble() => value is double d ? d : value is int i ? i : 0;
        public int AsInteger() => value is int i ? i : 0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        private bool Store(object v)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            Element?.Document?.Modified("set a parameter");
            value = v;
            return true;
        }

        public bool Set(double v) => StorageType == StorageType.Double && Store(v);
        public bool Set(int v) => (StorageType == StorageType.Integer || StorageType == StorageType.Double) && Store(StorageType == StorageType.Double ? (object)(double)v : v);
        public bool Set(string v) => StorageType == StorageType.String && Store(v);
        public bool Set(ElementId v) => StorageType == StorageType.ElementId && Store(v);
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Finds the elements of a document by class, category and kind.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> query;

        /// <summary>
        /// The document's elements are copied when the collector is made. Enumerating with no
        /// filter gives all of them, whereas Revit throws until a filter is applied.
        /// </summary>
        public FilteredElementCollector(Document document) => query = document.Elements.ToList();

        public FilteredElementCollector OfClass(Type type) { query = query.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { query = query.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { query = query.Where(filter.PassesFilter); return this; }
        public IEnumerator<Element> GetEnumerator() => query.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) => this.type = type;
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly ICollection<BuiltInCategory> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) => this.categories = categories;
        public override bool PassesFilter(Element element) => element.Category != null && categories.Contains(element.Category.BuiltInCategory);
    }

    public class ElementMulticlassFilter : ElementFilter
    {
        private readonly IList<Type> types;
        public ElementMulticlassFilter(IList<Type> types) => this.types = types;
        public override bool PassesFilter(Element element) => types.Any(t => t.IsInstanceOfType(element));
    }

}
