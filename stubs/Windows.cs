// Stand-in for the CAD host's API (the ribbon's Autodesk.Windows and Autodesk.AutoCAD.Windows):
// plain declarations of what the plug-in's UI code calls. There is no ribbon in the stand-in host,
// so ComponentManager.Ribbon is null.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Large
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon => null;
    }

    public class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public class RibbonTabCollection : Collection<RibbonTab>
    {
    }

    public class RibbonPanelCollection : Collection<RibbonPanel>
    {
    }

    public class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public RibbonPanelCollection Panels { get; set; } = new RibbonPanelCollection();
    }

    public class RibbonPanel
    {
        public string Id { get; set; }
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public class RibbonRowPanel : RibbonItem
    {
        public bool IsTopJustified { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
