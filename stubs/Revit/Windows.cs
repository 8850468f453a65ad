// Stands in for Revit's ribbon (Autodesk.Windows in AdWindows): the ribbon's items as plain objects
// that keep what is set and raise PropertyChanged; the ribbon control itself is an empty WPF control.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Autodesk.Windows
{
    /// <summary>
    /// Ribbon items that store each assigned value and raise PropertyChanged on every set. The
    /// ribbon control is an empty WPF control that holds tabs, panels and items.
    /// </summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }

    public class RibbonControl : System.Windows.Controls.Control
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonItem : INotifyPropertyChanged
    {
        private string id, text;
        private bool showText;
        private object toolTip;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get => id; set => Set(ref id, value); }
        public string Text { get => text; set => Set(ref text, value); }
        public bool ShowText { get => showText; set => Set(ref showText, value); }
        public object ToolTip { get => toolTip; set => Set(ref toolTip, value); }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class RibbonButton : RibbonItem { }

    public class RibbonCheckBox : RibbonItem
    {
        private bool? isChecked;
        public bool? IsChecked { get => isChecked; set => Set(ref isChecked, value); }
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonRowPanel : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }
}
