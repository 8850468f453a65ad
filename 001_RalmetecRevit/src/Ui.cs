using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralmetec.Revit;

// Colours and controls for anything drawn here that is not Revit's: one yellow action
// style, a white secondary one, one purple link, and fields as bordered boxes.
static class Ui
{
    public static readonly Brush Yellow = Hex("#FACC15");
    public static readonly Brush YellowDeep = Hex("#E5B601");
    public static readonly Brush Purple = Hex("#6D28D9");       // a link
    public static readonly Brush Ink = Hex("#1D1D20");
    public static readonly Brush Muted = Hex("#71717A");
    public static readonly Brush Line = Hex("#E4E4E7");
    public static readonly Brush Rule = Hex("#D4D4D8");
    public static readonly Brush Ground = Hex("#F4F4F5");
    public static readonly Brush Card = Brushes.White;
    /// <summary>
    /// #D9FFFFFF is ARGB: white at alpha 0xD9, roughly 85% opaque.
    /// </summary>
    public static readonly Brush Veil = Hex("#D9FFFFFF");
    public static readonly Brush Danger = Hex("#B91C1C");

    public static Brush Hex(string hex)
    {
        // The string is parsed as #RRGGBB or #AARRGGBB. Freezing makes the brush immutable, so it
        // can be shared as a static across threads and controls.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // An embedded PNG named name-size.png, decoded once and frozen.
    public static BitmapSource Icon(string name, int size)
    {
        // The lookup needs the full manifest resource name, so name must include the namespace
        // prefix that the build gives it. A missing resource returns a null stream, which the
        // decoder does not accept.
        using var stream = typeof(Ui).Assembly.GetManifestResourceStream(name + "-" + size + ".png");
        // OnLoad decodes the whole image before the stream is disposed at the end of the method,
        // so the frame stays valid afterwards.
        var frame = new PngBitmapDecoder(stream!,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    // Yellow is a fill, so the text on it is the ink. Roundness comes from the border,
    // not from padding on a bare box.
    public static void StylePrimary(Button button)
    {
        Style(button, Yellow, Yellow, YellowDeep, YellowDeep);
    }

    // White with the line border, turning yellow-edged on hover.
    public static void StyleSecondary(Button button)
    {
        Style(button, Card, Line, Card, YellowDeep);
    }

    static void Style(Button button, Brush face, Brush edge, Brush hoverFace, Brush hoverEdge)
    {
        // Borders and fills are reachable from the template as named parts, which is
        // why the face is a Border and not the button's own Background - a template
        // replaces the control's whole visual tree, so its Background is never set.
        var template = new ControlTemplate(typeof(Button));
        var tree = new FrameworkElementFactory(typeof(Border));
        tree.Name = "face";
        tree.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        tree.SetValue(Border.BackgroundProperty, face);
        tree.SetValue(Border.BorderBrushProperty, edge);
        tree.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        tree.SetValue(Border.PaddingProperty, new Thickness(18, 0, 18, 0));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.Name = "text";
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        tree.AppendChild(content);
        template.VisualTree = tree;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The third argument aims the setter at the Border named "face" in the template, rather
        // than at the Button.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverFace, "face"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, hoverEdge, "face"));
        template.Triggers.Add(hover);

        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(Border.BackgroundProperty, Line, "face"));
        disabled.Setters.Add(new Setter(Border.BorderBrushProperty, Line, "face"));
        // The Button's own Foreground is a local value that a trigger cannot outrank, so the
        // muted text is set on the ContentPresenter, over what it inherits.
        disabled.Setters.Add(new Setter(System.Windows.Documents.TextElement.ForegroundProperty, Muted, "text"));
        template.Triggers.Add(disabled);

        button.Template = template;
        // Ink is set as a local value here; the disabled trigger mutes the presenter below it.
        button.Foreground = Ink;
        button.Cursor = Cursors.Hand;
    }

    public static Button Link(string text, RoutedEventHandler click)
    {
        // A plain Button with a template that carries no face: purple text that is
        // underlined on hover, with an explicit automation name.
        var template = new ControlTemplate(typeof(Button));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.Name = "label";
        label.SetValue(TextBlock.TextProperty, text);
        label.SetValue(TextBlock.ForegroundProperty, Purple);

        template.VisualTree = label;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline, "label"));
        template.Triggers.Add(hover);

        // A template without a ContentPresenter ignores Content, so the text is set on the
        // TextBlock and repeated as the automation name for screen readers.
        var button = new Button { Template = template, Cursor = Cursors.Hand, FontSize = 13, Focusable = true };
        AutomationProperties.SetName(button, text);
        button.Click += click;
        return button;
    }

    // The bordered box a field's text sits in, its border yellow while the field has
    // focus. Returned as a Border so the actions beside a field sit at its height.
    public static Border Field(Control input, string hint)
    {
        input.FontSize = 14;
        input.Padding = new Thickness(10, 8, 10, 8);
        // The input's own border and background are removed so that only the rounded outer box is
        // drawn.
        input.BorderThickness = new Thickness(0);
        input.Background = Brushes.Transparent;
        input.VerticalContentAlignment = VerticalAlignment.Center;

        var box = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = Line, Background = Card };
        box.IsKeyboardFocusWithinChanged += (s, e) => box.BorderBrush = box.IsKeyboardFocusWithin ? YellowDeep : Line;

        var grid = new Grid();
        grid.Children.Add(input);
        // A hint inside the box, hidden once the field has text.
        var shown = new TextBlock { Text = hint, Foreground = Muted, FontSize = 14, Margin = new Thickness(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        grid.Children.Add(shown);
        // The hint is only updated by change events, so it starts visible even if the input
        // already holds text when this is called.
        if (input is TextBox text) text.TextChanged += (s, e) => ShowHint(text.Text.Length == 0);
        if (input is PasswordBox password) password.PasswordChanged += (s, e) => ShowHint(password.Password.Length == 0);
        void ShowHint(bool empty) => shown.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        box.Child = grid;
        return box;
    }
}
