/*
 * Builds the add-in's ribbon panel with three buttons at startup, then starts the background
 * services in turn: material slot updater, first-project warm-up, texture lock, lock upgrade, drag
 * and drop, live view and cache folders. Ribbon, drag-and-drop and live view setup each sit in
 * their own try block, so a failure there is logged and startup goes on. The account button is
 * kept in a static field so that Session.Changed can later refresh its tooltip and icons. The
 * large 80 pixel layout waits for the first Idling event, and shutdown stops drag and drop and
 * live view and unregisters the updater.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Ralmetec.Revit.Account;
using Ralmetec.Revit.Graphics;
using Ralmetec.Revit.Import;
using Ralmetec.Revit.Library;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit;

/// <summary>The add-in: an DalriBex panel with Import, Library and Account, plus the material slot updater.</summary>
public sealed class App : IExternalApplication
{
    /// <summary>
    /// Kept so OnShutdown can unregister the updater by its id.
    /// </summary>
    private SlotUpdater? updater;
    /// <summary>
    /// Static because ShowAccount, a static handler, updates it; stays null when ribbon setup fails
    /// before the button is added.
    /// </summary>
    private static PushButton? account;

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            RibbonPanel panel = app.CreateRibbonPanel("DalriBex");
            // Each button points at this assembly's file and the command class's full name, which
            // Revit uses to run the command when it is clicked.
            PushButtonData import = new("RalmetecImportModel", "Import", Assembly.GetExecutingAssembly().Location, typeof(ImportModelCommand).FullName!)
            {
                ToolTip = "Import a 3D model (FBX, OBJ, glTF, USD, SketchUp, Rhino, 3ds Max, "
                          + "Blender, or a zip of one) as an Entourage family that keeps its textures.",
                LongDescription = "Every layer of the model becomes a Material instance parameter: pick any "
                                  + "Revit material for one copy without changing the others.",
                LargeImage = Icon("dalribex", 32),
                Image = Icon("dalribex", 16),
            };
            panel.AddItem(import);

            PushButtonData library = new("RalmetecLibrary", "Library", Assembly.GetExecutingAssembly().Location,
                                         typeof(Library.LibraryCommand).FullName!)
            {
                ToolTip = "Browse the DalriBex 3D model library and bring a model into the project.",
                LongDescription = "Models arrive like an import: the textured model in 3D, clean drawings "
                                  + "in plan and elevation when Clean drawings is checked, a Height you "
                                  + "can change and a Material parameter per layer.",
                LargeImage = Icon("library", 32),
                Image = Icon("library", 16),
            };
            panel.AddItem(library);

            PushButtonData accountButton = new("RalmetecAccount", "Account",
                                                Assembly.GetExecutingAssembly().Location,
                                                typeof(Account.AccountCommand).FullName!)
            {
                ToolTip = AccountTip(),
                LongDescription = "Import and Library need an DalriBex account: every account gets a 3 day "
                                  + "free trial, then DalriBex for Revit is bought once or included in a "
                                  + "Studio or Design Pro plan.",
                LargeImage = Icon(AccountIcon(), 32),
                Image = Icon(AccountIcon(), 16),
            };
            // The returned item is cast and kept so its tooltip and icons can be changed after
            // sign in or sign out.
            account = (PushButton)panel.AddItem(accountButton);
            Session.Start();
            // Later session changes redraw the account button through ShowAccount.
            Session.Changed += ShowAccount;

            // The larger layout is deferred to the first idle moment; the handler removes itself
            // on that run.
            app.Idling += StackPanel;
        }
        catch (Exception ex)
        {
            Log.Error("ribbon setup failed", ex);
        }

        // Outside the try block, so the updater is registered even when the ribbon could not be
        // built.
        updater = new SlotUpdater(app.ActiveAddInId);
        updater.Register();

        // Warming runs once: on the first project that is opened.
        app.ControlledApplication.DocumentOpened += WarmOnFirstProject;

        TextureLock.Start(app);

        LockUpgrade.Start(app);

        try { DropImport.Start(app); }
        catch (Exception ex) { Log.Error("drag and drop setup failed", ex); }

        // Live View: the updaters are registered before the switch first watches a document.
        try
        {
            LiveViewSwitch.Register(app.ActiveAddInId);
            LiveViewSwitch.Start(app);
            LiveNavigation.Start(app);
            LiveWait.Start(app);
        }
        catch (Exception ex) { Log.Error("live view setup failed", ex); }

        Ralmetec.Revit.Import.CacheFolders.Start();

        Log.Info("DalriBex Model Importer started");
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        DropImport.Stop();
        try
        {
            LiveNavigation.Stop();
            LiveViewSwitch.Unregister();
        }
        catch (Exception ex) { Log.Error("live view shutdown failed", ex); }
        // Null only if startup stopped before the updater was created.
        if (updater is not null) UpdaterRegistry.UnregisterUpdater(updater.GetUpdaterId());
        return Result.Succeeded;
    }

    private static void WarmOnFirstProject(object? sender, DocumentOpenedEventArgs e)
    {
        // Null and family documents return before unsubscribing, so warming waits for the first
        // real project.
        if (e.Document is null || e.Document.IsFamilyDocument) return;
        ((Autodesk.Revit.ApplicationServices.Application)sender!).DocumentOpened -= WarmOnFirstProject;
        try
        {
            Stopwatch timer = Stopwatch.StartNew();
            // The elapsed time is logged to one decimal, so 2.345 seconds shows as 2.3s.
            Appearance.Warm((Autodesk.Revit.ApplicationServices.Application)sender);
            Log.Info($"material library ready in {timer.Elapsed.TotalSeconds:0.0}s");
        }
        catch (Exception ex) { Log.Error("material library warm up failed", ex); }
    }

    /// <summary>Lays out the panel once Revit has finished building the ribbon.</summary>
    private static void StackPanel(object? sender, IdlingEventArgs e)
    {
        ((UIApplication)sender!).Idling -= StackPanel;
        try
        {
            // Each button name is paired with an 80 pixel icon; a false result means the panel was
            // not found and is only logged.
            if (!RibbonLayout.Apply(
                    ("RalmetecImportModel", Icon("dalribex", 80)),
                    ("RalmetecLibrary", Icon("library", 80)),
                    ("RalmetecAccount", Icon(AccountIcon(), 80))))
            {
                Log.Info("ribbon: DalriBex panel not found, check box not added");
            }
        }
        catch (Exception ex)
        {
            Log.Error("ribbon check box failed", ex);
        }
    }

    private static string AccountIcon()
    {
        // The icon name follows the sign-in state, giving "account" or "account-in".
        if (!Session.SignedIn) return "account";
        return "account-in";
    }

    private static string AccountTip()
    {
        if (!Session.SignedIn) return "Sign in to your DalriBex account to use Import and Library.";
        // Email is shown when present; Name is used only when Email is null.
        return $"Signed in to DalriBex as {Session.Email ?? Session.Name}. Your licence, plans and sign out.";
    }

    private static void ShowAccount()
    {
        // Returns quietly when the button was never created, as after a failed ribbon setup.
        if (account is null) return;
        try
        {
            account.ToolTip = AccountTip();
            account.LargeImage = Icon(AccountIcon(), 32);
            account.Image = Icon(AccountIcon(), 16);
            // The 80 pixel icon in the larger layout is changed too, so both layouts show the same
            // state.
            RibbonLayout.SetIcon("RalmetecAccount", Icon(AccountIcon(), 80));
        }
        catch (Exception ex) { Log.Error("account button not updated", ex); }
    }

    internal static BitmapSource Icon(string name, int size)
    {
        return Ui.Icon(name, size);
    }
}
