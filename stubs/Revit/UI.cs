// Stands in for Revit's API (Autodesk.Revit.UI): the session's UI objects as plain records. No
// window is shown: a task dialog answers with its default button, and events are raised only by
// whoever holds the application.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's UI objects kept as plain records. Dialogs, placement prompts and external events
    /// answer at once without user input, and the application events declared here are raised only
    /// by whoever holds the object. The open views and the selection are in-memory lists.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class AddInId
    {
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIControlledApplication
    {
        public ApplicationServices.ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }
        public IntPtr MainWindowHandle { get; set; }
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public RibbonPanel CreateRibbonPanel(string name) => new RibbonPanel();
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) => Application = application;

        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
        public event EventHandler<IdlingEventArgs> Idling;

        public bool CanPostCommand(RevitCommandId command) => command != null;
        /// <summary>
        /// In this stub, posting does nothing, unlike Revit, which runs the posted command after
        /// the current API call returns.
        /// </summary>
        public void PostCommand(RevitCommandId command) { }
    }

    public enum PostableCommand { ViewCubeDisplayViewCube, ToggleNavigationBar }

    public class RevitCommandId
    {
        private RevitCommandId() { }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId();
    }

    public class UIDocument
    {
        // The views open in windows belong to the document, whichever UIDocument asks.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<UIView>> open =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, List<UIView>>();

        public UIDocument(Document document) => Document = document;

        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public IList<UIView> GetOpenUIViews()
        {
            var views = open.GetOrCreateValue(Document);
            foreach (var view in Document.Elements.OfType<View>().Where(v => !v.IsTemplate))
                if (views.All(u => u.ViewId != view.Id)) views.Add(new UIView(view.Id));
            return views;
        }

        public void PromptForFamilyInstancePlacement(FamilySymbol symbol)
        {
            if (symbol == null) throw new Exceptions.ArgumentNullException("symbol");
            // In this stub, every call ends as if the user cancelled. Revit lets the user place
            // instances and throws this exception only when they cancel.
            throw new Exceptions.OperationCanceledException("No one is here to place it.");
        }

    }

    public class UIView
    {
        private IList<XYZ> corners = new List<XYZ> { new XYZ(-10, -10, 0), new XYZ(10, 10, 0) };

        public UIView(ElementId viewId) => ViewId = viewId;

        public ElementId ViewId { get; }
        public Rectangle Rectangle { get; set; } = new Rectangle(0, 0, 800, 600);
        public Rectangle GetWindowRectangle() => Rectangle;
        public IList<XYZ> GetZoomCorners() => corners;
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) => corners = new List<XYZ> { a, b };
        public void Zoom(double factor)
        {
            var mid = (corners[0] + corners[1]) / 2;
            corners = corners.Select(c => mid + (c - mid) / factor).ToList();
        }
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>A request for Revit to run a handler when it can; Raise queues it.</summary>
    public class ExternalEvent : IDisposable
    {
        public bool IsPending { get; private set; }
        /// <summary>
        /// In this stub, the handler is dropped and Raise only sets IsPending, so Execute never
        /// runs. In Revit, the handler runs later in a valid API context.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent();
        public ExternalEventRequest Raise() { IsPending = true; return ExternalEventRequest.Accepted; }

        public void Dispose() { }
    }

    public enum TaskDialogResult { None = 0, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Cancel = 8 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    /// <summary>A dialog that, with no one to answer it, answers its default button.</summary>
    public class TaskDialog
    {
        private readonly Dictionary<TaskDialogCommandLinkId, string> links = new Dictionary<TaskDialogCommandLinkId, string>();

        public TaskDialog(string title) => Title = title;

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string main, string more = null) => links[id] = main;

        /// <summary>
        /// In this stub, nothing is shown and the set DefaultButton is returned, unlike Revit,
        /// which waits for the user's choice.
        /// </summary>
        public TaskDialogResult Show() => DefaultButton;

        /// <summary>
        /// In this stub, the result is always Close.
        /// </summary>
        public static TaskDialogResult Show(string title, string instruction) => TaskDialogResult.Close;
    }

    public class RibbonPanel
    {
        internal RibbonPanel() { }
        public RibbonItem AddItem(RibbonItemData data) => data.Make();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal abstract RibbonItem Make();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text, string assembly, string className) : base(name) { }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assembly, string className) : base(name, text, assembly, className) { }
        internal override RibbonItem Make() => new PushButton(this);
    }

    public abstract class RibbonItem
    {
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data)
        {
            ToolTip = data.ToolTip;
            LargeImage = data.LargeImage;
            Image = data.Image;
        }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids;
        public void SetElementIds(ICollection<ElementId> value) => ids = value;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
        public bool RaiseWithoutDelay { get; private set; }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        public View CurrentActiveView { get; }
    }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public string DialogId { get; set; } = "";
        public int Result { get; private set; }
        public bool OverrideResult(int result) { Result = result; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message { get; set; } = "";
    }
}
