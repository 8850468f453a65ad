using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Windows;

namespace Ralmetec.Revit;

// The DalriBex panel rearranged inside Autodesk's own template: the add-in's buttons
// sit in a row above a check box, centred on each other, with larger icons.
static class RibbonLayout
{
    public const string PanelTitle = "DalriBex";

    // A button as the template lays it out, and as it is tightened to.
    const double TemplateButtonHeight = 72;
    const double ButtonHeight = 50;
    const double IconSize = 35;

    const double ButtonGap = 4;
    const double CheckHeight = 12;
    const double CheckScale = 0.8;

    static readonly List<(RibbonButton button, ImageSource icon)> buttons = new();
    static RibbonCheckBox check;

    // False means the panel or its buttons were not found and nothing was touched.
    public static bool Apply(params (string id, ImageSource icon)[] icons)
    {
        // Only the tab with id "Add-Ins" is searched, and a null Ribbon or a missing tab both end
        // in the false return below.
        var tab = ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == "Add-Ins");

        var panel = tab?.Panels.FirstOrDefault(p => p.Source?.Title == PanelTitle);
        if (panel is null) return false;

        // The buttons are reused rather than recreated, so their id and command stay
        // exactly as Revit wired them.
        foreach (var (id, icon) in icons)
        {
            // Matching on the end of the id lets the caller pass the short name, since Revit's
            // full id carries a prefix before it.
            var button = panel.Source.Items.OfType<RibbonButton>()
                .FirstOrDefault(b => b.Id is not null && b.Id.EndsWith(id));
            if (button is { }) buttons.Add((button, icon));
        }
        // The buttons list is static and never cleared, so a second call appends duplicates and
        // finds the buttons already moved into the row.
        if (buttons.Count == 0) return false;

        check = new RibbonCheckBox
        {
            Id = "RalmetecCleanDrawings", Text = "Clean drawings", ShowText = true,
            IsChecked = Settings.CleanDrawings,
            ToolTip = "Checked: plans and elevations show a clean outline you can dimension to, while 3D views and renders keep the original model. " +
                      "Unchecked: the original model shows in every view. Applies to Import and Library.",
        };
        // The box raises PropertyChanged for every property, so only IsChecked changes are written
        // to the settings file.
        check.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(RibbonCheckBox.IsChecked)) return;
            // An indeterminate (null) state is stored as off.
            Settings.CleanDrawings = check.IsChecked ?? false;
            Log.Info($"clean drawings {(Settings.CleanDrawings ? "on" : "off")}");
        };

        var row = new RibbonRowPanel();
        // Each button leaves the panel before it joins the row, because an item is not meant to
        // sit in two collections at once.
        foreach (var (button, _) in buttons)
        {
            panel.Source.Items.Remove(button);
            row.Items.Add(button);
        }
        // The row break puts the check box on a second line under the buttons.
        row.Items.Add(new RibbonRowBreak());
        row.Items.Add(check);
        panel.Source.Items.Add(row);

        // One handler for the whole ribbon: each of our combo buttons arranges its
        // panel the moment it is loaded at the template's height.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                try
                {
                    // The 72 px height test stops a combo that is already tightened from being
                    // arranged again every time it reloads.
                    if (sender is FrameworkElement f && f.GetType().Name == "ComboButton"
                        && Ours(f) is { } ours && f.Height == TemplateButtonHeight)
                        Arrange(PanelOf(f));
                }
                catch (Exception e) { Log.Error("ribbon arrange failed", e); }
            }));

        // Covers a PanelView already loaded when this runs.
        if (ComponentManager.Ribbon is { } ribbon)
            Each(ribbon, element =>
            {
                // Type names are compared as strings because PanelView and ComboButton are
                // internal to AdWindows.
                if (element.GetType().Name != "PanelView") return;
                if (Find(element, e => e.GetType().Name == "ComboButton" && Ours(e) is { }) is { })
                    Arrange(element);
            });

        return true;
    }

    public static void SetIcon(string id, ImageSource icon)
    {
        var index = buttons.FindIndex(b => b.button.Id is not null && b.button.Id.EndsWith(id));
        if (index < 0) return;
        var button = buttons[index].button;
        buttons[index] = (button, icon);

        if (ComponentManager.Ribbon is { } ribbon)
            Each(ribbon, element =>
            {
                // Only images already tightened to the icon size are swapped, so other images
                // bound to the same button are left alone.
                if (element is Image image && ReferenceEquals(image.DataContext, button)
                    && image.Width == IconSize)
                    image.Source = icon;
            });
    }

    // The entry whose button this FrameworkElement was bound to.
    static RibbonButton Ours(FrameworkElement element) =>
        buttons.Select(e => e.button).FirstOrDefault(b => ReferenceEquals(element.DataContext, b));

    // The PanelView holding a control, found by walking up at most eight levels.
    static FrameworkElement PanelOf(FrameworkElement element)
    {
        DependencyObject node = element;
        // The eight-level cap bounds the walk, and a null comes back when no PanelView lies within
        // reach.
        for (var step = 0; step < 8 && node is not null; step++)
        {
            if (node.GetType().Name == "PanelView") break;
            node = VisualTreeHelper.GetParent(node);
        }
        return node?.GetType().Name == "PanelView" ? node as FrameworkElement : null;
    }

    // The buttons are tightened to 50 px with larger icons, the check box is scaled
    // down once, and the row of buttons and the check box are centred on the wider
    // of the two.
    static void Arrange(FrameworkElement rows)
    {
        if (rows is null) return;

        var combos = new List<FrameworkElement>();
        FrameworkElement box = null;

        Each(rows, element =>
        {
            var type = element.GetType().Name;
            if (type == "ComboButton")
            {
                var entry = Ours(element);
                if (entry is null) return;
                combos.Add(element);

                // A combo at another height is already tightened, but it still counts toward the
                // centring below.
                if (element.Height != TemplateButtonHeight) return;
                Tighten(element, entry);
            }
            else if (type == "CheckBoxControl" && ReferenceEquals(element.DataContext, check))
            {
                box = element;
                // A transform other than the identity means the box was scaled on an earlier pass,
                // so it is not scaled twice.
                if (!ReferenceEquals(element.LayoutTransform, Transform.Identity)) return;
                element.Height = CheckHeight;
                element.LayoutTransform = new ScaleTransform(CheckScale, CheckScale);
            }
        });

        // Margins are cleared before the natural widths are measured.
        foreach (var combo in combos) combo.Margin = new(0);
        // The margins are zeroed so that ActualWidth reflects the control alone, without an
        // earlier pass's offsets.
        if (box is { }) box.Margin = new(0);

        // UpdateLayout forces a measure now, or ActualWidth would still hold the old values.
        rows.UpdateLayout();

        // For example, three 40 px buttons give 3×40 + 4×2 = 128.
        var natural = combos.Sum(c => c.ActualWidth) + ButtonGap * (combos.Count - 1);
        // ActualWidth does not include the layout scale, so it is multiplied by 0.8 here: a 100 px
        // box spans 80.
        var boxWidth = (box is { } ? box.ActualWidth : 0) * CheckScale;
        // For example, with natural 128 and box 80 the span is 128, the first button gets no
        // offset and the box is shifted (128−80)/2 = 24.
        var span = Math.Max(natural, boxWidth);

        for (var i = 0; i < combos.Count; i++)
            combos[i].Margin = new(i == 0 ? (span - natural) / 2 : ButtonGap, 0, 0, 0);

        if (box is { })
            box.Margin = new((span - boxWidth) / 2, 0, 0, 0);
    }

    // Only a control fed by one of this panel's own buttons is touched.
    static void Tighten(FrameworkElement combo, RibbonButton button)
    {
        // First throws if the button is missing, but the callers pass only buttons found through
        // Ours.
        var icon = buttons.First(b => ReferenceEquals(b.button, button)).icon;

        combo.Height = ButtonHeight;

        Each(combo, part =>
        {
            // Parts bound to something other than this button, for example a split button's menu,
            // are left as they are.
            if (!ReferenceEquals(part.DataContext, button)) return;

            if (part is Image image)
            {
                // Without an icon of our own the image keeps the source Revit set.
                if (icon is { }) image.Source = icon;
                image.Width = image.Height = IconSize;
                image.Stretch = Stretch.Uniform;
                image.Margin = new(0);
                // HighQuality scaling keeps the enlarged icon from looking jagged when a smaller
                // bitmap is stretched up to 35 px.
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            }
            else if (part is StackPanel || part.GetType().Name == "TextBlockWithToolTip")
            {
                part.Margin = new(0);
            }
        });
    }

    /// <summary>
    /// A depth-first visit that includes the node itself. Only FrameworkElements are handed to the
    /// callback, but the walk goes through every kind of node.
    /// </summary>
    static void Each(DependencyObject node, Action<FrameworkElement> visit)
    {
        if (node is FrameworkElement element) visit(element);
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            Each(VisualTreeHelper.GetChild(node, i), visit);
    }

    /// <summary>
    /// Returns the first match in pre-order, or null.
    /// </summary>
    static FrameworkElement Find(DependencyObject node, Func<FrameworkElement, bool> match)
    {
        if (node is FrameworkElement element && match(element)) return element;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (Find(VisualTreeHelper.GetChild(node, i), match) is { } hit) return hit;

        return null;
    }
}
