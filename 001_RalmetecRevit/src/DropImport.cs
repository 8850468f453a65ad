using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Ralmetec.Revit
{
    // Dragging a model out of Windows Explorer and dropping it on the
    // Revit window.
    //
    // Revit exposes no API for this. So every window under Revit's main
    // window that has an OLE drop target is found, and its target is
    // wrapped: a drag whose files all hold models is taken here, anything
    // else is handed to the original target exactly as it was.
    //
    // The scan runs whenever a view is activated, since view windows
    // come and go with the views. Each window is wrapped once, and
    // handed back its original target when the addin stops.
    //
    // The import itself runs through an external event, on Revit's
    // thread, once the drop has been answered.
    public static class DropImport
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int LeaveFn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnterFn(IntPtr self, IntPtr data, int keys, Point screen, ref int effect);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OverFn(IntPtr self, int keys, Point screen, ref int effect);

        // IDropTarget, declared here with the data object as a raw
        // pointer, so that it can be passed on to the original target
        // untouched.
        [ComImport, Guid("00000122-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDropTarget
        {
            [PreserveSig] int DragEnter(IntPtr data, int keys, Point screen, ref int effect);
            [PreserveSig] int DragOver(int keys, Point screen, ref int effect);
            [PreserveSig] int DragLeave();
            [PreserveSig] int Drop(IntPtr data, int keys, Point screen, ref int effect);
        }

        public struct Point { public int X; public int Y; }
        public sealed class NativeDropTarget
        {
            // An unmanaged IDropTarget, called through its vtable.
            public readonly IntPtr Pointer;
            /// <summary>
            /// The delegates hold the original's methods, so calls reach it without a runtime
            /// callable wrapper and the data object passes through as the same raw pointer.
            /// </summary>
            private readonly EnterFn enter, drop;
            private readonly OverFn over;
            private readonly LeaveFn leave;
            [StructLayout(LayoutKind.Auto)]
            internal struct VTable { public IntPtr vtable; }
            internal static T Slot<T>(int i, ref VTable a)
                => Marshal.GetDelegateForFunctionPointer<T>(
                       Marshal.ReadIntPtr(a.vtable, i * IntPtr.Size));

            public NativeDropTarget(IntPtr pointer)
            {
                Pointer = pointer;
                // The first pointer-sized word of a COM object is its vtable pointer; the
                // delegates read from it call the original target's methods directly.
                var a = new VTable { vtable = Marshal.ReadIntPtr(pointer) };
                enter = Slot<EnterFn>(3, ref a);
                over = Slot<OverFn>(4, ref a);
                leave = Slot<LeaveFn>(5, ref a);
                // Drop has the same signature as DragEnter, so slot 6 is read with the Enter
                // delegate type.
                drop = Slot<EnterFn>(6, ref a);
            }

            public int DragEnter(IntPtr data, int keys, Point screen, ref int effect)
                => enter(Pointer, data, keys, screen, ref effect);
            public int DragOver(int keys, Point screen, ref int effect)
                => over(Pointer, keys, screen, ref effect);
            public int DragLeave()
                => leave(Pointer);
            public int Drop(IntPtr data, int keys, Point screen, ref int effect)
                => drop(Pointer, data, keys, screen, ref effect);
        }

        // Takes a drag of model files, offering to copy them, and passes
        // every other drag on to the window's original target.
        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        private sealed class ModelDropTarget : IDropTarget
        {
            const int Copy = 1;
            public readonly NativeDropTarget Original;
            public IntPtr Pointer; // what the window points at, once we are registered
            /// <summary>
            /// Decided once, at DragEnter, so that DragOver, DragLeave and Drop of one drag all go
            /// to the same target.
            /// </summary>
            private bool taking;   // between our Enter and its close, does the drop come to us
            
            public ModelDropTarget(NativeDropTarget original) { Original = original; }

            public int DragEnter(IntPtr data, int keys, Point screen, ref int effect)
            {
                // A drag is taken only when every file holds a model and Ours accepts it; any
                // other drag goes on to the original target.
                taking = Ours(ModelFiles(data));
                if (!taking) return Original.DragEnter(data, keys, screen, ref effect);
                // Only the copy effect is offered; if the source allows no copy, the effect
                // becomes none and the cursor shows the drop is refused.
                effect &= Copy;
                return 0;
            }
            public int DragOver(int keys, Point screen, ref int effect)
            {
                if (!taking) return Original.DragOver(keys, screen, ref effect);
                effect &= Copy;
                return 0;
            }
            public int DragLeave()
            {
                if (!taking) return Original.DragLeave();
                taking = false;
                return 0;
            }
            public int Drop(IntPtr data, int keys, Point screen, ref int effect)
            {
                // A drop of a drag we did not take at Enter goes to the original, even if its
                // files are models.
                if (!taking) return Original.Drop(data, keys, screen, ref effect);
                taking = false;
                // The files are read again from the drop's data object, since nothing from Enter
                // is kept; null here means the drop is answered without any import.
                var files = ModelFiles(data);
                if (files != null)
                {
                    Log.Info($"dropped {string.Join(", ", files)} at ({screen.X},{screen.Y})");
                    // The drop must be answered quickly and Revit's API can only be used on its
                    // own thread, so the job is queued and the external event runs it later.
                    jobs.Queue.Enqueue((files, screen.X, screen.Y));
                    importEvent.Raise();
                }
                effect &= Copy;
                return 0;
            }
        }

        // Declared rather than Func so that the return is marshalled as
        // a Win32 BOOL.
        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        // Every window we have wrapped, and our target on it.
        private static readonly Dictionary<IntPtr, ModelDropTarget> hooked = new Dictionary<IntPtr, ModelDropTarget>();
        private static ExternalEvent importEvent;
        private static UIControlledApplication controlled;
        private const string DropTargetProp = "OleDropTargetInterface";
        private static readonly Jobs jobs = new Jobs();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr drop, uint index, StringBuilder file, int max);
        [DllImport("ole32.dll", EntryPoint = "RevokeDragDrop")]
        private static extern int RevokeDragDrop(IntPtr hwnd);
        // IntPtr, not IDropTarget, to register an original target again as it was
        [DllImport("ole32.dll", EntryPoint = "RegisterDragDrop")]
        private static extern int RegisterDragDropRaw(IntPtr hwnd, IntPtr target);
        [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
        private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM medium);
        [DllImport("ole32.dll", EntryPoint = "RegisterDragDrop")]
        private static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget target);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetProp(IntPtr hwnd, string name);
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr lParam);

        private static readonly HashSet<string> revitImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".skp", ".obj", ".3dm", ".stl",
            ".dwg", ".dxf", ".dgn",
            ".sat", ".ifc",
            ".rfa", ".rvt",
            ".nwc", ".nwd",
            ".pdf",
            ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff",
        };

        // Drops windows that are gone, then wraps every window under
        // Revit's main window whose class name begins as below.
        private static void Rescan()
        {
            // Stale handles are removed first, since a handle of a closed view window could be
            // reused by a new window that must be wrapped again.
            foreach (var h in hooked.Keys.Where(h => !IsWindow(h)).ToList())
                hooked.Remove(h);
            EnumChildWindows(controlled.MainWindowHandle, (h, _) =>
            {
                var cls = new StringBuilder(64);
                GetClassName(h, cls, cls.Capacity);
                // Only windows with this class-name prefix are wrapped; all others keep their
                // targets.
                if (cls.ToString().StartsWith("AfxFrameOrView", StringComparison.Ordinal))
                    Hook(h);
                return true;
            }, IntPtr.Zero);
        }
        private static void Hook(IntPtr window)
        {
            // no drop target on this window, so nothing to wrap
            var pointer = GetProp(window, DropTargetProp);
            if (pointer == IntPtr.Zero) return;
            // still ours from an earlier scan
            if (hooked.TryGetValue(window, out var ours) && ours.Pointer == pointer) return;
            var target = new ModelDropTarget(new NativeDropTarget(pointer));
            // If the revoke fails the window keeps its own target. If our
            // registration fails, the original is registered again.
            if (RevokeDragDrop(window) != 0) return;
            // RegisterDragDrop fails on a window that still has a target, so the revoke must come
            // first.
            var r = RegisterDragDrop(window, target);
            if (r != 0)
            {
                RegisterDragDropRaw(window, pointer);
                return;
            }
            // The property now holds the pointer OLE keeps for our object, which Stop compares
            // against to tell whether the window is still ours.
            target.Pointer = GetProp(window, DropTargetProp);
            hooked[window] = target;
        }

        internal static void Start(UIControlledApplication app)
        {
            controlled = app;
            // The event is created here, during startup, because external events are created from
            // a valid API context.
            importEvent = ExternalEvent.Create(jobs);
            // View windows appear with their views, so each activation scans for new ones to wrap.
            app.ViewActivated += (_, __) =>
            {
                try { Rescan(); }
                catch (Exception ex) { Log.Error("drop target scan failed", ex); }
            };
        }

        // Gives every window we wrapped its original target back, so
        // that no window points at our object once we are gone.
        internal static void Stop()
        {
            foreach (var hooked in DropImport.hooked)
            {
                if (!IsWindow(hooked.Key)) continue;
                // Only if it is still ours. If something registered its
                // own target since, that one stays.
                if (GetProp(hooked.Key, DropTargetProp) != hooked.Value.Pointer) continue;
                if (RevokeDragDrop(hooked.Key) != 0) continue;
                // The raw pointer is registered again so the window gets back exactly the target
                // it had, not a wrapper of it.
                RegisterDragDropRaw(hooked.Key, hooked.Value.Original.Pointer);
            }
            hooked.Clear();
        }

        // The files of a drag, when there are any and every one of them
        // holds a model; otherwise null.
        private static string[] ModelFiles(IntPtr data)
        {
            if (data == IntPtr.Zero) return null;
            // The raw pointer is wrapped only for reading, and the wrapper is released in the
            // finally so the caller's reference is the only one left.
            var source = (ComTypes.IDataObject)Marshal.GetUniqueObjectForIUnknown(data);
            try
            {
                var format = new ComTypes.FORMATETC
                {
                    cfFormat = 15, // CF_HDROP
                    dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
                    lindex = -1,
                    ptd = IntPtr.Zero,
                    tymed = ComTypes.TYMED.TYMED_HGLOBAL,
                };
                if (source.QueryGetData(ref format) != 0) return null;
                source.GetData(ref format, out var medium);
                try
                {
                    // An index of all ones asks DragQueryFile for the number of files rather than
                    // a name.
                    var count = DragQueryFile(medium.unionmember, uint.MaxValue, null, 0);
                    var files = new string[count];
                    for (uint i = 0; i < count; i++)
                    {
                        // A path longer than this buffer is cut short, and the shortened path then
                        // fails the model check.
                        var file = new StringBuilder(1024);
                        DragQueryFile(medium.unionmember, i, file, file.Capacity);
                        files[i] = file.ToString();
                    }
                    // No files, or any file without a model, gives null, so a mixed drag is left
                    // to the original target.
                    return files.Length == 0 || !files.All(Import.ModelSource.HasModel) ? null : files;
                }
                finally
                {
                    // The medium is released even when reading the names throws, so the memory
                    // handed over by GetData is always freed.
                    ReleaseStgMedium(ref medium);
                }
            }
            catch (COMException)
            {
                return null;
            }
            finally
            {
                Marshal.FinalReleaseComObject(source);
            }
        }

        // Model files are ours when licensed, or when the licence cannot
        // be read. Without a licence, a drop made only of formats Revit
        // imports itself is left to Revit.
        private static bool Ours(string[] files)
        {
            if (files == null) return false;
            bool licensed;
            try { licensed = Account.Session.Licensed; }
            catch (Exception ex)
            {
                // Taken as licensed on a fault, so a fault cannot
                // strand the model.
                Log.Error("drop: licence not known", ex);
                licensed = true;
            }
            if (licensed) return true;
            // Unlicensed, a drop is still taken when at least one file is missing or has an
            // extension outside revitImports, such as a format only this addin reads.
            return !files.All(f => File.Exists(f) && revitImports.Contains(Path.GetExtension(f)));
        }

        internal static string NotPlaced(string family)
            => family + " is loaded and can be placed from the Project Browser in a plan view.";

        private sealed class Jobs : IExternalEventHandler
        {
            public string GetName() => "IDColab drag and drop import";
            public readonly ConcurrentQueue<(string[] files, int x, int y)> Queue = new ConcurrentQueue<(string[], int, int)>();
            public void Execute(UIApplication app)
            {
                // One raise can cover several queued drops, so the queue is emptied in a single
                // run.
                while (Queue.TryDequeue(out var job))
                {
                    var uidoc = app.ActiveUIDocument;
                    if (uidoc == null || uidoc.Document.IsFamilyDocument)
                    {
                        TaskDialog.Show("IDColab", "Open a project to import a model into.");
                        continue;
                    }
                    if (!Account.Session.Require(app)) continue;

                    var doc = uidoc.Document;
                    // The drop's screen point picks the view, which is made active so placement
                    // happens where the model was dropped.
                    var view = DroppedOn(uidoc, job.x, job.y);
                    if (view != null && view.Id != uidoc.ActiveView.Id)
                    {
                        try { uidoc.ActiveView = view; }
                        catch (Exception ex) { Log.Error("could not activate the view dropped on", ex); }
                    }
                    foreach (var dropped in job.files)
                    {
                        foreach (var model in Sources(dropped))
                        {
                            FamilySymbol symbol;
                            var stopwatch = Stopwatch.StartNew();
                            try
                            {
                                // Each model is imported and placed before the next, so a failure
                                // or cancel skips only that model.
                                symbol = Import.ModelImporter.Import(app.Application, doc, model.File, model.SearchRoot, null);
                                Account.Reports.Import("drop", model.File, "ok", stopwatch.Elapsed, null);
                            }
                            catch (OperationCanceledException)
                            {
                                Log.Info("import cancelled: " + model.File);
                                Account.Reports.Import("drop", model.File, "cancelled", stopwatch.Elapsed, null);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("import failed: " + model.File, ex);
                                Account.Reports.Import("drop", model.File, "failed", stopwatch.Elapsed, ex);
                                TaskDialog.Show("IDColab", Import.ImportFailure.Say(ex, Path.GetFileName(model.File) + " could not be imported."));
                                continue;
                            }
                            // An overwrite of placed copies returns no type: those copies already show it.
                            if (symbol == null) continue;
                            // Cancelling the placement is not an error; the family stays loaded.
                            try { uidoc.PromptForFamilyInstancePlacement(symbol); }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                            {
                                // No view that families can be placed
                                // in; see NotPlaced
                                Log.Error("placement failed: " + symbol.Family.Name, ex);
                                TaskDialog.Show("IDColab", NotPlaced(symbol.Family.Name));
                            }
                        }
                    }
                }
            }

            // The models in a dropped file or archive; none when it could
            // not be opened, was cancelled or held no model.
            private static List<Import.ModelSource.Found> Sources(string dropped)
            {
                try
                {
                    var found = Import.Busy.Run("Opening " + Path.GetFileName(dropped),
                        "Looking for 3D models.",
                        cancel => Import.ModelSource.Open(dropped, cancel));
                    Log.Info($"{dropped}: {string.Join(", ", found.Select(f => f.File))}");
                    if (found.Count == 0)
                    {
                        Account.Reports.Import("drop", dropped, "failed", TimeSpan.Zero, new Import.ImportFailure("No 3D model was found.", null));
                        TaskDialog.Show("IDColab", "No 3D model was found in " + Path.GetFileName(dropped) + ".");
                    }
                    return found;
                }
                catch (OperationCanceledException) { return new List<Import.ModelSource.Found>(); }
                catch (Exception ex)
                {
                    Log.Error("could not open " + dropped, ex);
                    Account.Reports.Import("drop", dropped, "failed", TimeSpan.Zero, ex);
                    TaskDialog.Show("IDColab", Import.ImportFailure.Say(ex, Path.GetFileName(dropped) + " could not be opened."));
                    return new List<Import.ModelSource.Found>();
                }
            }

            // The open view whose window holds the drop point, if any.
            private static View DroppedOn(UIDocument uidoc, int x, int y)
            {
                foreach (var open in uidoc.GetOpenUIViews())
                {
                    var rect = open.GetWindowRectangle();
                    // Edges count as inside, so a point on a shared border goes to the first view
                    // listed.
                    if (x >= rect.Left && x <= rect.Right && y >= rect.Top && y <= rect.Bottom)
                        return uidoc.Document.GetElement(open.ViewId) as View;
                }
                return null;
            }
        }
    }
}
