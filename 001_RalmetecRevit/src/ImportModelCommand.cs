/*
 * Lets the user pick one model file or archive, opens it behind a cancellable busy window to find
 * the models it holds, then imports each found model into the active project and prompts for
 * placing the type it returns. It stops as Cancelled, before any dialog, when there is no project
 * open or the account session check fails. Each model's outcome is reported under "button" with
 * its own elapsed time, and a failed model shows its message and the loop moves on to the next.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System;
using System.IO;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit
{
    // One dialog for a model or an archive of models; each model found
    // is imported and offered for placement.
    [Transaction(TransactionMode.Manual)]
    public sealed class ImportModelCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // A family document counts as no project here, so the same message covers both.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show("IDColab", "Open a project to import a model into.");
                return Result.Cancelled;
            }
            // When Require returns false the command ends quietly as Cancelled; any message is
            // left to Require.
            if (!Account.Session.Require(data.Application)) return Result.Cancelled;

            var dialog = new OpenFileDialog
            {
                Title = "Import 3D model",
                Filter = "3D models and archives|*.fbx;*.obj;*.gltf;*.glb;*.dae;*.3ds;*.ply;*.usdz;*.usd;*.usda;*.usdc;*.skp;*.3dm;*.max;*.blend;*.zip;*.rar;*.7z|All files|*.*",
            };
            // ShowDialog returns a nullable bool, so both a cancelled dialog (false) and no result
            // (null) end the command.
            if (dialog.ShowDialog() != true) return Result.Cancelled;

            System.Collections.Generic.List<ModelSource.Found> found;
            try
            {
                // Open runs inside Busy.Run with its cancel token; a cancel surfaces as
                // OperationCanceledException and ends the command unreported, while any other
                // error is logged, reported and shown.
                found = Busy.Run("Opening " + Path.GetFileName(dialog.FileName),
                    "Looking for 3D models.",
                    cancel => ModelSource.Open(dialog.FileName, cancel));
            }
            catch (OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                Log.Error("could not open " + dialog.FileName, ex);
                Account.Reports.Import("button", dialog.FileName, "failed", TimeSpan.Zero, ex);
                TaskDialog.Show("IDColab", ImportFailure.Say(ex, Path.GetFileName(dialog.FileName) + " could not be opened."));
                return Result.Failed;
            }
            // An archive with no model is reported as failed, with zero time, yet the command
            // returns Cancelled rather than Failed.
            if (found.Count == 0)
            {
                Account.Reports.Import("button", dialog.FileName, "failed", TimeSpan.Zero, new ImportFailure("No 3D model was found.", null));
                TaskDialog.Show("IDColab", "No 3D model was found in " + Path.GetFileName(dialog.FileName) + ".");
                return Result.Cancelled;
            }
            foreach (var model in found)
            {
                FamilySymbol symbol;
                // Started per model, so each report times only that model's import.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    symbol = ModelImporter.Import(data.Application.Application, uidoc.Document, model.File, model.SearchRoot, null);
                    Account.Reports.Import("button", model.File, "ok", stopwatch.Elapsed, null);
                }
                catch (OperationCanceledException) { Account.Reports.Import("button", model.File, "cancelled", stopwatch.Elapsed, null); continue; }
                catch (Exception ex)
                {
                    Log.Error("import failed: " + model.File, ex);
                    Account.Reports.Import("button", model.File, "failed", stopwatch.Elapsed, ex);
                    TaskDialog.Show("IDColab", ImportFailure.Say(ex, Path.GetFileName(model.File) + " could not be imported."));
                    continue;
                }
                // Placement runs per model, so each model found is offered for placement in turn.
                // An overwrite of placed copies returns no type: those copies already show it.
                if (symbol == null) continue;
                // Revit's OperationCanceledException means the user ended placement and is
                // ignored; InvalidOperationException means no view can take the family, so
                // NotPlaced points to the Project Browser.
                try { uidoc.PromptForFamilyInstancePlacement(symbol); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    Log.Error("placement failed: " + symbol.Family.Name, ex);
                    TaskDialog.Show("IDColab", DropImport.NotPlaced(symbol.Family.Name));
                }
            }
            // Succeeded is returned once the loop ends, whatever became of each model.
            return Result.Succeeded;
        }
    }
}
