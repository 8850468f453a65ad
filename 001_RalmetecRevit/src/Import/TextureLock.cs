/*
 * Keeps textured imports in families and projects behind a hidden yes/no parameter that follows
 * the licence state. When a family is built, ImportPlain makes a copy of a mesh with no texture
 * coordinates, and AddSwitch ties the visibility of the mapped and plain imports to that
 * parameter. At run time, Start hooks document events. Opening, changes and licence changes queue
 * documents, and the idle handler later passes them to Set. Saving and synchronising switch
 * documents off, and the matching completion events switch them back. Passes that fail go into a
 * retry list with growing delays, and the static lists of documents are cleared for a document
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ralmetec.Revit.Account;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Import
{
    // Keeps textured (mapped) imports behind a hidden yes/no family parameter that follows the licence.
    // Each family carries a mapped import shown by the mapping switch and a plain copy shown by its
    // negation; documents are switched off before saving or synchronising and back on afterwards.
    public static class TextureLock
    {
        /// <summary>
        /// PartId derives its GUIDs from MappingId, and every lookup uses get_Parameter(MappingId).
        /// Families that already carry these GUIDs would no longer be found if either value
        /// changed.
        /// </summary>
        public static readonly Guid MappingId = new Guid("6f1d0c52-3b7e-4a51-9c1e-5a7d2b8e4f10");
        public static readonly Guid PlainId = new Guid("6f1d0c52-3b7e-4a51-9c1e-5a7d2b8e4f11");
        /// <summary>
        /// Documents to pass to Set at the next idle. Queue adds them without duplicates, and each
        /// idle pass that does work clears the list.
        /// </summary>
        static readonly List<Document> pending = new List<Document>();
        /// <summary>
        /// Documents that had no unsaved changes when the switch went on. SaveChangesPrompt may
        /// answer "No" for them, and any later change not made by Set removes them.
        /// </summary>
        static readonly List<Document> lockOnly = new List<Document>();
        /// <summary>
        /// Family documents that Saving actually switched off, so Saved switches back only those.
        /// </summary>
        static readonly List<Document> savedOff = new List<Document>();
        /// <summary>
        /// Holds at most one entry per document (RetryOf and Failed reuse it), removed by Done or
        /// when the document closes.
        /// </summary>
        static readonly List<Retry> retries = new List<Retry>();
        /// <summary>
        /// Changed uses this to see whether any family symbol was added or modified.
        /// </summary>
        static readonly ElementClassFilter Types = new ElementClassFilter(typeof(FamilySymbol));
        /// <summary>
        /// At is the UTC time before which the document is not tried again. Tries counts failures
        /// since the entry was created, and Done drops the entry.
        /// </summary>
        class Retry
        {
            public Document Doc;
            public DateTime At;
            public int Tries;
        }
        /// <summary>
        /// On a type-name clash while copying into the family, keeps the types already in the
        /// target.
        /// </summary>
        class UseDestination : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
        /// <summary>
        /// The formulas written by AddSwitch refer to the parameters by these names. Changed uses
        /// the two transaction names to recognise the switch transactions Set runs.
        /// </summary>
        const string MappingName = "DalriBex Mapping", PlainName = "DalriBex Plain", SwitchOn = "DalriBex textures", SwitchOff = "DalriBex textures off";
        static bool recheckAll = true;     // at the first idle, and again whenever the licence changes
        /// <summary>
        /// applied is the licence state the last working idle pass used. busy is true while Set
        /// runs its transaction, so Changed ignores the events that transaction raises.
        /// </summary>
        static bool applied, busy;
        /// <summary>
        /// The licence is compared with applied at most once a minute, as a fallback to the
        /// Session.Changed event.
        /// </summary>
        static DateTime nextLook;
        /// <summary>
        /// Deletes warnings and rolls the transaction back on any message of higher severity. The
        /// first such message is kept for the log, and its severity name is used if its text cannot
        /// be read. Example: one warning and one error give a deleted warning, Error set from the
        /// error, and a rollback.
        /// </summary>
        class RollBackOnErrors : IFailuresPreprocessor
        {
            public string Error;
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                var removed = false;
                foreach (var message in accessor.GetFailureMessages())
                    if (message.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(message);
                    else { removed = true; if (Error == null) try { Error = message.GetDescriptionText(); } catch (System.Exception) { Error = message.GetSeverity().ToString(); } }
                return removed ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Writes plain.obj beside the source file, imports it into a throwaway family made from
        /// the template, and copies the result into fam. CopyElements needs an open transaction in
        /// fam, and the template needs a plan view that is not a view template, or First throws.
        /// Returns the copy unpinned.
        /// </summary>
        public static ImportInstance ImportPlain(Application app, Document fam, string template, string obj, OBJImportOptions options)
        {
            // The mapping file without texture coordinates: "vt" lines dropped and the UV index
            // removed from every face.
            var plain = Path.Combine(Path.GetDirectoryName(obj), "plain.obj");
            // Example: "f 1/2/3 4/5/6" becomes "f 1//3 4//6", and every "vt ..." line disappears.
            File.WriteAllLines(plain, File.ReadLines(obj).Where(l => !l.StartsWith("vt ")).Select(WithoutUv));
            // Imported into a separate family document first, then copied into the target family.
            var draft = app.NewFamilyDocument(template);
            try
            {
                ElementId element;
                using (var t = new Transaction(draft, "Plain mesh"))
                {
                    t.Start();
                    // The import needs a view, and the first plan view that is not a template is
                    // used.
                    var plan = new FilteredElementCollector(draft).OfClass(typeof(ViewPlan)).Cast<View>().First(v => !v.IsTemplate);
                    element = draft.Import(plain, options, plan);
                    t.Commit();
                }
                var copyOptions = new CopyPasteOptions();
                copyOptions.SetDuplicateTypeNamesHandler(new UseDestination());
                // The identity transform leaves the copy where it was imported in the draft.
                var copied = ElementTransformUtils.CopyElements(draft, new List<ElementId> { element }, fam, Transform.Identity, copyOptions);
                var id = copied.First();
                var result = (ImportInstance)fam.GetElement(id);
                result.Pinned = false;
                return result;
            }
            finally { draft.Close(false); }
        }
        /// <summary>
        /// Removes only the middle (UV) index. "1/2/3" becomes "1//3", "1/2" becomes "1", "1" stays
        /// "1", and "1//3" stays the same because its UV part is already empty. Any line not
        /// starting with "f " passes through unchanged.
        /// </summary>
        static string WithoutUv(string line)
        {
            if (!line.StartsWith("f ")) return line;
            return "f " + string.Join(" ", NetFramework.Split(line.Substring(2), ' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => { var part = v.Split('/'); return part.Length < 3 ? part[0] : part[0] + "//" + part[2]; }));
        }
        /// <summary>
        /// Needs an open transaction in fam. With show null, only mapped[0] and plain[0] are wired.
        /// Otherwise mapped and plain need at least show.Count entries, and part i is shown only
        /// when both the switch and the user's show[i] parameter are on.
        /// </summary>
        public static void AddSwitch(Application app, Document fam, List<ImportInstance> mapped, List<ImportInstance> plain, List<string> show)
        {
            var manager = fam.FamilyManager;
            FamilyParameter line, paint;
            var wrinkleLines = new List<FamilyParameter>();
            var plainLines = new List<FamilyParameter>();
            var previous = app.SharedParametersFilename;
            // A new GUID-named file for each call, so the shared parameter file set on app is
            // never one a user relies on.
            var copy = Path.Combine(Path.GetTempPath(), "DALRIBEX");
            var shared = Path.Combine(copy, $"shared-parameters-{Guid.NewGuid():N}.txt");
            Directory.CreateDirectory(copy);
            // Created empty so that OpenSharedParameterFile has a file to open before any group
            // exists.
            File.WriteAllText(shared, "");
            try
            {
                app.SharedParametersFilename = shared;
                var file = app.OpenSharedParameterFile();
                var group = file.Groups.Create("DalriBex");
                var use = (ExternalDefinition)group.Definitions.Create(new ExternalDefinitionCreationOptions(MappingName, SpecTypeId.Boolean.YesNo)
                    { GUID = MappingId, Visible = false, Description = "Set by DalriBex for Revit. Please do not change it to get around the licence." });
                var flatUse = (ExternalDefinition)group.Definitions.Create(new ExternalDefinitionCreationOptions(PlainName, SpecTypeId.Boolean.YesNo)
                    { GUID = PlainId, Visible = false, Description = "Set by DalriBex for Revit. Please do not change it to get around the licence." });
                // The two main switches are type parameters (false), and the per-part parameters
                // below are instance parameters (true).
                line = manager.AddParameter(use, GroupTypeId.Visibility, false);
                paint = manager.AddParameter(flatUse, GroupTypeId.Visibility, false);
                for (var i = 0; show != null && i < show.Count; i++)
                {
                    wrinkleLines.Add(manager.AddParameter((ExternalDefinition)group.Definitions.Create(
                        new ExternalDefinitionCreationOptions($"{MappingName} {i + 1}", SpecTypeId.Boolean.YesNo)
                        { GUID = PartId(i, 0), Visible = false, Description = "Set by DalriBex for Revit. Please do not change it to get around the licence." }), GroupTypeId.Visibility, true));
                    plainLines.Add(manager.AddParameter((ExternalDefinition)group.Definitions.Create(
                        new ExternalDefinitionCreationOptions($"{PlainName} {i + 1}", SpecTypeId.Boolean.YesNo)
                        { GUID = PartId(i, 1), Visible = false, Description = "Set by DalriBex for Revit. Please do not change it to get around the licence." }), GroupTypeId.Visibility, true));
                }
            }
            finally
            {
                // The user's shared parameter file is put back even when a definition fails, with
                // "" when none was set. A temp file that cannot be deleted is only logged.
                try { app.SharedParametersFilename = previous ?? ""; }
                finally { try { File.Delete(shared); } catch (System.Exception ex) { Log.Info("texture lock: shared parameter file not removed: " + Log.Private(ex)); } }
            }
            // New families start plain. Only Follow or a restore after saving sets 1.
            manager.Set(line, 0);
            // The plain parameter always holds the opposite of the mapping switch, so exactly one
            // of the two imports is visible.
            manager.SetFormula(paint, "not(" + MappingName + ")");
            if (show == null) { manager.AssociateElementParameterToFamilyParameter(mapped[0].get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), line); manager.AssociateElementParameterToFamilyParameter(plain[0].get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), paint); }
            else for (var i = 0; i < show.Count; i++)
            {
                // This visible instance parameter defaults to 1, so each part shows until the user
                // turns it off.
                var wrinkle = manager.AddParameter(show[i], GroupTypeId.Visibility, SpecTypeId.Boolean.YesNo, true);
                manager.Set(wrinkle, 1);
                manager.SetFormula(wrinkleLines[i], "and(" + MappingName + ", " + show[i] + ")");
                manager.SetFormula(plainLines[i], "and(" + PlainName + ", " + show[i] + ")");
                manager.AssociateElementParameterToFamilyParameter(mapped[i].get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), wrinkleLines[i]);
                manager.AssociateElementParameterToFamilyParameter(plain[i].get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), plainLines[i]);
            }
        }
        // A separate GUID for each part's mapped and plain parameters, derived from the mapping GUID.
        static Guid PartId(int part, int kind)
        {
            var bytes = MappingId.ToByteArray();
            // The last byte becomes 32 + 2·part + kind. Part 0 gives 32 (mapped) and 33 (plain),
            // and part 1 gives 34 and 35.
            bytes[15] = (byte)(32 + part * 2 + kind);
            return new Guid(bytes);
        }
        static bool Licensed { get { return Session.Licensed; } }
        /// <summary>
        /// Entries whose document has closed are skipped before Equals is called on them.
        /// </summary>
        static Retry RetryOf(Document doc) { return retries.Find(r => r.Doc.IsValidObject && r.Doc.Equals(doc)); }
        /// <summary>
        /// Also removes entries for documents that are no longer valid.
        /// </summary>
        static void Done(Document doc) { retries.RemoveAll(r => !r.Doc.IsValidObject || r.Doc.Equals(doc)); }

        /// <summary>
        /// Must be called once at start-up, because each call adds the handlers again. Opened
        /// families are queued for the idle pass, and projects are switched at once.
        /// </summary>
        public static void Start(UIControlledApplication app)
        {
            var c = app.ControlledApplication;
            c.DocumentOpened += (s, e) => { if (e.Document?.IsFamilyDocument == true) Queue(e.Document); else Set(e.Document, Licensed, "opened"); };
            c.DocumentSaving += (s, e) => Saving(e.Document);
            c.DocumentSavingAs += (s, e) => Saving(e.Document);
            c.DocumentSaved += (s, e) => Saved(e.Document);
            c.DocumentSavedAs += (s, e) => Saved(e.Document);
            c.DocumentSynchronizingWithCentral += (s, e) => Set(e.Document, false, "synchronizing");
            c.DocumentSynchronizedWithCentral += (s, e) => Set(e.Document, Licensed, "synchronized");
            c.DocumentChanged += Changed;
            // Drops the closing document from every list, so no pass works on a closed document.
            c.DocumentClosing += (s, e) => { pending.Remove(e.Document); lockOnly.Remove(e.Document); savedOff.Remove(e.Document); Done(e.Document); };
            app.Idling += Idle;
            app.DialogBoxShowing += SaveChangesPrompt;
            app.Idling += Session.Idling;
            Session.Changed += () => { recheckAll = true; };
        }

        // ---- materials use -----------------------------------------------------
        public static void Follow(Document doc, IEnumerable<ElementId> symbols)
        {
            // Needs an open transaction. Ids that resolve to no element, or whose element lacks
            // the parameter, are skipped, and values already right are left alone.
            int wanted = Licensed ? 1 : 0;
            foreach (var id in symbols)
            {
                var p = doc.GetElement(id)?.get_Parameter(MappingId);
                if (p != null && !p.IsReadOnly && p.AsInteger() != wanted) p.Set(wanted);
            }
        }

        // ---- paper -------------------------------------------------------------
        public static void Plain(Document fam)
        {
            // Turns every type off, and does nothing when the family has no mapping parameter.
            // Needs an open transaction.
            var mapping = fam.FamilyManager.get_Parameter(MappingId);
            if (mapping != null) SetTypes(fam, mapping, 0);
        }

        // ---- saving ------------------------------------------------------------

        static void Saving(Document doc)
        {
            // Project documents are simply switched off. A family goes into savedOff only when Set
            // really changed a type, so Saved restores nothing that was already off.
            if (doc?.IsValidObject != true || !doc.IsFamilyDocument) { Set(doc, false, "saving"); return; }
            savedOff.Remove(doc);
            int touched;
            if (Set(doc, false, "saving", out touched) && touched > 0) savedOff.Add(doc);
        }

        static void Saved(Document doc)
        {
            if (doc?.IsValidObject != true || !doc.IsFamilyDocument) { Set(doc, Licensed, "saved"); return; }
            // restore: true is needed because Set skips families when switching on without it.
            if (savedOff.Remove(doc) && Licensed) { int _; Set(doc, true, "saved", out _, restore: true); }
        }

        static void Queue(Document doc) { if (doc != null && !pending.Contains(doc)) pending.Add(doc); }

        // ---- changed -----------------------------------------------------------

        static void Changed(object sender, DocumentChangedEventArgs e)
        {
            // Events caused by Set's own switch transaction are ignored.
            if (busy) return;
            var doc = e.GetDocument();
            // Any other change means the document no longer differs from its saved state by the
            // switch alone.
            lockOnly.Remove(doc);
            // Anything other than a plain commit (undo, redo, rollback) may have brought an old value back.
            var any = e.Operation != UndoOperation.TransactionCommitted;
            // Family documents are queued only when unlicensed, to switch them off again. Set
            // never switches a family on from the idle pass.
            if (doc.IsFamilyDocument) { if (!Licensed) Queue(doc); return; }
            if (pending.Contains(doc)) return;
            // Undoing or redoing only switch transactions is re-checked just when unlicensed.
            if (any && e.GetTransactionNames().All(n => n == SwitchOn || n == SwitchOff)) { if (!Licensed) Queue(doc); return; }
            // Queues after an undo, redo or rollback, or whenever a family symbol was added or
            // modified.
            if (any || e.GetModifiedElementIds(Types).Count > 0 || e.GetAddedElementIds(Types).Count > 0) Queue(doc);
        }

        // ---- idle --------------------------------------------------------------

        static void Idle(object sender, IdlingEventArgs e)
        {
            var now = Licensed;
            var clock = DateTime.UtcNow;
            // Example: when the licence lapses, within a minute now differs from applied, so every
            // open document is switched off with reason "licence".
            if (clock >= nextLook) { nextLook = clock.AddMinutes(1); if (now != applied) recheckAll = true; }
            var due = retries.Any(r => clock >= r.At);
            // Returns cheaply on most idles, when nothing is queued and no retry is due.
            if (!recheckAll && pending.Count == 0 && !due) return;
            var app = ((UIApplication)sender).Application;
            var reason = recheckAll ? "licence" : "changed";
            retries.RemoveAll(r => !r.Doc.IsValidObject);
            // With recheckAll, every open document is checked, otherwise only the queued ones.
            // Documents whose retry is not yet due are skipped.
            var next = (recheckAll ? app.Documents.Cast<Document>() : pending)
                .Where(d => d.IsValidObject && (!(RetryOf(d) is Retry r) || clock >= r.At)).ToList();
            // Due retries are added even when the document was not queued.
            foreach (var r in retries.Where(r => clock >= r.At).ToList()) if (!next.Contains(r.Doc)) next.Add(r.Doc);
            // State is reset before the loop, so the documents queued during this pass are those
            // of the next one.
            recheckAll = false;
            pending.Clear();
            applied = now;
            foreach (var doc in next) Set(doc, now, RetryOf(doc) != null ? "retry" : reason);
        }

        // Reports whether the document no longer needs the check: a missing, read-only or linked
        // document is not acted on at all, and a pass that worked leaves nothing to retry.
        static bool Set(Document doc, bool on, string why) { int _; return Set(doc, on, why, out _); }

        // The mapping value is per family type in a family document, and per family symbol in a project.
        static bool Set(Document doc, bool on, string why, out int changed, bool restore = false)
        {
            // Returns true for a missing, closed, read-only or linked document, meaning nothing is
            // left to retry.
            changed = 0;
            if (doc == null || !doc.IsValidObject || doc.IsReadOnly || doc.IsLinked) return true;
            var family = doc.IsFamilyDocument;
            var title = doc.Title;
            try
            {
                List<Parameter> wrong = null;
                FamilyParameter mapping = null;
                var value = on ? 1 : 0;
                // In a family, the parameter is looked up only when switching off or restoring.
                // Switching on otherwise finds no parameter, counts 0 changes, and returns.
                if (family) { mapping = on && !restore ? null : doc.FamilyManager.get_Parameter(MappingId); changed = mapping == null ? 0 : doc.FamilyManager.Types.Cast<FamilyType>().Count(t => t.AsInteger(mapping).GetValueOrDefault() != value); }
                else { wrong = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Select(s => s.get_Parameter(MappingId)).Where(p => p != null && !p.IsReadOnly && p.AsInteger() == 1 != on && Editable(doc, p.Element.Id)).ToList(); changed = wrong.Count; }
                if (changed == 0) { Done(doc); return true; }      // nothing, and nothing to retry
                // Read before the transaction, which itself marks the document modified.
                var clean = !doc.IsModified;
                var failures = new RollBackOnErrors();
                busy = true;
                TransactionStatus status;
                try
                {
                    status = SlotUpdater.Quietly(() =>
                    {
                    using (var transaction = new Transaction(doc, on ? SwitchOn : SwitchOff))
                    {
                        var options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failures);
                        options.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(options);
                        // A transaction that cannot start is reported as Error and goes through
                        // the same failure path.
                        if (transaction.Start() != TransactionStatus.Started) return TransactionStatus.Error;
                        if (family) SetTypes(doc, mapping, value);
                        else foreach (var p in wrong) p.Set(value);
                        return transaction.Commit();
                    }
                    });
                }
                finally { busy = false; }
                // A pass that did not commit schedules a retry. changed is reset so Saving does
                // not add the document to savedOff.
                if (status != TransactionStatus.Committed)
                {
                    Failed(doc, title, why, status + (failures.Error != null ? ": " + Log.Private(failures.Error, 200) : ""));
                    changed = 0;
                    return false;
                }
                Done(doc);
                // A document that was clean before the switch went on only carries the switch change,
                // so its save prompt can be answered without asking.
                if (on && clean && !doc.IsWorkshared && !lockOnly.Contains(doc)) lockOnly.Add(doc);
                // Example: "texture lock: 3 model types in 'Kitchen' plain (saving)".
                Log.Info($"texture lock: {changed} model type{(changed == 1 ? "" : "s")} in '{title}' {(on ? "mapped" : "plain")} ({why})");
                return true;
            }
            catch (System.Exception ex) { Failed(doc, title, why, Log.Private(ex)); changed = 0; return false; }
        }

        // Sets the value on every family type that differs, then puts the current type back.
        static void SetTypes(Document fam, FamilyParameter mapping, int value)
        {
            // FamilyManager.Set writes only to the current type, so each type that differs is made
            // current in turn.
            var manager = fam.FamilyManager;
            var restore = manager.CurrentType;
            var touched = false;
            foreach (var type in manager.Types.Cast<FamilyType>().ToList())
                if (type.AsInteger(mapping).GetValueOrDefault() != value)
                {
                    if (manager.CurrentType?.Name != type.Name) { manager.CurrentType = type; touched = true; }
                    manager.Set(mapping, value);
                }
            // The type the user had current is put back only when another one was made current.
            if (touched && restore != null) manager.CurrentType = restore;
        }

        static void Failed(Document doc, string title, string why, string detail)
        {
            // A closed or workshared document is logged but never retried. A report is added only
            // while the document is still valid.
            if (!doc.IsValidObject || doc.IsWorkshared)
            {
                Log.Error($"texture lock: '{title}' not switched ({why}): {detail}");
                if (doc.IsValidObject) Reports.Add("lock", "failed", "texture lock, workshared", Reports.Clean($"{why}: {detail}", title));
                return;
            }
            var retry = RetryOf(doc);
            if (retry == null) retries.Add(retry = new Retry { Doc = doc });
            retry.Tries++;
            // The report is added only for the first failure in a row.
            if (retry.Tries == 1) Reports.Add("lock", "failed", "texture lock", Reports.Clean($"{why}: {detail}", title));
            // Example: try 1 waits 2 s, try 2 waits 4 s, try 8 waits 256 s, and try 9 would be 512
            // s, capped at 300. The exponent stops at 10.
            var wait = TimeSpan.FromSeconds(Math.Min(300, 2 * Math.Pow(2, Math.Min(retry.Tries - 1, 10))));
            retry.At = DateTime.UtcNow + wait;
            // Logs tries 1 to 8 and then only every twelfth (12, 24, ...).
            if (retry.Tries <= 8 || retry.Tries % 12 == 0) Log.Error($"texture lock: '{title}' not switched ({why}): {detail}; trying again in {wait.TotalSeconds:0} s (try {retry.Tries})");
        }

        // ---- members -----------------------------------------------------------

        // Answers "No" to the save prompt of a document whose only change is the texture switch.
        // In a non-English session the prompt is matched by a unique document title instead.
        static void SaveChangesPrompt(object sender, DialogBoxShowingEventArgs e)
        {
            var dialog = e as TaskDialogShowingEventArgs;
            // Only the "save changes" task dialog is handled, and all others pass through.
            if (dialog == null || dialog.DialogId != "TaskDialog_Save_File") return;
            var app = sender as UIApplication;
            if (app == null) return;
            var message = dialog.Message ?? "";
            // English prompts are matched exactly against each title in lockOnly.
            var doc = lockOnly.FirstOrDefault(d => d.IsValidObject && message == "Do you want to save changes to " + d.Title + "?");
            if (doc == null && !English(app.Application.Language))
            {
                var found = app.Application.Documents.Cast<Document>().Where(d => d.IsValidObject && d.Title.Length > 0 && message.Contains(d.Title)).ToList();
                if (found.Count == 1 && lockOnly.Contains(found[0])) doc = found[0];    // unique titles only; a translated prompt otherwise goes to the user
            }
            if (doc == null) return;
            // Gives up unless exactly one open document has this title, compared
            // case-insensitively with or without its extension.
            if (app.Application.Documents.Cast<Document>().Count(d => d.Title.Equals(doc.Title, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(d.Title).Equals(doc.Title, StringComparison.OrdinalIgnoreCase)) != 1) return;
            // Answering "No" closes the document without saving the switch change.
            e.OverrideResult((int)TaskDialogResult.No); Log.Info($"texture lock: closed '{doc.Title}' without asking (only the texture switch had changed since it was saved)");
        }

        static bool English(LanguageType language) { return language == LanguageType.English_USA || language == LanguageType.English_GB; }

        // Whether this element may take a new value: in a workshared file it must not be owned by
        // another user, nor deleted or updated in central.
        static bool Editable(Document doc, ElementId id)
        {
            // Outside worksharing, every element may be edited. Otherwise checkout is checked
            // before the element's status in central.
            if (!doc.IsWorkshared) return true;
            if (WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByOtherUser) return false;
            var status = WorksharingUtils.GetModelUpdatesStatus(doc, id);
            return status != ModelUpdatesStatus.DeletedInCentral && status != ModelUpdatesStatus.UpdatedInCentral;
        }
    }
}
