// A stand-in for AutoCAD's .NET API (AdWindows), used because AutoCAD cannot run here: the ribbon
// types only hold what is set on them.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public static class ComponentManager
{
    public static RibbonControl? Ribbon { get; set; }
    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized { add { } remove { } }
}

public class RibbonItemEventArgs : EventArgs { }

public class RibbonControl
{
    public RibbonTabCollection Tabs { get; } = new();
}

public class RibbonTabCollection : ObservableCollection<RibbonTab> { }
public class RibbonPanelCollection : ObservableCollection<RibbonPanel> { }
public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

public class RibbonTab
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public RibbonPanelCollection Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public class RibbonPanelSource
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public RibbonItemCollection Items { get; } = new();
}

public enum RibbonItemSize { Standard, Large }

public class RibbonItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public object? ToolTip { get; set; }
}

public class RibbonCommandItem : RibbonItem
{
    public ICommand? CommandHandler { get; set; }
    public object? CommandParameter { get; set; }
}

public class RibbonButton : RibbonCommandItem
{
    public Orientation Orientation { get; set; }
}

public class RibbonToolTip
{
    public string? Title { get; set; }
    public object? Content { get; set; }
    public object? ExpandedContent { get; set; }
}
