// Stands in for Revit's API (Autodesk.Revit.ApplicationServices): the session's settings, its
// open documents, its appearance library and its events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// None of these events is ever raised in this stub, unlike Revit, which raises them as
        /// documents open, change, save, synchronise and close.
        /// </summary>
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavingEventArgs> DocumentSaving;
        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        /// <summary>
        /// Fixed at "2024" and settable here, unlike Revit, where VersionNumber is read-only and
        /// reports the running version.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";
    }

    public class Application : ControlledApplication
    {
        internal readonly List<Document> documents = new List<Document>();
        private readonly List<Asset> library = new List<Asset> { Asset.OfSchema("PrismOpaqueSchema") };

        public IEnumerable<Document> Documents => documents;
        public string FamilyTemplatePath { get; set; } = "";
        public string SharedParametersFilename { get; set; } = "";
        public LanguageType Language { get; set; } = LanguageType.English_USA;

        /// <summary>
        /// Only checks that the template exists and never reads it, unlike Revit, which builds the
        /// family document from the template.
        /// </summary>
        public Document NewFamilyDocument(string template)
        {
            if (!File.Exists(template)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The template does not exist: " + template);
            return new Document(this, true) { Title = "Family1" };
        }

        public Document OpenDocumentFile(string path)
        {
            if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + path);
            return new Document(this, Path.GetExtension(path).Equals(".rfa", StringComparison.OrdinalIgnoreCase)) { Title = Path.GetFileName(path), PathName = path };
        }

        /// <summary>The shared parameter file named by SharedParametersFilename, made when missing.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename)) return null;
            if (!files.TryGetValue(SharedParametersFilename, out var file))
                files[SharedParametersFilename] = file = new DefinitionFile { Filename = SharedParametersFilename };
            return file;
        }

        private readonly Dictionary<string, DefinitionFile> files = new Dictionary<string, DefinitionFile>();

        /// <summary>
        /// Ignores the type and always returns the one opaque asset, unlike Revit, which returns
        /// the library assets of the given type.
        /// </summary>
        public IList<Asset> GetAssets(AssetType type) => library;

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }

    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        /// <summary>
        /// Never set in this stub, so it is always null, unlike Revit, which gives the opened
        /// document.
        /// </summary>
        public Document Document { get; }
    }

    public class DocumentEventArgs : RevitAPIEventArgs
    {
        public Document Document { get; }
    }

    public class DocumentSavingEventArgs : DocumentEventArgs { }
    public class DocumentSavingAsEventArgs : DocumentEventArgs { }
    public class DocumentSavedEventArgs : DocumentEventArgs { }
    public class DocumentSavedAsEventArgs : DocumentEventArgs { }
    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs { }
    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs { }
    public class DocumentClosingEventArgs : DocumentEventArgs { }

    public enum UndoOperation { TransactionCommitted }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> added, modified;
        private readonly IList<string> names;

        public UndoOperation Operation { get; }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => added.Where(id => filter.PassesFilter(document, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => modified.Where(id => filter.PassesFilter(document, id)).ToList();
        public IList<string> GetTransactionNames() => names;
    }
}
