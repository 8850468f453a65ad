using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Keeps the texture switch on mesh families in step with the licence. Each family has a
    /// hidden yes/no mapping parameter that shows the mapped import, and a plain parameter,
    /// evaluated as not(mapping), that shows the plain import. Saves and synchronizations write
    /// the switch off; opening, saving and idle passes write it back on while the licence holds.
    /// </summary>
    public static class TextureLock
    {
        /// <summary>
        /// Imports the mesh without texture coordinates into a scratch family and copies it into
        /// the given family, so it shows with plain shading.
        /// </summary>
        public static ImportInstance ImportPlain(Application app, Document fam, string template, string obj, OBJImportOptions options)
        {
            // plain.obj sits beside the source file and replaces any file there with that name.
            string plain = Path.Combine(Path.GetDirectoryName(obj), "plain.obj");
            // Texture coordinate lines are dropped and face corners rewritten. For example, "f
            // 1/2/3 4/5/6" becomes "f 1//3 4//6".
            File.WriteAllLines(plain, File.ReadLines(obj).Where(l => !l.StartsWith("vt ")).Select(WithoutUv));
            Document scratch = app.NewFamilyDocument(template);
            try
            {
                ElementId mesh;
                using (Transaction t = new Transaction(scratch, "Plain mesh"))
                {
                    t.Start();
                    // Import needs a view. First throws when the template has no non-template plan
                    // view.
                    View view = new FilteredElementCollector(scratch).OfClass(typeof(ViewPlan)).Cast<View>().First(v => !v.IsTemplate);
                    mesh = scratch.Import(plain, options, view);
                    t.Commit();
                }
                CopyPasteOptions copy = new CopyPasteOptions();
                copy.SetDuplicateTypeNamesHandler(new UseDestination());
                // Only the first copied id is used, and it must be an ImportInstance, or the cast
                // throws.
                ElementId copied = ElementTransformUtils.CopyElements(scratch, new List<ElementId> { mesh }, fam, Transform.Identity, copy).First();
                ImportInstance plainInstance = (ImportInstance)fam.GetElement(copied);
                plainInstance.Pinned = false;
                return plainInstance;
            }
            finally { scratch.Close(false); }
        }

        private static string WithoutUv(string line)
        {
            if (!line.StartsWith("f "))
            {
                return line;
            }
            // Each corner drops its texture index; the normal stays.
            return "f " + string.Join(" ", line.Substring(2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => { string[] fields = v.Split('/'); return fields.Length < 3 ? fields[0] : fields[0] + "//" + fields[2]; }));
        }

        /// <summary>
        /// Adds the mapping switch to the family: the mapping parameter shows the mapped import,
        /// the plain parameter shows the plain one.
        /// </summary>
        public static void AddSwitch(Application app, Document fam, ImportInstance mapped, ImportInstance plain)
        {
            FamilyManager manager = fam.FamilyManager;
            // Shared parameters keep fixed GUIDs, which needs a shared parameter file; a temporary
            // one is used and the user's is put back below.
            string earlier = app.SharedParametersFilename;
            string dir = Path.Combine(Path.GetTempPath(), "DALRIBEX");
            string file = Path.Combine(dir, "shared-parameters-" + Guid.NewGuid().ToString("N") + ".txt");
            Directory.CreateDirectory(dir);
            // An empty file is a valid shared parameter file with no groups.
            File.WriteAllText(file, "");
            FamilyParameter mappingParameter, plainParameter;
            try
            {
                // The application's shared parameter file setting changes for the whole session
                // until it is reset below.
                app.SharedParametersFilename = file;
                DefinitionGroup group = app.OpenSharedParameterFile().Groups.Create("DalriBex");
                ExternalDefinition mappingDefinition = (ExternalDefinition)group.Definitions.Create(new ExternalDefinitionCreationOptions(MappingName, SpecTypeId.Boolean.YesNo)
                {
                    GUID = MappingId,
                    Visible = false,
                    Description = "Set by DalriBex for Revit. Please do not change it to get around the licence.",
                });
                ExternalDefinition plainDefinition = (ExternalDefinition)group.Definitions.Create(new ExternalDefinitionCreationOptions(PlainName, SpecTypeId.Boolean.YesNo)
                {
                    GUID = PlainId,
                    Visible = false,
                    Description = "Set by DalriBex for Revit. Please do not change it to get around the licence.",
                });
                // Both parameters are type parameters, because isInstance is false.
                mappingParameter = manager.AddParameter(mappingDefinition, GroupTypeId.Visibility, false);
                plainParameter = manager.AddParameter(plainDefinition, GroupTypeId.Visibility, false);
            }
            finally
            {
                // The shared parameter file belongs to the user - hand it back the way it was.
                try { app.SharedParametersFilename = earlier ?? ""; }
                finally { try { File.Delete(file); } catch (Exception e) { Log.Info("texture lock: shared parameter file not removed: " + Log.Private(e)); } }
            }
            // New families start on the plain mesh until the licence switches them.
            manager.Set(mappingParameter, 0);
            // The plain import shows exactly when the mapped one does not.
            manager.SetFormula(plainParameter, "not(" + MappingName + ")");
            // The mapped import is visible exactly when the mapping is yes.
            manager.AssociateElementParameterToFamilyParameter(mapped.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), mappingParameter);
            manager.AssociateElementParameterToFamilyParameter(plain.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), plainParameter);
        }

        private const string MappingName = "DalriBex Mapping";
        private const string PlainName = "DalriBex Plain";
        public static readonly Guid MappingId = new Guid("6F1D0C52-3B7E-4A51-9C1E-5A7D2B8E4F10");
        public static readonly Guid PlainId = new Guid("6F1D0C52-3B7E-4A51-9C1E-5A7D2B8E4F11");

        private static bool Licensed => Account.Session.Licensed;
        private static readonly List<Document> pending = new List<Document>();
        /// <summary>
        /// Documents in which only the switch changed since they were last saved; closing one
        /// of them skips the save prompt.
        /// </summary>
        private static readonly List<Document> lockOnly = new List<Document>();
        private static readonly List<Document> savedOff = new List<Document>();
        private static bool applied;
        /// <summary>
        /// Starts true so the first idle pass checks every open document.
        /// </summary>
        private static bool recheckAll = true;
        private static bool busy;
        private static DateTime nextLook;
        private const string SwitchOn = "DalriBex textures";
        private const string SwitchOff = "DalriBex textures off";

        // A document whose switch could not be written is tried again on a later idle pass,
        // each after its own wait.
        private sealed class Retry
        {
            public Document Doc;
            public DateTime At;
            public int Tries;
        }
        private static readonly List<Retry> retries = new List<Retry>();

        private static Retry RetryOf(Document doc)
        {
            // Entries for closed documents never match.
            return retries.Find(r => r.Doc.IsValidObject && r.Doc.Equals(doc));
        }

        private static void Done(Document doc)
        {
            // This also prunes entries for closed documents.
            retries.RemoveAll(r => !r.Doc.IsValidObject || r.Doc.Equals(doc));
        }

        public static void Start(UIControlledApplication app)
        {
            ControlledApplication controlled = app.ControlledApplication;
            controlled.DocumentOpened += (s, e) =>
            {
                // A family is switched on the next idle pass; a project right away.
                if (e.Document?.IsFamilyDocument == true)
                {
                    Queue(e.Document);
                }
                else
                {
                    // Projects are set right away at open, both on and off. A family gets the idle
                    // pass, which only turns it off.
                    Set(e.Document, Licensed, "opened");
                }
            };
            controlled.DocumentSaving += (s, e) => Saving(e.Document);
            controlled.DocumentSavingAs += (s, e) => Saving(e.Document);
            controlled.DocumentSaved += (s, e) => Saved(e.Document);
            controlled.DocumentSavedAs += (s, e) => Saved(e.Document);
            // What goes to the central model carries the switch off.
            controlled.DocumentSynchronizingWithCentral += (s, e) => Set(e.Document, false, "synchronizing");
            // Once the sync has finished the switch follows the licence again.
            controlled.DocumentSynchronizedWithCentral += (s, e) => Set(e.Document, Licensed, "synchronized");
            controlled.DocumentChanged += Changed;
            // A closed document is removed from every list so that no stale Document is kept.
            controlled.DocumentClosing += (s, e) => { pending.Remove(e.Document); lockOnly.Remove(e.Document); savedOff.Remove(e.Document); Done(e.Document); };
            app.Idling += Idle;
            app.DialogBoxShowing += SaveChangesPrompt;
            // A change of sign-in or licence rechecks every open document.
            app.Idling += Account.Session.Idling;
            Account.Session.Changed += () => recheckAll = true;
        }

        /// <summary>
        /// Sets the mapping parameter of the given family types to the licence.
        /// </summary>
        public static void Follow(Document doc, IEnumerable<ElementId> symbols)
        {
            // A type is written only when its value differs, so already-correct types cause no
            // change.
            int wanted = Licensed ? 1 : 0;
            foreach (ElementId id in symbols)
            {
                // Types without the parameter, or with a read-only one, are skipped.
                Parameter mapping = doc.GetElement(id)?.get_Parameter(MappingId);
                if (mapping != null && !mapping.IsReadOnly && mapping.AsInteger() != wanted)
                {
                    mapping.Set(wanted);
                }
            }
        }

        /// <summary>
        /// Switches every type of the family to the plain mesh.
        /// </summary>
        public static void Plain(Document fam)
        {
            FamilyParameter mapping = fam.FamilyManager.get_Parameter(MappingId);
            if (mapping != null)
            {
                SetTypes(fam, mapping, 0);
            }
        }

        /// <summary>
        /// Marks a document for the next idle pass.
        /// </summary>
        private static void Queue(Document doc)
        {
            if (doc != null && !pending.Contains(doc))
            {
                pending.Add(doc);
            }
        }

        private static void Saving(Document doc)
        {
            // Projects, and null or invalid documents, are written off directly. Set returns at
            // once for null or invalid ones.
            if (doc?.IsValidObject != true || !doc.IsFamilyDocument)
            {
                Set(doc, false, "saving");
                return;
            }
            // A mark left from an earlier save that never finished is cleared first.
            savedOff.Remove(doc);
            // Only a family whose switch this save actually turned off is switched back after it.
            int changed;
            // Set also returns true when nothing differed, so changed must be checked as well.
            if (Set(doc, false, "saving", out changed) && changed > 0)
            {
                savedOff.Add(doc);
            }
        }

        /// <summary>
        /// After a save, switches a family turned off for it back on while the licence holds.
        /// </summary>
        private static void Saved(Document doc)
        {
            if (doc?.IsValidObject != true || !doc.IsFamilyDocument)
            {
                Set(doc, Licensed, "saved");
                return;
            }
            // Remove both tests and consumes the mark, so each save restores at most once.
            if (savedOff.Remove(doc) && Licensed)
            {
                int changed;
                Set(doc, true, "saved", out changed, restore: true);
            }
        }

        private static void Changed(object sender, DocumentChangedEventArgs e)
        {
            if (busy)
            {
                return;
            }
            Document doc = e.GetDocument();
            // Any other edit means the document differs from its save by more than the switch.
            lockOnly.Remove(doc);
            // Undo, redo and rollbacks change element state directly.
            bool direct = e.Operation != UndoOperation.TransactionCommitted;
            if (doc.IsFamilyDocument)
            {
                // Without restore, idle passes only switch families off, so a family is queued
                // only when the licence does not hold.
                if (!Licensed)
                {
                    Queue(doc);
                }
                return;
            }
            // Already queued.
            if (pending.Contains(doc))
            {
                return;
            }
            // Undoing or redoing our own switch only matters without a licence.
            if (direct && e.GetTransactionNames().All(n => n == SwitchOn || n == SwitchOff))
            {
                if (!Licensed)
                {
                    Queue(doc);
                }
                return;
            }
            // Any added or changed family type is checked on the next idle pass.
            if (direct || e.GetModifiedElementIds().Concat(e.GetAddedElementIds()).Any(id => doc.GetElement(id) is FamilySymbol))
            {
                Queue(doc);
            }
        }

        private static void Idle(object sender, IdlingEventArgs e)
        {
            bool licensed = Licensed;
            DateTime clock = DateTime.UtcNow;
            // nextLook starts at DateTime.MinValue, so the first idle pass compares at once.
            if (clock >= nextLook)
            {
                // The licence is compared with what was last applied once a minute.
                nextLook = clock.AddMinutes(1);
                if (licensed != applied)
                {
                    recheckAll = true;
                }
            }
            bool retrying = retries.Any(r => clock >= r.At);
            if (!recheckAll && pending.Count == 0 && !retrying)
            {
                return;
            }
            Application app = ((UIApplication)sender).Application;
            string why = recheckAll ? "licence" : "changed";
            // Retry entries whose document has closed are dropped before any target is chosen, so
            // no later step touches a dead document.
            retries.RemoveAll(r => !r.Doc.IsValidObject);
            IEnumerable<Document> docs = recheckAll ? app.Documents.Cast<Document>() : pending;
            // A queued document with a retry that is not yet due is held back, even under a full
            // recheck, until its own wait has passed.
            List<Document> targets = docs.Where(d => d.IsValidObject && (RetryOf(d) is Retry r ? clock >= r.At : true)).ToList();
            // A due retry runs even when the document is neither queued nor part of a full
            // recheck.
            foreach (Retry r in retries.Where(r => clock >= r.At).ToList())
            {
                if (!targets.Contains(r.Doc))
                {
                    targets.Add(r.Doc);
                }
            }
            // Both marks are cleared before any write. Writes made below run with the busy flag
            // set, so Changed does not queue the document again.
            recheckAll = false;
            pending.Clear();

            // The applied state is recorded before the writes. A document that fails is left to
            // its retry, so the once-a-minute comparison does not start a new full recheck for it.
            applied = licensed;
            foreach (Document doc in targets)
            {
                Set(doc, licensed, RetryOf(doc) != null ? "retry" : why);
            }
        }

        /// <summary>
        /// Writes the switch into a document where it differs from what is wanted. Returns false
        /// when the write failed.
        /// </summary>
        private static bool Set(Document doc, bool on, string why)
        {
            int changed;
            return Set(doc, on, why, out changed);
        }

        /// <param name="restore">Switch a family on as well; otherwise only switching off is
        /// written into families.</param>
        private static bool Set(Document doc, bool on, string why, out int changed, bool restore = false)
        {
            changed = 0;
            // A document that cannot or need not be written counts as a success, so it never
            // enters the retry list.
            if (doc == null || !doc.IsValidObject || doc.IsReadOnly || doc.IsLinked)
            {
                return true;
            }
            bool family = doc.IsFamilyDocument;
            string title = doc.Title;
            try
            {
                List<Parameter> wrong = null;
                FamilyParameter mapping = null;
                int value = on ? 1 : 0;
                if (family)
                {
                    // A family is only switched on when restoring after a save.
                    mapping = on && !restore ? null : doc.FamilyManager.get_Parameter(MappingId);
                    // Counts the family types whose mapping value differs from the wanted one. A
                    // missing parameter, or a family switched on outside a restore, gives 0, and
                    // nothing is written.
                    changed = mapping == null ? 0 : doc.FamilyManager.Types.Cast<FamilyType>()
                        .Count(t => t.AsInteger(mapping).GetValueOrDefault() != value);
                }
                else
                {
                    wrong = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                        .Select(s => s.get_Parameter(MappingId))
                        .Where(p => p != null && !p.IsReadOnly && ((p.AsInteger() == 1) != on) && Editable(doc, p.Element.Id))
                        .ToList();
                    changed = wrong.Count;
                }
                if (changed == 0)
                {
                    Done(doc);
                    return true;
                }
                // A document that had no unsaved edits before the switch may close without a prompt.
                bool unmodified = !doc.IsModified;
                var failures = new RollBackOnErrors();
                // While set, Changed ignores the change events of this write, so the switch
                // neither queues the document again nor removes it from lockOnly.
                busy = true;
                TransactionStatus status;
                try
                {
                    status = SlotUpdater.Quietly(() =>
                    {
                        using (Transaction t = new Transaction(doc, on ? SwitchOn : SwitchOff))
                        {
                            FailureHandlingOptions options = t.GetFailureHandlingOptions();
                            options.SetFailuresPreprocessor(failures);
                            // A rolled-back transaction leaves no failure messages behind to be
                            // shown to the user.
                            options.SetClearAfterRollback(true);
                            t.SetFailureHandlingOptions(options);
                            // A transaction that fails to start is reported as Error and goes
                            // through Failed like a failed commit.
                            if (t.Start() != TransactionStatus.Started)
                            {
                                return TransactionStatus.Error;
                            }
                            if (family)
                            {
                                SetTypes(doc, mapping, value);
                            }
                            else
                            {
                                foreach (Parameter p in wrong)
                                {
                                    p.Set(value);
                                }
                            }
                            return t.Commit();
                        }
                    });
                }
                finally
                {
                    busy = false;
                }
                // Any status other than Committed, including a rollback by RollBackOnErrors, is
                // treated as a failed write and sets changed back to 0.
                if (status != TransactionStatus.Committed)
                {
                    Failed(doc, title, why, status + (failures.Error != null ? ": " + Log.Private(failures.Error, 200) : ""));
                    changed = 0;
                    return false;
                }
                Done(doc);
                // Only switching on counts, and only in a document that was unmodified and is not
                // workshared. A later edit removes the mark in Changed.
                if (on && unmodified && !doc.IsWorkshared && !lockOnly.Contains(doc))
                {
                    lockOnly.Add(doc);
                }
                Log.Info($"texture lock: {changed} model type{(changed == 1 ? "" : "s")} in '{title}' {(on ? "mapped" : "plain")} ({why})");
                return true;
            }
            catch (Exception e)
            {
                Failed(doc, title, why, Log.Private(e));
                changed = 0;
                return false;
            }
        }

        /// <summary>
        /// Sets the mapping parameter in every type of the family, not just the current one.
        /// </summary>
        private static void SetTypes(Document fam, FamilyParameter mapping, int value)
        {
            FamilyManager manager = fam.FamilyManager;
            FamilyType earlier = manager.CurrentType;
            bool moved = false;
            // The type list is copied because the current type changes inside the loop.
            foreach (FamilyType type in manager.Types.Cast<FamilyType>().ToList())
            {
                if (type.AsInteger(mapping).GetValueOrDefault() != value)
                {
                    // Types are compared by name. The value is written only into the current type,
                    // so each differing type is made current first.
                    if (manager.CurrentType?.Name != type.Name)
                    {
                        manager.CurrentType = type;
                        moved = true;
                    }
                    // Types that already hold the value are skipped, so the current type is not
                    // moved for them.
                    manager.Set(mapping, value);
                }
            }
            // Put the author's current type back.
            if (moved && earlier != null)
            {
                manager.CurrentType = earlier;
            }
        }

        /// <summary>
        /// Logs and reports a switch that could not be written. A workshared or closed document
        /// is reported once; any other is retried with a growing wait.
        /// </summary>
        private static void Failed(Document doc, string title, string why, string detail)
        {
            // A closed or workshared document gets no retry entry. A workshared one is reported on
            // every failure.
            if (!doc.IsValidObject || doc.IsWorkshared)
            {
                Log.Error($"texture lock: '{title}' not switched ({why}): {detail}");
                if (doc.IsValidObject)
                {
                    Account.Reports.Add("lock", "failed", "texture lock, workshared",
                        Account.Reports.Clean($"{why}: {detail}", title));
                }
                return;
            }
            Retry retry = RetryOf(doc);
            if (retry == null)
            {
                retries.Add(retry = new Retry { Doc = doc });
            }
            retry.Tries++;
            if (retry.Tries == 1)
            {
                // Other documents are reported on their first failure only.
                Account.Reports.Add("lock", "failed", "texture lock", Account.Reports.Clean($"{why}: {detail}", title));
            }
            // Two seconds, doubling up to five minutes; the log gets the first eight tries, then every twelfth.
            TimeSpan wait = TimeSpan.FromSeconds(Math.Min(300, 2 * Math.Pow(2, Math.Min(retry.Tries - 1, 10))));
            retry.At = DateTime.UtcNow + wait;
            // Logs tries 1 to 8, then 12, 24, 36 and so on.
            if (retry.Tries <= 8 || retry.Tries % 12 == 0)
            {
                Log.Error($"texture lock: '{title}' not switched ({why}): {detail}; trying again in {wait.TotalSeconds:0} s (try {retry.Tries})");
            }
        }

        /// <summary>
        /// Answers No to the save prompt of a document in which only the switch changed since
        /// it was saved.
        /// </summary>
        private static void SaveChangesPrompt(object sender, DialogBoxShowingEventArgs e)
        {
            if (e is TaskDialogShowingEventArgs dialog && dialog.DialogId == "TaskDialog_Save_File")
            {
                // The document is matched only on the exact prompt text built from its title.
                Document doc = lockOnly.FirstOrDefault(d => d.IsValidObject && (dialog.Message == "Do you want to save changes to " + d.Title + "?"));
                // The prompt is answered only when exactly one open document has that title, with
                // or without its extension. An ambiguous title keeps the prompt.
                if (doc == null || !(sender is UIApplication app) || app.Application.Documents.Cast<Document>().Count(d => d.Title.Equals(doc.Title, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(d.Title).Equals(doc.Title, StringComparison.OrdinalIgnoreCase)) != 1)
                {
                    return;
                }
                dialog.OverrideResult((int)TaskDialogResult.No);
                Log.Info($"texture lock: closed '{doc.Title}' without asking (only the texture switch had changed since it was saved)");
            }
        }

        /// <summary>
        /// Whether the element can be written now: always outside worksharing, otherwise only
        /// when no other user owns it and the central model holds no newer or deleted version.
        /// </summary>
        private static bool Editable(Document doc, ElementId id)
        {
            if (!doc.IsWorkshared)
            {
                return true;
            }
            // An element held by another user cannot be written without a failure.
            if (WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser)
            {
                return false;
            }
            ModelUpdatesStatus status = WorksharingUtils.GetModelUpdatesStatus(doc, id);
            // An element that is newer or deleted in the central model would need a reload before
            // any write.
            return status != ModelUpdatesStatus.DeletedInCentral && status != ModelUpdatesStatus.UpdatedInCentral;
        }

        /// <summary>
        /// Keeps the destination's types when copied types have the same names.
        /// </summary>
        private sealed class UseDestination : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// Keeps the family's existing types instead of renaming the copies.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
        }

        /// <summary>
        /// Deletes warnings and rolls back on errors, keeping the first error's text.
        /// </summary>
        private sealed class RollBackOnErrors : IFailuresPreprocessor
        {
            public string Error;
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool errors = false;
                foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
                {
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(failure);
                    }
                    else
                    {
                        errors = true;
                        // Only the first error's text is kept. When reading the description fails,
                        // the severity name is stored instead.
                        if (Error == null)
                        {
                            try { Error = failure.GetDescriptionText(); }
                            catch (Exception) { Error = failure.GetSeverity().ToString(); }
                        }
                    }
                }
                // One error rolls back the whole transaction, so either all types change or none
                // do.
                return errors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }
}
