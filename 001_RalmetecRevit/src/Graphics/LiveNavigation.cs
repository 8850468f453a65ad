/*
 * Runs live walk and fly navigation inside a Revit 3D view. Input gathered by NavigationHook wakes
 * Revit through an ExternalEvent, and the Idling handler also polls. Both paths call Follow, which
 * decides whether the active view can be navigated, and then Step, which advances the camera by
 * one frame. Step drains queued presses, wheel turns, drags and held keys. It eases velocity
 * toward the wanted direction, moves the eye freely or through Walk's wall, object and floor
 * checks, and writes the camera back with Show inside a transaction. All state is static and
 * shared by both entry points, and movement continues until nothing is held, coasting or falling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Ralmetec.Revit.Graphics
{
    internal static class LiveNavigation
    {
        /// <summary>
        /// Categories treated as solid structure: walk rays only hit faces of these, and
        /// ReadObjects leaves them out so the same elements are not tested twice.
        /// </summary>
        private static readonly System.Collections.Generic.ICollection<Autodesk.Revit.DB.BuiltInCategory> Solid =
            new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>
            {
                Autodesk.Revit.DB.BuiltInCategory.OST_Walls,
                Autodesk.Revit.DB.BuiltInCategory.OST_Floors,
                Autodesk.Revit.DB.BuiltInCategory.OST_Roofs,
                Autodesk.Revit.DB.BuiltInCategory.OST_Stairs,
                Autodesk.Revit.DB.BuiltInCategory.OST_StairsRuns,
                Autodesk.Revit.DB.BuiltInCategory.OST_StairsLandings,
                Autodesk.Revit.DB.BuiltInCategory.OST_Ramps,
                Autodesk.Revit.DB.BuiltInCategory.OST_Columns,
                Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns,
                Autodesk.Revit.DB.BuiltInCategory.OST_Windows,
                Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallPanels,
                Autodesk.Revit.DB.BuiltInCategory.OST_CurtainWallMullions,
                Autodesk.Revit.DB.BuiltInCategory.OST_Topography,
                Autodesk.Revit.DB.BuiltInCategory.OST_Toposolid
            };

        /// <summary>
        /// Monotonic millisecond clock used for frame pacing, the Follow throttle, double-click
        /// timing and flights.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch clock = Stopwatch.StartNew();
        private static NavigationHook hook;
        private static ExternalEvent raise;
        private static UIApplication revit;

        private static View3D shown;
        /// <summary>
        /// Handle of the view's drawing window; zero means none was found, so Look reports false
        /// and Step halts.
        /// </summary>
        private static nint canvas;
        private static bool onSheet;
        private static bool locked;
        /// <summary>
        /// Follow runs at most once every 200 ms unless dirty is set by view activation or a switch
        /// change.
        /// </summary>
        private static long lastFollow; private static bool dirty = true;
        /// <summary>
        /// UniqueIds of views already warned about, so the sheet or lock dialog appears once per
        /// view while the process runs.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> told = new();

        /// <summary>
        /// Camera being edited; reloaded from the view when movement starts or wheel input arrives,
        /// and written back by Show.
        /// </summary>
        private static XYZ eye;
        private static XYZ forward;
        private static bool moving;
        /// <summary>
        /// velocity is the eased key-driven speed per second; glide is wheel travel still to be
        /// applied.
        /// </summary>
        private static XYZ velocity = XYZ.Zero; private static XYZ glide = XYZ.Zero;
        private static bool grounded = true;  private static bool walking;
        /// <summary>
        /// Current downward speed while walking, capped at MaxFall and reset on landing.
        /// </summary>
        private static double fall;
        /// <summary>
        /// Smoothed seconds per step, used to scale every per-step change.
        /// </summary>
        private static double frameTime = 0.014;
        private static long lastStep;

        /// <summary>
        /// Button mode of the last press; 0 means no drag. Presses in mode 1 are timed for double
        /// clicks and turn about the eye in perspective views.
        /// </summary>
        private static int dragMode;
        /// <summary>
        /// World point under the cursor at the last press, used as the turning centre.
        /// </summary>
        private static XYZ pivot;

        /// <summary>
        /// rays hit only Solid faces and serve walls and floors; picks hit any non-type element and
        /// serve clicks and the wheel. Both are rebuilt whenever movement starts.
        /// </summary>
        private static ReferenceIntersector rays;
        private static ReferenceIntersector picks;
        /// <summary>
        /// One-entry cache for FloorNear: the last probed point and the height found there, which
        /// may be null.
        /// </summary>
        private static XYZ floorAt;
        private static double? floorHeight;
        /// <summary>
        /// Bounding boxes of loose objects for walk collision; objectsAt starts far in the past so
        /// the first walk reads them.
        /// </summary>
        private static System.Collections.Generic.List<(ElementId id, XYZ low, XYZ high)> objects = new();
        private static long objectsAt = -100000;
        /// <summary>
        /// Box of the object that last stopped a Stopped test.
        /// </summary>
        private static XYZ blockerLow;
        private static XYZ blockerHigh;
        /// <summary>
        /// First direction found blocked by an object, cleared by any free move.
        /// </summary>
        private static XYZ shutAlong;
        /// <summary>
        /// True after the camera is placed by a view change, mode switch or flight; it lets a
        /// walker leave an object it was placed inside.
        /// </summary>
        private static bool placed = true;
        /// <summary>
        /// Last position and direction found free of objects, so nearby moves in the same direction
        /// skip the object test.
        /// </summary>
        private static XYZ freeAt;
        private static XYZ freeAlong;

        /// <summary>
        /// A flightStart of -1 means no double-click flight is running.
        /// </summary>
        private static long flightStart = -1;
        private static XYZ flightFrom;
        private static XYZ flightTo;

        /// <summary>
        /// Double-click tracking; dragTravel sums pixels dragged since the last press.
        /// </summary>
        private static long lastLeftAt = -10000;
        private static int lastLeftX;
        private static int lastLeftY;
        private static int dragTravel;
        /// <summary>
        /// Counts navigation errors; only the first three are logged.
        /// </summary>
        private static int failures;
        /// <summary>
        /// Timing totals for the summary logged when a movement ends.
        /// </summary>
        private static long movementAt;
        private static int movementSteps;
        private static long showTicks;
        private static long zoomTicks;
        private static long rayTicks;
        private static long slideTicks;
        private static long stepTicks;
        private static double startedMs;
        /// <summary>
        /// Last usable horizontal right vector, reused when forward points straight up or down.
        /// </summary>
        private static XYZ lastRight = XYZ.BasisX;

        /// <summary>
        /// Base speed per second; Ctrl multiplies it by 6 and Shift by 3.
        /// </summary>
        private const double Speed = 8.2;
        private const double EyeHeight = 5.25;
        private const double WallGap = 1;
        /// <summary>
        /// Highest rise a walker climbs; also the lower edge of the band scanned for objects.
        /// </summary>
        private const double StepUp = 1.15;
        private const double Chest = 3.3;
        /// <summary>
        /// Ease and Glide are the time constants, in seconds, of the exponential smoothing applied
        /// to velocity and to wheel glide.
        /// </summary>
        private const double Ease = 0.12;
        private const double Glide = 0.09;
        private const double Gravity = 32.2;
        private const double MaxFall = 39;
        /// <summary>
        /// A floor lying more than this below the feet is ignored, so the walker stays level
        /// instead of dropping.
        /// </summary>
        private const double MaxDrop = 4;
        /// <summary>
        /// A double-click flight stops this far short of the clicked surface.
        /// </summary>
        private const double ArriveShort = 1.64;
        private const double Knee = 1.5;
        private const double HalfWidth = 0.6;
        private const double ThinGap = 0.25;
        /// <summary>
        /// Minimum milliseconds between steps.
        /// </summary>
        private const long PaceMs = 14;
        private const long DoubleClickMs = 400;
        private const long FlightMs = 450;

        /// <summary>
        /// Virtual key codes for GetAsyncKeyState, whose high bit 0x8000 means the key is down now.
        /// </summary>
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int key);

        /// <summary>
        /// FirstDraw and the hook start first. The hook raises the external event so input reaches
        /// Revit's API context even when it is idle.
        /// </summary>
        public static void Start(UIControlledApplication app)
        {
            FirstDraw.Start(app.MainWindowHandle);

            raise = ExternalEvent.Create(new Waker());
            hook = new NavigationHook(() => raise.Raise());
            hook.Start();

            app.Idling += Idle;

            // Marking dirty makes the next Follow re-evaluate the new view at once instead of
            // waiting out its 200 ms throttle.
            app.ViewActivated += (sender, e) => { dirty = true; if (LiveViewSwitch.Enabled && LiveViewSwitch.IsOn(e.CurrentActiveView)) FirstDraw.Expect(null); };
        }

        public static void Stop()
        {
            // Only the hook is stopped; the Idling and ViewActivated handlers stay attached.
            hook?.Stop();
        }

        /// <summary>Called when the switch is flipped.</summary>
        public static void SwitchChanged()
        {
            // Raising the event makes Follow run promptly and apply the new switch state.
            dirty = true;
            raise?.Raise();
        }

        private static void Idle(object sender, IdlingEventArgs e)
        {
            try
            {
                var app = (UIApplication)sender;
                Follow(app);

                // Camera work happens only while moving or when the hook holds input.
                if (!moving && !hook.Pending) return;

                // Keeps Idling coming without delay so steps run close to every PaceMs.
                e.SetRaiseWithoutDelay();

                var began = Stopwatch.GetTimestamp();
                Step(app);
                stepTicks += Stopwatch.GetTimestamp() - began;
            }
            catch (Exception ex)
            {
                // Errors halt movement instead of escaping into Revit's event.
                Failed(ex);
            }
        }

        private static void Failed(Exception ex)
        {
            // Halting and zeroing velocity make the next movement reload the camera from the view.
            Halt();
            velocity = XYZ.Zero;
            if (++failures <= 3) Log.Error("live view: navigation", ex);
        }

        /// <summary>
        /// Throttled: with dirty false, a call 150 ms after the last one returns at once, while one
        /// 200 ms after proceeds. Also stores the application for HideControlsNow.
        /// </summary>
        private static void Follow(UIApplication app)
        {
            var now = clock.ElapsedMilliseconds;
            if (!dirty && now - lastFollow < 200) return;
            dirty = false; lastFollow = now;
            revit = app;

            // The toolbox is hidden only while the active view is navigable, and the Revit chrome
            // only while any project document has a live view open.
            if (Look(app)) ViewCanvas.HideToolbox(canvas); else ViewCanvas.ShowToolbox();
            if (LiveOpen(app)) RevitChrome.Hide(); else RevitChrome.Restore();
            RevitChrome.Settle(app);
            LiveLook.Settle(app);
        }

        /// <summary>
        /// Scans every open non-family, non-linked document; a document whose UIDocument cannot be
        /// built is skipped.
        /// </summary>
        private static bool LiveOpen(UIApplication app)
        {
            if (!LiveViewSwitch.Enabled) return false;

            foreach (Document doc in app.Application.Documents)
                if (!doc.IsFamilyDocument && !doc.IsLinked)
                {
                    UIDocument docUi; try { docUi = new UIDocument(doc); } catch (Exception) { continue; }
                    if (docUi.GetOpenUIViews().Any(u => LiveViewSwitch.IsOn(doc.GetElement(u.ViewId) as View)))
                        return true;
                }
            return false;
        }

        public static void HideControlsNow()
        {
            RevitChrome.Hide();
            if (revit != null) RevitChrome.Settle(revit);
        }

        /// <summary>
        /// Decides whether the active view can be navigated, tells the hook which window to watch,
        /// and returns true only when a drawing window was found.
        /// </summary>
        private static bool Look(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            var view = ui?.ActiveView as View3D;
            if (view != null && view.IsTemplate) view = null;
            if (view != null && LiveViewSwitch.Enabled) LiveViewSwitch.Prepare(view.Document);

            // Not navigable: clear the view and window, switch the hook off, halt, and apply any
            // zoom rectangle the switch has pending for that view.
            if (view == null || !LiveViewSwitch.Enabled || !LiveViewSwitch.IsOn(view) || view.Document.IsReadOnly)
            {
                shown = null;
                canvas = IntPtr.Zero;
                hook.Update(false, IntPtr.Zero, app.MainWindowHandle, false);
                Halt();
                if (view != null && LiveViewSwitch.TakeZoom(view, out var min, out var max))
                    ui.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id)?.ZoomAndCenterRectangle(min, max);
                return false;
            }

            LiveViewSwitch.CatchUp(view);

            // Changed means a different view or document, or the previous view object is no longer
            // valid.
            var changed = shown == null || !shown.IsValidObject || shown.Id != view.Id ||
                          !shown.Document.Equals(view.Document);
            if (changed)
            {
                shown = view;
                Halt();
                // Nothing from the previous view may carry over: motion, walk state, floor cache
                // and object boxes are all reset.
                velocity = XYZ.Zero; glide = XYZ.Zero; walking = false; grounded = true; fall = 0;
                placed = true;
                shutAlong = null; freeAt = null;
                floorAt = null;
                objects = new();
                objectsAt = -100000;

                onSheet = OnSheet(view);
                // Selection is cleared on entering a live view that is not on a sheet.
                if (!onSheet && ui.Selection.GetElementIds().Count > 0)
                    ui.Selection.SetElementIds(new System.Collections.Generic.List<ElementId>());
            }

            locked = Locked(view);
            // Views on sheets and locked views are refused with a dialog shown once per view.
            if (onSheet || locked)
            {
                hook.Update(false, IntPtr.Zero, app.MainWindowHandle, false);
                if (told.Add(view.UniqueId))
                    TaskDialog.Show("DalriBex", onSheet
                        ? "This view is on a sheet, so you cannot walk through it. Duplicate the view to walk through the copy."
                        : "This view is locked, so you cannot walk through it. Unlock the view to walk through it.");
                return false;
            }

            var open = ui.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
            if (open == null) return false;

            // The window search runs only when the view changed or the window rectangle no longer
            // matches the cached handle.
            if (changed || !ViewCanvas.Matches(canvas, open.GetWindowRectangle()))
                canvas = ViewCanvas.Find(app.MainWindowHandle, ui, view);

            // The hook receives the window and whether the view is perspective.
            hook.Update(true, canvas, app.MainWindowHandle, view.IsPerspective);
            return canvas != IntPtr.Zero;
        }

        /// <summary>
        /// Reports true when any Viewport shows this view; a failure counts as not on a sheet.
        /// </summary>
        private static bool OnSheet(View view)
        {
            try
            {
                return new FilteredElementCollector(view.Document).OfClass(typeof(Viewport)).Cast<Viewport>()
                    .Any(v => v.ViewId == view.Id);
            }
            catch (Exception) { return false; }
        }

        private static bool Locked(View3D view)
        {
            try { return view.IsLocked; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Advances navigation by one frame: gather input, update the camera, draw, then stop once
        /// everything is at rest.
        /// </summary>
        private static void Step(UIApplication app)
        {
            // The hook is notified on every call, even when the pacing check below returns early.
            hook.Beat();

            var now = clock.ElapsedMilliseconds;
            // Calls within 14 ms of the last step do nothing.
            if (now - lastStep < PaceMs) return;

            var view = shown;
            // Stop when the shown view is gone, has no window, or is no longer the active view.
            if (view == null || !view.IsValidObject || canvas == IntPtr.Zero ||
                !view.Id.Equals(app.ActiveUIDocument?.ActiveView?.Id))
            {
                Halt();
                return;
            }

            var doc = view.Document;
            // An open transaction makes the document modifiable, and Show must start its own
            // transaction, so the step waits.
            if (doc.IsModifiable || doc.IsReadOnly) return;

            // dt is capped at 0.25 s so a stall cannot cause a jump; frameTime moves 20% toward
            // it, so 0.014 and a dt of 0.034 give 0.018.
            var dt = Math.Min(0.25, (now - lastStep) / 1000.0);
            frameTime += (dt - frameTime) * 0.2;
            lastStep = now;

            var ui = app.ActiveUIDocument.GetOpenUIViews().FirstOrDefault(u => u.ViewId == view.Id);
            if (ui == null) return;

            // Average milliseconds per drawn step, called only when movementSteps is above zero.
            static double Each(long ticks) =>
                ticks * 1000.0 / Stopwatch.Frequency / movementSteps;

            var wants = hook.TakeWheel();
            // The camera is reloaded from the view when movement starts or wheel input arrives,
            // which also picks up changes made by other tools.
            if (!moving || wants)
            {
                var orientation = view.GetOrientation();
                eye = orientation.EyePosition;
                forward = orientation.ForwardDirection.Normalize();

                if (!moving)
                {
                    velocity = XYZ.Zero;
                    frameTime = 0.033;
                    movementAt = now;
                    movementSteps = (int)(showTicks = zoomTicks = rayTicks = slideTicks = stepTicks = 0);
                    // Latency between the hook's input timestamp and the start of this movement,
                    // in milliseconds.
                    startedMs = (Stopwatch.GetTimestamp() - hook.InputAt) * 1000.0 / Stopwatch.Frequency;
                    // Intersectors are bound to the view and rebuilt for each movement.
                    rays = new ReferenceIntersector(new ElementMulticategoryFilter(Solid),
                        FindReferenceTarget.Face, view);
                    picks = new ReferenceIntersector(new ElementIsElementTypeFilter(inverted: true),
                        FindReferenceTarget.All, view);
                    floorAt = null;
                    freeAt = null;
                    // Object boxes older than 20 seconds are re-read when a walk resumes.
                    if (walking && now - objectsAt > 20000) ReadObjects(view, now);
                }

                moving = true;
                if (wants && walking)
                {
                    walking = false;
                    Say(ui, "Fly mode");
                }
            }

            var sight = false;

            if (hook.TakeSpace())
            {
                if (view.IsPerspective)
                {
                    walking = !walking;
                    // Starting to walk clears grounded so Step keeps running until gravity settles
                    // the eye on a floor.
                    grounded = !walking;
                    fall = 0;
                    if (walking)
                    {
                        ReadObjects(view, now);
                        placed = true;
                    }
                    Say(ui, walking ? "Walk mode" : "Fly mode");
                    Log.Info("live view: " + (walking ? "walk" : "fly") + " mode");
                }
                else
                {
                    Say(ui, "Walk mode needs a perspective view");
                }
            }

            // Every queued press is handled in order before drags and keys.
            while (hook.TakePress(out var button, out var x, out var y))
                Press(ui, view, button, x, y, now);

            var turns = hook.TakeTurns(out var wx, out var wy);
            if (turns != 0)
                Wheel(ui, view, turns, wx, wy);

            hook.TakeDrag(out var dx, out var dy);
            if (dragMode != 0 && (dx != 0 || dy != 0))
            {
                dragTravel += Math.Abs(dx) + Math.Abs(dy);
                // Mode 1 in perspective turns about the eye; other modes orbit the pivot, or the
                // eye when no pivot exists.
                Turn(ui, dx, dy, dragMode == 1 && view.IsPerspective ? eye : pivot ?? eye);
                sight = true;
            }
            if (hook.Drag == 0) dragMode = 0;

            var keys = hook.Held;

            // A running flight overrides key movement.
            if (flightStart >= 0)
                sight |= Fly(now);
            else
            {
                var intended = Wanted(view, keys);
                // Exponential easing: with dt 0.014 and Ease 0.12 the factor is 1 - e^-0.117,
                // about 0.11, so velocity closes about 11% of the gap each step.
                velocity += (intended - velocity).Multiply(1 - Math.Exp(-frameTime / Ease));
                // Without keys, small speeds snap to zero so the movement can end.
                if (keys == 0 && velocity.GetLength() < 0.07) velocity = XYZ.Zero;

                // A walker still falling keeps moving with no keys held.
                if (velocity.GetLength() > 0 || (walking && !grounded))
                {
                    var move = velocity.Multiply(frameTime);
                    if (walking) Walk(move, frameTime); else eye += move;
                    sight = true;
                }
            }

            if (glide.GetLength() > 0)
            {
                // Each step applies a share of the remaining glide, about 14% at dt 0.014; under
                // 0.02 the rest is applied so the glide ends.
                var take = glide.GetLength() < 0.02 ? glide : glide.Multiply(1 - Math.Exp(-frameTime / Glide));
                eye += take;
                glide -= take;
                sight = true;
            }

            if (sight)
            {
                Show(view, ui);
                movementSteps++;
            }

            // Movement ends only when no keys, drag, flight, velocity, glide or fall remain;
            // movements of at least 0.3 s are then logged.
            if (keys != 0 || hook.Drag != 0 || flightStart >= 0 ||
                velocity.GetLength() > 0 || glide.GetLength() > 0 || (walking && !grounded)) return;

            Halt();
            var seconds = (now - movementAt) / 1000.0;
            if (seconds >= 0.3 && movementSteps > 0)
                Log.Info($"live view: moved {seconds:0.0} s {(walking ? "walking" : "flying")}, " +
                         $"{movementSteps / seconds:0} steps a second, ms a step: draw {Each(zoomTicks):0}, " +
                         $"camera {Each(showTicks - zoomTicks):0}, rays {Each(rayTicks):0}, " +
                         $"walls and objects {Each(slideTicks):0}, all of Step {Each(stepTicks):0}, " +
                         $"of {seconds * 1000 / movementSteps:0} between steps; began {startedMs:0} ms " +
                         "after the input");
        }

        /// <summary>
        /// Horizontal right vector from ahead × Z: forward (0,1,0) gives (1,0,0). When ahead is
        /// vertical the product vanishes and the last result is reused.
        /// </summary>
        private static XYZ RightOf(XYZ ahead)
        {
            var right = ahead.CrossProduct(XYZ.BasisZ);
            if (right.GetLength() > 1e-6) lastRight = right.Normalize();
            return lastRight;
        }

        private static void Say(UIView ui, string message)
        {
            var rect = ui.GetWindowRectangle();
            // The toast is placed over the view's window rectangle.
            Toast.Say(message, canvas, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        private static void Halt()
        {
            moving = false;
        }

        /// <summary>
        /// A wheel turn switches to flying and adds travel toward the cursor of 20% of the distance
        /// to the picked element, 40 when nothing is hit, clamped to 1 to 26 per 120 units of
        /// turns: a hit at 50 gives 10.
        /// </summary>
        private static void Wheel(UIView ui, View3D view, int turns, int x, int y)
        {
            if (walking) Say(ui, "Fly mode");
            walking = false;

            Ray(ui, view, x, y, out var origin, out var along);
            var hit = picks.FindNearest(origin, along);
            var distance = Math.Min(26, Math.Max(1.0, 0.2 * (hit?.Proximity ?? 40)));

            glide += along.Multiply(distance * turns / 120.0);
        }

        /// <summary>
        /// Writes eye and forward into the view. Up is right × forward, so the camera never rolls.
        /// </summary>
        private static void Show(View3D view, UIView ui)
        {
            var began = Stopwatch.GetTimestamp();
            var document = view.Document;
            var right = RightOf(forward).CrossProduct(forward).Normalize();

            // Crop box flags and detail level are captured before the orientation change and
            // restored in the same transaction if they differ afterwards.
            var cropActive = view.CropBoxActive;
            var cropVisible = view.CropBoxVisible;
            var cropParameter = view.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
            var detailLevel = cropParameter != null && cropParameter.HasValue ? cropParameter.AsInteger() : -1;
            using (var transaction = new Transaction(document, "DalriBex Live View"))
            {
                transaction.Start();
                view.SetOrientation(new ViewOrientation3D(eye, right, forward));

                if (view.CropBoxActive != cropActive) view.CropBoxActive = cropActive;
                if (view.CropBoxVisible != cropVisible) view.CropBoxVisible = cropVisible;
                if (detailLevel >= 0 && !cropParameter.IsReadOnly && cropParameter.AsInteger() != detailLevel)
                    cropParameter.Set(detailLevel);

                transaction.Commit();
            }

            var zoomBegan = Stopwatch.GetTimestamp();
            // Its time is logged as the draw cost of the step.
            ui.Zoom(1.0);
            var done = Stopwatch.GetTimestamp();
            zoomTicks += done - zoomBegan;
            showTicks += done - began;
        }

        /// <summary>
        /// Starts a drag, cancels any flight, resolves double clicks and sets the pivot from a pick
        /// under the cursor.
        /// </summary>
        private static void Press(UIView ui, View3D view, int mode, int x, int y, long now)
        {
            dragMode = mode;
            flightStart = -1;

            var doubled = false;
            if (mode == 1)
            {
                // Double click: under 400 ms since the last mode-1 press, under 4 pixels dragged
                // since then, and within 8 pixels; (100,100) then (103,104) differ by 7, so it
                // counts.
                doubled = now - lastLeftAt < DoubleClickMs && dragTravel < 4 &&
                          Math.Abs(x - lastLeftX) + Math.Abs(y - lastLeftY) < 8;
                // The stored time is reset after a double click so a third click cannot pair with
                // the second.
                lastLeftAt = doubled ? -10000 : now;
                lastLeftX = x;
                lastLeftY = y;
                dragTravel = 0;
                // A single mode-1 press in perspective turns about the eye and needs no pick.
                if (!doubled && view.IsPerspective) return;
            }

            Ray(ui, view, x, y, out var origin, out var along);
            var hit = picks.FindNearest(origin, along);
            // The pivot is the hit point, or 10 units along the ray when nothing is hit.
            pivot = hit != null ? origin + along.Multiply(hit.Proximity) : origin + along.Multiply(10);
            if (!doubled || hit == null || !view.IsPerspective) return;

            // Flight target is ArriveShort before the surface; when walking, it is set to eye
            // height above the floor found below it.
            var arrive = origin + along.Multiply(Math.Max(0, hit.Proximity - ArriveShort));
            if (walking && Floor(arrive + 1 * XYZ.BasisZ) is { } under)
                arrive = new XYZ(arrive.X, arrive.Y, under + EyeHeight);

            flightFrom = eye;
            flightTo = arrive;
            flightStart = now;
        }

        /// <summary>
        /// Maps a window pixel to a world ray. The zoom corners are projected into view-plane
        /// coordinates, divided by depth in perspective, and the pixel fraction is interpolated
        /// between them: corners at u -0.5 and 0.5 with fx 0.25 give u -0.25. v is measured down
        /// from the top.
        /// </summary>
        private static void Ray(UIView ui, View3D view, int x, int y, out XYZ origin, out XYZ direction)
        {
            var rect = ui.GetWindowRectangle();
            var corners = ui.GetZoomCorners();
            var right = RightOf(forward);
            var up = right.CrossProduct(forward).Normalize();

            (double u, double v) Flat(XYZ p)
            {
                var d = p - eye;
                return view.IsPerspective
                    ? (d.DotProduct(right) / d.DotProduct(forward), d.DotProduct(up) / d.DotProduct(forward))
                    : (d.DotProduct(right), d.DotProduct(up));
            }

            var a = Flat(corners[0]);
            var b = Flat(corners[1]);

            var fx = (double)(x - rect.Left) / Math.Max(1, rect.Right - rect.Left);
            var fy = (double)(y - rect.Top) / Math.Max(1, rect.Bottom - rect.Top);
            var u = Math.Min(a.u, b.u) + fx * Math.Abs(a.u - b.u);
            var v = Math.Max(a.v, b.v) - fy * Math.Abs(a.v - b.v);

            if (view.IsPerspective)
            {
                origin = eye;
                direction = (forward + right.Multiply(u) + up.Multiply(v)).Normalize();
            }
            else
            {
                origin = eye + right.Multiply(u) + up.Multiply(v);
                direction = forward;
            }
        }

        /// <summary>
        /// Nearest Solid face along the ray, or null when it lies beyond far; ray time is tallied
        /// for the log.
        /// </summary>
        private static ReferenceWithContext Cast(XYZ origin, XYZ direction, double far)
        {
            var began = Stopwatch.GetTimestamp();
            var hit = rays.FindNearest(origin, direction);
            rayTicks += Stopwatch.GetTimestamp() - began;
            return hit != null && hit.Proximity <= far ? hit : null;
        }

        /// <summary>
        /// Casts straight down up to 500 units and returns the floor height, or null.
        /// </summary>
        private static double? Floor(XYZ point)
        {
            var hit = Cast(point, -XYZ.BasisZ, 500);
            return hit == null ? null : point.Z - hit.Proximity;
        }

        private static double? FloorNear(XYZ point)
        {
            // Points within 0.4 of the last probe reuse its result, including a null one.
            if (floorAt != null && floorAt.DistanceTo(point) < 0.4) return floorHeight;
            floorHeight = Floor(point);
            floorAt = point;
            return floorHeight;
        }

        /// <summary>
        /// The angle per pixel is π over the window height, at least 300 px: on a 600 px window a
        /// 300 px drag turns a quarter turn. The spin about vertical comes first, then the tilt
        /// about the spun right axis.
        /// </summary>
        private static void Turn(UIView ui, int dx, int dy, XYZ about)
        {
            var rect = ui.GetWindowRectangle();
            var degreesPerPixel = Math.PI / Math.Max(300, rect.Bottom - rect.Top);

            var spin = Transform.CreateRotationAtPoint(XYZ.BasisZ, -dx * degreesPerPixel, about);
            var turned = spin.OfVector(forward);
            var tilt = Transform.CreateRotationAtPoint(RightOf(turned), -dy * degreesPerPixel, about);

            // Never let the view go over the top
            var change = Math.Abs(tilt.OfVector(turned).Z) < 0.996 ? tilt.Multiply(spin) : spin;
            // The eye moves too, so turning about a pivot other than the eye orbits the camera
            // around it.
            eye = change.OfPoint(eye);
            forward = change.OfVector(forward).Normalize();
        }

        /// <summary>
        /// Bits of keys: 1 and 2 move along, 8 and 4 sideways, and 32 and 16 move up and down when
        /// flying. Walking moves along level forward only.
        /// </summary>
        private static XYZ Wanted(View3D view, int keys)
        {
            if (keys == 0) return XYZ.Zero;

            var levelForward = new XYZ(forward.X, forward.Y, 0);
            levelForward = levelForward.GetLength() < 1e-6 ? XYZ.BasisY : levelForward.Normalize();

            var along = walking ? levelForward : forward;
            var sideways = RightOf(forward);
            var direction = XYZ.Zero;
            if ((keys & 1) != 0) direction += along;
            if ((keys & 2) != 0) direction -= along;
            if ((keys & 8) != 0) direction += sideways;
            if ((keys & 4) != 0) direction -= sideways;

            if (!walking)
            {
                if ((keys & 32) != 0) direction += XYZ.BasisZ;
                if ((keys & 16) != 0) direction -= XYZ.BasisZ;
            }

            // The sum is normalized, so diagonals are no faster; Ctrl is tested first and wins
            // over Shift.
            if (direction.GetLength() < 1e-9) return XYZ.Zero;

            var fast = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            var slow = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
            return direction.Normalize().Multiply(Speed * (fast ? 6 : slow ? 3 : 1));
        }

        // t squared times three minus two times t cubed starts and ends flat and nothing touches
        // the velocity it started at
        private static bool Fly(long now)
        {
            // t runs from 0 to 1 over 450 ms; t 0.25 eases to 0.156 and t 0.5 to 0.5.
            var t = Math.Min(1.0, (double)(now - flightStart) / FlightMs);
            var eased = t * t * (3 - 2 * t);

            eye = flightFrom + (flightTo - flightFrom).Multiply(eased);

            if (t >= 1)
            {
                flightStart = -1;
                // On arrival, a walker is left ungrounded so it settles onto the floor, and placed
                // is set.
                grounded = !walking;
                placed = true;
            }

            return true;
        }

        /// <summary>
        /// Moves a walker: the horizontal part is checked against walls at chest height and then
        /// objects, and the height comes from the floor below the target. The vertical part of move
        /// is ignored.
        /// </summary>
        private static void Walk(XYZ move, double dt)
        {
            var level = new XYZ(move.X, move.Y, 0);
            var flat = level.GetLength();
            if (flat > 1e-6)
            {
                var under = eye.Z - EyeHeight;
                var bust = new XYZ(eye.X, eye.Y, under + Chest);
                var along = level.Divide(flat);

                // The wall ray reaches WallGap beyond the move; a hit turns the move into a slide
                // along the wall.
                var toWall = Cast(bust, along, flat + WallGap);
                var slid = Stopwatch.GetTimestamp();
                if (toWall != null) level = Slide(toWall, bust, level);
                level = AroundObjects(under, level);
                slideTicks += Stopwatch.GetTimestamp() - slid;
            }

            var target = eye + level;
            var floor = FloorNear(target);
            // A floor more than MaxDrop below the current feet is dropped, so the walker moves on
            // at the same height.
            if (floor != null && floor.Value + EyeHeight < eye.Z - MaxDrop) floor = null;

            if (floor == null)
            {
                // Nothing below it
                eye = target;
                grounded = true;
                fall = 0;
                return;
            }

            var resting = floor.Value + EyeHeight;
            // A step higher than StepUp blocks the move entirely.
            if (level.GetLength() > 0 && resting > eye.Z + StepUp) { grounded = true; fall = 0; return; }

            eye = target;
            // At or below the resting height, the eye rises toward it by min(1, dt × 12) of the
            // gap, 16.8% at dt 0.014.
            if (resting >= eye.Z - 0.001)
            {
                eye += XYZ.BasisZ.Multiply((resting - eye.Z) * Math.Min(1, dt * 12));
                grounded = resting - eye.Z < 0.03;
                fall = 0;
                return;
            }

            // Falling speed grows by gravity up to MaxFall, and the drop is clamped so it never
            // passes the resting height.
            fall = Math.Min(MaxFall, fall + Gravity * dt);
            eye += XYZ.BasisZ.Multiply(Math.Max(resting - eye.Z, -fall * dt));
            grounded = eye.Z <= resting + 0.001;
            if (grounded) fall = 0;
        }

        /// <summary>
        /// Collects model-space boxes of visible family instances, direct shapes and imports,
        /// except Solid categories, doors and ceilings.
        /// </summary>
        private static void ReadObjects(View3D view, long now)
        {
            objectsAt = now;

            var hit = new System.Collections.Generic.HashSet<ElementId>(Solid.Select(c => new ElementId(c)))
            {
                new ElementId(BuiltInCategory.OST_Doors),
                new ElementId(BuiltInCategory.OST_Ceilings)
            };

            var filter = new ElementMulticlassFilter(new System.Collections.Generic.List<System.Type>
            {
                typeof(FamilyInstance), typeof(DirectShape), typeof(ImportInstance)
            });

            objects = new();
            foreach (var element in new FilteredElementCollector(view.Document).WherePasses(filter))
            {
                if (element.Category == null || hit.Contains(element.Category.Id) ||
                    element.IsHidden(view) || view.GetCategoryHidden(element.Category.Id)) continue;

                var box = element.get_BoundingBox(null);
                if (box != null) objects.Add((element.Id, box.Min, box.Max));
            }
        }

        /// <summary>
        /// Resolves object collisions for a horizontal move: straight ahead, then deflected by +50°
        /// and -50°, then escape rules.
        /// </summary>
        private static XYZ AroundObjects(double floor, XYZ move)
        {
            var flat = move.GetLength();
            if (flat < 1e-6) return move;
            var along = move.Divide(flat);

            // Moves within 0.3 of the last free spot and within about 18° of its direction skip
            // the test.
            if (freeAt != null && freeAt.DistanceTo(eye) < 0.3 && freeAlong.DotProduct(along) > 0.95)
                return move;

            if (!Stopped(floor, along, flat))
            {
                freeAt = eye;
                freeAlong = along;
                placed = false;
                shutAlong = null;
                return move;
            }

            var low = blockerLow;
            var high = blockerHigh;
            foreach (var angle in new[] { 50.0, -50.0 })
            {
                var radians = angle * Math.PI / 180;
                var rotated = Transform.CreateRotation(XYZ.BasisZ, radians).OfVector(along);
                if (!Stopped(floor, rotated, flat))
                {
                    placed = false;
                    // The deflected move is shortened by cos 50°, to about 0.64 of its length.
                    return rotated.Multiply(flat * Math.Cos(radians));
                }
            }

            // After the first blocked direction is stored, a later direction turned more than
            // about 73° from it may pass a thin centre-ray check.
            if (shutAlong == null) shutAlong = along;
            else if (along.DotProduct(shutAlong) < 0.3 && !Stopped(floor, along, flat, slim: true)) return move;
            // A walker that has moved freely since being placed simply stops.
            if (!placed) return XYZ.Zero;

            // A just-placed walker may move only when it stands inside the blocker's box at knee
            // height and is also blocked backwards, so it can leave an object it was placed in.
            var level = floor + Knee;
            return low.X < eye.X && eye.X < high.X && low.Y < eye.Y && eye.Y < high.Y &&
                   low.Z < level && level < high.Z && Stopped(floor, along.Negate(), flat)
                ? move : XYZ.Zero;
        }

        /// <summary>
        /// Coarse test on boxes in the swept rectangle, widened by HalfWidth and limited to the
        /// band from StepUp to EyeHeight above the floor. It then casts rays at knee and chest from
        /// the centre and both sides, or from the centre only when slim.
        /// </summary>
        private static bool Stopped(double floor, XYZ along, double length, bool slim = false)
        {
            var reach = length + (slim ? ThinGap : WallGap);
            var to = eye + along.Multiply(reach);

            var left = Math.Min(eye.X, to.X) - HalfWidth;
            var right = Math.Max(eye.X, to.X) + HalfWidth;
            var front = Math.Min(eye.Y, to.Y) - HalfWidth;
            var back = Math.Max(eye.Y, to.Y) + HalfWidth;
            var low = floor + StepUp;
            var high = floor + EyeHeight;

            var nearby = objects.Where(o => o.high.Z > low && o.low.Z < high && o.high.X > left &&
                    o.low.X < right && o.high.Y > front && o.low.Y < back).Select(o => o.id).ToList();
            if (nearby.Count == 0) return false;

            var cast = new ReferenceIntersector(nearby, FindReferenceTarget.All, shown);
            var side = along.CrossProduct(XYZ.BasisZ).Multiply(HalfWidth);

            foreach (var level in new[] { floor + Knee, floor + Chest })
                foreach (var off in slim ? new[] { XYZ.Zero } : new[] { XYZ.Zero, side, side.Negate() })
                {
                    var hit = cast.FindNearest(new XYZ(eye.X + off.X, eye.Y + off.Y, level), along);
                    if (hit == null || hit.Proximity > reach) continue;

                    var id = hit.GetReference().ElementId;
                    // The hit element's box is stored for AroundObjects.
                    foreach (var o in objects)
                        if (o.id == id) { blockerLow = o.low; blockerHigh = o.high; break; }

                    return true;
                }

            return false;
        }

        /// <summary>
        /// Removes the part of the move pointing into the wall's horizontal normal: move (1,1,0)
        /// against normal (-1,0,0) gives (0,1,0). Returns zero when the face is unknown, the normal
        /// is vertical, the move goes straight in, or the slide path is blocked too.
        /// </summary>
        private static XYZ Slide(ReferenceWithContext hit, XYZ from, XYZ horizontal)
        {
            try
            {
                var reference = hit.GetReference();
                var face = shown.Document.GetElement(reference)?.GetGeometryObjectFromReference(reference) as Face;
                if (face == null) return XYZ.Zero;

                var normal = face.ComputeNormal(reference.UVPoint);
                normal = new XYZ(normal.X, normal.Y, 0);
                if (normal.GetLength() < 1e-6) return XYZ.Zero;

                normal = normal.Normalize();
                var along = horizontal - normal.Multiply(horizontal.DotProduct(normal));
                var length = along.GetLength();
                if (length < 1e-6) return XYZ.Zero;

                if (Cast(from, along.Divide(length), length + WallGap) != null) return XYZ.Zero;

                return along;
            }
            catch (Exception)
            {
                return XYZ.Zero;
            }
        }

        /// <summary>
        /// Runs in Revit's API context when the hook raises the event; it steps only when input is
        /// pending.
        /// </summary>
        private sealed class Waker : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                try
                {
                    Follow(app);
                    if (hook.Pending) Step(app);
                }
                catch (Exception ex)
                {
                    Failed(ex);
                }
            }

            public string GetName() => "DalriBex Live View navigation";
        }
    }
}
